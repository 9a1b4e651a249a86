using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Standard quantities of a reference: the file's own sets, plus what the geometry
/// measures when the file didn't.</summary>
public static class ReferenceQuantities
{
    public const string Key = "fileQuantities", MeasuredSet = "Zensaren_BodyQuantities";

    public static bool Applies(Entity e) =>
        StoredBodies.Has(e) && (ReferenceLayers.IsReference(e) || e.Attrs["fragment"] is JsonObject || e.Attrs["bos"] is JsonObject);

    /// <summary>Names grouped into sets exactly as the file had them; each quantity is written as
    /// its value and its unit.</summary>
    public static JsonObject Write(IEnumerable<(string set, string name, string unit, double value)> quantities)
    {
        var sets = new JsonObject();
        foreach (var (set, name, unit, value) in quantities)
        {
            if (!double.IsFinite(value) || string.IsNullOrEmpty(name)) continue;
            // A set appears only once it has a valid quantity. A repeated name keeps the last
            // value.
            var group = sets[set] as JsonObject ?? (JsonObject)(sets[set] = new JsonObject());
            group[name] = new JsonArray(Math.Round(value, 9), unit);
        }
        return sets;
    }

    /// <summary>The file's sets one for one; an entry that isn't a number and a unit is skipped.</summary>
    public static List<QuantitySet> FileSets(Entity e)
    {
        var sets = new List<QuantitySet>();
        if (e.Attrs[Key] is not JsonObject fileSets) return sets;
        foreach (var (set, coll) in fileSets)
            if (coll is JsonObject named)
            {
                var quants = new List<Quantity>();
                foreach (var (name, pair) in named)
                    if (pair is JsonArray { Count: 2 } a && Json.Number(a[0]) is { } v && (string?)a[1] is { Length: > 0 } u)
                        quants.Add(new(name, v, u, name));
                if (quants.Count > 0) sets.Add(new(set, quants));
            }
        return sets;
    }

    /// <summary>A source's number — "Set.Name" or a bare name from the file's sets, else a
    /// parameter read that reads as a number.</summary>
    private static double? SourceNumber(IModelView m, Entity e, List<QuantitySet> file, string source)
    {
        // Split at the last dot: "Qto_WallBaseQuantities.Length" gives set
        // "Qto_WallBaseQuantities" and name "Length". With no dot, or one in front, the whole
        // source is a bare name.
        string name, set; var dot = source.LastIndexOf('.');
        if (dot <= 0) { name = source; set = null; } else { set = source[..dot]; name = source[(dot + 1)..]; }
        // Matching ignores case; a bare name takes the first set, in file order, that has it.
        foreach (var s in file)
            if (set is null || string.Equals(s.Name, set, StringComparison.OrdinalIgnoreCase))
                if (s.Quantities.FirstOrDefault(q => string.Equals(q.Name, name, StringComparison.OrdinalIgnoreCase)) is { } q)
                    return q.Value;
        // A set the file has but that lacks the name gives nothing. Only a set the file doesn't
        // have falls through to a parameter read.
        if (set is not null && file.Any(s => string.Equals(s.Name, set, StringComparison.OrdinalIgnoreCase))) return null;
        if (ParamFormulas.Read(m, e, ReferenceTypes.TypeOf(m, e), null, source) is { Number: { } n } v && (v.Text is null || v.IsNumericText)) return n;
        return null;
    }

    public static readonly (string name, string unit)[] Standard =
    {
        ("Length", "LENGTH"), ("Width", "LENGTH"), ("Height", "LENGTH"), ("Depth", "LENGTH"), ("Thickness", "LENGTH"), ("Perimeter", "LENGTH"),
        ("GrossSideArea", "AREA"), ("NetSideArea", "AREA"), ("GrossArea", "AREA"), ("NetArea", "AREA"), ("GrossFloorArea", "AREA"),
        ("NetFloorArea", "AREA"), ("GrossSurfaceArea", "AREA"), ("NetSurfaceArea", "AREA"), ("GrossFootprintArea", "AREA"), ("NetFootprintArea", "AREA"),
        ("CrossSectionArea", "AREA"), ("OuterSurfaceArea", "AREA"), ("Area", "AREA"),
        ("GrossVolume", "VOLUME"), ("NetVolume", "VOLUME"), ("Volume", "VOLUME"),
        ("GrossWeight", "WEIGHT"), ("NetWeight", "WEIGHT"), ("Weight", "WEIGHT"),
    };

    public static IReadOnlyList<QuantitySet> Quantities(Entity e, ElementGeometry? g, IModelView m)
    {
        var file = FileSets(e);
        // the base quantity set first, then any Qto_ set, then the first the file has
        var main = file.FirstOrDefault(s => s.Name.StartsWith("Qto_", StringComparison.Ordinal) && s.Name.EndsWith("BaseQuantities", StringComparison.Ordinal)) ?? file.FirstOrDefault(s => s.Name.StartsWith("Qto_", StringComparison.Ordinal)) ?? file.FirstOrDefault();
        // Names are compared exactly here, so a quantity the file has in any set is never derived
        // again.
        var named = file.SelectMany(s => s.Quantities).Select(q => q.Name).ToHashSet(StringComparer.Ordinal);
        var derived = new List<Quantity>();
        // the file's fields, by the name they use; only what a source keeps is a value
        foreach (var alias in FieldAliases.All(m))
        {
            var st = Standard.FirstOrDefault(x => TagText.Squash(x.name) == TagText.Squash(alias.Name));
            if (st.name is null || named.Contains(st.name)) continue;
            foreach (var source in alias.Sources)
                if (SourceNumber(m, e, file, source) is { } v && double.IsFinite(v)) { derived.Add(new(st.name, v, st.unit, st.name)); named.Add(st.name); break; }
        }
        if (g is { Parts.Count: > 0 } && ExternalBodies.HasClosedBody(e, m))
        {
            var net = g.Parts.Sum(p => Measure.Volume(p.Solid));
            // A measured volume never replaces one from the file or an alias, and a near-zero sum
            // is dropped.
            if (net > 1e-12 && !named.Contains("NetVolume")) derived.Add(new("NetVolume", net, "VOLUME", "Net volume"));
        }
        if (!named.Contains("Count")) derived.Add(new("Count", 1, "COUNT", "Count"));
        var output = new List<QuantitySet>();
        // Derived values join the main set. With no file sets they form the measured set, which
        // always holds at least Count.
        if (main is not null) output.Add(main with { Quantities = [.. main.Quantities, .. derived] });
        else output.Add(new(MeasuredSet, derived));
        output.AddRange(file.Where(s => !ReferenceEquals(s, main)));
        return output;
    }
}
