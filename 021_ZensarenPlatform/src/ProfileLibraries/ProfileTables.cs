using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Zensaren.Platform.ProfileLibraries;

/// <summary>Profile catalogues as tables: which column holds what and in which unit, guessed from the
/// headings and settled by the user, then read into profiles; and a library written back as such a table.</summary>
public static partial class ProfileTables
{
    /// <summary>Where a field is read: the column's index and the unit its numbers are in.</summary>
    public sealed record Column(int Index, string? Unit);

    /// <summary>What the headings say: the row that holds them (−1 for none), whose naming they follow
    /// (EN: y strong, z weak; AISC: x strong, y weak), the unit system, how the table is laid out,
    /// and the column each field is read from.</summary>
    public sealed record Guessed(int Header, string Convention, string System, string Layout, Dictionary<string, Column?> Map);

    /// <summary>A catalogue read: the profiles, the rows left out, why, and the given values that
    /// disagree with the computed ones.</summary>
    public sealed record Imported(List<SectionProfile> Profiles, int Skipped, List<string> Notes, List<ProfileCheck> Checks);

    /// <summary>The fields a column can hold: the profile's identity, its measurements, and the
    /// properties a catalogue gives for it.</summary>
    public static readonly string[] Fields =
    [
        "name", "kind", "family", "h", "b", "tw", "tf", "r1", "r2", "lip", "slope", "b2", "tf2",
        "A", "Iy", "Iz", "Wely", "Welz", "Wply", "Wplz", "iy", "iz", "It", "Iw", "mass", "paint",
    ];

    /// <summary>The quantity a field measures: text, or the dimension its units are of.</summary>
    public static string DimensionOf(string field) => field switch
    {
        "name" or "kind" or "family" => "text",
        "slope" => "ratio",
        "A" => "area",
        "Iy" or "Iz" or "It" => "inertia",
        "Wely" or "Welz" or "Wply" or "Wplz" => "modulus",
        "Iw" => "warping",
        "mass" => "mass",
        "paint" => "paint",
        _ => "length",
    };

    /// <summary>Each dimension's units, with what one of each is in metres (kg/m, m²/m).</summary>
    public static readonly Dictionary<string, (string, double)[]> Units = new()
    {
        ["length"] = [("mm", 1e-3), ("cm", 1e-2), ("m", 1), ("in", 0.0254)],
        ["area"] = [("mm²", 1e-6), ("cm²", 1e-4), ("m²", 1), ("in²", 0.00064516)],
        ["modulus"] = [("mm³", 1e-9), ("cm³", 1e-6), ("m³", 1), ("in³", 1.6387064e-5)],
        ["inertia"] = [("mm⁴", 1e-12), ("cm⁴", 1e-8), ("m⁴", 1), ("in⁴", 4.162314256e-7)],
        ["warping"] = [("mm⁶", 1e-18), ("cm⁶", 1e-12), ("dm⁶", 1e-6), ("m⁶", 1), ("in⁶", 2.68535866e-10)],
        ["mass"] = [("kg/m", 1), ("lb/ft", 1.48816394)],
        ["paint"] = [("m²/m", 1), ("ft²/ft", 0.3048)],
        ["ratio"] = [("ratio", 1), ("%", 0.01)],
    };

    /// <summary>The unit a field is taken in when its heading names none.</summary>
    static string DefaultUnit(string field, bool imperial) => (DimensionOf(field), imperial) switch
    {
        ("length", false) => field is "iy" or "iz" ? "cm" : "mm",
        ("area", false) => "cm²",
        ("modulus", false) => "cm³",
        ("inertia", false) => "cm⁴",
        ("warping", false) => "cm⁶",
        ("mass", true) => "lb/ft",
        ("paint", true) => "ft²/ft",
        ("ratio", _) => "ratio",
        (var d, true) => Units[d].Last(u => u.Item1.StartsWith("in", StringComparison.Ordinal)).Item1,
        (var d, false) => Units[d][0].Item1,
    };

    /// <summary>Heading spellings by field, compared case-sensitively first (Iy is not iy), then in any
    /// case where that is unambiguous.</summary>
    static readonly Dictionary<string, string[]> En = new()
    {
        ["name"] = ["name", "designation", "profile", "section", "size", "denumire", "profil", "bezeichnung"],
        ["kind"] = ["kind", "type", "shape", "tip", "forma", "typ"],
        ["family"] = ["family", "series", "serie", "familie", "reihe"],
        ["h"] = ["h", "depth", "height", "inaltime", "înălțime", "höhe"],
        ["b"] = ["b", "width", "breadth", "latime", "lățime", "breite"],
        ["tw"] = ["tw", "t", "s", "web", "webthickness", "wall", "wallthickness"],
        ["tf"] = ["tf", "flange", "flangethickness"],
        ["r1"] = ["r", "r1", "root", "rootradius"],
        ["r2"] = ["r2", "toe", "toeradius"],
        ["lip"] = ["lip", "c"],
        ["slope"] = ["slope"],
        ["b2"] = ["b2"], ["tf2"] = ["tf2"],
        ["A"] = ["A", "area", "aria"],
        ["Iy"] = ["Iy"], ["Iz"] = ["Iz"], ["iy"] = ["iy"], ["iz"] = ["iz"],
        ["Wely"] = ["Wely", "Wel,y", "Wy"], ["Welz"] = ["Welz", "Wel,z", "Wz"],
        ["Wply"] = ["Wply", "Wpl,y"], ["Wplz"] = ["Wplz", "Wpl,z"],
        ["It"] = ["It", "J"], ["Iw"] = ["Iw"],
        ["mass"] = ["G", "mass", "weight", "masa", "m", "kg/m"],
        ["paint"] = ["AL", "paint", "paintarea", "surface", "suprafata"],
    };

    /// <summary>The AISC spellings, where x is the strong axis.</summary>
    static readonly Dictionary<string, string[]> Aisc = new()
    {
        ["name"] = ["AISC_Manual_Label", "EDI_Std_Nomenclature", "name", "designation", "shape", "section", "size"],
        ["kind"] = ["Type", "kind"],
        ["h"] = ["d", "Ht", "OD", "h"], ["b"] = ["bf", "B", "b"],
        ["tw"] = ["tw", "tdes", "t"], ["tf"] = ["tf"], ["r1"] = ["kdes", "r"],
        ["A"] = ["A", "area"], ["Iy"] = ["Ix"], ["Iz"] = ["Iy"], ["iy"] = ["rx"], ["iz"] = ["ry"],
        ["Wely"] = ["Sx"], ["Welz"] = ["Sy"], ["Wply"] = ["Zx"], ["Wplz"] = ["Zy"],
        ["It"] = ["J"], ["Iw"] = ["Cw"], ["mass"] = ["W", "weight"],
    };

    static readonly string[] AiscMarks = ["AISC_Manual_Label", "bf", "Sx", "Zx", "Ix", "rx", "Cw"];

    /// <summary>A heading split into its name, squeezed of spaces and separators, and the unit written
    /// beside it: "tw (mm)", "Iy [cm4]".</summary>
    static (string Name, string? Unit) Split(string heading)
    {
        var h = heading.Trim();
        string? unit = null;
        if (UnitPart().Match(h) is { Success: true } u) { unit = u.Groups[1].Value.Trim(); h = h[..u.Index]; }
        return (new string(h.Where(c => !char.IsWhiteSpace(c) && c is not ('_' or '.' or '-')).ToArray()), unit);
    }

    [GeneratedRegex(@"[\(\[]([^\)\]]*)[\)\]]\s*$")]
    private static partial Regex UnitPart();

    /// <summary>A written unit, as the one of <paramref name="dimension"/> it names: "cm4" is cm⁴.</summary>
    static string? UnitOf(string dimension, string? written)
    {
        if (string.IsNullOrWhiteSpace(written) || !Units.TryGetValue(dimension, out var units)) return null;
        static string Plain(string s) => s.Trim().ToLowerInvariant().Replace(" ", "")
            .Replace('²', '2').Replace('³', '3').Replace('⁴', '4').Replace('⁶', '6').Replace("^", "");
        var w = Plain(written);
        return units.FirstOrDefault(u => Plain(u.Item1) == w).Item1;
    }

    static string? FieldOf(string name, Dictionary<string, string[]> names)
    {
        if (name.Length == 0) return null;
        foreach (var (field, spellings) in names)
            if (spellings.Any(s => s.Replace("_", "").Replace(".", "") == name)) return field;
        var lower = names.Where(f => f.Value.Any(s => s.Replace("_", "").Replace(".", "").Equals(name, StringComparison.OrdinalIgnoreCase)))
            .Select(f => f.Key).Distinct().ToList();
        return lower.Count == 1 ? lower[0] : null;
    }

    /// <summary>The headings' row, naming and units, and the column each field is most likely in.</summary>
    public static Guessed Guess(List<List<string>> rows)
    {
        int header = -1, best = 1;
        // The headings are the first of the leading rows where most fields are recognised.
        for (var r = 0; r < Math.Min(rows.Count, 20); r++)
        {
            var score = rows[r].Count(c => FieldOf(Split(c).Name, En) != null || FieldOf(Split(c).Name, Aisc) != null);
            if (score > best) { header = r; best = score; }
        }
        var heads = header >= 0 ? rows[header] : [];
        var aisc = heads.Any(c => AiscMarks.Contains(Split(c).Name));
        var names = aisc ? Aisc : En;
        var imperial = aisc || heads.Any(c => Split(c).Unit is { } u && u.Trim().StartsWith("in", StringComparison.OrdinalIgnoreCase));
        var map = Fields.ToDictionary(f => f, _ => (Column?)null);
        for (var i = 0; i < heads.Count; i++)
        {
            var (name, unit) = Split(heads[i]);
            if (FieldOf(name, names) is not { } field || map[field] != null) continue;
            var dimension = DimensionOf(field);
            map[field] = new Column(i, dimension == "text" ? null : UnitOf(dimension, unit) ?? DefaultUnit(field, imperial));
        }
        return new Guessed(header, aisc ? "AISC" : "EN", imperial ? "imperial" : "metric", "rows", map);
    }

    /// <summary>A column as the client shows it.</summary>
    public static JsonObject ColumnJson(Column c) => new() { ["column"] = c.Index, ["unit"] = c.Unit };

    /// <summary>The columns the user settled, {field: {column, unit} | null}; a field the user left out
    /// keeps the guessed one.</summary>
    public static Dictionary<string, Column?> MapFrom(JsonNode? node, Guessed g)
    {
        var map = new Dictionary<string, Column?>(g.Map);
        if (node is not JsonObject o) return map;
        foreach (var (field, value) in o)
        {
            if (!Fields.Contains(field)) continue;
            if (value is JsonObject c && Zensaren.Model.Json.Number(c["column"]) is { } i && i >= 0)
            {
                var dimension = DimensionOf(field);
                var unit = dimension == "text" ? null
                    : UnitOf(dimension, (string?)c["unit"]) ?? throw new CommandException($"„{(string?)c["unit"]}” is not a unit of {field} ({string.Join(", ", Units[dimension].Select(u => u.Item1))}).");
                map[field] = new Column((int)i, unit);
            }
            else map[field] = null;
        }
        return map;
    }

    static double? NumberOf(string text)
    {
        var t = text.Trim().Replace(" ", "").Replace('\u00a0', ' ').Replace(" ", "");
        if (t.Contains(',') && !t.Contains('.')) t = t.Replace(',', '.');
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v) ? v : null;
    }

    /// <summary>The kind a profile's name says: IPE and HE are I, UPN and UPE U, and so on.</summary>
    static string? KindOfName(string name)
    {
        var family = Leading().Match(name).Value.ToUpperInvariant();
        return family switch
        {
            "IPE" or "HE" or "HEA" or "HEB" or "HEM" or "HD" or "HL" or "IPN" or "W" or "UB" or "UC" or "S" or "HP" => "I",
            "UPN" or "UPE" or "UAP" or "PFC" or "MC" => "U",
            "RHS" or "SHS" or "HSS" => "RHS",
            "CHS" or "PIPE" => "CHS",
            _ => SectionProfile.KindOf(family),
        };
    }

    [GeneratedRegex(@"^\s*([A-Za-zΣ]+)")]
    private static partial Regex Leading();

    /// <summary>A profile's family: the letters its name starts with, else its kind.</summary>
    public static string FamilyOrKind(string name, string kind) =>
        Leading().Match(name) is { Success: true } m ? m.Groups[1].Value.ToUpperInvariant() : kind;

    /// <summary>The library material a material's name names; null when it names none.</summary>
    public static string? MaterialOf(string name)
    {
        var n = name.ToLowerInvariant();
        if (n.Contains("stainless") || n.Contains("inox")) return "stainless";
        if (n.Contains("alumin")) return "aluminium";
        if (n.Contains("steel") || n.Contains("otel") || n.Contains("oțel") || Regex.IsMatch(n, @"\bs\s?(235|275|355|420|460)\b")) return "steel";
        if (n.Contains("timber") || n.Contains("wood") || n.Contains("lemn") || n.Contains("glulam")) return "timber";
        if (n.Contains("concrete") || n.Contains("beton")) return "concrete";
        if (n.Contains("pvc")) return "pvc";
        return null;
    }

    /// <summary>The rows under the headings read into profiles. A row with no name, no kind that can be
    /// told, or a shape that does not hold is left out and said why.</summary>
    public static Imported Import(List<List<string>> rows, int head, Dictionary<string, Column?> map, string? kind,
        string? family, string? standard, string material, string? source)
    {
        var profiles = new List<SectionProfile>();
        var notes = new List<string>();
        var checks = new List<ProfileCheck>();
        var skipped = 0;
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var r = head + 1; r < rows.Count; r++)
        {
            var row = rows[r];
            if (row.All(string.IsNullOrWhiteSpace)) continue;
            string? Text(string f) => map.GetValueOrDefault(f) is { } c && c.Index < row.Count && row[c.Index].Trim() is { Length: > 0 } t ? t : null;
            double? Value(string f)
            {
                if (map.GetValueOrDefault(f) is not { } c || Text(f) is not { } t || NumberOf(t) is not { } v) return null;
                var dimension = DimensionOf(f);
                return v * Units[dimension].First(u => u.Item1 == (c.Unit ?? Units[dimension][0].Item1)).Item2;
            }
            var name = Text("name");
            if (name is null) { skipped++; notes.Add($"Row {r + 1}: no name, left out."); continue; }
            var k = SectionProfile.KindOf(Text("kind")) ?? kind ?? KindOfName(name);
            if (k is null) { skipped++; notes.Add($"Row {r + 1}, „{name}”: its kind cannot be told, left out."); continue; }
            if (!names.Add(name)) { skipped++; notes.Add($"Row {r + 1}, „{name}”: the name is already taken, left out."); continue; }
            double V(string f) => Value(f) ?? 0;
            var tw = V("tw");
            var given = new Dictionary<string, double>();
            foreach (var f in ProfileProps.Keys)
                if (Value(f) is { } g) given[f] = g;
            var p = new SectionProfile
            {
                Name = name, Kind = k,
                H = V("h"), B = V("b"), Tw = tw,
                // A one-thickness shape gives its thickness once.
                Tf = Value("tf") ?? (k is "L" or "RHS" or "CHS" or "C" or "Z" or "SIGMA" ? tw : 0),
                R1 = V("r1"), R2 = V("r2"), Lip = V("lip"), Slope = V("slope"), B2 = V("b2"), Tf2 = V("tf2"),
                Family = Text("family") ?? family ?? FamilyOrKind(name, k),
                Standard = standard, Material = material, Source = source, Given = given,
            };
            if (k is "circle" or "CHS" && p.B <= 0) p = p with { B = p.H };
            if (k is "circle" or "CHS" && p.H <= 0) p = p with { H = p.B };
            if (p.Problem() is { } problem) { skipped++; notes.Add($"Row {r + 1}: {problem} Left out."); names.Remove(name); continue; }
            profiles.Add(p);
            checks.AddRange(ProfileProps.Checks(p));
        }
        return new Imported(profiles, skipped, notes, checks);
    }

    static readonly (string Field, string Unit)[] CsvColumns =
    [
        ("h", "mm"), ("b", "mm"), ("tw", "mm"), ("tf", "mm"), ("r1", "mm"), ("r2", "mm"), ("lip", "mm"), ("slope", "ratio"),
        ("b2", "mm"), ("tf2", "mm"),
        ("A", "cm²"), ("Iy", "cm⁴"), ("Iz", "cm⁴"), ("Wely", "cm³"), ("Welz", "cm³"), ("Wply", "cm³"), ("Wplz", "cm³"),
        ("iy", "cm"), ("iz", "cm"), ("It", "cm⁴"), ("Iw", "cm⁶"), ("mass", "kg/m"), ("paint", "m²/m"),
    ];

    /// <summary>The profiles as a semicolon table, the headings first with their units, as
    /// <see cref="Guess"/> reads them back; a given value that is not there is an empty cell.</summary>
    public static string Csv(IEnumerable<SectionProfile> profiles)
    {
        var sb = new StringBuilder();
        sb.Append(CsvText.Line(["name", "kind", "family", .. CsvColumns.Select(c => c.Unit == "ratio" ? c.Field : $"{c.Field} ({c.Unit})")])).Append("\r\n");
        foreach (var p in profiles)
        {
            double? Of(string f) => f switch
            {
                "h" => p.H, "b" => p.B, "tw" => p.Tw, "tf" => p.Tf, "r1" => p.R1, "r2" => p.R2, "lip" => p.Lip,
                "slope" => p.Slope, "b2" => p.B2, "tf2" => p.Tf2,
                _ => p.Given.TryGetValue(f, out var g) ? g : null,
            };
            var cells = new List<string> { p.Name, p.Kind, p.Family ?? "" };
            foreach (var (f, unit) in CsvColumns)
            {
                var per = Units[DimensionOf(f)].First(u => u.Item1 == unit).Item2;
                cells.Add(Of(f) is { } v && v != 0 ? Math.Round(v / per, 9).ToString("0.#########", CultureInfo.InvariantCulture) : "");
            }
            sb.Append(CsvText.Line(cells)).Append("\r\n");
        }
        return sb.ToString();
    }
}
