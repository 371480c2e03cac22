/*
 * Exposes Unreal Blueprint editing as MCP tools, each a thin static method that packs its
 * parameters into a snake_case argument map, sends it with a matching command name through
 * UnrealConnection.CallAsync, and wraps the reply with Results.Text. No state is kept between
 * calls, so any ordering comes from the editor's Blueprint model. The usual order is to create or
 * read a Blueprint, add members and nodes using the node ids returned by earlier calls, then call
 * bp_compile. Optional JSON arguments pass through Results.Flexible before sending, while required
 * JSON values are sent as given.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Server;
using UnrealMcp.Server.Bridge;

namespace UnrealMcp.Server.Tools;

/// <summary>
/// McpServerToolType lets the ModelContextProtocol server find this class, and each McpServerTool
/// method inside it becomes a tool. The Name in the attribute is what clients call, and the first
/// string passed to CallAsync is the bridge command. These are separate literals that happen to
/// match in every method here, so renaming a tool means changing both on purpose.
/// </summary>
[McpServerToolType]
public static class BlueprintTools
{
    /// <summary>
    /// Destructive, ReadOnly and Title are hints sent to MCP clients, and the Description strings
    /// become the tool and parameter text a client reads. The UnrealConnection and
    /// CancellationToken parameters are bound by the server and are not caller inputs. The
    /// Description is the only place accepted parent-class forms are listed, because parentClass is
    /// forwarded as-is.
    /// </summary>
    [McpServerTool(Name = "create_blueprint", Destructive = true, Title = "Create Blueprint"),
     Description("Create a Blueprint asset from a parent class (C++ class like 'Character' or '/Script/DroneCommander.ADroneBase', or another Blueprint).")]
    public static async Task<string> CreateBlueprint(UnrealConnection unreal, [Description("Asset path, e.g. /Game/Blueprints/BP_Turret")] string path,
        [Description("Parent class (default Actor)")] string? parentClass = null, bool? save = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("create_blueprint", new() { ["path"] = path, ["parent_class"] = parentClass, ["save"] = save }, ct: ct));

    /// <summary>
    /// Read-only tool, and the main source of names used by the other tools. Its ct has no default
    /// because no optional parameter comes before it. C# only requires a default when optional
    /// parameters precede it.
    /// </summary>
    [McpServerTool(Name = "get_blueprint", ReadOnly = true, Title = "Blueprint overview"),
     Description("Overview of a Blueprint: parent, variables, functions (with signatures), graphs, event nodes, components, interfaces, compile status.")]
    public static async Task<string> GetBlueprint(UnrealConnection unreal, string blueprint, CancellationToken ct)
        => Results.Text(await unreal.CallAsync("get_blueprint", new() { ["blueprint"] = blueprint }, ct: ct));

    [McpServerTool(Name = "bp_add_variable", Destructive = true, Title = "Add Blueprint variable"),
     Description("Add a member variable. type: bool|byte|int|int64|float|double|string|name|text|vector|rotator|transform|linearcolor|object:<Class>|class:<Class>|softobject:<Class>|struct:<Struct>|enum:<Enum>, with [] for arrays (e.g. 'Actor[]', 'object:StaticMesh').")]
    public static async Task<string> BpAddVariable(UnrealConnection unreal, string blueprint, string name, string type,
        JsonElement? @default = null, string? category = null, bool? instanceEditable = null, bool? exposeOnSpawn = null,
        bool? readOnly = null, bool? replicated = null, string? tooltip = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("bp_add_variable", new() { ["blueprint"] = blueprint, ["name"] = name, ["type"] = type,
            ["default"] = Results.Flexible(@default), ["category"] = category, ["instance_editable"] = instanceEditable,
            ["expose_on_spawn"] = exposeOnSpawn, ["read_only"] = readOnly, ["replicated"] = replicated, ["tooltip"] = tooltip }, ct: ct));

    /// <summary>
    /// Requires only the Blueprint and the variable name, so no optional parameters appear and ct
    /// needs no default.
    /// </summary>
    [McpServerTool(Name = "bp_remove_variable", Destructive = true, Title = "Remove Blueprint variable"),
     Description("Remove a member variable and its nodes.")]
    public static async Task<string> BpRemoveVariable(UnrealConnection unreal, string blueprint, string name, CancellationToken ct)
        => Results.Text(await unreal.CallAsync("bp_remove_variable", new() { ["blueprint"] = blueprint, ["name"] = name }, ct: ct));

    /// <summary>
    /// Sends the old name under "name" and the replacement under "new_name". The argument order is
    /// fixed by the method signature, not by the dictionary order.
    /// </summary>
    [McpServerTool(Name = "bp_rename_variable", Destructive = true, Title = "Rename Blueprint variable"),
     Description("Rename a member variable, updating all references.")]
    public static async Task<string> BpRenameVariable(UnrealConnection unreal, string blueprint, string name, string newName, CancellationToken ct)
        => Results.Text(await unreal.CallAsync("bp_rename_variable", new() { ["blueprint"] = blueprint, ["name"] = name, ["new_name"] = newName }, ct: ct));

    /// <summary>
    /// value is a required JsonElement and is sent without Results.Flexible, unlike the optional
    /// JSON arguments elsewhere in this class. The property string is forwarded unparsed, so the
    /// 'ComponentName.Property' form is handled entirely by the receiving command.
    /// </summary>
    [McpServerTool(Name = "bp_set_default", Destructive = true, Title = "Set Blueprint default"),
     Description("Set a class-default value on a Blueprint: a variable default, an inherited property (bReplicates, AutoPossessPlayer...), or a component default via 'ComponentName.Property'.")]
    public static async Task<string> BpSetDefault(UnrealConnection unreal, string blueprint, string property, JsonElement value, CancellationToken ct)
        => Results.Text(await unreal.CallAsync("bp_set_default", new() { ["blueprint"] = blueprint, ["property"] = property, ["value"] = value }, ct: ct));

    /// <summary>
    /// inputs and outputs are each passed through Results.Flexible on their own. The reply carries
    /// the entry and result node ids that later bp_connect calls need, so callers must keep it.
    /// </summary>
    [McpServerTool(Name = "bp_add_function", Destructive = true, Title = "Add Blueprint function"),
     Description("Add a function graph with typed inputs/outputs ([{name, type}]). Returns graph name plus entry/result node ids to wire logic between.")]
    public static async Task<string> BpAddFunction(UnrealConnection unreal, string blueprint, string name, JsonElement? inputs = null,
        JsonElement? outputs = null, bool? pure = null, string? category = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("bp_add_function", new() { ["blueprint"] = blueprint, ["name"] = name,
            ["inputs"] = Results.Flexible(inputs), ["outputs"] = Results.Flexible(outputs), ["pure"] = pure, ["category"] = category }, ct: ct));

    /// <summary>
    /// Takes a graph name such as the one returned by bp_add_function.
    /// </summary>
    [McpServerTool(Name = "bp_remove_graph", Destructive = true, Title = "Remove Blueprint graph"),
     Description("Delete a function or macro graph.")]
    public static async Task<string> BpRemoveGraph(UnrealConnection unreal, string blueprint, string graph, CancellationToken ct)
        => Results.Text(await unreal.CallAsync("bp_remove_graph", new() { ["blueprint"] = blueprint, ["graph"] = graph }, ct: ct));

    /// <summary>
    /// The Description states that a repeated call returns the existing node, so this tool can be
    /// called again without creating duplicates. x and y are nullable doubles and are forwarded as
    /// null when omitted.
    /// </summary>
    [McpServerTool(Name = "bp_add_event", Destructive = true, Title = "Add event node"),
     Description("Add an overridable event node: BeginPlay, Tick, EndPlay, ActorBeginOverlap, Hit, AnyDamage, Possessed, or any BlueprintImplementableEvent/NativeEvent of the parent. Returns the existing node if already present.")]
    public static async Task<string> BpAddEvent(UnrealConnection unreal, string blueprint, string @event, string? graph = null, double? x = null, double? y = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("bp_add_event", new() { ["blueprint"] = blueprint, ["event"] = @event, ["graph"] = graph, ["x"] = x, ["y"] = y }, ct: ct));

    [McpServerTool(Name = "bp_add_custom_event", Destructive = true, Title = "Add custom event"),
     Description("Add a Custom Event with optional parameters [{name, type}]; replicates='multicast'|'server'|'client' makes it an RPC.")]
    public static async Task<string> BpAddCustomEvent(UnrealConnection unreal, string blueprint, string name, JsonElement? @params = null,
        string? graph = null, string? replicates = null, bool? reliable = null, double? x = null, double? y = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("bp_add_custom_event", new() { ["blueprint"] = blueprint, ["name"] = name, ["params"] = Results.Flexible(@params),
            ["graph"] = graph, ["replicates"] = replicates, ["reliable"] = reliable, ["x"] = x, ["y"] = y }, ct: ct));

    [McpServerTool(Name = "bp_add_interface", Destructive = true, Title = "Implement interface"),
     Description("Make the Blueprint implement an interface.")]
    public static async Task<string> BpAddInterface(UnrealConnection unreal, string blueprint, string @interface, CancellationToken ct)
        => Results.Text(await unreal.CallAsync("bp_add_interface", new() { ["blueprint"] = blueprint, ["interface"] = @interface }, ct: ct));

    [McpServerTool(Name = "bp_add_component", Destructive = true, Title = "Add Blueprint component"),
     Description("Add a component to the Blueprint's hierarchy (StaticMeshComponent, SphereComponent, CameraComponent, SpringArmComponent, NiagaraComponent...). properties go on the template: {StaticMesh:'/Game/SM_Cube', RelativeLocation:[0,0,50], SphereRadius:120}.")]
    public static async Task<string> BpAddComponent(UnrealConnection unreal, string blueprint, string @class, string? name = null,
        string? parent = null, string? socket = null, JsonElement? properties = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("bp_add_component", new() { ["blueprint"] = blueprint, ["class"] = @class, ["name"] = name,
            ["parent"] = parent, ["socket"] = socket, ["properties"] = Results.Flexible(properties) }, ct: ct));

    /// <summary>
    /// Identifies the component by the name it was given or reported under, not by its class.
    /// </summary>
    [McpServerTool(Name = "bp_remove_component", Destructive = true, Title = "Remove Blueprint component"),
     Description("Remove a component from the Blueprint hierarchy.")]
    public static async Task<string> BpRemoveComponent(UnrealConnection unreal, string blueprint, string name, CancellationToken ct)
        => Results.Text(await unreal.CallAsync("bp_remove_component", new() { ["blueprint"] = blueprint, ["name"] = name }, ct: ct));

    /// <summary>
    /// Read-only. The ids and pin names in its reply are the handles bp_connect, bp_disconnect,
    /// bp_set_pin_default, bp_remove_node and bp_set_node take as node and pin.
    /// </summary>
    [McpServerTool(Name = "bp_get_graph", ReadOnly = true, Title = "Read Blueprint graph"),
     Description("Dump a graph (default EventGraph): nodes with ids, titles, positions and pins (type, default, links). Use the ids/pin names with bp_connect and bp_set_pin_default.")]
    public static async Task<string> BpGetGraph(UnrealConnection unreal, string blueprint, string? graph = null, bool? pins = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("bp_get_graph", new() { ["blueprint"] = blueprint, ["graph"] = graph, ["pins"] = pins }, ct: ct));

    /// <summary>
    /// Every selector field (function, class, variable, struct, enum, name, text, nodeClass) is
    /// forwarded regardless of type. The pairing of each type with the field it reads exists only
    /// in the Description text. Both properties and pinDefaults go through Results.Flexible, and
    /// nodeClass goes out as node_class.
    /// </summary>
    [McpServerTool(Name = "bp_add_node", Destructive = true, Title = "Add graph node"),
     Description("Place a node. type: call_function (function='PrintString' or 'KismetSystemLibrary.PrintString'), variable_get/variable_set (variable), branch, sequence, self, cast (class), spawn_actor, make_struct/break_struct (struct), make_array, select, switch_enum (enum), macro (name: ForEachLoop, ForLoop, Gate, DoOnce, FlipFlop, IsValid...), comment (text), or class (nodeClass e.g. K2Node_EnhancedInputAction with properties {InputAction:'/Game/Input/IA_Fire'}). pinDefaults sets input defaults right away. Returns the node with its pins.")]
    public static async Task<string> BpAddNode(UnrealConnection unreal, string blueprint, string type, string? graph = null,
        string? function = null, string? @class = null, string? variable = null, string? @struct = null, string? @enum = null,
        string? name = null, string? text = null, string? nodeClass = null, JsonElement? properties = null,
        JsonElement? pinDefaults = null, double? x = null, double? y = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("bp_add_node", new() { ["blueprint"] = blueprint, ["type"] = type, ["graph"] = graph,
            ["function"] = function, ["class"] = @class, ["variable"] = variable, ["struct"] = @struct, ["enum"] = @enum, ["name"] = name,
            ["text"] = text, ["node_class"] = nodeClass, ["properties"] = Results.Flexible(properties),
            ["pin_defaults"] = Results.Flexible(pinDefaults), ["x"] = x, ["y"] = y }, ct: ct));

    /// <summary>
    /// Direction matters: fromNode/fromPin must name the output side and toNode/toPin the input
    /// side. The four values go out under from_node, from_pin, to_node and to_pin, and graph is
    /// forwarded even when null.
    /// </summary>
    [McpServerTool(Name = "bp_connect", Destructive = true, Title = "Connect pins"),
     Description("Connect fromNode.fromPin (output) to toNode.toPin (input). Exec aliases: 'exec'/'in', 'then'/'out', 'true'/'false' for branches. Node ids come from bp_get_graph / bp_add_node (a unique node title also works).")]
    public static async Task<string> BpConnect(UnrealConnection unreal, string blueprint, string fromNode, string fromPin, string toNode, string toPin,
        string? graph = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("bp_connect", new() { ["blueprint"] = blueprint, ["graph"] = graph, ["from_node"] = fromNode,
            ["from_pin"] = fromPin, ["to_node"] = toNode, ["to_pin"] = toPin }, ct: ct));

    /// <summary>
    /// When otherNode and otherPin are both omitted they go out as null, which the Description
    /// defines as breaking every link on the pin.
    /// </summary>
    [McpServerTool(Name = "bp_disconnect", Destructive = true, Title = "Break pin links"),
     Description("Break all links on a pin, or only the link to otherNode/otherPin.")]
    public static async Task<string> BpDisconnect(UnrealConnection unreal, string blueprint, string node, string pin, string? graph = null,
        string? otherNode = null, string? otherPin = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("bp_disconnect", new() { ["blueprint"] = blueprint, ["graph"] = graph, ["node"] = node,
            ["pin"] = pin, ["other_node"] = otherNode, ["other_pin"] = otherPin }, ct: ct));

    /// <summary>
    /// Like bp_set_default, value is required and sent without Results.Flexible. The Description
    /// limits this to unconnected input pins.
    /// </summary>
    [McpServerTool(Name = "bp_set_pin_default", Destructive = true, Title = "Set pin default"),
     Description("Set an unconnected input pin's default (numbers, strings, bools, enum names, {x,y,z} vectors, object/class paths).")]
    public static async Task<string> BpSetPinDefault(UnrealConnection unreal, string blueprint, string node, string pin, JsonElement value,
        string? graph = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("bp_set_pin_default", new() { ["blueprint"] = blueprint, ["graph"] = graph, ["node"] = node, ["pin"] = pin, ["value"] = value }, ct: ct));

    /// <summary>
    /// Unlike the other graph tools taking one node, it has no other optional parameter, so graph
    /// is the only thing that gives ct a default.
    /// </summary>
    [McpServerTool(Name = "bp_remove_node", Destructive = true, Title = "Remove node"),
     Description("Delete a node from a graph.")]
    public static async Task<string> BpRemoveNode(UnrealConnection unreal, string blueprint, string node, string? graph = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("bp_remove_node", new() { ["blueprint"] = blueprint, ["graph"] = graph, ["node"] = node }, ct: ct));

    /// <summary>
    /// All edits are optional, so one call can move, comment, enable or re-property a node.
    /// properties goes through Results.Flexible, and the Description notes the node is rebuilt
    /// afterwards.
    /// </summary>
    [McpServerTool(Name = "bp_set_node", Destructive = true, Title = "Modify node"),
     Description("Move a node, set its comment, enable/disable it, or set node properties via reflection (node is reconstructed).")]
    public static async Task<string> BpSetNode(UnrealConnection unreal, string blueprint, string node, string? graph = null,
        double? x = null, double? y = null, string? comment = null, bool? enabled = null, JsonElement? properties = null,
        CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("bp_set_node", new() { ["blueprint"] = blueprint, ["graph"] = graph, ["node"] = node,
            ["x"] = x, ["y"] = y, ["comment"] = comment, ["enabled"] = enabled, ["properties"] = Results.Flexible(properties) }, ct: ct));

    /// <summary>
    /// Read-only search. titleContains and nodeClass go out as title_contains and node_class, both
    /// nullable, and graph narrows the search.
    /// </summary>
    [McpServerTool(Name = "bp_find_nodes", ReadOnly = true, Title = "Find nodes"),
     Description("Find nodes across a Blueprint's graphs by title substring or node class.")]
    public static async Task<string> BpFindNodes(UnrealConnection unreal, string blueprint, string? titleContains = null,
        string? nodeClass = null, string? graph = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("bp_find_nodes", new() { ["blueprint"] = blueprint, ["title_contains"] = titleContains,
            ["node_class"] = nodeClass, ["graph"] = graph }, ct: ct));

    /// <summary>
    /// Carries neither ReadOnly nor Destructive, even though save=true can write the asset. It is
    /// the only call here that passes a third positional argument to CallAsync, a five-minute
    /// TimeSpan. Every other method skips that slot by naming ct.
    /// </summary>
    [McpServerTool(Name = "bp_compile", Title = "Compile Blueprint"),
     Description("Compile a Blueprint and return errors/warnings; save=true saves when it compiles cleanly. Always call after editing graphs.")]
    public static async Task<string> BpCompile(UnrealConnection unreal, string blueprint, bool? save = null, CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("bp_compile", new() { ["blueprint"] = blueprint, ["save"] = save }, TimeSpan.FromMinutes(5), ct));
}
