/*
 * Holds one session identifier, empty rather than null when unset.
 */
namespace CyneRex.AI.Orchestrator.Models;

public class CancelRequest
{
    public string SessionId { get; set; } = string.Empty;
}
