using Zensaren.Platform;

namespace Zensaren.Graphs;

/// <summary>How much a graph may do. The limits keep a graph from hanging the model it runs in or
/// swallowing the computer it runs on; the refusals keep a graph from reading or writing files —
/// ours is a declarative language, and anything that reaches outside the model stays on the host.</summary>
public static class GraphLimits
{
    public const int MaxNodes = 500;
    public const int MaxWires = 2000;
    public const int MaxJson = 256 * 1024;
    public const int MaxItems = 10000;
    public const int MaxCalls = 2000;
    public const int MaxGhostFloats = 2_000_000;

    /// <summary>A preview evaluates on every call, so it answers quickly; a bake may afford more —
    /// and fails in full rather than reporting how far it got.</summary>
    public static readonly TimeSpan PreviewTime = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan BakeTime = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Prefixes match ordinally and by case, so "edit.batch" also refuses every command whose name
    /// merely begins with it.
    /// </summary>
    static readonly string[] RefusedPrefixes = ["graphs.", "scripting.", "link.", "project.", "version.", "share.", "edit.batch"];
    /// <summary>
    /// Parts match as ordinal substrings, which is why both casings are listed; "reimport" is
    /// refused, while "IMPORT" is not.
    /// </summary>
    static readonly string[] RefusedParts = ["import", "export", "Import", "Export"];

    /// <summary>
    /// Keys compare without regard to case, so "Path" and "DIR" count as path keys too.
    /// </summary>
    public static readonly HashSet<string> PathKeys = new(StringComparer.OrdinalIgnoreCase) { "path", "paths", "folder", "directory", "dir" };

    /// <summary>The commands a graph may not run, or null. A graph reads or writes files, and runs
    /// other graphs and scripts: files belong to the host, and scripts to the user who wrote them.</summary>
    public static string? Refused(string command)
    {
        // Null means the command may run. A name caught by either list, prefix or part, is
        // refused.
        if (!RefusedPrefixes.Any(p => command.StartsWith(p, StringComparison.Ordinal)) &&
            !RefusedParts.Any(p => command.Contains(p, StringComparison.Ordinal)))
            return null;
        return "„" + command + "” cannot run in a graph (it reads or writes files, or runs other graphs or scripts).";
    }
}
