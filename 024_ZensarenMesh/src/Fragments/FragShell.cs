namespace Zensaren.Mesh.Fragments;

/// <summary>
/// forma-fragments' Shell: its points (x, y, z in threes), its faces as index loops,
/// the holes with the face each belongs to, a face id per profile, and whether the
/// indices are the big (32-bit) kind.
/// </summary>
public sealed record FragShell(
    float[] Points,
    int[][] Profiles,
    (int[] Indices, int Profile)[] Holes,
    ushort[] FaceIds,
    bool Big);
