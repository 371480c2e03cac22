/*
 * Exposes Unreal Editor operations as MCP tools, and most of them forward one named command to the
 * editor bridge through UnrealConnection.CallAsync. Each call sends an Args map with snake_case
 * keys and turns the JsonNode reply into the tool's text through Results.Text. Launching, waiting
 * for the bridge and building go through EditorProcess instead, so they also work when no editor
 * is running. ViewportScreenshot chains several bridge calls: it may switch on realtime, saves and
 * changes the camera or view, waits, captures, and then restores the camera and view in a finally
 * block. The two snapshot tools share SnapshotContent, which splits a snapshot reply into a text
 * caption and an optional image.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.AI;
using UnrealMcp.Server.Bridge;
using ModelContextProtocol.Server;

namespace UnrealMcp.Server.Tools;

/// <summary>Level and editor lifecycle: state, save, exit/restart/launch, build, PIE, Live Coding.</summary>
[McpServerToolType]
public static class EditorTools
{
    /// <summary>
    /// Sends the command with no arguments, and the named ct argument leaves the timeout at
    /// CallAsync's own default.
    /// </summary>
    [McpServerTool(Name = "get_editor_state", ReadOnly = true, Title = "Editor state"), Description(
        "Snapshot of the editor: engine/project, current level, PIE state, dirty packages, selection, compile state, Live Coding / Python availability. Call this first.")]
    public static async Task<string> GetEditorState(UnrealConnection unreal, CancellationToken ct)
        => Results.Text(await unreal.CallAsync("get_editor_state", ct: ct));

    /// <summary>
    /// Null maps or content are forwarded as null, so the "default true" in the descriptions is not
    /// applied in this method. The reply may take up to ten minutes, which covers a save of many
    /// packages.
    /// </summary>
    [McpServerTool(Name = "save_all", Title = "Save all"), Description(
        "Save every dirty map and content package without prompting (File > Save All). Reports anything that could not be saved.")]
    public static async Task<string> SaveAll(UnrealConnection unreal,
        [Description("Save dirty maps (default true)")] bool? maps = null,
        [Description("Save dirty content packages (default true)")] bool? content = null,
        CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("save_all", new Args { ["maps"] = maps, ["content"] = content },
            TimeSpan.FromMinutes(10), ct));

    /// <summary>
    /// Sends no arguments and allows up to five minutes for the save to finish and the bridge to
    /// reply.
    /// </summary>
    [McpServerTool(Name = "save_current_level", Title = "Save current level"), Description(
        "Save the currently loaded level.")]
    public static async Task<string> SaveCurrentLevel(UnrealConnection unreal, CancellationToken ct)
        => Results.Text(await unreal.CallAsync("save_current_level", null, TimeSpan.FromMinutes(5), ct));

    /// <summary>
    /// Read-only query with no arguments and the default timeout; save_all and save_current_level
    /// act on the packages it lists.
    /// </summary>
    [McpServerTool(Name = "get_dirty_packages", ReadOnly = true, Title = "Unsaved packages"), Description(
        "List unsaved (dirty) maps and content packages.")]
    public static async Task<string> GetDirtyPackages(UnrealConnection unreal, CancellationToken ct)
        => Results.Text(await unreal.CallAsync("get_dirty_packages", ct: ct));

    /// <summary>
    /// Forwards save and force unchanged, so the stated defaults (save true, force false) are not
    /// applied here. The five-minute timeout covers the save that runs before the editor closes.
    /// </summary>
    [McpServerTool(Name = "exit_editor", Destructive = true, Title = "Exit editor"), Description(
        "Close the Unreal Editor (stops PIE, saves everything first unless save=false). Use before a full C++ build in Visual Studio; relaunch with launch_editor afterwards.")]
    public static async Task<string> ExitEditor(UnrealConnection unreal,
        [Description("Save all dirty packages before exiting (default true)")] bool? save = null,
        [Description("Hard exit without cleanup (default false)")] bool? force = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("exit_editor", new Args { ["save"] = save, ["force"] = force },
            TimeSpan.FromMinutes(5), ct));

    /// <summary>
    /// The save flag has no Description attribute, unlike exit_editor's. After this call,
    /// wait_for_editor is the tool that blocks until the relaunched editor's bridge answers.
    /// </summary>
    [McpServerTool(Name = "restart_editor", Destructive = true, Title = "Restart editor"), Description(
        "Save and relaunch the editor on the same project (needed after enabling plugins or changing some project settings).")]
    public static async Task<string> RestartEditor(UnrealConnection unreal, bool? save = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("restart_editor", new Args { ["save"] = save },
            TimeSpan.FromMinutes(5), ct));

    /// <summary>
    /// Goes through EditorProcess rather than UnrealConnection, because no bridge exists yet when
    /// the editor is not running. A null waitSeconds becomes 180, while an explicit 0 is passed
    /// through unchanged as 0.
    /// </summary>
    [McpServerTool(Name = "launch_editor", Title = "Launch editor"), Description(
        "Start UnrealEditor.exe on a project when the editor is not running, then wait for the bridge to come up. "
        + "Uses --project / UNREAL_MCP_PROJECT when project is omitted; the engine is found from the .uproject EngineAssociation.")]
    public static async Task<string> LaunchEditor(EditorProcess editor,
        [Description("Path to the .uproject (or its folder)")] string? project = null,
        [Description("Engine root, e.g. C:\\Program Files\\Epic Games\\UE_5.8")] string? engine = null,
        [Description("Extra command-line arguments, e.g. '-log -NoSplash'")] string? args = null,
        [Description("Seconds to wait for the bridge (default 180, 0 = don't wait)")] int? waitSeconds = null,
        CancellationToken ct = default)
        => Results.Text(await editor.LaunchAsync(project, engine, args, waitSeconds ?? 180, ct));

    /// <summary>
    /// Polls through EditorProcess instead of calling the bridge once. It can therefore wait out a
    /// launch or restart during which the connection is not yet up.
    /// </summary>
    [McpServerTool(Name = "wait_for_editor", ReadOnly = true, Title = "Wait for editor"), Description(
        "Block until the editor bridge answers (e.g. after launch_editor or restart_editor), up to timeoutSeconds. Returns the editor state or connected=false.")]
    public static async Task<string> WaitForEditor(EditorProcess editor,
        [Description("Timeout in seconds (default 180)")] int? timeoutSeconds = null, CancellationToken ct = default)
    {
        // An omitted timeout becomes 180 seconds; for example, timeoutSeconds = 30 gives a
        // TimeSpan of 00:00:30 for WaitForBridgeAsync.
        var state = await editor.WaitForBridgeAsync(TimeSpan.FromSeconds(timeoutSeconds ?? 180), ct: ct);
        // A null state means the bridge did not answer within the timeout. The fallback is
        // serialized directly as {"connected":false} instead of going through Results.Text.
        return state is null ? JsonSerializer.Serialize(new { connected = false }) : Results.Text(state);
    }

    /// <summary>
    /// Configuration and platform get their defaults ("Development", "Win64") here, but project,
    /// target and engine stay null for BuildAsync to resolve. BuildAsync takes engine before
    /// target, which differs from this method's parameter order, so keep the argument order when
    /// editing.
    /// </summary>
    [McpServerTool(Name = "build_project", Destructive = true, Title = "Build with UnrealBuildTool"), Description(
        "Full C++ build via UnrealBuildTool (Build.bat). Refuses to build the Editor target while the editor is running - exit_editor first, then launch_editor after. Returns errors/warnings and the log tail.")]
    public static async Task<string> BuildProject(EditorProcess editor,
        [Description("Path to the .uproject (default: configured project)")] string? project = null,
        [Description("Target name (default <Project>Editor)")] string? target = null,
        [Description("Development (default), DebugGame, Shipping")] string? configuration = null,
        [Description("Win64 (default), Linux, Mac")] string? platform = null,
        [Description("Engine root override")] string? engine = null, CancellationToken ct = default)
        => Results.Text(await editor.BuildAsync(project, engine, target, configuration ?? "Development", platform ?? "Win64", ct));

    /// <summary>
    /// Parameters are renamed to snake_case keys (numPlayers becomes num_players, netMode becomes
    /// net_mode). Location and rotation pass through Results.Flexible so that a JSON object can be
    /// forwarded, and the call is allowed two minutes.
    /// </summary>
    [McpServerTool(Name = "start_pie", Title = "Play in editor"), Description(
        "Start Play In Editor. Multiplayer: numPlayers + netMode ('standalone'|'listen_server'|'client'); dedicatedServer runs a separate server. mode 'viewport' (default), 'window' or 'simulate'. Returns immediately; poll is_pie_running / get_log.")]
    public static async Task<string> StartPie(UnrealConnection unreal,
        string? mode = null, int? numPlayers = null, string? netMode = null, bool? dedicatedServer = null,
        [Description("Spawn location {x,y,z} instead of a PlayerStart")] JsonElement? location = null,
        [Description("Spawn rotation {pitch,yaw,roll}")] JsonElement? rotation = null,
        [Description("Give the game mouse control immediately (default false)")] bool? mouseControl = null,
        CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("start_pie", new Args
            { ["mode"] = mode, ["num_players"] = numPlayers, ["net_mode"] = netMode,
              ["dedicated_server"] = dedicatedServer, ["location"] = Results.Flexible(location),
              ["rotation"] = Results.Flexible(rotation), ["mouse_control"] = mouseControl },
            TimeSpan.FromMinutes(2), ct));

    /// <summary>
    /// Passes null for both the arguments and the timeout override, as the other quick PIE commands
    /// below do.
    /// </summary>
    [McpServerTool(Name = "stop_pie", Title = "Stop play"), Description(
        "Stop the running PIE / Simulate session.")]
    public static async Task<string> StopPie(UnrealConnection unreal, CancellationToken ct)
        => Results.Text(await unreal.CallAsync("stop_pie", null, null, ct));

    /// <summary>
    /// Paused is a required bool, so the caller must choose between pause and resume explicitly.
    /// </summary>
    [McpServerTool(Name = "pause_pie", Title = "Pause/resume play"), Description(
        "Pause (true) or resume (false) the PIE session.")]
    public static async Task<string> PausePie(UnrealConnection unreal, bool paused, CancellationToken ct)
        => Results.Text(await unreal.CallAsync("pause_pie", new Args { ["paused"] = paused }, null, ct));

    /// <summary>
    /// Its per-instance entries supply the pieClient index that viewport_screenshot accepts.
    /// </summary>
    [McpServerTool(Name = "is_pie_running", ReadOnly = true, Title = "Is PIE running"), Description(
        "Whether a play session is running/queued, paused, its map/time, and one entry per PIE instance (pieInstance, netMode, viewport size) for viewport_screenshot pieClient.")]
    public static async Task<string> IsPieRunning(UnrealConnection unreal, CancellationToken ct)
        => Results.Text(await unreal.CallAsync("is_pie_running", null, null, ct));

    /// <summary>
    /// Sends no arguments; each call flips between the player pawn and the editor camera during
    /// PIE.
    /// </summary>
    [McpServerTool(Name = "toggle_eject", Title = "Possess / eject"), Description(
        "Toggle between controlling the player pawn and the free editor camera during PIE.")]
    public static async Task<string> ToggleEject(UnrealConnection unreal, CancellationToken ct)
        => Results.Text(await unreal.CallAsync("toggle_eject", null, null, ct));

    /// <summary>
    /// The twenty-minute timeout allows for the patch compile and link to finish before the bridge
    /// replies with the outcome.
    /// </summary>
    [McpServerTool(Name = "live_coding_compile", Destructive = true, Title = "Live Coding compile"), Description(
        "Trigger a Live Coding patch (Ctrl+Alt+F11) for C++ changes and wait for it. Returns success/no_changes/failure plus the relevant log lines and errors. Use only when the user asks for it; the normal loop is exit_editor, build, launch_editor.")]
    public static async Task<string> LiveCodingCompile(UnrealConnection unreal, CancellationToken ct)
        => Results.Text(await unreal.CallAsync("live_coding_compile", null, TimeSpan.FromMinutes(20), ct));

    /// <summary>
    /// Uses the same twenty-minute timeout as Live Coding and sends no arguments.
    /// </summary>
    [McpServerTool(Name = "hot_reload", Destructive = true, Title = "Hot reload"), Description(
        "Legacy hot reload of game modules from the editor. Use only when the user asks for it; the normal loop is exit_editor, build, launch_editor.")]
    public static async Task<string> HotReload(UnrealConnection unreal, CancellationToken ct)
        => Results.Text(await unreal.CallAsync("hot_reload", null, TimeSpan.FromMinutes(20), ct));

    /// <summary>
    /// Both filters go through as null when omitted, and the ten-minute timeout covers compiling
    /// many Blueprints.
    /// </summary>
    [McpServerTool(Name = "compile_all_blueprints", Title = "Compile Blueprints"), Description(
        "Compile every loaded Blueprint (dirty ones by default, or all under a path) and list errors/warnings per Blueprint.")]
    public static async Task<string> CompileAllBlueprints(UnrealConnection unreal,
        [Description("Only dirty Blueprints (default true)")] bool? dirtyOnly = null,
        [Description("Only under this path, e.g. /Game/Blueprints")] string? pathPrefix = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("compile_all_blueprints", new Args { ["dirty_only"] = dirtyOnly, ["path_prefix"] = pathPrefix },
            TimeSpan.FromMinutes(10), ct));

    /// <summary>
    /// Passing the sequence number from the previous reply as sinceSeq returns only newer lines.
    /// All filters are forwarded unchanged, the categories array included, with the default
    /// timeout.
    /// </summary>
    [McpServerTool(Name = "get_log", ReadOnly = true, Title = "Read output log"), Description(
        "Read recent Output Log lines. Pass sinceSeq from the previous result to get only new lines (ideal for polling after compile/PIE). Filter by categories (e.g. LogBlueprint, LogTemp, LogNet), minVerbosity ('error','warning','display','log') or text.")]
    public static async Task<string> GetLog(UnrealConnection unreal, long? sinceSeq = null, int? max = null,
        string[]? categories = null, string? minVerbosity = null, string? contains = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("get_log", new Args
            { ["since_seq"] = sinceSeq, ["max"] = max, ["categories"] = categories,
              ["min_verbosity"] = minVerbosity, ["contains"] = contains },
            null, ct));

    /// <summary>
    /// Sends no arguments; it empties the buffer that get_log reads from.
    /// </summary>
    [McpServerTool(Name = "clear_log", Title = "Clear log buffer"), Description(
        "Clear the bridge's log buffer so get_log only shows what happens next.")]
    public static async Task<string> ClearLog(UnrealConnection unreal, CancellationToken ct)
        => Results.Text(await unreal.CallAsync("clear_log", null, null, ct));

    /// <summary>
    /// Both category and verbosity are required strings and go to the bridge unvalidated.
    /// </summary>
    [McpServerTool(Name = "set_log_verbosity", Title = "Set log verbosity"), Description(
        "Change a log category's verbosity, e.g. LogNet Verbose.")]
    public static async Task<string> SetLogVerbosity(UnrealConnection unreal, string category, string verbosity, CancellationToken ct)
        => Results.Text(await unreal.CallAsync("set_log_verbosity", new Args { ["category"] = category, ["verbosity"] = verbosity }, null, ct));

    /// <summary>
    /// The name is forwarded as given, and the value and help text come back in the reply.
    /// </summary>
    [McpServerTool(Name = "get_cvar", ReadOnly = true, Title = "Get console variable"), Description(
        "Read a console variable (value + help).")]
    public static async Task<string> GetCvar(UnrealConnection unreal, string name, CancellationToken ct)
        => Results.Text(await unreal.CallAsync("get_cvar", new Args { ["name"] = name }, null, ct));

    /// <summary>
    /// The value travels as a string whatever the console variable's type.
    /// </summary>
    [McpServerTool(Name = "set_cvar", Title = "Set console variable"), Description(
        "Set a console variable, e.g. r.ScreenPercentage = 50.")]
    public static async Task<string> SetCvar(UnrealConnection unreal, string name, string value, CancellationToken ct)
        => Results.Text(await unreal.CallAsync("set_cvar", new Args { ["name"] = name, ["value"] = value }, null, ct));

    /// <summary>
    /// The asset reference is forwarded unchanged to the bridge.
    /// </summary>
    [McpServerTool(Name = "open_asset_editor", Title = "Open asset editor"), Description(
        "Open an asset in its editor window (Blueprint, material, mesh...) so the user can see it.")]
    public static async Task<string> OpenAssetEditor(UnrealConnection unreal, string asset, CancellationToken ct)
        => Results.Text(await unreal.CallAsync("open_asset_editor", new Args { ["asset"] = asset }, null, ct));

    /// <summary>
    /// A null asset is still sent under the "asset" key, and the description maps that case to
    /// closing every asset editor.
    /// </summary>
    [McpServerTool(Name = "close_asset_editors", Title = "Close asset editors"), Description(
        "Close all asset editor windows, or those for one asset.")]
    public static async Task<string> CloseAssetEditors(UnrealConnection unreal, string? asset = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("close_asset_editors", new Args { ["asset"] = asset }, null, ct));

    /// <summary>
    /// Query with no arguments and the default timeout.
    /// </summary>
    [McpServerTool(Name = "get_open_asset_editors", ReadOnly = true, Title = "Open asset editors"), Description(
        "List assets currently open in asset editors.")]
    public static async Task<string> GetOpenAssetEditors(UnrealConnection unreal, CancellationToken ct)
        => Results.Text(await unreal.CallAsync("get_open_asset_editors", null, null, ct));

    /// <summary>
    /// Query with no arguments; the reply covers both level actors and Content Browser assets.
    /// </summary>
    [McpServerTool(Name = "get_selection", ReadOnly = true, Title = "Selection"), Description(
        "Selected level actors and selected Content Browser assets.")]
    public static async Task<string> GetSelection(UnrealConnection unreal, CancellationToken ct)
        => Results.Text(await unreal.CallAsync("get_selection", null, null, ct));

    /// <summary>
    /// An empty actors array is forwarded as is, which the description defines as deselecting all.
    /// A null add is forwarded as null.
    /// </summary>
    [McpServerTool(Name = "select_actors", Title = "Select actors"), Description(
        "Select actors in the level (labels/names/paths). Empty list deselects all.")]
    public static async Task<string> SelectActors(UnrealConnection unreal, string[] actors, bool? add = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("select_actors", new Args { ["actors"] = actors, ["add"] = add }, null, ct));

    /// <summary>
    /// The asset paths are forwarded unchanged under the "assets" key.
    /// </summary>
    [McpServerTool(Name = "sync_content_browser", Title = "Show in Content Browser"), Description(
        "Select and reveal assets in the Content Browser.")]
    public static async Task<string> SyncContentBrowser(UnrealConnection unreal, string[] assets, CancellationToken ct)
        => Results.Text(await unreal.CallAsync("sync_content_browser", new Args { ["assets"] = assets }, null, ct));

    /// <summary>
    /// The actor identifiers are forwarded unchanged under the "actors" key.
    /// </summary>
    [McpServerTool(Name = "focus_actors", Title = "Focus viewport on actors"), Description(
        "Frame actors in the level viewport (like pressing F).")]
    public static async Task<string> FocusActors(UnrealConnection unreal, string[] actors, CancellationToken ct)
        => Results.Text(await unreal.CallAsync("focus_actors", new Args { ["actors"] = actors }, null, ct));

    /// <summary>
    /// Its reply has the location and rotation fields that ViewportScreenshot reads when it saves
    /// and restores the user's camera.
    /// </summary>
    [McpServerTool(Name = "get_viewport_camera", ReadOnly = true, Title = "Viewport camera"), Description(
        "Location/rotation/FOV of the perspective level viewport camera.")]
    public static async Task<string> GetViewportCamera(UnrealConnection unreal, CancellationToken ct)
        => Results.Text(await unreal.CallAsync("get_viewport_camera", null, null, ct));

    /// <summary>
    /// Each of the three values goes through Results.Flexible, and lookAt is renamed to look_at;
    /// any of them may be omitted.
    /// </summary>
    [McpServerTool(Name = "set_viewport_camera", Title = "Move viewport camera"), Description(
        "Move the perspective level viewport camera. location {x,y,z}, rotation {pitch,yaw,roll} or lookAt {x,y,z}.")]
    public static async Task<string> SetViewportCamera(UnrealConnection unreal,
        JsonElement? location = null, JsonElement? rotation = null, JsonElement? lookAt = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("set_viewport_camera", new Args
            { ["location"] = Results.Flexible(location), ["rotation"] = Results.Flexible(rotation),
              ["look_at"] = Results.Flexible(lookAt) }, null, ct));

    /// <summary>
    /// Builds the capture from several bridge calls: an optional realtime switch, then a
    /// save-and-set of the camera, then a temporary view override, then a delay, the capture itself
    /// and a restore in finally. Only the viewport_screenshot reply becomes the result, captioned
    /// by what was captured.
    /// </summary>
    [McpServerTool(Name = "viewport_screenshot", ReadOnly = true, Title = "Viewport screenshot"), Description(
        "Capture the level viewport (or the PIE game viewport while playing) as an image so you can look at the scene. Downscaled to maxWidth (default 1280). includeUi=true also shows UMG HUDs/menus; pieClient picks one multiplayer PIE instance (see is_pie_running instances). For particles/animated materials outside PIE pass realtime=true and delaySeconds so the effect has time to simulate.")]
    public static async Task<IEnumerable<AIContent>> ViewportScreenshot(UnrealConnection unreal,
        int? maxWidth = null, [Description("'png' (default) or 'jpeg'")] string? format = null,
        [Description("JPEG quality 1-100")] int? quality = null,
        [Description("Capture as Slate draws it, including UMG widgets (default false: 3D scene only)")] bool? includeUi = null,
        [Description("PIE instance to capture: 0 = server/first player, 1 = next client...")] int? pieClient = null,
        [Description("Switch the level viewports to realtime first (stays on afterwards)")] bool? realtime = null,
        [Description("Wait this many seconds (max 60) before capturing, while the editor keeps ticking")] double? delaySeconds = null,
        [Description("Also save to this file path")] string? saveTo = null,
        [Description("Capture from this camera location {x,y,z} (editor viewport); the user's camera is put back afterwards")] JsonElement? location = null,
        [Description("Camera rotation {pitch,yaw,roll} for location")] JsonElement? rotation = null,
        [Description("Aim the camera at this point {x,y,z} (with location)")] JsonElement? lookAt = null,
        [Description("View mode for this capture only: unlit, wireframe, lightingonly, lodcoloration, nanitevisualize, collision...")] string? viewMode = null,
        [Description("Force this LOD for this capture only")] int? forceLod = null,
        [Description("Show flags for this capture only, e.g. {\"Grid\": false}")] JsonElement? showFlags = null,
        CancellationToken ct = default)
    {
        // Runs before everything else and is never undone, so realtime stays on after the capture.
        // Its reply is discarded.
        if (realtime is not null)
            await unreal.CallAsync("set_viewport_realtime", new Args { ["enabled"] = realtime.Value }, null, ct);

        // When the caller asked for a different camera or render settings, set them
        // for this capture and put the user's camera/view back afterwards.
        JsonNode? savedCam = null;
        // Holds the set_view reply, which the finally block sends back to set_view as the settings
        // to restore.
        JsonNode? savedView = null;
        // The camera is moved only when at least one of location, rotation or lookAt is given.
        bool moveCam = location is not null || rotation is not null || lookAt is not null;
        // Converted once because the value is both tested and sent below.
        var flags = Results.Flexible(showFlags);
        // The try/finally puts the camera and view back even when the capture fails or ct is
        // cancelled.
        try
        {
            if (moveCam)
            {
                // The current camera is read before it is moved, so the finally block can return
                // to it.
                savedCam = await unreal.CallAsync("get_viewport_camera", null, null, ct);
                await unreal.CallAsync("set_viewport_camera", new Args
                    { ["location"] = Results.Flexible(location), ["rotation"] = Results.Flexible(rotation),
                      ["look_at"] = Results.Flexible(lookAt) }, null, ct);
            }
            // The view is overridden only when some override is given. Otherwise savedView stays
            // null and the finally block skips the view restore.
            if (viewMode is not null || forceLod is not null || flags is not null)
            {
                savedView = await unreal.CallAsync("set_view", new Args
                    { ["view_mode"] = viewMode, ["force_lod"] = forceLod, ["show_flags"] = flags }, null, ct);
            }

            // The delay is capped at 60 seconds, so 90 waits 60. A null, zero or negative delay
            // falls through to a fixed 300 ms wait, used only when the camera moved or set_view
            // returned something.
            if (delaySeconds is > 0)
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(delaySeconds.Value, 60)), ct);
            else if (moveCam || savedView is not null)
                await Task.Delay(300, ct); // let the new camera render once

            // No camera or view arguments are sent here, because the capture uses whatever
            // viewport state the calls above left in place.
            var node = await unreal.CallAsync("viewport_screenshot", new Args
            {
                ["max_width"] = maxWidth, ["format"] = format, ["quality"] = quality,
                ["include_ui"] = includeUi, ["pie_client"] = pieClient, ["save_to"] = saveTo,
            }, TimeSpan.FromMinutes(2), ct);
            // The caption is built from the reply. For example, pie=true, pieInstance=1 and
            // includeUi=true give "PIE viewport (PIE instance 1), with UI".
            string what = node?["pie"]?.GetValue<bool>() == true ? "PIE viewport" : "Level viewport";
            if (node?["pieInstance"] is { } inst) what += $" (PIE instance {inst})";
            if (node?["includeUi"]?.GetValue<bool>() == true) what += ", with UI";
            if (moveCam) what += ", from the requested camera (viewport camera restored)";
            return Results.ImageWithCaption(node, what);
        }
        finally
        {
            // Restore the user's view settings and camera.
            if (savedView is JsonObject obj && obj.Count > 0)
                await unreal.CallAsync("set_view", JsonSerializer.SerializeToElement(obj), null, CancellationToken.None);
            // Both restore calls use CancellationToken.None so they still run after ct is
            // cancelled. The view is restored before the camera, and the camera gets only the
            // saved location and rotation.
            if (savedCam is not null)
                await unreal.CallAsync("set_viewport_camera",
                    new Args { ["location"] = savedCam["location"], ["rotation"] = savedCam["rotation"] }, null, CancellationToken.None);
        }
    }

    /// <summary>
    /// Forwards id, include_image and max_width in one call with a one-minute timeout.
    /// SnapshotContent then turns the reply into caption text plus an image when one is present.
    /// </summary>
    [McpServerTool(Name = "get_snapshot", ReadOnly = true, Title = "User's snapshot"), Description(
        "Open a snapshot the user took with the 'Snapshot for Claude' button on the Play toolbar (or Ctrl+F9 / UnrealMcp.Snapshot), default the latest. Returns the screenshot (with UI) plus where it was taken: level, camera location/pitch/yaw/FOV, player pawn and the actor under the screen centre. Use this when the user says they shared or took a snapshot/screenshot in Unreal. To go there: set_viewport_camera with the camera location/rotation.")]
    public static async Task<IEnumerable<AIContent>> GetSnapshot(UnrealConnection unreal,
        [Description("Snapshot id from list_snapshots (default: latest)")] string? id = null,
        [Description("Return the image (default true)")] bool? includeImage = null,
        int? maxWidth = null, CancellationToken ct = default)
    {
        // A null id is forwarded as null, which the description treats as the latest snapshot.
        var snap = await unreal.CallAsync("get_snapshot", new Args
        {
            ["id"] = id, ["include_image"] = includeImage, ["max_width"] = maxWidth,
        }, TimeSpan.FromMinutes(1), ct);
        return SnapshotContent(snap);
    }

    /// <summary>
    /// The max argument is forwarded unchanged, and the ids in the reply can be passed to
    /// get_snapshot.
    /// </summary>
    [McpServerTool(Name = "list_snapshots", ReadOnly = true, Title = "List user snapshots"), Description(
        "List the snapshots the user took with 'Snapshot for Claude' (newest first): id, time, level, camera, player and what they were looking at. Open one with get_snapshot.")]
    public static async Task<string> ListSnapshots(UnrealConnection unreal, int? max = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("list_snapshots", new Args { ["max"] = max }, null, ct));

    /// <summary>
    /// Uses two round trips: the first takes the snapshot, and the second fetches it by id so the
    /// result has the same shape as get_snapshot's.
    /// </summary>
    [McpServerTool(Name = "take_snapshot", ReadOnly = true, Title = "Take snapshot"), Description(
        "Capture the PIE (or level) viewport with UI together with the level, camera location/look direction, player pawn and the actor under the screen centre - the same as the user's 'Snapshot for Claude' button.")]
    public static async Task<IEnumerable<AIContent>> TakeSnapshot(UnrealConnection unreal, CancellationToken ct = default)
    {
        // The reply is used only for its id field.
        var taken = await unreal.CallAsync("take_snapshot", null, TimeSpan.FromMinutes(1), ct);
        // If the reply has no id, null is sent, which is the same as calling get_snapshot without
        // an id.
        var id = taken?["id"]?.GetValue<string>();
        return SnapshotContent(await unreal.CallAsync("get_snapshot", new Args { ["id"] = id }, TimeSpan.FromMinutes(1), ct));
    }

    /// <summary>
    /// Splits a snapshot reply into a text item followed by an optional image item. A null reply
    /// gives the caption "Unreal snapshot" and a details text built from null.
    /// </summary>
    private static IEnumerable<AIContent> SnapshotContent(JsonNode? snap)
    {
        // The summary field becomes the caption, and "Unreal snapshot" is used when it is absent.
        string caption = snap?["summary"]?.GetValue<string>() ?? "Unreal snapshot";
        // The details text is built from a deep copy, so the removals below do not touch snap,
        // whose base64 field is still needed for the image.
        var others = snap?.DeepClone();
        // Dropping base64 and summary keeps the image data and the repeated caption out of the
        // details text.
        if (others is JsonObject o) { o.Remove("base64"); o.Remove("summary"); }
        var result = new List<AIContent>
        {
            new TextContent(caption + "\n\nDetails: " + Results.Text(others)),
        };
        // The image is added only when the reply carries base64 data, and the whole snap is
        // passed, base64 included.
        if (snap?["base64"] is not null) result.Add(Results.Image(snap!));
        return result;
    }

    /// <summary>
    /// Both flags are forwarded as given, and null enabled is left to the receiving side.
    /// </summary>
    [McpServerTool(Name = "set_viewport_realtime", Title = "Viewport realtime"), Description(
        "Turn realtime rendering of the level viewports on/off so Niagara effects, time-based materials and animations update outside PIE. Returns the previous state.")]
    public static async Task<string> SetViewportRealtime(UnrealConnection unreal,
        [Description("true = realtime (default)")] bool? enabled = null,
        [Description("Every level viewport, not only perspective ones")] bool? allViewports = null,
        CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("set_viewport_realtime", new Args { ["enabled"] = enabled, ["all_viewports"] = allViewports },
            null, ct));

    /// <summary>
    /// The text is required, while seconds and state are forwarded as null when omitted.
    /// </summary>
    [McpServerTool(Name = "show_notification", Title = "Show notification"), Description(
        "Show a toast in the editor to tell the user what is happening. state: 'none', 'success' or 'fail'.")]
    public static async Task<string> ShowNotification(UnrealConnection unreal, string text,
        double? seconds = null, string? state = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("show_notification", new Args { ["text"] = text, ["seconds"] = seconds, ["state"] = state },
            null, ct));

    /// <summary>
    /// Sends no arguments and allows two minutes for the pass to finish before the bridge replies.
    /// </summary>
    [McpServerTool(Name = "collect_garbage", Title = "Collect garbage"), Description(
        "Force a garbage collection pass in the editor.")]
    public static async Task<string> CollectGarbage(UnrealConnection unreal, CancellationToken ct)
        => Results.Text(await unreal.CallAsync("collect_garbage", null, TimeSpan.FromMinutes(2), ct));
}
