/*
 * Runs the editor lifecycle tools through the built server, pointed with --engine at the
 * StandInEditor engine folder, plus one build whose script fails. The first test walks a fixed
 * order of calls: launch and wait, then a refused second launch and a refused build while the
 * editor runs, then exit, then a build that succeeds. The second test writes its own Build.sh
 * under a temporary engine folder. It then checks that a failed build still returns a result, with
 * the exit code and the problem lines picked from the output.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace UnrealMcp.Server.Tests;

/// <summary>Job 7: launching, waiting for, exiting and building through the stand-in engine.</summary>
public class LifecycleTests
{
    [Fact]
    public async Task Launch_wait_exit_and_build_a_project()
    {
        using var home = new Home();
        var folder = Path.GetDirectoryName(StandInEditor.Project(home, "Lune"))!;
        await using var client = await Server.StartAsync(home, "--engine", StandInEditor.Engine);
        // pid stays 0 until a launch succeeds, so the finally block kills only an editor that was
        // actually started.
        int pid = 0;
        try
        {
            // A project folder resolves to its .uproject.
            var (error, text) = await client.CallAsync("launch_editor", new { project = folder, waitSeconds = 60 });
            Assert.False(error, text);
            var launch = JsonNode.Parse(text)!;
            pid = (int)launch["pid"]!;
            // waitSeconds lets the launch wait for the bridge, so the answer already reports
            // bridgeReady true.
            Assert.True((bool)launch["bridgeReady"]!);
            Assert.Equal(Path.Combine(folder, "Lune.uproject"), (string)launch["project"]!);
            Assert.Contains("\"project\":\"Lune\"", (await client.CallAsync("list_editors")).Text);
            Assert.Contains("\"project\":\"Lune\"", (await client.CallAsync("wait_for_editor", new { timeoutSeconds = 10 })).Text);
            Assert.Contains("\"connected\":true", (await client.CallAsync("bridge_status")).Text);

            (error, text) = await client.CallAsync("launch_editor", new { project = folder });
            Assert.True(error);
            Assert.Contains("The Lune editor is already running", text);
            (error, text) = await client.CallAsync("build_project", new { project = folder });
            Assert.True(error);
            Assert.Contains("This project's editor is running", text);

            Assert.False((await client.CallAsync("exit_editor")).Error);
            // exit_editor returns without error, and the launched process must then be gone within
            // ten seconds.
            Assert.True(Exited(pid));
            // With the editor gone, wait_for_editor gives up after its one-second timeout and
            // answers only connected false.
            Assert.Equal("""{"connected":false}""", (await client.CallAsync("wait_for_editor", new { timeoutSeconds = 1 })).Text);

            (error, text) = await client.CallAsync("build_project", new { project = folder, platform = "Linux" });
            Assert.False(error, text);
            var build = JsonNode.Parse(text)!;
            Assert.True((bool)build["success"]!);
            // The build command names the target as the project name plus Editor, then the
            // platform, Development and the .uproject path.
            Assert.Contains($"LuneEditor Linux Development -Project={folder}/Lune.uproject -WaitMutex", (string)build["command"]!);
            Assert.Contains("Result: Succeeded (stand-in engine: nothing was compiled)", build["tail"]!.AsArray().Select(l => (string)l!));
        }
        finally
        {
            // GetProcessById throws ArgumentException when no process has that pid, which means
            // the editor has already ended.
            if (pid != 0) try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { }
        }
    }

    /// <summary>
    /// Returns true when the process ends within ten seconds, or when it has already gone and
    /// GetProcessById throws ArgumentException.
    /// </summary>
    private static bool Exited(int pid)
    {
        try { return Process.GetProcessById(pid).WaitForExit(10000); }
        catch (ArgumentException) { return true; }
    }

    [Fact]
    public async Task A_failed_build_returns_its_problem_lines()
    {
        using var home = new Home();
        var project = StandInEditor.Project(home, "Lune");
        // The script sits at Engine/Build/BatchFiles/Linux/Build.sh under the engine root that is
        // passed to build_project.
        var script = Path.Combine(home.Dir, "Engine", "Engine", "Build", "BatchFiles", "Linux", "Build.sh");
        Directory.CreateDirectory(Path.GetDirectoryName(script)!);
        // The output mixes plain lines with an error line, a warning on stderr and a final ERROR
        // line, and the script exits with 6.
        File.WriteAllText(script, """
            #!/bin/sh
            echo "Building LuneEditor..."
            echo "/src/A.cpp(12): error C2065: 'x': undeclared identifier"
            echo "Compiling B.cpp"
            echo "/src/B.cpp(3): warning C4996: deprecated" >&2
            echo "ERROR: UnrealBuildTool failed"
            exit 6
            """);
        // The script needs the execute bit to run directly as a file.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        await using var client = await Server.StartAsync(home, "--project", project);

        var (error, text) = await client.CallAsync("build_project", new { engine = Path.Combine(home.Dir, "Engine") });
        // A failing build is not a tool error: the result carries success false and the exit code.
        Assert.False(error, text);
        var build = JsonNode.Parse(text)!;
        Assert.False((bool)build["success"]!);
        Assert.Equal(6, (int)build["exitCode"]!);
        // Plain lines such as Building and Compiling are dropped. The stdout problems come first
        // in their order, then the stderr warning.
        Assert.Equal(["/src/A.cpp(12): error C2065: 'x': undeclared identifier", "ERROR: UnrealBuildTool failed", "/src/B.cpp(3): warning C4996: deprecated"],
            build["problems"]!.AsArray().Select(l => (string)l!));
    }
}
