using Zensaren.Geometry;
using System.Collections.Generic;

namespace Zensaren.Drawing.Import;

/// <summary>
/// SPLINE (NURBS) entity with knots, control points, weights and optional fit points.
/// </summary>
public sealed record DxfSpline(int Degree, List<double> Knots, List<Vec2> Controls,
    List<double> Weights, List<Vec2> Fits, bool Closed) : DxfEntity;
