namespace Zensaren.Platform;

public static partial class LibraryMerge
{
    /// <summary>
    /// A choice in the word the row uses: <c>replace</c> is <c>update</c>, and <c>keep</c> and
    /// <c>skip</c> stand in for each other where only the other is allowed.
    /// </summary>
    public static string Word(string c, IReadOnlyCollection<string> allowed) => c switch
    {
        "replace" => Update,
        Keep when !allowed.Contains(Keep) && allowed.Contains(Skip) => Skip,
        Skip when !allowed.Contains(Skip) && allowed.Contains(Keep) => Keep,
        _ => c,
    };
}
