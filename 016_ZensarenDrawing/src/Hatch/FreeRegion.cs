using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;

namespace Zensaren.Drawing.Hatch;

/// <summary>
/// A polygon with polygonal holes — the "free region" produced by punching the
/// opening footprints of the tiles that associate with a support out of that
/// support's outline.
/// </summary>
public sealed record FreeRegion(
    IReadOnlyList<Vec2> Outer,
    IReadOnlyList<IReadOnlyList<Vec2>> Islands)
{
    /// <summary>Net area: outer minus every island.</summary>
    public double Area
        => Math.Abs(Polygon2.SignedArea(Outer))
         - Islands.Sum(i => Math.Abs(Polygon2.SignedArea(i)));

    /// <summary>Gross area of the outer loop, before any islands.</summary>
    public double GrossArea => Math.Abs(Polygon2.SignedArea(Outer));
}
