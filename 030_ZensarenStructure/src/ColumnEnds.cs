using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// The two ends of a column: its own height and base, or, where an end is attached to other
/// products, the measured surface of those targets, with cutter solids for ends that are not flat.
public static partial class ColumnEnds
{
    const double OnPlane = 0.0005;
    const double Margin = 0.01;
    const int Grid = 9;

    static readonly RevisionCache<BuiltColumn> Builts = new();

    /// Each element's last built column; no live document is retained.
    static readonly ConditionalWeakTable<Entity, BuiltColumn> Last = new();

    /// Both ends via `services` when needed; without them, or without attachments, the column
    /// answers at its own height.
    public static BuiltColumn Of(IModelView m, Entity column, IServices? services)
    {
        // Without services or without any attachment the plain column is returned straight away,
        // so it is neither cached nor stored in Last.
        if (services is null || (!AttachRelations.Of(m, column.Id, "top").Any() && !AttachRelations.Of(m, column.Id, "bottom").Any()))
            return Plain(m, column);
        var built = Builts.Get(column, m, v => Solve(v, column, services, null));
        // Last holds entities weakly, so a column removed from the model takes its remembered
        // build with it.
        Last.AddOrUpdate(column, built);
        return built;
    }

    /// The body as this reference set would leave it, computed once for the dialog's preview.
    public static BuiltColumn Preview(IModelView m, Entity column, IServices services, AttachSpec asIf)
        => Solve(m, column, services, asIf);

    /// What was last built; before the first build, and for a column without attachments, the
    /// plain column.
    public static BuiltColumn LastOf(IModelView m, Entity column)
        => Last.TryGetValue(column, out var built)
            && (AttachRelations.Of(m, column.Id, "top").Any() || AttachRelations.Of(m, column.Id, "bottom").Any())
                ? built
                : Plain(m, column);

    static BuiltColumn Plain(IModelView m, Entity column)
    {
        var (section, kind, height) = Columns.Spec(m, column);
        var baseZ = Place.Elevation(m, column) + column.Num("baseOffset", 0);
        return new BuiltColumn(section, kind, baseZ, height,
            ColumnEnd.Flat("top", baseZ + height),
            ColumnEnd.Flat("bottom", baseZ), []);
    }

    /// The footprint, placed: the outer ring counter-clockwise, and the holes. Without `fine`, the
    /// section's outline is used; with it, its real rings.
    public static (IReadOnlyList<Vec2> Outer, IReadOnlyList<IReadOnlyList<Vec2>> Holes) Rings(
        Entity column, Section section, bool fine = false)
    {
        var (outer, holes) = fine ? section.Real() : (section.Outline(), section.Holes());
        var at = Place.Point(column, "at");
        double rot = column.Num("rotation", 0);
        return (Polygon2.EnsureCcw(Place.Placed(outer, at, rot).ToList()),
            holes.Select(h => (IReadOnlyList<Vec2>)Place.Placed(h, at, rot).ToList()).ToList());
    }

    /// Both ends of one bodied element; the bottom end is measured up to the top end just solved.
    static BuiltColumn Solve(IModelView m, Entity column, IServices services, AttachSpec? asIf)
    {
        var basic = Plain(m, column);
        var problems = new List<string>();
        var (outer, holes) = Rings(column, basic.Section);

        // Sample points: the outer corners, the placement point and a lattice over the footprint.
        var at = Place.Point(column, "at");
        var samples = Samples(outer, holes, at);

        var (tops, topOffset, topMode) = Targets(m, column, asIf, "top");
        var (bottoms, botOffset, botMode) = Targets(m, column, asIf, "bottom");

        // own1 and own0 are the unattached top and bottom, used as fallbacks and as the reference
        // for the mode rule.
        var own1 = basic.Top.Axis;
        var own0 = basic.Bottom.Axis;
        var topEnd = End(m, services, column, "top", tops, topOffset, topMode, own1, own0, outer, holes, at, samples, problems);
        // The order matters: the top is solved first against the own base, then the bottom is
        // measured only below the top just found, so a bottom target can never lie above the
        // solved top.
        var bottomEnd = End(m, services, column, "bottom", bottoms, botOffset, botMode, own0, topEnd.Axis, outer, holes, at, samples, problems);

        return basic with { Top = topEnd, Bottom = bottomEnd, Problems = problems };
    }

    /// The targets, offset and mode of one end: those of `asIf` when it names this end, else those
    /// the end's attach relations hold; none for an unattached end.
    static (IReadOnlyList<Entity> Targets, double Offset, string Mode) Targets(IModelView m, Entity column,
        AttachSpec? asIf, string end)
    {
        if (asIf is not null && asIf.End == end)
            return (asIf.Targets.Select(m.Get).OfType<Entity>().ToList(), asIf.Offset, asIf.Mode);
        if (AttachRelations.State(m, column, end) is not { } state) return ([], 0, Attachments.Both);
        return (state.Targets.Select(m.Get).OfType<Entity>().ToList(), state.Offset, state.Mode);
    }

    static List<Vec2> Samples(IReadOnlyList<Vec2> outer, IReadOnlyList<IReadOnlyList<Vec2>> holes, Vec2 at)
    {
        var s = new List<Vec2>(outer) { at };
        double x0 = outer.Min(p => p.X), x1 = outer.Max(p => p.X), y0 = outer.Min(p => p.Y), y1 = outer.Max(p => p.Y);
        int n = Grid;
        for (int i = 0; i < n; i++) for (int j = 0; j < n; j++)
        {
            // Cell centres of a 9 × 9 lattice over the bounding box: for i = 0 the point sits at
            // x0 + (x1 − x0) × 0.5 / 9, never on the box edge; points outside the outline or
            // inside a hole are dropped.
            var p = new Vec2(x0 + (x1 - x0) * (i + 0.5) / n, y0 + (y1 - y0) * (j + 0.5) / n);
            if (Polygon2.Contains(outer, p) && !holes.Any(h => Polygon2.Contains(h, p))) s.Add(p);
        }
        return s;
    }

    static string Names(IEnumerable<Entity> targets) => string.Join(", ", targets.Select(t => $"„{t.Name}”"));

    /// Stands on / hangs from the measured surface of its targets, less the author's `offset`;
    /// else `own`, with a problem.
    static ColumnEnd End(IModelView m, IServices services, Entity column, string end, IReadOnlyList<Entity> targets,
        double offset, string mode, double own, double from, IReadOnlyList<Vec2> outer,
        IReadOnlyList<IReadOnlyList<Vec2>> holes, Vec2 at, List<Vec2> samples, List<string> problems)
    {
        bool top = end == "top";
        if (targets.Count == 0) return ColumnEnd.Flat(end, own);
        // The final true asks the sampler to report dependency cycles, checked first below.
        var read = BodySampler.Sample(column, targets, m, services, true);
        if (read.InCycle)
        {
            problems.Add(Attachments.CycleProblem(m, services, column, end)
                ?? $"Its {end} depends on itself: it stands at its own {(top ? "height" : "base")}.");
            return ColumnEnd.Flat(end, own, true);
        }
        var stack = read.Tris;
        // The footprint box is widened by 1e-6 so triangles touching its edge still count as near.
        double x0 = outer.Min(p => p.X) - 1e-6, x1 = outer.Max(p => p.X) + 1e-6;
        double y0 = outer.Min(p => p.Y) - 1e-6, y1 = outer.Max(p => p.Y) + 1e-6;
        // Only triangles facing the column are kept: downward faces for a top end, upward faces
        // for a bottom end.
        var near = stack.Where(t => t.Down == top && t.X1 >= x0 && t.X0 <= x1 && t.Y1 >= y0 && t.Y0 <= y1).ToList();
        (double z, BodySampler.Tri t)? Hit(Vec2 p)
        {
            double z = top ? double.PositiveInfinity : double.NegativeInfinity; BodySampler.Tri? found = null;
            foreach (var t in near)
            {
                if (p.X < t.X0 || p.X > t.X1 || p.Y < t.Y0 || p.Y > t.Y1) continue;
                if (BodySampler.ZAt(t, p) is not { } tz) continue;
                // A top takes the lowest surface above the other end, a bottom the highest below
                // it; surfaces within 1e-6 of that end are ignored.
                if (top ? tz > from + 1e-6 && tz < z : tz < from - 1e-6 && tz > z) { z = tz; found = t; }
            }
            // The author's offset moves the end back toward the column: subtracted for a top,
            // added for a bottom.
            return found is { } ? (top ? z - offset : z + offset, found) : null;
        }
        var perSample = samples.Select(Hit).ToList();
        int standing = perSample.Count(h => h.HasValue);
        // The placement point is tried on its own, so a hit there alone keeps the end attached
        // even when no lattice sample is reached.
        var anyHit = Hit(at);
        if (standing == 0 && !anyHit.HasValue)
        {
            problems.Add(top
                ? $"Its top is attached to {Names(targets)}, which is not over it: it stands at its own height."
                : $"Its bottom is attached to {Names(targets)}, which is not under it: it stands on its own base.");
            return ColumnEnd.Flat(end, own, true);
        }

        // Whether each target covers the whole section, or only part of it.
        foreach (var (target, within) in read.PerTarget)
        {
            var mine = within.Where(x => x.Down == top && x.X1 >= x0 && x.X0 <= x1 && x.Y1 >= y0 && x.Y0 <= y1).ToList();
            int reached = samples.Count(p => top ? BodySampler.UnderAt(mine, p, from) is { } : BodySampler.OverAt(mine, p, from) is { });
            // A problem is reported only for partial cover; a target reaching every sample, or
            // none, adds nothing here.
            if (reached > 0 && reached < samples.Count)
                problems.Add(top ? $"Part of its section is not under „{target.Name}”." : $"Part of its section does not stand on „{target.Name}”.");
        }

        double standOn = anyHit is { } hit ? hit.z : own;
        // "both" always follows the target; "extend" follows it only when it lies beyond the own
        // end, otherwise only when it shortens the column. Example: own top 3.0, target at 3.4 and
        // mode "extend" gives broke; target at 2.8 keeps the top flat at 3.0.
        bool broke = mode == "both" || (anyHit.HasValue && (mode == "extend"
            ? top ? standOn > own + 1e-9 : standOn < own - 1e-9
            : top ? standOn < own - 1e-9 : standOn > own + 1e-9));
        if (!broke) return ColumnEnd.Flat(end, own, true);
        // An end within 1 mm of, or past, the opposite end would leave no body, so it falls back
        // to its own height.
        if (top ? standOn <= from + 1e-3 : standOn >= from - 1e-3)
        {
            problems.Add(top
                ? $"Its top is attached to {Names(targets)}, which is under its base: it stands at its own height."
                : $"Its bottom is attached to {Names(targets)}, which is over its top: it stands on its own base.");
            return ColumnEnd.Flat(end, own, true);
        }

        // Every sample reached: where the distinct planes of the hits agree with the surface at every
        // sample and along the outline, the end is their envelope, cut by one half space per plane.
        if (standing == samples.Count)
        {
            var planes = new List<ColumnPlane>();
            foreach (var h in perSample)
            {
                var pl = ColumnPlane.Of(h!.Value.t.A, h.Value.t.B, h.Value.t.C).Raised(top ? -offset : offset);
                // Planes are compared at the placement point, so hits on coplanar triangles
                // collapse to one plane.
                if (!planes.Any(q => q.Same(pl, at))) planes.Add(pl);
            }

            // The lowest plane for a top end, the highest for a bottom end.
            double Fun(Vec2 p)
                => planes.Select(q => q.Z(p)).Aggregate((a, b) => top ? Math.Min(a, b) : Math.Max(a, b));

            // The envelope stands only if it matches the hit surface within OnPlane at every
            // sample and all along the outline; a step or hole in the target fails this and falls
            // through to the per-triangle cutters.
            bool agree = perSample.Zip(samples, (h, p) => (h, p)).All(x => Math.Abs(x.Item1!.Value.z - Fun(x.Item2)) <= OnPlane)
                && EdgesAgree(outer, p => Hit(p) is { } x ? x.z : null, Fun);
            if (agree)
            {
                // reach lies Margin beyond the most distant corner over all planes, so the body
                // prism fully contains every cut.
                double reach = top
                    ? outer.Max(p => planes.Max(q => q.Z(p))) + Margin
                    : outer.Min(p => planes.Min(q => q.Z(p))) - Margin;
                // A single plane needs no cutter, because the body prism follows Fun itself.
                IReadOnlyList<Solid> cutters = planes.Count != 1
                    ? [.. planes.Select(q => HalfSpace(q, outer, top, reach)).OfType<Solid>()]
                    : [];
                return new ColumnEnd(end, true, Fun(at), planes, false, reach, cutters, Fun);
            }
        }

        // Otherwise one cutter per target triangle over the footprint, from its plane outwards.
        var pieces = new List<Solid>();
        var sides = new List<(List<Vec2> clip, ColumnPlane plane)>();
        foreach (var t in near)
        {
            var clip = Polygon2.ClipBox(Polygon2.EnsureCcw([t.A.Xy, t.B.Xy, t.C.Xy]),
                x0 - 1e-3, y0 - 1e-3, x1 + 1e-3, y1 + 1e-3, 0);
            // Slivers with fewer than three points or near-zero area are dropped before any solid
            // is built.
            if (clip.Count >= 3 && Math.Abs(Polygon2.SignedArea(clip)) >= 1e-10)
            {
                var plane = ColumnPlane.Of(t.A, t.B, t.C).Raised(top ? -offset : offset);
                // A triangle whose clipped part reaches the opposite end anywhere is left out, so
                // no cutter can eat through the whole column.
                if (!clip.Any(q => top ? plane.Z(q) <= from + 1e-6 : plane.Z(q) >= from - 1e-6))
                    sides.Add((clip, plane));
            }
        }

        var breaks = sides.SelectMany(r => r.Item1.Select(r.Item2.Z)).ToList();
        // Where a sample is not reached, the column's own end counts too.
        if (standing < samples.Count) breaks.Add(own);
        // beyond sits 1 cm past the farthest corner height of any kept plane, and past another 10
        // units further, so cutters end well outside the body.
        double beyond = (top ? breaks.Max() : breaks.Min()) + (top ? Margin : -Margin);
        double past = beyond + (top ? 10 : -10);

        foreach (var (clip, plane) in sides)
        {
            Func<Vec2, double> onPlane = plane.Z, outside = _ => past;
            var half = Between([clip], top ? onPlane : outside, top ? outside : onPlane);
            if (half is not null) pieces.Add(half);
        }
        // Where a sample is not reached: the footprint's band past its own end, less what the
        // triangle cutters already cover.
        if (standing < samples.Count && services.Get<ISolidBooleans>() is { } booleans)
        {
            var cover = new List<Vec2> { new(x0 - 1e-3, y0 - 1e-3), new(x1 + 1e-3, y0 - 1e-3), new(x1 + 1e-3, y1 + 1e-3), new(x0 - 1e-3, y1 + 1e-3) };
            // The band covers the whole footprint box from the own end out to past, for the region
            // no triangle reaches.
            var (lo, hi) = top ? (own, past) : (past, own);
            // The subtracted prisms extend 1 unit beyond the band on both sides, so their caps do
            // not coincide with the band's faces.
            double bigLo = Math.Min(lo, hi) - 1, bigHi = Math.Max(lo, hi) + 1;
            var band = Between([cover], _ => lo, _ => hi);
            if (band is not null)
            {
                var prisms = sides.Select(s => Between([s.clip], _ => bigLo, _ => bigHi)).OfType<Solid>().ToList();
                try
                {
                    var rest = prisms.Count > 0 ? booleans.Difference(band, prisms, "column") : band;
                    if (rest is not null) pieces.Add(rest);
                }
                catch (InvalidOperationException)
                {
                    // If the difference fails, the full band is used, which cuts the column back
                    // to its own end everywhere past it.
                    pieces.Add(band);
                }
            }
        }

        // The end's height at a point: the measured surface where a target is hit, else its own.
        double CapAt(Vec2 p) => Hit(p) is { } h ? h.z : own;
        // Boolean ends carry no planes; their height comes from CapAt, and beyond is used as the
        // prism limit.
        return new ColumnEnd(end, true, standOn, [], true, beyond, pieces, CapAt);
    }

    /// Whether the measured surface matches the envelope all along the outline.
    static bool EdgesAgree(IReadOnlyList<Vec2> outer, Func<Vec2, double?> hit, Func<Vec2, double> envelope)
    {
        for (int i = 0; i < outer.Count; i++)
        {
            var a = outer[i];
            var next = outer[(i + 1) % outer.Count];
            var len = (next - a).Length;
            if (len < 1e-6) continue;
            var dir = (next - a) * (1.0 / len);
            // Edges are sampled about every Margin and at least twice; a 0.5 edge gives 50 steps
            // and 51 points.
            int count = Math.Max(2, (int)Math.Ceiling(len / Margin));
            for (int j = 0; j <= count; j++)
            {
                var p = a + dir * (len * j / count);
                // A point the target does not reach counts as disagreement.
                if (hit(p) is { } z && Math.Abs(z - envelope(p)) <= OnPlane) continue;
                return false;
            }
        }
        return true;
    }

    static Solid? HalfSpace(ColumnPlane q, IReadOnlyList<Vec2> outer, bool top, double reach)
    {
        // The half-space slab is 5 cm wider than the outline on each side, so its sides never
        // touch the column.
        double x0 = outer.Min(p => p.X) - 0.05, x1 = outer.Max(p => p.X) + 0.05;
        double y0 = outer.Min(p => p.Y) - 0.05, y1 = outer.Max(p => p.Y) + 0.05;
        IReadOnlyList<Vec2> ring = [new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1)];
        double past = reach + (top ? 10 : -10);
        if (!top) return Between([ring], _ => past, q.Z);
        return Between([ring], q.Z, _ => past);
    }

    /// A prism over the rings (outer first, then holes) between `lo` and `hi`; null where the rings
    /// are degenerate or the band is thinner than a tenth of a millimetre anywhere.
    public static Solid? Between(IReadOnlyList<IReadOnlyList<Vec2>> rings, Func<Vec2, double> lo, Func<Vec2, double> hi,
        string tag = "column")
    {
        if (rings.Count == 0 || rings[0].Count < 3) return null;
        // Any vertex where hi − lo is below 1e-4 makes the whole prism null, including inverted
        // bands.
        if (rings.SelectMany(r => r).Any(p => hi(p) - lo(p) < 1e-4)) return null;
        var loops = new List<IReadOnlyList<Vec2>> { Polygon2.EnsureCcw(rings[0]) };
        // Holes are reversed to clockwise so the cap faces see them as openings.
        foreach (var hole in rings.Skip(1)) loops.Add(Enumerable.Reverse(Polygon2.EnsureCcw(hole)).ToList());

        var verts = new List<Vec3>();
        var under = new List<int[]>();
        var over = new List<int[]>();
        foreach (var loop in loops)
        {
            under.Add(loop.Select(p => { verts.Add(p.At(lo(p))); return verts.Count - 1; }).ToArray());
            over.Add(loop.Select(p => { verts.Add(p.At(hi(p))); return verts.Count - 1; }).ToArray());
        }

        var faces = new List<FaceInput>
        {
            new(Enumerable.Reverse(under[0]).ToArray(), under.Skip(1).Select(l => Enumerable.Reverse(l).ToArray()).ToArray(), -Vec3.UnitZ, "bottom"),
            new(over[0], over.Skip(1).ToArray(), Vec3.UnitZ, "top"),
        };
        for (int i = 0; i < loops.Count; i++)
        {
            var loop = loops[i];
            for (int j = 0; j < loop.Count; j++)
            {
                int k = (j + 1) % loop.Count;
                // For a counter-clockwise loop this perpendicular points out of the solid; on the
                // reversed holes it points into the hole.
                var normal = new Vec3(loop[k].Y - loop[j].Y, loop[j].X - loop[k].X, 0);
                faces.Add(new FaceInput([under[i][j], under[i][k], over[i][k], over[i][j]], null, normal, i == 0 ? "side" : "reveal"));
            }
        }
        return SolidBuilder.Make(verts, faces, tag, 1e-6);
    }

    /// The column body between its two ends, less the ends' cutters where there are any.
    public static Solid? Body(BuiltColumn b, IReadOnlyList<Vec2> outer, IReadOnlyList<IReadOnlyList<Vec2>> holes,
        IServices? services, List<string> problems)
    {
        // The prism runs between the ends' Prism heights; sloped or stepped parts are then removed
        // by the cutters.
        var body = Between([outer, .. holes], b.Bottom.Prism, b.Top.Prism);
        if (body is null) return null;
        var cutters = b.Top.Cutters.Concat(b.Bottom.Cutters).ToList();
        if (cutters.Count == 0) return body;
        var booleans = services?.Get<ISolidBooleans>();
        if (booleans is null)
        {
            problems.Add("Its attached end needs the boolean library (manifold), missing here.");
            return body;
        }
        try
        {
            return booleans.Difference(body, cutters, "column");
        }
        catch (InvalidOperationException e)
        {
            problems.Add($"Its attached end could not be cut ({e.Message}).");
            return body;
        }
    }

    /// The parameters along a→b, sorted and including 0 and 1, where the end's surface changes
    /// plane: crossings of plane pairs, or, for a cut end, the jumps found by bisection.
    public static List<double> Breaks(ColumnEnd e, Vec2 a, Vec2 b, IServices services, IModelView m)
    {
        var at = new List<double> { 0, 1 };
        if (e.Planes.Count > 1 && !e.Boolean)
        {
            for (int i = 0; i < e.Planes.Count; i++)
                for (int j = i + 1; j < e.Planes.Count; j++)
                {
                    var p = e.Planes[i];
                    var q = e.Planes[j];
                    double F(Vec2 x) => p.Z(x) - q.Z(x);
                    double fa = F(a), fb = F(b);
                    // The parameter is where the two planes cross along the segment: fa = 0.2 and
                    // fb = −0.6 give 0.2 / 0.8 = 0.25. Equal signs, or an equal difference at both
                    // ends, add nothing.
                    if (Math.Abs(fa - fb) > 1e-12 && fa * fb < 0) at.Add(fa / (fa - fb));
                }
        }
        else if (e.Boolean)
        {
            double len = (b - a).Length;
            int n = Math.Max(2, (int)Math.Ceiling(len / Margin));
            for (int k = 0; k < n; k++)
            {
                double r = (double)k / n, s = (double)(k + 1) / n;
                double zr = e.At(a + (b - a) * r), zs = e.At(a + (b - a) * s);
                // A change smaller than a 5 % slope across the step, plus 1e-4, is treated as a
                // smooth surface, not a jump.
                if (Math.Abs(zs - zr) < 0.05 * len / n + 1e-4) continue;
                for (int step = 0; step < 20; step++)
                {
                    double w = (r + s) / 2;
                    // Each step keeps the half whose midpoint height is nearer its own side, so 20
                    // steps narrow the jump to 2⁻²⁰ of one step, and both bracketing parameters
                    // are kept.
                    if (Math.Abs(e.At(a + (b - a) * w) - zr) < Math.Abs(e.At(a + (b - a) * w) - zs)) r = w;
                    else s = w;
                }
                at.Add(r);
                at.Add(s);
            }
        }
        at.Sort();
        return at;
    }
}
