using Zensaren.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zensaren.Analysis.Solver;

/// <summary>
/// Nodal resultants from a set of shell forces: either a plain
/// average of the corner resultants of the elements at a node, or a
/// recovery by a least-squares fit over the elements around it.
/// </summary>
public static class ShellSmoothing
{
    /// <summary>
    /// Averaged corner resultants at each shell node, keyed by (group, node).
    /// </summary>
    public static Dictionary<(string Group, int Node), ShellForces> AtNodes(
        FrameProblem p, CaseResult r)
        => AtNodes(p.Shells, r.Shells);

    /// <summary>
    /// ... as above.
    /// </summary>
    public static Dictionary<(string Group, int Node), ShellForces> AtNodes(
        IReadOnlyList<ShellElement> shells, IReadOnlyList<ShellResult> results)
    {
        // Each entry holds the running sum of corner resultants at a (group, node) and how many
        // elements gave one; a node in two groups gets two separate entries.
        var sum = new Dictionary<(string, int), (ShellForces Sum, int N)>();
        for (int e = 0; e < shells.Count; e++)
        {
            var se = shells[e];
            // A null group is folded into the empty one, so ungrouped elements share their nodes
            // with each other.
            string grp = se.Group ?? "";
            for (int c = 0; c < se.Count; c++)
            {
                var key = (grp, se.Nodes[c]);
                // A corner's own resultant, not the element's mean
                // (the mean makes two materials at a node differ)
                sum[key] = sum.TryGetValue(key, out var s)
                    ? (s.Sum + results[e].Corners[c], s.N + 1)
                    : (results[e].Corners[c], 1);
            }
        }
        // N is at least 1 for every key, so the mean never divides by zero.
        return sum.ToDictionary(kv => kv.Key, kv => kv.Value.Sum * (1.0 / kv.Value.N));
    }

    /// <summary>
    /// The smoothed resultants at each (group, node): a linear
    /// least-squares fit, in the plane of the node's first element, to the
    /// centre resultants of the elements around the node, evaluated at the
    /// node itself.
    /// </summary>
    public static Dictionary<(string Group, int Node), ShellForces> Recovered(
        FrameProblem p, CaseResult r)
        => Recovered(p.Nodes, p.Shells, r.Shells);

    /// <summary>... as above.</summary>
    public static Dictionary<(string Group, int Node), ShellForces> Recovered(
        IReadOnlyList<Geometry.Vec3> nodes, IReadOnlyList<ShellElement> shells,
        IReadOnlyList<ShellResult> results)
    {
        // One sample per element: its centroid and its centre resultant.
        var samples = new (Vec3 At, ShellForces F)[shells.Count][];
        // The elements touching each (group, node), in element order; the first of them sets the
        // plane of that node's fit.
        var around = new Dictionary<(string Group, int Node), List<int>>();
        for (int e = 0; e < shells.Count; e++)
        {
            var se = shells[e];
            samples[e] = [(se.Nodes.Aggregate(Vec3.Zero, (acc, i) => acc + nodes[i])
                          * (1.0 / se.Count), results[e].Centre)];
            foreach (int i in se.Nodes)
            {
                var key = (se.Group ?? "", i);
                if (!around.TryGetValue(key, out var list)) around[key] = list = [];
                list.Add(e);
            }
        }

        // The shell interpolation is in-plane and linear: a
        // least-squares fit per node, rather than an extrapolation from each
        // element's own sample — the smoothing then cancels the per-element
        // discrepancies instead of reproducing them.
        // Where the fit has no support — too few samples, or samples that do
        // not straddle the node — the fits of the neighbouring nodes are used
        // instead, a ring wider.
        var fits = new Dictionary<(string Group, int Node), (Vec3 O, Vec3 Ex, Vec3 Ey, double[,] Coef)?>();
        (Vec3 O, Vec3 Ex, Vec3 Ey, double[,] Coef)? Fit((string Group, int Node) key)
        {
            // A node that has been tried is cached even when its fit failed (null), so a
            // neighbour's fallback never tries it again.
            if (fits.TryGetValue(key, out var have)) return have;
            var shared = around[key];
            var origin = nodes[key.Node];
            Vec3 ex = shells[shared[0]].Ex, ey = shells[shared[0]].Ey;
            var pts = shared.SelectMany(k => samples[k]).ToList();
            (Vec3, Vec3, Vec3, double[,])? result = null;
            // Three coefficients per component need at least three samples, and samples on both
            // sides of the node in both directions keep the normal matrix away from singular.
            if (pts.Count >= 3 && Spread(pts.Select(q => q.At).ToList(), origin, ex, ey))
            {
                // Normal equations of the fit f = c0 + c1·x + c2·y: A is the 3×3 sum of phi·phiᵀ
                // and B holds the eight right-hand sides, one per resultant component.
                double[,] A = new double[3, 3], B = new double[3, 8];
                foreach (var (at, f) in pts)
                {
                    var d = at - origin;
                    // Coordinates are measured from the node, so c0 is already the value at the
                    // node itself.
                    var phi = new[] { 1.0, Vec3.Dot(d, ex), Vec3.Dot(d, ey) };
                    for (int a = 0; a < 3; a++)
                    {
                        for (int c = 0; c < 3; c++) A[a, c] += phi[a] * phi[c];
                        for (int s = 0; s < 8; s++) B[a, s] += phi[a] * f[s];
                    }
                }
                // On success B has been overwritten with the coefficients, row 0 the constant term
                // and rows 1 and 2 the slopes along Ex and Ey.
                if (Solve3(A, B))
                    result = (origin, ex, ey, B);
            }
            return fits[key] = result;
        }

        var smoothed = new Dictionary<(string, int), ShellForces>();
        foreach (var key in around.Keys)
        {
            if (Fit(key) is { } fit)
            {
                smoothed[key] = FitAt(fit, nodes[key.Node]);
                continue;
            }
            // The node’s neighbours share nodes too, so it may be served by
            // them: a node with no support of its own gets the
            // mean of its neighbours' fits, evaluated at the node.
            var sum = default(ShellForces);
            int elts = 0;
            // Every node of every element at this node is a neighbour, taken once each and always
            // in the same group.
            foreach (int i in around[key].SelectMany(k => shells[k].Nodes).Distinct())
            {
                if (i == key.Node) continue;
                var neighbour = (key.Group, i);
                if (Fit(neighbour) is { } near)
                {
                    // A neighbour's plane may differ from this node's; the point is projected into
                    // the plane that neighbour's fit used.
                    var fe = FitAt(near, nodes[key.Node]);
                    sum += fe;
                    elts++;
                }
            }
            if (elts > 0) { smoothed[key] = sum * (1.0 / elts); continue; }
            // Neither its own nor its neighbours’ elements support a fit
            // (a single line of elements); the mean of the corner resultants.
            var any = default(ShellForces);
            int n = 0;
            foreach (int e in around[key])
            {
                // The node is in the element's list because the element was filed under it, so the
                // index is never -1.
                int c = Array.IndexOf(shells[e].Nodes, key.Node);
                any += results[e].Corners[c];
                n++;
            }
            // n is at least 1, since every key in around holds at least one element.
            smoothed[key] = any * (1.0 / n);
        }
        return smoothed;
    }

    /// <summary>True when the points straddle the origin in each direction.</summary>
    static bool Spread(List<Vec3> pts, Vec3 origin, Vec3 ex, Vec3 ey)
    {
        bool px = false, nx = false, py = false, ny = false;
        foreach (var pt in pts)
        {
            var d = pt - origin;
            double x = Vec3.Dot(d, ex), y = Vec3.Dot(d, ey);
            // The 1e-9 band keeps a point lying on an axis through the node from counting as
            // either side.
            px |= x > 1e-9; nx |= x < -1e-9; py |= y > 1e-9; ny |= y < -1e-9;
        }
        return px && nx && py && ny;
    }

    /// <summary>Gauss–Jordan on a 3×3 system, both sides.</summary>
    static bool Solve3(double[,] A, double[,] B)
    {
        // The tolerance is relative to the size of the diagonal, so the singular test does not
        // depend on the units of the coordinates.
        double scale = Math.Abs(A[0, 0]) + Math.Abs(A[1, 1]) + Math.Abs(A[2, 2]);
        for (int k = 0; k < 3; k++)
        {
            int piv = k;
            for (int i = k + 1; i < 3; i++)
                if (Math.Abs(A[i, k]) > Math.Abs(A[piv, k])) piv = i;
            // A pivot that is near zero after partial pivoting means the samples are almost
            // collinear; false means no fit, not a wrong one.
            if (Math.Abs(A[piv, k]) < 1e-12 * scale) return false;
            if (piv != k)
            {
                for (int j = 0; j < 3; j++) (A[k, j], A[piv, j]) = (A[piv, j], A[k, j]);
                for (int j = 0; j < 8; j++) (B[k, j], B[piv, j]) = (B[piv, j], B[k, j]);
            }
            for (int i = 0; i < 3; i++)
            {
                if (i == k) continue;
                double m = A[i, k] / A[k, k];
                for (int j = 0; j < 3; j++) A[i, j] -= m * A[k, j];
                for (int j = 0; j < 8; j++) B[i, j] -= m * B[k, j];
            }
        }
        // Gauss–Jordan leaves A diagonal, so each row of B only has to be divided by its pivot.
        for (int a = 0; a < 3; a++) for (int s = 0; s < 8; s++) B[a, s] /= A[a, a];
        return true;
    }

    internal static ShellForces FitAt((Vec3 O, Vec3 Ex, Vec3 Ey, double[,] Coef) fit, Geometry.Vec3 at)
    {
        var d = at - fit.O;
        // The point's coordinates in the plane the fit was made in.
        double x = Vec3.Dot(d, fit.Ex);
        double y = Vec3.Dot(d, fit.Ey);
        var f = new double[8];
        for (int s = 0; s < 8; s++) f[s] = fit.Coef[0, s] + fit.Coef[1, s] * x + fit.Coef[2, s] * y;
        return new ShellForces(f[0], f[1], f[2], f[3], f[4], f[5], f[6], f[7]);
    }
}
