/*
 * Exercises the drafting imports and editors through a Session opened with the DraftingSession
 * helpers. Tests feed base64 DXF, PDF and PNG data to drafting commands and check the shapes
 * stored as drafts on a plan view. They then turn drafting into symbols, patterns, title blocks
 * and converted elements, and edit tables whose cells hold formulas. DxfImport.Map is also called
 * directly to check how affine frames map arcs and circles.
 */
using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Drafting.Cad;
using Zensaren.Drawing.Documents;
using Zensaren.Drawing.Export;
using Zensaren.Drawing.Views;
using Zensaren.Platform;
using static Zensaren.Tests.Drafting.DraftingSession;

namespace Zensaren.Tests.Drafting;

/// <summary>DXF, PDF and image imports, symbols, title blocks, conversion and tables through the session.</summary>
public class DraftingImportTests
{
    /// <summary>A DXF in metres with one line from the origin along x and a circle at (3, 0), on layer WALLS.</summary>
    static string Dxf() => Convert.ToBase64String(Encoding.ASCII.GetBytes(string.Join("\n",
        "0", "SECTION", "2", "HEADER", "9", "$INSUNITS", "70", "6", "0", "ENDSEC",
        "0", "SECTION", "2", "ENTITIES",
        "0", "LINE", "8", "WALLS", "10", "0", "20", "0", "30", "0", "11", "1", "21", "0", "31", "0",
        "0", "CIRCLE", "8", "WALLS", "10", "3", "20", "0", "30", "0", "40", "0.5",
        "0", "ENDSEC", "0", "EOF", "")));

    /// <summary>
    /// Reads the "shape" attribute of every draft on the view, in the order Drafts.On gives them.
    /// </summary>
    static List<JsonNode> Shapes(Session s, string view) =>
        Drafts.On(s.Model, view).Select(e => e.Attrs["shape"]!).ToList();

    /// <summary>
    /// Compares to 9 decimal places, so the rounding left by rotation still passes.
    /// </summary>
    static void Near(double x, JsonNode? n) => Assert.Equal(x, (double)n!, 9);

    [Fact]
    public void ADxfIsReadThenLandsScaledTurnedAndMovedOnItsLayers()
    {
        var s = Open();
        var plan = Plan(s);
        // Reads units and entity counts without writing anything to the model.
        var info = s.Query("drafting.dxfInfo", new JsonObject { ["data"] = Dxf() })!;
        Assert.Equal("m", (string?)info["units"]!["name"]);
        Assert.Equal("{\"lines\":1,\"circles\":1}", info["counts"]!.ToJsonString());

        // Scale, then turn, then move: the line's end (1, 0) becomes (2, 0), then (0, 2), then
        // (10, 2). The circle's centre (3, 0) becomes (6, 0), then (0, 6), then (10, 6), and its
        // radius 0.5 becomes 1.
        var done = s.Run("drafting.importDxf", new JsonObject { ["viewId"] = plan, ["data"] = Dxf(), ["at"] = P(10, 0), ["rotation"] = 90, ["scale"] = 2 })!;
        Assert.Equal("[\"WALLS\"]", done["layers"]!.ToJsonString());
        var shapes = Shapes(s, plan);
        var line = shapes.Single(x => (string?)x["type"] == "line");
        Near(10, line["a"]![0]); Near(0, line["a"]![1]); Near(10, line["b"]![0]); Near(2, line["b"]![1]);
        var circle = shapes.Single(x => (string?)x["type"] == "circle");
        Near(10, circle["c"]![0]); Near(6, circle["c"]![1]); Near(1, circle["r"]);
    }

    [Fact]
    public void AMirroredDxfLandsMirroredAndKeepsItsArcsPiece()
    {
        var s = Open();
        var plan = Plan(s);
        // The flip mirrors across y before the move, so the centre (3, 0) becomes (-3, 0) and then
        // (-2, 0), and the radius stays 0.5.
        s.Run("drafting.importDxf", new JsonObject { ["viewId"] = plan, ["data"] = Dxf(), ["flip"] = true, ["at"] = P(1, 0) });
        var circle = Shapes(s, plan).Single(x => (string?)x["type"] == "circle");
        Near(-2, circle["c"]![0]); Near(0.5, circle["r"]);
        // A quarter arc from 0 to 90° mirrored across y runs from 90° to 180°.
        var arc = (Arc)DxfImport.Map(Affine.Scale(-1, 1), new Arc(new(0, 0), 1, 0, Math.PI / 2));
        // The arc keeps running counterclockwise, so its start and end come out as π/2 and π.
        Assert.Equal(Math.PI / 2, arc.Start, 9);
        Assert.Equal(Math.PI, arc.End, 9);
        // A frame stretched one way only turns a circle into a polyline through its stretched points.
        var squashed = DxfImport.Map(Affine.Scale(2, 1), new Circle(new(0, 0), 1));
        // The mapped shape is a Polyline, and the circle's point (1, 0) lands at x 2.
        Assert.Contains(((Polyline)squashed).Pts, p => Math.Abs(p.X - 2) < 1e-9);
    }

    [Fact]
    public void APdfPageAndAnImageComeInAndAreScaledByTwoPoints()
    {
        var s = Open();
        var plan = Plan(s);
        var pen = new Pen("A", "#000000", 0.25);
        pen.Segments.Add((new(0, 0), new(50, 0)));
        // A one-page 100 × 100 PDF holding a single 50-long segment drawn with pen A.
        var pdf = Convert.ToBase64String(PdfWriter.Write([new PaperPage(100, 100, [pen])]));
        Assert.Equal("[[100,100]]", s.Query("drafting.pdfInfo", new JsonObject { ["data"] = pdf })!["pages"]!.ToJsonString());
        // At scale 100, the page's one segment comes in as one line.
        var imported = s.Run("drafting.importPdf", new JsonObject { ["viewId"] = plan, ["data"] = pdf, ["scale"] = 100 })!;
        Assert.Equal(1, (int)imported["lines"]!);

        // A 2 by 2 PNG, placed 4 wide.
        var png = Convert.ToBase64String(DocPng.Encode(2, 2, new byte[12]));
        var image = s.Run("drafting.placeImage", new JsonObject { ["viewId"] = plan, ["data"] = png, ["name"] = "site.png", ["width"] = 4 }).Id();
        // The picked points lie 4 apart and are said to be 8 long, so the factor is 8 / 4 = 2 and
        // the width doubles to 8.
        Assert.Equal(2, (double)s.Run("drafting.calibrateImage", new JsonObject { ["id"] = image, ["a"] = P(0, 0), ["b"] = P(4, 0), ["length"] = 8 })!["factor"]!);
        Assert.Equal(8, (double)Attrs(s, image)["width"]!);
        // PDF data offered as an image is refused.
        Assert.Throws<CommandException>(() => s.Run("drafting.placeImage", new JsonObject { ["viewId"] = plan, ["data"] = pdf }));
    }

    [Fact]
    public void DraftingBecomesASymbolThatIsPlacedChangedFlippedExplodedAndEditedOnItsBoard()
    {
        var s = Open();
        var plan = Plan(s);
        var a = Draw(s, plan, Line(0, 0, 1, 0));
        var b = Draw(s, plan, Line(0, 0, 0, 1));
        // The picked lines are removed from the view once they become the symbol.
        var symbol = s.Run("drafting.toSymbol", new JsonObject { ["viewId"] = plan, ["ids"] = new JsonArray(a, b), ["base"] = P(0, 0), ["name"] = "Corner" }).Id("symbolId");
        Assert.Null(s.Model.Get(a));
        var placed = s.Run("drafting.placeSymbol", new JsonObject { ["viewId"] = plan, ["symbolId"] = symbol, ["at"] = P(5, 5) }).Id();
        s.Run("drafting.setSymbol", new JsonObject { ["id"] = placed, ["scale"] = 2 });
        // Flipping on x records flipX on the placed symbol. Exploding it gives back one draft per
        // line in the symbol.
        s.Run("drafting.flipSymbol", new JsonObject { ["id"] = placed, ["axis"] = "x" });
        Assert.True((bool)Attrs(s, placed)["flipX"]!);
        Assert.Equal(2, s.Run("drafting.explodeSymbol", new JsonObject { ["ids"] = new JsonArray(placed) })!["ids"]!.AsArray().Count);

        // Editing opens a board view that holds the symbol's items: the two lines plus the one
        // drawn on it make three.
        var board = s.Run("drafting.editSymbol", new JsonObject { ["symbolId"] = symbol }).Id("viewId");
        s.Run("drafting.setSymbolBoard", new JsonObject { ["viewId"] = board, ["name"] = "Corner 2" });
        Draw(s, board, Line(0, 0, 1, 1));
        Assert.Equal(3, s.Query("drafting.symbolBoard", new JsonObject { ["viewId"] = board })!["def"]!["items"]!.AsArray().Count);
        // Finishing writes the board back to the symbol, including the new name, and removes the
        // board.
        s.Run("drafting.finishSymbol", new JsonObject { ["viewId"] = board });
        Assert.Null(s.Model.Get(board));
        Assert.Equal("Corner 2", s.Model.Get(symbol)!.Name);
        var blank = s.Run("drafting.editSymbol", new JsonObject { ["name"] = "Blank" }).Id("viewId");
        // A new symbol with nothing drawn cannot be finished. Cancelling removes its board.
        Assert.Throws<CommandException>(() => s.Run("drafting.finishSymbol", new JsonObject { ["viewId"] = blank }));
        s.Run("drafting.cancelSymbol", new JsonObject { ["viewId"] = blank });
        Assert.Null(s.Model.Get(blank));

        var diagonal = Draw(s, plan, Line(0, 0, 10, 10));
        // A single diagonal line becomes a pattern of kind "lines".
        Assert.Equal("lines", (string?)s.Run("drafting.toPattern", new JsonObject { ["viewId"] = plan, ["ids"] = new JsonArray(diagonal), ["name"] = "DIAG" })!["kind"]);
    }

    [Fact]
    public void ATitleBlocksBoardTakesNewLinesOnFinishAndNothingOnCancel()
    {
        var s = Open();
        var block = s.Run("titleBlock.create", new JsonObject { ["name"] = "TB" }).Id();
        var board = s.Run("drafting.editTitleBlock", new JsonObject { ["id"] = block }).Id("viewId");
        s.Run("drafting.setTitleBlockBoard", new JsonObject { ["viewId"] = board, ["name"] = "TB2" });
        Draw(s, board, Line(0, 0, 10, 0));
        var read = s.Query("drafting.titleBlockBoard", new JsonObject { ["viewId"] = board })!;
        Assert.Equal("TB2", (string?)read["name"]);
        // Finishing saves the board's name and lines into the block's template. The item count is
        // kept for the cancel check.
        s.Run("drafting.finishTitleBlock", new JsonObject { ["viewId"] = board });
        Assert.Equal("TB2", s.Model.Get(block)!.Name);
        var items = s.Model.Get(block)!.Attrs["template"]!["items"]!.AsArray().Count;

        var again = s.Run("drafting.editTitleBlock", new JsonObject { ["id"] = block }).Id("viewId");
        Draw(s, again, Line(0, 5, 10, 5));
        // Cancelling discards the line drawn on the second board, so the template's item count is
        // unchanged.
        s.Run("drafting.cancelTitleBlock", new JsonObject { ["viewId"] = again });
        Assert.Equal(items, s.Model.Get(block)!.Attrs["template"]!["items"]!.AsArray().Count);
    }

    [Fact]
    public void PickedLinesAreConvertedByAModulesConverter()
    {
        var s = Open();
        var plan = Plan(s);
        var a = Draw(s, plan, Line(0, 0, 1, 0));
        Draw(s, plan, Line(5, 0, 6, 0));
        var offered = s.Query("drafting.converters", new JsonObject { ["viewId"] = plan })!;
        // Converters are offered with per-layer shape counts; the two lines sit on one layer.
        Assert.Equal(2, (int)offered["layers"]![0]!["shapes"]!);
        var preview = s.Query("drafting.convertPreview", new JsonObject { ["viewId"] = plan, ["converter"] = "texts", ["ids"] = new JsonArray(a) })!;
        Assert.Equal(1, (int)preview["ok"]!);
        // Converting removes the picked line and makes an element whose text is "made", after
        // which the plan holds a single draft.
        var done = s.Run("drafting.convert", new JsonObject { ["viewId"] = plan, ["converter"] = "texts", ["ids"] = new JsonArray(a) })!;
        Assert.Equal(1, (int)done["converted"]!);
        Assert.Null(s.Model.Get(a));
        Assert.Equal("made", (string?)Attrs(s, (string)done["ids"]![0]!)["text"]);
        Assert.Single(Drafts.On(s.Model, plan));
    }

    [Fact]
    public void ATablesAutoSumIsWorkedOutAndACellIsTriedAndSuggested()
    {
        var s = Open();
        var plan = Plan(s);
        var table = s.Run("probe.table", new JsonObject { ["viewId"] = plan, ["name"] = "costs" }).Id();
        JsonObject Set(string cell, string text) => new() { ["op"] = "set", ["cell"] = cell, ["text"] = text };
        // Writes 2 to A1 and 3 to A2, then autoSum over A1:A2 puts its formula in A3: row index 2,
        // cell 0.
        s.Run("drafting.editTable", new JsonObject { ["id"] = table, ["ops"] = new JsonArray(Set("A1", "2"), Set("A2", "3"), new JsonObject { ["op"] = "autoSum", ["range"] = "A1:A2" }) });
        Assert.Equal("{= sum(A1:A2)}", (string?)Attrs(s, table)["table"]!["rows"]![2]!["cells"]![0]!["t"]);
        // tableTry works out a text for a cell without storing it, so {= A3} shows 2 + 3 = 5.
        Assert.Equal("5", (string?)s.Query("drafting.tableTry", new JsonObject { ["id"] = table, ["cell"] = "B1", ["text"] = "{= A3}" })!["shown"]);
        var other = s.Run("probe.table", new JsonObject { ["viewId"] = plan, ["name"] = "totals" }).Id();
        // A formula can reach another table by name: 5 × 2 = 10.
        s.Run("drafting.editTable", new JsonObject { ["id"] = other, ["ops"] = new JsonArray(Set("A1", "{= table.costs.A3 * 2}")) });
        Assert.Equal("10", (string?)s.Query("drafting.tableTry", new JsonObject { ["id"] = other, ["cell"] = "B1", ["text"] = "{= A1}" })!["shown"]);
        // The caret at 9 sits right after "{= table.", so the suggestions are the table names.
        var suggested = s.Query("drafting.tableSuggest", new JsonObject { ["id"] = other, ["cell"] = "B1", ["text"] = "{= table.", ["caret"] = 9 })!;
        Assert.Contains("table.costs.", suggested["items"]!.ToJsonString());
        // Rows deleted with the whole of a merged cell take it along, and the cell below stays.
        var notes = s.Run("probe.table", new JsonObject { ["viewId"] = plan, ["name"] = "notes" }).Id();
        // After inserting rows at 2, B1 and B2 are merged and B3 holds "kept". Deleting rows 0 and
        // 1 removes the whole merge, and "kept" moves up to row 0.
        s.Run("drafting.editTable", new JsonObject { ["id"] = notes, ["ops"] = new JsonArray(new JsonObject { ["op"] = "insertRows", ["at"] = 2 },
            Set("B1", "merged"), Set("B3", "kept"), new JsonObject { ["op"] = "merge", ["range"] = "B1:B2" }, new JsonObject { ["op"] = "deleteRows", ["at"] = 0, ["count"] = 2 }) });
        Assert.Equal("kept", (string?)Attrs(s, notes)["table"]!["rows"]![0]!["cells"]![1]!["t"]);
        // An unknown op is refused.
        Assert.Throws<CommandException>(() => s.Run("drafting.editTable", new JsonObject { ["id"] = table, ["ops"] = new JsonArray(new JsonObject { ["op"] = "spin" }) }));
    }
}
