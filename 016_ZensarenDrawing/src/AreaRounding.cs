using System.Globalization;

namespace Zensaren.Drawing;

/// <summary>What a project expresses its areas in. Rounding is the answer to <c>"2.45 m"</c> printed beside
/// a <c>2.47</c>: a zone's gross and its apartments' net are the same two numbers, and the difference between
/// them shown on one <see cref="Legend"/> line reads as sloppiness. Three steps cover what people work in:
/// tenths, halves and whole units, in square metres or, for imperial projects, in square feet.</summary>
public static class AreaRounding
{
    /// <summary>Finest first; a stored step that is not one of them reads as none.</summary>
    public static readonly double[] Steps = [0.1, 0.5, 1];

    /// <summary>Square feet in one square metre.</summary>
    private const double SquareFeet = 10.763910417;

    /// <summary>
    /// This suffix is for metric text only and is shared by every caller. Imperial text always ends
    /// in " ft²".
    /// </summary>
    public static string SquareUnit { get; set; } = " m²";

    /// <summary>
    /// Only these two unit names count as imperial; any other, null included, is metric.
    /// </summary>
    static bool Imperial(string? units) => units is "ft-in" or "in";

    /// <summary>
    /// Casting to double? lets FirstOrDefault give null rather than 0 when no step matches. A match
    /// within 1e-9 returns the step itself, not the stored value.
    /// </summary>
    public static double? Read(double? v) =>
        v is not { } x ? null : Steps.Cast<double?>().FirstOrDefault(s => Math.Abs(s!.Value - x) < 1e-9);

    /// <summary>Half up to the nearest multiple of the step. The input is taken to four decimals first,
    /// because a measured value is where the fifth one is noise, and the result is taken to nine so that a
    /// multiple of 0.1 does not show as one part too much.</summary>
    public static double ToStep(double v, double step) =>
        Math.Round(Math.Floor(Math.Round(Math.Round(v, 4) / step, 9) + 0.5) * step, 9);

    /// <summary>An area as the project shows it: rounded to the step in the project's own unit, and handed
    /// back in square metres. Without a positive step, or for a value that is not finite, it stays as it is.</summary>
    public static double Shown(double m2, double? step, string? units = "mm") =>
        step is > 0 && double.IsFinite(m2)
            ? Imperial(units) ? ToStep(m2 * SquareFeet, step.Value) / SquareFeet : ToStep(m2, step.Value)
            : m2;

    /// <summary>What a total of zones says: every member is a zone's own number, and shown as itself, so the
    /// total is a sum of those; rounding the sum instead would read 27.7 for <c>20.7 + 7.0</c>.</summary>
    public static double Sum(IEnumerable<double> m2, double? step, string? units = "mm") =>
        m2.Sum(a => Shown(a, step, units));

    /// <summary>The places the chosen unit shows, which the step decides rather than being chosen directly:
    /// a number rounded to 0.1 or 0.5 has one, whole steps carry none. Without a step it is the fallback.</summary>
    public static int Decimals(double? step, int fallback) =>
        step is { } s ? s >= 1 ? 0 : s > 0 ? 1 : fallback : fallback;

    /// <summary>An area shown the way the drawings show one: fixed places and the square suffix, in
    /// the units the project works in.</summary>
    /// <param name="m2">The number it is handed, in square metres whatever the units; converted once, here.</param>
    public static string Text(double m2, double? step, string? units, bool withUnit = true)
    {
        // For imperial, Shown rounded in square feet and divided back, so multiplying here
        // recovers the step multiple up to noise. Example: 12.345 m² at step 0.5, metric, gives
        // 12.345 / 0.5 = 24.69 and floor(25.19) = 25, so "12.5 m²". Without a step, imperial shows
        // one place and metric two.
        var imperial = Imperial(units);
        // The rounding in Shown runs first, at the step; this only settles the conversion's noise.
        var n = Math.Round(Shown(m2, step, units) * (imperial ? SquareFeet : 1), 6)
                    .ToString("F" + Decimals(step, imperial ? 1 : 2), CultureInfo.InvariantCulture);
        return withUnit ? n + (imperial ? " ft²" : SquareUnit) : n;
    }
}
