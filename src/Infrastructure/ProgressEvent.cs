using System.Text.Json.Serialization;

namespace CyneRex.AI.Orchestrator.Infrastructure;

/// <summary>
/// Wire shape of progress updates; the JSON property names are camelCase and consumers depend on
/// them.
/// </summary>
public sealed class ProgressEvent
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = string.Empty;

    [JsonPropertyName("stage")]
    public string Stage { get; init; } = string.Empty;

    [JsonPropertyName("message")]
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Nullable fields are optional; whether they are omitted or written as null depends on the
    /// serializer settings the caller uses.
    /// </summary>
    [JsonPropertyName("stepNumber")]
    public int? StepNumber { get; init; }

    [JsonPropertyName("maxSteps")]
    public int? MaxSteps { get; init; }

    [JsonPropertyName("detail")]
    public string? Detail { get; init; }

    [JsonPropertyName("pluginName")]
    public string? PluginName { get; init; }

    [JsonPropertyName("functionName")]
    public string? FunctionName { get; init; }

    [JsonPropertyName("elapsedMs")]
    public long? ElapsedMs { get; init; }

    [JsonPropertyName("stepId")]
    public string? StepId { get; init; }

    /// <summary>Input tokens consumed in this model call. Null if the API did not report usage.</summary>
    [JsonPropertyName("inputTokens")]
    public long? InputTokens { get; init; }

    /// <summary>Output tokens generated in this model call. Null if the API did not report usage.</summary>
    [JsonPropertyName("outputTokens")]
    public long? OutputTokens { get; init; }

    /// <summary>Total tokens (input + output) for this model call. Null if the API did not report usage.</summary>
    [JsonPropertyName("totalTokens")]
    public long? TotalTokens { get; init; }

    [JsonPropertyName("timestamp")]
    public DateTimeOffset Timestamp { get; init; }

    [JsonPropertyName("sessionId")]
    public string SessionId { get; init; } = string.Empty;
}
