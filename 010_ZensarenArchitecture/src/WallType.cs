using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

public static class WallTypes
{
    /// <param name="mark">A mark to stamp on the new type, if any.</param>
    public static Entity Create(IEdit edit, string name, IReadOnlyList<LayerSpec> layers, string mark = null, JsonNode zones = null, JsonNode lintels = null, JsonArray sweeps = null)
    {
        // Layers are checked before anything is added, so a bad list leaves the model unchanged.
        Validate(layers);
        var cleaned = string.IsNullOrWhiteSpace(name) ? DefaultName(layers) : name.Trim();
        var attrs = new JsonObject();
        if (mark is not null) attrs["mark"] = mark;
        // An empty zones array leaves the attribute unset.
        if (zones is JsonArray { Count: > 0 }) attrs["zones"] = WallZones.Parse(edit, zones);
        if (lintels is not null) attrs["lintels"] = ParseLintels(lintels);
        if (sweeps is { Count: > 0 }) attrs["sweeps"] = sweeps;
        var t = new Entity(edit.NewId(), "IfcWallType", cleaned, attrs, "STANDARD");
        edit.Add(t);
        // The type must be added before its layer set is attached to it.
        LayerSets.Attach(edit, t, layers);
        return t;
    }

    /// <summary>The lintel rule named in a command: the model's form of it, read over by <see cref="Lintels.Problems"/> before it's written.</summary>
    public static JsonObject ParseLintels(JsonNode node)
    {
        var rule = LintelRule.From(node) ?? throw new CommandException("The lintel rule is unreadable.");
        var problems = Lintels.Problems(rule);
        if (problems is { Count: > 0 }) throw new CommandException("Lintels: " + string.Join("; ", problems) + ".");
        return rule.ToJson();
    }

    /// <summary>
    /// The model's first wall type, or a default one made when there is none.
    /// </summary>
    public static Entity EnsureDefault(IEdit edit) =>
        edit.Model.OfClass("IfcWallType").FirstOrDefault()
        ?? Create(edit, null, DefaultLayers);

    /// <summary>
    /// The layers a type gets when it's made without any: render, a brick core, plaster.
    /// </summary>
    public static readonly IReadOnlyList<LayerSpec> DefaultLayers = new LayerSpec[]
    {
        new("Render", 0.020),
        new("Brick", 0.25, true, null, null, null, null, null, null, null, null, true),
        new("Plaster", 0.015),
    };

    public static Entity LayerSetOf(IModelView m, string typeId) => LayerSets.Of(m, typeId);

    public static IReadOnlyList<MaterialLayer> LayersOf(IModelView m, string typeId) =>
        LayerSets.LayersOf(m, typeId);

    /// <summary>
    /// Renames a wall type, sets its sweeps, lintels and zones, and rewrites its layers (<c>null</c> keeps them), re-laying every wall already on this type.
    /// </summary>
    public static void Update(IEdit edit, Entity type, string name, IReadOnlyList<LayerSpec> layers, JsonNode zones = null, JsonNode lintels = null, JsonArray sweeps = null)
    {
        // Sweeps go first through their own setter; every later step rereads the type, so each
        // change builds on the last replace.
        if (sweeps is not null) WallSweepTypes.Set(edit, type, sweeps);

        // Rename
        if (name is not null)
        {
            var cleaned = name.Trim();
            // A name of only spaces is rejected here, whereas Create substitutes a default name.
            if (cleaned.Length == 0) throw new CommandException("A type's name cannot be empty.");
            var current = edit.Model.Get(type.Id);
            edit.Replace(current.With(name: cleaned));
        }

        if (lintels is not null)
        {
            var current = edit.Model.Get(type.Id);
            var attrs = current.CloneAttrs();
            attrs["lintels"] = ParseLintels(lintels);
            edit.Replace(current.With(attrs: attrs));
        }

        if (zones is not null)
        {
            var current = edit.Model.Get(type.Id);
            var attrs = current.CloneAttrs();
            var parsed = WallZones.Parse(edit, zones);
            // An empty zone list clears zones instead of storing an empty array.
            if (parsed.Count == 0) attrs.Remove("zones");
            else attrs["zones"] = parsed;
            edit.Replace(current.With(attrs: attrs));
        }

        if (layers is null) return;
        Validate(layers);
        LayerSets.Rewrite(edit, edit.Model.Get(type.Id), layers);

        // sync follows
        foreach (var w in edit.Model.RelatedOf(type.Id, "IfcRelDefinesByType").Where(w => w.Class == "IfcWall").ToList())
            Architecture.Walls.LayOut(edit, w, edit.Model.Get(type.Id));
    }

    public static void Validate(IReadOnlyList<LayerSpec> layers) =>
        LayerSets.Validate(layers, "A wall type");

    /// <summary>
    /// Name for a type that wasn't given one: the core's material (else the thickest layer's) and the thickness of the whole.
    /// </summary>
    public static string DefaultName(IReadOnlyList<LayerSpec> layers)
    {
        // The first core layer names it, else the thickest; an empty list makes MaxBy return null
        // and the name fail.
        var name = layers.FirstOrDefault(l => l.Core) ?? layers.MaxBy(l => l.Thickness);
        return $"{name.Material} wall {LayerSets.Millimetres(layers.Sum(l => l.Thickness))}";
    }

    public static IReadOnlyList<LayerSpec> ParseLayers(JsonNode node) => LayerSets.Parse(node, "A wall type");
}

public sealed record Block(double Length, double Height, double Joint);
