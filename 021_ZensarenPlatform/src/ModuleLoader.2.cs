namespace Zensaren.Platform;

/// <summary>
/// Module loading support for the platform.
/// </summary>
public static class ModuleLoader
{
    /// <summary>
    /// JSON-serializable module manifest: the module id, its name, the
    /// assembly file that holds it and the ids of the modules it requires.
    /// </summary>
    public sealed record ModuleManifest(
        string Id,
        string Name,
        string Assembly,
        string[]? Requires = null);
}
