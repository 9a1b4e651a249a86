/*
 * Holds formwork layout records for beams and a polyline axis that measures cumulative distance
 * (station) along its vertices. The axis builds its distance table once in the constructor, and
 * station lookup, point evaluation, mitered offsets and band polygons all read from it. The beam
 * layout derives its lengths and areas from its free intervals and side pieces.
 */
using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;
using static System.Math;

namespace Zensaren.SiteWorks;

public static partial class Formwork
{
    public sealed partial record SlabLayout
    {
    }

    public sealed record BeamLayout(
        BeamSpec Spec,
        Axis Axis,
        double Width,
        double Bottom,
        double Top,
        /// <summary><see cref="Axis"/> 上の区間 (S0, S1)。</summary>
        IReadOnlyList<(double S0, double S1)> Free,
        bool FormBottom,
        IReadOnlyList<SidePiece> Sides,
        double ChamferLength,
        IReadOnlyList<Prop> Props,
        int Yokes,
        IReadOnlyList<string> Problems
    )
    {
        public double Length => Axis.Length;
        /// <summary>
        /// Adds up the interval widths, so Free [(0,2),(3,4.5)] gives 3.5.
        /// </summary>
        public double FreeLength => Free.Sum(f => f.S1 - f.S0);
        /// <summary>
        /// Bottom area counts only when FormBottom is set.
        /// </summary>
        public double BottomArea => FormBottom ? FreeLength * Width : 0;
        public double SideArea => Sides.Sum(s => s.Length * s.Height);
    }

    public sealed record SidePiece(string Side, Vec2 A, Vec2 B, Vec2 Out, double Height) { public double Length => (B - A).Length; }

    /// <summary>折れ線と、その頂点ごとの累積距離。</summary>
    public sealed class Axis
    {
        public IReadOnlyList<Vec2> Points { get; }
        readonly double[] at;
        /// <summary>
        /// at[0] stays 0 and at[i] is the path distance to vertex i, so Length needs at least one
        /// point.
        /// </summary>
        public Axis(IReadOnlyList<Vec2> points) { Points = points; at = new double[points.Count]; for (int i = 1; i < points.Count; i++) at[i] = at[i - 1] + (points[i] - points[i - 1]).Length; }
        public double Length => at[^1];
        public int Segments => Points.Count - 1;
        public double StationOf(int vertex) => at[vertex];
        public Vec2 Dir(int seg) => (Points[seg + 1] - Points[seg]).Normalized();
        /// <summary>
        /// A station before 0 maps to the first segment and one past the end maps to the last, so
        /// PointAt extends the end segments. With at = {0,3,7}, s = 5 maps to segment 1.
        /// </summary>
        int SegAt(double s) { for (int i = 0; i < Segments - 1; i++) if (s < at[i + 1]) return i; return Segments - 1; }
        public Vec2 PointAt(double s) { int i = SegAt(s); return Points[i] + Dir(i) * (s - at[i]); }
        /// <summary>頂点の法線。端点は隣の辺の法線、途中の頂点は (n₁+n₂)/(1+n₁·n₂)。</summary>
        public Vec2 Miter(int vertex)
        {
            if (vertex == 0) return Dir(0).Perp;
            if (vertex == Segments) return Dir(Segments - 1).Perp;
            var a = Dir(vertex - 1).Perp; var b = Dir(vertex).Perp;
            var n = a + b;
            var c = Vec2.Dot(a, b);
            // Scaling by 1/(1+a·b) keeps the offset at distance y from both segments. At a
            // right-angle corner c = 0, so the miter is a+b with length √2.
            return n * (1 / (1 + c));
        }
        public List<Vec2> Offset(double y) => Enumerable.Range(0, Points.Count).Select(i => Points[i] + Miter(i) * y).ToList();
        /// <summary>区間 [s₀, s₁] を y₀〜y₁ だけずらした帯の多角形。途中の頂点ではマイター法線でずらす。</summary>
        public List<Vec2> Band(double s0, double s1, double y0, double y1)
        {
            var s = new List<double> { s0 };
            // Only vertices strictly inside the interval become extra stations, so the band bends
            // at corners.
            for (int i = 1; i < Points.Count - 1; i++) if (at[i] > s0 + 1e-9 && at[i] < s1 - 1e-9) s.Add(at[i]);
            s.Add(s1);
            Vec2 On(double st, double y) { for (int i = 1; i < Points.Count - 1; i++) if (Abs(at[i] - st) < 1e-9) return Points[i] + Miter(i) * y; return PointAt(st) + Dir(SegAt(st)).Perp * y; }
            var outer = s.Select(st => On(st, y0)).ToList();
            // The inner edge is reversed so the outline closes as one loop before its orientation
            // is made counter-clockwise.
            var inner = s.Select(st => On(st, y1)).Reverse().ToList();
            var r = new List<Vec2> { }; r.AddRange(outer); r.AddRange(inner); return Polygon2.EnsureCcw(r).ToList();
        }
    }

    public sealed record UprightPiece(string Role, Vec2 A, Vec2 B, Vec2 Out, double Z0, double Z1)
    {
        public double Length => (B - A).Length;
        public double Area => Length * (Z1 - Z0);
    }
}
