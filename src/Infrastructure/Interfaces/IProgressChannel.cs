/*
 * Declares an asynchronous sink for progress events, with optional cancellation.
 */
namespace CyneRex.AI.Orchestrator.Infrastructure.Interfaces
{
    public interface IProgressChannel
    {
        ValueTask WriteAsync(ProgressEvent evt, CancellationToken ct = default);
    }
}
