/*
 * Two immutable records hold stair railing settings and plan symbol options.
 */
namespace Zensaren.Architecture.Stairs;

/// <summary>
/// Only the first five parameters lack defaults.
/// </summary>
public sealed record StairRailing(
    string Sides,
    double Height,
    double BarSize,
    double PostSize,
    double PostSpacing,
    string Style = "bar",
    string Profile = "square",
    double BalusterSpacing = 0.11,
    double Inset = 0.05,
    double Extension = 0,
    string? Color = null);

/// <summary>
/// Every option has a default, so an empty constructor call works.
/// </summary>
public sealed record StairPlanSymbols(
    bool Numbers = false,
    bool Label = false,
    bool Up = true,
    string AboveCut = "dashed",
    string Break = "zigzag");
