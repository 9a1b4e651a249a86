using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;

namespace Zensaren.Drawing.Hatch;

/// <summary>
/// One drawn family of parallel lines of a pattern (a <c>.pat</c> definition line):
/// direction angle in degrees, offset origin (pattern units), the repeat along the lines
/// and the gap between the plain lines, and the dash pattern: positive is a drawn dash,
/// negative a gap, 0 a dot. Size- and density-free: laying the pattern in view scaling
/// happens later.
/// </summary>
public sealed record HatchLineFamily(
    double AngleDeg,
    Vec2 Origin,
    double DeltaX,
    double DeltaY,
    IReadOnlyList<double> Dashes)
{
    /// <summary>
    /// Records would compare the Dashes list by reference; this compares it element by element, so
    /// two families with equal dash values are equal.
    /// </summary>
    public bool Equals(HatchLineFamily? o)
        => o is not null && AngleDeg == o.AngleDeg && Origin == o.Origin && DeltaX == o.DeltaX
           && DeltaY == o.DeltaY && Dashes.SequenceEqual(o.Dashes);

    /// <summary>
    /// Only the dash count goes into the hash, so families that Equals calls equal always hash
    /// alike. Different dashes of the same length collide but stay unequal.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(AngleDeg, Origin, DeltaX, DeltaY, Dashes.Count);
}

/// <summary>
/// A hatch pattern: its name, description, line families and the units it lays in (paper by
/// default; <c>;%TYPE=MODEL</c> marks a real-size pattern).
/// </summary>
public sealed record HatchPattern(
    string Name,
    string Description,
    IReadOnlyList<HatchLineFamily> Families,
    HatchUnits Units = HatchUnits.Paper)
{
    /// <summary>
    /// The tile model of a pattern drawn from simple geometry, repeated once per tile and
    /// clipped to the boundary; null for the classic line-family patterns.
    /// </summary>
    public HatchTile? Tile { get; init; }

    /// <summary>
    /// A solid fill: a pattern with no lines and no tile, other than BATT, like the classic
    /// SOLID pattern, which draws the enclosed area as one solid filled shape.
    /// </summary>
    public bool Solid => Families.Count == 0 && Tile is null && !Name.Equals("BATT", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Families compare in order, each through the family's own element-wise Equals.
    /// </summary>
    public bool Equals(HatchPattern? o)
        => o is not null && Name == o.Name && Description == o.Description && Units == o.Units
           && Families.SequenceEqual(o.Families) && object.Equals(Tile, o.Tile);

    /// <summary>
    /// Counts stand in for the family list's contents, so patterns equal by Equals hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Name, Description, Families.Count, Units, Tile?.Width);
}
