namespace Zensaren.Analysis.Solver;

/// <summary>
/// An elimination order by nested dissection, for a graph whose eliminations scale across cores.
///
/// Minimum degree has no parallel elimination: every unknown it takes off the front is taken off a
/// matrix the one before left. A nested dissection order begins with a separator of the graph
/// rather than a node -- a set of nodes whose removal separates it into parts that are then
/// disjoint from each other; the parts are ordered first, each on its own, and the separator last.
/// The overlap is the fill this order pays for the parallelism.
///
/// The separator is a level set of a breadth first search taken from one end of a pseudo-diameter.
/// A part below the least worth dissecting is ordered by minimum degree. The graph it works on is
/// the one <see cref="MinimumDegree.Order"/> takes: distinct symmetric adjacency, no self reference.
/// </summary>
public static class NestedDissection
{
    /// <summary>Fewer nodes than this, ordered by the minimum degree algorithm instead.</summary>
    public const int Leaf = 200;

    /// <summary>The elimination order of a graph with <paramref name="adjacent"/>[i], the nodes i is coupled to.</summary>
    public static int[] Order(int n, IReadOnlyList<int>[] adjacent)
    {
        var queue = new int[n];
        var level = new int[n];
        // A node's tag marks it as in the current part, and tag + 1 marks it as already reached by
        // the running search. Tags step by two so the two values of one part never meet another
        // part's.
        var inSet = new int[n];          // the part a node is in, by its tag
        Array.Fill(inSet, -1);
        var stamp = 0;                    // fresh tags, one for each part
        var order = new List<int>(n);
        var local = new int[n];

        // A breadth first search along the adjacent nodes that are still in the part.
        // <paramref name="start"/> starts with level 0; <paramref name="tag"/> tells this part's nodes from
        // every other. The number of nodes reached is returned, and the positions in the queue where
        // each level begins, closed by the number reached.
        (int nodes, List<int> boundaries) Breadth(int start, int tag)
        {
            var b = new List<int> { 0 };
            var q = 0;
            var r = 0;
            queue[r++] = start;
            level[start] = 0;
            // Start marking is done here rather than on dequeue. The start is in the queue before
            // the loop, so a neighbour never enqueues it again.
            inSet[start] = tag + 1;      // reached on this breadth first
            var deep = 0;
            while (q < r)
            {
                var node = queue[q];
                if (level[node] != deep)
                {
                    // The queue is in level order, so a level begins where its first node is
                    // dequeued. b ends as the start of each level plus a closing r, so b.Count - 1
                    // is the number of levels.
                    b.Add(q);
                    deep = level[node];
                }
                q++;
                foreach (var neighbour in adjacent[node])
                {
                    if (inSet[neighbour] == tag)
                    {
                        // Once a node has been entered its mark changes, so it does not enter the
                        // queue twice.
                        inSet[neighbour] = tag + 1;
                        level[neighbour] = level[node] + 1;
                        queue[r++] = neighbour;
                    }
                }
            }
            // The reached nodes are re-marked as still in the part, so a breadth first
            // search of it can be run again from a different start.
            for (var i = 0; i < r; i++)
            {
                // Resetting restores the tag and leaves level[] as this search set it. Later code
                // that reads level relies on the last search being the one from the chosen end.
                inSet[queue[i]] = tag;
            }
            b.Add(r);
            return (r, b);
        }

        void Carve(int[] verts)
        {
            if (verts.Length == 0)
            {
                return;
            }
            if (verts.Length <= Leaf)
            {
                // Small parts, and any part that reaches here, are appended to order in the order
                // Carve visits them. A separator is appended only after both of its parts.
                Leaf2(verts);
                return;
            }
            // stamp grows by two on each call, including the one in Leaf2, so a part never reuses
            // a tag.
            var tag = stamp += 2;
            foreach (var v in verts)
            {
                inSet[v] = tag;
            }

            var (reached, boundaries) = Breadth(verts[0], tag);
            if (reached < verts.Length)
            {
                // The part is not connected within itself. Treat each connected piece as a part
                // and carve it on its own.
                var first = queue.Take(reached).ToArray();
                // Each piece is unmarked before recursing, so a nested Carve can tag its own
                // nodes without stale marks from this part.
                foreach (var v in first) { inSet[v] = -1; }
                var rest = verts.Where(v => inSet[v] == tag).ToArray();
                Carve(first);
                foreach (var s in rest)
                {
                    if (inSet[s] != tag)
                    {
                        continue;
                    }
                    var (count, _) = Breadth(s, tag);
                    var piece = queue.Take(count).ToArray();
                    foreach (var w in piece) { inSet[w] = -1; }
                    Carve(piece);
                }
                return;
            }

            // An end of a pseudo-diameter of the part: the last node reached by a first breadth
            // first search, then the node of least degree at the deepest level from the one
            // before, as long as the diameter grows.
            var u = queue[reached - 1];
            // boundaries.Count - 2 is the deepest level's number, which is the eccentricity of the
            // start.
            var diameter = boundaries.Count - 2;     // the edges from u to its deepest level
            // At most six searches are made per part, which bounds the cost of the
            // pseudo-diameter.
            for (var attempt = 0; attempt < 6; attempt++)
            {
                var (_, cand) = Breadth(u, tag);
                var d2 = cand.Count - 2;
                // The first attempt repeats the search from u, so it is allowed to move on without
                // growth.
                if (d2 <= diameter && attempt > 0)
                {
                    break;
                }
                if (d2 > diameter)
                {
                    diameter = d2;
                }
                var v = Deepest(cand);
                if (v == u)
                {
                    break;
                }
                u = v;
            }
            var (_, structure) = Breadth(u, tag);
            var numLevels = structure.Count - 1;
            // A part with fewer than three levels has no interior level to split at, so it goes
            // whole to minimum degree.
            if (numLevels < 3)
            {
                // The levels could not be spread; order the part without dividing it.
                foreach (var x in verts) { inSet[x] = -1; }
                Leaf2(verts);
                return;
            }

            // The separator: among the levels that leave at least a fifth of the part on either
            // side, the one that grows least to the next level.
            var midLev = -1;
            var leastDegree = int.MaxValue;
            for (var midCur = 1; midCur < numLevels - 1; midCur++)
            {
                // structure[k] is the queue position where level k begins, so midSize counts the
                // nodes before the separator level, not the size of the level.
                var midSize = structure[midCur];
                var right = reached - structure[midCur + 1];
                // A candidate level needs a fifth of the reached nodes on each side. For example,
                // with 1000 nodes a level is skipped when fewer than 200 lie before it or after
                // its end.
                if (midSize < reached / 5 || right < reached / 5)
                {
                    continue;
                }
                // This is the size of level midCur, the separator that would result.
                var diff = structure[midCur + 1] - structure[midCur];
                if (diff < leastDegree)
                {
                    midLev = midCur;
                    leastDegree = diff;
                }
            }
            if (midLev < 0)
            {
                // No level balances the part; fall back to the first level past which
                // half the part has been reached.
                midLev = 1;
                // The fallback stops at numLevels - 2 so the side after the separator is never
                // empty.
                while (midLev < numLevels - 2 && structure[midLev + 1] < reached / 2)
                {
                    midLev++;
                }
            }

            // Partition the part. The levels before the separator level make one part, those
            // after it the other; a node of the separator level goes to the separator when it has
            // a neighbour on the next level, and to the first part otherwise. The separator is
            // ordered last.
            var interiorVerts = new List<int>(structure[midLev]);
            var exteriorVerts = new List<int>(reached - structure[midLev + 1]);
            var sepVerts = new List<int>();
            for (var i = 0; i < structure[midLev]; i++) interiorVerts.Add(queue[i]);
            for (var i = structure[midLev + 1]; i < reached; i++) exteriorVerts.Add(queue[i]);
            for (var i = structure[midLev]; i < structure[midLev + 1]; i++)
            {
                var node = queue[i];
                var onUpperLevel = false;
                foreach (var neighbour in adjacent[node])
                {
                    // level[] still holds the values from the final search, so level midLev + 1 is
                    // the next level of that structure.
                    if (inSet[neighbour] == tag && level[neighbour] == midLev + 1)
                    {
                        onUpperLevel = true;
                        break;
                    }
                }
                (onUpperLevel ? sepVerts : interiorVerts).Add(node);
            }

            foreach (var v in verts) { inSet[v] = -1; }
            Carve(interiorVerts.ToArray());
            Carve(exteriorVerts.ToArray());
            order.AddRange(sepVerts);             // the parts, the separator last
        }

        void Leaf2(int[] verts)
        {
            for (var i = 0; i < verts.Length; i++)
            {
                // local[] maps global to part indices and is valid only while this part is built.
                // Later parts overwrite it.
                local[verts[i]] = i;
            }

            // The part's adjacency, in its own numbering, for the minimum degree of it.
            var tag = stamp += 2;
            foreach (var v in verts)
            {
                inSet[v] = tag;
            }
            var sub = new IReadOnlyList<int>[verts.Length];
            for (var i = 0; i < verts.Length; i++)
            {
                var nb = new List<int>();
                foreach (var w in adjacent[verts[i]])
                {
                    // Only edges inside the part are kept, so couplings to separator nodes, which
                    // are ordered later, are left out of the sub-graph.
                    if (inSet[w] == tag)
                    {
                        nb.Add(local[w]);
                    }
                }
                sub[i] = nb;
            }
            foreach (var v in verts) { inSet[v] = -1; }
            var minimumDegree = MinimumDegree.Order(verts.Length, sub);
            foreach (var i in minimumDegree)
            {
                order.Add(verts[i]);
            }
        }

        // The node of least degree at the deepest level, starting from the last one reached.
        int Deepest(List<int> boundaries)
        {
            // The search starts from the last node reached, so when all degrees tie the result is
            // that node.
            var best = queue[boundaries[^1] - 1];
            for (var i = boundaries[^2]; i < boundaries[^1]; i++)
            {
                if (adjacent[queue[i]].Count < adjacent[best].Count)
                {
                    best = queue[i];
                }
            }
            return best;
        }

        // Every node ends up in order exactly once, either through a leaf or a separator, so the
        // result is a permutation of 0..n-1.
        Carve(Enumerable.Range(0, n).ToArray());
        return order.ToArray();
    }
}
