namespace Zensaren.Platform;

/// <summary>
/// Shop drawings: the sheets of one element, drawn as its <see cref="DrawingRule"/> says
/// (rules come from the <see cref="IDrawingRules"/> services).
/// </summary>
public static class ShopDrawings
{
    /// <summary>The papers a rule is developed for when it names none: every paper the sheets declare.</summary>
    public static readonly IReadOnlyList<string> DefaultPapers = [.. Sheets.Papers.Keys];

    /// <summary>The shop drawings' part of the view module. No command of theirs is among the
    /// engine's jobs yet, so nothing is registered here.</summary>
    public static void Register(IModuleRegistry r) { }
}
