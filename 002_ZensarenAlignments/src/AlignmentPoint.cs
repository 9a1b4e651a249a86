/*
 * Bundles the plan, profile and cant readings for one station; AlignmentPoint passes their common
 * values through as direct properties, giving null when the profile or cant layer is absent.
 */
using Zensaren.Geometry;

namespace Zensaren.Alignments;

public readonly record struct PlanPoint(double X, double Y, double Direction, double Curvature)
{
    public Vec2 P => new(X, Y);
    /// <summary>
    /// Unit normal a quarter turn counterclockwise from Tangent, with Direction in radians;
    /// Direction 0 gives (0, 1).
    /// </summary>
    public Vec2 Left => new(-Math.Sin(Direction), Math.Cos(Direction));
    public Vec2 Tangent => new(Math.Cos(Direction), Math.Sin(Direction));
}

public readonly record struct ProfilePoint(double Z, double Gradient, double Curvature);

public readonly record struct CantPoint(double CantLeft, double CantRight, double Superelevation, double Angle);

/// <summary>
/// One station along a line. A layer that is missing reads as null rather than zero.
/// </summary>
public sealed record AlignmentPoint(
    double S, double Station, PlanPoint Plan, ProfilePoint? Profile, CantPoint? Cant)
{
    public double X => Plan.X;
    public double Y => Plan.Y;
    public double Direction => Plan.Direction;
    public double Curvature => Plan.Curvature;
    /// <summary>
    /// Null-conditional access keeps Z null, not zero, when Profile is absent.
    /// </summary>
    public double? Z => Profile?.Z;
    public double? Gradient => Profile?.Gradient;
    public double? Superelevation => Cant?.Superelevation;
}
