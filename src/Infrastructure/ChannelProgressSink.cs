using System.Threading.Channels;
using CyneRex.AI.Orchestrator.Infrastructure.Interfaces;

namespace CyneRex.AI.Orchestrator.Infrastructure;

/// <summary>
/// <see cref="IProgressChannel"/> поверх <see cref="ChannelWriter{T}"/>.
///
/// <para>Канал <b>односторонний</b>: он только записывает события прогресса и больше ничем
/// не управляет.</para>
/// </summary>
internal sealed class ChannelProgressSink : IProgressChannel
{
    private readonly ChannelWriter<ProgressEvent> _writer;

    public ChannelProgressSink(ChannelWriter<ProgressEvent> writer)
    {
        _writer = writer;
    }

    /// <summary>
    /// Writes go straight to the channel; a bounded channel can make this wait, and ct cancels that
    /// wait.
    /// </summary>
    public ValueTask WriteAsync(ProgressEvent evt, CancellationToken ct = default) =>
        _writer.WriteAsync(evt, ct);
}
