/*
 * Turns a balcony entity's settings into solids in a local frame, then hands them on as world
 * geometry, IFC quantity sets and a JSON section sketch. Frame fixes the placement from a wall, a
 * contour or a point. Outline draws the slab ring with a role for each edge, and Build stacks
 * slab, thermal break, finish, soffit, drip, rails, supports, fascia and loggia recess onto a
 * BalconyLayout. Geometry, Quantities and Describe read that layout's Parts, Outline, Rails and
 * support lists. In the frame, u runs along the wall, v runs outward from the wall face at v = 0,
 * and z keeps absolute heights. Outline and roles stay index-aligned throughout: role i names the
 * edge from point i to point i + 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Architecture.Stairs;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Balconies;

/// <summary>Builds a balcony's slab, finish, rail and supports from its settings, in the balcony's own frame, for the
/// model view, the IFC quantities and the section sketch.</summary>
public static class BalconyBuilder
{
    /// <summary>Where the balcony stands and which way it faces: on its wall (<c>wallId</c>, <c>along</c>, <c>side</c>),
    /// along the first edge of its contour, or at <c>at</c> turned by <c>rotation</c> degrees (0 = facing +Y). Null where
    /// none of these is given.</summary>
    public static BalconyFrame? Frame(IModelView m, Entity e)
    {
        double elevation = Spatial.Elevation(m, e);
        // The walking level is the storey elevation plus baseOffset. It becomes the frame's Top,
        // and every height Build makes starts from it.
        double balconyTop = elevation + e.Num("baseOffset");
        Entity? wall = m.Get(e.Str("wallId") ?? "");
        // The wall is used only when the id resolves to an IfcWall whose section has at least one
        // layer. Otherwise placement falls through to the contour, then to `at`.
        if (wall is not null && wall.Class == "IfcWall" && Walls.Section(m, wall).Count > 0)
        {
            double along = e.Num("along");
            var f = Openings.FrameOf(m, wall, along);
            // A negative `side` sets it on the wall's other face.
            int side = e.Num("side", 1.0) < 0 ? -1 : 1;
            // YMax and YMin are the wall's two faces across its axis, so the balcony's origin
            // lands on the face the side picks.
            double s = side > 0 ? f.YMax : f.YMin;
            // With side −1, both the direction and the normal are negated. That is a half turn, so
            // the frame keeps its handedness and local +v still points away from the chosen face.
            return new BalconyFrame(f.Start + f.Dir * along + f.Left * s, f.Dir * side, f.Left * side,
                balconyTop, elevation, wall, f.YMax - f.YMin, elevation + wall.Num("baseOffset"), Walls.HeightOf(m, wall));
        }
        // A contour: its first edge lies against the wall, and the normal is turned toward the contour's middle.
        List<Vec2>? pts = Points(e);
        if (pts != null && pts.Count >= 3)
        {
            // This is the plain mean of the vertices, not the area centroid; it only has to fall
            // on the contour's side of its first edge.
            var cc = new Vec2(pts.Average(p => p.X), pts.Average(p => p.Y));
            var e0 = pts[0]; var e1 = pts[1];
            var along = e1 - e0;
            var dir = along.Normalized();
            var normal = dir.Perp;
            // Whichever way Perp turns, flipping both vectors leaves the normal with a positive
            // dot product toward the middle, so local +v points into the contour.
            if (Vec2.Dot(cc - e0, normal) < 0)
            {
                dir = -dir; normal = -normal;
            }
            // There is no wall here, so thickness is 0, the wall base is the storey elevation and
            // the wall height defaults to 3. The loggia code reads these values.
            return new BalconyFrame((e0 + e1) * 0.5, dir, normal, balconyTop, elevation, null, 0, elevation, 3);
        }
        // This is the last fallback. Without `at`, the balcony has no frame, and Build and
        // Geometry produce nothing.
        Vec2? at = Platform.Args.TryPoint(e.Attrs["at"]);
        if (at == null)
        {
            return null;
        }
        // Degrees become radians, so a rotation of 90 gives an along-wall direction of (0, 1); the
        // outward normal is its Perp.
        double r = e.Num("rotation") * Math.PI / 180.0;
        var wallDir = new Vec2(Math.Cos(r), Math.Sin(r));
        // Negating the direction also negates its Perp, so `flip` turns the balcony to face the
        // other way.
        if (e.Bool("flip"))
        {
            wallDir = -wallDir;
        }

        return new BalconyFrame(at.Value, wallDir, wallDir.Perp, balconyTop, elevation, null, 0, elevation, 3);
    }

    /// <summary>The balcony's own contour, as written in <c>contour</c>; null where there is none.</summary>
    public static List<Vec2>? Points(Entity e)
    {
        return Args.StoredPoints(e.Attrs["contour"]);
    }

    /// <summary>The slab's outline in the balcony's frame and, for the edge starting at each point, what it is —
    /// <c>"wall"</c>, <c>"side"</c> or <c>"front"</c>. The kind's own shape, or the balcony's contour where it has one.</summary>
    static (List<Vec2>, List<string>) Outline(BalconyLayout l, BalconyFrame f, Entity e)
    {
        // Floors keep the shapes valid: width stays at least 0.3 m and depth never goes negative.
        // Individual kinds tighten depth further below.
        double width = Math.Max(0.3, l.Num("width"));
        double depth = Math.Max(0.0, l.Num("depth"));
        var ring = new Ring();
        switch (l.Kind)
        {
            case "loggia":
                double projection = Math.Max(0.0, l.Num("projection"));
                // A loggia floor reaches `depth` back into the wall (negative v) and `projection`
                // out. With width 2, depth 0.3 and projection 0.5, the corners are (−1,−0.3),
                // (1,−0.3), (1,0.5), (−1,0.5). Its sides count as wall, so only the edge at v =
                // projection is front.
                ring.Add(-width / 2, -depth, "wall"); ring.Add(width / 2, -depth, "wall");
                ring.Add(width / 2, projection, "front"); ring.Add(-width / 2, projection, "wall");
                (ring.R[1], ring.R[2], ring.R[3]) = ("wall", "front", "wall");
                break;
            case "mezzanine":
                // A mezzanine lies wholly behind the line v = 0 and is at least 5 cm deep. Its
                // only front edge is the one along v = 0.
                double drop = Math.Max(0.05, depth);
                ring.Add(-width / 2, -drop, "wall"); ring.Add(width / 2, -drop, "wall");
                ring.Add(width / 2, 0, "front"); ring.Add(-width / 2, 0, "wall");
                break;
            case "corner":
                // The corner kind wraps past the wall's end onto a return face. With width 2,
                // depth 1 and returnLength 1.5, the L-shaped ring runs (−1,0), (1,0), (1,−1.5),
                // (2,−1.5), (2,1), (−1,1), counter-clockwise, with an area of 4.5 m².
                double level = Math.Max(0.3, l.Num("returnLength"));
                depth = Math.Max(0.3, depth);
                ring.Add(-width / 2, 0, "wall"); ring.Add(width / 2, 0, "wall"); ring.Add(width / 2, -level, "side");
                ring.Add(width / 2 + depth, -level, "front"); ring.Add(width / 2 + depth, depth, "front");
                ring.Add(-width / 2, depth, "side");
                // The corner is drawn turning right; for the left side it is mirrored. Both
                // branches end in Clean, so skipping the shared return below is harmless.
                return l.Str("cornerSide") == "left" ? Mirror(ring) : Clean(ring.P, ring.R);
            default:
                List<Vec2>? stored = Points(e);
                if (stored is not null && stored.Count >= 3)
                {
                    // The written contour, with its arcs where it has rises: the first edge is against the wall, the rest
                    // are front. Turned counter-clockwise, so the slab's top faces up.
                    var arcOut = new List<int>();
                    // Null means the contour has no arcs. Otherwise ArcOutline.Points fills arcOut
                    // alongside the points it returns.
                    double[]? e1 = ArcOutline.RisesOf(e, "contour", "arcs");
                    List<Vec2> outlinePts = e1 is null
                        ? stored
                        : ArcOutline.Points(stored, e1, arcOut);
                    if (e1 is null)
                    {
                        arcOut.AddRange(Enumerable.Range(0, stored.Count));
                    }

                    var o = outlinePts.Select(f.Local).ToList();
                    // An entry of 0 marks a point whose outgoing edge comes from the first stored
                    // edge, so that edge becomes wall. Every other edge becomes front.
                    var roles = arcOut.Select(k => k == 0 ? "wall" : "front").ToList();
                    if (e1 is not null)
                    {
                        // The exact area, arcs included.
                        l.ExactArea = Math.Abs(ArcOutline.SignedArea(stored, e1));
                    }

                    // A positive shoelace area means counter-clockwise. Otherwise the points are
                    // reversed, with roles shifted as in Mirror so each role still follows its
                    // edge.
                    if (Polygon2.SignedArea(o) > 0)
                    {
                        for (int i = 0; i < o.Count; i++)
                        {
                            ring.Add(o[i].X, o[i].Y, roles[i]);
                        }
                    }
                    else
                    {
                        int n = o.Count;
                        for (int i = 0; i < n; i++)
                        {
                            ring.Add(o[n - 1 - i].X, o[n - 1 - i].Y, roles[((n - 2 - i) % n + n) % n]);
                        }
                    }

                    break;
                }

                // The plain kinds stand outward from v = 0 to depth. The edge along the wall is
                // wall, the two ends are side, and the far part is front.
                depth = Math.Max(0.05, depth);
                string outline = l.Str("outline");
                switch (outline)
                {
                    case "rounded":
                        // The radius is capped 1 mm below half the width or the depth, whichever
                        // is smaller, so the two corners never meet. For width 2, depth 1 and
                        // cornerRadius 0.3, the arcs are centred at (±0.7, 0.7) and the straight
                        // front runs from u = 0.7 to u = −0.7.
                        double radius = Math.Clamp(l.Num("cornerRadius"), Math.Min(0.05, Math.Min(width / 2, depth) - 0.001), Math.Min(width / 2, depth) - 0.001);
                        ring.Add(-width / 2, 0, "wall"); ring.Add(width / 2, 0, "side"); ring.Add(width / 2, depth - radius, "front");
                        ring.Arc(new Vec2(width / 2 - radius, depth - radius), radius, 0, Math.PI / 2, "front");
                        ring.Add(width / 2 - radius, depth, "front");
                        ring.Arc(new Vec2(-width / 2 + radius, depth - radius), radius, Math.PI / 2, Math.PI, "front");
                        ring.Add(-width / 2, depth - radius, "side");
                        break;
                    case "curved":
                        // A circular arc across the front, bulging out by `bulge` past the sides.
                        double bulge = Math.Clamp(l.Num("bulge"), 0.05, Math.Max(0.06, depth - 0.1));
                        // This chord-and-sagitta radius makes the arc pass through (±width/2,
                        // depth − bulge) and peak at (0, depth). For width 2, depth 1.2 and bulge
                        // 0.3, R ≈ 1.817 and the centre is at v ≈ −0.617.
                        double arcRadius = (width * width / 4 + bulge * bulge) / (2 * bulge);
                        var arcCenter = new Vec2(0, depth - arcRadius);
                        // This is the angle of the arc's right end, (width/2, depth − bulge), seen
                        // from the centre; in the example above it is about 0.988 rad.
                        double startAngle = Math.Atan2(depth - bulge - arcCenter.Y, width / 2);
                        ring.Add(-width / 2, 0, "wall"); ring.Add(width / 2, 0, "side");
                        // Ring.Arc stops one chord short of its end angle. The following Add
                        // supplies the arc's left end point, whose role then marks the closing
                        // side edge.
                        ring.Arc(arcCenter, arcRadius, startAngle, Math.PI - startAngle, "front");
                        ring.Add(-width / 2, depth - bulge, "side");
                        break;
                    default:
                        // With no outline named, the default is a rectangle: width across the wall
                        // and depth out.
                        ring.Add(-width / 2, 0, "wall"); ring.Add(width / 2, 0, "side"); ring.Add(width / 2, depth, "front"); ring.Add(-width / 2, depth, "side");
                        break;
                }

                break;
        }

        // This removes the duplicate points that arcs leave where they meet straight edges.
        return Clean(ring.P, ring.R);
    }

    /// <summary>
    /// Mirrors a ring across u = 0. Reflection reverses the winding, so the points are also read
    /// backwards to stay counter-clockwise. New edge i runs from old point n−1−i to old point
    /// n−2−i, which is old edge n−2−i, wrapped so that i = n−1 takes old role n−1.
    /// </summary>
    static (List<Vec2>, List<string>) Mirror(Ring ring)
    {
        int n = ring.P.Count;
        var p = new List<Vec2>();
        var r = new List<string>();
        for (int i = 0; i < n; i++)
        {
            int j = n - 1 - i;
            // With n = 6 and i = 0, the point is old point 5 and the role is old R[4]. The `% n +
            // n` guards the −1 that arises at i = n−1.
            p.Add(new Vec2(-ring.P[j].X, ring.P[j].Y)); r.Add(ring.R[((n - 2 - i) % n + n) % n]);
        }

        return Clean(p, r);
    }

    /// <summary>
    /// An outline under construction: P and R grow together, one role per point, describing the
    /// edge that leaves it.
    /// </summary>
    sealed class Ring
    {
        public readonly List<Vec2> P = new();
        public readonly List<string> R = new();
        public void Add(double u, double v, string role) { P.Add(new Vec2(u, v)); R.Add(role); }

        public void Arc(Vec2 c, double radius, double from, double to, string role)
        {
            // Arcs get at least two chords. The loop never emits the end angle, so the caller adds
            // the end point itself.
            int steps = Math.Max(2, Chords.Count(radius, Math.Abs(to - from)));
            for (int i = 0; i < steps; i++)
            {
                // Steps are evenly spaced between `from` and `to`. They run either way round,
                // since `to` may be smaller than `from`.
                double a = from + (to - from) * i / steps;
                Add(c.X + radius * Math.Cos(a), c.Y + radius * Math.Sin(a), role);
            }
        }
    }

    // Drops repeated points, and a closing point equal to the first; a dropped point hands its role to the one kept.
    static (List<Vec2>, List<string>) Clean(List<Vec2> p, List<string> r)
    {
        var op = new List<Vec2>();
        var or = new List<string>();
        for (int i = 0; i < p.Count; i++)
        {
            // When a point repeats the previous one within 1 µm, the kept point takes the later
            // role, because the dropped point's outgoing edge is the one that survives.
            if (op.Count > 0 && (p[i] - op[^1]).Length < 1e-6)
            {
                or[^1] = r[i];
                continue;
            }

            op.Add(p[i]); or.Add(r[i]);
        }

        // A ring closed by repeating its first point loses that last copy. A ring with two points
        // or fewer is left as it is.
        if (op.Count > 2 && (op[0] - op[^1]).Length < 1e-6)
        {
            op.RemoveAt(op.Count - 1);
            or.RemoveAt(or.Count - 1);
        }

        return (op, or);
    }

    // A material's colour in the model, or the fallback where none is named or it isn't found.
    static string Rgb(IModelView m, string material, string fallback)
    {
        // A blank name skips the lookup. Materials are found by name here, while part tuples store
        // names and Geometry resolves them to ids later.
        var found = string.IsNullOrEmpty(material) ? null : Materials.Find(m, material);
        return found is null ? fallback : Materials.ColorOf(m, found.Id);
    }

    /// <summary>The balcony built where its frame puts it, with its own settings; null where it has no frame.</summary>
    public static BalconyLayout Build(IModelView m, Entity e)
    {
        // Callers must test for null: Quantities does, and Geometry calls Frame itself first.
        BalconyFrame? f = Frame(m, e);
        return f is null ? null! : Build(m, e, f, BalconySpec.Read(e));
    }

    /// <summary>The balcony built in <paramref name="f" />'s place with <paramref name="fields" />' settings.</summary>
    public static BalconyLayout Build(IModelView m, Entity e, BalconyFrame f, JsonObject fields)
    {
        string? kind = (string?)fields["kind"];
        // A missing or unknown kind is built as a cantilever, so the outline switch and the kind
        // checks below always see a kind from BalconySpec.Kinds.
        var l = new BalconyLayout { Kind = kind != null && BalconySpec.Kinds.Contains(kind) ? kind : "cantilever", Fields = fields, Top = f.Top };

        (List<Vec2> outline, List<string> roles) = Outline(l, f, e);
        l.Outline.AddRange(outline);
        l.Roles.AddRange(roles);
        // A degenerate outline returns a layout with a note but no parts. Geometry then reports
        // the note, and Quantities yields nothing.
        if (outline.Count < 3)
        {
            l.Notes.Add("The outline needs three points at least.");
            return l;
        }

        double vMin = outline.Min(p => p.Y);
        // Span is the outline's reach in v, from its back point vMin to its front. It is floored
        // at 1 mm so the fall and taper divisions stay finite.
        double span = Math.Max(1e-3, outline.Max(p => p.Y) - vMin);
        double thickness = Math.Max(0.04, l.Num("thickness"));
        // A finish too thin for the fall would end before the front: the fall is eased so it keeps 5 mm there.
        double finish = Math.Max(0.0, l.Num("finishThickness"));
        double fall = Math.Max(0.0, l.Num("fall")) / 100.0;
        // The finish sits on a flat slab top, so at the front it is `finish − fall × span` thick.
        // With a 3 cm finish, a span of 1.5 m and a 2 % fall, that would be 0.
        if (finish > 0 && finish - fall * span < 0.005)
        {
            // In that example the fall becomes (0.03 − 0.005) / 1.5 ≈ 1.7 %, which leaves exactly
            // 5 mm at the front.
            double floored = Math.Max(0.0, (finish - 0.005) / span);
            l.Notes.Add($"The finish is too thin for a fall of {fall * 100.0:0.#} %: it falls {floored * 100.0:0.#} %.");
            fall = floored;
        }

        // The walking surface falls from Top at the back point linearly with v. Railings stand on
        // it, and Describe reads it for the rail bead.
        l.Walk = p => f.Top - fall * (p.Y - vMin);
        double top = f.Top;
        double slabTopBack = top - finish;
        // With a finish, the slab top stays flat and the finish makes the fall. Without one, the
        // slab top itself falls.
        double SlabTop(Vec2 p) => finish > 0 ? slabTopBack : top - fall * (p.Y - vMin);
        double FinishTop(Vec2 p) => top - fall * (p.Y - vMin);
        bool tapered = l.Str("edge") == "tapered";
        double edgeThickness = Math.Clamp(l.Num("edgeThickness"), 0.03, thickness);
        // The bottom is measured down from the flat back level. A tapered edge thins linearly to
        // edgeThickness at the front: with thickness 0.2, edgeThickness 0.12 and span 1.5, it is
        // 0.16 thick halfway out.
        double SlabBottom(Vec2 p) => slabTopBack - (tapered ? thickness + (edgeThickness - thickness) * (p.Y - vMin) / span : thickness);

        // A mezzanine gets a slab of its own only where `gallerySlab` asks for one.
        l.SlabTop = slabTopBack;
        l.SlabBottomAtBack = slabTopBack - thickness;
        l.HasSlab = l.Kind != "mezzanine" || l.Bool("gallerySlab");
        string material = l.Str("material");
        string support = l.Str("supportMaterial");
        string? railColorField = (string?)fields["railColor"];
        // Only a seven-character value is taken as a colour; anything else gets the default.
        string railColor = railColorField != null && railColorField.Length == 7 ? railColorField : "#3a3d42";

        if (l.HasSlab)
        {
            // A thermal break takes a strip off the slab along the wall and fills it in its own part.
            bool thermalBreak = l.Kind != "mezzanine" && l.Kind != "loggia" && l.Bool("thermalBreak");
            // Loggias and mezzanines never get a break. For the other kinds, the break is fixed at
            // 8 cm.
            double breakWidth = thermalBreak ? 0.08 : 0;
            // Each wall edge is shifted by −breakWidth and the other edges stay put, so the
            // concrete slab stops 8 cm short of the wall.
            Solid? slab = Slab(breakWidth > 0
                    ? Polygon2.Offset(outline, roles.Select(r => r == "wall" ? -breakWidth : 0.0).ToList()).ToList()
                    : outline, SlabTop, SlabBottom, "slab");
            if (slab is not null)
            {
                l.Parts.Add(("balcony-slab", "Slab", material, Rgb(m, material, "#b8b4ac"), slab));
            }

            if (breakWidth > 0)
            {
                // One strip, breakWidth deep, along each wall edge.
                for (int i = 0; i < outline.Count; i++)
                {
                    if (roles[i] != "wall")
                    {
                        continue;
                    }

                    // Each strip is the wall edge plus its copy moved breakWidth across. Slab
                    // reorders the quad counter-clockwise if needed.
                    Vec2 a = outline[i], b = outline[(i + 1) % outline.Count];
                    var side = (b - a).Normalized().Perp * breakWidth;
                    var patch = Slab(new[] { a, b, b + side, a + side }, SlabTop, SlabBottom, "break");
                    if (patch is not null)
                    {
                        l.Parts.Add(("balcony-break", "Thermal break", null, "#e3b23c", patch));
                    }
                }
            }

            if (finish > 0)
            {
                // With a nosing, the finish runs 3 cm past the slab's free edges.
                var fin = l.Str("edge") == "nosing"
                        ? Polygon2.Offset(outline, roles.Select(r => r == "wall" ? 0.0 : 0.03).ToList()).ToList()
                        : outline;
                string fm = l.Str("finishMaterial");
                // The finish spans from the flat slab top up to the falling walking surface, so it
                // is thickest at the back.
                Solid? finish2 = Slab(fin, FinishTop, _ => slabTopBack, "finish");
                if (finish2 is not null)
                {
                    l.Parts.Add(("balcony-finish", "Finish", fm, Rgb(m, fm, "#d8cfc0"), finish2));
                }
            }

            double soffit = Math.Max(0, l.Num("soffitThickness"));
            if (soffit > 0 && l.Kind != "loggia")
            {
                // Under the slab, following its outline. A loggia's soffit is built with its recess, below.
                string sm = l.Str("soffitMaterial");
                // The soffit follows the slab's underside, taper included, at a constant
                // thickness.
                Solid? soff = Slab(outline, SlabBottom, p => SlabBottom(p) - soffit, "soffit");
                if (soff is not null)
                {
                    l.Parts.Add(("balcony-soffit", "Soffit", sm, Rgb(m, sm, "#efece6"), soff));
                }
            }

            if (l.Str("edge") == "drip")
            {
                var parts = new List<Solid>();
                for (int i = 0; i < outline.Count; i++)
                {
                    if (roles[i] == "wall")
                    {
                        continue;
                    }

                    Vec2 a = outline[i], b = outline[(i + 1) % outline.Count];
                    // The drip bar sits 35 mm across the edge line, in Perp's direction. Its ends
                    // follow the underside of the soffit (or of the slab, when soffit is 0) at
                    // each end, so it keeps to a taper.
                    Vec2 outward = (b - a).Normalized().Perp * 0.035;
                    double sag = SlabBottom(a) - soffit;
                    double sag2 = SlabBottom(b) - soffit;
                    // At.(−0.012) drops the path 12 mm below that underside before SweepBox is
                    // given 0.012 and 0.024 for its section.
                    var one = Prism.SweepBox(a.At(sag) + outward.At(-0.012), b.At(sag2) + outward.At(-0.012), 0.012, 0.024, "drip");
                    if (one is not null)
                    {
                        parts.Add(one);
                    }
                }

                if (parts.Count > 0)
                {
                    l.Parts.Add(("balcony-drip", "Drip", "Aluminium", Rgb(m, "Aluminium", "#a9adb2"), Openings.Combine(parts, "drip")));
                }
            }
        }

        string railStyle = l.Str("railStyle");
        // `railed` only widens railing to side edges. Front edges get a rail or parapet for every
        // kind unless railStyle is "none".
        bool railed = BalconySpec.Kinds.Contains(l.Kind) && l.Kind != "loggia" && l.Kind != "mezzanine";
        // With railSides "front", only the front is railed; any other value also rails side edges.
        bool allSides = railed && l.Str("railSides") != "front";
        bool RailSide(string r) => r == "front" || (r == "side" && allSides);

        if (railStyle != "none")
        {
            // A parapet's axis is half its thickness in from the edge, a railing's `railInset`.
            double frontInset = railStyle == "parapet" ? Math.Max(0.05, l.Num("parapetThickness")) / 2 : Math.Max(0, l.Num("railInset"));
            // All runs are offset inward by a single distance, so every railed edge keeps the same
            // inset.
            l.Rails.AddRange(Runs(outline, roles, RailSide, frontInset));
            double height = Math.Max(0.3, l.Num("railHeight"));
            if (railStyle == "parapet")
            {
                double t = Math.Max(0.05, l.Num("parapetThickness"));
                var parts = new List<Solid>();
                foreach (List<Vec2> run in l.Rails)
                {
                    // One upright box per section, stretched half the thickness past its inner joints so the corners close.
                    for (int i = 0; i + 1 < run.Count; i++)
                    {
                        Vec2 a = run[i], b = run[i + 1];
                        // The parapet starts at the lower of the slab tops at its two ends, so it
                        // never floats above a falling slab.
                        double by = Math.Min(SlabTop(a), SlabTop(b));
                        // A 0.2 m parapet extends 0.1 m past each inner joint, so neighbouring
                        // boxes overlap and fill the corner. Open ends are not extended.
                        var overlap = (b - a).Normalized() * (t / 2);
                        Vec2 x = i == 0 ? a : a - overlap;
                        Vec2 y = i + 2 == run.Count ? b : b + overlap;
                        // The extrusion ends at Top + height whatever the start, so the parapet's
                        // top is level at railHeight above the back of the walking surface.
                        var one = Prism.Extrude(new[] { x.At(by) + Side(x, y, -t / 2), y.At(by) + Side(x, y, -t / 2), y.At(by) + Side(x, y, t / 2), x.At(by) + Side(x, y, t / 2) },
                            null, new Vec3(0, 0, height + top - by), "parapet");
                        if (one is not null)
                        {
                            parts.Add(one);
                        }
                    }
                }

                string pm = l.Str("parapetMaterial");
                if (parts.Count > 0)
                {
                    l.Parts.Add(("balcony-parapet", "Parapet", pm, Rgb(m, pm, "#c9c4bb"), Openings.Combine(parts, "parapet")));
                }
            }
            else
            {
                // An unknown railing style becomes "bar", and any profile other than "square"
                // becomes "round".
                var rail = new StairRailing("both", height, l.Num("barSize"), l.Num("postSize"), l.Num("postSpacing"),
                    StairSpec.RailingStyles.Contains(railStyle) ? railStyle : "bar",
                    l.Str("railProfile") == "square" ? "square" : "round", l.Num("balusterSpacing"), 0, 0, railColor);
                var posts = new List<Solid>();
                var glass = new List<Solid>();
                // Each run's points are lifted onto the walking surface before the railing is
                // built. Posts and glass are gathered into separate parts.
                foreach (List<Vec2> run in l.Rails)
                {
                    (List<Solid> p, List<Solid> g) = Railings.Solids(run.Select(z => z.At(l.Walk(z))).ToList(), rail);
                    posts.AddRange(p);
                    glass.AddRange(g);
                }

                if (posts.Count > 0)
                {
                    l.Parts.Add(("balcony-railing", "Railing", null, railColor, Openings.Combine(posts, "railing")));
                }

                if (glass.Count > 0)
                {
                    l.Parts.Add(("balcony-glass", "Railing glass", null, "#9cc8e8", Openings.Combine(glass, "glass")));
                }
            }
        }

        // Loggias and mezzanines are held by the building; the other kinds by their `support`.
        bool described = l.Kind is "loggia" or "mezzanine";
        // The supports are chosen from "posts", "brackets" and "hangers"; any other value builds
        // none.
        string supportStyle = described ? "none" : l.Str("support");
        double size = Math.Max(0.01, l.Num("supportSize"));
        if (l.HasSlab && supportStyle == "posts")
        {
            // Posts stand on the storey below, if any, and reach up to the soffit.
            l.PostBottom = PostFoot(m, f);
            // Posts run along the front, set in by half the post size plus 5 cm.
            double post = l.PostBottom;
            // Resample places posts at both ends of each run, with steps no longer than the
            // spacing (at least 0.3 m).
            foreach (List<Vec2> line in Runs(outline, roles, r => r == "front", size / 2 + 0.05))
            {
                // Along the front, no more than `supportSpacing` apart.
                l.Posts.AddRange(Resample(line, Math.Max(0.3, l.Num("supportSpacing"))));
            }

            var posts = new List<Solid>();
            foreach (Vec2 c in l.Posts)
            {
                double soffit = SlabBottom(c) - Math.Max(0, l.Num("soffitThickness"));
                // A post shorter than 10 cm, from its foot to the soffit's underside, is skipped.
                // On the lowest storey, PostFoot returns 0, so none fit.
                if (soffit - post < 0.1)
                {
                    continue;  // too short to build
                }
                Solid? one = l.Str("supportShape") == "square"
                        ? Prism.Box(c.At((post + soffit) / 2), size, size, soffit - post, "post")
                        : Prism.Cylinder(c, post, size / 2, soffit - post, 0, "post");
                if (one is not null)
                {
                    posts.Add(one);
                }
            }

            // If no post was built, the post list is cleared so that Describe and the quantities
            // show none, and a note explains why.
            if (posts.Count == 0)
            {
                l.Posts.Clear();
                l.Notes.Add("Nothing under the balcony for its posts to stand on: on the lowest storey it needs none.");
            }
            else
            {
                l.Parts.Add(("balcony-posts", "Posts", support, Rgb(m, support, "#5d6168"), Openings.Combine(posts, "post")));
            }
        }
        else if (l.HasSlab && supportStyle == "brackets")
        {
            // Brackets under the slab, spread along its wall edges at y = 0.
            var cuts = new List<double>();
            // Only wall edges lying entirely on v = 0 count. A corner balcony's return edge,
            // running down into negative v, is left out.
            for (int i = 0; i < outline.Count; i++)
            {
                if (roles[i] == "wall" && Math.Abs(outline[i].Y) < 1e-6)
                {
                    if (Math.Abs(outline[(i + 1) % outline.Count].Y) < 1e-6)
                    {
                        cuts.Add(outline[i].X);
                        cuts.Add(outline[(i + 1) % outline.Count].X);
                    }
                }
            }

            if (cuts.Count > 0)
            {
                double u0 = cuts.Min();
                double u1 = cuts.Max();
                double across = u1 - u0;
                // With edges spanning 3 m, the inset is 0.15 m, leaving 2.7 m between the end
                // brackets.
                double inset = Math.Min(0.15, across / 4);
                // With a 1 m spacing, round(2.7) + 1 = 4 brackets, 0.9 m apart at u0 + 0.15, 1.05,
                // 1.95 and 2.85. There are always at least two.
                int count = Math.Max(2, (int)Math.Round((across - inset * 2) / Math.Max(0.3, l.Num("supportSpacing"))) + 1);
                for (int i = 0; i < count; i++)
                {
                    l.Brackets.Add(u0 + inset + (across - inset * 2) * i / (count - 1));
                }

                // This is the outline's deepest reach within the bracketed width, less 2 cm. It
                // caps how far a bracket's arm can run out.
                double beam = Math.Max(0.05, outline.Where(p => p.X >= u0 - 1e-6 && p.X <= u1 + 1e-6).Max(p => p.Y) - 0.02);
                // bracketDepth, at least 5 cm, is capped by that reach.
                double rafter = Math.Min(Math.Max(0.05, l.Num("bracketDepth")), beam);
                double rise = Math.Max(0.05, l.Num("bracketHeight"));
                double soffitAt = Math.Max(0, l.Num("soffitThickness"));
                var parts = new List<Solid>();
                foreach (double bu in l.Brackets)
                {
                    double under = SlabBottom(new Vec2(bu, 0)) - soffitAt;
                    // The triangle lies in the plane u = bu − size/2. Its right angle sits at the
                    // wall under the slab, its arm runs rafter out, and its leg runs rise down. It
                    // is then extruded size along u.
                    Solid? one = Prism.Extrude(new[] { new Vec3(bu - size / 2, 0, under), new Vec3(bu - size / 2, rafter, under), new Vec3(bu - size / 2, 0, under - rise) },
                        null, new Vec3(size, 0, 0), "bracket");
                    if (one is not null)
                    {
                        parts.Add(one);
                    }
                }

                if (parts.Count > 0)
                {
                    l.Parts.Add(("balcony-brackets", "Brackets", support, Rgb(m, support, "#5d6168"), Openings.Combine(parts, "bracket")));
                }
            }
        }
        else if (l.HasSlab && supportStyle == "hangers")
        {
            var parts = new List<Solid>();
            double rodHeight = Math.Max(0.3, l.Num("hangerHeight"));
            // Hangers hang from the front runs, set in by 10 cm.
            foreach (List<Vec2> run in Runs(outline, roles, r => r == "front", 0.1))
            {
                // A rod at each end of a front run, up to the wall.
                foreach (Vec2 at in new[] { run[0], run[^1] })
                {
                    l.Hangers.Add(at);
                    // The rod runs from 2 cm above Top at the front point back to the wall line (v
                    // = 0), hangerHeight above Top.
                    Solid? rod = StairBuilder.RoundBar(new Vec3(at.X, at.Y, top + 0.02), new Vec3(at.X, 0, top + rodHeight), size, "rod");
                    if (rod is not null)
                    {
                        parts.Add(rod);
                    }
                }
            }

            if (parts.Count > 0)
            {
                l.Parts.Add(("balcony-hangers", "Tie rods", support, Rgb(m, support, "#5d6168"), Openings.Combine(parts, "rod")));
            }
        }
        // A mezzanine's front edges get a fascia board hanging from just above its top.
        if (l.Kind == "mezzanine" && l.Num("fascia") > 0.01)
        {
            // Here `depth` is the fascia board's height. The board is centred at zTop − depth/2,
            // so its top is 1 cm above the walking level.
            double depth = l.Num("fascia");
            var parts = new List<Solid>();
            for (int i = 0; i < outline.Count; i++)
            {
                if (roles[i] != "front")
                {
                    continue;
                }

                Vec2 a = outline[i];
                Vec2 b = outline[(i + 1) % outline.Count];
                var drop = (b - a).Normalized().Perp * -0.012;
                double zTop = top + 0.01;
                // Shifting by −0.012 across the edge centres the 24 mm board's face on the edge
                // line.
                var one = Prism.SweepBox((a + drop).At(zTop - depth / 2), (b + drop).At(zTop - depth / 2), 0.024, depth, "fascia");
                if (one is not null)
                {
                    parts.Add(one);
                }
            }

            if (parts.Count > 0)
            {
                l.Parts.Add(("balcony-fascia", "Fascia", "Plasterboard", Rgb(m, "Plasterboard", "#f1efea"), Openings.Combine(parts, "fascia")));
            }
        }

        // A loggia's recess: side walls where it reaches deeper than the wall, an optional ceiling over them, and a soffit
        // over the opening, all from the wall's base up to the recess height.
        if (l.Kind == "loggia")
        {
            double width = Math.Max(0.3, l.Num("width"));
            double depth = Math.Max(0.0, l.Num("depth"));
            // Without a wall, the thickness is 0, so the side walls fill the whole recess depth.
            double wallThickness = f.Wall is not null ? f.WallThickness : 0;
            // The recess is at least 1.8 m high but never taller than the wall. Heights here count
            // from the wall's base rather than the balcony's Top.
            double recessTop = Math.Min(Math.Max(1.8, l.Num("recessHeight")), f.WallHeight);
            double floor = f.WallBase;
            // Side walls are built only where the recess reaches more than 1 cm past the wall's
            // back face, from −wallThickness back to −depth.
            if (depth > wallThickness + 0.01)
            {
                var cheeks = new List<Solid>();
                double cheek = Math.Max(0.05, l.Num("cheekThickness"));
                // There is one cheek outside each side of the opening: one ends at −width/2, the
                // other starts at width/2.
                foreach (double s in new[] { -width / 2 - cheek, width / 2 })
                {
                    Solid? one = Prism.ExtrudeFootprint(new[] { new Vec2(s, -depth), new Vec2(s + cheek, -depth), new Vec2(s + cheek, -wallThickness), new Vec2(s, -wallThickness) },
                        floor, recessTop, "cheek");
                    if (one is not null)
                    {
                        cheeks.Add(one);
                    }
                }

                // The side walls take the material of the wall's core.
                string? coreMaterial = f.Wall is null ? null : Walls.Section(m, f.Wall).FirstOrDefault(b => b.Core).Material;
                // The core layer's material is held as an id, resolved here to a name because Rgb
                // and Geometry look materials up by name.
                string? cheekFinish = coreMaterial is null ? null : m.Get(coreMaterial)?.Name;
                if (cheeks.Count > 0)
                {
                    l.Parts.Add(("balcony-cheeks", "Side walls", cheekFinish, Rgb(m, cheekFinish ?? "", "#d9d4c9"), Openings.Combine(cheeks, "cheek")));
                }

                if (l.Bool("ceiling"))
                {
                    // Resting on the side walls, no thicker than the slab or the wall left above the recess.
                    double deck = Math.Min(thickness, Math.Max(0.05, f.WallHeight - recessTop));
                    // The ceiling spans both cheeks, sits on the recess top and uses the slab's
                    // material. Its thickness is the slab's, capped by the wall left above the
                    // recess but never under 5 cm.
                    Solid? ceiling = Prism.ExtrudeFootprint(new[] { new Vec2(-width / 2 - cheek, -depth), new Vec2(width / 2 + cheek, -depth), new Vec2(width / 2 + cheek, -wallThickness), new Vec2(-width / 2 - cheek, -wallThickness) },
                        floor + recessTop, deck, "ceiling");
                    if (ceiling is not null)
                    {
                        l.Parts.Add(("balcony-ceiling", "Ceiling", material, Rgb(m, material, "#b8b4ac"), ceiling));
                    }
                }
            }

            // A loggia's soffit covers only the recess, v from −depth to 0, with its top at the
            // recess height.
            double lift = Math.Max(0, l.Num("soffitThickness"));
            if (lift > 0)
            {
                // Over the recess only, just under its top.
                Solid? soff = Prism.ExtrudeFootprint(new[] { new Vec2(-width / 2, -depth), new Vec2(width / 2, -depth), new Vec2(width / 2, 0), new Vec2(-width / 2, 0) }, floor + recessTop - lift, lift, "soffit");
                if (soff is not null)
                {
                    string sm = l.Str("soffitMaterial");
                    l.Parts.Add(("balcony-soffit", "Soffit", sm, Rgb(m, sm, "#efece6"), soff));
                }
            }

            if (f.Wall is null)
            {
                l.Notes.Add("A loggia is cut into a wall: place it on one.");
            }
        }

        return l;
    }

    /// <summary>The offset <paramref name="by" /> across the line from <paramref name="a" /> to <paramref name="b" />, as a
    /// flat vector.</summary>
    static Vec3 Side(Vec2 a, Vec2 b, double by)
    {
        // For a unit direction d, the result is `by` times d's Perp with z = 0. The parapet uses
        // it to offset its box corners to both sides of the axis.
        var dir = (b - a).Normalized();
        var across = dir.Perp * by;
        return new Vec3(across.X, across.Y, 0);
    }

    /// <summary>Where a post's foot stands: the elevation of the highest storey below the balcony's, or 0 where there is
    /// none, never lower than the balcony's storey where that lies below 0.</summary>
    static double PostFoot(IModelView m, BalconyFrame f)
    {
        // The storeys strictly below the balcony's elevation are sorted by elevation, and the
        // highest of them is taken.
        double? grade = Spatial.Storeys(m).Where(s => s.Num("elevation") < f.Storey - 1e-6)
                    .OrderBy(s => s.Num("elevation")).LastOrDefault()?.Num("elevation");
        // With storeys at 0, 3 and 6 and the balcony at 6, the foot is at 3. For a balcony at 0
        // with a basement at −3, it is max(−3, 0) = 0.
        return grade is null ? 0 : Math.Max(grade.Value, Math.Min(0, f.Storey));
    }

    /// <summary>The runs of the outline whose edges <paramref name="take" /> accepts, offset by
    /// <paramref name="inset" />; the whole ring, closed, where every edge is taken.</summary>
    public static List<List<Vec2>> Runs(IReadOnlyList<Vec2> pts, IReadOnlyList<string> roles, Func<string, bool> take, double inset)
    {
        // Rails and supports need a ring. Two points or fewer give no runs.
        int n = pts.Count;
        var runs = new List<List<Vec2>>();
        if (n < 3)
        {
            return runs;
        }

        // The ring is offset once, with one distance, and its edges are then picked by role. So
        // each run point is a corner of the inset ring, not of the outline.
        var rail = inset > 0 ? Polygon2.Offset(pts, new[] { -inset }) : pts.ToArray();
        var keep = roles.Select(take).ToArray();
        // If every edge is taken, the result is one closed run with its first point repeated, so
        // the railing closes on itself.
        if (keep.All(k => k))
        {
            var loop = rail.ToList();
            loop.Add(rail[0]);
            runs.Add(loop);
            return runs;
        }

        if (!keep.Any(k => k))
        {
            return runs;
        }

        // Start just past an edge that isn't taken.
        int start = Enumerable.Range(0, n).First(i => !keep[i]);
        List<Vec2>? current = null;
        // Scanning starts after an untaken edge, so no run is split across index 0. With roles
        // wall, side, front, front, side and only front taken, this gives one run through points
        // 2, 3 and 4.
        for (int k = 1; k <= n; k++)
        {
            int i = (start + k) % n;
            if (keep[i])
            {
                // A run opens at its first kept edge's start point; each kept edge then adds its
                // end point.
                current ??= new List<Vec2> { rail[i] };
                current.Add(rail[(i + 1) % n]);
            }
            else if (current is not null)
            {
                runs.Add(current);
                current = null;
            }
        }

        if (current is not null)
        {
            runs.Add(current);
        }

        return runs;
    }

    /// <summary>Points along a run at equal steps no longer than <paramref name="spacing" />, both ends included.</summary>
    static IEnumerable<Vec2> Resample(List<Vec2> run, double spacing)
    {
        // lengths[i] is the distance along the run to point i, starting from 0.
        var lengths = new List<double> { 0 };
        for (int i = 1; i < run.Count; i++)
        {
            lengths.Add(lengths[^1] + (run[i] - run[i - 1]).Length);
        }

        double total = lengths[^1];
        if (total < 1e-6)
        {
            yield return run[0];
            yield break;
        }

        // This is the number of equal steps. The −1e-9 keeps an exact multiple from rounding up,
        // so a 4 m run at 2 m spacing gets 2 steps and 3 points; a 5 m run gets 3 steps of 1.667
        // m.
        int count = Math.Max(1, (int)Math.Ceiling(total / spacing - 1e-9));
        for (int k = 0; k <= count; k++)
        {
            double at = total * k / count;
            int seg = 1;
            // The segment chosen is the first one whose end lies at or past the target distance.
            // The last segment catches any rounding left over.
            while (seg < run.Count - 1 && lengths[seg] < at)
            {
                seg++;
            }

            double len = lengths[seg] - lengths[seg - 1];
            // A zero-length segment yields its start point rather than dividing by 0.
            double t = len < 1e-9 ? 0 : (at - lengths[seg - 1]) / len;
            yield return run[seg - 1] + (run[seg] - run[seg - 1]) * t;
        }
    }

    /// <summary>A slab over a footprint, its top and bottom faces at the heights given for each point. Null where the
    /// footprint is degenerate or the top comes down to the bottom anywhere.</summary>
    public static Solid? Slab(IReadOnlyList<Vec2> footprint, Func<Vec2, double> top, Func<Vec2, double> bottom, string tag)
    {
        var ring = Polygon2.EnsureCcw(footprint).ToList();
        if (ring.Count < 3 || Math.Abs(Polygon2.SignedArea(ring)) < 1e-8)
        {
            return null;
        }

        // Refuse rather than let the solid's validation throw.
        if (ring.Any(p => top(p) - bottom(p) < 1e-4))
        {
            return null;
        }
        // Vertices 0 to n−1 form the bottom ring and n to 2n−1 the top ring, in the same order.
        // The faces below index into both.
        int n = ring.Count;

        var verts = new List<Vec3>(2 * n);
        foreach (Vec2 p in ring)
        {
            verts.Add(p.At(bottom(p)));
        }

        foreach (Vec2 p in ring)
        {
            verts.Add(p.At(top(p)));
        }

        // The bottom face's indices are reversed so it winds facing down. The top's normal comes
        // from Newell's method over the top ring, so a falling top tilts.
        var faces = new List<FaceInput>
        {
            new(Enumerable.Range(0, n).Reverse().ToArray(), null, new Vec3(0, 0, -1), "bottom"),
            new(Enumerable.Range(n, n).ToArray(), null, VecMath.NewellNormal(verts.Skip(n).ToList()).Normalized(), "top"),
        };
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            Vec2 dir = ring[j] - ring[i];
            // For a counter-clockwise ring, (dir.Y, −dir.X) is the right-hand normal of each edge,
            // which points outward.
            faces.Add(new FaceInput(new[] { i, j, n + j, n + i }, null, new Vec3(dir.Y, -dir.X, 0), "side"));
        }

        return SolidBuilder.Make(verts, faces, tag);
    }

    /// <summary>
    /// Builds the balcony and moves every part into the world through the frame. It returns null
    /// without a frame, and a part-less geometry carrying the layout's notes, or a default note,
    /// when nothing was built.
    /// </summary>
    public static ElementGeometry? Geometry(Entity e, IModelView m)
    {
        BalconyFrame? f = Frame(m, e);
        if (f is null)
        {
            return null;
        }

        BalconyLayout l = Build(m, e, f, BalconySpec.Read(e));
        if (l.Parts.Count == 0)
        {
            return new ElementGeometry(Array.Empty<GeometryPart>(), null, null,
                l.Notes.Count > 0 ? l.Notes : new List<string> { "The balcony has nothing to build." });
        }

        // In a part tuple, Item1 is the tag, Item2 the display name, Item3 the material name,
        // Item4 the colour and Item5 the local solid. The material name is resolved to an id here.
        var parts = l.Parts.Select(p => new GeometryPart(p.Item2, p.Item4, SolidBuilder.Transform(p.Item5, v => f.World(v)),
            p.Item3 is null ? null : Materials.Find(m, p.Item3)?.Id, p.Item1)).ToList();
        // The plan shows the outline as a closed item and each rail run as an open symbol line.
        // The outline also serves as the footprint.
        var plan = new List<PlanItem>
        {
            new("outline", true, l.Outline.Select(f.Plan).ToList()),
        };
        foreach (List<Vec2> r in l.Rails)
        {
            plan.Add(new PlanItem("symbol", false, r.Select(f.Plan).ToList()));
        }

        return new ElementGeometry(parts, plan, l.Outline.Select(f.Plan).ToList(), l.Notes.Count > 0 ? l.Notes : null);
    }

    /// <summary>The balcony's IFC quantity sets: the slab's, the railing's length and the count of its supports, each with
    /// the material of the part it measures.</summary>
    public static IEnumerable<QuantitySet> Quantities(Entity e, IModelView m)
    {
        // A missing frame, or an outline too small to build, yields no quantity sets at all.
        BalconyLayout? l = Build(m, e);
        if (l is null || l.Outline.Count < 3)
        {
            yield break;
        }

        // The slab set is tied to the solid tagged "balcony-slab". A mezzanine without a gallery
        // slab, or a slab Slab refused to build, gets no slab set.
        Solid? slab = l.HasSlab ? l.Parts.FirstOrDefault(p => p.Item1 == "balcony-slab").Item5 : null;
        if (slab is not null)
        {
            yield return new QuantitySet("Qto_SlabBaseQuantities", new[]
            {
                new Quantity("Width", l.Num("width"), "LENGTH", null),
                new Quantity("Length", l.Num("depth"), "LENGTH", null),
                new Quantity("Depth", l.Num("thickness"), "LENGTH", null),
                new Quantity("GrossArea", l.Area, "AREA", "Balcony slab"),
                new Quantity("NetVolume", Measure.Volume(slab), "VOLUME", "Balcony slab"),
            }, "balcony-slab", "Slab", MaterialId("balcony-slab"));
        }

        if (l.RailLength > 0)
        {
            string rail = l.Str("railStyle") == "parapet" ? "balcony-parapet" : "balcony-railing";
            yield return new QuantitySet("Qto_RailingBaseQuantities", new[] { new Quantity("Length", l.RailLength, "LENGTH", "Railing, " + l.Str("railStyle")) }, rail, "Railing", MaterialId(rail));
        }

        if (l.SupportCount > 0)
        {
            // Posts win over brackets and brackets over hangers when choosing which part the count
            // points at. Build creates at most one support style.
            string support = l.Posts.Count > 0 ? "balcony-posts" : l.Brackets.Count > 0 ? "balcony-brackets" : "balcony-hangers";
            yield return new QuantitySet("Zensaren_BalconySupports", new[] { new Quantity("Count", l.SupportCount, "COUNT", l.Posts.Count > 0 ? "Posts" : l.Brackets.Count > 0 ? "Brackets" : "Tie rods") }, support, "Supports", null);
        }

        // The material id of the part in the partition, where it names one.
        string? MaterialId(string partition)
        {
            // The material is looked up by name in the part whose tag matches. The default tuple,
            // when no part matches, gives null.
            string? named = l.Parts.FirstOrDefault(p => p.Item1 == partition).Item3;
            return named is null ? null : Materials.Find(m, named)?.Id;
        }
    }

    /// <summary>
    /// Writes points as a flat array [u0, v0, u1, v1, …], rounded to 0.1 mm.
    /// </summary>
    static JsonArray Pts(IEnumerable<Vec2> pts) =>
        new(pts.SelectMany(p => new JsonNode[] { Math.Round(p.X, 4), Math.Round(p.Y, 4) }).ToArray());

    /// <summary>
    /// Builds the editor's JSON: the outline, roles, rails and supports in frame coordinates, a
    /// section sketch cut at u = 0 and a summary table. Section points are (v, height above Top),
    /// so the walking level at the back draws at 0.
    /// </summary>
    public static JsonObject Describe(IModelView m, BalconyFrame f, BalconyLayout l)
    {
        var result = new JsonObject
        {
            ["outline"] = Pts(l.Outline),
            ["roles"] = new JsonArray(l.Roles.Select(r => (JsonNode)r).ToArray()),
            ["rails"] = new JsonArray(l.Rails.Select(r => (JsonNode)Pts(r)).ToArray()),
            ["posts"] = Pts(l.Posts),
            ["hangers"] = Pts(l.Hangers),
            ["brackets"] = new JsonArray(l.Brackets.Select(b => (JsonNode)Math.Round(b, 4)).ToArray()),
            ["wall"] = f.Wall is not null ? (JsonNode)Math.Round(f.WallThickness, 4) : null,
            ["notes"] = new JsonArray(l.Notes.Select(n => (JsonNode)n).ToArray()),
        };
        var items = new JsonArray();
        void Poly(string role, IEnumerable<(double U, double V)> poly)
        {
            items.Add(new JsonObject
            {
                ["role"] = role,
                ["pts"] = new JsonArray(poly.SelectMany(p => new JsonNode[] { Math.Round(p.U, 4), Math.Round(p.V - l.Top, 4) }).ToArray()),
            });
        }

        (double Lo, double Hi)? through = Cut(l.Outline, 0);
        // Through is the outline's extent in v along u = 0. The wall in the sketch is the wall's
        // real thickness, or 0.3 m without one.
        double depth = f.Wall is not null ? f.WallThickness : 0.3;
        double railHeight = l.Str("railStyle") == "none" ? 0 : Math.Max(0.3, l.Num("railHeight"));
        if (l.Kind == "loggia")
        {
            // The recess height is clamped as Build clamps it and counted from the wall's base.
            double recess = Math.Min(Math.Max(1.8, l.Num("recessHeight")), f.WallHeight);
            double baseTop = f.WallBase;
            double projection = Math.Max(0.0, l.Num("depth"));
            // This is the wall left above the recess opening, from the recess top to the wall's
            // full height.
            Poly("wall", new[] { (-depth, baseTop + recess), (0, baseTop + recess), (0, baseTop + f.WallHeight), (-depth, baseTop + f.WallHeight) });
            // This block is drawn at the recess's back, `depth` behind the face and one wall
            // thickness deep, running full height.
            Poly("wall", new[] { (-projection - depth, baseTop), (-projection, baseTop), (-projection, baseTop + f.WallHeight), (-projection - depth, baseTop + f.WallHeight) });
        }
        else if (l.Kind != "mezzanine")
        {
            // Other kinds, except mezzanines, get a generic wall block from 1.2 m below Top to at
            // least 2.6 m above it, or 0.4 m over the rail.
            Poly("wall", new[] { (-depth, l.Top - 1.2), (0, l.Top - 1.2), (0, l.Top + Math.Max(2.6, railHeight + 0.4)), (-depth, l.Top + Math.Max(2.6, railHeight + 0.4)) });
        }

        foreach ((string tag, string _, string? _, string _, Solid s) in l.Parts)
        {
            // Parts without bounds are skipped.
            if (Measure.Bounds(s) is not { } bounds)
            {
                continue;
            }

            (Vec3 lo, Vec3 hi) = bounds;
            // Tags drop their "balcony-" prefix, so "balcony-soffit" is drawn with the role
            // "soffit".
            string kind = tag[("balcony-".Length)..];
            // Parts drawn separately below are skipped, as are parts whose box lies wholly to one
            // side of u = 0, since the cut misses them.
            if (kind is "railing" or "glass" or "parapet" or "posts" or "hangers" or "cheeks" || lo.X > 1e-6 || hi.X < -1e-6)
            {
                continue;
            }

            // A bracket is drawn as its triangle: hi.Y is its arm's reach, and lo.Z is its lowest
            // point.
            if (kind == "brackets")
            {
                // A bracket shows as its triangle.
                Poly(kind, new[] { (0, hi.Z), (hi.Y, hi.Z), (0, lo.Z) });
            }
            else if (kind is "slab" or "finish" or "soffit" && through is { } t && l.Kind != "loggia")
            {
                // Outside loggias, slab layers are cut between the outline's back and front at u =
                // 0, so falls and tapers show.
                Poly(kind, SectionOf(s, t.Lo, t.Hi));
            }
            else
            {
                // Anything else is drawn as its bounding box in v and height.
                Poly(kind, new[] { (lo.Y, lo.Z), (hi.Y, lo.Z), (hi.Y, hi.Z), (lo.Y, hi.Z) });
            }
        }

        if (through is { } th && railHeight > 0)
        {
            // The rail's axis sits inset from the front cut: half the parapet for a parapet,
            // railInset for a railing. This matches how Build set its runs in.
            double beam = l.Str("railStyle") == "parapet" ? Math.Max(0.05, l.Num("parapetThickness")) / 2 : l.Num("railInset");
            double railDepth = l.Str("railStyle") == "parapet" ? Math.Max(0.05, l.Num("parapetThickness")) / 2 : Math.Max(0.02, l.Num("barSize")) / 2;
            // For a 1.5 m front and a 0.05 m inset, the bead is centred at v = 1.45.
            double frontV = th.Hi - beam;
            // The rail stands on the walking surface at the front cut.
            double rail = l.Walk(new Vec2(0, th.Hi));
            string bead = l.Str("railStyle") == "parapet" ? "parapet" : l.Str("railStyle") == "glass" ? "glass" : "railing";
            Poly(bead, new[] { (frontV - railDepth, rail), (frontV + railDepth, rail), (frontV + railDepth, rail + railHeight), (frontV - railDepth, rail + railHeight) });
        }

        if (l.Posts.Count > 0)
        {
            double size = Math.Max(0.01, l.Num("supportSize"));
            double post = l.Posts[0].Y;
            // One post is drawn at the first post's v, running from its foot to the back underside
            // of the slab.
            Poly("posts", new[] { (post - size / 2, l.PostBottom), (post + size / 2, l.PostBottom), (post + size / 2, l.SlabBottomAtBack), (post - size / 2, l.SlabBottomAtBack) });
        }

        if (l.Hangers.Count > 0)
        {
            double along = l.Hangers[0].Y;
            double rod = Math.Max(0.3, l.Num("hangerHeight"));
            // The rod is drawn slanting from the first hanger's v at Top to the wall line,
            // hangerHeight above it.
            Poly("hangers", new[] { (along - 0.01, l.Top), (along + 0.01, l.Top), (0.01, l.Top + rod), (-0.01, l.Top + rod) });
        }

        result["section"] = new JsonObject { ["items"] = items, ["railHeight"] = railHeight };

        var summary = new JsonArray();
        // Values are written with two decimals in invariant culture, so 4.5 becomes "4.50 m²" on
        // any locale.
        string Fmt(double v, string unit) => v.ToString("0.00", CultureInfo.InvariantCulture) + " " + unit;
        summary.Add(new JsonArray("Area", Fmt(l.Area, "m²")));
        summary.Add(new JsonArray("Railing", Fmt(l.RailLength, "m")));
        Solid? slab = l.Parts.FirstOrDefault(p => p.Item1 == "balcony-slab").Item5;
        if (slab is not null)
        {
            summary.Add(new JsonArray("Slab", Fmt(Measure.Volume(slab), "m³")));
        }

        if (l.Posts.Count > 0)
        {
            summary.Add(new JsonArray("Posts", l.Posts.Count.ToString(CultureInfo.InvariantCulture)));
        }

        if (l.Brackets.Count > 0)
        {
            summary.Add(new JsonArray("Brackets", l.Brackets.Count.ToString(CultureInfo.InvariantCulture)));
        }

        if (l.Hangers.Count > 0)
        {
            summary.Add(new JsonArray("Tie rods", l.Hangers.Count.ToString(CultureInfo.InvariantCulture)));
        }

        result["summary"] = summary;
        return result;
    }

    // A slab's section between v0 and v1, its heights taken from the vertices nearest each end.
    static IEnumerable<(double U, double V)> SectionOf(Solid s, double v0, double v1)
    {
        // Picks the vertices whose v lies nearest the requested one, within 0.1 mm of the best. It
        // returns their highest z for the top or their lowest for the bottom, across the whole
        // solid's width.
        double ZAt(double v, bool top)
        {
            double best = s.Vertices.Min(p => Math.Abs(p.Y - v));
            var column = s.Vertices.Where(p => Math.Abs(p.Y - v) <= best + 1e-4).Select(p => p.Z);
            return top ? column.Max() : column.Min();
        }

        // The result is a quadrilateral: bottom back, bottom front, top front, top back.
        return new[] { (v0, ZAt(v0, false)), (v1, ZAt(v1, false)), (v1, ZAt(v1, true)), (v0, ZAt(v0, true)) };
    }

    // The lowest and highest points where the outline crosses the line x = u; null where it crosses fewer than twice.
    static (double Lo, double Hi)? Cut(IReadOnlyList<Vec2> pts, double u)
    {
        // Collects the v of every edge crossing the line u = const.
        var hits = new List<double>();
        for (int i = 0; i < pts.Count; i++)
        {
            Vec2 a = pts[i];
            Vec2 b = pts[(i + 1) % pts.Count];
            // Edges wholly to one side are skipped, as are vertical edges, whose crossing is not a
            // single point.
            if ((a.X - u) * (b.X - u) > 0 || Math.Abs(b.X - a.X) < 1e-12)
            {
                continue;
            }

            // This interpolates along the edge. An edge from (1,1) to (−1,1) cut at u = 0 gives v
            // = 1.
            hits.Add(a.Y + (b.Y - a.Y) * (u - a.X) / (b.X - a.X));
        }

        // Only the extremes are kept. A vertex lying on the line may be counted by both its edges
        // without changing them.
        return hits.Count < 2 ? null : (hits.Min(), hits.Max());
    }
}
