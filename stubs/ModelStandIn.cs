// Stand-in for the OpenAI-compatible model endpoint: POST /v1/chat/completions, plain JSON or
// server-sent chunks. The reply is computed from the request: each "CALL <ToolName> <json>" line
// of the last user message becomes one tool call per round, in order; once every call has its
// result, the other lines of the message come back, then one "<ToolName>: <result>" line per
// result. A round that calls a tool says so first in a "[think] Calling <ToolName>." line. A last
// user message with images is answered with their count and MIME types.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CyneRex.AI.StandIns;

/// <summary>The messages (role and text) of the last request the model stand-in received.</summary>
public sealed class ModelLog
{
    public IReadOnlyList<(string Role, string Text)> LastMessages { get; internal set; } = [];
}

internal static partial class ModelStandIn
{
    [GeneratedRegex(@"^\s*CALL\s+(\S+)\s*(.*)$")]
    private static partial Regex CallLine();

    public static void Map(WebApplication app, ModelLog log) =>
        app.MapPost("/v1/chat/completions", async context =>
        {
            var request = (await JsonNode.ParseAsync(context.Request.Body))!.AsObject();
            var messages = request["messages"]!.AsArray().Select(m => m!).ToList();
            log.LastMessages = messages.Select(m => ((string)m["role"]!, Text(m["content"]))).ToList();
            var (content, toolCall) = Answer(messages, request["tools"]?.AsArray());

            var promptTokens = log.LastMessages.Sum(m => Words(m.Text));
            var completionTokens = Words(content) + (toolCall is null ? 0 : 1);
            var usage = new JsonObject
            {
                ["prompt_tokens"] = promptTokens,
                ["completion_tokens"] = completionTokens,
                ["total_tokens"] = promptTokens + completionTokens,
            };
            var finish = toolCall is null ? "stop" : "tool_calls";
            var model = (string?)request["model"];

            if ((bool?)request["stream"] != true)
            {
                var message = new JsonObject { ["role"] = "assistant", ["content"] = content };
                if (toolCall is not null)
                    message["tool_calls"] = new JsonArray(toolCall);
                await context.Response.WriteAsJsonAsync(Completion("chat.completion", model,
                    new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = finish }), usage));
                return;
            }

            context.Response.ContentType = "text/event-stream";
            async Task Send(JsonArray choices, JsonObject? chunkUsage = null)
            {
                await context.Response.WriteAsync($"data: {Completion("chat.completion.chunk", model, choices, chunkUsage).ToJsonString()}\n\n");
                await context.Response.Body.FlushAsync();
            }
            JsonArray Delta(JsonObject delta, string? finishReason = null) =>
                new(new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = finishReason });

            // The role comes in the first chunk only, the text line by line after it.
            await Send(Delta(new JsonObject { ["role"] = "assistant", ["content"] = "" }));
            var lines = content.Split('\n');
            for (var i = 0; i < lines.Length; i++)
                await Send(Delta(new JsonObject { ["content"] = lines[i] + (i < lines.Length - 1 ? "\n" : "") }));
            if (toolCall is not null)
            {
                toolCall["index"] = 0;
                await Send(Delta(new JsonObject { ["tool_calls"] = new JsonArray(toolCall) }));
            }
            await Send(Delta(new JsonObject(), finish));
            await Send([], usage);
            await context.Response.WriteAsync("data: [DONE]\n\n");
        });

    private static (string Content, JsonObject? ToolCall) Answer(List<JsonNode> messages, JsonArray? tools)
    {
        var lastUser = messages.FindLastIndex(m => (string?)m["role"] == "user");
        var user = messages[lastUser];

        var images = user["content"] is JsonArray parts
            ? parts.Where(p => (string?)p?["type"] == "image_url")
                   .Select(p => Regex.Match((string?)p!["image_url"]?["url"] ?? "", @"^data:([^;,]+)").Groups[1].Value)
                   .ToList()
            : [];
        if (images.Count > 0)
            return ($"Received {images.Count} image(s): {string.Join(", ", images)}", null);

        var calls = new List<(string Name, string Arguments)>();
        var text = new List<string>();
        foreach (var line in Text(user["content"]).Split('\n'))
        {
            var call = CallLine().Match(line);
            if (call.Success)
                calls.Add((call.Groups[1].Value, call.Groups[2].Value.Trim() is { Length: > 0 } args ? args : "{}"));
            else
                text.Add(line.TrimEnd('\r'));
        }

        var results = messages.Skip(lastUser + 1).Where(m => (string?)m["role"] == "tool").Select(m => Text(m["content"])).ToList();
        if (results.Count < calls.Count)
        {
            var (name, arguments) = calls[results.Count];
            var advertised = tools?.Select(t => (string?)t?["function"]?["name"])
                .FirstOrDefault(n => n is not null && n.EndsWith("-" + name, StringComparison.Ordinal));
            return ($"[think] Calling {name}.", new JsonObject
            {
                ["id"] = $"call_{lastUser}_{results.Count}",
                ["type"] = "function",
                ["function"] = new JsonObject { ["name"] = advertised ?? name, ["arguments"] = arguments },
            });
        }

        var reply = text.Concat(results.Select((r, i) => $"{(i < calls.Count ? calls[i].Name : "tool")}: {r}"));
        return (string.Join("\n", reply).Trim(), null);
    }

    private static JsonObject Completion(string kind, string? model, JsonArray choices, JsonObject? usage) => new()
    {
        ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N"),
        ["object"] = kind,
        ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        ["model"] = model,
        ["choices"] = choices,
        ["usage"] = usage,
    };

    /// <summary>A message's text: a plain string, or the text parts of a content array.</summary>
    private static string Text(JsonNode? content) => content switch
    {
        JsonArray parts => string.Concat(parts.Select(p => (string?)p?["text"] ?? "")),
        JsonValue value => value.ToString(),
        _ => "",
    };

    private static int Words(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
}
