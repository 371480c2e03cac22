namespace UnrealMcp.Server.Bridge;

/// <summary>The editor a call is aimed at: a bridge port, a project name, or both.</summary>
public sealed record EditorTarget(int? Port, string? Project, string? ProjectFile);

/// <summary>One running editor found by <see cref="EditorRouter.DiscoverAsync"/>.</summary>
public sealed record EditorInfo(int Port, string Project, string? ProjectFile, int? Pid);

/// <summary>
/// The editor the current call belongs to. Ambient across awaits (AsyncLocal), so the tools and
/// <see cref="UnrealConnection"/> read it without being handed it.
/// </summary>
public static class EditorScope
{
    private static readonly AsyncLocal<EditorTarget?> Ambient = new();

    public static EditorTarget? Current => Ambient.Value;

    /// <summary>Aims the calls that follow at <paramref name="target"/>; disposing puts back the previous target.</summary>
    public static IDisposable Enter(EditorTarget? target)
    {
        var previous = Ambient.Value;
        Ambient.Value = target;
        return new Restore(previous);
    }

    private sealed class Restore(EditorTarget? previous) : IDisposable
    {
        public void Dispose() => Ambient.Value = previous;
    }
}
