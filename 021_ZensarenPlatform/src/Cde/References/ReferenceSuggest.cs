using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Zensaren.Platform.Cde.References;

/// <summary>What a reference document's text or file name suggests for its record: its type, number,
/// date, issuer and the end of its validity. Only what the text says is suggested; the user takes it
/// or not.</summary>
public static class ReferenceSuggest
{
    /// <summary>The words a file name is typed by, against the default types' ids.</summary>
    static readonly (string Type, string[] Words)[] NameWords =
    [
        ("cu", ["certificat de urbanism", "certificat urbanism", "cu"]),
        ("autorizatie", ["autorizatie de construire", "autorizatie", "ac"]),
        ("cf", ["extras de carte funciara", "carte funciara", "extras cf", "cf"]),
        ("cadastru", ["cadastru", "cadastrala"]),
        ("studiu-geo", ["studiu geotehnic", "geotehnic", "geo"]),
        ("topo", ["ridicare topografica", "topografic", "topo"]),
        ("expertiza", ["expertiza", "audit"]),
        ("aviz", ["aviz"]),
        ("acord", ["acord"]),
        ("tema", ["tema de proiectare", "tema"]),
        ("contract", ["contract"]),
        ("corespondenta", ["corespondenta"]),
    ];

    const string Date = @"(\d{1,2}\.\d{1,2}\.\d{4}|\d{4}-\d{2}-\d{2})";
    static readonly Regex NumberRx = new(@"\b(?:nr\.?|num[ăa]r(?:ul)?|no\.)\s*:?\s*([\p{L}\d/\-.]*\d[\p{L}\d/\-.]*)", RegexOptions.IgnoreCase);
    static readonly Regex DatedRx = new(@"\b(?:din|data|dated?)\b\s*:?\s*" + Date, RegexOptions.IgnoreCase);
    static readonly Regex AnyDateRx = new(Date);
    static readonly Regex UntilRx = new(@"(?:p[âa]n[ăa]\s+la|valid\s+until|expir[ăa]\s+la)\s*(?:data\s*(?:de\s*)?)?:?\s*" + Date, RegexOptions.IgnoreCase);
    static readonly Regex MonthsRx = new(@"valab\w*\s+(?:de\s+|for\s+)?(\d{1,3})\s+(?:de\s+)?(?:luni|months)", RegexOptions.IgnoreCase);

    /// <summary>Lower case without diacritics, so "Autorizație" reads "autorizatie".</summary>
    static string Fold(string s)
    {
        var b = new StringBuilder();
        foreach (var c in s.ToLowerInvariant().Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) b.Append(c);
        return b.ToString();
    }

    /// <summary>Where a phrase first stands as whole words in folded text; -1 where it does not.</summary>
    static int At(string folded, string phrase) =>
        Regex.Match(folded, @"(?<![\p{L}\d])" + Regex.Escape(Fold(phrase)) + @"(?![\p{L}\d])") is { Success: true } m ? m.Index : -1;

    /// <summary>The type a file's name suggests (one of the default types' ids), or null.</summary>
    public static string? TypeOf(string name)
    {
        var folded = Regex.Replace(Fold(name), @"[_\-.]+", " ");
        return NameWords.FirstOrDefault(t => t.Words.Any(w => At(folded, w) >= 0)).Type;
    }

    /// <summary>The suggestions a document's text makes: the project's type whose name it gives
    /// first, the number, the date it was given, the first issuer it names and its validity's end
    /// (said outright, or as months from the date).</summary>
    public static JsonObject From(string text, JsonArray types)
    {
        var folded = Fold(text);
        var s = new JsonObject();
        var type = types.OfType<JsonObject>()
            .Select(t => (Id: (string?)t["id"], At: (t["name"] is JsonObject n ? n.Select(kv => (string?)kv.Value) : [References.NameOf(t["name"], "en")])
                .OfType<string>().Where(x => x.Trim().Length > 0).Select(x => At(folded, x.Trim())).Where(i => i >= 0).DefaultIfEmpty(-1).Min()))
            .Where(t => t.Id is not null && t.At >= 0).OrderBy(t => t.At).FirstOrDefault();
        if (type.Id is not null) s["type"] = type.Id;
        if (NumberRx.Match(text) is { Success: true } number) s["number"] = number.Groups[1].Value.TrimEnd('.', '/', '-');
        var date = ReferenceDates.Day((DatedRx.Match(text) is { Success: true } d ? d : AnyDateRx.Match(text)).Groups[1].Value);
        if (date is { } day) s["date"] = ReferenceDates.Iso8601(day);
        var issuer = ReferenceDefaults.Issuers.Select(x => (Name: x, At: At(folded, x))).Where(x => x.At >= 0).OrderBy(x => x.At).FirstOrDefault();
        if (issuer.Name is not null) s["issuer"] = issuer.Name;
        if (UntilRx.Match(text) is { Success: true } until && ReferenceDates.Parse(until.Groups[1].Value) is { } end) s["validUntil"] = end;
        else if (date is { } from && MonthsRx.Match(text) is { Success: true } months) s["validUntil"] = ReferenceDates.Iso8601(from.AddMonths(int.Parse(months.Groups[1].Value)));
        return s;
    }
}
