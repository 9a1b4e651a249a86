using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Drawing;
using Zensaren.Model;
using Zensaren.Platform.Cde;

namespace Zensaren.Platform.Documents;

/// <summary>
/// The project's information — who the project is for — kept as the project Entity's
/// <c>attrs["info"]</c> and not in a document. All accessors are static, like those of
/// <see cref="Sheets"/>.
/// </summary>
public static class ProjectInfo
{
    /// <summary>The attributes key.</summary>
    public const string Key = "info";

    /// <summary>The key the user's own parameters are kept under.</summary>
    public const string CustomKey = "custom";

    /// <summary>The key each source's take is kept under.</summary>
    public const string SourceKey = "source";

    /// <summary>The project's name when none is given.</summary>
    public const string DefaultName = "Project";

    /// <summary>The project's information as an attributes object, empty when none given.</summary>
    public static JsonObject Of(IModelView m) => Spatial.Project(m)?.Attrs[Key] as JsonObject ?? [];

    /// <summary>The project's name — <c>null</c> when not given or it is still the default.</summary>
    public static string? Name(IModelView m)
    {
        // Trimmed before the default check, so a name of " Project " also counts as not given and
        // yields null.
        var name = Spatial.Project(m)?.Name?.Trim();
        return string.IsNullOrEmpty(name) || name == DefaultName ? null : name;
    }

    /// <summary>One field, by key, the name included.</summary>
    public static string? FieldValue(IModelView m, string key) =>
        key == "name" ? Name(m) : Get(m, key);

    /// <summary>Where each source's take is kept, by source.</summary>
    public static JsonObject Sources(IModelView m) => Of(m)[SourceKey] as JsonObject ?? [];

    /// <summary>Compare a source's take with the project's information: what would be filled,
    /// what differs, what is the same.</summary>
    public static SourceReport Compare(IModelView m, IReadOnlyDictionary<string, string?> fields,
        IReadOnlyDictionary<string, SourceValue>? extras = null)
    {
        var filled = new List<(string Key, string Value)>();
        var differs = new List<(string Key, string Zensaren, string Source)>();
        var same = new List<string>();
        // The name is checked first, then each standard field in `Grouped` order; user parameters
        // are never compared. The paired "" only fits the tuple deconstruction.
        foreach (var (key, _) in new[] { ("name", ""), }.Concat(Fields.Select(f => (f.Key, "")))) // the name too
        {
            // Absent, null and blank source values are skipped; they never count as filled,
            // differing or the same.
            if (!fields.TryGetValue(key, out var value) || value?.Trim() is not { Length: > 0 } v) continue;
            var cur = FieldValue(m, key);
            // A current value that is blank or still the default name counts as unset, so the
            // source's value is reported as filling it. Values are compared case-sensitively after
            // trimming.
            if (cur is null) filled.Add((key, v));
            else if (cur == v) same.Add(key);
            else differs.Add((key, cur, v));
        }
        return new SourceReport(filled, differs, same, extras ?? new Dictionary<string, SourceValue>());
    }

    /// <summary>
    /// Take a source's fields into the project's information and keep the source's other
    /// fields under the source's own entry. <paramref name="source"/> is the source the take
    /// is kept under.
    /// </summary>
    public static void Take(IEdit edit, string source,
        IReadOnlyDictionary<string, string?> fields, IReadOnlyDictionary<string, SourceValue> extras)
    {
        var project = Spatial.Project(edit.Model)
            ?? throw new CommandException("The model has no project.");
        var attrs = project.CloneAttrs();
        // The info object is deep-cloned so edits below never touch the JSON the current project
        // still holds; anything that is not an object there is dropped and started fresh.
        var info = attrs[Key] as JsonObject is { } o ? o.DeepClone() as JsonObject ?? [] : [];
        foreach (var (key, _) in Fields)
            if (fields.TryGetValue(key, out var value) && value?.Trim() is { Length: > 0 } v)
                info[key] = v;                                      // a value given replaces the field's
        if (extras != null) // the source's other fields, kept under its own entry
        {
            var sources = info[SourceKey] as JsonObject ?? [];
            // An empty `extras` clears this source's entry, while a null `extras` leaves every
            // source's entry as it was.
            if (extras.Count == 0) sources.Remove(source);
            else
            {
                var keep = new JsonObject();
                // Ordinal key order makes the stored entry the same whatever order the source
                // listed its fields in, so an unchanged take compares equal in the check below.
                foreach (var (key, sv) in extras.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                {
                    var e = new JsonObject();
                    if (sv.Label is not null) e["label"] = sv.Label;
                    e["value"] = sv.Value;
                    keep[key] = e;
                }
                sources[source] = keep;
            }
            // An emptied sources object is removed rather than kept as `{}`, and likewise the
            // whole info object below, so a project with nothing set keeps no `info` key.
            if (sources.Count > 0) info[SourceKey] = sources; else info.Remove(SourceKey);
        }
        if (info.Count > 0) attrs[Key] = info; else attrs.Remove(Key);
        var name = fields.TryGetValue("name", out var n) && n?.Trim() is { Length: > 0 } nm ? nm : null;
        // With a null name, `With` is handed no new name; a source that gives no name never clears
        // the project's.
        var p = project.With(name: name, attrs: attrs);
        // The edit is only recorded when the name or the info object actually changes; taking a
        // source that adds nothing leaves the model's history untouched. `&&` binds before `||`,
        // so a changed name alone is enough.
        if (name != null && name != project.Name || !JsonNode.DeepEquals(attrs[Key], project.Attrs[Key]))
            edit.Replace(p);
    }

    /// <summary>One field — the standard ones and the user's own alike.</summary>
    public static string? Get(IModelView m, string key) =>
        Of(m)[key] is JsonValue v && v.TryGetValue<string>(out var s) && s.Trim().Length > 0
            ? s.Trim() : null;

    /// <summary>A title-block field: the board's own value wins, the project's information
    /// fills in for what the board did not set.</summary>
    public static string? TitleField(IModelView m, Entity sheet, string key)
    {
        var own = CdeCheckContext.Field(sheet, key);
        // The board's own value wins even when it is empty text; only a null falls back. A key
        // missing from `TitleBlockFallback` gets no fallback at all.
        return own ?? (TitleBlockFallback.TryGetValue(key, out var f) ? Get(m, f) : null);
    }

    /// <summary>Set fields' values: a field given is set to its (trimmed) value or, when blank,
    /// cleared; a key not given is left as it is. A blank name sets the default name.</summary>
    public static void Set(IEdit ctx, JsonObject a)
    {
        var project = Spatial.Project(ctx.Model)
            ?? throw new CommandException("The model has no project.");
        var attrs = project.CloneAttrs();
        var info = attrs[Key] as JsonObject is { } o ? o.DeepClone() as JsonObject ?? [] : [];
        foreach (var (key, _) in Fields)
        {
            if (!a.ContainsKey(key)) continue;
            // The cast to string throws if the given value is a JSON number or bool; only a string
            // or null is accepted.
            if (((string?)a[key])?.Trim() is { Length: > 0 } v) info[key] = v; else info.Remove(key);
        }
        if (info.Count > 0) attrs[Key] = info; else attrs.Remove(Key);
        var name = a.ContainsKey("name")
            ? ((string?)a["name"])?.Trim() is { Length: > 0 } nm ? nm : DefaultName
            : (string?)null;
        ctx.Replace(project.With(name: name, attrs: attrs));
    }

    /// <summary>The user's own parameters, in their order.</summary>
    public static List<Custom> Customs(IModelView m) =>
        Of(m)[CustomKey] is JsonArray arr
            ? arr.OfType<JsonObject>().Select(o =>
            {
                // Entries with no key are dropped. Every other part falls back: label to the key,
                // an unknown type to "text", group to "other", an empty value to null.
                if ((string?)o["key"] is not { Length: > 0 } k) return null;
                var label = (string?)o["label"];
                var type = (string?)o["type"];
                var group = (string?)o["group"];
                var value = (string?)o["value"];
                return new Custom(k, label is { Length: > 0 } ? label : k,
                    type is not null && CustomTypes.Contains(type) ? type : "text",
                    group is { Length: > 0 } ? group : "other",
                    value is { Length: > 0 } ? value : null) { Book = DraftingResources.Book(m) };
            }).OfType<Custom>().ToList()
            : [];

    /// <summary>A key that is not taken: a letter first, the rest letters, digits and "_",
    /// 40 at most. Returns the trimmed key.</summary>
    public static string CheckKey(IModelView m, string key, string? except = null)
    {
        var k = key?.Trim() ?? "";
        // The check is case-sensitive for ASCII letters only. For example "a1_b" passes, while
        // "1ab", "a-b" and a 41-character key fail.
        if (!Regex.IsMatch(k, @"^[A-Za-z][A-Za-z0-9_]{0,39}$"))
            throw new CommandException("A parameter's key starts with a letter and has only letters, " +
                "digits and _ (40 at most).");
        // Keys are compared ignoring case, so "Client" clashes with the standard "client" field.
        if (k.Equals("name", StringComparison.OrdinalIgnoreCase)
            || Fields.Any(f => f.Key.Equals(k, StringComparison.OrdinalIgnoreCase)))
            throw new CommandException($"„{k}” is a field of the project's information already.");
        // `except` lets a parameter keep its own key, or change only its casing, when it is
        // renamed.
        if (Customs(m).Any(c => c.Key.Equals(k, StringComparison.OrdinalIgnoreCase)
            && !c.Key.Equals(except, StringComparison.OrdinalIgnoreCase)))
            throw new CommandException($"The project has a parameter „{k}” already.");
        return k;
    }

    /// <summary>A parameter's value, by its type: a number is normalized (a decimal comma
    /// passes, written back invariant), a date is YYYY-MM-DD (the dotted format too) — both
    /// stored invariant.</summary>
    public static string? CheckValue(string type, string? value)
    {
        var v = value?.Trim();
        if (string.IsNullOrEmpty(v)) return null;
        var inv = CultureInfo.InvariantCulture;
        if (type == "number")
        {
            // The comma is swapped for a dot before parsing, so "1,5" becomes 1.5. The text
            // "1.000,5" does not parse. "R" writes a form that round-trips, for example "1.5".
            if (!double.TryParse(v.Replace(',', '.'), NumberStyles.Float, inv, out var d) || !double.IsFinite(d))
                throw new CommandException($"„{v}” is not a number.");
            // NaN and infinities are refused above, so a stored number always parses back with the
            // invariant culture.
            return d.ToString("R", inv);
        }
        if (type == "date")
        {
            var frameworks = new[] { "yyyy-MM-dd", "dd.MM.yyyy", "d.M.yyyy" }; // invariant + the user's
            // The dotted forms also take "01.02.2024" and "1.2.2024"; whatever form came in, the
            // stored value is always the ISO form.
            if (DateTime.TryParseExact(v, frameworks, inv, DateTimeStyles.None, out var d))
                return d.ToString("yyyy-MM-dd", inv);
            throw new CommandException($"„{v}” is not a date (YYYY-MM-DD or DD.MM.YYYY).");
        }
        return v;
    }

    public static void WriteCustoms(IEdit ctx, List<Custom> list)
    {
        var project = Spatial.Project(ctx.Model)
            ?? throw new CommandException("The model has no project.");
        var attrs = project.CloneAttrs();
        var info = attrs[Key] as JsonObject is { } o ? o.DeepClone() as JsonObject ?? [] : [];
        // The whole list is rewritten, so the stored order follows the list's order.
        if (list.Count > 0) info[CustomKey] = new JsonArray(list.Select(c => c.ToJson()).ToArray());
        else info.Remove(CustomKey);
        if (info.Count > 0) attrs[Key] = info; else attrs.Remove(Key);
        ctx.Replace(project.With(attrs: attrs));
    }

    /// <summary>Add or change one parameter; a key not given is left as it is (label keeps the
    /// key, type text, group "other", value blank).</summary>
    public static void SetCustom(ICommandContext ctx, JsonObject a)
    {
        var list = Customs(ctx.Model);
        // A key that is missing or null is refused. A blank key goes on to `CheckKey`, which
        // refuses it when the parameter is new.
        if (((string?)a["key"])?.Trim() is not { } key) throw new CommandException("Which parameter?");
        var i = list.FindIndex(c => c.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        // A new parameter's key is validated here; an existing one is found ignoring case and
        // keeps its stored casing.
        var cur = i >= 0 ? list[i] : new Custom(CheckKey(ctx.Model, key), key, "text", "other", null);
        var k = a.ContainsKey("newKey") ? CheckKey(ctx.Model, (string?)a["newKey"], cur.Key) : cur.Key;
        var type = a.ContainsKey("type")
            ? ((string?)a["type"]) is { } t && CustomTypes.Contains(t)
                ? t : throw new CommandException("A parameter is " + string.Join(", ", CustomTypes) + ".")
            : cur.Type;
        // The kept value is run through the check again under the possibly new type. For example,
        // switching "abc" from text to number throws, and a date stays in ISO form.
        var value = a.ContainsKey("value") ? CheckValue(type, (string?)a["value"]) : CheckValue(type, cur.Value);
        var c = new Custom(k,
            a.ContainsKey("label")
                ? ((string?)a["label"])?.Trim() is { Length: > 0 } l ? l : k
                : cur.Label == cur.Key ? k : cur.Label,
            type,
            a.ContainsKey("group")
                ? ((string?)a["group"])?.Trim() is { Length: > 0 } g ? g : "other"
                : cur.Group,
            value);
        if (i >= 0) list[i] = c; else list.Add(c);
        WriteCustoms(ctx, list);
    }

    /// <summary>Drop one parameter — the values that were entered go with it.</summary>
    public static void RemoveCustom(ICommandContext ctx, string key)
    {
        var list = Customs(ctx.Model);
        if (list.RemoveAll(c => c.Key.Equals(key, StringComparison.OrdinalIgnoreCase)) == 0)
            throw new CommandException("The project has no such parameter.");
        WriteCustoms(ctx, list);
    }

    /// <summary>A field's displayed value — one of project.info's, a custom's one's — null
    /// when it is blank or absent; what the sheet-note runs and the title block print.</summary>
    public static string? Value(IModelView m, string key)
    {
        // Standard keys are matched exactly, while custom keys are matched ignoring case.
        if (!Fields.Any(f => f.Key == key))
            return Customs(m).FirstOrDefault(c => c.Key.Equals(key, StringComparison.OrdinalIgnoreCase))?.Printed;
        return Get(m, key);
    }

    /// <summary>Fields grouped for the forms, with each one's group.</summary>
    public static readonly (string Key, string Label, string Group)[] Grouped =
    [
        ("number", "Project number", "project"),
        ("phase", "Phase", "project"),
        ("phaseName", "Phase name", "project"),
        ("contract", "Contract number", "project"),
        ("client", "Client", "client"),
        ("clientAddress", "Client's address", "client"),
        ("address", "Site address", "site"),
        ("cadastral", "Cadastral number", "site"),
        ("landBook", "Land book", "site"),
        ("permit", "Building permit number", "site"),
        ("permitDate", "Building permit date", "site"),
        ("designer", "Designer", "designer"),
        ("designerAddress", "Designer's address", "designer"),
        ("designerRegistration", "Registration number", "designer"),
        ("designerPhone", "Phone", "designer"),
        ("designerEmail", "E-mail", "designer"),
        ("projectManager", "Project manager", "people"),
        ("chiefArchitect", "Chief architect", "people"),
        ("structuralEngineer", "Structural engineer", "people"),
        ("mepEngineer", "MEP engineer", "people"),
        ("author", "Drawn by", "people"),
        ("checkedBy", "Checked by", "people"),
        ("approvedBy", "Approved by", "people"),
    ];

    /// <summary>The fields of project.info by key — from <see cref="Grouped"/>.</summary>
    public static readonly (string Key, string Label)[] Fields =
        Grouped.Select(f => (f.Key, f.Label)).ToArray();

    /// <summary>The forms' groups.</summary>
    public static readonly (string Key, string Label)[] Groups =
    [
        ("project", "Project"),
        ("client", "Client"),
        ("site", "Site and permit"),
        ("designer", "Designer"),
        ("people", "People"),
        ("other", "Other"),
    ];

    /// <summary>A user parameter's types.</summary>
    public static readonly string[] CustomTypes = ["text", "number", "date"];

    /// <summary>The project phases offered.</summary>
    public static readonly string[] Phases = ["SF", "DALI", "PUZ", "PUD", "DTAC", "DTOE", "PT", "DE", "PTh"];

    /// <summary>
    /// Maps a title-block key to an info field; the title block's "drawnBy" reads the info's
    /// "author".
    /// </summary>
    private static readonly Dictionary<string, string> TitleBlockFallback = new()
    {
        ["drawnBy"] = "author",
        ["checkedBy"] = "checkedBy",
        ["phase"] = "phase",
    };

    /// <summary>The comparison of a source's take with the project's information: filled
    /// blanks, the differing fields, matches, the source's other fields.</summary>
    public sealed record SourceReport(IReadOnlyList<(string Key, string Value)> Filled,
        IReadOnlyList<(string Key, string Zensaren, string Source)> Differs,
        IReadOnlyList<string> Same, IReadOnlyDictionary<string, SourceValue> Kept)
    {
        public JsonObject ToJson(string source) => new()
        {
            [SourceKey] = source,
            ["filled"] = new JsonArray(Filled.Select(f => (JsonNode)new JsonObject
            {
                ["key"] = f.Key, ["value"] = f.Value,
            }).ToArray()),
            ["differs"] = new JsonArray(Differs.Select(d => (JsonNode)new JsonObject
            {
                // The source's value sits under a key named after the source itself. A source
                // called "key" or "zensaren" would therefore overwrite one of the other entries.
                ["key"] = d.Key, ["zensaren"] = d.Zensaren, [source] = d.Source,
            }).ToArray()),
            ["same"] = new JsonArray(Same.Select(k => (JsonNode)k).ToArray()),
            ["kept"] = new JsonArray(Kept.Select(kv => (JsonNode)new JsonObject
            {
                ["id"] = kv.Key,
                ["label"] = kv.Value.Label,        // null when the source gave none
                ["value"] = kv.Value.Value,
            }).ToArray()),
        };
    }

    /// <summary>One of the user's own project parameters.</summary>
    public sealed record Custom(string Key, string Label, string Type, string Group, string? Value)
    {
        public JsonObject ToJson()
        {
            var o = new JsonObject { ["key"] = Key, ["label"] = Label, ["type"] = Type, ["group"] = Group };
            if (Value != null) o["value"] = Value;
            return o;
        }
        public StyleBook? Book { get; init; }
        /// <summary>
        /// Only a date stored in ISO form is formatted by the style book; anything else prints as
        /// stored.
        /// </summary>
        public string? Printed => Type == "date" && Value is { } v
            && DateTime.TryParseExact(v, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d)
            ? DrawingDates.Format(Book, d) : Value;
    }

    /// <summary>The platform's commands.</summary>
    public static void Register(IModuleRegistry r)
    {
        r.Command("project.setInfo", "Project information",
            (ctx, a) => { Set(ctx, a); return null; });
        r.Command("project.setParameter", "Project parameter",
            (ctx, a) => { SetCustom(ctx, a); return null; });
        r.Command("project.removeParameter", "Remove project parameter",
            (ctx, a) => { RemoveCustom(ctx, (string?)a["key"]!); return null; });

        r.Query("project.info", (q, _) => ToJson(q));
    }

    /// <summary>The context's project information for the grid and the search.</summary>
    public static JsonObject ToJson(IQueryContext q)
    {
        var info = Of(q.Model);
        var o = new JsonObject { ["name"] = Sheets.ProjectName(q) };
        foreach (var (key, _) in Fields)                 // absence of a value is absence, not ""
            o[key] = info[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        o["fields"] = new JsonArray(Grouped.Select(f => (JsonNode)new JsonObject
        {
            ["key"] = f.Key, ["label"] = f.Label, ["group"] = f.Group,
        }).ToArray());
        o["groups"] = new JsonArray(Groups.Select(g => (JsonNode)new JsonObject
        {
            ["key"] = g.Key, ["label"] = g.Label,
        }).ToArray());
        o[CustomKey] = new JsonArray(Customs(q.Model).Select(c => c.ToJson()).ToArray());
        o[SourceKey] = Sources(q.Model).DeepClone();
        o["phases"] = new JsonArray(Phases.Select(p => (JsonNode)p).ToArray());
        o["projectId"] = Spatial.Project(q.Model)?.Id;
        // Read straight from the project's raw attributes; the result is an empty array when there
        // is no project or no "params" entry.
        o["params"] = Spatial.Project(q.Model)?.Attrs["params"]?.DeepClone() ?? new JsonArray();
        return o;
    }
}
