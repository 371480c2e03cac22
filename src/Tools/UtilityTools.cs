/*
 * Exposes general editor-bridge tools to an MCP client as static methods that each take the
 * injected UnrealConnection. Most forward one bridge command through CallAsync, putting their
 * parameters into an Args map under snake_case keys, and hand the reply to Results.Text.
 * BridgeStatus is the exception: it builds its own JSON, and when the ping fails it adds local
 * editor-process details from EditorProcess. Calls that can run long pass an explicit timeout,
 * either a fixed one or a caller-supplied one that is range-checked. The others rely on
 * CallAsync's default.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;
using UnrealMcp.Server.Bridge;

namespace UnrealMcp.Server.Tools;

[McpServerToolType]
public static class UtilityTools
{
    [McpServerTool(Name = "bridge_status", ReadOnly = true, Title = "Bridge status")]
    [Description("Check the connection to the Unreal Editor bridge and round-trip latency. Also reports whether an UnrealEditor process is running even if the bridge is not answering.")]
    public static async Task<string> BridgeStatus(
        UnrealConnection unreal, EditorProcess editor, CancellationToken ct)
    {
        // The stopwatch starts before the ping is sent, so latencyMs covers the whole awaited
        // round trip, not just bridge-side work.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // The short 5-second timeout keeps a hung bridge from stalling the status check. Each
            // reply field is read with null-conditionals, so a null reply or a missing key becomes
            // null in the output instead of throwing.
            var pong = await unreal.CallAsync("ping", timeout: TimeSpan.FromSeconds(5), ct: ct);
            return System.Text.Json.JsonSerializer.Serialize(new
            {
                connected = true,
                endpoint = $"{unreal.Options.Host}:{unreal.CurrentPort}",
                engine = pong?["engine"]?.GetValue<string>(),
                project = pong?["project"]?.GetValue<string>(),
                projectFile = pong?["projectFile"]?.GetValue<string>(),
                commands = pong?["commands"]?.GetValue<double>(),
                latencyMs = Math.Round(sw.Elapsed.TotalMilliseconds, 2)
            });
        }
        catch (UnrealException e)
        {
            // Only UnrealException is turned into a disconnected report; cancellation and any
            // other exception propagate to the caller. This branch lists running editor processes
            // by pid and name, and resolves a project with no explicit path. Together these show
            // whether the editor is up even though the bridge did not answer.
            return System.Text.Json.JsonSerializer.Serialize(new
            {
                connected = false,
                endpoint = $"{unreal.Options.Host}:{unreal.CurrentPort}",
                error = e.Message,
                editorRunning = editor.RunningEditors()
                    .Select(p => new { pid = p.Pid, name = p.Name }).ToArray(),
                projectResolved = editor.ResolveProject(null)
            });
        }
    }

    /// <summary>
    /// Forwards the filters unchanged, including nulls, so category filtering and the includeParams
    /// default are decided by the bridge.
    /// </summary>
    [McpServerTool(Name = "list_commands", ReadOnly = true, Title = "List bridge commands")]
    [Description("List every command the editor bridge understands (with parameters). Useful for call_command and batch.")]
    public static async Task<string> ListCommands(
        UnrealConnection unreal,
        [Description("Only this category: editor, object, world, asset, blueprint, project, input, widget")] string? category = null,
        [Description("Include parameter docs (default true)")] bool? includeParams = null,
        CancellationToken ct = default) =>
        Results.Text(await unreal.CallAsync("list_commands", new Args
        {
            ["category"] = category, ["include_params"] = includeParams
        }, ct: ct));

    /// <summary>
    /// The timeout is used only when it lies in (0, 7200] seconds. For example, 30 gives a
    /// 30-second timeout, while null, 0, -5 or 9000 pass null and leave CallAsync's default in
    /// effect. The raw params element goes through Results.Flexible before sending.
    /// </summary>
    [McpServerTool(Name = "call_command", Destructive = true, Title = "Call any bridge command")]
    [Description("Call a bridge command by name with raw params (see list_commands). Use when no typed tool matches.")]
    public static async Task<string> CallCommand(
        UnrealConnection unreal,
        [Description("Command name")] string command,
        [Description("Parameters object")] System.Text.Json.JsonElement? @params = null,
        [Description("Timeout in seconds (default 120)")] double? timeoutSeconds = null,
        CancellationToken ct = default) =>
        Results.Text(await unreal.CallAsync(command, Results.Flexible(@params),
            timeoutSeconds is > 0 and <= 7200 ? TimeSpan.FromSeconds(timeoutSeconds.Value) : null, ct));

    /// <summary>
    /// The whole array is sent as one bridge call, so a single fixed 10-minute timeout must cover
    /// every item. stop_on_error stays null unless given, and the bridge applies its own default.
    /// </summary>
    [McpServerTool(Name = "batch", Destructive = true, Title = "Run several commands at once")]
    [Description("Run many bridge commands in ONE round trip and ONE undo step. Each item is {\"cmd\": \"<command>\", \"params\": {...}} using bridge command names (list_commands). Stops at the first failure and rolls everything back unless stopOnError=false.")]
    public static async Task<string> Batch(
        UnrealConnection unreal,
        [Description("Array of {cmd, params} objects.")] System.Text.Json.JsonElement commands,
        [Description("Stop at the first failure (default true).")] bool? stopOnError = null,
        CancellationToken ct = default) =>
        Results.Text(await unreal.CallAsync("batch", new Args
        {
            ["commands"] = Results.Flexible(commands),
            ["stop_on_error"] = stopOnError
        }, TimeSpan.FromMinutes(10), ct));

    /// <summary>
    /// Uses the default call timeout. The world choice is passed as given, and the bridge resolves
    /// null to its default.
    /// </summary>
    [McpServerTool(Name = "exec_console", Destructive = true, Title = "Run console command")]
    [Description("Run any Unreal console command ('stat fps', 'r.ScreenPercentage 50', 'showdebug ai', 'ke * FunctionName', 'open MapName' in PIE...). Output is captured.")]
    public static async Task<string> ExecConsole(
        UnrealConnection unreal,
        [Description("Console command line")] string command,
        [Description("'editor' (default), 'pie', or 'auto' (PIE when running)")] string? world = null,
        CancellationToken ct = default) =>
        Results.Text(await unreal.CallAsync("exec_console", new Args { ["command"] = command, ["world"] = world }, ct: ct));

    /// <summary>
    /// Gets the same 10-minute timeout as batch, because arbitrary scripts can run long. A null
    /// mode is forwarded for the bridge to default.
    /// </summary>
    [McpServerTool(Name = "exec_python", Destructive = true, OpenWorld = true, Title = "Run Python in the editor")]
    [Description("Escape hatch: run Python inside the Unreal Editor (the 'unreal' module is available). Prefer typed tools; use this for anything they cannot do. mode='eval' returns the repr of one expression. print() output is captured.")]
    public static async Task<string> ExecPython(
        UnrealConnection unreal,
        [Description("Python source")] string code,
        [Description("'exec' (default), 'eval' or 'statement'")] string? mode = null,
        CancellationToken ct = default) =>
        Results.Text(await unreal.CallAsync("exec_python", new Args { ["code"] = code, ["mode"] = mode }, TimeSpan.FromMinutes(10), ct));

    /// <summary>
    /// steps defaults to 1 and is forwarded without range checks, so zero or negative values are
    /// left to the bridge.
    /// </summary>
    [McpServerTool(Name = "undo", Title = "Undo")]
    [Description("Undo the last N editor transactions. Every mutating tool call is exactly one transaction.")]
    public static async Task<string> Undo(UnrealConnection unreal, int steps = 1, CancellationToken ct = default) =>
        Results.Text(await unreal.CallAsync("undo", new Args { ["steps"] = steps }, ct: ct));

    /// <summary>
    /// Mirrors Undo: steps is sent unchecked and uses the default timeout.
    /// </summary>
    [McpServerTool(Name = "redo", Title = "Redo")]
    [Description("Redo the last N undone transactions.")]
    public static async Task<string> Redo(UnrealConnection unreal, int steps = 1, CancellationToken ct = default) =>
        Results.Text(await unreal.CallAsync("redo", new Args { ["steps"] = steps }, ct: ct));

    /// <summary>
    /// A null max is forwarded as-is, leaving the history length to the bridge.
    /// </summary>
    [McpServerTool(Name = "get_undo_history", ReadOnly = true, Title = "Undo history")]
    [Description("List recent transactions in the undo buffer.")]
    public static async Task<string> GetUndoHistory(
        UnrealConnection unreal, int? max = null, CancellationToken ct = default) =>
        Results.Text(await unreal.CallAsync("get_undo_history", new Args { ["max"] = max }, ct: ct));
}
