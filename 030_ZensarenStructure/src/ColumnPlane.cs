using Zensaren.Geometry;

namespace Zensaren.Structure;

/// <summary>
/// z = A + Bx·x + By·y. One plane per column top — a slab-mounted column lies in the
/// slab's plane, so the cap is level in X and Y by construction, whatever the column's
/// vertical is.
/// </summary>
public sealed record ColumnPlane(double A, double Bx, double By)
{
    public double Z(Vec2 p) => A + Bx * p.X + By * p.Y;
    /// <summary>
    /// The upward normal always has a positive Z component.
    /// </summary>
    public Vec3 Normal(bool up) =>
        (up ? new Vec3(-Bx, -By, 1) : new Vec3(Bx, By, -1)).Normalized();

    public ColumnPlane Raised(double dz) => this with { A = A + dz };

    public static ColumnPlane Of(Vec3 a, Vec3 b, Vec3 c)
    {
        var n = Vec3.Cross(b - a, c - a);
        // Dividing by n.Z requires three non-collinear points on a plane that is not vertical.
        double Bx = -n.X / n.Z, By = -n.Y / n.Z;
        return new ColumnPlane(a.Z - Bx * a.X - By * a.Y, Bx, By);
    }

    /// <summary>
    /// Slopes must agree within 1e-6 and heights at the given point within 5e-4.
    /// </summary>
    public bool Same(ColumnPlane o, Vec2 at)
        => Math.Abs(Bx - o.Bx) < 1e-6 && Math.Abs(By - o.By) < 1e-6
        && Math.Abs(Z(at) - o.Z(at)) < 5e-4;
}
