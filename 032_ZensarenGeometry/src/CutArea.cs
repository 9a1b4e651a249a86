using System.Collections.Generic;

namespace Zensaren.Geometry;

/// <summary>A plan segment with the index of the rect that owns it.</summary>
public readonly record struct Seg2(Vec2 A, Vec2 B, int Owner);

/// <summary>A traced region: its loops and owner index.</summary>
public sealed record CutArea(List<Vec2[]> Loops, int Owner);
