/*
 * Twelve-point Gauss–Legendre quadrature with nodes and weights built once in the static
 * constructor, plus adaptive bisection. IntegrateHeading integrates (cos θ, sin θ) over distance,
 * giving the plan displacement of a curve from its heading function. Integrate does the same for a
 * scalar function.
 */
using Zensaren.Geometry;

namespace Zensaren.Alignments;

public static class Quadrature
{
    private const int Order = 12;
    private static readonly double[] Nodes;
    private static readonly double[] Weights;

    static Quadrature()
    {
        Nodes = new double[Order];
        Weights = new double[Order];
        for (int i = 1; i <= Order; i++)
        {
            // Starts from an approximation of the i-th root of P12 and refines it by Newton, using
            // the three-term recurrence for P12 and the derivative formula on the next line.
            double x = Math.Cos(Math.PI * (i - 0.25) / (Order + 0.5));
            double dp = 0;
            for (int it = 0; it < 100; it++)
            {
                double p0 = 1, p1 = x;
                for (int k = 2; k <= Order; k++)
                {
                    double p2 = ((2 * k - 1) * x * p1 - (k - 1) * p0) / k;
                    p0 = p1; p1 = p2;
                }
                dp = Order * (x * p1 - p0) / (x * x - 1);
                double old = x;
                x = old - p1 / dp;
                if (Math.Abs(x - old) < 1e-16) break;
            }
            Nodes[i - 1] = x;
            // Weight 2 / ((1 − x²) · P12′(x)²).
            Weights[i - 1] = 2 / ((1 - x * x) * dp * dp);
        }
    }

    private static Vec2 Panel(Func<double, double> theta, double a, double b)
    {
        // Maps the nodes from [-1, 1] onto [a, b] through midpoint m and half-width h; b < a gives
        // negative h and a reversed sign.
        double h = (b - a) / 2, m = (a + b) / 2;
        double sx = 0, sy = 0;
        for (int i = 0; i < Order; i++)
        {
            double th = theta(m + h * Nodes[i]);
            sx += Weights[i] * Math.Cos(th);
            sy += Weights[i] * Math.Sin(th);
        }
        return new Vec2(sx * h, sy * h);
    }

    private static Vec2 Adaptive(Func<double, double> theta, double a, double b, Vec2 whole, double tol, int depth)
    {
        double m = (a + b) / 2;
        var left = Panel(theta, a, m);
        var right = Panel(theta, m, b);
        var sum = left + right;
        // Accepts the halves when their sum matches the whole panel within tol or depth reaches
        // 24; the tolerance halves at each level so the leaves share the caller's budget.
        if (depth >= 24 || (sum - whole).Length <= tol) return sum;
        return Adaptive(theta, a, m, left, tol / 2, depth + 1) + Adaptive(theta, m, b, right, tol / 2, depth + 1);
    }

    public static Vec2 IntegrateHeading(Func<double, double> theta, double a, double b, double tol = 1e-12, double maxPanel = 50.0, double turnRate = 0.0)
    {
        if (b == a) return new Vec2(0, 0);
        double len = Math.Abs(b - a);
        // One panel per 50 units, and enough that each turns at most 0.5 rad at turnRate; e.g.
        // length 120 at 0.02 gives max(3, 5) = 5. The tolerance is split evenly across panels.
        int panels = Math.Max(1, Math.Max((int)Math.Ceiling(len / maxPanel), (int)Math.Ceiling(len * turnRate / 0.5)));
        double sx = 0, sy = 0;
        for (int i = 0; i < panels; i++)
        {
            double pa = a + (b - a) * i / panels, pb = a + (b - a) * (i + 1) / panels;
            var v = Adaptive(theta, pa, pb, Panel(theta, pa, pb), tol / panels, 0);
            sx += v.X; sy += v.Y;
        }
        return new Vec2(sx, sy);
    }

    public static double Integrate(Func<double, double> f, double a, double b, double tol = 1e-12)
    {
        double Rule(double p, double q)
        {
            double h = (q - p) / 2, m = (p + q) / 2, s = 0;
            for (int i = 0; i < Order; i++) s += Weights[i] * f(m + h * Nodes[i]);
            return s * h;
        }
        double Rec(double p, double q, double whole, double t, int depth)
        {
            double m = (p + q) / 2;
            double l = Rule(p, m), r = Rule(m, q);
            if (depth >= 24 || Math.Abs(l + r - whole) <= t) return l + r;
            return Rec(p, m, l, t / 2, depth + 1) + Rec(m, q, r, t / 2, depth + 1);
        }
        return Rec(a, b, Rule(a, b), tol, 0);
    }
}

public sealed record ShiftBand(double From, double To, double Min, double Max);
