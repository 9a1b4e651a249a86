using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Analysis;

/// <summary>
/// The pack section for the region wind basis (BFS 2023:17 App A.1 (2))
/// — <c>{ regionLabel, regions: [ { name, sk, vb0 | qb } ] }</c>: the **Kommun,
/// Län** list the analysis picks from: a region's areal load *s<sub>k</sub>* or
/// its basic wind speed *v<sub>b,0</sub>* — hence q<sub>b</sub>. The list is
/// an input, not a table in the program — hence the optional <c>regionLabel</c>.
/// </summary>
public sealed class ClimateRuleSection : IRuleSection
{
    public const string SectionKey = "climate";
    public const double AirDensity = 1.25;            // BFS 2023:17 (17), ISO 4354
    public const string DefaultRegionLabel = "Region";
    private const int MaxRegions = 500;

    public static readonly ClimateRuleSection Instance = new();

    public string Key => SectionKey;
    public string Label => "Climate";

    /// <summary>
    /// A fresh object on every read, so a caller mutating it cannot alter later defaults.
    /// </summary>
    public JsonObject Default => new()
    { ["regionLabel"] = DefaultRegionLabel, ["regions"] = new JsonArray() };

    public JsonObject Check(JsonNode? section)
    {
        // A missing section is the default: the default label and an empty list.
        if (section is null) return Default;
        if (section is not JsonObject o)
            throw new CommandException(
                "The climate is an object: {regionLabel, regions}.");
        // An absent label falls back to the default; a present but blank or non-string one is an
        // error.
        var label = o["regionLabel"] is { } l
            ? ((l is JsonValue lv && lv.TryGetValue<string>(out var ls) ? ls.Trim() : null) is { Length: > 0 and <= 40 } t
                ? t : throw new CommandException(
                    "The regions' label (Kommun, County) is 1 to 40 characters."))
            : DefaultRegionLabel;
        var list = new JsonArray();
        if (o["regions"] is JsonArray regions)
        {
            // The count is checked before any region is read, so an oversized list fails without
            // parsing its entries.
            if (regions.Count > MaxRegions)
                throw new CommandException($"A pack lists at most {MaxRegions} regions.");
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in regions)
            {
                var r = ReadRegion(item);
                // Names compare ignoring case, matching Find, so "Lund" and "LUND" count as the
                // same region.
                if (!names.Add(r.Name))
                    throw new CommandException(
                        $"The region „{r.Name}” is listed twice.");
                list.Add(r.ToJson());
            }
        }
        else if (o["regions"] is not null)
            throw new CommandException(
                "The regions are a list: [{name, sk, vb0}].");
        return new JsonObject { ["regionLabel"] = label, ["regions"] = list };
    }

    /// <summary>One region exactly as a pack writes it — valid (a form field
    /// aborts the edit on a raise).</summary>
    /// <param name="Name">The Kommun, Län as it is called.</param>
    /// <param name="Sk">sₖ / kN/m².</param>
    /// <param name="Vb0">v<sub>b,0</sub> / m/s (10 min mean over 50 years,
    /// 10 m, Terrain 0).</param>
    /// <param name="QbGiven">q<sub>b</sub> / kN/m² given directly (BFS 2023:17
    /// (17)).</param>
    /// <param name="Note">an optional hint.</param>
    public sealed record Region(string Name, double? Sk, double? Vb0, double? QbGiven, string? Note)
    {
        /// <summary>qb = 0.625*vb0² / kN/m² (ISO 4354).</summary>
        public double? Qb => QbGiven ?? (Vb0 is { } v ? Math.Round(0.625 * v * v / 1000, 4) : null);

        public JsonObject ToJson()
        {
            var o = new JsonObject { ["name"] = Name };
            if (Sk is { } s) o["sk"] = s;
            if (Vb0 is { } v2) o["vb0"] = v2;
            if (QbGiven is { } q) o["qb"] = q;
            if (Note is not null) o["note"] = Note;
            return o;
        }
    }

    /// <summary>
    /// A missing key means "not given"; any present value, including null-valued JSON, goes through
    /// the range check.
    /// </summary>
    private static double? Opt(JsonObject o, string key, double min, double max, string what)
        => o[key] is null ? null : RulePacks.Num(o, new JsonObject(), key, min, max, what);

    public static Region ReadRegion(JsonNode? n)
    {
        if (n is not JsonObject o)
            throw new CommandException("A region is {name, sk, vb0}.");
        // The name is trimmed before the length test, so "  Lund " is stored as "Lund" and
        // whitespace-only names are rejected.
        var name = o["name"] is JsonValue nv && nv.TryGetValue<string>(out var name0) && name0.Trim() is { Length: > 0 and <= 80 } name1
            ? name1 : throw new CommandException("A region's name is 1 to 80 characters.");
        string what(string x) => name + ": " + x;
        var sk = Opt(o, "sk", 0, 20, what("sk (kN/m²)"));
        var vb0 = Opt(o, "vb0", 0, 60, what("vb,0 (m/s)"));
        var qb = Opt(o, "qb", 0, 10, what("qb (kN/m²)"));
        // A region states its wind either as vb0 or as qb; a given qb would override the derived
        // one.
        if (vb0 is not null && qb is not null)
            throw new CommandException(what("give vb,0 or qb, not both."));
        // Each region must carry at least one value; sk alone is enough.
        if (sk is null && vb0 is null && qb is null)
            throw new CommandException(what("a region gives sk, vb,0 or qb."));
        // An empty or blank note is kept as absent rather than as an empty string.
        var note = o["note"] is null ? null
            : o["note"] is JsonValue tv && tv.TryGetValue<string>(out var n0) && n0.Trim() is var n1 && n1.Length <= 200
                ? (n1.Length > 0 ? n1 : null)
                : throw new CommandException(what("a note is at most 200 characters."));
        return new Region(name, sk, vb0, qb, note);
    }

    // The parse cached on the section's own element; a stored section is
    // validated on open, so a bad one yields no regions rather than raising
    // on every read.
    private static readonly ConditionalWeakTable<JsonObject, Read> Cache = new();
    /// <summary>
    /// Shared result for no section and for a failed parse.
    /// </summary>
    private static readonly Read Empty = new(DefaultRegionLabel, Array.Empty<Region>());

    private sealed record Read(string Label, IReadOnlyList<Region> Regions);

    private static Read Of(IModelView m)
    {
        var section = RulePacks.RawSection(m, SectionKey);
        // The table is keyed weakly on the section element itself, so an edited or replaced
        // section is parsed afresh and a dropped one frees its entry.
        return section is null ? Empty : Cache.GetValue(section, r =>
        {
            try
            {
                // Check normalises first (trims, drops empty notes, fills the default label), so
                // ReadRegion below re-reads only well-formed objects.
                var c = Instance.Check(r);
                return new Read((string)c["regionLabel"]!,
                    [.. c["regions"]!.AsArray().Select(ReadRegion)]);
            }
            catch (CommandException) { return Empty; }
        });
    }

    /// <summary>The project's regions.</summary>
    public static IReadOnlyList<Region> Regions(IModelView m) => Of(m).Regions;

    /// <summary>What the region list is called — „Kommun, Län", a CEN Type's
    /// pack „NA region".</summary>
    public static string RegionLabel(IModelView m) => Of(m).Label;

    /// <summary>The project's region by name, or none.</summary>
    public static Region? Find(IModelView m, string name)
        => Of(m).Regions.FirstOrDefault(r => string.Equals(
            r.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
}
