using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Obrenix.Licensing;
using UnrealMcp.Server;
using UnrealMcp.Server.Bridge;

// --register / --unregister: add or remove this server in the Claude Desktop configuration.
if (args.Contains("--register") || args.Contains("--unregister"))
    return ClaudeConfig.Run(args);

// Licensing: --license hands the remaining arguments to the licence command line.
var license = new ProductLicense(Products.UnrealMcp);
// Everything after --license goes to the licence command line and earlier arguments are ignored.
// If --license is the last argument, the slice is empty.
var licenseIndex = Array.IndexOf(args, "--license");
if (licenseIndex >= 0)
    return LicenseCli.Run(args[(licenseIndex + 1)..], license);

// Connection settings: command line first, then environment variables, then defaults.
var options = new UnrealOptions
{
    Host = Opt("--host") ?? Environment.GetEnvironmentVariable("UNREAL_MCP_HOST") ?? "127.0.0.1",
    Port = int.TryParse(Opt("--port") ?? Environment.GetEnvironmentVariable("UNREAL_MCP_PORT"), out var p) ? p : 9878,
    DefaultTimeout = TimeSpan.FromSeconds(double.TryParse(Opt("--timeout") ?? Environment.GetEnvironmentVariable("UNREAL_MCP_TIMEOUT"), out var t) && t is > 0 && t <= UnrealConnection.MaxTimeout.TotalSeconds ? t : 120),
    ProjectPath = Opt("--project") ?? Environment.GetEnvironmentVariable("UNREAL_MCP_PROJECT"),
    EnginePath = Opt("--engine") ?? Environment.GetEnvironmentVariable("UNREAL_MCP_ENGINE"),
};

// --selftest: standalone test without the MCP layer: connect, ping, get_editor_state, list_commands, viewport capture.
if (args.Contains("--selftest"))
    return await SelfTest.RunAsync(options);

var builder = Host.CreateApplicationBuilder(args);

// CRITICAL: stderr only, stdout is the MCP protocol channel.
builder.Logging.ClearProviders();
// A threshold of Trace sends every level to stderr. Any lower setting would put messages on
// stdout.
builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);
builder.Logging.SetMinimumLevel(LogLevel.Information);

// The gate is created before registration so that the call filter's closure and the DI container
// share one instance.
var gate = new LicenseGate(license);
builder.Services.AddSingleton(license);
builder.Services.AddSingleton(gate);
builder.Services.AddSingleton(options);
builder.Services.AddSingleton<UnrealConnection>();
builder.Services.AddSingleton<EditorRouter>();
builder.Services.AddSingleton<EditorProcess>();

builder.Services
    .AddMcpServer(o =>
    {
        o.ServerInfo = new Implementation
        {
            Name = "unreal-csharp",
            Version = typeof(SelfTest).Assembly.GetName().Version?.ToString(3) ?? "0.0.0",
        };
        o.ServerInstructions =
            "Controls a live Unreal Engine 5 editor through the UnrealMcpBridge plugin. Units are centimetres, rotations degrees (pitch/yaw/roll). " +
            "Start with get_editor_state. Object references accept asset paths (/Game/Foo/BP_Bar), actor labels, class names " +
            "(StaticMeshActor, /Script/Engine.PointLight) and 'cdo:Class'. Anything not covered by a typed tool is reachable through call_function " +
            "(any BlueprintCallable/UFUNCTION), set_property (any UPROPERTY by dotted path), exec_console, or exec_python. " +
            "Blueprint graphs: bp_get_graph gives node ids and pin names; bp_add_node / bp_connect / bp_set_pin_default edit them; always bp_compile afterwards and read the messages. " +
            "Every mutating call is one editor undo step; use undo on mistakes. " +
            "Use batch to group many edits into one round trip. The editor may be closed: launch_editor starts it and the bridge reconnects automatically. After C++ changes exit_editor, build with Visual Studio, then launch_editor; use live_coding_compile only when the user asks for it. " +
            "For mesh LOD audits and rebuilds, draw distance limits and foliage card LODs, call toolkit_list first: it returns tested scripts and how to run them. " +
            "Several editors (projects) can run at once and several AI sessions can share this server: every tool takes an 'editor' argument (project name, e.g. 'MyGame', or bridge port). " +
            "While more than one editor is running, calls without 'editor' are refused, so always pass it when list_editors shows several. " +
            "Licensed from obrenix.software: 30 days' free trial, then a key (license_status shows the state and the link to buy, license_install installs a key).";
    })
    .WithStdioServerTransport()
    .WithToolsFromAssembly()
    .WithRequestFilters(f =>
    {
        // The generated tool schemas are normalised here for weaker local models. Every tool except
        // list_editors and the licence tools also gets the optional 'editor' argument.
        f.AddListToolsFilter(next => async (ctx, ct) =>
        {
            var result = await next(ctx, ct);
            foreach (var tool in result.Tools)
            {
                tool.InputSchema = ToolSchemas.Normalize(tool.InputSchema);
                // The names excluded here must match the tools that never get an EditorScope.
                if (tool.Name is not ("list_editors" or "license_status" or "license_install"))
                    tool.InputSchema = ToolSchemas.AddEditorParameter(tool.InputSchema);
                // The output schema is only normalised when the tool declares one.
                if (tool.OutputSchema is JsonElement os)
                    tool.OutputSchema = ToolSchemas.Normalize(os);
            }
            return result;
        });
        f.AddCallToolFilter(next => async (ctx, ct) =>
        {
            // Licence check before the 'editor' argument is interpreted: a disabled tool only names the
            // state and the purchase page.
            var toolName = ctx.Params?.Name;
            // list_editors is not exempt here, so it is still refused without a licence even
            // though it takes no 'editor' argument.
            if (toolName is not ("license_status" or "license_install")
                && !gate.IsAllowed(out var licenseMessage))
            {
                return new CallToolResult
                {
                    IsError = true,
                    Content = [new TextContentBlock { Text = licenseMessage }],
                };
            }

            // The 'editor' argument is removed from the tool's arguments and turned into an
            // EditorScope around the actual tool call: individual tools do not know it.
            string? target = null;
            var toolArgs = ctx.Params?.Arguments;
            // Remove changes the argument dictionary itself, so argument binding never sees
            // 'editor'. A numeric value keeps its raw text, so 30010 becomes "30010". Null,
            // booleans and objects count as no target.
            if (toolArgs != null && toolArgs.Remove("editor", out var targetNode))
            {
                target = targetNode.ValueKind switch
                {
                    JsonValueKind.String => targetNode.GetString(),
                    JsonValueKind.Number => targetNode.GetRawText(),
                    _ => null,
                };
            }

            var router = ctx.Services!.GetRequiredService<EditorRouter>();
            EditorTarget resolved;
            try
            {
                // A call without a tool name is resolved under an empty name.
                resolved = await router.ResolveAsync(target, toolName ?? string.Empty, ct);
            }
            catch (UnrealException ex)
            {
                // Targeting refused: no syntax hint, as this is not a call error.
                return new CallToolResult
                {
                    IsError = true,
                    Content = [new TextContentBlock { Text = ex.Message }],
                };
            }

            // The scope stays open until the filter returns, so it covers the whole tool call,
            // including the error handling below.
            using var _ = EditorScope.Enter(resolved);
            CallToolResult result;
            try
            {
                result = await next(ctx, ct);
            }
            catch (Exception ex) when (ex is not McpException and not OperationCanceledException)
            {
                // Tools return errors as part of the protocol. If an exception still gets through (the SDK
                // answers "An error occurred invoking ..."), the tool call syntax is appended: that is what a
                // caller whose syntax is wrong (local AIs) needs, and exceptions usually only happen there
                // (JSON binding when a string list is sent as a multi-line string, for example).
                var hint = ctx.MatchedPrimitive is McpServerTool matchedTool
                    ? ToolArgs.Hint(matchedTool.ProtocolTool.InputSchema, ctx.Params?.Arguments) : null;
                throw new McpException(
                    $"{ctx.Params?.Name}: {ex.Message}" + (hint == null ? "" : " " + hint), ex);
            }
            // Only the bare SDK message is treated as swallowed: it must end with '.' and contain
            // no ": ", so any error that already carries details is left as it is.
            if (result.IsError == true
                && ctx.MatchedPrimitive is McpServerTool usedTool
                && result.Content.OfType<TextContentBlock>().FirstOrDefault() is { } errBlock
                && errBlock.Text.StartsWith("An error occurred invoking", StringComparison.Ordinal)
                && errBlock.Text.TrimEnd().EndsWith('.') && !errBlock.Text.Contains(": "))
            {
                // SDK swallowed the error: make the tool call syntax visible anyway
                var hint = ToolArgs.Hint(usedTool.ProtocolTool.InputSchema, ctx.Params?.Arguments);
                if (hint != null)
                    errBlock.Text += " " + hint;
            }
            return result;
        });
    });

await builder.Build().RunAsync();
return 0;

string? Opt(string name)
{
    var index = Array.IndexOf(args, name);
    // Only the first occurrence counts. A flag given as the last argument has no value and yields
    // null, so the next source applies.
    return index < 0 || index + 1 >= args.Length ? null : args[index + 1];
}

static class SelfTest
{
    public static async Task<int> RunAsync(UnrealOptions options)
    {
        // No logger is used here, so console output is the whole report. This runs before the host
        // exists, so stdout is not yet the protocol channel.
        await using var conn = new UnrealConnection(options, Microsoft.Extensions.Logging.Abstractions.NullLogger<UnrealConnection>.Instance);
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var pong = await conn.CallAsync("ping");
            var first = sw.Elapsed.TotalMilliseconds;
            sw.Restart();
            // The 50 pings run concurrently, so the average is total time divided by 50, not
            // per-call latency. For example, 200 ms in total shows as 4.00 ms.
            await Task.WhenAll(Enumerable.Range(0, 50).Select(_ => conn.CallAsync("ping")));
            var avg = sw.Elapsed.TotalMilliseconds / 50;
            var state = await conn.CallAsync("get_editor_state");
            var cmds = await conn.CallAsync("list_commands", new Args { ["include_params"] = false });
            var shot = await conn.CallAsync("viewport_screenshot", new Args { ["max_width"] = 320, ["format"] = "jpeg" });
            // This counts base64 characters, not decoded bytes. Integer division means 51200
            // characters show as 50 KB and anything under 1024 shows as 0.
            var b64 = shot?["base64"]?.GetValue<string>()?.Length ?? 0;

            Console.WriteLine($"Connected to Unreal {pong?["engine"]} project {pong?["project"]} at {options.Host}:{options.Port}");
            Console.WriteLine($"  first ping          : {first:0.0} ms");
            Console.WriteLine($"  50 concurrent pings : {avg:0.00} ms avg");
            Console.WriteLine($"  level               : {state?["level"]}, actors {state?["actorCount"]}, PIE {state?["pieRunning"]}");
            Console.WriteLine($"  bridge commands     : {cmds?["count"]}");
            Console.WriteLine($"  viewport capture    : {b64 / 1024} KB base64");
            Console.WriteLine("SELFTEST OK");
            return 0;
        }
        catch (Exception ex)
        {
            // A failure is reported on stderr and gives exit code 1.
            Console.Error.WriteLine("SELFTEST FAILED: " + ex.Message);
            return 1;
        }
    }
}
