/*
 * Covers slabs and floors: slab types and their layers, outline edits, holes and openings, and
 * corner shaping with undo. It also covers a floor from the building outline, layer extents, floor
 * slopes and regions, and beam-and-block layouts. Results are read through the slab's quantities,
 * its surface attribute or module queries.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Architecture;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Tests.Architecture;

public class FloorsTests
{
    /// <summary>
    /// Takes the first quantity with this name from any quantity set, and the ceiling tests use it
    /// too. First throws InvalidOperationException when no such quantity exists, which BeamAndBlock
    /// relies on.
    /// </summary>
    internal static double Qty(Session s, string id, string name) =>
        s.Quantities(id).SelectMany(q => q.Quantities).First(q => q.Name == name).Value;

    /// <summary>
    /// Corners come in the order (x0, y0), (x1, y0), (x1, y1), (x0, y1), counter-clockwise when x1
    /// &gt; x0 and y1 &gt; y0.
    /// </summary>
    static JsonArray Square(double x0, double y0, double x1, double y1) => ArchitectureSession.Pts([x0, y0], [x1, y0], [x1, y1], [x0, y1]);

    [Fact]
    public void SlabFlow()
    {
        var s = ArchitectureSession.Open();
        string type = s.Run("createSlabType", new() { ["name"] = "Concrete 0.25", ["layers"] = new JsonArray(new JsonObject { ["material"] = "Concrete", ["thickness"] = 0.25 }) }).Id();
        // A 10 by 5 outline gives GrossArea 50; the later 8 by 5 outline gives 40.
        string slab = s.Run("addSlab", new() { ["points"] = Square(0, 0, 10, 5) }).Id();
        Assert.Equal(50, Qty(s, slab, "GrossArea"), 6);
        // Width follows the type's layer thickness, and updating the type to 0.3 updates slabs
        // that use it.
        s.Run("setSlabType", new() { ["ids"] = new JsonArray(slab), ["typeId"] = type });
        Assert.Equal(0.25, Qty(s, slab, "Width"), 6);
        s.Run("updateSlabType", new() { ["id"] = type, ["layers"] = new JsonArray(new JsonObject { ["material"] = "Concrete", ["thickness"] = 0.3 }) });
        Assert.Equal(0.3, Qty(s, slab, "Width"), 6);
        s.Run("updateSlab", new() { ["id"] = slab, ["points"] = Square(0, 0, 8, 5) });
        Assert.Equal(40, Qty(s, slab, "GrossArea"), 6);

        // An opening is created as its own IfcOpeningElement entity.
        string hole = s.Run("addSlabOpening", new() { ["points"] = Square(1, 1, 3, 2) }).Id();
        Assert.Equal("IfcOpeningElement", s.Get(hole).Class);
        // A 1 by 1 hole in the outline takes GrossArea from 40 to 39; removing hole 0 restores 40.
        s.Run("addOutlineHole", new() { ["id"] = slab, ["points"] = Square(5, 1, 6, 2) });
        Assert.Equal(39, Qty(s, slab, "GrossArea") , 1);
        s.Run("removeOutlineHole", new() { ["id"] = slab, ["hole"] = 0 });
        Assert.Equal(40, Qty(s, slab, "GrossArea"), 1);
        // The square from (6, 3) to (7, 4) lies inside the 8 by 5 slab, so that slab is found.
        Assert.Equal(slab, (string?)s.Ask("outlineInside", new() { ["points"] = Square(6, 3, 7, 4) })!["id"]);

        // Chamfering corner 0 replaces it with two corners, taking the count from 4 to 5.
        s.Run("chamferCorner", new() { ["id"] = slab, ["index"] = 0, ["distance"] = 1.0 });
        Assert.Equal(5, Slabs.Corners(s.Get(slab)).Count);
        s.Run("setEdgeArc", new() { ["id"] = slab, ["index"] = 1, ["rise"] = 0.5 });
        s.Run("roundCorner", new() { ["id"] = slab, ["index"] = 3, ["radius"] = 1.0 });
        // Each of the three edits is one undo step, so three undos bring back the plain four
        // corners.
        s.Undo(); s.Undo(); s.Undo();
        Assert.Equal(4, Slabs.Corners(s.Get(slab)).Count);
        // Corner index 9 is out of range.
        Assert.Throws<CommandException>(() => s.Run("roundCorner", new() { ["id"] = slab, ["index"] = 9, ["radius"] = 1.0 }));
    }

    [Fact]
    public void FloorFromBuilding()
    {
        var s = ArchitectureSession.Open();
        // Walls along a closed 6 by 4 polyline give a four-point building outline, and the floor
        // built from it has the outline's area.
        s.Run("wallsAlong", new() { ["shape"] = new JsonObject { ["type"] = "polyline", ["closed"] = true, ["pts"] = Square(0, 0, 6, 4) } });
        var outline = s.Ask("buildingOutline", new())!;
        Assert.Equal(4, ((JsonArray)outline["points"]!).Count);
        string slab = s.Run("addFloorFromBuilding", new())!.Id();
        Assert.Equal((double)outline["area"]!, Qty(s, slab, "GrossArea"), 3);
    }

    [Fact]
    public void LayerExtents()
    {
        var s = ArchitectureSession.Open();
        string type = s.Run("createSlabType", new() { ["name"] = "Two layers", ["layers"] = new JsonArray(
            new JsonObject { ["material"] = "Concrete", ["thickness"] = 0.2 }, new JsonObject { ["material"] = "Screed", ["thickness"] = 0.05 }) }).Id();
        string slab = s.Run("addSlab", new() { ["points"] = Square(0, 0, 4, 4), ["typeId"] = type }).Id();
        // The two-layer square slab reports five layer edges.
        var edges = (JsonArray)s.Ask("layerEdges", new() { ["id"] = slab })!["edges"]!;
        Assert.Equal(5, edges.Count);
        // Moving layer 1 in by 0.1 along the outline adds one extent. An offset of 2.0 is refused,
        // and clearLayerExtents removes all extents.
        s.Run("setLayerExtent", new() { ["id"] = slab, ["layer"] = 1, ["edge"] = "outline", ["offset"] = -0.1 });
        Assert.Single((JsonArray)s.Ask("layerEdges", new() { ["id"] = slab })!["extents"]!);
        Assert.Throws<CommandException>(() => s.Run("setLayerExtent", new() { ["id"] = slab, ["layer"] = 1, ["edge"] = "outline", ["offset"] = 2.0 }));
        s.Run("clearLayerExtents", new() { ["ids"] = new JsonArray(slab) });
        Assert.Empty((JsonArray)s.Ask("layerEdges", new() { ["id"] = slab })!["extents"]!);
    }

    [Fact]
    public void FloorSlopes()
    {
        var s = ArchitectureSession.Open();
        string slab = s.Run("addSlab", new() { ["points"] = Square(0, 0, 6, 4) }).Id();
        // A grade given as "2 %" is accepted and stored as a slope in the surface; a grade of 3.0
        // is refused.
        s.Run("setFloorSlope", new() { ["id"] = slab, ["grade"] = "2 %", ["slopeDirection"] = 0.0 });
        Assert.Contains("slope", s.Get(slab).Attrs["surface"]!.ToJsonString());
        Assert.Throws<CommandException>(() => s.Run("setFloorSlope", new() { ["id"] = slab, ["grade"] = 3.0 }));
        // A point at the slab centre (3, 2) gets index 0; a point at (9, 9), outside the slab, is
        // refused.
        int at = (int)s.Run("addFloorSlope", new() { ["id"] = slab, ["kind"] = "point", ["at"] = new JsonArray(3, 2), ["offset"] = -0.02 })!["index"]!;
        Assert.Equal(0, at);
        Assert.Throws<CommandException>(() => s.Run("addFloorSlope", new() { ["id"] = slab, ["kind"] = "point", ["at"] = new JsonArray(9, 9), ["offset"] = 0.0 }));
        Assert.NotNull(s.Ask("floorSlope", new() { ["id"] = slab })!["pieces"]);
        s.Run("removeFloorSlope", new() { ["id"] = slab, ["kind"] = "point", ["index"] = 0 });
        s.Run("resetFloorSlope", new() { ["id"] = slab });
        // After the point is removed and the slope reset, the slab has no slope left.
        Assert.False(Zensaren.Architecture.FloorSlopes.Has(s.Get(slab)));
    }

    [Fact]
    public void BeamAndBlock()
    {
        var s = ArchitectureSession.Open();
        // The first preset previews without a problem and, used as a slab type's beamBlock, lays
        // at least one joist.
        var preset = (JsonObject)s.Ask("beamBlockPresets")!["presets"]![0]!;
        Assert.Null(s.Ask("beamBlockPreview", new() { ["spec"] = preset.DeepClone() })!["problem"]);
        string type = s.Run("createSlabType", new() { ["name"] = "Beam and block", ["layers"] = new JsonArray(new JsonObject { ["material"] = "Concrete", ["thickness"] = 0.2 }), ["beamBlock"] = preset.DeepClone() }).Id();
        string slab = s.Run("addSlab", new() { ["points"] = Square(0, 0, 5, 4), ["typeId"] = type }).Id();
        Assert.True(Qty(s, slab, "JoistCount") > 0);
        // No block is laid over an opening, even one narrower than the space between two joists.
        s.Run("addSlabOpening", new() { ["points"] = Square(2.3, 1.5, 2.6, 2.5) });
        // Projecting the opening's corners onto the layout's Along and Across axes gives its
        // extent in u and v, and no block rectangle may overlap that extent.
        var laid = BeamBlock.Of(s.Model, s.Get(slab))!.Result;
        Zensaren.Geometry.Vec2[] corners = [new(2.3, 1.5), new(2.6, 2.5)];
        var us = corners.Select(p => Zensaren.Geometry.Vec2.Dot(p, laid.Along)).ToList();
        var vs = corners.Select(p => Zensaren.Geometry.Vec2.Dot(p, laid.Across)).ToList();
        Assert.DoesNotContain(laid.Blocks, b => b.U0 < us.Max() && b.U1 > us.Min() && b.V0 < vs.Max() && b.V1 > vs.Min());
        // Edge 1 is accepted as the span edge; edge 7 does not exist on a four-edge outline.
        s.Run("setFloorSpan", new() { ["ids"] = new JsonArray(slab), ["edge"] = 1 });
        Assert.Throws<CommandException>(() => s.Run("setFloorSpan", new() { ["ids"] = new JsonArray(slab), ["edge"] = 7 }));
        // Running setBeamBlock with only an id removes the layout, so JoistCount disappears and
        // Qty throws.
        s.Run("setBeamBlock", new() { ["id"] = type });
        Assert.Throws<InvalidOperationException>(() => Qty(s, slab, "JoistCount"));
        // Importing the CSV template yields one type.
        var names = (JsonArray)s.Run("importBeamBlockTypes", new() { ["csv"] = (string)s.Ask("beamBlockPresets")!["csvTemplate"]! })!["names"]!;
        Assert.Single(names);
    }

    [Fact]
    public void FloorSlopeRegionsAndUpdate()
    {
        var s = ArchitectureSession.Open();
        string slab = s.Run("addSlab", new() { ["points"] = Square(0, 0, 6, 4) }).Id();
        s.Run("addFloorSlope", new() { ["id"] = slab, ["kind"] = "point", ["at"] = new JsonArray(3, 2), ["offset"] = -0.02 });
        // Updating point 0 changes its stored offset to -0.05; index 4 does not exist and is
        // refused.
        s.Run("updateFloorSlope", new() { ["id"] = slab, ["kind"] = "point", ["index"] = 0, ["offset"] = -0.05 });
        Assert.Equal(-0.05, (double)s.Get(slab).Attrs["surface"]!["points"]![0]!["offset"]!, 6);
        Assert.Throws<CommandException>(() => s.Run("updateFloorSlope", new() { ["id"] = slab, ["kind"] = "point", ["index"] = 4, ["offset"] = 0.0 }));

        // The first region gets index 0, and an outline of two points is refused.
        int region = (int)s.Run("addFloorSlopeRegion", new() { ["id"] = slab, ["points"] = Square(1, 1, 2, 2), ["elevation"] = -0.1 })!["region"]!;
        Assert.Equal(0, region);
        Assert.Single((JsonArray)s.Get(slab).Attrs["surface"]!["regions"]!);
        Assert.Throws<CommandException>(() => s.Run("addFloorSlopeRegion", new() { ["id"] = slab, ["points"] = ArchitectureSession.Pts([0, 0], [1, 1]) }));
        // Removing the only region drops the regions key, and removing it again is refused.
        s.Run("removeFloorSlopeRegion", new() { ["id"] = slab, ["region"] = 0 });
        Assert.Null(s.Get(slab).Attrs["surface"]!["regions"]);
        Assert.Throws<CommandException>(() => s.Run("removeFloorSlopeRegion", new() { ["id"] = slab, ["region"] = 0 }));
    }
}
