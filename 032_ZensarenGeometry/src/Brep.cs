namespace Zensaren.Geometry;

/// <summary>
/// A boundary representation: a solid as a list of vertices and planar polygon faces over them.
/// </summary>
public sealed record Solid(Vec3[] Vertices, Face[] Faces, string? Tag = null);

/// <summary>
/// A planar polygon face over a solid's vertex indices. It has an outer ring, any hole rings over the
/// same vertex list, and its normal.
/// </summary>
public sealed record Face(int[] Outer, int[][] Holes, Vec3 Normal, string? Tag = null);

/// <summary>
/// A polygon face as a builder receives it. It has an outer ring of vertex indices, optional hole rings,
/// an optional normal and an optional tag.
/// </summary>
public sealed record FaceInput(int[] Outer, int[][]? Holes = null, Vec3? Normal = null, string? Tag = null);

/// <summary>
/// One diagnostic observation about a built solid - boundary edges, non-manifold edges, inverted faces -
/// attributed to a face when it has one.
/// </summary>
public sealed record BrepDiagnostic(string Code, DiagnosticSeverity Severity, string Message, int? Face = null);
