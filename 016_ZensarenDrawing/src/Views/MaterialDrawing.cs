using System.Globalization;
using Zensaren.Geometry;

namespace Zensaren.Drawing.Views;

public static class MaterialDrawing
{
    const double Tol = 0.002;
    public static double Len((Vec2 A, Vec2 B) s) => (s.B - s.A).Length;

    /// <summary>
    /// Measures how much of q lies along p, clipped to p's span; -1 when either is shorter than tol
    /// or q's ends stray more than tol off p's line. Not symmetric: only q is clipped to p, so
    /// callers try both orders.
    /// </summary>
    static double Overlap((Vec2 A, Vec2 B) p, (Vec2 A, Vec2 B) q, double tol)
    {
        double len = Len(p);
        if (len < tol || Len(q) < tol) return -1;
        var u = (p.B - p.A) * (1 / len);
        double Off(Vec2 r) => Math.Abs((r.X - p.A.X) * u.Y - (r.Y - p.A.Y) * u.X);
        double T(Vec2 r) => Vec2.Dot(r - p.A, u);
        if (Off(q.A) > tol || Off(q.B) > tol) return -1;
        // Parameters below 0 or above len fall outside p; a result below zero means q lies wholly
        // beyond one end.
        double lo = Math.Max(0, Math.Min(T(q.A), T(q.B)));
        return Math.Min(len, Math.Max(T(q.A), T(q.B))) - lo;
    }

    public static bool Coincide((Vec2 A, Vec2 B) p, (Vec2 A, Vec2 B) q, double tol = Tol)
    {
        double o = Overlap(p, q, tol);
        // Coincidence needs overlap of at least half the shorter segment: a 1.0 edge against a 0.4
        // edge must share 0.2 or more along the first edge's line.
        return o >= 0 && o >= 0.5 * Math.Min(Len(p), Len(q));
    }

    static bool Covers((Vec2 A, Vec2 B) side, (Vec2 A, Vec2 B) line) =>
        Math.Max(Overlap(line, side, Tol), Overlap(side, line, Tol)) is var o
        && o >= 0 && o >= 0.5 * Len(line);

    static List<(Vec2 A, Vec2 B)> Edges(DPolygon p)
    {
        var edges = new List<(Vec2, Vec2)>();
        foreach (var ring in p.Loops)
            for (int i = 0; i < ring.Length; i++)
                edges.Add((ring[i], ring[(i + 1) % ring.Length]));
        return edges;
    }

    /// <summary>The mid-line of a face: parallel to its longest edge,
    /// spanning the face's extent along that edge and centred across it.
    /// Null for a degenerate face.</summary>
    static (Vec2, Vec2)? Midline(DPolygon p)
    {
        // Only the outer loop is measured; holes do not move the mid-line.
        var ring = p.Loops[0];
        if (ring.Length < 3) return null;
        var best = Edges(p).MaxBy(Len);
        double len = Len(best);
        if (len < 1e-12) return null;
        var u = (best.B - best.A) * (1 / len);
        double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
        double nlo = double.PositiveInfinity, nhi = double.NegativeInfinity;
        foreach (var v in ring)
        {
            // t is the distance along the longest edge, n the signed offset across it; the
            // mid-line sits halfway between the extreme offsets, so a 0.2-thick band centres 0.1
            // from either face.
            double t = Vec2.Dot(v - best.A, u), n = -(v.X - best.A.X) * u.Y + (v.Y - best.A.Y) * u.X;
            lo = Math.Min(lo, t); hi = Math.Max(hi, t);
            nlo = Math.Min(nlo, n); nhi = Math.Max(nhi, n);
        }
        double mid = (nlo + nhi) / 2;
        Vec2 At(double t) => new(best.A.X + u.X * t - u.Y * mid, best.A.Y + u.Y * t + u.X * mid);
        return (At(lo), At(hi));
    }

    static string? KindOf(string cls) => cls.ToUpperInvariant() switch
    {
        "IFCWALL" or "IFCWALLSTANDARDCASE" or "IFCWALLELEMENTEDCASE" => "wall",
        "IFCBEAM" or "IFCBEAMSTANDARDCASE" or "IFCMEMBER" or "IFCMEMBERSTANDARDCASE" => "linear",
        "IFCSLAB" or "IFCSLABSTANDARDCASE" => "slab",
        "IFCCOLUMN" or "IFCCOLUMNSTANDARDCASE" => "column",
        "IFCFOOTING" => "footing",
        _ => null,
    };

    /// <summary>The key a face's seam joins by: the material's normalised
    /// name, or the kind of its IFC class when it has no material; null
    /// where the material is a membrane, draws its own joints or does not
    /// join.</summary>
    public static string? SeamKey(ResolvedMaterial? g, string ifcClass) =>
        g is null ? " kind:" + (KindOf(ifcClass) ?? ifcClass.ToUpperInvariant())
        : g.Membrane || g.DrawJoints || !g.Joins ? null
        : MaterialGraphics.Normalise(g.Name);

    /// <summary>The key a face joins across, or null to stay apart: the
    /// material's join name or normalised name, or, for a face with no
    /// material, the kind of its class.</summary>
    static string? JoinKey(DPolygon p, ResolvedMaterial? g)
    {
        // JoinAs takes precedence over the normalised name, so differently named materials can
        // share one join key.
        if (g is not null) return g.Membrane || g.DrawJoints || !g.Joins ? null
            : g.JoinAs ?? MaterialGraphics.Normalise(g.Name);
        // Unlike SeamKey, a face with no material and a class outside KindOf gets null here, so it
        // never joins.
        return KindOf(p.Class) is { } k ? " kind:" + k : null;
    }

    /// <summary>Resolves the material graphics of a drawing's cut faces:
    /// membrane bands are hidden and drawn as their mid-lines, the other
    /// faces get their fills and hatches, and lines along seams where faces
    /// of one join key meet are dropped.</summary>
    public static MaterialDrawingResult Apply(
        ViewDrawing d, Func<DPolygon, ResolvedMaterial?> graphics,
        Func<string, IReadOnlyList<LayerRef>?>? layers = null,
        Func<LayerRef, bool>? membrane = null, bool joins = true,
        Func<string, ElementHatch?>? elementHatch = null,
        bool mergeOwn = false,
        Func<string, ElementHatch?>? elementAxis = null)
    {
        // with joins off, faces join only within their own element
        string? JoinKeyOf(DPolygon p, ResolvedMaterial? r) =>
            JoinKey(p, r) is not { } key ? null : joins ? key : key + "\0" + p.Element;

        // The cut index i is the key into HidePolygons, Graphics, Fills and Seams, so cuts must
        // not be reordered between here and the caller.
        var g = d.Cuts.Select((p, i) => (p, i, r: graphics(p))).ToList();
        var result = new MaterialDrawingResult();
        var membraneBands = new HashSet<int>();
        foreach (var (p, i, r) in g)
        {
            // Membranes are found in a first pass so that the later seam passes skip every
            // membrane band, whatever its order among the cuts.
            bool lineDrawn = r?.Membrane == true;
            // otherwise the band is a membrane when its own layer is one
            if (!lineDrawn && layers is not null
                && membrane is not null && layers(p.Element) is { } ls0)
            {
                var by = LayerIndex(p, ls0);
                lineDrawn = by >= 0 && membrane(ls0[by]);
            }
            if (lineDrawn) membraneBands.Add(i);
        }
        foreach (var (p, i, g0) in g)
        {
            if (membraneBands.Contains(i))
            {
                result.HidePolygons.Add(i);
                if (Midline(p) is { } m) result.Membranes.Add(m);
                continue;
            }
            // A face with no graphics keeps no fill or hatch, but may still join seams through its
            // class kind.
            if (g0 is null) continue;
            result.Graphics[i] = g0;
            result.Fills[i] = MaterialGraphics.FillInk(g0);
            var axis = elementAxis?.Invoke(p.Element);
            var join = JoinKeyOf(p, g0) is { } jk
                ? (jk, p.Element, mergeOwn)
                : ((string, string, bool)?)null;
            // hatch and background follow the element's own axis where
            // one is given, or where the material aligns to the element
            var align = elementHatch?.Invoke(p.Element)
                ?? (g0.HatchAlign == "element" ? axis : null);
            // The background hatch is added before the main hatch, so it is drawn beneath it.
            if (g0.Background is { Hatch: { } bh } bg)
                result.Hatches.Add((align is not null
                    ? new MaterialHatch(p.Loops, bh, bg.HatchScale ?? g0.HatchScale, null,
                        p.Class, align.Angle.GetValueOrDefault() + (bg.HatchAngle ?? 0), align.Origin)
                    : MaterialHatch.Aligned(p.Loops, bh, bg.HatchScale ?? g0.HatchScale, null,
                        p.Class, bg.HatchAngle ?? 0, g0.HatchAlign)) with
                { Fill = g0.Fill, Look = g0, Background = true, Axis = axis?.Axis, Join = join });
            if (g0.Hatch is { } h)
            {
                var flex = g0.Flex ? g0 : null;
                result.Hatches.Add((align is not null
                    ? new MaterialHatch(p.Loops, h, g0.HatchScale, g0.HatchPen, p.Class,
                        g0.HatchAngle + align.Angle.GetValueOrDefault(), align.Origin, g0.Fill, flex)
                    : MaterialHatch.Aligned(p.Loops, h, g0.HatchScale, g0.HatchPen,
                        p.Class, g0.HatchAngle, g0.HatchAlign)) with
                { Fill = g0.Fill, Look = flex, Units = g0.HatchUnits,
                  Axis = axis?.Axis, Join = join });
            }
        }
        // every edge of every joining band, in the seam index
        var idx = new SegIndex<(int Band, string Key, int Edge)>();
        foreach (var (p, i, g0) in g)
        {
            if (membraneBands.Contains(i)) continue;
            if (JoinKeyOf(p, g0) is not { } key0) continue;
            var es = Edges(p);
            for (int j = 0; j < es.Count; j++)
                idx.Add(es[j], (i, key0, j));
        }

        // the seams: edges that coincide with an edge of another band of
        // the same key (of another element, unless an element's own faces merge)
        var idx2 = new SegIndex<bool>();
        foreach (var (p, i, g0) in g)
        {
            if (membraneBands.Contains(i)) continue;
            if (JoinKeyOf(p, g0) is not { } key) continue;
            var es0 = Edges(p);
            for (int j = 0; j < es0.Count; j++)
                foreach (var (q, other) in idx.Near(es0[j]))
                {
                    if (other.Key != key || other.Band == i) continue;
                    // Without mergeOwn, an element's own faces never form seams with each other,
                    // even with the same key.
                    if (!mergeOwn && d.Cuts[other.Band].Element == p.Element) continue;
                    if (!Coincide(es0[j], q) && !Coincide(q, es0[j])) continue;
                    if (!result.Seams.TryGetValue(i, out var s)) result.Seams[i] = s = new();
                    s.Add(j);
                    // the shorter of the two edges marks the seam
                    idx2.Add(Len(es0[j]) <= Len(q) ? es0[j] : q, true);
                }
        }

        // lines lying along a seam are not drawn
        for (int li = 0; li < d.Lines.Count; li++)
        {
            var seg = (d.Lines[li].A, d.Lines[li].B);
            if (idx2.Near(seg).Any(c => Covers(c.Seg, seg)))
                result.DropLines.Add(li);
        }

        // cut lines covered by edges of one join key from more than one
        // element (or band, where an element's own faces merge) are dropped
        var partials = Enumerable.Range(0, d.Lines.Count)
            .Where(li => d.Lines[li].Role == "cut").ToList();
        foreach (var li in partials)
        {
            var seg = (d.Lines[li].A, d.Lines[li].B);
            // A cut line is dropped when edges of one key from two or more elements (or bands,
            // with mergeOwn) cover it, even where no single edge pair formed a seam.
            if (idx.Near(seg).Where(c => Covers(c.Seg, seg))
                .GroupBy(c => c.Item.Key)
                .Select(grp => mergeOwn
                    ? grp.Select(c => c.Item.Band).Distinct().Count()
                    : grp.Select(c => d.Cuts[c.Item.Band].Element).Distinct().Count())
                .Any(n => n > 1))
                result.DropLines.Add(li);
        }
        // a membrane layer with no band of its own: where the layers below
        // and above it meet, their shared edge is drawn as the membrane and
        // the cut lines along it are dropped
        if (layers is not null && membrane is not null)
            foreach (var group in g.GroupBy(n => n.p.Element))
            {
                if (layers(group.Key) is not { } ls) continue;
                List<(Vec2 A, Vec2 B)> EdgesOf(LayerRef l) =>
                    group.Where(x => x.p.Material == l.Material)
                        .SelectMany(x => Edges(x.p)).ToList();
                for (int k = 0; k < ls.Count; k++)
                {
                    if (!membrane(ls[k])) continue;
                    // A membrane layer that already has its own band was drawn as that band's
                    // mid-line and is skipped here.
                    if (group.Any(x => membraneBands.Contains(x.i) && LayerIndex(x.p, ls) == k)) continue;
                    bool membraneHere(LayerRef l) => !membrane(l);
                    // The nearest non-membrane layer on each side is used, so stacked membranes
                    // between two layers still find the same neighbours.
                    var below = ls.Take(k).Reverse().FirstOrDefault(membraneHere);
                    var above = ls.Skip(k + 1).FirstOrDefault(membraneHere);
                    if (below is null || above is null) continue;
                    var belowEdges = EdgesOf(below);
                    var aboveEdges = EdgesOf(above);
                    foreach (var a in belowEdges)
                    {
                        if (!aboveEdges.Any(b => Coincide(a, b) || Coincide(b, a))) continue;
                        result.Membranes.Add(a);
                        foreach (var ln in partials)
                            if (d.Lines[ln].Element == group.Key
                                && (Coincide(a, (d.Lines[ln].A, d.Lines[ln].B))
                                    || Coincide((d.Lines[ln].A, d.Lines[ln].B), a)))
                                result.DropLines.Add(ln);
                    }
                }
            }

        return result;
    }

    /// <summary>The index of a band's layer in its element's stack,
    /// matched by its key (`layer:<i>`) then by its material; -1 where
    /// none matches.</summary>
    internal static int LayerIndex(DPolygon p, IReadOnlyList<LayerRef> ls)
    {
        // The "layer:" key is used only when its index is in range and names the same material;
        // otherwise the first layer of that material wins, which is ambiguous when a stack repeats
        // a material.
        if (p.Key is { } k && k.StartsWith("layer:", StringComparison.Ordinal)
            && int.TryParse(k[6..], CultureInfo.InvariantCulture, out var by)
            && by >= 0 && by < ls.Count && ls[by].Material == p.Material) return by;
        for (int si = 0; si < ls.Count; si++)
            if (p.Material is not null && ls[si].Material == p.Material) return si;
        return -1;
    }

    sealed class SegIndex<T>
    {
        double cellSize;
        readonly List<((Vec2 A, Vec2 B) Seg, T Item)> _items = new();
        readonly Dictionary<(long, long), List<int>> _cells = new();

        public SegIndex(double size = 0.5)
        {
            cellSize = size;
        }

        (long, long) Key(Vec2 p) =>
            ((long)Math.Floor(p.X / cellSize), (long)Math.Floor(p.Y / cellSize));

        /// <summary>Every cell the segment crosses, sampled at half-cell
        /// steps along it.</summary>
        HashSet<(long, long)> Cells((Vec2 A, Vec2 B) seg)
        {
            var set = new HashSet<(long, long)>();
            // Sampling at half a cell means no crossed cell is skipped; the step count is capped
            // at a million so a huge segment cannot loop without end. A zero-length segment
            // samples just its start.
            int n = (int)Math.Min(1e6, Math.Ceiling(MaterialDrawing.Len(seg) / (cellSize / 2)));
            for (int i = 0; i <= n; i++)
                set.Add(Key(n == 0 ? seg.A : seg.A + (seg.B - seg.A) * (i / (double)n)));
            return set;
        }

        public void Add((Vec2 A, Vec2 B) seg, T item)
        {
            _items.Add((seg, item));
            foreach (var c in Cells(seg))
                (_cells.TryGetValue(c, out var l) ? l : _cells[c] = new()).Add(_items.Count - 1);
        }

        /// <summary>
        /// Neighbouring cells are searched too, so segments lying within tolerance but across a
        /// cell border are still found. Results may include far segments; callers must test them.
        /// </summary>
        public IEnumerable<((Vec2 A, Vec2 B) Seg, T Item)> Near((Vec2 A, Vec2 B) seg)
        {
            var seen = new HashSet<int>();
            foreach (var (cx, cy) in Cells(seg))
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        if (_cells.TryGetValue((cx + dx, cy + dy), out var l))
                            foreach (int i in l)
                                if (seen.Add(i)) yield return _items[i];
        }
    }
}
