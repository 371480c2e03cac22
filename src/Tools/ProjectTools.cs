/*
 * Exposes Unreal project configuration as MCP tools: settings classes, raw INI values, plugins,
 * Enhanced Input assets and key mappings, and widget blueprints. Each method is a
 * single-expression wrapper. It packs its parameters into an Args collection under snake_case
 * keys, awaits UnrealConnection.CallAsync with a command string that matches the tool name, and
 * passes the reply through Results.Text. The class declares no fields; the connection arrives with
 * each call and the cancellation token is forwarded to CallAsync. Optional JSON parameters go
 * through Results.Flexible before sending, while required JSON values are placed in Args
 * unchanged.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Server;
using UnrealMcp.Server.Bridge;

namespace UnrealMcp.Server.Tools;

/// <summary>
/// Project-level configuration: ini files, settings classes, plugins, widget blueprints.
/// </summary>
[McpServerToolType]
public static class ProjectTools
{
     /// <summary>
     /// ReadOnly and Destructive in these attributes are MCP tool annotations that clients read.
     /// The Name is kept separately from the command string passed to CallAsync, so renaming one
     /// does not rename the other. The filter key is assigned even when omitted, holding null.
     /// </summary>
     [McpServerTool(Name = "list_settings_classes", ReadOnly = true, Title = "List settings classes"), Description("List every Project/Editor Settings class (category, section, config file). Filter by substring.")]
    public static async Task<string> ListSettingsClasses(
        UnrealConnection unreal, string? filter = null, CancellationToken ct = default) =>
        Results.Text(await unreal.CallAsync("list_settings_classes", new Args { ["filter"] = filter }, ct: ct));

     [McpServerTool(Name = "get_settings", ReadOnly = true, Title = "Read project settings"), Description("Read project/editor settings. class: a path (/Script/Engine.RendererSettings), class name, or friendly name: maps, rendering, input, enhancedinput, collision, physics, navigation, packaging, project, gc, audio, network, pie, windows, ui.")]
    public static async Task<string> GetSettings(
        UnrealConnection unreal, string @class, string[]? properties = null, CancellationToken ct = default) =>
        Results.Text(await unreal.CallAsync("get_settings", new Args { ["class"] = @class, ["properties"] = properties }, ct: ct));

     /// <summary>
     /// values is a required JsonElement placed in Args directly, without Results.Flexible, so the
     /// object the caller supplies (for example GameDefaultMap mapped to a map path) reaches the
     /// command in the same JSON shape.
     /// </summary>
     [McpServerTool(Name = "set_settings", Destructive = true, Title = "Change project settings"), Description("Change project/editor settings and write them to Config/Default*.ini, exactly like the Project Settings window. values={property: value}, e.g. class='maps', values={GameDefaultMap:'/Game/Maps/MainMenu.MainMenu', GlobalDefaultGameMode:'/Game/BP_GameMode.BP_GameMode_C'}.")]
    public static async Task<string> SetSettings(
        UnrealConnection unreal, string @class, JsonElement values, CancellationToken ct) =>
        Results.Text(await unreal.CallAsync("set_settings", new Args { ["class"] = @class, ["values"] = values }, ct: ct));

     /// <summary>
     /// Omitting key forwards null, which the tool description defines as reading the whole
     /// section. The file argument is passed through untouched, whether it is a short name like
     /// Engine or an absolute path.
     /// </summary>
     [McpServerTool(Name = "get_ini", ReadOnly = true, Title = "Read INI"), Description("Read raw INI values. file: 'Engine', 'Game', 'Input', 'Editor', 'DefaultEngine' (project Config/) or an absolute path. Omit key for the whole section.")]
    public static async Task<string> GetIni(
        UnrealConnection unreal, string file, string section, string? key = null, CancellationToken ct = default) =>
        Results.Text(await unreal.CallAsync("get_ini", new Args { ["file"] = file, ["section"] = section, ["key"] = key }, ct: ct));

     /// <summary>
     /// Because value is a JsonElement, a JSON null from the caller arrives as an element whose
     /// ValueKind is Null rather than as a C# null. The description uses that null to mean removal
     /// of the key.
     /// </summary>
     [McpServerTool(Name = "set_ini", Destructive = true, Title = "Write INI"), Description("Write a raw INI value (arrays allowed; null removes the key) and flush to disk. Prefer set_settings for UPROPERTY-backed settings.")]
    public static async Task<string> SetIni(
        UnrealConnection unreal, string file, string section, string key, JsonElement value, CancellationToken ct) =>
        Results.Text(await unreal.CallAsync("set_ini", new Args { ["file"] = file, ["section"] = section, ["key"] = key, ["value"] = value }, ct: ct));

     /// <summary>
     /// enabledOnly is a nullable bool sent as enabled_only, so three states reach the command:
     /// true, false, or null when omitted.
     /// </summary>
     [McpServerTool(Name = "list_plugins", ReadOnly = true, Title = "List plugins"), Description("List plugins known to the engine with their enabled state.")]
    public static async Task<string> ListPlugins(
        UnrealConnection unreal, string? filter = null, bool? enabledOnly = null, CancellationToken ct = default) =>
        Results.Text(await unreal.CallAsync("list_plugins", new Args { ["filter"] = filter, ["enabled_only"] = enabledOnly }, ct: ct));

     /// <summary>
     /// Both arguments are required. No restart is triggered here; the description leaves it to the
     /// caller to run restart_editor afterwards.
     /// </summary>
     [McpServerTool(Name = "set_plugin_enabled", Destructive = true, Title = "Enable/disable plugin"), Description("Enable or disable a plugin in the .uproject; restart_editor afterwards.")]
    public static async Task<string> SetPluginEnabled(
        UnrealConnection unreal, string plugin, bool enabled, CancellationToken ct) =>
        Results.Text(await unreal.CallAsync("set_plugin_enabled", new Args { ["plugin"] = plugin, ["enabled"] = enabled }, ct: ct));

     /// <summary>
     /// Only path is required. triggers and modifiers may be class-name strings or {class,
     /// properties} objects, and both pass through Results.Flexible before being placed in Args;
     /// the remaining options go out under snake_case keys such as value_type and consume_input.
     /// </summary>
     [McpServerTool(Name = "create_input_action", Destructive = true, Title = "Create Input Action"), Description("Create an Enhanced Input action asset. valueType: Boolean (default), Axis1D, Axis2D, Axis3D. triggers/modifiers: class names ('Pressed', 'Hold', 'Negate', 'DeadZone') or {class, properties}.")]
    public static async Task<string> CreateInputAction(
        UnrealConnection unreal, string path, string? valueType = null, string? description = null,
        bool? consumeInput = null, JsonElement? triggers = null, JsonElement? modifiers = null, CancellationToken ct = default) =>
        Results.Text(await unreal.CallAsync("create_input_action", new Args
        {
            ["path"] = path, ["value_type"] = valueType, ["description"] = description,
            ["consume_input"] = consumeInput, ["triggers"] = Results.Flexible(triggers),
            ["modifiers"] = Results.Flexible(modifiers)
        }, ct: ct));

     /// <summary>
     /// Sends only the asset path and an optional description, and maps no keys. Mappings are added
     /// with add_key_mapping.
     /// </summary>
     [McpServerTool(Name = "create_input_mapping_context", Destructive = true, Title = "Create Input Mapping Context"), Description("Create an Enhanced Input mapping context asset.")]
    public static async Task<string> CreateInputMappingContext(
        UnrealConnection unreal, string path, string? description = null, CancellationToken ct = default) =>
        Results.Text(await unreal.CallAsync("create_input_mapping_context", new Args { ["path"] = path, ["description"] = description }, ct: ct));

     /// <summary>
     /// Modifiers come before triggers in this parameter list, the reverse of CreateInputAction.
     /// The Args keys are named explicitly, so that order has no effect on what is sent. key is a
     /// plain string such as SpaceBar, and list_input_keys reports the valid names.
     /// </summary>
     [McpServerTool(Name = "add_key_mapping", Destructive = true, Title = "Map key to action"), Description("Map a key to an action in a mapping context. Keys: W, SpaceBar, LeftMouseButton, Gamepad_FaceButton_Bottom (A), Gamepad_FaceButton_Right (B), Gamepad_LeftX/Y, Gamepad_RightTrigger, Gamepad_DPad_Up... (list_input_keys). modifiers e.g. ['Negate'], ['SwizzleAxis'] for a WASD 2D axis; triggers e.g. ['Pressed'], [{class:'InputTriggerHold', properties:{HoldTimeThreshold:0.5}}].")]
    public static async Task<string> AddKeyMapping(
        UnrealConnection unreal, string context, string action, string key,
        JsonElement? modifiers = null, JsonElement? triggers = null, CancellationToken ct = default) =>
        Results.Text(await unreal.CallAsync("add_key_mapping", new Args
        {
            ["context"] = context, ["action"] = action, ["key"] = key,
            ["modifiers"] = Results.Flexible(modifiers), ["triggers"] = Results.Flexible(triggers)
        }, ct: ct));

     /// <summary>
     /// index, action and key are all optional and are forwarded together. This method does not
     /// check that any of them is set, or that index and action are not both given.
     /// </summary>
     [McpServerTool(Name = "remove_key_mapping", Destructive = true, Title = "Remove key mapping"), Description("Remove a mapping by index, or all mappings of an action (optionally one key).")]
    public static async Task<string> RemoveKeyMapping(
        UnrealConnection unreal, string context, int? index = null, string? action = null,
        string? key = null, CancellationToken ct = default) =>
        Results.Text(await unreal.CallAsync("remove_key_mapping", new Args
        {
            ["context"] = context, ["index"] = index, ["action"] = action, ["key"] = key
        }, ct: ct));

     /// <summary>
     /// The context string is the only argument, and the mapping list comes back through
     /// Results.Text like every other tool here.
     /// </summary>
     [McpServerTool(Name = "get_input_mappings", ReadOnly = true, Title = "List key mappings"), Description("List the key mappings of a mapping context.")]
    public static async Task<string> GetInputMappings(
        UnrealConnection unreal, string context, CancellationToken ct) =>
        Results.Text(await unreal.CallAsync("get_input_mappings", new Args { ["context"] = context }, ct: ct));

     /// <summary>
     /// A null filter is forwarded as null; a value such as "Gamepad" is sent as the substring to
     /// match.
     /// </summary>
     [McpServerTool(Name = "list_input_keys", ReadOnly = true, Title = "List key names"), Description("List valid key names, filtered by substring (e.g. 'Gamepad').")]
    public static async Task<string> ListInputKeys(
        UnrealConnection unreal, string? filter = null, CancellationToken ct = default) =>
        Results.Text(await unreal.CallAsync("list_input_keys", new Args { ["filter"] = filter }, ct: ct));

     /// <summary>
     /// root is a string, so 'none' is sent as text and differs from omitting it, which forwards
     /// null. save is a nullable bool, so omitting it sends null rather than false.
     /// </summary>
     [McpServerTool(Name = "create_widget_blueprint", Destructive = true, Title = "Create Widget Blueprint"), Description("Create a UMG Widget Blueprint with a root panel (CanvasPanel default; or VerticalBox, Overlay, 'none').")]
    public static async Task<string> CreateWidgetBlueprint(
        UnrealConnection unreal, string path, string? parentClass = null, string? root = null,
        bool? save = null, CancellationToken ct = default) =>
        Results.Text(await unreal.CallAsync("create_widget_blueprint",
            new Args { ["path"] = path, ["parent_class"] = parentClass, ["root"] = root, ["save"] = save }, ct: ct));

     /// <summary>
     /// The C# parameter widgetBlueprint goes out under the key widget_blueprint, the same key that
     /// add_widget, remove_widget and set_widget_property use.
     /// </summary>
     [McpServerTool(Name = "get_widget_tree", ReadOnly = true, Title = "Widget tree"), Description("Dump the widget hierarchy of a Widget Blueprint (names, classes, canvas slot layout).")]
    public static async Task<string> GetWidgetTree(
        UnrealConnection unreal, string widgetBlueprint, CancellationToken ct) =>
        Results.Text(await unreal.CallAsync("get_widget_tree", new Args { ["widget_blueprint"] = widgetBlueprint }, ct: ct));

     [McpServerTool(Name = "add_widget", Destructive = true, Title = "Add widget"), Description("Add a widget (TextBlock, Button, Image, ProgressBar, VerticalBox, HorizontalBox, Border, SizeBox...) under a parent panel. properties on the widget ({Text:'Start', Font:{Size:32}}); slot on its slot - canvas: {Position:[100,50], Size:[300,80], Anchors:[0.5,0.5,0.5,0.5], Alignment:[0.5,0.5], AutoSize:true}; box: {HorizontalAlignment:'HAlign_Center', Padding:{Top:8}}.")]
    public static async Task<string> AddWidget(
        UnrealConnection unreal, string widgetBlueprint, string @class, string? name = null,
        string? parent = null, JsonElement? properties = null, JsonElement? slot = null,
        bool? isVariable = null, CancellationToken ct = default) =>
        Results.Text(await unreal.CallAsync("add_widget", new Args
        {
            ["widget_blueprint"] = widgetBlueprint, ["class"] = @class, ["name"] = name,
            ["parent"] = parent, ["properties"] = Results.Flexible(properties),
            ["slot"] = Results.Flexible(slot), ["is_variable"] = isVariable
        }, ct: ct));

     /// <summary>
     /// Both arguments are required. Per the description, the named widget's children are removed
     /// with it in this single call.
     /// </summary>
     [McpServerTool(Name = "remove_widget", Destructive = true, Title = "Remove widget"), Description("Remove a widget and its children from a Widget Blueprint.")]
    public static async Task<string> RemoveWidget(
        UnrealConnection unreal, string widgetBlueprint, string name, CancellationToken ct) =>
        Results.Text(await unreal.CallAsync("remove_widget", new Args { ["widget_blueprint"] = widgetBlueprint, ["name"] = name }, ct: ct));

     /// <summary>
     /// value is a required JsonElement sent without Results.Flexible, unlike the optional
     /// properties and slot in AddWidget. The nullable slot flag switches the target from the
     /// widget to its slot.
     /// </summary>
     [McpServerTool(Name = "set_widget_property", Destructive = true, Title = "Set widget property"), Description("Set a design-time property on a widget (or its slot with slot=true) inside a Widget Blueprint.")]
    public static async Task<string> SetWidgetProperty(
        UnrealConnection unreal, string widgetBlueprint, string name, string property,
        JsonElement value, bool? slot = null, CancellationToken ct = default) =>
        Results.Text(await unreal.CallAsync("set_widget_property", new Args
        {
            ["widget_blueprint"] = widgetBlueprint, ["name"] = name, ["property"] = property,
            ["value"] = value, ["slot"] = slot
        }, ct: ct));
}
