// A stand-in for the Unreal Editor with its bridge plugin, which can't be had here. It does no Unreal
// work: it speaks the bridge's protocol (TCP on 127.0.0.1, the first free port of 9878-9899, one JSON
// object a line) and answers the commands the server's jobs rest on, keeping a viewport camera, view
// settings, snapshots and jobs; any other command is echoed with the params it received.
// Started as the editor is: UnrealEditor <path/Game.uproject> [extra args]
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

string projectFile = args.Length > 0 ? Path.GetFullPath(args[0]) : "";
string project = args.Length > 0 ? Path.GetFileNameWithoutExtension(args[0]) : "Untitled";
const string Engine = "stand-in editor (no Unreal engine)";
// A small blank PNG: the stand-in renders nothing.
const string BlankPng = "iVBORw0KGgoAAAANSUhEUgAAAAgAAAAICAIAAABLbSncAAAADElEQVR42mNgGB4AAADIAAGTvaWOAAAAAElFTkSuQmCC";
string[] known = ["ping", "get_editor_state", "list_commands", "viewport_screenshot", "asset_thumbnail", "take_snapshot",
    "get_snapshot", "snapshot_compare", "get_viewport_camera", "set_viewport_camera", "set_view", "start_job", "get_job", "exit_editor"];

var gate = new object();
JsonObject camera = new() { ["location"] = new JsonObject { ["x"] = 0, ["y"] = 0, ["z"] = 200 },
    ["rotation"] = new JsonObject { ["pitch"] = 0, ["yaw"] = 0, ["roll"] = 0 }, ["fov"] = 90 };
JsonObject view = new() { ["view_mode"] = "lit", ["force_lod"] = -1, ["show_flags"] = new JsonObject() };
var snapshots = new List<JsonObject>();
var jobs = new Dictionary<string, JsonObject>();

TcpListener? listener = null;
for (int port = 9878; port <= 9899 && listener is null; port++)
{
    try { listener = new TcpListener(IPAddress.Loopback, port); listener.Start(); }
    catch (SocketException) { listener = null; }
}
if (listener is null) { Console.Error.WriteLine("No free bridge port in 9878-9899"); return 1; }
Console.WriteLine($"{project}: bridge stand-in listening on {listener.LocalEndpoint}");
while (true) _ = Serve(await listener.AcceptTcpClientAsync());

async Task Serve(TcpClient client)
{
    using var _ = client;
    using var reader = new StreamReader(client.GetStream());
    await using var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
    try
    {
        while (await reader.ReadLineAsync() is { } line)
        {
            if (line.Length == 0) continue;
            JsonNode? id = null;
            JsonObject reply;
            bool exit = false;
            try
            {
                var request = JsonNode.Parse(line) as JsonObject ?? throw new InvalidOperationException("not a JSON object");
                id = request["id"]?.DeepClone();
                string cmd = request["cmd"]?.GetValue<string>() is { Length: > 0 } c ? c : throw new InvalidOperationException("no command name (cmd)");
                exit = cmd == "exit_editor";
                reply = new JsonObject { ["ok"] = true, ["result"] = Handle(cmd, request["params"] as JsonObject ?? new JsonObject()) };
            }
            catch (Exception ex)
            {
                reply = new JsonObject { ["ok"] = false, ["error"] = ex.Message };
            }
            reply["id"] = id;
            await writer.WriteLineAsync(reply.ToJsonString());
            if (exit) Environment.Exit(0);
        }
    }
    catch (IOException) { }
}

JsonNode? Handle(string cmd, JsonObject p)
{
    lock (gate)
    {
        switch (cmd)
        {
            case "ping":
                return new JsonObject { ["engine"] = Engine, ["project"] = project, ["projectFile"] = projectFile, ["commands"] = known.Length, ["pid"] = Environment.ProcessId };
            case "get_editor_state":
                return new JsonObject { ["engine"] = Engine, ["project"] = project, ["level"] = "/Game/Maps/Untitled", ["actorCount"] = 0, ["pieRunning"] = false };
            case "list_commands":
                return new JsonObject { ["count"] = known.Length, ["commands"] = new JsonArray([.. known.Select(k => (JsonNode)k)]) };
            case "viewport_screenshot":
                return Image(new JsonObject { ["pie"] = false, ["includeUi"] = p["include_ui"]?.GetValue<bool>() == true, ["camera"] = camera.DeepClone() });
            case "asset_thumbnail":
                return Image(new JsonObject { ["asset"] = p["asset"]?.DeepClone(), ["class"] = "Object" });
            case "take_snapshot":
                var snap = new JsonObject { ["id"] = $"snap{snapshots.Count + 1}", ["time"] = DateTime.UtcNow.ToString("O"), ["level"] = "/Game/Maps/Untitled", ["camera"] = camera.DeepClone() };
                snapshots.Add(snap);
                return new JsonObject { ["id"] = snap["id"]!.DeepClone() };
            case "get_snapshot":
                string? wanted = p["id"]?.GetValue<string>();
                var found = wanted is null ? snapshots.LastOrDefault() : snapshots.FirstOrDefault(s => (string?)s["id"] == wanted);
                if (found is null) throw new InvalidOperationException(wanted is null ? "No snapshot taken yet" : $"No snapshot '{wanted}'");
                var result = (JsonObject)found.DeepClone();
                result["summary"] = $"Snapshot {found["id"]} of {found["level"]}";
                return p["include_image"]?.GetValue<bool>() == false ? result : Image(result);
            case "snapshot_compare":
                return Image(new JsonObject { ["left"] = p["a"]?.DeepClone() ?? snapshots.LastOrDefault()?["id"]?.DeepClone(), ["right"] = p["b"]?.DeepClone() ?? "current" });
            case "get_viewport_camera":
                return camera.DeepClone();
            case "set_viewport_camera":
                if (p["location"] is JsonObject location) camera["location"] = location.DeepClone();
                if (p["rotation"] is JsonObject rotation) camera["rotation"] = rotation.DeepClone();
                if (p["look_at"] is JsonObject at)
                {
                    double dx = (double)at["x"]! - (double)camera["location"]!["x"]!, dy = (double)at["y"]! - (double)camera["location"]!["y"]!, dz = (double)at["z"]! - (double)camera["location"]!["z"]!;
                    camera["rotation"] = new JsonObject { ["pitch"] = Math.Atan2(dz, Math.Sqrt(dx * dx + dy * dy)) * 180 / Math.PI, ["yaw"] = Math.Atan2(dy, dx) * 180 / Math.PI, ["roll"] = 0 };
                }
                return camera.DeepClone();
            case "set_view":
                // Returns the previous value of each setting given, so a caller can put it back.
                var previous = new JsonObject();
                foreach (var key in new[] { "view_mode", "force_lod" })
                    if (p[key] is { } value) { previous[key] = view[key]!.DeepClone(); view[key] = value.DeepClone(); }
                if (p["show_flags"] is JsonObject flags)
                {
                    var before = new JsonObject();
                    foreach (var (name, on) in flags)
                    {
                        before[name] = ((JsonObject)view["show_flags"]!)[name]?.DeepClone() ?? true;
                        ((JsonObject)view["show_flags"]!)[name] = on?.DeepClone();
                    }
                    previous["show_flags"] = before;
                }
                return previous;
            case "start_job":
                string jobCmd = p["cmd"]?.GetValue<string>() ?? throw new InvalidOperationException("start_job needs cmd");
                string jobId = $"job{jobs.Count + 1}";
                JsonObject job = new() { ["id"] = jobId, ["state"] = "done", ["cmd"] = jobCmd };
                try { job["result"] = Handle(jobCmd, p["params"] as JsonObject ?? new JsonObject()); }
                catch (InvalidOperationException ex) { job["error"] = ex.Message; }
                jobs[jobId] = job;
                return new JsonObject { ["id"] = jobId };
            case "get_job":
                if (p["id"]?.GetValue<string>() is not { } jid) return new JsonObject { ["jobs"] = new JsonArray([.. jobs.Values.Select(j => j.DeepClone())]) };
                if (!jobs.TryGetValue(jid, out var done)) throw new InvalidOperationException($"No job '{jid}'");
                if (p["forget"]?.GetValue<bool>() != false) jobs.Remove(jid);
                return done.DeepClone();
            case "exit_editor":
                return new JsonObject { ["exiting"] = true, ["project"] = project };
            default:
                return new JsonObject { ["command"] = cmd, ["params"] = p.DeepClone() };
        }
    }
}

JsonObject Image(JsonObject fields)
{
    fields["base64"] = BlankPng;
    fields["format"] = "png";
    fields["width"] = 8;
    fields["height"] = 8;
    return fields;
}
