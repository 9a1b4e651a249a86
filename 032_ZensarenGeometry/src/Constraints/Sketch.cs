using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Zensaren.Geometry.Constraints;

/// <summary>A complete 2D problem: points + entities + constraints.</summary>
public sealed record Sketch(
    IReadOnlyList<SketchPoint> Points,
    IReadOnlyList<SketchEntity> Entities,
    IReadOnlyList<SketchConstraint> Constraints);
