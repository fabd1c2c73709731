namespace CyneRex.AI.Orchestrator.Configuration
{
    /// <summary>
    /// Режим работы оркестратора.
    ///  • Assistant — чат.
    ///  • Agent     — автономный режим для tcp_agent из ZenviRex.
    ///  • AiCube    — PT2-кубик «AI Chat» (единичные запросы из ZenviRex).
    /// </summary>
    public enum OrchestratorMode
    {
        /// <summary>
        /// Enum order sets the underlying values 0, 1, 2; reordering or inserting members changes
        /// any value persisted or compared numerically.
        /// </summary>
        Assistant,
        /// <summary>
        /// Agent runs without a chat user, taking tools per connection.
        /// </summary>
        Agent,
        AiCube,
    }

    /// <summary>
    /// Уровень доступа Assistant к tools.
    /// </summary>
    public enum AssistantToolsMode
    {
        /// <summary>Только DuckDuckGo-поиск и получение содержимого страниц.</summary>
        None,
        /// <summary>DuckDuckGo-поиск + список/чтение таблиц и проектов DataTables (без SQL/LINQ).</summary>
        ReadOnly,
        /// <summary>Весь список MCP-tools.</summary>
        Full,
    }
}
