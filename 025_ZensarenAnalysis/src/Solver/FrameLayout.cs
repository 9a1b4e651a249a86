using Zensaren.Geometry;

namespace Zensaren.Analysis.Solver;

/// <summary>
/// What a model costs to number before a single number is loaded.
///
/// None of the following depends on the loads. It is all fixed by the model's
/// connectivity and supports:
/// - which degrees of freedom the model has at all;
/// - which of them fastenings pin;
/// - the order in which to number them, a reverse Cuthill–McKee ordering of the joints.
///
/// So it is computed once, together with the storage structure of the factor. That
/// structure is built for every degree of freedom, and for the rotations at joints that no
/// shell touches. It is then reused by every solve whose model still <see cref="Fits"/>.
///
/// It keeps its own copy of the bar, shell and link connectivity, and <see cref="Fits"/>
/// checks a model against that copy.
/// </summary>
public sealed class FrameLayout
{
    /// <summary>
    /// Bar ends are kept flat as pairs, so bar k runs from _bars[2k] to _bars[2k + 1], and the
    /// number of bars is half the length.
    /// </summary>
    readonly int[] _bars;
    readonly int[][] _shells, _links;
    readonly int _members;

    internal Numbering All {  get; }
    internal Numbering Rot {  get; }
    internal int[] RotDofOfEq {  get; } = [];
    internal ISymmetricFactor Structure {  get; }
    internal ISymmetricFactor RotStructure {  get; }

    /// <summary>The kind of storage the two numberings belong to — see <see cref="Fits"/>.</summary>
    public FactorKind Kind {  get; }
    /// <summary>How many joints the model has.</summary>
    public int Nodes {  get; }

    /// <summary>
    /// The size of the factor for every degree of freedom. For skyline storage this is the
    /// skyline profile; otherwise it is the number of entries the sparse factor stores.
    /// </summary>
    public long Profile {  get; }

    /// <summary>Whether each joint carries an equation at all.</summary>
    public bool[] Used {  get; }
    /// <summary>
    /// Whether each of the six degrees of freedom at each joint is held. A freedom is held
    /// when fastenings pin it, and all six are held at a joint that carries no equation.
    /// </summary>
    public bool[] Held {  get; }
    /// <summary>The bars touching each joint.</summary>
    internal List<int>[] Touching {  get; } = [];
    /// <summary>The shells touching each joint.</summary>
    internal List<int>[] TouchingShells {  get; } = [];

    FrameLayout(FrameProblem p, FactorKind kind)
    {
        Kind = kind;

        // Held is indexed as node × 6 + freedom throughout, so every per-freedom array here is six
        // times the joint count.
        int nn = Nodes = p.Nodes.Count;
        _bars = new int[2 * p.Elements.Count];
        for (int k = 0; k < p.Elements.Count; k++)
        {
            var (i, j) = (p.Elements[k].I, p.Elements[k].J);
            (_bars[2 * k], _bars[2 * k + 1]) = (i, j);
        }
        // The node lists are cloned so that later edits to the model's shells or links show up as
        // a mismatch in Fits, instead of silently changing this copy.
        _shells = [.. p.Shells.Select(s => (int[]) s.Nodes.Clone())];
        _links = [.. p.Links.Select(l => (int[]) l.Nodes.Clone())];
        // Members are counted bars first, then shells, then links, and NodesOf and DofsOf follow
        // the same order.
        _members = p.Elements.Count + _shells.Length + _links.Length;

        var used = new bool[nn];
        var adj = Enumerable.Range(0, nn).Select(_ => new List<int>()).ToArray();
        var touch = Enumerable.Range(0, nn).Select(_ => new List<int>()).ToArray();
        for (int k = 0; k < p.Elements.Count; k++)
        {
            int i = _bars[2 * k], j = _bars[2 * k + 1];
            used[i] = used[j] = true;
            touch[i].Add(k);
            touch[j].Add(k);
            // A bar whose two ends are the same joint still marks that joint used, but it adds no
            // self-edge to the ordering graph.
            if (i != j)
            {
                adj[i].Add(j);
                adj[j].Add(i);
            }
        }

        var touchingShells = Enumerable.Range(0, nn).Select(_ => new List<int>()).ToArray();
        for (int k = 0; k < _shells.Length; k++)
        {
            var s = _shells[k];
            foreach (var g in s)
            {
                used[g] = true;
                touchingShells[g].Add(k);
                // Every pair of joints in one shell or link becomes adjacent, so a four-joint
                // shell adds twelve directed edges. Duplicates are removed before ordering.
                foreach (var h in s)
                {
                    if (g != h)
                    {
                        adj[g].Add(h);
                    }
                }
            }
        }

        foreach (var k in _links)
        {
            foreach (var g in k)
            {
                used[g] = true;
                foreach (var h in k)
                {
                    if (g != h)
                    {
                        adj[g].Add(h);
                    }
                }
            }
        }

        Used = used;
        Touching = touch;
        TouchingShells = touchingShells;

        var held = new bool[nn * 6];
        for (int n = 0; n < nn; n++)
        {
            // A joint that no member touches would give a singular row, so all six of its freedoms
            // are held and none of them gets an equation.
            if (!used[n])
            {
                for (int d = 0; d < 6; d++)
                {
                    held[n * 6 + d] = true;
                }
                continue;
            }

            // A null entry leaves all six freedoms free. Otherwise the array is read at indices 0
            // to 5 and must hold at least six entries.
            bool[]? h = p.Held[n];
            if (h is not null)
            {
                for (int d = 0; d < 6; d++)
                {
                    held[n * 6 + d] = h[d];
                }
            }
        }
        Held = held;

        // The ordering is called on every joint, including unused ones. Their freedoms are all
        // held, so they never take a number.
        int[]? order = Rcm.Order(nn, [.. adj.Select(a => (IReadOnlyList<int>) a.Distinct().ToList())]);

        var x = All = Number((_, _) => true);
        var f = Structure = Structures(x);
        Profile = kind == FactorKind.Skyline ? x.Profile : f.Stored;
        // Above this size the rotation-only numbering is skipped, leaving Rot and RotStructure
        // unset and RotDofOfEq empty.
        if (Profile > 400_000_000L)
        {
            return;
        }

        // Only rotations (freedoms 3 to 5) at joints that no shell touches are numbered here. This
        // is the second, smaller system.
        x = Rot = Number((n, d) => d >= 3 && touchingShells[n].Count == 0);
        if (x.Count == 0)
        {
            return;
        }

        // This inverts Eq for the rotation numbering, mapping each equation back to its node × 6 +
        // freedom index.
        RotDofOfEq = new int[x.Count];
        for (int k = 0; k < nn * 6; k++)
        {
            if (x.Eq[k] >= 0)
            {
                RotDofOfEq[x.Eq[k]] = k;
            }
        }

        RotStructure = Structures(x);
        return;

        Numbering Number(Func<int, int, bool> takes)
        {
            var eq = new int[nn * 6];
            Array.Fill(eq, -1);
            int count = 0;
            // Equations follow the joint order from the ordering, and within a joint they follow
            // freedom order. Held freedoms get −1.
            foreach (int n in order!)
            {
                for (int d = 0; d < 6; d++)
                {
                    if (!held[n * 6 + d] && takes(n, d))
                    {
                        eq[n * 6 + d] = count++;
                    }
                }
            }

            // first[k] starts at k, so an equation that shares no member with a lower one has a
            // skyline height of one.
            var first = new int[count];
            for (int k = 0; k < count; k++)
            {
                first[k] = k;
            }

            var dofs = new int[_members][];
            for (int k = 0; k < _members; k++)
            {
                int[] nodes = NodesOf(k);
                var d = new int[6 * nodes.Length];
                for (int i = 0; i < nodes.Length; i++)
                {
                    for (int s = 0; s < 6; s++)
                    {
                        d[6 * i + s] = eq[nodes[i] * 6 + s];
                    }
                }
                dofs[k] = d;

                // f is the lowest equation in this member, and every equation of the member can
                // reach back to it. A member with no free freedom leaves f at int.MaxValue, and
                // nothing is lowered.
                int f = int.MaxValue;
                foreach (int e in d)
                {
                    if (e >= 0 && e < f)
                    {
                        f = e;
                    }
                }
                foreach (int i in d)
                {
                    if (i >= 0 && f < first[i])
                    {
                        first[i] = f;
                    }
                }
            }

            // Each column stores the diagonal entry down to its first coupled row. For example,
            // first = [0, 0, 1] gives 1 + 2 + 2 = 5 entries.
            long profile = 0;
            for (int k = 0; k < count; k++)
            {
                profile += k - first[k] + 1;
            }

            return new Numbering(eq, count, first, dofs, profile);
        }

        ISymmetricFactor Structures(Numbering x)
        {
            if (kind == FactorKind.Skyline)
            {
                return new Skyline(x.First);
            }

            // The sparse factor is given the joint of each equation, found as the Eq index divided
            // by 6.
            int[] nodeOf = new int[x.Count];
            for (int k = 0; k < x.Eq.Length; k++)
            {
                if (x.Eq[k] >= 0)
                {
                    nodeOf[x.Eq[k]] = k / 6;
                }
            }
            return new SparseCholesky(x.Count, x.DofsOf, nodeOf);
        }
    }

    // The joints of member k, counted bars first, then shells, then links.
    int[] NodesOf(int k)
    {
        int bars = _bars.Length / 2;
        return k < bars ? [_bars[2 * k], _bars[2 * k + 1]]
            : k < bars + _shells.Length ? _shells[k - bars]
            : _links[k - bars - _shells.Length];
    }

    /// <summary>
    /// Whether this numbering is still what <paramref name="p"/> would give. That means the
    /// same kind of storage, the same members between the same joints, and the same
    /// fastenings.
    /// </summary>
    public bool Fits(FrameProblem p, FactorKind kind)
    {
        // These checks cover counts and storage kind only. Joint coordinates are never compared,
        // so a model whose joints moved still fits.
        if (kind != Kind || p.Nodes.Count != Nodes || 2 * p.Elements.Count != _bars.Length
            || p.Shells.Count != _shells.Length || p.Links.Count != _links.Length)
        {
            return false;
        }

        for (int k = 0; k < p.Elements.Count; k++)
        {
            if (p.Elements[k].I != _bars[2 * k] || p.Elements[k].J != _bars[2 * k + 1])
            {
                return false;
            }
        }

        for (int k = 0; k < _shells.Length; k++)
        {
            if (!Same(p.Shells[k].Nodes, _shells[k]))
            {
                return false;
            }
        }

        for (int k = 0; k < _links.Length; k++)
        {
            if (!Same(p.Links[k].Nodes, _links[k]))
            {
                return false;
            }
        }

        // Unused joints are skipped, because their stored Held is forced to all true whatever the
        // model says.
        for (int n = 0; n < Nodes; n++)
        {
            if (!Used[n])
            {
                continue;
            }

            bool[]? h = p.Held[n];
            for (int d = 0; d < 6; d++)
            {
                // A null held array counts as all free, matching how the constructor read it.
                if ((h is not null && h[d]) != Held[n * 6 + d])
                {
                    return false;
                }
            }
        }

        return true;

        static bool Same(int[] a, int[] b)
        {
            if (a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// The numbering to install. <paramref name="hint"/> is used when it still fits.
    /// Otherwise the numbering comes from the model's own <see cref="FrameProblem.Layouts"/>.
    /// A fresh one is always made while <see cref="FemReuse"/> is off.
    /// </summary>
    public static FrameLayout For(FrameProblem p, FactorKind kind, FrameLayout? hint = null)
    {
        if (FemReuse.Off)
        {
            return Make(p, kind);
        }

        // A hint is tried first, so the lock and scan in Layouts are avoided when the caller
        // already holds a matching layout.
        return hint is not null && hint.Fits(p, kind) ? hint : p.Layouts.For(p, kind);
    }

    /// <summary>Always a fresh numbering, never the cached one — builds one for caching.</summary>
    internal static FrameLayout Make(FrameProblem p, FactorKind kind) => new(p, kind);

    /// <summary>A model's numbering: where each degree of freedom landed, and the order in which to fill rows.</summary>
    internal sealed record Numbering
        (int[] Eq, int Count, int[] First, int[][] DofsOf, long Profile);
}
