/*
 * A role and content pair; both default to empty strings, not null.
 */
namespace CyneRex.AI.Orchestrator.Models;

public class SeedMessageDto
{
    public string Role    { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
}
