using Zensaren.Geometry;
using System.Collections.Generic;

namespace Zensaren.Platform;

/// <summary>
/// IfcAnnotationCurve — a discipline marking (survey/road/structure/site container drawings).
/// Curves are point lists in METRES (2D on the drawing's plane as authored; typically z=0).
/// Predefined mirrors IfcAnnotationTypeEnum (UNDEFINED, CENTRELINE, SURVEY, MARK, TAG,
/// DIMENSION), forwarded verbatim; IfcPolyline structure (1..n points, ≥1 component).
/// </summary>
public sealed record IfcAnnotationCurve(
    IReadOnlyList<IReadOnlyList<Vec3>> Curves, string? Predefined, string? ObjectType);
