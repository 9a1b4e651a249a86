using Zensaren.Geometry;
using Zensaren.Platform.ProfileLibraries;

namespace Zensaren.Architecture;

/// <summary>
/// The hardware fitted to a part: its handle style, its height and an optional colour.
/// </summary>
public sealed record JoineryHardware(string Handle = "auto", double Height = 1.05, string? Color = null);

/// <summary>A cell of a cabinet's vertical grid, in world x and z; y is the shell's.</summary>
public readonly record struct CellRect(double X0, double X1, double Z0, double Z1);

/// <summary>
/// One constructed box — its role, its extent, and optionally the flat outline the part is cut to
/// with each hole as its own loop. <c>Member</c>, when not null, is the outline the part carries;
/// <c>Leaf</c> marks a door.
/// </summary>
public sealed record JoineryBox(string Role, Vec3 Min, Vec3 Max, IReadOnlyList<Vec2>? Profile = null, IReadOnlyList<IReadOnlyList<Vec2>>? Holes = null)
{
    public JoineryMember? Member  { get; init; }
    public bool           Leaf    { get; init; }
    public bool           Underfloor { get; init; }
}

/// <summary>An outline and its orientation in its box.</summary>
public sealed record JoineryMember(MemberOutline Outline, bool Upright, int Inward)
{
    /// <summary>
    /// Maps an outline point to face coordinates measured from the box centre. C runs along X when
    /// upright and along Z otherwise, with q.X multiplied by Inward; U is always the box's mid
    /// height plus q.Y. For example, with X 0 to 2, Y 0 to 1, Inward −1 and q (0.3, 0.1), the
    /// result is (0.7, 0.6).
    /// </summary>
    public (double C, double U) On(JoineryBox b, Vec2 q) =>
        Upright
            ? ((b.Min.X + b.Max.X) / 2 + Inward * q.X, (b.Min.Y + b.Max.Y) / 2 + q.Y)
            : ((b.Min.Z + b.Max.Z) / 2 + Inward * q.X, (b.Min.Y + b.Max.Y) / 2 + q.Y);
}
