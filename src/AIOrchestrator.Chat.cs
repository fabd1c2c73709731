using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel.Connectors.OpenAI;
using CyneRex.AI.Orchestrator.Configuration;
using CyneRex.AI.Orchestrator.Infrastructure;
using CyneRex.AI.Orchestrator.Infrastructure.Interfaces;
using CyneRex.AI.Orchestrator.Models;
using ToolCallStats = System.Collections.Generic.Dictionary<string, (int Count, int Failed)>;

namespace CyneRex.AI.Orchestrator;

public partial class AIOrchestrator
{
    public async Task<string> ChatAsync(
        string    sessionId,
        string    userMessage,
        string    modelId,
        IProgressChannel   progress,
        CancellationToken  cancellationToken,
        // Server endpoint passed through to the session kernel factory.
        string?            serverEndpoint    = null,
        OrchestratorMode mode = OrchestratorMode.Assistant,
        double             temperature       = 0,
        int                maxTokens         = 0,
        IEnumerable<SeedMessageDto>? seedMessages = null,
        // MCP endpoint list from the request, each a full server URL.
        IEnumerable<string>? mcpEndpoints = null,
        // Step budget for the agent loop. 0/negative = no cap.
        int                maxSteps          = 0,
        // AiCube run identity (0/empty when not applicable). Used only in AiCube mode.
        string?            taskId            = null,
        int                instanceId        = 0,
        string?            uowId             = null,
        // API token for the model endpoint, passed through to the session kernel factory.
        string?            apiToken          = null)
    {
        // Linking lets a per-session cancel, via the entry stored in the active session map, stop
        // this turn independently of the caller's token.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // A second concurrent turn on the same session id replaces this entry; the finally block
        // removes the entry only while it is still this turn's own.
        _activeSessions[sessionId] = linked;
        var token = linked.Token;

        SessionKernelInfo? kernelInfo = null;
        try
        {
        // The request's API token goes to kernel creation; a changed token alone does not rebuild
        // a cached kernel.
        kernelInfo = await _kernelFactory.GetOrRebuildKernelAsync(sessionId, modelId, apiToken, serverEndpoint).ConfigureAwait(false);
        var kernel     = kernelInfo.Kernel;
        // Set per turn so tool callbacks stream progress to this caller; cleared in the finally
        // block.
        kernelInfo.ProgressHolder.Current = progress;

        // First byte of real streaming output — clears the connecting overlay in the WebView.
        await progress.WriteAsync(new ProgressEvent
        {
            Type      = "progress",
            Stage     = "thinking",
            Message   = "Processing your request…",
            SessionId = sessionId,
            Timestamp = DateTimeOffset.UtcNow
        }, token).ConfigureAwait(false);

        // Mode comes from the panel dropdown: "Assistant" (chat only), "Agent" (tools), "AiCube" (prompt plus run context).
        var systemPrompt = mode switch
        {
            OrchestratorMode.Agent   => _prompts.Agent,
            OrchestratorMode.AiCube  => _prompts.AiCube + BuildAiCubeRunContext(taskId, instanceId),
            _     => _prompts.Assistant
        };
        var history = _sessionCache.GetOrCreate(sessionId, systemPrompt);
        // Seeding only applies when the cached history holds at most the system prompt, so stored
        // chat is replayed once into a fresh session and never duplicated into a live one. Roles
        // other than user and assistant are skipped.
        if (history.Count <= 1 && seedMessages is not null)
        {
            var seeded = 0;
            foreach (var msg in seedMessages)
            {
                if (string.Equals(msg.Role, "user", StringComparison.OrdinalIgnoreCase))
                {
                    history.AddUserMessage(msg.Content ?? string.Empty);
                    seeded++;
                }
                else if (string.Equals(msg.Role, "assistant", StringComparison.OrdinalIgnoreCase))
                {
                    history.AddAssistantMessage(msg.Content ?? string.Empty);
                    seeded++;
                }
            }
            if (seeded > 0)
                _logger.LogInformation(
                    "Session {SessionId}: seeded {Count} messages from stored chat history.",
                    sessionId, seeded);
        }

        // Mode switch within the same session — refresh the system prompt in place so the model
        // sees the prompt of the currently selected mode.
        if (history.Count > 0 && history[0].Role == AuthorRole.System && history[0].Content != systemPrompt)
        {
            history.RemoveAt(0);
            history.Insert(0, new ChatMessageContent(AuthorRole.System, systemPrompt));
            _logger.LogInformation("Session {SessionId}: system prompt updated for mode switch ({Mode}).", sessionId, mode);
        }

        // GUARD: Agent mode + fresh session (no prior history) + continuation phrase = stale TTL session.
        // Refuse without invoking the model; the reply is canned, not model-generated.
        if (mode == OrchestratorMode.Agent
            && history.Count <= 1
            && IsContinuationPhrase(userMessage))
        {
            _logger.LogWarning(
                "Session {SessionId}: continuation phrase «{UserMessage}» received on a fresh session — refusing without model call. Likely cause: idle TTL expired between turns.",
                sessionId, PreviewText(userMessage, 80));
            var staleReply = StaleContinuationReplyFor(userMessage);
            // The refused exchange is still recorded, so the next turn sees the user message and
            // the canned reply in context.
            history.AddUserMessage(userMessage);
            history.AddAssistantMessage(staleReply);
            _eventLog?.Log(sessionId, new
            {
                timestamp  = DateTimeOffset.UtcNow,
                kind       = "stale_continuation_refused",
                session    = sessionId,
                userMsg    = PreviewText(userMessage, 200)
            });
            return staleReply;
        }

        // Strip tool-result bodies above the threshold from the stored history before it is
        // sent for inference.
        if (_orchestrator.PruneLargeToolResults)
        {
            var prunedReport = ToolResultHistoryPruner.Prune(history, _orchestrator.ToolResultPruneThresholdChars);
            if (prunedReport.PrunedCount > 0)
            {
                _logger.LogInformation(
                    "Session {SessionId}: pruned {Count} heavy tool result(s) from history, {Chars} chars freed (threshold={Threshold}).",
                    sessionId,
                    prunedReport.PrunedCount,
                    prunedReport.FreedChars,
                    _orchestrator.ToolResultPruneThresholdChars);
                _eventLog?.Log(sessionId, new
                {
                    timestamp  = DateTimeOffset.UtcNow,
                    kind       = "history_pruned",
                    session    = sessionId,
                    count      = prunedReport.PrunedCount,
                    freedChars = prunedReport.FreedChars,
                    threshold  = _orchestrator.ToolResultPruneThresholdChars,
                    items      = prunedReport.Items.Select(i => new { function = i.Function, chars = i.Chars }).ToArray()
                });
            }
        }

        // Reduction runs before the new user message is appended, so the current turn is never
        // truncated away; a null result means the history was under the threshold and is left
        // untouched.
        var reduced = await new ChatHistoryTruncationReducer(
            targetCount:    HistoryTargetCount,
            thresholdCount: HistoryThreshold)
            .ReduceAsync(history, token)
            .ConfigureAwait(false);
        if (reduced is not null)
        {
            // The reduced sequence is materialised before Clear, because it may be a view over the
            // same history that Clear empties.
            var reducedList = reduced.ToList();
            history.Clear();
            foreach (var msg in reducedList) history.Add(msg);
        }

        // The truncation reducer may drop or reorder the leading system message, so it is rebuilt
        // here; any stray system messages are discarded rather than duplicated, leaving exactly
        // one system prompt at index 0.
        if (history.Count == 0 || history[0].Role != AuthorRole.System)
        {
            _logger.LogWarning(
                "Session {SessionId}: system prompt missing after history reduction (count={Count}); re-prepending.",
                sessionId, history.Count);
            var nonSystem = history.Where(m => m.Role != AuthorRole.System).ToList();
            history.Clear();
            history.AddSystemMessage(systemPrompt);
            foreach (var msg in nonSystem) history.Add(msg);
        }

        history.AddUserMessage(userMessage);

        _logger.LogInformation(
            "[Turn START] session={SessionId} mode={Mode} model={ModelId} historyAfterTruncation={MessageCount} userMessage={UserPreview}",
            sessionId, mode, modelId, history.Count, PreviewText(userMessage, 200));

        // Agent and AiCube always have tools; Assistant has them unless its tools mode is
        // disabled.
        var toolsEnabled = mode != OrchestratorMode.Assistant || _assistant.ToolsMode != AssistantToolsMode.None;
        // Read-only marker for Assistant mode when its tools are limited to read-only access.
        var readOnlyMode = mode == OrchestratorMode.Assistant && _assistant.ToolsMode == AssistantToolsMode.ReadOnly;

        var executionSettings = new OpenAIPromptExecutionSettings
        {
            FunctionChoiceBehavior = toolsEnabled
                ? FunctionChoiceBehavior.Auto()
                : FunctionChoiceBehavior.None(),
            MaxTokens      = maxTokens > 0 ? maxTokens : DefaultMaxTokens,
            // Reasoning models reject any temperature other than the default with HTTP 400
            // 'unsupported_value'. Omitting the field lets the endpoint apply its own default.
            Temperature    = IsWithoutTemperature(modelId) ? null : (temperature > 0 ? temperature : mode == OrchestratorMode.Assistant ? AssistantTemperature : AgentTemperature)
        };

        // Tool clients are loaded once per cached kernel and reused on later turns, so headers and
        // endpoints passed on a later call have no effect until the kernel is rebuilt.
        if (toolsEnabled && kernelInfo.McpClients is null)
        {
            // In AiCube mode each MCP request carries the unit-of-work header; other modes send none.
            IReadOnlyDictionary<string, string>? mcpHeaders = (mode == OrchestratorMode.AiCube && !string.IsNullOrEmpty(uowId))
                ? new Dictionary<string, string> { [UowIdHeaderName] = uowId }
                : null;
            // Loaded only after the cancellation token is linked, so aborting the session also
            // aborts tool-server connection.
            kernelInfo.McpClients = await _mcpToolsLoader.LoadAsync(kernel, mcpEndpoints, token, mcpHeaders).ConfigureAwait(false);
        }

        await progress.WriteAsync(new ProgressEvent
        {
            Type      = "progress",
            Stage     = "thinking",
            Message   = "Waiting for model response…",
            SessionId = sessionId,
            Timestamp = DateTimeOffset.UtcNow
        }, token).ConfigureAwait(false);

        // Kernel.Data outlives the turn because the kernel is cached per session, so every
        // per-turn key is reset or removed here; a stale cap flag, step count or AiCube identity
        // would otherwise leak into the next turn.
        kernel.Data.Remove(IterationCapHitDataKey);
        kernel.Data[IterationCapFallbackReplyDataKey] = IterationCapFallbackReplyFor(userMessage);
        // Per-turn tool-call stats, filled during the turn and summarised in the turn_end event.
        kernel.Data[ToolCallStatsDataKey]            = new ToolCallStats(StringComparer.Ordinal);
        kernel.Data[ConsecutiveDomTextDataKey]       = 0;
        kernel.Data[CurrentStepDataKey]              = 0;   // step cap counter
        kernel.Data[SessionIdDataKey]                = sessionId;
        // A cap of zero or less removes the key, which means no step limit for the loop.
        if (maxSteps > 0)
            kernel.Data[MaxStepsDataKey]             = maxSteps;
        else
            kernel.Data.Remove(MaxStepsDataKey);
        // AiCube identity is stored only for valid values, for example instanceId 0 or an empty
        // uowId leaves no key at all.
        if (mode == OrchestratorMode.AiCube && instanceId > 0)
            kernel.Data[InstanceIdDataKey]           = instanceId;
        else
            kernel.Data.Remove(InstanceIdDataKey);
        if (mode == OrchestratorMode.AiCube && !string.IsNullOrEmpty(uowId))
            kernel.Data[UowIdDataKey]                = uowId;
        else
            kernel.Data.Remove(UowIdDataKey);
        kernel.Data[AssistantReadOnlyFilter.ReadOnlyModeDataKey] = readOnlyMode; // per-turn read-only marker

        _eventLog?.Log(sessionId, new
        {
            timestamp   = DateTimeOffset.UtcNow,
            kind        = "turn_start",
            session     = sessionId,
            mode        = mode.ToString(),
            model       = modelId,
            histLen     = history.Count,
            userMsg     = PreviewText(userMessage, 500)
        });

        if (mode == OrchestratorMode.AiCube)
        {
            await progress.WriteAsync(new ProgressEvent
            {
                Type      = "progress",
                Stage     = AgentStartStage,
                Message   = "Agent loop started.",
                Detail    = modelId,
                MaxSteps  = maxSteps > 0 ? maxSteps : null,
                SessionId = sessionId,
                Timestamp = DateTimeOffset.UtcNow
            }, token).ConfigureAwait(false);
        }

        var turnStopwatch = Stopwatch.StartNew();
        var chatService   = kernel.GetRequiredService<IChatCompletionService>();
        var (agentResponse, promptTokens, completionTokens, totalTokens) =
            await StreamWithLlmThinkingAsync(chatService, kernel, history, executionSettings, progress, sessionId, token, emitAgentSteps: mode == OrchestratorMode.AiCube, maxSteps: maxSteps > 0 ? maxSteps : null).ConfigureAwait(false);

        // Diagram images written during this turn are sent to the model in a follow-up vision pass.
        var pendingImages = DiagramImageFilter.TakePending(kernel);
        // When the vision pass returns a blank reply the streamed answer is kept; its token counts
        // are always added to the turn totals.
        if (pendingImages.Count > 0 && _orchestrator.SendDiagramImagesToModel)
        {
            var visionPass = await RunDiagramImagePassAsync(
                chatService, kernel, history, executionSettings,
                pendingImages, progress, sessionId, token).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(visionPass.Reply))
                agentResponse = visionPass.Reply;
            promptTokens     = AddTokens(promptTokens,     visionPass.PromptTokens);
            completionTokens = AddTokens(completionTokens, visionPass.CompletionTokens);
            totalTokens      = AddTokens(totalTokens,      visionPass.TotalTokens);
            // The vision pass may itself produce diagrams; draining them keeps them from being
            // sent on the next turn.
            DiagramImageFilter.TakePending(kernel); // drain anything added mid-pass
        }

        turnStopwatch.Stop();

        // The usage event is skipped when the endpoint reported no prompt or completion counts, so
        // the panel never shows a usage line of empty values.
        if (promptTokens.HasValue || completionTokens.HasValue)
        {
            await progress.WriteAsync(new ProgressEvent
            {
                Type             = "usage",
                Stage            = "usage",
                Message          = string.Empty,
                InputTokens      = promptTokens,
                OutputTokens     = completionTokens,
                TotalTokens      = totalTokens,
                SessionId        = sessionId,
                Timestamp        = DateTimeOffset.UtcNow
            }, token).ConfigureAwait(false);
        }

        // Only a boolean true counts as a cap hit; a missing key or any other value means the loop
        // finished normally.
        var iterationCapHit = kernel.Data.TryGetValue(IterationCapHitDataKey, out var capHitObj)
                              && capHitObj is bool capHitBool
                              && capHitBool;
        if (iterationCapHit)
        {
            // Tool messages appended after the last user message are trimmed before the fallback
            // reply is stored, so history ends with the user message followed by one assistant
            // reply.
            var trimmed = TrimMessagesAfterLastUserMessage(history);
            _logger.LogWarning(
                "Session {SessionId}: iteration cap hit; trimmed {Count} SK-appended tool messages, reply replaced with fallback.",
                sessionId, trimmed);
            // AiCube step limit: the reply carries a verdict; other modes keep the generic cap reply.
            agentResponse = mode == OrchestratorMode.AiCube
                ? ApplyStepLimitVerdict(agentResponse, userMessage)
                : IterationCapFallbackReplyFor(userMessage);
            // Cleared here as well as at turn start so the flag cannot be observed after the turn
            // ends.
            kernel.Data.Remove(IterationCapHitDataKey);

            // AiCube step limit reached → dedicated progress event.
            if (mode == OrchestratorMode.AiCube)
            {
                await progress.WriteAsync(new ProgressEvent
                {
                    Type      = "progress",
                    Stage     = LimitReachedStage,
                    Message   = "Agent stopped: step limit reached.",
                    MaxSteps  = maxSteps > 0 ? maxSteps : null,
                    SessionId = sessionId,
                    Timestamp = DateTimeOffset.UtcNow
                }, token).ConfigureAwait(false);
            }
        }
        // Appended after the cap handling, so the stored reply is the one actually returned to the
        // panel.
        history.AddAssistantMessage(agentResponse);

        _logger.LogInformation(
            "Session {SessionId}: response size {ReplyLength} chars",
            sessionId, agentResponse.Length);

        // Pull per-call tool stats out of Kernel.Data. Summarised twice: once for the
        // structured event log and once compact for the operator-facing log line.
        kernel.Data.TryGetValue(ToolCallStatsDataKey, out var toolStatsObj);
        var toolStats       = toolStatsObj as ToolCallStats;
        var (totalCalls, totalFailed, breakdown) = SummarizeToolStats(toolStats);
        // Removed once summarised so the stats object is not held by the cached kernel between
        // turns.
        kernel.Data.Remove(ToolCallStatsDataKey);

        _logger.LogInformation(
            "[Turn END] session={SessionId} tools={ToolCount} ({Breakdown}) failed={FailedCalls} capHit={CapHit} durationMs={DurationMs} historySize={HistorySize} promptTokens={PromptTokens} completionTokens={CompletionTokens} totalTokens={TotalTokens} replyLen={ReplyLen} replyPreview={ReplyPreview}",
            sessionId, totalCalls, string.IsNullOrEmpty(breakdown) ? "(none)" : breakdown, totalFailed, iterationCapHit,
            turnStopwatch.ElapsedMilliseconds, history.Count,
            promptTokens, completionTokens, totalTokens,
            agentResponse?.Length ?? 0, PreviewText(agentResponse, 200));

        _eventLog?.Log(sessionId, new
        {
            timestamp        = DateTimeOffset.UtcNow,
            kind             = "turn_end",
            session          = sessionId,
            toolCount        = totalCalls,
            failedCalls      = totalFailed,
            tools            = toolStats is null ? null : toolStats.ToDictionary(
                kv => kv.Key,
                kv => new { count = kv.Value.Count, failed = kv.Value.Failed }),
            capHit           = iterationCapHit,
            durationMs       = turnStopwatch.ElapsedMilliseconds,
            historyLen       = history.Count,
            promptTokens     = promptTokens,
            completionTokens = completionTokens,
            totalTokens      = totalTokens,
            replyLen         = agentResponse?.Length ?? 0,
            replyPreview     = PreviewText(agentResponse, 500)
        });

        // Cleared only on success; on an exception the key stays until the next turn overwrites it
        // at start.
        kernel.Data.Remove(SessionIdDataKey);
        return agentResponse!;
        }
        finally
        {
            // Runs on success, refusal, cancellation and failure alike, so the session is always
            // unregistered and the progress channel detached.
            _activeSessions.TryRemove(new KeyValuePair<string, CancellationTokenSource>(sessionId, linked));
            if (kernelInfo is not null)
                kernelInfo.ProgressHolder.Current = null; // Detach — no dangling progress reference between turns

            // AiCube runs are one-shot: tear down this session's cached kernel, history and MCP
            // clients so the next AiCube run rebuilds fresh.
            if (mode == OrchestratorMode.AiCube)
                await DisposeOneShotSessionAsync(sessionId).ConfigureAwait(false);
        }
    }
}
