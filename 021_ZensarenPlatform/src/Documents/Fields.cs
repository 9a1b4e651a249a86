using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Model;
using Zensaren.Platform.Cde;

namespace Zensaren.Platform.Documents;

/// <summary>
/// The fields that the platform knows about: project, site, parameters, date,
/// CDE codes, what the last CDE issue says and counts — and the collections of storeys, sheets
/// and documents a template repeats over. Generic over every model; a template says so with
/// <c>{cde.status}</c>.
/// </summary>
public sealed class CoreDocumentFields : IDocumentFields
{
    public IEnumerable<DocField> Fields(IQueryContext q, DocFormat f)
    {
        var m = q.Model;
        yield return new DocField("project.name", "Project name", Sheets.ProjectName(q));
        // The identity sheet's singleton — field ids match
        // core.speckle's identity.* so the two row kinds agree.
        foreach (var (key, label) in ProjectInfo.Fields)
            yield return new DocField($"project.{key}", label, ProjectInfo.Get(m, key));
        // Free-form additions after it: keyed by the user's own name, with a
        // per-project label.
        foreach (var c in ProjectInfo.Customs(m))
            yield return new DocField($"project.{c.Key}", c.Label, c.Printed);
        // The project's declared parameters: query-only fields,
        // formatted as the parameter declares (a length in the platform's units, a yes/no in
        // the platform's language); unset → the label row only. A param that belongs to a
        // set (Params.SetOf) is skipped here.
        var pdef = (Spatial.Project(m)?.Attrs["params"] as JsonArray) ?? [];
        foreach (var node in pdef)
            if (node is JsonObject p && (string?)p["name"] is { Length: > 0 } pn &&
                Params.SetOf(p) is null)
                yield return new DocField($"param.{pn}", pn, Param(p, f));
        // project.* kept for back-compat; site.* is the cleaner alias — and site.crs is the
        // field a delivered survey's sidecar feeds.
        yield return new DocField("site.address", "Site address", ProjectInfo.Get(m, "address"));
        yield return new DocField("site.cadastral", "Cadastral number", ProjectInfo.Get(m, "cadastral"));
        yield return new DocField("site.landBook", "Land book", ProjectInfo.Get(m, "landBook"));
        var crs = Location.Crs(m);
        yield return new DocField("site.crs", "Coordinate system",
            crs is null ? null : GeoRef.Get(crs)?.Name ?? crs);
        // The chosen datum is passed back in the format so the absolute altitude is written
        // against the same zero it reports.
        var datum = f.Datum ?? LevelDatum.Of(m);           // the sheet's datum wins; else the project's
        yield return new DocField("project.altitude", "Altitude of ±0.00",
            DocNumbers.Level(datum.Zero, f with { Datum = datum }, "absolute"));
        // The book's tie note, in the platform's language — and so the platform's decimal
        // mark inside its number ("±0.00 = 650,00 m Marea Neagră" in a Romanian export).
        yield return new DocField("project.levelTie", "Tie note (±0.00 = 650.00)",
            datum.Tie(f.Book).Replace(".", DocNumbers.FormatOf(f).NumberDecimalSeparator));
        yield return new DocField("date.today", "Today's date", DocNumbers.Date(DateTime.Now, f));
        // A registered naming hook may replace the model's CDE codes; without one, the model's own
        // codes are used.
        var naming = CdeHooks.Naming?.Invoke(CdeNaming.Of(m)) ?? CdeNaming.Of(m);
        yield return new DocField("cde.project", "CDE project code", naming.Project);
        yield return new DocField("cde.originator", "CDE originator code", naming.Originator);
        // Only the final issue in the list is reported; with no issues, the lastIssue, revision
        // and status rows stay empty.
        var last = CdeIssues.All(m).LastOrDefault();
        yield return new DocField("cde.lastIssue", "Last issue",
            last is null ? null : last.Name + " (" + DateOf(last.At, f) + ")");
        yield return new DocField("cde.revision", "Last issue's revision", last?.Revision);
        yield return new DocField("cde.status", "Last issue's status", last?.Status);
        // The count is invariant so it never takes a grouping mark.
        yield return new DocField("counts.storeys", "Storeys",
            Spatial.Storeys(m).Count().ToString(CultureInfo.InvariantCulture));
    }

    /// A parameter's value, formatted as it declares: a length in the platform's units, a yes/no
    /// in the platform's language; an unset value is an empty row (the label alone).
    private static string? Param(JsonObject p, DocFormat f)
    {
        var v = p["value"];
        if (v is null)
            return null;
        var n = Json.Number(v);
        return (string?)p["kind"] switch
        {
            "number" when n is { } x => DocNumbers.Number(x, f, x == Math.Round(x) ? 0 : 2),
            "length" when n is { } x => DocNumbers.Length(x, f),
            "area" when n is { } x => DocNumbers.Area(x, f),
            "angle" when n is { } x => DocNumbers.Number(x, f, 1) + "°",
            "bool" => v is JsonValue jv && jv.TryGetValue<bool>(out var b) ? DocNumbers.YesNo(b, f) : null,
            _ => v.ToString(),
        };
    }

    /// The platform's date for an existing row.
    private static string DateOf(string at, DocFormat f) =>
        DateTime.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var d)
            ? DocNumbers.Date(d.ToLocalTime(), f)
            : at;

    /// Named row sources: the platform's storeys, sheets and documents.
    public IEnumerable<DocCollection> Collections =>
    [
        new("storeys", "Storeys", "storey"),
        new("sheets", "Sheets", "sheet"),
        new("documents", "Documents", "doc"),
    ];

    public IEnumerable<IReadOnlyDictionary<string, string>> Items(IQueryContext q, string collection, DocFormat f)
    {
        var m = q.Model;
        switch (collection)
        {
            case "storeys":
                return [.. Spatial.Storeys(m).Select(s => new Dictionary<string, string>
                {
                    ["id"] = s.Id,
                    ["name"] = s.Name,
                    ["elevation"] = DocNumbers.Level(s.Num("elevation"), f),                  // the sheet's datum
                    ["altitude"] = DocNumbers.Level(s.Num("elevation"), f, "absolute"),
                    ["level"] = DocNumbers.Level(s.Num("elevation"), f, "relative"),
                    ["height"] = DocNumbers.Length(s.Num("height", 3), f),
                })];
            case "sheets":
                return [.. m.OfClass("ZensarenSheet").Select(s => new Dictionary<string, string>
                {
                    ["id"] = s.Id,
                    ["number"] = s.Str("number") ?? "",
                    ["title"] = s.Name,
                    // the scales of the views it frames, where the register says — several
                    // separated by commas, empty where it says none.
                    ["scale"] = string.Join(", ", Sheets.Viewports(s).Select(vp => Views.Find(m, vp.ViewId)?.NumOrNull("scale"))
                        .OfType<double>().Where(x => x > 0).Distinct().Order()
                        .Select(x => "1:" + x.ToString("0", CultureInfo.InvariantCulture))),
                    ["revision"] = CdeCheckContext.Field(s, "revision") ?? "",
                    ["status"] = CdeCheckContext.Field(s, "status") ?? "",
                    ["discipline"] = s.Str("discipline") ?? "",
                })];
            case "documents":
                return [.. Documents.All(m).Select(d => new Dictionary<string, string>
                {
                    ["id"] = d.Id,
                    ["name"] = d.Name,
                    ["revision"] = d.Str("revision") ?? "",
                    ["status"] = d.Str("status") ?? "",
                    ["template"] = d.Str("templateTitle") ?? d.Str("template") ?? "",
                })];
        }
        // An unknown collection name yields no rows rather than an error.
        return [];
    }
}

/// Display formatting of the platform's numbers: always a period decimal
/// separator unless the requested language is Romanian; feet and inches where the platform's
/// units are imperial.
public static class DocNumbers
{
    /// <summary>
    /// Any language code starting with "ro" selects a comma decimal mark and period grouping; every
    /// other language gets the English marks.
    /// </summary>
    public static NumberFormatInfo FormatOf(DocFormat f) =>
        f.Lang.StartsWith("ro", StringComparison.OrdinalIgnoreCase) ? Ro : En;

    private static readonly NumberFormatInfo Ro = new() { NumberDecimalSeparator = ",", NumberGroupSeparator = ".", NegativeSign = "-" };
    private static readonly NumberFormatInfo En = new() { NumberDecimalSeparator = ".", NumberGroupSeparator = ",", NegativeSign = "-" };

    private static bool Imperial(DocFormat f) => f.Units is "ft-in" or "in";

    /// <summary>
    /// The value is rounded before formatting so the "N" format groups thousands on the number
    /// actually shown; 1234.567 in English gives "1,234.57".
    /// </summary>
    public static string Number(double v, DocFormat f, int decimals = 2) =>
        Math.Round(v, decimals).ToString("N" + decimals, FormatOf(f));

    public static string Area(double m2, DocFormat f)
    {
        var shown = AreaRounding.Shown(m2, f.AreaStep, f.Units);
        // The area is rounded to its step in square metres first, so imperial areas are converted
        // from the already-rounded value; 1 m² becomes 10.76 ft².
        return Imperial(f)
            ? Number(shown * 10.763910417, f, AreaRounding.Decimals(f.AreaStep, 1)) + " ft²"
            : Number(shown, f, AreaRounding.Decimals(f.AreaStep, 2)) + " m²";
    }

    public static string Length(double m, DocFormat f) => Imperial(f)
        ? Number(m / 0.3048, f) + " ft"
        : Number(m, f) + " m";

    /// A thickness is a design length — millimetres at finest, so a 140 mm core and a 25 mm
    /// screed are not "0.14 m" and "0.025 m" but "140 mm" and "25 mm". Above
    /// a metre, in centimetres; a clean number loses its decimals.
    public static string Thickness(double m, DocFormat f)
    {
        if (Imperial(f))
        {
            // Trailing zeros and a bare decimal mark are trimmed, so 0.5 in shows as "0.5 in" and
            // 1.0 in as "1 in"; the "0" fallback covers a value that trims down to nothing.
            var inches = Number(m / 0.0254, f, 1).TrimEnd('0').TrimEnd(',', '.');
            return (inches.Length > 0 ? inches : "0") + " in";
        }
        var cm = m * 100;
        // The 1e-9 tolerance keeps a value that is a hair under 1 cm from rounding down into
        // millimetres; for example 0.0099999999999 m still shows as centimetres.
        if (cm < 1 - 1e-9)                                            // below 1 cm: millimetres
            return Math.Round(m * 1000).ToString(CultureInfo.InvariantCulture) + " mm";
        // A whole number of centimetres drops its decimals, so 0.14 m shows as "14 cm" and 0.145 m
        // as "14.5 cm".
        return (Math.Abs(cm - Math.Round(cm)) < 1e-6 ? Number(cm, f, 0) : Number(cm, f, 1)) + " cm";
    }

    /// A level, in the platform's terms: in the sheet's datum
    /// when it has one, written in the style book's dialect — or, without a
    /// book, in the project's units.
    public static string Level(double z, DocFormat f, string? mode = null)
    {
        var book = f.Book;
        Func<double, string> dialect = book is not null
            ? v => LevelDatum.Number(v, book, plusAtZero: false)
            : v => LevelDatum.InUnits(v, f.Units);
        // Without a sheet datum the mode is ignored and z is written raw in the dialect.
        var text = f.Datum is { } d ? d.As(mode).TextWith(z, dialect) : dialect(z);
        // A text in inches (with its '"' mark) reads as written; any other takes the
        // platform's decimal mark.
        return text.Contains('"')
            ? text
            : text.Replace(".", FormatOf(f).NumberDecimalSeparator);
    }

    /// A date, in the platform's terms: ISO under every language but Romanian (which is the
    /// platform's own 12.08.2025 dialect); the profile's own format wins when it has one.
    public static string Date(DateTime d, DocFormat f) =>
        d.ToString(f.DateFormat
            ?? (f.Lang.StartsWith("ro", StringComparison.OrdinalIgnoreCase) ? "dd.MM.yyyy" : "yyyy-MM-dd"),
            CultureInfo.InvariantCulture);

    /// A yes-no, in the platform's language — "da"/"nu" for Romanian; English otherwise.
    public static string YesNo(bool b, DocFormat f) =>
        f.Lang.StartsWith("ro", StringComparison.OrdinalIgnoreCase)
            ? (b ? "da" : "nu")
            : (b ? "yes" : "no");

    /// <summary>A lenient number-with-unit parse: <c>1 230,50 m²</c> → (1230.5, "m²").
    /// Handles European and English decimal/grouping separators, leading ± and a unit
    /// suffix (≤ 8 chars, no digits). With both separators the last one is decimals; a
    /// single dot is decimals; a single comma reads as grouping when three digits follow it
    /// ("12,345 m" = 12345 m) and as decimals otherwise (RO "0,75" stays 0.75).</summary>
    public static (double Value, string Unit, int Decimals)? Parse(string text)
    {
        var t = text.Trim();
        if (t.Length == 0)
            return null;
        var i = 0;
        var neg = false;
        if (t[0] is '-' or '+' or '−')                      // '−' U+2212, the design draws it
        {
            // Both the ASCII hyphen and U+2212 make the value negative; only '+' keeps it
            // positive.
            neg = t[0] != '+';
            i = 1;
        }
        var start = i;
        // A space is taken into the number only when a digit follows it, so "1 230,50 m²" keeps
        // its thousands space but "12 m" ends the number at "12".
        while (i < t.Length && (char.IsAsciiDigit(t[i]) || t[i] is '.' or ',' or '\''
                                || (t[i] == ' ' && i + 1 < t.Length && char.IsAsciiDigit(t[i + 1]))))
            i++;
        var num = t[start..i].Replace(" ", "").Replace("'", "");
        var unit = t[i..].Trim();
        // A number must start and end with a digit, so "1." or ".5" falls through to the caller as
        // a non-number.
        if (num.Length == 0 || !char.IsAsciiDigit(num[0]) || !char.IsAsciiDigit(num[^1]))
            return null;
        // A unit with a digit or a space in it means the text is not a single number and unit, so
        // it is not parsed.
        if (unit.Length > 8 || unit.Any(char.IsAsciiDigit) || unit.Any(char.IsWhiteSpace))
            return null;
        // Both kinds of separator: the last one is decimals. A single dot is decimals; a
        // single comma is decimals unless exactly three digits follow it. Repeated equal
        // separators are groupings.
        var dots = num.Count(c => c == '.');
        var commas = num.Count(c => c == ',');
        char? cut = null;
        // With both separators present, whichever comes last is taken as the decimal mark, so
        // "1.230,50" and "1,230.50" both read as 1230.5.
        if (dots > 0 && commas > 0)
            cut = num.LastIndexOf('.') > num.LastIndexOf(',') ? '.' : ',';
        else if (dots == 1)
            cut = '.';
        else if (commas == 1 && num.Length - num.IndexOf(',') - 1 != 3)
            cut = ',';
        var whole = cut is null ? num : num[..num.LastIndexOf(cut.Value)];
        var frac = cut is null ? "" : num[(num.LastIndexOf(cut.Value) + 1)..];
        var groups = whole.Split(['.', ',']);
        // Grouped digits must form a lead group of one to three digits and then groups of exactly
        // three, so "1.23.456" and ",123" are rejected rather than misread.
        if (groups.Length > 1 && (groups[0].Length > 3 || groups[0].Length == 0
                                  || groups.Skip(1).Any(g => g.Length != 3)))
            return null;
        whole = string.Concat(groups);
        if (whole.Length == 0 || !whole.All(char.IsAsciiDigit) || !frac.All(char.IsAsciiDigit))
            return null;
        // The digits are rebuilt with a period and parsed invariantly, so the result never depends
        // on the machine's culture.
        if (!double.TryParse(whole + (frac.Length > 0 ? "." + frac : ""), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var v))
            return null;
        // Decimals counts the fractional digits as written, letting Reformat keep "2713.427" at
        // three places.
        return (neg ? -v : v, unit, frac.Length);
    }

    /// A query result's value, reformatted in the platform's terms:
    /// parses its own output ("2713.427 m²"), respects the asker's decimal separator —
    /// and passes non-numbers ("—") through.
    public static string Reformat(string text, DocFormat f) =>
        Parse(text) is var p && p is not null
            ? Number(p.Value.Value, f, p.Value.Decimals) + (p.Value.Unit.Length > 0 ? " " + p.Value.Unit : "")
            : text;

    /// An olden-fields table cell is empty when it has no words, or when its leading number
    /// is zero — "0", "0.00 m²"… A non-number is not empty.
    public static bool IsEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value)
        || Parse(value) is var p && p is not null && Math.Abs(p.Value.Value) < 1e-12;
}
