/*
 * Declares creation of Semantic Kernel instances from a model id, token and server endpoint, plus
 * per-session kernel lookup, rebuild and disposal.
 */
using Microsoft.SemanticKernel;

namespace CyneRex.AI.Orchestrator.Infrastructure.Interfaces
{
    public interface IKernelFactory
    {
        Kernel Build(string modelId, string token, string serverEndpoint);

        Task<SessionKernelInfo> GetOrRebuildKernelAsync(
            string sessionId,
            string modelId,
            string token,
            string serverEndpoint);

        Task DisposeSessionAsync(string sessionId);
    }
}
