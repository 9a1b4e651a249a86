using Zensaren.Geometry;

namespace Zensaren.Drawing.Hatch;

/// <summary>
/// Turns a hatch pattern into line segments clipped to a region: the tile of the pattern, if it
/// has one, and then each of its line families.
/// </summary>
public static class HatchFill
{
    /// <summary>
    /// Segments of the pattern clipped to the region bounded by the loops (even-odd, any
    /// winding); loops with fewer than three vertices are ignored. The flag tells whether the
    /// output was cut short at <c>MaxSegments</c>.
    /// </summary>
    public static (List<HatchSegment> Segments, bool Truncated) Segments(IReadOnlyList<IReadOnlyList<Vec2>> loops, HatchPattern pattern, HatchOptions o)
    {
        Emitter e = new(o.MaxSegments);
        // solid fills and unusable scales give no segments
        if (pattern.Solid || !(o.Scale > 0) || !double.IsFinite(o.Scale)) return (e.Out, false);
        List<IReadOnlyList<Vec2>> rs = loops.Where(l => l.Count >= 3).ToList();
        if (rs.Count == 0) return (e.Out, false);
        // the tile first, then each line family until the limit is reached
        if (pattern.Tile is { } tile) Tiled(rs, tile, o, e);
        foreach (HatchLineFamily f in pattern.Families)
        {
            if (e.Truncated) break;
            Family(rs, f, o, e);
        }
        return (e.Out, e.Truncated);
    }

    /// <summary>
    /// One family: lines DeltaY·scale apart, each shifted DeltaX·scale along itself per step,
    /// at the family's angle plus the caller's, through the family's origin placed in the
    /// caller's frame. The region is scanned line by line and cut at its edges; each chord is
    /// drawn solid or with the family's dashes.
    /// </summary>
    private static void Family(List<IReadOnlyList<Vec2>> loops, HatchLineFamily fam, HatchOptions o, Emitter em)
    {
        double s = o.Scale, b = fam.DeltaY * s;
        if (!(Math.Abs(b) > 1e-12) || !double.IsFinite(b)) return;
        double a = fam.DeltaX * s;
        double[] dashes = fam.Dashes.Select(v => v * s).ToArray();
        double period = dashes.Sum(Math.Abs);
        // A dash list with only negative entries would draw nothing, and a zero total period would
        // never advance, so such families are skipped.
        if (dashes.Length != 0 && !dashes.Any(v => v >= 0)) return;
        if (dashes.Length != 0 && !(period > 1e-12)) return;
        double th = o.AngleDeg * Math.PI / 180, ph = (fam.AngleDeg + o.AngleDeg) * Math.PI / 180;
        double c = Math.Cos(th), n = Math.Sin(th);
        Vec2 p = o.Origin ?? new Vec2(0, 0);
        double j = fam.Origin.X * s, k = fam.Origin.Y * s;
        // The family origin is scaled, then turned by the caller's angle only, then moved to the
        // caller's origin; the family's own angle applies to the line direction alone.
        double l = p.X + j * c - k * n, m = p.Y + j * n + k * c;
        // From here c and r are the line direction at the combined angle; the caller's cos in c is
        // no longer needed.
        c = Math.Cos(ph); double r = Math.Sin(ph);
        List<FEdge> edges = [];
        foreach (IReadOnlyList<Vec2> loop in loops)
        {
            for (int i = 0, j0 = loop.Count - 1; i < loop.Count; j0 = i++)
            {
                double ax = loop[j0].X - l, ay = loop[j0].Y - m, bx = loop[i].X - l, by = loop[i].Y - m;
                // h is the signed distance across the lines, and the line through the origin has h
                // = 0, so row k sits at h = k·|b|.
                double ha = -ax * r + ay * c, hb = -bx * r + by * c;
                if (ha != hb) edges.Add(new FEdge(ha, ax * c + ay * r, hb, bx * c + by * r));
            }
        }
        if (edges.Count == 0) return;
        // Edges sorted by HMin let the row loop add each edge once as h rises instead of testing
        // all of them per row.
        edges.Sort((p, q) => p.HMin.CompareTo(q.HMin));
        double h0 = edges.Min(e => e.HMin), h1 = edges.Max(e => e.HMax);
        double step = Math.Abs(b);
        int sign = b > 0 ? 1 : -1;
        long k0 = (long)Math.Ceiling(h0 / step), k1 = (long)Math.Floor(h1 / step);
        if (k1 < k0) return;
        // A row count over ten times the limit plus 1000 is refused outright and reported as
        // truncated instead of scanning rows that could never all be emitted.
        if (k1 - k0 > em.Max * 10L + 1000) { em.Truncated = true; return; }
        List<FEdge> act = [];
        List<double> xs = [];
        int ne = 0;
        for (long row = k0; row <= k1; row++)
        {
            // Each row shifts its dash phase by DeltaX·scale per step; a negative DeltaY walks
            // rows the other way, so sign keeps the shift tied to the family's own step direction.
            double h = row * step, off0 = row * sign * a;
            while (ne < edges.Count && edges[ne].HMin <= h) act.Add(edges[ne++]);
            xs.Clear();
            act.RemoveAll(e => e.HMax <= h);
            foreach (FEdge e in act)
            {
                // Edges with H0 == H1 were never added, so the divisor is never zero; an edge
                // stays active while HMin <= h < HMax, so a vertex shared by two edges is counted
                // once.
                double t = (h - e.H0) / (e.H1 - e.H0);
                // Subtracting off0 moves crossings into the row's own dash frame, and lx, ly below
                // add it back, so world positions are unchanged.
                xs.Add(e.T0 + t * (e.T1 - e.T0) - off0);
            }
            // Even-odd pairing: sorted crossings are taken two at a time, so nested loops leave
            // holes whatever their winding.
            if (xs.Count < 2) continue;
            xs.Sort();
            double lx = l + off0 * c - h * r, ly = m + off0 * r + h * c;
            for (int i = 0; i + 1 < xs.Count; i += 2)
            {
                double t0 = xs[i], t1 = xs[i + 1];
                if (t1 - t0 <= 1e-12) continue;
                if (dashes.Length == 0) em.Emit(lx, ly, c, r, t0, t1);
                else Dashed(em, lx, ly, c, r, t0, t1, dashes, period);
                if (em.Truncated) return;
            }
        }
    }

    /// <summary>
    /// One edge of a family's grid, in the grid's own coordinates: the grid axis h and the
    /// along-the-lines axis, at either end.
    /// </summary>
    private sealed record FEdge(double H0, double T0, double H1, double T1)
    {
        public double HMin => Math.Min(H0, H1);
        public double HMax => Math.Max(H0, H1);
    }

    /// <summary>
    /// The tile: the scaled lines and arcs of one cell, repeated on a width × height grid turned
    /// by the caller's angle about the caller's origin. Closed motifs are drawn only where a
    /// copy lies wholly inside the region; every other piece is clipped to it.
    /// </summary>
    private static void Tiled(List<IReadOnlyList<Vec2>> loops, HatchTile tile, HatchOptions o, Emitter em)
    {
        double s = o.Scale, w = tile.Width * s, h = tile.Height * s;
        if (!(w > 1e-12) || !(h > 1e-12) || !double.IsFinite(w) || !double.IsFinite(h)) return;
        double th = o.AngleDeg * Math.PI / 180;
        double c = Math.Cos(th), n = Math.Sin(th);
        Vec2 p0 = o.Origin ?? new Vec2(0, 0);
        Vec2 FromLocal(Vec2 p) { Vec2 q = p - p0; return new Vec2(q.X * c + q.Y * n, -q.X * n + q.Y * c); }
        Vec2 ToWorld(Vec2 q) => new(p0.X + q.X * c - q.Y * n, p0.Y + q.X * n + q.Y * c);
        List<(Vec2 A, Vec2 B)> pieces = [];
        foreach (TileLine L in tile.Lines) pieces.Add((L.A * s, L.B * s));
        foreach (TileArc A in tile.Arcs)
        {
            List<Vec2> v = Chords.Arc(A.C * s, A.R * s, A.Start * Math.PI / 180, (A.Whole ? 360 : A.Sweep) * Math.PI / 180, A.Whole ? 3 : 1);
            for (int i2 = 0; i2 + 1 < v.Count; i2++) pieces.Add((v[i2], v[i2 + 1]));
        }
        if (pieces.Count == 0) return;
        // The region is moved into the tile's unrotated frame so copies are just offsets by
        // multiples of width and height.
        List<Vec2[]> region = loops.Select(l => l.Select(FromLocal).ToArray()).ToList();
        // the bounds of the region in the pattern's own axes, so that only copies that can
        // reach it are counted
        double minx = double.MaxValue, miny = double.MaxValue, maxx = double.MinValue, maxy = double.MinValue;
        foreach (Vec2[] l in region) foreach (Vec2 v in l) { minx = Math.Min(minx, v.X); miny = Math.Min(miny, v.Y); maxx = Math.Max(maxx, v.X); maxy = Math.Max(maxy, v.Y); }
        double lox = double.MaxValue, loy = double.MaxValue, hix = double.MinValue, hiy = double.MinValue;
        foreach ((Vec2 u, Vec2 k) in pieces) { lox = Math.Min(lox, Math.Min(u.X, k.X)); loy = Math.Min(loy, Math.Min(u.Y, k.Y)); hix = Math.Max(hix, Math.Max(u.X, k.X)); hiy = Math.Max(hiy, Math.Max(u.Y, k.Y)); }
        // The copy range is widened by the pieces' extent so any copy whose pieces can reach the
        // region bounds is visited.
        long m0 = (long)Math.Floor((minx - hix) / w), m1 = (long)Math.Ceiling((maxx - lox) / w);
        long n0 = (long)Math.Floor((miny - hiy) / h), n1 = (long)Math.Ceiling((maxy - loy) / h);
        // Copies × pieces is estimated as a double so the product cannot overflow long; e.g. 100 ×
        // 100 copies of 5 pieces is 50 000, refused when Max is below 2000.
        if ((double)(m1 - m0 + 1) * (n1 - n0 + 1) * pieces.Count > em.Max * 20.0 + 1e4) { em.Truncated = true; return; }
        List<(Vec2 A, Vec2 B)> edges = [];
        foreach (Vec2[] l in region) for (int i = 0, j = l.Length - 1; i < l.Length; j = i++) if (l[j] != l[i]) edges.Add((l[j], l[i]));
        void Emit(Vec2 a, Vec2 b) { if (em.Out.Count >= em.Max) { em.Truncated = true; return; } em.Out.Add(new HatchSegment(ToWorld(a), ToWorld(b))); }
        HashSet<int> motif = []; // pieces of a closed motif are drawn only whole, never clipped
        if (tile.Whole)
            foreach (List<int> g in Motifs(pieces, w, h)) foreach (int i in g) motif.Add(i);
        List<double> cuts = [];
        for (long y = n0; y <= n1; y++)
        {
            for (long x = m0; x <= m1; x++)
            {
                Vec2 sh = new(x * w, y * h);
                if (hix + sh.X < minx || lox + sh.X > maxx || hiy + sh.Y < miny || loy + sh.Y > maxy) continue;
                if (tile.Whole) foreach (List<int> g in Motifs(pieces, w, h))
                    {
                        // A motif copy is drawn only if every end is inside and no piece crosses a
                        // region edge; otherwise all of it is left out, since its indices are in
                        // motif and skipped below.
                        if (!g.All(i => { Vec2 a = pieces[i].A + sh, b = pieces[i].B + sh; return Inside(region, a) && Inside(region, b) && !edges.Any(e => Cross(a, b - a, e.A, e.B) is not null); })) continue;
                        foreach (int i in g) { Emit(pieces[i].A + sh, pieces[i].B + sh); if (em.Truncated) return; }
                    }
                for (int i = 0; i < pieces.Count; i++)
                {
                    if (motif.Contains(i)) continue;
                    (Vec2 a, Vec2 b) = pieces[i];
                    Vec2 pa = a + sh, pb = b + sh;
                    if (Math.Max(pa.X, pb.X) < minx || Math.Min(pa.X, pb.X) > maxx || Math.Max(pa.Y, pb.Y) < miny || Math.Min(pa.Y, pb.Y) > maxy) continue;
                    Vec2 d = pb - pa;
                    if (d.Length < 1e-12) { if (Inside(region, pa)) Emit(pa, pa); if (em.Truncated) return; continue; }
                    cuts.Clear(); cuts.Add(0); cuts.Add(1);
                    foreach ((Vec2 ea, Vec2 eb) in edges) if (Cross(pa, d, ea, eb) is { } u) cuts.Add(u);
                    cuts.Sort();
                    for (int k = 0; k + 1 < cuts.Count; k++)
                    {
                        double t0 = cuts[k], t1 = cuts[k + 1];
                        // Each span between cuts is tested at its midpoint, so spans along an edge
                        // or under 1e-9 of the piece are dropped.
                        if (t1 - t0 < 1e-9 || !Inside(region, pa + d * ((t0 + t1) / 2))) continue;
                        // Neighbouring inside spans are merged so a piece crossing a vertex or
                        // touching an edge comes out as one segment.
                        double r = t1; while (k + 2 < cuts.Count && Inside(region, pa + d * ((cuts[k + 1] + cuts[k + 2]) / 2))) { k++; r = cuts[k + 1]; }
                        Emit(pa + d * t0, pa + d * r);
                        if (em.Truncated) return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// The closed motifs of a tile: pieces joined end to end (union-find on shared endpoints)
    /// where no piece is degenerate, every end is shared and the group is smaller than one
    /// cell in either direction.
    /// </summary>
    private static List<List<int>> Motifs(List<(Vec2 A, Vec2 B)> pieces, double w, double h)
    {
        int[] parent = Enumerable.Range(0, pieces.Count).ToArray();
        int Find(int i) => parent[i] != i ? parent[i] = Find(parent[i]) : i;
        // Endpoint tolerance scales with the cell size, e.g. 1e-9 × 10 gives 1e-8.
        double eps = 1e-9 * Math.Max(w, h);
        bool Eq(Vec2 p, Vec2 q) => (p - q).Length <= eps;
        for (int a = 0; a < pieces.Count; a++)
            for (int b = a + 1; b < pieces.Count; b++)
                if (Eq(pieces[a].A, pieces[b].A) || Eq(pieces[a].A, pieces[b].B) || Eq(pieces[a].B, pieces[b].A) || Eq(pieces[a].B, pieces[b].B)) parent[Find(a)] = Find(b);
        List<List<int>> r = [];
        foreach (IGrouping<int, int> g in Enumerable.Range(0, pieces.Count).GroupBy(Find))
        {
            List<int> p = g.ToList();
            List<Vec2> ends = p.SelectMany(i => new[] { pieces[i].A, pieces[i].B }).ToList();
            // A group counts as closed only when no piece has zero length, every end meets at
            // least one other end, and it spans less than one cell each way.
            if (!p.Any(i => Eq(pieces[i].A, pieces[i].B)) && !ends.Any(q => ends.Count(q1 => Eq(q, q1)) < 2) && ends.Max(p1 => p1.X) - ends.Min(p1 => p1.X) < w - eps && ends.Max(p1 => p1.Y) - ends.Min(p1 => p1.Y) < h - eps)
                r.Add(p);
        }
        return r;
    }

    private static double? Cross(Vec2 a, Vec2 d, Vec2 e0, Vec2 e1)
    {
        Vec2 e = e1 - e0; double det = d.X * e.Y - d.Y * e.X;
        if (Math.Abs(det) < 1e-18) return null;
        Vec2 w = e0 - a; double t = (w.X * e.Y - w.Y * e.X) / det, u = (w.X * d.Y - w.Y * d.X) / det;
        // Only crossings strictly inside the piece count as cuts; 0 and 1 are added by the caller.
        return t > 0 && t < 1 && u >= 0 && u <= 1 ? t : null;
    }

    private static bool Inside(List<Vec2[]> loops, Vec2 p)
    {
        bool inside = false;
        foreach (Vec2[] l in loops)
            for (int i = 0, j = l.Length - 1; i < l.Length; j = i++)
                if ((l[i].Y > p.Y) != (l[j].Y > p.Y) && p.X < (l[j].X - l[i].X) * (p.Y - l[i].Y) / (l[j].Y - l[i].Y) + l[i].X) inside = !inside;
        return inside;
    }

    private static void Dashed(Emitter em, double lx, double ly, double dx, double dy, double t0, double t1, double[] dashes, double period)
    {
        // Starting at a whole period at or below t0 keeps dashes aligned to the row's frame rather
        // than to where the chord begins.
        double start = Math.Floor(t0 / period) * period;
        while (start <= t1)
        {
            foreach (double d in dashes)
            {
                double m = Math.Abs(d);
                if (d > 0) { double a = Math.Max(start, t0), z = Math.Min(start + m, t1); if (z > a) em.Emit(lx, ly, dx, dy, a, z); }
                else if (d == 0 && start >= t0 && start <= t1) em.Emit(lx, ly, dx, dy, start, start);
                if (em.Truncated) return;
                start += m;
                if (start > t1) return;
            }
        }
    }

    private sealed class Emitter
    {
        public readonly List<HatchSegment> Out;
        public readonly int Max;
        public bool Truncated;

        /// <summary>
        /// A negative limit acts as zero, so any emission then only sets Truncated.
        /// </summary>
        public Emitter(int max) { Out = []; Max = Math.Max(0, max); }

        public void Emit(double lx, double ly, double dx, double dy, double t0, double t1)
        {
            if (Out.Count >= Max) { Truncated = true; return; }
            Out.Add(new HatchSegment(new Vec2(lx + t0 * dx, ly + t0 * dy), new Vec2(lx + t1 * dx, ly + t1 * dy)));
        }
    }
}
