namespace Zensaren.Structure;

using System.Collections.Generic;
using Zensaren.Geometry;

/// <summary>The column a definition becomes.</summary>
/// <param name="Section">The solid cross sectional area that is extruded.</param>
/// <param name="DrawnBase">The bottom level drawn for the column.</param>
/// <param name="DrawnHeight">The straight height in the drawing.</param>
public sealed record BuiltColumn(
    Section Section,
    string Material,
    double DrawnBase,
    double DrawnHeight,
    ColumnEnd Top,
    ColumnEnd Bottom,
    IReadOnlyList<string> Problems)
{
    /// <summary>The bottom level of the cross sectional area.</summary>
    public double Base => Bottom.Axis;
    /// <summary>The length of the cross sectional area.</summary>
    public double Height => Top.Axis - Bottom.Axis;
    /// <summary>True if either end is shaped, or the base or height differ from the drawn ones.</summary>
    public bool Shaped => Top.Shaped || Bottom.Shaped
        || System.Math.Abs(Base - DrawnBase) > 1e-9 || System.Math.Abs(Height - DrawnHeight) > 1e-9;
}
