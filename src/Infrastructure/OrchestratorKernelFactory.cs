using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.SemanticKernel;
using ModelContextProtocol.Client;
using CyneRex.AI.Orchestrator.Infrastructure.Interfaces;

namespace CyneRex.AI.Orchestrator.Infrastructure;

public class OrchestratorKernelFactory : IKernelFactory
{
    private readonly ILogger<OrchestratorKernelFactory> _logger;
    private readonly OrchestratorEventLog? _eventLog;

    /// <summary>
    /// Forwarded into DiagramImageFilter.
    /// </summary>
    private readonly int _maxDiagramImagesPerTurn;
    private readonly ConcurrentDictionary<string, SessionKernelInfo> _sessionKernels = new();

    public OrchestratorKernelFactory(
        ILogger<OrchestratorKernelFactory>? logger = null,
        OrchestratorEventLog? eventLog = null,
        int maxDiagramImagesPerTurn = 2)
    {
        _logger = logger ?? NullLogger<OrchestratorKernelFactory>.Instance;
        _eventLog = eventLog;
        _maxDiagramImagesPerTurn = maxDiagramImagesPerTurn;
    }

    public async Task<SessionKernelInfo> GetOrRebuildKernelAsync(
        string sessionId,
        string? modelId,
        string? token,
        string? serverEndpoint)
    {
        // A cached kernel is reused only when the model and endpoint match exactly; a changed
        // token alone does not rebuild it.
        if (_sessionKernels.TryGetValue(sessionId, out var existing) &&
            string.Equals(existing.ModelId, modelId, StringComparison.Ordinal) &&
            string.Equals(existing.ServerEndpoint, serverEndpoint, StringComparison.Ordinal))
        {
            return existing;
        }

        // The old entry is overwritten below, so its MCP clients must be disposed here or they
        // would leak.
        if (existing?.McpClients is not null)
        {
            _logger.LogInformation("Session {SessionId}: model/endpoint changed, disposing old MCP clients", sessionId);
            foreach (var client in existing.McpClients)
                await client.DisposeAsync().ConfigureAwait(false);
        }

        var holder = new ProgressChannelHolder();
        // Null model, token or endpoint are passed through as they are; an empty endpoint selects
        // standard OpenAI.
        var kernel = Build(modelId!, token!, serverEndpoint!);

        // The assistant must never mutate — this filter is the hard guarantee behind the prompt's
        // read-only contract. MUST be first of all function-invocation filters: otherwise a filter
        // that runs before it (e.g. IterationLimitFilter) executes before the read-only decision.
        kernel.AutoFunctionInvocationFilters.Add(new AssistantReadOnlyFilter(_logger));
        // Binds the model-supplied instanceId to the dispatched instance. Second: the read-only
        // filter judges the tool name alone, so it needs none of the rewritten arguments.
        kernel.AutoFunctionInvocationFilters.Add(new InstanceBindingFilter(_logger));
        // Fold at most N rendered diagrams into the ORIGINAL tool result. Runs before
        // ToolInvocationLoggingFilter so the streamed progress event reports the size
        // actually put in front of the model, not the pre-fold size.
        kernel.AutoFunctionInvocationFilters.Add(new DiagramImageFilter(_logger, _maxDiagramImagesPerTurn));
        // The holder is shared with the session info so a per-turn progress channel can be set
        // later without rebuilding the kernel.
        kernel.AutoFunctionInvocationFilters.Add(new ToolInvocationLoggingFilter(_logger, holder, _eventLog));
        // The per-response cap is passed to IterationLimitFilter as the limit; this filter is added last.
        kernel.AutoFunctionInvocationFilters.Add(new IterationLimitFilter(AIOrchestrator.MaxAutoInvocationAttempts, _logger));

        _logger.LogInformation("Session {SessionId}: kernel built for model {ModelId}, endpoint {Endpoint}",
            sessionId, modelId, serverEndpoint);

        var info = new SessionKernelInfo
        {
            Kernel = kernel,
            ModelId = modelId!,
            ServerEndpoint = serverEndpoint!,
            ProgressHolder = holder
        };

        // The new info has no MCP clients; the caller is expected to attach them through the
        // settable McpClients property.
        _sessionKernels[sessionId] = info;
        return info;
    }

    public async Task DisposeSessionAsync(string sessionId)
    {
        // Sessions that are unknown or have no MCP clients return quietly, so calling this twice
        // is harmless.
        if (!_sessionKernels.TryRemove(sessionId, out var kernelInfo) || kernelInfo.McpClients is null)
            return;
        foreach (var client in kernelInfo.McpClients)
            await client.DisposeAsync().ConfigureAwait(false);
    }

    public Kernel Build(string modelId, string token, string serverEndpoint)
    {
        var builder = Kernel.CreateBuilder();

        // Only the canonical host means true OpenAI. A custom proxy URL that merely
        // CONTAINS the substring "openai.com" (path/domain trick) must NOT be treated
        // as OpenAI — it would send the proxy key to api.openai.com and bypass the proxy.
        if (IsStandardOpenAi(serverEndpoint))
        {
            builder.AddOpenAIChatCompletion(modelId, token);
        }
        else if (IsGeminiApi(serverEndpoint))
        {
            // Gemini's OpenAI-compatible endpoint. Explicit-endpoint overload pins the
            // base URL to Gemini.
            builder.AddOpenAIChatCompletion(modelId,
                new Uri("https://generativelanguage.googleapis.com/v1beta/openai/"), token);
        }
        else
        {
            builder.AddOpenAIChatCompletion(
                modelId: modelId,
                endpoint: NormalizeCustomEndpoint(serverEndpoint),
                apiKey: token);
        }

        return builder.Build();
    }

    /// <summary>True for an empty endpoint or api.openai.com itself (any scheme, exact host).</summary>
    internal static bool IsStandardOpenAi(string? serverEndpoint)
    {
        if (string.IsNullOrWhiteSpace(serverEndpoint))
            return true;

        var trimmed = serverEndpoint.Trim();
        if (!trimmed.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            trimmed = "https://" + trimmed;

        return Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
               && uri.Host.Equals("api.openai.com", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True only for Gemini's own API host (any scheme, exact host).</summary>
    internal static bool IsGeminiApi(string? serverEndpoint)
    {
        if (string.IsNullOrWhiteSpace(serverEndpoint))
            return false;

        var trimmed = serverEndpoint.Trim();
        if (!trimmed.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            trimmed = "https://" + trimmed;

        return Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
               && uri.Host.Equals("generativelanguage.googleapis.com", StringComparison.OrdinalIgnoreCase);
    }

    internal static Uri NormalizeCustomEndpoint(string serverEndpoint)
    {
        var endpoint = serverEndpoint.Trim().TrimEnd('/');
        if (!endpoint.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            endpoint = "https://" + endpoint;
        if (!endpoint.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
            endpoint += "/v1";
        return new Uri(endpoint + "/");
    }
}
