namespace UnrealMcp.Server.Bridge;

/// <summary>
/// The arguments a tool sends as its command's params object, under the bridge's snake_case keys.
/// Null values are sent as null so the editor applies its own defaults.
/// </summary>
public sealed class Args : Dictionary<string, object?>
{
}
