/*
 * Wraps every auto-invoked tool call and checks a boolean flag in the kernel's data. When the flag
 * is set, only functions whose names begin with an allowed verb prefix go on to run. Any other
 * call is not executed and gets a substituted text result instead. When the flag is unset, calls
 * pass straight through.
 */
using Microsoft.Extensions.Logging;
using Microsoft.SemanticKernel;

namespace CyneRex.AI.Orchestrator.Infrastructure;

/// <summary>
/// Hard guardrail: system assistant mode must stay read-only.
/// </summary>
internal sealed class AssistantReadOnlyFilter : IAutoFunctionInvocationFilter
{
    public const string ReadOnlyModeDataKey = "AIOrchestrator.AssistantReadOnlyMode";

    /// <summary>
    /// These are matched case-insensitively against the start of the function name, so "GetTabs"
    /// and "LISTTABS" pass but "SetValue" does not.
    /// </summary>
    private static readonly string[] _readOnlyPrefixes = ["get", "find", "list", "read", "parse", "regex"];
    private readonly ILogger _logger;

    public AssistantReadOnlyFilter(ILogger logger)
    {
        _logger = logger;
    }

    public Task OnAutoFunctionInvocationAsync(
        AutoFunctionInvocationContext context,
        Func<AutoFunctionInvocationContext, Task> next)
    {
        if (!IsReadOnlyMode(context))
            return next(context);

        var fnName = context.Function.Name;
        if (IsAllowed(fnName))
            return next(context);

        _logger.LogWarning(
            "[AssistantReadOnly] Blocked tool call: {Plugin}.{Function}",
            context.Function.PluginName,
            fnName);

        // Setting Result without awaiting next skips the function, and the model reads this text
        // as the tool's answer.
        context.Result = new FunctionResult(
            context.Function,
            $"Tool '{fnName}' is not available in read-only Assistant mode. " +
            "If the user wants this action performed, suggest switching to Agent mode.");

        return Task.CompletedTask;
    }

    private static bool IsReadOnlyMode(AutoFunctionInvocationContext ctx)
    {
        // Only a boxed true enables the mode; a missing key or a non-bool value such as the string
        // "true" leaves calls unrestricted.
        return ctx.Kernel.Data.TryGetValue(ReadOnlyModeDataKey, out var value)
               && value is bool b
               && b;
    }

    internal static bool IsAllowed(string functionName)
    {
        if (string.IsNullOrEmpty(functionName))
            return false;

        foreach (var prefix in _readOnlyPrefixes)
        {
            if (functionName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}
