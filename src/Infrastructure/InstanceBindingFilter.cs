using Microsoft.Extensions.Logging;
using Microsoft.SemanticKernel;

namespace CyneRex.AI.Orchestrator.Infrastructure;

/// <summary>
/// Жёсткая привязка всех инструментов к экземпляру браузера текущего сеанса.
///
/// Фильтр подставляет привязанный к сеансу экземпляр в каждый вызов, принимающий
/// параметр <c>instanceId</c>, <b>вместо</b> того, что написала модель. Схема
/// распознаётся по имени параметра.
///
/// После <c>StartBrowser</c> привязка перемещается на экземпляр, о котором сообщил
/// результат, а если он равен нулю — снимается. Привязка хранится в <c>Kernel.Data</c>.
/// </summary>
internal sealed class InstanceBindingFilter : IAutoFunctionInvocationFilter
{
    /// <summary>Имя параметра, которым инструменты адресуют экземпляр браузера.</summary>
    internal const string InstanceIdParameterName = "instanceId";

    private readonly ILogger _logger;

    public InstanceBindingFilter(ILogger logger)
    {
        _logger = logger;
    }

    public async Task OnAutoFunctionInvocationAsync(
        AutoFunctionInvocationContext context,
        Func<AutoFunctionInvocationContext, Task> next)
    {
        // A rewrite is logged only when the model passed a different nonzero id; the argument is
        // overwritten in every pinned case.
        if (TryPin(context.Kernel, context.Function, context.Arguments, out var boundId, out var rejectedId)
            && rejectedId != null)
        {
            _logger.LogWarning(
                "Tool call {Plugin}.{Function} passed instanceId={Passed}, which is not this task's instance — rewritten to {Bound}.",
                context.Function.PluginName,
                context.Function.Name,
                rejectedId.Value,
                boundId);
        }

        await next(context).ConfigureAwait(false);
        // Runs after the tool, since the new instance id is known only from the result.
        TryRebindStartedBrowser(context);
    }

    /// <summary>
    /// Подставляет привязанный инстанс вместо того, что прислала модель, и возвращает его.
    /// </summary>
    /// <returns><c>true</c>, если у вызова есть параметр <c>instanceId</c> и сеанс привязан.</returns>
    internal static bool TryPin(Kernel kernel, KernelFunction function, KernelArguments arguments, out int boundId, out int? rejectedId)
    {
        boundId = 0;
        rejectedId = null;

        // A missing, non-int or non-positive binding leaves the call untouched.
        if (!kernel.Data.TryGetValue(AIOrchestrator.InstanceIdDataKey, out var raw) || raw is not int id || id <= 0)
            return false;

        var parameters = function.Metadata.Parameters;
        if (!parameters.Any(p => string.Equals(p.Name, InstanceIdParameterName, StringComparison.OrdinalIgnoreCase)))
            return false;

        boundId = id;

        // Параметр может прийти как числом, так и строкой.
        if (arguments.TryGetValue(InstanceIdParameterName, out var value)
            && value is not null
            && int.TryParse(value.ToString(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var passedId)
            && passedId != 0
            && passedId != id)
        {
            rejectedId = passedId;
        }

        // Stored as int whatever type the model sent.
        arguments[InstanceIdParameterName] = id;
        return true;
    }

    private void TryRebindStartedBrowser(AutoFunctionInvocationContext context)
    {
        if (!IsStartBrowser(context.Function.Name))
            return;

        var result = McpToolResult.Unwrap(context.Result?.ToString());

        // Оба исхода — и успех, и провал — сообщают id экземпляра, который сеанс теперь
        // должен считать своим: фактически запущенного или уже работающего.
        var reportedId = ParseStartedInstanceId(result) ?? ParseFailedStartCurrentInstanceId(result);

        // Ответ не разобран — привязку оставляем.
        if (reportedId is not { } actualId)
            return;

        if (actualId > 0)
        {
            context.Kernel.Data[AIOrchestrator.InstanceIdDataKey] = actualId;
            _logger.LogInformation("Session rebound to browser instance {Port} after StartBrowser.", actualId);
            return;
        }

        // currentInstanceId=0 — сеанс действительно браузера не имеет.
        context.Kernel.Data.Remove(AIOrchestrator.InstanceIdDataKey);
        _logger.LogInformation("Session has no browser after StartBrowser — instance binding cleared.");
    }

    /// <summary>
    /// Берет фактический id экземпляра из сообщения о неудачном StartBrowser — <c>[currentInstanceId=…]</c>.
    /// <c>0</c> — сеанс действительно браузера не имеет; привязку следует снять.
    /// </summary>
    internal static int? ParseFailedStartCurrentInstanceId(string? result)
    {
        if (string.IsNullOrWhiteSpace(result))
            return null;

        var match = FailedStartCurrentInstanceId.Match(result);
        return match.Success && int.TryParse(match.Groups[1].Value,
            System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var id)
            ? id
            : null;
    }

    private static readonly System.Text.RegularExpressions.Regex FailedStartCurrentInstanceId =
        new(@"\[currentInstanceId=(\d+)\]", System.Text.RegularExpressions.RegexOptions.Compiled);

    internal static bool IsStartBrowser(string? functionName)
    {
        if (string.IsNullOrEmpty(functionName))
            return false;

        return string.Equals(functionName.Replace("_", string.Empty), "StartBrowser", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Достает id запущенного экземпляра из тела успешного ответа StartBrowser.
    /// </summary>
    internal static int? ParseStartedInstanceId(string? result)
    {
        if (string.IsNullOrWhiteSpace(result))
            return null;

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(result);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
                return null;

            // GetBoolean throws on a non-boolean "success"; the catch below covers only
            // JsonException.
            if (!doc.RootElement.TryGetProperty("success", out var success) || !success.GetBoolean())
                return null;

            if (!doc.RootElement.TryGetProperty("body", out var body) || body.ValueKind != System.Text.Json.JsonValueKind.Object)
                return null;

            return body.TryGetProperty("id", out var id) && id.ValueKind == System.Text.Json.JsonValueKind.Number
                ? id.GetInt32()
                : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
