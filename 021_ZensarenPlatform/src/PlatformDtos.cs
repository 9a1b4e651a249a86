/*
 * Immutable records that carry render geometry, shared meshes, fine bodies and document undo/redo
 * state as plain values with no logic of their own.
 */
using System.Text.Json.Serialization;
using Zensaren.Alignments;
using Zensaren.Drawing;
using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>
/// Parts, Instance and Lines default to null, so callers may leave them out.
/// </summary>
public sealed record RenderItem(
    string NodeId, string Type, string? StoreyId, bool Editable, string Color,
    float[] Positions, float[] Normals, int[] Indices, float[] Edges,
    IReadOnlyList<PlanItemDto> Plan, double[] Snaps,
    IReadOnlyList<string> Diagnostics,
    IReadOnlyList<RenderPart>? Parts = null,
    RenderInstance? Instance = null,
    float[]? Lines = null);

public sealed record RenderInstance(string Mesh, float[] Matrix);

public sealed record SharedMesh(string Id, IReadOnlyList<RenderPart> Parts, float[] Box);

public sealed record FineBodies(int Lod, IReadOnlyList<FineBody> Items)
{
    /// <summary>
    /// Not a positional parameter, so it stays "coloured" unless an object initializer sets it.
    /// </summary>
    public string Vegetation { get; init; } = "coloured";
}

public sealed record DocState(bool CanUndo, bool CanRedo, string? UndoLabel, string? RedoLabel,
    bool Dirty, string? Path, int NodeCount, int EdgeCount);
