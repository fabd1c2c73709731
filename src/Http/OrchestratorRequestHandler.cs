/*
 * Routes localhost POST requests to the orchestrator: /cancel stops a session, three plain chat
 * paths each return one JSON OrchestratorResponse, and three streaming paths return
 * newline-delimited ProgressEvent JSON. Each chat path selects an OrchestratorMode that is passed
 * with the request body's fields to the orchestrator. For streams, the orchestrator runs on a
 * background task and pushes events into a channel, while the request thread drains that channel
 * to the client and ends with a "final" or "error" event. HandleAsync owns the response and closes
 * it in its finally block on every path.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using CyneRex.AI.Orchestrator.Configuration;
using CyneRex.AI.Orchestrator.Infrastructure;
using CyneRex.AI.Orchestrator.Models;

namespace CyneRex.AI.Orchestrator.Http;

public class OrchestratorRequestHandler
{
    /// <summary>
    /// Paths are matched ignoring case after trailing slashes are trimmed, so "/Agent/Chat/"
    /// matches this constant.
    /// </summary>
    private const string AgentChatPath = "/agent/chat";
    private const string AgentChatStreamPath = "/agent/chat/stream";
    private const string AssistantChatPath = "/assistant/chat";
    private const string AssistantChatStreamPath = "/assistant/chat/stream";
    private const string AiCubeChatPath = "/aicube/chat";
    private const string AiCubeChatStreamPath = "/aicube/chat/stream";
    private const string CancelPath = "/cancel";

    private readonly AIOrchestrator _orchestrator;
    private readonly JsonSerializerOptions _jsonOptions;

    public OrchestratorRequestHandler(
        AIOrchestrator orchestrator,
        JsonSerializerOptions jsonOptions)
    {
        _orchestrator = orchestrator;
        _jsonOptions = jsonOptions;
    }

    /// <summary>
    /// Sets a JSON content type up front, which the streaming handler later overrides with NDJSON.
    /// </summary>
    public async Task HandleAsync(HttpListenerContext ctx, CancellationToken ct)
    {
        var req = ctx.Request;
        var resp = ctx.Response;
        resp.ContentType = "application/json; charset=utf-8";

        try
        {
            // Any method other than POST gets 404 with an empty body, whatever the path.
            if (!req.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase))
            {
                resp.StatusCode = (int)HttpStatusCode.NotFound;
                return;
            }

            var path = req.Url!.AbsolutePath.TrimEnd('/');

            if (path.Equals(CancelPath, StringComparison.OrdinalIgnoreCase))
            {
                // A body with a missing or empty SessionId still gets 200, and nothing is
                // cancelled.
                var cancelReq = await JsonSerializer.DeserializeAsync<CancelRequest>(req.InputStream, _jsonOptions, ct).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(cancelReq?.SessionId))
                    _orchestrator.Cancel(cancelReq.SessionId);
                resp.StatusCode = (int)HttpStatusCode.OK;
                return;
            }

            if (path.Equals(AgentChatStreamPath, StringComparison.OrdinalIgnoreCase))
            {
                await HandleStreamAsync(req, resp, OrchestratorMode.Agent, ct).ConfigureAwait(false);
                return;
            }

            if (path.Equals(AssistantChatStreamPath, StringComparison.OrdinalIgnoreCase))
            {
                await HandleStreamAsync(req, resp, OrchestratorMode.Assistant, ct).ConfigureAwait(false);
                return;
            }

            if (path.Equals(AiCubeChatStreamPath, StringComparison.OrdinalIgnoreCase))
            {
                await HandleStreamAsync(req, resp, OrchestratorMode.AiCube, ct).ConfigureAwait(false);
                return;
            }

            // Every streaming path and /cancel have already returned, so only the three plain chat
            // paths reach this mapping.
            OrchestratorMode mode;

            if (path.Equals(AgentChatPath, StringComparison.OrdinalIgnoreCase))
                mode = OrchestratorMode.Agent;
            else if (path.Equals(AssistantChatPath, StringComparison.OrdinalIgnoreCase))
                mode = OrchestratorMode.Assistant;
            else if (path.Equals(AiCubeChatPath, StringComparison.OrdinalIgnoreCase))
                mode = OrchestratorMode.AiCube;
            else
            {
                resp.StatusCode = (int)HttpStatusCode.NotFound;
                return;
            }

            var orchestratorReq = await JsonSerializer.DeserializeAsync<OrchestratorRequest>(req.InputStream, _jsonOptions, ct).ConfigureAwait(false);
            var result = await _orchestrator.HandleAsync(
                orchestratorReq!.SessionId,
                orchestratorReq.UserMessage,
                orchestratorReq.ModelId,
                orchestratorReq.Token,
                orchestratorReq.ServerEndpoint,
                orchestratorReq.McpEndpoints,
                mode,
                orchestratorReq.MaxTokens,
                orchestratorReq.Temperature,
                orchestratorReq.MaxSteps,
                orchestratorReq.TaskId,
                orchestratorReq.InstanceId,
                orchestratorReq.UowId,
                ct);

            // The whole reply is produced before anything is written, so this path never sends
            // chunked output.
            await WriteAsync(resp, (int)HttpStatusCode.OK, new OrchestratorResponse { Reply = result, Success = true }, ct);
        }
        catch (OperationCanceledException)
        {
            // A non-standard status, sent when the request token or the orchestrator throws
            // OperationCanceledException.
            resp.StatusCode = 499;
        }
        catch (Exception ex) when (!resp.SendChunked)
        {
            await WriteAsync(resp, (int)HttpStatusCode.InternalServerError,
                new OrchestratorResponse { Success = false, ErrorMessage = ex.Message }, ct);
        }
        catch (Exception)
        {
            // A stream has already sent its 200 headers, so a failed write (the client is gone)
            // only ends the response.
        }
        finally
        {
            // Closing here also closes the output stream that the streaming writer leaves open.
            resp.Close();
        }
    }

    /// <summary>
    /// The body is read before any header is set, so a body that fails to deserialize throws while
    /// SendChunked is still false, and HandleAsync answers with a JSON 500.
    /// </summary>
    private async Task HandleStreamAsync(
        HttpListenerRequest req,
        HttpListenerResponse resp,
        OrchestratorMode mode,
        CancellationToken ct)
    {
        var orchestratorReq = await JsonSerializer.DeserializeAsync<OrchestratorRequest>(req.InputStream, _jsonOptions, ct).ConfigureAwait(false);

        resp.ContentType = "application/x-ndjson; charset=utf-8";
        resp.SendChunked = true;
        resp.StatusCode = (int)HttpStatusCode.OK;
        resp.AddHeader("Cache-Control", "no-cache");
        // Asks a buffering reverse proxy to pass each line through at once.
        resp.AddHeader("X-Accel-Buffering", "no");

        // A single reader, the loop below, drains the channel, while the options allow writes from
        // more than one thread.
        var channel = System.Threading.Channels.Channel.CreateUnbounded<ProgressEvent>(new System.Threading.Channels.UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });
        var sink = new ChannelProgressSink(channel.Writer);

        // Both are assigned by the background task before it completes the channel, and are read
        // only after the read loop has ended.
        string? reply = null;
        Exception? agentEx = null;

        // A linked source lets a failed write to the client cancel the agent without cancelling
        // the caller's token.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var agentToken = linkedCts.Token;

        // Exceptions are captured instead of thrown so the reader can report them as an "error"
        // event.
        var agentTask = Task.Run(async () =>
        {
            try
            {
                reply = await _orchestrator.HandleStreamAsync(
                    orchestratorReq!.SessionId,
                    orchestratorReq.UserMessage,
                    orchestratorReq.ModelId,
                    orchestratorReq.Token,
                    orchestratorReq.ServerEndpoint,
                    orchestratorReq.McpEndpoints,
                    mode,
                    orchestratorReq.MaxTokens,
                    orchestratorReq.Temperature,
                    sink,
                    agentToken,
                    orchestratorReq.SeedMessages,
                    orchestratorReq.MaxSteps,
                    orchestratorReq.TaskId,
                    orchestratorReq.InstanceId,
                    orchestratorReq.UowId).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                agentEx = ex;
            }
            finally
            {
                // Completing the writer ends ReadAllAsync below, whether the agent succeeded,
                // failed or was cancelled.
                channel.Writer.TryComplete();
            }
        }, agentToken);

        // No BOM, so the first line is plain JSON; "\n" endings give NDJSON; leaveOpen keeps the
        // output stream for HandleAsync to close.
        await using var writer = new StreamWriter(resp.OutputStream, new UTF8Encoding(false), 4096, leaveOpen: true)
        {
            AutoFlush = true,
            NewLine = "\n"
        };
        try
        {
            // Reads with the outer token, so cancelling the request ends this loop with
            // OperationCanceledException.
            await foreach (var evt in channel.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                var json = JsonSerializer.Serialize(evt, _jsonOptions);
                try
                {
                    await writer.WriteLineAsync(json).ConfigureAwait(false);
                    await writer.FlushAsync().ConfigureAwait(false);
                }
                catch
                {
                    // A failed write means the client is gone: stop the agent, then rethrow to
                    // HandleAsync's last catch.
                    linkedCts.Cancel();
                    throw;
                }
            }

            // A cancelled run sends no closing event; the client sees the stream end.
            if (agentEx is OperationCanceledException || linkedCts.IsCancellationRequested)
                return;

            if (agentEx is not null)
            {
                // Only the exception message reaches the client.
                var errorEvt = new ProgressEvent
                {
                    Type      = "error",
                    Stage     = "error",
                    Message   = agentEx.Message,
                    SessionId = orchestratorReq!.SessionId,
                    Timestamp = DateTimeOffset.UtcNow,
                };
                await writer.WriteLineAsync(JsonSerializer.Serialize(errorEvt, _jsonOptions)).ConfigureAwait(false);
                return;
            }

            // A null reply becomes an empty Message.
            var replyText = reply ?? string.Empty;
            var evtDone = new ProgressEvent
            {
                Type       = "final",
                Stage      = "done",
                Message    = replyText,
                SessionId  = orchestratorReq!.SessionId,
                Timestamp  = DateTimeOffset.UtcNow,
            };
            await writer.WriteLineAsync(JsonSerializer.Serialize(evtDone, _jsonOptions)).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Caught here, cancellation does not reach HandleAsync, so no 499 is set and the
            // chunked response just ends.
            linkedCts.Cancel();
        }
        finally
        {
            try
            {
                // Waits at most 10 seconds for the agent to finish before the response is closed;
                // a slower agent keeps running after this method returns.
                await Task.WhenAny(agentTask, Task.Delay(TimeSpan.FromSeconds(10))).ConfigureAwait(false);
            }
            catch { }
        }
    }

    /// <summary>
    /// Serializes to a byte array first so Content-Length is known before the body is written; it
    /// must run before any other output has been sent.
    /// </summary>
    private async Task WriteAsync(
        HttpListenerResponse resp,
        int statusCode,
        OrchestratorResponse body,
        CancellationToken ct)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body, _jsonOptions);
        resp.StatusCode = statusCode;
        resp.ContentLength64 = bytes.Length;
        await resp.OutputStream.WriteAsync(bytes, ct);
    }
}
