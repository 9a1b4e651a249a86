using System;
using System.Collections.Generic;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Analysis;

/// <summary>
/// A user-defined load, given in the load case <see cref="CaseId"/>. An area load is a
/// pressure over a polygon, a line load acts along a segment, and a point load acts at a
/// node.
/// </summary>
public sealed record UserLoad(
    Entity Entity,
    string Kind,
    string CaseId,
    IReadOnlyList<Vec2> Points,
    double Z,
    double Value,
    string Direction)
{
    /// <summary>The vector of the named <see cref="Direction"/>.</summary>
    public Vec3 Dir => UserLoads.Vector(Direction);

    /// <summary>The action's kind: planar for an area, curve for a line, point otherwise.</summary>
    public string ActionKind => Kind switch
    {
        "area" => "planar",
        "line" => "curve",
        _ => "point"
    };

    /// <summary>The measure the intensity is read against: the polygon's area, the segment's length, or 1 for a point.</summary>
    public double Measure => Kind switch
    {
        "area" => Math.Abs(Polygon2.SignedArea(Points)),
        "line" => Points.Count == 2 ? (Points[1] - Points[0]).Length : 0,
        _ => 1
    };

    /// <summary>The total vertical action: intensity times measure, positive for a downward load.</summary>
    public double Vertical => Value * Measure * -Dir.Z;
}
