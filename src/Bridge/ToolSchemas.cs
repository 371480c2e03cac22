using System.Text.Json;
using System.Text.Json.Nodes;

namespace UnrealMcp.Server.Bridge;

/// <summary>Rewrites the generated tool schemas into the plain form that weaker local models follow.</summary>
public static class ToolSchemas
{
    /// <summary>
    /// "type": [T, "null"] becomes "type": T, "default": null goes, and a bare true schema (what a
    /// JsonElement parameter gets) becomes {}; also in nested properties, items and additionalProperties.
    /// </summary>
    public static JsonElement Normalize(JsonElement schema)
    {
        var root = new JsonObject { ["schema"] = JsonNode.Parse(schema.GetRawText()) };
        Fix(root, "schema");
        return JsonSerializer.SerializeToElement(root["schema"]);
    }

    /// <summary>Adds the optional 'editor' argument that picks the editor while several run.</summary>
    public static JsonElement AddEditorParameter(JsonElement schema)
    {
        var root = JsonNode.Parse(schema.GetRawText()) as JsonObject ?? new JsonObject { ["type"] = "object" };
        if (root["properties"] is not JsonObject props) root["properties"] = props = new JsonObject();
        props["editor"] = new JsonObject
        {
            ["type"] = "string",
            ["description"] = "Which editor: project name or bridge port. Needed while several editors run (see list_editors).",
        };
        return JsonSerializer.SerializeToElement(root);
    }

    /// <summary>Normalises the schema that stands under <paramref name="key"/> in place.</summary>
    private static void Fix(JsonObject parent, string key)
    {
        if (parent[key] is JsonValue v && v.GetValueKind() == JsonValueKind.True)
        {
            parent[key] = new JsonObject();
            return;
        }
        if (parent[key] is not JsonObject obj) return;
        if (obj["type"] is JsonArray types && types.Where(t => t?.GetValue<string>() != "null").ToList() is [{ } only])
            obj["type"] = only.GetValue<string>();
        if (obj.TryGetPropertyValue("default", out var d) && d is null) obj.Remove("default");
        if (obj["properties"] is JsonObject props)
            foreach (var name in props.Select(p => p.Key).ToList()) Fix(props, name);
        Fix(obj, "items");
        Fix(obj, "additionalProperties");
    }
}
