using System.Net.Http.Json;
using System.Text.Json;
using CyneRex.AI.StandIns;

namespace CyneRex.AI.Orchestrator.Tests;

/// <summary>
/// The stand-ins and the program, started once for the job tests; every request names the
/// stand-ins as its model endpoint and MCP servers.
/// </summary>
public sealed class JobsFixture : IAsyncLifetime
{
    public StandInServers StandIns { get; private set; } = null!;
    internal ProgramHost Host { get; private set; } = null!;
    /// <summary>
    /// A new directory name for each fixture keeps log files from other runs out of the EventLog
    /// test.
    /// </summary>
    public string LogDirectory { get; } = Path.Combine(Path.GetTempPath(), "orchestrator-tests-" + Guid.NewGuid().ToString("N"));

    public async Task InitializeAsync()
    {
        StandIns = await StandInServers.StartAsync(ProgramHost.FreePort(), ProgramHost.FreePort(), ProgramHost.FreePort());
        Host = new ProgramHost($"--EventLog:Directory={LogDirectory}");
    }

    public async Task DisposeAsync()
    {
        await Host.DisposeAsync();
        await StandIns.DisposeAsync();
    }

    /// <summary>A chat request body; <paramref name="extra"/> adds or overrides fields.</summary>
    public Dictionary<string, object?> Request(string sessionId, string message, object? extra = null)
    {
        var body = new Dictionary<string, object?>
        {
            ["sessionId"] = sessionId,
            ["userMessage"] = message,
            ["modelId"] = "stand-in",
            ["token"] = "none",
            ["serverEndpoint"] = $"http://127.0.0.1:{StandIns.ModelPort}",
            ["mcpEndpoints"] = new[] { $"http://127.0.0.1:{StandIns.ProjectPort}/", $"http://127.0.0.1:{StandIns.BrowserPort}/" },
        };
        // Each public property of the anonymous extra object becomes a field. For example, new {
        // maxSteps = 2 } adds maxSteps, and a sessionId property would replace the one set above.
        foreach (var property in extra?.GetType().GetProperties() ?? [])
            body[property.Name] = property.GetValue(extra);
        return body;
    }

    public async Task<string> ReplyAsync(string path, object body)
    {
        var response = await Host.Client.PostAsJsonAsync(path, body);
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // Success is asserted before reply is read, so a failed turn puts the whole response body
        // into the test output.
        Assert.True(json.RootElement.GetProperty("success").GetBoolean(), json.RootElement.ToString());
        return json.RootElement.GetProperty("reply").GetString()!;
    }

    /// <summary>The NDJSON events of a stream request, in order.</summary>
    public async Task<List<JsonElement>> StreamAsync(string path, object body)
    {
        var response = await Host.Client.PostAsJsonAsync(path, body);
        var text = await response.Content.ReadAsStringAsync();
        // Blank lines are dropped, and every other line must parse as one JSON event.
        return text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => JsonDocument.Parse(line).RootElement).ToList();
    }
}

/// <summary>
/// Every class in the Jobs collection shares one JobsFixture, and xUnit runs the tests of one
/// collection one at a time.
/// </summary>
[CollectionDefinition("Jobs")]
public sealed class JobsCollection : ICollectionFixture<JobsFixture>;
