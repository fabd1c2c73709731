using Microsoft.SemanticKernel;
using ModelContextProtocol.Client;

namespace CyneRex.AI.Orchestrator.Infrastructure.Interfaces
{
    /// <summary>
    /// Загружает tools из нескольких MCP-серверов и регистрирует их в Kernel.
    /// </summary>
    public interface IMcpToolsLoader
    {
        /// <summary>
        /// <paramref name="connectionHeaders"/> — произвольные HTTP-заголовки, которые подкладываются во все запросы к этому
        /// MCP-серверу. Используется в Agent-режиме, чтобы прокинуть per-connection идентификатор из
        /// X-Z-Conn-Id и по нему в конфигурации MCP (заголовок X-Zenvalor-Project-Path: zz.dataTables.default.conn.{{$cfg:X-Z-Conn-Id}})
        /// подбирать нужный проект DataTables.
        /// </summary>
        Task<IReadOnlyList<McpClient>> LoadAsync(
            Kernel kernel,
            IEnumerable<string> mcpEndpoints,
            CancellationToken ct,
            IReadOnlyDictionary<string, string>? connectionHeaders = null);
    }
}
