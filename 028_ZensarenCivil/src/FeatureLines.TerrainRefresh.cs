using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>Feature lines — breaklines the terrain model must honour. They are entities you
/// edit like any other; each one's through-points ride into the terrain's Delaunay as
/// hard edges, and <see cref="Refresh"/> keeps them in step with the ground — so an edit
/// re-triangulates everything that depends on them.</summary>
public static partial class FeatureLines
{
    // ------------------------------------------------------------ the derived chan

    /// <summary>Recompute the terrain's contour property from the current ground and its
    /// feature lines/hardscapes and write it (a no-op when nothing changed, so terrain edits
    /// don't churn it).</summary>
    public static void Refresh(ICommandContext ctx, Entity terrain)
    {
        var m = ctx.Model;
        var lines = FeatureLines.Of(m, terrain.Id).ToList();
        var hardscape = Hardscapes.Of(m, terrain.Id).ToList();
        // An area's source line rides hidden in grading mode — but its derived chan (with the
        // `graded` tag) IS what grading mode draws, so it must survive until the mode leaves.
        var areas = Gradings.Of(m, terrain.Id).Any();
        // With no lines, hardscapes or graded areas and no stored property, there is nothing to
        // add or remove, so the ground is not even read. If a stale property exists, the pass
        // still runs so the property gets removed.
        if (lines.Count == 0 && hardscape.Count == 0 && !areas && terrain.Attrs[FeatureLines.Derived] is null) return;
        var ground = Terrains.Base(terrain);
        double datum = terrain.Num("datum", 0);
        var arr = new JsonArray();
        // Hardscape outlines with three or more corners become clip areas, so feature-line pieces
        // inside a paved area are dropped further down.
        var covered = hardscape.Where(h => Hardscapes.Corners(h).Count >= 3)
            .Select<Entity, IReadOnlyList<Vec2>>(h => Hardscapes.Edge(h).Select(p => p.Xy).ToList()).ToList();
        foreach (var h in hardscape)
        {
            if (Hardscapes.Corners(h).Count < 3) continue;
            var edge = Hardscapes.Edge(h);
            var breakline = Hardscapes.Breakline(h);
            // Closes the breakline ring by repeating its first point, so Clip also sees the
            // last-to-first edge.
            var ring = breakline.Concat(new[] { breakline[0] }).ToArray();
            foreach (var c in Clip(ring, ground))
                arr.Add(new JsonObject { ["id"] = h.Id,
                    ["points"] = new JsonArray(c.Select(p => new JsonArray(p.X, p.Y, R(p.Z + datum))).ToArray()),
                    ["tol"] = DefaultTolerance });
            // The outline is stored under AreaKey with no heights, and Areas and CoveringAreas
            // read it back from here.
            arr.Add(new JsonObject { ["id"] = h.Id,
                [AreaKey] = new JsonArray(edge.Select(p => new JsonArray(p.X, p.Y)).ToArray()) });
        }
        if (areas)
            foreach (var g in Gradings.Derived(m, terrain, ground, datum))
                arr.Add(g);
        foreach (var fl in lines)
        {
            var s = FeatureLines.SpecOf(fl);
            if (s.Corners.Count < 2) continue;
            var clash = new List<string>();
            var raw = CornerZ(s, xy => ground.ElevationAt(xy.X, xy.Y), clash);
            // A line whose corner heights clash is left out of the property completely, not drawn
            // in part.
            if (clash.Count > 0) continue;
            List<Vec3> line;
            if (s.Section)
            {
                // Section: the through-points at the TRUE profile, so each segment meets its
                // neighbours — and the drawing dashes the intercept line `shift`. A section
                // that can't be computed is skipped.
                var sec = SectionChange(s, ground);
                if (sec is null) continue;
                line = sec.Value.Line;
                arr.Add(new JsonObject { ["id"] = fl.Id,
                    ["shift"] = new JsonArray(sec.Value.Delta.Select(d =>
                        new JsonArray(R(d.X), R(d.Y), R(d.Z))).ToArray<JsonNode>()),
                    ["reach"] = R(sec.Value.Reach),
                    ["tol"] = s.Tolerance });
            }
            else line = Line(s, raw);
            // Each clipped run is cut again against the hardscape areas, so one feature line can
            // produce several records that share its id.
            foreach (var piece in Clip(line, ground).SelectMany(c => OutsideAreas(c, covered)))
                arr.Add(new JsonObject { ["id"] = fl.Id,
                    ["points"] = new JsonArray(piece.Select(p => new JsonArray(p.X, p.Y, R(p.Z + datum))).ToArray()),
                    ["tol"] = s.Tolerance });
        }
        var next = terrain.CloneAttrs();
        // An empty result removes the property rather than storing an empty array.
        if (arr.Count > 0) next[FeatureLines.Derived] = arr;
        else next.Remove(FeatureLines.Derived);
        // Comparing serialised JSON skips the Replace when the rebuilt property matches what is
        // stored, so a refresh that changes nothing never writes the terrain. Both sides null (no
        // property before or after) also counts as unchanged.
        if (next[FeatureLines.Derived]?.ToJsonString() == terrain.Attrs[FeatureLines.Derived]?.ToJsonString()) return;
        ctx.Replace(terrain.With(attrs: next));
    }

    /// <summary>The intercept bands on a terrain's property — each (along-line line inside the
    /// survey, nearest survey reach, per-band tolerance): the terrain's baked shift lines,
    /// which the overlap split and the band hold below use when the source line isn't there.</summary>
    public static List<(List<Vec3> Line, double Reach, double Tol)> Shifts(Entity terrain)
    {
        var list = new List<(List<Vec3> Line, double Reach, double Tol)>();
        foreach (var o in terrain.Attrs[FeatureLines.Derived] as JsonArray ?? [])
        {
            if (o is not JsonObject jo || jo[FeatureLines.ShiftKey] is not JsonArray arr) continue;
            var line = PointLists.Xyz(arr, true);
            if (line is null || line.Count < 2) continue;
            // A band needs a positive reach. Its tolerance falls back to the default when missing
            // and is floored at 0.001, so a zero tolerance still leaves a gap around the line in
            // Band.
            if (Zensaren.Model.Json.Number(jo["reach"]) is { } r && r > 0)
                list.Add((line, r, Math.Max(0.001, Zensaren.Model.Json.Number(jo["tol"]) ?? FeatureLines.DefaultTolerance)));
        }
        return list;
    }

    /// The nearest point of a line to p, in plan: (distance, the line's linearly
    /// interpolated height there).
    public static (double Distance, double Height) Nearest(IReadOnlyList<Vec3> line, Vec2 p)
    {
        var best = (Distance: double.MaxValue, Height: 0.0);
        for (int i = 0; i + 1 < line.Count; i++)
        {
            var (a, b) = (line[i], line[i + 1]);
            var d = b.Xy - a.Xy; var len2 = Vec2.Dot(d, d);
            // For a segment with zero plan length, t = 0 and the segment's first point is used,
            // which avoids dividing by zero.
            var t = len2 < 1e-18 ? 0 : Math.Clamp(Vec2.Dot(p - a.Xy, d) / len2, 0, 1);
            var closest = a.Xy + d * t;
            double dist = (p - closest).Length;
            if (dist < best.Distance) best = (dist, a.Z + (b.Z - a.Z) * t);
        }
        // A one-point line: its distance and height.
        if (line.Count == 1) best = ((p - line[0].Xy).Length, line[0].Z);
        return best;
    }

    /// The summed shift at p: each band's line height, Shepard-weighted within its reach.
    public static double ShiftAt(IReadOnlyList<(List<Vec3> Line, double Reach, double Tol)> shifts, Vec2 p)
    {
        double s = 0;
        foreach (var (line, reach, _) in shifts)
        {
            var (dist, h) = Nearest(line, p);
            // Only points strictly inside the reach contribute. Heights from overlapping bands add
            // up; they are not averaged.
            if (dist < reach) s += h * Shepard(dist, reach);
        }
        return s;
    }

    /// <summary>The band ITSELF: grid points strictly inside each band's reach, off the line
    /// and off the survey's own cells, at the ground height plus the summed shift.</summary>
    public static List<Vec3> Band(
        IReadOnlyList<(List<Vec3> Line, double Reach, double Tol)> shifts, Terrain ground,
        IReadOnlyList<Vec3> survey, Func<Vec2, bool> skip)
    {
        var pts = new List<Vec3>();
        foreach (var (line, reach, tol) in shifts)
        {
            // The grid step is a sixth of the reach, kept between 0.25 and 2. For example, reach 3
            // gives 0.5, and reach 30 is held at 2.
            double cell = Math.Clamp(reach / 6, 0.25, 2);
            // Keys are at half the grid step, so a band point is dropped only when a survey point
            // falls in the same half-cell.
            var occupied = new HashSet<(long, long)>(); // the survey's own fine grid
            foreach (var k in survey)
                occupied.Add(((long)Math.Floor(k.X / (cell / 2)), (long)Math.Floor(k.Y / (cell / 2))));
            var min = new Vec2(line.Min(v => v.X) - reach, line.Min(v => v.Y) - reach);
            var max = new Vec2(line.Max(v => v.X) + reach, line.Max(v => v.Y) + reach);
            for (double gx = Math.Floor(min.X / cell) * cell; gx <= max.X; gx += cell)
                for (double gy = Math.Floor(min.Y / cell) * cell; gy <= max.Y; gy += cell)
                {
                    // This is a hard cap: once more than 40000 points exist, the method returns at
                    // once and any remaining bands are not visited.
                    if (pts.Count > 40000) return pts;
                    var p = new Vec2(gx, gy);
                    double d = Nearest(line, p).Distance;
                    // Points near the outer edge (at or beyond 95% of the reach) are skipped, as
                    // are points within the tolerance or a quarter cell of the line. For example,
                    // with reach 3, tol 0.1 and cell 0.5, only distances between 0.125 and 2.85
                    // are kept.
                    if (d >= reach * 0.95 || d <= Math.Max(tol, cell / 4)
                        || occupied.Contains(((long)Math.Floor(gx / (cell / 2)), (long)Math.Floor(gy / (cell / 2)))) || skip(p))
                        continue;
                    // Grid points where the ground has no height, or a NaN height, are skipped.
                    if (ground.ElevationAt(gx, gy) is { } ge && !double.IsNaN(ge))
                        pts.Add(new Vec3(gx, gy, ge + ShiftAt(shifts, p)));
                }
        }
        return pts;
    }

    /// <summary>Every area polygon on a terrain's derived property (three points or more).</summary>
    public static List<List<Vec2>> Areas(Entity terrain)
    {
        return (terrain.Attrs[FeatureLines.Derived] as JsonArray ?? [])
            .OfType<JsonObject>()
            .Select(o => PointLists.Xy(o[FeatureLines.AreaKey]).ToList())
            .Where(a => a.Count >= 3).ToList();
    }

    /// <summary>The ordinary feature lines' clip areas ONLY (hardscape + plain area lines) —
    /// grading mode's graded terrain draws the area fills as ITS OWN chan above everything,
    /// but must still trim the ordinary lines, which it would otherwise pave straight through.</summary>
    public static List<List<Vec2>> CoveringAreas(Entity terrain)
    {
        return (terrain.Attrs[FeatureLines.Derived] as JsonArray ?? [])
            .OfType<JsonObject>().Where(o => o["graded"] is null)
            .Select(o => PointLists.Xy(o[FeatureLines.AreaKey]).ToList())
            .Where(a => a.Count >= 3).ToList();
    }

    /// <summary>Just the graded-tagged area fills — the part the terrain's drawing chan shows
    /// while grading mode is active.</summary>
    public static List<List<Vec2>> GradedAreas(Entity terrain)
    {
        return (terrain.Attrs[FeatureLines.Derived] as JsonArray ?? [])
            .OfType<JsonObject>().Where(o => o["graded"] is not null)
            .Select(o => PointLists.Xy(o[FeatureLines.AreaKey]).ToList())
            .Where(a => a.Count >= 3).ToList();
    }

    /// <summary>Inside ANY of the given closed areas — the grading work zone.</summary>
    public static bool InAreas(List<List<Vec2>> areas, Vec2 p)
        => areas.Count > 0 && areas.Any(a => Polygon2.Contains(a, p));

    /// <summary>Break overlapping feature lines apart, as the overload with the clash list
    /// does — this one only reports how many clashes it found.</summary>
    public static List<List<Vec3>> Split(IReadOnlyList<IReadOnlyList<Vec3>> lines, out int clashes)
    {
        var result = Split(lines, out List<Clash> found);
        clashes = found.Count;
        return result;
    }
}
