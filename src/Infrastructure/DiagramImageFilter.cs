using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;

namespace CyneRex.AI.Orchestrator.Infrastructure;

/// <summary>
/// Turns the image that came back from the diagram render tool into pixels the model can
/// actually look at.
///
/// <para>The render arrives as base64 inside the tool's JSON result. Left there, that text
/// is counted in tokens on every iteration of the loop. This filter lifts it out, leaves a short
/// placeholder in the result and keeps the image for a separate image block.</para>
/// </summary>
internal sealed class DiagramImageFilter : IAutoFunctionInvocationFilter
{
    /// <summary>
    /// Kernel.Data key with the images lifted out of tool results and not yet sent to the model.
    /// </summary>
    internal const string PendingImagesDataKey = "CyneRex.DiagramImages.Pending";

    internal const string ImageBase64Property = "imageBase64";

    /// <summary>
    /// What is left in the text result in the image's place. Short and self-explanatory, and it
    /// keeps the structured part of the result (mode, dimensions) in the context.
    /// </summary>
    internal const string StrippedPlaceholder = "omitted here and attached to the conversation as a picture instead";

    /// <summary>
    /// What is left in the image's place when the per-turn cap is already reached and the image
    /// is dropped.
    /// </summary>
    internal const string DroppedPlaceholder = "omitted here and not attached: the limit of pictures for this turn is reached";

    private readonly ILogger _logger;
    private readonly int _maxPerTurn;

    public DiagramImageFilter(ILogger logger, int maxPerTurn)
    {
        _logger = logger;
        // At least one image per turn is always kept, even when zero or a negative value is
        // configured.
        _maxPerTurn = Math.Max(1, maxPerTurn);
    }

    public async Task OnAutoFunctionInvocationAsync(
        AutoFunctionInvocationContext context,
        Func<AutoFunctionInvocationContext, Task> next)
    {
        // The tool runs first; the filter only reshapes its result afterwards.
        await next(context).ConfigureAwait(false);

        if (!IsDiagramImageCall(context.Function.Name))
            return;

        try
        {
            Extract(context);
        }
        catch (Exception ex)
        {
            // The image is an aid, not the answer: a failure here must not fail the turn the
            // render succeeded in producing. The result simply stays as it is.
            _logger.LogWarning(ex, "Could not lift the diagram image out of {Function}; leaving the result as is.", context.Function.Name);
        }
    }

    private void Extract(AutoFunctionInvocationContext context)
    {
        var raw = context.Result?.ToString();
        if (string.IsNullOrEmpty(raw))
            return;

        // Invalid JSON or base64 throws here and is caught by the caller, leaving the result
        // unchanged.
        using var doc = JsonDocument.Parse(McpToolResult.Unwrap(raw));
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
            return;
        // Only a JSON object root with an object "body" holding a non-empty string "imageBase64"
        // is treated as a render.
        if (!doc.RootElement.TryGetProperty("body", out var body) || body.ValueKind != JsonValueKind.Object)
            return;
        if (!body.TryGetProperty(ImageBase64Property, out var encoded) || encoded.ValueKind != JsonValueKind.String)
            return;

        var base64 = encoded.GetString();
        if (string.IsNullOrEmpty(base64))
            return;

        var bytes = Convert.FromBase64String(base64);
        // A missing or non-string mimeType falls back to "image/png".
        var mime = body.TryGetProperty("mimeType", out var mt) && mt.ValueKind == JsonValueKind.String
            ? mt.GetString()!
            : "image/png";

        var pending = GetOrCreatePending(context.Kernel);
        // Over the cap the image is dropped, but the base64 is still stripped below, so the result
        // shrinks either way; its placeholder then says that no picture follows.
        var dropped = pending.Count >= _maxPerTurn;
        if (dropped)
            _logger.LogInformation("Session already holds {Count} diagram renders this turn; dropping this one from the image pass.", pending.Count);
        else
            pending.Add(new DiagramImage(bytes, mime, Describe(body)));

        // The structured part of the result stays; the base64 is replaced so the pixels are
        // not paid for as text as well.
        context.Result = new FunctionResult(context.Function, Restrip(doc.RootElement, dropped ? DroppedPlaceholder : StrippedPlaceholder));

        _logger.LogInformation(
            "Lifted a {Bytes}-byte diagram render out of the tool result ({Chars} chars of base64 withheld from the model).",
            bytes.Length, base64.Length);
    }

    /// <summary>
    /// Re-serialises the result with its <c>imageBase64</c> value replaced by
    /// <paramref name="placeholder"/>.
    ///
    /// <para>Re-serialised rather than string-replaced: the one thing this filter must not do is
    /// produce invalid JSON to save a few tokens. Every other property is copied through
    /// unchanged.</para>
    /// </summary>
    private static string Restrip(JsonElement root, string placeholder)
    {
        // The writer is disposed, which flushes it, before the buffer is read.
        var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            foreach (var property in root.EnumerateObject())
            {
                if (property.NameEquals("body") && property.Value.ValueKind == JsonValueKind.Object)
                {
                    writer.WritePropertyName(property.Name);
                    writer.WriteStartObject();
                    foreach (var inner in property.Value.EnumerateObject())
                    {
                        if (inner.NameEquals(ImageBase64Property))
                            writer.WriteString(inner.Name, placeholder);
                        else
                            inner.WriteTo(writer);
                    }
                    writer.WriteEndObject();
                }
                else
                {
                    property.WriteTo(writer);
                }
            }
            writer.WriteEndObject();
        }
        return System.Text.Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>
    /// A caption for the image block, built from what the body says about itself: which part of
    /// the schema is shown and, when known, its size in pixels.
    /// </summary>
    private static string Describe(JsonElement body)
    {
        var mode = body.TryGetProperty("mode", out var m) && m.ValueKind == JsonValueKind.String
            ? m.GetString()
            : null;
        // A missing or non-integer size gives 0, which drops the pixel size from the caption.
        var width = body.TryGetProperty("width", out var w) && w.ValueKind == JsonValueKind.Number && w.TryGetInt32(out var wi) ? wi : 0;
        var height = body.TryGetProperty("height", out var h) && h.ValueKind == JsonValueKind.Number && h.TryGetInt32(out var hi) ? hi : 0;

        var scope = string.Equals(mode, "Visible", StringComparison.OrdinalIgnoreCase)
            ? "the part of the schema the user has on screen right now"
            : "the whole project schema";

        return width > 0 && height > 0
            ? $"{scope} ({width}x{height} pixels)"
            : scope;
    }

    /// <summary>
    /// Exact name (ignoring underscores and case), not a prefix or suffix match: sibling tools in
    /// the same plugin keep their results untouched.
    /// </summary>
    internal static bool IsDiagramImageCall(string? functionName) =>
        !string.IsNullOrEmpty(functionName)
        && string.Equals(functionName!.Replace("_", string.Empty), "GetDiagramImage", StringComparison.OrdinalIgnoreCase);

    private static List<DiagramImage> GetOrCreatePending(Kernel kernel)
    {
        if (kernel.Data.TryGetValue(PendingImagesDataKey, out var raw) && raw is List<DiagramImage> existing)
            return existing;

        var fresh = new List<DiagramImage>();
        // The same list is stored and returned, so later calls in the turn append to it.
        kernel.Data[PendingImagesDataKey] = fresh;
        return fresh;
    }

    /// <summary>
    /// Takes the pending images and clears them, so a leftover is not re-sent later.
    /// </summary>
    internal static IReadOnlyList<DiagramImage> TakePending(Kernel kernel)
    {
        if (!kernel.Data.TryGetValue(PendingImagesDataKey, out var raw) || raw is not List<DiagramImage> pending)
            return Array.Empty<DiagramImage>();

        // The key is removed, so a second call returns an empty list until new renders arrive.
        kernel.Data.Remove(PendingImagesDataKey);
        return pending;
    }

    /// <summary>
    /// The user message that carries the images: a caption naming each render, followed by one
    /// image block per render.
    /// </summary>
    internal static ChatMessageContent BuildUserMessage(IReadOnlyList<DiagramImage> images)
    {
        // The caption order matches the image block order below, so "in the order you asked"
        // holds.
        var items = new ChatMessageContentItemCollection
        {
            new TextContent(images.Count == 1
                ? $"Here is the render you requested: {images[0].Description}. Look at it and answer the question."
                : $"Here are the {images.Count} renders you requested, in the order you asked for them: " +
                  $"{string.Join("; ", images.Select(i => i.Description))}. Look at them and answer the question.")
        };

        foreach (var image in images)
            items.Add(new ImageContent(image.Bytes, image.MimeType));

        return new ChatMessageContent(AuthorRole.User, items);
    }
}

/// <summary>
/// One diagram render carried out of a tool invocation for the vision pass.
/// </summary>
internal sealed class DiagramImage
{
    public DiagramImage(byte[] bytes, string mimeType, string description)
    {
        Bytes = bytes;
        MimeType = mimeType;
        Description = description;
    }

    public byte[] Bytes { get; }
    public string MimeType { get; }
    public string Description { get; }
}
