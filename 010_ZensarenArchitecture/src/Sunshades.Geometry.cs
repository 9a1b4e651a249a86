/*
 * Builds a sunshade's solids and its plan symbols from a spec and a frame on a host element.
 * Geometry and PlanAt each resolve the spec and frame, then run Build, which adds solids to a
 * Builder under the roles "main", "support" and "glass" according to the spec's kind. Geometry
 * turns each non-empty role into one coloured part, and Plan classifies the same solids against a
 * cut height. The Builder is filled once per call and is only read afterwards.
 */
namespace Zensaren.Architecture;

using Geometry;
using Zensaren.Drawing;
using Zensaren.Model;
using Zensaren.Platform;

/// <summary>Sunshades on a wall, a door or window, or a facade line: their solids and their plan.</summary>
public static partial class Sunshades
{
    /// <summary>The projection: the element's own if positive, else the spec's.</summary>
    public static double Projection(Entity e, ShadeSpec s) => e?.NumOrNull("projection") is double p and > 0 ? p : s.Num("projection", 0.5);

    // ---------------- the parts, in the shade's own coordinates --------------------

    private static void Build(Builder b, ShadeSpec s, double projection)
    {
        var f = b.F;
        var length = f.Length; var height = f.Height;
        var P = projection;
        // A kind with no case here adds nothing, so Geometry later reports that the shade has no
        // body.
        switch (s.Kind.Key)
        {
            case "canopy":
            {
                var T = s.Num("thickness", 0);
                // The tilt is clamped to -30..45 degrees; because profiles use -Rise as the
                // height, a positive tilt lowers the outer edge, e.g. 10 degrees and P = 1 puts it
                // about 0.176 below the wall edge.
                var tan = Math.Tan(Math.Clamp(s.Num("tilt", 0), -30, 45) * Math.PI / 180);
                static double Rise(double y, double tan) => y * tan;
                // Any surface other than glass or louvred, including none, is drawn as a solid
                // slab.
                switch (s.Str("surface"))
                {
                    case "glass":
                        // The pane starts 0.03 out from the wall, is at least 0.01 thick and is
                        // trimmed 0.02 at each end; a separate support rail runs along the wall.
                        b.Along("glass", 0.02, length - 0.02, (0.03, 0), (P, -Rise(P, tan)), (P, -Rise(P, tan) + Math.Max(0.01, T)), (0.03, Math.Max(0.01, T)));
                        b.Along("support", 0, length, (0, -0.04), (0.06, -0.04), (0.06, 0.05), (0, 0.05));
                        break;
                    case "louvred":
                    {
                        // The frame width is at least 0.02 and at most the smaller of 0.3 and a
                        // third of the projection, the upper bound winning on a short projection,
                        // so the two frame sides never meet across the louvre field.
                        var fw = Math.Min(Math.Max(s.Num("frameWidth", 0), 0.02), Math.Min(0.3, P / 3));
                        // Two long frame bars sit at the inner and outer edges, then two short
                        // bars close the ends across the projection.
                        b.Along("main", 0, length, (0, 0), (fw, -Rise(fw, tan)), (fw, -Rise(fw, tan) + T), (0, T));
                        b.Along("main", 0, length, (P - fw, -Rise(P - fw, tan)), (P, -Rise(P, tan)), (P, -Rise(P, tan) + T), (P - fw, -Rise(P - fw, tan) + T));
                        foreach (var x in new[] { 0.0, length - fw })
                            b.Along("main", x, x + fw, (fw, -Rise(fw, tan)), (P - fw, -Rise(P - fw, tan)), (P - fw, -Rise(P - fw, tan) + T), (fw, -Rise(fw, tan) + T));
                        var spacing = Math.Max(0.03, s.Num("bladeSpacing", 0));
                        // Blades start half a spacing inside the inner bar and stop before the
                        // outer bar; with P = 1, fw = 0.1 and spacing 0.2 they sit at 0.2, 0.4,
                        // 0.6 and 0.8.
                        for (var a = fw + spacing / 2; a < P - fw - 1e-6; a += spacing)
                        {
                            // Each blade sits at half the slab thickness on the tilted line, and
                            // its width is capped at 1.5 times the spacing.
                            b.Along("main", fw, length - fw, Blade(a, -Rise(a, tan) + T / 2, Math.Min(s.Num("bladeWidth", 0), spacing * 1.5), 0.02, s.Num("bladeAngle", 0), "flat"));
                        }
                        break;
                    }
                    default: // solid
                        b.Along("main", 0, length, (0, 0), (P, -Rise(P, tan)), (P, -Rise(P, tan) + T), (0, T));
                        break;
                }
                var fascia = s.Num("fascia", 0);
                // The fascia is a 0.03 strip at the outer edge, hanging the fascia depth below it;
                // glass canopies get none.
                if (fascia > 0 && s.Str("surface") != "glass") b.Along("main", 0, length, (P - 0.03, -Rise(P, tan) - fascia), (P, -Rise(P, tan) - fascia), (P, -Rise(P, tan) + T), (P - 0.03, -Rise(P, tan) + T));
                // Supports are spaced at least 0.3 apart, so a tiny or zero spacing cannot pack
                // them too densely.
                var cz = Math.Max(0.3, s.Num("supportSpacing", 1.5));
                switch (s.Str("supports"))
                {
                    case "brackets":
                        foreach (var x in Spread(0.15, length - 0.15, cz)) b.Along("support", x - 0.025, x + 0.025, (0, 0), (0.75 * P, -Rise(0.75 * P, tan)), (0, -Math.Min(0.8, 0.6 * P)));
                        break;
                    case "tieRods":
                        // Rods run from a point on the wall above the canopy, at most 1.2 higher,
                        // to just inside the outer edge.
                        foreach (var x in Spread(0.15, length - 0.15, cz)) b.Rod("support", x, (0.02, T + Math.Min(1.2, 0.8 * P)), (P - 0.05, -Rise(P - 0.05, tan) + T), t: 0.02);
                        break;
                    case "posts":
                    {
                        // The floor level relative to the shade's origin, which is negative when
                        // the floor lies below the shade.
                        var topHeight = f.ZFloor - f.Z;
                        // Posts are spaced at least 2 apart.
                        foreach (var x in Spread(0.06, length - 0.06, Math.Max(cz, 2)))
                        {
                            var y = P - 0.08;
                            // A post is only drawn when more than 0.2 separates the floor from the
                            // canopy underside at the post.
                            if (-Rise(y, tan) - topHeight > 0.2) b.Box("support", x - 0.05, x + 0.05, y - 0.05, y + 0.05, topHeight, -Rise(y, tan));
                        }
                        break;
                    }
                }
                break;
            }
            case "fins":
            {
                var th = s.Num("thickness", 0);
                var standoff = s.Num("standoff", 0);
                var angle = Math.Clamp(s.Num("angle", 0), -75, 75) * Math.PI / 180;
                double ca = Math.Cos(angle), sa = Math.Sin(angle);
                // Fins are P deep, measured away from the wall.
                var fp = P;
                // The spacing defaults to 0.6.
                foreach (var z in Spread(th / 2, length - th / 2, s.Num("spacing", 0.6)))
                {
                    // The fin's centre is placed so that, at any angle, its inner end stays at the
                    // standoff distance from the wall.
                    double cx = z, cy = standoff + fp / 2 * ca;
                    b.Up("main", [Point(-fp / 2, -th / 2), Point(-fp / 2, th / 2), Point(fp / 2, th / 2), Point(fp / 2, -th / 2)], 0, height);
                    // Rotates the fin's local depth u and thickness v by the angle about its
                    // centre; at angle 0 the depth runs straight out from the wall.
                    Vec2 Point(double u, double v) => new Vec2(cx + u * sa + v * ca, cy + u * ca - v * sa);
                }
                // Rails are 0.06 tall at the bottom and top and at least 0.04 deep.
                if (s.Bool("rails")) foreach (var z in new[] { 0.0, height - 0.06 }) b.Box("support", 0, length, 0, Math.Max(0.04, standoff + 0.04), z, z + 0.06);
                break;
            }
            case "louvres":
            {
                double bd = s.Num("bladeDepth", 0), T2 = s.Num("bladeThickness", 0), H = s.Num("standoff", 0);
                var spacing = Math.Max(0.05, s.Num("spacing", 0));
                // With end plates the blade run is shortened by the 0.012 plate thickness at each
                // end.
                var zCut = s.Bool("endPlates") ? (plate: 0.012, c: length - 0.012) : (plate: 0.0, c: length);
                // Blades are laid from half a spacing below the top downwards while above zero;
                // the spacing is at least 0.05.
                for (var y = height - spacing / 2; y > 0; y -= spacing)
                    b.Along("main", zCut.plate, zCut.c, Blade(H + bd / 2, y, bd, T2, s.Num("angle", 0), s.Str("profile") ?? "flat"));
                if (zCut.plate > 0) { b.Box("support", 0, 0.012, 0, H + bd, 0, height); b.Box("support", length - 0.012, length, 0, H + bd, 0, height); }
                break;
            }
            case "eggcrate":
            {
                double depth = s.Num("thickness", 0), H = s.Num("standoff", 0);
                // Horizontal members span the full length and vertical members the full height,
                // both reaching from the standoff to standoff plus P.
                foreach (var y in Spread(depth / 2, height - depth / 2, s.Num("hSpacing", 0.45))) b.Box("main", 0, length, H, H + P, y - depth / 2, y + depth / 2);
                foreach (var x in Spread(depth / 2, length - depth / 2, s.Num("vSpacing", 0.5))) b.Box("main", x - depth / 2, x + depth / 2, H, H + P, 0, height);
                break;
            }
            case "screen":
            {
                var posT = Math.Max(0, s.Num("frameWidth", 0)); double hole = Math.Max(0.005, s.Num("holeSize", 0));
                // The pitch is at least 1.15 times the hole, so neighbouring holes never touch.
                double pitch = Math.Max(hole * 1.15, s.Num("pitch", 0)), depth = Math.Max(0.002, s.Num("thickness", 0)), fog = s.Num("standoff", 0);
                var pattern = s.Str("pattern") ?? "round";
                // Slots are three times as tall as they are wide.
                double holeW = pattern == "slots" ? hole : hole, holeH = pattern == "slots" ? hole * 3 : hole;
                var fogHeight = pattern == "slots" ? Math.Max(pitch, holeH * 1.15) : pitch;
                double wd = length - 2 * posT - holeW, hd = height - 2 * posT - holeH;
                // Capping the grid at 400 holes: length 3, height 2, no frame, hole 0.02 and pitch
                // 0.05 start at 60 by 40 holes and need five 25% growth steps to reach 20 by 13.
                while (wd > 0 && hd > 0 && (Math.Floor(wd / pitch) + 1) * (Math.Floor(hd / fogHeight) + 1) > 400)
                {
                    // Each pass adds a note, and Geometry turns any notes into a single warning.
                    pitch *= 1.25; fogHeight *= 1.25; b.Notes.Add("coarser");
                }
                if (wd > 0 && hd > 0)
                {
                    // One perforated strip per row of holes. The circle is a
                    // handful of segments — small, and enough to read as a hole.
                    int columns = (int)Math.Floor(wd / pitch) + 1, rows = (int)Math.Floor(hd / fogHeight) + 1;
                    // Whatever the last whole pitch leaves over is split equally on both sides, so
                    // the grid is centred in the frame.
                    double left = posT + holeW / 2 + (wd - (columns - 1) * pitch) / 2, bottom = posT + holeH / 2 + (hd - (rows - 1) * fogHeight) / 2;
                    for (var rowI = 0; rowI < rows; rowI++)
                    {
                        // Each strip runs midway to the neighbouring rows; the first starts at 0
                        // and the last ends at the full height, so the strips tile the screen
                        // without gaps.
                        var cy = bottom + rowI * fogHeight; double loE = rowI == 0 ? 0 : cy - fogHeight / 2, hiE = rowI == rows - 1 ? height : cy + fogHeight / 2;
                        var levelHoles = new List<IReadOnlyList<Vec2>>();
                        for (var colI = 0; colI < columns; colI++)
                        {
                            var cx = left + colI * pitch;
                            IReadOnlyList<Vec2> outline;
                            if (pattern == "round")
                            {
                                // A round hole is an octagon whose circumradius is half the hole
                                // size.
                                var seg = new List<Vec2>(); for (int k = 0; k < 8; k++) { double ang = 2 * Math.PI * k / 8; seg.Add(new Vec2(cx + Math.Cos(ang) * holeW / 2, cy + Math.Sin(ang) * holeW / 2)); }
                                outline = seg;
                            }
                            else { outline = new Vec2[] { new Vec2(cx - holeW / 2, cy - holeH / 2), new Vec2(cx + holeW / 2, cy - holeH / 2), new Vec2(cx + holeW / 2, cy + holeH / 2), new Vec2(cx - holeW / 2, cy + holeH / 2) }; }
                            levelHoles.Add(outline);
                        }
                        b.Plate("main", fog, fog + depth, new[] { new Vec2(0, loE), new Vec2(length, loE), new Vec2(length, hiE), new Vec2(0, hiE) }, levelHoles);
                    }
                }
                else b.Plate("main", fog, fog + depth, new[] { new Vec2(0, 0), new Vec2(length, 0), new Vec2(length, height), new Vec2(0, height) }, []);
                // Four 0.04 spacer blocks near the corners hold the plate off the wall, and only
                // when the standoff exceeds 0.005.
                foreach (var x in new[] { 0.05, length - 0.09 }) foreach (var y in new[] { 0.05, height - 0.09 }) if (fog > 0.005) b.Box("support", x, x + 0.04, 0, fog, y, y + 0.04);
                break;
            }
            case "awning":
            {
                // Drop = run times the tangent of the slope, which is clamped to 0..75 degrees;
                // for example, 15 degrees over 1.0 gives a drop of about 0.27.
                double run = P, drop = run * Math.Tan(Math.Clamp(s.Num("slope", 0), 0, 75) * Math.PI / 180);
                var valance = s.Num("valance", 0);
                // The 0.01 cover starts 0.12 from the wall and is trimmed 0.02 at each end.
                b.Along("main", 0.02, length - 0.02, (0.12, 0), (run, -drop), (run, -drop - 0.01), (0.12, -0.01));
                if (valance > 0) b.Along("main", 0.02, length - 0.02, (run, -drop), (run + 0.01, -drop), (run + 0.01, -drop - valance), (run, -drop - valance));
                b.Along("support", 0, length, (run - 0.04, -drop - 0.05), (run, -drop - 0.05), (run, -drop), (run - 0.04, -drop));
                if (s.Bool("cassette"))
                    b.Along("support", 0, length, (0, -0.06), (0.16, -0.06), (0.16, 0.1), (0, 0.1));
                if (s.Bool("arms"))
                    foreach (var x in new[] { 0.15, length - 0.15 }) b.Rod("support", x, (0.03, -Math.Min(0.7, drop + 0.5)), (run - 0.05, -drop - 0.03), t: 0.03);
                break;
            }
            case "pergola":
            {
                double len2 = P, rw = s.Num("rafterWidth", 0), rd = s.Num("rafterDepth", 0), bw = s.Num("beamWidth", 0), bd = s.Num("beamDepth", 0);
                // A 0.06 deep ledger along the wall carries the rafters' inner ends.
                b.Box("support", 0, length, 0, 0.06, 0, rd);
                // Rafters run from the ledger to 0.1 beyond the projection.
                foreach (var i in Spread(rw / 2, length - rw / 2, s.Num("rafterSpacing", 0.6))) b.Box("main", i - rw / 2, i + rw / 2, 0.06, len2 + 0.1, 0, rd);
                var zSeat = len2 - 0.05;
                // The beam sits below the rafters, its outer face 0.05 inside the projection.
                b.Box("main", 0, length, zSeat - bw, zSeat, -bd, 0);
                if (s.Bool("slats"))
                {
                    // The step is at least 1.2 times the slat size; the step > 0 test stops the
                    // loop from running forever when both values are zero.
                    double slat = s.Num("slatSize", 0), step = Math.Max(slat * 1.2, s.Num("slatSpacing", 0)); var y = 0.1;
                    if (step > 0)
                        for (; y + slat < len2 + 0.1; y += step) b.Box("main", 0, length, y, y + slat, rd, rd + slat);
                }
                if (s.Bool("posts"))
                {
                    var topHeight = f.ZFloor - f.Z; var ps = s.Num("postSize", 0);
                    // End posts are only drawn when more than 0.3 separates the floor from the
                    // beam's underside.
                    if (-bd - topHeight > 0.3) foreach (var x in new[] { ps / 2, length - ps / 2 }) b.Box("main", x - ps / 2, x + ps / 2, zSeat - bw / 2 - ps / 2, zSeat - bw / 2 + ps / 2, topHeight, -bd);
                }
                break;
            }
            case "jalousie":
            {
                double pitch = s.Num("slatWidth", 0), Hb = s.Num("standoff", 0), span = pitch, boxH = s.Num("boxHeight", 0), boxD = s.Num("boxDepth", 0);
                // The box sits above the opening, from its full height up by the box height.
                b.Box("main", 0, length, 0, Math.Max(boxD, Hb + span), height, height + boxH);
                // Lowered 1 leaves stop at 0, so the slats fill the whole height; lowered 0 gives
                // stop = height and no slats; with 0.5 and height 2 the slats stop at 1.0.
                var stop = height * (1 - Math.Clamp(s.Num("lowered", 1), 0, 1));
                var spacing = Math.Max(0.02, s.Num("spacing", 0));
                var railMargin = s.Bool("rails") ? 0.03 : 0.0; for (var y = height - spacing / 2; y > stop; y -= spacing)
                    b.Along("main", railMargin, length - railMargin, Blade(Hb + span / 2, y, span, Math.Max(0.001, s.Num("slatThickness", 0)), s.Num("angle", 0), "flat"));
                if (s.Bool("rails")) { b.Box("main", 0, 0.03, Hb, Hb + span, 0, height); b.Box("main", length - 0.03, length, Hb, Hb + span, 0, height); }
                break;
            }
        }
    }

    /// <summary>Which material a part takes: a shade has up to two kinds, glazing and the frame.</summary>
    private static string Mat(ShadeSpec s, string role) =>
        role == "glass" ? (s.Str("glassMaterial") ?? "Glass")
        : role == "support" ? (s.Str("supportMaterial") ?? s.Str("material") ?? "")
        : (s.Str("material") ?? "");

    // --------------------------------------------------------------------- the object

    /// <summary>Its solids, with a one-part-per-role split and a palette colour each.</summary>
    public static ElementGeometry Geometry(Entity e, IModelView m)
    {
        // With no frame to stand on, no solids are built and a diagnostic is returned.
        var s = SpecOf(m, e);
        if (FrameOf(e, m, s) is not { } f) return new ElementGeometry([], null,
            Diagnostics: new[] { "A sunshade needs a door or window, a wall or a line on a facade to stand on." });
        var b = new Builder(f);
        Build(b, s, Projection(e, s));
        // One part per role for everything the builder drew.
        var parts = new List<GeometryPart>();
        // This fixed order sets the order of the parts; roles with no solids are skipped.
        foreach (var role in new[] { "main", "support", "glass" })
        {
            if (!b.Parts.TryGetValue(role, out var kin) || kin.Count == 0) continue;
            var name = RoleNames[role];
            var matName = Mat(s, role);
            // An empty material name looks nothing up, and the part's material id is then null.
            var matEntity = matName.Length > 0 ? Materials.Find(m, matName) : null;
            // Colour with the user-material override; fall back to the default hex when no Material entity.
            var color = matEntity is not null ? Materials.ColorOf(m, matEntity.Id)
                      : matName.Length > 0 ? Materials.DefaultColor(matName)
                      : "#9a9fa6";
            parts.Add(new GeometryPart(name, color,
                Openings.Combine(kin, "sunshade:" + role), matEntity?.Id, "sunshade:" + role));
        }
        if (parts.Count == 0) return new ElementGeometry([], null,
            Diagnostics: new[] { "The sunshade has no body: make it longer or higher." });
        var plan = Plan(b, f);
        // The extent is the frame's base line, from its start to its length along the wall.
        var extent = new[] { f.At(0, 0, 0).Xy, f.At(f.Length, 0, 0).Xy };
        return new ElementGeometry(parts, plan, extent, b.Notes.Count > 0 ? new[] { "The perforation is drawn coarser than it is (too many holes to draw)." } : null);
    }

    /// <summary>
    /// The plan at a section's cut height above the floor.
    /// </summary>
    public static IReadOnlyList<PlanItem>? PlanAt(Entity e, IModelView m, double cut)
    {
        var s = SpecOf(m, e);
        // Rebuilds the solids for this call alone; with no frame there is no plan and null is
        // returned.
        if (FrameOf(e, m, s) is not { } f) return null;
        var b = new Builder(f); Build(b, s, Projection(e, s));
        return Plan(b, f, cut);
    }

    /// <summary>
    /// The plan: each cut part's outline drawn heavy, the parts below or above the cut merged
    /// per role into a symbol or an overhead outline, and first an outline around all of it.
    /// </summary>
    private static List<PlanItem> Plan(Builder b, ShadeFrame f, double cutHeight = 1.2)
    {
        // The cut height is measured from the frame's floor level; Geometry's plan uses the
        // default of 1.2.
        var cut = f.ZFloor + cutHeight;
        var outs = new List<PlanItem>();
        var seen = new HashSet<string>(); // each cut outline once
        var hull = new List<Vec2>();
        var band = new Dictionary<(string R, string V), List<Vec2>>(); // uncut parts, merged per role and variant
        foreach (var (role, kin) in b.Parts)
            foreach (var s in kin)
            {
                var lo = s.Vertices.Min(v => v.Z); var hi = s.Vertices.Max(v => v.Z);
                var pts = Polygon2.ConvexHull(s.Vertices.Select(v => v.Xy));
                // Solids whose footprint collapses to fewer than three hull points, such as a
                // vertical sheet seen edge-on, are left out of the plan and the outline.
                if (pts.Length < 3) continue;
                hull.AddRange(pts);
                // A solid spanning the cut is drawn heavy, one wholly below it becomes a symbol,
                // and one wholly above it becomes an overhead outline.
                var variant = lo <= cut && hi >= cut ? "heavy" : hi < cut ? "symbol" : "overhead";
                if (variant != "heavy")
                { if (!band.TryGetValue((role, variant), out var acc)) band[(role, variant)] = acc = []; acc.AddRange(pts); continue; }
                // The key rounds to three decimals, so identical cut outlines, such as coinciding
                // blades, are drawn once.
                var key = variant + string.Join(";", pts.Select(p => $"{Math.Round(p.X, 3)},{Math.Round(p.Y, 3)}"));
                if (seen.Add(key)) outs.Add(new PlanItem(variant, true, pts));
            }
        foreach (var ((_, variant), acc) in band)
        { var p = Polygon2.ConvexHull(acc); if (p != null && p.Length >= 3) outs.Add(new PlanItem(variant, true, p)); }

        // The overall outline goes first in the list, ahead of every other item.
        if (hull.Count >= 3) outs.Insert(0, new PlanItem("hit", true, Polygon2.ConvexHull(hull)));
        return outs;
    }
}
