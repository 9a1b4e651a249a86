using Zensaren.Geometry;

namespace Zensaren.Analysis.Solver;

/// <summary>
/// A piece of a surface to be meshed: its corners, the group it belongs to
/// and, where given, its normal and the element size wanted.
/// </summary>
/// <param name="Corners">The corners, as indices.</param>
public sealed record MeshPiece(
	IReadOnlyList<int> Corners,
	string Group,
	Vec3? Normal = null,
	double? Size = null);

/// <summary>A face of the mesh: the piece it was cut from and its corner nodes.</summary>
public sealed record MeshFace(int Piece, int[] Nodes);
