namespace Zensaren.Protocol;

/// <summary>The folder of furniture library items the host keeps beside its templates.</summary>
public sealed class FurnitureLibrary
{
    public FurnitureLibrary(string folder) => Folder = folder;

    /// <summary>Where the items are kept.</summary>
    public string Folder { get; }
}
