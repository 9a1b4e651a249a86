using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Wood;

/// <summary>A CLT wall or floor panel: an odd number of single-grain laminations (plies) in alternate directions, with the limits of its panels, how they join and how a router shapes their corners.
///
/// The shape is a rectangle or, with <see cref="Corners"/>, rounded or dog-boned by a router.
///
/// A CLT type's `attrs.wood` carries it.</summary>
/// <param name="Plies">Ply thickness near to far, in millimetres. Odd, so the outer plies run the same way.</param>
/// <param name="Grade">Spruce or pine strength class (C16, C24, ...).</param>
/// <param name="MaxLength">A panel's longest face, in metres: what the mill makes and a truck carries.</param>
/// <param name="MaxWidth">A panel's widest face, in metres: the press the shop has.</param>
/// <param name="Joint">How a panel joins its neighbour on its long edges: butt, half-lap or spline.</param>
/// <param name="MinEdge">Kept between an opening and a panel's edge, in metres.</param>
/// <param name="Gap">The fitting gap kept between neighbours, in metres.</param>
/// <param name="Direction">Which way a panel spans; <c>auto</c> follows its drawn shape.</param>
/// <param name="Corners">Rectangle, round or dog-bone.</param>
/// <param name="CornerRadius">The router's corner bit's radius, in metres.</param>
/// <param name="LapWidth">A half-lap joint's overlap, in metres.</param>
/// <param name="SplineWidth">A spline's width along an edge, in metres.</param>
/// <param name="SplineDepth">A spline's depth into its panel, in metres.</param>
public sealed record CltSpec(
    double[] Plies,
    string Grade,
    double MaxLength,
    double MaxWidth,
    string Joint,
    double MinEdge,
    double Gap,
    string Direction,
    string Corners = "square",
    double CornerRadius = 0.02,
    double LapWidth = 0.10,
    double SplineWidth = 0.12,
    double SplineDepth = 0.027)
{
    /// <summary>The attrs key a drawn roof's spec sits under, written by its <c>slabs</c> underlay.</summary>
    public const string RoofKey = "woodClt";

    /// <summary>
    /// From accepts a stored joint, corner kind or direction only when it appears in these lists,
    /// so a new kind must be added here or it silently reverts to the default.
    /// </summary>
    public static readonly string[] Joints = ["butt", "halfLap", "spline"];
    public static readonly string[] CornerKinds = ["square", "round", "dogbone"];
    public static readonly string[] Directions = ["auto", "x", "y"];

    /// <summary>A residential loadbearing wall: three 40 mm plies, C24, panels to a 16 m truck or a 3.5 m press.</summary>
    public static CltSpec Wall => new([40, 40, 40], "C24", 16.0, 3.5, "halfLap", 0.30, 0.01, "auto");

    /// <summary>A floor: three 40 mm plies with two thin 20 mm plies between them (160 mm), stiff across its span.</summary>
    public static CltSpec Floor => new([40, 20, 40, 20, 40], "C24", 16.0, 3.5, "halfLap", 0.30, 0.01, "auto");

    /// <summary>
    /// Plies are in millimetres and the result is in metres: 40+20+40+20+40 = 160 mm gives 0.16.
    /// </summary>
    public double Thickness => Plies.Sum() / 1000;

    /// <summary>The spec as a type's or a project's `attrs.wood` stores it.</summary>
    public JsonObject ToJson() => new()
    {
        ["construction"] = "clt",
        ["plies"] = new JsonArray([.. Plies.Select(p => (JsonNode?)p)]),
        ["grade"] = Grade,
        ["maxLength"] = MaxLength,
        ["maxWidth"] = MaxWidth,
        ["joint"] = Joint,
        ["minEdge"] = MinEdge,
        ["gap"] = Gap,
        ["direction"] = Direction,
        ["corners"] = Corners,
        ["cornerRadius"] = CornerRadius,
        ["lapWidth"] = LapWidth,
        ["splineWidth"] = SplineWidth,
        ["splineDepth"] = SplineDepth,
    };

    /// <summary>A wood spec read from a type's or a project's `attrs.wood` (<paramref name="d"/> supplies the family's stack).</summary>
    public static CltSpec From(JsonNode? n, CltSpec d)
    {
        // Anything but a JSON object, including null, returns the default unchanged rather than
        // failing.
        if (n is not JsonObject o) return d;
        // Non-numeric or non-positive entries are dropped rather than kept as zero plies; if none
        // remain, the default's stack is used, so a stored empty array never yields a plyless
        // panel.
        var plies = (o["plies"] as JsonArray)?.Select(x => Json.Number(x) ?? 0).Where(x => x > 0).ToArray();
        return new(
            plies is { Length: > 0 } ? plies : d.Plies,
            (string?)o["grade"] ?? d.Grade,
            Json.Number(o["maxLength"]) ?? d.MaxLength, Json.Number(o["maxWidth"]) ?? d.MaxWidth,
            Joints.Contains((string?)o["joint"] ?? "") ? (string)o["joint"]! : d.Joint,
            Json.Number(o["minEdge"]) ?? d.MinEdge, Json.Number(o["gap"]) ?? d.Gap,
            Directions.Contains((string?)o["direction"] ?? "") ? (string)o["direction"]! : d.Direction,
            CornerKinds.Contains((string?)o["corners"] ?? "") ? (string)o["corners"]! : d.Corners,
            Json.Number(o["cornerRadius"]) ?? d.CornerRadius,
            Json.Number(o["lapWidth"]) ?? d.LapWidth, Json.Number(o["splineWidth"]) ?? d.SplineWidth,
            Json.Number(o["splineDepth"]) ?? d.SplineDepth);
    }

    /// <summary>The spec a drawn roof's plan and schedule read: the one its `slabs` underlay wrote, else none.</summary>
    public static CltSpec? OfRoof(Entity roof) => roof.Attrs[RoofKey] is JsonObject o ? From(o, Floor) : null;

    /// <summary>The CLT spec a type's `attrs.wood` carries: none unless its construction is CLT.</summary>
    public static CltSpec? Of(Entity? type)
    {
        // Only a `construction` of exactly "clt" counts; a missing or differently spelled value
        // gives null, so other wood constructions sharing `attrs.wood` are never read as CLT.
        if (type?.Attrs["wood"] is not JsonObject o || (string?)o["construction"] != "clt") return null;
        // Slab types fall back to the five-ply floor stack and every other class to the three-ply
        // wall, so a partial stored spec fills its gaps from the family it belongs to.
        return From(o, type.Class == "IfcSlabType" ? Floor : Wall);
    }

    /// <summary>Why the stack can't be machined, or <c>null</c> when it can.</summary>
    public string? Problem()
    {
        // An even count would leave the outer plies crossing each other; three to nine are
        // allowed, so 3, 5, 7 and 9 pass.
        if (Plies.Length < 3 || Plies.Length > 9 || Plies.Length % 2 == 0)
            return "A CLT panel has 3, 5, 7 or 9 plies.";
        if (Plies.Any(p => p < 10 || p > 60))
            return "A ply is 10 to 60 mm thick.";
        // These check each limit's own range, not that a panel fits them; a 1 m width passes here.
        if (MaxLength < 2 || MaxLength > 30 || MaxWidth < 1 || MaxWidth > 4)
            return "A panel is at most 2 to 30 m long and 1 to 4 m wide.";
        if (MinEdge < 0 || MinEdge > 1 || Gap < 0 || Gap > 0.05)
            return "An opening keeps 0 to 1000 mm from a panel's edge; its fitting gap is 0 to 50 mm.";
        // The corner radius is checked for every spec, including square corners that never use it.
        if (CornerRadius < 0.003 || CornerRadius > 0.1)
            return "The router's radius is 3 to 100 mm.";
        if (LapWidth < 0.02 || LapWidth > 0.3)
            return "A half-lap overlaps 20 to 300 mm.";
        // The depth limit follows the stack: half of Thickness in metres, so a 120 mm wall allows
        // up to 0.06 and a 160 mm floor up to 0.08.
        if (SplineWidth < 0.04 || SplineWidth > 0.3 || SplineDepth < 0.009 || SplineDepth > Thickness / 2)
            return "A spline is 40 to 300 mm wide and 9 mm to half the panel deep.";
        return null;
    }

    /// <summary>The stack's name, for a project's field: "5 plies 40/20/40/20/40 mm".</summary>
    public string Label => $"{Plies.Length} plies {string.Join("/", Plies.Select(p => p.ToString("0", CultureInfo.InvariantCulture)))} mm";
}
