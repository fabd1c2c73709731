using System.Net;
using System.Net.Sockets;

namespace CyneRex.AI.Orchestrator.Tests;

/// <summary>
/// The program as Program.Build joins it, serving on a free port until disposed; settings go in
/// as command-line arguments, the way the program reads them.
/// </summary>
internal sealed class ProgramHost : IAsyncDisposable
{
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _run;

    public ProgramHost(params string[] settings)
    {
        Port = FreePort();
        var (orchestrator, server) = Program.Build([$"--Orchestrator:Port={Port}", .. settings]);
        Orchestrator = orchestrator;
        _run = server.RunAsync(_cts.Token);
        Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}/"), Timeout = TimeSpan.FromSeconds(60) };
    }

    public int Port { get; }
    public AIOrchestrator Orchestrator { get; }
    public HttpClient Client { get; }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        _cts.Cancel();
        await _run;
    }
}
