using System;
using System.Collections.Generic;
using System.Linq;

namespace Zensaren.Platform.ProfileLibraries;

/// <summary>
/// An outline of one section: a counter-clockwise outer ring and the clockwise rings that fall
/// inside it, which are drawn as its holes.
/// </summary>
public sealed record MemberOutline(
    IReadOnlyList<Zensaren.Geometry.Vec2> Outer,
    IReadOnlyList<IReadOnlyList<Zensaren.Geometry.Vec2>> Holes)
{
    /// <summary>The outline(s) a full-scale member is drawn from: every
    /// counter-clockwise ring of the section, each with the clockwise rings
    /// that lie inside it as its holes.  [] for an argument that is not
    /// a section at all, so nothing is drawn beside the member.</summary>
    public static IReadOnlyList<MemberOutline> Of(System.Text.Json.Nodes.JsonNode? section)
    {
        // Absent dimensions read as zero and an absent kind as a rectangle, so a partial section
        // still yields a shape.
        if (section is not System.Text.Json.Nodes.JsonObject s) return [];
        var shape = new Zensaren.Platform.Analysis.SectionShape(
            (string?)s["kind"] ?? "rectangle",
            Zensaren.Model.Json.Number(s["width"]) ?? 0, Zensaren.Model.Json.Number(s["depth"]) ?? 0,
            Zensaren.Model.Json.Number(s["web"]) ?? 0, Zensaren.Model.Json.Number(s["flange"]) ?? 0,
            Zensaren.Model.Json.Number(s["lip"]) ?? 0, (string?)s["name"])
        { Root = Zensaren.Model.Json.Number(s["r1"]), Toe = Zensaren.Model.Json.Number(s["r2"]),
          Slope = Zensaren.Model.Json.Number(s["slope"]) ?? 0,
          Standard = (string?)s["standard"], Family = (string?)s["family"],
          Rings = (s["rings"] as System.Text.Json.Nodes.JsonArray)?.OfType<System.Text.Json.Nodes.JsonArray>()
              .Select(r => Args.StoredPoints(r)).Where(r => r.Count >= 3).ToList() };
        // Stored rings with fewer than three points were dropped above, since they enclose no
        // area.
        var rings = Zensaren.Platform.Analysis.SectionProperties.RingsOf(shape, true);
        if (rings is not { Count: > 0 }) return [];
        // Orientation decides the role: positive signed area is an outer ring, negative is a hole,
        // and a ring with zero area is neither and is dropped.
        var outers = rings.Where(r => Zensaren.Geometry.Polygon2.SignedArea(r) > 0).ToList();
        var holes = rings.Where(r => Zensaren.Geometry.Polygon2.SignedArea(r) < 0).ToList();
        // A hole is tested by its first point only, so it goes to every outer that contains that
        // point.
        return outers.Select(a => new MemberOutline(a,
            holes.Where(h => Zensaren.Geometry.Polygon2.Contains(a, h[0])).Select(h => (IReadOnlyList<Zensaren.Geometry.Vec2>)h).ToList())).ToList();
    }
}
