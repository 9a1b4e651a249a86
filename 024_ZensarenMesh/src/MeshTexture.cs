namespace Zensaren.Mesh;

/// <summary>One exported texture: the file name a material points at, its MIME type,
/// its bytes as stored and its width and height.</summary>
public sealed record MeshTexture(string Name, string Mime, byte[] Bytes, double Width, double Height);
