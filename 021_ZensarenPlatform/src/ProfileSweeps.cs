using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>Profile sweeps: a 2D profile transported along a polyline (Vec3 rings).
/// Coincident vertices of adjacent rings are collapsed; ends are capped.</summary>
public static class ProfileSweeps
{
    /// <summary>Sweeps the profile (X across the path, Y up from z0) along the line and
    /// closes it into a solid; null when the line or profile is degenerate.</summary>
    public static Solid? Along(IReadOnlyList<Vec2> line, IReadOnlyList<Vec2> profile, double z0,
        Vec2? startNormal = null, Vec2? endNormal = null,
        Func<double, double>? startReach = null, Func<double, double>? endReach = null, string tag = "sweep")
    {
        // Null rings mean fewer than two distinct line points or a profile of fewer than three
        // points, and no solid is built.
        var rings = Rings(line, profile, z0, startNormal, endNormal, startReach, endReach);
        return rings == null ? null : Solid(rings, tag);
    }

    /// <summary>One ring per distinct line point, placed along the mitre of the adjoining
    /// segment normals. End normals may be overridden; the reach functions push the first
    /// and last rings back or forward along the path per profile X.</summary>
    public static List<Vec3[]>? Rings(IReadOnlyList<Vec2> line, IReadOnlyList<Vec2> profile, double z0,
        Vec2? startNormal = null, Vec2? endNormal = null,
        Func<double, double>? startReach = null, Func<double, double>? endReach = null)
    {
        // Consecutive line points closer than 1e-7 are merged, so every segment has a usable
        // direction to normalise.
        var pts = new List<Vec2>();
        foreach (var p in line)
            if (pts.Count == 0 || (p - pts[^1]).Length > 1e-7) pts.Add(p);
        if (pts.Count < 2 || profile.Count < 3) return null;

        int n = pts.Count, segs = n - 1;
        var dirs = new Vec2[segs];
        var normals = new Vec2[segs];
        for (int i = 0; i < segs; i++)
        {
            dirs[i] = (pts[i + 1] - pts[i]).Normalized();
            normals[i] = dirs[i].Perp;
        }

        var rings = new List<Vec3[]>();
        for (int k = 0; k < n; k++)
        {
            // At the first and last point there is no neighbouring segment, so the override
            // normal, or else the end segment's own normal, stands in as the missing side.
            var before = k > 0 ? normals[k - 1] : startNormal ?? normals[0];
            var after = k < n - 1 ? normals[k] : endNormal ?? normals[segs - 1];
            var mitre = Mitre(before, after);
            var ring = new Vec3[profile.Count];
            for (int j = 0; j < profile.Count; j++)
            {
                var q = profile[j];
                // The mitre is not unit length, so a profile X is stretched by 1/cos of half the
                // turn and the walls keep their width through a corner. A 90° turn scales X by
                // about 1.414.
                var at = pts[k] + mitre * q.X;
                // Reach pushes only the first and last rings along the end segment direction, by
                // an amount that depends on profile X, so the end faces can be skewed to meet
                // another body.
                if (k == 0 && startReach != null) at -= dirs[0] * startReach(q.X);
                if (k == n - 1 && endReach != null) at += dirs[segs - 1] * endReach(q.X);
                ring[j] = at.At(z0 + q.Y);
            }
            rings.Add(ring);
        }
        return rings;

        // Near-reversals keep the incoming normal instead of blowing up.
        static Vec2 Mitre(Vec2 s, Vec2 t)
        {
            // For unit normals, (s + t) / (1 + s·t) is the mitre direction scaled so that its
            // projection onto each normal is 1.
            double w = Vec2.Dot(s, t);
            // At w = -1 the divisor is zero. Any turn sharper than about 162° (w < -0.95) falls
            // back to the incoming normal, giving a flat, unmitred joint instead of a
            // near-infinite offset.
            return w < -0.95 ? s : (s + t) * (1 / (1 + w));
        }
    }

    /// <summary>Closes a sequence of equally sized rings into a solid: side quads between
    /// neighbouring rings (degenerate ones reduced or skipped), start and end caps, and
    /// an outward orientation.</summary>
    public static Solid Solid(IReadOnlyList<Vec3[]> rings, string tag = "sweep")
    {
        var verts = new List<Vec3>();
        var index = new List<int[]>();
        for (int r = 0; r < rings.Count; r++)
        {
            var ids = new int[rings[r].Length];
            for (int i = 0; i < ids.Length; i++)
            {
                // A vertex that has not moved from the previous ring reuses that ring's index.
                // Zero-length sides then collapse into triangles or vanish instead of becoming
                // degenerate quads.
                if (r > 0 && (rings[r][i] - rings[r - 1][i]).Length < 1e-9)
                {
                    ids[i] = index[r - 1][i];
                    continue;
                }
                verts.Add(rings[r][i]);
                ids[i] = verts.Count - 1;
            }
            index.Add(ids);
        }

        var faces = new List<FaceInput>();
        // Every ring is assumed to have as many points as the first. A shorter ring would index
        // out of range.
        int count = rings[0].Length;
        for (int r = 0; r + 1 < index.Count; r++)
        {
            int[] lo = index[r], hi = index[r + 1];
            for (int i = 0; i < count; i++)
            {
                int next = (i + 1) % count;
                var face = new List<int>(4);
                // Repeated indices left by shared vertices are removed, so a quad may become a
                // triangle. Fewer than three indices means the side is dropped.
                foreach (var v in new[] { lo[i], lo[next], hi[next], hi[i] })
                    if (face.Count == 0 || face[^1] != v) face.Add(v);
                if (face.Count > 1 && face[^1] == face[0]) face.RemoveAt(face.Count - 1);
                if (face.Count >= 3) faces.Add(new FaceInput(face.ToArray(), null, null, "side"));
            }
        }
        // The start cap is reversed so that its winding runs opposite the end cap and both face
        // out of the solid.
        faces.Add(new FaceInput(Enumerable.Reverse(index[0]).ToArray(), null, null, "start"));
        faces.Add(new FaceInput(index[^1], null, null, "end"));

        var solid = SolidBuilder.Make(verts, faces, tag, 1e-6);
        // Orientation depends on profile winding and path direction. A negative signed volume
        // means the faces point inward, so the whole solid is flipped.
        return Measure.SignedVolume(solid) < 0 ? SolidBuilder.Flip(solid) : solid;
    }
}
