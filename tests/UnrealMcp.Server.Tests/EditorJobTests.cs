/*
 * Drives each family of editor tools through the built server, which runs over stdio in front of a
 * StandInEditor process, and checks the parameters that reach the editor. Each test opens its own
 * EditorSession. Its SentAsync calls a tool, fails on an error result, checks that the echo names
 * the expected editor command, and returns the echoed params. The tests then compare those params,
 * as compact JSON, with exact snake_case literals. Across the tests the server renames camelCase
 * arguments, sends omitted optional arguments as nulls, and turns strings holding JSON into JSON
 * values. A few tests instead read tool results directly, such as images, snapshots, background
 * jobs and the toolkit folder.
 */
using System.Text.Json.Nodes;
using ModelContextProtocol.Protocol;

namespace UnrealMcp.Server.Tests;

/// <summary>Jobs 8-18: each tool family through the server against the stand-in editor.</summary>
public class EditorJobTests
{
    /// <summary>
    /// Turns a node into compact JSON text so it can be compared exactly. A null node, from a
    /// missing key or a JSON null, becomes the text null, which lets Assert.Equal match it against
    /// a literal.
    /// </summary>
    private static string Json(JsonNode? node) => node?.ToJsonString() ?? "null";

    [Fact]
    public async Task Editor_session_commands_reach_the_editor_with_their_arguments()
    {
        // Starts a StandInEditor on a fresh home and then the server. Disposal closes the client,
        // then kills the editor, then deletes the home.
        await using var s = await EditorSession.StartAsync();
        // get_editor_state is read as plain tool text rather than through SentAsync, because its
        // answer is the editor's state and not an echo. The project is Game, the default project
        // the session creates.
        var state = JsonNode.Parse((await s.Client.CallAsync("get_editor_state")).Text)!;
        Assert.Equal("Game", (string)state["project"]!);
        // Omitted optional arguments still reach the editor as explicit nulls: content was never
        // passed and arrives as null, while maps keeps its false.
        Assert.Equal("""{"maps":false,"content":null}""", Json(await s.SentAsync("save_all", new { maps = false })));
        // A location sent as a string holding JSON reaches the editor as the object.
        var pie = await s.SentAsync("start_pie", new { mode = "simulate", numPlayers = 2, location = """{"x":1,"y":2,"z":3}""" });
        Assert.Equal("""{"x":1,"y":2,"z":3}""", Json(pie["location"]));
        // numPlayers arrives as num_players, since argument names go from camelCase to snake_case
        // before sending.
        Assert.Equal(2, (int)pie["num_players"]!);
        Assert.Equal("""{"paused":true}""", Json(await s.SentAsync("pause_pie", new { paused = true })));
        // sinceSeq becomes since_seq with its integer unchanged, and the string array passes
        // through as a JSON array.
        var log = await s.SentAsync("get_log", new { sinceSeq = 7, categories = new[] { "LogTemp" } });
        Assert.Equal(7, (long)log["since_seq"]!);
        Assert.Equal("""["LogTemp"]""", Json(log["categories"]));
        Assert.Equal("""{"name":"r.Foo","value":"2"}""", Json(await s.SentAsync("set_cvar", new { name = "r.Foo", value = "2" })));
        // The exact-string comparison also fixes the order in which the server writes the keys,
        // dirty_only before path_prefix.
        Assert.Equal("""{"dirty_only":false,"path_prefix":"/Game/BP"}""", Json(await s.SentAsync("compile_all_blueprints", new { dirtyOnly = false, pathPrefix = "/Game/BP" })));
        Assert.Equal("""{"actors":["A","B"],"add":true}""", Json(await s.SentAsync("select_actors", new { actors = new[] { "A", "B" }, add = true })));
    }

    [Fact]
    public async Task Images_come_back_and_the_users_camera_and_view_are_put_back()
    {
        await using var s = await EditorSession.StartAsync();
        // The camera text is read before the screenshot, so the later read can show the capture
        // put the user's camera back.
        var before = (await s.Client.CallAsync("get_viewport_camera")).Text;

        // location and lookAt are given as objects rather than JSON strings, and the capture also
        // asks for the wireframe view mode.
        var shot = await s.Client.CallToolAsync("viewport_screenshot", new Dictionary<string, object?>
        {
            ["location"] = new { x = 500, y = 0, z = 100 }, ["lookAt"] = new { x = 0, y = 0, z = 0 }, ["viewMode"] = "wireframe",
        });
        // IsError is a nullable bool, so NotEqual(true, ...) accepts both false and null.
        Assert.NotEqual(true, shot.IsError);
        Assert.StartsWith("Level viewport, from the requested camera (viewport camera restored)", shot.Content.OfType<TextContentBlock>().Single().Text);
        // Single fails on zero or several, so the result must carry exactly one image block beside
        // its one text block.
        var image = shot.Content.OfType<ImageContentBlock>().Single();
        Assert.Equal("image/png", image.MimeType);
        // What the capture saw was the requested camera; afterwards the user's camera and view are back.
        Assert.Contains("\"x\":500", shot.Content.OfType<TextContentBlock>().Single().Text);
        Assert.Equal(before, (await s.Client.CallAsync("get_viewport_camera")).Text);
        // The whole text result of set_view is just the snake_case view_mode it was given.
        Assert.Equal("""{"view_mode":"lit"}""", (await s.Client.CallAsync("set_view", new { viewMode = "lit" })).Text);

        // asset_thumbnail answers with a text block naming the object and a single image.
        var thumb = await s.Client.CallToolAsync("asset_thumbnail", new Dictionary<string, object?> { ["asset"] = "/Game/SM_Rock" });
        Assert.StartsWith("Object /Game/SM_Rock", thumb.Content.OfType<TextContentBlock>().Single().Text);
        Assert.Single(thumb.Content.OfType<ImageContentBlock>());

        // With no arguments, take_snapshot names the first snapshot snap1 and records the current
        // level. The calls after it refer to the snapshot by that id.
        var taken = await s.Client.CallToolAsync("take_snapshot");
        Assert.StartsWith("Snapshot snap1 of /Game/Maps/Untitled", taken.Content.OfType<TextContentBlock>().Single().Text);
        // includeImage=false leaves only the text, with no image block at all.
        var text = await s.Client.CallToolAsync("get_snapshot", new Dictionary<string, object?> { ["id"] = "snap1", ["includeImage"] = false });
        Assert.Empty(text.Content.OfType<ImageContentBlock>());
        Assert.Equal("""{"id":"snap1"}""", Json((await s.SentAsync("goto_snapshot", new { id = "snap1" }))));
        // With no arguments, snapshot_compare sets snap1 on the left against the current view on
        // the right.
        var compare = await s.Client.CallToolAsync("snapshot_compare");
        Assert.StartsWith("Left: snap1  |  Right: current", compare.Content.OfType<TextContentBlock>().Single().Text);
    }

    [Fact]
    public async Task Asset_commands_reach_the_editor_with_their_arguments()
    {
        await using var s = await EditorSession.StartAsync();
        // The verbatim identifier @class serialises as class. name_contains and tags were left out
        // and arrive as null, in their places among the keys.
        Assert.Equal("""{"path":"/Game","class":"StaticMesh","name_contains":null,"recursive":true,"tags":null,"max":10}""",
            Json(await s.SentAsync("list_assets", new { path = "/Game", @class = "StaticMesh", recursive = true, max = 10 })));
        // factoryProperties is a string holding JSON, while properties is already an object. Both
        // end up as JSON objects at the editor.
        var created = await s.SentAsync("create_asset", new
        {
            path = "/Game/MI_Red", @class = "MaterialInstanceConstant", factory = "MaterialInstanceConstantFactoryNew",
            factoryProperties = """{"InitialParent":"/Game/M_Base"}""", properties = new { ScalarValue = 1 },
        });
        Assert.Equal("""{"InitialParent":"/Game/M_Base"}""", Json(created["factory_properties"]));
        Assert.Equal("""{"ScalarValue":1}""", Json(created["properties"]));
        // Regular and Bold keep their case, because only argument names are renamed and keys
        // inside an argument's value are not.
        Assert.Equal("""{"Regular":"/Game/F-R","Bold":"/Game/F-B"}""",
            Json((await s.SentAsync("create_font", new { path = "/Game/F", typefaces = new { Regular = "/Game/F-R", Bold = "/Game/F-B" } }))["typefaces"]));
        Assert.Equal("""{"asset":"/Game/A","new_path":"/Game/B"}""", Json(await s.SentAsync("rename_asset", new { asset = "/Game/A", newPath = "/Game/B" })));
        Assert.Equal("""{"assets":["/Game/A"],"force":true}""", Json(await s.SentAsync("delete_assets", new { assets = new[] { "/Game/A" }, force = true })));
        // A file path holding a space passes through as plain text, not quoted.
        var import = await s.SentAsync("import_asset", new { file = "/tmp/a b.fbx", destination = "/Game/Meshes", options = new { bImportMaterials = false } });
        Assert.Equal("/tmp/a b.fbx", (string)import["file"]!);
        Assert.Equal("""{"bImportMaterials":false}""", Json(import["options"]));
    }

    [Fact]
    public async Task Blueprint_commands_reach_the_editor_with_their_arguments()
    {
        await using var s = await EditorSession.StartAsync();
        // @default becomes default and instanceEditable becomes instance_editable, and 100 stays a
        // number.
        var variable = await s.SentAsync("bp_add_variable", new { blueprint = "/Game/BP_A", name = "Health", type = "float", @default = 100, instanceEditable = true });
        Assert.Equal(100, (int)variable["default"]!);
        Assert.True((bool)variable["instance_editable"]!);
        // graph was not given and arrives as null in its place, while the node and pin arguments
        // are renamed to snake_case.
        Assert.Equal("""{"blueprint":"/Game/BP_A","graph":null,"from_node":"N1","from_pin":"then","to_node":"N2","to_pin":"exec"}""",
            Json(await s.SentAsync("bp_connect", new { blueprint = "/Game/BP_A", fromNode = "N1", fromPin = "then", toNode = "N2", toPin = "exec" })));
        Assert.Equal("/Game/BP_A", (string)(await s.SentAsync("bp_compile", new { blueprint = "/Game/BP_A" }))["blueprint"]!);
    }

    [Fact]
    public async Task Material_commands_reach_the_editor_with_their_arguments()
    {
        await using var s = await EditorSession.StartAsync();
        // from and to keep their names, while fromOutput and toInput become from_output and
        // to_input.
        var connect = await s.SentAsync("mat_connect", new { material = "/Game/M", from = "E1", fromOutput = "RGB", to = "E2", toInput = "A" });
        Assert.Equal("RGB", (string)connect["from_output"]!);
        Assert.Equal("A", (string)connect["to_input"]!);
        // parameters, a string holding JSON, arrives as an object, and reset stays an array.
        var mi = await s.SentAsync("mi_set_parameters", new { instance = "/Game/MI", parameters = """{"Color":"#FF0000"}""", reset = new[] { "Rough" } });
        Assert.Equal("""{"Color":"#FF0000"}""", Json(mi["parameters"]));
        Assert.Equal("""["Rough"]""", Json(mi["reset"]));
    }

    [Fact]
    public async Task Object_actor_and_level_commands_reach_the_editor_with_their_arguments()
    {
        await using var s = await EditorSession.StartAsync();
        var spawn = await s.SentAsync("spawn_actor", new { @class = "PointLight", label = "Lamp", location = new { x = 10, y = 20, z = 30 }, snapToGround = true });
        // Each optional argument left out arrives as null: asset, rotation, scale, folder and
        // properties. The nested location keeps x, y and z as numbers.
        Assert.Equal("""{"class":"PointLight","asset":null,"label":"Lamp","location":{"x":10,"y":20,"z":30},"rotation":null,"scale":null,"folder":null,"snap_to_ground":true,"properties":null}""", Json(spawn));
        // rotation is a JSON string holding only yaw and reaches the editor as that one-key
        // object.
        var move = await s.SentAsync("set_actor_transform", new { actor = "Lamp", rotation = """{"yaw":90}""" });
        Assert.Equal("""{"yaw":90}""", Json(move["rotation"]));
        Assert.Equal("""{"level":"/Game/Maps/L","save_current":false}""", Json(await s.SentAsync("load_level", new { level = "/Game/Maps/L", saveCurrent = false })));
    }

    [Fact]
    public async Task Project_commands_reach_the_editor_with_their_arguments()
    {
        await using var s = await EditorSession.StartAsync();
        // value is sent as the number 1 and arrives as a number, not a string.
        Assert.Equal("""{"file":"Engine","section":"/Script/Engine.RendererSettings","key":"r.X","value":1}""",
            Json(await s.SentAsync("set_ini", new { file = "Engine", section = "/Script/Engine.RendererSettings", key = "r.X", value = 1 })));
        // modifiers is a string holding a JSON array and arrives as the array itself.
        var mapping = await s.SentAsync("add_key_mapping", new { context = "/Game/IMC", action = "/Game/IA_Jump", key = "SpaceBar", modifiers = """["Negate"]""" });
        Assert.Equal("""["Negate"]""", Json(mapping["modifiers"]));
        // slot is passed as an object and arrives unchanged, with Padding keeping its case.
        var widget = await s.SentAsync("add_widget", new { widgetBlueprint = "/Game/WBP", @class = "TextBlock", slot = new { Padding = 4 }, isVariable = true });
        Assert.Equal("/Game/WBP", (string)widget["widget_blueprint"]!);
        Assert.Equal("""{"Padding":4}""", Json(widget["slot"]));
        Assert.True((bool)widget["is_variable"]!);
    }

    [Fact]
    public async Task Inspect_commands_and_background_jobs()
    {
        await using var s = await EditorSession.StartAsync();
        // near, a JSON string, arrives as an object, and inView becomes in_view.
        var near = await s.SentAsync("find_instances", new { mesh = "SM_Cornice", near = """{"x":1,"y":2,"z":3}""", inView = true });
        Assert.Equal("""{"x":1,"y":2,"z":3}""", Json(near["near"]));
        Assert.True((bool)near["in_view"]!);
        // The path and each argument holding a space or a quote are quoted for sys.argv.
        var file = await s.SentAsync("exec_python_file", new { path = "/My Scripts/run.py", args = new[] { "-n", "a b", "say \"hi\"" } }, "exec_python");
        // Traced, each token of the command line is handled as follows. /My Scripts/run.py has a
        // space, so it is quoted. -n stays bare. a b is quoted. say "hi" is quoted, and each inner
        // quote is escaped with a backslash.
        Assert.Equal("\"/My Scripts/run.py\" -n \"a b\" \"say \\\"hi\\\"\"", (string)file["code"]!);
        // The file becomes a call to the editor's exec_python command, with that line as code and
        // mode exec.
        Assert.Equal("exec", (string)file["mode"]!);

        // With background=true the call answers with a job carrying an id, not with the echo.
        var job = JsonNode.Parse((await s.Client.CallAsync("exec_python_file", new { path = "/s.py", background = true })).Text)!;
        // wait_job returns the finished job's state and result. The code there is the bare path,
        // since no args were given.
        var done = JsonNode.Parse((await s.Client.CallAsync("wait_job", new { id = (string)job["id"]! })).Text)!;
        Assert.Equal("done", (string)done["state"]!);
        Assert.Equal("""{"command":"exec_python","params":{"code":"/s.py","mode":"exec"}}""", Json(done["result"]));
        // wait_job took the job's result: it is gone now.
        Assert.True((await s.Client.CallAsync("get_job", new { id = (string)job["id"]! })).Error);
    }

    [Fact]
    public async Task Utility_commands_reach_the_editor()
    {
        await using var s = await EditorSession.StartAsync();
        // commands is an array of command names, and ping must be among them.
        var commands = JsonNode.Parse((await s.Client.CallAsync("list_commands")).Text)!;
        Assert.Contains("ping", commands["commands"]!.AsArray().Select(c => (string)c!));
        // call_command sends my_cmd with the given JSON string, turned into an object, as the
        // whole params. The echo therefore names my_cmd, not call_command.
        Assert.Equal("""{"a":1}""", Json(await s.SentAsync("call_command", new { command = "my_cmd", @params = """{"a":1}""" }, "my_cmd")));
        // The entries inside commands keep cmd and params as given, and the top-level stopOnError
        // becomes stop_on_error.
        var batch = await s.SentAsync("batch", new { commands = new[] { new { cmd = "undo", @params = new { steps = 1 } } }, stopOnError = false });
        Assert.Equal("""[{"cmd":"undo","params":{"steps":1}}]""", Json(batch["commands"]));
        Assert.False((bool)batch["stop_on_error"]!);
        Assert.Equal("""{"command":"stat fps","world":"pie"}""", Json(await s.SentAsync("exec_console", new { command = "stat fps", world = "pie" })));
        Assert.Equal("""{"code":"print(2)","mode":"eval"}""", Json(await s.SentAsync("exec_python", new { code = "print(2)", mode = "eval" })));
        // undo with no arguments sends steps 1 to the editor.
        Assert.Equal("""{"steps":1}""", Json(await s.SentAsync("undo")));
        Assert.Equal("""{"steps":3}""", Json(await s.SentAsync("redo", new { steps = 3 })));
        Assert.Equal("""{"max":5}""", Json(await s.SentAsync("get_undo_history", new { max = 5 })));
    }

    [Fact]
    public async Task Vegetation_commands_keep_an_empty_wind_apart_from_none()
    {
        await using var s = await EditorSession.StartAsync();
        // An empty wind string is sent as an empty string, not dropped.
        var set = await s.SentAsync("pve_set_export", new { asset = "/Game/PVE", wind = "", meshType = "SkeletalMesh", nodes = new[] { "Export1" } });
        Assert.Equal("", (string)set["wind"]!);
        Assert.Equal("SkeletalMesh", (string)set["mesh_type"]!);
        Assert.Equal("""["Export1"]""", Json(set["nodes"]));
        // With wind omitted it arrives as JSON null, a null node, which keeps it apart from the
        // empty string above.
        Assert.Null((await s.SentAsync("pve_set_export", new { asset = "/Game/PVE" }))["wind"]);
        Assert.Equal("""{"asset":"/Game/PVE","path":null}""", Json(await s.SentAsync("pve_list", new { asset = "/Game/PVE" })));
        // delaySeconds becomes delay_seconds with its number unchanged.
        Assert.Equal("""{"asset":"/Game/PVE","delay_seconds":2}""", Json(await s.SentAsync("pve_export", new { asset = "/Game/PVE", delaySeconds = 2 })));
    }

    [Fact]
    public async Task Toolkit_list_returns_the_folder_and_its_readme()
    {
        // Only the server is started here, with no editor, and toolkit_list still answers without
        // error.
        using var home = new Home();
        await using var client = await Server.StartAsync(home);
        var (error, text) = await client.CallAsync("toolkit_list");
        Assert.False(error);
        var list = JsonNode.Parse(text)!;
        // Repo is the first ancestor of the test binaries that holds a stubs folder, and the
        // toolkit lives in its Toolkit folder.
        var folder = Path.Combine(StandInEditor.Repo, "Toolkit");
        Assert.Equal(folder, (string)list["folder"]!);
        // The readme names script.py under the folder's full path, and the literal text <toolkit>
        // no longer appears in it.
        Assert.Contains($"{folder}/script.py", (string)list["readme"]!);
        Assert.DoesNotContain("<toolkit>", (string)list["readme"]!);
    }
}
