using Zensaren.Geometry;

namespace Zensaren.Analysis.Solver;

/// <summary>Where to brace a column — where its eigenmode is worth acting on.</summary>
public static class BucklingLengths
{
    /// <summary>How much of the column the mode must reach at a node, relative to its mean, before
    /// the column is braced there.</summary>
    public const double Participation = 0.1;

    /// <summary>How compressed the column must be at a node, as a fraction of its strongest
    /// compression, to count.</summary>
    public const double MinForce = 0.05;

    /// <summary>
    /// Each member's critical lengths from a buckling run, one per member (its pieces' elements):
    /// about either axis, the lowest mode that bends it that way with its share of the mode's
    /// energy past <see cref="Participation"/> of the mean, read as π√(EI/(αcr·NEd)) at its largest
    /// compression. A member in tension, hardly compressed or in no mode gets its reason.
    /// </summary>
    public static MemberLength[] Of(FrameProblem p, List<int[]> members, BucklingResult b)
    {
        var axial = b.Axial;
        var strongest = axial.Length == 0 ? 0 : Math.Max(0, -axial.Min());
        var compressed = axial.Count(a => a < 0);
        var result = new MemberLength[members.Count];
        for (var m = 0; m < members.Count; m++)
        {
            var pieces = members[m];
            var n = pieces.Length == 0 || axial.Length == 0 ? 0 : Math.Max(0, -pieces.Min(e => axial[e]));
            if (!b.Ok || b.Alpha.Length == 0) { result[m] = new(n, null, null, b.Message ?? "the combination has no buckling mode"); continue; }
            if (n <= MinForce * strongest || n <= 0) { result[m] = new(n, null, null, "hardly compressed in this combination"); continue; }
            AxisLength? y = null, z = null;
            for (var k = 0; k < b.Alpha.Length && (y is null || z is null); k++)
            {
                var share = b.Shares.Length > k ? pieces.Sum(e => b.Shares[k][e]) : 0;
                if (share < Participation / Math.Max(1, compressed)) continue;
                // How the mode bends the member: across local 2 (about its strong axis) or across local 3.
                double across2 = 0, across3 = 0;
                foreach (var e in pieces)
                {
                    var el = p.Elements[e];
                    var mode = b.Modes[k];
                    Vec3 U(int node, int at) => new(mode[node * 6 + at], mode[node * 6 + at + 1], mode[node * 6 + at + 2]);
                    var chord = U(el.J, 0) - U(el.I, 0);
                    across2 += Math.Abs(Vec3.Dot(chord, el.Ey)) / Math.Max(el.L, 1e-9)
                        + Math.Abs(Vec3.Dot(U(el.I, 3), el.Ez)) + Math.Abs(Vec3.Dot(U(el.J, 3), el.Ez));
                    across3 += Math.Abs(Vec3.Dot(chord, el.Ez)) / Math.Max(el.L, 1e-9)
                        + Math.Abs(Vec3.Dot(U(el.I, 3), el.Ey)) + Math.Abs(Vec3.Dot(U(el.J, 3), el.Ey));
                }
                var first = p.Elements[pieces[0]];
                AxisLength Read(double i) => new(Math.PI * Math.Sqrt(first.E * i / (b.Alpha[k] * n)), b.Alpha[k], k + 1, share);
                if (y is null && across2 >= 0.5 * across3) y = Read(first.I33);
                if (z is null && across3 >= 0.5 * across2) z = Read(first.I22);
            }
            result[m] = new(n, y, z, y is null && z is null ? "no buckling mode of the structure moves it" : null);
        }
        return result;
    }
}
