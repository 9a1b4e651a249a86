using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Clean 2D plan linework authored with a 2D tool — rides the NATIVE per-view drawing pass
/// (<see cref="Zensaren.Drawing.Plan2dLayer"/>): style-less vector geometry keyed by kind, drawn in plan
/// units under the annotation scale. One typed attribute
/// "plan2d" = {plan:[{kind line|fill|text, pts:[x,y,...] | loops:[[x,y,...],...], closed?, footprint?, color?, pattern?, text?, height?, angle?}]}
/// (plan units; the renderer scales label text by the view annotation scale), optional section/elevation
/// gating.</summary>
/// <param name="Kind"><see cref="Line"/>, <see cref="Fill"/> or <see cref="Label"/>.</param>
/// <param name="Loops">Vertex loops in plan units — fills may have a hole; lines/labels one.</param>
/// <param name="Footprint">A region seen <i>in plan</i>: drawn as a plain filled slab but ignored by the
/// siblings' roofs when their footprint is taken from fills.</param>
public sealed record Plan2dItem(
    string Kind,
    bool Closed,
    IReadOnlyList<IReadOnlyList<Zensaren.Geometry.Vec2>> Loops,
    string? Color = null,
    string? Pattern = null,
    string? Text = null,
    double? Height = null,
    double Angle = 0,
    bool Footprint = false)
{
    public const string Line = "line";
    public const string Fill = "fill";
    public const string Label = "text";

    /// <summary>The first loop — for a single-loop import; multi-loop fills keep <see cref="Loops"/>.</summary>
    public IReadOnlyList<Zensaren.Geometry.Vec2> Points => Loops.Count > 0 ? Loops[0] : Array.Empty<Zensaren.Geometry.Vec2>();
}

public static class Plan2d
{
    public const string Key = "plan2d";

    /// <summary>
    /// Counts as present only when the plan array has at least one entry, even if Read would drop
    /// every entry.
    /// </summary>
    public static bool Has(Entity e) =>
        e.Attrs[Key] is JsonObject o && o["plan"] is JsonArray a && a.Count > 0;

    /// <summary>
    /// Rounds stored coordinates and heights to four decimals, e.g. 1.234567 becomes 1.2346, so a
    /// round trip is not exact below that.
    /// </summary>
    private static double R(double v) => Math.Round(v, 4);

    private static JsonArray Pts(IReadOnlyList<Zensaren.Geometry.Vec2> pts)
    {
        var a = new JsonArray();
        foreach (var p in pts) { a.Add(R(p.X)); a.Add(R(p.Y)); }
        return a;
    }

    public static JsonObject Write(IEnumerable<Plan2dItem> plan, int section = 0, int elevation = 0)
    {
        var arr = new JsonArray();
        foreach (var i in plan)
        {
            var o = new JsonObject { ["kind"] = i.Kind };
            // Fills keep every loop so holes survive a round trip; other kinds write only the
            // first loop, so extra loops on a line or label are lost.
            if (i.Kind == Plan2dItem.Fill) o["loops"] = new JsonArray([.. i.Loops.Select(l => (JsonNode)Pts(l))]);
            else o["pts"] = Pts(i.Points);
            if (i.Closed) o["closed"] = true;
            if (i.Footprint) o["footprint"] = true;
            if (i.Color is not null) o["color"] = i.Color;
            if (i.Pattern is not null) o["pattern"] = i.Pattern;
            if (i.Text is not null) o["text"] = i.Text;
            if (i.Height is double h) o["height"] = R(h);
            // Angles within 1e-9 of zero are omitted and read back as 0; stored angles are rounded
            // to three decimals, e.g. 12.34567 becomes 12.346.
            if (Math.Abs(i.Angle) > 1e-9) o["angle"] = Math.Round(i.Angle, 3);
            arr.Add((JsonNode)o);
        }
        var root = new JsonObject { ["plan"] = arr };
        // Zero or negative section and elevation values are not written, leaving the drawing
        // ungated.
        if (section > 0) root["section"] = section;
        if (elevation > 0) root["elevation"] = elevation;
        return root;
    }

    private static List<Zensaren.Geometry.Vec2> ReadPts(JsonNode? n)
    {
        var pts = new List<Zensaren.Geometry.Vec2>();
        if (n is not JsonArray a) return pts;
        // Coordinates are read in x,y pairs; a trailing odd value is ignored, and a non-numeric
        // entry becomes 0 instead of skipping the point.
        for (var i = 0; i + 1 < a.Count; i += 2) pts.Add(new Zensaren.Geometry.Vec2(Json.Number(a[i]) ?? 0, Json.Number(a[i + 1]) ?? 0));
        return pts;
    }

    public static IReadOnlyList<Plan2dItem> Read(Entity e)
    {
        if (e.Attrs[Key] is not JsonObject o || o["plan"] is not JsonArray arr) return Array.Empty<Plan2dItem>();
        var items = new List<Plan2dItem>();
        foreach (var p in arr.OfType<JsonObject>())
        {
            // A missing kind reads as a line, so an unrecognised or absent kind still yields
            // geometry that PlanItems may draw.
            var kind = (string?)p["kind"] ?? Plan2dItem.Line;
            var loops = kind == Plan2dItem.Fill
                ? (p["loops"] as JsonArray)?.Select(l => (IReadOnlyList<Zensaren.Geometry.Vec2>)ReadPts(l)).Where(l => l.Count >= 3).ToList() ?? new List<IReadOnlyList<Zensaren.Geometry.Vec2>>()
                : new List<IReadOnlyList<Zensaren.Geometry.Vec2>> { ReadPts(p["pts"]) };
            // Fills whose loops all have fewer than three points, and lines or labels with no
            // points, are dropped entirely rather than kept as empty items.
            if (loops.Count == 0 || loops[0].Count == 0) continue;
            items.Add(new Plan2dItem(kind, p["closed"] is JsonValue cb && cb.TryGetValue<bool>(out var cl) && cl, loops,
                (string?)p["color"], (string?)p["pattern"], (string?)p["text"],
                Json.Number(p["height"]), Json.Number(p["angle"]) ?? 0,
                p["footprint"] is JsonValue fp && fp.TryGetValue<bool>(out var fv) && fv));
        }
        return items;
    }

    /// <summary>The clean linework as native plan items: lines → symbol strokes, fills → hit regions
    /// (outer loop only); text yields no item here.</summary>
    public static IReadOnlyList<PlanItem> PlanItems(Entity e) => Read(e).SelectMany(i => i.Kind switch
    {
        Plan2dItem.Line when i.Points.Count >= 2 => new[] { new PlanItem("symbol", i.Closed, i.Points) },
        Plan2dItem.Fill => i.Loops.Take(1).Select(l => new PlanItem("hit", true, l)),
        _ => Array.Empty<PlanItem>(),
    }).ToList();
}
