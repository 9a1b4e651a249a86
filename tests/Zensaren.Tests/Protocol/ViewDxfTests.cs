/*
 * Exports views as DXF and reads the result back as plain group pairs to check where geometry and
 * text land. A box-shaped wall on the ground floor is drawn in a plan, which is exported in each
 * coordinate choice; then a section's storey labels are checked for their order and their height.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Tests.Protocol;

/// <summary>export.dxf of a view: upright, in the coordinates asked for, text at its drawn height.</summary>
public class ViewDxfTests
{
    static JsonObject O(params (string Key, JsonNode? Value)[] pairs) => new(pairs.Select(p => KeyValuePair.Create(p.Key, p.Value)));

    /// <summary>The DXF's group pairs (code, value) of each LINE and TEXT entity.</summary>
    static List<(string Kind, Dictionary<string, string> G)> Entities(byte[] dxf)
    {
        // A DXF body is alternating lines of group code and value, e.g. "0", "LINE", "10", "1.5";
        // each line is trimmed so that CR/LF endings and padded codes still compare.
        var l = Encoding.Latin1.GetString(dxf).Split('\n').Select(x => x.Trim()).ToArray();
        var list = new List<(string, Dictionary<string, string>)>();
        // A "0" code opens an entity, and later pairs go to the last one opened. TryAdd keeps the
        // first value of a repeated code; pairs before any entity are skipped.
        for (int i = 0; i + 1 < l.Length; i += 2)
            if (l[i] == "0") list.Add((l[i + 1], []));
            else if (list.Count > 0) list[^1].Item2.TryAdd(l[i], l[i + 1]);
        // Only LINE and TEXT entities are kept, so header and table entries drop out.
        return list.Where(x => x.Item1 is "LINE" or "TEXT").ToList();
    }

    static double N(string v) => double.Parse(v, CultureInfo.InvariantCulture);

    [Fact]
    public void AViewsDxfIsUprightInEachCoordinateChoiceWithTextAtItsDrawnHeight()
    {
        var e = new ProtocolEngine();
        var ground = Spatial.Storeys(e.Session.Model).First(x => x.Name == "Ground floor").Id;
        // Eight corners of an 8 × 5 × 3 box and 36 indices, which make 12 triangles, two for each
        // face.
        var body = O(("positions", new JsonArray(0, 0, 0, 8, 0, 0, 8, 5, 0, 0, 5, 0, 0, 0, 3, 8, 0, 3, 8, 5, 3, 0, 5, 3)),
            ("indices", new JsonArray(0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7)));
        e.Ok("doc.execute", O(("command", "element.createBody"), ("args", O(("ifcClass", "IfcWall"), ("storeyId", ground), ("body", body)))));
        var plan = (string)e.Ok("doc.execute", O(("command", "view.create"), ("args", O(("kind", "plan"), ("storeyId", ground)))))!["id"]!;

        (double X0, double Y0, double X1, double Y1, string Units) Lines(string coords)
        {
            var dxf = e.Send("export.dxf", O(("id", plan), ("coords", coords))).Data;
            var lines = Entities(dxf).Where(x => x.Kind == "LINE").Select(x => x.G).ToList();
            var text = Encoding.Latin1.GetString(dxf);
            // Skips the 9 characters of "$INSUNITS", then splits the rest into trimmed lines:
            // element 0 is the rest of the name's line, element 1 the group code, and element 2
            // the value.
            var units = text[(text.IndexOf("$INSUNITS", StringComparison.Ordinal) + 9)..].Split('\n', StringSplitOptions.TrimEntries)[2];
            return (lines.Min(g => Math.Min(N(g["10"]), N(g["11"]))), lines.Min(g => Math.Min(N(g["20"]), N(g["21"]))),
                lines.Max(g => Math.Max(N(g["10"]), N(g["11"]))), lines.Max(g => Math.Max(N(g["20"]), N(g["21"]))), units);
        }
        // Internal and map coordinates keep the 8 × 5 footprint in its own size, while project
        // coordinates scale it by 1000 (8 becomes 8000) and carry a different units value.
        Assert.Equal((0, 0, 8, 5, "6"), Lines("internal"));
        Assert.Equal((0, 0, 8000, 5000, "4"), Lines("project"));
        // The survey point ties internal (0, 0) to the given easting and northing, so map
        // coordinates shift the same footprint by (500000, 4000000).
        e.Ok("doc.execute", O(("command", "project.location"), ("args", O(("survey", O(("x", 0), ("y", 0), ("easting", 500000), ("northing", 4000000), ("elevation", 0)))))));
        Assert.Equal((500000, 4000000, 500008, 4000005, "6"), Lines("map"));

        // A section: the upper storey's label above the lower one's, at the drawing's height at 1:100.
        var section = (string)e.Ok("doc.execute", O(("command", "view.create"), ("args", O(("kind", "section"), ("start", new JsonArray(4, -2)), ("end", new JsonArray(4, 7))))))!["id"]!;
        var texts = Entities(e.Send("export.dxf", O(("id", section))).Data).Where(x => x.Kind == "TEXT").Select(x => x.G).ToList();
        double Y(string storey) => N(texts.Single(g => g["1"].StartsWith(storey))["20"]);
        Assert.True(Y("First floor") > Y("Ground floor") && Y("Ground floor") > Y("Foundations"));
        var drawn = e.Ok("doc.query", O(("name", "view.drawing"), ("args", O(("id", section)))))!["pens"]!.AsArray()
            .SelectMany(p => p!["texts"]?.AsArray() ?? []).First(t => ((string?)t!["text"])!.StartsWith("First floor"))!;
        // The drawn height is scaled by 100 for 1:100 and divided by 1000, so a drawn height of
        // 2.5 would give a DXF text height of 0.25; it is compared to 6 decimal places.
        Assert.Equal((double)drawn["height"]! * 100 / 1000, N(texts.Single(g => g["1"].StartsWith("First floor"))["40"]), 6);
    }
}
