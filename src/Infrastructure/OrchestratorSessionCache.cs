using System.Collections.Concurrent;
using Microsoft.SemanticKernel.ChatCompletion;

namespace CyneRex.AI.Orchestrator.Infrastructure;

/// <summary>
/// Per-session chat history kept between turns; a session's history starts with its system prompt.
/// </summary>
public sealed class OrchestratorSessionCache
{
    private readonly ConcurrentDictionary<string, ChatHistory> _histories = new();

    public ChatHistory GetOrCreate(string sessionId, string systemPrompt) =>
        _histories.GetOrAdd(sessionId, _ => new ChatHistory(systemPrompt));

    public void Remove(string sessionId) => _histories.TryRemove(sessionId, out _);
}
