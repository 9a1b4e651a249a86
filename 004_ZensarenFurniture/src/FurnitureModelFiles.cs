namespace Zensaren.Furniture.Models;

/// <summary>The GLB files of the shipped models (assets/*.glb), embedded in the assembly as "{id}.glb".</summary>
internal static class FurnitureModelFiles
{
    /// <summary>A shipped model's bytes, or null when the assembly holds none for it.</summary>
    public static byte[]? Read(string id)
    {
        using var s = typeof(FurnitureModelFiles).Assembly.GetManifestResourceStream(id + ".glb");
        if (s == null) return null;
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }
}
