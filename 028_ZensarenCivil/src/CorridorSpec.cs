/*
 * Reads a corridor description from an entity's "corridor" JSON attribute into an immutable record
 * and writes it back in the same shape through ToJson. Of defaults or clamps each field, so a spec
 * built from partial or out-of-range JSON still holds usable values. ReadCurves and ReadPvis are
 * public so other code can parse those arrays alone. CurvesJson writes each curve as a
 * three-number array, which ReadCurves accepts back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Alignments;
using Zensaren.Model;

namespace Zensaren.Civil;

public sealed record CorridorSpec(double StationStart, string Mode, string Ground, IReadOnlyList<Pvi> Pvis,
    double Interval, IReadOnlyList<double> Sections, double JointEvery, double JointWidth, IReadOnlyList<double> JointsAt)
{
    public IReadOnlyList<PiCurve> Curves { get; init; } = Array.Empty<PiCurve>();
    public IReadOnlyList<HorizontalSegment>? Horizontal { get; init; }

    public static readonly CorridorSpec Default = new(0, "ground", "proposed", Array.Empty<Pvi>(), 10,
        Array.Empty<double>(), 0, 0.02, Array.Empty<double>());

    public static CorridorSpec Of(Entity e)
    {
        // A value that is not a JSON object gives Default rather than a partly filled spec.
        if (e.Attrs["corridor"] is not JsonObject a) return Default;
        var profile = a["profile"] as JsonObject;
        var joints = a["joints"] as JsonObject;
        var stationStart = Json.Number(a["stationStart"]) ?? 0;
        // Each accepts one named alternative; any other string, or none, falls back to "ground" or
        // "proposed".
        var mode = (string?)profile?["mode"] == "design" ? "design" : "ground";
        var ground = (string?)profile?["ground"] == "existing" ? "existing" : "proposed";
        var pvis = ReadPvis(profile?["pvis"]);
        // The interval is floored at 0.5, so 0.1 becomes 0.5, and a missing value gives 10.
        var interval = Math.Max(0.5, Json.Number(a["interval"]) ?? 10);
        // Entries that are not numbers are dropped, and the remaining stations are sorted
        // ascending.
        var sections = (a["sections"] as JsonArray)?.Select(Json.Number).OfType<double>().Order().ToList() ?? [];
        var every = Math.Max(0, Json.Number(joints?["every"]) ?? 0);
        // The width is clamped to the range 0.001 to 1, so 5 becomes 1, and a missing width gives
        // 0.02.
        var width = Math.Clamp(Json.Number(joints?["width"]) ?? 0.02, 0.001, 1);
        var at = (joints?["at"] as JsonArray)?.Select(Json.Number).OfType<double>().Order().ToList() ?? [];
        return new CorridorSpec(stationStart, mode, ground, pvis, interval, sections, every, width, at)
        {
            Curves = ReadCurves(a["curves"]),
            Horizontal = AlignmentJson.ReadHorizontal(a["horizontal"]),
        };
    }

    public static List<PiCurve> ReadCurves(JsonNode? n)
    {
        if (n is not JsonArray a) return [];
        // Each entry gives exactly one curve, so positions in the list are kept; an unrecognised
        // entry becomes PiCurve.None instead of being skipped. Missing values read as 0 and
        // negative values are raised to 0.
        return a.Select(c => c switch
        {
            JsonArray b => new PiCurve(
                Math.Max(0, Json.Number(b.Count > 0 ? b[0] : null) ?? 0),
                Math.Max(0, Json.Number(b.Count > 1 ? b[1] : null) ?? 0),
                Math.Max(0, Json.Number(b.Count > 2 ? b[2] : null) ?? 0)),
            JsonObject d => new PiCurve(
                Math.Max(0, Json.Number(d["radius"]) ?? 0),
                Math.Max(0, Json.Number(d["spiralIn"]) ?? 0),
                Math.Max(0, Json.Number(d["spiralOut"]) ?? 0)),
            _ => PiCurve.None,
        }).ToList();
    }

    public static JsonArray CurvesJson(IEnumerable<PiCurve> curves) =>
        new(curves.Select(c => (JsonNode)new JsonArray(c.Radius, c.SpiralIn, c.SpiralOut)).ToArray());

    public static List<Pvi> ReadPvis(JsonNode? n)
    {
        if (n is not JsonArray a) return [];
        // Unlike curves, entries that are not arrays or that hold fewer than two items are
        // dropped. The optional third value defaults to 0 and is floored at 0, and the result is
        // sorted by station.
        return a.OfType<JsonArray>()
            .Where(p => p.Count >= 2)
            .Select(p => new Pvi(
                Json.Number(p[0]) ?? 0,
                Json.Number(p[1]) ?? 0,
                Math.Max(0, p.Count > 2 ? Json.Number(p[2]) ?? 0 : 0)))
            .OrderBy(p => p.Station)
            .ToList();
    }

    /// <summary>
    /// Keys and nesting match what Of reads. A null Horizontal is written as JSON null.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["stationStart"] = StationStart,
        ["interval"] = Interval,
        ["profile"] = new JsonObject
        {
            ["mode"] = Mode,
            ["ground"] = Ground,
            ["pvis"] = new JsonArray(Pvis.Select(p => (JsonNode)new JsonArray(p.Station, p.Elevation, p.Length)).ToArray()),
        },
        ["sections"] = new JsonArray(Sections.Select(s => (JsonNode)s).ToArray()),
        ["joints"] = new JsonObject
        {
            ["every"] = JointEvery,
            ["width"] = JointWidth,
            ["at"] = new JsonArray(JointsAt.Select(s => (JsonNode)s).ToArray()),
        },
        ["curves"] = CurvesJson(Curves),
        ["horizontal"] = Horizontal == null ? null : AlignmentJson.Horizontal(Horizontal),
    };
}
