/*
 * Serves the orchestrator over an HTTP listener bound to localhost. The constructor builds one
 * request handler with camelCase, case-insensitive JSON options. RunAsync accepts connections
 * until it is cancelled, answers non-loopback callers with 403 and passes every other request to
 * that handler.
 */
using System.Net;
using System.Text.Json;
using CyneRex.AI.McpHosting;

namespace CyneRex.AI.Orchestrator.Http;

public class OrchestratorHttpServer
{
    private readonly OrchestratorRequestHandler _handler;
    private readonly int _port;

    public OrchestratorHttpServer(AIOrchestrator orchestrator, int port)
    {
        _port = port;
        var jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
        };
        _handler = new OrchestratorRequestHandler(orchestrator, jsonOptions);
    }

    public async Task RunAsync(CancellationToken ct)
    {
        var listener = new HttpListener();
        // Both host forms are registered, so requests addressed to either name on the configured
        // port are accepted.
        listener.Prefixes.Add($"http://localhost:{_port}/");
        listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
        listener.Start();
        System.Console.WriteLine($"[AgentHost] Listening on port {_port}");

        try
        {
            while (!ct.IsCancellationRequested)
            {
                HttpListenerContext context;
                try
                {
                    // WaitAsync lets the token end the wait for a connection. Cancellation or a
                    // closed listener ends RunAsync, and the finally block then closes the
                    // listener.
                    context = await listener.GetContextAsync().WaitAsync(ct);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }

                // Only loopback callers are served.
                if (!SidecarIngress.IsLoopbackAddress(context.Request.RemoteEndPoint?.Address))
                {
                    // Errors while writing the 403 are swallowed so they cannot end the accept
                    // loop.
                    try
                    {
                        context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                        context.Response.Close();
                    }
                    catch
                    {
                    }
                    continue;
                }

                // This call is not awaited, so the loop goes straight back to accepting the next
                // connection while the handler runs.
                _handler.HandleAsync(context, ct);
            }
        }
        finally
        {
            listener.Close();
        }
    }
}
