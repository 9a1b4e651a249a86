using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Architecture;

/// <summary>
/// The whole of a storefront, read tolerantly.
/// </summary>
/// <remarks>
/// Nothing here is required. 'Max
/// spacing' is the default mode because a curtain wall is usually drawn because
/// the person knows how wide each bay should be, not how many there are.
/// </remarks>
public sealed record CurtainSpec(
    CurtainGrid U,
    CurtainGrid V,
    CurtainSection Mullion,
    CurtainSection Transom,
    bool Edge,
    double PanelThickness,
    string PanelKind,
    string FrameColor,
    string GlassColor,
    string OpaqueColor,
    /// <summary>The palette name the frame colour is resolved from, when the body carries one.</summary>
    string? FrameMaterial = null,
    /// <summary>The palette name the glass colour is resolved from, when the body carries one.</summary>
    string? GlassMaterial = null,
    /// <summary>The palette name the opaque panel colour is resolved from, when the body carries one.</summary>
    string? OpaqueMaterial = null)
{
    public static readonly CurtainSpec Default = new(
        new CurtainGrid("max", 1, 1.5, "center", null),
        new CurtainGrid("max", 1, 1.5, "center", null),
        new CurtainSection(0.05, 0.15, null, null),
        new CurtainSection(0.05, 0.15, null, null),
        true, 0.024, "glass", "#3f3f46", "#9cc3e6", "#a1a1aa", null, null, null);

    public static CurtainSpec From(JsonNode? n)
    {
        var d = Default;
        // A body that isn't an object yields the defaults whole, never a partial spec.
        if (n is not JsonObject o) return d;
        var p = o["panel"] as JsonObject;
        return new CurtainSpec(
            CurtainGrid.From(o["u"], d.U),
            CurtainGrid.From(o["v"], d.V),
            Section(o["mullion"], d.Mullion),
            Section(o["transom"], d.Transom),
            o["edge"] is JsonValue e && e.TryGetValue(out bool edge) ? edge : d.Edge,
            Json.Number(p?["thickness"]) ?? d.PanelThickness,
            p?["kind"] is JsonValue k && k.TryGetValue(out string? kind) && kind is "glass" or "opaque" ? kind : d.PanelKind,
            Colour(o["frameColor"], d.FrameColor),
            Colour(o["glassColor"], d.GlassColor),
            Colour(o["opaqueColor"], d.OpaqueColor),
            Material(o["frameMaterial"]),
            Material(o["glassMaterial"]),
            Material(o["opaqueMaterial"]));
    }

    /// <summary>This spec in the form <see cref="From"/> reads, for a document that keeps one.</summary>
    public JsonObject ToJson() => WithMaterials(new JsonObject
    {
        ["u"] = U.ToJson(),
        ["v"] = V.ToJson(),
        ["mullion"] = SectionJson(Mullion),
        ["transom"] = SectionJson(Transom),
        ["edge"] = Edge,
        ["panel"] = new JsonObject { ["thickness"] = PanelThickness, ["kind"] = PanelKind },
        ["frameColor"] = FrameColor,
        ["glassColor"] = GlassColor,
        ["opaqueColor"] = OpaqueColor,
    });

    static JsonObject SectionJson(CurtainSection s)
    {
        var o = new JsonObject { ["width"] = s.Width, ["depth"] = s.Depth };
        // The profile is cloned because a JsonNode can belong to only one parent, and the
        // section's node may already sit in another tree.
        if (s.Profile is not null) o["profile"] = s.Profile.DeepClone();
        if (s.Place is { IsDefault: false } p) o["place"] = p.ToJson();
        return o;
    }

    /// <summary>Keeps a material name beside each colour that has one.</summary>
    internal JsonObject WithMaterials(JsonObject o)
    {
        // Only names present are written, so a spec read without materials round-trips without
        // gaining empty keys.
        if (FrameMaterial is not null) o["frameMaterial"] = FrameMaterial;
        if (GlassMaterial is not null) o["glassMaterial"] = GlassMaterial;
        if (OpaqueMaterial is not null) o["opaqueMaterial"] = OpaqueMaterial;
        return o;
    }

    /// <summary>What stops the spec being built, when something does.</summary>
    public string? Problem()
    {
        if (Mullion.Width <= 0 || Mullion.Depth <= 0 || Transom.Width <= 0 || Transom.Depth <= 0)
            return "Mullions and transoms need a width and a depth.";
        // "is not > 0" also rejects NaN, which a plain "<= 0" would let through.
        if (PanelThickness is not > 0 || PanelThickness > Math.Max(Mullion.Depth, Transom.Depth))
            return "A panel is thicker than the members that hold it.";
        // && binds tighter than ||, so each axis is checked only when its own mode asks for it; a
        // grid in another mode may hold any count.
        if (U.Mode == "count" && U.Count is < 1 or > 200 || V.Mode == "count" && V.Count is < 1 or > 200)
            return "A grid divides into 1 to 200 bays.";
        // Spacing is checked in both "spacing" and "max" modes, since either divides by it; the
        // floor is 0.1 in model units, read as 100 mm.
        if (U.Mode is "spacing" or "max" && U.Spacing < 0.1 || V.Mode is "spacing" or "max" && V.Spacing < 0.1)
            return "A grid's spacing is at least 100 mm.";
        return null;
    }

    internal static CurtainSection Section(JsonNode? x, CurtainSection f)
    {
        if (x is not JsonObject o) return f;
        MemberPlace? place = o["place"] is JsonObject pj ? MemberPlace.From(pj) : null;
        // A place equal to the default is stored as null, so ToJson never writes a place that
        // changes nothing.
        place = place is { IsDefault: false } p ? p : null;
        // A member rotated round its own run has swapped its width and depth,
        // so the two are read back the way they sit.
        bool turned = place is not null && Math.Abs(Math.Abs(Math.Sin(place.Rotate * Math.PI / 180)) - 1) < 1e-9;
        // A profile wins over plain width and depth only when it carries both numbers; otherwise
        // the loose width and depth are read, with the profile dropped.
        if (o["profile"] is JsonObject p2 && Json.Number(p2["width"]) is { } pw && Json.Number(p2["depth"]) is { } pd)
            return turned ? new CurtainSection(pd, pw, p2, place) : new CurtainSection(pw, pd, p2, place);
        return new CurtainSection(Json.Number(o["width"]) ?? f.Width, Json.Number(o["depth"]) ?? f.Depth, null, place);
    }

    internal static string Colour(JsonNode? x, string f) => HexColor.Read(x, f);

    /// <summary>The palette name a body carries for a colour, or nothing.</summary>
    internal static string? Material(JsonNode? x) =>
        x is JsonValue v && v.TryGetValue(out string? name) && name.Trim().Length > 0 ? name.Trim() : null;
}
