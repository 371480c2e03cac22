/*
 * Exposes editor material operations as Model Context Protocol tools, each a static method that
 * packs its parameters into an Args keyed by name and sends them through
 * UnrealConnection.CallAsync under a command string matching the tool name. The reply from
 * CallAsync goes to Results.Text, which produces the string each tool returns, so no method reads
 * or reshapes the reply itself. The class holds no fields, and the injected connection and
 * cancellation token are the only things the calls share. JSON-valued inputs pass through
 * Results.Flexible before being stored, and only compiling and usage checking set their own
 * timeouts.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Server;
using UnrealMcp.Server.Bridge;

namespace UnrealMcp.Server.Tools;

/// <summary>
/// The attribute marks the class so the MCP server library can find its tool methods. Each method's
/// McpServerTool attribute gives the tool name, and its Description strings are what a client reads
/// as the tool's documentation, so changing that wording changes what callers are told.
/// </summary>
[McpServerToolType]
public static class MaterialTools
{
    /// <summary>
    /// The optional filters nodes and properties are stored in the Args even when null. Here the C#
    /// parameter names and the Args keys match, but it is the key strings, not the parameter names,
    /// that reach the command.
    /// </summary>
    [McpServerTool(Name = "mat_get_graph", Title = "Read material graph", ReadOnly = true),
     Description("Read a Material's or Material Function's graph: expressions (id, class, caption, position, parameter name, inputs with the node/output feeding each, output pin names, properties changed from defaults), the material output pins (BaseColor, Normal ...) and what feeds them, comments and settings (domain, blend mode, shading model, two sided). Use the ids and pin names with mat_connect.")]
    public static async Task<string> MatGetGraph(
        UnrealConnection unreal,
        [Description("Material or Material Function asset path")] string material,
        [Description("Only these expression ids")] string[]? nodes = null,
        [Description("Include changed properties per expression (default true)")] bool? properties = null,
        CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("mat_get_graph", new Args
        {
            ["material"] = material,
            ["nodes"] = nodes,
            ["properties"] = properties,
        }, ct: ct));

    [McpServerTool(Name = "mat_add_expression", Title = "Add material expression", Destructive = true),
     Description("Add a material expression to a Material or Material Function: any MaterialExpression class, short or full name (Multiply, Add, Lerp, Constant, Constant3Vector, ScalarParameter, VectorParameter, TextureSampleParameter2D, TextureCoordinate, Panner, Fresnel, MaterialFunctionCall, Custom ...). properties sets fields right away, e.g. {ParameterName:'Tint', DefaultValue:{R:1,G:0,B:0,A:1}}, {Texture:'/Game/T_Foo'}, {MaterialFunction:'/Engine/Functions/Engine_MaterialFunctions02/Utility/BreakOutFloat3Components'}, {Code:'return A*B;', Inputs:[{InputName:'A'},{InputName:'B'}]}. Without x/y it goes left of the existing nodes. Returns the expression with its input/output pin names. Then mat_connect, mat_compile, save_asset.")]
    public static async Task<string> MatAddExpression(
        UnrealConnection unreal,
        [Description("Material or Material Function asset path")] string material,
        [Description("Expression class, e.g. Multiply or MaterialExpressionMultiply")] string @class,
        [Description("Graph X")] double? x = null,
        [Description("Graph Y")] double? y = null,
        [Description("Properties to set")] JsonElement? properties = null,
        CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("mat_add_expression", new Args
        {
            ["material"] = material,
            ["class"] = @class,
            ["x"] = x,
            ["y"] = y,
            ["properties"] = Results.Flexible(properties),
        }, ct: ct));

    /// <summary>
    /// Properties and position are both optional, so a call may carry only properties, only x and
    /// y, or both. The Args key order differs from MatAddExpression, but keys are looked up by
    /// name, so the order has no effect.
    /// </summary>
    [McpServerTool(Name = "mat_set_expression", Title = "Change material expression", Destructive = true),
     Description("Change an expression: set properties (ParameterName, DefaultValue, R, Constant, Texture, SamplerType, Code/Inputs/OutputType of a Custom node, MaterialFunction of a function call ...) and/or move it to x/y. node is the id from mat_get_graph (a unique parameter name or caption also works).")]
    public static async Task<string> MatSetExpression(
        UnrealConnection unreal,
        [Description("Material or Material Function asset path")] string material,
        [Description("Expression id")] string node,
        [Description("Properties to set")] JsonElement? properties = null,
        [Description("New graph X")] double? x = null,
        [Description("New graph Y")] double? y = null,
        CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("mat_set_expression", new Args
        {
            ["material"] = material,
            ["node"] = node,
            ["properties"] = Results.Flexible(properties),
            ["x"] = x,
            ["y"] = y,
        }, ct: ct));

    /// <summary>
    /// Unlike the optional filter in MatGetGraph, nodes is a required array here, so the tool
    /// always names the expressions to remove. Its entries are passed as given.
    /// </summary>
    [McpServerTool(Name = "mat_delete_expression", Title = "Delete material expressions", Destructive = true),
     Description("Delete expressions from a Material or Material Function; links to them (including material outputs) are broken.")]
    public static async Task<string> MatDeleteExpression(
        UnrealConnection unreal,
        [Description("Material or Material Function asset path")] string material,
        [Description("Expression ids")] string[] nodes,
        CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("mat_delete_expression", new Args
        {
            ["material"] = material,
            ["nodes"] = nodes,
        }, ct: ct));

    /// <summary>
    /// The camelCase parameters fromOutput and toInput are sent under the keys from_output and
    /// to_input. Renaming a parameter therefore changes only the tool's visible argument name,
    /// while the Args key must stay as written for the command to find it. to and toInput are
    /// optional because property is the alternative target. This method sends whichever of them the
    /// caller supplied without checking that exactly one target was given.
    /// </summary>
    [McpServerTool(Name = "mat_connect", Title = "Connect material pins", Destructive = true),
     Description("Wire from.fromOutput to to.toInput, or to a material output pin with property (BaseColor, Metallic, Specular, Roughness, Normal, EmissiveColor, Opacity, OpacityMask, WorldPositionOffset, AmbientOcclusion, Refraction, SubsurfaceColor ... or the editor's display name). Pin names as mat_get_graph lists them (A, B, Alpha, UVs, RGB, R ...); omit or \"\" for the first pin. A wrong name returns the valid ones. Connecting replaces what fed that input.")]
    public static async Task<string> MatConnect(
        UnrealConnection unreal,
        [Description("Material or Material Function asset path")] string material,
        [Description("Source expression id")] string from,
        [Description("Source output pin")] string? fromOutput = null,
        [Description("Target expression id")] string? to = null,
        [Description("Target input pin")] string? toInput = null,
        [Description("Material output pin instead of to/toInput")] string? property = null,
        CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("mat_connect", new Args
        {
            ["material"] = material,
            ["from"] = from,
            ["from_output"] = fromOutput,
            ["to"] = to,
            ["to_input"] = toInput,
            ["property"] = property,
        }, ct: ct));

    /// <summary>
    /// node, input and property are all optional in the signature. Choosing between an expression
    /// input and a material output pin is left to the receiving command, since this method forwards
    /// all three values unchecked.
    /// </summary>
    [McpServerTool(Name = "mat_disconnect", Title = "Disconnect material pin", Destructive = true),
     Description("Break the link into an expression input (node + input) or into a material output pin (property).")]
    public static async Task<string> MatDisconnect(
        UnrealConnection unreal,
        [Description("Material or Material Function asset path")] string material,
        [Description("Expression id")] string? node = null,
        [Description("Input pin (default first)")] string? input = null,
        [Description("Material output pin instead")] string? property = null,
        CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("mat_disconnect", new Args
        {
            ["material"] = material,
            ["node"] = node,
            ["input"] = input,
            ["property"] = property,
        }, ct: ct));

    /// <summary>
    /// The description promises waiting for shaders, so the call passes a timeout of
    /// TimeSpan.FromMinutes(10), which is 600 seconds. The other tools, apart from mat_check_usage,
    /// pass none and get CallAsync's own default. Unlike the editing tools, this attribute carries
    /// no Destructive flag.
    /// </summary>
    [McpServerTool(Name = "mat_compile", Title = "Compile material"),
     Description("Recompile a Material and wait for its shaders: returns ok, compile errors with the expressions that caused them (error_nodes), and stats (pixel/vertex instructions, samplers, texture samples, interpolators). For a Material Function: updates it and lists the materials using it.")]
    public static async Task<string> MatCompile(
        UnrealConnection unreal,
        [Description("Material or Material Function asset path")] string material,
        CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("mat_compile", new Args
        {
            ["material"] = material,
        }, timeout: TimeSpan.FromMinutes(10), ct: ct));

    /// <summary>
    /// Only the asset path is sent, and the arrangement itself happens entirely on the receiving
    /// side.
    /// </summary>
    [McpServerTool(Name = "mat_layout", Title = "Arrange material graph", Destructive = true),
     Description("Auto-arrange a Material's or Material Function's expressions into columns from the output; links are unchanged.")]
    public static async Task<string> MatLayout(
        UnrealConnection unreal,
        [Description("Material or Material Function asset path")] string material,
        CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("mat_layout", new Args
        {
            ["material"] = material,
        }, ct: ct));

    /// <summary>
    /// The parameter is named instance rather than material, and overriddenOnly is sent under the
    /// key overridden_only. Leaving it null leaves the choice to the command's default.
    /// </summary>
    [McpServerTool(Name = "mi_get_parameters", Title = "Read material instance parameters", ReadOnly = true),
     Description("List a Material Instance's (or a Material's) parameters: scalar, vector, double vector, texture, texture collection, runtime virtual texture, sparse volume texture, font, parameter collection, static switch, component mask, with value, group, slider range and whether this instance overrides it, plus the parent chain.")]
    public static async Task<string> MiGetParameters(
        UnrealConnection unreal,
        [Description("Material Instance or Material asset path")] string instance,
        [Description("Only parameters this instance overrides")] bool? overriddenOnly = null,
        CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("mi_get_parameters", new Args
        {
            ["instance"] = instance,
            ["overridden_only"] = overriddenOnly,
        }, ct: ct));

    /// <summary>
    /// parameters, parent and reset are independent optional inputs, so one call can reparent, set
    /// values and clear overrides together. parameters passes through Results.Flexible, like the
    /// expression properties in the other tools.
    /// </summary>
    [McpServerTool(Name = "mi_set_parameters", Title = "Set material instance parameters", Destructive = true),
     Description("Set Material Instance Constant parameters: parameters {Name: value} where scalars take numbers, vectors {r,g,b,a}, [r,g,b,a] or '#RRGGBB' (sRGB hex), double vectors {x,y,z,w} or [x,y,z,w], textures, collections and fonts an asset path ('' stops overriding; a font also takes {font, page}), static switches true/false, component masks {r,g,b,a} booleans. parent reparents first; reset stops overriding the named parameters. Global parameters only, not material layer or blend parameters. Create an instance with create_asset (class MaterialInstanceConstant, factoryProperties {InitialParent: '/Game/M_Base'}).")]
    public static async Task<string> MiSetParameters(
        UnrealConnection unreal,
        [Description("Material Instance Constant asset path")] string instance,
        [Description("{ParameterName: value}")] JsonElement? parameters = null,
        [Description("New parent material or instance")] string? parent = null,
        [Description("Parameter names to stop overriding")] string[]? reset = null,
        CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("mi_set_parameters", new Args
        {
            ["instance"] = instance,
            ["parameters"] = Results.Flexible(parameters),
            ["parent"] = parent,
            ["reset"] = reset,
        }, ct: ct));

    /// <summary>
    /// Unlike mat_compile, this tool uses a TimeSpan.FromMinutes(5) timeout, which is 300 seconds.
    /// fix and usages are both optional, and the attribute marks the tool Destructive even when
    /// neither is given.
    /// </summary>
    [McpServerTool(Name = "mat_check_usage", Title = "Check material usage flags", Destructive = true),
     Description("Check a material's usage flags against what uses it: skeletal meshes, Niagara sprite/mesh/ribbon renderers and geometry collections, directly or through material instances, including loaded assets with unsaved changes. Lists flags, needed_by and missing (search_truncated means the search stopped early). fix sets the missing flags; usages sets listed flags too (SkeletalMesh, NiagaraSprites, NiagaraMeshParticles, NiagaraRibbons, InstancedStaticMeshes, SplineMesh, Nanite, MorphTargets, Clothing ...). Without the right flag cooked builds draw the default material. Save the material afterwards.")]
    public static async Task<string> MatCheckUsage(
        UnrealConnection unreal,
        [Description("Material (or one of its instances) asset path")] string material,
        [Description("Set the missing flags")] bool? fix = null,
        [Description("Extra usage flags to set")] string[]? usages = null,
        CancellationToken ct = default)
        => Results.Text(await unreal.CallAsync("mat_check_usage", new Args
        {
            ["material"] = material,
            ["fix"] = fix,
            ["usages"] = usages,
        }, timeout: TimeSpan.FromMinutes(5), ct: ct));
}
