using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;

namespace UnrealMcp.Server.Bridge;

/// <summary>
/// Finds the running editors (one bridge each on ports 9878-9899) and turns a call's 'editor'
/// argument (project name or port) into the <see cref="EditorTarget"/> the call runs under.
/// </summary>
public sealed class EditorRouter(UnrealOptions options)
{
    public const int FirstPort = 9878, LastPort = 9899;

    /// <summary>Tools that never get a scope: they take no 'editor' argument.</summary>
    private static readonly string[] Unscoped = ["list_editors", Tools.LicenseTools.StatusTool, Tools.LicenseTools.InstallTool];

    private static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(5);
    private volatile Discovery? _cache;

    private sealed record Discovery(DateTime At, IReadOnlyList<EditorInfo> Editors);

    /// <summary>Pings the configured port and 9878-9899 in parallel; one entry per answering bridge, by port.</summary>
    public async Task<IReadOnlyList<EditorInfo>> DiscoverAsync(bool refresh, CancellationToken ct)
    {
        if (!refresh && _cache is { } c && DateTime.UtcNow - c.At < CacheFor) return c.Editors;
        // 9876/9877 belong to another program's bridge and are never probed.
        var ports = Enumerable.Range(FirstPort, LastPort - FirstPort + 1).Append(options.Port)
            .Where(p => p is not (9876 or 9877)).Distinct();
        var found = await Task.WhenAll(ports.Select(port => ProbeAsync(port, ct)));
        IReadOnlyList<EditorInfo> editors = found.OfType<EditorInfo>().OrderBy(e => e.Port).ToList();
        _cache = new Discovery(DateTime.UtcNow, editors);
        return editors;
    }

    private async Task<EditorInfo?> ProbeAsync(int port, CancellationToken ct)
    {
        // The probe must reach this port whatever editor the caller's scope names.
        using var scope = EditorScope.Enter(null);
        await using var probe = new UnrealConnection(
            new UnrealOptions { Host = options.Host, Port = port, ConnectTimeout = TimeSpan.FromMilliseconds(500) },
            NullLogger<UnrealConnection>.Instance);
        try
        {
            JsonNode? pong = await probe.CallAsync("ping", null, TimeSpan.FromSeconds(2), ct);
            return new EditorInfo(port, pong?["project"]?.GetValue<string>() ?? "", pong?["projectFile"]?.GetValue<string>(), (int?)pong?["pid"]);
        }
        catch (UnrealException)
        {
            return null;
        }
    }

    public void Invalidate() => _cache = null;

    /// <summary>
    /// The scope a call runs under. No target: the one running editor (null when none runs; refused
    /// while several run, except for use_editor, which names its editor by its own arguments). A number
    /// is a port; a name is the running editor of that project, or, when none runs under it, that
    /// project on the default port, which the connection's project check guards. use_editor's own
    /// check ("use_editor_check") needs a port, so there a name that no running editor has is refused.
    /// </summary>
    public async Task<EditorTarget?> ResolveAsync(string? target, string toolName, CancellationToken ct)
    {
        if (Unscoped.Contains(toolName)) return null;
        var editors = await DiscoverAsync(false, ct);
        if (string.IsNullOrWhiteSpace(target))
        {
            if (editors.Count > 1 && toolName != "use_editor")
                throw new UnrealException($"Several editors are running ({Running(editors)}): " +
                    "pass editor=\"<project>\" (or the bridge port) to say which one this call is for.");
            return editors.Count == 1 ? ToTarget(editors[0]) : null;
        }
        target = target.Trim();
        if (int.TryParse(target, out int port))
        {
            var there = editors.FirstOrDefault(e => e.Port == port);
            return new EditorTarget(port, there?.Project, there?.ProjectFile);
        }
        var named = Named(editors, target) ?? Named(editors = await DiscoverAsync(true, ct), target);
        if (named is null && toolName == "use_editor_check")
            throw new UnrealException($"No editor of project '{target}' is running (running: {(editors.Count == 0 ? "none" : Running(editors))}).");
        return named is null ? new EditorTarget(null, target, null) : ToTarget(named);
    }

    private static EditorInfo? Named(IReadOnlyList<EditorInfo> editors, string project) =>
        editors.FirstOrDefault(e => string.Equals(e.Project, project, StringComparison.OrdinalIgnoreCase));

    private static string Running(IReadOnlyList<EditorInfo> editors) =>
        string.Join(", ", editors.Select(e => $"{e.Project} on port {e.Port}"));

    private static EditorTarget ToTarget(EditorInfo e) => new(e.Port, e.Project, e.ProjectFile);
}
