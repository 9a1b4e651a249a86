/*
 * Builds a frame model's stiffness once and solves load cases against it. Build numbers the
 * equations through a FrameLayout and forms each member's global stiffness. A first factorization
 * over the layout's Rot numbering records point springs in _springs; the full matrix with those
 * springs is then factored once and kept in _k. If that factorization fails, Build returns a
 * refusal describing the mechanism instead of a system. SolveCase lumps one case's loads to the
 * nodes, solves with the kept factor, refines with up to three residual corrections, and passes
 * the displacements to Result for member results, reactions and a balance ratio.
 */
using System.Diagnostics;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Analysis.Solver;

/// <summary>
///     Assembles and factors a frame model's stiffness once, then solves its load cases
///     against that factor. Each solution is refined with corrections that reuse the
///     factor that is already there.
/// </summary>
public sealed partial class FrameSystem
{
    /// <summary>
    /// Counts of beam elements, nodes and shells, fixed at construction. A stacked member index k
    /// below _nb is a beam, below _nb + _ns a shell, and otherwise a link.
    /// </summary>
    private readonly int _nb;
    private readonly int _nn;
    private readonly int _ns;

    /// <summary>
    /// Point springs keyed by node * 6 + dof, filled by the Rot factorization in Build. Diagonal,
    /// Multiply and the residual in SolveCase each add them, so they stay consistent with the kept
    /// factor.
    /// </summary>
    private readonly Dictionary<int, double> _springs = new();

    /// <summary>Every member's stiffness, stacked: beams, then shells, then links.</summary>
    private double[][] _globals = [];

    /// <summary>
    /// Beams plus shells plus links, which is the length of _globals and of the layout's DofsOf
    /// arrays.
    /// </summary>
    private readonly int _members;

    /// <summary>
    /// The factor kept by Build, assigned only when the full factorization succeeds.
    /// </summary>
    private ISymmetricFactor _k;

    /// <summary>Whether each node is used.</summary>
    public bool[] Used { get; private set; } = [];

    /// <summary>The solver-ready image: equation numbers indexed by <c>node * 6 + dof</c>.</summary>
    public int[] Eq { get; private set; } = [];

    /// <summary>Whether each degree of freedom is held, indexed by <c>node * 6 + dof</c>.</summary>
    public bool[] Held { get; private set; } = [];

    /// <summary>
    /// Private, so instances come only from Build, which fills the numbering, stiffness and factor.
    /// </summary>
    private FrameSystem(FrameProblem p)
    {
        P = p;
        _nn = p.Nodes.Count;
        _nb = p.Elements.Count;
        _ns = p.Shells.Count;
        _members = _nb + _ns + p.Links.Count;
    }

    /// <summary>The model.</summary>
    public FrameProblem P { get; }

    /// <summary>Free equations after removing supported points and relieved members.</summary>
    public int Neq { get; private set; }

    /// <summary>Matrix entries in the factor (profile or sparse non-zeros).</summary>
    public long Profile { get; private set; }

    /// <summary>The number of distinct nodes carrying a point spring.</summary>
    public int SpringNodes => _springs.Keys.Select(d => d / 6).Distinct().Count();

    /// <summary>
    /// Uses the same beam, shell, link order as _globals. With 3 beams and 2 shells, index 4 is
    /// shell 1 and index 5 is link 0.
    /// </summary>
    private int[] NodesOf(int k) => k < _nb
        ? [P.Elements[k].I, P.Elements[k].J]
        : k < _nb + _ns
            ? P.Shells[k - _nb].Nodes
            : P.Links[k - _nb - _ns].Nodes;

    /// <summary>The equation numbering of the factor actually built.</summary>
    public FrameLayout Layout { get; private set; } = null!;

    /// <summary>Numbers, assembles and factors the model, or reports why it cannot be solved.</summary>
    /// <remarks>
    ///     What is calculated: the equation numbers, the point springs standing in place of
    ///     the points that hold dofs, the stiffness of every member assembled into the
    ///     factor, whether the system is sound, and the reason if it is not. What is not:
    ///     the loads, whose vector depends on the case. So one system serves every case of
    ///     one static model.
    /// </remarks>
    public static (FrameSystem? K, FrameSolution? Refused) Build(FrameProblem p,
        FactorKind kind = FactorKind.Sparse, Stopwatch? sw = null, FrameLayout? layout = null, FactorStore store = null)
    {
        // The refusals report elapsed time from this watch, so a caller can pass one already
        // running to include earlier work.
        sw ??= Stopwatch.StartNew();
        var k = new FrameSystem(p);
        var nn = k._nn;

        // Each element and shell is prepared against the node list before its Global stiffness is
        // read below.
        foreach (var e in p.Elements)
            e.Prepare(p.Nodes);

        foreach (var s in p.Shells)
            s.Prepare(p.Nodes);

        var members = k._members;

        // A layout passed in is handed to FrameLayout.For, and the result is stored in Layout.
        var lay = k.Layout = FrameLayout.For(p, kind, layout);
        var used = lay.Used;
        var touching = lay.Touching;
        var touchingShells = lay.TouchingShells;
        var held = lay.Held;

        var numbering = lay.All;

        // Each entry is a row-major w-by-w matrix, with w equal to 6 times the member's node
        // count, as Assemble and Diagonal index it.
        var globals = new double[members][];
        for (var i = 0; i < k._nb; i++)
            globals[i] = p.Elements[i].Global();

        for (var i = 0; i < k._ns; i++)
            globals[k._nb + i] = p.Shells[i].Global();

        for (var i = 0; i < p.Links.Count; i++)
            globals[k._nb + k._ns + i] = p.Links[i].K;

        k.Used = used;
        k._globals = globals;
        k.Held = held;

        // Gives each node a stiffness scale: the largest beam value max(E·max(I22, I33), G·Jt)/L,
        // or shell plate value E·t³/(12(1−ν²)), among the members at the node. For E = 200000, t =
        // 0.1 and ν = 0.3 the shell value is 200/10.92 ≈ 18.3. Nodes with no beam or shell keep 0
        // and fall back to 1.0 below.
        var reference = new double[nn];
        foreach (var e in p.Elements)
        {
            var scale = Math.Max(e.E * Math.Max(e.I22, e.I33), e.G * e.Jt) / e.L;
            reference[e.I] = Math.Max(reference[e.I], scale);
            reference[e.J] = Math.Max(reference[e.J], scale);
        }

        foreach (var q in p.Shells)
        {
            var scale = q.E * q.Thickness * q.Thickness * q.Thickness / (12 * (1 - q.Nu * q.Nu));
            foreach (var c in q.Nodes)
                reference[c] = Math.Max(reference[c], scale);
        }

        var neq = numbering.Count;
        k.Neq = neq;
        var prof = lay.Profile;
        k.Profile = prof;
        // Refuses before any assembly once the layout's profile exceeds 400 million entries.
        if (prof > 400_000_000)
            return (null, new FrameSolution
            {
                Ok = false,
                Dofs = neq,
                Profile = prof,
                Refused = $"The model is too large for this solver: {neq} degrees of freedom, a profile of {prof:N0} entries.",
                SolveMs = sw.Elapsed.TotalMilliseconds
            });

        var rotNumbering = lay.Rot;
        var springs = k._springs;

        // For each equation j it is called on, the callback maps j through RotDofOfEq to a node *
        // 6 + dof key. It stores that node's reference scale, or 1.0, as a spring and returns the
        // same value to the factor. Only the springs outlive this factor.
        if (rotNumbering.Count > 0)
        {
            var sr = lay.RotStructure.Fresh(store);
            var sk = Assemble(sr, rotNumbering.DofsOf);
            sk.Factor(j =>
            {
                var d = lay.RotDofOfEq[j];
                return springs[d] = reference[d / 6] > 0 ? reference[d / 6] : 1.0;
            });
            if (store != null) sk.Release(store);
        }

        var eq = numbering.Eq;
        k.Eq = eq;
        // The springs go onto the diagonal at their equations. Factor(null) returns the failing
        // equation, or a negative value on success.
        var s2 = lay.Structure.Fresh(store);
        var a = Assemble(s2, numbering.DofsOf);
        foreach (var kv in springs)
            a.Add(eq[kv.Key], eq[kv.Key], kv.Value);
        var fail = a.Factor(null);
        if (fail >= 0)
        {
            // Eq maps node * 6 + dof to equation, so the first index holding fail gives the node
            // (fdof / 6) and the dof (fdof % 6).
            var fdof = Array.IndexOf(eq, fail);
            var node = fdof / 6;
            if (store != null)
                a.Release(store);

            // Reassembles the same matrix, this time factoring with a callback that returns the
            // failing node's scale. It then solves for a load of that size at the failing
            // equation, so v shows the displacement shape at that equation.
            var buckle = Assemble(lay.Structure.Fresh(store), numbering.DofsOf);
            foreach (var kvp in springs)
                buckle.Add(eq[kvp.Key], eq[kvp.Key], kvp.Value);
            var scale = reference[node] > 0 ? reference[node] : 1;
            buckle.Factor(_ => scale);
            var v = new double[neq];
            v[fail] = scale;
            buckle.Solve(v);
            if (store != null)
                buckle.Release(store);

            // Scores each used node by the length of its three translational components in v.
            var scores = new List<(int Node, double Value)>();
            for (var i = 0; i < nn; i++)
            {
                if (!used[i])
                    continue;
                double sum = 0;
                for (var c = 0; c < 3; c++)
                    if (eq[i * 6 + c] >= 0)
                        sum += v[eq[i * 6 + c]] * v[eq[i * 6 + c]];
                scores.Add((i, Math.Sqrt(sum)));
            }

            // Moving keeps nodes scoring at least half the top score, largest first, and at most
            // 20 of them. It is empty when every score is zero. For scores 4, 2.5 and 1 the cut is
            // 2, so two nodes are kept.
            var top = scores.Count > 0 ? scores.Max(m => m.Value) : 0;
            var moving = scores.Where(m => top > 0 && m.Value >= 0.5 * top).OrderByDescending(m => m.Value)
                .Select(m => m.Node).Take(20).ToList();

            return (null, new FrameSolution
            {
                Ok = false,
                Dofs = neq,
                Profile = prof,
                Springs = k.SpringNodes,
                Mechanism = new Mechanism(node, fdof % 6, touching[node].ToList())
                {
                    Moving = moving,
                    MovingElements = moving.SelectMany(n => touching[n]).Distinct().ToList(),
                    Shells = touchingShells[node].ToList(),
                    MovingShells = moving.SelectMany(n => touchingShells[n]).Distinct().ToList()
                },
                SolveMs = sw.Elapsed.TotalMilliseconds
            });
        }

        k._k = a;
        return (k, null);

        // Adds only the upper triangle, where the column equation is not below the row equation,
        // and only non-zero terms. Dofs with a negative equation number are skipped as rows and,
        // through that comparison, as columns.
        ISymmetricFactor Assemble(ISymmetricFactor target, int[][] dofsOf)
        {
            for (var member = 0; member < members; member++)
            {
                var dofs = dofsOf[member];
                var g = globals[member];
                var w = dofs.Length;
                for (var row = 0; row < w; row++)
                {
                    if (dofs[row] < 0)
                        continue;
                    for (var col = 0; col < w; col++)
                        if (dofs[col] >= dofs[row] && g[row * w + col] != 0)
                            target.Add(dofs[row], dofs[col], g[row * w + col]);
                }
            }

            return target;
        }
    }

    /// <summary>
    /// Hands the kept factor back to store.
    /// </summary>
    public void Retire(FactorStore store) { _k.Release(store); }

    /// <summary>
    ///     The diagonal of the factor's matrix. Finite for every load case whenever the
    ///     system is solvable, since the model was accepted as sound and an applied load
    ///     cannot open a zero pivot; so it needs no solve.
    /// </summary>
    public double[] Diagonal()
    {
        // Sums only each member's diagonal terms. Term k belongs to node ns[k / 6] and dof k % 6,
        // so for a two-node link, k = 7 falls on ns[1] at dof 1.
        var d = new double[Neq];
        for (var j = 0; j < _members; j++)
        {
            var ns = NodesOf(j);
            var kg = _globals[j];
            var n = 6 * ns.Length;
            for (var k = 0; k < n; k++)
            {
                var e = Eq[ns[k / 6] * 6 + k % 6];
                if (e >= 0)
                    d[e] += kg[k * n + k];
            }
        }

        foreach (var kv in _springs)
            d[Eq[kv.Key]] += kv.Value;

        return d;
    }

    /// <summary>
    ///     Spreads a solution indexed by equation onto <c>node * 6 + dof</c>; dofs without
    ///     an equation stay zero.
    /// </summary>
    public double[] ToGlobal(double[] byEq)
    {
        // The inverse of the gathering in SolveCase. Dofs that map to the same equation all
        // receive its value.
        var u = new double[_nn * 6];
        for (var d = 0; d < u.Length; d++)
            if (Eq[d] >= 0)
                u[d] = byEq[Eq[d]];

        return u;
    }

    /// <summary>Solve in place, each array indexed by equation.</summary>
    public void SolveInPlace(double[] b)
    {
        _k.Solve(b);
    }

    /// <summary>The stiffness matrix times a vector indexed by <c>node * 6 + dof</c>, springs
    ///     included.</summary>
    public double[] Multiply(double[] u)
    {
        // Adds each spring's force, its stiffness times u at the same node * 6 + dof, to the
        // members' internal forces.
        var a = Internal(u);
        foreach (var (d, kvp) in _springs)
            a[d] += kvp * u[d];
        return a;
    }

    /// <summary>
    ///     The load vector of one case, indexed by <c>node * 6 + dof</c>, with span and
    ///     surface loads lumped to the nodes.
    /// </summary>
    public double[] LoadVector(CaseLoads c)
        => Loads(c).F;

    /// <summary>
    /// Builds the full nodal vector F from nodal forces in slots 0–2, moments in slots 3–5, and
    /// lumped span and surface loads. Applied is cloned before any lumping, so it holds only the
    /// direct nodal forces and moments. The per-member arrays are kept for Internal and Result.
    /// </summary>
    private CaseVectors Loads(CaseLoads c)
    {
        var p = P;
        var nn = _nn;

        var loads = new List<LocalLoad>[p.Elements.Count];
        for (var i = 0; i < loads.Length; i++)
            loads[i] = [];
        foreach (var (e, span) in c.Span)
            loads[e].Add(p.Elements[e].ToLocal(span));

        var peq = new double[p.Elements.Count][];
        var pc = new double[p.Elements.Count][];
        var f = new double[nn * 6];
        foreach (var (n, v) in c.Nodal)
        {
            f[n * 6] += v.X;
            f[n * 6 + 1] += v.Y;
            f[n * 6 + 2] += v.Z;
        }

        foreach (var (n, v) in c.Moments)
        {
            f[n * 6 + 3] += v.X;
            f[n * 6 + 4] += v.Y;
            f[n * 6 + 5] += v.Z;
        }

        var applied = (double[])f.Clone();

        for (var i = 0; i < p.Elements.Count; i++)
        {
            var e = p.Elements[i];
            if (loads[i].Count == 0)
            {
                // Unloaded elements share the one Zero12 array.
                peq[i] = Zero12;
                pc[i] = Zero12;
                continue;
            }

            peq[i] = e.Equivalent(loads[i]);
            pc[i] = e.Condense(peq[i]);

            var nd = e.ToNodes(pc[i]);
            for (var k = 0; k < 6; k++)
            {
                f[e.I * 6 + k] += nd[k];
                f[e.J * 6 + k] += nd[6 + k];
            }
        }

        // Several surface entries on one shell are summed in place into the first array returned
        // for it. SumQ adds w times the shell's area into the resultant of the surface loads.
        var fq = new double[p.Shells.Count][];
        var sumQ = Vec3.Zero;
        foreach (var (i, w) in c.Surface)
        {
            var s = p.Shells[i];
            var q = s.Equivalent(w);
            var acc = fq[i];
            if (acc != null)
                for (var k = 0; k < q.Length; k++)
                    acc[k] += q[k];
            else
                fq[i] = q;
            sumQ += w * s.Area;
        }

        for (var i = 0; i < p.Shells.Count; i++)
        {
            var q = fq[i];
            if (q == null)
                continue;
            var ns = p.Shells[i].Nodes;
            // Each shell vector holds 6 values per node, in the order of the shell's Nodes.
            for (var n = 0; n < ns.Length; n++)
                for (var k = 0; k < 6; k++)
                    f[ns[n] * 6 + k] += q[6 * n + k];
        }

        return new CaseVectors(f, applied, loads, peq, pc, fq, sumQ);
    }

    public CaseResult SolveCase(CaseLoads c)
    {
        var v = Loads(c);
        var f = v.F;
        var applied = v.Applied;
        var nn = _nn;

        var eq = Eq;
        var neq = Neq;

        // Gathers F at the free equations. Dofs with no equation contribute nothing.
        var rhs = new double[neq];
        for (var i = 0; i < nn * 6; i++)
            if (eq[i] >= 0)
                rhs[eq[i]] = f[i];

        _k.Solve(rhs);

        var u = new double[nn * 6];
        for (var i = 0; i < nn * 6; i++)
            if (eq[i] >= 0)
                u[i] = rhs[eq[i]];

        // Each pass forms the residual: applied forces minus Internal's forces, which include the
        // case's member load arrays, minus spring forces. It solves that residual with the same
        // factor and adds the correction. Passes stop when the residual is at most 1e-15 of |F|,
        // or once it fails to halve. For example, a residual of 1e-6 is followed by one of 6e-7,
        // which is not below 5e-7, so the loop stops.
        var fNorm = Math.Sqrt(f.Sum(x => x * x));
        var prev = double.MaxValue;
        for (var it = 0; it < 3; it++)
        {
            var r = Internal(u, v.LocalLoads, v.Peq, v.Pc, v.Fq);
            var corr = new double[neq];
            double rn = 0;
            for (var i = 0; i < nn * 6; i++)
                if (eq[i] >= 0)
                {
                    var d = applied[i] - r[i] - (_springs.TryGetValue(i, out var s) ? s * u[i] : 0.0);
                    corr[eq[i]] = d;
                    rn += d * d;
                }

            rn = Math.Sqrt(rn);
            if (rn <= 1e-15 * fNorm || rn >= 0.5 * prev)
                break;

            prev = rn;
            _k.Solve(corr);
            for (var i = 0; i < nn * 6; i++)
                if (eq[i] >= 0)
                    u[i] += corr[eq[i]];
        }

        // The load total adds the case's own sum to the surface resultant.
        return Result(c.Id, u, v, c.Sum + v.SumQ);
    }

    /// <summary>
    ///     Given displacements, recover member results and reactions with no loads applied.
    /// </summary>
    public CaseResult FromDisplacements(string id, double[] u)
        => Result(id, u, new CaseVectors(new double[_nn * 6], new double[_nn * 6], null, null, null, null, Vec3.Zero),
            Vec3.Zero);

    private CaseResult Result(string id, double[] u, CaseVectors v, Vec3 sumF)
    {
        var (_, _, loads, _, _, _, _) = v;
        var p = P;
        var nn = _nn;
        var held = Held;
        var used = Used;

        var elements = new ElementResult[p.Elements.Count];
        var shells = new ShellResult[p.Shells.Count];
        var r = Internal(u, loads, v.Peq, v.Pc, v.Fq, (elements, shells));

        double[] reactions = null;
        bool[] onSpring = null;
        // For a grounded link, each row of its matrix is multiplied by the displacements of its
        // nodes to give that dof's link force. Dofs whose row has any non-zero term are marked
        // onSpring.
        foreach (var l in p.Links)
        {
            if (!l.Ground)
                continue;

            reactions ??= new double[nn * 6];
            onSpring ??= new bool[nn * 6];
            var kg = l.K;
            var ns = l.Nodes;
            var n = ns.Length;
            for (var i = 0; i < 6 * n; i++)
            {
                double s = 0;
                var used1 = false;
                for (var j = 0; j < 6 * n; j++)
                {
                    var kk = kg[i * (6 * n) + j];
                    if (kk != 0)
                    {
                        used1 = true;
                        s += kk * u[ns[j / 6] * 6 + j % 6];
                    }
                }

                if (used1)
                {
                    reactions[ns[i / 6] * 6 + i % 6] += s;
                    onSpring[ns[i / 6] * 6 + i % 6] = true;
                }
            }
        }

        var rcs = new Dictionary<int, double[]>();
        var sum = Vec3.Zero;
        // A node gets a reaction entry if any of its dofs is on a grounded link. A used node also
        // qualifies if any of its dofs is held, and an unused node if the problem marks it held.
        for (var n = 0; n < nn; n++)
        {
            if ((onSpring != null && Enumerable.Range(0, 6).Any(d => onSpring[n * 6 + d]))
                || (used[n] ? (Enumerable.Range(0, 6).Any(d => held[n * 6 + d])) : p.Held[n] != null))
            {
                var rt = new double[6];
                for (var d = 0; d < 6; d++)
                    if (held[n * 6 + d])
                        rt[d] = r[n * 6 + d] - (reactions != null ? reactions[n * 6 + d] : 0) -
                                v.Applied[n * 6 + d];
                    else if (onSpring != null && onSpring[n * 6 + d])
                        rt[d] = -reactions![n * 6 + d];

                // Unused nodes whose reactions are all zero are left out.
                if (used[n] || rt.Any(x => x != 0))
                {
                    rcs[n] = rt;
                    sum += new Vec3(rt[0], rt[1], rt[2]);
                }
            }
        }

        // Balance is |loads + reactions| divided by |loads|, or by 1 when the loads sum below
        // 1e-9. For loads (0, 0, −100) and reactions (0, 0, 99.9), it is 0.001.
        var fNormN = sumF.Length;
        var bal = (sumF + sum).Length / (fNormN > 1e-9 ? fNormN : 1.0);

        return new CaseResult
            { Id = id, U = u, Reactions = rcs, Elements = elements, Shells = shells, SumLoads = sumF, SumReactions = sum, Balance = bal };
    }

    /// <summary>The end forces of an element without span loads.</summary>
    private static readonly double[] Zero12 = new double[12];

    private sealed record CaseVectors(double[] F, double[] Applied, List<LocalLoad>[] LocalLoads, double[][] Peq,
        double[][] Pc, double[][] Fq, Vec3 SumQ);
}
