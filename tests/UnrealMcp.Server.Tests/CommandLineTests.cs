/*
 * Runs the server's command-line modes against a temporary Home and checks exit codes, console
 * output, the Claude config file and the trial file.
 */
using System.Text.Json.Nodes;

namespace UnrealMcp.Server.Tests;

/// <summary>Jobs 1 and 2: --register / --unregister and --license, run as a user runs them.</summary>
public class CommandLineTests
{
    /// <summary>
    /// The layout that ApplicationData resolves to on Linux under the test's home directory.
    /// </summary>
    private static string ConfigFile(Home home) => Path.Combine(home.Dir, ".config", "Claude", "claude_desktop_config.json");

    [Fact]
    public void Register_then_unregister_keeps_the_other_entries()
    {
        using var home = new Home();
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile(home))!);
        // Seeds another server and an unrelated setting, and both must survive register and
        // unregister.
        File.WriteAllText(ConfigFile(home), """{"mcpServers":{"other":{"command":"x"}},"theme":"dark"}""");

        var reg = Server.Run(home, "--register", "--project", "/p/Game.uproject");
        Assert.Equal(0, reg.Code);
        Assert.Contains(ConfigFile(home), reg.Out);
        var config = JsonNode.Parse(File.ReadAllText(ConfigFile(home)))!;
        var entry = config["mcpServers"]!["unreal-csharp"]!;
        var args = entry["args"]!.AsArray().Select(a => (string)a!).ToList();
        Assert.Equal("dotnet", Path.GetFileNameWithoutExtension((string)entry["command"]!));
        // The command is the dotnet host, so the server dll comes first, followed by every flag
        // except --register, in order.
        Assert.Equal([Server.Dll, "--project", "/p/Game.uproject"], args);
        Assert.Equal("x", (string)config["mcpServers"]!["other"]!["command"]!);

        Assert.Equal(0, Server.Run(home, "--unregister").Code);
        config = JsonNode.Parse(File.ReadAllText(ConfigFile(home)))!;
        Assert.Null(config["mcpServers"]!["unreal-csharp"]);
        Assert.NotNull(config["mcpServers"]!["other"]);
        Assert.Equal("dark", (string)config["theme"]!);
    }

    [Fact]
    public void Register_creates_a_missing_file_and_leaves_a_malformed_one_untouched()
    {
        using var home = new Home();
        // A fresh home has no config file, so register creates the folder and the file.
        Assert.Equal(0, Server.Run(home, "--register").Code);
        Assert.NotNull(JsonNode.Parse(File.ReadAllText(ConfigFile(home)))!["mcpServers"]!["unreal-csharp"]);

        // Malformed JSON must give exit code 1 and leave the text byte for byte as written.
        File.WriteAllText(ConfigFile(home), "{ not json");
        var run = Server.Run(home, "--register");
        Assert.Equal(1, run.Code);
        Assert.Contains("not valid JSON", run.Err);
        Assert.Equal("{ not json", File.ReadAllText(ConfigFile(home)));
    }

    [Fact]
    public void License_prints_the_trial_and_refuses_keys()
    {
        using var home = new Home();
        var status = Server.Run(home, "--license");
        Assert.Equal(0, status.Code);
        // A fresh home has no trial file, so the first check writes the start now; the ceiling of
        // just under 30 days left gives 30.
        Assert.Contains("Free trial: 30 day(s) left.", status.Out);
        Assert.Contains("State: Trial", status.Out);
        Assert.Contains("Machine ID: ", status.Out);

        // The key is found inside the surrounding mail text, but ProductLicense.Install refuses
        // every key it finds, so the exit code is 1.
        var key = Server.Run(home, "--license", "Thanks for your order. Your key: OBRENIX1-ABCD-1234 Regards");
        Assert.Equal(1, key.Code);
        Assert.Contains("could not be checked", key.Out);

        var file = Path.Combine(home.Dir, "mail.txt");
        File.WriteAllText(file, "no key in here");
        // Neither the path nor the file's text contains OBRENIX1-, so no key is found and the exit
        // code is 1.
        var none = Server.Run(home, "--license", file);
        Assert.Equal(1, none.Code);
        Assert.Contains("No licence key found", none.Out);
    }

    [Fact]
    public void License_status_fails_once_the_trial_has_ended()
    {
        using var home = new Home();
        Trial.End(home);
        var status = Server.Run(home, "--license");
        // Exit code 2 marks a status that is not allowed, distinct from the 1 used for refused or
        // missing keys.
        Assert.Equal(2, status.Code);
        Assert.Contains("State: TrialEnded", status.Out);
        Assert.Contains("Buy or renew: https://", status.Out);
    }
    [Fact]
    public void Selftest_passes_against_the_editor_and_fails_without_one()
    {
        using var home = new Home();
        using (var editor = new StandInEditor(home))
        {
            var ok = Server.Run(home, "--selftest", "--port", editor.Port.ToString());
            Assert.Equal(0, ok.Code);
            Assert.Contains("project Game at 127.0.0.1:" + editor.Port, ok.Out);
            Assert.Contains("level               : /Game/Maps/Untitled, actors 0, PIE false", ok.Out);
            Assert.Contains("bridge commands     : 14", ok.Out);
            Assert.EndsWith("SELFTEST OK\n", ok.Out);
        }
        // No editor listens on 9890 here, so selftest must fail to connect and exit with 1.
        var failed = Server.Run(home, "--selftest", "--port", "9890");
        Assert.Equal(1, failed.Code);
        Assert.StartsWith("SELFTEST FAILED: Cannot reach the Unreal Editor at 127.0.0.1:9890", failed.Err);
    }
}

public static class Trial
{
    /// <summary>Dates the trial's start 31 days back, as if it had been running since then.</summary>
    public static void End(Home home)
    {
        // LocalApplicationData on Linux is ~/.local/share, the same file that ProductLicense reads
        // for the UnrealMcp product.
        var file = Path.Combine(home.Dir, ".local", "share", "Obrenix", "UnrealMcp.trial");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // 30 minus 31 elapsed days is -1, which is at most 0, so the days left are 0 and the state
        // is TrialEnded.
        File.WriteAllText(file, DateTime.UtcNow.AddDays(-31).ToString("O"));
    }
}
