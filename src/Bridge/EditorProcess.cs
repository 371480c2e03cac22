/*
 * Finds a project file and an engine install, then either launches the editor or runs a build, and
 * reports the outcome as JSON. ResolveProject and ResolveEngine feed both LaunchAsync and
 * BuildAsync. Both entry points first call IsProjectRunningAsync, which asks router discovery and
 * falls back to editor window titles. After starting the editor, LaunchAsync calls
 * router.Invalidate and can poll WaitForBridgeAsync until the bridge answers. BuildAsync runs the
 * build tool with redirected output, then returns regex-matched problem lines and the last lines
 * of output.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using ModelContextProtocol.Server;

namespace UnrealMcp.Server.Bridge;

/// <summary>
/// Launch/discover the Unreal Editor and drive UnrealBuildTool. Resolves the project
/// (explicit arg -> the current editor target -> the configured project) and the engine
/// (arg -> the configured engine -> the project's EngineAssociation via the Windows registry /
/// the default install location).
/// </summary>
public sealed class EditorProcess(UnrealOptions options, UnrealConnection connection, EditorRouter router, ILogger<EditorProcess> log)
{
    /// <summary>The project given explicitly, the current editor-instance target, or the configured default.</summary>
    public string? ResolveProject(string? explicitProject)
    {
        // A whitespace-only explicit value counts as absent. The fallback order is the current
        // scope's ProjectFile, then options.ProjectPath.
        string? path = string.IsNullOrWhiteSpace(explicitProject) ? (EditorScope.Current?.ProjectFile ?? options.ProjectPath) : explicitProject;
        if (string.IsNullOrWhiteSpace(path)) return null;
        // For a directory, only its top level is searched for *.uproject. If several exist, the
        // first returned is used. If none exist, path stays the directory, File.Exists fails and
        // the method returns null.
        if (Directory.Exists(path)) path = Directory.GetFiles(path, "*.uproject").FirstOrDefault() ?? path;
        return File.Exists(path) ? Path.GetFullPath(path) : null;
    }

    /// <summary>
    /// The engine root: explicit -> the configured engine -> the project's EngineAssociation (Windows: HKLM
    /// InstalledDirectory / HKCU Builds, then the default install location) -> newest UE_* under %ProgramFiles%\Epic Games.
    /// </summary>
    public string? ResolveEngine(string? projectFile, string? explicitEngine = null)
    {
        // An explicit or configured engine path is returned without checking that it contains an
        // editor. A missing directory throws instead of falling through to the association lookup.
        string? explicitPath = string.IsNullOrWhiteSpace(explicitEngine) ? options.EnginePath : explicitEngine;
        if (!string.IsNullOrWhiteSpace(explicitPath))
        {
            if (!Directory.Exists(explicitPath)) throw new UnrealException($"Engine directory not found: {explicitPath}");
            return explicitPath;
        }
        string? association = null;
        // Parse errors, and an EngineAssociation that is not a string, are logged and leave
        // association null. Resolution then continues with the newest-install fallback.
        if (projectFile is not null && File.Exists(projectFile))
            try { association = JsonNode.Parse(File.ReadAllText(projectFile))?["EngineAssociation"]?.GetValue<string>(); }
            catch (Exception ex) { log.LogWarning(ex, "Could not read EngineAssociation from {Project}", projectFile); }
        // Off Windows, only the explicit or configured path can resolve, so every other case
        // returns null.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            if (!string.IsNullOrEmpty(association))
            {
                // The association is looked up first as an HKLM key with an InstalledDirectory
                // value, then as a value name under the HKCU Builds key. A registry hit counts
                // only if the directory still exists.
                string? dir = ReadRegistry($@"HKEY_LOCAL_MACHINE\SOFTWARE\EpicGames\Unreal Engine\{association}", "InstalledDirectory");
                if (dir is not null && Directory.Exists(dir)) return dir;
                string? built = ReadRegistry(@"HKEY_CURRENT_USER\SOFTWARE\Epic Games\Unreal Engine\Builds", association);
                if (built is not null && Directory.Exists(built)) return built;
            }
            // If ProgramFiles is unset, the null concatenates as empty and the root becomes the
            // relative "\Epic Games".
            string roots = Environment.GetEnvironmentVariable("ProgramFiles") + @"\Epic Games";
            // With an association that the registry did not resolve, only UE_<association> is
            // tried. For example, "5.3" gives ...\Epic Games\UE_5.3. There is no newest-install
            // fallback in that case.
            if (!string.IsNullOrEmpty(association)) { string candidate = Path.Combine(roots, "UE_" + association); return Directory.Exists(candidate) ? candidate : null; }
            // Folders are ordered by the Version parsed after "UE_", so UE_5.10 beats UE_5.9
            // component-wise. A name such as UE_Custom parses as 0.0 and sorts last.
            if (Directory.Exists(roots)) return Directory.GetDirectories(roots, "UE_*").OrderByDescending(d => Version.TryParse(Path.GetFileName(d).AsSpan(3), out Version? v) ? v : new Version(0, 0)).FirstOrDefault();
        }
        return null;
    }

    [SupportedOSPlatform("windows")]
    private static string? ReadRegistry(string key, string value)
    {
        // A missing key or value yields the null default, a non-string value becomes null through
        // "as", and any exception is swallowed into null.
        try { return Registry.GetValue(key, value, null) as string; }
        catch { return null; }
    }

    /// <summary>
    /// Returns null when the binary is absent. The Linux path is used for every OS that is neither
    /// Windows nor macOS.
    /// </summary>
    public string? EditorExecutable(string engineRoot)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            string exe = Path.Combine(engineRoot, "Engine", "Binaries", "Win64", "UnrealEditor.exe");
            return File.Exists(exe) ? exe : null;
        }
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            string app = Path.Combine(engineRoot, "Engine", "Binaries", "Mac", "UnrealEditor.app", "Contents", "MacOS", "UnrealEditor");
            return File.Exists(app) ? app : null;
        }
        string linux = Path.Combine(engineRoot, "Engine", "Binaries", "Linux", "UnrealEditor");
        return File.Exists(linux) ? linux : null;
    }

    /// <summary>Running UnrealEditor and UnrealEditor-Cmd processes.</summary>
    public IReadOnlyList<(int Pid, string Name)> RunningEditors()
    {
        try
        {
            // Id and name are copied before each Process is disposed. Any failure while
            // enumerating yields an empty list.
            List<Process> all = Process.GetProcessesByName("UnrealEditor").Concat(Process.GetProcessesByName("UnrealEditor-Cmd")).ToList();
            List<(int, string)> result = all.Select(p => (p.Id, p.ProcessName)).ToList();
            foreach (Process p in all) p.Dispose();
            return result;
        }
        catch { return Array.Empty<(int, string)>(); }
    }

    /// <summary>Launch the editor for <paramref name="project"/> (or refuse if it is already running).</summary>
    public async Task<JsonObject> LaunchAsync(string? project, string? engine, string? extraArgs, int waitSeconds, CancellationToken ct)
    {
        string projectFile = ResolveProject(project) ?? throw new UnrealException("No project given. Pass project='C:\\...\\Game.uproject' or start the server with --project / UNREAL_MCP_PROJECT.");
        string engineRoot = ResolveEngine(projectFile, engine) ?? throw new UnrealException("Could not locate the engine. Pass engine='C:\\Program Files\\Epic Games\\UE_5.8' or set UNREAL_MCP_ENGINE.");
        string exe = EditorExecutable(engineRoot) ?? throw new UnrealException($"UnrealEditor executable not found under {engineRoot}");
        string projectName = Path.GetFileNameWithoutExtension(projectFile);
        // Refuses a second launch for the same project name, checked both by bridge discovery and
        // by window title.
        if (await IsProjectRunningAsync(projectName, ct)) throw new UnrealException($"The {projectName} editor is already running. Use exit_editor or restart_editor (editor=\"{projectName}\") instead, or wait_for_editor if it is busy.");
        ProcessStartInfo psi;
        if (OperatingSystem.IsWindows())
        {
            // TrimEnd drops the trailing space left when extraArgs is null or empty.
            psi = new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(projectFile)!, Arguments = $"\"{projectFile}\" {extraArgs}".TrimEnd() };
        }
        else
        {
            // Start it through /bin/sh with stdio redirected to /dev/null so it never writes into the MCP stdio transport.
            psi = new ProcessStartInfo("/bin/sh") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(projectFile)! };
            psi.ArgumentList.Add("-c");
            // In the sh -c script, $0 is the next argument (the executable) and "$@" is the
            // project plus the extra args. exec replaces the shell, so proc's pid becomes the
            // editor's.
            psi.ArgumentList.Add("exec \"$0\" \"$@\" </dev/null >/dev/null 2>&1");
            psi.ArgumentList.Add(exe);
            psi.ArgumentList.Add(projectFile);
            // Extra args are tokenised by SplitArgs here, whereas Windows passes them as one raw
            // string.
            foreach (string arg in SplitArgs(extraArgs)) psi.ArgumentList.Add(arg);
        }
        Process proc;
        // The when filter keeps the null-result message unwrapped and wraps every other start
        // failure.
        try { proc = Process.Start(psi) ?? throw new UnrealException("Process.Start returned null"); }
        catch (Exception ex) when (ex is not UnrealException) { throw new UnrealException($"Could not start the editor ({exe}): {ex.Message}"); }
        // Disposing proc releases only the handle; the editor keeps running.
        using (proc)
        {
            log.LogInformation("Launched editor pid {Pid}: {Exe} {Project}", proc.Id, exe, projectFile);
            var result = new JsonObject { ["pid"] = proc.Id, ["editor"] = exe, ["project"] = projectFile, ["engine"] = engineRoot };
            router.Invalidate();
            if (waitSeconds > 0)
            {
                // Passing proc lets polling stop early if the editor exits. The result then
                // records exited and exitCode instead of state.
                JsonNode? state = await WaitForBridgeAsync(TimeSpan.FromSeconds(waitSeconds), proc, ct, projectName);
                result["bridgeReady"] = state is not null;
                if (state is not null) result["state"] = state;
                else if (proc.HasExited) { result["exited"] = true; result["exitCode"] = proc.ExitCode; }
            }

            return result;
        }
    }

    /// <summary>Poll until <paramref name="projectName"/>'s bridge answers (or the process exits / the timeout hits). Returns the editor state, or null.</summary>
    public async Task<JsonNode?> WaitForBridgeAsync(TimeSpan timeout, Process? process = null, CancellationToken ct = default, string? projectName = null)
    {
        // Without a name, the current scope's Project is used only when that scope has no Port.
        // Otherwise projectName stays null and the default connection is polled.
        projectName ??= EditorScope.Current is { Port: null, Project: { } projectFile } ? projectFile : null;
        DateTime deadline = DateTime.UtcNow + timeout;
        // The loop ends with null at the deadline or on cancellation. A cancellation during
        // Task.Delay throws OperationCanceledException out of the method instead.
        while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            if (process is not null && process.HasExited) return null;
            try
            {
                if (projectName is null)
                {
                    // A 5 s ping probes reachability before the 30 s get_editor_state call.
                    await connection.CallAsync("ping", null, TimeSpan.FromSeconds(5), ct);
                    return await connection.CallAsync("get_editor_state", null, TimeSpan.FromSeconds(30), ct);
                }
                // Discovery is refreshed on every pass, and the project name is matched
                // case-insensitively. When no match is found, the loop waits 2 s.
                EditorInfo? target = (await router.DiscoverAsync(refresh: true, ct)).FirstOrDefault(e =>
                    string.Equals(e.Project, projectName, StringComparison.OrdinalIgnoreCase));
                if (target is null) { await Task.Delay(2000, ct); continue; }
                // get_editor_state is called inside an EditorScope built from the discovered port
                // and project.
                using (EditorScope.Enter(new EditorTarget(target.Port, target.Project, target.ProjectFile)))
                {
                    return await connection.CallAsync("get_editor_state", null, TimeSpan.FromSeconds(30), ct);
                }
            }
            catch (UnrealException) { await Task.Delay(2000, ct); }
        }
        return null;
    }

    /// <summary>True if the project's editor is already running with the bridge, or an UnrealEditor process has a window titled for the project.</summary>
    public async Task<bool> IsProjectRunningAsync(string projectName, CancellationToken ct)
    {
        var discovered = await router.DiscoverAsync(refresh: true, ct);
        if (discovered.Any(e => string.Equals(e.Project, projectName, StringComparison.OrdinalIgnoreCase))) return true;
        try
        {
            foreach (Process p in Process.GetProcessesByName("UnrealEditor"))
            {
                // Only UnrealEditor processes are checked here, not UnrealEditor-Cmd. For project
                // "Game", the title "Game - x" matches but "GameTwo - x" does not. Failures
                // reading processes fall through to false.
                using (p) { if (p.MainWindowTitle.StartsWith(projectName + " - ", StringComparison.OrdinalIgnoreCase)) return true; }
            }
        }
        catch { }
        return false;
    }

    /// <summary>Build a project's target with UnrealBuildTool (or the engine's Build script). Returns the exit code, the recognised problems and the tail of the output.</summary>
    public async Task<JsonObject> BuildAsync(string? project, string? engine, string? target, string configuration, string platform, CancellationToken ct)
    {
        string projectFile = ResolveProject(project) ?? throw new UnrealException("No project given (project= or --project).");
        string engineRoot = ResolveEngine(projectFile, engine) ?? throw new UnrealException("Could not locate the engine (engine= or --engine).");
        // With no target given, Game.uproject yields the target "GameEditor".
        string targetName = target ?? Path.GetFileNameWithoutExtension(projectFile) + "Editor";
        // Only targets ending in Editor are blocked by a running editor; other targets build
        // regardless.
        if (targetName.EndsWith("Editor", StringComparison.OrdinalIgnoreCase) && await IsProjectRunningAsync(Path.GetFileNameWithoutExtension(projectFile), ct))
            throw new UnrealException("This project's editor is running. Use exit_editor before building (binaries are locked while the editor runs).");
        var args = new List<string>();
        bool viaCmd = false;
        string file;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // UnrealBuildTool.exe is preferred. Without it, Build.bat is run through cmd.
            string ubt = Path.Combine(engineRoot, "Engine", "Binaries", "DotNET", "UnrealBuildTool", "UnrealBuildTool.exe");
            if (File.Exists(ubt)) { file = ubt; }
            else { file = Path.Combine(engineRoot, "Engine", "Build", "BatchFiles", "Build.bat"); viaCmd = true; }
        }
        else
        {
            file = Path.Combine(engineRoot, "Engine", "Build", "BatchFiles", RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "Mac" : "Linux", "Build.sh");
        }
        if (!File.Exists(file)) throw new UnrealException($"Build script not found: {file}");
        // Argument order is target, platform, configuration, then the flags.
        args.AddRange([targetName, platform, configuration, $"-Project={projectFile}", "-WaitMutex", "-FromMsBuild"]);
        var psi = new ProcessStartInfo(viaCmd ? (Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe") : file)
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(projectFile)! };
        // /s makes cmd strip only the outermost quotes, so each argument quoted by QuoteArgument
        // survives intact.
        if (viaCmd) psi.Arguments = "/d /s /c \"" + string.Join(' ', new[] { file }.Concat(args).Select(QuoteArgument)) + "\"";
        else foreach (string a in args) psi.ArgumentList.Add(a);
        var sw = Stopwatch.StartNew();
        Process proc;
        try { proc = Process.Start(psi) ?? throw new UnrealException("Could not start UnrealBuildTool"); }
        catch (Exception ex) when (ex is not UnrealException) { throw new UnrealException($"Could not start UnrealBuildTool ({file}): {ex.Message}"); }
        string output;
        int exitCode;
        using (proc)
        {
            // Both stream reads start before waiting, so a full stdout or stderr pipe cannot stall
            // the build.
            Task<string> stdout = proc.StandardOutput.ReadToEndAsync(ct), stderr = proc.StandardError.ReadToEndAsync(ct);
            try { await proc.WaitForExitAsync(ct); }
            catch (OperationCanceledException) { try { proc.Kill(entireProcessTree: true); } catch { } throw; }
            // The combined output is all of stdout followed by all of stderr, not interleaved.
            output = await stdout + await stderr;
            exitCode = proc.ExitCode;
        }
        // Empty lines are dropped and CR is trimmed, so CRLF and LF output split the same way.
        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToList();
        // At most 60 matching lines are returned as problems, while the tail holds the last 25
        // lines.
        var problems = lines.Where(l => BuildProblem.IsMatch(l)).Take(60).ToList();
        // The command field joins args unquoted and is for display only.
        return new JsonObject { ["success"] = exitCode == 0, ["exitCode"] = exitCode, ["seconds"] = Math.Round(sw.Elapsed.TotalSeconds, 1),
            ["target"] = targetName, ["command"] = $"{file} {string.Join(' ', args)}",
            ["problems"] = new JsonArray([.. problems.Select(p => (JsonNode?)p)]), ["tail"] = new JsonArray([.. lines.TakeLast(25).Select(p => (JsonNode?)p)]) };
    }

    /// <summary>
    /// Matches lines such as "error C2065", "error LNK2019", "x.cpp(12): fatal error", "warning
    /// C4996", a line starting with "ERROR:", or "Build FAILED", ignoring case.
    /// </summary>
    private static readonly Regex BuildProblem = new(@"\berror\s+(C\d{4}|LNK\d{4}|MSB\d{4}|RC\d{4})\b|:\s*(fatal\s+)?error\b|\bwarning\s+C\d{4}\b|^ERROR:|UnrealBuildTool has banned|Build FAILED", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly char[] CmdSpecial = [' ', '"', '&', '|', '<', '>', '^', '(', ')'];
    /// <summary>
    /// Arguments containing a space or a cmd metacharacter are wrapped in quotes, with any embedded
    /// quotes removed rather than escaped. For example, C:\My Game\G.uproject becomes "C:\My
    /// Game\G.uproject", while -WaitMutex is left unchanged.
    /// </summary>
    internal static string QuoteArgument(string a) => a.IndexOfAny(CmdSpecial) >= 0 ? "\"" + a.Replace("\"", "") + "\"" : a;

    /// <summary>
    /// Whitespace splits tokens except inside double quotes, and the quotes themselves are dropped.
    /// For example, -log -ExecCmds="a b" gives -log and -ExecCmds=a b, while a lone "" yields
    /// nothing.
    /// </summary>
    private static IEnumerable<string> SplitArgs(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) yield break;
        var current = new StringBuilder();
        bool quoted = false;
        foreach (char c in text)
        {
            if (c == '"') { quoted = !quoted; continue; }
            if (char.IsWhiteSpace(c) && !quoted) { if (current.Length > 0) { yield return current.ToString(); current.Clear(); } continue; }
            current.Append(c);
        }
        if (current.Length > 0) yield return current.ToString();
    }
}
