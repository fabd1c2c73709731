/*
 * Handles per-session upkeep for the orchestrator: logging what a chat reply reports about itself,
 * tearing down a session's cached state and kernel, and signalling cancellation to a running
 * session. These methods share the instance's session cache, its per-session locks, its kernel
 * factory and its map of active cancellation sources, all keyed by session id. The file also holds
 * static, case-insensitive continuation phrases in Russian and English, plus two patterns for
 * think-tag blocks.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel.Connectors.OpenAI;
using Microsoft.Extensions.Logging;
using CyneRex.AI.Orchestrator.Configuration;
using CyneRex.AI.Orchestrator.Infrastructure;
using CyneRex.AI.Orchestrator.Infrastructure.Interfaces;
using CyneRex.AI.Orchestrator.Models;
using ModelContextProtocol.Client;

namespace CyneRex.AI.Orchestrator
{
    public partial class AIOrchestrator
    {
        private void LogResponseMetrics(string sessionId, ChatMessageContent response, string reply)
        {
            _logger.LogInformation("Session {SessionId}: response size {ReplyLength} chars", sessionId, reply.Length);

            if (response.Metadata != null)
            {
                // Each metadata entry is logged only when its key exists with a non-null value, so
                // providers that omit usage, finish reason or reasoning tokens produce no line for
                // it.
                if (response.Metadata.TryGetValue("Usage", out var usage) && usage != null)
                    _logger.LogInformation("Session {SessionId}: token usage — {Usage}", sessionId, usage);

                if (response.Metadata.TryGetValue("FinishReason", out var finishReason) && finishReason != null)
                    _logger.LogInformation("Session {SessionId}: finish reason — {FinishReason}", sessionId, finishReason);

                if (response.Metadata.TryGetValue("ReasoningTokens", out var reasoningTokens) && reasoningTokens != null)
                    _logger.LogInformation("Session {SessionId}: reasoning tokens — {ReasoningTokens}", sessionId, reasoningTokens);
            }

            var items = response.Items;
            if (items is not null && items.Count > 0)
                foreach (var r in response.Items)
                {
                    var t = r.ToString();
                    // Reasoning items are recognised by runtime type name alone,
                    // case-insensitively, so any item type whose name contains "Reasoning" or
                    // "Thinking" is logged.
                    if (r.GetType().Name.Contains("Reasoning", StringComparison.OrdinalIgnoreCase) ||
                        r.GetType().Name.Contains("Thinking", StringComparison.OrdinalIgnoreCase))
                    {
                        // Long text is cut for the log: a 450-char item logs its first 300 chars
                        // plus "...", while a 300-char item logs in full.
                        var rPreview = t?.Length > 300 ? t[..300] + "..." : t;
                        _logger.LogInformation("Session {SessionId}: reasoning content ({Type}, {Length} chars): {Preview}",
                            sessionId, r.GetType().Name, t?.Length ?? 0, rPreview);
                    }
                }
        }

        /// <summary>
        /// Drops the cached session and its lock entry, then awaits the factory's disposal of that
        /// session's kernel resources.
        /// </summary>
        public async Task CleanupSessionAsync(string sessionId)
        {
            _sessionCache.Remove(sessionId);
            _sessionLocks.TryRemove(sessionId, out _);
            await _kernelFactory.DisposeSessionAsync(sessionId).ConfigureAwait(false);
        }

        public void Cancel(string sessionId)
        {
            // An unknown session id does nothing, and the entry stays in the map after cancelling.
            if (_activeSessions.TryGetValue(sessionId, out var cts))
            {
                // If the cancellation source was already disposed, the cancel request is quietly
                // ignored.
                try { cts.Cancel(); }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        private static readonly HashSet<string> ContinuationPhrases = new(StringComparer.OrdinalIgnoreCase)
        {
            "продолжай", "продолжи", "продолжай пожалуйста", "продолжи пожалуйста",
            "дальше", "давай дальше", "продолжаем",
            "continue", "go on", "keep going", "proceed", "carry on"
        };

        /// <summary>
        /// Regex for stripping reasoning/thinking blocks from LLM output.
        /// Matches: [think]...[/think] — multiline content.
        /// The inline variant matches unclosed [think] tags that run to end-of-line.
        /// </summary>
        private static readonly Regex ThinkBlockRegex = new(@"\[think\].*?\[/think\]", RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Without Singleline, [^\n]* stops at the newline, so only the rest of the tagged line is
        /// matched.
        /// </summary>
        private static readonly Regex ThinkInlineRegex = new(@"\[think\][^\n]*", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }
}
