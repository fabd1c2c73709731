using System.Text;

namespace CyneRex.AI.Orchestrator.Infrastructure;

internal partial class McpToolsLoader
{
    /// <summary>
    /// Plugin name for one MCP endpoint, built from its host and port so that two servers on one
    /// host (Project MCP on :6107, Browser MCP on :6108) get different names; every character
    /// other than a letter, digit or underscore becomes an underscore, as Semantic Kernel requires.
    /// </summary>
    internal static string GetPluginName(string endpoint)
    {
        var uri = new Uri(endpoint, UriKind.Absolute);
        var name = new StringBuilder("mcp_");
        foreach (var c in $"{uri.Host}_{uri.Port}")
            name.Append(char.IsAsciiLetterOrDigit(c) ? c : '_');
        return name.ToString();
    }
}
