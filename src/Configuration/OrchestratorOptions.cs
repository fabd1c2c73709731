namespace CyneRex.AI.Orchestrator.Configuration;

/// <summary>
/// Host-level settings for the local HTTP service and for what goes into the model's context.
/// </summary>
public sealed class OrchestratorOptions
{
    /// <summary>Default port for the localhost REST /agent/chat and /assistant/chat endpoints. Default: 6111.</summary>
    public int Port { get; set; } = 6111;

    // ─── Multimodal / context hygiene ────────────────────────────────────────

    /// <summary>
    /// When true, diagram images are delivered to the model. Default: true.
    /// </summary>
    public bool SendDiagramImagesToModel { get; set; } = true;

    /// <summary>
    /// Maximum number of diagram or user images sent to the model in a single
    /// turn. Default: 2.
    /// </summary>
    public int MaxDiagramImagesPerTurn { get; set; } = 2;

    /// <summary>
    /// When true, large tool results are pruned. Default: true.
    /// </summary>
    public bool PruneLargeToolResults { get; set; } = true;

    /// <summary>
    /// Threshold (chars) above which a tool result is pruned. Default: 1500.
    /// </summary>
    public int ToolResultPruneThresholdChars { get; set; } = 1500;
}
