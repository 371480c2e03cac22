using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using ModelContextProtocol.Server;

namespace UnrealMcp.Server.Tools;

// The Toolkit is a folder of tested scripts for jobs the typed tools don't cover,
// shipped next to the server. This lists their paths and notes so an agent can run
// one with exec_python(_file) instead of writing it from scratch. The scripts are
// the tested ones - use them rather than rewriting the same steps.
[McpServerToolType]
public static class ToolkitTools
{
     /// <summary>
     /// Unlike the other tools this never calls the editor; it only reads the local file system, so
     /// it works with no editor connected.
     /// </summary>
     [McpServerTool(Name = "toolkit_list", ReadOnly = true, Title = "List toolkit scripts"), Description("List the UnrealMcp Toolkit: tested scripts for jobs the typed tools don't cover yet (measure and rebuild static/skeletal mesh LODs, draw distance limits, foliage card LODs). Returns the folder, each file's full path and the README with what each script does, where it runs (headless or in a live editor), how to call it and the safety rules. Read it before running any of them; run the Python ones with exec_python_file or exec(open(path).read()) as the README shows.")]
    public static string ToolkitList()
    {
        // A null result means no folder with a README.md was found, and it is reported as ok=false
        // instead of throwing.
        var dir = Locate();
        if (dir == null)
        {
            return JsonSerializer.Serialize(new
            {
                ok = false,
                error = "No Toolkit folder next to the server or above it. Install UnrealMcp 0.14.2 or later, or set UNREAL_MCP_TOOLKIT to the folder."
            });
        }

        // Only top-level .py and .ps1 files are listed, sorted ordinally by full path so the order
        // is stable between calls. The extension match is case-sensitive.
        var files = Directory.GetFiles(dir)
            .Where(f => f.EndsWith(".py") || f.EndsWith(".ps1"))
            .OrderBy(f => f).ToArray();
        // Locate only returns folders that hold README.md, so this read expects the file to be
        // present. Backslashes are turned into forward slashes so that pasted paths also work
        // inside Python string literals.
        var readme = File.ReadAllText(Path.Combine(dir, "README.md"))
            // the README uses a placeholder so it works wherever it's installed;
            // resolve it for this machine
            .Replace("<toolkit>", dir.Replace('\\', '/'));
        return JsonSerializer.Serialize(new { ok = true, folder = dir, files, readme });
    }

    private static string? Locate()
    {
        // The environment variable wins over the search, but only when its folder holds a
        // README.md; otherwise the search runs as if it were unset.
        var env = Environment.GetEnvironmentVariable("UNREAL_MCP_TOOLKIT");
        if (!string.IsNullOrEmpty(env) && File.Exists(Path.Combine(env, "README.md"))) return Path.GetFullPath(env);
        // next to the exe first (installed layout), then any ancestor - the exe sits
        // two levels below the repo during development (UnrealCodeMcp\Server\**\)
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            // Each directory is checked for a Toolkit subfolder, beginning at the executable's own
            // folder and walking upward until the root has been tried.
            var candidate = Path.Combine(d.FullName, "Toolkit");
            if (File.Exists(Path.Combine(candidate, "README.md"))) return candidate;
        }
        return null;
    }
}
