/*
 * Holds the eight shell stress resultants as one immutable value, with addition and scaling so
 * results can be summed or factored, and an index plus a name list that walk the components in the
 * same order.
 */
using Zensaren.Geometry;

namespace Zensaren.Analysis.Solver;

/// <summary>Shell stress resultants: membrane forces, moments and transverse shears.</summary>
public readonly record struct ShellForces(
    double Nx,
    double Ny,
    double Nxy,
    double Mx,
    double My,
    double Mxy,
    double Qx,
    double Qy
)
{
    /// <summary>
    /// Adds each component separately.
    /// </summary>
    public static ShellForces operator +(ShellForces a, ShellForces b) =>
        new(a.Nx + b.Nx, a.Ny + b.Ny, a.Nxy + b.Nxy, a.Mx + b.Mx, a.My + b.My, a.Mxy + b.Mxy, a.Qx + b.Qx, a.Qy + b.Qy);

    /// <summary>
    /// Scales all eight components, shears included.
    /// </summary>
    public static ShellForces operator *(ShellForces a, double k) =>
        new(a.Nx * k, a.Ny * k, a.Nxy * k, a.Mx * k, a.My * k, a.Mxy * k, a.Qx * k, a.Qy * k);

    /// <summary>Order: Nx Ny Nxy Mx My Mxy Qx Qy.</summary>
    public double this[int i] => i switch
    {
        0 => Nx,
        1 => Ny,
        2 => Nxy,
        3 => Mx,
        4 => My,
        5 => Mxy,
        6 => Qx,
        _ => Qy,
    };

    /// <summary>
    /// Names[i] labels this[i] for i from 0 to 7; the indexer returns Qy for any index other than 0
    /// to 6.
    /// </summary>
    public static readonly string[] Names =
    {
        "Nx", "Ny", "Nxy", "Mx", "My", "Mxy", "Qx", "Qy",
    };
}
