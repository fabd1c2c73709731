// Stand-in for the platform's Browser MCP server (:6108): browser instances held in memory, each
// with its current URL; no real browser is driven.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Server;

namespace CyneRex.AI.StandIns;

public sealed class BrowserState
{
    private int _lastId = 100;

    public ConcurrentDictionary<int, string> Urls { get; } = new();

    internal int NextId() => Interlocked.Increment(ref _lastId);
}

[McpServerToolType]
public sealed class BrowserTools(BrowserState browser)
{
    [McpServerTool(Name = "StartBrowser"), Description("Starts a new browser instance and returns its id.")]
    public string StartBrowser(int instanceId)
    {
        var id = browser.NextId();
        browser.Urls[id] = "about:blank";
        return JsonSerializer.Serialize(new { success = true, body = new { id } });
    }

    [McpServerTool(Name = "NavigateToUrl"), Description("Opens a URL in the instance.")]
    public string NavigateToUrl(int instanceId, string url)
    {
        browser.Urls[instanceId] = url;
        return JsonSerializer.Serialize(new { success = true, body = new { instanceId, url } });
    }

    [McpServerTool(Name = "GetDomText"), Description("Text of the instance's page elements matching the tag filter.")]
    public string GetDomText(int instanceId, string tagFilter) =>
        $"instance {instanceId} at {browser.Urls.GetValueOrDefault(instanceId, "about:blank")}, tagFilter '{tagFilter}': no matching elements";

    [McpServerTool(Name = "Pause"), Description("Waits the given milliseconds.")]
    public async Task<string> Pause(int ms, CancellationToken cancellationToken)
    {
        await Task.Delay(ms, cancellationToken);
        return $"paused {ms} ms";
    }
}
