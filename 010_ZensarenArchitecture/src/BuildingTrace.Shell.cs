using System;
using System.Collections.Generic;
using Zensaren.Geometry;

namespace Zensaren.Architecture;

public static partial class BuildingTrace
{
    /// <summary>Drop zero-length links and collinear pass-through points, keeping the
    /// arc-table parallel to the links. A link ending in a rise is the arc itself and is
    /// never folded away: its table row is what holds that rise.</summary>
    private static (List<Vec2> Corners, double[] Rises) Clean(List<Vec2> pts, List<double> rises)
    {
        {
            var p = pts;
            var r = rises;
            bool changed = true;
            // At least three corners are always kept, so the outline cannot collapse below a
            // triangle.
            while (changed && p.Count > 3)
            {
                changed = false;
                for (int i = 0; i < p.Count && p.Count > 3; i++)
                {
                    int j = (i + 1) % p.Count;
                    if ((p[j] - p[i]).Length < 1e-6)
                    {
                        // The zero-length link gives way to the one after it, rise and all.
                        r[i] = r[j];
                        p.RemoveAt(j);
                        r.RemoveAt(j);
                        changed = true;
                        // Indices shift after a removal, so the scan restarts from the beginning.
                        break;
                    }
                    int k = (i + p.Count - 1) % p.Count;
                    // The middle point may go only when the links on both sides of it are
                    // straight.
                    if (Math.Abs(r[k]) < 1e-9 && Math.Abs(r[i]) < 1e-9)
                    {
                        Vec2 ain = (p[i] - p[k]), aout = (p[j] - p[i]);
                        if (ain.Length > 1e-9 && aout.Length > 1e-9
                            && Math.Abs(Vec2.Cross(ain.Normalized(), aout.Normalized())) < 1e-9
                            && Vec2.Dot(ain, aout) > 0)
                        {
                            p.RemoveAt(i);
                            r.RemoveAt(i);
                            changed = true;
                            break;
                        }
                    }
                }
            }
            return (p, r.ToArray());
        }
    }
}
