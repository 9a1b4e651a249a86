using Xunit;
using Zensaren.Geometry;
using Zensaren.Geometry.Constraints;

namespace Zensaren.Tests.Geometry;

public class GeometryRulesTests
{
    static readonly Vec2[] Square = [new(0, 0), new(1, 0), new(1, 1), new(0, 1)];

    static Tri[] Tris(Solid s) =>
        [.. Measure.Triangles(s).Select(t => Tri.Make(s.Vertices[t.A], s.Vertices[t.B], s.Vertices[t.C]))];

    [Fact]
    public void SignedAreaFollowsWinding()
    {
        Vec2[] cw = [.. Square.Reverse()];
        Assert.Equal(1, Polygon2.SignedArea(Square), 12);
        Assert.Equal(-1, Polygon2.SignedArea(cw), 12);
        Assert.Equal(1, Polygon2.SignedArea(cw.EnsureCcw()), 12);
    }

    [Fact]
    public void PointInPolygonCountsHolesAndEdges()
    {
        Vec2[] hole = [new(0.25, 0.25), new(0.75, 0.25), new(0.75, 0.75), new(0.25, 0.75)];
        Assert.True(Polygon2.Contains(Square, new Vec2(0.1, 0.5)));
        Assert.False(Polygon2.Contains(Square, new Vec2(1.1, 0.5)));
        Assert.True(Polygon2.Contains(Square, new Vec2(1 + 1e-9, 0.5), 1e-6));
        // Rings share one parity, so a point in the hole is outside.
        Assert.True(Polygon2.Inside([Square, hole], new Vec2(0.1, 0.1)));
        Assert.False(Polygon2.Inside([Square, hole], new Vec2(0.5, 0.5)));
    }

    [Fact]
    public void PlaneBasisIsRightHandedAndOrthonormal()
    {
        foreach (var n in new[] { new Vec3(0, 0, 2), new Vec3(1, 0.1, 0), new Vec3(-1, 2, 3) })
        {
            var (u, v) = VecMath.PlaneBasis(n);
            Assert.Equal(1, u.Length, 12);
            Assert.Equal(1, v.Length, 12);
            Assert.Equal(0, Vec3.Dot(u, v), 12);
            Assert.Equal(1, Vec3.Dot(Vec3.Cross(u, v), n.Normalized()), 12);
        }
    }

    [Fact]
    public void TriangulatorCoversFaceWithHoles()
    {
        // A 4x4 square with a 2x2 hole: V + 2H - 2 = 8 triangles, of total area 12.
        Vec3[] pts =
        [
            new(0, 0, 0), new(4, 0, 0), new(4, 4, 0), new(0, 4, 0),
            new(1, 1, 0), new(1, 3, 0), new(3, 3, 0), new(3, 1, 0),
        ];
        var tris = Triangulator.Face(pts, [0, 1, 2, 3], [[4, 5, 6, 7]], Vec3.UnitZ);
        Assert.Equal(8, tris.Count);
        var area = tris.Sum(t => Vec3.Cross(pts[t.B] - pts[t.A], pts[t.C] - pts[t.A]).Z / 2);
        Assert.Equal(12, area, 9);
    }

    [Fact]
    public void InsideClosedMeshByRayParity()
    {
        var box = Tris(Prism.Box(new Vec3(0, 0, 0), 2, 2, 2)!);
        Assert.True(Collisions.Inside(new Vec3(0.3, -0.2, 0.1), box));
        Assert.False(Collisions.Inside(new Vec3(1.5, 0, 0), box));
    }

    [Fact]
    public void UnderconstrainedSketchStillSucceeds()
    {
        var sketch = new Sketch(
            [new SketchPoint(0, 0), new SketchPoint(2, 0.5)],
            [new SketchLine(0, 1)],
            [SketchConstraint.Horizontal(0)]);
        var r = SketchSolver.Solve(sketch);
        Assert.Equal(SolveStatus.Underconstrained, r.Status);
        Assert.True(r.Succeeded);
        Assert.Equal(r.Points[0].Y, r.Points[1].Y, 9);
    }

    [Fact]
    public void ExactCheckFitsItsMeshAndRejectsUncoveredParts()
    {
        var a = Prism.Box(new Vec3(0, 0, 0), 1, 1, 1)!;
        var b = Prism.Box(new Vec3(5, 0, 0), 1, 1, 1)!;
        var exact = ExactBuild.Planar(a);
        Assert.NotNull(ExactCheck.Fit(exact, a, 3e-3).Body);
        // The reference holds a second box that no face of the exact body covers.
        var n = a.Vertices.Length;
        var both = new Solid([.. a.Vertices, .. b.Vertices],
            [.. a.Faces, .. b.Faces.Select(f => f with { Outer = [.. f.Outer.Select(i => i + n)] })]);
        var (body, problem) = ExactCheck.Fit(exact, both, 3e-3);
        Assert.Null(body);
        Assert.StartsWith("no face covers", problem);
    }

    [Fact]
    public void ReduceKeepsAFlatGridWithinTheBound()
    {
        const int k = 10;
        var pos = new List<double>();
        var idx = new List<int>();
        for (int j = 0; j <= k; j++)
            for (int i = 0; i <= k; i++) pos.AddRange([i, j, 0]);
        for (int j = 0; j < k; j++)
            for (int i = 0; i < k; i++)
            {
                int p = j * (k + 1) + i;
                idx.AddRange([p, p + 1, p + k + 2, p, p + k + 2, p + k + 1]);
            }
        var r = MeshSimplify.Reduce([.. pos], [.. idx], 1e-3);
        Assert.NotNull(r);
        Assert.True(r.Indices.Length < idx.Count);
        Assert.True(r.Stray <= 1e-3);
    }

    [Fact]
    public void ExactRegionsShareASmoothSeamBetweenWallAndCap()
    {
        // A 48-sided prism on a cylinder: each cap meets the wall along a ring with no corner,
        // which both sides must cut into the same two edges.
        var s = Prism.Cylinder(new Vec2(0, 0), 0, 1, 1, 48)!;
        var body = ExactRegions.Of(s, [new CylinderSurface(Frame3.Of(Vec3.Zero, Vec3.UnitZ, Vec3.UnitX), 1)]);
        Assert.NotNull(body);
        Assert.Equal(4, body.Edges.Count);
    }

    [Fact]
    public void CutAreaHidesBorderEdgesBehindIt()
    {
        // A block with a shaft through it, each face on its own copy of its corners, so every
        // edge is a border edge. The shaft's far wall lies behind the cut and under its area.
        Vec2[] outer = [new(-1, -1), new(1, -1), new(1, 1), new(-1, 1)];
        Vec2[] shaft = [new(-0.5, 0.25), new(-0.5, 0.75), new(0.5, 0.75), new(0.5, 0.25)];
        var s0 = Prism.ExtrudeFootprint(outer, [shaft], -1, 2)!;
        var vs = new List<Vec3>();
        int[] Copy(int[] r) => [.. r.Select(i => { vs.Add(s0.Vertices[i]); return vs.Count - 1; })];
        var faces = s0.Faces.Select(f => f with { Outer = Copy(f.Outer), Holes = [.. f.Holes.Select(Copy)] }).ToArray();
        var (edges, cuts, _) = HiddenLines.Draw([(new Solid([.. vs], faces), 0)], ViewFrame.Horizontal(Vec3.Zero, new Vec2(0, 1)), cut: true);
        Assert.Single(cuts);
        // Only the wall's top and bottom, on the cut's own outline, may show.
        Assert.All(edges, e => Assert.Equal(1, Math.Abs(e.A.Y + e.B.Y) / 2, 9));
    }

    [Fact]
    public void SubDLimitTakesATriangleCage()
    {
        // A regular tetrahedron: every point is smooth and every face a triangle. Its limit points
        // lie on the rays to the cage points, pulled inwards.
        Vec3[] p = [new(1, 1, 1), new(1, -1, -1), new(-1, 1, -1), new(-1, -1, 1)];
        var (lim, nl) = SubD.Limit(new SubDCage(p, [[0, 1, 2], [0, 3, 1], [0, 2, 3], [1, 3, 2]]));
        Assert.Equal(4, lim.Length);
        for (int k = 0; k < 4; k++)
        {
            Assert.Equal(0, Vec3.Cross(lim[k], p[k]).Length, 9);
            Assert.InRange(lim[k].Length, 0.1, p[k].Length - 0.1);
            Assert.True(Vec3.Dot(nl[k], p[k]) > 0);
        }
    }

    [Fact]
    public void TriangleTreeSkipsByTheCallersIndex()
    {
        // Twenty walls across the x axis, given farthest first: index 19 is the nearest, at x = 1.
        var tris = Enumerable.Range(0, 20).Select(i => 20.0 - i)
            .Select(x => Tri.Make(new Vec3(x, -1, -1), new Vec3(x, 1, -1), new Vec3(x, 0, 1))).ToList();
        var tree = new TriangleTree(tris);
        Assert.Equal(1, tree.Cast(Vec3.Zero, Vec3.UnitX)!.Value, 9);
        Assert.Equal(2, tree.Cast(Vec3.Zero, Vec3.UnitX, skip: i => i == 19)!.Value, 9);
    }
}
