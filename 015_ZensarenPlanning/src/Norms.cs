using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Drawing.Export;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Planning;

/// <summary>
/// One row of a norm table: the productivity for a unit of an item.
/// </summary>
public sealed record Norm(string Code, string Name, string Unit, double Hours, int? Crew = null)
{
    public JsonObject ToJson()
    {
        var o = new JsonObject { ["code"] = Code, ["name"] = Name, ["unit"] = Unit, ["hours"] = Hours };
        if (Crew is { } k) o["crew"] = k;
        return o;
    }

    public static Norm? Read(JsonNode n)
    {
        if (n is not JsonObject o) return null;
        if ((string?)o["code"] is not { Length: > 0 } code) return null;
        // Negative, NaN and infinite hours make the row unreadable, so it is dropped when the
        // table is loaded.
        if (Json.Number(o["hours"]) is not { } h || h < 0 || double.IsNaN(h) || double.IsInfinity(h)) return null;
        var c = Json.Number(o["crew"]);

        return new Norm(code, (string?)o["name"] ?? "", (string?)o["unit"] ?? "", h,
            c is { } v && v >= 1 ? (int)Math.Round(v) : null);
    }
}

/// <summary>
/// The drawing's productivity norms: one row per unit of work, the hours a crew
/// needs to make it.
/// </summary>
public static class Norms
{
    public const string Class = "ZensarenNormTable";

    /// <summary>Column headings (after trimming and lower-casing).</summary>
    static readonly string[] CodeHeads = ["code", "cod", "symbol", "simbol", "norm", "norma", "article", "articol", "id"];

    static readonly string[] NameHeads = ["name", "description", "denumire", "descriere", "text", "work", "lucrare"];
    static readonly string[] UnitHeads = ["unit", "um", "u.m.", "u.m", "unitate", "unitatea", "uom"];

    /// <summary>Either an hours-per-unit column or a productivities one is acceptable.</summary>
    static readonly string[] HoursHeads =
        ["hours", "man-hours", "manhours", "man hours", "ore", "ore-om", "ore om", "norma de timp", "normă de timp", "norma timp", "h/unit", "hours per unit", "ore/um", "manopera (ore)"];

    static readonly string[] RateHeads =
        ["productivity", "productivitate", "output", "units per hour", "um/ora", "um/oră", "rate"];

    static readonly string[] CrewHeads = ["crew", "echipa", "echipă", "team", "workers", "muncitori"];

    /// <summary>
    /// Zensaren's own indicative productivity norms, in one unit of each item's
    /// basis. <b>Indicative</b>: a working starting point, not a norm and not a price list.
    /// </summary>
    public static readonly IReadOnlyList<Norm> Indicative = new[]
    {
        new Norm("LAP-DEMO", "Demolition", "m3", 3.0, 4),
        new Norm("LAP-EARTH", "Earthworks, by machine", "m3", 0.15, 2),
        new Norm("LAP-FOUND", "Foundations, reinforced concrete", "m3", 8, 6),
        new Norm("LAP-FRAME", "Reinforced concrete frame: columns, beams, floors", "m3", 12, 8),
        new Norm("LAP-FLOOR", "Reinforced concrete floors and ring beams", "m3", 10, 6),
        new Norm("LAP-MASON", "Masonry walls", "m3", 5.0, 4),
        new Norm("LAP-TIMBER", "Timber frame walls", "m2", 1.2, 4),
        new Norm("LAP-JOIST", "Timber floors", "m2", 0.8, 4),
        new Norm("LAP-STEEL", "Steel structure, erected", "kg", 0.03, 6),
        new Norm("LAP-ROOF", "Roof structure", "m2", 0.6, 4),
        new Norm("LAP-COVER", "Roof covering", "m2", 0.4, 4),
        new Norm("LAP-CLAD", "Cladding", "m2", 0.6, 4),
        new Norm("LAP-OPEN", "Doors and windows", "pcs", 2.5, 2),
        new Norm("LAP-PLAST", "Wall finishes", "m2", 0.6, 4),
        new Norm("LAP-FINISH", "Floors, ceilings and fittings", "m2", 0.8, 4),
        new Norm("LAP-MEP", "Installations", "m", 0.5, 4),
        new Norm("LAP-EXT", "External works", "m2", 0.4, 4)
    };

    public sealed record Table(Entity? Entity, IReadOnlyList<Norm> Rows, string? Source, bool IsIndicative)
    {
        /// <summary>
        /// Codes match without regard to case, and the first matching row wins when codes repeat.
        /// </summary>
        public Norm? Find(string code) => code is null
            ? null
            : Rows.FirstOrDefault(n => string.Equals(n.Code, code, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The drawing's norm table, or none.</summary>
    public static Table Of(IModelView m)
    {
        var e = m.OfClass(Class).FirstOrDefault();
        // Rows that fail to read are dropped silently, so a damaged stored row does not lose the
        // rest of the table.
        var rows = (e?.Attrs["rows"] as JsonArray)?.Select(Norm.Read).OfType<Norm>().ToList() ?? [];

        return new(e, rows, e?.Str("source"), e?.Bool("indicative") ?? false);
    }

    /// <summary>Replace the drawing's norm table wholesale.</summary>
    public static void Put(ICommandContext ctx, IReadOnlyList<Norm> rows, string? source, bool indicative)
    {
        // The whole row list is rewritten each time; no row is merged with what was stored before.
        var attrs = new JsonObject { ["source"] = source, ["rows"] = new JsonArray(rows.Select(r => (JsonNode?)r.ToJson()).ToArray()) };
        // The flag is written only when true, and a missing flag reads back as false.
        if (indicative) { attrs["indicative"] = true; }
        var existing = ctx.Model.OfClass(Class).FirstOrDefault();

        // The first table of the class is replaced in place, so the drawing keeps one table rather
        // than gaining another.
        if (existing is not null) { ctx.Replace(existing.With("Productivity norms", attrs)); return; }
        ctx.Add(new Entity(ctx.NewId(), Class, "Productivity norms", attrs));
    }

    /// <summary>The measuring basis of a unit, or none.</summary>
    public static (string Unit, double PerUnit)? BasisOf(string unit) => MeasureUnits.BasisOf(unit);

    /// <summary>The unit a basis is measured in.</summary>
    public static string UnitOf(string basis) => MeasureUnits.UnitOf(basis);

    public sealed record ImportResult(List<Norm> Rows, int Skipped, List<string> Notes);

    static string Head(string s) => s.Trim().Trim('"').ToLowerInvariant();

    /// <summary>
    /// Read a norm table — a spreadsheet or a CSV — into norm rows. A table
    /// without a code column, an hours (or productivity) column and a unit
    /// column is refused whole; a row without a code or hours is skipped.
    /// </summary>
    public static ImportResult Import(byte[] bytes)
    {
        List<List<string>> rows;
        if (XlsxReader.IsZip(bytes))
        {
            try
            {
                rows = XlsxReader.Read(bytes);
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is System.Xml.XmlException)
            {
                // Only unreadable-workbook errors become a user message; other exceptions pass
                // through unchanged.
                throw new CommandException("The workbook could not be read: " + ex.Message);
            }
        }
        else
        {
            // Anything that is not a zip is read as UTF-8 text; a leading byte-order mark is
            // dropped so it does not stick to the first heading.
            rows = CsvText.Read(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'), null);
        }

        var notes = new List<string>();

        // A norm table may sit below other blocks, so find the heading row among every row.
        var head = rows.FindIndex(r => r.Any(c => CodeHeads.Contains(Head(c))) && r.Any(c => HoursHeads.Contains(Head(c)) || RateHeads.Contains(Head(c))));

        string Cell(List<string> r, int i) => i < 0 || i >= r.Count ? "" : r[i].Trim();

        if (head < 0)
        {
            throw new CommandException("The table has no headings Zensaren knows: it needs a code column and an hours (or productivity) column, with a unit.");
        }

        // Headings are normalised the same way as the lists, so "Code", " CODE " and "\"code\""
        // all match.
        var heads = rows[head].Select(Head).ToList();
        // The first column whose heading matches wins; a later column with a matching heading is
        // ignored.
        int At(string[] names) { for (var i = 0; i < heads.Count; i++) { if (names.Contains(heads[i])) { return i; } } return -1; }

        var code = At(CodeHeads);
        var name = At(NameHeads);
        var unit = At(UnitHeads);
        var hours = At(HoursHeads);
        var rate = At(RateHeads);
        var crew = At(CrewHeads);
        // The heading search only requires code and hours or rate, so a missing unit column is
        // caught here and the table is refused whole.
        if (unit < 0)
        {
            throw new CommandException("The table has no unit column (unit, UM).");
        }

        var kept = new List<Norm>();
        var skipped = 0;
        foreach (var r in rows.Skip(head + 1))
        {
            // Blank rows, such as spacing lines in a spreadsheet, are passed over without counting
            // as skipped.
            if (r.All(string.IsNullOrWhiteSpace))
            {
                continue;
            }
            var code0 = Cell(r, code);

            // hours per unit, or units per hour (read the other way round)
            var h0 = hours >= 0 ? XlsxReader.Number(Cell(r, hours)) : null;
            // The rate column is read only when the hours cell is empty or not a number, so a row
            // with both keeps its hours.
            if (h0 is null && rate >= 0 && XlsxReader.Number(Cell(r, rate)) is { } v && v > 0)
            {
                // A productivity column gives units per hour, so hours per unit is its reciprocal:
                // 4 m2 per hour becomes 0.25 hours per m2. Only positive rates are taken, so a
                // zero rate never divides.
                h0 = 1 / v;
            }
            // A row needs a code and a non-negative hours value; anything else is counted as
            // skipped rather than refusing the whole table.
            if (code0 is not { Length: > 0 } || h0 is not { } hp || hp < 0)
            {
                skipped++;
                continue;
            }
            var u = Cell(r, unit);
            // Each unknown unit is noted once, matched by its quoted form, so a table with many
            // rows in the same unit gives one note.
            if (BasisOf(u) is null && !notes.Any(n => n.Contains("„" + u + "”")))
            {
                notes.Add("Zensaren does not measure in „" + u + "”: its rows count by default.");
            }
            var c = crew >= 0 ? XlsxReader.Number(Cell(r, crew)) : null;
            // Crew below one, or unreadable, is left unset; otherwise it is rounded, so 3.6 gives
            // a crew of 4.
            kept.Add(new Norm(code0, Cell(r, name), u, hp, c is { } cv && cv >= 1 ? (int)Math.Round(cv) : null));
        }
        // A table where every row was skipped is refused rather than replacing the drawing's norms
        // with an empty list.
        if (kept.Count == 0)
        {
            throw new CommandException("No norm could be read from the table: each row needs a code and a number of hours.");
        }

        return new(kept, skipped, notes);
    }

    public static string TemplateCsv()
    {
        var s = new StringBuilder("code;name;unit;hours;crew\n");
        foreach (var n in Indicative)
        {
            // Hours are written with the invariant culture so the decimal point does not clash
            // with the semicolon separator; a missing crew leaves the last field empty.
            s.Append($"{n.Code};{n.Name} (indicative, Zensaren's rough value: replace it with your norm);{n.Unit};{n.Hours.ToString(System.Globalization.CultureInfo.InvariantCulture)};{n.Crew}\n");
        }

        return s.ToString();
    }
}
