// Stand-in host: the three outside servers in one process, each a small ASP.NET Core app on its
// own 127.0.0.1 port. The MCP protocol is done by ModelContextProtocol.AspNetCore; the stand-ins
// only hold the tools.
using System.Text.Json.Nodes;
using CyneRex.AI.Orchestrator;

namespace CyneRex.AI.StandIns;

public sealed class StandInServers : IAsyncDisposable
{
    private readonly WebApplication[] _apps;

    private StandInServers(int modelPort, int projectPort, int browserPort, WebApplication[] apps)
    {
        (ModelPort, ProjectPort, BrowserPort, _apps) = (modelPort, projectPort, browserPort, apps);
    }

    public int ModelPort { get; }
    public int ProjectPort { get; }
    public int BrowserPort { get; }
    public ModelLog Model { get; } = new();
    public ProjectState Project { get; } = new();
    public BrowserState Browser { get; } = new();

    public static async Task<StandInServers> StartAsync(int modelPort, int projectPort, int browserPort)
    {
        var servers = new StandInServers(modelPort, projectPort, browserPort, new WebApplication[3]);
        var model = NewApp(modelPort, _ => { });
        ModelStandIn.Map(model, servers.Model);
        servers._apps[0] = model;
        servers._apps[1] = NewMcpApp<ProjectTools>(projectPort, "Project MCP", servers.Project);
        servers._apps[2] = NewMcpApp<BrowserTools>(browserPort, "Browser MCP", servers.Browser);
        foreach (var app in servers._apps)
            await app.StartAsync();
        return servers;
    }

    private static WebApplication NewApp(int port, Action<IServiceCollection> services)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        services(builder.Services);
        return builder.Build();
    }

    private static WebApplication NewMcpApp<TTools>(int port, string server, object state)
    {
        var app = NewApp(port, services =>
        {
            services.AddSingleton(state.GetType(), state);
            services.AddMcpServer().WithHttpTransport().WithTools<TTools>();
        });
        // One console line per tool call: the tool, its arguments and the unit-of-work header.
        app.Use(async (context, next) =>
        {
            context.Request.EnableBuffering();
            try
            {
                var call = await JsonNode.ParseAsync(context.Request.Body);
                if ((string?)call?["method"] == "tools/call")
                    Console.WriteLine($"[{server}] {call["params"]?["name"]} {call["params"]?["arguments"]?.ToJsonString()} " +
                                      $"{AIOrchestrator.UowIdHeaderName}={context.Request.Headers[AIOrchestrator.UowIdHeaderName]}");
            }
            catch (System.Text.Json.JsonException)
            {
            }
            context.Request.Body.Position = 0;
            await next(context);
        });
        app.MapMcp();
        return app;
    }

    /// <summary>Completes when a server stops, as all do on Ctrl+C or SIGTERM.</summary>
    public Task WaitForShutdownAsync() => Task.WhenAny(_apps.Select(app => app.WaitForShutdownAsync()));

    public async ValueTask DisposeAsync()
    {
        foreach (var app in _apps)
            await app.DisposeAsync();
    }
}
