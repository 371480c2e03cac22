/*
 * Wraps the bridge's Procedural Vegetation commands as MCP tools, each a direct pass-through from
 * named parameters to one snake_case Args map and a default-timeout call. Per the tool
 * descriptions, the intended flow is: pve_list to find an asset's Mesher and Export node names,
 * then pve_set_export to configure those nodes in memory, then saving the asset, then pve_export
 * to trigger the editor export. The wrappers hold no state, and all validation of asset paths,
 * enum strings and node names happens on the bridge side.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Server;
using UnrealMcp.Server.Bridge;

namespace UnrealMcp.Server.Tools;

[McpServerToolType]
public static class VegetationTools
{
    /// <summary>
    /// asset and path are both forwarded even when null. The bridge decides whether to describe one
    /// asset or search the folder.
    /// </summary>
    [McpServerTool(Name = "pve_list", ReadOnly = true, Title = "List Procedural Vegetation assets")]
    [Description("List Procedural Vegetation (Megaplant) assets under a folder, or describe one asset: its Mesher nodes and its Export nodes with their settings (folder, mesh_name, mesh_type, nanite_foliage, collision, wind). Needs the ProceduralVegetationEditor plugin.")]
    public static async Task<string> PveList(
        UnrealConnection unreal,
        [Description("One PVE asset to describe, e.g. /Game/Megaplant_Library/Tree_Silver_Birch/Tree_Silver_Birch_01/PVE_Silver_Birch_01")] string? asset = null,
        [Description("Folder to search when no asset is given (default /Game)")] string? path = null,
        CancellationToken ct = default) =>
        Results.Text(await unreal.CallAsync("pve_list", new Args { ["asset"] = asset, ["path"] = path }, ct: ct));

    /// <summary>
    /// Every setting is forwarded even when null, so the bridge can tell an unset field from one
    /// set to a value. wind keeps an empty string as-is rather than turning it into null, which is
    /// how "clear the wind asset" stays distinct from "leave it unchanged". nodes is sent as a
    /// plain string array.
    /// </summary>
    [McpServerTool(Name = "pve_set_export", Destructive = true, Title = "Set up Procedural Vegetation export")]
    [Description("Set up a Procedural Vegetation asset's Export nodes: update the existing ones (all, or the named 'nodes'), or with add_for_meshers add an Export node after every Mesher node. name becomes <name>_<n> when several nodes are set. mesh_type SkeletalMesh keeps the wind bones (Dynamic Wind), StaticMesh has no wind. The asset is changed in memory: save it (save_asset) to keep the nodes.")]
    public static async Task<string> PveSetExport(
        UnrealConnection unreal,
        [Description("PVE asset path")] string asset,
        [Description("Content folder for the exported meshes, e.g. /Game/Trees")] string? folder = null,
        [Description("Mesh name (prefix when several nodes)")] string? name = null,
        [Description("SkeletalMesh (dynamic wind) or StaticMesh")] string? meshType = null,
        [Description("Create Nanite foliage")] bool? naniteFoliage = null,
        [Description("Skeletal collision: None, TrunkOnly, AllGenerations")] string? collision = null,
        [Description("Replace, Append or Ignore when the asset exists")] string? replacePolicy = null,
        [Description("PVWindSettings asset, e.g. /ProceduralVegetationEditor/SampleAssets/WindSettings/DefaultTreeWindSettings ('' clears it)")] string? wind = null,
        [Description("Add an Export node after every Mesher node (earlier ones with the same name prefix are removed)")] bool? addForMeshers = null,
        [Description("Only these Export node names (from pve_list)")] string[]? nodes = null,
        CancellationToken ct = default) =>
        Results.Text(await unreal.CallAsync("pve_set_export", new Args
        {
            ["asset"] = asset,
            ["folder"] = folder,
            ["name"] = name,
            ["mesh_type"] = meshType,
            ["nanite_foliage"] = naniteFoliage,
            ["collision"] = collision,
            ["replace_policy"] = replacePolicy,
            ["wind"] = wind,
            ["add_for_meshers"] = addForMeshers,
            ["nodes"] = nodes
        }, ct: ct));

    /// <summary>
    /// Uses the default call timeout rather than a long one, because the bridge reply is expected
    /// before the export dialog is answered. Completion is observed through the log, not through
    /// this return value. A null delaySeconds leaves the wait length to the bridge.
    /// </summary>
    [McpServerTool(Name = "pve_export", Destructive = true, Title = "Export Procedural Vegetation meshes")]
    [Description("Export a Procedural Vegetation asset's meshes: opens it in the Procedural Vegetation editor (the only place Unreal exports from) and, after delay_seconds for the graph to generate, runs the editor's Export command. Its 'Modify Export Settings' dialog then waits for the user to press Export; the editor and this bridge are blocked until it closes, so tell the user to press it. Returns at once; watch get_log for 'pve_export:' and LogProceduralVegetation 'ExportFinished'.")]
    public static async Task<string> PveExport(
        UnrealConnection unreal,
        [Description("PVE asset path")] string asset,
        [Description("Seconds to wait for the graph to generate before exporting (default 8)")] double? delaySeconds = null,
        CancellationToken ct = default) =>
        Results.Text(await unreal.CallAsync("pve_export", new Args
        {
            ["asset"] = asset,
            ["delay_seconds"] = delaySeconds
        }, ct: ct));
}
