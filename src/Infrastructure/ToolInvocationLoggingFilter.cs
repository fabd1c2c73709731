/*
 * Wraps each automatic Semantic Kernel function invocation. Before the call it logs the arguments
 * and writes a start progress event; after the call it writes a result or error event. In the
 * finally block it updates the per-function invocation and failure counts stored in kernel.Data,
 * tracks runs of successful DOM-text reads, and appends a hint to the result once a run grows long
 * while no add or recording tool appears in the stats. It also writes an event-log entry when a
 * session id is present. Shared state lives in kernel.Data under AIOrchestrator keys.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.SemanticKernel;
using CyneRex.AI.Orchestrator.Infrastructure.Interfaces;

namespace CyneRex.AI.Orchestrator.Infrastructure;

internal sealed class ToolInvocationLoggingFilter : IAutoFunctionInvocationFilter
{
    private readonly ILogger _logger;
    private readonly ProgressChannelHolder _progressHolder;
    private readonly OrchestratorEventLog? _eventLog;

    public ToolInvocationLoggingFilter(ILogger logger, ProgressChannelHolder progressHolder, OrchestratorEventLog? eventLog = null)
    {
        _logger = logger;
        _progressHolder = progressHolder;
        _eventLog = eventLog;
    }

    public async Task OnAutoFunctionInvocationAsync(AutoFunctionInvocationContext context, Func<AutoFunctionInvocationContext, Task> next)
    {
        var pluginName = context.Function.PluginName;
        var functionName = context.Function.Name;
        var arguments = context.Arguments;
        // Uses the form "Plugin.Function" as the stats key. HasUsedAnyCommitToolThisTurn splits
        // these keys at the last dot to recover the function name.
        var statKey = pluginName + "." + functionName;

        var argsPreview = FormatArguments(arguments);
        var stepId = Guid.NewGuid().ToString("N");
        // RequestSequenceIndex is zero-based, so the first request is reported as step 1.
        var stepNumber = context.RequestSequenceIndex + 1;
        var maxSteps = ResolveMaxSteps(context.Kernel);

        // Publishes the 1-based step number in kernel.Data under CurrentStepDataKey before the
        // function runs.
        context.Kernel.Data[AIOrchestrator.CurrentStepDataKey] = stepNumber;
        var detail = AgentProgressText.DescribeArguments(arguments);
        _logger.LogInformation("[ToolCall] Invoking {Plugin}.{Function} with arguments: {Arguments}", pluginName, functionName, argsPreview);

        // The channel is read once, so the start, result and error events of this call all go to
        // the same channel. When no channel is set, no progress events are written.
        var progress = _progressHolder.Current;
        if (progress != null)
        {
            await progress.WriteAsync(new ProgressEvent
            {
                Type = "progress",
                Stage = "tool_call",
                StepId = stepId,
                Message = BuildStartMessage(functionName, arguments),
                PluginName = pluginName,
                FunctionName = functionName,
                StepNumber = stepNumber,
                MaxSteps = maxSteps,
                Detail = detail,
                SessionId = string.Empty,
                Timestamp = DateTimeOffset.UtcNow,
            }).ConfigureAwait(false);
        }

        var sw = Stopwatch.StartNew();
        var failed = false;
        string? errorMessage = null;
        int resultLength = 0;
        try
        {
            // Runs the function and any later filters. An exception thrown here takes the catch
            // path; the finally block runs in both cases.
            await next(context).ConfigureAwait(false);
            sw.Stop();
            var resultRaw = context.Result?.ToString();
            // The length is measured in characters of the result's string form. A null result
            // counts as 0, which skips both debug logs below.
            resultLength = resultRaw?.Length ?? 0;
            _logger.LogInformation("[ToolCall] {Plugin}.{Function} completed in {ElapsedMs}ms, result size: {ResultSize} chars", pluginName, functionName, sw.ElapsedMilliseconds, resultLength);

            // Log result at Debug level for full visibility into what was returned
            if (resultLength > 0 && resultLength <= 500)
                _logger.LogDebug("[ToolCall] {Plugin}.{Function} result: {Result}", pluginName, functionName, resultRaw);
            else if (resultLength > 500)
                _logger.LogDebug("[ToolCall] {Plugin}.{Function} result (truncated): {Result}...", pluginName, functionName, resultRaw![..500]);

            // Carries the same StepId as the start event so the two can be matched.
            if (progress != null)
            {
                await progress.WriteAsync(new ProgressEvent
                {
                    Type = "progress",
                    Stage = "tool_result",
                    StepId = stepId,
                    Message = BuildDoneMessage(functionName),
                    PluginName = pluginName,
                    FunctionName = functionName,
                    StepNumber = stepNumber,
                    MaxSteps = maxSteps,
                    Detail = string.Empty,
                    ElapsedMs = sw.ElapsedMilliseconds,
                    SessionId = string.Empty,
                    Timestamp = DateTimeOffset.UtcNow,
                }).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            sw.Stop();
            failed = true;
            errorMessage = ex.Message;
            _logger.LogError(ex, "[ToolCall] {Plugin}.{Function} FAILED after {ElapsedMs}ms", pluginName, functionName, sw.ElapsedMilliseconds);

            if (progress != null)
            {
                // The exception message passes through RedactSecrets before it goes into the event
                // text. The Detail field is also cut to MaxToolResultPreview characters.
                await progress.WriteAsync(new ProgressEvent
                {
                    Type = "progress",
                    Stage = "error",
                    StepId = stepId,
                    Message = BuildStartLabel(functionName) + " failed: " + AgentProgressText.RedactSecrets(ex.Message),
                    PluginName = pluginName,
                    FunctionName = functionName,
                    StepNumber = stepNumber,
                    MaxSteps = maxSteps,
                    Detail = AgentProgressText.Preview(AgentProgressText.RedactSecrets(ex.Message), AgentProgressText.MaxToolResultPreview),
                    ElapsedMs = sw.ElapsedMilliseconds,
                    SessionId = string.Empty,
                    Timestamp = DateTimeOffset.UtcNow,
                }).ConfigureAwait(false);
            }

            // Rethrows so the failure still reaches the caller after it has been reported. The
            // finally block records it first.
            throw;
        }
        finally
        {
            // Always record invocation attempts, including failures.
            if (context.Kernel.Data.TryGetValue(AIOrchestrator.ToolCallStatsDataKey, out var statsObj) &&
                statsObj is Dictionary<string, (int Invocations, int Failures)> stats)
            {
                // This update and HasUsedAnyCommitToolThisTurn lock the same dictionary instance.
                // Counts are only kept when the stats dictionary is already in kernel.Data.
                lock (stats)
                {
                    // A missing key yields (0, 0). A first call therefore records (1, 0) on
                    // success or (1, 1) on failure.
                    stats.TryGetValue(statKey, out var cur);
                    stats[statKey] = (cur.Invocations + 1, cur.Failures + (failed ? 1 : 0));
                }
            }

            // Track consecutive successful DOM reads; any other call (or a failure) resets the streak.
            var isDomRead = IsDomReadCall(functionName);
            // Three successful GetDomText calls in a row store 1, 2 and 3. A failure or any other
            // function resets the stored value to 0.
            int consecutiveDomText = isDomRead && !failed ? GetConsecutiveDomText(context.Kernel) + 1 : 0;
            context.Kernel.Data[AIOrchestrator.ConsecutiveDomTextDataKey] = consecutiveDomText;

            // Once stats contain a key for any function, it counts as used even if all its calls
            // failed. A missing stats dictionary also counts as no commit, so the hint can still
            // fire.
            if (!failed && isDomRead && consecutiveDomText >= AIOrchestrator.ConsecutiveDomTextHintThreshold && !HasUsedAnyCommitToolThisTurn(context.Kernel, statKey))
            {
                // Soft hint appended to the tool result: nothing has been committed to the project yet.
                var hint = string.Format(AIOrchestrator.DomTextLoopHintFormat, consecutiveDomText);
                // The result the model receives becomes the original text with the formatted hint
                // appended. A null result becomes the hint alone.
                var prev = context.Result?.ToString() ?? string.Empty;
                context.Result = new FunctionResult(
                    context.Function,
                    prev + hint);
                _logger.LogWarning(
                    "[ToolCall] DomText pagination loop ({Count} consecutive, no commits) — soft-hint appended for {Plugin}.{Function}.",
                    consecutiveDomText, pluginName, functionName);
            }

            // Runs in finally, so failed calls are logged too. On failure, resultLength stays 0
            // and error holds the raw exception message.
            if (_eventLog != null &&
                context.Kernel.Data.TryGetValue(AIOrchestrator.SessionIdDataKey, out var sid) &&
                sid is string sidStr && !string.IsNullOrEmpty(sidStr))
            {
                _eventLog.Log(sidStr, new
                {
                    timestamp = DateTimeOffset.UtcNow,
                    eventType = "tool_call",
                    sessionId = sidStr,
                    plugin = pluginName,
                    function = functionName,
                    arguments = argsPreview,
                    elapsedMs = sw.ElapsedMilliseconds,
                    resultLength,
                    failed,
                    error = errorMessage,
                });
            }
        }
    }

    /// <summary>
    /// Returns null for a missing entry, a non-int value, zero or a negative value.
    /// </summary>
    private static int? ResolveMaxSteps(Kernel kernel)
    {
        return kernel.Data.TryGetValue(AIOrchestrator.MaxStepsDataKey, out var v) && v is int i && i > 0
            ? i
            : null;
    }

    /// <summary>
    /// Both spellings are compared case-insensitively, so "getdomtext" also matches.
    /// </summary>
    private static bool IsDomReadCall(string functionName)
    {
        return string.Equals(functionName, "GetDomText", StringComparison.OrdinalIgnoreCase)
            || string.Equals(functionName, "get_dom_text", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns 0 when no run is stored or the stored value is not an int.
    /// </summary>
    private static int GetConsecutiveDomText(Kernel kernel)
    {
        return kernel.Data.TryGetValue(AIOrchestrator.ConsecutiveDomTextDataKey, out var v) && v is int i ? i : 0;
    }

    /// <summary>
    /// Keys are compared case-insensitively, so "GetDomText" finds "getdomtext". A "{0}" in a
    /// template is filled with the first argument's value by BuildStartMessage.
    /// </summary>
    private static readonly Dictionary<string, string> _startMessages = new(StringComparer.OrdinalIgnoreCase)
    {
        ["get_project_info"] = "Reading project info…",
        ["get_project_structure"] = "Reading project structure…",
        ["find_path"] = "Tracing route between cubes…",
        ["get_action_connections"] = "Reading cube connections…",

        ["get_variables"] = "Reading project variables…",
        ["set_variable"] = "Setting variable {0}…",

        ["get_tables"] = "Loading data tables…",
        ["get_table"] = "Reading table {0}…",
        ["get_table_row"] = "Reading row from {0}…",
        ["set_table_cell"] = "Writing to table…",

        ["get_lists"] = "Loading lists…",
        ["get_list"] = "Reading list {0}…",

        ["get_recording"] = "Reading recorded actions…",

        ["add_action"] = "Adding action {0}…",
        ["update_action"] = "Updating action…",
        ["remove_action"] = "Removing action…",
        ["get_actions"] = "Loading project actions…",

        // Browser plugin functions
        ["navigate"] = "Opening {0}…",
        ["getdomtext"] = "Reading page content…",
        ["getdomhtml"] = "Reading page HTML…",
        ["clickelement"] = "Clicking element {0}…",
        ["setinputtext"] = "Entering text into {0}…",
        ["getattribute"] = "Reading attribute {0}…",
        ["waitforelement"] = "Waiting for element {0}…",
        ["executejavascript"] = "Running script…",

        // Http plugin functions
        ["sendrequest"] = "Sending HTTP request to {0}…",
        ["getresponsebody"] = "Reading response body…",

        // Parsing plugin functions
        ["parsejson"] = "Parsing JSON data…",
        ["parsexml"] = "Parsing XML data…",

        // Regex plugin functions
        ["regexmatch"] = "Applying regex pattern…",
        ["regexreplace"] = "Replacing by regex…",

        // FileSystem plugin functions
        ["readfile"] = "Reading file {0}…",
        ["writefile"] = "Writing file {0}…",
        ["listfiles"] = "Listing files in {0}…",
        ["deletefile"] = "Deleting file {0}…",

        // Project plugin functions
        ["getprojectpath"] = "Resolving project path…",
        ["log"] = "Writing log entry…",
    };

    /// <summary>
    /// Matched the same way as _startMessages. Names missing here fall back to "&lt;label&gt; done"
    /// in BuildDoneMessage.
    /// </summary>
    private static readonly Dictionary<string, string> _doneMessages = new(StringComparer.OrdinalIgnoreCase)
    {
        ["get_project_info"] = "Project info loaded",
        ["get_project_structure"] = "Project structure loaded",
        ["find_path"] = "Route traced",
        ["get_action_connections"] = "Cube connections loaded",

        ["get_variables"] = "Variables loaded",
        ["set_variable"] = "Variable updated",

        ["get_tables"] = "Tables loaded",
        ["get_table"] = "Table loaded",
        ["get_table_row"] = "Row retrieved",
        ["set_table_cell"] = "Table updated",

        ["get_lists"] = "Lists loaded",
        ["get_list"] = "List loaded",

        ["get_recording"] = "Recorded actions loaded",

        ["add_action"] = "Action added",
        ["update_action"] = "Action updated",
        ["remove_action"] = "Action removed",
        ["get_actions"] = "Actions loaded",

        // Browser plugin functions
        ["navigate"] = "Page loaded",
        ["getdomtext"] = "Page content read",
        ["getdomhtml"] = "Page HTML read",
        ["clickelement"] = "Element clicked",
        ["setinputtext"] = "Text entered",
        ["getattribute"] = "Attribute read",
        ["waitforelement"] = "Element found",
        ["executejavascript"] = "Script executed",

        // Http plugin functions
        ["sendrequest"] = "Request sent",
        ["getresponsebody"] = "Response received",

        // Parsing plugin functions
        ["parsejson"] = "JSON parsed",
        ["parsexml"] = "XML parsed",

        // Regex plugin functions
        ["regexmatch"] = "Match found",
        ["regexreplace"] = "Text replaced",

        // FileSystem plugin functions
        ["readfile"] = "File read",
        ["writefile"] = "File written",
        ["listfiles"] = "Files listed",
        ["deletefile"] = "File deleted",

        // Project plugin functions
        ["getprojectpath"] = "Path resolved",
        ["log"] = "Log entry written",
    };

    /// <summary>
    /// Keys are "Plugin.Function". For example, "Project.add_action" splits at its last dot to give
    /// "add_action", which matches. The key of the current call is skipped.
    /// </summary>
    private static bool HasUsedAnyCommitToolThisTurn(Kernel kernel, string currentStatKey)
    {
        if (!kernel.Data.TryGetValue(AIOrchestrator.ToolCallStatsDataKey, out var statsObj) ||
            statsObj is not Dictionary<string, (int Invocations, int Failures)> stats)
            return false;

        lock (stats)
        {
            foreach (var key in stats.Keys)
            {
                if (string.Equals(key, currentStatKey, StringComparison.Ordinal))
                    continue;
                var dot = key.LastIndexOf('.');
                // A key with no dot is compared as a whole.
                var fn = dot >= 0 ? key[(dot + 1)..] : key;
                if (string.Equals(fn, "AddAction", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(fn, "add_action", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(fn, "SetRecording", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(fn, "set_recording", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// For example, set_variable with first argument "count" gives "Setting variable count…". An
    /// unknown name gives its label followed by "…".
    /// </summary>
    private static string BuildStartMessage(string functionName, KernelArguments? arguments)
    {
        if (_startMessages.TryGetValue(functionName, out var template))
        {
            // A template without a placeholder is returned unchanged and skips formatting.
            if (!template.Contains("{0}")) return template;
            return string.Format(template, FirstArgValue(arguments));
        }

        return BuildStartLabel(functionName) + "…";
    }

    private static string BuildDoneMessage(string functionName)
    {
        if (_doneMessages.TryGetValue(functionName, out var template))
            return template;

        // For example, "GetTitle" gives "Get Title done".
        return BuildStartLabel(functionName) + " done";
    }

    private static string BuildStartLabel(string functionName)
    {
        // Splits at underscores and at each lowercase-to-uppercase boundary. Both "get_dom_text"
        // and "GetDomText" become "Get Dom Text". "ParseXML" becomes "Parse Xml" because the
        // capitals inside "XML" are not split.
        var words = Regex.Split(functionName, @"_|(?<=[a-z])(?=[A-Z])");
        // Each word gets an uppercase first letter and lowercase for the rest. Empty pieces, such
        // as those from a double underscore, stay empty and produce double spaces.
        return string.Join(" ", words.Select(w =>
            w.Length > 0
                ? char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant()
                : w));
    }

    private static string FirstArgValue(KernelArguments? arguments)
    {
        if (arguments == null || arguments.Count == 0)
            return string.Empty;

        // Takes the first entry in the enumeration order of the arguments.
        var first = arguments.FirstOrDefault();
        var val = first.Value?.ToString() ?? string.Empty;
        // A 75-character value becomes its first 60 characters followed by "…".
        return val.Length <= 60 ? val : val[..60] + "…";
    }

    /// <summary>
    /// Builds the argument preview used in logs and in the event log. An empty or null argument set
    /// gives "{}".
    /// </summary>
    private static string FormatArguments(KernelArguments? arguments)
    {
        if (arguments == null || arguments.Count == 0)
            return "{}";

        try
        {
            var dict = new Dictionary<string, string?>();
            foreach (var kv in arguments)
            {
                var val = kv.Value?.ToString();
                // Each value is truncated to 200 characters plus "...". A null value stays null
                // and serializes as JSON null.
                dict[kv.Key] = val?.Length > 200 ? val[..200] + "..." : val;
            }
            return JsonSerializer.Serialize(dict);
        }
        catch
        {
            // If serialization throws, only the argument count is reported, for example "(3
            // arguments)".
            return $"({arguments.Count} arguments)";
        }
    }
}
