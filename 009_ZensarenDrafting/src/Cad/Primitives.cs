/*
 * Immutable line and arc segment records share one base; another record groups point lists.
 */
namespace Zensaren.Drafting.Cad;

using System.Collections.Generic;
using Zensaren.Geometry;

/// Geometric primitive segments.
public abstract record Prim;
public sealed record SegP(Vec2 A, Vec2 B) : Prim;
public sealed record ArcP(Vec2 C, double R, double Start, double End, bool Full) : Prim;

/// <summary>
/// Equality compares these lists by reference, not contents.
/// </summary>
public sealed record KeyPoints(
    List<Vec2> Endpoints,
    List<Vec2> Midpoints,
    List<Vec2> Centers,
    List<Vec2> Quadrants);
