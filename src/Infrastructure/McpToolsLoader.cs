/*
 * Connects to each MCP endpoint over HTTP and registers each server's tools as a kernel plugin. It
 * returns the connected clients, which the caller then owns and disposes. Blank endpoints are
 * skipped. A server whose handshake fails or times out is logged and skipped. Caller cancellation,
 * a malformed endpoint or any failure after connecting disposes every client created so far and
 * rethrows.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.SemanticKernel;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using CyneRex.AI.Orchestrator.Infrastructure.Interfaces;

namespace CyneRex.AI.Orchestrator.Infrastructure;

internal partial class McpToolsLoader : IMcpToolsLoader
{
    /// <summary>
    /// Applies to each endpoint's connect handshake only; listing tools afterwards is bounded by ct
    /// alone.
    /// </summary>
    private static readonly TimeSpan McpConnectTimeout = TimeSpan.FromSeconds(30);

    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<McpToolsLoader> _logger;

    public McpToolsLoader(ILoggerFactory? loggerFactory = null)
    {
        // A null factory yields no-op loggers, so the logging calls below need no null checks.
        _loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
        _logger = _loggerFactory.CreateLogger<McpToolsLoader>();
    }

    public async Task<IReadOnlyList<McpClient>> LoadAsync(
        Kernel kernel,
        IEnumerable<string> mcpEndpoints,
        CancellationToken ct,
        IReadOnlyDictionary<string, string>? connectionHeaders = null)
    {
        var createdClients = new List<McpClient>();

        try
        {
            foreach (var endpoint in mcpEndpoints)
            {
                if (string.IsNullOrWhiteSpace(endpoint))
                    continue;

                // A relative or malformed endpoint throws here, and the outer catch then disposes
                // earlier clients and rethrows.
                var uri = new Uri(endpoint, UriKind.Absolute);
                HttpClientTransportOptions options;

                // Each endpoint gets its own copied dictionary holding the same headers; only the
                // header names are logged, never their values.
                if (connectionHeaders?.Count > 0)
                {
                    options = new HttpClientTransportOptions
                    {
                        Endpoint = uri,
                        AdditionalHeaders = connectionHeaders.ToDictionary(h => h.Key, h => h.Value)
                    };
                    _logger.LogInformation("  MCP {Endpoint} — {Count} connection headers: {Keys}",
                        endpoint, connectionHeaders.Count, string.Join(", ", connectionHeaders.Keys));
                }
                else
                {
                    options = new HttpClientTransportOptions { Endpoint = uri };
                }

                var transport = new HttpClientTransport(options);

                McpClient mcpClient;
                try
                {
                    // The timeout bounds only the handshake; linking the caller's ct
                    // means a Cancel click still aborts immediately.
                    using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    connectCts.CancelAfter(McpConnectTimeout);
                    mcpClient = await McpClient.CreateAsync(transport, cancellationToken: connectCts.Token)
                        .ConfigureAwait(false);
                    _logger.LogInformation("Connected to MCP server: {Endpoint}", endpoint);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // An unreachable server is skipped so the remaining endpoints still load;
                    // cancellation of ct goes on to the outer catch, which disposes and rethrows.
                    _logger.LogWarning("MCP server unavailable — {Endpoint}. Error: {Error}", endpoint, ex.Message);
                    continue;
                }

                // Tracked before listing tools, so a failure in ListToolsAsync still disposes this
                // client.
                createdClients.Add(mcpClient);

                var tools = await mcpClient.ListToolsAsync(cancellationToken: ct).ConfigureAwait(false);
                var kernelFunctions = tools.Select(t => t.AsKernelFunction()).ToList();

                // Each server becomes one plugin named by GetPluginName(endpoint), holding its
                // tools as kernel functions.
                kernel.Plugins.AddFromFunctions(GetPluginName(endpoint), kernelFunctions);
                _logger.LogInformation("  Registered {Count} tools from {Endpoint}", kernelFunctions.Count, endpoint);
            }
        }
        catch
        {
            foreach (var client in createdClients)
                await client.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        // Only clients that connected are returned; a skipped endpoint leaves nothing behind but
        // its warning log.
        return createdClients;
    }
}
