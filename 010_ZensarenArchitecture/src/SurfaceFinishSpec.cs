using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>One layer of a surface finish: its material and its thickness in metres.</summary>
public sealed record SurfaceLayer(string Material, double Thickness);

/// <summary>
/// A surface finish type: a named stack of layers, listed from the host's face outwards, and the
/// faces it is meant for (walls, floors, ceilings or any).
/// </summary>
public sealed record SurfaceFinishSpec(string Name, string Use, List<SurfaceLayer> Layers)
{
    public static readonly string[] Uses = ["walls", "floors", "ceilings", "any"];

    /// <summary>The finishes offered before the project has any of its own.</summary>
    public static readonly IReadOnlyList<SurfaceFinishSpec> Library =
    [
        new("Plaster and paint", "walls", [new("Plaster", 0.015), new("Paint", 0.001)]),
        new("Ceramic wall tiles", "walls", [new("Tile adhesive", 0.005), new("Ceramic tiles", 0.01)]),
        new("Floor tiles", "floors", [new("Tile adhesive", 0.005), new("Ceramic tiles", 0.01)]),
        new("Ceiling paint", "ceilings", [new("Paint", 0.001)]),
    ];

    public JsonObject ToJson() => new()
    {
        ["name"] = Name,
        ["use"] = Use,
        ["layers"] = FinishZones.Layers(Layers.Select(l => (l.Material, l.Thickness))),
    };

    /// <summary>A spec from a command's arguments; refuses one without a name or a layer.</summary>
    public static SurfaceFinishSpec From(JsonNode? node)
    {
        if (node is not JsonObject o) throw new CommandException("A surface finish is {name, use, layers}.");
        var name = ((string?)o["name"])?.Trim();
        if (string.IsNullOrEmpty(name)) throw new CommandException("A surface finish needs a name.");
        var use = (string?)o["use"] ?? "any";
        if (!Uses.Contains(use)) throw new CommandException("A surface finish is for " + string.Join(", ", Uses) + ".");
        var layers = FinishZones.ReadLayers(o["layers"]);
        if (layers.Count == 0) throw new CommandException("A surface finish has a layer at least.");
        return new(name, use, layers);
    }

    /// <summary>A stored spec, or null where it does not read.</summary>
    public static SurfaceFinishSpec? Read(JsonNode? node)
    {
        try { return node is null ? null : From(node); }
        catch (CommandException) { return null; }
    }
}
