/*
 * Exercises the drawing library directly, with no session, so each test builds its own input
 * inline and no state carries between tests. The tests cover several areas: reading pen tables,
 * resolving object styles, restyling linework, hatching with batts and pattern files, and writing
 * PDF text and images. They also cover refusing DWG and binary DXF input, validating material
 * standards, and reading spreadsheet numbers.
 */
using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Drawing;
using Zensaren.Drawing.Export;
using Zensaren.Drawing.Hatch;
using Zensaren.Drawing.Import;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;

namespace Zensaren.Tests.Drawing;

/// <summary>The rules and error paths the drawing jobs rest on.</summary>
public class DrawingRulesTests
{
    [Fact]
    public void PenTableReadsOnlyWholeTablesAndPicksTheNearestScale()
    {
        var table = LineStyles.DefaultPenTable();
        var json = LineStyles.ToJson(table);
        // Writing the table, reading it back and writing it again must give the same JSON text, so
        // a valid table loses nothing on the way through ReadTable.
        Assert.Equal(LineStyles.ToJson(LineStyles.ReadTable(json)!).ToJsonString(), json.ToJsonString());
        // The table is cloned before each change so that the round-tripped original stays intact
        // for the next case.
        var wide = (JsonObject)json.DeepClone();
        ((JsonArray)wide["widths"]!)[0]![0] = 11;              // over 10 mm
        // One width out of range refuses the whole table with null, rather than clamping that one
        // pen.
        Assert.Null(LineStyles.ReadTable(wide));
        var short_ = (JsonObject)json.DeepClone();
        ((JsonArray)short_["widths"]!).RemoveAt(15);          // fifteen pens
        // Removing index 15 leaves fifteen pens, and a short table is refused like an out-of-range
        // one.
        Assert.Null(LineStyles.ReadTable(short_));

        // Two scales, 1:50 and 1:100; pen p gets p × 0.1 mm at 1:50 and p × 0.01 mm at 1:100, so
        // pen 3 is 0.3 or 0.03.
        var t = new LineStyles.PenTable([50, 100], [.. Enumerable.Range(1, 16).Select(p => (IReadOnlyList<double>)[p * 0.1, p * 0.01])]);
        Assert.Equal(0.3, LineStyles.PenWidth(t, 3, 60), 9);   // 1:60 is nearer 1:50 than 1:100
        // 80 is 20 from 100 but 30 from 50, so the 1:100 column is used.
        Assert.Equal(0.03, LineStyles.PenWidth(t, 3, 80), 9);
        // Pen 40 falls back to pen 16, whose 1:50 width is 16 × 0.1 = 1.6.
        Assert.Equal(1.6, LineStyles.PenWidth(t, 40, 50), 9);  // past the last pen: the last pen
    }

    [Fact]
    public void ObjectStylesResolveElementThenViewThenProject()
    {
        var project = JsonNode.Parse("""{ "walls": { "cut": { "pen": 5, "color": "#111111", "pattern": "dashed" } } }""")!.AsObject();
        var view = JsonNode.Parse("""{ "walls": { "cut": { "color": "#222222" } } }""")!.AsObject();
        var elements = JsonNode.Parse("""{ "w1": { "cut": { "weight": 0.7 } } }""")!.AsObject();
        // Project, view and per-element overrides are layered, with no pen table and a scale of
        // 1:100.
        var r = LineStyles.For(project, view, elements, null, 100);
        var own = r("cut", "IfcWall", "w1")!;
        // The weight comes from the element entry, the colour from the view (over the project's
        // #111111), and the pattern from the project.
        Assert.Equal((0.7, "#222222"), (own.WidthMm, own.Color));
        Assert.Equal(Dashes.Of("dashed"), own.Dash);
        // IfcWallStandardCase falls in the same walls category; with no element or view width, pen
        // 5 at 1:100 gives 0.25 mm.
        Assert.Equal(0.25, r("cut", "IfcWallStandardCase", "w2")!.WidthMm);
        // No level defines a projection style, so the resolver returns null rather than a default.
        Assert.Null(r("projection", "IfcWall", "w1"));
        Assert.Null(r("cut", "IfcUnknownThing", "w2"));
        Assert.Null(LineStyles.CategoryOf("IfcUnknownThing"));
    }

    [Fact]
    public void LineworkRestyleKeepsWhatTheEditLeavesOut()
    {
        // A bare string is not a spec, so the result is null; an empty object gives a spec marked
        // Empty.
        Assert.Null(LineStyleSpec.From(JsonValue.Create("pen")));
        Assert.True(LineStyleSpec.From(new JsonObject())!.Empty);
        // One 10-unit cut line on element w, drawn with pen 3, red and dashed.
        var d = new ViewDrawing([], [new DLine(new Vec2(0, 0), new Vec2(10, 0), "cut", "w", "IfcWall", new LineStyleSpec(3, "#ff0000", "dashed"))]);
        // The edit covers x from 2 to 4 and names only a pen.
        var edit = new LineEdit("e1", "w", new Vec2(2, 0), new Vec2(4, 0), "style", LineStyleSpec.From(JsonNode.Parse("""{ "pen": 7 }""")));
        var (drawn, broken) = Linework.Apply(d, [edit]);
        Assert.Empty(broken);
        // The line is split at 2 and 4 into three pieces, and only the middle one takes the edit.
        Assert.Equal(3, drawn.Lines.Count);
        Assert.Equal(new LineStyleSpec(7, "#ff0000", "dashed"), drawn.Lines[1].Style);
        // An edit whose element matches no line is handed back by id in the second list.
        var (_, missed) = Linework.Apply(d, [edit with { Element = "other" }]);
        Assert.Equal(["e1"], missed);
        // Shown, a hidden line's covered middle is drawn as projection.
        var (shown, _) = Linework.Apply(d with { Lines = [d.Lines[0] with { Role = "hidden" }] }, [edit with { Action = "show" }]);
        Assert.Equal(["hidden", "projection", "hidden"], shown.Lines.Select(l => l.Role));
    }

    [Fact]
    public void BattsSpanTheBandAndJoinedBandsKeepOnePhase()
    {
        IReadOnlyList<Vec2> Band(double x0, double x1) => [new(x0, 0), new(x1, 0), new(x1, 0.1), new(x0, 0.1)];
        // A band 1 long and 0.1 thick, with a least thickness of 0.01 and a budget of 1000
        // segments.
        var one = BattHatch.Segments([Band(0, 1)], 0.01, 1000);
        // Each 0.1 of length carries two strokes: 1 / 0.1 × 2 = 20.
        Assert.Equal(20, one.Count);                                   // a tooth per thickness
        // Every stroke runs the band's full 0.1 thickness.
        Assert.All(one, s => Assert.Equal(0.1, Math.Abs(s.B.Y - s.A.Y), 9));
        Assert.Empty(BattHatch.Segments([Band(0, 1)], 0.2, 1000));      // thinner than the least band
        Assert.Equal(5, BattHatch.Segments([Band(0, 1)], 0, 5).Count); // the budget
        // Two bands split at 0.525, which is not a whole number of 0.1 teeth.
        var bands = new List<BattHatch.BattBand> { new([Band(0, 0.525)], null, 1, false), new([Band(0.525, 1)], null, 1, false) };
        // The callback joins every pair of bands; passing null keeps them apart.
        var joined = BattHatch.Segments(bands, 0, 1000, (_, _) => true);
        var apart = BattHatch.Segments(bands, 0, 1000, null);
        // Joined, the zig-zag runs on across the seam; apart, the second band starts afresh.
        Assert.Equal(one.Count + 1, joined.Sum(l => l.Count));
        // The second band's first stroke starts at a different point depending on whether the
        // phase carries over.
        Assert.NotEqual(joined[1][0].A, apart[1][0].A);
        Assert.True(BattHatch.Is(HatchLibrary.Find("batt")) && !HatchLibrary.Find("batt")!.Solid);
    }

    [Fact]
    public void InsulationIsDrawnAsBatts()
    {
        Vec2[] band = [new(0, 0), new(3, 0), new(3, 0.15), new(0, 0.15)];
        var d = new ViewDrawing([new DPolygon([band], "w", "IfcWall", "layer:1", "Mineral wool")], []);
        // Materials are resolved for a section view with no standard given.
        var mats = MaterialDrawing.Apply(d, p => MaterialGraphics.Resolve(null, "section", p.Material));
        var hatch = Assert.Single(Pens.Of(d, mats, new Pens.Options(50)), p => p.Layer == "HATCH");
        // A 3 m band 0.15 thick gives 3 / 0.15 = 20 thicknesses at two strokes each, so 40
        // segments.
        Assert.Equal(40, hatch.Segments.Count);
    }

    [Fact]
    public void PdfTextIsWinAnsiAndImagesAreLookedUp()
    {
        var text = new Pen("TEXT", "#000000");
        text.Texts.Add(new PenText(new Vec2(100, 20), "é → ±", 2.5, 0, "end"));
        var img = new Pen("IMAGE");
        img.Images.Add(new PenImage("known", [new(0, 0), new(10, 0), new(10, 10), new(0, 10)]));
        img.Images.Add(new PenImage("missing", [new(0, 0), new(10, 0), new(10, 10), new(0, 10)]));
        // A one-pixel RGB PNG, returned only for the id "known".
        var png = Zensaren.Drawing.Documents.DocPng.Encode(1, 1, [10, 20, 30]);
        var pdf = PdfWriter.Write([new PaperPage(210, 297, [img, text])], id => id == "known" ? png : null);
        // The page content stream is the one that opens a text object.
        var page = DrawingJobTests.Streams(pdf).Single(s => s.Contains("BT"));
        Assert.Contains("(\\351 ? \\261) Tj", page);                  // é and ± as WinAnsi, the arrow as '?'
        // Only one image is painted; the id the lookup cannot find is skipped.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(page, " Do\n"));
        // An end anchor puts the text's last letter at the point: it starts one width to the left.
        var width = TextMeasure.Width("é → ±", 2.5);
        // The expected x is converted from millimetres to points (× 72 / 25.4), rounded to three
        // places, and written with a culture-invariant decimal point.
        Assert.Contains(Math.Round((100 - width) * 72 / 25.4, 3).ToString(System.Globalization.CultureInfo.InvariantCulture) + " ", page);
        Assert.Contains("/Subtype /Image /Width 1 /Height 1 /ColorSpace /DeviceRGB", Encoding.Latin1.GetString(pdf));
    }

    [Fact]
    public void DxfReaderRefusesBinaryAndDwg()
    {
        // The binary DXF sentinel is refused with an exception, not read as text.
        Assert.Throws<InvalidDataException>(() => DxfReader.Read(Encoding.ASCII.GetBytes("AutoCAD Binary DXF\r\n\u001a\0rest")));
        Assert.Throws<InvalidDataException>(() => DxfReader.Read(Encoding.ASCII.GetBytes("AC1032 rest of a dwg")));
        // Text with no DXF structure yields an empty drawing rather than an error.
        Assert.Empty(DxfReader.Read("not a dxf at all").Entities);
    }

    [Fact]
    public void PatternTypesAndHatchBudgets()
    {
        // The %TYPE=DRAFTING line marks the pattern as paper units.
        var paper = Pat.Parse("*P, drafting\n;%TYPE=DRAFTING\n0, 0,0, 0,1\n").Patterns.Single();
        Assert.Equal(HatchUnits.Paper, paper.Units);
        Vec2[] square = [new(0, 0), new(10, 0), new(10, 10), new(0, 10)];
        // A budget of three segments stops the fill early and reports that it was truncated.
        var cut = HatchFill.Segments([square], paper, new HatchOptions(1, MaxSegments: 3));
        Assert.True(cut.Truncated);
        Assert.Equal(3, cut.Segments.Count);
        // A model-unit pattern too close at the view's scale is not laid at all.
        var model = paper with { Units = HatchUnits.Model };
        Assert.Null(HatchScale.Lay(model, 100, 1, 0, minSpacing: 0.7));
        // The same pattern in paper units is laid at 1:100 with the default minimum spacing.
        Assert.NotNull(HatchScale.Lay(paper, 100, 1, 0));
    }

    [Fact]
    public void StandardsRefuseMalformedRules()
    {
        JsonObject Doc(string rule) => JsonNode.Parse($$"""{ "id": "mine", "name": "Mine", "rules": [{{rule}}] }""")!.AsObject();
        Assert.Throws<FormatException>(() => MaterialStandard.Read(Doc("""{ "section": { "hatch": "BRICK" } }""")));
        Assert.Throws<FormatException>(() => MaterialStandard.Read(Doc("""{ "match": { "category": "Bricks" }, "section": {} }""")));
        Assert.Throws<FormatException>(() => MaterialStandard.Read(Doc("""{ "match": { "names": ["clay"] } }""")));
        var ok = MaterialStandard.Read(Doc("""{ "match": { "names": ["clay"], "category": "Structure" }, "section": { "hatch": "BRICK" } }"""));
        // A rule bound to a category does not match a name looked up without that category.
        Assert.Null(ok.CutRule("clay"));                               // a category rule binds no cut of another
        // A name containing "clay" matches, and so does the category given in a different case.
        Assert.Equal("BRICK", ok.CutRule("Clay block", "structure")!.Section!.Hatch);
    }

    [Fact]
    public void CellNumbersReadGroupedAndRefuseText()
    {
        // A space groups the thousands and a comma marks the decimals.
        Assert.Equal(1234.5, XlsxReader.Number("1 234,5"));
        Assert.Equal(0.25, XlsxReader.Number("0.25"));
        // Trailing unit text makes the cell non-numeric, so the result is null.
        Assert.Null(XlsxReader.Number("12 m"));
    }
}
