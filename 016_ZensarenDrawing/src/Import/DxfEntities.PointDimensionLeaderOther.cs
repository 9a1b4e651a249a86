using System.Collections.Generic;
using System;
using Zensaren.Geometry;

namespace Zensaren.Drawing.Import;

/// <summary>
/// A POINT in model space (group 10/20/30).
/// </summary>
public sealed record DxfPoint(Vec3 P) : DxfEntity
{
}

/// <summary>
/// A dimension entity, kept for what it is: its note text, the arrow and
/// landing points, and the rotation the file recorded.
/// </summary>
public sealed record DxfDimension(int Kind, Vec2 DefPoint, Vec2 TextMid,
    Vec2 P13, Vec2 P14, Vec2 P15, Vec2 P16,
    double RotationDeg, string Text, string Block) : DxfEntity;

/// <summary>
/// A leader entity, kept as its run of points.
/// </summary>
public sealed record DxfLeader(List<Vec2> Pts) : DxfEntity;

/// <summary>
/// Any other entity, kept by its type name.
/// </summary>
public sealed record DxfOther(string Type) : DxfEntity;
