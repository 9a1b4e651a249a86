/*
 * Builds constraint records through static factories. Each factory picks a ConstraintKind and lays
 * out the reference list in a fixed order, wrapping point indices with SketchRef.Point and entity
 * indices with SketchRef.Entity. Several factories share one kind and differ only in how many refs
 * they supply and of which type. A consumer therefore has to tell the forms apart by Refs count
 * and ref type, not by Kind alone. Relations that carry no value keep the defaults Value 0 and
 * Driving true.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Zensaren.Geometry.Constraints;

/// <summary>
/// A constraint or deferred tool: which intended relation goes between which
/// references, with which value, and whether the value is driving or reference.
/// </summary>
public sealed record SketchConstraint(
    ConstraintKind Kind,
    IReadOnlyList<SketchRef> Refs,
    double Value = 0,
    bool Driving = true)
{
    /// <summary>
    /// Each helper passes the index through unchanged, and nothing here checks its range. A bad
    /// index is therefore stored in the record as given.
    /// </summary>
    static SketchRef P(int i) => SketchRef.Point(i);
    static SketchRef E(int i) => SketchRef.Entity(i);

    public static SketchConstraint Coincident(int p, int q) =>
        new(ConstraintKind.Coincident, [P(p), P(q)]);
    public static SketchConstraint PointOn(int point, int entity) =>
        new(ConstraintKind.PointOn, [P(point), E(entity)]);
    public static SketchConstraint Horizontal(int line) =>
        new(ConstraintKind.Horizontal, [E(line)]);
    /// <summary>
    /// Shares Horizontal with the line form. It is told apart by its refs: two point refs here, one
    /// entity ref there.
    /// </summary>
    public static SketchConstraint HorizontalPoints(int p, int q) =>
        new(ConstraintKind.Horizontal, [P(p), P(q)]);
    public static SketchConstraint Vertical(int line) =>
        new(ConstraintKind.Vertical, [E(line)]);
    /// <summary>
    /// Same split as the horizontal pair: two point refs here, one entity ref in Vertical(line).
    /// </summary>
    public static SketchConstraint VerticalPoints(int p, int q) =>
        new(ConstraintKind.Vertical, [P(p), P(q)]);
    public static SketchConstraint Parallel(int line1, int line2) =>
        new(ConstraintKind.Parallel, [E(line1), E(line2)]);
    public static SketchConstraint Perpendicular(int line1, int line2) =>
        new(ConstraintKind.Perpendicular, [E(line1), E(line2)]);
    /// <summary>
    /// Holds two entity refs. TangentAt keeps the same kind but appends two point refs after the
    /// entities, so a Refs count of 2 or 4 separates the forms.
    /// </summary>
    public static SketchConstraint Tangent(int entity1, int entity2) =>
        new(ConstraintKind.Tangent, [E(entity1), E(entity2)]);

    /// <summary>
    /// Tangency at a shared link end: entities tangent where their ENDS
    /// <paramref name="end1"/> and <paramref name="end2"/> coincide — the
    /// "joint between segments" (each entity must have that end).
    /// </summary>
    public static SketchConstraint TangentAt(int entity1, int end1, int entity2, int end2) =>
        new(ConstraintKind.Tangent, [E(entity1), E(entity2), P(end1), P(end2)]);
    public static SketchConstraint Equal(int entity1, int entity2) =>
        new(ConstraintKind.Equal, [E(entity1), E(entity2)]);
    public static SketchConstraint Symmetric(int p, int q, int line) =>
        new(ConstraintKind.Symmetric, [P(p), P(q), E(line)]);
    /// <summary>
    /// Same kind as Symmetric. The third ref is a point rather than an entity, and that difference
    /// is the only thing that marks this form.
    /// </summary>
    public static SketchConstraint SymmetricAboutPoint(int p, int q, int center) =>
        new(ConstraintKind.Symmetric, [P(p), P(q), P(center)]);
    public static SketchConstraint Midpoint(int point, int line) =>
        new(ConstraintKind.Midpoint, [P(point), E(line)]);
    public static SketchConstraint FixPoint(int point) =>
        new(ConstraintKind.Fix, [P(point)]);
    /// <summary>
    /// Fix accepts either a single point ref or a single entity ref.
    /// </summary>
    public static SketchConstraint FixEntity(int entity) =>
        new(ConstraintKind.Fix, [E(entity)]);

    /// <summary>
    /// Distance covers three layouts: two point refs here, a point ref and an entity ref in
    /// DistancePointLine, and a lone entity ref in Length.
    /// </summary>
    public static SketchConstraint Distance(int p, int q, double value, bool driving = true) =>
        new(ConstraintKind.Distance, [P(p), P(q)], value, driving);
    public static SketchConstraint DistancePointLine(int point, int line, double value, bool driving = true) =>
        new(ConstraintKind.Distance, [P(point), E(line)], value, driving);
    public static SketchConstraint Length(int line, double value, bool driving = true) =>
        new(ConstraintKind.Distance, [E(line)], value, driving);
    public static SketchConstraint DistanceX(int p, int q, double value, bool driving = true) =>
        new(ConstraintKind.DistanceX, [P(p), P(q)], value, driving);
    public static SketchConstraint DistanceXOfLine(int line, double value, bool driving = true) =>
        new(ConstraintKind.DistanceX, [E(line)], value, driving);
    /// <summary>
    /// A single point ref, which sets this form apart from the two-point and one-entity DistanceX
    /// forms.
    /// </summary>
    public static SketchConstraint DistanceXFromOrigin(int point, double value, bool driving = true) =>
        new(ConstraintKind.DistanceX, [P(point)], value, driving);
    public static SketchConstraint DistanceY(int p, int q, double value, bool driving = true) =>
        new(ConstraintKind.DistanceY, [P(p), P(q)], value, driving);
    public static SketchConstraint DistanceYOfLine(int line, double value, bool driving = true) =>
        new(ConstraintKind.DistanceY, [E(line)], value, driving);
    public static SketchConstraint DistanceYFromOrigin(int point, double value, bool driving = true) =>
        new(ConstraintKind.DistanceY, [P(point)], value, driving);
    public static SketchConstraint Radius(int entity, double value, bool driving = true) =>
        new(ConstraintKind.Radius, [E(entity)], value, driving);
    /// <summary>
    /// Diameter has its own kind, and the value is stored exactly as passed. For example,
    /// Diameter(e, 0.02) records 0.02, not a radius of 0.01.
    /// </summary>
    public static SketchConstraint Diameter(int entity, double value, bool driving = true) =>
        new(ConstraintKind.Diameter, [E(entity)], value, driving);
    /// <summary>
    /// The value is in radians. AngleToX reuses Angle with a single entity ref instead of two.
    /// </summary>
    public static SketchConstraint Angle(int line1, int line2, double radians, bool driving = true) =>
        new(ConstraintKind.Angle, [E(line1), E(line2)], radians, driving);
    public static SketchConstraint AngleToX(int line, double radians, bool driving = true) =>
        new(ConstraintKind.Angle, [E(line)], radians, driving);
}
