/*
 * Declares a two-point hatch segment and a hatch options record whose optional members have
 * defaults.
 */
using Zensaren.Geometry;

namespace Zensaren.Drawing.Hatch;

// ---------------------------------------------------------
// Types
// ---------------------------------------------------------
public readonly record struct HatchSegment(Vec2 A, Vec2 B);

/// <summary>
/// Only Scale is required; otherwise AngleDeg is zero, Origin null and MaxSegments 200,000.
/// </summary>
public sealed record HatchOptions(
    double Scale,
    double AngleDeg = 0.0,
    Vec2? Origin = null,
    int MaxSegments = 200_000
);
