using System.Linq;
using System.Text.Json;

namespace CyneRex.AI.Orchestrator.Infrastructure;

/// <summary>
/// Unwraps MCP tool results so the model sees meaningful content, not a serialized
/// <c>{content:[{type:"text",...}], isError:false}</c> envelope.
///
/// Semantic Kernel stringifies a tool's return value via <c>JsonSerializer.Serialize(result)</c>.
/// The MCP <c>CallToolResult</c> has no ToString override, so without unwrapping the model
/// would receive the whole envelope. Text items whose text is itself JSON stay untouched.
/// </summary>
internal static class McpToolResult
{
    /// <summary>
    /// If <paramref name="result"/> is an MCP <c>CallToolResult</c> JSON envelope carrying text
    /// content, returns the concatenated text items; otherwise returns <paramref name="result"/> unchanged.
    /// </summary>
    internal static string Unwrap(string? result)
    {
        // Null or blank input comes back as is; the null-forgiving operator only quiets the
        // nullable warning, so a null argument still returns null.
        if (string.IsNullOrWhiteSpace(result))
            return result!;

        try
        {
            using var json = JsonDocument.Parse(result);
            var root = json.RootElement;

            // Only an object with a "content" array counts as an envelope; a bare JSON array,
            // number or string passes through unchanged.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("content", out var content) ||
                content.ValueKind != JsonValueKind.Array)
            {
                return result;
            }

            // Non-text items (images, resources) and malformed text items are dropped, and the
            // remaining texts are joined with no separator.
            var text = content.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.Object &&
                               item.TryGetProperty("type", out var type) &&
                               type.ValueKind == JsonValueKind.String &&
                               string.Equals(type.GetString(), "text", System.StringComparison.Ordinal) &&
                               item.TryGetProperty("text", out var txt) &&
                               txt.ValueKind == JsonValueKind.String)
                .Select(item => item.GetProperty("text").GetString())
                .ToArray();

            // An envelope with no usable text item returns the original JSON, so the model never
            // gets an empty string in place of a non-empty result.
            return text.Length > 0 ? string.Concat(text) : result;
        }
        catch (JsonException)
        {
            // Not JSON — plain text results pass through untouched.
            return result;
        }
    }
}
