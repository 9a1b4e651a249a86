using Zensaren.Geometry;

namespace Zensaren.Rebar;

/// 철근 본체 경로의 세그먼트(직선은 두 끝점, 원호는 중심·반지름·시작각·sweep).
public abstract record Seg
{
    public abstract double Length { get; }
}

/// 직선 세그먼트.
public sealed record SegLine(Vec2 A, Vec2 B) : Seg
{
    /// <summary>
    /// Euclidean distance between endpoints, zero when A equals B.
    /// </summary>
    public override double Length => (B - A).Length;
}

/// 원호 세그먼트.
public sealed record SegArc(Vec2 C, double R, double A0, double Sweep) : Seg
{
    /// 길이 — R × |Sweep|.
    public override double Length => R * System.Math.Abs(Sweep);

    /// 호 위 점.
    public Vec2 At(double t)
    {
        // Angles are in radians, Sweep's sign sets direction: t=0 gives the start point, t=1 the
        // end, e.g. A0=0, Sweep=π/2 ends at C+(0,R).
        var a = A0 + Sweep * t;
        return C + new Vec2(System.Math.Cos(a), System.Math.Sin(a)) * R;
    }
}
