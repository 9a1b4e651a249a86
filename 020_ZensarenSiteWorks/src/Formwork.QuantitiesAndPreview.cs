/*
 * Builds the solids of a beam's temporary formwork, reports formwork quantities for a layout found
 * by its built geometry, and works out preview figures from a spec and typed dimensions.
 * BeamGeometry turns a BeamLayout into named part groups plus flat outlines. Quantities finds the
 * layout in the weak table Built by the geometry instance, and switches on its type. Slab and beam
 * layouts share a tail that counts props by size, while uprights return early. Preview reads the
 * spec for one kind and picks the first table row that covers the typed value, falling back to the
 * last row.
 */
using J = System.Text.Json.Nodes.JsonNode;
using O = System.Text.Json.Nodes.JsonObject;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using static System.Math;
using static Zensaren.Geometry.VecMath;
using System.Runtime.CompilerServices;

namespace Zensaren.SiteWorks;

/// <summary>Temporary formwork.</summary>
public static partial class Formwork
{
    /// <summary>
    /// Preview handles "upright" and "beam" by name; every other kind, "slab" included, takes its
    /// default branch.
    /// </summary>
    public static readonly string[] Kinds = ["slab", "beam", "upright"];
    /// <summary>
    /// Quantities and Preview compare the slab system against these literal strings.
    /// </summary>
    public static readonly string[] SlabSystems = ["beams", "panels"];

    /// <summary>
    /// Weak keys: an entry lives only as long as its geometry object, and Quantities yields nothing
    /// for geometry that has no entry.
    /// </summary>
    private static readonly ConditionalWeakTable<ElementGeometry, object> Built = new();

    /// <summary>
    /// A named prop size with its length range; in Quantities a prop whose Size is null is counted
    /// under "—" as out of range.
    /// </summary>
    public sealed record PropSize(string Name, double Min, double Max);

    /// <summary>
    /// One entry of the slab grid table; Preview takes the first entry whose Thickness is at least
    /// the slab thickness.
    /// </summary>
    public sealed record Row(double Thickness, double Secondary, double Primary, double Prop);

    public sealed partial record Yoke(double Depth, double Spacing);

    /// <summary>The beam's formwork body: along each free stretch the bottom and its bearers, then the props, the side
    /// pieces and the fillets of the bottom corners. The flat plan holds the bottom's outlines.</summary>
    private static ElementGeometry BeamGeometry(BeamLayout l)
    {
        BeamSpec s = l.Spec;
        Parts parts = new();
        List<PlanItem> flat = [];
        // The bottom spans the beam width plus one plywood thickness per side: width 0.3 and
        // plywood 0.021 give halfFace 0.171, a band 0.342 wide.
        double halfFace = l.Width / 2 + s.Plywood;
        Axis ax = l.Axis;
        foreach ((double from, double to) in l.Free)
        {
            if (l.FormBottom)
            {
                List<Vec2> band = ax.Band(from, to, -halfFace, halfFace);
                // Extruded from Bottom - Plywood up by Plywood, so the plywood's top face sits
                // exactly at l.Bottom.
                parts.Add("bottom", "Bottom", Color, Prism.ExtrudeFootprint(band, l.Bottom - s.Plywood, s.Plywood));
                flat.Add(new PlanItem("outline", true, band));
                // Bearers, along the run: their tops meet the bottom's undersides.
                int n = s.Bearers;
                // Bearer centre height, half a bearer below the plywood's underside, so bearer
                // tops touch it.
                double centre = l.Bottom - s.Plywood - s.BearerHeight / 2;
                for (int i = 0; i < ax.Segments; i++)
                {
                    // Clips the free stretch to axis segment i; overlaps shorter than 1 mm are
                    // skipped, so each bearer piece stays on one straight segment.
                    double s0 = Max(from, ax.StationOf(i)), s1 = Min(to, ax.StationOf(i + 1));
                    if (s1 - s0 < 0.001) continue;
                    Vec2 across = ax.Dir(i).Perp;
                    for (int b = 0; b < n; b++)
                    {
                        // Spreads bearers evenly so the outer ones sit flush with the beam edges:
                        // width 0.3, bearer width 0.06, n = 3 gives -0.12, 0, 0.12; n = 1 centres
                        // it and avoids dividing by zero.
                        double off = n == 1 ? 0 : -l.Width / 2 + s.BearerWidth / 2 + b * (l.Width - s.BearerWidth) / (n - 1);
                        parts.Add("bearers", "Bearers", TimberColor,
                            Prism.SweepBox((ax.PointAt(s0) + across * off).At(centre), (ax.PointAt(s1) + across * off).At(centre), s.BearerWidth, s.BearerHeight));
                    }
                }
            }
        }
        // Props come from the whole layout, not per free stretch, so they are added even when the
        // bottom is not formed.
        foreach (Prop prop in l.Props)
        {
            PropSolid(parts, prop);
        }
        foreach (SidePiece side in l.Sides)
        {
            // The side footprint is the segment A–B pushed outward by one plywood thickness, made
            // counter-clockwise before extrusion.
            Vec2 u = side.Out * s.Plywood;
            // Starts at Bottom - Plywood and rises Height + Plywood, so each side also covers the
            // bottom plywood's edge.
            parts.Add("sides", "Sides", Color, Prism.ExtrudeFootprint([.. Polygon2.EnsureCcw([
                side.A, side.B, side.B + u, side.A + u])], l.Bottom - s.Plywood, side.Height + s.Plywood));
        }
        // Fillets in the bottom corners, along the free stretches: a right triangle
        // with both legs the chamfer size, swept along each segment — in both corners.
        if (l.ChamferLength > 0)
        {
            // The sign picks the edge: +1 offsets the axis by +width/2, -1 by -width/2.
            foreach ((string corner, double side) in new[] { ("Edge.BottomLeft", 1.0), ("Edge.BottomRight", -1.0) })
            {
                List<Vec2> edge = ax.Offset(side * l.Width / 2);
                double leg = s.Chamfer;
                for (int i = 0; i < ax.Segments; i++)
                {
                    foreach ((double from, double to) in l.Free)
                    {
                        double s0 = Max(from, ax.StationOf(i)), s1 = Min(to, ax.StationOf(i + 1));
                        if (s1 - s0 < 0.001) continue;
                        double segLen = ax.StationOf(i + 1) - ax.StationOf(i);
                        // p0 and p1 interpolate the offset edge at the clipped stations: segment
                        // stations 2 to 6 with s0 = 3 give the fraction 0.25.
                        Vec2 p0 = edge[i] + (edge[i + 1] - edge[i]) * ((s0 - ax.StationOf(i)) / segLen);
                        Vec2 p1 = edge[i] + (edge[i + 1] - edge[i]) * ((s1 - ax.StationOf(i)) / segLen);
                        // The across direction flips with the side sign, so each triangle's
                        // horizontal leg points away from its own edge.
                        Vec2 inward = -ax.Dir(i).Perp * side;
                        Vec2 across = p1 - p0;
                        // Right angle at p0 on the edge at bottom level, with one leg across and
                        // one leg up, both s.Chamfer long.
                        List<Vec3> tri = [p0.At(l.Bottom), (p0 + inward * leg).At(l.Bottom), p0.At(l.Bottom + leg)];
                        // Counter-clockwise seen from the run's end, and that way the extrusion's sides come out outward.
                        if (Vec3.Dot(NewellNormal(tri), new Vec3(across.X, across.Y, 0)) < 0) tri.Reverse();
                        parts.Add("chamfers", "Chamfer fillets", TimberColor, Prism.Extrude(tri, null, new Vec3(across.X, across.Y, 0)));
                    }
                }
            }
        }
        // Returns the solids, the flat outlines, and the axis end points; problems are passed only
        // when there are any, otherwise null.
        return new(parts.Build(), flat, [ax.Points[0], ax.Points[^1]], l.Problems.Count > 0 ? l.Problems : null);
    }

    /// <summary>
    /// Yields at most one set, and none when the geometry or its layout type is unknown.
    /// </summary>
    public static IEnumerable<QuantitySet> Quantities(Entity e, ElementGeometry? g, IModelView m)
    {
        object? o;
        if (g == null || !Built.TryGetValue(g, out o)) yield break;
        List<Quantity> list = [];
        IReadOnlyList<Prop> props; int reuses;
        // Slab and beam cases break into the shared props tail; the upright case yields its own
        // set and stops.
        switch (o)
        {
            case SlabLayout s:
                list.AddRange([
                    new("ContactArea", s.SoffitArea + s.EdgeArea, "AREA", "Contact area"),
                    new("SoffitArea", s.SoffitArea, "AREA", "Soffit"),
                    new("EdgeArea", s.EdgeArea, "AREA", "Edges"),
                    new("EdgeLength", s.EdgeLength, "LENGTH", "Edges (length)")]);
                // Beam totals are listed only for the "beams" system.
                if (s.Spec.System == "beams")
                    list.AddRange([
                        new("PrimaryLength", s.Primary.Sum(b => b.Length), "LENGTH", "Primary beams (length)"),
                        new("PrimaryPieces", s.PrimaryPieces.Count, "COUNT", "Primary beams"),
                        new("SecondaryLength", s.Secondary.Sum(b => b.Length), "LENGTH", "Secondary beams (length)"),
                        new("SecondaryPieces", s.SecondaryPieces.Count, "COUNT", "Secondary beams")
                    ]);
                // Cut pieces, by length.
                foreach ((double length, int count) in s.PrimaryPieces.Concat(s.SecondaryPieces).GroupBy(x => x)
                    .OrderBy(x => x.Key).Select(x => (x.Key, x.Count())))
                    list.Add(new Quantity($"Beams{Round(length * 100)}", count, "COUNT",
                        $"Beams {LayoutHelpers.M(length)} m"));
                props = s.Props; reuses = s.Spec.Reuses; break;
            case BeamLayout b:
                list.AddRange([
                    new("ContactArea", b.BottomArea + b.SideArea, "AREA", "Contact area"),
                    new("BottomArea", b.BottomArea, "AREA", "Bottom"),
                    new("SideArea", b.SideArea, "AREA", "Sides"),
                    new("FormedLength", b.FreeLength, "LENGTH", "Formed length"),
                    new("ChamferLength", b.ChamferLength, "LENGTH", "Chamfer fillets"),
                    new("Yokes", b.Yokes, "COUNT"),
                    new("BearerLength", b.FormBottom ? b.FreeLength * b.Spec.Bearers : 0, "LENGTH",
                        "Bearers (length)")]);
                props = b.Props; reuses = b.Spec.Reuses; break;
            case UprightLayout u:
                list.AddRange([
                    new("ContactArea", u.ContactArea, "AREA", "Contact area"),
                    new("OpeningsArea", u.HolesArea, "AREA", "Openings left out"),
                    new("Panels", u.Panels, "COUNT"),
                    new("Ties", u.Ties, "COUNT"),
                    new("Clamps", u.Clamps, "COUNT", "Column clamps"),
                    new("Braces", u.Braces, "COUNT", "Push-pull props")]);
                // The contact area, by zone.
                foreach (IGrouping<string, UprightPiece> zone in u.Pieces.GroupBy(p =>
                    p.Role.Split('.')[0].StartsWith("Zone[", StringComparison.Ordinal) ? "Zones" : p.Role.Split('.', '[')[0]))
                    list.Add(new Quantity($"Area:{zone.Key}", zone.Sum(p => p.Area), "AREA", zone.Key));
                // Reuses is added here because this case never reaches the shared tail.
                list.Add(new Quantity("Reuses", u.Spec.Reuses, "COUNT", "Reuses of the type"));
                yield return new QuantitySet("Zensaren_FormworkQuantities", list); yield break;
            default:
                yield break;
        }
        list.Add(new Quantity("Props", props.Count, "COUNT"));
        // Sorted by size name; props with no size share the key "—" and get the label "Props out
        // of range".
        foreach (IGrouping<string, Prop> size in props.GroupBy(p => p.Size?.Name ?? "—").OrderBy(x => x.Key))
            list.Add(new Quantity($"Props:{size.Key}", size.Count(), "COUNT",
                size.Key == "—" ? "Props out of range" : size.Key));
        list.Add(new Quantity("Reuses", reuses, "COUNT", "Reuses of the type"));
        yield return new QuantitySet("Zensaren_FormworkQuantities", list);
    }

    /// <summary>The figures a preview shows while the values are typed: panel rows, ties and clamps for uprights, the
    /// beam's build-up and yoke spacing, the slab's grid row, each with the prop size and length that fit.</summary>
    public static O Preview(string kind, O spec, double thickness, double width, double height, double depth)
    {
        switch (kind)
        {
            case "upright":
            {
                UprightSpec u = ReadUpright(spec);
                // Width is floored at 0.3 for covering, ties and area.
                double across0 = Max(0.3, width);
                List<double> across = LayoutHelpers.Cover(across0, u.PanelWidths, 1e6);
                List<double> up = LayoutHelpers.Cover(height, u.PanelHeights, 1e6);
                return new O
                {
                    ["across"] = new System.Text.Json.Nodes.JsonArray([.. across.Select(x => (J)x)]),
                    ["up"] = new System.Text.Json.Nodes.JsonArray([.. up.Select(x => (J)x)]),
                    ["panels"] = 2 * across.Count * up.Count,
                    ["ties"] = (int)Ceiling(across0 / u.TieAlong - 1e-9) * (int)Ceiling(height / u.TieUp - 1e-9),
                    ["clamps"] = (int)Ceiling(height / u.ClampSpacing - 1e-9),
                    ["area"] = Round(2 * across0 * height, 3)
                };
            }
            case "beam":
            {
                BeamSpec b = ReadBeam(spec);
                // First yoke whose Depth covers the depth, otherwise the last entry in the list.
                Yoke y = b.Yokes.FirstOrDefault(y => depth <= y.Depth + 1e-9) ?? b.Yokes[^1];
                // Prop length is height less plywood and bearer, floored at 0.1: 3.0 - 0.021 - 0.2
                // = 2.779.
                double propLength = Max(0.1, height - b.Plywood - b.BearerHeight);
                return new O
                {
                    ["plywood"] = b.Plywood,
                    ["bearerHeight"] = b.BearerHeight,
                    ["bearerWidth"] = b.BearerWidth,
                    ["bearers"] = b.Bearers,
                    ["yokeSpacing"] = y.Spacing,
                    ["propSpacing"] = b.PropSpacing,
                    ["chamfer"] = b.Chamfer,
                    ["prop"] = PropFor(b.Props, propLength)?.Name,
                    ["propLength"] = Round(propLength, 3)
                };
            }
            default:
            {
                SlabSpec s = ReadSlab(spec);
                Row grid = s.Rows.FirstOrDefault(r => thickness <= r.Thickness + 1e-9) ?? s.Rows[^1];
                // Build-up under the slab: one panel thickness for "panels", otherwise plywood
                // plus secondary and primary beam heights.
                double root = s.System == "panels" ? s.PanelThickness : s.Plywood + s.SecondaryHeight + s.PrimaryHeight;
                // Floored at 0.1 so a low height still gives a positive prop length for PropFor.
                double propLength = Max(0.1, height - root);
                return new O
                {
                    ["system"] = s.System,
                    ["plywood"] = s.Plywood,
                    ["secondaryHeight"] = s.SecondaryHeight,
                    ["primaryHeight"] = s.PrimaryHeight,
                    ["secondary"] = grid.Secondary,
                    ["primary"] = grid.Primary,
                    ["prop"] = grid.Prop,
                    ["rowThickness"] = grid.Thickness,
                    ["panelLength"] = s.PanelLength,
                    ["panelWidth"] = s.PanelWidth,
                    ["panelThickness"] = s.PanelThickness,
                    ["propSize"] = PropFor(s.Props, propLength)?.Name,
                    ["propLength"] = Round(propLength, 3)
                };
            }
        }
    }
}
