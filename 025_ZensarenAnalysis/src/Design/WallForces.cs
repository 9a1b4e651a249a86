using Zensaren.Analysis.Solver;
using Zensaren.Geometry;

namespace Zensaren.Analysis.Design;

/// <summary>The forces at a wall's cut: axial force <c>N</c>, in-plane shear <c>V</c>, in-plane
/// bending <c>M</c>, out-of-plane bending per unit length <c>MOut</c> and out-of-plane shear
/// <c>VOut</c>.</summary>
public readonly record struct WallSection(double N, double V, double M, double MOut, double VOut)
{
    public static WallSection operator +(WallSection a, WallSection b) => new(a.N + b.N, a.V + b.V, a.M + b.M, a.MOut + b.MOut, a.VOut + b.VOut);
    public static WallSection operator *(WallSection a, double k) => new(a.N * k, a.V * k, a.M * k, a.MOut * k, a.VOut * k);

    public double[] ToArray() => [N, V, M, MOut, VOut];
    /// <summary>
    /// The entries are read in the order ToArray writes them, so a round trip keeps each force in
    /// its place. The array needs at least five entries.
    /// </summary>
    public static WallSection Of(double[] v) => new(v[0], v[1], v[2], v[3], v[4]);
}

/// <summary>Reading sectional forces of walls off a solved shell model.</summary>
public static class WallForces
{
    /// <summary>Up to three cuts through a wall's shells: at its foot, at the node height nearest
    /// its mid-height, and at its head. A cut that finds no nodes or no shells on its side is left out.</summary>
    public static List<WallCut> Cuts(FrameProblem p, IReadOnlyList<int> shells, Vec3 along)
    {
        List<WallCut> cuts = []; if (shells.Count == 0) return cuts;
        List<int> nodes = [.. shells.SelectMany(s => p.Shells[s].Nodes).Distinct()];
        // Heights are rounded to the millimetre so that nodes differing only by round-off share
        // one level. This matches the 1e-3 tolerance used for the row of nodes in Cut.
        List<double> zs = [.. nodes.Select(n => Math.Round(p.Nodes[n].Z, 3)).Distinct().Order()];
        if (zs.Count < 2) return cuts;
        // The face normal: the first shell's `ez`, or `Y` where the wall's line is vertical.
        Vec3 normal = Vec3.Cross(Vec3.UnitZ, along).Length > 1e-9 ? p.Shells[shells[0]].Ez : new Vec3(0, 1, 0);
        // The middle cut sits at an existing node level, not at the exact mid-height. For levels
        // 0, 1.5, 3 and 4.5, the mid-height is 2.25; both 1.5 and 3 are 0.75 away, and MinBy keeps
        // the first, 1.5.
        double middle = zs.MinBy(z => Math.Abs(z - (zs[0] + zs[^1]) / 2));
        // The foot and middle cuts take the shells above them, and the head cut takes the shells
        // below it, so every cut finds shells on its side.
        WallCut?[] found = [Cut("foot", zs[0], true), Cut("middle", middle, true), Cut("head", zs[^1], false)];
        foreach (WallCut? cut in found) if (cut is not null) cuts.Add(cut);
        return cuts;

        // The nodes at height `z` and the shells touching them on the cut's side: above it, or below.
        WallCut? Cut(string where, double z, bool above)
        {
            HashSet<int> row = [.. nodes.Where(n => Math.Abs(p.Nodes[n].Z - z) < 1e-3)];
            int[] elements = [.. shells.Where(s =>
            {
                int[] w = p.Shells[s].Nodes;
                // A shell counts only if it touches the row and lies wholly on the cut's side.
                // Shells that straddle the level are left out.
                if (!w.Any(row.Contains)) return false;
                return above ? w.All(n => p.Nodes[n].Z >= z - 1e-3) : w.All(n => p.Nodes[n].Z <= z + 1e-3);
            })];
            if (elements.Length == 0 || row.Count == 0) return null;
            double width = 0;
            foreach (int s in elements)
            {
                int[] w = p.Shells[s].Nodes;
                for (int i = 0; i < w.Length; i++)
                {
                    // Only edges with both ends on the row add to the width, so a shell touching
                    // the row at a single corner adds nothing.
                    if (!(row.Contains(w[i]) && row.Contains(w[(i + 1) % w.Length]))) continue;
                    width += (p.Nodes[w[(i + 1) % w.Length]] - p.Nodes[w[i]]).Length;
                }
            }
            List<Vec3> pts = [.. row.Select(n => p.Nodes[n])]; List<double> ws = [.. pts.Select(q => Vec3.Dot(q, along))];
            double w0 = ws.Min(), w1 = ws.Max(), wm = w0;
            // The centre is the lowest node along the wall's line, moved half the row's extent
            // along it, which puts it midway between the end nodes.
            Vec3 at = pts[ws.IndexOf(wm)] + along * ((w1 - wm) / 2);
            return new WallCut(where, z, [.. row.Order()], elements, above, new Vec3(at.X, at.Y, z), along, normal, width);
        }
    }

    /// <summary>The sectional forces at <paramref name="cut"/> off a solve's nodal displacements
    /// <paramref name="u"/>: each shell's stiffness times its displacements, less the equivalent
    /// nodal load of <paramref name="loadOf"/>, summed over the cut's nodes.</summary>
    public static WallSection Of(FrameProblem p, WallCut cut, double[] u,
        Func<int, Vec3>? loadOf, Func<int, double[]> stiffness)
    {
        HashSet<int> row = [.. cut.Nodes];
        // The nodal forces (`k_shell·u - f`), summed over the shells of the cut at its row of nodes.
        Vec3 f = default, m = default;
        foreach (int s in cut.Elements)
        {
            ShellElement sh = p.Shells[s];
            double[] k = stiffness(s); int size = sh.Size;
            double[] ue = new double[size];
            // Each node has six degrees of freedom, stored at node·6 in the global vector. The
            // first three are translations and the last three rotations.
            for (int i = 0; i < sh.Count; i++) for (int d = 0; d < 6; d++) ue[6 * i + d] = u[sh.Nodes[i] * 6 + d];
            double[] force = new double[size];
            // The stiffness is read as a dense size-by-size matrix in row-major order.
            for (int i = 0; i < size; i++) { double sum = 0; for (int j = 0; j < size; j++) sum += k[i * size + j] * ue[j]; force[i] = sum; }
            if (loadOf?.Invoke(s) is Vec3 gravity && gravity.Length > 0)
            {
                double[] eq = sh.Equivalent(gravity);
                for (int i = 0; i < size; i++) force[i] -= eq[i];
            }
            for (int i = 0; i < sh.Count; i++)
            {
                if (!row.Contains(sh.Nodes[i])) continue;
                Vec3 t = new(force[6 * i], force[6 * i + 1], force[6 * i + 2]);   // On the node.
                Vec3 r = new(force[6 * i + 3], force[6 * i + 4], force[6 * i + 5]);
                f += t; m += r + Vec3.Cross(p.Nodes[sh.Nodes[i]] - cut.Centre, t);   // About the cut's centre.
            }
        }
        // Taking shells above or below the cut gives the same cut's forces with opposite signs.
        // Flipping the below side makes both report alike.
        int signed = cut.Above ? 1 : -1;   // Signed by which side of the cut the shells lie on.
        f *= signed; m *= signed;
        // This guards the per-length moment against division by zero when no edge lies on the row.
        double length = Math.Max(cut.Length, 1e-9);
        // N vertical, V along the wall, M about its normal; MOut about the wall's line per unit length, VOut along the normal.
        return new WallSection(f.Z, Vec3.Dot(f, cut.Along), Vec3.Dot(m, cut.Normal), Vec3.Dot(m, cut.Along) / length, Vec3.Dot(f, cut.Normal));
    }
}
