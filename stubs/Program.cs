// Stand-in entry point: starts the model endpoint and the Project and Browser MCP stand-ins on
// 127.0.0.1 (ports: --ModelPort, --ProjectPort, --BrowserPort) and serves until Ctrl+C or SIGTERM.
using CyneRex.AI.StandIns;
using Microsoft.Extensions.Configuration;

var config = new ConfigurationBuilder().AddCommandLine(args).Build();
await using var servers = await StandInServers.StartAsync(
    config.GetValue("ModelPort", 6110),
    config.GetValue("ProjectPort", 6107),
    config.GetValue("BrowserPort", 6108));

Console.WriteLine($"[StandIns] model http://127.0.0.1:{servers.ModelPort}  project MCP http://127.0.0.1:{servers.ProjectPort}/  browser MCP http://127.0.0.1:{servers.BrowserPort}/");
await servers.WaitForShutdownAsync();
