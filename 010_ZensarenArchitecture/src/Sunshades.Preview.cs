using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

public static partial class Sunshades
{
    /// <summary>
    /// The wall on the given storey (the first storey when none is given) that contains both points.
    /// </summary>
    static Entity WallUnder(IModelView m, string? storeyId, Vec2 a, Vec2 b)
    {
        // With no storey given and no storeys in the model, storeyId stays null, so only walls
        // whose storey lookup also gives null can match.
        storeyId ??= Spatial.Storeys(m).FirstOrDefault()?.Id;
        // Returns null when no wall holds both points; the null-forgiving operator hides this from
        // callers.
        return m.OfClass("IfcWall").FirstOrDefault(w =>
            Spatial.StoreyOf(m, w.Id)?.Id == storeyId
            && HostedOpenings.Inside(m, w, a) && HostedOpenings.Inside(m, w, b))!;
    }
    /// <summary>One preview stroke as the shell draws it: its [x, y] points, its weight, and
    /// whether it is closed and dashed.</summary>
    static JsonNode Stroke(IEnumerable<Vec2> pts, string weight, bool closed, bool dashed) => new JsonObject
    {
        ["pts"] = new JsonArray([.. pts.Select(p => (JsonNode)new JsonArray(p.X, p.Y))]),
        ["weight"] = weight, ["closed"] = closed, ["dashed"] = dashed,
    };

    public static JsonObject Preview(ShadeSpec s, double? length = null, double? height = null)
    {
        const double ow = 1.2, oh = 1.5;          // typical window width and height for previews
        const double sill = 0.9;                  // sill 900 mm above tile level
        bool over = s.Kind.Over;                  // drop-over arrangement
        // An explicit length/height overrides the body size; over kinds have no body height.
        double bodyW = length ?? (ow + s.Num("overhangLeft", 0) + s.Num("overhangRight", 0));
        double bodyH = over ? 0 : (height ?? (oh + s.Num("below", 0) + s.Num("above", 0)));
        // For over kinds the frame starts above the head, e.g. 0.9 + 1.5 + gap 0.1 = 2.5;
        // otherwise it starts at the sill minus "below", e.g. 0.9 - 0.2 = 0.7.
        double gapV = over ? sill + oh + s.Num("gap", 0) : sill - s.Num("below", 0);

        var b = new Builder(new ShadeFrame(new Vec2(0, 0), new Vec2(1, 0), new Vec2(0, 1), gapV, bodyW, bodyH, 0, sill));
        Build(b, s, s.Num("projection", 0.5));
        var all = b.Parts.SelectMany(x => x.Value.Select(v => (x.Key, v))).ToList();
        double ovl = s.Num("overhangLeft", 0);
        var front = new List<JsonNode>();
        var plan = new List<JsonNode>();
        var sec = new List<JsonNode>();
        // Opening outline in the front view.
        front.Add(Stroke(new[] { new Vec2(ovl, sill), new Vec2(ovl + ow, sill), new Vec2(ovl + ow, sill + oh), new Vec2(ovl, sill + oh) }, "thin", true, false));
        var drawn = new HashSet<string>();
        foreach (var (_, sd) in all)
        {
            var pts = Polygon2.ConvexHull(sd.Vertices.Select(v => new Vec2(v.X, v.Z)));   // elevation: X–Z
            // A hull is drawn only once per view: the key is its points rounded to 3 decimals, and
            // the "f"/"p" prefix keeps front and plan keys apart in the shared set.
            if (pts.Length >= 3 && drawn.Add("f" + string.Join(";", pts.Select(p => $"{Math.Round(p.X, 3)},{Math.Round(p.Y, 3)}")))) front.Add(Stroke(pts, "outline", true, false));

            // Plan: outline of each part in X–Y; over kinds are drawn thin.
            var ppts = Polygon2.ConvexHull(sd.Vertices.Select(v => v.Xy));
            if (ppts.Length >= 3 && drawn.Add("p" + string.Join(";", ppts.Select(p => $"{Math.Round(p.X, 3)},{Math.Round(p.Y, 3)}")))) plan.Add(Stroke(ppts, over ? "thin" : "cut", true, over));

            // Section: cut each part with the vertical plane at mid-width and take the
            // convex hull of the crossing points.
            double lo = bodyW / 2;
            var xs = new List<Vec2>();
            foreach (var f in sd.Faces)
            {
                for (int i = 0; i < f.Outer.Length; i++)
                {
                    var va = sd.Vertices[f.Outer[i]]; var vb = sd.Vertices[f.Outer[(i + 1) % f.Outer.Length]];
                    // The test is half-open (one end <= lo, the other > lo), so an edge with both
                    // ends on the plane is skipped and no crossing divides by zero.
                    if ((va.X <= lo && vb.X > lo) || (vb.X <= lo && va.X > lo))
                    { double t = (lo - va.X) / (vb.X - va.X); xs.Add(new(va.Y + (vb.Y - va.Y) * t, va.Z + (vb.Z - va.Z) * t)); }
                }
            }
            var cut = Polygon2.ConvexHull(xs);
            if (cut.Length >= 3) sec.Add(Stroke(cut, "cut", true, false));
        }
        // Wall face line from the lowest point (or the tile line) up to the sill, and
        // from the head up to just past the body's top.
        double wallHw = Math.Min(0, all.Count > 0 ? all.Min(x => x.v.Vertices.Min(v => v.Z)) : 0);
        // The wall line always runs at least 0.3 above the head (2.7 with the defaults), and
        // further when a part reaches higher.
        double headLevel = Math.Max(sill + oh + 0.3, all.Count > 0 ? all.Max(x => x.v.Vertices.Max(v => v.Z)) : 0);
        sec.Add(Stroke(new[] { new Vec2(0, wallHw), new Vec2(0, sill) }, "cut", false, false));
        sec.Add(Stroke(new[] { new Vec2(0, sill + oh), new Vec2(0, headLevel) }, "cut", false, false));
        // Opening reveal between sill and head.
        sec.Add(Stroke(new[] { new Vec2(-0.05, sill), new Vec2(0.02, sill), new Vec2(0.02, sill + oh), new Vec2(-0.05, sill + oh) }, "thin", true, false));
        // Wall line in plan either side of the opening.
        sec.ToString();
        // Both wall segments stop at the opening edges, which shift right by overhangLeft so the
        // opening sits inside the body width.
        plan.Add(Stroke(new[] { new Vec2(-0.3, 0), new Vec2(ovl, 0) }, "cut", false, false));
        plan.Add(Stroke(new[] { new Vec2(ovl + ow, 0), new Vec2(bodyW + 0.3, 0) }, "cut", false, false));

        var verts = all.SelectMany(x => x.v.Vertices).ToList();
        return new JsonObject
        {
            ["front"] = new JsonObject { ["strokes"] = new JsonArray(front.ToArray()) },
            ["section"] = new JsonObject { ["strokes"] = new JsonArray(sec.ToArray()) },
            ["plan"] = new JsonObject { ["strokes"] = new JsonArray(plan.ToArray()) },
            ["width"] = Math.Round(bodyW, 4), ["depth"] = verts.Count > 0 ? Math.Round(verts.Max(v => v.Y), 4) : 0.0,
            ["height"] = verts.Count > 0 ? Math.Round(verts.Max(v => v.Z) - verts.Min(v => v.Z), 4) : 0.0,
            ["over"] = over,
        };
    }
}
