/*
 * Checks how the server picks an editor when FakeBridge listeners answer on its probed ports. With
 * bridges on 9878 and 9881, a call without editor= is refused and lists both editors. An editor=
 * given as a project name in any case, or as a port, routes the call to one bridge, and each
 * bridge's Received queue shows which calls reached it. With a single bridge, calls go to it
 * unless they name a project that is not the one running.
 */
namespace UnrealMcp.Server.Tests;

/// <summary>Job 6: choosing the editor while one or several bridges answer.</summary>
public class RouterTests
{
    [Fact]
    public async Task Several_editors_need_the_editor_argument()
    {
        using var a = new FakeBridge(9878, "Alpha");
        using var b = new FakeBridge(9881, "Beta");
        using var home = new Home();
        await using var client = await Server.StartAsync(home);

        var (error, text) = await client.CallAsync("get_selection");
        Assert.True(error);
        Assert.Contains("Alpha on port 9878", text);
        Assert.Contains("Beta on port 9881", text);
        Assert.Contains("editor=", text);

        Assert.False((await client.CallAsync("get_selection", new { editor = "beta" })).Error);
        Assert.False((await client.CallAsync("get_cvar", new { name = "a", editor = 9878 })).Error);
        // Received leaves out pings, so each queue holds only routed commands: beta matched Beta
        // regardless of case, and 9878 picked Alpha by port.
        Assert.Equal(["get_selection"], b.Received.Select(r => r.Cmd));
        Assert.Equal(["get_cvar"], a.Received.Select(r => r.Cmd));

        // use_editor names its editor by its own arguments, and only a running project passes its check.
        var use = await client.CallAsync("use_editor", new { project = "Beta" });
        Assert.False(use.Error, use.Text);
        Assert.Contains("\"port\":9881", use.Text);
        Assert.Contains("keep passing editor=\\u0022Beta\\u0022", use.Text);
        // use_editor checks the chosen editor with get_editor_state, the last command Beta
        // received.
        Assert.Equal("get_editor_state", b.Received.Last().Cmd);
        var gamma = await client.CallAsync("use_editor", new { project = "Gamma" });
        Assert.True(gamma.Error);
        Assert.Contains("No editor of project 'Gamma' is running (running: Alpha on port 9878, Beta on port 9881)", gamma.Text);

        var list = await client.CallAsync("list_editors");
        Assert.Contains("\"project\":\"Alpha\",\"port\":9878", list.Text);
        Assert.Contains("\"project\":\"Beta\",\"port\":9881", list.Text);
        Assert.Contains("Several editors are running", list.Text);
    }

    [Fact]
    public async Task One_editor_takes_the_calls_and_a_name_not_running_is_refused_by_the_project_check()
    {
        using var a = new FakeBridge(9878, "Alpha");
        using var home = new Home();
        await using var client = await Server.StartAsync(home);

        Assert.False((await client.CallAsync("get_selection")).Error);
        // Even with a single editor, naming Gamma is refused, because port 9878 answers as Alpha.
        var (error, text) = await client.CallAsync("get_selection", new { editor = "Gamma" });
        Assert.True(error);
        Assert.Contains("Port 9878 is now project 'Alpha', not 'Gamma'", text);
        // The refused call never reached Alpha: its queue holds only the first get_selection.
        Assert.Equal(["get_selection"], a.Received.Select(r => r.Cmd));

        var use = await client.CallAsync("use_editor", new { project = "alpha" });
        Assert.False(use.Error, use.Text);
        Assert.Contains("\"port\":9878", use.Text);
        Assert.Contains("Default editor set.", use.Text);
    }
}
