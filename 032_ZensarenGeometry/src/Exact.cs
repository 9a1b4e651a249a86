namespace Zensaren.Geometry;

/// <summary>A straight edge through <see cref="Origin"/> along <see cref="Direction"/>.</summary>
public sealed record LineCurve(Vec3 Origin, Vec3 Direction) : ExactCurve
{
    /// <inheritdoc />
    /// <remarks>A straight edge needs no interior points: only the two endpoints.</remarks>
    public override List<Vec3> Between(Vec3 a, Vec3 b) => new() { a, b };

    /// <summary>
    /// The direction is re-normalized after mapping, so the moved line always carries a unit
    /// Direction.
    /// </summary>
    public override ExactCurve Moved(Func<Vec3, Vec3> point, Func<Vec3, Vec3> dir, bool mirror) =>
        new LineCurve(point(Origin), dir(Direction).Normalized());
}

/// <summary>An arc of radius <see cref="Radius"/> centred on <see cref="Frame"/>'s origin,
/// in its XY plane. Angles run from <see cref="Frame"/>.X towards .Y.</summary>
public sealed record CircleCurve(Frame3 Frame, double Radius) : ExactCurve
{
    /// <summary>Angle of a point within <see cref="Frame"/>'s circle.</summary>
    public double Angle(Vec3 p) { var v = p - Frame.Origin; return Math.Atan2(Vec3.Dot(v, Frame.Y), Vec3.Dot(v, Frame.X)); }

    public Vec3 At(double t) => Frame.Origin
        + Frame.X * (Radius * Math.Cos(t)) + Frame.Y * (Radius * Math.Sin(t));

    /// <summary>The arc swept from <paramref name="a"/> to <paramref name="b"/> in the
    /// direction of increasing angle, never backwards. Coincident endpoints sweep the
    /// full circle.</summary>
    public double Sweep(Vec3 a, Vec3 b)
    {
        var d = Angle(b) - Angle(a);
        while (d <= 1e-12) d += Math.PI * 2;                // coincident endpoints are *closed*
        while (d > Math.PI * 2 + 1e-12) d -= Math.PI * 2;   // (0, 2pi]
        return d;
    }

    public override List<Vec3> Between(Vec3 a, Vec3 b)
    {
        var θa = Angle(a);
        var θ = Sweep(a, b);
        // The segment count comes from the radius and the swept angle. A step of π/12 caps a full
        // circle at no fewer chords than that step allows.
        var n = Chords.Count(Radius, θ, 2, Math.PI / 12);
        var pts = new List<Vec3>(n + 1);
        // The index i runs up to n inclusive, so the list holds n + 1 points, and the last point
        // lands on θa + θ.
        for (int i = 0; i <= n; i++) pts.Add(At(θa + θ * i / n));
        // The tessellation is for display; the records stay exact on both ends.
        pts[0] = a; pts[^1] = b;
        return pts;
    }

    /// <summary>
    /// Unlike the surfaces, the arc passes mirror on to Frame.Moved. This matters because Angle and
    /// Sweep depend on the X to Y handedness of the frame.
    /// </summary>
    public override ExactCurve Moved(Func<Vec3, Vec3> point, Func<Vec3, Vec3> dir, bool mirror) =>
        new CircleCurve(Frame.Moved(point, dir, mirror), Radius);
}

/// <summary>A B-spline curve.</summary>
public sealed record SplineCurve(BSplineCurve Curve) : ExactCurve
{
    public override List<Vec3> Between(Vec3 a, Vec3 b)
    {
        // Orient the sampled polyline to start nearest a, then pin its ends to the
        // supplied endpoints.
        var pts = Curve.Polyline();
        // Polyline follows the spline's own direction, which may run from b towards a. The list is
        // reversed so that its first point is the one nearer to a.
        if ((pts[0] - a).Length > (pts[^1] - a).Length) pts.Reverse();
        // The ends are overwritten after the orientation check. Pinning them first would make the
        // reversal test compare a with itself.
        pts[0] = a; pts[^1] = b;
        return pts;
    }

    /// <summary>
    /// Only the point map is passed to Transformed. The dir map and the mirror flag play no part in
    /// moving a spline.
    /// </summary>
    public override ExactCurve Moved(Func<Vec3, Vec3> point, Func<Vec3, Vec3> dir, bool mirror) =>
        new SplineCurve(Curve.Transformed(point));    // control points are points, not directions
}

/// <summary>An exact analytic surface.</summary>
/// <remarks>
/// Each surface carries <b>only</b> the analytic parameters that characterize it: a
/// <see cref="Frame3"/> plus radius, or frame plus semi-angle, or frame plus major/minor.
///
/// <para><see cref="Moved"/> is the rigid placement and nothing else: point and
/// direction maps plus a mirror flag.</para>
/// </remarks>
public abstract record ExactSurface
{
    /// <summary>Outward unit normal at <paramref name="p"/> (on or near the surface).</summary>
    public abstract Vec3 NormalAt(Vec3 p);

    /// <summary>Unsigned distance from <paramref name="p"/> to the surface itself.</summary>
    public abstract double Distance(Vec3 p);

    /// <summary>The same surface in a posed body's coordinate system.</summary>
    public abstract ExactSurface Moved(Func<Vec3, Vec3> point, Func<Vec3, Vec3> dir,
                                       bool mirror);

    // === Shared analytic helpers =============================================

    /// <summary>The component of (<paramref name="p"/> − <paramref name="f"/>.Origin)
    /// across <paramref name="f"/>.Z.</summary>
    protected static Vec3 Radial(Frame3 f, Vec3 p)
    { var v = p - f.Origin; return v - f.Z * Vec3.Dot(v, f.Z); }

    /// <summary>The unit radial direction at <paramref name="p"/> across
    /// <paramref name="f"/>.Z, with a fallback (<paramref name="f"/>.X) when the point
    /// is (nearly) on the axis.</summary>
    protected static Vec3 RadialDir(Frame3 f, Vec3 p)
    { var r = Radial(f, p); return r.Length > 1e-12 ? r.Normalized() : f.X; }
}

/// <summary>A plane. <see cref="Frame"/>.X,.Y span it; outward normal is +Z.</summary>
public sealed record PlaneSurface(Frame3 Frame) : ExactSurface
{
    public override Vec3 NormalAt(Vec3 p) => Frame.Z;
    /// <summary>
    /// The distance is the absolute offset along the normal, so points on either side report the
    /// same value.
    /// </summary>
    public override double Distance(Vec3 p) => Math.Abs(Vec3.Dot(p - Frame.Origin, Frame.Z));
    public override ExactSurface Moved(Func<Vec3, Vec3> point, Func<Vec3, Vec3> dir, bool mirror) =>
        new PlaneSurface(Frame.Moved(point, dir, false));  // mirror advisory
}

/// <summary>An infinite cylinder about <see cref="Frame"/>.Origin along <see cref="Frame"/>.Z,
/// at <see cref="Radius"/>. Outward normal is the radial direction.</summary>
public sealed record CylinderSurface(Frame3 Frame, double Radius) : ExactSurface
{
    /// <summary>
    /// On the axis, RadialDir returns Frame.X instead of a zero vector.
    /// </summary>
    public override Vec3 NormalAt(Vec3 p) => RadialDir(Frame, p);
    public override double Distance(Vec3 p) => Math.Abs(Radial(Frame, p).Length - Radius);
    public override ExactSurface Moved(Func<Vec3, Vec3> point, Func<Vec3, Vec3> dir, bool mirror) =>
        new CylinderSurface(Frame.Moved(point, dir, false), Radius);  // mirror advisory
}

/// <summary>A cone, truncated or not, about <see cref="Frame"/>.Origin's axis at the
/// half angle <see cref="SemiAngle"/>. Outward normal points away from the generator
/// line through the tip.</summary>
public sealed record ConeSurface(Frame3 Frame, double Radius, double SemiAngle) : ExactSurface
{
    /// <summary>
    /// At zero SemiAngle this reduces to the cylinder's radial normal. Positive angles tilt it
    /// against +Z, because the radius grows along +Z.
    /// </summary>
    public override Vec3 NormalAt(Vec3 p) =>
        (RadialDir(Frame, p) * Math.Cos(SemiAngle) - Frame.Z * Math.Sin(SemiAngle)).Normalized();
    public override double Distance(Vec3 p)
    {
        // The cone's circle radius grows at tan(SemiAngle) per unit along the axis.
        // The radial offset from that circle, scaled by cos(SemiAngle), is the
        // distance to the cone surface; its absolute value keeps it unsigned.
        var axial = Vec3.Dot(p - Frame.Origin, Frame.Z);
        // The circle radius at the given axial height is Radius + axial·tan(SemiAngle). For
        // example, with Radius 1, SemiAngle π/4, axial 1 and a radial length of 3, the result is
        // |3 − 2|·cos(π/4) ≈ 0.707.
        return Math.Abs((Radial(Frame, p).Length - Radius - axial * Math.Tan(SemiAngle))
                        * Math.Cos(SemiAngle));
    }
    public override ExactSurface Moved(Func<Vec3, Vec3> point, Func<Vec3, Vec3> dir, bool mirror) =>
        new ConeSurface(Frame.Moved(point, dir, false), Radius, SemiAngle);  // mirror advisory
}

/// <summary>A sphere about <see cref="Frame"/>.Origin at <see cref="Radius"/>. Radial normals.</summary>
public sealed record SphereSurface(Frame3 Frame, double Radius) : ExactSurface
{
    /// <summary>
    /// At the centre every direction is equally radial, so Frame.Z serves as the fallback.
    /// </summary>
    public override Vec3 NormalAt(Vec3 p)
    { var v = p - Frame.Origin; return v.Length > 1e-12 ? v.Normalized() : Frame.Z; }
    public override double Distance(Vec3 p) => Math.Abs((p - Frame.Origin).Length - Radius);
    public override ExactSurface Moved(Func<Vec3, Vec3> point, Func<Vec3, Vec3> dir, bool mirror) =>
        new SphereSurface(Frame.Moved(point, dir, false), Radius);  // mirror advisory
}

/// <summary>A torus about <see cref="Frame"/>.Origin's axis: the tube centre circle has
/// radius <see cref="Major"/>, the tube radius is <see cref="Minor"/>.</summary>
public sealed record TorusSurface(Frame3 Frame, double Major, double Minor) : ExactSurface
{
    // The tube's centre sits on the ray from the axis through p, at radius Major.
    private Vec3 TubeCentre(Vec3 p) =>
        Frame.Origin + RadialDir(Frame, p) * Major;
    /// <summary>
    /// When p lies on the tube's centre circle, the offset from it vanishes and Frame.Z serves as
    /// the fallback.
    /// </summary>
    public override Vec3 NormalAt(Vec3 p)
    { var n = p - TubeCentre(p); return n.Length > 1e-12 ? n.Normalized() : Frame.Z; }
    /// <summary>
    /// This is exact for points on the ray side of the axis. On the axis, RadialDir falls back to
    /// Frame.X, so the tube centre chosen there is arbitrary.
    /// </summary>
    public override double Distance(Vec3 p) => Math.Abs((p - TubeCentre(p)).Length - Minor);
    public override ExactSurface Moved(Func<Vec3, Vec3> point, Func<Vec3, Vec3> dir, bool mirror) =>
        new TorusSurface(Frame.Moved(point, dir, false), Major, Minor);  // mirror advisory
}
