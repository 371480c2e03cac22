/*
 * Starts the server as a client against a scripted fake bridge on port 9878 for project Alpha. The
 * tests check the tool results and also the exact sequence of commands and params the bridge
 * received.
 */
using System.Text.Json.Nodes;

namespace UnrealMcp.Server.Tests;

/// <summary>The rules the editor jobs rest on, against a test's own bridge: errors, time-outs, restores and polling.</summary>
public class BridgeRuleTests
{
    /// <summary>
    /// Wraps a result in the bridge's success envelope: ok true plus result.
    /// </summary>
    private static JsonObject Ok(JsonNode? result) => new() { ["ok"] = true, ["result"] = result };

    [Fact]
    public async Task Bridge_errors_and_silence_become_error_results()
    {
        // Three failure shapes: an explicit error reply, an "ok" that is the string "true" and not
        // a boolean, and a reply that the test expects to end in a time-out.
        using var bridge = new FakeBridge(9878, "Alpha", (cmd, _) => cmd switch
        {
            "get_selection" => new JsonObject { ["ok"] = false, ["error"] = "Nothing is selected", ["trace"] = "stack" },
            "get_dirty_packages" => new JsonObject { ["ok"] = "true", ["result"] = new JsonObject() },
            "get_open_asset_editors" => new JsonObject { ["silent"] = true },
            _ => null,
        });
        using var home = new Home();
        // "--timeout 1" gives the one-second deadline that the time-out message asserted below
        // names.
        await using var client = await Server.StartAsync(home, "--timeout", "1");

        var (error, text) = await client.CallAsync("get_selection");
        Assert.True(error);
        Assert.Contains("Nothing is selected", text);
        // Only a boolean true in "ok" is a success.
        (error, text) = await client.CallAsync("get_dirty_packages");
        Assert.True(error);
        Assert.Contains("Unknown Unreal error", text);
        (error, text) = await client.CallAsync("get_open_asset_editors");
        Assert.True(error);
        Assert.Contains("Unreal (Alpha) did not answer 'get_open_asset_editors' within 1s", text);
        // The link stays usable for the next call.
        Assert.False((await client.CallAsync("get_log")).Error);
    }

    [Fact]
    public async Task A_failed_capture_still_puts_the_camera_and_view_back()
    {
        // The saved camera and the view reply are what the restore steps must send back, even
        // though the capture itself fails.
        using var bridge = new FakeBridge(9878, "Alpha", (cmd, _) => cmd switch
        {
            "get_viewport_camera" => Ok(JsonNode.Parse("""{"location":{"x":1,"y":2,"z":3},"rotation":{"pitch":0,"yaw":45,"roll":0},"fov":90}""")),
            "set_view" => Ok(JsonNode.Parse("""{"view_mode":"lit"}""")),
            "viewport_screenshot" => new JsonObject { ["ok"] = false, ["error"] = "capture failed" },
            _ => null,
        });
        using var home = new Home();
        await using var client = await Server.StartAsync(home);

        // Only the location and the view mode are given; the expected params show every other
        // argument reaching the bridge as null.
        var (error, text) = await client.CallAsync("viewport_screenshot", new { location = new { x = 9, y = 9, z = 9 }, viewMode = "unlit" });
        Assert.True(error);
        Assert.Contains("capture failed", text);
        // Read the camera, aim it, set the view, capture; then restore the view with set_view's
        // reply and the camera with the saved location and rotation, fov left out.
        Assert.Equal([
            "get_viewport_camera {}",
            """set_viewport_camera {"location":{"x":9,"y":9,"z":9},"rotation":null,"look_at":null}""",
            """set_view {"view_mode":"unlit","force_lod":null,"show_flags":null}""",
            """viewport_screenshot {"max_width":null,"format":null,"quality":null,"include_ui":null,"pie_client":null,"save_to":null}""",
            """set_view {"view_mode":"lit"}""",
            """set_viewport_camera {"location":{"x":1,"y":2,"z":3},"rotation":{"pitch":0,"yaw":45,"roll":0}}""",
        ], bridge.Received.Select(r => r.Cmd + " " + r.Params?.ToJsonString()));
    }

    [Fact]
    public async Task Wait_job_polls_until_the_job_is_done()
    {
        int polls = 0;
        // Polls sent with forget answer running on polls 1 and 2 and done on poll 3; a request
        // without forget returns the final result 42.
        using var bridge = new FakeBridge(9878, "Alpha", (cmd, p) => cmd != "get_job" ? null
            : Ok(p?["forget"] is null ? JsonNode.Parse("""{"state":"done","result":42}""")
                : new JsonObject { ["state"] = ++polls < 3 ? "running" : "done" }));
        using var home = new Home();
        await using var client = await Server.StartAsync(home);

        var (error, text) = await client.CallAsync("wait_job", new { id = "j1" });
        Assert.False(error, text);
        Assert.Equal("""{"state":"done","result":42}""", text);
        // Three polls with forget false, then one plain get_job that fetches the result and lets
        // the job be dropped.
        Assert.Equal([.. Enumerable.Repeat("""{"id":"j1","forget":false}""", 3), """{"id":"j1"}"""],
            bridge.Received.Select(r => r.Params!.ToJsonString()));
    }
}
