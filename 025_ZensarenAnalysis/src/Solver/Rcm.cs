using System.Collections.Generic;
using System.Linq;

namespace Zensaren.Analysis.Solver;

/// <summary>
/// Reverse Cuthill–McKee order, to keep the profile of the factor narrow: a
/// breadth-first numbering from a pseudo-peripheral node, each node's
/// unnumbered neighbours taken in order of least degree, the whole reversed.
///
/// Each connected part is started in turn, the parts taken by the least
/// degree of a node not yet numbered, each from a pseudo-peripheral node of
/// its own.
/// </summary>
public static class Rcm
{
    // Order[k] is the k-th equation eliminated.
    public static int[] Order(int n, IReadOnlyList<int>[] adjacent)
    {
        var degree = adjacent.Select(a => a.Count).ToArray();
        var order = new List<int>(n);
        var seen = new bool[n];

        // Parts are started from their lowest-degree node; the order of i among equal degrees
        // follows OrderBy, which is stable.
        foreach (int seed in Enumerable.Range(0, n).OrderBy(i => degree[i]))
        {
            if (seen[seed]) continue;

            // The search for a peripheral node only runs inside the seed's own part, since the BFS
            // follows edges only.
            int v = Peripheral(seed, adjacent);
            var queue = new Queue<int>();
            queue.Enqueue(v);
            seen[v] = true;

            while (queue.Count > 0)
            {
                int u = queue.Dequeue();
                order.Add(u);
                foreach (int w in adjacent[u].Where(w => !seen[w]).OrderBy(w => degree[w]))
                {
                    // Marking at enqueue time rather than at dequeue keeps a node from being
                    // queued twice.
                    seen[w] = true;
                    queue.Enqueue(w);
                }
            }
        }

        // Reversing the Cuthill–McKee order usually narrows the profile further without changing
        // the bandwidth.
        order.Reverse();
        return order.ToArray();
    }

    /// <summary>
    /// The far end of a path through the graph: BFS from the farthest node
    /// found, until the eccentricity stops growing (eight passes at most).
    /// </summary>
    static int Peripheral(int seed, IReadOnlyList<int>[] adjacent)
    {
        int v = seed, best = -1;
        for (int pass = 0; pass < 8; pass++)
        {
            var (far, ecc) = Farthest(v, adjacent);
            // The eccentricity has to grow strictly, so the loop stops when it does not, even at
            // equal values.
            if (ecc <= best) break;
            v = far; best = ecc;
        }
        return v;
    }

    /// <summary>
    /// The last vertex a breadth-first search reaches and the length of the
    /// path leading there, ties broken for the one of least degree.
    /// </summary>
    static (int vertex, int eccentricity) Farthest(int from, IReadOnlyList<int>[] adjacent)
    {
        var depth = new Dictionary<int, int> { [from] = 0 };
        var queue = new Queue<int>();
        queue.Enqueue(from);
        int far = from, farDepth = 0;
        while (queue.Count > 0)
        {
            int u = queue.Dequeue();
            int d = depth[u];
            // A deeper node always wins; at equal depth the one with fewer neighbours is kept.
            if (d > farDepth || (d == farDepth && adjacent[u].Count < adjacent[far].Count))
                (far, farDepth) = (u, d);
            foreach (int w in adjacent[u])
                if (depth.TryAdd(w, d + 1)) queue.Enqueue(w);
        }
        return (far, farDepth);
    }

}
