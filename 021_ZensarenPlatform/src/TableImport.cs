/*
 * Imports a spreadsheet or delimited text into a target by turning each data row into commands.
 * Rows decodes and trims the file, HeaderRow or the request picks the heading row, Guess and
 * Mapping tie columns to target keys, and Plan builds each row's steps or the reason it cannot be
 * read. Register exposes the tables.* queries and the tables.import command. The preview and
 * import both call Plan on the request's arguments, so import reads and plans the file again
 * rather than reusing a preview.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Model;
namespace Zensaren.Platform;

/// Spreadsheet import: reads a file, maps its columns onto a target and runs the target's steps as commands,
/// with the tables.* queries a drop needs to show itself.
public static class TableImport
{
    /// <summary>
    /// The "count" in tables.read still reports the full row count; only the returned rows are cut
    /// to this many.
    /// </summary>
    public const int PreviewRows = 200;   // rows tables.read hands back
    /// <summary>
    /// Checked after trailing blank rows are dropped, so an empty tail does not count toward the
    /// limit.
    /// </summary>
    public const int MaxRows = 50000;     // a longer table is refused

    public static IEnumerable<TableTarget> Targets(IServices s) => s.All<TableTarget>();

    /// <summary>
    /// An id that matches no registered target ends the request with a CommandException naming it.
    /// </summary>
    static TableTarget Target(IServices s, string id) =>
        Targets(s).FirstOrDefault(t => t.Id == id) ?? throw new CommandException($"There is no table import „{id}” in this edition.");

    /// The file's rows: base64 "data" read as a workbook, otherwise "text" as delimited text; trailing empty cells and rows dropped.
    public static List<List<string>> Rows(JsonObject args)
    {
        List<List<string>> rows;
        // A non-empty "data" wins over "text"; an empty string counts as absent.
        string data = (string)args["data"];
        if (data is { Length: > 0 })
        {
            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(data);
            }
            catch (FormatException)
            {
                // The decoding error becomes a CommandException so the caller gets a readable
                // message.
                throw new CommandException("The file is not base64.");
            }
            rows = Tables.Read(bytes);
        }
        else
        {
            // A leading byte order mark is stripped so it does not become part of the first
            // heading; missing text reads as an empty table.
            rows = Tables.Csv(((string)args["text"] ?? "").TrimStart('\uFEFF'));
        }
        // Only trailing blank cells go, so inner blanks keep their place and column indexes stay
        // aligned; for example ["a","","b"," "] becomes ["a","","b"].
        rows = rows.Select(r =>
        {
            List<string> row = r.ToList();
            while (row.Count > 0 && row[^1].Trim().Length == 0)
            {
                row.RemoveAt(row.Count - 1);
            }
            return row;
        }).ToList();
        // After the cell trimming, an all-blank row is empty, so blank rows at the end disappear;
        // blank rows in the middle remain and Plan skips them.
        while (rows.Count > 0 && rows[^1].Count == 0)
        {
            rows.RemoveAt(rows.Count - 1);
        }
        if (rows.Count > MaxRows)
        {
            throw new CommandException($"A table has at most {MaxRows} rows.");
        }
        return rows;
    }

    /// Of the first ten rows, the one with the most non-empty cells that are not numbers; the earliest on a tie.
    public static int HeaderRow(List<List<string>> rows) =>
        rows.Take(10)
            .Select((r, i) => (Index: i, Words: r.Count(c => c.Trim().Length > 0 && !TableUnits.Parse(c).HasValue)))
            .OrderByDescending(x => x.Words)
            .ThenBy(x => x.Index)
            .FirstOrDefault().Index;

    /// A heading reduced for matching: no bracketed part, no accents, only lower-case letters and digits.
    public static string Norm(string s)
    {
        // A bracket at position 0 cuts nothing, so a heading that starts with "(" is kept whole;
        // "Weight (kg)" becomes "Weight ".
        int cut = s.IndexOfAny(new[] { '(', '[' });
        if (cut > 0)
        {
            s = s[..cut];
        }
        StringBuilder b = new();
        // FormD splits an accented letter into its base letter and a combining mark, and the mark
        // is dropped; spaces and punctuation go too, so "E-Mail Adresse" becomes "emailadresse".
        foreach (char ch in s.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(ch))
            {
                b.Append(char.ToLowerInvariant(ch));
            }
        }
        return b.ToString();
    }

    /// For each heading, the target column it names (by key, label or alias, each column once) and the unit the heading gives.
    public static List<(int Column, string Key, string Unit)> Guess(TableTarget t, IReadOnlyList<string> header)
    {
        // Keys already claimed, so two headings never map to one column; the leftmost heading
        // wins.
        HashSet<string> used = new();
        List<(int Column, string Key, string Unit)> guesses = new();
        for (int i = 0; i < header.Count; i++)
        {
            string h = Norm(header[i]);
            // An empty normalized heading matches nothing, and Option columns are never guessed.
            TableColumn column = h.Length == 0 ? null : t.Columns.FirstOrDefault(c => !c.Option && !used.Contains(c.Key)
                && (Norm(c.Key) == h || Norm(c.Label) == h || (c.Aliases ?? Array.Empty<string>()).Any(al => Norm(al) == h)));
            if (column != null)
            {
                used.Add(column.Key);
            }
            // Every heading yields an entry, with null Key and Unit when unmatched, so positions
            // match header indexes; the unit is read from the raw heading because Norm dropped its
            // bracket.
            guesses.Add((i, column?.Key, column != null ? TableUnits.FromHeading(header[i], column.Kind) : null));
        }
        return guesses;
    }

    /// The request's own mapping, checked against the target; without one, the guessed mapping, further headings going to "open" where the target takes them.
    static List<(int Column, string Key, string Unit)> Mapping(TableTarget t, JsonObject args, IReadOnlyList<string> header)
    {
        if (args["mapping"] is not JsonArray given)
        {
            // An unmatched, non-blank heading goes to "open" only when the target is Open;
            // otherwise it is left out, as are blank headings.
            return Guess(t, header)
                .Select(g => (g.Column, Key: g.Key ?? (t.Open && header[g.Column].Trim().Length > 0 ? "open" : null), g.Unit))
                .Where(g => g.Key != null)
                .ToList();
        }
        List<(int Column, string Key, string Unit)> mapping = new();
        // Array entries that are not objects are passed over without error.
        foreach (JsonObject m in given.OfType<JsonObject>())
        {
            // A missing, non-numeric or negative column throws; the int cast below truncates
            // fractions, and an index past the row's end is not rejected here but reads as an
            // empty cell in Plan.
            if (Json.Number(m["column"]) is not double column || column < 0)
            {
                throw new CommandException("Each mapping names its column (0, 1, …).");
            }
            string key = (string)m["key"];
            // An entry with no key leaves that column unmapped.
            if (string.IsNullOrEmpty(key))
            {
                continue;
            }
            if (key != "open" && t.Columns.All(c => c.Key != key))
            {
                throw new CommandException($"„{key}” is not a column of {t.Label}.");
            }
            if (key == "open" && !t.Open)
            {
                throw new CommandException(t.Label + " takes only its own columns.");
            }
            string unit = (string)m["unit"];
            // An empty unit is stored as null so Plan records no unit for the key.
            mapping.Add(((int)column, key, unit is { Length: > 0 } ? unit : null));
        }
        return mapping;
    }

    /// Every data row's steps, or why the row cannot be read; row numbers are 1-based.
    public static List<(int Row, IReadOnlyList<TableStep> Steps, string Error)> Plan(IQueryContext q, TableTarget t, JsonObject args)
    {
        List<List<string>> rows = Rows(args);
        if (rows.Count == 0)
        {
            throw new CommandException("The table is empty.");
        }
        // A given headerRow is clamped into range, so 7 on a three-row table becomes 2; without
        // one the row is guessed.
        int headerRow = Json.Number(args["headerRow"]) is double hr ? Math.Clamp((int)hr, 0, rows.Count - 1) : HeaderRow(rows);
        List<string> header = rows[headerRow];
        List<(int Column, string Key, string Unit)> mapping = Mapping(t, args, header);
        JsonObject defaults = args["defaults"] as JsonObject;
        // A required column is covered by any mapping or by a non-null default, checked once for
        // the whole table before any row is planned.
        List<TableColumn> missing = t.Columns
            .Where(c => c.Required && mapping.All(m => m.Key != c.Key) && defaults?[c.Key] == null)
            .ToList();
        if (missing.Count > 0)
        {
            throw new CommandException(t.Label + " needs a column for " + string.Join(", ", missing.Select(c => c.Label)) + ".");
        }
        List<(int Row, IReadOnlyList<TableStep> Steps, string Error)> plan = new();
        // One dictionary is handed to every row's TableRow, so a target's Steps can carry state
        // from row to row in file order.
        Dictionary<string, object> shared = new();
        // The heading row and everything above it are never planned.
        for (int k = headerRow + 1; k < rows.Count; k++)
        {
            List<string> row = rows[k];
            // Blank rows get no plan entry, so plan row numbers can skip values.
            if (row.All(c => c.Trim().Length == 0))
            {
                continue;
            }
            Dictionary<string, string> values = new();
            Dictionary<string, string> units = new();
            List<(string Heading, string Value)> open = new();
            // Defaults go in first so that mapped cells can override them.
            foreach ((string key, JsonNode value) in defaults ?? new JsonObject())
            {
                if (value != null)
                {
                    values[key] = value.ToString();
                }
            }
            foreach ((int column, string key, string unit) in mapping)
            {
                // Trailing cells were trimmed in Rows, so a column past the row's end is treated
                // as blank.
                string cell = column < row.Count ? row[column] : "";
                if (key == "open")
                {
                    if (cell.Trim().Length > 0 && column < header.Count)
                    {
                        // Open values are named by their trimmed heading; blank cells add nothing.
                        open.Add((header[column].Trim(), cell.Trim()));
                    }
                }
                else
                {
                    // A blank cell never overwrites a value already set by a default or an earlier
                    // mapping; e.g. a default of "kg" with a blank mapped cell keeps "kg".
                    if (cell.Trim().Length > 0 || !values.ContainsKey(key))
                    {
                        values[key] = cell;
                    }
                    // The unit is recorded even when the cell is blank.
                    if (unit != null)
                    {
                        units[key] = unit;
                    }
                }
            }
            // A CommandException from these checks or from Steps becomes this row's error instead
            // of stopping the plan; other exception types propagate.
            try
            {
                foreach (TableColumn required in t.Columns.Where(c => c.Required))
                {
                    if (!values.TryGetValue(required.Key, out string v) || v.Trim().Length == 0)
                    {
                        throw new CommandException(required.Label + " is empty.");
                    }
                }
                foreach (TableColumn choice in t.Columns.Where(c => c.Kind == "choice" && c.Choices != null))
                {
                    if (values.TryGetValue(choice.Key, out string v) && v.Trim().Length > 0 && Choice(choice, v) == null)
                    {
                        throw new CommandException($"„{v.Trim()}” is not one of {string.Join(", ", choice.Choices)} ({choice.Label}).");
                    }
                }
                // k + 1 turns the 0-based index into the row's 1-based number in the file, heading
                // rows included.
                plan.Add((k + 1, t.Steps(q, new TableRow(k + 1, values, units, open, shared)), null));
            }
            catch (CommandException e)
            {
                plan.Add((k + 1, Array.Empty<TableStep>(), e.Message));
            }
        }
        return plan;
    }

    /// The headings of the columns mapped to "open".
    public static List<string> OpenHeadings(TableTarget t, JsonObject args)
    {
        // Picks the header row exactly as Plan does so the same headings are seen; an empty table
        // gives an empty list instead of an error.
        List<List<string>> rows = Rows(args);
        if (rows.Count == 0)
        {
            return new List<string>();
        }
        int headerRow = Json.Number(args["headerRow"]) is double hr ? Math.Clamp((int)hr, 0, rows.Count - 1) : HeaderRow(rows);
        List<string> header = rows[headerRow];
        return Mapping(t, args, header)
            .Where(m => m.Key == "open" && m.Column < header.Count && header[m.Column].Trim().Length > 0)
            .Select(m => header[m.Column].Trim())
            .ToList();
    }

    /// The column's choice a value names, or null.
    public static string Choice(TableColumn c, string value)
    {
        // Comparing through Norm lets "Yes!" match a choice "yes", and the choice's own spelling
        // is returned.
        string n = Norm(value);
        string[] choices = c.Choices;
        if (choices == null)
        {
            return null;
        }
        return choices.FirstOrDefault(x => Norm(x) == n);
    }

    /// A semicolon separated file to fill in: the target's own columns with their first unit, then its example rows.
    public static string Template(TableTarget t)
    {
        StringBuilder b = new();
        // Option columns are left out, as Guess never maps them; Norm drops the bracketed unit, so
        // these headings still match the column's label on import.
        b.AppendLine(CsvText.Line(t.Columns.Where(c => !c.Option).Select(c =>
        {
            IReadOnlyList<TableUnits.Unit> units = TableUnits.Of(c.Kind);
            if (units == null || units.Count <= 0)
            {
                return c.Label;
            }
            return c.Label + " (" + units[0].Name + ")";
        }), ';'));
        // Example rows are written as given, with the same separator.
        foreach (string[] example in t.Example ?? Array.Empty<string[]>())
        {
            b.AppendLine(CsvText.Line(example, ';'));
        }
        return b.ToString();
    }

    /// <summary>
    /// Adds four read-only queries and the import command to the registry.
    /// </summary>
    public static void Register(IModuleRegistry r)
    {
        // Targets are listed by label, ignoring case.
        r.Query("tables.targets", (q, _) => new JsonObject
        {
            ["targets"] = new JsonArray(Targets(q.Services)
                .OrderBy(t => t.Label, StringComparer.OrdinalIgnoreCase)
                .Select(t => (JsonNode)new JsonObject
                {
                    ["id"] = t.Id,
                    ["label"] = t.Label,
                    ["module"] = t.Module,
                    ["open"] = t.Open,
                    ["description"] = t.Description,
                    ["columns"] = new JsonArray(t.Columns.Select(c => (JsonNode)c.ToJson()).ToArray()),
                }).ToArray()),
        });

        r.Query("tables.read", (q, args) =>
        {
            List<List<string>> rows = Rows(args);
            // An empty file reports header row 0.
            int guessed = rows.Count > 0 ? HeaderRow(rows) : 0;
            JsonObject result = new()
            {
                ["count"] = rows.Count,
                ["headerRow"] = guessed,
                ["rows"] = new JsonArray(rows.Take(PreviewRows)
                    .Select(row => (JsonNode)new JsonArray(row.Select(c => (JsonNode)c).ToArray())).ToArray()),
            };
            string target = (string)args["target"];
            // A mapping is offered only when a target is named and the file has rows; an unknown
            // target makes the whole read fail.
            if (target is { Length: > 0 } && rows.Count > 0)
            {
                TableTarget t = Target(q.Services, target);
                int headerRow = Json.Number(args["headerRow"]) is double hr ? Math.Clamp((int)hr, 0, rows.Count - 1) : guessed;
                result["mapping"] = new JsonArray(Guess(t, rows[headerRow]).Select(g => (JsonNode)new JsonObject
                {
                    ["column"] = g.Column,
                    ["key"] = g.Key ?? (t.Open && rows[headerRow][g.Column].Trim().Length > 0 ? "open" : null),
                    ["unit"] = g.Unit,
                }).ToArray());
            }
            return result;
        });

        r.Query("tables.preview", (q, args) =>
        {
            TableTarget t = Target(q.Services, (string)args["target"]);
            // Table-wide problems such as an empty table or an uncovered required column throw,
            // while row problems come back as row errors.
            List<(int Row, IReadOnlyList<TableStep> Steps, string Error)> plan = Plan(q, t, args);
            JsonObject result = new()
            {
                ["rows"] = new JsonArray(plan.Take(1000).Select(p => (JsonNode)new JsonObject
                {
                    ["row"] = p.Row,
                    ["error"] = p.Error,
                    ["steps"] = new JsonArray(p.Steps.Select(s => (JsonNode)s.Describe).ToArray()),
                }).ToArray()),
                ["ok"] = plan.Count(p => p.Error == null),
                ["errors"] = plan.Count(p => p.Error != null),
                ["steps"] = plan.Sum(p => p.Steps.Count(s => !s.IsNote)),
            };
            // Each successful row contributes the Tally of its first step that has one, and equal
            // tallies are counted together.
            List<IGrouping<string, string>> tally = plan
                .Where(p => p.Error == null)
                .Select(p => p.Steps.FirstOrDefault(s => s.Tally != null)?.Tally)
                .OfType<string>()
                .GroupBy(x => x)
                .ToList();
            if (tally.Count > 0)
            {
                result["tally"] = new JsonObject(tally.Select(g => KeyValuePair.Create(g.Key, (JsonNode)g.Count())));
            }
            // Each open heading is passed to OpenColumn to report where it will go, or why it
            // cannot.
            if (t.OpenColumn != null)
            {
                result["columns"] = new JsonArray(OpenHeadings(t, args).Select(h =>
                {
                    (string target, string error) = t.OpenColumn(q, h);
                    JsonObject column = new() { ["heading"] = h, ["target"] = target };
                    if (error != null)
                    {
                        column["error"] = error;
                    }
                    return (JsonNode)column;
                }).ToArray());
            }
            return result;
        });

        r.Query("tables.template", (q, args) =>
        {
            TableTarget t = Target(q.Services, (string)args["target"]);
            // Dots in the id become dashes in the file name: id "a.b" gives "a-b-template.csv".
            return new JsonObject { ["text"] = Template(t), ["file"] = t.Id.Replace('.', '-') + "-template.csv" };
        });

        r.Command("tables.import", "Import table", (ctx, args) =>
        {
            TableTarget t = Target(ctx.Services, (string)args["target"]);
            List<(int Row, IReadOnlyList<TableStep> Steps, string Error)> plan = Plan(ctx.Query, t, args);
            List<(int Row, IReadOnlyList<TableStep> Steps, string Error)> failed = plan.Where(p => p.Error != null).ToList();
            // Only a JSON boolean true turns this on; the string "true" does not.
            bool skipErrors = args["skipErrors"] is JsonValue skip && skip.TryGetValue(out bool yes) && yes;
            if (failed.Count > 0 && !skipErrors)
            {
                // At most five failures are quoted: seven failed rows give "7 rows cannot be read:
                // " followed by five "row n: …" parts and a trailing ellipsis.
                throw new CommandException($"{failed.Count} row{(failed.Count == 1 ? "" : "s")} cannot be read: "
                    + string.Join("; ", failed.Take(5).Select(p => $"row {p.Row}: {p.Error}"))
                    + (failed.Count > 5 ? "…" : ""));
            }
            // Command handlers are looked up through the catalog, so services of any other kind
            // cannot import.
            ModuleCatalog catalog = ctx.Services as ModuleCatalog ?? throw new CommandException("No commands to import through here.");
            JsonArray ids = new();
            int steps = 0;
            foreach ((int row, IReadOnlyList<TableStep> rowSteps, string error) in plan)
            {
                if (error != null)
                {
                    continue;
                }
                foreach (TableStep step in rowSteps)
                {
                    if (step.IsNote)
                    {
                        continue;
                    }
                    // Steps run row by row in order; a missing command stops the import, after
                    // earlier steps have already gone to their handlers.
                    CommandEntry entry = catalog.Command(step.Command) ?? throw new CommandException($"Row {row}: this edition has no „{step.Command}”.");
                    JsonNode result;
                    try
                    {
                        result = entry.Handler(ctx, step.Args);
                    }
                    catch (CommandException ex)
                    {
                        // The row number is prefixed so the failing row can be found in the file.
                        throw new CommandException($"Row {row}: {ex.Message}");
                    }
                    // Ids are collected only from results that carry an "id".
                    string id = (string)result?["id"];
                    if (id != null)
                    {
                        ids.Add((JsonNode)id);
                    }
                    steps++;
                }
            }
            // "skipped" is the number of unreadable rows, which is zero unless skipErrors was set.
            return new JsonObject
            {
                ["steps"] = steps,
                ["rows"] = plan.Count(p => p.Error == null),
                ["skipped"] = failed.Count,
                ["ids"] = ids,
            };
        });
    }
}
