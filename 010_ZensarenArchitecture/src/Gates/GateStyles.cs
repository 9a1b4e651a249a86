using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

using Zensaren.Platform;

namespace Zensaren.Architecture.Gates;

/// <summary>A named style : the attributes a fresh gate of that kind gets from the style library.</summary>
public sealed record GateStyle(string Key, string Name, string Kind, JsonObject Spec)
{
    /// <summary>
    /// The spec is deep-cloned so callers editing the returned JSON cannot alter the shared
    /// built-in style.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["key"] = Key, ["name"] = Name, ["kind"] = Kind, ["spec"] = Spec.DeepClone(),
    };
}

/// <summary>The ORDINARY gates, ready to drop in.</summary>
public static class GateStyles
{
    /// <summary>
    /// Builds a style spec from key/value pairs; a repeated key keeps the last value given.
    /// </summary>
    private static JsonObject S(params (string k, JsonNode? v)[] v)
    {
        var o = new JsonObject();
        foreach (var (k, x) in v) o[k] = x;
        return o;
    }

    /// <summary>
    /// Builds the materials map from profile and material name pairs; a repeated profile throws,
    /// since the JsonObject constructor adds each pair.
    /// </summary>
    private static JsonObject M(params (string profile, string material)[] v) =>
        new(v.Select(x => KeyValuePair.Create(x.profile, (JsonNode?)x.material)));

    /// <summary>The style a name refers to : its key or its name (case-sensitive), or null when none matches.</summary>
    public static GateStyle? Find(string key) => All.FirstOrDefault(p => p.Key == key || p.Name == key);

    /// <summary>The built-in styles.</summary>
    public static readonly IReadOnlyList<GateStyle> All = new[]
    {
        // A wrought iron double gate : wide double swing, vertical bars under an arched top with spears, pyramid caps on the piers.
        new GateStyle("wroughtIron", "Wrought iron double gate", "doubleSwing", S(
            ("infill", "verticalBars"), ("top", "arched"), ("rise", 0.35), ("spears", true), ("spacing", 0.11), ("cap", "pyramid"),
            ("materials", M(("frame", "Steel painted black"), ("infill", "Steel painted black"))))),
        // A horizontal-slat sliding barrier, motorised, on rendered masonry piers with flat caps.
        new GateStyle("slatSliding", "Horizontal slat sliding gate", "sliding", S(
            ("infill", "horizontalSlats"), ("spacing", 0.10), ("motor", true), ("cap", "flat"),
            ("materials", M(("pier", "Rendered masonry")))))
        ,
        // A steel bi-fold gate : two solid panels that fold sideways rather than swing or slide.
        new GateStyle("biFold", "Steel bi-fold gate", "folding", S(
            ("infill", "solid"), ("panels", 2))),
        // A pedestrian gate with vertical bars under an arched top, between tall piers.
        new GateStyle("archedPedestrian", "Arched pedestrian gate", "pedestrian", S(
            ("infill", "verticalBars"), ("top", "arched"), ("rise", 0.25), ("pierHeight", 2.0))),
        // Timber : a larch driveway gate with a pointed top, on stone-clad pillars.
        new GateStyle("timberDriveway", "Timber driveway gate", "doubleSwing", S(
            ("infill", "solid"), ("top", "pointed"), ("rise", 0.2), ("height", 1.8), ("pierHeight", 2.1),
            ("materials", M(("infill", "Larch wood"), ("pier", "Stone cladding"))))),
        // A galvanised steel mesh on steel uprights : a gate for a security enclosure.
        new GateStyle("securityMesh", "Security mesh gate", "doubleSwing", S(
            ("infill", "mesh"), ("piers", "steel"), ("pierSize", 0.1), ("height", 2.0), ("pierHeight", 2.1),
            ("materials", M(("infill", "Steel mesh galvanised"))))),
        // A motorised cantilever gate with vertical bars.
        new GateStyle("cantileverAuto", "Automatic cantilever gate", "cantilever", S(
            ("infill", "verticalBars"), ("motor", true), ("spacing", 0.1))),
        // A double gate with a pedestrian door, vertical bars under an arched top.
        new GateStyle("withPedestrianDoor", "Double gate with pedestrian door", "swingWicket", S(
            ("infill", "verticalBars"), ("top", "arched"), ("rise", 0.3))),
        // A farm gate : a wide galvanised steel swing gate with horizontal rails on steel posts, without a lock.
        new GateStyle("farm", "Farm gate", "swing", S(
            ("width", 3.6), ("height", 1.2), ("infill", "horizontalSlats"), ("spacing", 0.22), ("piers", "steel"), ("pierSize", 0.12),
            ("pierHeight", 1.3), ("lock", false),
            ("materials", M(("frame", "Steel galvanised"), ("infill", "Steel galvanised"))))),
        // A perforated steel sheet sliding gate, motorised, on steel posts.
        new GateStyle("perforatedSliding", "Perforated sheet sliding gate", "sliding", S(
            ("infill", "perforated"), ("motor", true), ("piers", "steel"), ("pierSize", 0.12),
            ("materials", M(("infill", "Perforated steel sheet"))))),
        // A timber garden gate : larch vertical bars under an arched top, in a larch frame.
        new GateStyle("gardenWood", "Garden gate (timber)", "pedestrian", S(
            ("infill", "verticalBars"), ("spacing", 0.1), ("top", "arched"), ("rise", 0.15), ("frame", 0.07),
            ("pierHeight", 1.4), ("height", 1.2),
            ("materials", M(("frame", "Larch wood"), ("infill", "Larch wood"))))),
    };
}
