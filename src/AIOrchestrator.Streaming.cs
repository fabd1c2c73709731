/*
 * Runs one chat turn per session and streams its progress. Calls for the same session id are
 * serialised through a per-session semaphore before they reach ChatAsync. While a completion
 * streams, StreamWithLlmThinkingAsync counts the assistant messages added to the history as
 * finished rounds and stops once the step cap is reached. It also splits the streamed text into
 * sentences and sends them as "llm_thinking" progress events, and logs token usage for each round.
 * Helper methods build the run-context prompt block, remove or add verdict lines, choose the
 * Russian or English text, tidy the final reply, and retry transient HTTP failures.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel.Connectors.OpenAI;
using CyneRex.AI.Orchestrator.Configuration;
using CyneRex.AI.Orchestrator.Infrastructure;
using CyneRex.AI.Orchestrator.Infrastructure.Interfaces;
using CyneRex.AI.Orchestrator.Models;

namespace CyneRex.AI.Orchestrator
{
    public partial class AIOrchestrator
    {
        /// <summary>
        /// Returns an empty string when there is neither a task id nor a positive instance id, so
        /// nothing is added to the prompt. Otherwise it builds a "# THIS RUN" block. For example,
        /// taskId "t1" with instanceId 0 gives the heading, "Your task id: t1.", and then the
        /// no-browser guidance, because the else branch depends only on instanceId.
        /// </summary>
        internal static string BuildAiCubeRunContext(string taskId, int instanceId)
        {
            if (string.IsNullOrEmpty(taskId) && instanceId <= 0)
            {
                return string.Empty;
            }

            var sb = new StringBuilder("\n\n# THIS RUN\n");
            if (!string.IsNullOrEmpty(taskId))
            {
                sb.Append("Your task id: ").Append(taskId).Append(".\n");
            }

            if (instanceId > 0)
            {
                sb.Append("Your browser's instanceId (port): ").Append(instanceId).Append(". ")
                  .Append("Pass instanceId=").Append(instanceId).Append(" to every tool that takes it. ")
                  .Append("Any other instanceId is another task's browser — never touch it, never list or probe other instances. ")
                  .Append("The orchestrator rewrites a wrong instanceId to yours anyway. ")
                  .Append("Your browser ALREADY RUNS — do not call StartBrowser on your own initiative; call it only when the task text explicitly asks to ")
                  .Append("(re)start a browser. StartBrowser RESTARTS this task's browser with the project's profile (old tabs are gone) and returns its NEW instanceId — ")
                  .Append("use that id from then on. If your browser stops responding, report FAILURE instead of restarting it on your own.");
            }
            else
            {
                sb.Append("No browser instance is bound to this run. If the task needs a browser, call StartBrowser: the browser it starts becomes this run's own instance and later browser tools are routed to it automatically (omit instanceId or pass 0). Never pass an instanceId you discovered yourself — other instances belong to other tasks.");
            }

            return sb.ToString();
        }
        
        /// <summary>
        /// Chooses the notice language from the user's message and removes any verdict line already
        /// in the partial reply. It then always appends VerdictFailure as the last line, so the
        /// result carries exactly one trailing verdict. When the stripped body is blank, only the
        /// notice and the failure verdict remain.
        /// </summary>
        internal static string ApplyStepLimitVerdict(string partialReply, string userMessage)
        {
            var notice = ContainsCyrillic(userMessage) ? StepLimitNoticeRu : StepLimitNoticeEn;
            var body = StripVerdictLine(partialReply);
            return string.IsNullOrWhiteSpace(body)
                ? notice + "\n" + VerdictFailure
                : notice + "\n\n" + body + "\n" + VerdictFailure;
        }

        /// <summary>
        /// Removes the session from the cache, disposes its kernel session and then drops its lock
        /// entry, in that order. If the dispose call throws, the exception is logged and not
        /// rethrown, and the lock entry remains in _sessionLocks.
        /// </summary>
        private async Task DisposeOneShotSessionAsync(string sessionId)
        {
            try
            {
                _sessionCache.Remove(sessionId);
                await _kernelFactory.DisposeSessionAsync(sessionId).ConfigureAwait(false);
                _sessionLocks.TryRemove(sessionId, out _);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Session {SessionId}: failed to dispose one-shot AI action session.", sessionId);
            }
        }

        internal static string StripVerdictLine(string reply)
        {
            if (string.IsNullOrWhiteSpace(reply))
            {
                return string.Empty;
            }

            // Line endings are normalised and trailing whitespace is trimmed before the split, so
            // a trailing newline cannot leave an empty last line that would hide the verdict line.
            var lines = reply.Replace("\r\n", "\n").TrimEnd().Split('\n');
            var last = lines.Length - 1;
            // Only the last line is checked. Leading whitespace is ignored and the prefix match is
            // case-insensitive, so a verdict-like line earlier in the reply is kept.
            if (last >= 0 && lines[last].TrimStart().StartsWith(VerdictPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return string.Join("\n", lines, 0, last).TrimEnd();
            }

            // Even when no verdict line is found, the result comes back with "\n" line endings and
            // trailing whitespace removed.
            return string.Join("\n", lines).TrimEnd();
        }

        /// <summary>
        /// Reads the live size of the concurrent dictionary; the value can change while the caller
        /// is using it.
        /// </summary>
        internal int ActiveSessionCount => _activeSessions.Count;

        internal int SessionLockCount => _sessionLocks.Count;

        internal static string StaleContinuationReplyFor(string userMessage) =>
            ContainsCyrillic(userMessage) ? StaleContinuationReplyRu : StaleContinuationReplyEn;

        internal static string IterationCapFallbackReplyFor(string userMessage) =>
            ContainsCyrillic(userMessage) ? IterationCapFallbackReplyRu : IterationCapFallbackReplyEn;

        /// <summary>
        /// Any character in the U+0400–U+04FF block counts as Cyrillic. Null or empty input also
        /// returns true, which selects the Russian variant.
        /// </summary>
        private static bool ContainsCyrillic(string s)
        {
            if (string.IsNullOrEmpty(s)) return true;
            for (var i = 0; i < s.Length; i++)
            {
                var c = s[i];
                if (c >= '\u0400' && c <= '\u04FF') return true;
            }
            return false;
        }

        /// <summary>
        /// Maps a session id to a CancellationTokenSource.
        /// </summary>
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _activeSessions = new ConcurrentDictionary<string, CancellationTokenSource>();

        /// <summary>
        /// Holds one SemaphoreSlim(1,1) per session id. HandleAsync and HandleStreamAsync create
        /// entries on demand, and DisposeOneShotSessionAsync removes them.
        /// </summary>
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _sessionLocks = new ConcurrentDictionary<string, SemaphoreSlim>();

        public AIOrchestrator(
            OrchestratorSessionCache sessionCache,
            IKernelFactory kernelFactory,
            IMcpToolsLoader mcpToolsLoader,
            ILogger<AIOrchestrator>? logger = null,
            OrchestratorEventLog? eventLog = null,
            PromptOptions? prompts = null,
            AssistantOptions? assistant = null,
            OrchestratorOptions? orchestrator = null)
        {
            // Only these three dependencies are required. Option objects fall back to fresh
            // defaults, and the event log may stay null, which is why the logging code uses "?.".
            _sessionCache = sessionCache ?? throw new ArgumentNullException(nameof(sessionCache));
            _kernelFactory = kernelFactory ?? throw new ArgumentNullException(nameof(kernelFactory));
            _mcpToolsLoader = mcpToolsLoader ?? throw new ArgumentNullException(nameof(mcpToolsLoader));
            _eventLog = eventLog;
            _prompts = prompts ?? new PromptOptions();
            _assistant = assistant ?? new AssistantOptions();
            _orchestrator = orchestrator ?? new OrchestratorOptions();
            _logger = logger ?? NullLogger<AIOrchestrator>.Instance;
        }

        
        /// <summary>
        /// Non-streaming entry point. It goes through the same per-session lock and ChatAsync path
        /// as HandleStreamAsync, but passes a NullProgressChannel and no seed messages.
        /// </summary>
        public async Task<string> HandleAsync(
            string sessionId,
            string userMessage,
            string modelId,
            string? token,
            string serverEndpoint,
            IEnumerable<string> mcpEndpoints,
            OrchestratorMode mode,
            int maxTokens = 0,
            double temperature = 0,
            int maxSteps = 0,
            string? taskId = null,
            int instanceId = 0,
            string? uowId = null,
            CancellationToken ct = default)
        {
            var sessionLock = _sessionLocks.GetOrAdd(sessionId, _ => new SemaphoreSlim(1, 1));
            // WaitAsync sits outside the try block, so if cancellation happens while waiting,
            // Release is never called for a slot that was not acquired.
            await sessionLock.WaitAsync(ct).ConfigureAwait(false);

            try
            {
                // ChatAsync takes temperature before maxTokens, which is the reverse of this
                // method's parameter order.
                return await ChatAsync(sessionId, userMessage, modelId, NullProgressChannel.Instance, ct, serverEndpoint, mode, temperature, maxTokens, null, mcpEndpoints, maxSteps, taskId, instanceId, uowId, token).ConfigureAwait(false);
            }
            finally
            {
                sessionLock.Release();
            }
        }

        /// <summary>
        /// Streaming entry point. Progress events go to the given channel, and seed messages pass
        /// through to ChatAsync.
        /// </summary>
        public async Task<string> HandleStreamAsync(
            string sessionId,
            string userMessage,
            string modelId,
            string? token,
            string serverEndpoint,
            IEnumerable<string> mcpEndpoints,
            OrchestratorMode mode,
            int maxTokens,
            double temperature,
            IProgressChannel progress,
            CancellationToken ct = default,
            IEnumerable<SeedMessageDto>? seedMessages = null,
            int maxSteps = 0,
            string? taskId = null,
            int instanceId = 0,
            string? uowId = null)
        {
            var sessionLock = _sessionLocks.GetOrAdd(sessionId, _ => new SemaphoreSlim(1, 1));
            await sessionLock.WaitAsync(ct).ConfigureAwait(false);

            try
            {
                return await ChatAsync(sessionId, userMessage, modelId, progress, ct, serverEndpoint, mode, temperature, maxTokens, seedMessages, mcpEndpoints, maxSteps, taskId, instanceId, uowId, token).ConfigureAwait(false);
            }
            finally
            {
                sessionLock.Release();
            }
        }

        /// <summary>
        /// Adds a user message containing the rendered diagram images and streams one more
        /// completion over the same history. The tuple it returns is read by position.
        /// </summary>
        private async Task<(string? Reply, long? PromptTokens, long? CompletionTokens, long? TotalTokens)> RunDiagramImagePassAsync(
            IChatCompletionService chatService,
            Kernel kernel,
            ChatHistory history,
            OpenAIPromptExecutionSettings settings,
            IReadOnlyList<DiagramImage> images,
            IProgressChannel progress,
            string sessionId,
            CancellationToken ct)
        {
            var message = DiagramImageFilter.BuildUserMessage(images);
            history.Add(message);

            _logger.LogInformation(
                "Session {SessionId}: showing the model {Count} diagram render(s), {Bytes} bytes total.",
                sessionId, images.Count, images.Sum(i => i.Bytes.Length));

            try
            {
                return await StreamWithLlmThinkingAsync(
                        chatService, kernel, history, settings, progress, sessionId, ct)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The image message is taken out again so the history holds only the text
                // exchange. The all-null tuple tells the caller to keep its earlier text answer.
                // Cancellation is not caught and still propagates.
                history.Remove(message);
                _logger.LogWarning(ex,
                    "Session {SessionId}: the model would not accept the diagram render, keeping the text-only answer. Set Orchestrator:SendDiagramImagesToModel=false to stop attempting this.",
                    sessionId);
                return (null, null, null, null);
            }
        }

        /// <summary>
        /// Returns null only when both values are null; otherwise a missing side counts as zero.
        /// For example, 10 and null give 10.
        /// </summary>
        private static long? AddTokens(long? first, long? second)
            => first.HasValue || second.HasValue ? (first ?? 0) + (second ?? 0) : null;

        private void LogRoundUsage(string sessionId, int round, (long? Input, long? Output, long? Total) roundUsage)
        {
            // A round that reports only a total, with no input or output count, is not logged.
            if (!roundUsage.Input.HasValue && !roundUsage.Output.HasValue)
            {
                return;
            }

            _eventLog?.Log(sessionId, new
            {
                Timestamp = DateTimeOffset.UtcNow,
                Stage = "round_usage",
                SessionId = sessionId,
                Round = round,
                InputTokens = roundUsage.Input,
                OutputTokens = roundUsage.Output,
                TotalTokens = roundUsage.Total,
            });
        }

        /// <summary>
        /// Streams one completion and returns the cleaned text with the accumulated token counts.
        /// Auto-invoked tool calls add messages to the history during the stream. Each new
        /// assistant message found there closes a round and commits its usage. A chunk that carries
        /// the assistant role after content has been seen marks the start of the next round.
        /// </summary>
        private async Task<(string? Content, long? Input, long? Output, long? Total)> StreamWithLlmThinkingAsync(
            IChatCompletionService chatService,
            Kernel kernel,
            ChatHistory history,
            OpenAIPromptExecutionSettings settings,
            IProgressChannel progress,
            string sessionId,
            CancellationToken ct,
            bool emitAgentSteps = false,
            int? maxSteps = null)
        {
            var fullReply = new System.Text.StringBuilder();
            var pending = new System.Text.StringBuilder();
            var usage = new TokenUsageAccumulator();
            var stepText = new System.Text.StringBuilder();
            var sawContentSinceLastRoundStart = false;

            // Scanning starts at the current end of the history, so only messages added during
            // this stream are counted as rounds.
            var historyScanIndex = history.Count;
            var completedRounds = 0;

            // A positive int stored under MaxStepsDataKey in kernel.Data overrides
            // MaxAutoInvocationAttempts.
            var resolvedMax = kernel.Data.TryGetValue(MaxStepsDataKey, out var maxObj) && maxObj is int maxInt && maxInt > 0
                ? maxInt
                : MaxAutoInvocationAttempts;

            await foreach (var chunk in chatService.GetStreamingChatMessageContentsAsync(
                history, settings, kernel, ct).ConfigureAwait(false))
            {
                // Walks every message added since the last chunk. Each assistant message is one
                // completed round, and its usage is committed so later chunks count toward the
                // next round.
                while (historyScanIndex < history.Count)
                {
                    if (history[historyScanIndex].Role == AuthorRole.Assistant)
                    {
                        completedRounds++;
                        LogRoundUsage(sessionId, completedRounds, usage.CommitRound());
                    }
                    historyScanIndex++;
                }

                if (completedRounds >= resolvedMax)
                {
                    _logger.LogWarning(
                        "Session {SessionId}: LLM round limit reached mid-stream (limit={Limit}) without the invocation filter firing — the model kept starting rounds that produced no successful tool call. Aborting the stream, keeping partial text.",
                        sessionId, resolvedMax);
                    // The flag lets later code see that the cap ended the stream. Breaking here
                    // keeps the text gathered so far.
                    kernel.Data[IterationCapHitDataKey] = true;
                    break;
                }

                // Streamed content chunks usually carry no role, so an assistant-role chunk that
                // follows such content marks a new round. Leftover text is flushed as thinking, an
                // agent step is emitted when requested, and a newline keeps the rounds' text apart
                // in fullReply.
                if (chunk.Role == AuthorRole.Assistant && fullReply.Length > 0 && sawContentSinceLastRoundStart)
                {
                    sawContentSinceLastRoundStart = false;
                    var intermediate = pending.ToString().Trim();
                    if (intermediate.Length >= MinLlmThinkingLength)
                    {
                        await EmitLlmThinkingAsync(progress, sessionId, intermediate, ct).ConfigureAwait(false);
                    }
                    pending.Clear();

                    if (emitAgentSteps)
                    {
                        await EmitAgentStepAsync(progress, sessionId, kernel, maxSteps, stepText.ToString(), ct).ConfigureAwait(false);
                    }
                    stepText.Clear();

                    if (fullReply[^1] != '\n') fullReply.Append('\n');
                }

                if (chunk.Role != AuthorRole.Assistant && !string.IsNullOrEmpty(chunk.Content))
                {
                    sawContentSinceLastRoundStart = true;
                }

                // Usage metadata is read by reflection in ExtractTokenUsage, so the type of its
                // value does not matter.
                if (chunk.Metadata is not null
                    && chunk.Metadata.TryGetValue("Usage", out var usageObj)
                    && usageObj is not null)
                {
                    var (chunkInput, chunkOutput, chunkTotal) = ExtractTokenUsage(usageObj);
                    usage.RecordChunkUsage(chunkInput, chunkOutput, chunkTotal);
                }

                var delta = chunk.Content;
                if (string.IsNullOrEmpty(delta)) continue;

                fullReply.Append(delta);
                pending.Append(delta);
                stepText.Append(delta);

                // At most one sentence is emitted per chunk. For example, the buffer "Done. Next"
                // has its boundary at index 4, so "Done." is emitted and " Next" stays pending.
                // Any further sentences wait for later chunks or the final flush.
                var buf = pending.ToString();
                int boundary;
                if ((boundary = FindSentenceBoundary(buf)) >= 0)
                {
                    var sentence = buf[..(boundary + 1)].Trim();
                    pending.Clear();
                    if (boundary + 1 < buf.Length)
                        pending.Append(buf[(boundary + 1)..]);

                    // A sentence that starts with ThinkTag is emitted without the tag. If the text
                    // after the tag is too short, the whole sentence, tag included, is used
                    // instead.
                    var cleanThought = IsThinkSentence(sentence, out var thought) ? thought : sentence;
                    if (cleanThought.Length >= MinLlmThinkingLength)
                    {
                        await EmitLlmThinkingAsync(progress, sessionId, cleanThought, ct).ConfigureAwait(false);
                    }
                }
            }

            // Text with no sentence boundary is flushed once after the stream ends, provided it
            // meets the minimum length.
            var remaining = pending.ToString().Trim();
            if (remaining.Length >= MinLlmThinkingLength)
            {
                var thinkContent = IsThinkSentence(remaining, out var thinkClean) ? thinkClean : remaining;
                await EmitLlmThinkingAsync(progress, sessionId, thinkContent, ct).ConfigureAwait(false);
            }

            // The last round has no following assistant message in the history, so its usage is
            // committed here as round completedRounds + 1.
            LogRoundUsage(sessionId, completedRounds + 1, usage.CommitRound());

            var cleanedReply = RemoveThinkLines(fullReply.ToString());
            return (cleanedReply, usage.InputTokens, usage.OutputTokens, usage.TotalTokens);
        }

        /// <summary>
        /// Tries each candidate property name in order and takes the first one whose value is an
        /// int or a long. A value of any other type is skipped, and if no name matches, that count
        /// is null.
        /// </summary>
        private static (long? Input, long? Output, long? Total) ExtractTokenUsage(object usage)
        {
            var t = usage.GetType();
            long? Get(string[] names)
            {
                foreach (var name in names)
                {
                    var p = t.GetProperty(name);
                    if (p is null) continue;
                    var v = p.GetValue(usage);
                    if (v is int i) return i;
                    if (v is long l) return l;
                }
                return null;
            }

            return
            (
                Get(["InputTokenCount", "PromptTokens", "PromptTokenCount"]),
                Get(["OutputTokenCount", "CompletionTokens", "CompletionTokenCount"]),
                Get(["TotalTokenCount", "TotalTokens"])
            );
        }

        /// <summary>
        /// Returns true only when the sentence starts with ThinkTag, compared case-insensitively,
        /// and the trimmed text after it is at least MinLlmThinkingLength long.
        /// </summary>
        private static bool IsThinkSentence(string sentence, out string clean)
        {
            if (sentence.StartsWith(ThinkTag, StringComparison.OrdinalIgnoreCase))
            {
                clean = sentence[ThinkTag.Length..].Trim();
                return clean.Length >= MinLlmThinkingLength;
            }
            clean = string.Empty;
            return false;
        }

        private static string RemoveThinkLines(string reply)
        {
            // Think markup is removed only when the tag appears. In that case blank lines are also
            // dropped, so replies without think markup keep their paragraph breaks.
            if (reply.Contains(ThinkTag, StringComparison.OrdinalIgnoreCase))
            {
                reply = ThinkBlockRegex.Replace(reply, string.Empty);
                reply = ThinkInlineRegex.Replace(reply, string.Empty);
                var lines = reply.Split('\n');
                reply = string.Join("\n", lines.Where(l => !string.IsNullOrWhiteSpace(l))).Trim();
            }

            reply = reply.Replace("\r\n", "\n");

            // A horizontal rule line that follows a newline which is not itself preceded by a
            // newline gets a blank line on both sides. For example, "a\n---\nb" becomes
            // "a\n\n---\n\nb".
            reply = System.Text.RegularExpressions.Regex.Replace(
                reply,
                @"(?<!\n)\n(---+)\n",
                "\n\n$1\n\n");

            // Runs of three or more newlines are collapsed to one blank line, which also removes
            // any doubling left by the previous step.
            reply = System.Text.RegularExpressions.Regex.Replace(reply, @"\n{3,}", "\n\n");

            return reply.Trim();
        }

        /// <summary>
        /// Returns the index of the first '.', '!' or '?' that is followed by a space, a newline or
        /// the end of the text, or -1 if there is none. "3.5" gives no boundary, but a period at
        /// the very end of the buffer does count.
        /// </summary>
        private static int FindSentenceBoundary(string text)
        {
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] is not ('.' or '!' or '?')) continue;
                var next = i + 1;
                if (next >= text.Length || text[next] == ' ' || text[next] == '\n')
                    return i;
            }
            return -1;
        }

        private static Task EmitLlmThinkingAsync(
            IProgressChannel progress, string sessionId, string message, CancellationToken ct)
            => progress.WriteAsync(new ProgressEvent
            {
                Type = "progress",
                Stage = "llm_thinking",
                Message = message,
                SessionId = sessionId,
                Timestamp = DateTimeOffset.UtcNow,
            }, ct).AsTask();

        private static Task EmitAgentStepAsync(
            IProgressChannel progress,
            string sessionId,
            Kernel kernel,
            int? maxSteps,
            string modelText,
            CancellationToken ct)
            => progress.WriteAsync(new ProgressEvent
            {
                Type = "progress",
                Stage = AgentStepStage,
                Message = "Agent step completed.",
                StepNumber = ResolveCurrentStep(kernel),
                MaxSteps = maxSteps,
                Detail = AgentProgressText.Preview(AgentProgressText.RedactSecrets(modelText), AgentProgressText.MaxModelTextPreview),
                SessionId = sessionId,
                Timestamp = DateTimeOffset.UtcNow,
            }, ct).AsTask();

        /// <summary>
        /// Uses the positive int stored under CurrentStepDataKey, and 1 in any other case.
        /// </summary>
        private static int ResolveCurrentStep(Kernel kernel)
        {
            return kernel.Data.TryGetValue(CurrentStepDataKey, out var cur) && cur is int n && n > 0 ? n : 1;
        }

        /// <summary>
        /// Returns totals and a breakdown sorted by call count, highest first, with ties broken by
        /// ordinal name. For example, Click (3 calls, 1 failed), Open (3, 0) and Read (1, 0) give 7
        /// calls, 1 failed, and "Click×3(1 failed), Open×3, Read×1".
        /// </summary>
        private static (int TotalCalls, int FailedCalls, string Breakdown) SummarizeToolStats(
            Dictionary<string, (int Calls, int Failed)>? stats)
        {
            if (stats is null || stats.Count == 0) return (0, 0, string.Empty);
            var totalCalls = 0;
            var totalFailed = 0;
            foreach (var kv in stats)
            {
                totalCalls += kv.Value.Calls;
                totalFailed += kv.Value.Failed;
            }

            var parts = stats
                .OrderByDescending(kv => kv.Value.Calls)
                .ThenBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => kv.Value.Failed > 0
                    ? $"{kv.Key}×{kv.Value.Calls}({kv.Value.Failed} failed)"
                    : $"{kv.Key}×{kv.Value.Calls}");
            return (totalCalls, totalFailed, string.Join(", ", parts));
        }

        /// <summary>
        /// Replaces line breaks with spaces and cuts the text to maxLen characters plus an
        /// ellipsis. For example, "hello world" with maxLen 5 becomes "hello…".
        /// </summary>
        private static string PreviewText(string? text, int maxLen)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            text = text.Replace('\n', ' ').Replace('\r', ' ');
            return text.Length > maxLen ? text[..maxLen] + "…" : text;
        }

        private static bool IsContinuationPhrase(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return false;
            // Trailing punctuation is stripped before the lookup, so "ok!" is looked up as "ok".
            // Messages longer than HistoryThreshold are never treated as continuation phrases.
            var normalized = message.Trim().TrimEnd('.', '!', '?', ',', ';', ':', '…');
            if (normalized.Length == 0 || normalized.Length > HistoryThreshold) return false;
            return ContinuationPhrases.Contains(normalized);
        }
        
        /// <summary>
        /// Removes every message after the last user message and returns how many were removed. For
        /// example, [system, user, assistant, tool] loses 2. When the history has no user message,
        /// nothing is removed and the method returns 0.
        /// </summary>
        private static int TrimMessagesAfterLastUserMessage(ChatHistory history)
        {
            int lastUserIndex = -1;
            for (int i = history.Count - 1; i >= 0; i--)
            {
                if (history[i].Role == AuthorRole.User)
                {
                    lastUserIndex = i;
                    break;
                }
            }

            if (lastUserIndex < 0)
            {
                return 0;
            }

            var removed = 0;
            while (history.Count > lastUserIndex + 1)
            {
                history.RemoveAt(history.Count - 1);
                removed++;
            }

            return removed;
        }

        /// <summary>
        /// Retries the action until it succeeds or MaxRetries attempts have failed, then rethrows
        /// the last error. The delay doubles each time: TransientBaseDelay, then twice that, then
        /// four times that. A cancelled token stops the delay by throwing.
        /// </summary>
        private async Task<T> WithRetryAsync<T>(
            Func<Task<T>> action,
            CancellationToken ct)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    return await action().ConfigureAwait(false);
                }
                catch (Exception ex) when (IsTransient((ex as System.Net.Http.HttpRequestException)?.HttpRequestError switch
                {
                    System.Net.Http.HttpRequestError.ResponseEnded => System.Net.HttpStatusCode.ServiceUnavailable,
                    _ => null
                }) || ex is TaskCanceledException { InnerException: System.Net.Sockets.SocketException })
                {
                    _logger.LogWarning("Transient error on attempt {Attempt}: {Type}: {Message}",
                        attempt, ex.GetType().Name, ex.Message);
                    if (attempt == MaxRetries)
                        throw;
                    await Task.Delay(TransientBaseDelay * (1 << (attempt - 1)), ct).ConfigureAwait(false);
                }
                catch (HttpOperationException httpEx) when (IsTransient(httpEx.StatusCode))
                {
                    _logger.LogWarning("HTTP error (transient) on attempt {Attempt}: {Code}",
                        attempt, httpEx.StatusCode);
                    if (attempt == MaxRetries)
                        throw;
                    await Task.Delay(TransientBaseDelay * (1 << (attempt - 1)), ct).ConfigureAwait(false);
                }
            }
        }

        private static bool IsTransient(System.Net.HttpStatusCode? statusCode)
            => statusCode is System.Net.HttpStatusCode.ServiceUnavailable
                          or System.Net.HttpStatusCode.GatewayTimeout
                          or System.Net.HttpStatusCode.TooManyRequests
                          or System.Net.HttpStatusCode.InternalServerError;

        /// <summary>
        /// Returns true for ids that start with "o" followed by a digit, or that contain "gpt-"
        /// followed by a version of 5 or higher. For example, "gpt-4.1" parses to 4.1 and returns
        /// false, while "gpt-5-mini" parses to 5 and returns true.
        /// </summary>
        private static bool IsWithoutTemperature(string modelId)
        {
            if (string.IsNullOrWhiteSpace(modelId)) return false;
            if (System.Text.RegularExpressions.Regex.IsMatch(modelId, "^o\\d", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return true;
            var m = System.Text.RegularExpressions.Regex.Match(modelId, @"gpt-(\d+(?:\.\d+)?)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return m.Success && double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v) && v >= 5;
        }
    }
}
