/*
 * Round-trips the engine's own IFC. It builds walls of a three-layer type meeting at corners, a
 * slab, a column and a beam, and records each element's quantities. It then exports with IfcExport
 * and imports the bytes into a second session opened the same way. The import must bring every
 * element back as native, not as a reference, with its layers, its wall joins and the same
 * quantities under the same ids.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Architecture;
using Zensaren.Ifc;
using Zensaren.Platform;
using Zensaren.Structure;
using Zensaren.Tests.Architecture;

namespace Zensaren.Tests.Ifc;

/// <summary>The engine's own IFC read back through a session over the modules that wrote it, as the engine joins them.</summary>
public class IfcOwnFileTests
{
    /// <summary>
    /// Both sessions are opened here, so the reading session has the same architecture and
    /// structure modules that wrote the file.
    /// </summary>
    static Session Open() => ArchitectureSession.Open(new StructureModule());

    /// <summary>
    /// Quantity sets are flattened by name, and a name that repeats keeps only its first value.
    /// Values are rounded to 6 decimals so floating-point noise from the round trip does not break
    /// the equality check.
    /// </summary>
    static Dictionary<string, double> Quantities(Session s, string id) =>
        s.Quantities(id).SelectMany(q => q.Quantities).GroupBy(q => q.Name).ToDictionary(g => g.Key, g => Math.Round(g.First().Value, 6));

    [Fact]
    public void TheEnginesOwnFileComesBackAsItsLayeredJoinedWallsAndSlab()
    {
        var s = Open();
        string type = s.Run("createWallType", new() { ["name"] = "Three layers", ["layers"] = new JsonArray(
            new JsonObject { ["material"] = "Plaster", ["thickness"] = 0.02 }, new JsonObject { ["material"] = "Brick", ["thickness"] = 0.25, ["core"] = true },
            new JsonObject { ["material"] = "Render", ["thickness"] = 0.015 }) }).Id();
        // The three walls run (0,0)-(5,0)-(5,4)-(0,4), so walls 0 and 1, and walls 1 and 2, share
        // a corner, which the join checks later rely on.
        var walls = new[] { (0, 0, 5, 0), (5, 0, 5, 4), (5, 4, 0, 4) }.Select(w => s.Run("addWall", new()
            { ["x1"] = w.Item1, ["y1"] = w.Item2, ["x2"] = w.Item3, ["y2"] = w.Item4, ["typeId"] = type, ["height"] = 3 }).Id()).ToArray();
        string slab = s.Run("addSlab", new() { ["points"] = ArchitectureSession.Pts([0, 0], [5, 0], [5, 4], [0, 4]) }).Id();
        string columnType = s.Run("structure.createColumnType", new() { ["section"] = new JsonObject { ["kind"] = "rectangle", ["width"] = 0.3, ["depth"] = 0.3 }, ["height"] = 3 }).Id();
        string column = s.Run("structure.addColumn", new() { ["typeId"] = columnType, ["x"] = 2, ["y"] = 2 }).Id();
        string beam = s.Run("structure.addBeam", new() { ["x1"] = 0, ["y1"] = 2, ["x2"] = 5, ["y2"] = 2 }).Id();
        string[] ids = [.. walls, slab, column, beam];
        var before = ids.ToDictionary(id => id, id => Quantities(s, id));

        var (bytes, _) = IfcExport.Bytes(s, "own.ifc");
        var back = Open();
        var r = IfcImport.Run(back, bytes, "own.ifc", new IfcImportOptions(), out _);

        // No element came in as a reference, and the walls and slab carry no "reference"
        // attribute.
        Assert.Equal(0, r.References);
        Assert.All(walls.Append(slab), id => Assert.Null(back.Get(id).Attrs["reference"]));
        // Each wall gets one band per layer: plaster, brick and render.
        Assert.All(walls, w => Assert.Equal(3, LayerSets.BandsOf(back.Model, w)!.Count));
        Assert.NotNull(LayerSets.BandsOf(back.Model, slab));
        Assert.NotNull(Joins.Between(back.Model, walls[0], walls[1]));
        Assert.NotNull(Joins.Between(back.Model, walls[1], walls[2]));
        // Comparing by id depends on the import keeping the exported ids.
        Assert.All(ids, id => Assert.Equal(before[id], Quantities(back, id)));
    }
}
