using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Platform;

namespace Zensaren.Architecture;

public static partial class BuildingTrace
{
    /// <summary>Anchors on the walls' axes, merged into nodes, and the edges that join them:
    /// along each wall between neighbouring anchors, and straight between given anchor
    /// pairs.</summary>
    private sealed partial class Graph
    {
        readonly List<W> walls;
        readonly List<(int Wall, double S)> _anchors;
        readonly UnionFind _uf;
        int[] _nodeOf;
        int[] _anchorOfNode;
        public int NodeCount { get; private set; }

        public Graph(List<W> walls)
        {
            this.walls = walls;
            _anchors = [];
            // Starts empty; every AddAnchor grows the union-find by one, so anchor indices and set
            // indices stay equal.
            _uf = new UnionFind(0);
            _nodeOf = [];
            _anchorOfNode = [];
        }

        /// <summary>
        /// Anchors must all be added before Build; later ones get no node and are not counted in
        /// _nodeOf.
        /// </summary>
        public int AddAnchor(int wall, double s)
        {
            _anchors.Add((wall, s));
            _uf.Add();
            return _anchors.Count - 1;
        }

        /// <summary>
        /// Only valid after Build has filled the node tables.
        /// </summary>
        public int AnchorOfNode(int node) => _anchorOfNode[node];

        /// <summary>Merges close anchors into nodes and returns the edges between them;
        /// <paramref name="virtuals"/> are straight edges drawn between a pair of anchors;
        /// the returned <c>int[]</c> carries each node's degree.</summary>
        public (List<Edge> Edges, int[] Degree) Build(List<(int A, int B)> virtuals)
        {
            // Anchors on one wall that lie closer than 1e-4 along it share one node.
            foreach (IGrouping<int, int> group in Enumerable.Range(0, _anchors.Count)
                .GroupBy(a => _anchors[a].Wall))
            {
                // Sorting by S makes the merge a chain: a run of anchors each within 1e-4 of the
                // next ends up as one node, even where the run is longer than 1e-4 overall.
                List<int> on = [.. group.OrderBy(a => _anchors[a].S)];
                for (int i = 1; i < on.Count; i++)
                    if (_anchors[on[i]].S - _anchors[on[i - 1]].S < 1e-4)
                        _uf.Union(on[i], on[i - 1]);
            }
            // Each set becomes a node; its first anchor stands for it.
            var nodeOf = new Dictionary<int, int>();
            _nodeOf = new int[_anchors.Count];
            var anchorOfNode = new List<int>();
            for (int i = 0; i < _anchors.Count; i++)
            {
                int root = _uf.Find(i);
                // Node numbers are handed out in first-seen anchor order, so they run
                // 0..NodeCount-1 with no gaps.
                if (!nodeOf.TryGetValue(root, out int node)) { nodeOf[root] = node = nodeOf.Count; anchorOfNode.Add(i); }
                _nodeOf[i] = node;
            }
            _anchorOfNode = [.. anchorOfNode];
            NodeCount = nodeOf.Count;
            var edges = new List<Edge>();

            // Neighbouring anchors on a wall bound an edge along it, unless they share a node.
            foreach (IGrouping<int, int> group in Enumerable.Range(0, _anchors.Count)
                .GroupBy(a => _anchors[a].Wall))
            {
                // The walls are grouped and sorted again the same way as above, so neighbour pairs
                // here match those checked for merging.
                List<int> on = [.. group.OrderBy(a => _anchors[a].S)];
                for (int i = 1; i < on.Count; i++)
                {
                    int a = on[i - 1], b = on[i];
                    // Anchors merged into one node would give a loop edge of no length.
                    if (_nodeOf[a] == _nodeOf[b]) continue;
                    edges.Add(new Edge(group.Key,
                        _anchors[a].S, _anchors[b].S, _nodeOf[a], _nodeOf[b], Pos(a), Pos(b)));
                }
            }

            // Virtual edges join a pair of anchors directly, at most one per pair of nodes.
            var joined = new HashSet<(int, int)>();
            foreach ((int A, int B) in virtuals)
            {
                // A virtual pair whose anchors collapsed into one node adds nothing.
                if (_nodeOf[A] == _nodeOf[B]) continue;
                // The key is ordered (min, max), so A→B and B→A count as the same pair.
                if (!joined.Add((Math.Min(_nodeOf[A], _nodeOf[B]), Math.Max(_nodeOf[A], _nodeOf[B])))) continue;
                Edge e = new Edge(-1, 0, 0, _nodeOf[A], _nodeOf[B], Pos(A), Pos(B));
                edges.Add(e);
            }

            int[] degree = new int[NodeCount];
            // A node's degree counts every edge end at it, wall edges and virtual edges alike.
            foreach (Edge e in edges) { degree[e.N0]++; degree[e.N1]++; }
            return (edges, degree);
        }

        /// <summary>
        /// Each wall owns two slots, 2w and 2w+1, for its two ends; for example, wall 3 uses 6 and
        /// 7.
        /// </summary>
        static int Use(int w, int end) => w * 2 + end;

        public int Node(int wi, JoinSide side, WallJoin j)
            => side.Connection == Connection.AtStart ? Use(wi, 0)
             : side.Connection == Connection.AtEnd ? Use(wi, 1)
             : FindAnchor(wi, j.Point);
    }
}
