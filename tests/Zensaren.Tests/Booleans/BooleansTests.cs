/*
 * Tests the solid boolean module, loaded from the built engine's modules folder. It is used in two
 * ways: through architecture commands, where wall and slab openings must show in net quantities
 * and in the drawn slab, and directly through ISolidBooleans difference, union and intersection on
 * boxes. The module is loaded once, lazily, and shared by every test; each use of Booleans wraps
 * it in a new catalog.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Geometry;
using Zensaren.Platform;
using Zensaren.Tests.Architecture;

namespace Zensaren.Tests.Booleans;

/// <summary>The boolean library's stand-in (stubs/Booleans), loaded as the engine loads it: from its
/// laid-out modules/booleans folder beside the built engine.</summary>
public class BooleansTests
{
    /// <summary>
    /// Walks up from the test output folder to the one holding Zensaren.slnx and reads the build
    /// configuration from the parent of the output folder (…/bin/Debug/net10.0 gives Debug). It
    /// then loads "booleans" from the engine's matching net10.0 modules folder; Single requires
    /// exactly one module back.
    /// </summary>
    static readonly Lazy<IZensarenModule> Module = new(() =>
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Zensaren.slnx"))) root = root.Parent!;
        var config = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent!.Name;
        return ModuleLoader.Load(Path.Combine(root.FullName, "Zensaren.Engine", "bin", config, "net10.0", "modules"), ["booleans"]).Single();
    });

    /// <summary>
    /// Every access builds a new catalog around the one loaded module and resolves ISolidBooleans
    /// from it.
    /// </summary>
    static ISolidBooleans Booleans => ModuleCatalog.Create([Module.Value]).Get<ISolidBooleans>();

    // Two 2 m cubes overlapping in a 1 m cube, and one well apart.
    static readonly Solid A = Prism.Box(new(1, 1, 1), 2, 2, 2, "a")!;
    /// <summary>
    /// A and B are 2 m cubes, 8 m³ each, sharing 1 m³; Far shares nothing with A.
    /// </summary>
    static readonly Solid B = Prism.Box(new(2, 2, 2), 2, 2, 2, "b")!;
    static readonly Solid Far = Prism.Box(new(10, 0, 0), 2, 2, 2)!;

    [Fact]
    public void OpeningsCutTheWallAndTheFloor()
    {
        var s = ArchitectureSession.Open(Module.Value);
        // A 6 m wall 3 m high with an unconnected top has a side area of 6 × 3 = 18 m².
        string wall = s.Run("addWall", new() { ["x1"] = 0.0, ["y1"] = 0.0, ["x2"] = 6.0, ["y2"] = 0.0, ["height"] = 3.0, ["top"] = "unconnected" }).Id();
        // The volume is taken before the opening exists, to measure what the cut removes.
        double gross = FloorsTests.Qty(s, wall, "NetVolume");
        s.Run("addWallOpening", new() { ["wallId"] = wall, ["along"] = 3.0, ["width"] = 1.2, ["height"] = 1.2, ["sill"] = 0.9 });
        // A diagnostic naming the boolean library would mean the cut did not go through the
        // module.
        Assert.DoesNotContain(s.Geometry(wall)!.Diagnostics ?? [], d => d.Contains("boolean library"));
        // The 1.2 × 1.2 opening removes 1.44 m²: 18 − 1.44 = 16.56.
        Assert.Equal(18 - 1.44, FloorsTests.Qty(s, wall, "NetSideArea"), 6);
        // Volume drops by the opening's area times the wall's own Width quantity.
        Assert.Equal(gross - 1.44 * FloorsTests.Qty(s, wall, "Width"), FloorsTests.Qty(s, wall, "NetVolume"), 6);

        // The slab is 6 × 4 = 24 m², and the 1 × 1 opening leaves 23.
        string slab = s.Run("addSlab", new() { ["points"] = ArchitectureSession.Pts([0, 10], [6, 10], [6, 14], [0, 14]) }).Id();
        s.Run("addSlabOpening", new() { ["points"] = ArchitectureSession.Pts([2, 11], [3, 11], [3, 12], [2, 12]) });
        Assert.Equal(23, FloorsTests.Qty(s, slab, "NetArea"), 6);
    }

    [Fact]
    public void FloorOpeningOneMetreInFromTwoSidesIsDrawnOpen()
    {
        // Seen from below, the hole's bridge to the outline runs along the hole's own diagonal.
        var s = ArchitectureSession.Open(Module.Value);
        string slab = s.Run("addSlab", new() { ["points"] = ArchitectureSession.Pts([0, 0], [6, 0], [6, 4], [0, 4]) }).Id();
        s.Run("addSlabOpening", new() { ["points"] = ArchitectureSession.Pts([1, 1], [2, 1], [2, 2], [1, 2]) });
        Assert.Equal(23, FloorsTests.Qty(s, slab, "NetArea"), 6);
        // Tessellates each part and rebuilds triangles from index triples. It keeps only level
        // triangles with a nonzero plan area and groups them by rounded height and winding sign,
        // so top and bottom faces fall into separate groups.
        var flat = s.Geometry(slab)!.Parts.Select(p => p.Tessellate()).SelectMany(m =>
        {
            Vec3 At(int i) => new(m.Positions[3 * i], m.Positions[3 * i + 1], m.Positions[3 * i + 2]);
            return Enumerable.Range(0, m.Indices.Length / 3).Select(t => (A: At(m.Indices[3 * t]), B: At(m.Indices[3 * t + 1]), C: At(m.Indices[3 * t + 2])));
        }).Where(t => Math.Abs(t.A.Z - t.B.Z) + Math.Abs(t.A.Z - t.C.Z) < 1e-6 && Math.Abs(Vec3.Cross(t.B - t.A, t.C - t.A).Z) > 1e-9)
          // Each face: its height and the way it looks.
          .GroupBy(t => (Math.Round(t.A.Z, 4), Math.Sign(Vec3.Cross(t.B - t.A, t.C - t.A).Z))).ToList();
        // A slab has at least a top and a bottom face.
        Assert.True(flat.Count >= 2);
        foreach (var face in flat)
        {
            // Over counts the face's triangles that hold (x, y) strictly inside, testing the three
            // edge sides for all positive or all negative so either winding counts. A point within
            // 1e-9 of an edge counts for neither.
            int Over(double x, double y) => face.Count(t =>
            {
                double Side(Vec3 a, Vec3 b) => (b.X - a.X) * (y - a.Y) - (b.Y - a.Y) * (x - a.X);
                double u = Side(t.A, t.B), v = Side(t.B, t.C), w = Side(t.C, t.A);
                return u > 1e-9 && v > 1e-9 && w > 1e-9 || u < -1e-9 && v < -1e-9 && w < -1e-9;
            });
            // The centre of the 1–2 m hole must be covered by no triangle.
            Assert.Equal(0, Over(1.5, 1.5));
            // The offsets 0.21 and 0.07 with a 0.5 step keep samples off whole and half metre
            // lines and off the x = y diagonal. Exactly one covering triangle at each sample
            // outside the hole means no gap and no overlap.
            for (double x = 0.21; x < 6; x += 0.5)
                for (double y = 0.07; y < 4; y += 0.5)
                    if (!(x > 1 && x < 2 && y > 1 && y < 2)) Assert.Equal(1, Over(x, y));
        }
    }

    [Fact]
    public void DifferenceTakesTheOverlapAwayAndKeepsTheFacesTags()
    {
        // Difference removes the 1 m³ overlap: 8 − 1 = 7, and the result takes the tag passed in.
        var cut = Booleans.Difference(A, [B], "cut");
        Assert.Equal(7, Measure.Volume(cut), 9);
        Assert.Equal("cut", cut.Tag);
        // The faces keep the tags they had on the boxes, compared as a sorted distinct set.
        Assert.Equal(["bottom", "side", "top"], cut.Faces.Select(f => f.Tag).Distinct().Order());
        // Cut away whole, nothing is left.
        Assert.Null(Booleans.Difference(B, [Prism.Box(new(2, 2, 2), 3, 3, 3)!]));
    }

    [Fact]
    public void UnionJoinsOverlappingAndApartSolids()
    {
        // Overlapping: 8 + 8 − 1 = 15; apart: 8 + 8 = 16, so disjoint solids are kept rather than
        // dropped.
        Assert.Equal(15, Measure.Volume(Booleans.Union([A, B])), 9);
        Assert.Equal(16, Measure.Volume(Booleans.Union([A, Far])), 9);
    }

    [Fact]
    public void IntersectionKeepsWhatBothHold()
    {
        var both = Booleans.Intersection(A, B);
        Assert.Equal(1, Measure.Volume(both), 9);
        // The result carries the first operand's tag, and disjoint inputs give null instead of an
        // empty solid.
        Assert.Equal("a", both.Tag);
        Assert.Null(Booleans.Intersection(A, Far));
    }
}
