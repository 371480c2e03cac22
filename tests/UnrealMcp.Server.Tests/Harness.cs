using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

// The server probes the bridge ports 9878-9899 on every call, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UnrealMcp.Server.Tests;

/// <summary>A user's home of its own: HOME and the XDG folders in a temp dir, for the server started from it.</summary>
public sealed class Home : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("unreal-mcp-test-").FullName;

    public Dictionary<string, string?> Env => new()
    {
        ["HOME"] = Dir,
        ["XDG_CONFIG_HOME"] = Path.Combine(Dir, ".config"),
        ["XDG_DATA_HOME"] = Path.Combine(Dir, ".local", "share"),
    };

    public void Dispose() => Directory.Delete(Dir, true);
}

/// <summary>The built server, started as a user or an MCP client starts it.</summary>
public static class Server
{
    public static string Dll => Path.Combine(AppContext.BaseDirectory, "UnrealMcp.Server.dll");

    public static Task<McpClient> StartAsync(Home home, params string[] args) =>
        McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions
        {
            Command = "dotnet",
            Arguments = [Dll, .. args],
            EnvironmentVariables = home.Env,
        }));

    /// <summary>Runs a command-line mode (--register, --license, --selftest) to its end.</summary>
    public static (int Code, string Out, string Err) Run(Home home, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Dll);
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var (k, v) in home.Env) psi.Environment[k] = v;
        using var p = Process.Start(psi)!;
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        p.WaitForExit();
        return (p.ExitCode, stdout.Result, stderr.Result);
    }

    public static async Task<(bool Error, string Text)> CallAsync(this McpClient client, string tool, object? args = null)
    {
        var dict = args is null ? null : System.Text.Json.JsonSerializer.SerializeToElement(args)
            .EnumerateObject().ToDictionary(p => p.Name, p => (object?)p.Value);
        var result = await client.CallToolAsync(tool, dict);
        return (result.IsError == true, string.Join("\n", result.Content.OfType<TextContentBlock>().Select(t => t.Text)));
    }
}

/// <summary>
/// A bridge in a test: a TcpListener answering one JSON object a line. It says it is
/// <paramref name="project"/> to a ping and echoes every other command with its params.
/// </summary>
public sealed class FakeBridge : IDisposable
{
    private readonly TcpListener _listener;
    private readonly string _project;
    private readonly Func<string, JsonNode?, JsonObject?>? _answer;
    public ConcurrentQueue<(string Cmd, JsonNode? Params)> Received { get; } = new();

    public FakeBridge(int port, string project, Func<string, JsonNode?, JsonObject?>? answer = null)
    {
        _project = project;
        _answer = answer;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptAsync();
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (true) _ = ServeAsync(await _listener.AcceptTcpClientAsync());
        }
        catch (Exception) { }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        using (var reader = new StreamReader(client.GetStream()))
        await using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true })
        {
            try
            {
                while (await reader.ReadLineAsync() is { } line)
                {
                    var req = JsonNode.Parse(line)!;
                    string cmd = (string)req["cmd"]!;
                    var prm = req["params"]?.DeepClone();
                    if (cmd != "ping") Received.Enqueue((cmd, prm));
                    var reply = _answer?.Invoke(cmd, prm) ?? new JsonObject
                    {
                        ["ok"] = true,
                        ["result"] = cmd == "ping"
                            ? new JsonObject { ["project"] = _project, ["projectFile"] = $"/p/{_project}/{_project}.uproject", ["pid"] = 1 }
                            : new JsonObject { ["command"] = cmd, ["params"] = prm },
                    };
                    if (reply.ContainsKey("silent")) continue;
                    reply["id"] = req["id"]!.DeepClone();
                    await writer.WriteLineAsync(reply.ToJsonString());
                }
            }
            catch (Exception) { }
        }
    }

    public void Dispose() => _listener.Stop();
}

/// <summary>The stand-in editor (stubs/UnrealEditor), started through the stand-in engine as launch_editor starts it.</summary>
public sealed class StandInEditor : IDisposable
{
    public static string Repo { get; } = FindRepo();
    public static string Engine => Path.Combine(Repo, "stubs", "UnrealEngine");

    private readonly Process _process;
    public string ProjectFile { get; }
    public int Port { get; }

    public StandInEditor(Home home, string project = "Game")
    {
        ProjectFile = Project(home, project);
        var psi = new ProcessStartInfo(Path.Combine(Engine, "Engine", "Binaries", "Linux", "UnrealEditor")) { RedirectStandardOutput = true };
        psi.ArgumentList.Add(ProjectFile);
        _process = Process.Start(psi)!;
        // The stand-in's first line names the port it listens on.
        var line = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("the stand-in editor did not start");
        Port = int.Parse(line[(line.LastIndexOf(':') + 1)..]);
    }

    /// <summary>A project folder with its .uproject, as a user has one.</summary>
    public static string Project(Home home, string project)
    {
        var file = Path.Combine(home.Dir, "Projects", project, project + ".uproject");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, """{"FileVersion": 3, "EngineAssociation": "5.6"}""");
        return file;
    }

    private static string FindRepo()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return dir.FullName;
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill(true);
        _process.WaitForExit();
        _process.Dispose();
    }
}

/// <summary>One stand-in editor and the server in front of it, for the tests of the editor jobs.</summary>
public sealed class EditorSession : IAsyncDisposable
{
    public Home Home { get; } = new();
    public StandInEditor Editor { get; }
    public McpClient Client { get; private set; } = null!;

    private EditorSession() => Editor = new StandInEditor(Home);

    public static async Task<EditorSession> StartAsync(params string[] serverArgs)
    {
        var session = new EditorSession();
        session.Client = await Server.StartAsync(session.Home, serverArgs);
        return session;
    }

    /// <summary>Calls a tool that the stand-in echoes and returns the params that reached the editor.</summary>
    public async Task<JsonNode> SentAsync(string tool, object? args = null, string? command = null)
    {
        var (error, text) = await Client.CallAsync(tool, args);
        Assert.False(error, text);
        var echo = JsonNode.Parse(text)!;
        Assert.Equal(command ?? tool, (string)echo["command"]!);
        return echo["params"]!;
    }

    public async ValueTask DisposeAsync()
    {
        await Client.DisposeAsync();
        Editor.Dispose();
        Home.Dispose();
    }
}
