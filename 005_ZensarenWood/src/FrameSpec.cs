using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Model;

namespace Zensaren.Wood;

/// <summary>
/// How a wall is framed — the data behind <c>Attrs["wood"]</c>.
/// </summary>
public sealed record FrameSpec(
    string StudSection,
    double Spacing,
    string Grade,
    int BottomPlates,
    int TopPlates,
    int EndStuds,
    double[] Noggins,
    string LayoutFrom,
    bool LoadBearing,
    double GapSide,
    double GapTop,
    double GapBottom,
    double MinGap,
    double MinPier,
    OpeningRule[] Openings,
    string Corner = "three",
    string Tee = "double",
    BoardRule[] Boards = null,
    double PanelMax = 0,
    double PanelMin = 0.600)
{
    /// <summary>The attrs key holding the spec.</summary>
    public const string Key = "wood";

    /// <summary>Corner constructions a wall can be framed with.</summary>
    public static readonly string[] Corners = { "three", "california", "l" };

    /// <summary>T-junction framings a wall can be framed with.</summary>
    public static readonly string[] Tees = { "double", "ladder" };

    /// <summary>The only way a wall is framed for now.</summary>
    public static readonly string[] Constructions = { "timberFrame" };

    /// <summary>The kinds of member a header can be — none for a flush-built opening.</summary>
    public static readonly string[] HeaderKinds = { "none", "solid", "lvl", "glulam" };

    /// <summary>The stud and header sections offered.</summary>
    public static readonly string[] Sections =
    {
        "45x95 mm", "45x120 mm", "45x145 mm", "45x170 mm", "45x195 mm", "45x220 mm", "45x245 mm",
        "50x100 mm", "50x150 mm", "50x200 mm", "70x220 mm", "90x315 mm", "90x360 mm", "115x360 mm",
    };

    /// <summary>The grades a stud can be — structural timber and the glulams headers are sold in.</summary>
    public static readonly string[] Grades = { "C14", "C16", "C18", "C24", "C30", "GL24h", "GL28h", "GL30c" };

    /// <summary>A load-bearing wall of 45×145 C24 studs at 600 mm: a single bottom plate, a doubled
    /// top plate, two end studs, no noggins, 10 mm fitting gaps and the bearing header list.
    /// The default of a new wall type.</summary>
    public static FrameSpec Nordic => new(
        "45x145 mm", 0.600, "C24", 1, 2, 2, Array.Empty<double>(), "start", true,
        0.010, 0.010, 0.010, 0.050, 0.200, Bearing);

    /// <summary>A load-bearing wall of 50×150 C24 studs at 625 mm with a noggin at 1.25 m,
    /// 15 mm fitting gaps and its own header list.</summary>
    public static FrameSpec Romanian => new(
        "50x150 mm", 0.625, "C24", 1, 2, 2, new double[] { 1.25 }, "start", true,
        0.015, 0.015, 0.015, 0.050, 0.200,
        new[]
        {
            new OpeningRule(0.9, 1, 1, new HeaderRule("solid", "50x200 mm", 2), 1),
            new OpeningRule(1.8, 2, 2, new HeaderRule("solid", "50x200 mm", 3), 2),
            new OpeningRule(99.0, 2, 2, new HeaderRule("glulam", "115x360 mm", 1), 2),
        });

    /// <summary>The fallback — and how an unreadable saved spec reads, for a view that must never throw.</summary>
    public static FrameSpec Default => Nordic;

    /// <summary>A bearing wall: solid headers with single king and jack studs to 0.9 m, doubled
    /// to 1.8 m, and a glulam header above.</summary>
    public static OpeningRule[] Bearing => new[]
    {
        new OpeningRule(0.9, 1, 1, new HeaderRule("solid", "45x195 mm", 2), 1),
        new OpeningRule(1.8, 2, 2, new HeaderRule("solid", "45x245 mm", 2), 2),
        new OpeningRule(99.0, 2, 2, new HeaderRule("glulam", "90x360 mm", 1), 2),
    };

    /// <summary>A non-bearing partition: single king and jack studs and no header at any width.</summary>
    public static OpeningRule[] Partition => new[]
    {
        new OpeningRule(99.0, 1, 1, new HeaderRule("none", "45x95 mm", 1), 1),
    };

    /// <summary>The section as width and thickness in metres — a failed or missing size reads
    /// as the fallback, so a view never throws.</summary>
    public static (double width, double thickness) Size(string text, (double, double) fallback)
    {
        // The numbers use a dot as the decimal mark and are parsed with the invariant culture, so
        // "45,5x95" fails under every locale. The unit is optional and defaults to mm: "45x145"
        // gives (0.045, 0.145), while "4.5x14.5 cm" gives the same pair.
        var match = Regex.Match(text ?? "", @"^\s*(\d+(?:\.\d+)?)\s*x\s*(\d+(?:\.\d+)?)\s*(mm|cm)?\s*$");
        if (!match.Success) return fallback;
        // Any unit other than cm, including a missing one, means millimetres.
        var unit = match.Groups[3].Value == "cm" ? 0.01 : 0.001;
        return (double.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) * unit,
                double.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) * unit);
    }

    /// <summary>The stud's width and depth, in metres.</summary>
    public (double width, double thickness) Stud => Size(StudSection, (0.045, 0.145));

    /// <summary>The rule an opening of this width is built to — the first the width fits, else the largest.</summary>
    public OpeningRule RuleFor(double width) =>
        Openings.FirstOrDefault(r => width <= r.MaxWidth + 1e-9) ?? Openings[^1];

    /// <summary>The spec as description JSON.</summary>
    public JsonObject ToJson() => new()
    {
        ["construction"] = "timberFrame",
        ["studSection"] = StudSection,
        ["spacing"] = Spacing,
        ["grade"] = Grade,
        ["bottomPlates"] = BottomPlates,
        ["topPlates"] = TopPlates,
        ["endStuds"] = EndStuds,
        ["noggins"] = new JsonArray(Noggins.Select(x => (JsonNode)x).ToArray()),
        ["layoutFrom"] = LayoutFrom,
        ["loadBearing"] = LoadBearing,
        ["gapSide"] = GapSide,
        ["gapTop"] = GapTop,
        ["gapBottom"] = GapBottom,
        ["minGap"] = MinGap,
        ["minPier"] = MinPier,
        ["openings"] = new JsonArray(Openings.Select(r => (JsonNode)r.ToJson()).ToArray()),
        ["corner"] = Corner,
        ["tee"] = Tee,
        ["boards"] = new JsonArray((Boards ?? Array.Empty<BoardRule>()).Select(b => (JsonNode)b.ToJson()).ToArray()),
        ["panelMax"] = PanelMax,
        ["panelMin"] = PanelMin,
    };

    /// <summary>A saved spec, with the fallback for anything missing or unreadable.</summary>
    public static FrameSpec From(JsonNode n)
    {
        // Default is a property that builds a new spec on each read, so the defaults taken here
        // are never shared with any other spec.
        var d = Default;
        if (n is not JsonObject o) return d;
        // Rules are read by position, and a missing field takes the default's rule at the same
        // index, or its last rule past the end. The sort by MaxWidth happens after this fallback,
        // so the order of the saved array decides which default each rule borrows from.
        var openings = o["openings"] is JsonArray oa && oa.Count > 0
            ? oa.Select((x, i) => OpeningRule.From(x, i < d.Openings.Length ? d.Openings[i] : d.Openings[^1])).OrderBy(r => r.MaxWidth).ToArray()
            : d.Openings;
        // Corner and Tee fall back to the default when a saved value is not in their lists.
        // LayoutFrom reads anything other than "project" as "start". Boards and the panel sizes
        // fall back to fixed values rather than to the default spec.
        return new FrameSpec(
            (string)o["studSection"] ?? d.StudSection,
            Zensaren.Model.Json.Number(o["spacing"]) ?? d.Spacing,
            (string)o["grade"] ?? d.Grade,
            (int)(Zensaren.Model.Json.Number(o["bottomPlates"]) ?? d.BottomPlates),
            (int)(Zensaren.Model.Json.Number(o["topPlates"]) ?? d.TopPlates),
            (int)(Zensaren.Model.Json.Number(o["endStuds"]) ?? d.EndStuds),
            o["noggins"] is JsonArray nogs
                ? nogs.Select(x => Zensaren.Model.Json.Number(x) ?? 0).Where(x => x > 0).OrderBy(x => x).ToArray() : d.Noggins,
            (string)o["layoutFrom"] == "project" ? "project" : "start",
            Flag(o, "loadBearing", d.LoadBearing),
            Zensaren.Model.Json.Number(o["gapSide"]) ?? d.GapSide,
            Zensaren.Model.Json.Number(o["gapTop"]) ?? d.GapTop,
            Zensaren.Model.Json.Number(o["gapBottom"]) ?? d.GapBottom,
            Zensaren.Model.Json.Number(o["minGap"]) ?? d.MinGap,
            Zensaren.Model.Json.Number(o["minPier"]) ?? d.MinPier,
            openings,
            Corners.Contains((string)o["corner"] ?? "") ? (string)o["corner"] : d.Corner,
            Tees.Contains((string)o["tee"] ?? "") ? (string)o["tee"] : d.Tee,
            o["boards"] is JsonArray bs ? bs.Select(BoardRule.From).OfType<BoardRule>().ToArray() : Array.Empty<BoardRule>(),
            Zensaren.Model.Json.Number(o["panelMax"]) ?? 0,
            Zensaren.Model.Json.Number(o["panelMin"]) ?? 0.600);

        // Only a real JSON boolean is taken, so a saved "true" string or a 1 falls back to the
        // default.
        static bool Flag(JsonObject o, string key, bool fallback) =>
            o[key] is JsonValue v && v.TryGetValue(out bool b) ? b : fallback;
    }

    /// <summary>Why the spec cannot frame a wall, or <c>null</c>.</summary>
    public string Problem()
    {
        // The negated range also rejects NaN, which would pass a plain check of the form "less
        // than or greater than".
        if (!(Spacing >= 0.200 && Spacing <= 1.500)) return "The studs are 200 to 1500 mm apart.";
        if (BottomPlates is < 1 or > 3 || TopPlates is < 1 or > 3) return "A wall has 1 to 3 bottom plates and 1 to 3 top plates.";
        if (EndStuds is < 1 or > 3) return "A wall ends in 1 to 3 studs.";
        // A (0, 0) fallback makes an unreadable section show up as zero width. Stud would quietly
        // fall back to 45×145 instead.
        if (Size(StudSection, (0, 0)).width <= 0) return $"„{StudSection}” is not a section (write it as 45x145 mm).";
        // The check is written as a negated range so that a NaN gap is caught as well.
        if (new[] { GapSide, GapTop, GapBottom }.Any(g => !(g >= 0 && g <= 0.100)))
            return "A fitting gap is 0 to 100 mm.";
        // A PanelMax of 0 means panels are not limited, and so it skips the length check.
        if (PanelMax != 0 && !(PanelMax >= 1.2 && PanelMax <= 16)) return "A prefabricated panel is 1.2 to 16 m long.";
        // When PanelMax is 0 only the 300 mm floor applies. With a limit set, a 6 m PanelMax
        // allows a PanelMin of at most 3 m.
        if (!(PanelMin >= 0.300) || (PanelMax > 0 && PanelMin > PanelMax / 2)) return "The shortest panel is 300 mm and at most half the longest.";
        foreach (var board in Boards ?? Array.Empty<BoardRule>())
            if (!(board.Width >= 0.300 && board.Width <= 3.5 && board.Height >= 0.300 && board.Height <= 6))
                return $"A sheet is 300 to 3500 mm wide and 300 to 6000 mm high.";
        // Openings is assumed to be non-null here. From() always fills it with at least one rule,
        // so a spec read from JSON always has rules to check.
        foreach (var rule in Openings)
        {
            // Zero kings, jacks or sill plies is allowed; only the upper bounds and negative
            // counts are rejected.
            if (rule.Kings is < 0 or > 4
                || rule.Jacks is < 0 or > 4
                || rule.Sill is < 0 or > 3)
                return "An opening has 0 to 4 king and jack studs and 0 to 3 sill plies.";
            if (!HeaderKinds.Contains(rule.Header.Kind))
                return "A header is none, solid, LVL or glulam.";
            // Plies of 1 to 4 applies even to a "none" header, which is why the partition rule
            // still names a section and a single ply.
            if (Size(rule.Header.Section, (0, 0)).width <= 0 || rule.Header.Plies is < 1 or > 4)
                return $"„{rule.Header.Section}” × {rule.Header.Plies} is not a header.";
        }
        // Null means the spec can frame a wall; the first problem found is the only one reported.
        return null;
    }

    /// <summary>The spec of a wall type, if it has one.</summary>
    public static FrameSpec Of(Entity wallType)
    {
        // Attrs is indexed without a null check, so wallType may be null but its Attrs may not.
        // Only a spec marked timberFrame is read; any other construction gives null instead of the
        // default spec.
        var node = wallType?.Attrs[Key] as JsonObject;
        return node != null && (string)node["construction"] == "timberFrame" ? From(node) : null;
    }
}
