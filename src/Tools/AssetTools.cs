/*
 * Exposes Unreal Editor asset operations as MCP tools, each one a thin forwarder to the editor.
 * Every method copies its parameters into an Args map under snake_case keys and sends them to
 * unreal.CallAsync with a command name equal to the tool name. The editor's reply is handed back
 * as text through Results.Text, except for the thumbnail tool, which returns an image. Structured
 * JSON inputs are passed through Results.Flexible before sending. Long editor jobs (renames,
 * deletes, saves, imports, exports, thumbnails) pass a longer timeout; the rest rely on
 * CallAsync's own default.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using UnrealMcp.Server.Bridge;

namespace UnrealMcp.Server.Tools
{
    /// <summary>
    /// The ReadOnly and Destructive flags on each tool are MCP annotations that tell clients
    /// whether a call changes project content; tools with neither flag still write to disk or the
    /// content tree.
    /// </summary>
    [McpServerToolType]
    public static class AssetTools
    {
        [McpServerTool(Name = "list_assets", ReadOnly = true, Title = "List assets"),
         Description("List assets under a content path (default /Game), filtered by class (StaticMesh, Blueprint, Material, World, Texture2D...) and name. Registry only, nothing is loaded. tags=true adds registry tags (triangle counts, parent class...).")]
        public static async Task<string> ListAssets(UnrealConnection unreal, string? path = null, string? @class = null,
            string? nameContains = null, bool? recursive = null, bool? tags = null, int? max = null,
            CancellationToken ct = default) =>
            Results.Text(await unreal.CallAsync("list_assets", new Args
            {
                ["path"] = path, ["class"] = @class, ["name_contains"] = nameContains,
                ["recursive"] = recursive, ["tags"] = tags, ["max"] = max
            }, ct: ct));

        /// <summary>
        /// No timeout is passed here, so the call uses CallAsync's default.
        /// </summary>
        [McpServerTool(Name = "list_folders", ReadOnly = true, Title = "List content folders"),
         Description("List sub-folders of a content path.")]
        public static async Task<string> ListFolders(UnrealConnection unreal, string? path = null, bool? recursive = null, CancellationToken ct = default) =>
            Results.Text(await unreal.CallAsync("list_folders", new Args { ["path"] = path, ["recursive"] = recursive }, ct: ct));

        /// <summary>
        /// references is forwarded as-is; whether dependencies and referencers are included when it
        /// is null is up to the editor.
        /// </summary>
        [McpServerTool(Name = "get_asset_info", ReadOnly = true, Title = "Asset info"),
         Description("Registry data for an asset (class, tags, file size) plus dependencies and referencers.")]
        public static async Task<string> GetAssetInfo(UnrealConnection unreal, string asset, bool? references = null,
            CancellationToken ct = default) =>
            Results.Text(await unreal.CallAsync("get_asset_info", new Args { ["asset"] = asset, ["references"] = references }, ct: ct));

        /// <summary>
        /// The only tool here that returns AIContent instead of a string, so the client receives a
        /// viewable image plus a short caption.
        /// </summary>
        [McpServerTool(Name = "asset_thumbnail", ReadOnly = true, Title = "Asset thumbnail"),
         Description("Render an asset's thumbnail (mesh, material, material instance, texture, Blueprint, Niagara system, animation...) as an image so you can see it, the way the Content Browser draws it. Waits for pending shader compilation first so materials are not grey.")]
        public static async Task<IEnumerable<Microsoft.Extensions.AI.AIContent>> AssetThumbnail(
            UnrealConnection unreal, [Description("Asset path, e.g. /Game/Meshes/SM_Rock")] string asset,
            [Description("Square size in pixels, 32-1024 (default 256)")] int? size = null,
            [Description("'png' (default) or 'jpeg'")] string? format = null,
            [Description("Also save to this file path (inside the project)")] string? saveTo = null,
            CancellationToken ct = default)
        {
            // Five minutes, because the editor waits for pending shader compilation before
            // rendering, which can take far longer than an ordinary registry query.
            var info = await unreal.CallAsync("asset_thumbnail", new Args
            {
                ["asset"] = asset, ["size"] = size, ["format"] = format, ["save_to"] = saveTo
            }, timeout: TimeSpan.FromMinutes(5), ct: ct);
            // The caption is built from fields of the editor's reply: for class "StaticMesh",
            // asset "/Game/Meshes/SM_Rock" and cached true it reads "StaticMesh
            // /Game/Meshes/SM_Rock, saved thumbnail"; if cached is missing or false the suffix is
            // dropped, and a null reply leaves a caption of one space.
            return Results.ImageWithCaption(info, $"{info?["class"]} {info?["asset"]}{(info?["cached"]?.GetValue<bool>() == true ? ", saved thumbnail" : "")}");
        }

        /// <summary>
        /// Only factoryProperties and properties go through Results.Flexible, since they arrive as
        /// arbitrary JSON; the scalar arguments are sent unchanged.
        /// </summary>
        [McpServerTool(Name = "create_asset", Destructive = true, Title = "Create asset"),
         Description("Create an asset of any class (DataTable, Material, MaterialInstanceConstant, CurveFloat, SoundCue, NiagaraSystem...). Optionally through a UFactory with factoryProperties, e.g. factory='MaterialInstanceConstantFactoryNew', factoryProperties={InitialParent:'/Game/Materials/M_Toon'}. properties are set on the new asset.")]
        public static async Task<string> CreateAsset(UnrealConnection unreal, string path, string @class,
            string? factory = null, JsonElement? factoryProperties = null, JsonElement? properties = null,
            bool? save = null, CancellationToken ct = default) =>
            Results.Text(await unreal.CallAsync("create_asset", new Args
            {
                ["path"] = path, ["class"] = @class, ["factory"] = factory,
                ["factory_properties"] = Results.Flexible(factoryProperties),
                ["properties"] = Results.Flexible(properties), ["save"] = save
            }, ct: ct));

        /// <summary>
        /// typefaces is forwarded as the dictionary itself; the editor treats the first entry as
        /// the canvas default, and legacy_size sets its point size.
        /// </summary>
        [McpServerTool(Name = "create_font", Destructive = true, Title = "Create font"),
         Description("Create or update a runtime composite Font (for UMG, Slate and canvas text) from FontFace assets imported from .ttf/.otf files. typefaces maps typeface names to FontFace paths in order, e.g. {\"Regular\": \"/Game/UI/Fonts/MyFont-Regular\", \"Bold\": \"/Game/UI/Fonts/MyFont-Bold\"}; the first is the default for canvas text, at legacySize points (default 24). Python cannot build composite fonts.")]
        public static async Task<string> CreateFont(UnrealConnection unreal, string path,
            Dictionary<string, string> typefaces, int? legacySize = null, bool? save = null,
            CancellationToken ct = default) =>
            Results.Text(await unreal.CallAsync("create_font", new Args
            {
                ["path"] = path, ["typefaces"] = typefaces, ["legacy_size"] = legacySize, ["save"] = save
            }, ct: ct));

        /// <summary>
        /// Uses the default timeout; newPath is sent as "new_path".
        /// </summary>
        [McpServerTool(Name = "duplicate_asset", Destructive = true, Title = "Duplicate asset"),
         Description("Duplicate an asset to a new path.")]
        public static async Task<string> DuplicateAsset(UnrealConnection unreal, string asset, string newPath, CancellationToken ct) =>
            Results.Text(await unreal.CallAsync("duplicate_asset", new Args { ["asset"] = asset, ["new_path"] = newPath }, ct: ct));

        /// <summary>
        /// Five minutes, because renaming also rewrites every referencing asset, which grows with
        /// the size of the project.
        /// </summary>
        [McpServerTool(Name = "rename_asset", Destructive = true, Title = "Rename/move asset"),
         Description("Rename or move an asset, fixing up referencers.")]
        public static async Task<string> RenameAsset(UnrealConnection unreal, string asset, string newPath, CancellationToken ct) =>
            Results.Text(await unreal.CallAsync("rename_asset", new Args { ["asset"] = asset, ["new_path"] = newPath }, timeout: TimeSpan.FromMinutes(5), ct: ct));

        /// <summary>
        /// A successful call can still leave assets undeleted; the editor reports them in the
        /// result's failed list, which is passed back as text without inspection. force is the only
        /// switch that lets referenced assets go.
        /// </summary>
        [McpServerTool(Name = "delete_assets", Destructive = true, Title = "Delete assets"),
         Description("Delete assets. Refuses referenced assets (lists the referencers) unless force=true, which nulls those references. Check failed in the result: it lists assets that could not be deleted, with the reason.")]
        public static async Task<string> DeleteAssets(UnrealConnection unreal, string[] assets, bool? force = null,
            CancellationToken ct = default) =>
            Results.Text(await unreal.CallAsync("delete_assets", new Args { ["assets"] = assets, ["force"] = force }, timeout: TimeSpan.FromMinutes(5), ct: ct));

        /// <summary>
        /// Not marked Destructive, though it writes packages to disk; onlyDirty goes out as
        /// "only_dirty" so unchanged packages can be skipped.
        /// </summary>
        [McpServerTool(Name = "save_asset", Title = "Save assets"),
         Description("Save the packages of the given assets to disk.")]
        public static async Task<string> SaveAsset(UnrealConnection unreal, string[] assets, bool? onlyDirty = null,
            CancellationToken ct = default) =>
            Results.Text(await unreal.CallAsync("save_asset", new Args { ["assets"] = assets, ["only_dirty"] = onlyDirty },
                timeout: TimeSpan.FromMinutes(5), ct: ct));

        /// <summary>
        /// Ten minutes, since large FBX or glTF imports can take a long time. options is free-form
        /// JSON set on the import options object, and optionsClass names a different options class
        /// when the default is not wanted.
        /// </summary>
        [McpServerTool(Name = "import_asset", Destructive = true, Title = "Import file"),
         Description("Import a file (FBX from Blender, PNG, WAV, glTF...) into a content folder with no dialogs. FBX options go on the FbxImportUI, e.g. options={bImportMaterials:false, bImportTextures:false, 'StaticMeshImportData.bCombineMeshes':true, 'StaticMeshImportData.bGenerateLightmapUVs':true, MeshTypeToImport:'FBXIT_StaticMesh', bAutomatedImportShouldDetectType:false}.")]
        public static async Task<string> ImportAsset(UnrealConnection unreal, string file, string destination,
            string? name = null, bool? replaceExisting = null, bool? save = null,
            string? optionsClass = null, JsonElement? options = null, CancellationToken ct = default) =>
            Results.Text(await unreal.CallAsync("import_asset", new Args
            {
                ["file"] = file, ["destination"] = destination, ["name"] = name,
                ["replace_existing"] = replaceExisting, ["save"] = save,
                ["options_class"] = optionsClass, ["options"] = Results.Flexible(options)
            }, timeout: TimeSpan.FromMinutes(10), ct: ct));

        /// <summary>
        /// Ten minutes, matching import; the editor picks the exporter from the extension of file,
        /// so the path must carry one it recognises.
        /// </summary>
        [McpServerTool(Name = "export_asset", Title = "Export asset"),
         Description("Export an asset to a file; the extension chooses the exporter (.fbx meshes, .png/.tga textures, .t3d generic).")]
        public static async Task<string> ExportAsset(UnrealConnection unreal, string asset, string file, CancellationToken ct) =>
            Results.Text(await unreal.CallAsync("export_asset", new Args { ["asset"] = asset, ["file"] = file },
                timeout: TimeSpan.FromMinutes(10), ct: ct));

        /// <summary>
        /// Uses the default timeout; the path is a content path, not a file system path.
        /// </summary>
        [McpServerTool(Name = "create_folder", Title = "Create content folder"),
         Description("Create a content folder, e.g. /Game/Blueprints/AI.")]
        public static async Task<string> CreateFolder(UnrealConnection unreal, string path, CancellationToken ct) =>
            Results.Text(await unreal.CallAsync("create_folder", new Args { ["path"] = path }, ct: ct));

        /// <summary>
        /// Marked Destructive because reloading throws away any unsaved edits to the asset.
        /// </summary>
        [McpServerTool(Name = "reload_asset", Destructive = true, Title = "Reload asset"),
         Description("Reload an asset from disk, discarding unsaved changes.")]
        public static async Task<string> ReloadAsset(UnrealConnection unreal, string asset, CancellationToken ct) =>
            Results.Text(await unreal.CallAsync("reload_asset", new Args { ["asset"] = asset }, ct: ct));
    }
}
