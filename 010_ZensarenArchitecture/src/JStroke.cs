using System.Collections.Generic;
using Zensaren.Geometry;

namespace Zensaren.Architecture;

/// <summary>One drawn stroke.</summary>
public sealed record JStroke(IReadOnlyList<Vec2> Pts, string Weight, bool Closed = false, bool Dashed = false);
