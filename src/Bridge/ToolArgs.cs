using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace UnrealMcp.Server.Bridge;

/// <summary>
/// Explains a failed tool call in terms of the schema it was given.
///
/// The raw deserialisation error is misleading: an agent that forgot a required argument read "JSON
/// deserialization for type '...' was missing required properties, including the following: 'filePath'"
/// as a complaint about type mismatch and went looking for the wrong fix. This turns that error into one
/// that names the arguments it was given and the arguments it expected, so the first call tells the truth.
/// </summary>
public static class ToolArgs
{
    public static string Hint(JsonElement schema, IDictionary<string, JsonElement> given)
    {
        // Deserialisation failures can reach a tool that has no parameters at all, where none of this
        // applies and the client's error is already clear enough.
        if (schema.ValueKind != JsonValueKind.Object
            || !schema.TryGetProperty("properties", out var props)
            || props.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Declared order of the schema's properties is kept, so the closing argument list reads in
        // the same order the tool defines them.
        var names = props.EnumerateObject().Select(p => p.Name).ToList();

        // Null or empty entries in "required" are dropped so they never show up as a missing
        // argument; an absent or non-array "required" means nothing is required.
        var required = schema.TryGetProperty("required", out var r) && r.ValueKind == JsonValueKind.Array
            ? r.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList()
            : new List<string>();

        // A null argument map is treated as no arguments, so every required name is reported
        // missing.
        var keys = given != null ? given.Keys.ToList() : new List<string>();
        var unknown = keys.Where(k => !names.Contains(k)).Select(k =>
        {
            // A near miss is the commonest cause of a named argument being ignored outright, so offer
            // the likely intended name rather than only listing what is accepted.
            var near = Closest(k, names);
            return near == null ? k : $"{k} (did you mean {near}?)";
        }).ToList();

        // Key matching is exact and case-sensitive here; a key differing only in case or
        // underscores counts as both unknown and, when required, missing.
        var missing = required.Where(q => !keys.Contains(q)).ToList();

        var parts = new List<string>();
        if (unknown.Count > 0)
        {
            parts.Add("Unknown arguments: " + string.Join(", ", unknown) + ".");
        }
        if (missing.Count > 0)
        {
            parts.Add("Missing required: " + string.Join(", ", missing) + ".");
        }
        // The full accepted list is always added, even when nothing is unknown or missing, so the
        // hint is never empty for a schema with properties.
        parts.Add("Arguments: " + string.Join(", ", names.Select(n => required.Contains(n) ? n + "*" : n)) + " (* required).");

        return string.Join(" ", parts);
    }

    /// <summary>
    /// The accepted property that the unknown key looks most like, or null if none is close. Compared
    /// ignoring case and underscores first, because agents most often arrive with camelCase for a snake
    /// parameter or the reverse, which is an edit distance of several and would otherwise be missed.
    /// </summary>
    private static string Closest(string k, List<string> names)
    {
        var normalised = NormalizeKey(k);
        // A normalised match wins outright: "file_path" against "filePath" becomes "filepath" on
        // both sides and returns "filePath" at distance zero.
        var exact = names.FirstOrDefault(n => NormalizeKey(n) == normalised);
        if (exact != null)
        {
            return exact;
        }
        // On a tie in distance, OrderBy is stable, so the earliest property in schema order is
        // suggested.
        var best = names.Select(n => (Name: n, D: Distance(NormalizeKey(n), normalised)))
                        .OrderBy(x => x.D).FirstOrDefault();
        // The allowed distance grows with the key: up to 2 for keys of 8 characters or fewer, 4
        // for a 12-character key. With no properties the default tuple has a null Name and nothing
        // is suggested.
        return best.Name != null && best.D <= Math.Max(2, k.Length / 3) ? best.Name : null;
    }

    /// <summary>
    /// Levenshtein distance by full table: insert, delete and substitute each cost one, so "colr"
    /// to "color" is 1.
    /// </summary>
    private static int Distance(string a, string b)
    {
        var d = new int[a.Length + 1, b.Length + 1];
        for (var i = 0; i <= a.Length; i++)
        {
            d[i, 0] = i;
        }
        for (var j = 0; j <= b.Length; j++)
        {
            d[0, j] = j;
        }
        for (var i = 1; i <= a.Length; i++)
        {
            for (var j = 1; j <= b.Length; j++)
            {
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                    d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            }
        }
        return d[a.Length, b.Length];
    }

    /// <summary>
    /// Invariant lowering keeps the comparison the same whatever culture the server runs under.
    /// </summary>
    internal static string NormalizeKey(string s) => s.Replace("_", "").ToLowerInvariant();
}
