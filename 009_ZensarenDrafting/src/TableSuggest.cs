namespace Zensaren.Drafting;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Documents;

/// <summary>
/// What appears while a formula is written into a cell. The client asks with the text and the caret
/// and inserts at what comes back.
/// </summary>
public static class TableSuggest {
    /// <summary>More than a list this long is a list, not a suggestion.</summary>
    public const int Max = 200;

    /// <summary>What a formula may start from. A field only means something of an element the cell
    /// is linked to, and a schedule or a filter is the project's own and not the table's.</summary>
    static readonly string[] Roots = ["el.", "schedule.", "filter.", "table."];

    static readonly Dictionary<string, string> RootDetail = new() {
        ["el."] = "a field of the element the cell is linked to",
        ["schedule."] = "a schedule of the project, by its name",
        ["filter."] = "the elements a view filter takes",
        ["table."] = "another table's cell, by its name",
    };

    /// <summary>One offering: what is inserted, what is shown, a detail and its kind.</summary>
    sealed record Item(string Insert, string Label, string Detail, string Kind);

    /// <summary>What the editor asks for. The list follows the place being typed, so it is a query
    /// and not a command.</summary>
    public static JsonObject For(IQueryContext q, Entity table, int r, int c, string text, int caret) {
        caret = Math.Clamp(caret, 0, text.Length);
        var w = text[..caret];
        var empty = new JsonObject { ["from"] = caret, ["to"] = caret, ["items"] = new JsonArray() };

        // Only the innermost '{' still open at the caret counts; a '}' with nothing open is
        // ignored. With "a {b} {=x" the open brace is the one before "=x".
        var depth = new Stack<int>();
        for (var i = 0; i < w.Length; i++)
            if (w[i] == '{') depth.Push(i);
            else if (w[i] == '}' && depth.Count > 0) depth.Pop();
        // The caret is outside every brace, so whatever is typed there is plain text and nothing
        // is offered.
        if (depth.Count == 0) return empty;
        var inner = w[(depth.Peek() + 1)..];

        // In a formula, a quote still open at the caret or a '|' means nothing is offered.
        var formula = inner.TrimStart().StartsWith('=');
        // An odd count of either quote means a string literal is still open at the caret. A '|' in
        // a formula also stops suggestions.
        if (formula && (inner.Count(ch => ch == '"') % 2 == 1 || inner.Count(ch => ch == '\'') % 2 == 1
            || inner.Contains('|'))) return empty;

        // Walks back over letters, digits, '.' and '_' to find where the word under the caret
        // starts. "from" is this start, so the client replaces the word and does not append to it.
        var s = caret;
        while (s > 0 && (char.IsLetterOrDigit(w[s - 1]) || w[s - 1] is '.' or '_')) s--;
        var word = w[s..];
        // If the walk reaches the brace itself, or the word starts with a digit (a number such as
        // "3.5"), nothing is offered.
        if (s <= depth.Peek() || (word.Length > 0 && char.IsDigit(word[0]))) return empty;

        string? note = null;
        var all = new List<Item>();
        var dot = word.IndexOf('.');

        // A word with no dot gets the roots, plus the functions when the text is a formula. With a
        // dot, the part before the first dot picks a root, in any case. An unknown root adds
        // nothing.
        if (dot < 0) {
            foreach (var root in Roots) all.Add(new(root, root, RootDetail[root], "root"));
            if (formula)
                foreach (var f in Expr.FunctionNames)
                    all.Add(new(f + "(", f,
                        Expr.Signatures.TryGetValue(f, out var sig) ? sig : f + "(…)", "function"));
        } else {
            switch (word[..dot].ToLowerInvariant()) {
                // Only the element branch gives a note. It is returned only when nothing matched,
                // so it explains an empty list.
                case "el": note = Element(q, table, r, c, all); break;
                case "schedule": Schedule(q, word, all); break;
                case "filter": Filter(q, word, all); break;
                case "table": Table(q, table, word, all); break;
            }
        }

        // In a formula, besides the functions, only an insert made of letters, digits, '.' and '_'
        // is offered.
        if (formula)
            all = [.. all.Where(x => x.Kind == "function" ||
                x.Insert.All(ch => char.IsLetterOrDigit(ch) || ch is '.' or '_'))];
        // Every root branch offers the whole level under the typed prefix, and the narrowing
        // happens only here.
        var items = Filter(all, word);
        return new JsonObject {
            ["from"] = s, ["to"] = caret, ["word"] = word, ["formula"] = formula,
            ["note"] = items.Count == 0 ? note : null,
            ["items"] = new JsonArray([.. items.Take(Max).Select(x => (JsonNode)new JsonObject {
                ["insert"] = x.Insert, ["label"] = x.Label, ["detail"] = x.Detail, ["kind"] = x.Kind
            })])
        };

    }

    /// <summary>What of the items starts with the word, then what after the last dot holds the rest
    /// of the word, squashed; each insert once.</summary>
    static List<Item> Filter(List<Item> items, string word) {
        // Case-insensitive, so two inserts differing only in case are offered once, and the first
        // one in list order wins.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var offered = items.Where(x => x.Insert.StartsWith(word, StringComparison.OrdinalIgnoreCase)
            && seen.Add(x.Insert)).ToList();

        // After the last dot the rest of the word is also matched anywhere in a name, squashed, so
        // a name is found by a part of it.
        var b = word.LastIndexOf('.');
        // A word ending in '.' has an empty tail and adds nothing more. For "schedule.dr" the stem
        // is "schedule." and the tail is "dr" squashed.
        if (b >= 0 && b < word.Length - 1) {
            var stem = word[..(b + 1)];
            var tail = TagText.Squash(word[(b + 1)..]);
            offered.AddRange(items.Where(x => x.Insert.StartsWith(stem, StringComparison.OrdinalIgnoreCase)
                && TagText.Squash(x.Insert[stem.Length..]).Contains(tail, StringComparison.Ordinal)
                && seen.Add(x.Insert)));
        }

        // Prefix matches come first, then the squashed contains matches, and no insert appears
        // twice.
        return offered;
    }

    /// <summary>a name as one word: cut at '(' or '[', accents dropped and every break upper-casing
    /// the letter after it; null when nothing is left or a digit leads</summary>
    public static string Word(string s) {
        // A cut at position 0 is skipped, so a name that starts with '(' is kept whole.
        var cut = s.IndexOfAny(['(', '[']);
        if (cut > 0) s = s[..cut];
        var sb = new StringBuilder();
        var up = false;
        // FormD splits an accented letter into base plus mark, and the mark is then dropped. "Área
        // útil" becomes "AreaUtil".
        foreach (var ch in s.Normalize(NormalizationForm.FormD)) {
            if (char.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsLetterOrDigit(ch) || ch == '_') {
                // A break before the first kept character does not upper-case it, so " door" gives
                // "door".
                sb.Append(up && sb.Length > 0 ? char.ToUpperInvariant(ch) : ch);
                up = false;
            } else up = true;
        }
        // A result starting with a digit could not be typed as a word (see the check at the
        // caret), so null is returned.
        return sb.Length > 0 && !char.IsDigit(sb[0]) ? sb.ToString() : null;
    }

    /// <summary>The linked element's own fields, or a note why there are none.</summary>
    static string Element(IQueryContext q, Entity table, int r, int c, List<Item> items) {
        var grid = DraftingTables.Read(table);
        // The cell may lie outside a grid that has since shrunk. That case is checked before
        // LinkOf is asked.
        if (r >= grid.R || c >= grid.C || grid.LinkOf(r, c) is not { } id)
            return "The cell reads no element yet: link it first (Link elements…).";
        var self = q.Model.Get(id);
        if (self == null) return "The element the cell reads is gone.";
        foreach (var g in FieldCatalog.Available(q, self)["groups"] as JsonArray ?? [])
            foreach (var f in (g as JsonObject)?["fields"] as JsonArray ?? [])
                if (f is JsonObject field && (string)field["token"] is { Length: > 0 } token)
                    items.Add(new("el." + token, token, (string)field["value"] is { Length: > 0 } shown
                        ? shown : (string)((JsonObject)g)["label"], "field"));
        return null;
    }

    /// <summary>The project's schedules among the document tables. The grid behind one is read only
    /// once its name is written.</summary>
    static (IDocumentTables tables, List<DocTableChoice> all) Schedules(IQueryContext q) {
        // Falls back to ScheduleSourceTables when no IDocumentTables service is registered.
        var t = q.Services.Get<IDocumentTables>() ?? new ScheduleSourceTables();
        return (t, t.Choices(q).Where(x => x.Source.StartsWith("schedule:", StringComparison.Ordinal)).ToList());
    }

    /// <summary>what a name is offered under, or its id when another in the list would spell the
    /// same word</summary>
    static string Key(string label, string id, IEnumerable<string> others) {
        var w = Word(label);
        // The word is used only when exactly one label squashes to it, and that one is the label
        // itself. If two labels collide, both are offered by id so the reference stays
        // unambiguous.
        return w != null && others.Count(o => TagText.Squash(o) == TagText.Squash(w)) == 1 ? w : id;
    }

    static void Schedule(IQueryContext q, string word, List<Item> items) {
        var parts = word.Split('.');
        var (tables, all) = Schedules(q);
        var labels = all.Select(x => x.Label).ToList();

        // no schedule named yet: every schedule
        if (parts.Length <= 2) {
            foreach (var x in all)
                items.Add(new("schedule." + Key(x.Label, x.Source["schedule:".Length..], labels) + ".",
                    x.Label, "a schedule", "schedule"));
            return;
        }
        var key = parts[1];
        // A key matches either the id after "schedule:" or a label equal once squashed. Zero
        // matches or more than one gives nothing.
        var chosen = all.Where(x => x.Source == "schedule:" + key
            || TagText.Squash(x.Label) == TagText.Squash(key)).ToList();
        if (chosen.Count != 1) return;
        var t = tables.Table(q, chosen[0].Source);
        if (t == null) return;
        var head = "schedule." + key + ".";

        // a schedule named: its count, its total and aggregates, and its header cells
        if (parts.Length == 3) {
            // With Keys present, the count is the non-null keys, not every row.
            var rows = t.Keys != null ? t.Keys.Count(k => k != null) : t.Rows.Count;
            items.Add(new(head + "count", "count", rows.ToString(CultureInfo.InvariantCulture), "what"));
            items.Add(new(head + "total.", "total", "a column's total, as the schedule prints it", "what"));
            foreach (var a in ModelCells.Aggregates)
                items.Add(new(head + a + ".", a, "the " + a + " of a column", "what"));
            for (var i = 0; i < t.Columns.Count; i++)
                items.Add(new(head + DraftingTables.Address(0, i), DraftingTables.Address(0, i),
                    t.Columns[i], "cell"));
            return;
        }
        var what = parts[2].ToLowerInvariant();
        if (what != "total" && !ModelCells.Aggregates.Contains(what)) return;
        for (var i = 0; i < t.Columns.Count; i++) {
            var heading = t.Columns[i];
            var w = Word(heading);
            // The heading's word is used only if it normalises the same as the heading. Otherwise
            // the column's positional name is used, so the reference still resolves.
            var col = w != null && TableImport.Norm(w) == TableImport.Norm(heading)
                ? w : DraftingTables.ColName(i);
            items.Add(new(head + parts[2] + "." + col, col, heading, "column"));
        }
    }

    /// <summary>A view filter's count and aggregates, and the number fields an aggregate can read
    /// over the elements it takes.</summary>
    static void Filter(IQueryContext q, string word, List<Item> items) {
        var parts = word.Split('.');
        var all = ViewFilters.All(q.Model);
        var labels = all.Select(f => f.Name).ToList();

        if (parts.Length <= 2) {
            foreach (var f in all) items.Add(new("filter." + Key(f.Name, f.Id, labels) + ".",
                f.Name, "a view filter", "filter"));
            return;
        }
        var key = parts[1];
        // A filter is keyed the same way as a schedule: by id, or by a squashed name that is
        // unique.
        var chosen = all.Where(f => f.Id == key || TagText.Squash(f.Name) == TagText.Squash(key)).ToList();
        if (chosen.Count != 1) return;
        var h = "filter." + key + ".";
        var rule = ViewFilters.ToFilter(chosen[0].Rules, chosen[0].Any);

        if (parts.Length == 3) {
            // The count is evaluated now and shown as the detail, so this branch runs the filter.
            items.Add(new(h + "count", "count",
                ElementFilter.Elements(q, rule).Count.ToString(CultureInfo.InvariantCulture), "what"));
            foreach (var a in ModelCells.Aggregates)
                items.Add(new(h + a + ".", a, "the " + a + " of a field over its elements", "what"));
            return;
        }
        if (!ModelCells.Aggregates.Contains(parts[2].ToLowerInvariant())) return;

        // the measurements any element carries, then the number fields its elements offer
        foreach (var w in Numbers) items.Add(new(h + parts[2] + "." + w, w, "a number field", "field"));
        // Field tokens containing a space are skipped, because the formula-only rule would drop
        // them anyway.
        foreach (var g in FieldCatalog.Across(q, rule, Max, 1)["groups"] as JsonArray ?? [])
            foreach (var f in (g as JsonObject)?["fields"] as JsonArray ?? [])
                if (f is JsonObject field && (string)field["kind"] == "number"
                    && (string)field["token"] is { Length: > 0 } token && !token.Contains(' '))
                    items.Add(new(h + parts[2] + "." + token, token,
                        (string)((JsonObject)g)["label"], "field"));
    }

    static readonly string[] Numbers = ["Length", "Width", "Height", .. QuantityNames.Offered];

    /// <summary>Another table's cell, by the table's name and the cell's address.</summary>
    static void Table(IQueryContext q, Entity self, string word, List<Item> items) {
        var parts = word.Split('.');
        // The table being edited is left out, so a cell cannot be offered a reference to its own
        // table.
        var tables = TableScope.Tables(q.Model).Where(t => t.Id != self.Id && TableScope.IsName(t.Name))
            .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();

        if (parts.Length <= 2) {
            foreach (var t in tables)
                items.Add(new("table." + t.Name + ".", t.Name, "a table", "table"));
            return;
        }
        // The second part must equal a table's name, ignoring case. Squashed names are not tried
        // here.
        var one = tables.FirstOrDefault(t => string.Equals(t.Name, parts[1], StringComparison.OrdinalIgnoreCase));
        if (one == null) return;
        // every cell no merge covers, with what it shows
        var (g, v, _) = TableCommands.Evaluate(q, one, null, null);
        for (var r = 0; r < g.R; r++)
            for (var c = 0; c < g.C; c++)
                if (!g.Cells[r, c].Covered)
                    items.Add(new("table." + parts[1] + "." + DraftingTables.Address(r, c),
                        DraftingTables.Address(r, c), v.Shown(r, c), "cell"));
    }

    /// <summary>The editor's two calls, registered where every host reaches them.</summary>
    public static void Register(IModuleRegistry r) {
        r.Query("drafting.tableSuggest", (q, a) => {
            var self = TableCommands.Require(q.Model, (string)a["id"]);
            // A missing or unreadable cell falls back to A1 (0,0). The caret defaults to the end
            // of the text.
            var (rr, cc) = DraftingTables.Parse((string)a["cell"]) ?? (0, 0);
            var text = (string)a["text"] ?? "";
            var caret = (int)(Json.Number(a["caret"]) ?? text.Length);
            return For(q, self, rr, cc, text, caret);
        });

        // what a cell would show with a text, and the errors it would raise, evaluated on a copy
        // of the table without changing it
        r.Query("drafting.tableTry", (q, a) => {
            var self = TableCommands.Require(q.Model, (string)a["id"]);
            // Unlike the suggest call, trying a text requires a readable cell.
            if (DraftingTables.Parse((string)a["cell"]) is not var (rr, cc))
                throw new CommandException("Which cell?");
            var addr = DraftingTables.Address(rr, cc);
            var parent = self.Attrs["table"] as JsonObject;
            var set = new JsonObject {
                ["op"] = "set", ["cell"] = addr, ["text"] = (string)a["text"] ?? ""
            };
            // The edit is applied to the table attribute. Only the copy of the attributes gets the
            // result, and it is evaluated through self.With.
            var next = TableEdits.Apply(parent, [set], DraftingResources.Book(q.Model).TableStyles,
                null);
            var attrs = self.CloneAttrs();
            attrs["table"] = next;
            var (g, v, _) = TableCommands.Evaluate(q, self.With(attrs: attrs), null, null);
            // An address outside the evaluated grid shows an empty text.
            var shown = rr < g.R && cc < g.C ? v.Shown(rr, cc) : "";
            return new JsonObject {
                ["shown"] = shown,
                ["errors"] = new JsonArray((from e in v.Errors.Distinct()
                    where e.StartsWith(addr + ":", StringComparison.Ordinal)
                        || e.StartsWith(addr + " ", StringComparison.Ordinal)
                    select (JsonNode)e).ToArray())
            };
        });
    }
}
