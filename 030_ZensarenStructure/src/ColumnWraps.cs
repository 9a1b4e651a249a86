using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>The outlines of the layers that wrap a column. The core is the convex hull of the section. Each
/// edge of the hull goes out by a layer's thickness where that layer covers the edge's face, and stays where it
/// doesn't. A corner lands where the two neighbouring displaced edges cross. All in plan.</summary>
public static class ColumnWraps
{
    /// <summary>The convex hull of the section's outline.</summary>
    public static IReadOnlyList<Vec2> Hull(Section s) => Polygon2.ConvexHull(s.Outline());

    /// <summary>The face an edge a→b lies on, by the larger part of its right-hand normal: "+x", "-x", "+y" or "-y".</summary>
    public static string FaceOf(Vec2 a, Vec2 b)
    {
        double x = b.Y - a.Y, y = a.X - b.X;
        // The 1e-12 slack means a 45° edge, where both parts are equal, counts as an x face.
        return Math.Abs(x) >= Math.Abs(y) - 1e-12 ? (x >= 0 ? "+x" : "-x") : y >= 0 ? "+y" : "-y";
    }

    /// <summary>Each vertex of the hull moved to where its two edges cross, after each edge (e runs from
    /// vertex e to e+1) is pushed to its right by its own distance in d.</summary>
    public static Vec2[] Offset(IReadOnlyList<Vec2> hull, IReadOnlyList<double> d)
    {
        int n = hull.Count;
        (Vec2, Vec2) line(int e) // a point and unit direction of the displaced edge e
        {
            var p = hull[e];
            var dir = (hull[(e + 1) % n] - p).Normalized();
            return (p + new Vec2(dir.Y, -dir.X) * d[e], dir);
        }
        var o = new Vec2[n];
        for (int i = 0; i < n; i++)
        {
            // Vertex i joins edge i−1, which comes in, and edge i, which goes out. The +n keeps
            // the index from going negative at i = 0.
            var (p, u) = line((i - 1 + n) % n);
            var (q, v) = line(i);
            // The cross of the two unit directions is zero only for parallel edges. The line
            // intersection divides by it.
            double w = Vec2.Cross(u, v);
            // On parallel edges, the start of the displaced outgoing edge is used, so a push by d
            // still moves the vertex.
            o[i] = Math.Abs(w) < 1e-12 ? q // the edges are parallel: nothing to cross
                : p + u * (Vec2.Cross(q - p, v) / w);
        }
        return o;
    }

    /// <summary>Per layer, the rings it wraps the column with. Where the layer covers every face, this is
    /// its outside and its inside together. Otherwise there is one ring for each run of covered faces. The
    /// second item is the outline outside the last layer.</summary>
    public static (List<List<IReadOnlyList<IReadOnlyList<Vec2>>>> Layers, IReadOnlyList<Vec2> Outer) Shapes(Section s, IReadOnlyList<WrapLayer> layers)
    {
        var hull = Hull(s);
        int n = hull.Count;
        var faces = Enumerable.Range(0, n).Select(e => FaceOf(hull[e], hull[(e + 1) % n])).ToArray();
        var prev = new double[n];
        var perLayer = new List<List<IReadOnlyList<IReadOnlyList<Vec2>>>>();
        // A hull of two points or fewer gives no layers. The outline returned is then the bare
        // hull.
        if (n < 3) return (perLayer, hull); // fewer than three corners: nothing to wrap
        foreach (var l in layers)
        {
            var covers = faces.Select(l.Covers).ToArray();
            // A face gets a layer's thickness only where that layer covers it. So an uncovered
            // face under a later layer keeps the earlier total offset.
            var cur = prev.Select((d, e) => covers[e] ? d + l.Thickness : d).ToArray();
            var outer = Offset(hull, cur);
            // This is the offset before this layer: the inside of this layer and the outside of
            // the one before.
            var center = Offset(hull, prev);
            var layer = new List<IReadOnlyList<IReadOnlyList<Vec2>>>();
            if (covers.All(c => c)) layer.Add([outer, center.Reverse().ToArray()]); // outside and inside of one closed wrap
            else if (covers.Any(c => c))
            {
                // Here at least one face is uncovered, so FindIndex never gives −1.
                int start = Array.FindIndex(covers, c => !c); // begin on an uncovered face so no run is split
                for (int k = 1; k <= n; k++)
                {
                    int i = (start + k) % n;
                    // Only a face that starts a run is used: covered, with the face before it
                    // uncovered.
                    if (!covers[i] || covers[(i - 1 + n) % n]) continue;
                    var run = new List<int>();
                    // The count cap keeps the walk bounded. A run can't wrap all the way round,
                    // because one face is uncovered.
                    for (int j = i; covers[j] && run.Count < n; j = (j + 1) % n) run.Add(j);
                    var ring = new List<Vec2>();
                    // A run of r faces has r+1 corners. The ring goes out along them and back
                    // along the same corners on the inside.
                    for (int x = 0; x <= run.Count; x++) ring.Add(outer[(run[0] + x) % n]);  // along the outside
                    for (int x = run.Count; x >= 0; x--) ring.Add(center[(run[0] + x) % n]); // back along the inside
                    layer.Add([ring]); // a run is one ring
                }
            }
            perLayer.Add(layer);
            prev = cur;
        }
        return (perLayer, Offset(hull, prev));
    }

    /// <summary>A section's outline in plan, at the column point and its rotation.</summary>
    public static IReadOnlyList<Vec2> Placed(Entity column, IReadOnlyList<Vec2> ring)
        => Place.Placed(ring, Place.Point(column, "at"), column.Num("rotation", 0)).ToList();
}
