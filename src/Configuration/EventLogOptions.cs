namespace CyneRex.AI.Orchestrator.Configuration;

/// <summary>
/// Settings for the per-day JSONL event log, covering size-based rotation, age-based cleanup and a
/// limit on the whole folder.
/// </summary>
public sealed class EventLogOptions
{
    /// <summary>
    /// Per-day JSONL event log. Default: enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Override the per-day log folder.</summary>
    public string? Directory { get; set; }

    /// <summary>
    /// Max size of a single event-log file before rotating.
    /// Default: 25 MB.
    /// </summary>
    public int MaxFileSizeMB { get; set; } = 25;

    /// <summary>Max number of rotated backups kept on disk. Default: 3.</summary>
    public int MaxFileCount { get; set; } = 3;

    /// <summary>Auto-delete log files older than this many days. Default: 14.</summary>
    public int RetentionDays { get; set; } = 14;

    /// <summary>
    /// Soft cap on total megabytes in the log folder. Default: 1024.
    /// </summary>
    public int MaxTotalMB { get; set; } = 1024;
}
