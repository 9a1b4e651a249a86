using System.Collections.Generic;
using Zensaren.Geometry;

namespace Zensaren.Drawing.Import;

/// <summary>
/// INSERT entity: a block reference with per-instance scale, rotation and 1..n rectangular array
/// placement (<paramref name="Cols"/> × <paramref name="Rows"/> with the given spacings).
/// </summary>
public sealed record DxfInsert(string Block, Vec2 At, double Sx, double Sy, double RotationDeg,
    int Cols, int Rows, double ColSpacing, double RowSpacing, List<DxfText> Attribs) : DxfEntity
{
    /// <summary>
    /// Elevation sits outside the positional parameters, so deconstruction skips it, yet record
    /// equality still compares it; null means no elevation was set.
    /// </summary>
    public double? Z { get; init; }
}
