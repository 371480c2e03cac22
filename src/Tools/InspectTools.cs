/*
 * Exposes Unreal editor inspection and control commands as MCP tools. Most are thin wrappers that
 * pass their arguments, nulls included, under snake_case keys to UnrealConnection.CallAsync and
 * return the reply through Results.Text. Longer commands get explicit timeouts of one, two or ten
 * minutes, or the connection maximum. Background work is queued with start_job, and WaitJob then
 * polls get_job with the job id until the state is done. ListEditors and UseEditor work with
 * EditorRouter instead: the first probes each discovered editor over its own short-lived
 * connection, and the second repoints the shared connection at one editor.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Server;
using UnrealMcp.Server.Bridge;

namespace UnrealMcp.Server.Tools;

/// <summary>Find what you see: pick what is under a screen point, and check meshes.</summary>
[McpServerToolType]
public static class InspectTools
{
    /// <summary>
    /// No default is filled in here; a null x or y goes into Args as it is, so the centre default
    /// described above is not applied by this code.
    /// </summary>
    [McpServerTool(Name = "pick_at_screen", ReadOnly = true, Title = "What is under this screen point"), Description(
        "Identify what is under a point of the level viewport (default the centre): actor, component, " +
        "mesh, instance index of instanced meshes, and the world location. Uses the editor's render pick, " +
        "so it finds meshes without collision (kit pieces, roofs). x/y are 0..1 from the top-left.")]
    public static async Task<string> PickAtScreen(UnrealConnection unreal,
        double? x = null,
        double? y = null,
        CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("pick_at_screen", new Args { ["x"] = x, ["y"] = y }, ct: ct));

    /// <summary>
    /// The near point goes through Results.Flexible before sending, inView is sent under the key
    /// in_view, and the call gets a two-minute timeout instead of the connection default.
    /// </summary>
    [McpServerTool(Name = "find_instances", ReadOnly = true, Title = "Find mesh instances"), Description(
        "Find static mesh instances (instanced or not) by mesh name, near a point (default: the viewport " +
        "camera) and/or in the viewport's view, nearest first, with world transforms and instance " +
        "indices. E.g. mesh='SM_M_Cornice', near={x,y,z}, radius=3000.")]
    public static async Task<string> FindInstances(UnrealConnection unreal,
        [Description("Mesh name or path substring")] string? mesh = null,
        [Description("Centre {x,y,z} in cm (default: viewport camera)")] JsonElement? near = null,
        [Description("Radius in cm (default 5000)")] double? radius = null,
        [Description("Only instances in the level viewport's view")] bool? inView = null,
        [Description("Only actors whose label contains this")] string? actor = null,
        int? max = null,
        CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("find_instances", new Args
        {
            ["mesh"] = mesh, ["near"] = Results.Flexible(near), ["radius"] = radius, ["in_view"] = inView,
            ["actor"] = actor, ["max"] = max,
        }, TimeSpan.FromMinutes(2), ct));

    /// <summary>
    /// The mesh parameter is required, so a mesh key is sent on every call.
    /// </summary>
    [McpServerTool(Name = "mesh_info", ReadOnly = true, Title = "Mesh statistics"), Description(
        "Static mesh statistics: triangles/vertices per LOD, screen sizes, Nanite, UV channels, " +
        "materials, bounds, collision.")]
    public static async Task<string> MeshInfo(UnrealConnection unreal, string mesh, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("mesh_info", new Args { ["mesh"] = mesh }, ct: ct));

    /// <summary>
    /// Uses the same two-minute timeout as find_instances, and a null max is passed on unchanged.
    /// </summary>
    [McpServerTool(Name = "mesh_usage", ReadOnly = true, Title = "Mesh usage in level"), Description(
        "Which static meshes the open level draws and how often: instances, LOD0 triangles each and in " +
        "total, Nanite, LOD count; sorted by total triangles. path filters by mesh path substring.")]
    public static async Task<string> MeshUsage(UnrealConnection unreal, string? path = null, int? max = null,
        CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("mesh_usage", new Args { ["path"] = path, ["max"] = max },
            TimeSpan.FromMinutes(2), ct));

    /// <summary>
    /// Marked Destructive because it changes the mesh's LODs. An empty percents array is still
    /// sent, and the description gives it the meaning of removing LODs. The ten-minute timeout is
    /// the longest fixed one in this class.
    /// </summary>
    [McpServerTool(Name = "set_lods", Destructive = true, Title = "Generate LODs"), Description(
        "Generate LODs for a static mesh by reduction, e.g. percents=[0.5,0.2,0.08] with screenSizes=" +
        "[0.3,0.12,0.05]. percents=[] removes LODs. Do not use on meshes whose UVs carry per-vertex data " +
        "(AnimToTexture crowd meshes): reduction blends that data.")]
    public static async Task<string> SetLods(UnrealConnection unreal, string mesh, double[] percents,
        double[]? screenSizes = null, bool? save = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("set_lods", new Args
        {
            ["mesh"] = mesh, ["percents"] = percents, ["screen_sizes"] = screenSizes, ["save"] = save,
        }, TimeSpan.FromMinutes(10), ct));

    /// <summary>
    /// Not marked ReadOnly because it changes the viewport's state. showFlags goes through
    /// Results.Flexible, the same way near does in find_instances.
    /// </summary>
    [McpServerTool(Name = "set_view", Title = "Viewport view mode / show flags / LOD"), Description(
        "Set the level viewport's view mode (lit, unlit, wireframe, lightingonly, shadercomplexity, " +
        "lodcoloration, nanitevisualize, collision...), show flags ({\"Grid\": false}) and force_lod " +
        "(-1 = automatic). Returns the previous values; viewport_screenshot can apply these for one " +
        "capture instead.")]
    public static async Task<string> SetView(UnrealConnection unreal,
        string? viewMode = null, JsonElement? showFlags = null, int? forceLod = null,
        CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("set_view", new Args
        {
            ["view_mode"] = viewMode, ["show_flags"] = Results.Flexible(showFlags), ["force_lod"] = forceLod,
        }, ct: ct));

    /// <summary>
    /// Builds one command line from the path and its arguments, then runs it through the
    /// exec_python command in exec mode. It runs either directly or wrapped as a start_job job.
    /// </summary>
    [McpServerTool(Name = "exec_python_file", Destructive = true, Title = "Run a Python file"), Description(
        "Run a Python script file inside the editor with optional arguments (sys.argv). Output and the " +
        "traceback on failure are returned. background=true starts it as a job and returns its id at once " +
        "(use wait_job) - for pipeline scripts that run for minutes.")]
    public static async Task<string> ExecPythonFile(UnrealConnection unreal, string path,
        string[]? args = null, bool? background = null,
        [Description("Timeout in seconds when not in the background (default 600)")] double? timeoutSeconds = null,
        CancellationToken ct = default)
    {
        // Each piece is quoted on its own. For example, path C:\My Scripts\run.py with args ["-n",
        // "a b"] gives "C:\My Scripts\run.py" -n "a b", with the path and the last argument
        // wrapped in quotes. Null or empty args add nothing after the path.
        string code = Quote(path) + (args is { Length: > 0 }
            ? " " + string.Join(' ', args.Select(Quote)) : "");
        // Both branches use this one parameter object, so a background run and a foreground run
        // send the same code and mode.
        var p = new Args { ["code"] = code, ["mode"] = "exec" };
        // Only an explicit true starts a job; null and false both run in the foreground. The job
        // branch ignores timeoutSeconds and uses the call's default timeout.
        if (background == true)
        {
            return Results.Text(await unreal.CallAsync("start_job", new Args { ["cmd"] = "exec_python", ["params"] = p }, ct: ct));
        }

        // Worked values: null becomes 600 s, 0 is raised to 1 s, and anything above MaxTimeout is
        // capped at MaxTimeout.
        var timeout = TimeSpan.FromSeconds(Math.Clamp(timeoutSeconds ?? 600, 1, UnrealConnection.MaxTimeout.TotalSeconds));
        return Results.Text(await unreal.CallAsync("exec_python", p, timeout, ct));
    }

    /// <summary>Quote an argument that contains spaces or quotes.</summary>
    private static string Quote(string s) => s.Contains(' ') || s.Contains('"') ? "\"" + s.Replace("\"", "\\\"") + "\"" : s;

    /// <summary>
    /// Any JSON shape is accepted for params. It goes through Results.Flexible and is nested under
    /// params next to cmd, the same layout ExecPythonFile builds for its background runs.
    /// </summary>
    [McpServerTool(Name = "start_job", Destructive = true, Title = "Start background job"), Description(
        "Run any bridge command (see list_commands) as a background job: returns a job id at once, the " +
        "editor runs it on its next tick. Use wait_job / get_job.")]
    public static async Task<string> StartJob(UnrealConnection unreal, string command,
        JsonElement? @params = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("start_job", new Args
        {
            ["cmd"] = command, ["params"] = Results.Flexible(@params),
        }, ct: ct));

    /// <summary>
    /// A null id is sent as it is. No forget key is sent here, unlike the polls in WaitJob.
    /// </summary>
    [McpServerTool(Name = "get_job", ReadOnly = true, Title = "Job status"), Description(
        "State of a background job (queued/running/done) and its result once done. Without id: all jobs.")]
    public static async Task<string> GetJob(UnrealConnection unreal, string? id = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("get_job", new Args { ["id"] = id }, UnrealConnection.MaxTimeout, ct));

    /// <summary>
    /// Polls get_job about once a second until the job reports done or the deadline passes.
    /// </summary>
    [McpServerTool(Name = "wait_job", ReadOnly = true, Title = "Wait for job"), Description(
        "Wait until a background job is done (polling) and return its result, or its state when " +
        "timeoutSeconds (default 600) runs out.")]
    public static async Task<string> WaitJob(UnrealConnection unreal, string id,
        double? timeoutSeconds = null, CancellationToken ct = default)
    {
        // The deadline is fixed once, before the loop. For example, timeoutSeconds 30 gives now
        // plus 30 s, and a null value gives now plus 600 s.
        var until = DateTime.UtcNow + TimeSpan.FromSeconds(Math.Clamp(timeoutSeconds ?? 600, 1, UnrealConnection.MaxTimeout.TotalSeconds));
        while (true)
        {
            // Every poll sends forget=false. Only the closing read after done leaves forget out,
            // so the result returned comes from that separate call and not from the poll that saw
            // done.
            var j = await unreal.CallAsync("get_job", new Args { ["id"] = id, ["forget"] = false },
                UnrealConnection.MaxTimeout, ct);
            // A null reply or a missing state counts as not done.
            if (j?["state"]?.GetValue<string>() == "done")
            {
                return Results.Text(await unreal.CallAsync("get_job", new Args { ["id"] = id }, ct: ct));
            }

            // The deadline is checked only after a poll, so at least one poll always runs. On
            // timeout the last poll's reply is returned instead of an error.
            if (DateTime.UtcNow > until)
            {
                return Results.Text(j);
            }

            // The delay honours ct, so cancelling ends the loop with a cancellation exception.
            await Task.Delay(1000, ct);
        }
    }

    [McpServerTool(Name = "list_editors", ReadOnly = true, Title = "Running editors"), Description(
        "Find running Unreal editors with the bridge (ports 9878-9899 on this PC; 9876/9877 belong to " +
        "BlenderMcp): project, port, level, PIE. When more than one is listed, pass editor=\"<project>\" " +
        "on every other tool call.")]
    public static async Task<string> ListEditors(EditorRouter router, CancellationToken ct = default)
    {
        // Passes true to DiscoverAsync, while UseEditor passes false.
        var editors = await router.DiscoverAsync(true, ct);
        // All editors are probed at the same time, and Task.WhenAll keeps the rows in the same
        // order as editors.
        var rows = await Task.WhenAll(editors.Select(async e =>
        {
            var row = new JsonObject
            {
                ["project"] = e.Project, ["port"] = e.Port, ["projectFile"] = e.ProjectFile, ["pid"] = e.Pid,
            };
            // Each probe opens its own connection with an 800 ms connect timeout and no logging,
            // and await using disposes it when the lambda ends. The shared connection used by
            // other tools is never touched here.
            await using var c = new UnrealConnection(
                new UnrealOptions { Port = e.Port, ConnectTimeout = TimeSpan.FromMilliseconds(800) },
                Microsoft.Extensions.Logging.Abstractions.NullLogger<UnrealConnection>.Instance);
            try
            {
                // DeepClone is needed because a JsonNode can have only one parent, and these nodes
                // already belong to st.
                var st = await c.CallAsync("get_editor_state", null, TimeSpan.FromSeconds(3), ct);
                row["level"] = st?["level"]?.DeepClone();
                row["pieRunning"] = st?["pieRunning"]?.DeepClone();
            }
            catch (Exception)
            {
                // Any failure, including a timeout after 3 s, marks the row busy instead of
                // failing the whole listing.
                row["busy"] = true;
            }

            return row;
        }));
        // The rule text depends on the count: two or more editors require editor on every call,
        // while zero or one do not.
        return Results.Text(new JsonObject
        {
            ["editors"] = new JsonArray(rows.Select(r => (JsonNode)r).ToArray()),
            ["rule"] = editors.Count > 1
                ? "Several editors are running: every tool call must pass editor=\"<project>\" (calls without it are refused)."
                : "One or no editor running: calls without 'editor' go to it.",
        });
    }

    [McpServerTool(Name = "use_editor", Title = "Check / default editor"), Description(
        "Check that an editor is reachable (by project name or port) and make it the default for calls " +
        "without 'editor'. The default only applies while at most one editor is running; with several, " +
        "pass editor=\"<project>\" on every call instead.")]
    public static async Task<string> UseEditor(UnrealConnection unreal, EditorRouter router,
        int? port = null, string? project = null, CancellationToken ct = default)
    {
        // Port wins when both port and project are given. For example, port 9880 gives the
        // selector "9880". If neither is given, the method throws.
        var selector = port?.ToString() ?? project ?? throw new UnrealException("Give port or project");
        // A selector that does not resolve throws the same message as a missing one.
        var target = await router.ResolveAsync(selector, "use_editor_check", ct)
            ?? throw new UnrealException("Give port or project");
        // Keeps the current Host and changes only the port. This assumes the resolved target has a
        // port.
        await unreal.SwitchTargetAsync(unreal.Options.Host, target.Port!.Value, ct);
        // The scope stays open until the method returns, around the state read and the discovery.
        using var scope = EditorScope.Enter(target);
        var state = await unreal.CallAsync("get_editor_state", null, TimeSpan.FromSeconds(10), ct);
        // The note reflects this count. For example, three editors gives "3 editors are running:
        // keep passing editor=...".
        var others = await router.DiscoverAsync(false, ct);
        return Results.Text(new JsonObject
        {
            ["port"] = target.Port,
            ["project"] = state?["project"]?.DeepClone(),
            ["level"] = state?["level"]?.DeepClone(),
            ["note"] = others.Count > 1
                ? $"{others.Count} editors are running: keep passing editor=\"{target.Project}\" on every call."
                : "Default editor set.",
        });
    }

    /// <summary>
    /// Not marked ReadOnly because it moves the viewport camera, and during PIE the pawn as well.
    /// </summary>
    [McpServerTool(Name = "goto_snapshot", Title = "Go to snapshot"), Description(
        "Go back to where a snapshot was taken (default the latest): moves the level viewport camera there, " +
        "and during PIE the player pawn too.")]
    public static async Task<string> GotoSnapshot(UnrealConnection unreal, string? id = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("goto_snapshot", new Args { ["id"] = id }, ct: ct));

    [McpServerTool(Name = "snapshot_compare", ReadOnly = true, Title = "Before / after image"), Description(
        "Side-by-side image: a snapshot (default the latest) on the left, and another snapshot or the " +
        "level viewport as it is now ('current', default) on the right. Use after a fix to show before/after.")]
    public static async Task<IEnumerable<Microsoft.Extensions.AI.AIContent>> SnapshotCompare(UnrealConnection unreal,
        string? a = null, string? b = null, int? maxWidth = null, CancellationToken ct = default)
    {
        // One reply, fetched with a one-minute timeout, feeds both the image and the caption.
        var meta = await unreal.CallAsync("snapshot_compare", new Args { ["a"] = a, ["b"] = b, ["max_width"] = maxWidth },
            TimeSpan.FromMinutes(1), ct);
        // If meta is null or lacks left or right, that side of the caption is empty.
        return Results.ImageWithCaption(meta, $"Left: {meta?["left"]}  |  Right: {meta?["right"]}");
    }
}
