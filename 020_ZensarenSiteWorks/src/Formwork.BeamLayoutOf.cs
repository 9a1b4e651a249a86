/*
 * Builds the formwork layout for a beam. It reads the host's faces and finds the stretches of the
 * beam axis that no blocking column, beam or wall footprint covers. Along each side it cuts those
 * free stretches at slab and crossing-beam footprints into side pieces, each as tall as the gap
 * from the beam bottom up to the lowest covering soffit. Props and yokes are spread over the same
 * free stretches. `Chosen` and `FreeEnd` pick which vertical faces of a host receive formwork.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.SiteWorks;

public static partial class Formwork
{
    /// The layout for a host beam, or null when the host is not a beam (or its faces are missing).
    public static BeamLayout BeamLayoutOf(Entity e, IModelView m, IServices services)
    {
        var host = HostOf(m, e);
        if (host is null || host.Class != "IfcBeam") return null;
        // `ToDictionary` throws if two faces share a role, so roles must be unique per host.
        var faces = ElementFaces.Of(services, host, m).ToDictionary(x => x.Role);
        if (!faces.TryGetValue("Axis", out var axis) ||
            !faces.TryGetValue("End.Start", out var endStart) ||
            !faces.TryGetValue("Bottom", out var bottom) ||
            !faces.TryGetValue("Top", out var top)) return null;
        var spec = ReadBeam(TypeOf(m, e)?.Attrs["spec"] as JsonObject);
        var issues = new List<string>();
        // Every side-piece height is measured from `zb`, the lowest bottom-face point, up to at
        // most `zt`, the highest top-face point.
        double zb = bottom.Outline.Min(p => p.Z);
        double zt = top.Outline.Max(p => p.Z);
        var ctx = new LayoutContext { services = services, model = m, topZ = zt, baseZ = zb };
        var l = new Axis(axis.Outline.Select(p => p.Xy).ToList());
        ctx.spanLength = l.Length;
        var ends = ctx.ends = endStart.Outline.Select(p => p.Xy).ToList();
        // `eb` serves as the beam width: each side line below is the axis offset by half of it.
        double eb = ends.SelectMany(ctx.DistancesToEnds).Max();
        var facesBelow = FacesOf(e);
        var vbodies = Bodies(m, services, host.Id, "IfcColumn", "IfcBeam", "IfcWall");
        var vhbodies = vbodies.Where(ctx.IsBlockingBody).ToList();
        var vsupports = new List<(double A, double B)>();
        // Each axis segment is clipped against the blocking footprints. The resulting 0..1
        // intervals become span fractions. For example, a segment from station 2 to 4 on an 8 m
        // span with interval (0.25, 0.5) gives (2.5/8, 3/8).
        for (int s = 0; s < l.Segments; s++)
        {
            double sa = l.StationOf(s), sb = l.StationOf(s + 1);
            double t0 = sa;
            var seg = new List<(double, double)>();
            foreach (var body in vhbodies)
                Zensaren.Geometry.Polygon2.InsideIntervals([body.Footprint], l.Points[s], l.Points[s + 1], 0, 1, seg);
            foreach (var (A, B) in seg) vsupports.Add(((t0 + (sb - t0) * A) / ctx.spanLength, (t0 + (sb - t0) * B) / ctx.spanLength));
        }
        // Free stretches are the complement of the supports, scaled back by `ScaleRange`.
        // Stretches 0.01 long or shorter are dropped.
        var free = ctx.free = Zensaren.Geometry.Polygon2.Outside(vsupports).Select(ctx.ScaleRange).Where(x => x.B - x.A > 0.01).ToList();
        var vslabs = m.OfClass("IfcSlab")
            .Select(ctx.FindSlabFaces)
            .Where(x => x.Item1 is not null && x.Item2 is not null)
            .Select(x => (Outline: x.Item1.Outline.Select(p => p.Xy).ToArray(), Z: x.Item1.Outline[0].Z, OtherZ: x.Item2.Outline[0].Z))
            .Where(ctx.IsRelevantBody).ToList();
        var vvols = vbodies.Where(ctx.IsBeamAcross).ToList();
        var pieces = new List<SidePiece>();
        double tapeLength = 0;
        var chamfered = spec.Chamfer > 0
            ? facesBelow.Where(r => r is "Edge.BottomLeft" or "Edge.BottomRight").ToList() : new List<string>();
        var ea2 = faces.TryGetValue("End.End", out var endEnd)
            ? endEnd.Outline.Select(p => p.Xy).ToList() : null;
        foreach (var (side, sign) in new[] { ("Side.Left", 1.0), ("Side.Right", -1.0) })
        {
            var line = l.Offset(sign * eb / 2);
            // Snapping the side line's ends to the nearest end-face points makes the pieces meet
            // the end faces exactly.
            line[0] = ends.MinBy(p => (p - line[0]).Length);
            if (ea2 != null)
                line[^1] = ea2.MinBy(p => (p - line[^1]).Length);
            string edge = sign > 0 ? "Edge.BottomLeft" : "Edge.BottomRight";
            for (int s = 0; s < l.Segments; s++)
            {
                var a = line[s];
                var b = line[s + 1];
                double sa = l.StationOf(s), sb = l.StationOf(s + 1);
                // Ratio of side-line length to axis length, with `Max` guarding zero-length
                // segments. Chamfer tape adds the free overlap on the axis times this ratio.
                double perMetre = (b - a).Length / Math.Max(sb - sa, 1e-12);
                if (chamfered.Contains(edge))
                    tapeLength += ctx.FreeOverlap(sa, sb) * perMetre;
                if (!facesBelow.Contains(side)) continue;
                var normal = l.Dir(s).Perp * sign;
                // The 2 cm outward shift makes the footprint tests catch slabs and beams beside
                // this face rather than the beam's own body.
                var cut = normal * 0.02;
                var cuts = new List<double> { 0, 1 };
                // Free-stretch boundaries inside the segment become segment parameters. For
                // example, with `sa`=2 and `sb`=4, a boundary at 3 gives 0.5.
                foreach (var (A, B) in free) { foreach (double S in new[] { A, B }) { if (S > sa && S < sb) cuts.Add((S - sa) / (sb - sa)); } }
                var cover = new List<(double, double)>();
                foreach (var (outline, _, _) in vslabs)
                    Zensaren.Geometry.Polygon2.InsideIntervals([outline], a + cut, b + cut, 0, 1, cover);
                foreach (var body in vvols)
                    Zensaren.Geometry.Polygon2.InsideIntervals([body.Footprint], a + cut, b + cut, 0, 1, cover);
                foreach (var (A, B) in cover) { cuts.Add(A); cuts.Add(B); }
                cuts = cuts.Distinct().Order().ToList();
                for (int g = 0; g + 1 < cuts.Count; g++)
                {
                    double t0 = cuts[g], t1 = cuts[g + 1];
                    if (t1 - t0 < 1e-6) continue;
                    double mid = sa + (sb - sa) * (t0 + t1) / 2;
                    // Only gaps whose midpoint lies in a free stretch become pieces. Gaps over
                    // supports get no side form.
                    if (!free.Any(x => mid > x.A && mid < x.B)) continue;
                    var probe = a + (b - a) * ((t0 + t1) / 2) + cut;
                    // Height starts at the beam top and drops to the lowest slab level or
                    // crossing-body bottom found over the probe point.
                    double topZ = zt;
                    foreach (var (outline, z, _) in vslabs)
                        if (Polygon2.Contains(outline, probe)) topZ = Math.Min(topZ, z);
                    foreach (var body in vvols)
                        if (Polygon2.Contains(body.Footprint, probe)) topZ = Math.Min(topZ, body.Bottom);
                    double height = topZ - zb;
                    if (height <= 1e-6) continue;
                    var fa = a + (b - a) * t0;
                    var fb = a + (b - a) * t1;
                    // A piece is merged into the previous one when it is on the same side, starts
                    // where that piece ends, has the same height and is collinear with it. This
                    // keeps a straight run as one piece.
                    if (pieces.Count > 0 && pieces[^1].Side == side
                        && (pieces[^1].B - fa).Length < 1e-6 && Math.Abs(pieces[^1].Height - height) < 1e-6
                        && Vec2.Cross(pieces[^1].B - pieces[^1].A, fb - fa) is var cp && Math.Abs(cp) < 1e-9)
                        pieces[^1] = pieces[^1] with { B = fb };
                    else pieces.Add(new SidePiece(side, fa, fb, normal, height));
                }
            }
        }

        bool solidProps = facesBelow.Contains("Bottom");
        var supports = new Support(m, services, null);
        double propFoot = zb - spec.Plywood - spec.BearerHeight;  // on the ledger, not the floor
        var props = new List<Prop>();
        int yokes = 0;
        // Takes the first yoke that passes `FitsDepth`, otherwise the last listed one.
        var yoke = spec.Yokes.FirstOrDefault(ctx.FitsDepth) ?? spec.Yokes[^1];
        foreach (var (A, B) in free)
        {
            // Props are placed only when the beam bottom is formed. They keep an end margin of 0.3
            // m, or half the stretch if it is shorter.
            if (solidProps) foreach (double S in LayoutHelpers.Spread(A, B, spec.PropSpacing, Math.Min(0.3, (B - A) / 2)))
                {
                    var p = l.PointAt(S);
                    double g = supports.At(p, propFoot);
                    props.Add(new Prop(p, g, propFoot, PropFor(spec.Props, propFoot - g)));
                }
            if (pieces.Count > 0) yokes += LayoutHelpers.Spread(A, B, yoke.Spacing, Math.Min(0.15, (B - A) / 2)).Count;
        }
        // `Take(1)` yields a single issue that reports the count of unfit props and the length
        // needed by the first one.
        foreach (var unfit in props.Where(p => p.Size is null).Take(1))
            issues.Add($"{props.Count(x => x.Size is null)} prop(s) need a length no prop of the type takes ({LayoutHelpers.M(unfit.Length)} m here).");
        return new BeamLayout(spec, l, eb, zb, zt, free, solidProps, pieces, tapeLength, props, yokes, issues);
    }

    /// An end is a free end: no other wall's body touches its outer face.
    static bool FreeEnd(Entity wall, ElementFace end, IModelView m, IServices services)
    {
        // Probe point 3 cm beyond the end face's centre, along its horizontal normal. The end
        // counts as free when no other wall's top outline contains it.
        var probe = end.Centre.Xy + new Vec2(end.Normal.X, end.Normal.Y).Normalized() * 0.03;
        return !m.OfClass("IfcWall").Where(w => w.Id != wall.Id).Any(w =>
        {
            var top = ElementFaces.Find(services, w, m, "Top");
            return top is not null && Polygon2.Contains(top.Outline.Select(p => p.Xy).ToList(), probe);
        });
    }

    static List<ElementFace> Chosen(Entity host, IReadOnlyList<ElementFace> faces, IReadOnlyList<string> want,
        IModelView m, IServices services)
    {
        // Keeps non-edge faces whose normal is within about 17° of horizontal, that is, the
        // upright faces.
        var horiz = faces.Where(f => !f.IsEdge && Math.Abs(f.Normal.Normalized().Z) < 0.3).ToList();
        // Without any of the keywords, only faces whose roles are named explicitly are returned.
        if (!want.Contains("Auto") && !want.Contains("Sides") && !want.Contains("Zones") && !want.Contains("Ends")) return horiz.Where(f => want.Contains(f.Role)).ToList();
        var chosen = horiz.Where(f => want.Contains(f.Role)).ToList();
        static bool Zone(ElementFace f) => f.Role.StartsWith("Zone[", StringComparison.Ordinal);
        static bool End(ElementFace f) => f.Role.StartsWith("End.", StringComparison.Ordinal);
        // For walls, Auto prefers zone faces when any exist. Otherwise it falls back to both face
        // sides plus the free ends.
        if (host.Class == "IfcWall")
        {
            var zones = horiz.Where(Zone).ToList();
            var freeEnds = horiz.Where(End).Where(f => FreeEnd(host, f, m, services)).ToList();
            if (want.Contains("Zones") || (want.Contains("Auto") && zones.Count > 0)) chosen.AddRange(zones);
            if (want.Contains("Sides") || (want.Contains("Auto") && zones.Count == 0))
                chosen.AddRange(horiz.Where(f => f.Role is "Face.Left" or "Face.Right"));
            if (want.Contains("Ends") || (want.Contains("Auto") && zones.Count == 0)) chosen.AddRange(freeEnds);
        }
        else if (want.Contains("Auto") || want.Contains("Sides")) chosen.AddRange(horiz);
        // Explicitly named roles come first, and `DistinctBy` keeps that first face per role when
        // keywords add it again.
        return chosen.DistinctBy(f => f.Role).ToList();
    }
}
