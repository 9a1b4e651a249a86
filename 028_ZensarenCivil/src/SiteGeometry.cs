using System.Linq;
using Zensaren.Drawing;
using Zensaren.Geometry;

namespace Zensaren.Civil;

/// <summary>Solid and path helpers for site parts: solids joining rings of EQUAL VERTEX COUNT,
/// and the directions along a path.</summary>
public static class SiteGeometry
{
    /// <summary>A solid spanning two equal-length rings of 3D vertices.</summary>
    public static Solid? Loft(IReadOnlyList<Vec3> a, IReadOnlyList<Vec3> b, string? tag = null)
    {
        // Vertex i of one ring joins vertex i of the other, so both rings need the same count and
        // matching order.
        if (a.Count < 3 || a.Count != b.Count)
            return null;
        var n = a.Count;
        var verts = new List<Vec3>(a);
        verts.AddRange(b);
        var faces = new List<Face>
        {
            Face(Enumerable.Range(0, n).Reverse().ToArray(), verts),       // the first ring, reversed
            Face(Enumerable.Range(n, n).ToArray(), verts),                 // the second ring
        };
        for (var i = 0; i < n; i++)
        {
            var j = (i + 1) % n;
            faces.Add(Face(new[] { i, j, n + j, n + i }, verts));          // each side quad
        }

        var solid = new Solid(verts.ToArray(), faces.ToArray(), tag);
        // A near-zero volume means the rings are coplanar or collapsed, and in that case no solid
        // is returned.
        if (Measure.Volume(solid) < 1e-12)
            return null;                                                   // degenerate
        // A solid wound to negative volume is reoriented.
        return Measure.SignedVolume(solid) < 0 ? SolidBuilder.Flip(solid) : solid;
    }

    /// <summary>A solid spanning an ORDERED stack of equal-length rings. The first and last rings
    /// cap the solid; every pair of neighbouring rings is joined by a quad band.</summary>
    public static Solid? LoftMany(IReadOnlyList<IReadOnlyList<Vec3>> rings, string? tag = null)
    {
        if (rings.Count < 2)
            return null;
        var n = rings[0].Count;
        if (n < 3 || rings.Any(r => r.Count != n))
            return null;
        var verts = rings.SelectMany(r => r).ToList();
        // This is the index of the first vertex of the last ring in the flattened list. For
        // example, with 3 rings of 4, it is 8.
        var last = (rings.Count - 1) * n;
        var faces = new List<Face>
        {
            Face(Enumerable.Range(0, n).Reverse().ToArray(), verts),       // first cap, reversed
            Face(Enumerable.Range(last, n).ToArray(), verts),              // last cap
        };
        for (var band = 0; band + 1 < rings.Count; band++)
            for (var i = 0; i < n; i++)
            {
                var j = (i + 1) % n;
                faces.Add(Face(new[] { band * n + i, band * n + j, (band + 1) * n + j, (band + 1) * n + i }, verts));
            }

        var solid = new Solid(verts.ToArray(), faces.ToArray(), tag);
        if (Measure.Volume(solid) < 1e-12)
            return null;
        return Measure.SignedVolume(solid) < 0 ? SolidBuilder.Flip(solid) : solid;
    }

    private static Face Face(int[] ring, List<Vec3> verts)
    {
        var nrm = VecMath.NewellNormal(ring.Select(i => verts[i]).ToList());
        // A degenerate face has a zero Newell normal; it falls back to +Z so that normalizing it
        // never divides by zero.
        return new Face(ring, Array.Empty<int[]>(), nrm.Length < 1e-15 ? Vec3.UnitZ : nrm.Normalized(), null);
    }

    /// <summary>Unit direction per path point: the bisector of its two segments (or the segment
    /// direction at an end), falling back to the previous direction on a degenerate joint — the
    /// miter a corner is drawn along.</summary>
    public static List<Vec2> Directions(IReadOnlyList<Vec2> path)
    {
        var d = new List<Vec2>();
        for (var i = 0; i < path.Count; i++)
        {
            var a = i > 0 ? (path[i] - path[i - 1]).Normalized() : default;
            var b = i + 1 < path.Count ? (path[i + 1] - path[i]).Normalized() : default;
            var dir = i == 0 ? b : i + 1 == path.Count ? a : a + b;
            // When two opposite segments cancel in a reversal, the incoming segment's direction is
            // used instead.
            if (dir.Length < 1e-9)
                dir = i == 0 ? b : a;
            // A path of coincident points still yields +X, so every direction is a unit vector.
            d.Add(dir.Length < 1e-9 ? new Vec2(1, 0) : dir.Normalized());
        }
        return d;
    }

    public static double Length(IReadOnlyList<Vec2> path) => Polyline2.Length(path);

    /// <summary>A deterministic xorshift generator, so a run is reproducible.</summary>
    public sealed class Random
    {
        private uint _s;

        /// <summary>
        /// A zero state would stay zero forever, so a seed of 0 is replaced with a fixed non-zero
        /// value.
        /// </summary>
        public Random(int seed) => _s = seed == 0 ? 0x9E3779B9 : (uint)seed;

        public double Next()
        {
            _s ^= _s << 13;
            _s ^= _s >> 17;
            _s ^= _s << 5;
            // Dividing by 2^32 gives a value in [0, 1).
            return _s / 4294967296.0;
        }
    }
}
