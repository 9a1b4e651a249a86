/*
 * Groups triangles by face id and tries to rebuild each group as outer loops with holes. Of
 * buckets triangle indices per id, and Merge chains the boundary edges into loops, projects them
 * onto the face's plane and sorts them into outer loops and holes by winding. The geometry helpers
 * share the plane basis that Merge computes. A face that has one triangle, or fails any check, is
 * written out as its separate triangles instead.
 */
namespace Zensaren.Mesh.Fragments;

/// <summary>Rebuilds triangles that share a face id as polygons with holes.</summary>
public static class FragFaces
{
    /// <summary>Merges the triangles of each face into polygons with holes; faces that cannot be merged stay as single triangles.</summary>
    public static Polygons Of(float[] pts, int[] tris, ushort[] faceIds)
    {
        var result = new Polygons([], [], []);
        // Triangle indices per face id; order keeps first-appearance order, so the output follows
        // the input rather than the dictionary's order.
        var faces = new Dictionary<ushort, List<int>>();
        var order = new List<ushort>();
        for (var ti = 0; ti < faceIds.Length; ti++)
        {
            if (!faces.TryGetValue(faceIds[ti], out var list))
            {
                faces[faceIds[ti]] = list = [];
                order.Add(faceIds[ti]);
            }
            list.Add(ti);
        }

        foreach (var id in order)
        {
            var list = faces[id];
            // Merge writes to result only after every check passes, so a failed face adds nothing
            // before its triangles are appended here.
            if (list.Count == 1 || !Merge(pts, tris, list, id, result))
                foreach (var ti in list) { result.Profiles.Add([tris[ti * 3], tris[ti * 3 + 1], tris[ti * 3 + 2]]); result.FaceIds.Add(id); }
        }
        return result;
    }

    /// <summary>Merges every union edge used twice in opposite directions. Nesting determines the holes.</summary>
    static bool Merge(float[] pts, int[] tris, List<int> faceTris, ushort face, Polygons o)
    {
        // The summed cross products give an area-weighted normal, and total is the true 3D area
        // that is later used to test that the face is flat.
        double nx = 0, ny = 0, nz = 0, total = 0;
        var directed = new HashSet<(int, int)>();
        foreach (var ti in faceTris)
        {
            var (a, b, c) = (tris[ti * 3], tris[ti * 3 + 1], tris[ti * 3 + 2]);
            if (a == b || b == c || c == a) return false;
            var (ax, ay, az) = Cross(pts, a, b, c);
            nx += ax; ny += ay; nz += az;
            total += Math.Sqrt(ax * ax + ay * ay + az * az) / 2;
            // A directed edge seen twice means two triangles run the same way along it, which
            // would break the boundary trace below.
            if (!directed.Add((a, b)) || !directed.Add((b, c)) || !directed.Add((c, a))) return false;
        }

        var length = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        if (length < 1e-12 || total < 1e-12) return false;
        (nx, ny, nz) = (nx / length, ny / length, nz / length);

        // Edges whose reverse is also present are interior and cancel; the rest form the boundary.
        // For triangles (0,1,2) and (0,2,3), the edges 2→0 and 0→2 cancel, and next becomes 0→1,
        // 1→2, 2→3, 3→0. A vertex with two outgoing boundary edges would make the walk ambiguous,
        // so the merge is refused.
        var next = new Dictionary<int, int>();
        foreach (var (a, b) in directed)
        {
            if (directed.Contains((b, a))) continue;
            if (!next.TryAdd(a, b)) return false;
        }
        if (next.Count < 3) return false;

        var loops = new List<List<int>>();
        var used = new HashSet<int>();
        foreach (var start in next.Keys)
        {
            if (used.Contains(start)) continue;
            var loop = new List<int>();
            var current = start;
            while (used.Add(current))
            {
                loop.Add(current);
                if (!next.TryGetValue(current, out current)) return false;
            }
            // Stopping anywhere but start means the walk ran into a vertex already taken by this
            // loop or an earlier one.
            if (current != start || loop.Count < 3) return false;
            loops.Add(loop);
        }

        // u × v equals n, so a positive signed area means counterclockwise as seen from the normal
        // side: outer loops are positive and holes are negative.
        var (ux, uy, uz, vx, vy, vz) = Basis(nx, ny, nz);
        var exterior = new List<(List<int> Loop, double Area)>();
        var candidateHoles = new List<List<int>>();
        double signed = 0;
        foreach (var loop in loops)
        {
            var area = SignedArea(pts, loop, ux, uy, uz, vx, vy, vz);
            if (Math.Abs(area) < 1e-14) return false;
            signed += area;
            if (area > 0) exterior.Add((loop, area));
            else candidateHoles.Add(loop);
        }
        // The signed loop areas add up to the triangles' area projected onto the plane, which
        // equals total only if every triangle lies flat and faces the mean normal. For a unit
        // square the allowed gap is 1e-6.
        if (exterior.Count == 0 || Math.Abs(signed - total) > 1e-6 * Math.Max(total, 1e-3)) return false;

        var owner = new int[candidateHoles.Count];
        for (var i = 0; i < candidateHoles.Count; i++)
        {
            // With a single outer loop, every hole belongs to it even if the point test misses.
            // Otherwise the smallest outer loop that contains the hole's first vertex wins, and
            // finding none means failure.
            owner[i] = exterior.Count == 1 ? 0 : -1;
            var (px, py) = Flat(pts, candidateHoles[i][0], ux, uy, uz, vx, vy, vz);
            var ownerArea = double.MaxValue;
            for (var j = 0; j < exterior.Count; j++)
                if (exterior[j].Area < ownerArea && Contains(pts, exterior[j].Loop, px, py, ux, uy, uz, vx, vy, vz))
                {
                    ownerArea = exterior[j].Area;
                    owner[i] = j;
                }
            if (owner[i] < 0) return false;
        }

        // The merge is refused when the profile count would exceed ushort.MaxValue.
        var capacity = o.Profiles.Count + exterior.Count;
        if (capacity > ushort.MaxValue) return false;
        var exteriorBase = o.Profiles.Count;
        foreach (var outer in exterior)
        {
            o.Profiles.Add([.. outer.Loop]);
            o.FaceIds.Add(face);
        }
        for (var i = 0; i < candidateHoles.Count; i++) o.Holes.Add(([.. candidateHoles[i]], exteriorBase + owner[i]));
        return true;
    }

    /// <summary>
    /// Cross product of ab and ac; its length is twice the triangle's area.
    /// </summary>
    static (double X, double Y, double Z) Cross(float[] p, int a, int b, int c)
    {
        (double abx, double aby, double abz) = (p[b * 3] - p[a * 3], p[b * 3 + 1] - p[a * 3 + 1], p[b * 3 + 2] - p[a * 3 + 2]);
        (double acx, double acy, double acz) = (p[c * 3] - p[a * 3], p[c * 3 + 1] - p[a * 3 + 1], p[c * 3 + 2] - p[a * 3 + 2]);
        return (aby * acz - abz * acy, abz * acx - abx * acz, abx * acy - aby * acx);
    }

    static (double Ux, double Uy, double Uz, double Vx, double Vy, double Vz) Basis(double nx, double ny, double nz)
    {
        // The reference axis is x unless the normal lies close to x, which keeps the cross product
        // below well away from zero; u = r × n and v = n × u.
        var (rx, ry, rz) = Math.Abs(nx) < .9 ? (1.0, 0.0, 0.0) : (0.0, 1.0, 0.0);
        var (ux, uy, uz) = (ry * nz - rz * ny, rz * nx - rx * nz, rx * ny - ry * nx);
        var length = Math.Sqrt(ux * ux + uy * uy + uz * uz);
        (ux, uy, uz) = (ux / length, uy / length, uz / length);
        return (ux, uy, uz, ny * uz - nz * uy, nz * ux - nx * uz, nx * uy - ny * ux);
    }

    static (double X, double Y) Flat(float[] p, int i, double ux, double uy, double uz,
        double vx, double vy, double vz) => (p[i * 3] * ux + p[i * 3 + 1] * uy + p[i * 3 + 2] * uz,
        p[i * 3] * vx + p[i * 3 + 1] * vy + p[i * 3 + 2] * vz);

    static double SignedArea(float[] p, List<int> loop, double ux, double uy, double uz,
        double vx, double vy, double vz)
    {
        double area = 0;
        for (var i = 0; i < loop.Count; i++)
        {
            var (ax, ay) = Flat(p, loop[i], ux, uy, uz, vx, vy, vz);
            var (bx, by) = Flat(p, loop[(i + 1) % loop.Count], ux, uy, uz, vx, vy, vz);
            area += ax * by - bx * ay;
        }
        return area / 2;
    }

    static bool Contains(float[] p, List<int> loop, double px, double py, double ux, double uy,
        double uz, double vx, double vy, double vz)
    {
        var inside = false;
        for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
        {
            var (xi, yi) = Flat(p, loop[i], ux, uy, uz, vx, vy, vz);
            var (xj, yj) = Flat(p, loop[j], ux, uy, uz, vx, vy, vz);
            // Even-odd ray test toward +x: each edge that straddles py and is crossed to the right
            // of px flips inside.
            if ((yi > py) != (yj > py) && px < (xj - xi) * (py - yi) / (yj - yi) + xi) inside = !inside;
        }
        return inside;
    }

    /// <summary>Outer loops as vertex indices, holes with the index of their outer loop, and a face id per outer loop.</summary>
    public sealed record Polygons(List<int[]> Profiles, List<(int[] Loop, int Exterior)> Holes,
        List<ushort> FaceIds);
}
