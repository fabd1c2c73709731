/*
 * Outcome of a call: the reply text, a success flag and an optional error message.
 */
namespace CyneRex.AI.Orchestrator.Models;

public class OrchestratorResponse
{
    public string? Reply { get; set; }
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
