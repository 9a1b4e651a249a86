using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Zensaren.Geometry;

/// <summary>
/// Each method takes the ring as an implicit closed loop; the last vertex joins back to the first,
/// so callers must not repeat the first point at the end.
/// </summary>
public static class VecMath
{
    /// <remarks>
    /// No null check. <paramref name="pts"/> is not null.
    /// </remarks>
    public static Vec3 NewellNormal(IReadOnlyList<Vec3> pts)
    {
        // Arrays and lists go to the span overload to avoid interface indexing; all three paths
        // sum identically.
        if (pts is Vec3[] a)
        {
            return NewellNormal((ReadOnlySpan<Vec3>)a);
        }
        if (pts is List<Vec3> l)
        {
            return NewellNormal(CollectionsMarshal.AsSpan(l));
        }
        double x = 0, y = 0, z = 0;
        for (int i = 0, n = pts.Count; i < n; i++)
        {
            Vec3 p = pts[i];
            Vec3 q = pts[(i + 1) % n];
            x += (p.Y - q.Y) * (p.Z + q.Z);
            y += (p.Z - q.Z) * (p.X + q.X);
            z += (p.X - q.X) * (p.Y + q.Y);
        }
        // Halved so the vector's length equals the polygon's area; its direction follows the
        // right-hand rule over the vertex order. An empty or collinear input gives the zero
        // vector.
        return new Vec3(x / 2, y / 2, z / 2);
    }

    public static Vec3 NewellNormal(ReadOnlySpan<Vec3> pts)
    {
        double x = 0, y = 0, z = 0;
        for (int i = 0, n = pts.Length; i < n; i++)
        {
            Vec3 p = pts[i];
            Vec3 q = pts[(i + 1) % n];
            x += (p.Y - q.Y) * (p.Z + q.Z);
            y += (p.Z - q.Z) * (p.X + q.X);
            z += (p.X - q.X) * (p.Y + q.Y);
        }
        return new Vec3(x / 2, y / 2, z / 2);
    }

    /// <summary>
    /// No null check. <paramref name="n"/> is not null.
    /// </summary>
    public static (Vec3 u, Vec3 v) PlaneBasis(Vec3 n)
    {
        Vec3 nn = n.Normalized();
        // The helper axis must not be near-parallel to the normal or the cross product collapses;
        // 0.9 picks Y when the normal lies close to X.
        Vec3 a = Math.Abs(nn.X) < 0.9 ? new(1, 0, 0) : new(0, 1, 0);
        Vec3 u = Vec3.Cross(nn, a).Normalized();
        // Both factors are unit and orthogonal, so v is already unit length and (u, v, nn) is
        // right-handed.
        Vec3 v = Vec3.Cross(nn, u);
        return (u, v);
    }

    /// <summary>
    /// Drops the normal component; a CCW ring seen from the normal's tip stays CCW in (u, v).
    /// </summary>
    public static Vec2 Project(Vec3 p, Vec3 u, Vec3 v) => new(Vec3.Dot(p, u), Vec3.Dot(p, v));
}

/// <summary>
/// <see cref="VecMath.NewellNormal(IReadOnlyList{Vec3})"/> in extension form, kept apart so that callers
/// under <c>using static VecMath</c> still find the plain method.
/// </summary>
public static class VecMathExtensions
{
    public static Vec3 NewellNormal(this IReadOnlyList<Vec3> pts) => VecMath.NewellNormal(pts);
}
