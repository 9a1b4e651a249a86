/*
 * Groups two lists of StairPlanLine and two lists of Vec2 arrays.
 */
using System.Collections.Generic;
using Zensaren.Geometry;

namespace Zensaren.Architecture.Stairs;

/// <summary>
/// Record equality compares the list references, not their contents.
/// </summary>
public sealed record StairPlanSymbol(
    List<StairPlanLine> Lines,
    List<StairPlanLine> Walk,
    List<Vec2[]> Breaks,
    List<Vec2[]> Paths);
