namespace Zensaren.Analysis.Design;

/// <summary>
/// A named value with its unit, for display.
/// </summary>
public readonly record struct Shown(string Name, double Value, string Unit = "");
