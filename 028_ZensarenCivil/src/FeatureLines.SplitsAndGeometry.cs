using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>Feature lines — 3D polylines on a terrain.</summary>
public static partial class FeatureLines
{
    /// <summary>
    /// Every crossing between two of <paramref name="lines"/>, with each line
    /// cut at the point.
    /// </summary>
    /// <remarks>
    /// A crossing where the two lines' levels differ is also reported as a
    /// clash; both cuts take the first line's level.
    /// </remarks>
    public static List<List<Vec3>> Split(
        IReadOnlyList<IReadOnlyList<Vec3>> lines, out List<Clash> clashes)
    {
        const double Eps = 1e-12;
        clashes = [];
        // (segment index, parameter along it, point)
        var cuts = lines.Select(_ => new List<(int Index, double T, Vec3 P)>()).ToList();
        for (var held = 0; held < lines.Count; held++)
        {
            for (var o = held + 1; o < lines.Count; o++)
            {
                var a = lines[held];
                for (var i = 0; i + 1 < a.Count; i++)
                {
                    for (var j = 0; j + 1 < lines[o].Count; j++)
                    {
                        var p = a[i]; var q = a[i + 1]; var r = lines[o][j]; var s = lines[o][j + 1];
                        // Cheap reject before the crossing test — a site has
                        // hundreds of lines and this is quadratic in segments.
                        if (Math.Max(p.X, q.X) < Math.Min(r.X, s.X)
                            || Math.Max(r.X, s.X) < Math.Min(p.X, q.X)
                            || Math.Max(p.Y, q.Y) < Math.Min(r.Y, s.Y)
                            || Math.Max(r.Y, s.Y) < Math.Min(p.Y, q.Y)) continue;
                        var d1 = q.Xy - p.Xy;
                        var d2 = s.Xy - r.Xy;
                        var cross = Vec2.Cross(d1, d2);
                        // Parallel and collinear segments are skipped, so an overlap along a
                        // shared run never produces a cut or a clash.
                        if (Math.Abs(cross) < 1e-15) continue;
                        // Parameters within each segment's extent only — an
                        // extended crossing is not a reason to split.
                        var ta = Vec2.Cross(r.Xy - p.Xy, d2) / cross;
                        var tb = Vec2.Cross(r.Xy - p.Xy, d1) / cross;
                        // The Eps margin lets a crossing exactly at a segment end count. The same
                        // point is then found on both adjoining segments, with T near 1 and near
                        // 0. The vertex handling below absorbs this.
                        if (ta < -Eps || ta > 1 + Eps || tb < -Eps || tb > 1 + Eps) continue;
                        // Both cuts use this point, taken on the held line, so the other line is
                        // also cut at the held line's level. Clamping keeps a hit just past an
                        // end, inside the Eps tolerance, on the segment itself.
                        var at = p + (q - p) * Math.Clamp(ta, 0, 1);
                        // This is the other line's own level at the crossing. It is used only to
                        // detect a clash.
                        var atZ = r.Z + (s.Z - r.Z) * Math.Clamp(tb, 0, 1);
                        // Two levels is an inconsistent model, not a split.
                        if (Math.Abs(atZ - at.Z) > 1e-3
                            && !clashes.Any(c => (c.At - at.Xy).Length < 1e-6))
                            clashes.Add(new Clash(at.Xy, at.Z, atZ, held, o));
                        cuts[held].Add((i, ta, at));
                        cuts[o].Add((j, tb, at));
                    }
                }
            }
        }

        var result = new List<List<Vec3>>();
        for (var li = 0; li < lines.Count; li++)
        {
            var line = lines[li];
            if (cuts[li].Count == 0) { result.Add([.. line]); continue; }
            // Cuts are grouped per segment and ordered along it. A segment crossed several times
            // then gets its points in travel order.
            var byIndex = cuts[li].GroupBy(x => x.Index)
                .ToDictionary(g => g.Key, g => g.OrderBy(x => x.T).ToList());
            var pts = new List<Vec3>();
            for (var vi = 0; vi < line.Count; vi++)
            {
                var cur = line[vi];
                // A cut at a vertex is already present: it sits at the end of
                // the segment before it and at the start of the one after.
                if (vi > 0 && byIndex.TryGetValue(vi - 1, out var before)
                    && before[^1].T >= 1 - Eps) cur = before[^1].P;
                if (vi + 1 < line.Count && byIndex.TryGetValue(vi, out var after)
                    && after[0].T <= Eps) cur = after[0].P;
                // Points closer than 1e-9 in plan collapse into one. The later point wins, which
                // keeps the level set by a cut.
                if (pts.Count == 0 || (pts[^1].Xy - cur.Xy).Length > 1e-9) pts.Add(cur);
                else pts[^1] = cur;
                // Include the cut if it did not land on a vertex.
                if (vi + 1 == line.Count || !byIndex.TryGetValue(vi, out var cs)) continue;
                // Only cuts strictly inside the segment are added here. Those at either end were
                // merged into the vertex above.
                foreach (var c in cs)
                    if (c.T > Eps && c.T < 1 - Eps
                        && (pts[^1].Xy - c.P.Xy).Length > 1e-9)
                        pts.Add(c.P);
            }
            result.Add(pts);
        }
        return result;
    }

    /// <summary>Where feature lines on one terrain cross at different levels.</summary>
    /// <remarks>
    /// A <b>diagnostic</b>, not a repair. Each clash carries the two lines'
    /// labels, with its levels relative to the terrain's datum.
    /// </remarks>
    public static List<(Clash Clash, string, string)> Clashes(Entity terrain)
    {
        var on = OnTerrain(terrain);
        if (on.Count < 2) return [];
        var datum = terrain.Num("datum");
        var lines = new List<IReadOnlyList<Vec3>>();
        foreach (var (e, _, _) in on) lines.Add(e);
        Split(lines, out List<Clash> clashes);
        // First and Second index into the terrain's line list, in the same order the lines were
        // passed to Split. Both levels are shifted by the datum. The plan point is not.
        return [.. clashes.Select(c => (c with { Held = c.Held - datum, Other = c.Other - datum }, on[c.First].Item3, on[c.Second].Item3))];
    }

    /// <summary>
    /// Moves a terrain's feature lines across a split: each line goes to the
    /// half it lies on, and a line crossing the cut is split into pieces.
    /// </summary>
    public static void FollowSplit(
        ICommandContext ctx, Entity was, string otherId,
        IReadOnlyList<Vec2> kept, IReadOnlyList<Vec2> other, Vec2 p, Vec2 q)
    {
        var ground = Terrains.Base(was);
        bool OnOther(Vec2 v) => InAreas([[.. other]], v);
        foreach (var c in Of(ctx.Model, was.Id).ToList())
        {
            var s = SpecOf(c);
            if (s.Corners.Count < 2) continue;   // a marker has nothing to re-cut

            // Corner levels read from the split terrain's base.
            var corners = CornerZ(s, v => ground.ElevationAt(v.X, v.Y));
            var full = Line(s, corners);

            // Cut every segment where it crosses the line through p and q,
            // and group the pieces by the half they lie on.
            var d = q - p;
            double SideA(Vec3 v) => Vec2.Cross(d, v.Xy - p);
            var pieces = new List<(bool Alpha, List<Vec3> P)>();
            for (var i = 0; i + 1 < full.Count; i++)
            {
                var a = full[i]; var b = full[i + 1];
                var cutAt = new List<Vec3> { a };
                var sa = SideA(a); var sb = SideA(b);
                // This is where the segment crosses the cut line. For example, sa = 2 and sb = −6
                // give 2 / 8 = 0.25 of the way from a to b. An end lying exactly on the cut line
                // gives a product of 0, so no extra point is added.
                if (sa * sb < 0) cutAt.Add(a + (b - a) * (sa / (sa - sb)));
                cutAt.Add(b);
                for (var j = 0; j + 1 < cutAt.Count; j++)
                {
                    // Each sub-segment's side is judged at its midpoint. This keeps a point lying
                    // on the cut line from being assigned to either half.
                    var alpha = OnOther((cutAt[j].Xy + cutAt[j + 1].Xy) * 0.5);
                    if (pieces.Count == 0 || pieces[^1].Alpha != alpha)
                        pieces.Add((alpha, [cutAt[j]]));
                    pieces[^1].P.Add(cutAt[j + 1]);
                }
            }

            // Wholly on this half: nothing moves.
            if (pieces.All(r => !r.Alpha)) continue;
            // Wholly on the other half: the line moves as it is.
            if (pieces.All(r => r.Alpha))
            {
                var alone = c.CloneAttrs(); alone[TerrainKey] = otherId;
                ctx.Replace(c.With(null, alone));
                continue;
            }

            // A closed line's first and last pieces on one side are one
            // piece across its seam.
            if (s.Closed && pieces.Count > 2 && pieces[0].Alpha == pieces[^1].Alpha)
            {
                // The last piece's final point is the first piece's start on a closed line, so it
                // is dropped before joining.
                pieces[0] = (pieces[0].Alpha, [.. pieces[^1].P[..^1], .. pieces[0].P]);
                pieces.RemoveAt(pieces.Count - 1);
            }

            var unused = true;
            var storey = Spatial.StoreyOf(ctx.Model, c.Id)?.Id;
            // Ordering puts the pieces on this half first. The first of them reuses the original
            // entity, and pieces on the other half always become new entities.
            foreach (var (alpha, pts) in pieces.Where(r => r.P.Count >= 2).OrderBy(r => r.Alpha))
            {
                var attrs = c.CloneAttrs();
                attrs[TerrainKey] = alpha ? otherId : was.Id;
                // Arc, grade, closure, curve and lock data describe the whole original line, so
                // each piece drops them.
                attrs.Remove("arcs"); attrs.Remove("grades");
                attrs.Remove("closed"); attrs.Remove("curves");
                attrs.Remove("locked");
                // A line with its own elevation or drape stores no per-point levels. Otherwise
                // each point keeps the level read from the split terrain's base.
                var own = s.Elevation.HasValue || s.Drape;
                attrs["points"] = PointsJson(
                    [.. pts.Select(v => v.Xy)], [.. pts.Select(v => own ? null : (double?)R(v.Z))]);
                // A piece needs at least two points. Shorter fragments were filtered out above.
                if (unused && !alpha)
                {
                    ctx.Replace(c.With(null, attrs));   // keeps its declaration
                    unused = false;
                    continue;
                }
                // Every further piece is a new entity.
                var piece = new Entity(ctx.NewId(), Class, c.Name, attrs);
                ctx.Add(piece);
                if (storey is not null) Spatial.Contain(ctx, storey, piece.Id);
            }
            // No piece stayed on this half, and new entities already carry every piece, so the
            // original is removed.
            if (unused) ctx.Remove(c.Id);
        }
    }

    /// <summary>
    /// The terrain's points near its feature lines and outside its areas.
    /// </summary>
    public static int Dropped(Entity terrain)
    {
        var lines = OnTerrain(terrain);
        if (lines.Count == 0) return 0;
        // Only lines are needed here, so an empty list short-circuits before the areas are read.
        var near = new Near(lines.Select(l => (l.Line, l.Tol)));
        var areas = Areas(terrain);
        // A point counts only when it is near a line and lies in none of the areas.
        return Terrains.Points(terrain).Count(p => near.Within(p.Xy) && !InAreas(areas, p.Xy));
    }

    /// <summary>The terrain's points inside its covering areas.</summary>
    public static int Covered(Entity terrain)
    {
        var areas = CoveringAreas(terrain);
        return areas.Count == 0 ? 0 : Terrains.Points(terrain).Count(p => InAreas(areas, p.Xy));
    }

    /// <summary>The terrain's points inside its graded areas but outside the covering ones.</summary>
    public static int Graded(Entity terrain)
    {
        var areas = GradedAreas(terrain);
        if (areas.Count == 0) return 0;
        var covering = CoveringAreas(terrain);
        // Points in both a graded and a covering area count only toward Covered, never here.
        return Terrains.Points(terrain).Count(p => InAreas(areas, p.Xy) && !InAreas(covering, p.Xy));
    }

    public static ElementGeometry Geometry(Entity e, IModelView m, IServices a)
    {
        var s = SpecOf(e);
        if (s.Corners.Count < 2)
            return new ElementGeometry([], null, null,
            [
                "A feature line needs two corners at least.",
            ], null, null);
        var (r, _, warnings) = Resolve(m, e);
        var items = new List<PlanItem>();
        var footprint = new List<Vec2>();
        for (var i = 0; i < s.Segments; i++)
        {
            var c = s.Edge(i);
            if (!c.IsArc) { footprint.Add(s.Corners[i]); continue; }
            var st = c.Stations(0, c.Length);
            // The arc's first station is replaced by the exact corner. Its last station is left
            // for the next segment, which adds its own start corner.
            for (var k = 0; k + 1 < st.Count; k++) footprint.Add(k == 0 ? s.Corners[i] : c.PointAt(st[k]));
        }
        // A closed footprint wraps back to the first corner by itself, so only an open line adds
        // the last corner.
        if (!s.Closed) footprint.Add(s.Corners[^1]);
        items.Add(new PlanItem("symbol", s.Closed, footprint, 0, 2,
            PlanStyle(s)));
        IReadOnlyList<IReadOnlyList<Vec3>>? lines = r.Count < 2
            ? null : new List<IReadOnlyList<Vec3>> { r.Select(v => v with { Y = -v.Y }).ToList() };
        return new ElementGeometry(
            Array.Empty<GeometryPart>(), items, s.Corners, warnings.Count > 0 ? warnings : null, null, lines,
            s.Section ? SectionColor : Color);
    }

    public static LineStyleSpec PlanStyle(Spec s) => s.Elevation.HasValue
        ? new LineStyleSpec(3, Color, "solid")
        : s.Section
            ? new LineStyleSpec(2, SectionColor, "dashed")
            : new LineStyleSpec(2, Color, "dashdotdot");

    public static IEnumerable<QuantitySet> Quantities(Entity e, ElementGeometry g, IModelView m)
    {
        var points = Resolve(m, e).Line;
        // Fewer than two resolved points means there is no length or range to report, so no set is
        // produced.
        if (points.Count < 2) yield break;
        double xy = 0, slope = 0;
        for (var i = 1; i < points.Count; i++)
        {
            xy += (points[i].Xy - points[i - 1].Xy).Length;
            // This adds the 3D length, so a step 4 long in plan that rises 3 adds 4 to Length and
            // 5 to SlopeLength.
            slope += (points[i] - points[i - 1]).Length;
        }
        yield return new QuantitySet("Zensaren_FeatureLineQuantities",
        [
            new Quantity("Length", xy, "LENGTH", "Length in plan"),
            new Quantity("SlopeLength", slope, "LENGTH", "Length along its slope"),
            new Quantity("MinElevation", points.Min(p => p.Z), "LENGTH", "Lowest point"),
            new Quantity("MaxElevation", points.Max(p => p.Z), "LENGTH", "Highest point"),
        ]);
    }
}
