using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Architecture.Balconies;
using Zensaren.Architecture.Roofs;
using Zensaren.Architecture.Stairs;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>The composable architecture plugin. It answers the palettes,
/// prototypes, geometry, and authoring the composable side serves, and
/// contributes the architectural marks of plan and elevation views.</summary>
public sealed partial class ArchitectureModule : IZensarenModule, IViewAnnotations
{
    public string Id => "architecture";
    public string Name => "Architecture";

    // ---- Joinery: JSON in, JSON out over the shared grid maker ----
    private static JoinerySpec JsonSpec(JsonNode? n) => JoinerySpec.From(n);

    private static JsonObject GridJson(JoinerySpec s)
    {
        // Casting to JsonNode lets each double become a JSON number element.
        static JsonArray Numbers(IEnumerable<double> l) =>
            new(l.Select(x => (JsonNode?)x).ToArray());
        var g = Joinery.Grid(s);
        // Item1 holds the column bands and Item2 the row bands.
        var band = g.Item1; var rows = g.Item2; var inner = Joinery.InnerRect(s);
        var pairs = Joinery.Meetings(s);
        return new JsonObject
        {
            ["inner"] = new JsonArray((JsonNode?)inner.X0, inner.X1, inner.Z0, inner.Z1),
            ["cols"] = PairsJson(band), ["rows"] = PairsJson(rows),
            ["mullions"] = Numbers(Joinery.MullionWidths(s)),
            ["transoms"] = Numbers(Joinery.TransomWidths(s)),
            ["meetings"] = new JsonArray(Enumerable.Range(0,
                Math.Max(0, band.Count - 1)).Select(i => (JsonNode?)pairs.Any(p => p.Boundary == i)).ToArray()),
            ["pairs"] = new JsonArray(pairs.Select(p => (JsonNode?)new JsonObject
            { ["boundary"] = p.Boundary, ["active"] = p.Active.Col,
              ["passive"] = p.Passive.Col, ["kind"] = p.Kind }).ToArray()),
        };
    }

    private static JsonObject Strokes(IEnumerable<JStroke> strokes) =>
        new() { ["strokes"] = new JsonArray(strokes.Select(st => (JsonNode?)new JsonObject
        {
            // Each point is written as an [x, y] pair.
            ["pts"] = new JsonArray(st.Pts.Select(p => (JsonNode?)new JsonArray(
                (JsonNode?)p.X, (JsonNode?)p.Y)).ToArray()),
            ["weight"] = st.Weight, ["closed"] = st.Closed, ["dashed"] = st.Dashed,
        }).ToArray()) };

    // ---- Roofs: one module-owned element class for the whole kind -----------
    private static ClassDescriptor? RoofClass;
    /// <summary>
    /// Each table holds one entry per face, each entry mapping a property to its allowed values.
    /// Mansard has six faces, Framed four and Unframed five.
    /// </summary>
    private static readonly IReadOnlyList<IReadOnlyDictionary<string, string[]>> Mansard = new[]
    {
        new Dictionary<string, string[]> { ["pattern"] = new[] { "solid" }, ["weight"] = new[] { "heavy" } },
        new Dictionary<string, string[]> { ["pattern"] = new[] { "solid" }, ["weight"] = new[] { "heavy" } },
        new Dictionary<string, string[]> { ["pattern"] = new[] { "solid" }, ["weight"] = new[] { "heavy" } },
        new Dictionary<string, string[]> { ["pattern"] = new[] { "brick" }, ["weight"] = new[] { "standard" } },
        new Dictionary<string, string[]> { ["pattern"] = new[] { "solid" }, ["weight"] = new[] { "heavy" } },
        new Dictionary<string, string[]> { ["pattern"] = new[] { "solid" }, ["weight"] = new[] { "heavy" } },
    };
    private static readonly IReadOnlyList<IReadOnlyDictionary<string, string[]>> Framed = new[]
    {
        new Dictionary<string, string[]> { ["pattern"] = new[] { "rafter" }, ["weight"] = new[] { "standard" } },
        new Dictionary<string, string[]> { ["pattern"] = new[] { "rafter" }, ["weight"] = new[] { "standard" } },
        new Dictionary<string, string[]> { ["pattern"] = new[] { "rafter" }, ["weight"] = new[] { "standard" } },
        new Dictionary<string, string[]> { ["pattern"] = new[] { "rafter" }, ["weight"] = new[] { "standard" } },
    };
    private static readonly IReadOnlyList<IReadOnlyDictionary<string, string[]>> Unframed = new[]
    {
        new Dictionary<string, string[]> { ["pattern"] = new[] { "shingle" }, ["weight"] = new[] { "standard" } },
        new Dictionary<string, string[]> { ["pattern"] = new[] { "standingSeam" }, ["weight"] = new[] { "standard" } },
        new Dictionary<string, string[]> { ["pattern"] = new[] { "shingle" }, ["weight"] = new[] { "standard" } },
        new Dictionary<string, string[]> { ["pattern"] = new[] { "concrete" }, ["weight"] = new[] { "heavy" } },
        new Dictionary<string, string[]> { ["pattern"] = new[] { "standingSeam" }, ["weight"] = new[] { "standard" } },
    };

    /// <summary>Model-less mark gathering: plan views collect floor slopes,
    /// opening markers, rooms, stairs, ramps, balconies and colour legends;
    /// other views collect elevation symbols, opening symbols and colour legends.</summary>
    public IEnumerable<ViewMark> Marks(ViewContext c) =>
        (c.Kind == "plan"
            ? FloorSlopes.Marks(c).Concat(OpeningMarkers.Marks(c)).Concat(Rooms.Marks(c))
                .Concat(StairMarks.Marks(c)).Concat(RampMarks.Marks(c)).Concat(BalconyModule.Marks(c))
                .Concat(ColorSchemes.Legends(c))
            : ElevationSymbols(c).Concat(OpeningSymbols(c)).Concat(ColorSchemes.Legends(c)))
                // Roof drainage contributes its marks to every view but 3d.
                .Concat(c.Kind == "3d" ? System.Array.Empty<ViewMark>() : Drainage.Marks(c));

    /// <summary>The cardinal-edge evidence for each direction elevation —
    /// Building envelopes that face that edge.</summary>
    private IEnumerable<ViewMark> ElevationSymbols(ViewContext c)
    {
        // Only the four cardinal elevations carry symbols; other non-plan kinds yield nothing
        // here, though they still receive legends and, unless 3d, drainage.
        var direction = c.Kind == "elevation" ? c.View.Str("direction") : null;
        if (direction is not ("north" or "south" or "east" or "west") || c.Geometry is null)
            yield break;
        bool north = direction is "north" or "south";
        var extent = ElevationMarkers.Extent(c.View);
        foreach (var b in c.Model.OfClass("IfcBuilding"))
        {
            // The building's envelope: the box round the bodies of the elements on its storeys.
            var pts = c.Model.Entities
                .Where(e => Spatial.StoreyOf(c.Model, e.Id) is { } s && Spatial.ParentOf(c.Model, s.Id)?.Id == b.Id)
                .SelectMany(e => c.Geometry(e.Id)?.Parts ?? []).SelectMany(part => part.Solid.Vertices).ToList();
            if (pts.Count == 0) continue;
            var min = new Vec3(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z));
            var max = new Vec3(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z));
            // Only the north and west flags are used, so south reads the same edge as north, and
            // east the same as west; the edge is always the building's maximum Y or maximum X.
            double edge = north ? max.Y : max.X;
            Vec3 At(double across, double z) => north ? new Vec3(across, edge, z) : new Vec3(edge, across, z);
            double lo = north ? min.X : min.Y, hi = north ? max.X : max.Y;
            // Buildings that do not overlap the view's extent along its horizontal axis are
            // skipped; the test is strict, so a building that only touches the extent's end
            // gives no mark.
            double x0 = c.Map(At(lo, min.Z)).X, x1 = c.Map(At(hi, min.Z)).X;
            if (extent is { } x && !(Math.Max(x0, x1) > x.Min && Math.Min(x0, x1) < x.Max))
                continue;
            // Each building yields two segments, its foot and its top across the face, drawn in
            // the same weight and colour.
            yield return new ViewMark(b.Id)
                .Line(c.Map(At(lo, min.Z)), c.Map(At(hi, min.Z)), "ELEVATION", 0.35, "#8a8178")
                .Line(c.Map(At(lo, max.Z)), c.Map(At(hi, max.Z)), "ELEVATION", 0.35, "#8a8178");
        }
    }
}
