namespace Zensaren.Analysis.Solver;

public sealed partial class FrameSystem
{
    /// <summary>
    /// The members' forces on the nodes under the displacements <paramref name="u"/> (indexed by
    /// <c>node * 6 + dof</c>): each bar's end forces less its span loads, each shell's stiffness
    /// times its displacements less its surface loads, and each link's; the point springs are not
    /// in it. Where <paramref name="into"/> is given, each bar's and shell's own result is kept there.
    /// </summary>
    private double[] Internal(double[] u, List<LocalLoad>[]? loads = null, double[][]? peq = null,
        double[][]? pc = null, double[][]? fq = null, (ElementResult[] Elements, ShellResult[] Shells)? into = null)
    {
        var p = P;
        var r = new double[_nn * 6];
        var nodes = new double[12];
        for (var i = 0; i < _nb; i++)
        {
            var e = p.Elements[i];
            for (var k = 0; k < 6; k++) { nodes[k] = u[e.I * 6 + k]; nodes[6 + k] = u[e.J * 6 + k]; }
            var uLocal = e.ToLocal(nodes);
            // A released end turns on its own: its displacement is the one the forces leave free.
            if (e.HasReleases) e.Recover(uLocal, peq?[i] ?? Zero12);
            var forces = e.EndForces(uLocal, pc?[i] ?? Zero12);
            var nd = e.ToNodes(forces);
            for (var k = 0; k < 6; k++) { r[e.I * 6 + k] += nd[k]; r[e.J * 6 + k] += nd[6 + k]; }
            if (into is { } o) o.Elements[i] = new ElementResult(uLocal, forces, loads?[i] ?? []);
        }
        for (var i = 0; i < _ns; i++)
        {
            var s = p.Shells[i];
            var w = 6 * s.Nodes.Length;
            var g = new double[w];
            for (var a = 0; a < w; a++) g[a] = u[s.Nodes[a / 6] * 6 + a % 6];
            var kg = _globals[_nb + i];
            var q = fq?[i];
            for (var a = 0; a < w; a++)
            {
                var sum = q is null ? 0.0 : -q[a];
                for (var b = 0; b < w; b++) sum += kg[a * w + b] * g[b];
                r[s.Nodes[a / 6] * 6 + a % 6] += sum;
            }
            if (into is { } o)
            {
                var uLocal = s.ToLocal(g);
                var (centre, corners) = s.Resultants(uLocal);
                o.Shells[i] = new ShellResult(uLocal, centre, corners);
            }
        }
        foreach (var l in p.Links)
        {
            var w = 6 * l.Nodes.Length;
            for (var a = 0; a < w; a++)
            {
                var sum = 0.0;
                for (var b = 0; b < w; b++) sum += l.K[a * w + b] * u[l.Nodes[b / 6] * 6 + b % 6];
                r[l.Nodes[a / 6] * 6 + a % 6] += sum;
            }
        }
        return r;
    }
}
