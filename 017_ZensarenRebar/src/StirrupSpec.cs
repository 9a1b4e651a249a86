using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Rebar;

/// <summary>
/// The user-authored rebar spec — the plans-side peer of the analysis-side <c>StirrupLayout</c>.
/// <para>
/// It rides in an entity <c>Attrs</c> bag under the <see cref="Key"/> sub-object. Its layout fields
/// are read through <c>StirrupLayout</c>, with the mark numbering, inner marks and label on top.
/// </para>
/// </summary>
/// <param name="Pattern">"single", "diamond" or "cross".</param>
/// <param name="InnerMarks">The marks of the inner loops of a multi-loop pattern.</param>
/// <param name="Label">An optional <c>label</c> sub-object, written back when present.</param>
public sealed record StirrupSpec(
    bool Enabled,
    double Diameter,
    double Cover,
    string Mode,
    double Step,
    IReadOnlyList<(double Share, double Step)> Zones,
    int Mark,
    string Pattern = "single",
    IReadOnlyList<int>? InnerMarks = null,
    JsonObject? Label = null)
{
    /// <summary>The attrs-bag key the spec is stored under.</summary>
    public const string Key = "stirrups";

    public static readonly string[] Modes = Platform.Analysis.StirrupLayout.Modes;
    public static readonly string[] Patterns = Platform.Analysis.StirrupLayout.Patterns;

    /// <summary>The default spec — the layout defaults, mark 0 (unnumbered), single loop.</summary>
    public static StirrupSpec Default()
    {
        // The defaults come from the layout, so the two sides start from the same values.
        var layout = Platform.Analysis.StirrupLayout.Default();
        return new StirrupSpec(
            layout.Enabled, layout.Diameter, layout.Cover, layout.Mode, layout.Step, layout.Zones,
            Mark: 0, Pattern: "single");
    }

    /// <summary>The rebar spec off the entity's saved attributes; null when none.</summary>
    public static StirrupSpec? Of(Entity type)
        => type.Attrs[Key] is JsonObject o ? From(o) : null;

    public static StirrupSpec From(JsonObject o)
    {
        // The layout fields come from the shared layout reader, so their defaults and parsing
        // match the analysis side.
        var layout = Platform.Analysis.StirrupLayout.From(o);
        var innerArray = o["innerMarks"] as JsonArray;
        List<int>? innerMarks = innerArray is null
            ? null
            : innerArray.Select(x => (int)Json.Number(x).GetValueOrDefault()).ToList();
        return new StirrupSpec(
            layout.Enabled, layout.Diameter, layout.Cover, layout.Mode, layout.Step, layout.Zones,
            Mark: (int)Json.Number(o["mark"]).GetValueOrDefault(),
            Pattern: layout.Pattern,
            InnerMarks: innerMarks,
            Label: o["label"] as JsonObject);
    }

    public JsonObject ToJson()
    {
        var o = new JsonObject
        {
            ["enabled"] = Enabled,
            ["diameter"] = Diameter,
            ["cover"] = Cover,
            ["mode"] = Mode,
            ["step"] = Step,
            ["mark"] = Mark,
            ["pattern"] = Pattern,
            ["zones"] = new JsonArray([.. Zones.Select(z => (JsonNode)new JsonObject
            {
                // The share is rounded to six places, so a share that sums to slightly off one is
                // written out as a clean figure.
                ["share"] = Math.Round(z.Share, 6),
                ["step"] = z.Step,
            })]),
            ["innerMarks"] = new JsonArray([.. (InnerMarks ?? []).Select(x => (JsonNode)x)]),
        };
        // The label is cloned because a JsonNode may have only one parent; attaching the spec's
        // own instance would tie it to this object.
        if (Label is not null) o["label"] = Label.DeepClone();
        return o;
    }

    /// <summary>Zones scaled to real stations for a bar of <paramref name="length"/>; null unless
    /// <see cref="Mode"/> is "zones".</summary>
    public List<Runs.Zone>? RunZones(double length)
    {
        if (Mode != "zones") return null;
        // Negative shares count as zero, so the total is the sum of positive shares only. Shares
        // are relative weights, not fractions: shares 2 and 3 on a 5000 bar give stations of 2000
        // and 3000.
        var total = Zones.Sum(z => Math.Max(0, z.Share));
        // Shares that are all zero or negative leave no length to split, so there are no zones
        // rather than a division by a zero total.
        if (total <= 1e-9) return null;
        return [.. Zones
            .Where(z => z.Share > 0)
            .Select(z => new Runs.Zone(length * z.Share / total, z.Step))];
    }

    /// <summary>How many stirrup loops one station carries: "diamond" two, "cross" three,
    /// "single" one.</summary>
    public int LoopsPerStation => Pattern switch
    {
        "diamond" => 2,
        "cross" => 3,
        _ => 1,
    };
}
