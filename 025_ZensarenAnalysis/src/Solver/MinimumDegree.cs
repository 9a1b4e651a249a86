namespace Zensaren.Analysis.Solver;

/// <summary>
/// The order in which to eliminate the unknowns, so that the factorisation fills in as little as possible.
///
/// The elimination order does not change the answer, only how long the factorisation takes: the
/// factor of an n x n band matrix is O(n x w^2), and for a frame that is far more than it should be,
/// because the order runs along the strips.
///
/// Here the minimum degree order on the graph of the unknowns (A. George and J. W. H. Liu, Computer
/// Solution of Large Sparse Positive Definite Systems, 1981). It works on the elimination graph
/// itself: when a node is eliminated its whole neighbourhood becomes one clique, and every node of
/// that neighbourhood is given a new degree, counting the nodes it is coupled to once the resulting
/// element-cliques are counted once each. Because coupling is recorded by element rather than as
/// explicit edges, a dense coupling is never written down; the structure is the assembled matrix
/// itself plus only the fill.
/// </summary>
public static class MinimumDegree
{
    /// <summary>The elimination order of a graph with <paramref name="adjacent"/>[i], the nodes i is coupled to.</summary>
    public static int[] Order(int n, IReadOnlyList<int>[] adjacent)
    {
        var result = new int[n];
        if (n == 0)
        {
            return result;
        }

        // The elimination graph. A node keeps the nodes it is coupled to, and the cliques it has
        // been part of; eliminating a node turns it into a clique, which the node takes over
        // instead of the graph filling in with a set of explicit edges between all of them.
        var adj = new List<int>[n];      // nodes coupled to this one
        var elem = new List<int>[n];     // the cliques this node has been merged into
        var member = new int[n][];       // the nodes of a clique, by the node that recorded it
        var degree = new int[n];         // the degree of the uneliminated nodes
        var gone = new bool[n];          // eliminated
        var dead = new bool[n];          // a clique that has been absorbed into another
        var mark = new int[n];           // marks, in nodes
        // Marks hold the pivot step they were set in, so -1 never matches a step and no clearing
        // is needed between steps.
        Array.Fill(mark, -1);
        var pass = new int[n];           // marks over the cliques within one pass
        Array.Fill(pass, -1);
        var weight = new int[n];         // a clique's own count of uneliminated nodes in hand
        var next = new int[n];           // an intrusive bucket list of the nodes by degree...
        var prev = new int[n];           // ...linked in both directions, so a node can leave it
        var head = new int[n + 1];

        // Bucket d is a doubly linked list starting at head[d]. A node is in exactly one bucket,
        // the one its degree names, so Remove must run before degree changes.
        void Insert(int x, int d)
        {
            degree[x] = d;
            prev[x] = -1;
            next[x] = head[d];
            if (head[d] >= 0)
            {
                prev[head[d]] = x;
            }
            head[d] = x;
        }
        void Remove(int x)
        {
            if (prev[x] >= 0) next[prev[x]] = next[x]; else head[degree[x]] = next[x];
            if (next[x] >= 0) prev[next[x]] = prev[x];
        }

        Array.Fill(head, -1);
        for (var i = 0; i < n; i++)
        {
            adj[i] = adjacent[i].Where(u => u != i).Distinct().ToList();
            elem[i] = new List<int>();
            // The starting degree is capped at n - 1 so it fits the n + 1 buckets even if the
            // adjacency lists are not distinct.
            Insert(i, Math.Min(adj[i].Count, n - 1));
        }

        var level = 0;          // the least-degree bucket that can still hold a node
        var checkpoint = new List<int>();   // the clique being built
        for (var pivot = 0; pivot < n; pivot++)
        {
            // The loop never runs past the array: an uneliminated node is always in some bucket,
            // and every degree is capped at the count still left.
            while (head[level] < 0)
            {
                level++;
            }
            var p = head[level];
            Remove(p);
            // Each pivot step has its own tag, so marks left over from earlier steps never count
            // as set.
            var tag = pivot;

            // The nodes that will make up the new clique: the uneliminated nodes coupled
            // directly to p, and those coupled to p indirectly, through a clique p belongs to.
            // The cliques p belonged to are absorbed into the new one.
            checkpoint.Clear();
            // Marking p first keeps it out of its own clique, since p also appears in the member
            // lists of the cliques it belonged to.
            mark[p] = tag;
            foreach (var u in adj[p])
            {
                if (!gone[u] && mark[u] != tag) { mark[u] = tag; checkpoint.Add(u); }
            }
            foreach (var e in elem[p])
            {
                if (dead[e]) continue;
                foreach (var u in member[e])
                {
                    if (!gone[u] && mark[u] != tag) { mark[u] = tag; checkpoint.Add(u); }
                }
                // An absorbed clique's members are released here. Nodes that still list it skip it
                // through dead[] and prune it later.
                dead[e] = true;
                member[e] = Array.Empty<int>();
            }
            gone[p] = true;
            // The new clique is stored under p's index. After this, p's index only names the
            // clique, never an eliminated node.
            member[p] = checkpoint.ToArray();
            adj[p] = new List<int>();
            elem[p] = new List<int>();
            result[pivot] = p;

            var clique = checkpoint.Count;
            // With a node left after this one, a degree cannot exceed left - 1. For example, n =
            // 10 and pivot = 7 give left = 2, so every degree is at most 1.
            var left = n - pivot - 1;      // nodes still to come after this one

            // For every clique still current that a node of the new clique belongs to, the count
            // of its nodes outside the new clique: a clique that is left with none lies entirely
            // inside the new one.
            foreach (var v in checkpoint)
            {
                foreach (var e in elem[v])
                {
                    if (dead[e])
                    {
                        continue;
                    }
                    if (pass[e] != tag)
                    {
                        pass[e] = tag;
                        // The first visit subtracts the visiting node and each later visit one
                        // more. Once every member in the new clique has visited, the weight is the
                        // count of members outside it.
                        weight[e] = member[e].Length - 1;
                    }
                    else
                    {
                        // This assumes a clique's members are all uneliminated. An eliminated
                        // member still counts toward the length, so such a clique stays above zero
                        // and is not absorbed.
                        weight[e]--;
                    }
                }
            }

            // The new degree of each node that has gone into the clique.
            foreach (var v in checkpoint)
            {
                var old = elem[v];
                var newElems = 0;
                var k = 0;
                for (var i = 0; i < old.Count; i++)
                {
                    var e = old[i];
                    if (dead[e])
                    {
                        continue;
                    }
                    if (weight[e] == 0)
                    {
                        // Entirely inside the clique: absorbed, and gone from every node that has it.
                        dead[e] = true;
                        member[e] = Array.Empty<int>();
                    }
                    else
                    {
                        // Only members outside the new clique add to the count. The new clique
                        // itself is added once, as clique - 1 in the formula below.
                        newElems += weight[e];
                        old[k++] = e;
                    }
                }
                // Every uneliminated node of the clique now runs through it and does not need to
                // be counted on its own.
                old.RemoveRange(k, old.Count - k);
                // The new clique is recorded by p's index. Another node of the clique reaches p's
                // members through it, so those members no longer need to appear in adj.
                old.Add(p);

                var nb = adj[v];
                k = 0;
                for (var i = 0; i < nb.Count; i++)
                {
                    var u = nb[i];
                    if (!gone[u] && mark[u] != tag)
                    {
                        // Neighbours marked in this step are now reached through the clique, and
                        // eliminated ones are dropped. That keeps adj[v] to the couplings held
                        // outside every clique.
                        nb[k++] = u;
                    }
                }
                nb.RemoveRange(k, nb.Count - k);

                // The new degree is the least of three bounds: the nodes still to come besides v,
                // the old degree grown by the clique, and the explicit neighbours plus clique plus
                // outer clique counts. The result is an upper estimate, not an exact degree.
                var deg = Math.Min(Math.Max(left - 1, 0), Math.Min(degree[v] + clique - 1, nb.Count + clique - 1 + newElems));
                if (deg < 0)
                {
                    deg = 0;
                }
                Remove(v);
                Insert(v, deg);
                // A degree can fall below the current scan level, so the level is moved back to
                // keep that bucket in reach.
                if (deg < level)
                {
                    level = deg;
                }
            }
        }
        return result;
    }
}
