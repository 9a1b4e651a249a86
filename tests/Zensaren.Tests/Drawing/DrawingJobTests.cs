/*
 * Tests the drawing part directly, without a session: PDF output for pages and for flowed
 * documents, DXF written and read back, hatch patterns, the style book, conversion of view
 * drawings into pens, material hatches, and line types. SmallPage builds the page that the PDF and
 * DXF tests share: one dashed line, one translucent fill and one text, on paper measured in
 * millimetres. Streams pulls the compressed content streams back out of a PDF, so the assertions
 * can look for drawing operators as text.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Drawing;
using Zensaren.Drawing.Documents;
using Zensaren.Drawing.Export;
using Zensaren.Drawing.Hatch;
using Zensaren.Drawing.Import;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;

namespace Zensaren.Tests.Drawing;

/// <summary>One test for each job of the drawing part.</summary>
public class DrawingJobTests
{
    internal static PaperPage SmallPage()
    {
        // A pen on layer "CUT" with width 0.5 and dashes of 3 and 1.5, in paper millimetres.
        var line = new Pen("CUT", "#000000", 0.5, null, [3, 1.5]);
        line.Segments.Add((new Vec2(10, 10), new Vec2(100, 10)));
        // The colour carries a fourth byte; the PDF test finds it applied through a graphics
        // state.
        var fill = new Pen("FILL", null, 0, "#ff000080");
        fill.Loops.Add([new Vec2(10, 20), new Vec2(50, 20), new Vec2(50, 60), new Vec2(10, 60)]);
        var text = new Pen("TEXT", "#0000ff");
        text.Texts.Add(new PenText(new Vec2(20, 80), "Plan (1:50) λ", 2.5, 0, "middle", "middle"));
        // 210 × 297 mm gives a MediaBox of 595.276 × 841.89 points at 72/25.4 points per
        // millimetre.
        return new PaperPage(210, 297, [line, fill, text], "Sheet");
    }

    /// <summary>The content streams of a PDF, inflated, in file order.</summary>
    internal static List<string> Streams(byte[] pdf)
    {
        // Latin1 maps each byte to exactly one char, so character indexes equal byte offsets and
        // can slice the byte array.
        var text = Encoding.Latin1.GetString(pdf);
        var found = new List<string>();
        for (int at = text.IndexOf("/FlateDecode", StringComparison.Ordinal); at >= 0; at = text.IndexOf("/FlateDecode", at + 1, StringComparison.Ordinal))
        {
            // Each "/FlateDecode" is followed by its "stream\n" keyword; adding 7 skips the
            // keyword. The search relies on the "\n" line ends the writer uses.
            int start = text.IndexOf("stream\n", at, StringComparison.Ordinal) + 7, end = text.IndexOf("\nendstream", start, StringComparison.Ordinal);
            // PDF Flate data has a zlib header, which ZLibStream expects.
            using var z = new ZLibStream(new MemoryStream(pdf[start..end]), CompressionMode.Decompress);
            using var r = new StreamReader(z, Encoding.Latin1);
            found.Add(r.ReadToEnd());
        }
        return found;
    }

    [Fact]
    public void PdfExportDrawsAPage()
    {
        var pdf = PdfWriter.Write([SmallPage()], null, new PdfInfo("Plans", "Me", "Test", [new PdfOutline("Ground floor", 0, 10, 1)]));
        var text = Encoding.Latin1.GetString(pdf);
        Assert.StartsWith("%PDF-1.7", text);
        Assert.EndsWith("%%EOF\n", text);
        // The cross-reference offset points at the table.
        var xref = int.Parse(text[(text.LastIndexOf("startxref\n", StringComparison.Ordinal) + 10)..].Split('\n')[0]);
        Assert.StartsWith("xref", text[xref..]);
        Assert.Contains("/Type /Outlines", text);
        Assert.Contains("/MediaBox [0 0 595.276 841.89]", text);
        // Only the page stream opens a text block with BT.
        var page = Streams(pdf).Single(s => s.Contains("BT"));
        // 3 mm and 1.5 mm times 72/25.4 give 8.504 and 4.252 points.
        Assert.Contains("[8.504 4.252] 0 d", page);        // the dash, in points
        Assert.Contains("f*", page);                       // the even-odd fill
        Assert.Contains("/GS0 gs", page);                  // its alpha
        Assert.Contains(@"(Plan \(1:50\) ) Tj", page);     // parentheses escaped
        Assert.Contains("/F8 ", page);                     // λ set in Symbol
    }

    [Fact]
    public void DocumentPdfLaysOutHeadingsAndTables()
    {
        // Sixty rows are enough to push the table past the first page.
        var rows = Enumerable.Range(1, 60).Select(i => (IReadOnlyList<IReadOnlyList<DocRun>>)
            [[new DocRun("Room " + i)], [new DocRun((i * 1.5).ToString("0.0"))]]).ToList();
        var doc = new FilledDocument("Report", DocPage.A4,
        [
            new DocHeading(1, [new DocRun("Areas")]),
            new DocParagraph([new DocRun("The rooms and their areas.")]),
            new DocTable(["Room", "Area"], rows, new HashSet<int> { 1 }),
            new DocHeading(1, [new DocRun("Notes")]),
        ], new DocMeta("Me", "Areas"));
        var headings = DocumentPdf.Headings(doc);
        // Heading page numbers start at 1.
        Assert.Equal(1, headings[0].Page);
        Assert.True(headings[1].Page > 1);                 // the long table runs onto a second page
        var pdf = Encoding.Latin1.GetString(DocumentPdf.Write(doc));
        Assert.Contains("/Count " + DocumentPdf.Pages(doc).Count, pdf);
        Assert.Contains("(Notes)", pdf);
    }

    [Fact]
    public void DxfExportReadsBack()
    {
        var bytes = DxfWriter.Page(SmallPage(), "test");
        var doc = DxfReader.Read(bytes);
        Assert.True(doc.Ended);
        // In the DXF $INSUNITS codes, 4 is millimetres.
        Assert.Equal(4, doc.Units);
        var line = Assert.Single(doc.Entities.OfType<DxfLine>());
        // y is flipped to point up.
        Assert.Equal(new Vec2(10, 287), line.A);
        Assert.Equal(new Vec2(100, 287), line.B);
        Assert.Equal("CUT", line.Layer);
        Assert.NotEmpty(doc.Entities.OfType<DxfSolid>());
        Assert.Contains(doc.Entities.OfType<DxfText>(), t => t.Value.StartsWith("Plan (1:50)"));
        Assert.True(doc.Layers.ContainsKey("FILL"));
        // A solid of three corners is the triangle on them; a line's points are world points under
        // any extrusion.
        var more = DxfReader.Read(string.Join("\n", "0", "SECTION", "2", "ENTITIES",
            "0", "SOLID", "10", "0", "20", "0", "11", "4", "21", "0", "12", "0", "22", "3",
            "0", "LINE", "10", "1", "20", "2", "11", "5", "21", "2", "230", "-1", "0", "ENDSEC", "0", "EOF", ""));
        Assert.Equal([new Vec2(0, 0), new Vec2(4, 0), new Vec2(0, 3)], more.Entities.OfType<DxfSolid>().Single().Pts);
        Assert.Equal(new Vec2(1, 2), more.Entities.OfType<DxfLine>().Single().A);
    }

    [Fact]
    public void HatchPatternIsReadAndLaid()
    {
        var (patterns, defects) = Pat.Parse("*STRIPES, Test stripes\n;%TYPE=MODEL\n0, 0,0, 0,2\n");
        Assert.Empty(defects);
        var p = Assert.Single(patterns);
        Assert.Equal("STRIPES", p.Name);
        Assert.Equal(HatchUnits.Model, p.Units);
        // Pattern names are found regardless of case.
        Assert.Same(HatchLibrary.Find("lines45"), HatchLibrary.Find("LINES45"));
        Vec2[] square = [new(0, 0), new(10, 0), new(10, 10), new(0, 10)];
        var (segs, truncated) = HatchFill.Segments([square], p, new HatchOptions(1));
        Assert.False(truncated);
        // Rows 2 apart across a 10 × 10 square fall at y 0, 2, …, 10; whether the rows on the
        // edges count decides between 4 and 6.
        Assert.InRange(segs.Count, 4, 6);
        Assert.All(segs, s => { Assert.Equal(s.A.Y, s.B.Y, 9); Assert.InRange(s.A.Y, 0, 10); });
        // Serializing and parsing again gives an equal pattern.
        Assert.Equal(p, Pat.Parse(Pat.Serialize([p])).Patterns.Single());
    }

    [Fact]
    public void StyleBookReadsAndWritesBack()
    {
        var raw = JsonNode.Parse("""
            { "textStyles": [{ "id": "big", "name": "Big", "height": 5, "font": "serif", "bold": true }],
              "dimStyles": [{ "id": "d", "name": "D", "arrow": "dot", "unit": "project", "textStyle": "big" }],
              "units": "cm", "layers": [{ "id": "walls", "color": "#112233" }] }
            """);
        var book = Standards.Read(raw);
        // The book puts "standard" before the read text styles and layer "0" before the read
        // layers.
        Assert.Equal(["standard", "big"], book.TextStyles.Select(t => t.Id));
        Assert.Equal(["0", "walls"], book.Layers.Select(l => l.Id));
        // The "o.arrow" override beats the style's "dot", and the unit "project" resolves to the
        // book's "cm".
        var dim = Standards.ResolveDim(book, new JsonObject { ["dimStyle"] = "d", ["o.arrow"] = "tick" });
        Assert.Equal(("tick", "cm"), (dim.Arrow, dim.Unit));
        // With no text style of its own, the dimension text takes the height 5 from "big", the
        // style's textStyle.
        Assert.Equal(5, Standards.ResolveText(book, new JsonObject { ["dimStyle"] = "d" }).Height);
        var again = Standards.Read(Standards.ToJson(book));
        Assert.Equal(book.TextStyles, again.TextStyles);
        Assert.Equal(book.DimStyles, again.DimStyles);
        Assert.Equal("cm", again.Units);
    }

    [Fact]
    public void ViewDrawingTurnsIntoPens()
    {
        Vec2[] band = [new(0, 0), new(4, 0), new(4, 0.3), new(0, 0.3)];
        // A 4 by 0.3 wall band with one cut edge and one projection edge.
        var d = new ViewDrawing([new DPolygon([band], "w1", "IfcWall", "layer:0", "Concrete")],
            [new DLine(band[0], band[1], "cut", "w1", "IfcWall"), new DLine(band[2], band[3], "projection", "w1", "IfcWall")]);
        var mats = MaterialDrawing.Apply(d, p => MaterialGraphics.Resolve(null, "section", p.Material, scale: 50));
        var styles = LineStyles.For(JsonNode.Parse("""{ "walls": { "cut": { "pen": 7, "color": "#ff0000" } } }""")!.AsObject(),
            null, null, null, 50);
        var pens = Pens.Of(d, mats, new Pens.Options(50, LineStyle: styles));
        var cut = Assert.Single(pens, p => p.Layer == "CUT");
        // The cut pen takes the red colour the walls object style gives it.
        Assert.Equal(("#ff0000", 0.5), (cut.Stroke, cut.Width));
        // The concrete material of the polygon yields hatch segments.
        Assert.Contains(pens, p => p.Layer == "HATCH" && p.Segments.Count > 0);
        // The projection line has no object style and keeps the seen weight.
        Assert.Equal(Pens.Default.Seen, Assert.Single(pens, p => p.Layer == "SEEN").Width);
    }

    [Fact]
    public void MaterialNamesFindTheirHatches()
    {
        // The 1.0 house standard draws any concrete alike; the current one tells reinforced apart.
        Assert.Equal("CONCRETE", MaterialGraphics.Resolve(null, "section", "Reinforced concrete C25/30").Hatch);
        // Passing a standard changes which hatch the same material name resolves to.
        Assert.Equal("RCONCRETE", MaterialGraphics.Resolve(null, "section", "Reinforced concrete C25/30",
            standard: MaterialStandard.ZensarenCurrent).Hatch);
        Assert.Equal("BATT", MaterialGraphics.Resolve(null, "section", "Mineral wool").Hatch);
        Assert.True(MaterialGraphics.Resolve(null, "section", "Vapour barrier").Membrane);
        Assert.Equal("BRICK", MaterialGraphics.ElevationFromName("Facing brick"));
        // Five standards are built in; the DIN 1356 rule for "Stahlbeton" cuts with CROSS.
        Assert.Equal(5, MaterialStandard.BuiltIns.Count);
        Assert.Equal("CROSS", MaterialStandard.FindBuiltIn("din-1356")!.CutRule("Stahlbeton")!.Section!.Hatch);
    }

    [Fact]
    public void LineTypesReadFromALinFile()
    {
        // A LIN definition: the name and description, then the A alignment with a 5 dash and a 2.5
        // gap, the gap written negative.
        var read = LinFile.Parse("*FENCE,Fence ----\nA,5,-2.5\n", 1);
        Assert.Equal("FENCE", read.Single().Name);
        var book = Standards.Read(JsonNode.Parse("""{ "lineTypes": [{ "name": "fence", "dashes": [5, 2.5] }] }"""));
        // The type is written as "fence" yet found as "FENCE".
        Assert.Equal([5, 2.5], Standards.DashOf(book, "FENCE"));
        Assert.Contains("fence", Standards.LineTypeNames(book));
    }
}
