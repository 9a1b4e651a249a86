namespace Zensaren.Platform;

using Zensaren.Alignments;
using Zensaren.Geometry;
using Zensaren.PointClouds;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

/// <summary>A renderable part: a named, colored triangle mesh. Positions/Normals are float
/// arrays (xyzxyz…), Indices are triangle vertex indices. Edges hold the model line segments.
/// Material/HiddenBy: empty for a plain body; otherwise the part's material and the ids of the
/// bodies it is hidden by.
/// Key: stable per-part identity, or null.
/// Lods: optional simplified levels of detail.</summary>
public sealed record RenderPart(string Name, string Color, float[] Positions, float[] Normals,
    int[] Indices, float[] Edges, string? Material = null, string[]? HiddenBy = null,
    IReadOnlyList<RenderLod>? Lods = null, string? Key = null);

/// <summary>One simplified level of detail for a render part: a coarser version of its geometry (same layout as a
/// part, without materials — those live on the part) plus its error bound.</summary>
public sealed record RenderLod(float Error, float[] Positions, float[] Normals, int[] Indices, float[] Edges) {
    /// <summary>Builds LODs from a mesh's level set. Each level carries its own simplified edges, or the
    /// source mesh's edges when <paramref name="keepEdges"/> is set.</summary>
    public static IReadOnlyList<RenderLod>? Of(Zensaren.Geometry.TriMesh m, bool keepEdges = false) {
        // Levels may return null, and that null passes through unchanged, so callers must treat a
        // null Lods list as "no simplified levels" rather than as empty.
        var levels = Zensaren.Geometry.MeshSimplify.Levels(m);
        // With keepEdges every level reuses the source mesh's own edge array, so coarse levels
        // draw the full-detail model lines; the arrays are shared references, not copies. Without
        // it each level uses its simplified mesh's edges. ToList materializes the levels once
        // here, so the returned list is not re-simplified on each enumeration.
        return levels == null ? null
            : levels.Select(l => new RenderLod(l.Error, l.Mesh.Positions, l.Mesh.Normals, l.Mesh.Indices, keepEdges ? m.Edges : l.Mesh.Edges)).ToList();
    }
}

/// <summary>One face-group within a cap's mesh: a colored patch with its own Material and Part tag,
/// plus an optional Fill and Hatch.</summary>
public sealed record CapPart(int Part, string Color, string Material, float[] Positions,
    float[] Normals, int[] Indices, float[] Edges, string? Fill = null, float[]? Hatch = null);

/// <summary>One cap with its identity — NodeId keys the viewer's scene branch, Parts its face-groups.</summary>
public sealed record CapItem(string NodeId, IReadOnlyList<CapPart> Parts);

/// <summary>A node's body as a shared scene branch: the parts this node contributes under a stable
/// identity, so the client can cache them across renders.</summary>
public sealed record FineBody(string NodeId, IReadOnlyList<RenderPart> Parts);
