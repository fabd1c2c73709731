namespace CyneRex.AI.Orchestrator.Configuration;

/// <summary>
/// Settings that apply only to Assistant mode.
/// </summary>
public sealed class AssistantOptions
{
    /// <summary>MCP tools available in Assistant mode. Default: ReadOnly.</summary>
    public AssistantToolsMode ToolsMode { get; set; } = AssistantToolsMode.ReadOnly;
}
