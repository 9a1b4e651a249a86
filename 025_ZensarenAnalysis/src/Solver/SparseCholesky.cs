using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Zensaren.Analysis.Solver;

/// <summary>A sparse symmetric positive-definite matrix, factored by the Cholesky
/// decomposition $\mathbf K=\mathbf L\mathbf L^{\mathsf T}$ (eq. 4.1.2) and applied
/// repeatedly.
///
/// <para><b>Two phases.</b> Declaring the non-zero structure fixes the elimination
/// order, the elimination tree, the supernodes and the storage layout — all before a
/// value is read.  The numeric pass (§4.2) overwrites the values of $\mathbf K$ added
/// with <see cref="Add"/> by the factor.</para>
///
/// <para><b>The panel.</b> The permuted columns are partitioned into supernodes (§4.1):
/// groups of consecutive columns whose patterns nest.  For a supernode $s$ spanning the
/// columns $J_s$, its rows are first the columns $J_s$ themselves and then its
/// <i>update rows $R_s$</i> below the supernode, held ascending; the <i>panel</i> is the
/// row-major array of the $(|J_s|+|R_s|)\times|J_s|$ block:</para>
/// <code>
///            panel(s)
///   columns  j0 … j0+c−1
///          ┌──────────┐
///          │ L_JJ     │       value(row r, col c) = panel(s)[r·|J_s| + c]
///          ├──────────┤
///          │ L_RJ     │       c = column within the supernode
///          └──────────┘
/// </code>
///
/// <para><b>Copies.</b> <see cref="Fresh()"/> gives a factor that shares the
/// <i>symbolic</i> data (ordering, tree, panel shapes) and has value arrays of its
/// own.</para>
///
/// <para><b>Parallelism.</b> A supernode's panel is updated, and its rows below the
/// diagonal block solved, in row bands on several threads once the work is large
/// enough.</para></summary>
public sealed class SparseCholesky : ISymmetricFactor
{
    /// <summary>A pivot must exceed this times the diagonal it belongs to (§4.2).</summary>
    public const double PivotTolerance = 1e-11;

    readonly int _n;

    /// <summary><c>_perm[k]</c> is the node eliminated <c>k</c>-th; <c>_iperm</c> its
    /// inverse.</summary>
    readonly int[] _perm, _iperm;

    readonly int _ns;

    /// <summary>Supernode <c>s</c> consists of the columns <c>_first[s] … _first[s+1] −
    /// 1</c>.</summary>
    readonly int[] _first;

    /// <summary>The rows of each supernode's panel, ascending: its own columns, then its
    /// update rows.  They are the pivot rows of the remaining submatrix as well, so this
    /// one array serves both the factorization and the solves.</summary>
    readonly int[][] _rows;

    /// <summary>The supernode to which each permuted column belongs.</summary>
    readonly int[] _of;

    /// <summary>The panels' values, one array per supernode.  <c>null</c> until first
    /// needed, and again once given up with <see cref="Release"/>.</summary>
    double[][]? _val;

    /// <summary>Set once the values have been given up, so that using the factor then
    /// fails in a place that says so rather than because the reference was cleared.</summary>
    bool _released;

    /// <summary>The number of stored entries of the factor — for the summary only.</summary>
    readonly long _stored;

    /// <summary>The work below which a supernode's panel is computed by one
    /// thread.  A larger one only loses the parallelism; a smaller one sends every small
    /// panel through <c>Parallel.For</c>.</summary>
    private const double ParallelWork = 4e6;
    /// <summary>The operation count of the numeric factorization (eq. 4.2.3): for every
    /// column of each supernode, $r^2+r$ with $r$ the panel rows below that column.</summary>
    public double Flops { get; }

    /// <inheritdoc />
    public int Size => _n;

    /// <summary>The stored entries of $\mathbf L$, counting each diagonal entry of a
    /// panel.</summary>
    public long Stored => _stored;

    /// <summary>The supernodes the factorization treats each as a block — several
    /// columns whose structures nest into one panel, eliminated by one dense
    /// factorization (§4.1, §5.8).  For the summary only.</summary>
    public int Supernodes => _ns;

    /// <inheritdoc />
    public string Ordering { get; } = "";

    /// <summary>The structure of <paramref name="cliques"/> — the sparsity of the problem
    /// (§3.4, §4.1) — to be factored later many times.  Nodes listed together in a clique
    /// are <i>adjacent</i>.  Nodes sharing an id in <paramref name="groupOf"/> are
    /// eliminated together and consecutively.</summary>
    public SparseCholesky(int n, IReadOnlyList<int[]> cliques, int[]? groupOf = null)
    {
        _n = n;

        // The nodes eliminated as one (§5.8): each group becomes one node of the
        // elimination graph, and its members are numbered consecutively.
        var groupId = new int[n];
        var groups = 0;
        if (groupOf == null)
        {
            for (var i = 0; i < n; i++) groupId[i] = i;
            groups = n;
        }
        else
        {
            // Ids need not be dense or handed in any order: the groups are numbered by
            // first occurrence, so they come out dense whatever they were called.
            var id = new Dictionary<int, int>();
            for (var i = 0; i < n; i++)
            {
                if (!id.TryGetValue(groupOf[i], out var g))
                    id[groupOf[i]] = g = groups++;
                groupId[i] = g;
            }
        }

        // CSR of the nodes of each group.
        var groupLo = new int[groups + 1];
        foreach (var g in groupId) groupLo[g + 1]++;
        for (var g = 0; g < groups; g++) groupLo[g + 1] += groupLo[g];
        var groupNodes = new int[n];
        var fill = (int[])groupLo.Clone();
        for (var i = 0; i < n; i++)
            groupNodes[fill[groupId[i]]++] = i;

        // The elimination structure: two groups are adjacent when a clique holds nodes
        // of both.
        var adj = new SortedSet<int>[groups];
        for (var g = 0; g < groups; g++) adj[g] = new SortedSet<int>();
        var cell = new List<int>();
        foreach (var clique in cliques)
        {
            cell.Clear();
            foreach (var node in clique)
                if (node >= 0) cell.Add(groupId[node]);
            if (cell.Count < 2) continue;
            foreach (var a in cell)
                foreach (var b in cell)
                    if (a != b) adj[a].Add(b);
        }
        var adjacency = new int[groups][];
        for (var a = 0; a < groups; a++) adjacency[a] = adj[a].ToArray();

        var size = new int[groups];
        for (var g = 0; g < groups; g++) size[g] = groupLo[g + 1] - groupLo[g];

        // Minimum degree, replaced by nested dissection on larger problems when that
        // promises less work (eq. 4.2.3).
        var order = MinimumDegree.Order(groups, adjacency);
        Ordering = "minimum degree";
        if (groups > 200)
        {
            var nd = NestedDissection.Order(groups, adjacency);
            // Nested dissection replaces minimum degree only when its estimated work is strictly
            // lower, and it is tried only above 200 groups.
            if (Work(nd, adjacency, size) < Work(order, adjacency, size))
            {
                order = nd;
                Ordering = "nested dissection";
            }
        }
        var iperm = new int[groups];
        for (var k = 0; k < groups; k++)
            iperm[order[k]] = k;

        // ── The elimination tree, postordered (§4.1) ───────────────────────────
        var tree = Tree(order, iperm, adjacency);
        var post = Postorder(tree);
        var postOf = new int[groups];
        for (var k = 0; k < groups; k++) postOf[post[k]] = k;

        var orderP = new int[groups];
        var treeP = new int[groups];   // −1 for a root
        for (var k = 0; k < groups; k++)
        {
            orderP[k] = order[post[k]];
            var pr = tree[post[k]];
            // Parent links are renumbered into postorder positions. A postorder keeps each subtree
            // contiguous, which supernode detection needs because it compares c with c − 1.
            treeP[k] = pr < 0 ? -1 : postOf[pr];
        }
        var posP = new int[groups];    // the postordered position of each group
        for (var k = 0; k < groups; k++) posP[orderP[k]] = k;

        // ── Column counts of L, and supernode detection ────────────────────────
        // count[c]      = the rows of column c below its diagonal, in groups
        // childCount[c] = the children of c in the elimination tree
        // c joins the supernode of c − 1 when c − 1 is its only child and the structure
        // of c − 1 is that of c with c − 1 added (§5.8).
        var count = new int[groups];
        var mark = new int[groups];
        Array.Fill(mark, -1);
        for (var j = 0; j < groups; j++)
        {
            mark[j] = j;
            foreach (var a in adjacency[orderP[j]])
            {
                var i = posP[a];
                if (i >= j) continue;
                // Walks up the elimination tree from i until it meets a node already marked for
                // row j; each node visited gains row j in its column. Marking stops the walk
                // repeating work when several neighbours of j share ancestors.
                for (; mark[i] != j; i = treeP[i])
                {
                    count[i]++;
                    mark[i] = j;
                }
            }
        }
        var childCount = new int[groups];
        foreach (var pr in treeP)
            if (pr >= 0) childCount[pr]++;
        var nsOf = new int[groups];
        var starts = new List<int>();
        for (var c = 0; c < groups; c++)
        {
            // c starts a new supernode unless it can extend the one at c − 1: c − 1 must be its
            // only child and column c − 1 must have exactly one more row than c. Sharing a
            // supernode lets both columns live in one dense panel with the same update rows.
            if (!(c > 0 && treeP[c - 1] == c && count[c - 1] == count[c] + 1 && childCount[c] == 1))
                starts.Add(c);
            nsOf[c] = starts.Count - 1;
        }
        _ns = starts.Count;
        starts.Add(groups);

        // The scalar numbering: the nodes of each group in turn, in the postorder.
        _perm = new int[n];
        _iperm = new int[n];
        var start = new int[groups + 1];
        var next = 0;
        for (var k = 0; k < groups; k++)
        {
            start[k] = next;
            var grp = orderP[k];
            for (var q = groupLo[grp]; q < groupLo[grp + 1]; q++)
            {
                _perm[next] = groupNodes[q];
                _iperm[groupNodes[q]] = next;
                next++;
            }
        }
        start[groups] = next;

        _first = new int[_ns + 1];
        _rows = new int[_ns][];
        _of = new int[n];

        // The supernode tree: a supernode's parent holds the parent of its last column.
        var below = new int[_ns][];
        var children = new List<int>[_ns];
        for (var s = 0; s < _ns; s++) children[s] = new List<int>();
        for (var s = 0; s < _ns; s++)
        {
            var last = starts[s + 1] - 1;
            var parent = treeP[last] < 0 ? -1 : nsOf[treeP[last]];
            if (parent >= 0) children[parent].Add(s);
        }

        // The update rows of each supernode: those of its own columns, and those its
        // children pass on above it (§4.1).
        Array.Fill(mark, -1);
        var out_ = new List<int>();
        var st = 0L;                       // the stored entries of the panels
        var flops = 0.0;                   // eq. 4.2.3
        for (var s = 0; s < _ns; s++)
        {
            var j0 = starts[s];
            var end = starts[s + 1] - 1;
            out_.Clear();
            for (var c = j0; c <= end; c++)
            {
                out_.Add(c);
                mark[c] = s;
            }
            var tEnd = out_.Count;
            for (var c = j0; c <= end; c++)
                foreach (var a in adjacency[orderP[c]])
                {
                    var p = posP[a];
                    // Only rows past the supernode's last column are collected. mark[p] == s
                    // removes duplicates that reach p through several columns or children.
                    if (p > end && mark[p] != s)
                    {
                        mark[p] = s;
                        out_.Add(p);
                    }
                }
            foreach (var child in children[s])
                foreach (var p in below[child])
                    if (p > end && mark[p] != s)
                    {
                        mark[p] = s;
                        out_.Add(p);
                    }
            // Only the update rows are sorted. The first tEnd entries are the supernode's own
            // columns, which are already ascending and all smaller.
            out_.Sort(tEnd, out_.Count - tEnd, null);
            below[s] = out_.Skip(tEnd).ToArray();
            // A child's update rows have been merged into its parent, so they are dropped to free
            // memory. Each child has exactly one parent, so nothing reads them again.
            foreach (var child in children[s]) below[child] = Array.Empty<int>();

            // the scalar rows of the panel: the supernode's own columns, then its update
            // rows, each group expanded into its nodes
            var list = new List<int>();
            foreach (var grp in out_)
                for (var q = start[grp]; q < start[grp + 1]; q++)
                    list.Add(q);
            _rows[s] = list.ToArray();
            _first[s] = start[j0];
            var t = start[end + 1] - start[j0];
            for (var c = start[j0]; c < start[end + 1]; c++)
                _of[c] = s;
            st += (long)list.Count * t;
            for (var k = 0; k < t; k++)
            {
                var rem = (double)(list.Count - k - 1);
                flops += rem * rem + rem;
            }
        }
        _first[_ns] = n;
        _stored = st;
        Flops = flops;
    }

    /// <summary>A copy of <paramref name="s"/> sharing its symbolic data, with no values
    /// of its own yet.</summary>
    SparseCholesky(SparseCholesky s)
    {
        _n = s._n; _perm = s._perm; _iperm = s._iperm;
        _ns = s._ns; _first = s._first; _rows = s._rows; _of = s._of; _stored = s._stored;
        Flops = s.Flops; Ordering = s.Ordering;
    }

    /// <inheritdoc />
    public ISymmetricFactor Fresh() => new SparseCholesky(this);

    /// <summary>As <see cref="Fresh()"/>, but with the value arrays taken from
    /// <paramref name="store"/> when it holds a set of this shape, cleared for the new
    /// factorization; otherwise they are allocated on first use.</summary>
    public ISymmetricFactor Fresh(FactorStore? store)
    {
        var copy = new SparseCholesky(this);
        // A pooled set is reused only when store matches this shape. Stale values are cleared,
        // because Add accumulates into them.
        if (store?.Take(_rows) is double[][] val)
        {
            foreach (var v in val) Array.Clear(v);
            copy._val = val;
        }
        return copy;
    }

    /// <inheritdoc />
    public void Release(FactorStore store)
    {
        var val = _val;
        _val = null;
        // _released is set before the arrays are handed back, so any later Values() call throws
        // instead of reallocating over storage another factor may own.
        _released = true;
        if (val is not null)
            store.Put(_rows, val);
    }

    /// <summary>The elimination tree for a given elimination order (§4.1), by path
    /// compression through the ancestors found so far.</summary>
    static int[] Tree(int[] order, int[] pos, int[][] adj)
    {
        int n = order.Length;
        var parent = new int[n];
        var anc = new int[n];
        Array.Fill(parent, -1);
        Array.Fill(anc, -1);
        for (var k = 0; k < n; k++)
            foreach (var a in adj[order[k]])
            {
                var i = pos[a];
                if (i >= k) continue;
                // the root of the subtree found so far that holds i (§4.1)
                while (anc[i] != -1 && anc[i] != k)
                {
                    var next = anc[i];
                    anc[i] = k;
                    i = next;
                }
                // The subtree was already joined to k through another neighbour, so its parent is
                // already set.
                if (anc[i] == k) continue;
                anc[i] = k;
                parent[i] = k;
            }
        return parent;
    }

    /// <summary>An estimate of the cost of the factorization (eq. 4.2.3) under the given
    /// elimination order, without analysing the factor.</summary>
    static double Work(int[] order, int[][] adj, int[] size)
    {
        int n = order.Length;
        var pos = new int[n];
        for (var k = 0; k < n; k++) pos[order[k]] = k;
        var parent = Tree(order, pos, adj);
        // front[k] is the weight of struct(L_.k) \ {k}
        var front = new long[n];
        var mark = new int[n];
        Array.Fill(mark, -1);
        for (var k = 0; k < n; k++)
        {
            mark[k] = k;
            var s = size[order[k]];
            foreach (var a in adj[order[k]])
            {
                var i = pos[a];
                if (i >= k) continue;
                for (; mark[i] != k; i = parent[i])
                {
                    front[i] += s;
                    mark[i] = k;
                }
            }
        }
        var work = 0.0;
        for (var k = 0; k < n; k++)
        {
            var t = (double)size[order[k]];
            // Weights are group sizes, so this counts scalar rows. t·est² approximates the dense
            // work for the group's t columns.
            var est = front[k] + t;     // |struct(L_.k)|, diagonal included
            work += t * est * est;      // eq. 4.2.3
        }
        return work;
    }

    /// <summary>A post-order of a tree given by parent links (§4.1).</summary>
    static int[] Postorder(int[] parent)
    {
        int n = parent.Length;
        var head = new int[n];
        var next = new int[n];
        Array.Fill(head, -1);
        // Children are pushed in descending order, so each list comes out ascending and children
        // are visited in ascending index order.
        for (var c = n - 1; c >= 0; c--)
            if (parent[c] >= 0)
            {
                next[c] = head[parent[c]];
                head[parent[c]] = c;
            }
        var post = new int[n];
        var k = 0;
        var st = new Stack<int>();
        for (var root = 0; root < n; root++)
            if (parent[root] < 0)
            {
                st.Push(root);
                while (st.Count > 0)
                {
                    var p = st.Peek();
                    var c = head[p];
                    if (c < 0) { st.Pop(); post[k++] = p; }
                    else { head[p] = next[c]; st.Push(c); }
                }
            }
        return post;
    }

    /// <summary>The number of columns of supernode <paramref name="s"/>.</summary>
    int Columns(int s) => _first[s + 1] - _first[s];

    /// <summary>The panels, allocated zeroed on first use.</summary>
    double[][] Values()
    {
        if (_val is not null)
            return _val;
        if (_released)
            throw new InvalidOperationException(
                "This factor gave its values up (§14.22): it can no longer be used.");
        _val = new double[_ns][];
        for (var s = 0; s < _ns; s++)
            _val[s] = new double[(long)_rows[s].Length * Columns(s)];
        return _val;
    }

    /// <summary>Adds <paramref name="v"/> to $\mathbf K_{i,j}$ (§4.2).  Not thread-safe.
    /// Refuses when the values were given up, or when the entry lies outside the
    /// structure.</summary>
    public void Add(int i, int j, double v)
    {
        var val = Values();
        // (i,j) and (j,i) are the same entry: it belongs to the panel of the column of
        // smaller index (§8.7.1)
        var a = _iperm[i];
        var b = _iperm[j];
        // Only the lower triangle is stored. Swapping makes b the smaller permuted index, so the
        // entry lands in column b's panel at row a.
        if (a < b) (a, b) = (b, a);
        var s = _of[b];
        var w = Columns(s);
        var col = b - _first[s];
        int row;
        if (a < _first[s + 1])
            row = a - _first[s];
        else
        {
            // Update rows are searched only after the first w entries, which are the supernode's
            // own columns. The search relies on them being sorted ascending.
            row = Array.BinarySearch(_rows[s], w, _rows[s].Length - w, a);
            if (row < 0) throw new InvalidOperationException("An entry outside the structure.");
        }
        val[s][(long)row * w + col] += v;
    }

    /// <summary>The numeric factorization $\mathbf K=\mathbf L\mathbf L^{\mathsf T}$
    /// (§4.2), in place: for each supernode, the updates it receives from earlier ones,
    /// the dense factorization of its diagonal block, and the solve of the rows below it.
    /// Returns −1, or the node whose pivot failed.</summary>
    public int Factor(Func<int, double>? hold = null)
    {
        var val = Values();
        // scratch drawn from the shared pool and cleared here: head[s] lists the
        // supernodes whose next update goes to s, linked by link; ptr is the row each has
        // reached; rel the position of a row in the current panel
        var diag0 = ArrayPool<double>.Shared.Rent(_n);    // the diagonal as it arrived (pivots)
        var head = ArrayPool<int>.Shared.Rent(_ns);       // list of supernodes
        var link = ArrayPool<int>.Shared.Rent(_ns);
        var ptr = ArrayPool<int>.Shared.Rent(_ns);        // resume position in each list node's rows
        var rel = ArrayPool<int>.Shared.Rent(_n);          // position in the current panel's row set
        try
        {
            // Rented arrays can be longer than requested and hold old contents. Only the first _n
            // or _ns entries are reset, and only those are used.
            Array.Clear(link, 0, _ns);
            Array.Clear(ptr, 0, _ns);
            Array.Clear(rel, 0, _n);
            Array.Fill(head, -1, 0, _ns);            // none
            return Factor(val, hold, diag0, head, link, ptr, rel);
        }
        finally
        {
            ArrayPool<double>.Shared.Return(diag0);
            ArrayPool<int>.Shared.Return(head);
            ArrayPool<int>.Shared.Return(link);
            ArrayPool<int>.Shared.Return(ptr);
            ArrayPool<int>.Shared.Return(rel);
        }
    }

    /// <summary>The elimination (§4.2), with the scratch as the given arrays.</summary>
    int Factor(double[][] val, Func<int, double>? hold, double[] diag0,
               int[] head, int[] link, int[] ptr, int[] rel)
    {
        // the diagonal of K as it arrived, for the pivot test
        for (var s = 0; s < _ns; s++)
            for (int w = Columns(s), k = 0; k < w; k++)
                diag0[_first[s] + k] = val[s][k * w + k];
        for (var s = 0; s < _ns; s++)
        {
            var j0 = _first[s];
            var w = Columns(s);
            var W = _rows[s];
            var T = val[s];

            for (var k = 0; k < W.Length; k++)
                rel[W[k]] = k;

            // each supernode from which an update is to be received (§8.7.2)
            {
                var j = head[s];
                // The list is cleared before it is walked, because sources re-link themselves into
                // later lists, possibly this one's successors, while it is traversed.
                head[s] = -1;
                while (j >= 0)
                {
                    var next = link[j];
                    var S = _rows[j];
                    var X = val[j];
                    var nc = Columns(j);
                    // ptr[j] is the first row of S not yet passed on. Rows p0..p1 lie inside this
                    // supernode's columns, so they form the columns of the update. Rows p0..end of
                    // S are the rows updated.
                    var p0 = ptr[j];                 // first position of S with row ≥ j0
                    var p1 = p0;
                    while (p1 < S.Length && S[p1] < j0 + w)
                        p1++;

                    // T ← T − (rows p0… of X)·(rows p0..p1 of X)ᵀ, scattered through rel.
                    // When the panel is large the product is computed in row bands, one
                    // per task: each band writes its own rows of T.
                    var rankCols = p1 - p0;
                    // An update goes to one thread when its work is under ParallelWork or when
                    // fewer than 64 rows remain; either condition alone keeps it serial.
                    if ((double)(S.Length - p0) * rankCols * nc < ParallelWork
                        || S.Length - p0 < 64)
                    {
                        Update(X, nc, S, p0, p1, p0, S.Length, T, w, j0, rel);
                    }
                    else
                    {
                        var p0S = p0; var p1S = p1; var tS = T; var wS = w; var j0S = j0;
                        const int maxBands = 32;
                        // There are at most ProcessorCount·4 bands, and at least 32 rows per band.
                        // Reaching this branch needs at least 64 rows, so bands is at least 2 and
                        // never zero. For example, 1000 rows on 8 processors gives min(31, 32) =
                        // 31 bands of ceil(1000/31) = 33 rows.
                        var bands = Math.Min((S.Length - p0) / maxBands,
                                             Environment.ProcessorCount * 4);
                        // The last band may be short. Math.Min in the band's upper bound clips it
                        // to S.Length.
                        var size = (S.Length - p0 + bands - 1) / bands;
                        // Bands cover disjoint rows of S, and each row maps through rel to a
                        // distinct row of T, so tasks never write the same entry. rel and X are
                        // only read here.
                        Parallel.For(0, bands, x =>
                            Update(X, nc, S, p0S, p1S,
                                   p0S + x * size,
                                   Math.Min(S.Length, p0S + (x + 1) * size), tS, wS, j0S, rel));
                    }

                    // the source moves on to the supernode of its next row
                    ptr[j] = p1;
                    if (p1 < S.Length)
                    {
                        var s2 = _of[S[p1]];
                        link[j] = head[s2];
                        head[s2] = j;
                    }
                    j = next;
                }
            }

            // the dense factorization of the diagonal block, row by row
            for (var k = 0; k < w; k++)
            {
                var col = k * w;

                for (var i = 0; i < k; i++)
                    T[col + i] = (T[col + i] - Dot(T, col, i * w, i)) / T[i * w + i];

                // The column entries left of k were already scaled by the loop above, so this dot
                // product subtracts the squared row of L.
                var d = T[col + k] - Dot(T, col, col, k);
                var d0 = Math.Abs(diag0[j0 + k]);
                // a pivot must be comfortably above the diagonal it belongs to (the text's
                // SPD assumption, made checkable)
                if (!(d > PivotTolerance * d0) || d0 == 0)
                {
                    if (hold is null)
                        return _perm[j0 + k];

                    // the caller may add to the diagonal of the failing node; if that
                    // still leaves no positive pivot, the node is reported
                    d += hold(_perm[j0 + k]);
                    if (!(d > 0))
                        return _perm[j0 + k];
                }
                T[col + k] = Math.Sqrt(d);
            }

            // the rows below the diagonal block, $L_{RJ} \leftarrow K_{RJ}L_{JJ}^{-\mathsf T}$
            // (eq. 4.2.2) — serial, or split over contiguous row ranges at large sizes
            var pr = W.Length - w;
            // This is the same serial threshold as for updates. Each row below the block is solved
            // independently, so bands can split the rows freely.
            if ((double)pr * w * w < ParallelWork || pr < 64)
                Below(T, w, w, W.Length);
            else
            {
                var TcS = T; var wS = w; var N = W.Length;
                var end = N;
                const int maxBands = 32;
                var bands = Math.Min(pr / maxBands, Environment.ProcessorCount * 4);
                var size = (pr + bands - 1) / bands;
                Parallel.For(0, bands, x =>
                    Below(TcS, wS, wS + x * size, Math.Min(end, wS + (x + 1) * size)));
            }
            // After its own factorization, a supernode becomes a source for later supernodes,
            // starting at its first update row, position w.
            ptr[s] = w;
            if (w < W.Length)
            {
                var s2 = _of[W[w]];
                link[s] = head[s2];
                head[s2] = s;
            }
        }
        return -1;
    }

    /// <summary>Rows <paramref name="from"/>…<paramref name="to"/> of the panel solved
    /// against its diagonal block (eq. 4.2.2), one triangular solve per row.</summary>
    static void Below(double[] ts, int tc, int from, int to)
    {
        for (var r = from; r < to; r++)
        {
            var row = r * tc;
            for (var c = 0; c < tc; c++)
                ts[row + c] = (ts[row + c] - Dot(ts, row, c * tc, c)) / ts[c * tc + c];
        }
    }

    /// <summary>Rows <paramref name="ra"/>…<paramref name="rb"/> of the update of a panel
    /// by an earlier supernode (§8.7.2), only the entries on or below the diagonal.</summary>
    static void Update(double[] ld, int ncd, int[] rd, int p0, int p1,
                       int ra, int rb, double[] ls, int nc, int f, int[] rel)
    {
        var b1 = rb;
        int b;
        // two rows at a time first, a single row afterwards
        for (b = ra; b + 1 < b1; b += 2)
        {
            var i0 = rel[rd[b]] * nc;
            var i1 = rel[rd[b + 1]] * nc;
            // the target columns reach no further than the rows being updated
            var qEnd = Math.Min(p1, b + 2);
            var q = p0;
            for (; q + 1 < qEnd; q += 2)
            {
                Dot4(ld, b * ncd, (b + 1) * ncd, q * ncd, (q + 1) * ncd, ncd,
                     out var d00, out var d01, out var d10, out var d11);
                var c00 = rd[q] - f;
                var c01 = rd[q + 1] - f;
                ls[i0 + c00] -= d00;
                if (q + 1 <= b) ls[i0 + c01] -= d01;
                ls[i1 + c00] -= d10;
                ls[i1 + c01] -= d11;
            }
            if (q < qEnd)
            {
                var c = rd[q] - f;
                // When q = b + 1, row b lies above the diagonal in column q and gets no update,
                // but row b + 1 still does.
                ls[i0 + c] -= q <= b ? Dot(ld, b * ncd, q * ncd, ncd) : 0;
                ls[i1 + c] -= Dot(ld, (b + 1) * ncd, q * ncd, ncd);
            }
        }
        if (b < b1)
        {
            var i0 = rel[rd[b]] * nc;
            var qEnd = Math.Min(p1, b + 1);
            for (var q = p0; q < qEnd; q++)
                ls[i0 + rd[q] - f] -= Dot(ld, b * ncd, q * ncd, ncd);
        }
    }

    /// <summary>A dot product of two vectors stored in the one array — the vector width
    /// where it is hardware accelerated and the vectors are long enough for it to pay.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static double Dot(double[] a, int x, int y, int len)
    {
        if (len == 0) return 0;
        ref var r = ref MemoryMarshal.GetArrayDataReference(a);
        var s = 0.0;
        var i = 0;
        var width = Vector<double>.Count;
        // Vectors are used only for lengths of at least two widths; shorter ones go straight to
        // the scalar tail.
        if (Vector.IsHardwareAccelerated && len >= width * 2)
        {
            var acc = Vector<double>.Zero;
            for (; i <= len - width; i += width)
                acc += Vector.LoadUnsafe(ref r, (nuint)(x + i)) *
                       Vector.LoadUnsafe(ref r, (nuint)(y + i));
            s = Vector.Sum(acc);
        }
        for (; i < len; i++)
            s += Unsafe.Add(ref r, x + i) * Unsafe.Add(ref r, y + i);
        return s;
    }

    /// <summary>Four dot products of two rows against two others of the one array
    /// — a 2-by-2 tile held in registers, so each row is read once per pair
    /// rather than once per product.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static void Dot4(double[] a, int r0, int r1, int c0, int c1, int len,
                     out double s00, out double s01, out double s10, out double s11)
    {
        ref var r = ref MemoryMarshal.GetArrayDataReference(a);
        s00 = s01 = s10 = s11 = 0;
        var i = 0;
        var width = Vector<double>.Count;
        if (Vector.IsHardwareAccelerated && len >= width)
        {
            var v00 = Vector<double>.Zero;
            var v01 = Vector<double>.Zero;
            var v10 = Vector<double>.Zero;
            var v11 = Vector<double>.Zero;
            for (; i <= len - width; i += width)
            {
                var a0 = Vector.LoadUnsafe(ref r, (nuint)(r0 + i));
                var a1 = Vector.LoadUnsafe(ref r, (nuint)(r1 + i));
                var b0 = Vector.LoadUnsafe(ref r, (nuint)(c0 + i));
                var b1 = Vector.LoadUnsafe(ref r, (nuint)(c1 + i));
                v00 += a0 * b0;
                v01 += a0 * b1;
                v10 += a1 * b0;
                v11 += a1 * b1;
            }
            s00 = Vector.Sum(v00);
            s01 = Vector.Sum(v01);
            s10 = Vector.Sum(v10);
            s11 = Vector.Sum(v11);
        }
        for (; i < len; i++)
        {
            var x0 = Unsafe.Add(ref r, r0 + i);
            var x1 = Unsafe.Add(ref r, r1 + i);
            var y0 = Unsafe.Add(ref r, c0 + i);
            var y1 = Unsafe.Add(ref r, c1 + i);
            s00 += x0 * y0;
            s01 += x0 * y1;
            s10 += x1 * y0;
            s11 += x1 * y1;
        }
    }

    /// <summary>Solves $\mathbf K x=b$ with the stored factorization (§4.2,
    /// eq. 4.2.4), overwriting <paramref name="b"/> with $x$ — no factorization is redone.
    /// The working vector is rented from the shared pool.</summary>
    public void Solve(double[] b)
    {
        var val = Values();
        var y = ArrayPool<double>.Shared.Rent(_n);
        try
        {
            Solve(val, b, y);
        }
        finally
        {
            ArrayPool<double>.Shared.Return(y);
        }
    }

    /// <summary>The solve (§4.2), with the values and working vector as the given arrays.
    /// <paramref name="y"/> holds at least <see cref="Size"/> entries; the result returns
    /// to <paramref name="b"/>.</summary>
    void Solve(double[][] val, double[] b, double[] y)
    {
        // y ← P_row b (§8.7.2)
        for (var k = 0; k < _n; k++) y[k] = b[_perm[k]];

        // forward substitution
        for (var s = 0; s < _ns; s++)
        {
            var j0 = _first[s];
            var w = Columns(s);
            var T = val[s];
            var W = _rows[s];

            // the solve of $\mathbf L_{JJ}\mathbf d=y_{J}$ by forward substitution
            for (var c = 0; c < w; c++)
            {
                var v = y[j0 + c];
                for (var i = 0; i < c; i++)
                    v -= T[c * w + i] * y[j0 + i];
                y[j0 + c] = v / T[c * w + c];
            }
            // $y_{W}\leftarrow y_{W}-\mathbf L_{WJ}\mathbf d$, a row at a time
            for (var r = w; r < W.Length; r++)
            {
                var v = 0.0;
                var rw = r * w;
                for (var c = 0; c < w; c++)
                    v += T[rw + c] * y[j0 + c];
                // W[r] is a later permuted column. Its y entry is reduced now and finished when
                // its own supernode is reached.
                y[W[r]] -= v;
            }
        }

        // back substitution
        for (var s = _ns - 1; s >= 0; s--)
        {
            var j0 = _first[s];
            var w = Columns(s);
            var T = val[s];
            var W = _rows[s];

            // $y_{J}\leftarrow y_{J}-\mathbf L_{WJ}^{\mathsf T}x_{W}$, a row at a time
            for (var r = w; r < W.Length; r++)
            {
                var xr = y[W[r]];
                // A zero x contributes nothing, so the row is skipped.
                if (xr == 0) continue;
                var rw = r * w;
                for (var c = 0; c < w; c++)
                    y[j0 + c] -= T[rw + c] * xr;
            }
            // $x_{J}:=\mathbf L_{JJ}^{-\mathsf T}y_{J}$ by back substitution
            for (var c = w - 1; c >= 0; c--)
            {
                var v = y[j0 + c] / T[c * w + c];
                y[j0 + c] = v;
                for (var i = 0; i < c; i++)
                    y[j0 + i] -= T[c * w + i] * v;
            }
        }

        // $x \leftarrow P_{col} y$ (§8.7.2)
        for (var k = 0; k < _n; k++) b[_perm[k]] = y[k];
    }
}
