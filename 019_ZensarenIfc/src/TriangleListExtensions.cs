/*
 * Reverses each triangle's winding by swapping its second and third indices.
 */
using System.Collections.Generic;
using Zensaren.Geometry;

namespace Zensaren.Ifc;

internal static class TriangleListExtensions
{
    public static void ReverseInPlace(this List<(int A, int B, int C)> t)
    {
        for (var i = 0; i < t.Count; i++) t[i] = (t[i].A, t[i].C, t[i].B);
    }
}
