/*
 * Holds one alignment as read from a model: start station, horizontal and vertical segments, cant,
 * plan points, and optional curves and referents, which default to null.
 */
using System.Collections.Generic;
using Zensaren.Alignments;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

public sealed record IfcAlignmentData(string Id, string Name, double StartStation,
    IReadOnlyList<IfcHorizontalSegment> Horizontal,
    IReadOnlyList<IfcVerticalSegment> Vertical,
    IfcCantLayer Cant, IReadOnlyList<Vec2> Plan,
    IfcAlignmentCurves Curves = null, IReadOnlyList<IfcReferentData> Referents = null);

public sealed record IfcReferentData(double DistanceAlong, string Name, string Type,
    double Station,  bool? HasIncreasingStation = null, double? IncomingStation = null);
