/*
 * Starts the orchestrator's HTTP server and runs it until Ctrl+C. Build reads the settings and
 * creates one logger factory and one event log, which the kernel factory and the orchestrator
 * share. It then hands the orchestrator to the server. Main only wires up cancellation and awaits
 * the server. The tests call Build themselves so they can get at both objects.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using CyneRex.AI.Orchestrator.Configuration;
using CyneRex.AI.Orchestrator.Http;
using CyneRex.AI.Orchestrator.Infrastructure;

namespace CyneRex.AI.Orchestrator;

public static class Program
{
    public static async Task Main(string[] args)
    {
        using var cts = new CancellationTokenSource();
        // Setting e.Cancel stops Ctrl+C from ending the process at once. The token then ends
        // RunAsync, and the using declaration still disposes the token source.
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            cts.Cancel();
        };
        // Main drops the orchestrator here; only the server it was handed keeps using it.
        var (_, server) = Build(args);
        await server.RunAsync(cts.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads appsettings.json, environment variables and the command line (later sources win),
    /// and joins the orchestrator's parts into the HTTP server that serves them.
    /// </summary>
    internal static (AIOrchestrator Orchestrator, OrchestratorHttpServer Server) Build(string[] args)
    {
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddEnvironmentVariables()
            .AddCommandLine(args)
            .Build();

        // A missing section binds to null, so each options class falls back to its defaults. A
        // single key still overrides its default; ProgramHost, for example, passes
        // --Orchestrator:Port=<port> on the command line.
        var orchestratorOptions = configuration.GetSection("Orchestrator").Get<OrchestratorOptions>() ?? new OrchestratorOptions();
        var assistantOptions = configuration.GetSection("Assistant").Get<AssistantOptions>() ?? new AssistantOptions();
        var eventLogOptions = configuration.GetSection("EventLog").Get<EventLogOptions>() ?? new EventLogOptions();
        var promptOptions = configuration.GetSection("Prompts").Get<PromptOptions>() ?? new PromptOptions();

        // The console is the only log sink, and every logger below comes from this one factory.
        var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole());
        var eventLog = new OrchestratorEventLog(eventLogOptions, loggerFactory.CreateLogger<OrchestratorEventLog>());
        var kernelFactory = new OrchestratorKernelFactory(
            loggerFactory.CreateLogger<OrchestratorKernelFactory>(),
            eventLog,
            orchestratorOptions.MaxDiagramImagesPerTurn);
        var orchestrator = new AIOrchestrator(
            new OrchestratorSessionCache(),
            kernelFactory,
            new McpToolsLoader(loggerFactory),
            loggerFactory.CreateLogger<AIOrchestrator>(),
            eventLog,
            promptOptions,
            assistantOptions,
            orchestratorOptions);

        // The server listens on the Orchestrator section's Port, or on the default from
        // OrchestratorOptions when none is configured.
        return (orchestrator, new OrchestratorHttpServer(orchestrator, orchestratorOptions.Port));
    }
}
