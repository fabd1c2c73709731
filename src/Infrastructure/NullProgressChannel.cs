using CyneRex.AI.Orchestrator.Infrastructure.Interfaces;

namespace CyneRex.AI.Orchestrator.Infrastructure;

/// <summary>
/// No-op statt null in den Konstruktoren der Call-Filter — die emittieren
/// ueberall WriteAsync ohne Null-Checks, deshalb immer etwas zuweisen.
/// </summary>
internal sealed class NullProgressChannel : IProgressChannel
{
    /// <summary>
    /// Private constructor so that Instance is the only object; callers may use it wherever a
    /// channel is required.
    /// </summary>
    private NullProgressChannel() { }

    public static readonly NullProgressChannel Instance = new();

    public ValueTask WriteAsync(ProgressEvent evt, CancellationToken ct = default) => ValueTask.CompletedTask;
}
