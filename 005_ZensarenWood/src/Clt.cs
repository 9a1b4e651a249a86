// Cross-laminated timber: walls, floors and roofs cut into panels no larger than the spec allows, with their joints, splines and openings.

using System.Globalization;
using Zensaren.Architecture;
using Zensaren.Architecture.Roofs;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Wood;

/// <summary>
/// Cuts the core of a wall, floor or pitched roof into cross-laminated timber panels no longer and
/// no wider than the spec allows, and adds the splines between them. For walls, Joints places the
/// joints so they stay clear of openings. Slices then shapes each panel's layers at its half lap or
/// spline rebate, and Outline turns those layers into one stairstep profile. That profile is
/// extruded and intersected with the element's core solid by Cut, less the opening cutters built by
/// Cutters. Floors use the same Slices and Outline path across their width at fixed MaxWidth steps,
/// while roofs cut each sloped plane on a plain grid. Each entry point returns the given geometry
/// with some parts replaced by numbered panels and with size or thickness mismatches appended to
/// its diagnostics, or null when it cannot proceed.
/// </summary>
public static class Clt
{
    /// <summary>
    /// The joints within [<paramref name="u0"/>, <paramref name="u1"/>], and where they are not: with a full edge for each window or door.
    /// </summary>
    public static (List<double> Joints, List<string> Errors) Joints(
        CltSpec spec,
        double u0,
        double u1,
        IReadOnlyList<(string Fill, double From, double To)> openings)
    {
        var joints = new List<double>();
        var errors = new List<string>();
        var gaps = new List<(string Fill, double From, double To)>();
        // Each opening is widened by MinEdge on both sides so a joint keeps that much timber
        // beside it; sorting by start lets one pass merge overlaps, so gaps 1.0-2.0 and 1.8-2.6
        // become one gap 1.0-2.6 named with both fills.
        foreach (var o in openings.Select(o => (o.Fill, From: o.From - spec.MinEdge, To: o.To + spec.MinEdge)).OrderBy(z => z.From))
        {
            if (gaps.Count > 0 && o.From < gaps[^1].To) gaps[^1] = (gaps[^1].Fill + " + " + o.Fill, gaps[^1].From, Math.Max(gaps[^1].To, o.To));
            else gaps.Add(o);
        }

        // A merged gap longer than a panel cannot sit inside one panel; it is reported, but the
        // joints below are still placed.
        foreach (var gap in gaps)
            if (gap.To - gap.From > spec.MaxLength)
                errors.Add($"{gap.Fill}: wider than a panel, with its edges, can be.");

        // Walks from u0 one panel at a time until the rest fits in one panel; the 1e-9 keeps a
        // remainder of exactly MaxLength from adding a joint at u1 itself.
        var x = u0;
        while (u1 - x > spec.MaxLength + 1e-9)
        {
            var next = x + spec.MaxLength;
            // A joint that would fall inside a gap is pulled back to the gap's start if that
            // leaves at least 0.6 since the last joint. Example: u0 0, u1 7, MaxLength 3, gap
            // 2.4-3.6: the first joint moves from 3 to 2.4, the second lands at 5.4, and the
            // remaining 1.6 ends the loop.
            foreach (var gap in gaps)
                if (next > gap.From && next < gap.To)
                    next = gap.From - x >= 0.6 ? gap.From : Math.Min(gap.To, x + spec.MaxLength);
            // A joint that does not advance would loop forever, so it falls back to a full panel
            // length.
            if (next <= x + 1e-6) next = x + spec.MaxLength;
            joints.Add(next);
            x = next;
        }
        return (joints, errors);
    }

    /// <summary>
    /// The panel's layers across <paramref name="t0"/>-<paramref name="t1"/>, each running from its joint at <c>left</c> (or
    /// <paramref name="lo"/> when there is none) to its joint at <c>right</c> (or <paramref name="hi"/>): a half lap or a spline
    /// rebate shifts the ends of the layers it touches; <paramref name="rebateOnT1"/> puts the spline's rebate at the <paramref name="t1"/> face.
    /// </summary>
    public static List<(double Lo, double Hi, double T0, double T1)> Slices(
        CltSpec spec,
        double? left,
        double? right,
        double lo,
        double hi,
        double t0,
        double t1,
        bool rebateOnT1 = false)
    {
        // Where a layer at depth t ends at joint j: L ends the panel left of the joint, R starts
        // the one to its right. A half lap shifts the lower half by +LapWidth/2 and the upper half
        // by -LapWidth/2, so the panels overlap; a spline rebate opens a SplineWidth gap centred
        // on j in the layer it touches; other layers meet at j.
        static (double L, double R) joint(double j, double t, CltSpec spec, double t0, double t1, bool rebateOnT1)
        {
            switch (spec.Joint)
            {
                case "halfLap" when t < (t0 + t1) / 2: return (j + spec.LapWidth / 2, j + spec.LapWidth / 2);
                case "halfLap": return (j - spec.LapWidth / 2, j - spec.LapWidth / 2);
                case "spline" when (rebateOnT1 ? t > t1 - spec.SplineDepth : t < t0 + spec.SplineDepth): return (j - spec.SplineWidth / 2, j + spec.SplineWidth / 2);
            }
            return (j, j);
        }

        // The thickness is split at its faces and, by joint kind, at the mid-plane or at the
        // rebate's depth; Distinct drops a split that coincides with a face, so no zero-thick
        // layer appears.
        var cs = new List<double> { t0, t1 };
        if (spec.Joint == "halfLap") cs.Add((t0 + t1) / 2);
        if (spec.Joint == "spline") cs.Add(rebateOnT1 ? t1 - spec.SplineDepth : t0 + spec.SplineDepth);
        cs = cs.Distinct().OrderBy(x => x).ToList();

        var result = new List<(double Lo, double Hi, double T0, double T1)>();
        for (var i = 0; i + 1 < cs.Count; i++)
        {
            // Each layer is classified by its midpoint, which lies strictly inside it, so the
            // joint function never sees a boundary depth.
            var m = (cs[i] + cs[i + 1]) / 2;
            // The panel starts where the left joint starts the layer on its right and ends where
            // the right joint ends the layer on its left. Example: spline width 0.08 at joint 2.4:
            // the left panel's rebate layer ends at 2.36, the right panel's starts at 2.44.
            var l = left is { } jl ? joint(jl, m, spec, t0, t1, rebateOnT1).R : lo;
            var r = right is { } jr ? joint(jr, m, spec, t0, t1, rebateOnT1).L : hi;
            // Layers of no length are dropped.
            if (r - l > 1e-6) result.Add((l, r, cs[i], cs[i + 1]));
        }
        return result;
    }

    /// <summary>
    /// The outline of the slices' stairstep: up their left ends, down their right ends, with repeated and collinear points dropped.
    /// </summary>
    public static List<(double A, double T)> Outline(IReadOnlyList<(double Lo, double Hi, double T0, double T1)> slices)
    {
        // Layers are sorted by depth, so the points climb the left ends from the lowest face to
        // the highest and come back down the right ends, giving one closed stairstep polygon in
        // (along, depth).
        var by = slices.OrderBy(x => x.T0).ToList();
        var o = new List<(double A, double T)>();
        foreach (var s in by)
        {
            Add(s.Lo, s.T0);
            Add(s.Lo, s.T1);
        }
        for (var i = by.Count - 1; i >= 0; i--)
        {
            Add(by[i].Hi, by[i].T1);
            Add(by[i].Hi, by[i].T0);
        }
        // The backward walk drops any point collinear with its neighbours, wrapping around the
        // ends, and stops at four points so a plain rectangle is kept whole; where two layers
        // share an end, the point between them lies on a straight edge and goes.
        for (var i = o.Count - 1; i >= 0 && o.Count > 4; i--)
        {
            var prev = o[(i - 1 + o.Count) % o.Count];
            var cur = o[i];
            var next = o[(i + 1) % o.Count];
            if (Math.Abs((cur.A - prev.A) * (next.T - prev.T) - (cur.T - prev.T) * (next.A - prev.A)) < 1e-12) o.RemoveAt(i);
        }
        return o;

        void Add(double a, double t)
        {
            // Consecutive points within 1e-9 are skipped, such as one layer's top corner meeting
            // the next layer's bottom corner at the same end.
            if (o.Count > 0 && Math.Abs(o[^1].A - a) <= 1e-9 && Math.Abs(o[^1].T - t) <= 1e-9) return;
            o.Add((a, t));
        }
    }

    /// <summary>
    /// A face lying on <paramref name="t0"/> or <paramref name="t1"/> pushed out by a centimetre, so the cut goes clean through it.
    /// </summary>
    static double Pad(double t, double t0, double t1) =>
        Math.Abs(t - t0) < 1e-9 ? t0 - 0.01
        : Math.Abs(t - t1) < 1e-9 ? t1 + 0.01
        : t;

    /// <summary>
    /// The core within the union of <paramref name="boxes"/>, less the <paramref name="openings"/>; null when a boolean fails.
    /// </summary>
    static Solid? Cut(ISolidBooleans booleans, Solid core, IReadOnlyList<Solid> boxes, IReadOnlyList<Solid> openings)
    {
        // An empty box list yields null, as does any boolean that returns null or throws
        // InvalidOperationException; callers treat null as no panel.
        try
        {
            if (boxes.Count == 0) return null;
            // A single box is used as is, without a Union.
            var box = boxes.Count == 1 ? boxes[0] : booleans.Union(boxes, "clt-box");
            if (box is null) return null;
            var solid = booleans.Intersection(core, box, "clt");
            if (solid is null) return null;
            return openings.Count > 0 ? booleans.Difference(solid, openings, "clt") : solid;
        }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// One panel, with its mark, plies, grade, joint, size and area.
    /// </summary>
    static GeometryPart Part(string element, int n, Solid s, CltSpec spec, string? material, double length, double width) =>
        new($"CLT panel {element}-{n}", "#d9b27c", s, material, $"clt:{n}")
        {
            PropertySet = "Zensaren_CLT",
            Properties =
            [
                ("Mark", $"{element}-{n}"), ("Plies", spec.Label), ("Grade", spec.Grade), ("Joint", spec.Joint),
                ("Length", Math.Round(length, 3).ToString(CultureInfo.InvariantCulture)),
                ("Width", Math.Round(width, 3).ToString(CultureInfo.InvariantCulture)),
                ("Thickness", Math.Round(spec.Thickness, 3).ToString(CultureInfo.InvariantCulture)),
                ("Area", Math.Round(Measure.Volume(s) / Math.Max(1e-9, spec.Thickness), 3).ToString(CultureInfo.InvariantCulture))
            ]
        };

    /// <summary>
    /// A spline between two panels, with its section.
    /// </summary>
    static GeometryPart Spline(string element, int n, Solid s, CltSpec spec) =>
        new($"Spline {element}-{n}", "#c8a777", s, null, $"clt-spline:{n}")
        {
            PropertySet = "Zensaren_CLT",
            Properties = [
                ("Mark", $"{element}-S{n}"), ("Joint", "spline"),
                ("Section", $"{Math.Round(spec.SplineWidth * 1000)}x{Math.Round(spec.SplineDepth * 1000)} mm"), ("Material", "Plywood")
            ]
        };

    /// <summary>
    /// The roof's panels: each sloped plane, less its openings, cut into panels in a grid along its eaves and up its slope.
    /// </summary>
    public static ElementGeometry? Roof(Entity roof, ElementGeometry g, IModelView m, IServices services, CltSpec spec)
    {
        if (services.Get<ISolidBooleans>() is not { } booleans) return null;
        // Only pitched roofs are cut: flat and barrel roofs, unresolved roofs and roofs with no
        // solution yield null.
        if (Zensaren.Architecture.Roofs.Roof.Resolve(roof, m) is not { Flat: false, Barrel: false } resolved) return null;
        var solution = Zensaren.Architecture.Roofs.Roof.Solve(resolved).Item1;
        if (solution is null) return null;
        var placed = RoofOpenings.Place(roof, solution, m, []);
        // The panels take the place of the deck, trusses and timber members, but timber plates are
        // kept.
        var parts = g.Parts.Where(p => p.Key != "deck" && !(p.Key ?? "").StartsWith("truss:", StringComparison.Ordinal) && (!(p.Key ?? "").StartsWith("timber:", StringComparison.Ordinal) || (p.Key ?? "").StartsWith("timber:plate", StringComparison.Ordinal))).ToList();
        var diags = new List<string>();
        // A thickness mismatch only adds a diagnostic; the panels are still built at the spec's
        // thickness.
        if (spec.Thickness > resolved.StructureDepth + 1e-6)
            diags.Add(resolved.Framed
                ? $"The CLT ({Math.Round(spec.Thickness * 1000)} mm) is deeper than the roof's structure ({Math.Round(resolved.StructureDepth * 1000)} mm): set the rafters' depth to it."
                : $"The CLT ({Math.Round(spec.Thickness * 1000)} mm) is deeper than the roof's deck ({Math.Round(resolved.StructureDepth * 1000)} mm): set the deck's thickness to it.");
        var n = 0;
        for (var i = 0; i < solution.Planes.Count; i++)
        {
            var plane = solution.Planes[i];
            // Extruding the plane straight up by Thickness/cos gives a slab whose thickness normal
            // to the slope is Thickness; at a 30° pitch a 0.2 panel needs about 0.231 vertically.
            var cos = Math.Cos(plane.Pitch * Math.PI / 180);
            // Openings hosted on this plane become holes in its core.
            var holes = placed.Where(o => o.Host.PlaneIndex == i).Select(o => (IReadOnlyList<Vec3>)o.Hole.ToArray()).ToList();
            var core = Prism.Extrude(plane.Points.ToArray(), holes, new Vec3(0, 0, spec.Thickness / cos), "clt");
            if (core is not null)
            {
                // The eave runs from outline point Edge to the next; d lies along it in plan and
                // nrm across it, u and v measure plan position along each, and point turns (u, v,
                // z) back into a position.
                var e = solution.Outline[plane.Edge];
                var b = solution.Outline[(plane.Edge + 1) % solution.Outline.Count];
                var d = (b - e).Normalized();
                var nrm = d.Perp;
                double u(Vec3 q) => Vec2.Dot(q.Xy, d);
                double v(Vec3 q) => Vec2.Dot(q.Xy, nrm);
                var u0 = plane.Points.Min(u);
                var u1 = plane.Points.Max(u);
                var v0 = plane.Points.Min(v);
                var v1 = plane.Points.Max(v);
                // The cutting boxes' height covers the whole plane with a margin of 1 below and
                // above.
                var z0 = plane.Points.Min(q => q.Z) - 1;
                var z1 = plane.Points.Max(q => q.Z) + spec.Thickness / cos + 1;
                Vec3 point(double a, double bb, double z)
                {
                    var p = d * a + nrm * bb;
                    return new Vec3(p.X, p.Y, z);
                }
                // v1-v0 is the plan depth; dividing by cos gives the length on the slope.
                var len = (v1 - v0) / Math.Max(1e-6, cos);
                if (len > spec.MaxLength + 1e-6) diags.Add($"A slope is {Math.Round(len, 2)} m long, more than a panel's {spec.MaxLength} m: its panels are joined end to end.");
                // Stepping in plan by MaxLength*cos keeps each panel's slope length at MaxLength;
                // MaxLength 12 at 30° is a plan step of about 10.39.
                var stride = spec.MaxLength * cos;
                for (var pu = u0; pu < u1 - 1e-6; pu += spec.MaxWidth)
                    for (var pv = v0; pv < v1 - 1e-6; pv += stride)
                    {
                        // Boxes on the grid's outer edges reach 0.05 past the plane so its edges
                        // are taken whole, while inner edges meet exactly so neighbours share a
                        // joint line.
                        var loA = pu - (pu <= u0 ? 0.05 : 0);
                        var hiA = Math.Min(u1, pu + spec.MaxWidth) + (pu + spec.MaxWidth >= u1 ? 0.05 : 0);
                        var loB = pv - (pv <= v0 ? 0.05 : 0);
                        var hiB = Math.Min(v1, pv + stride) + (pv + stride >= v1 ? 0.05 : 0);
                        var box = Prism.Extrude(new[] { point(loA, loB, z0), point(hiA, loB, z0), point(hiA, hiB, z0), point(loA, hiB, z0) }, null, new Vec3(0, 0, z1 - z0), "box");
                        if (box is null) continue;
                        var solidPart = Cut(booleans, core, [box], []);
                        // A panel's length is its plan extent across the eave over cos, its width
                        // its extent along the eave, both clipped at the plane's bounds.
                        if (solidPart is not null && Measure.Volume(solidPart) > 1e-6)
                            parts.Add(Part(roof.Name, ++n, solidPart, spec, null, (Math.Min(v1, pv + stride) - pv) / cos, Math.Min(u1, pu + spec.MaxWidth) - pu));
                    }
            }
        }
        // New diagnostics are appended to the existing ones; with none, the original list is kept.
        return g with { Parts = parts, Diagnostics = diags.Count > 0 ? [.. g.Diagnostics ?? Array.Empty<string>(), .. diags] : g.Diagnostics };
    }

    /// <summary>
    /// The CLT wall: its core cut into panels at the joints, around its openings, with the splines between them.
    /// </summary>
    public static ElementGeometry? Wall(Entity wall, ElementGeometry g, IModelView m, IServices services, CltSpec spec)
    {
        var bands = Walls.Section(m, wall);
        // Arc walls and walls without a core band yield null.
        if (!bands.Any(b => b.Core) || PathCurve.Of(wall) is { IsArc: true }) return null;
        if (services.Get<ISolidBooleans>() is not { } booleans) return null;

        var core = bands.First(b => b.Core);
        // The core's solid is found by its layer key; without it there is nothing to cut.
        if (g.Parts.FirstOrDefault(p => p.Key == $"layer:{core.Index}") is not { } corePart) return null;

        var start = Walls.Start(wall);
        var dir = (Walls.End(wall) - start).Normalized();
        var left = dir.Perp;
        var baseZ = Spatial.Base(m, wall);
        Vec3 point(double u, double z, double y)
        {
            var p = start + dir * u + left * y;
            return new Vec3(p.X, p.Y, baseZ + z);
        }
        // Core vertices give the panel extents: U along the wall from its start, V height above
        // the base, with z0 the core's bottom.
        var along = corePart.Solid.Vertices.Select(v => (U: Vec2.Dot(v.Xy - start, dir), V: v.Z - baseZ)).ToList();
        var u0 = along.Min(p => p.U);
        var u1 = along.Max(p => p.U);
        var v0 = along.Min(p => p.V);
        var v1 = along.Max(p => p.V);
        var z0 = v0;

        // Openings are widened by Gap on each side and above; the sill drops 0.05 for doors and
        // for openings at the base so the cut runs out of the bottom, otherwise by Gap.
        var openings = Openings.PlacedOn(m, wall.Id)
            .Select(p => (Fill: p.Fill?.Name ?? "An opening", From: p.Along - p.Width / 2 - spec.Gap, To: p.Along + p.Width / 2 + spec.Gap,
                Sill: p.Sill - (p.Fill?.Class == "IfcDoor" || p.Sill <= 1e-6 ? 0.05 : spec.Gap), Head: p.Sill + p.Height + spec.Gap))
            .ToList();
        var (cutJoints, errors) = Joints(spec, u0, u1, openings.Select(o => (o.Fill, o.From, o.To)).ToList());
        // A core more than 3 mm off the panel's thickness is reported; the panels are still cut
        // from the core.
        if (Math.Abs(core.To - core.From - spec.Thickness) > 0.003)
            errors.Add($"The core is {Math.Round((core.To - core.From) * 1000)} mm thick and the panel {Math.Round(spec.Thickness * 1000)} mm.");
        // Wall panels stand with their MaxWidth vertical, so the height is checked against it.
        if (v1 - z0 > spec.MaxWidth + 1e-6)
            errors.Add($"The wall is {Math.Round((v1 - z0) * 1000)} mm high, more than a panel's {Math.Round(spec.MaxWidth * 1000)} mm.");

        // A box along the wall: a-b along it, za-zb above its base, ya-yb across it.
        Solid? box(double a, double b, double za, double zb, double ya, double yb) =>
            Prism.Extrude([point(a, za, ya), point(b, za, ya), point(b, zb, ya), point(a, zb, ya)], null, point(0, 0, yb) - point(0, 0, ya), "box");
        // The openings' cutters, through the whole core: each opening's outline and its corners as the spec shapes them.
        var cutters = openings.SelectMany(o => Cutters(spec, o.From, o.To, o.Sill, o.Head))
            .Select(loop => Prism.Extrude([.. loop.Select(p => point(p.U, p.V, core.From - 0.05))], null, point(0, 0, core.To + 0.05) - point(0, 0, core.From - 0.05), "box"))
            .OfType<Solid>().ToList();

        // The core part and lintels give way to the panels, which carry the openings themselves.
        var parts = g.Parts.Where(p => p.Key != corePart.Key && !(p.Key?.StartsWith("lintel", StringComparison.Ordinal) ?? false)).ToList();
        // Interval ends are the core's extent padded by 0.01, with the joints between; the first
        // panel gets no left joint and the last no right one, so their outer ends are plain cuts.
        var xs = new[] { u0 - 0.01 }.Concat(cutJoints).Append(u1 + 0.01).ToList();
        for (var i = 0; i + 1 < xs.Count; i++)
        {
            var slices = Slices(spec, i == 0 ? null : xs[i], i + 2 == xs.Count ? null : xs[i + 1], u0 - 0.01, u1 + 0.01, core.From, core.To);
            // Layer faces on the core's faces are pushed 0.01 outside so the profile fully
            // encloses the core's thickness.
            var outline = Outline([.. slices.Select(s => (s.Lo, s.Hi, Pad(s.T0, core.From, core.To), Pad(s.T1, core.From, core.To)))]);
            // The profile, in along/across coordinates, is extruded vertically 0.01 past the
            // core's bottom and top.
            var body = Prism.Extrude([.. outline.Select(p => point(p.A, z0 - 0.01, p.T))], null, new Vec3(0, 0, v1 - z0 + 0.02), "box");
            List<Solid> boxes = body is null ? [] : [body];
            var panel = Cut(booleans, corePart.Solid, boxes, cutters);
            // Marks follow the interval index i+1; length is the interval clipped to u0-u1 and
            // width the core's height.
            if (panel is not null && Measure.Volume(panel) > 1e-6)
                parts.Add(Part(wall.Name, i + 1, panel, spec, corePart.Material, Math.Min(xs[i + 1], u1) - Math.Max(xs[i], u0), v1 - z0));
        }
        var k = 0;
        // Splines sit in the rebate at the core.From face, the side Slices uses by default; each
        // box reaches 0.01 past that face, the openings' cutters are taken out of it, and only
        // splines built get a number.
        foreach (var j in cutJoints)
            if (Splines(spec, j, core.From) is { } plan)
                if (box(plan.U0, plan.U1, z0 - 0.01, v1 + 0.01, plan.T0 - 0.01, plan.T1) is { } s)
                    if (Cut(booleans, corePart.Solid, [s], cutters) is { } spline)
                        parts.Add(Spline(wall.Name, ++k, spline, spec));

        return g with { Parts = parts, Diagnostics = errors.Count > 0 ? [.. g.Diagnostics ?? Array.Empty<string>(), .. errors] : g.Diagnostics };
    }

    /// <summary>
    /// The CLT floor: one core's bands, spanning the way the slab's shortest way goes, and the joints between their panels.
    /// </summary>
    public static ElementGeometry? Floor(Entity slab, ElementGeometry g, IModelView m, IServices services, CltSpec spec)
    {
        // Returns null without a booleans service, without layer bands for the slab or without a
        // core band.
        if (services.Get<ISolidBooleans>() is not { } booleans
            || LayerSets.BandsOf(m, slab.Id) is not { } bands
            || !bands.Any(b => b.Core)) return null;

        var core = bands.First(b => b.Core);
        if (g.Parts.FirstOrDefault(p => p.Key == $"layer:{core.Index}") is not { } corePart) return null;

        // The core's vertex bounding box sets the extents; a slab that does not fill it is trimmed
        // by the intersection in Cut.
        var aabb = corePart.Solid.Vertices;
        var x0 = aabb.Min(p => p.X);
        var x1 = aabb.Max(p => p.X);
        var y0 = aabb.Min(p => p.Y);
        var y1 = aabb.Max(p => p.Y);
        var z0 = aabb.Min(p => p.Z);
        var z1 = aabb.Max(p => p.Z);
        // Panels span along x when the spec says x or, on auto, when x is the shorter side,
        // otherwise along y; length is then measured along the span and width across it.
        var spanX = spec.Direction == "x" || (spec.Direction == "auto" && x1 - x0 <= y1 - y0);

        // Maps span and across offsets from the low corner onto x and y and builds an axis-aligned
        // box from t0 to t1 in z.
        Solid? box(double a0, double a1, double b0, double b1, double t0, double t1)
        {
            var (a, b, c, d) = spanX ? (x0 + a0, x0 + a1, y0 + b0, y0 + b1) : (x0 + b0, x0 + b1, y0 + a0, y0 + a1);
            return Prism.Box(new Vec3((a + b) / 2, (c + d) / 2, (t0 + t1) / 2), b - a, d - c, t1 - t0, "box");
        }
        Vec3 point(double sp, double ac, double z) => spanX ? new Vec3(x0 + sp, y0 + ac, z) : new Vec3(x0 + ac, y0 + sp, z);

        var length = spanX ? x1 - x0 : y1 - y0;
        var width = spanX ? y1 - y0 : x1 - x0;
        var diags = new List<string>();
        if (length > spec.MaxLength + 1e-6)
            diags.Add($"The floor spans {Math.Round(length, 2)} m, more than a panel's {spec.MaxLength} m: its panels are joined end to end.");
        if (Math.Abs(z1 - z0 - spec.Thickness) > 0.003)
            diags.Add($"The core is {Math.Round((z1 - z0) * 1000)} mm thick and the panel {Math.Round(spec.Thickness * 1000)} mm.");

        var parts = g.Parts.Where(p => p.Key != corePart.Key).ToList();
        var n = 0;
        // Counts strips across and bays along; the 1e-9 keeps an exact multiple from adding an
        // empty strip, so width 5.2 with MaxWidth 2.5 gives 3 strips, the last 0.2 wide, and width
        // 5.0 gives 2.
        var stations = Math.Max(1, (int)Math.Ceiling(width / spec.MaxWidth - 1e-9));
        var course = Math.Max(1, (int)Math.Ceiling(length / spec.MaxLength - 1e-9));
        for (var st = 0; st < stations; st++)
            for (var bay = 0; bay < course; bay++)
            {
                // Bays meet with plain butt ends; only joints between strips get the lap or spline
                // profile, with any rebate at the top face z1.
                var a = Math.Min(length, bay * spec.MaxLength);
                var b = Math.Min(length, (bay + 1) * spec.MaxLength);
                var loW = st * spec.MaxWidth;
                var hiW = Math.Min(width, (st + 1) * spec.MaxWidth);
                var slices = Slices(spec,
                    st == 0 ? null : loW,
                    st == stations - 1 ? null : hiW,
                    -0.01, width + 0.01, z0, z1, rebateOnT1: true);
                var outline = Outline([.. slices.Select(s => (s.Lo, s.Hi, Pad(s.T0, z0, z1), Pad(s.T1, z0, z1)))]);
                // The first and last bays reach 0.01 past the slab's ends.
                var w0 = a - (bay == 0 ? 0.01 : 0);
                var w1 = b + (bay == course - 1 ? 0.01 : 0);
                // The across/depth profile is extruded along the span from w0 to w1.
                var body = Prism.Extrude([.. outline.Select(p => point(w0, p.A, p.T))], null, point(w1, 0, 0) - point(w0, 0, 0), "box");
                List<Solid> boxes = body is null ? [] : [body];
                var panel = Cut(booleans, corePart.Solid, boxes, []);
                // Length is the bay and width the strip, measured before any trimming by the
                // slab's shape.
                if (panel is not null && Measure.Volume(panel) > 1e-6)
                    parts.Add(Part(slab.Name, ++n, panel, spec, corePart.Material, b - a, hiW - loW));
            }

        var k = 0;
        // A spline runs at each internal strip joint j*MaxWidth, set into the top face, reaching
        // 0.01 above it and along the whole span.
        for (var j = 1; j < stations; j++)
            if (Splines(spec, j * spec.MaxWidth, z1 - spec.SplineDepth) is { } plan)
                if (box(-0.01, length + 0.01, plan.U0, plan.U1, plan.T0, plan.T1 + 0.01) is { } s)
                    if (Cut(booleans, corePart.Solid, [s], []) is { } spline)
                        parts.Add(Spline(slab.Name, ++k, spline, spec));

        return g with { Parts = parts, Diagnostics = diags.Count > 0 ? [.. g.Diagnostics ?? Array.Empty<string>(), .. diags] : g.Diagnostics };
    }

    /// The spline at a joint: its extent across the joint and through the thickness from <paramref name="t0"/>; none unless the joint is a spline.
    public static (double U0, double U1, double T0, double T1)? Splines(CltSpec spec, double joint, double t0) =>
        spec.Joint != "spline" ? null : (joint - spec.SplineWidth / 2, joint + spec.SplineWidth / 2, t0, t0 + spec.SplineDepth);

    /// <summary>
    /// The cutters of an opening <paramref name="l"/>-<paramref name="r"/>, <paramref name="b"/>-<paramref name="t"/>: its rectangle
    /// when its corners are square, a rounded outline when round, and otherwise the rectangle with a drilled hole at each corner.
    /// </summary>
    public static List<List<(double U, double V)>> Cutters(CltSpec spec, double l, double r, double b, double t)
    {
        // The radius is capped just under half the opening's shorter side so corner features
        // cannot overlap; a 0.03-wide opening caps it at 0.0149.
        var rad = Math.Min(spec.CornerRadius, Math.Min(r - l, t - b) / 2 - 0.0001);
        List<(double U, double V)> rect() => [(l, b), (r, b), (r, t), (l, t)];
        // Square corners, or a radius of 1 mm or less, give the plain rectangle.
        if (spec.Corners == "square" || rad <= 0.001) return [rect()];
        if (spec.Corners == "round")
        {
            var loop = new List<(double U, double V)>();
            // Four quarter arcs of nine points each, counter-clockwise from the bottom right, join
            // into one outline; each arc starts and ends on the rectangle's edges.
            foreach (var (cx, cy, from) in new[] { (r - rad, b + rad, -90.0), (r - rad, t - rad, 0.0), (l + rad, t - rad, 90.0), (l + rad, b + rad, 180.0) })
                for (var i = 0; i <= 8; i++)
                {
                    var angle = (from + 90.0 * i / 8) * Math.PI / 180;
                    loop.Add((cx + rad * Math.Cos(angle), cy + rad * Math.Sin(angle)));
                }
            return [loop];
        }
        // Any other corner setting keeps the rectangle and adds a 16-sided circle at each corner.
        var cutters = new List<List<(double U, double V)>> { rect() };
        // Each circle's centre sits rad/√2 in from both edges, so it is rad from the corner; the
        // circle passes through the corner and cuts relief beyond it.
        var d = rad / Math.Sqrt(2);
        foreach (var (cx, cy) in new[] { (l + d, b + d), (r - d, b + d), (r - d, t - d), (l + d, t - d) })
            cutters.Add(Enumerable.Range(0, 16).Select(k => (cx + rad * Math.Cos(k * Math.PI / 8), cy + rad * Math.Sin(k * Math.PI / 8))).ToList());
        return cutters;
    }
}
