/*
 * Describes a wall's vertical buildup as an ordered list of zones, stored as a JSON array under a
 * wall type's "zones" attribute. Parse checks and normalizes user JSON into that array, ensuring
 * each material through the edit and storing its Id, and Of reads the array back into WallZone
 * records. Bands stacks those zones from bottom to top over a given wall height and gives the
 * leftover height to one zone. Quantities turns one band into a named quantity set, treating ring
 * beams, blockwork and concrete differently.
 */
namespace Zensaren.Architecture;

using Zensaren.Model;
using Zensaren.Platform;
using System.Text.Json.Nodes;

/// <summary>
/// A null Height marks the zone that takes the leftover height; Rebar is a weight per unit of
/// volume, multiplied by the net volume in Quantities.
/// </summary>
public sealed record WallZone(string Key, string Name, string Role, double? Height, string Material, Block? Block = null, double? Rebar = null)
{
    public bool Rest => !Height.HasValue;
}

/// <summary>
/// Z0 and Z1 are the bottom and top of the band within the wall; Bands only emits bands thicker
/// than 1e-9.
/// </summary>
public sealed record ZoneBand(WallZone Zone, double Z0, double Z1);

public static class WallZones
{
    /// <summary>
    /// Parse accepts only these roles, and Bands uses Roles[0] as its fallback role for the
    /// leftover height.
    /// </summary>
    public static readonly string[] Roles = { "masonry", "concrete", "ringBeam" };

    /// <summary>The classic buildup of a masonry wall, bottom to top: a course of blocks, the blockwork, a reinforced ring beam.
    /// <paramref name="coreMaterial"/> is the material of the blockwork.</summary>
    public static IReadOnlyList<JsonObject> Defaults(string coreMaterial) =>
    [
        new JsonObject
        {
            // These objects use the field names Parse reads, so "rest" leaves the blockwork's
            // Height null, and "color" reaches only Materials.Ensure because WallZone has no
            // colour.
            ["key"] = "first-course", ["name"] = "First course", ["role"] = "masonry", ["height"] = 0.25, ["material"] = "AAC block",
            ["color"] = "#e6e1d6", ["block"] = new JsonObject { ["length"] = 0.6, ["height"] = 0.25, ["joint"] = 0.003 }
        },
        new JsonObject
        {
            ["key"] = "masonry", ["name"] = "Masonry", ["role"] = "masonry", ["height"] = "rest", ["material"] = coreMaterial,
            ["block"] = new JsonObject { ["length"] = 0.375, ["height"] = 0.238, ["joint"] = 0.010 }
        },
        new JsonObject
        {
            ["key"] = "ring-beam", ["name"] = "Ring beam", ["role"] = "ringBeam", ["height"] = 0.25, ["material"] = "Reinforced concrete",
            ["color"] = "#a8a8a8", ["rebar"] = 100
        }
    ];

    public static IReadOnlyList<WallZone> Of(Entity type)
    {
        // Anything that is not an array gives an empty list, and non-object items are skipped
        // silently, whereas Parse rejects them.
        return type.Attrs["zones"] is not JsonArray array ? [] : [.. array.OfType<JsonObject>().Select(Read)];
    }

    static WallZone Read(JsonObject o)
    {
        var block = o["block"] as JsonObject;
        // Missing text falls back to "" and the role to masonry; if Json.Number yields null the
        // zone becomes a Rest zone, and missing block sizes become 0, which Quantities then skips
        // for block counts.
        return new((string?)o["key"] ?? "", (string?)o["name"] ?? "", (string?)o["role"] ?? "masonry", Json.Number(o["height"]),
            (string?)o["material"] ?? "", block == null ? null : new(Json.Number(block["length"]) ?? 0, Json.Number(block["height"]) ?? 0, Json.Number(block["joint"]) ?? 0), Json.Number(o["rebar"]));
    }

    static JsonObject Write(WallZone z)
    {
        // A null Height is written as the string "rest", the one form Parse accepts besides a
        // positive number; no colour is written, since Material already holds the Id.
        var o = new JsonObject { ["key"] = z.Key, ["name"] = z.Name, ["role"] = z.Role, ["height"] = z.Height.HasValue ? z.Height.Value : (JsonNode)"rest", ["material"] = z.Material };
        if (z.Block != null)
        {
            o["block"] = new JsonObject { ["length"] = z.Block.Length, ["height"] = z.Block.Height, ["joint"] = z.Block.Joint };
        }

        if (z.Rebar.HasValue)
        {
            o["rebar"] = z.Rebar.Value;
        }

        return o;
    }

    /// <summary>
    /// Validates zones in order and throws a CommandException on the first bad one, then returns
    /// them rewritten by Write with trimmed text and filled keys.
    /// </summary>
    public static JsonArray Parse(IEdit edit, JsonNode? node)
    {
        if (node is not JsonArray array)
        {
            throw new CommandException("Zones are a list, bottom to top.");
        }

        List<WallZone> zones = [];
        foreach (var item in array)
        {
            if (item is not JsonObject o)
            {
                throw new CommandException("Every zone is an object.");
            }

            var name = ((string?)o["name"])?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                throw new CommandException("Every zone needs a name.");
            }

            // Without a key, "Ring beam" becomes the key "ring-beam".
            var key = ((string?)o["key"])?.Trim() is { Length: > 0 } k ? k : Slug(name);
            var role = (string?)o["role"] ?? "masonry";
            if (!Roles.Contains(role))
            {
                throw new CommandException($"Zone „{name}”: its role is masonry, concrete or ringBeam.");
            }

            double? height = null;
            // Only the exact string "rest" skips this check; any other value must read as a number
            // above 0.
            if (o["height"] is not JsonValue v || !v.TryGetValue<string>(out var word) || word != "rest")
            {
                height = Json.Number(o["height"]);
                if (!height.HasValue || height.Value <= 0)
                    throw new CommandException($"Zone „{name}” needs a positive height (or the rest).");
            }

            var material = ((string?)o["material"])?.Trim();
            if (string.IsNullOrEmpty(material))
            {
                throw new CommandException($"Zone „{name}” needs a material.");
            }

            Block? block = null;
            if (o["block"] is JsonObject b)
            {
                // Missing sizes become 0 and fail the check below, while a joint of 0 is accepted.
                block = new(Json.Number(b["length"]) ?? 0, Json.Number(b["height"]) ?? 0, Json.Number(b["joint"]) ?? 0);
                if (!(block.Length > 0 && block.Height > 0 && block.Joint >= 0))
                {
                    throw new CommandException($"Zone „{name}”: a block needs a length and a height, and a joint not below zero.");
                }
            }

            var rebar = Json.Number(o["rebar"]);
            // A missing or zero rebar passes and is simply not counted later.
            if (rebar is < 0)
            {
                throw new CommandException($"Zone „{name}”: the reinforcement cannot be negative.");
            }

            // Materials.Ensure runs for each zone as it is read, so it has already run before the
            // key and rest checks below.
            zones.Add(new(key, name, role, height, Materials.Ensure(edit, material, (string?)o["color"]).Id, block, rebar));
        }

        // Keys are compared exactly, so names "Ring beam" and "Ring beam!" both slug to
        // "ring-beam" and are rejected here.
        if (zones.Select(z => z.Key).Distinct().Count() != zones.Count)
        {
            throw new CommandException("Zone keys (names) must be unique.");
        }

        if (zones.Count(z => z.Rest) > 1)
        {
            throw new CommandException("Only one zone can take the rest of the height.");
        }

        return [.. zones.Select(Write)];
    }

    /// <summary>
    /// Non-alphanumeric characters become dashes and outer dashes are trimmed: "First course" gives
    /// "first-course"; a name with no letters or digits gives "".
    /// </summary>
    static string Slug(string name) => string.Concat(name.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-')).Trim('-');

    /// <summary>The vertical bands a wall of <paramref name="height"/> is built from, bottom to top,
    /// each clipped to the wall's height.
    /// <para>
    /// What is left of the height after the zones with a fixed height goes to the zone that takes the rest,
    /// else to the last masonry zone.</para></summary>
    public static IReadOnlyList<ZoneBand> Bands(IReadOnlyList<WallZone> zones, double height)
    {
        // With the default zones on a 2.75 wall, fixed heights sum to 0.5 and blockwork gets 2.25,
        // giving bands 0–0.25, 0.25–2.5 and 2.5–2.75.
        var fixedHeight = zones.Sum(z => z.Height ?? 0);
        var blockwork = Math.Max(0, height - fixedHeight);
        var index = zones.ToList().FindIndex(z => z.Rest);
        if (index < 0)
        {
            // With neither a rest zone nor a masonry zone the index stays -1, and the leftover
            // height goes to no band, so the bands stop below the wall's top.
            index = zones.ToList().FindLastIndex(z => z.Role == WallZones.Roles[0]);
        }

        List<ZoneBand> bands = [];
        double z0 = 0;
        for (int i = 0; i < zones.Count; i++)
        {
            var thickness = zones[i].Height.GetValueOrDefault() + (i == index ? blockwork : 0);
            // Clipping to the wall height: on a 0.4 wall the defaults give 0–0.25, the masonry
            // band is dropped as empty, and the ring beam shrinks to 0.25–0.4.
            var z1 = Math.Min(z0 + thickness, height);
            if (z1 - z0 > 1e-9)
            {
                bands.Add(new(zones[i], z0, z1));
            }

            // Keeps z0 from moving down if a band comes out negative.
            z0 = Math.Max(z0, z1);
        }

        return bands;
    }

    /// <summary>Per-zone quantities: Qto_BeamBaseQuantities with the gross cross section for a ring beam,
    /// otherwise side areas and volumes, with blocks and mortar for blockwork.</summary>
    public static QuantitySet Quantities(WallZone zone, double z0, double z1, double length, double thickness, double netVolume)
    {
        var band = z1 - z0;
        var gross = length * band * thickness;
        var owner = "zone:" + zone.Key;
        if (zone.Role == "ringBeam")
        {
            List<Quantity> a = [
                new("Length", length, "LENGTH"),
                new("CrossSectionArea", band * thickness, "AREA", "Cross section"),
                new("GrossVolume", gross, "VOLUME", "Gross volume"),
                new("NetVolume", netVolume, "VOLUME", "Net volume"),
            ];
            // A rebar of 100 on a net volume of 0.2 gives a weight of 20.
            if (zone.Rebar is > 0)
            {
                a.Add(new("ReinforcementWeight", netVolume * zone.Rebar.Value, "WEIGHT", "Reinforcement"));
            }

            return new("Qto_BeamBaseQuantities", a, owner, zone.Name, zone.Material);
        }

        // The net side area is derived from the net volume, so openings already taken out of the
        // volume also reduce it; a zero thickness gives 0 rather than dividing.
        var netSide = thickness > 0 ? netVolume / thickness : 0;
        List<Quantity> q = [
            new("Length", length, "LENGTH"),
            new("Height", band, "LENGTH"),
            new("Width", thickness, "LENGTH"),
            new("GrossSideArea", length * band, "AREA", "Gross side area"),
            new("NetSideArea", netSide, "AREA", "Net side area"),
            new("GrossVolume", gross, "VOLUME", "Gross volume"),
            new("NetVolume", netVolume, "VOLUME", "Net volume"),
        ];
        if (zone.Role == "masonry" && zone.Block is { } b && b.Length > 0 && b.Height > 0)
        {
            // Each block takes a cell of length plus joint by height plus joint: 0.385 × 0.248 =
            // 0.09548, so a net side of 0.9548 gives 10 blocks, with the 1e-9 keeping float noise
            // from rounding up to 11.
            var blocks = Math.Ceiling(netSide / ((b.Length + b.Joint) * (b.Height + b.Joint)) - 1e-9);
            q.Add(new("BlockCount", blocks, "COUNT", "Blocks"));
            // Mortar is the rest of the volume: at thickness 0.3, 0.28644 − 10 × 0.375 × 0.238 ×
            // 0.3 = 0.01869, floored at 0.
            q.Add(new("MortarVolume", Math.Max(0, netVolume - blocks * b.Length * b.Height * thickness), "VOLUME", "Mortar"));
        }

        // Only concrete zones report reinforcement here; a rebar on a masonry zone is ignored.
        if (zone.Role == "concrete" && zone.Rebar is > 0)
        {
            q.Add(new("ReinforcementWeight", netVolume * zone.Rebar.Value, "WEIGHT", "Reinforcement"));
        }

        return new("Zensaren_WallZoneQuantities", q, owner, zone.Name, zone.Material);
    }
}
