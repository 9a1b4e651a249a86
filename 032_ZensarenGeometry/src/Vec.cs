namespace Zensaren.Geometry;

/// <summary>A point or direction in the plane, in metres.</summary>
public record struct Vec2(double X, double Y)
{
    public static readonly Vec2 Zero = new(0, 0);

    public double Length => Math.Sqrt(X * X + Y * Y);
    public double LengthSquared => X * X + Y * Y;
    /// <summary>This vector turned a quarter anticlockwise.</summary>
    public Vec2 Perp => new(-Y, X);
    // Printed by its coordinates only: the derived Perp would print itself without end.
    public override readonly string ToString() => $"({X}, {Y})";

    /// <summary>This plan point lifted to height z.</summary>
    public Vec3 At(double z) => new(X, Y, z);

    /// <summary>This vector scaled to length 1; the zero vector stays zero.</summary>
    public Vec2 Normalized()
    {
        double l = Length;
        return l > 0 ? new(X / l, Y / l) : this;
    }

    /// <summary>The distance from this point to the outline of a closed ring.</summary>
    public double Distance(IReadOnlyList<Vec2> ring)
    {
        double best = double.PositiveInfinity;
        for (int i = 0; i < ring.Count; i++)
            best = Math.Min(best, Polyline2.SegmentDistance(this, ring[i], ring[(i + 1) % ring.Count]));
        return best;
    }

    public static double Dot(Vec2 a, Vec2 b) => a.X * b.X + a.Y * b.Y;
    /// <summary>The z of the 3D cross product: positive when b turns anticlockwise from a.</summary>
    public static double Cross(Vec2 a, Vec2 b) => a.X * b.Y - a.Y * b.X;

    public static Vec2 operator +(Vec2 a, Vec2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vec2 operator -(Vec2 a, Vec2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vec2 operator -(Vec2 a) => new(-a.X, -a.Y);
    public static Vec2 operator *(Vec2 a, double s) => new(a.X * s, a.Y * s);
}

/// <summary>A point or direction in space, in metres; Z is up. A point made from X and Y alone lies at Z = 0.</summary>
public record struct Vec3(double X, double Y, double Z = 0)
{
    public static readonly Vec3 Zero = new(0, 0, 0);
    public static readonly Vec3 UnitX = new(1, 0, 0);
    public static readonly Vec3 UnitY = new(0, 1, 0);
    public static readonly Vec3 UnitZ = new(0, 0, 1);

    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    public double SquaredLength => X * X + Y * Y + Z * Z;
    /// <summary>The plan position: X and Y, Z dropped.</summary>
    public Vec2 Xy => new(X, Y);
    public override readonly string ToString() => $"({X}, {Y}, {Z})";
    /// <summary>A hash of the exact coordinates: equal points share it.</summary>
    public int Hash => GetHashCode();

    /// <summary>This vector scaled to length 1; the zero vector stays zero.</summary>
    public Vec3 Normalized()
    {
        double l = Length;
        return l > 0 ? new(X / l, Y / l, Z / l) : this;
    }

    public static Vec3 Unit(Vec3 v) => v.Normalized();
    public static double Dot(Vec3 a, Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static Vec3 Cross(Vec3 a, Vec3 b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    public static double DistanceSquared(Vec3 a, Vec3 b) => (a - b).SquaredLength;

    public static Vec3 operator +(Vec3 a, Vec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vec3 operator -(Vec3 a, Vec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vec3 operator -(Vec3 a) => new(-a.X, -a.Y, -a.Z);
    public static Vec3 operator *(Vec3 a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vec3 operator *(double s, Vec3 a) => new(a.X * s, a.Y * s, a.Z * s);
}
