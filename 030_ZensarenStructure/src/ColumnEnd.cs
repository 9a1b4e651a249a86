namespace Zensaren.Structure;

using System;
using System.Collections.Generic;
using Zensaren.Geometry;

/// <summary>What sits at one end of a column — completed or uncompleted.</summary>
///
/// <remarks>
/// The parts are the level of the cross sectional area (<c>Axis</c>), the parts of the end that
/// reduce to a plane (<c>Planes</c>), whether the end is a boolean outcome (<c>Boolean</c>), how far
/// the end reaches (<c>Reach</c>), and the solids that edit the end to its level (<c>Cutters</c>).
/// </remarks>
public sealed record ColumnEnd(
    string End,                       // "top" | "bottom"
    bool Attached,
    double Axis,                      // the level of the cross sectional area
    IReadOnlyList<ColumnPlane> Planes,// the parts of the end that are plain planes
    bool Boolean,
    double Reach,                     // how far the end extends
    IReadOnlyList<Solid> Cutters,     // what edits the end to its level
    Func<Vec2, double> At)            // the end's level over the section
{
    /// <summary>A level, with nothing in the end at all.</summary>
    public static ColumnEnd Flat(string end, double z, bool attached = false) =>
        new(end, attached, z, System.Array.Empty<ColumnPlane>(), false, z, System.Array.Empty<Solid>(), _ => z);

    /// <summary>True at the top end, false at the bottom.</summary>
    public bool Top => End == "top";

    /// <summary>Whether anything other than a level happens at this end.</summary>
    public bool Shaped => Planes.Count > 0 || Boolean;

    /// <summary>True when the end is exactly one plane, all the way across — the closed form.</summary>
    public bool OnePlane => Planes.Count == 1 && !Boolean;

    /// <summary>The prism the builder stands up at the footprint point <paramref name="p"/> —
    /// only the end's most extreme parts, since the cutters edit what lies out to this.</summary>
    public double Prism(Vec2 p) => OnePlane ? Planes[0].Z(p) : Shaped ? Reach : Axis;
}
