/*
 * Declares the enumerations for sketch constraint kinds, sketch reference kinds, solve outcomes
 * and unknown kinds; the file holds no logic of its own.
 */
namespace Zensaren.Geometry.Constraints;

public enum ConstraintKind
{
    Coincident,
    PointOn,
    Horizontal,
    Vertical,
    Parallel,
    Perpendicular,
    Tangent,
    Equal,
    Symmetric,
    Midpoint,
    Fix,
    Distance,
    DistanceX,
    DistanceY,
    Radius,
    Diameter,
    Angle
}

public enum SketchRefKind { Point, Entity }
public enum SolveStatus { Solved, Underconstrained, Redundant, Conflicting, NotConverged }
public enum SketchUnknownKind { PointX, PointY, Radius }
