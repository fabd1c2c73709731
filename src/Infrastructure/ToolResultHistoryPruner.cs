using System.Collections.Generic;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;

namespace CyneRex.AI.Orchestrator.Infrastructure;

/// <summary>
/// One tool result that a prune pass replaced, with the size of the dropped payload.
/// </summary>
internal readonly record struct PrunedResult(string Function, int Chars);

/// <summary>
/// What a prune pass touched: how many results were replaced, how many characters were freed,
/// and the individual entries.
/// </summary>
internal readonly struct PruneReport
{
    public PruneReport(int prunedCount, long freedChars, IReadOnlyList<PrunedResult> items)
    {
        PrunedCount = prunedCount;
        FreedChars = freedChars;
        Items = items;
    }

    public int PrunedCount { get; }

    public long FreedChars { get; }

    public IReadOnlyList<PrunedResult> Items { get; }

    public void Deconstruct(out int prunedCount, out long freedChars)
    {
        prunedCount = PrunedCount;
        freedChars = FreedChars;
    }
}

/// <summary>
/// Bounds context growth by replacing oversized tool results in the chat history with a short
/// marker, so large payloads are not re-sent to the model on every later request.
/// </summary>
/// <remarks>
/// The model still sees that a call happened (the marker names the tool and the original result
/// size) and can simply re-invoke the tool if it needs the data again.
/// </remarks>
internal static class ToolResultHistoryPruner
{
    internal const string MarkerPrefix = "[Result of ";

    /// <summary>
    /// Prunes every eligible tool result in <paramref name="history"/> in place and reports what
    /// was replaced.
    /// </summary>
    public static PruneReport Prune(ChatHistory history, int thresholdChars)
    {
        // A non-positive threshold disables pruning rather than pruning everything.
        if (thresholdChars <= 0) return new PruneReport(0, 0L, System.Array.Empty<PrunedResult>());

        int pruned = 0;
        long freedChars = 0;
        var items = new List<PrunedResult>();

        foreach (var message in history)
        {
            if (message.Role != AuthorRole.Tool)
                continue;

            // Each pruned text with its function name, so the Content check below can tell
            // whether it is the same payload as any pruned item.
            var prunedTexts = new Dictionary<string, string?>();
            for (int i = 0; i < message.Items.Count; i++)
            {
                if (message.Items[i] is not FunctionResultContent fr) continue;

                var text = fr.Result?.ToString();
                if (!NeedsPruning(text, thresholdChars)) continue;

                // The call id, function and plugin names are kept so the tool result still pairs
                // with its originating call.
                message.Items[i] = new FunctionResultContent(
                    fr.FunctionName,
                    fr.PluginName,
                    fr.CallId,
                    Marker(fr.FunctionName, text!.Length));
                pruned++;
                freedChars += text.Length;
                items.Add(new PrunedResult(fr.FunctionName ?? "(unknown)", text.Length));
                prunedTexts[text] = fr.FunctionName;
            }

            // Safety net for role=tool messages whose result lives in Content rather than in a
            // FunctionResultContent item. If Content holds the same text that was just pruned
            // from an item, it was already counted above and must not be reported twice.
            if (NeedsPruning(message.Content, thresholdChars))
            {
                bool countedElsewhere = prunedTexts.TryGetValue(message.Content!, out var functionName);
                if (!countedElsewhere)
                {
                    freedChars += message.Content!.Length;
                    items.Add(new PrunedResult("(content)", message.Content.Length));
                    pruned++;
                }
                // When Content mirrors a pruned item, the marker reuses that item's function name;
                // otherwise it says "a tool call".
                message.Content = Marker(countedElsewhere ? functionName : null, message.Content!.Length);
            }
        }

        return new PruneReport(pruned, freedChars, items);
    }

    private static bool NeedsPruning(string? text, int thresholdChars)
    {
        if (string.IsNullOrEmpty(text)) return false;
        // Text already starting with the marker prefix is skipped, so repeated passes never
        // re-prune or re-count a marker.
        return text.Length > thresholdChars && !text.StartsWith(MarkerPrefix, System.StringComparison.Ordinal);
    }

    private static string Marker(string? functionName, int originalChars)
        => $"{MarkerPrefix}{(string.IsNullOrEmpty(functionName) ? "a tool call" : functionName)} omitted from history ({originalChars} chars). Call the tool again if you need this data.]";
}
