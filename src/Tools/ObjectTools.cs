/*
 * Exposes Unreal editor reflection, actor and level operations as MCP tools. Each tool is a
 * one-expression method that puts its arguments into a dictionary with snake_case keys. It sends
 * that dictionary through UnrealConnection.CallAsync under a command name equal to the tool name,
 * then hands the reply to Results.Text. Optional JsonElement inputs go through Results.Flexible
 * first. No method validates input or fills in a default, so omitted optionals travel as null
 * entries and the defaults named in the descriptions are not applied here. The tools share no
 * state besides the injected connection, and three of them pass their own timeout.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Server;
using UnrealMcp.Server.Bridge;

namespace UnrealMcp.Server.Tools;

/// <summary>Generic reflection and actor tools.</summary>
[McpServerToolType]
public static class ObjectTools
{
    /// <summary>
    /// All five lookup options are forwarded unchanged, and editableOnly and includeComponents
    /// become editable_only and include_components. properties is sent as the string array itself,
    /// not through Results.Flexible. A null world is forwarded as null, so the 'editor' default in
    /// the description is not chosen here.
    /// </summary>
    [McpServerTool(Name = "get_object", ReadOnly = true, Title = "Read object properties"),
     Description("Read an object's properties as JSON. object = asset path, actor label, class name, 'cdo:ClassName', or 'world' / 'worldsettings' / 'gamemode' / 'player' / 'pawn' (PIE). Use properties to limit output.")]
    public static async Task<string> GetObject(UnrealConnection unreal,
        string @object,
        [Description("Only these property names")] string[]? properties = null,
        [Description("Only editable/Blueprint-visible properties (default true)")] bool? editableOnly = null,
        [Description("For actors: include component list")] bool? includeComponents = null,
        [Description("'editor' (default) or 'pie'")] string? world = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("get_object", new()
        {
            ["object"] = @object, ["properties"] = properties, ["editable_only"] = editableOnly,
            ["include_components"] = includeComponents, ["world"] = world
        }, ct: ct));

    /// <summary>
    /// Only the two required strings are sent. Unlike set_property, no world key is included, so
    /// this tool gives the command no way to pick the PIE world. The dotted path, such as
    /// 'Tags[0]', is passed through verbatim without being parsed here.
    /// </summary>
    [McpServerTool(Name = "get_property", ReadOnly = true, Title = "Read one property"),
     Description("Read one property by dotted path, e.g. 'StaticMeshComponent.StaticMesh', 'RootComponent.RelativeLocation', 'Tags[0]'.")]
    public static async Task<string> GetProperty(UnrealConnection unreal, string @object, string property, CancellationToken ct)
        => Results.Text(await unreal.CallAsync("get_property", new() { ["object"] = @object, ["property"] = property }, ct: ct));

    /// <summary>
    /// value is a required JsonElement forwarded raw, without Results.Flexible, so whatever JSON
    /// shape the client sent (object, array, string or number) reaches the command as it is. The
    /// value formats listed in the description are interpreted by the command, not by this method.
    /// </summary>
    [McpServerTool(Name = "set_property", Destructive = true, Title = "Set property"),
     Description("Set any UPROPERTY by dotted path with proper editor notifications (undoable). Values: numbers/strings/bools, enums by name, objects by path or actor label, vectors {x,y,z} or [x,y,z], rotators {pitch,yaw,roll}, colors [r,g,b,a] or '#RRGGBB', structs as objects.")]
    public static async Task<string> SetProperty(UnrealConnection unreal,
        string @object, string property, JsonElement value, [Description("'editor' (default) or 'pie'")] string? world = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("set_property", new() { ["object"] = @object, ["property"] = property, ["value"] = value, ["world"] = world }, ct: ct));

    /// <summary>
    /// values should be a JSON object that maps property paths to values, for example {"Intensity":
    /// 5000, "LightColor": "#FF0000"}. It is sent raw and is not checked to be an object. A null
    /// stopOnError is forwarded as null under stop_on_error.
    /// </summary>
    [McpServerTool(Name = "set_properties", Destructive = true, Title = "Set several properties"),
     Description("Set several properties on one object in a single undo step: values = {propertyPath: value}.")]
    public static async Task<string> SetProperties(UnrealConnection unreal,
        string @object, JsonElement values, bool? stopOnError = null, [Description("'editor' (default) or 'pie'")] string? world = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("set_properties", new() { ["object"] = @object, ["values"] = values, ["stop_on_error"] = stopOnError, ["world"] = world }, ct: ct));

    /// <summary>
    /// args may be omitted and is routed through Results.Flexible, so a name-to-value object and a
    /// positional array both travel through the same path. This call passes an explicit five-minute
    /// timeout. Tools that pass none rely on whatever CallAsync uses by default.
    /// </summary>
    [McpServerTool(Name = "call_function", Destructive = true, Title = "Call UFunction"),
     Description("Call any UFunction (BlueprintCallable, exec, native UFUNCTION) on an object or class. Static libraries: object='KismetSystemLibrary' / 'GameplayStatics'. args as {name: value} or positional array. Returns the return value and out params. Use describe_class(functions=true) to discover signatures.")]
    public static async Task<string> CallFunction(UnrealConnection unreal,
        string @object, string function, JsonElement? args = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("call_function", new()
        {
            ["object"] = @object, ["function"] = function, ["args"] = Results.Flexible(args)
        }, timeout: TimeSpan.FromMinutes(5), ct: ct));

    [McpServerTool(Name = "describe_class", ReadOnly = true, Title = "Describe class"),
     Description("Describe a class or struct: parents, properties (type/flags/category), and optionally functions with parameters. filter narrows by name.")]
    public static async Task<string> DescribeClass(UnrealConnection unreal,
        string @class, bool? properties = null, bool? functions = null, bool? includeInherited = null,
        bool? blueprintCallableOnly = null, string? filter = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("describe_class", new()
        {
            ["class"] = @class, ["properties"] = properties, ["functions"] = functions,
            ["include_inherited"] = includeInherited, ["blueprint_callable_only"] = blueprintCallableOnly,
            ["filter"] = filter
        }, ct: ct));

    /// <summary>
    /// query is sent as a single string, so the split into words for the all-words match happens on
    /// the receiving side. A null limit is forwarded as null, and the 40-result cap from its
    /// description is not applied here.
    /// </summary>
    [McpServerTool(Name = "find_functions", ReadOnly = true, Title = "Find functions"),
     Description("Search Blueprint-callable functions by keyword across every loaded function library (KismetSystemLibrary, MaterialEditingLibrary, EditorAssetLibrary, NiagaraFunctionLibrary...). Returns signatures and how to call static ones with call_function. All words in query must match. Use before bp_add_node / call_function / exec_python.")]
    public static async Task<string> FindFunctions(UnrealConnection unreal,
        [Description("Keywords, e.g. 'material connect' or 'spawn system'")] string query,
        [Description("Only search this class (any class, not just libraries)")] string? @class = null,
        [Description("Also search member functions of every native class (default false)")] bool? includeMembers = null,
        [Description("Max results (default 40)")] int? limit = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("find_functions", new()
            { ["query"] = query, ["class"] = @class, ["include_members"] = includeMembers, ["limit"] = limit }, ct: ct));

    /// <summary>
    /// Every parameter is optional. A call with none sends five null entries, and parent, which the
    /// description says defaults to Object, is resolved by the command.
    /// </summary>
    [McpServerTool(Name = "find_classes", ReadOnly = true, Title = "Find classes"),
     Description("Find classes deriving from a parent (default Object), filtered by name; includes loaded Blueprint classes.")]
    public static async Task<string> FindClasses(UnrealConnection unreal,
        string? parent = null, string? nameContains = null, bool? includeAbstract = null,
        bool? nativeOnly = null, int? max = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("find_classes", new()
        {
            ["parent"] = parent, ["name_contains"] = nameContains, ["include_abstract"] = includeAbstract,
            ["native_only"] = nativeOnly, ["max"] = max
        }, ct: ct));

    /// <summary>
    /// This world parameter also documents 'auto' alongside 'editor' and 'pie'. The string is
    /// forwarded unchecked, so any other value reaches the command exactly as typed.
    /// </summary>
    [McpServerTool(Name = "find_actors", ReadOnly = true, Title = "Find actors"),
     Description("Find actors in the editor world (or PIE world with world='pie') by class, label substring or tag.")]
    public static async Task<string> FindActors(UnrealConnection unreal,
        string? @class = null, string? nameContains = null, string? tag = null,
        [Description("'editor' (default), 'pie' or 'auto'")] string? world = null,
        bool? includeComponents = null, int? max = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("find_actors", new()
        {
            ["class"] = @class, ["name_contains"] = nameContains, ["tag"] = tag, ["world"] = world,
            ["include_components"] = includeComponents, ["max"] = max
        }, ct: ct));

    /// <summary>
    /// Here properties is a bool switch that asks for all editable properties, not a list of names
    /// as it is in get_object.
    /// </summary>
    [McpServerTool(Name = "get_actor", ReadOnly = true, Title = "Get actor"),
     Description("Details of one actor: transform, bounds, components, optionally all editable properties.")]
    public static async Task<string> GetActor(UnrealConnection unreal,
        string actor, bool? properties = null, string? world = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("get_actor", new() { ["actor"] = actor, ["properties"] = properties, ["world"] = world }, ct: ct));

    /// <summary>
    /// class and asset are both optional and neither is checked here, so a call with neither or
    /// with both reaches the command unchanged. The four JsonElement inputs pass through
    /// Results.Flexible, and snapToGround is sent as snap_to_ground.
    /// </summary>
    [McpServerTool(Name = "spawn_actor", Destructive = true, Title = "Spawn actor"),
     Description("Spawn an actor from a class ('PointLight', '/Game/Blueprints/BP_Zombie') or place an asset (static mesh, Blueprint, Niagara system...). Optional label, location {x,y,z}, rotation {pitch,yaw,roll}, scale, outliner folder, snapToGround, and properties to set.")]
    public static async Task<string> SpawnActor(UnrealConnection unreal,
        string? @class = null, string? asset = null, string? label = null,
        JsonElement? location = null, JsonElement? rotation = null, JsonElement? scale = null,
        string? folder = null, bool? snapToGround = null, JsonElement? properties = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("spawn_actor", new()
        {
            ["class"] = @class, ["asset"] = asset, ["label"] = label,
            ["location"] = Results.Flexible(location), ["rotation"] = Results.Flexible(rotation),
            ["scale"] = Results.Flexible(scale), ["folder"] = folder, ["snap_to_ground"] = snapToGround,
            ["properties"] = Results.Flexible(properties)
        }, ct: ct));

    /// <summary>
    /// The whole actors array goes out in one request rather than one call per actor. An empty
    /// array is sent as it is.
    /// </summary>
    [McpServerTool(Name = "destroy_actors", Destructive = true, Title = "Delete actors"),
     Description("Delete actors from the level.")]
    public static async Task<string> DestroyActors(UnrealConnection unreal, string[] actors, CancellationToken ct)
        => Results.Text(await unreal.CallAsync("destroy_actors", new() { ["actors"] = actors }, ct: ct));

    /// <summary>
    /// Each transform part is optional and goes through Results.Flexible, and null marks a part to
    /// leave unchanged. With relative=true the given parts are deltas: location {x:0,y:0,z:100}
    /// raises the actor by 100 instead of moving it to z=100.
    /// </summary>
    [McpServerTool(Name = "set_actor_transform", Destructive = true, Title = "Transform actor"),
     Description("Move/rotate/scale an actor; omitted parts stay unchanged. relative=true adds deltas.")]
    public static async Task<string> SetActorTransform(UnrealConnection unreal,
        string actor, JsonElement? location = null, JsonElement? rotation = null, JsonElement? scale = null,
        bool? relative = null, string? world = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("set_actor_transform", new()
        {
            ["actor"] = actor, ["location"] = Results.Flexible(location), ["rotation"] = Results.Flexible(rotation),
            ["scale"] = Results.Flexible(scale), ["relative"] = relative, ["world"] = world
        }, ct: ct));

    /// <summary>
    /// Changes the outliner label only. Both strings are required and are sent without trimming or
    /// checks.
    /// </summary>
    [McpServerTool(Name = "rename_actor", Destructive = true, Title = "Rename actor"),
     Description("Change an actor's outliner label.")]
    public static async Task<string> RenameActor(UnrealConnection unreal, string actor, string label, CancellationToken ct)
        => Results.Text(await unreal.CallAsync("rename_actor", new() { ["actor"] = actor, ["label"] = label }, ct: ct));

    /// <summary>
    /// folder is non-nullable, so moving an actor to the outliner root is expressed by passing an
    /// empty string rather than by leaving the argument out.
    /// </summary>
    [McpServerTool(Name = "set_actor_folder", Destructive = true, Title = "Set outliner folder"),
     Description("Move an actor into an outliner folder ('' = root).")]
    public static async Task<string> SetActorFolder(UnrealConnection unreal, string actor, string folder, CancellationToken ct)
        => Results.Text(await unreal.CallAsync("set_actor_folder", new() { ["actor"] = actor, ["folder"] = folder }, ct: ct));

    /// <summary>
    /// parent also acts as the mode switch: leaving it null sends a null parent entry, which the
    /// description defines as detach. socket and keepWorld (sent as keep_world) travel along either
    /// way.
    /// </summary>
    [McpServerTool(Name = "attach_actor", Destructive = true, Title = "Attach actor"),
     Description("Attach an actor to a parent (optionally at a socket) or detach when parent is omitted.")]
    public static async Task<string> AttachActor(UnrealConnection unreal,
        string actor, string? parent = null, string? socket = null, bool? keepWorld = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("attach_actor", new()
        {
            ["actor"] = actor, ["parent"] = parent, ["socket"] = socket, ["keep_world"] = keepWorld
        }, ct: ct));

    /// <summary>
    /// attachTo goes out as attach_to and relativeTransform as relative_transform.
    /// relativeTransform and properties pass through Results.Flexible, while class and actor are
    /// required plain strings.
    /// </summary>
    [McpServerTool(Name = "add_component", Destructive = true, Title = "Add component to actor"),
     Description("Add a component instance to a level actor (PointLightComponent, StaticMeshComponent, AudioComponent...) with optional parent, relative transform and properties.")]
    public static async Task<string> AddComponent(UnrealConnection unreal,
        string actor, string @class, string? name = null, string? attachTo = null,
        JsonElement? relativeTransform = null, JsonElement? properties = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("add_component", new()
        {
            ["actor"] = actor, ["class"] = @class, ["name"] = name, ["attach_to"] = attachTo,
            ["relative_transform"] = Results.Flexible(relativeTransform), ["properties"] = Results.Flexible(properties)
        }, ct: ct));

    /// <summary>
    /// component names an instance component on the given actor, and both names are required
    /// strings sent as they are.
    /// </summary>
    [McpServerTool(Name = "remove_component", Destructive = true, Title = "Remove component"),
     Description("Remove an instance component from a level actor.")]
    public static async Task<string> RemoveComponent(UnrealConnection unreal, string actor, string component, CancellationToken ct)
        => Results.Text(await unreal.CallAsync("remove_component", new() { ["actor"] = actor, ["component"] = component }, ct: ct));

    /// <summary>
    /// This is the only tool that calls CallAsync without an argument dictionary, because the
    /// command takes no inputs.
    /// </summary>
    [McpServerTool(Name = "get_current_level", ReadOnly = true, Title = "Current level"),
     Description("Path of the loaded level, streaming sub-levels, game mode override.")]
    public static async Task<string> GetCurrentLevel(UnrealConnection unreal, CancellationToken ct)
        => Results.Text(await unreal.CallAsync("get_current_level", ct: ct));

    /// <summary>
    /// This tool carries the longest timeout, ten minutes, which covers saving the current level as
    /// well as loading the new one. A null saveCurrent keeps the save-first behaviour, while false
    /// makes the command fail when there are unsaved changes.
    /// </summary>
    [McpServerTool(Name = "load_level", Destructive = true, Title = "Load level"),
     Description("Open a level in the editor. Saves unsaved changes first; with saveCurrent=false it fails if the current level has unsaved changes.")]
    public static async Task<string> LoadLevel(UnrealConnection unreal, string level, bool? saveCurrent = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("load_level", new() { ["level"] = level, ["save_current"] = saveCurrent },
            timeout: TimeSpan.FromMinutes(10), ct: ct));

    /// <summary>
    /// Every input is optional. With none of them, the description says an empty level is created
    /// and not saved. It shares the five-minute timeout used by call_function.
    /// </summary>
    [McpServerTool(Name = "new_level", Destructive = true, Title = "New level"),
     Description("Create a new empty level (or from a template level) and optionally save it to saveAs (e.g. /Game/Maps/Test).")]
    public static async Task<string> NewLevel(UnrealConnection unreal,
        string? saveAs = null, string? template = null,
        [Description("Save the current level's unsaved changes first (default true); false fails if it has unsaved changes")] bool? saveCurrent = null,
        CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("new_level", new() { ["save_as"] = saveAs, ["template"] = template, ["save_current"] = saveCurrent },
            timeout: TimeSpan.FromMinutes(5), ct: ct));

    /// <summary>
    /// start and end are required and sent raw, without Results.Flexible, unlike the optional
    /// vectors of the actor tools. A null channel leaves the choice of trace channel to the
    /// command.
    /// </summary>
    [McpServerTool(Name = "trace_line", ReadOnly = true, Title = "Line trace"),
     Description("Line trace in the world; returns the first hit actor/component/location/normal.")]
    public static async Task<string> TraceLine(UnrealConnection unreal, JsonElement start, JsonElement end,
        string? channel = null, string? world = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("trace_line", new() { ["start"] = start, ["end"] = end, ["channel"] = channel, ["world"] = world }, ct: ct));
}
