using System.Collections.Generic;
using System.Linq;

namespace Zensaren.Mesh;

public sealed record MeshMaterial(
    string Name, float R, float G, float B, float Alpha, string Category,
    MeshTexture? Texture = null,
    Zensaren.Platform.MaterialLook? Look = null)
{
    /// <summary>
    /// Falls back to the plain look when none was given, so callers never see null.
    /// </summary>
    public Zensaren.Platform.MaterialLook Pbr => Look ?? Zensaren.Platform.MaterialLook.Plain;
    /// <summary>
    /// These maps are init-only extras that count toward Mapped even without a colour Texture.
    /// </summary>
    public MeshTexture? NormalMap { get; init; }
    public MeshTexture? BumpMap { get; init; }
    public MeshTexture? RoughnessMap { get; init; }
    public MeshTexture? OcclusionMap { get; init; }
    /// <summary>True when the material carries a colour texture and/or any
    /// of the additional maps.</summary>
    public bool Mapped => Texture != null || NormalMap != null || BumpMap != null || RoughnessMap != null || OcclusionMap != null;
    /// <summary>The set of non-null maps in a fixed order, each paired with
    /// its key.</summary>
    public IEnumerable<(string Key, MeshTexture Map)> Maps()
    {
        // Order is fixed: color, normal, bump, roughness, ao; callers pairing keys with positions
        // rely on it.
        if (Texture != null) yield return ("color", Texture);
        if (NormalMap != null) yield return ("normal", NormalMap);
        if (BumpMap != null) yield return ("bump", BumpMap);
        if (RoughnessMap != null) yield return ("roughness", RoughnessMap);
        if (OcclusionMap != null) yield return ("ao", OcclusionMap);
    }
}

/// <summary>A set of points with per-point colours.</summary>
public sealed record MeshCloud(string Name, float[] Positions, byte[] Colors);

/// <summary>
/// Material is an index, not a reference; Uvs is null when the part has no texture coordinates.
/// </summary>
public sealed record MeshPart(int Material, float[] Positions, float[] Normals, int[] Indices, float[]? Uvs = null);

public sealed record MeshElement(string? GlobalId, string Name, string IfcClass, string? Type,
    List<MeshPart> Parts, float[] Edges, List<MeshElement>? Children = null)
{
    /// <summary>True when the element has at least one child element.</summary>
    public bool IsAssembly => Children is { Count: > 0 };

    /// <summary>This element followed by all of its descendants, depth-first,
    /// each parent before its children.</summary>
    public IEnumerable<MeshElement> Flatten() =>
        Children != null ? [this, .. Children.SelectMany(c => c.Flatten())] : [this];
}
