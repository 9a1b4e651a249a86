using System.Collections.Generic;
using Zensaren.Geometry;

namespace Zensaren.Geometry
{
  public static class MeshShading
  {
    // Maximum number of crease edges the adaptive threshold selector accepts.
    public const int EdgeBudget = 500_000;

    // creaseDeg: triangle pairs whose dihedral angle exceeds this are creases. The selector tries
    // creaseDeg, then 60 and 85 degrees, and keeps the first threshold whose crease count fits
    // edgeBudget; when none fits, no crease wire is emitted.
    public static TriMesh Smooth(System.ReadOnlySpan<double> xyz, System.ReadOnlySpan<int> tris, double creaseDeg = 30, int edgeBudget = EdgeBudget)
    {
      // Any trailing values beyond a multiple of three are ignored.
      int n = xyz.Length / 3;
      float[] pos = new float[n * 3];
      for (int i = 0; i < pos.Length; i++)
      {
        pos[i] = (float)xyz[i];
      }

      var sum = new float[n * 3];               // facet-normal accumulation (area-weighted, per vertex)
      int triCount = tris.Length / 3;
      var nrm = new (float X, float Y, float Z)[triCount];
      for (int i = 0; i < triCount; i++)
      {
        int a = tris[3 * i], b = tris[3 * i + 1], c = tris[3 * i + 2];
        // Triangles with an out-of-range index are skipped, but they are still copied into the
        // output index buffer.
        if (a < 0 || b < 0 || c < 0 || a >= n || b >= n || c >= n)
        {
          continue;
        }

        double e1x = xyz[3 * b] - xyz[3 * a], e1y = xyz[3 * b + 1] - xyz[3 * a + 1], e1z = xyz[3 * b + 2] - xyz[3 * a + 2];
        double e2x = xyz[3 * c] - xyz[3 * a], e2y = xyz[3 * c + 1] - xyz[3 * a + 1], e2z = xyz[3 * c + 2] - xyz[3 * a + 2];
        double cx = e1y * e2z - e1z * e2y, cy = e1z * e2x - e1x * e2z, cz = e1x * e2y - e1y * e2x;
        double m = System.Math.Sqrt(cx * cx + cy * cy + cz * cz);
        // A near-zero cross product, from collinear or repeated corners, leaves nrm[i] at zero.
        // Its dihedral cosine with any neighbour is then 0, which reads as a 90-degree angle.
        if (m < 1e-18)
        {
          continue;                             // degenerate: no face normal
        }

        nrm[i] = ((float)(cx / m), (float)(cy / m), (float)(cz / m));
        foreach (int v in new[] { a, b, c })
        {
          // The raw cross product is added, not the unit normal, so larger triangles weigh more in
          // the smoothed vertex normal.
          sum[3 * v] += (float)cx; sum[3 * v + 1] += (float)cy; sum[3 * v + 2] += (float)cz;
        }
      }

      for (int v = 0; v < n; v++)
      {
        float m = System.MathF.Sqrt(sum[3 * v] * sum[3 * v] + sum[3 * v + 1] * sum[3 * v + 1] + sum[3 * v + 2] * sum[3 * v + 2]);
        if (m > 0)
        {
          sum[3 * v] /= m; sum[3 * v + 1] /= m; sum[3 * v + 2] /= m;
        }
        else
        {
          // The vector is all zeros here, so setting Z gives (0, 0, 1).
          sum[3 * v + 2] = 1f;                  // isolated vertex: arbitrary upward normal
        }
      }

      // Undirected edge -> the (up to two) triangles touching it, for the dihedral test.
      var edges = new Dictionary<long, (int A, int B)>(triCount * 3 / 2, EdgeKeys.Comparer);
      for (int i = 0; i < triCount; i++)
      {
        for (int k = 0; k < 3; k++)
        {
          int u = tris[3 * i + k], v = tris[3 * i + (k + 1) % 3];
          if (u == v || u < 0 || v < 0 || u >= n || v >= n)
          {
            continue;
          }

          long key = EdgeKeys.Undirected(u, v);
          if (edges.TryGetValue(key, out var e))
          {
            // Only the first two triangles on an edge are recorded; any later ones are ignored.
            if (e.B < 0)
            {
              edges[key] = (e.A, i);            // third+ triangles sharing an edge: first two decide
            }
          }
          else
          {
            edges[key] = (i, -1);
          }
        }
      }

      // Per edge: dihedral between its first two touching triangles, or -2 for a boundary (one
      // triangle) which never welds.
      var dihed = new (long Key, float Cos)[edges.Count];
      int di = 0;
      foreach (var (key, tri) in edges)
      {
        // -2 lies below the cosine of every threshold, so boundary edges always count as creases.
        float cos = -2f;
        if (tri.B >= 0)
        {
          var Na = nrm[tri.A];                   // degenerate triangles keep a zero normal
          var Nb = nrm[tri.B];
          cos = Na.X * Nb.X + Na.Y * Nb.Y + Na.Z * Nb.Z;
        }

        dihed[di++] = (key, cos);
      }

      // Adaptive pick: strictest threshold whose crease count fits the budget.
      float maxCos = float.NaN;                 // NaN = no threshold fits: emit no crease wire
      // A larger angle has a smaller cosine and so fewer creases. For example, cos 30 = 0.866, cos
      // 60 = 0.5 and cos 85 = 0.087.
      foreach (double thr in new[] { creaseDeg, 60.000, 85.0 })
      {
        float c = (float)System.Math.Cos(thr * System.Math.PI / 180.0);
        int count = 0;
        foreach (var (_, cos) in dihed)
        {
          if (cos < c)
          {
            count++;
          }
        }

        // When even 85 degrees yields more than edgeBudget creases, maxCos stays NaN.
        if (count <= edgeBudget)
        {
          maxCos = c;
          break;
        }
      }

      var creases = new System.Collections.Generic.List<float>();
      if (!float.IsNaN(maxCos))
      {
        foreach (var (key, cos) in dihed)
        {
          if (cos >= maxCos)
          {
            continue;
          }

          var (u, v) = EdgeKeys.Ends(key);
          // Each crease adds six floats, which are its two endpoint positions.
          creases.AddRange(new[] { pos[3 * u], pos[3 * u + 1], pos[3 * u + 2], pos[3 * v], pos[3 * v + 1], pos[3 * v + 2] });
        }
      }

      var idx = new int[tris.Length];
      tris.CopyTo(idx);
      return new TriMesh(pos, sum, idx, creases.ToArray());
    }

    // World-space min/max over the position buffer. Fewer than three values -> null (nothing to
    // span).
    public static (Vec3 Min, Vec3 Max)? Bounds(System.ReadOnlySpan<double> xyz)
    {
      if (xyz.Length < 3)
      {
        return null;
      }

      double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
      double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
      // Only whole triples are read, so trailing values are skipped.
      for (int i = 0; i + 2 < xyz.Length; i += 3)
      {
        minX = System.Math.Min(minX, xyz[i]);
        minY = System.Math.Min(minY, xyz[i + 1]);
        minZ = System.Math.Min(minZ, xyz[i + 2]);
        maxX = System.Math.Max(maxX, xyz[i]);
        maxY = System.Math.Max(maxY, xyz[i + 1]);
        maxZ = System.Math.Max(maxZ, xyz[i + 2]);
      }

      return (new Vec3(minX, minY, minZ), new Vec3(maxX, maxY, maxZ));
    }
  }
}
