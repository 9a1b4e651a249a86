/*
 * Immutable records hold segment data for horizontal, vertical and cant layers and for a linear
 * placement; they carry values only, compare by value as records do, and nothing here checks them.
 */
using Zensaren.Geometry;
using System;
using System.Collections.Generic;

namespace Zensaren.Platform
{
  public sealed record IfcHorizontalSegment(
    string Type,
    Vec2 Start,
    double Direction,
    double StartRadius,
    double EndRadius,
    double Length,
    double? GravityCenterLineHeight = null
  );

  public sealed record IfcVerticalSegment(
    string Type,
    double StartDistAlong,
    double HorizontalLength,
    double StartHeight,
    double StartGradient,
    double EndGradient,
    double? Radius = null
  );

  /// <summary>
  /// Only the end cant values are nullable, so a cant segment may leave its end cant unset while
  /// its start cant is always given.
  /// </summary>
  public sealed record IfcCantSegment(
    string Type,
    double StartDistAlong,
    double HorizontalLength,
    double StartCantLeft,
    double? EndCantLeft,
    double StartCantRight,
    double? EndCantRight
  );

  public sealed record IfcCantLayer(
    double RailHeadDistance,
    IReadOnlyList<IfcCantSegment> Segments
  );

  public sealed record IfcLinearPlacementData(
    string AlignmentId,
    double DistanceAlong,
    Vec3 Origin,
    double Heading
  );
}
