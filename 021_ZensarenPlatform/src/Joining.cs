using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>Per-end miter trim on a <see cref="JoinWall"/>'s centerline, relative to a join
/// node's position: <see cref="Left"/> is the clearance from the node to the wall's start,
/// <see cref="Right"/> to its end.</summary>
public readonly record struct EndCut(double Left, double Right)
{
    /// <summary>Zero-length cuts — the identity end-cut, same as no cut at all.</summary>
    public static readonly EndCut Square = new(0, 0);
}

/// <summary>
/// A wall as its centerline plus body-top and body-bottom elevations.
/// <see cref="Thickness"/> (<see cref="YMax"/> − <see cref="YMin"/>) is the body depth;
/// <see cref="FromThickness"/> builds the common centerline-derived pair.
/// </summary>
public sealed record JoinWall(Vec2 Start, Vec2 End, double YMin, double YMax, EndCut? StartCut = null, EndCut? EndCut = null)
{
    /// <summary>
    /// This is negative when YMin exceeds YMax, since the constructor does not order the pair;
    /// FromThickness with a negative thickness produces exactly that.
    /// </summary>
    public double Thickness => YMax - YMin;

    /// <summary>
    /// Derive (<see cref="YMin"/>, <see cref="YMax"/>) from <paramref name="alignment"/> + a
    /// thickness: <c>"center"</c> (the default) is symmetric about the path, <c>"left"</c>/
    /// <c>"right"</c> place the whole body on that side. <paramref name="offset"/> shifts the
    /// centerline prior to deriving (outboard walls).
    /// </summary>
    public static JoinWall FromThickness(Vec2 start, Vec2 end, double thickness,
        string alignment = "center", double offset = 0)
    {
        // Any alignment other than "left" or "right", including null-free typos or a different
        // case, falls to the centered split, so a 0.2 thickness gives (-0.1, 0.1) rather than
        // failing.
        var (lo, hi) = alignment switch
        {
            "left" => (-thickness, 0.0),
            "right" => (0.0, thickness),
            _ => (-thickness / 2, thickness / 2),
        };
        // The offset moves both edges equally, so Thickness stays the given value; for example
        // "right" with thickness 0.2 and offset 0.5 gives YMin 0.5 and YMax 0.7.
        return new JoinWall(start, end, lo + offset, hi + offset);
    }
}

/// <summary>One wall's role in a <see cref="WallJoin"/> — <see cref="Wall"/> is null for an
/// L-shape's terminal end or a cap point; <see cref="RunsThrough"/> marks the one wall a
/// through-style join heals across.</summary>
public sealed record JoinSide(Connection Connection, bool RunsThrough, JoinWall? Wall);

/// <summary>One detected meeting point between two or more walls, plus — if a single forced
/// wall arrangement could be inferred — the side-by-side resolution.</summary>
public sealed record WallJoin(
    JoinKind Kind,
    JoinStyle Style,
    Vec2 Point,
    char Relating,               // 'A' or 'B'
    JoinSide? A, JoinSide? B);   // Resolution; null where no clean pairing was found

/// <summary>Tuning knobs for <see cref="WallJoinDetection.DetectJoins"/>/<see
/// cref="WallJoinDetection.ResolveJoins(IReadOnlyList{WallJoin}, JoinOptions?)"/>.</summary>
public sealed record JoinOptions(
    double? Tolerance = null, char? Priority = null,
    JoinStyle Style = JoinStyle.Butt, char? Through = null, bool Extend = false);

/// <summary>A wall's body as a rectangle (or an L-shape's closed outline):
/// <see cref="Corners"/> in order, <see cref="Rectangular"/> marking whether the outline is a
/// plain four-corner box, <see cref="Length"/> the wall's unjoined path length.</summary>
public sealed record WallOutline(Vec2[] Corners, bool Rectangular, double Length);
