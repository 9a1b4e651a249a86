using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Roofs;

/// <summary>
/// The covering, developed: every sloped plane of a hip or gable is unrolled flat into the shape
/// the sheet is cut from, along an edge of the outline. A flat roof has one sheet per area; a
/// barrel vault develops as a rectangle; openings are cut out. This is the drawing a fabricator
/// can cut from — sheet area = the roofing (the envelope).
/// </summary>
public static class RoofUnfold
{
    /// <summary>Optional view parameter distinguishing the unfolded-roof drawing.</summary>
    public const string ViewKey = "roofUnfold"; // the roof this drawing belongs to

    /// <summary>One developed sheet, placed in the layout: `Min` and `Max` bound it;
    /// `Holes` are the openings cut through it.</summary>
    public sealed record Sheet(
        int Index,                                    // 1-based
        bool Barrel,
        double Pitch,                                 // degrees — 0 for a flat area
        double Width,                                 // horizontal extent of the sheet, m
        double SlopeLength,                           // extent of the sheet up the slope, m
        double GrossArea,                             // square metres, openings included
        double NetArea,                               // less the openings
        IReadOnlyList<Vec2> Outer,
        IReadOnlyList<IReadOnlyList<Vec2>> Holes,
        IReadOnlyList<double> EdgeLengths,            // length of each outline edge, m
        Vec2 Min, Vec2 Max);

    /// <summary>The development of a whole roof: sheets laid out in rows, a metre apart, so the
    /// lot can be dimensioned and listed.</summary>
    public sealed record UnfoldedLayout(Entity Roof, IReadOnlyList<Sheet> Sheets,
        double TotalGrossArea, double TotalNetArea);

    private const double SheetGap = 1.0;              // m between developed sheets, laid out flat

    /// <summary>Develops the roof's covering sheet by sheet. Untyped or openless roofs develop to
    /// whole, undrilled sheets; a barrel vault develops as a rolled rectangle.</summary>
    public static UnfoldedLayout? Layout(IModelView m, Entity roof)
    {
        var resolved = Roof.Resolve(roof, m);
        if (resolved is null) return null;

        var sheets = new List<(bool Barrel, double Pitch, List<Vec2> Outer, List<List<Vec2>> Holes)>();

        if (resolved.Flat)
        {
            var outline = Roof.EaveOutline(resolved).ToList();
            // A flat outline with fewer than three points has no area, so the whole roof yields no
            // layout.
            if (outline.Count < 3) return null;
            sheets.Add((false, 0, outline, new()));
        }
        else
        {
            var (shape, _) = Roof.Solve(resolved);
            if (shape is null) return null;

            // A parametric barrel vault is one sheet, its development a rectangle: arc length by
            // span.
            if (resolved.Barrel && shape.Arc is { } arc)
            {
                if (UnfoldBarrel(shape, arc) is { } barrel) sheets.Add(barrel);
            }
            else
            {
                // Each opening belongs to one sloped plane (the roof anchors it to a plane with a
                // numeric host), so its cut goes to that plane's sheet.
                List<string> issues = new();
                // Any issues reported while placing the openings are collected here and then
                // discarded. They are not returned in the layout.
                var placed = RoofOpenings.Place(roof, shape, m, issues);

                for (int i = 0; i < shape.Planes.Count; i++)
                {
                    var plane = shape.Planes[i];
                    // Openings whose host plane index matches no plane are left out of every
                    // sheet.
                    var holes = placed.Where(o => o.Host.PlaneIndex == i).Select(o => o.Hole).ToList();
                    if (UnfoldPlane(shape, plane, holes) is { } sheet) sheets.Add(sheet);
                }
            }
        }

        // If every plane was skipped as degenerate, there is nothing to lay out, so null is
        // returned instead of an empty layout.
        if (sheets.Count == 0) return null;

        // Each sheet is shifted so its bounding box starts at the origin; the sheets then run in
        // rows that wrap into a near-square block.
        var decorated = new List<(bool Barrel, double Pitch, double Width, double Depth,
            double Gross, double Net, List<Vec2> Outer, List<List<Vec2>> Holes)>(sheets.Count);
        foreach (var (barrel, pitch, outer, holes) in sheets)
        {
            var shift = new Vec2(outer.Min(p => p.X), outer.Min(p => p.Y));
            var normOuter = outer.Select(p => p - shift).ToList();
            var normHoles = holes.Select(h => h.Select(p => p - shift).ToList()).ToList();

            var gross = Math.Abs(Polygon2.SignedArea(normOuter));
            // Holes are summed separately, so openings that overlap each other are subtracted
            // twice.
            var cut = normHoles.Sum(h => Math.Abs(Polygon2.SignedArea(h)));
            // Width and Depth are taken from the unshifted points. The extent is the same either
            // way, since the shift only translates the sheet.
            decorated.Add((barrel, pitch, outer.Max(p => p.X) - outer.Min(p => p.X),
                outer.Max(p => p.Y) - outer.Min(p => p.Y),
                gross, Math.Max(0, gross - cut), normOuter, normHoles));
        }

        // With one or two sheets, the row limit is infinite, so they sit side by side. Otherwise
        // the row width aims at about √n sheets per row, but is never narrower than the widest
        // sheet. For example, 9 sheets of 4 m each give 9 × 5 / 3 = 15 m, so three sheets fit in a
        // row.
        double targetRow = decorated.Count <= 2
            ? double.PositiveInfinity
            : Math.Max(decorated.Max(s => s.Width),
                       decorated.Sum(s => s.Width + SheetGap) / Math.Ceiling(Math.Sqrt(decorated.Count)));
        var laidOut = new List<Sheet>(decorated.Count);
        double cx = 0, cy = 0, rowHeight = 0;
        for (int i = 0; i < decorated.Count; i++)
        {
            var d = decorated[i];
            // A sheet that alone is wider than the row still gets placed, because the check
            // applies only after the first sheet in a row (cx > 0). Each new row drops below the
            // tallest sheet of the previous one, plus a fixed 1.5 m.
            if (cx > 0 && cx + d.Width > targetRow) { cx = 0; cy -= rowHeight + 1.5; rowHeight = 0; }
            var offset = new Vec2(cx, cy - d.Depth);
            var outerPlaced = d.Outer.Select(p => p + offset).ToList();
            var holesPlaced = d.Holes.Select(h => h.Select(p => p + offset).ToList()).ToList();
            laidOut.Add(new Sheet(i + 1, d.Barrel, d.Pitch, d.Width, d.Depth, d.Gross, d.Net,
                outerPlaced, holesPlaced,
                Enumerable.Range(0, d.Outer.Count)
                    .Select(k => (d.Outer[(k + 1) % d.Outer.Count] - d.Outer[k]).Length)
                    .ToList(),
                offset, offset + new Vec2(d.Width, d.Depth)));
            cx += d.Width + SheetGap;
            rowHeight = Math.Max(rowHeight, d.Depth);
        }

        return new UnfoldedLayout(roof, laidOut, laidOut.Sum(s => s.GrossArea), laidOut.Sum(s => s.NetArea));
    }

    // Unfold a planar polygon by putting it flat onto its own plane: its boundary lengths are
    // unchanged by the isometry, so the 2D result is the true development.
    private static (bool Barrel, double Pitch, List<Vec2> Outer, List<List<Vec2>> Holes)?
        UnfoldPlane(RoofShape shape, RoofPlane plane, IReadOnlyList<IReadOnlyList<Vec3>> holes)
    {
        if (plane.Points.Count < 3) return null;
        var normal = VecMath.NewellNormal(plane.Points).Normalized();
        // Points facing upward keep the sheet from being mirrored when the plane's winding runs
        // clockwise.
        if (normal.Z < 0) normal = -normal;                           // the slope's up face

        // Local axes: u runs along the outline edge the plane hangs from, v up the slope.
        var eaveA = shape.Outline[plane.Edge];
        var d = shape.Outline[(plane.Edge + 1) % shape.Outline.Count] - eaveA;
        var along = new Vec3(d.X, d.Y, 0);
        along = along.Length > 1e-9 ? new Vec3(along.X / along.Length, along.Y / along.Length, 0) : new Vec3(1, 0, 0);
        // The edge direction is projected into the plane so that u lies in the sheet even on a
        // sloped plane. A degenerate edge of zero length falls back to +X so the axes stay
        // defined.
        var u = (along - normal * Vec3.Dot(along, normal)).Normalized();
        var v = Vec3.Cross(normal, u).Normalized();
        // Orienting v up the slope makes every sheet's eave lie toward low Y.
        if (v.Z < 0) v = -v;                                          // v points up the roof, not down

        var origin = plane.Points[0];
        Vec2 To(Vec3 p) { var r = p - origin; return new Vec2(Vec3.Dot(r, u), Vec3.Dot(r, v)); }

        var outer = plane.Points.Select(To).ToList();
        var cut = holes.Select(h => h.Select(To).ToList()).ToList();
        return (false, plane.Pitch, outer, cut);
    }

    // A barrel vault develops as a plain rectangle: the cylinder's arc length around its section
    // by its true extent along the ridge.
    private static (bool Barrel, double Pitch, List<Vec2> Outer, List<List<Vec2>> Holes)?
        UnfoldBarrel(RoofShape shape, BarrelArc arc)
    {
        var verts = shape.Planes.SelectMany(p => p.Points).ToList();
        if (verts.Count == 0) return null;

        // The vault's extent across its section and along the ridge, from the points of all its faces.
        double sLo = verts.Min(p => arc.S(p.Xy));
        double sHi = verts.Max(p => arc.S(p.Xy));
        double lengthwise0 = verts.Min(p => Vec2.Dot(p.Xy - arc.A, arc.Dir));
        double lengthwise1 = verts.Max(p => Vec2.Dot(p.Xy - arc.A, arc.Dir));

        // The development runs along the circular section. Each S value is mapped through asin((s
        // − SMid)/R), clamped to ±1 so that rounding just past the radius cannot produce NaN. The
        // difference between the two angles is then multiplied by R to give the arc length.
        double arcLength = Math.Abs(arc.R * (Math.Asin(Math.Clamp((sHi - arc.SMid) / arc.R, -1, 1))
                                  - Math.Asin(Math.Clamp((sLo - arc.SMid) / arc.R, -1, 1))));
        double span = Math.Abs(lengthwise1 - lengthwise0);
        // A degenerate vault with no arc or no length produces no sheet, and is dropped by the
        // caller rather than giving a zero rectangle.
        if (arcLength < 1e-6 || span < 1e-6) return null;

        var outer = new List<Vec2> { new(0, 0), new(span, 0), new(span, arcLength), new(0, arcLength) };
        return (true, 0, outer, new());
    }

    /// <summary>The view of the development for this roof, created on first ask, carrying the
    /// roof's id so it can be found again.</summary>
    public static Entity View(ICommandContext ctx, Entity roof)
    {
        // The existing view is found by the roof id stored under ViewKey, so repeated calls return
        // one view per roof instead of creating duplicates.
        if (ctx.Model.OfClass("ZensarenView").FirstOrDefault(v => v.Str(ViewKey) == roof.Id) is { } existing)
            return existing;

        JsonObject p = new()
        {
            ["kind"] = "drafting", ["scale"] = 50, ["discipline"] = "Architecture",
            [ViewKey] = roof.Id,
        };
        var view = new Entity(ctx.NewId(), "ZensarenView", $"Unfolded covering · {roof.Name}", p);
        ctx.Add(view);
        return view;
    }
}
