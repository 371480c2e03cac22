using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.AI;

namespace UnrealMcp.Server.Bridge;

/// <summary>Turns the bridge's replies into tool results, and tool arguments into bridge params.</summary>
public static class Results
{
    /// <summary>The reply as JSON text.</summary>
    public static string Text(JsonNode? node) => node?.ToJsonString() ?? "null";

    /// <summary>
    /// An object or array argument as the caller sent it: callers may send the JSON itself or a
    /// string that holds it. Missing or JSON null gives null; any other value is passed as given.
    /// </summary>
    public static JsonElement? Flexible(JsonElement? value)
    {
        if (value is not { } v || v.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return null;
        if (v.ValueKind == JsonValueKind.String && v.GetString()!.TrimStart() is ['{' or '[', ..] text)
        {
            try { return JsonSerializer.Deserialize<JsonElement>(text); }
            catch (JsonException) { }
        }
        return v;
    }

    /// <summary>The reply's base64 image, with the media type from its format (png or jpeg).</summary>
    public static AIContent Image(JsonNode reply)
    {
        string format = reply["format"]?.GetValue<string>() is { } f && f.StartsWith("jp", StringComparison.OrdinalIgnoreCase) ? "jpeg" : "png";
        return new DataContent(Convert.FromBase64String(reply["base64"]!.GetValue<string>()), "image/" + format);
    }

    /// <summary>A text part (the caption and the reply's other fields), then the image when the reply has one.</summary>
    public static IEnumerable<AIContent> ImageWithCaption(JsonNode? reply, string caption)
    {
        var others = reply?.DeepClone();
        (others as JsonObject)?.Remove("base64");
        var result = new List<AIContent> { new TextContent(caption + "\n\nDetails: " + Text(others)) };
        if (reply?["base64"] is not null) result.Add(Image(reply));
        return result;
    }
}
