using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>
/// Layered-material assignment for <c>IfcPavement</c>. A pavement takes its layers from the
/// <c>IfcPavementType</c> related to it through <c>IfcRelDefinesByType</c>; an untyped pavement has no
/// layers. The pavement's predefined type follows its type's (<c>RIGID</c> when the type carries none)
/// and returns to <see cref="OwnPavement"/> when the type is removed.
/// </summary>
public static class PathTypes
{
    public const string LayerSet = "Zensaren_PavementLayerQuantities";

    /// <summary>The predefined type a pavement falls back to when its type is removed.</summary>
    public const string OwnPavement = "FLEXIBLE";

    /// <summary>
    /// The per-layer key — <c>"layer:0"</c>, <c>"layer:1"</c>,...: the raw index into the layers
    /// <see cref="LayersOf"/> returns.
    /// </summary>
    public static string LayerKey(int i) => $"layer:{i}";

    /// <summary>The <c>IfcPavementType</c> typing the pavement, or <c>null</c>.</summary>
    public static Entity? TypeOf(IModelView m, Entity e) =>
        e.Class == "IfcPavement" ? Types.Of(m, e, "ZensarenHardscapeType") : null;

    /// <summary>The pavement's layers top-down, <c>null</c> if it has no type.</summary>
    public static IReadOnlyList<MaterialLayer>? LayersOf(IModelView m, Entity e) =>
        TypeOf(m, e) is Entity t ? LayerSets.LayersOf(m, t.Id) : null;

    /// <summary>One layer's display name: the layer's own name, else its material's name, else its
    /// ordinal position.</summary>
    public static string LayerName(IModelView m, IReadOnlyList<MaterialLayer> layers, int i) =>
        layers[i].Name ?? m.Get(layers[i].Material)?.Name ?? $"Layer {i + 1}";

    /// <summary>Resolves an index key to the material it currently addresses. Null if the key is
    /// malformed or out of range for the layers currently built.</summary>
    public static string? LayerMaterial(IModelView m, Entity e, string key)
    {
        // The index starts after the six-character "layer:" prefix. Negative, non-numeric or
        // too-large indices, and an untyped or layerless pavement, all give null rather than
        // throwing.
        if (key.StartsWith("layer:", StringComparison.Ordinal) &&
            int.TryParse(key.AsSpan(6), out var i) &&
            LayersOf(m, e) is { Count: > 0 } layers &&
            i >= 0 && i < layers.Count)
            return layers[i].Material;
        return null;
    }

    /// <summary>Applies the optional <c>useHardscapeType</c>, <c>hardscapeTypeId</c> and
    /// <c>hardscapeType</c> arguments of a pavement create/edit: <c>false</c> clears the type; a
    /// referenced type is resolved through <see cref="Hardscapes.TypeArg"/>; otherwise the current type is
    /// kept, or a default one is obtained from <see cref="Hardscapes.TypeArg"/>.</summary>
    public static void Apply(ICommandContext ctx, JsonObject a, string id)
    {
        // A present but non-boolean useHardscapeType counts as absent, not as false.
        var use = a["useHardscapeType"] is JsonValue v && v.TryGetValue<bool>(out var on) ? (bool?)on : null;
        // Either reference argument switches to resolving by reference. An explicit JSON null
        // reads as absent.
        var byRef = a["hardscapeTypeId"] != null || a["hardscapeType"] != null;
        // With nothing requested, return before the pavement lookup, so an edit without these
        // arguments never fails here.
        if (use == null && !byRef) return;

        var pavement = Spatial.Require(ctx.Model, id, "IfcPavement");
        // An explicit false wins over any type reference passed alongside it.
        if (use == false) { Clear(ctx, pavement); return; }

        // The argument nodes are cloned because a JsonNode can belong to only one parent, and
        // attaching the originals to the new object would fail.
        var type = byRef
            ? Hardscapes.TypeArg(ctx, new JsonObject { ["typeId"] = a["hardscapeTypeId"]?.DeepClone(), ["type"] = a["hardscapeType"]?.DeepClone() })
            : TypeOf(ctx.Model, pavement) ?? Hardscapes.TypeArg(ctx, new JsonObject());
        Set(ctx, pavement, type);
    }

    /// <summary>Types a pavement (or retypes it), then aligns its predefined type through
    /// <see cref="Follow"/>.</summary>
    public static void Set(ICommandContext ctx, Entity e, Entity type)
    {
        ctx.Relate("IfcRelDefinesByType", type.Id, e.Id);
        // The pavement is re-read after relating, so Follow compares against the current entity
        // rather than the one passed in.
        Follow(ctx, ctx.Model.Get(e.Id)!, type);
    }

    /// <summary>Removes a pavement's type and restores its predefined type to
    /// <see cref="OwnPavement"/>.</summary>
    public static void Clear(ICommandContext ctx, Entity e)
    {
        // Unrelate only when a type exists. The predefined type is still reset either way.
        if (TypeOf(ctx.Model, e) != null) ctx.Unrelate("IfcRelDefinesByType", e.Id);
        var cur = ctx.Model.Get(e.Id);
        // Re-read after unrelating, and replace only on a real change, which leaves an
        // already-FLEXIBLE pavement untouched.
        if (cur != null && cur.PredefinedType != OwnPavement) ctx.Replace(cur.With(predefinedType: OwnPavement));
    }

    /// <summary>Sets the pavement's predefined type to its type's, or <c>RIGID</c> when the type
    /// carries none.</summary>
    public static void Follow(ICommandContext ctx, Entity e, Entity type)
    {
        var want = type.PredefinedType ?? "RIGID";
        // Only a differing value is written, so retyping to an equal kind records no replacement.
        if (e.PredefinedType != want) ctx.Replace(e.With(predefinedType: want));
    }

    /// <summary>Registers the node properties exposing a pavement's type and layers.</summary>
    public static void Register(IModuleRegistry r) => r.Service<INodeProps>(new Props());

    sealed class Props : INodeProps
    {
        public void Add(Entity e, IModelView m, JsonObject props)
        {
            // Untyped pavements get none of these properties rather than empty values.
            if (TypeOf(m, e) is not { } t) return;
            props["hardscapeTypeId"] = t.Id;
            props["hardscapeTypeName"] = t.Name;
            // Layers are listed top-down. A material that cannot be resolved shows its raw
            // reference instead of a name.
            props["hardscapeLayers"] = new JsonArray(LayerSets.LayersOf(m, t.Id)
                .Select(l => (JsonNode)new JsonObject { ["material"] = m.Get(l.Material)?.Name ?? l.Material, ["thickness"] = l.Thickness })
                .ToArray());
        }
    }
}
