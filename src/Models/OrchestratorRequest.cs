/*
 * Input for one orchestrator call: the user's message, model and endpoint settings, numeric
 * limits, optional task and unit identifiers, an instance number and optional seed messages.
 */
namespace CyneRex.AI.Orchestrator.Models;

public class OrchestratorRequest
{
    public string   SessionId      { get; set; } = string.Empty;
    public string   UserMessage    { get; set; } = string.Empty;
    public string   ModelId        { get; set; } = string.Empty;
    public string   Token          { get; set; } = string.Empty;
    public string   ServerEndpoint { get; set; } = string.Empty;
    public string[] McpEndpoints   { get; set; } = [];

    public int    MaxTokens   { get; set; } = 0;
    public double Temperature { get; set; }
    public int    MaxSteps    { get; set; } = 0;

    public string?           TaskId       { get; set; }
    public string?           UowId        { get; set; }
    /// <summary>
    /// This is a plain int, so when no instance is set it arrives as 0.
    /// </summary>
    public int               InstanceId   { get; set; }
    public SeedMessageDto[]? SeedMessages { get; set; }
}
