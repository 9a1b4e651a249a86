using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Drawing.Export;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Cost;

/// <summary>
/// The price lists of a model, each kept as an entity of class <see cref="Class"/>, and the reading of price list
/// files: an Excel or CSV table whose columns are recognised by their headings in Romanian, English and Thai.
/// </summary>
public static class PriceLists
{
    /// <summary>The class of the entities a price list is kept in.</summary>
    public const string Class = "ZensarenPriceList";

    /// <summary>A price list: its entity, currency, rows and whether its prices are indicative. Its articles are found
    /// by code and its resources by the article they belong to, both without regard to case.</summary>
    public sealed record List(Entity Entity, string Currency, IReadOnlyList<PriceRow> Rows, bool Indicative)
    {
        private IReadOnlyDictionary<string, PriceRow>? _articles;
        private ILookup<string, PriceRow>? _resources;

        public string Id => Entity.Id;

        public string Name => Entity.Name;

        /// <summary>
        /// Where several articles share a code (case ignored), the first row in Rows wins. The
        /// dictionary is built once, on first use.
        /// </summary>
        public IReadOnlyDictionary<string, PriceRow> Articles => _articles ??= Rows.Where(r => !r.IsResource)
            .GroupBy(r => r.Code, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Resources are grouped by the article they name. An article with none gives an empty
        /// sequence.
        /// </summary>
        public ILookup<string, PriceRow> Resources => _resources ??= Rows.Where(r => r.IsResource)
            .ToLookup(r => r.Article, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The price list of an entity.</summary>
    public static List Read(Entity e)
    {
        // A list with no currency or an empty one is read as THB.
        var currency = e.Str("currency");
        // Rows that PriceRow.Read cannot make into a row are dropped. A missing or non-array
        // "rows" gives an empty list.
        return new List(e,
            string.IsNullOrEmpty(currency) ? "THB" : currency,
            e.Attrs["rows"] is JsonArray arr ? [.. arr.Select(PriceRow.Read).OfType<PriceRow>()] : [],
            e.Bool("indicative"));
    }

    /// <summary>The price lists of a model.</summary>
    public static List<List> All(IModelView m) => [.. m.OfClass(Class).Select(Read)];

    /// <summary>The attributes of a price list entity.</summary>
    public static JsonObject Attrs(IReadOnlyList<PriceRow> rows, string currency, string? source, bool indicative)
    {
        // Currency and rows are always written. Source and indicative are written only when set,
        // so Read sees a missing "indicative" and takes it as not indicative.
        var a = new JsonObject
        {
            ["currency"] = currency,
            ["rows"] = new JsonArray([.. rows.Select(r => (JsonNode)r.ToJson())]),
        };
        // Where the prices came from, said once: each row can say its own as well.
        if (source is not null)
            a["source"] = source;
        if (indicative)
            a["indicative"] = true;
        return a;
    }

    /// <summary>The table of a price list file: an Excel workbook or, failing that, a CSV text. Each row of the table
    /// comes back whole, the cells as text.</summary>
    public static List<List<string>> Table(byte[] bytes)
    {
        // Anything that is not a zip archive is read as UTF-8 CSV. The byte order mark is trimmed
        // so it does not end up in the first heading.
        if (!XlsxReader.IsZip(bytes))
            return Csv(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
        try
        {
            return XlsxReader.Read(bytes);
        }
        catch (Exception e) when (e is InvalidDataException or System.Xml.XmlException)
        {
            // Only parse failures of the workbook are turned into a message for the user. Other
            // exceptions pass through.
            throw new CommandException("The workbook could not be read: " + e.Message);
        }
    }

    /// <summary>A heading for comparison: lower case, no accents or ligatures, dots and underscores turned into spaces,
    /// words single-spaced, so "Prezo unitar (lei)" and "  Prezo_unitar (LEI)" read the same.</summary>
    public static string Fold(string s)
    {
        var sb = new StringBuilder();
        // The text is lowered before the switch, so only lower-case accented letters need listing.
        // Surrounding spaces are trimmed before a quote, so a heading like " "Cod" " still folds
        // to "cod".
        foreach (var c in s.Trim().Trim('"').ToLowerInvariant())
            sb.Append(c switch
            {
                'à' or 'á' or 'â' or 'ã' or 'ä' or 'å' or 'ă' or 'ą' => "a",
                'ì' or 'í' or 'î' or 'ï' => "i",
                'ś' or 'ş' or 'š' or 'ș' => "s",
                'ţ' or 'ț' => "t",
                'è' or 'é' or 'ê' or 'ë' or 'ę' => "e",
                'ò' or 'ó' or 'ô' or 'õ' or 'ö' or 'ø' => "o",
                'ù' or 'ú' or 'û' or 'ü' => "u",
                'ç' or 'ć' or 'č' => "c",
                'ñ' or 'ń' => "n",
                'ł' => "l",
                'ź' or 'ż' or 'ž' => "z",
                'æ' => "ae",
                'ß' => "ss",
                '.' or '_' => " ",
                _ => c.ToString(),
            });
        // Splitting on spaces and dropping the empties collapses runs of spaces, including those
        // left by dots and underscores: "u. m." becomes "u m".
        return string.Join(' ',
            sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>The heading keywords of each column, with the synonyms Romanian and Thai specifications use.</summary>
    private static readonly Dictionary<string, string[]> Heads = new()
    {
        ["code"] = ["รหัส", "ลำดับ", "รหัสรายการ", "code", "cod", "simbol", "symbol", "cod articol", "simbol articol",
            "articol", "article", "article code", "item code", "id"],
        ["name"] =
        [
            "รายการ", "รายละเอียด", "ชื่อรายการ", "รายการงาน", "name", "description", "denumire", "descriere", "denumire articol",
            "denumirea lucrarii", "denumire lucrare", "lucrare", "item", "work", "text",
        ],
        ["unit"] = ["หน่วย", "หน่วยนับ", "unit", "um", "u m", "unitate", "unitatea", "unitate de masura", "uom",
            "unit of measure"],
        ["material"] = ["ค่าวัสดุ", "ราคาวัสดุ", "วัสดุ", "ราคาค่าวัสดุ", "material", "materials", "materiale",
            "pret material", "material price", "mat"],
        ["labour"] = ["ค่าแรง", "ค่าแรงงาน", "ราคาค่าแรง", "labour", "labor", "manopera", "pret manopera", "man",
            "labour price"],
        ["equipment"] = ["ค่าเครื่องจักร", "เครื่องจักร", "equipment", "plant", "utilaj", "utilaje", "pret utilaj", "util",
            "machinery"],
        ["transport"] = ["ค่าขนส่ง", "ขนส่ง", "transport", "transp", "pret transport", "haulage"],
        ["price"] =
        [
            "ราคา", "ราคาต่อหน่วย", "ราคา/หน่วย", "ราคารวมต่อหน่วย", "price", "unit price", "rate", "pret", "pret unitar",
            "pret total", "total", "valoare unitara", "cost",
        ],
        ["hours"] = ["hours", "man-hours", "man hours", "manhours", "ore", "ore-om", "ore om", "norma de timp",
            "norma timp", "ore/um", "h/unit"],
        ["trade"] = ["trade", "meserie", "meseria", "specialitate", "crew"],
        ["article"] = ["parent", "parent article", "parent code", "articol parinte", "cod articol parinte", "for article",
            "pentru articol"],
        ["kind"] = ["kind", "resource kind", "tip", "tip resursa", "type", "categorie", "category"],
        ["consumption"] = ["consumption", "consum", "consumul", "norma de consum", "quantity per unit", "cantitate pe um"],
        ["source"] = ["source", "sursa", "supplier", "furnizor", "magazin", "shop", "vendor"],
        ["url"] = ["url", "link", "adresa", "pagina", "web"],
        ["checked"] = ["checked", "checked on", "date", "data", "verificat", "verificat la", "data verificarii", "price date"],
    };

    /// <summary>The fields a price list is read as, in order.</summary>
    public static readonly string[] Fields =
        ["code", "name", "unit", "material", "labour", "equipment", "transport", "price", "hours", "trade",
            "article", "kind", "consumption", "source", "url", "checked"];

    /// <summary>The heading row of a table and the column of each field. The heading row is the first of the first twenty
    /// rows whose headings name a code and at least one cost; -1 when there is none. Headings are matched to a field's
    /// keywords exactly first, then by a keyword followed by a space or a bracket, and each column is taken once.</summary>
    public static (int Row, Dictionary<string, int?> Map) Guess(List<List<string>> table)
    {
        // Only the first twenty rows are tried, so a heading further down is never found and the
        // result is -1 with every field null.
        for (var r = 0; r < Math.Min(20, table.Count); r++)
        {
            var cells = table[r].Select(Fold).ToList();
            var map = new Dictionary<string, int?>();
            var taken = new HashSet<int>();
            // Two passes: every field is tried against exact headings before any prefix match. A
            // heading such as "pret unitar (lei)" fails the exact pass and is taken in the second
            // by "pret unitar" followed by a space. The Select is lazy, so the ToList is what runs
            // it.
            var kinds = new[] { true, false }.SelectMany(exact => Fields.Select(name =>
            {
                // A field matched in the exact pass is not matched again in the prefix pass.
                if (map.GetValueOrDefault(name) is not null)
                    return -1;
                // Fields are tried in the order of Fields and each column goes to the first field
                // that claims it. Among prefix matches, a field earlier in the order wins over a
                // later one.
                foreach (var (h, col) in cells.Select((h, col) => (h, col)))
                    if (!taken.Contains(col)
                        && Heads[name].Any(k => exact
                            ? h == k
                            : h.StartsWith(k + " ", StringComparison.Ordinal) || h.StartsWith(k + "(", StringComparison.Ordinal)))
                    {
                        map[name] = col;
                        taken.Add(col);
                        return col;
                    }
                return -1;
            })).ToList();
            // Every field ends up in the map, null when no column matched, so the lookups below
            // never miss a key.
            foreach (var f in Fields)
                map.TryAdd(f, null);
            // A table with a code column but no cost column is not taken as the heading row, and
            // the search moves to the next row.
            var cost = new[] { "material", "labour", "equipment", "transport", "price" }.Any(f => map[f] is not null);
            if (map["code"] is not null && cost)
                return (r, map);
        }
        return (-1, Fields.ToDictionary(f => f, _ => (int?)null));
    }

    /// <summary>Which cost a resource kind names, by its words in Romanian and English; null for any other word.</summary>
    public static string? KindOf(string? s) => Fold(s ?? "") switch
    {
        "mat" or "material" or "materiale" or "materials" or "m" => "material",
        "man" or "manopera" or "labour" or "labor" or "mo" or "l" => "labour",
        "equipment" or "utilaj" or "plant" or "util" or "utilaje" or "e" or "u" => "equipment",
        "transport" or "transp" or "t" => "transport",
        _ => null,
    };

    /// <summary>The result of reading a price list file: the rows, how many lines were skipped as not being a price, and
    /// notes on what of the rows the reader had to decide.</summary>
    public sealed record ImportResult(List<PriceRow> Rows, int Skipped, List<string> Notes);

    /// <summary>Reads the rows of a table below its heading row, by the column of each field. Empty lines are passed over;
    /// lines without a code, or with no price, no article and no unit, are skipped and counted. A line naming an article
    /// other than its own code is a resource of that article, its price put under the cost its kind names.</summary>
    public static ImportResult Import(List<List<string>> table, int header, IReadOnlyDictionary<string, int?> map)
    {
        int Col(string f)
        {
            // Only the code column is required. Every other field goes through Cell, which gives
            // "" for an unmapped column or one beyond a short row.
            return map.GetValueOrDefault(f) ?? throw new CommandException("Say which column holds the code.");
        }
        string Cell(List<string> r, string f)
        {
            return map.GetValueOrDefault(f) is { } c && c >= 0 && c < r.Count ? r[c].Trim() : "";
        }
        double? Num(List<string> r, string f) => Cell(r, f) is { Length: > 0 } c ? XlsxReader.Number(c) : null;
        string? Opt(List<string> r, string f) => Cell(r, f) is { Length: > 0 } c ? c : null;

        // The code is taken whole: a supplier's code is not a number, and "040-12" is one code, not forty and twelve.
        var code = Col("code");
        var rows = new List<PriceRow>();
        var notes = new List<string>();
        var skipped = 0;
        var total = 0;
        foreach (var r in table.Skip(header + 1))
        {
            if (r.All(string.IsNullOrWhiteSpace))
                continue;
            var c = code < r.Count ? r[code].Trim() : "";
            var material = Num(r, "material");
            var labour = Num(r, "labour");
            var equipment = Num(r, "equipment");
            var transport = Num(r, "transport");
            var price = Num(r, "price");
            // The article a line belongs to, when it names one other than its own code: the line is then a resource of it.
            var article = Opt(r, "article");
            // A line whose article is its own code counts as an article, not as a resource of
            // itself.
            var scale = article is null || String.Equals(article, c, StringComparison.OrdinalIgnoreCase)
                ? null : article;
            // The tuple equals default only when all five figures are null. A line with a code and
            // a unit but no price is still kept, at zero cost.
            if (c.Length == 0
                || (material, labour, equipment, transport, price) == default
                   && scale is null && Cell(r, "unit").Length == 0)
            {
                skipped++;
                continue;
            }
            if (scale is not null)
            {
                // The kind the line says, or else the one cost it gives without a material, or else material; its price is
                // that cost's figure, or the total when that is missing.
                var kind = KindOf(Cell(r, "kind"))
                    ?? (labour is not null && material is null ? "labour"
                        : equipment is not null && material is null ? "equipment"
                        : transport is not null && material is null ? "transport"
                        : "material");
                // The figure comes from the kind's own column, then from the total, then 0. For
                // example, kind "labour" with an empty labour cell and a total of 40 gives labour
                // 40, with material, equipment and transport at 0.
                var amount = kind switch
                {
                    "labour" => labour,
                    "equipment" => equipment,
                    "transport" => transport,
                    _ => material,
                } ?? price ?? 0;
                // A resource carries only the cost of its kind. Its consumption per unit of the
                // article is 1 when the cell is empty.
                rows.Add(new PriceRow(c, Cell(r, "name"), Cell(r, "unit"),
                    kind == "material" ? amount : 0,
                    kind == "labour" ? amount : 0,
                    kind == "equipment" ? amount : 0,
                    kind == "transport" ? amount : 0,
                    Num(r, "hours"), Opt(r, "trade"), Article: scale!, Kind: kind, Consumption: Num(r, "consumption") ?? 1,
                    Source: Opt(r, "source"), Url: Opt(r, "url"), Checked: Opt(r, "checked")));
                continue;
            }
            // No cost of its own and a total written instead: the total counts as material, and that is noted.
            if (material is null && labour is null && equipment is null && transport is null && price is not null)
            {
                // This counts rows, so the note below gives how many totals were moved into
                // material.
                total++;
                material = price;
            }
            rows.Add(new PriceRow(c, Cell(r, "name"), Cell(r, "unit"), material ?? 0, labour ?? 0, equipment ?? 0,
                transport ?? 0, Num(r, "hours"), Opt(r, "trade"),
                Source: Opt(r, "source"), Url: Opt(r, "url"), Checked: Opt(r, "checked")));
        }
        // Skipped lines alone are not a price list. The whole import fails rather than returning
        // no rows.
        if (rows.Count == 0)
            throw new CommandException("No price could be read from the table: each row needs a code and a price.");
        if (total > 0)
            notes.Add($"{total} row(s) have only a total price: it counts as material.");
        // The units of articles Zensaren cannot measure in, up to five of them.
        var unknown = rows.Where(r => !r.IsResource && r.Unit.Length > 0 && Units.BasisOf(r.Unit) is null)
            .Select(r => r.Unit).Distinct().Take(5).ToList();
        // This only adds a note. The rows are kept, and those articles count pieces.
        if (unknown.Count > 0)
            notes.Add("Zensaren does not measure in " + string.Join(", ", unknown.Select(u => $"„{u}”")) +
                      ": those articles count pieces unless their measure is chosen.");
        return new ImportResult(rows, skipped, notes);
    }

    /// <summary>The rows of a CSV text, each its cells as text.</summary>
    public static List<List<string>> Csv(string text) => CsvText.Read(text);

    /// <summary>The template a price list starts from: Zensaren's rough values in the columns a supplier's price list has,
    /// each row named as indicative.</summary>
    public static string TemplateCsv()
    {
        // Invariant culture gives a decimal point whatever the machine's culture, and at most
        // three decimals: 0.03 stays "0.03" and 420 becomes "420".
        static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        // Cells are separated by semicolons, and the template has no price, article or kind
        // columns.
        var sb = new StringBuilder("code;name;unit;material;labour;equipment;transport;hours;trade\n");
        // A row without hours is written as 0.
        foreach (var r in Indicative)
            sb.Append(
                $"{r.Code};{r.Name} (indicative, Zensaren's rough value: replace it with your price);{r.Unit};{N(r.Material)};{N(r.Labour)};{N(r.Equipment)};{N(r.Transport)};{N(r.Hours ?? 0)};{r.Trade}\n");
        return sb.ToString();
    }

    /// <summary>The price list a template holds: it has to be a Zensaren price list of version 1 that says its prices are
    /// indicative and has rows. Its currency is EUR or else RON, its name its own or else the template's.</summary>
    public static (string Name, string Currency, List<PriceRow> Rows) FromTemplate(IPriceListTemplate t)
    {
        var o = t.Read();
        // Both the format name and version 1 have to match, or the template is refused.
        if ((string?)o["format"] != "zensaren-price-list" || Json.Number(o["version"]) != 1)
            throw new CommandException("The template " + t.Name + " is not a Zensaren price list.");
        // A template's prices are indicative and it has to say so.
        if ((o["indicative"] as JsonValue)?.TryGetValue<bool>(out var indicative) != true || !indicative)
            throw new CommandException("The template " + t.Name + " does not say its prices are indicative.");
        // As in Read, unreadable rows are dropped before the count is checked.
        var rows = (o["rows"] as JsonArray ?? []).Select(PriceRow.Read).OfType<PriceRow>().ToList();
        if (rows.Count == 0)
            throw new CommandException("The template " + t.Name + " has no rows.");
        // The currency is compared in upper case and trimmed, so " eur" is EUR. Any other value,
        // or none, gives RON.
        var c = o["currency"]?.GetValue<string>()?.Trim().ToUpperInvariant();
        var name = o["name"]?.GetValue<string>();
        // An empty name falls back to the template's own name.
        return (name is { Length: > 0 } ? name : t.Name, c == "EUR" ? "EUR" : "RON", rows);
    }

    /// <summary>Zensaren's rough prices, the rows of the template: every one an indicative figure.</summary>
    public static readonly IReadOnlyList<PriceRow> Indicative =
    [
        new("LAP-EXC", "Excavation, by machine", "m3", 0, 8, 22, 6, 0.1, "Labourer"),
        new("LAP-FDN", "Concrete in foundations", "m3", 420, 90, 20, 18, 3.5, "Concreter"),
        new("LAP-RC", "Reinforced concrete in columns, beams and floors", "m3", 480, 140, 25, 20, 6, "Concreter"),
        new("LAP-FORM", "Formwork, plywood", "m2", 35, 48, 4, 2, 1.2, "Carpenter"),
        new("LAP-MAS", "Masonry, blocks", "m3", 380, 85, 6, 14, 4, "Mason"),
        new("LAP-INS", "Thermal insulation, boards", "m2", 75, 30, 1, 3, 0.6, "Insulation fitter"),
        new("LAP-PLA", "Plaster", "m2", 18, 22, 1, 1, 0.5, "Plasterer"),
        new("LAP-PNT", "Paint, two coats", "m2", 9, 12, 0, 0, 0.25, "Painter"),
        new("LAP-SCR", "Floor screed", "m2", 28, 18, 2, 2, 0.35, "Mason"),
        new("LAP-TIL", "Tiles", "m2", 70, 45, 1, 2, 0.9, "Tiler"),
        new("LAP-ROOF", "Roof covering", "m2", 95, 40, 2, 4, 0.8, "Roofer"),
        new("LAP-WIN", "Window, fitted", "m2", 650, 80, 2, 10, 1.5, "Joiner"),
        new("LAP-DOOR", "Door, fitted", "pcs", 900, 120, 0, 15, 3, "Joiner"),
        new("LAP-STEEL", "Structural steel, erected", "kg", 6.5, 2.2, 0.6, 0.3, 0.03, "Steel erector"),
        new("LAP-SCAF", "Scaffolding, facade", "m2", 4, 6, 1, 1, 0.2, "Scaffolder"),
        new("LAP-FAN", "Exhaust fan, fitted with its grille", "pcs", 260, 70, 0, 5, 1.5, "Electrician"),
        new("LAP-GATE", "Gate with its piers and hardware, fitted", "pcs", 4200, 900, 150, 120, 16, "Locksmith"),
        new("LAP-GATEMOT", "Gate operator (motor), fitted", "pcs", 1900, 350, 0, 20, 4, "Electrician"),
    ];

    /// <summary>Zensaren's indicative rows, each named as such.</summary>
    public static List<PriceRow> IndicativeRows() =>
        [.. Indicative.Select(r => r with { Name = r.Name + " (indicative)" })];
}
