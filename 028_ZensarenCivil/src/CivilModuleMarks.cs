using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>The terrains' and platforms' marks in a view.</summary>
public sealed partial class CivilModule
{
    /// <summary>A terrain in a view: its spot levels, its slope tags, its major contours'
    /// levels where it asks for contour labels, and its cut and fill at the grid it asks for.</summary>
    private static IEnumerable<ViewMark> TerrainMarks(ViewContext c, string storey)
    {
        var m = c.Model;
        var site = SitePlans.Of(c.View) is not null;
        var hidden = ViewHiding.Hidden(c.View);
        var visibility = VisibilityGraphics.Of(m, c.View);
        var text = ViewTexts.Notation(c);
        foreach (var e in Terrains.All(m))
        {
            if (hidden.Contains(e.Id) || visibility.Hides(e)) continue;
            if (!site && Spatial.StoreyOf(m, e.Id)?.Id != storey) continue;
            var t = Terrains.Of(e);
            if (t.Tin.Triangles.Count == 0) continue;
            double? Z(Vec2 p) => t.ElevationAt(p.X, p.Y);
            var mark = new ViewMark(e.Id);
            // A spot level: a cross on the ground and its level beside it, in its own datum.
            foreach (var (at, datum) in Terrains.SpotLevels(e))
            {
                if (Z(at) is not { } z) continue;
                var arm = 1.2 * c.Mm;
                mark.Line(at - new Vec2(arm, arm), at + new Vec2(arm, arm), "LEVELS", Pens.Default.Item2, "#000000");
                mark.Line(at - new Vec2(arm, -arm), at + new Vec2(arm, -arm), "LEVELS", Pens.Default.Item2, "#000000");
                mark.Text(new PenText(at + new Vec2(1.8 * c.Mm, 0.6 * c.Mm), LevelDatum.Text(c, z, own: datum),
                    text.Height * 0.8, 0, "start", "bottom", false, text.Font), "#000000");
                mark.Snaps.Add(at);
            }
            // A slope tag: at a point, the fall of the ground there; on two points, the grade
            // between them. The arrow points downhill.
            foreach (var s in Terrains.SlopeTags(e))
            {
                var a = new Vec2(s[0], s[1]);
                Vec2 from, to;
                double grade;
                if (s.Length == 4)
                {
                    var b = new Vec2(s[2], s[3]);
                    if (Z(a) is not { } za || Z(b) is not { } zb || (b - a).Length < 1e-9) continue;
                    (from, to) = za >= zb ? (a, b) : (b, a);
                    grade = Math.Abs(za - zb) / (b - a).Length;
                }
                else
                {
                    const double h = 0.25;
                    if (Z(a + new Vec2(h, 0)) is not { } xp || Z(a - new Vec2(h, 0)) is not { } xm
                        || Z(a + new Vec2(0, h)) is not { } yp || Z(a - new Vec2(0, h)) is not { } ym) continue;
                    var down = new Vec2(xm - xp, ym - yp) * (1 / (2 * h));
                    grade = down.Length;
                    if (grade < 1e-6) continue;
                    var half = 3 * c.Mm;
                    (from, to) = (a - down.Normalized() * half, a + down.Normalized() * half);
                }
                if ((to - from).Length < 1e-9) continue;
                DrawSlopeArrow(mark, from, to, c.Mm, $"{grade * 100:0.0} %", text.Height, text.Font);
                mark.Snaps.Add(a);
            }
            // The level of each major contour, halfway along it.
            if (e.Attrs["contourLabels"] is JsonValue labels && labels.TryGetValue<bool>(out var on) && on)
            {
                var step = Terrains.DrawnInterval(e, t);
                foreach (var item in Terrains.ContourItems(e, t, []).Where(i => i.Kind == "contourMajor"))
                {
                    if (MidpointTangent(item.Points) is not { } mid || Z(mid.At) is not { } z) continue;
                    var level = step > 0 ? Math.Round(z / step) * step : z;
                    mark.Text(new PenText(mid.At, LevelDatum.Text(c, level), text.Height * 0.7,
                        -Standards.ReadableDeg(-Math.Atan2(mid.Direction.Y, mid.Direction.X) * 180 / Math.PI),
                        "middle", "middle", false, text.Font), "#5a4a2a");
                }
            }
            // Cut and fill: the change from the existing ground at every grid point, red where
            // it is cut, blue where it is filled.
            if (Terrains.DrawnGrid(e, t) is { } grid)
            {
                var existing = Terrains.Existing(e);
                var (min, max) = t.Bounds;
                for (var gx = Math.Ceiling(min.X / grid - 1e-9) * grid; gx <= max.X + 1e-9; gx += grid)
                    for (var gy = Math.Ceiling(min.Y / grid - 1e-9) * grid; gy <= max.Y + 1e-9; gy += grid)
                    {
                        if (t.ElevationAt(gx, gy) is not { } now || existing.ElevationAt(gx, gy) is not { } was) continue;
                        var dz = now - was;
                        if (Math.Abs(dz) < 0.005) continue;
                        mark.Text(new PenText(new Vec2(gx, gy), (dz > 0 ? "+" : "−") + Math.Abs(dz).ToString("0.00", CultureInfo.InvariantCulture),
                            text.Height * 0.6, 0, "middle", "middle", false, text.Font), dz < 0 ? "#c0392b" : "#1f5f8b");
                    }
            }
            if (mark.Lines.Count > 0 || mark.Texts.Count > 0) yield return mark;
        }
    }

    /// <summary>A platform in a view: its level, at a point inside its outline.</summary>
    private static IEnumerable<ViewMark> PadMarks(ViewContext c, string storey)
    {
        var m = c.Model;
        var site = SitePlans.Of(c.View) is not null;
        var hidden = ViewHiding.Hidden(c.View);
        var visibility = VisibilityGraphics.Of(m, c.View);
        var text = ViewTexts.Notation(c);
        foreach (var terrain in Terrains.All(m))
        {
            if (!site && Spatial.StoreyOf(m, terrain.Id)?.Id != storey) continue;
            foreach (var pad in Terrains.Pads(m, terrain.Id))
            {
                if (hidden.Contains(pad.Id) || visibility.Hides(pad)) continue;
                var outline = ArcOutline.BuiltOf(pad, "contour", "arcs");
                if (outline.Count < 3 || pad.NumOrNull("elevation") is not { } z) continue;
                var mid = Polygon2.InteriorPoint(outline);
                var mark = new ViewMark(pad.Id);
                mark.Text(new PenText(mid, LevelDatum.Text(c, z), text.Height * 0.8, 0, "middle", "middle", false, text.Font), "#000000");
                mark.Snaps.Add(mid);
                yield return mark;
            }
        }
    }
}
