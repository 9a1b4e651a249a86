/*
 * Evaluates transition curves on a normalized parameter xi from 0 to 1. Each shape has a value, a
 * derivative and an integral written as matching closed forms, chosen by a switch on
 * TransitionShape; in all three, the default arm serves Viennese and any unlisted shape. The two
 * Of overloads map horizontal element types and cant types onto the same shapes, returning null
 * for types that are not transitions. FresnelE sums the Fresnel integrals as a series for callers
 * working with clothoid-type curves.
 */
namespace Zensaren.Alignments;

/// <summary>Transition-shape functions on the normalized parameter xi ∈ [0,1]: shape, slope and integral,
/// for linear, Helmert, Bloss, cosine, sine and Viennese transitions.</summary>
public static class Transitions
{
    public const double FresnelMaxX2 = 8.0;

    /// <summary>
    /// Every arm rises from 0 at xi = 0 to 1 at xi = 1. At the Helmert split, xi = 0.5 gives 2·0.25
    /// = 0.5 from the first branch and 1 − 2·0.25 = 0.5 from the second, so the two parabolas meet.
    /// </summary>
    public static double Shape(TransitionShape kind, double xi) => kind switch
    {
        TransitionShape.Linear => xi,
        TransitionShape.Helmert => xi <= 0.5 ? 2 * xi * xi : 1 - 2 * (1 - xi) * (1 - xi),
        TransitionShape.Bloss => xi * xi * (3 - 2 * xi),
        TransitionShape.Cosine => 0.5 * (1 - Math.Cos(Math.PI * xi)),
        TransitionShape.Sine => xi - Math.Sin(2 * Math.PI * xi) / (2 * Math.PI),
        _ => Pow(xi, 4) * (35 - 84 * xi + 70 * xi * xi - 20 * Pow(xi, 3)),
    };

    /// <summary>Derivative of <see cref="Shape"/> with respect to xi.</summary>
    public static double Slope(TransitionShape kind, double xi) => kind switch
    {
        TransitionShape.Linear => 1,
        TransitionShape.Helmert => xi <= 0.5 ? 4 * xi : 4 * (1 - xi),
        TransitionShape.Bloss => 6 * xi * (1 - xi),
        TransitionShape.Cosine => 0.5 * Math.PI * Math.Sin(Math.PI * xi),
        TransitionShape.Sine => 1 - Math.Cos(2 * Math.PI * xi),
        _ => 140 * Pow(xi, 3) * (1 - 3 * xi + 3 * xi * xi - Pow(xi, 3)),
    };

    /// <summary>∫₀ˣ Shape.</summary>
    public static double Integral(TransitionShape kind, double xi) => kind switch
    {
        TransitionShape.Linear => xi * xi / 2,
        TransitionShape.Helmert => xi <= 0.5 ? 2.0 / 3 * Pow(xi, 3) : xi + 2.0 / 3 * Pow(1 - xi, 3) - 0.5,
        TransitionShape.Bloss => Pow(xi, 3) - Pow(xi, 4) / 2,
        TransitionShape.Cosine => 0.5 * (xi - Math.Sin(Math.PI * xi) / Math.PI),
        TransitionShape.Sine => xi * xi / 2 + (Math.Cos(2 * Math.PI * xi) - 1) / (4 * Math.PI * Math.PI),
        _ => Pow(xi, 5) * (7 - 14 * xi + 10 * xi * xi - 2.5 * Pow(xi, 3)),
    };

    /// <summary>Viennese-bend term ψ(y) = y²(1−4y+5y²−2y³) and its integral x³(1/3−x+x²−x³/3).</summary>
    public static double ViennesePsiTerm(double xi) => xi * xi * (1 - 4 * xi + 5 * xi * xi - 2 * Pow(xi, 3));

    /// <summary>
    /// ψ is zero at y = 1 (1 − 4 + 5 − 2 = 0), and its integral at 1 is 1/3 − 1 + 1 − 1/3 = 0, so
    /// the term adds no net area over a whole transition.
    /// </summary>
    public static double ViennesePsiTermIntegral(double xi) => Pow(xi, 3) * (1.0 / 3 - xi + xi * xi - Pow(xi, 3) / 3);

    /// <summary>
    /// Clothoid maps to Linear: its shape is the straight ramp xi.
    /// </summary>
    public static TransitionShape? Of(HorizontalType t) => t switch
    {
        HorizontalType.Clothoid => TransitionShape.Linear,
        HorizontalType.HelmertCurve => TransitionShape.Helmert,
        HorizontalType.BlossCurve => TransitionShape.Bloss,
        HorizontalType.CosineCurve => TransitionShape.Cosine,
        HorizontalType.SineCurve => TransitionShape.Sine,
        HorizontalType.VienneseBend => TransitionShape.Viennese,
        _ => null,
    };

    public static TransitionShape? Of(CantType t) => t switch
    {
        CantType.LinearTransition => TransitionShape.Linear,
        CantType.HelmertCurve => TransitionShape.Helmert,
        CantType.BlossCurve => TransitionShape.Bloss,
        CantType.CosineCurve => TransitionShape.Cosine,
        CantType.SineCurve => TransitionShape.Sine,
        CantType.VienneseBend => TransitionShape.Viennese,
        _ => null,
    };

    /// <summary>Power series of ∫₀ˣ cos t² dt (Plus) and ∫₀ˣ sin t² dt (Minus), at most 200 terms;
    /// the series alternates strongly for large x, the caller truncates.</summary>
    public static (double Plus, double Minus) FresnelE(double x)
    {
        var x2 = x * x;
        var term = x;
        double plus = 0, minus = 0;
        for (var k = 0; k < 200; k++)
        {
            var t = term / (2 * k + 1);
            // term holds x^(2k+1)/k!, and dividing by 2k+1 gives the k-th term of ∫ exp(i t²). k &
            // 3 applies i^k: the real parts (1, −1) go to Plus and the imaginary parts (i, −i) go
            // to Minus.
            switch (k & 3)
            {
                case 0: plus += t; break;
                case 1: minus += t; break;
                case 2: plus -= t; break;
                default: minus -= t; break;
            }

            // The 1e-300 keeps the threshold above zero, so x = 0 still stops at k = 3.
            if (Math.Abs(t) < 1e-18 * (Math.Abs(plus) + Math.Abs(minus) + 1e-300) && k > 2) break;
            term *= x2 / (k + 1);
        }

        return (plus, minus);
    }

    /// <summary>
    /// The exponents passed in this class are 3, 4 and 5, so they take the plain multiplication
    /// arms.
    /// </summary>
    static double Pow(double x, int n) => n switch
    {
        3 => x * x * x,
        4 => x * x * x * x,
        5 => x * x * x * x * x,
        _ => Math.Pow(x, n),
    };
}
