/*
 * Computes interior gridline positions along a length for a curtain grid in one of four modes, and
 * converts its settings to and from JSON. Lines builds raw positions for the mode, then keeps
 * finite values strictly inside the extent, sorts them and drops near-duplicates. From fills any
 * missing or invalid field from a fallback grid, and ToJson writes only the fields the current
 * mode reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using static Zensaren.Model.Json;

namespace Zensaren.Architecture;

public sealed record CurtainGrid(string Mode, int Count = 1, double Spacing = 1.5, string Justify = "center", IReadOnlyList<double>? Offsets = null)
{
    public static readonly string[] Modes = { "count", "spacing", "max", "offsets" };

    /// <summary>Interior gridline positions for the given extent, with the ends dropped.</summary>
    public List<double> Lines(double extent)
    {
        var raw = new List<double>();
        switch (Mode)
        {
            case "count":
                // Count of 0 or less acts as 1 span, giving no lines.
                for (var i = 1; i < Math.Max(1, Count); i++) raw.Add(extent * i / Math.Max(1, Count));
                break;
            case "spacing":
            {
                var pitch = Math.Max(Spacing, 0.05);
                // The 1e-9 keeps exact multiples from flooring one short. Example: extent 10,
                // pitch 3 gives 3 spans, leftover 1; centered start 0.5 yields 0.5, 3.5, 6.5, 9.5.
                var spans = (int)Math.Floor(extent / pitch + 1e-9);
                var leftover = extent - spans * pitch;
                var start = Justify == "start" ? leftover : Justify == "end" ? 0 : leftover / 2;
                for (var i = 0; i <= spans; i++) raw.Add(start + i * pitch);
                break;
            }
            case "offsets":
                raw.AddRange(Offsets ?? Array.Empty<double>());
                break;
            default:
                var spanCount = Math.Max(1, (int)Math.Ceiling(extent / Math.Max(Spacing, 0.05) - 1e-9));
                for (var i = 1; i < spanCount; i++) raw.Add(extent * i / spanCount);
                break;
        }
        // Lines within 1e-6 of either end are removed.
        var inside = raw.Where(x => double.IsFinite(x) && x > 1e-6 && x < extent - 1e-6).Order().ToList();
        // Each sorted value is compared with its predecessor, so values within 1e-6 of the
        // previous one are dropped.
        return inside.Where((x, i) => i == 0 || x - inside[i - 1] > 1e-6).ToList();
    }

    public static CurtainGrid From(JsonNode? n, CurtainGrid fallback) =>
        n is not JsonObject o ? fallback : new CurtainGrid(
            (string?)o["mode"] is string mode && Modes.Contains(mode) ? mode : fallback.Mode,
            (int?)Number(o["count"]) ?? fallback.Count,
            Number(o["spacing"]) ?? fallback.Spacing,
            (string?)o["justify"] is "start" or "center" or "end" ? (string)o["justify"]! : fallback.Justify,
            o["offsets"] is JsonArray arr ? arr.Select(Number).OfType<double>().ToList() : fallback.Offsets);

    public JsonObject ToJson()
    {
        var o = new JsonObject { ["mode"] = Mode };
        switch (Mode)
        {
            case "count":
                o["count"] = Count;
                break;
            case "spacing":
                o["spacing"] = Spacing;
                o["justify"] = Justify;
                break;
            case "offsets":
                o["offsets"] = new JsonArray((Offsets ?? Array.Empty<double>()).Select(x => (JsonNode?)x).ToArray());
                break;
            default:
                // Default mode writes spacing, the only field Lines reads for it.
                o["spacing"] = Spacing;
                break;
        }
        return o;
    }
}

public readonly record struct CurtainSection(
    double Width,
    double Depth,
    JsonObject? Profile = null,
    MemberPlace? Place = null);
