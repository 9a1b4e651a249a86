using System;
using System.Collections.Generic;
using Zensaren.Geometry;
using Zensaren.Platform;

namespace Zensaren.Architecture;

public static partial class BuildingTrace
{
    public sealed record Traced(List<Vec2> Corners, double[] Rises, IReadOnlyList<string> Walls)
    {
        /// <summary>
        /// The signing helper depends on the ring's winding direction, so the absolute value gives
        /// area regardless of winding.
        /// </summary>
        public double Area => Math.Abs(ArcOutline.SignedArea(Corners, Rises, null));
    }

    private sealed record Edge(
        int Wall,
        double S0, double S1,  // the sweep on the wall's core, wall-local coordinates
        int N0, int N1,        // node indices
        Vec2 P0, Vec2 P1)      // plan of the two ends; a virtual edge has Wall = -1
    {
    }
}
