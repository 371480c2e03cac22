/*
 * Starts the built server over stdio on a fresh home and checks its MCP surface. The tests cover
 * its tool list and input schemas, the error result when no editor answers, the message for wrong
 * arguments, and the licence tools before and after the trial ends. Each call goes through
 * CallAsync, which joins the text blocks and reports IsError as a bool.
 */
using System.Text.Json;

namespace UnrealMcp.Server.Tests;

/// <summary>Jobs 4, 5 and 19: the MCP server over stdio, its tool list, its licence gate and its errors.</summary>
public class ServerTests
{
    /// <summary>
    /// The only tools whose schema leaves out the editor argument; every other listed tool must
    /// offer it.
    /// </summary>
    private static readonly string[] Unscoped = ["list_editors", "license_status", "license_install"];

    [Fact]
    public async Task Tools_list_is_normalised_and_takes_the_editor_argument()
    {
        using var home = new Home();
        await using var client = await Server.StartAsync(home);
        Assert.Equal("unreal-csharp", client.ServerInfo.Name);
        var tools = await client.ListToolsAsync();
        Assert.True(tools.Count > 100);
        foreach (var tool in tools)
        {
            var schema = tool.ProtocolTool.InputSchema;
            var props = schema.GetProperty("properties");
            Assert.Equal(!Unscoped.Contains(tool.Name), props.TryGetProperty("editor", out _));
            foreach (var p in props.EnumerateObject())
            {
                // Each property schema must be an object, a type there must be one string and not
                // an array, and a default must not be null.
                Assert.Equal(JsonValueKind.Object, p.Value.ValueKind);
                if (p.Value.TryGetProperty("type", out var type)) Assert.Equal(JsonValueKind.String, type.ValueKind);
                if (p.Value.TryGetProperty("default", out var d)) Assert.NotEqual(JsonValueKind.Null, d.ValueKind);
            }
        }
        // A nullable integer, a JsonElement and a string array, as generated and as listed.
        var shot = tools.Single(t => t.Name == "viewport_screenshot").ProtocolTool.InputSchema.GetProperty("properties");
        Assert.Equal("integer", shot.GetProperty("maxWidth").GetProperty("type").GetString());
        // A JsonElement argument such as location has no type, so any JSON value fits it.
        Assert.False(shot.GetProperty("location").TryGetProperty("type", out _));
        var select = tools.Single(t => t.Name == "select_actors").ProtocolTool.InputSchema.GetProperty("properties");
        Assert.Equal("string", select.GetProperty("actors").GetProperty("items").GetProperty("type").GetString());
    }

    [Fact]
    public async Task A_call_without_an_editor_is_an_error_result()
    {
        using var home = new Home();
        // The server is pointed at port 9890 with --timeout 5, and no test bridge listens on that
        // port.
        await using var client = await Server.StartAsync(home, "--port", "9890", "--timeout", "5");
        var (error, text) = await client.CallAsync("get_editor_state");
        Assert.True(error);
        Assert.Contains("Cannot reach the Unreal Editor at 127.0.0.1:9890", text);
        // The server is still there for the next call.
        Assert.False((await client.CallAsync("license_status")).Error);
    }

    [Fact]
    public async Task A_call_without_a_required_argument_names_the_arguments()
    {
        using var home = new Home();
        await using var client = await Server.StartAsync(home);
        // nmae is close to name, so the error suggests it, lists both required arguments as
        // missing and marks each required one with a star.
        var (error, text) = await client.CallAsync("set_cvar", new { nmae = "r.ScreenPercentage" });
        Assert.True(error);
        // Unknown, missing and expected arguments all appear in the one error text.
        Assert.Contains("Unknown arguments: nmae (did you mean name?).", text);
        Assert.Contains("Missing required: name, value.", text);
        Assert.Contains("Arguments: name*, value*", text);
    }

    [Fact]
    public async Task Licence_tools_work_in_the_server()
    {
        using var home = new Home();
        await using var client = await Server.StartAsync(home);
        var (error, text) = await client.CallAsync("license_status");
        Assert.False(error);
        Assert.Contains("State: Trial", text);
        (error, text) = await client.CallAsync("license_install", new { key = "OBRENIX1-ABCD-1234" });
        Assert.True(error);
        Assert.Contains("could not be checked", text);
    }

    [Fact]
    public async Task Once_the_trial_has_ended_only_the_licence_tools_answer()
    {
        using var home = new Home();
        // Trial.End is called on the home before the server starts, and license_status below then
        // reports TrialEnded.
        Trial.End(home);
        await using var client = await Server.StartAsync(home);
        // list_editors and toolkit_list need no editor, yet they are blocked the same way as an
        // editor call.
        foreach (var tool in new[] { "get_editor_state", "list_editors", "toolkit_list" })
        {
            var (error, text) = await client.CallAsync(tool);
            Assert.True(error);
            Assert.Contains("trial has ended", text);
            Assert.Contains("license_status and license_install still work", text);
        }
        var status = await client.CallAsync("license_status");
        Assert.False(status.Error);
        Assert.Contains("State: TrialEnded", status.Text);
        // license_install still answers, with its own text about the key instead of the trial
        // message.
        Assert.Contains("No licence key found", (await client.CallAsync("license_install", new { key = "none" })).Text);
    }
}
