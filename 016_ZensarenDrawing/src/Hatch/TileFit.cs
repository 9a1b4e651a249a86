using Zensaren.Geometry;

namespace Zensaren.Drawing.Hatch;

/// <summary>
/// Re-expresses a measured tile as line families when it can be so at all: a dot, or a line that
/// repeats along a step of whole cells - or, failing that, keeps it as the literal cell.
/// </summary>
public static class TileFit
{
    /// <summary>Largest step, in cells, searched for a line's direction.</summary>
    public const int MaxStep = 8;

    private const double Eps = 1e-6;

    /// <summary>Builds the pattern from line families, or as a literal tile when the cell has arcs
    /// or any line fits no family.</summary>
    public static HatchPattern Make(string name, string description, HatchUnits units, double width, double height,
        IReadOnlyList<TileLine> lines, IReadOnlyList<TileArc> arcs)
    {
        // Written as !(x > 0) so that NaN is rejected along with zero and negatives.
        if (!(width > 0) || !(height > 0)) throw new ArgumentException("A cell has a width and a height.");
        // Arcs have no line-family form, so any arc sends the whole cell to the literal tile.
        var families = arcs.Count == 0 ? Families(width, height, lines) : null;
        return families == null
            ? new HatchPattern(name, description, Array.Empty<HatchLineFamily>(), units) { Tile = new HatchTile(width, height, lines, arcs) }
            : new HatchPattern(name, description, families, units);
    }

    /// <summary>One family per distinct line - lines that are one another shifted by a whole
    /// (w, h) count once - or null when any of them fits no family.</summary>
    public static List<HatchLineFamily>? Families(double w, double h, IReadOnlyList<TileLine> lines)
    {
        var families = new List<HatchLineFamily>();
        var seen = new List<TileLine>();
        foreach (var l in lines)
        {
            // A copy shifted by whole cells would repeat an existing family, so only the first one
            // seen is used.
            if (seen.Any(x => Same(x, l, w, h))) continue;
            seen.Add(l);
            // A dot becomes a family at angle 0 with row spacing h. Its dash has zero length and a
            // gap of w.
            if (l.Dot) families.Add(new HatchLineFamily(0, Round(l.A), 0, Round(h), new[] { 0, -Round(w) }));
            else
            {
                var f = Family(w, h, l);
                if (f == null) return null;
                families.Add(f);
            }
        }
        return families;
    }

    /// <summary>Snaps a value within 1e-9 of a whole number to it, otherwise rounds to nine places.</summary>
    private static double Round(double v) => Math.Abs(v - Math.Round(v)) < 1e-9 ? Math.Round(v) : Math.Round(v, 9);

    private static Vec2 Round(Vec2 v) => new(Round(v.X), Round(v.Y));

    private static bool Same(TileLine x, TileLine l, double w, double h)
    {
        // Copies must share the same direction vector, not just the same length.
        if ((x.B - x.A - (l.B - l.A)).Length > Eps) return false;
        var d = l.A - x.A;
        double u = d.X / w, v = d.Y / h;
        return Math.Abs(u - Math.Round(u)) < Eps && Math.Abs(v - Math.Round(v)) < Eps;
    }

    /// <summary>
    /// Finds the shortest primitive step (d·w, f·h) the line runs along and turns it into a family:
    /// the line repeats every step, and the next line is offset by the step's partner from Next.
    /// Null when the line is longer than its step or no step up to MaxStep fits.
    /// </summary>
    private static HatchLineFamily? Family(double w, double h, TileLine l)
    {
        var sp = l.B - l.A;
        double span = sp.Length;
        // Steps are visited by increasing |d|+|f|. rad=1 gives (−1,0), (0,1), (0,−1) and (1,0);
        // Distinct stops f=0 from being tried twice.
        for (int rad = 1; rad <= MaxStep; rad++)
        for (int d = -rad; d <= rad; d++)
        foreach (int f in new[] { rad - Math.Abs(d), -(rad - Math.Abs(d)) }.Distinct())
        {
            if (d == 0 && f == 0) continue;
            // Only primitive steps are tried. (2,2) is skipped because (1,1) runs the same way.
            if (Gcd(Math.Abs(d), Math.Abs(f)) != 1) continue;

            var step = new Vec2(d * w, f * h);
            double per = step.Length;
            // Cross product near zero means parallel, with a tolerance relative to both lengths. A
            // positive dot product also requires the same sense.
            if (Math.Abs(sp.X * step.Y - sp.Y * step.X) > Eps * span * per || sp.X * step.X + sp.Y * step.Y <= 0) continue;
            // The first parallel step found is the shortest one, so a line longer than it can fit
            // no later step either.
            if (span > per + Eps) return null;                      // longer than a period: not a run of one line family

            var (p, q) = Next(d, f);
            var mov = new Vec2(p * w, q * h);
            var u = step * (1 / per);
            var v = new Vec2(-u.Y, u.X);
            // s is the offset along the line and y is the offset across it. For w=h=1 and step
            // (1,1), mov=(−1,0) gives s≈−0.707 and y≈0.707.
            double s = mov.X * u.X + mov.Y * u.Y, y = mov.X * v.X + mov.Y * v.Y;
            double lap = Math.Atan2(step.Y, step.X) * 180 / Math.PI;
            // A line shorter than its period becomes a dash followed by a gap. For (0,0)–(0.5,0.5)
            // in a unit cell this is [0.707…, −0.707…]; a full-length line stays solid.
            double[] task = span < per - Eps ? new[] { Round(span), -Round(per - span) } : Array.Empty<double>();
            return new HatchLineFamily(Round(lap), Round(l.A), Round(s), Round(y), task);
        }
        return null;
    }

    /// <summary>
    /// Gcd(0,0) is 0, but the zero step is skipped before this is called.
    /// </summary>
    private static int Gcd(int a, int b) => b == 0 ? a : Gcd(b, a % b);

    /// <summary>The partner (p,q) of a primitive (d,f) with d·q − f·p = 1.</summary>
    private static (int P, int Q) Next(int d, int f)
    {
        var (b, p, q) = Ext(d, f);
        // The sign is flipped so the gcd is +1 and the partner satisfies d·q − f·p = +1 rather
        // than −1.
        if (b < 0) { (b, p, q) = (-b, -p, -q); }
        return (-q, p);
    }

    /// <summary>
    /// Returns g with a·P + b·Q = g. Next maps this to (−Q, P), so d·Q' − f·P' = d·P + f·Q = g.
    /// </summary>
    private static (int B, int P, int Q) Ext(int a, int b)
    {
        if (b == 0) return (a, 1, 0);
        var (g, p, q) = Ext(b, a % b);
        return (g, q, p - a / b * q);
    }
}
