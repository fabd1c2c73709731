/*
 * Groups a session's kernel with the model id and endpoint it was built for, which the factory
 * compares to decide reuse.
 */
using CyneRex.AI.Orchestrator.Infrastructure.Interfaces;
using ModelContextProtocol.Client;
using Microsoft.SemanticKernel;

namespace CyneRex.AI.Orchestrator.Infrastructure;

public sealed class SessionKernelInfo
{
    public required Kernel Kernel { get; init; }
    /// <summary>
    /// Settable after construction; the factory disposes these clients when the session is replaced
    /// or removed.
    /// </summary>
    public IReadOnlyList<McpClient>? McpClients { get; set; }
    public required string ModelId { get; init; }
    public required string ServerEndpoint { get; init; }
    public required ProgressChannelHolder ProgressHolder { get; init; }
}
