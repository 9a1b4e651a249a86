using System;
using System.Collections.Generic;
using System.Linq;

namespace Zensaren.Architecture;

public static partial class BuildingTrace
{
    /// <summary>The edges without their bridges — the edges whose removal would split the
    /// network — found by Tarjan's low-link method. Parallel edges between the same pair of
    /// nodes form a cycle and are never bridges.</summary>
    private static class Bridges
    {
        public static List<Edge> Without(List<Edge> edges, int nodes)
        {
            // Both directions are listed with the edge's index, so a parallel edge can be told
            // apart from the edge it duplicates.
            var out_ = new List<(int To, int Via)>[nodes];
            for (int u = 0; u < nodes; u++) out_[u] = [];
            for (int i = 0; i < edges.Count; i++)
            {
                out_[edges[i].N0].Add((edges[i].N1, i));
                out_[edges[i].N1].Add((edges[i].N0, i));
            }

            var index = new int[nodes];
            Array.Fill(index, -1);
            var low = new int[nodes];
            var bridge = new bool[edges.Count];
            int tick = 0;

            for (int root = 0; root < nodes; root++)
            {
                if (index[root] >= 0) continue;

                // The DFS, written as an explicit stack so a plan with long runs does not
                // ride the thread's: each frame is a node, the edge it was reached by, and a
                // cursor into its adjacency list. A low-link is final — and only then is the
                // edge above it a bridge — when the frame is finished, no earlier than that.
                var st = new Stack<(int Node, int Via, int At)>();
                // Preorder index and low-link start equal; low only ever falls.
                index[root] = low[root] = tick++;
                st.Push((root, -1, 0));
                while (st.Count > 0)
                {
                    var (u, via, at) = st.Pop();
                    if (at < out_[u].Count)
                    {
                        // The frame goes back on the stack with its cursor moved on before any
                        // child is pushed, so the child finishes first and then the parent
                        // resumes.
                        st.Push((u, via, at + 1));
                        var (w, e) = out_[u][at];
                        if (e == via) continue; // only the edge it came by: a parallel edge still counts
                        // A visited neighbour is a back edge, so its preorder index can lower u's
                        // low-link.
                        if (index[w] >= 0) low[u] = Math.Min(low[u], index[w]);
                        else { index[w] = low[w] = tick++; st.Push((w, e, 0)); }
                    }
                    else if (via >= 0)
                    {
                        // The parent is the other end of the edge that reached u.
                        int parent = edges[via].N0 == u ? edges[via].N1 : edges[via].N0;
                        low[parent] = Math.Min(low[parent], low[u]);
                        // If nothing below u reaches the parent or higher, then only via links u's
                        // subtree to the rest.
                        if (low[u] > index[parent]) bridge[via] = true;
                    }
                }
            }
            // Surviving edges keep their relative order.
            return [.. edges.Where((_, i) => !bridge[i])];
        }
    }
}
