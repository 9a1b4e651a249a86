using Zensaren.Geometry;

namespace Zensaren.Drawing.Hatch;

/// <summary>
/// The BATT pattern: insulation drawn as a zig-zag across its band. The band is read along its
/// axis (its own, else the longest edge of its largest loop); the zig-zag spans the band's
/// thickness with one tooth per thickness (times the hatch scale) and is clipped to the loops.
/// Bands that join are laid together: one axis, one thickness and one phase, so the run reads on.
/// </summary>
public static class BattHatch
{
    /// <summary>The pattern itself: no line families and no tile; the library holds it last.</summary>
    public static readonly HatchPattern Pattern = new("BATT", "Insulation batt zig-zag", []);

    /// <summary>Whether a pattern is the batt pattern.</summary>
    public static bool Is(HatchPattern? p) =>
        p is not null && p.Families.Count == 0 && p.Tile is null && p.Name.Equals("BATT", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether a look's hatch angle turns the zig-zag the other way: an angle that points
    /// backwards (its cosine below zero).</summary>
    public static bool FlipsAt(double angleDeg) => Math.Cos(angleDeg * Math.PI / 180) < -1e-9;

    /// <summary>One band to lay: its loops, its own axis (null to take the longest edge), the hatch
    /// scale (teeth per thickness) and whether the zig-zag is mirrored.</summary>
    public sealed record BattBand(IReadOnlyList<IReadOnlyList<Vec2>> Loops, BandAxis? Axis, double Scale, bool Flip);

    /// <summary>One band's zig-zag; nothing for a band thinner than <paramref name="minBand"/>.</summary>
    public static List<HatchSegment> Segments(IReadOnlyList<IReadOnlyList<Vec2>> loops, double minBand, int budget,
        BandAxis? axis = null, double scale = 1, bool flip = false) =>
        Segments([new BattBand(loops, axis, scale, flip)], minBand, budget, null)[0];

    /// <summary>Each band's zig-zag, bands that <paramref name="joins"/> links laid as one run, all
    /// together at most <paramref name="budget"/> segments.</summary>
    public static List<List<HatchSegment>> Segments(IReadOnlyList<BattBand> bands, double minBand, int budget,
        Func<int, int, bool>? joins)
    {
        var result = bands.Select(_ => new List<HatchSegment>()).ToList();
        // Groups of joined bands, by union-find over the pairs joins links.
        var root = Enumerable.Range(0, bands.Count).ToArray();
        int Find(int i) { while (root[i] != i) i = root[i] = root[root[i]]; return i; }
        if (joins is not null)
            for (int a = 0; a < bands.Count; a++)
                for (int b = a + 1; b < bands.Count; b++)
                    if (joins(a, b)) root[Find(a)] = Find(b);
        foreach (var group in Enumerable.Range(0, bands.Count).GroupBy(Find))
        {
            var ids = group.ToList();
            // The group runs along the axis of its largest band.
            var lead = ids.MaxBy(i => bands[i].Loops.Sum(l => Math.Abs(Polygon2.SignedArea(l))));
            var axis = bands[lead].Axis ?? AxisOf(bands[lead].Loops);
            if (axis is null) continue;
            var mapped = ids.ToDictionary(i => i, i => bands[i].Loops.Where(l => l.Count >= 3)
                .Select(l => l.Select(p => { var (s, y) = axis.ToBand(p); return new Vec2(s, y); }).ToArray()).ToList());
            var all = mapped.Values.SelectMany(ls => ls).SelectMany(l => l).ToList();
            if (all.Count == 0) continue;
            double y0 = all.Min(p => p.Y), y1 = all.Max(p => p.Y), s0 = all.Min(p => p.X);
            double t = y1 - y0;
            if (!(t > 0) || t < minBand) continue;
            var scale = bands[lead].Scale > 0 ? bands[lead].Scale : 1;
            double half = t * scale / 2;
            bool flip = bands[lead].Flip;
            foreach (var i in ids)
            {
                var loops = mapped[i];
                if (loops.Count == 0) continue;
                double a = loops.SelectMany(l => l).Min(p => p.X), b = loops.SelectMany(l => l).Max(p => p.X);
                // Teeth are counted from the group's start so joined bands share one phase.
                long k = (long)Math.Floor((a - s0) / half);
                for (; s0 + k * half < b && budget > 0; k++)
                {
                    bool up = (k % 2 == 0) != flip;
                    var p = new Vec2(s0 + k * half, up ? y0 : y1);
                    var q = new Vec2(s0 + (k + 1) * half, up ? y1 : y0);
                    foreach (var (c, d) in Clip(p, q, loops))
                    {
                        if (budget <= 0) break;
                        result[i].Add(new HatchSegment(axis.FromBand(c.X, c.Y), axis.FromBand(d.X, d.Y)));
                        budget--;
                    }
                }
            }
        }
        return result;
    }

    /// <summary>The straight axis along the longest edge of the largest loop; null for no edge.</summary>
    private static BandAxis? AxisOf(IReadOnlyList<IReadOnlyList<Vec2>> loops)
    {
        var outer = loops.Where(l => l.Count >= 2).MaxBy(l => Math.Abs(Polygon2.SignedArea(l)));
        if (outer is null) return null;
        int best = Enumerable.Range(0, outer.Count).MaxBy(i => (outer[(i + 1) % outer.Count] - outer[i]).Length);
        var dir = outer[(best + 1) % outer.Count] - outer[best];
        return dir.Length < 1e-12 ? null : BandAxis.Straight(outer[best], dir);
    }

    /// <summary>The pieces of p..q inside the loops (even-odd).</summary>
    private static IEnumerable<(Vec2, Vec2)> Clip(Vec2 p, Vec2 q, List<Vec2[]> loops)
    {
        var ts = new List<double> { 0, 1 };
        var d = q - p;
        foreach (var l in loops)
            for (int j = 0; j < l.Length; j++)
            {
                Vec2 a = l[j], e = l[(j + 1) % l.Length] - a;
                double den = Vec2.Cross(d, e);
                if (Math.Abs(den) < 1e-18) continue;
                double t = Vec2.Cross(a - p, e) / den, u = Vec2.Cross(a - p, d) / den;
                if (t > 0 && t < 1 && u >= 0 && u <= 1) ts.Add(t);
            }
        ts.Sort();
        for (int k = 0; k + 1 < ts.Count; k++)
        {
            if (ts[k + 1] - ts[k] < 1e-12) continue;
            var mid = p + d * ((ts[k] + ts[k + 1]) / 2);
            if (Inside(mid, loops)) yield return (p + d * ts[k], p + d * ts[k + 1]);
        }
    }

    private static bool Inside(Vec2 p, List<Vec2[]> loops)
    {
        bool inside = false;
        foreach (var l in loops)
            for (int i = 0, j = l.Length - 1; i < l.Length; j = i++)
                if ((l[i].Y > p.Y) != (l[j].Y > p.Y)
                    && p.X < (l[j].X - l[i].X) * (p.Y - l[i].Y) / (l[j].Y - l[i].Y) + l[i].X)
                    inside = !inside;
        return inside;
    }
}
