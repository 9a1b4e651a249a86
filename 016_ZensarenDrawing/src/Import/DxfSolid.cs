using Zensaren.Geometry;

namespace Zensaren.Drawing.Import;

/// <summary>
/// Filled triangle (<c>SOLID</c>) or quadrilateral (<c>3DFACE</c>) entity with its corners in
/// CAD-space order: bottom-left, bottom-right, top-left, top-right (triangles repeat the last
/// corner).
/// </summary>
public sealed record DxfSolid(Vec2[] Pts) : DxfEntity;
