using Zensaren.Geometry;

namespace Zensaren.Architecture.Stairs
{
    /// <summary>A straight flight — the general case, and so what a single flight is: every
    ///  winder is a wedge cut from one of these.</summary>
    public sealed record Flight(int Risers, Vec2 Start, Vec2 Dir, double Z0, double? Width = null)
    {
        /// <summary>Square to the direction of climb, towards its left-hand side.</summary>
        public Vec2 Left => Dir.Perp;
    }

    /// <summary>One arc of a spiral, walked from `A0` over `Steps` equal slices.
    ///  It carries what a wedge is made of; the oracle drives the same
    ///  walk — so the winders the builder cuts, and the winders it counts, agree by
    ///  construction.</summary>
    public sealed record ArcRun(Vec2 Centre, double Inner, double Outer, double A0, double Step, int Steps)
    {
        /// <summary>Half-way across the walk — where a tread's length is measured.</summary>
        public double Walk => (Inner + Outer) / 2d;

        /// <summary>
        /// Slice k starts here; with k equal to Steps this gives the end angle, and a negative Step
        /// walks clockwise.
        /// </summary>
        public double Angle(int k) => A0 + Step * k;
        /// <summary>
        /// Point on the circle of the given radius around Centre at that angle.
        /// </summary>
        public Vec2 At(double angle, double radius) => Centre + new Vec2(System.Math.Cos(angle), System.Math.Sin(angle)) * radius;
        /// <summary>Unit tangent at `angle`, in the direction of walk (not the direction of climb).</summary>
        public Vec2 Tangent(double angle) => new Vec2(-System.Math.Sin(angle), System.Math.Cos(angle)) * System.Math.Sign(Step);
    }

    /// <summary>
    /// Flat landing: its outline sits at height Z.
    /// </summary>
    public sealed record Landing(Vec2[] Outline, double Z);

    /// <summary>
    /// Riser is the index of the step this winder tread belongs to.
    /// </summary>
    public sealed record Winder(Vec2[] Outline, double Z, int Riser);
}
