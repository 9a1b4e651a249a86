using Zensaren.Geometry;

namespace Zensaren.Analysis.Solver;

/// <summary>Global initial-sway imperfections as equivalent horizontal forces (EN 1993-1-1 §5.3.2), with the EN 1995-1-1 §5.2.1.2 inclination for timber columns.</summary>
public static class Imperfections
{
    /// <summary>phi0 — EN 1993-1-1 §5.3.2(3): the basic value 1/200.</summary>
    public const double Phi0 = 0.005;

    /// <summary>Plan distance within which columns stand on one line.</summary>
    public const double LineTolerance = 0.1;

    /// <summary>Distance across the direction within which lines belong to one row.</summary>
    public const double RowTolerance = 0.3;

    /// <summary>alpha_h: 2/sqrt(h), clamped to [2/3, 1]; 1 when there is no height.</summary>
    public static double AlphaH(double h) => h > 0 ? Math.Clamp(2 / Math.Sqrt(h), 2.0 / 3, 1) : 1;

    /// <summary>alpha_m: sqrt(0.5 (1 + 1/m)), with m at least 1.</summary>
    public static double AlphaM(int m) => Math.Sqrt(0.5 * (1 + 1.0 / Math.Max(1, m)));

    /// <summary>The inclination phi0 * alpha_h * alpha_m.</summary>
    public static double Phi(double h, int m) => Phi0 * AlphaH(h) * AlphaM(m);

    /// <summary>EN 1995-1-1 §5.2.1.2: the timber inclination — 1/200 up to five metres, reduced by sqrt(5/h) above.</summary>
    public static double PhiTimber(double h) => h <= 5 ? Phi0 : Phi0 * Math.Sqrt(5 / h);

    /// <summary>Every active element within 10° of vertical: element index, bottom node, top node, and the compression its axial force carries (0 unless compressed beyond numerical noise).</summary>
    public static List<(int Element, int L0, int LTop, double AxialTension)> Columns(FrameProblem p, double[] axial)
    {
        var cols = new List<(int, int, int, double)>();
        // Axial values within a billionth of the largest magnitude, floored at 1e-9, count as
        // zero; an empty array still gives that floor.
        var noise = 1e-9 * Math.Max(1.0, axial.Length == 0 ? 0 : axial.Max(Math.Abs));
        for (var k = 0; k < p.Elements.Count; k++)
        {
            var e = p.Elements[k];
            if (e.Inactive) continue;
            var a = p.Nodes[e.I] + e.OffI;
            var b = p.Nodes[e.J] + e.OffJ;
            var d = b - a;
            // Zero-length elements are skipped before the division; only a vertical share of at
            // least cos 10°, about 0.985, passes.
            if (d.Length < 1e-9 || Math.Abs(d.Z) / d.Length < Vertical) continue;
            // Compression is negative in axial; the stored value is its positive magnitude, so
            // tension and noise both give 0.
            var tension = axial[k] < -noise ? -axial[k] : 0.0;
            // The lower end always comes first, whichever end the element was drawn from.
            cols.Add(d.Z > 0 ? (k, e.I, e.J, tension) : (k, e.J, e.I, tension));
        }
        return cols;
    }

    /// <summary>The cosine of 10°: an element at least this close to vertical counts as a column.</summary>
    public static readonly double Vertical = Math.Cos(10 * Math.PI / 180);

    /// <summary>The sway directions, each with its case suffix.</summary>
    public static readonly (string Name, Vec3 Direction)[] Variants =
    [
        ("+X", new Vec3(1, 0, 0)),
        ("-X", new Vec3(-1, 0, 0)),
        ("+Y", new Vec3(0, 1, 0)),
        ("-Y", new Vec3(0, -1, 0))
    ];

    /// <summary>Groups the indices of <paramref name="values"/> in ascending order of value, starting a new group wherever the step from the previous value exceeds <paramref name="tol"/>.</summary>
    private static List<List<int>> Cluster(IReadOnlyList<double> values, double tol)
    {
        var order = Enumerable.Range(0, values.Count).OrderBy(i => values[i]).ToList();
        var clusters = new List<List<int>>();
        foreach (var i in order)
            if (clusters.Count > 0 && values[i] - values[clusters[^1][^1]] <= tol) clusters[^1].Add(i);
            else clusters.Add([i]);
        return clusters;
    }

    /// <summary>One direction's imperfection case. h spans all columns. Compressed columns are grouped into lines by plan position, each line's N being its largest column compression; lines are clustered into rows across the direction, and a row's m counts its lines carrying at least half the row's mean N. Each column gets phi (or the timber value) and the force phi*N at its top, reversed at its bottom. Force sums the loads along the direction at nodes not held in it.</summary>
    public static ImperfectionSet Of(FrameProblem p, double[] axial, Vec3 direction, string id)
    {
        var cols = Columns(p, axial);
        var loads = new CaseLoads(id);
        // h is measured over every column, compressed or not, before the filter below, so it does
        // not shrink when some columns carry no load.
        var h = cols.Count == 0 ? 0.0 : cols.Max(c => p.Nodes[c.LTop].Z) - cols.Min(c => p.Nodes[c.L0].Z);
        cols = cols.Where(c => c.AxialTension > 0).ToList();
        if (cols.Count == 0) return new ImperfectionSet(direction, h, AlphaH(h), [], [], loads, 0);
        var alphaH = AlphaH(h);

        var lines = new List<List<int>>();
        var positions = new List<Vec2>();
        for (var l = 0; l < cols.Count; l++)
        {
            var at = ((p.Nodes[cols[l].L0] + p.Nodes[cols[l].LTop]) * 0.5).Xy;
            // Each column joins the first existing line within tolerance of its midpoint, so the
            // order of columns can decide a borderline grouping.
            var n = positions.FindIndex(c => (c - at).Length <= LineTolerance);
            if (n < 0)
            {
                lines.Add([l]);
                positions.Add(at);
            }
            else lines[n].Add(l);
        }

        var lineN = lines.Select(l => l.Max(i => cols[i].AxialTension)).ToList();
        // Rows are clustered on the coordinate across the sway: Y for X directions, X for Y
        // directions.
        var across = positions.Select(c => Math.Abs(direction.X) >= Math.Abs(direction.Y) ? c.Y : c.X).ToList();
        var rows = new List<ImperfectionRow>();
        var phiOf = new Dictionary<int, double>();
        foreach (var row in Cluster(across, RowTolerance))
        {
            var mean = row.Average(l => lineN[l]);
            // The 1e-9 slack keeps a line exactly at half the mean counted; for example N of 100,
            // 100 and 40 gives a mean of 80, so m is 2.
            var m = Math.Max(1, row.Count(l => lineN[l] >= 0.5 * mean - 1e-9));
            var phi = Phi(h, m);
            rows.Add(new ImperfectionRow(row.Count, m, phi));
            // Timber columns ignore the row's m; a later row never overwrites an element, since
            // each column belongs to one line only.
            foreach (var y in row) foreach (var li in lines[y]) phiOf[cols[li].Element] = p.Elements[cols[li].Element].Material == "timber" ? PhiTimber(h) : phi;
        }

        foreach (var c in cols)
        {
            var f = direction * (phiOf[c.Element] * c.AxialTension);
            // phi*N at the column top, balanced by the reverse force at its bottom.
            loads.AddNodal(c.LTop, f);
            loads.AddNodal(c.L0, -f);
        }

        var dof = Math.Abs(direction.X) >= Math.Abs(direction.Y) ? 0 : 1;
        // Nodes restrained in the sway's DOF are left out, so Force is the sway load the frame
        // actually has to carry.
        var force = loads.Nodal.Where(x => !(p.Held[x.Key] is { } held && held[dof])).Sum(x => Vec3.Dot(x.Value, direction));
        var top = cols.MaxBy(c => phiOf[c.Element]);
        var tops = p.Elements[top.Element].Material;
        return new ImperfectionSet(direction, h, alphaH, rows, phiOf, loads, force)
        {
            Governing = (phiOf[top.Element],
                tops == "timber" ? 0 : rows.First(r => Math.Abs(r.Phi - phiOf[top.Element]) < 1e-15).M),
            Timber = cols.Any(c => p.Elements[c.Element].Material == "timber")
        };
    }
}
