/*
 * Adds or removes one entry under mcpServers in the user's Claude Desktop config, rewriting the
 * whole file as indented JSON. A file that exists but is not a JSON object stops the run with exit
 * code 1 before anything is written.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UnrealMcp.Server.Bridge;

/// <summary>
/// --register / --unregister: adds or removes this server in Claude Desktop's
/// claude_desktop_config.json, keeping every other entry and setting of the file.
/// </summary>
public static class ClaudeConfig
{
    public const string ServerName = "unreal-csharp";

    public static int Run(string[] args)
    {
        // Any run without --register, --unregister included, removes the entry; when both flags
        // are given, --register wins.
        bool register = args.Contains("--register");
        // On Linux, .NET resolves ApplicationData to ~/.config, and the Create option makes that
        // folder if it is missing.
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Claude", "claude_desktop_config.json");
        JsonObject config;
        try
        {
            // Text that parses to an array, a scalar or null is reported as invalid JSON, so such
            // a file is never overwritten.
            config = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? throw new JsonException("not a JSON object") : new JsonObject();
        }
        catch (JsonException ex)
        {
            Console.Error.WriteLine($"{path} is not valid JSON ({ex.Message}); it was left untouched. Fix or remove it, then try again.");
            return 1;
        }

        // A missing mcpServers value, or one that is not an object, is replaced by an empty
        // object.
        if (config["mcpServers"] is not JsonObject servers) config["mcpServers"] = servers = new JsonObject();
        if (register)
        {
            // This executable; when the host is dotnet, the server's dll is its first argument.
            string command = Environment.ProcessPath ?? "dotnet";
            var serverArgs = new JsonArray();
            // Example: for a ProcessPath of /usr/share/dotnet/dotnet, the args start with this
            // assembly's dll; a self-contained executable gets only the passed-through flags.
            if (Path.GetFileNameWithoutExtension(command).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
                serverArgs.Add(typeof(ClaudeConfig).Assembly.Location);
            foreach (string a in args.Where(a => a is not ("--register" or "--unregister"))) serverArgs.Add(a);
            servers[ServerName] = new JsonObject { ["command"] = command, ["args"] = serverArgs };
        }
        else
        {
            // Removing an absent entry changes nothing, yet the file is still rewritten and the
            // exit code is 0.
            servers.Remove(ServerName);
        }

        // Needed when the config file did not exist before this run.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, config.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        Console.WriteLine($"{(register ? "Registered" : "Unregistered")} the '{ServerName}' MCP server in {path}. Restart Claude Desktop to apply.");
        return 0;
    }
}
