/*
 * Sums token counts across rounds. RecordChunkUsage keeps the latest usage seen in the current
 * round, CommitRound folds that round into running totals, and the three properties report the
 * totals plus the uncommitted round.
 */
namespace CyneRex.AI.Orchestrator.Infrastructure;

internal sealed class TokenUsageAccumulator
{
    private long? _committedInput;
    private long? _committedOutput;
    private long? _committedTotal;
    private long? _roundInput;
    private long? _roundOutput;
    private long? _roundTotal;

    public long? InputTokens => Add(_committedInput, _roundInput);

    public long? OutputTokens => Add(_committedOutput, _roundOutput);

    public long? TotalTokens => Add(_committedTotal, _roundTotal);

    public void RecordChunkUsage(long? input, long? output, long? total)
    {
        // Values are overwritten, not added, so the last chunk that reports usage wins. A chunk
        // with neither input nor output count is ignored and keeps the earlier values.
        if (input == null && output == null) return;
        _roundInput = input;
        _roundOutput = output;
        _roundTotal = total;
    }

    public (long? Input, long? Output, long? Total) CommitRound()
    {
        var round = (_roundInput, _roundOutput, _roundTotal);
        _committedInput = Add(_committedInput, _roundInput);
        _committedOutput = Add(_committedOutput, _roundOutput);
        _committedTotal = Add(_committedTotal, _roundTotal);
        _roundInput = null;
        _roundOutput = null;
        _roundTotal = null;
        return round;
    }

    /// <summary>
    /// Returns null only when both are null, so an unknown count stays unknown. For example,
    /// committed 100 plus round 30 gives 130, and committed 100 plus a null round gives 100.
    /// </summary>
    private static long? Add(long? first, long? second)
    {
        if (first == null && second == null) return null;
        return (first ?? 0) + (second ?? 0);
    }
}
