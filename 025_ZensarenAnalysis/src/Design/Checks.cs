using Zensaren.Analysis.Solver;

namespace Zensaren.Analysis.Design;

/// <summary>
/// The buckling length used for one axis, where it came from and why, with
/// the αcr length, factor and mode it was weighed against.
/// </summary>
public sealed record UsedLength(double Lcr, string Source, string How,
    double? FromAlpha = null, double? Alpha = null, int? Mode = null);

/// <summary>
/// Text is the combined explanation shown for both axes.
/// </summary>
public sealed record SetLengths(UsedLength Y, UsedLength Z, string Text);

public static class BucklingLengthRule
{
    /// <summary>
    /// Past this multiple of the member length an αcr buckling length is
    /// flagged in the explanation; it is still used.
    /// </summary>
    public const double Long = 3;

    /// <summary>
    /// A given length wins over everything, then second order, then the αcr length; the αcr data is
    /// still recorded for display.
    /// </summary>
    public static UsedLength Choose(double l, double kL, double? given,
                                    AxisLength? a, bool secondOrder, string? why = null)
    {
        if (given is { } g)
            return new UsedLength(g, "given", "the length given", a?.Lcr, a?.Alpha, a?.Mode);
        if (secondOrder)
            return new UsedLength(kL, "k", "second order on: the non-sway length (EN 1993-1-1 5.2.2(3)b)",
                a?.Lcr, a?.Alpha, a?.Mode);
        if (a is null)
            return new UsedLength(kL, "k", why
                ?? "no buckling mode of the structure bends it this way", null);
        // The αcr length only replaces k·L when it is longer, so k·L is the lower bound.
        if (a.Lcr <= kL)
            return new UsedLength(kL, "k",
                $"αcr's length {Checks.F(a.Lcr, "0.##")} m is under k·L: k·L kept", a.Lcr, a.Alpha, a.Mode);
        var how = $"from αcr = {Checks.F(a.Alpha, "0.##")} (mode {a.Mode}): π√(EI/(αcr NEd))";
        // With l = 4 m the note is added once the αcr length passes 12 m.
        if (a.Lcr > Long * l)
            how += $", over {Checks.F(Long, "0.#")} L: look at the model (a column left unrestrained, a frame only just stable)";
        return new UsedLength(a.Lcr, "alpha", how, a.Lcr, a.Alpha, a.Mode);
    }
}
