using Microsoft.Extensions.Logging;
using Microsoft.SemanticKernel;

namespace CyneRex.AI.Orchestrator.Infrastructure;

/// <summary>
/// Энфорсит предел шагов цикла автоматического вызова инструментов.
///
/// При достижении предела результат вызова инструмента подменяется детерминированным
/// сообщением, а цикл прерывается: фильтр выставляет
/// <see cref="AutoFunctionInvocationContext.Terminate"/> и подменяет
/// <see cref="AutoFunctionInvocationContext.Result"/> сам.
/// </summary>
internal sealed class IterationLimitFilter : IAutoFunctionInvocationFilter
{
    private readonly int _maxIterations;
    private readonly ILogger _logger;

    public IterationLimitFilter(int maxIterations, ILogger logger)
    {
        // Zero or negative is rejected at construction because the fallback limit must stay
        // positive.
        if (maxIterations <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxIterations));

        _maxIterations = maxIterations;
        _logger        = logger;
    }

    public async Task OnAutoFunctionInvocationAsync(
        AutoFunctionInvocationContext context,
        Func<AutoFunctionInvocationContext, Task> next)
    {
        await next(context).ConfigureAwait(false);

        // A positive int in Kernel.Data overrides the constructor limit for this kernel.
        var limit = context.Kernel.Data.TryGetValue(AIOrchestrator.MaxStepsDataKey, out var raw)
                    && raw is int k && k > 0
            ? k
            : _maxIterations;

        // RequestSequenceIndex — номер запроса к модели внутри цикла автоматического вызова.
        if (context.RequestSequenceIndex + 1 >= limit)
        {
            _logger.LogWarning(
                "Auto-invocation iteration limit reached (limit={Limit}, lastFunction={Plugin}.{Function}). Stopping further tool calls.",
                limit,
                context.Function.PluginName,
                context.Function.Name);

            // Текст подставляется здесь, а факт достижения предела дополнительно отмечается
            // в Kernel.Data, чтобы вызывающий код мог отличить подменённый ответ от слов модели.
            var text = context.Kernel.Data.TryGetValue(AIOrchestrator.IterationCapFallbackReplyDataKey, out var customText)
                       && customText is string t && t.Length > 0
                ? t
                : AIOrchestrator.IterationCapFallbackReplyRu;

            // The tool's real result is discarded in favour of the fallback text.
            context.Result = new FunctionResult(context.Function, text);
            context.Kernel.Data[AIOrchestrator.IterationCapHitDataKey] = true;
            // Terminate stops further tool calls and hands the result back without another model
            // request.
            context.Terminate = true;
        }
    }
}
