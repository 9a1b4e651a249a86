/*
 * Spreads point, line and area loads of a load case onto meshed shell faces, and splits frame
 * elements along node paths so that their span loads follow the new pieces. A point load goes to
 * the face that contains it. Segment and line loads become point loads at Gauss points, and area
 * loads become uniform surface loads on fully covered faces or shares on clipped triangles.
 * SplitBars rewrites Elements, Frames and PieceMap, then moves each case's span loads that sit on
 * split members.
 */
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform.Analysis;
namespace Zensaren.Analysis.Solver;
public sealed partial class StructuralProblem
{
    /// <summary>
    /// If no face contains the point within FaceReach, the face whose vertex-average centroid is
    /// nearest takes the load, so the force is never dropped. The return value is the magnitude of
    /// the force.
    /// </summary>
    double PointOnMesh(MappedCase mc, List<MeshedFace> faces, Vec2 at, Vec3 f)
    {
        var face = faces.FirstOrDefault(x => at.X >= x.Min.X - FaceReach
            && at.X <= x.Max.X + FaceReach && at.Y >= x.Min.Y - FaceReach
            && at.Y <= x.Max.Y + FaceReach && Inside(x.Poly, at, FaceReach))
            ?? faces.MinBy(x => (Centroid(x.Poly) - at).Length)!;
        OnFace(mc, face, at, f);
        return f.Length;
    }
    /// <summary>
    /// This is the plain average of the vertices, not the area centroid; for example, the square
    /// (0,0),(2,0),(2,2),(0,2) gives (1,1).
    /// </summary>
    static Vec2 Centroid(Vec2[] poly) => poly.Aggregate(new Vec2(0, 0), (a, b) => a + b) * (1.0 / poly.Length);
    double SegmentOnMesh(MappedCase mc, List<MeshedFace> faces, Vec2 a, Vec2 b, Vec3 wa, Vec3 wb)
    {
        var len = (b - a).Length;
        if (len < 1e-12) return 0;
        // Each piece is at most half a mesh size long; for example, len 3 with MeshSize 1 gives 6
        // pieces.
        var n = Math.Max(1, (int)Math.Ceiling(len / (Settings.MeshSize / 2)));
        var applied = Vec3.Zero;
        for (var k = 0; k < n; k++)
        {
            var t0 = (double)k / n; var t1 = (double)(k + 1) / n;
            foreach (var (gx, gw) in FrameElement.Gauss3)
            {
                // Maps the Gauss abscissa gx in [-1,1] to the parameter r in [t0,t1].
                var r = t0 + (t1 - t0) * (1 + gx) / 2;
                // The linearly interpolated intensity times the Jacobian len·(t1−t0)/2 and the
                // weight gives this point's share, so the shares add up to the integral of the
                // linear load.
                var w = (wa + (wb - wa) * r) * (len * (t1 - t0) * gw / 2);
                PointOnMesh(mc, faces, a + (b - a) * r, w);
                applied += w;
            }
        }
        return applied.Length;
    }
    double LineOnMesh(MappedCase mc, Side side, List<MeshedFace> faces, List<Trapezoid> profile, Vec3 q)
    {
        // b adds up |Integral|·|q| for each trapezoid, not the force that was actually placed.
        double b = 0;
        foreach (var p in profile)
        {
            var s0 = double.Clamp(p.S0, 0, side.Length);
            var s1 = double.Clamp(p.S1, 0, side.Length);
            // A trapezoid of zero width is applied as a concentrated load at its clamped position.
            if (p.S1 - p.S0 < 1e-12)
            {
                PointOnMesh(mc, faces, side.A + side.Dir * s0, q * p.Integral);
                b += Math.Abs(p.Integral) * q.Length;
                continue;
            }
            // Rescales the ordinates so that the clipped segment still carries the whole integral;
            // for example, S0=−1, S1=3 on a side of length 2 gives f=4/2=2.
            var f = (p.S1 - p.S0) / Math.Max(s1 - s0, 1e-12);
            // A trapezoid that lies wholly off the side collapses to a point load at the clamped
            // end.
            if (s1 - s0 < 1e-12)
            {
                PointOnMesh(mc, faces, side.A + side.Dir * s0, q * p.Integral);
                b += Math.Abs(p.Integral) * q.Length;
                continue;
            }
            SegmentOnMesh(mc, faces, side.A + side.Dir * s0, side.A + side.Dir * s1,
                q * (p.W0 * f), q * (p.W1 * f));
            b += Math.Abs(p.Integral) * q.Length;
        }
        return b;
    }
    double AreaOnMesh(MappedCase mc, Piece piece, List<MeshedFace> faces, IReadOnlyList<IReadOnlyList<Vec2>> rings, Vec3 q)
    {
        // |normal.Z| scales the load q onto the inclined piece.
        var cos = Math.Abs(piece.Normal.Z);
        var net = Tributary.Area(rings);
        if (Math.Abs(net) < 1e-12) return 0;
        // Rings that cover the whole piece (to a relative 1e-9) put a uniform surface load on
        // every face, with no clipping.
        if (net >= piece.Area * (1 - 1e-9))
        {
            foreach (var f in faces) mc.Loads.Surface.Add((f.Shell, q * cos));
            return q.Length * net;
        }
        double b = 0;
        // The bounding box of all rings lets faces outside it be skipped.
        var lo = new Vec2(rings.Min(r => r.Min(x => x.X)), rings.Min(r => r.Min(x => x.Y)));
        var hi = new Vec2(rings.Max(r => r.Max(x => x.X)), rings.Max(r => r.Max(x => x.Y)));
        foreach (var f in faces)
        {
            if (f.Max.X < lo.X || f.Min.X > hi.X || f.Max.Y < lo.Y || f.Min.Y > hi.Y) continue;
            b += OnFaceArea(mc, f, rings, q, cos);
        }
        return b;
    }
    double OnFaceArea(MappedCase mc, MeshedFace f, IReadOnlyList<IReadOnlyList<Vec2>> rings, Vec3 q, double cos)
    {
        // Rings clipped to fewer than three vertices have no area and are dropped.
        var clipped = rings.Select(r => Tributary.ClipTo(r, f.Poly)).Where(r => r.Count >= 3).ToList();
        var c = Tributary.Area(clipped.Select(r => (IReadOnlyList<Vec2>)r));
        if (Math.Abs(c) < 1e-12) return 0;
        if (c >= f.Area * (1 - 1e-9))
        {
            mc.Loads.Surface.Add((f.Shell, q * cos));
            return q.Length * f.Area;
        }
        // Fan-triangulates each ring from r[0] and gives a third of each triangle's signed area to
        // each edge midpoint. Because sa is signed, a ring wound the other way gives negative
        // shares.
        foreach (var r in clipped)
            for (var k = 1; k + 1 < r.Count; k++)
            {
                var a = r[0]; var b = r[k]; var t = r[k + 1];
                var sa = Vec2.Cross(b - a, t - a) / 2;
                if (Math.Abs(sa) < 1e-15) continue;
                foreach (var g in new[] { (a + b) * 0.5, (b + t) * 0.5, (t + a) * 0.5 })
                    OnFace(mc, f, g, q * (sa / 3));
            }
        return q.Length * c;
    }
    /// <summary>
    /// Keeps wall faces whose horizontal normal is within 10° (sin π/18) of perpendicular to u,
    /// with every vertex within FacadeReach across the line through p0 along u. Their vertices are
    /// then mapped to 2D through sz.
    /// </summary>
    List<MeshedFace> WallFacesAlong(Vec3 p0, Vec2 u, Func<Vec3, Vec2> sz) =>
        _wallFaces
            .Where(f => Math.Abs(Vec2.Dot(new Vec2(f.n.X, f.n.Y), u)) <= Math.Sin(Math.PI / 18))
            .Where(f => !f.v.Any(x => Math.Abs(Vec2.Cross(u, x.Xy - p0.Xy)) > FacadeReach))
            .Select(f => MeshedFace.Of(f.s, f.v.Select(sz).ToArray()))
            .Where(f => f.Area >= 1e-10)
            .ToList();
    double OnWallFaces(MappedCase mc, List<MeshedFace> faces, IReadOnlyList<IReadOnlyList<Vec2>> rings, Vec3 q)
    {
        double per = 0;
        var lo = new Vec2(rings.Min(r => r.Min(x => x.X)), rings.Min(r => r.Min(x => x.Y)));
        var hi = new Vec2(rings.Max(r => r.Max(x => x.X)), rings.Max(r => r.Max(x => x.Y)));
        foreach (var f in faces)
        {
            if (f.Max.X < lo.X || f.Min.X > hi.X || f.Max.Y < lo.Y || f.Min.Y > hi.Y) continue;
            // cos is 1 because the faces are already in wall coordinates. Dividing by |q| turns
            // the force back into loaded area, and the 1e-300 floor guards against a zero q.
            per += OnFaceArea(mc, f, rings, q, 1) / Math.Max(q.Length, 1e-300);
        }
        return per;
    }

    void SplitBars()
    {
        var p = Problem;
        // The count is taken before any piece is appended, so new pieces are not split again.
        var model = p.Elements.Count;
        for (var i = 0; i < model; i++)
        {
            var e = p.Elements[i];
            e.Prepare(p.Nodes);
            PieceMap[i] = [new(i, 0, e.L)];
            if (i >= _paths.Length || _paths[i] is not { Count: > 2 } path) continue;
            var pa = p.Nodes[e.I]; var d = p.Nodes[e.J] - pa; var len2 = Vec3.Dot(d, d);
            // Projects each path node onto the I–J axis as a fraction clamped to [0,1].
            var s = path.Select(n => double.Clamp(Vec3.Dot(p.Nodes[n] - pa, d) / len2, 0, 1)).ToList();
            var made = new List<MemberPiece>();
            for (var k = 0; k + 1 < path.Count; k++)
            {
                var (a, b) = (s[k], s[k + 1]);
                var part = new FrameElement
                {
                    Id = $"{e.Id}~{k + 1}", Name = e.Name, SourceId = e.SourceId,
                    I = path[k], J = path[k + 1],
                    OffI = e.OffI + (e.OffJ - e.OffI) * a, OffJ = e.OffI + (e.OffJ - e.OffI) * b,
                    Local2 = e.Local2, E = e.E, G = e.G, A = e.A, I22 = e.I22, I33 = e.I33,
                    Jt = e.Jt, As2 = e.As2, As3 = e.As3,
                    ReleaseI = k == 0 ? e.ReleaseI : new bool[6],
                    ReleaseJ = k == path.Count - 2 ? e.ReleaseJ : new bool[6],
                    Material = e.Material, Only = e.Only, Member = e.Member ?? e.Id,
                };
                int id;
                // The first piece takes index i so that existing references to element i stay
                // valid. Each later piece is appended, and Frames is duplicated for it to keep
                // Frames in step with Elements.
                if (k == 0)
                {
                    p.Elements[i] = part;
                    id = i;
                }
                else
                {
                    p.Elements.Add(part);
                    Frames.Add(Frames[i]);
                    id = p.Elements.Count - 1;
                }
                made.Add(new(id, a * e.L, b * e.L));
            }
            PieceMap[i] = made;
        }
        foreach (var mc in Cases)
        {
            var spans = mc.Loads.Span;
            var extra = new List<(int, SpanLoad)>();
            // Going backwards lets RemoveAt run without skipping entries. New loads wait in extra
            // so the loop never visits them again.
            for (var k = spans.Count - 1; k >= 0; k--)
            {
                var (m, l) = spans[k];
                if (m >= model || PieceMap[m].Count < 2) continue;
                spans.RemoveAt(k);
                var parts = PieceMap[m];
                if (l.Point)
                {
                    // At a shared boundary the earlier piece wins. A position before the first
                    // piece goes to the first piece, and any other position outside goes to the
                    // last.
                    var hit = parts.FirstOrDefault(q => l.A >= q.X0 && l.A <= q.X1) ?? (l.A < parts[0].X0 ? parts[0] : parts[^1]);
                    extra.Add((hit.Element, SpanLoad.Force(Math.Clamp(l.A - hit.X0, 0, hit.X1 - hit.X0), l.Qa)));
                    continue;
                }
                // Interpolates along the original span; for example, A=0, B=4, Qa=2, Qb=6 gives 3
                // at x=1 and 5 at x=3.
                var at = (double x) => l.Qa + (l.Qb - l.Qa) * ((x - l.A) / (l.B - l.A));
                foreach (var q in parts)
                {
                    var a = Math.Max(l.A, q.X0); var b = Math.Min(l.B, q.X1);
                    if (b - a < 1e-12) continue;
                    // Positions are shifted so that they are measured from the start of the piece.
                    extra.Add((q.Element, new(a - q.X0, b - q.X0, at(a), at(b), false)));
                }
            }
            spans.AddRange(extra);
        }
    }
    public SpringSummary? Springs { get; private set; }
}
