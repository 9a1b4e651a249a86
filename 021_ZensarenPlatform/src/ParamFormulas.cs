using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform.Documents;

namespace Zensaren.Platform;

/// <summary>
/// <b>Parameter formulas</b>: a parameter whose value is a formula, kept next to the
/// fixed values rather than instead of them. It is evaluated when it is read, from the
/// element's <i>other</i> parameters – its own, its type's, and its sets' – so one
/// parameter's value can be built from the rest, in the same place. The expression
/// language is <see cref="Expr"/>, the one every surface shares.
/// </summary>
public static class ParamFormulas
{
    public const string Key = "formula";

    private const int MaxDepth = 16;

    // The parameters being evaluated on this thread: one that is reached again reads
    // itself in a loop, and a chain longer than the limit stops there.
    [ThreadStatic]
    private static HashSet<string>? _busy;

    /// <summary>Whether a parameter value – the JSON object – holds a formula.</summary>
    public static bool IsFormula(JsonObject p) => !string.IsNullOrEmpty((string?)p[Key]);

    /// <summary>
    /// A formula that builds a text: it holds one or more <b>fields</b>, plain text in
    /// braces, e.g. "D{mark} - {count} pcs". An expression instead has no braces, so it
    /// still computes a number.
    /// </summary>
    public static bool IsTemplate(string formula) => formula.Contains('{');

    /// <summary>
    /// Whether a formula is runnable: an expression in its own language, whatever it
    /// computes – a number, or text with a <c>cat()</c> or an <c>if()</c>. A formula that
    /// cannot be evaluated at all is reported here, where the writer made it, and not
    /// collapsed into an evaluation error read back later elsewhere.
    /// </summary>
    public static string Check(string formula)
    {
        var f = formula.Trim();
        if (f.Length == 0) throw new CommandException("A formula cannot be empty.");
        if (f.Length > 2000) throw new CommandException($"A formula is at most {2000} characters.");
        // A field is written at a place that has no value yet: the same braces would
        // read as a call to a function that does not exist, and say nothing here.
        if (IsTemplate(f))
        {
            var depth = 0;
            foreach (var c in f)
            {
                // Depth counts open braces: a nested "{" takes it to 2 and a "}" before any "{"
                // takes it to -1, and either fails at once. For example, "{a}{b}" passes, while
                // "{{a}}" and "}a{" are refused.
                depth += c == '{' ? 1 : c == '}' ? -1 : 0;
                if (depth is < 0 or > 1)
                    throw new CommandException("A field's braces do not match: {field}.");
            }
            if (depth != 0) throw new CommandException("A field's brace is not closed: {field}.");

            // Fields are read where the formula is written, with nothing known about
            // any element yet: a name that is not written is judged here by probing
            // with a value, and the rest are read again when the value is.
            var errors = new List<string>();
            // Every field is probed with the number 1.0, so only names and syntax are judged here.
            // A field that is valid but would hold text on a real element is not caught until it
            // is evaluated.
            LiveText.Formulas(f, _ => XValue.Of(1.0), errors);
            if (errors.Count > 0) throw new CommandException(errors[0]);
            return f;
        }
        // An expression is probed the same way, with every name read as 1.0. A division by a field
        // therefore passes here even when the field is 0 on some element.
        var err = Expr.TryEvalValue(f, _ => XValue.Of(1.0)).problem;
        if (err is not null) throw new CommandException(err);
        return f;
    }

    /// <summary>
    /// One parameter's value, the type's, or the sets' – the first set that holds it,
    /// otherwise any set at all, then the element's and the type's recorded values. The
    /// one place a raw value is read: a plain set field and a formula both go through it,
    /// so a formula names what the table shows.
    /// <para>
    /// A set named by a prefix is looked in first: "Zensaren_Parameters.height" is the
    /// height of the Zensaren_Parameters set, and a row that names no set counts as
    /// that set.
    /// </para>
    /// </summary>
    public static XValue? Read(IModelView m, Entity e, Entity? type, Func<string, double?>? more, string name)
    {
        var qualified = ParamScopes.Split(m, e, name);
        if (qualified is not null)
        {
            var (element, field) = qualified.Value;
            // A prefix that names a scope this element is not bound to yields no value. The lookup
            // does not fall back to the unqualified name.
            if (element is null) return null;
            // A formula naming the project reads the project's own values first, then
            // its fields like any other element's.
            if (element.Class == "IfcProject" && ParamScopes.ProjectFormulaValue(m, field) is { } queried)
                return queried;
            // A project has no type, so its fields are read with a null type. Any other scoped
            // element reads its own type, and it reads no quantities, because more is null.
            return Read(m, element, element.Class != "IfcProject" ? m.RelatingOf(element.Id, "IfcRelDefinesByType") : null, null, field);
        }
        // An alias only counts when it resolves to a number or a non-empty text. An empty text
        // falls through to the ordinary lookup below.
        if (FieldAliases.TryResolve(m, name, s => Read(m, e, type, more, s), v =>
            v is { Number: not null } or { Text: { Length: > 0 } }, out var alias))
            return alias;
        var dot = name.LastIndexOf('.');
        // The set is the part before the last dot and the key the part after it. For
        // "Zensaren_Parameters.height" that gives set "zensaren_parameters"-style squashed text and
        // key "height"; a leading dot (dot == 0) gives a key but no set.
        var key = TagText.Squash(dot >= 0 ? name[(dot + 1)..] : name);
        var set = dot > 0 ? TagText.Squash(name[..dot]) : null;

        // The element's own parameter first, then its type's: each set's fixed and
        // formula values alike. A field names a set even when the formula does, and
        // an element and its type may hold a parameter of the same name, which the
        // element wins.
        foreach (var holder in new[] { e, type })
        {
            if (holder?.Attrs["params"] is not JsonArray all) continue;
            var rows = all.OfType<JsonObject>().Where(y => TagText.Squash((string?)y["name"] ?? "") == key).ToList();
            // With a set named, a row whose set matches wins. Failing that, a row with no set
            // wins, since such a row counts as Zensaren_Parameters. With no set named, the first
            // row of the name wins whatever its set.
            var hit = set is not null
                ? rows.FirstOrDefault(y => TagText.Squash(Params.SetOf(y) ?? "Zensaren_Parameters") == set)
                  ?? rows.FirstOrDefault(y => Params.SetOf(y) is null)
                : rows.FirstOrDefault();
            if (hit is null) continue;
            // A formula row is evaluated through EvaluateValue, so a loop is caught there. Its
            // error is dropped here, and the reader sees only a null value.
            if (IsFormula(hit)) return EvaluateValue(m, e, type, hit, more).value;
            if (hit["value"] is JsonValue jv)
            {
                // Bool is tried before number so that true and false stay truth values. Text goes
                // through XValue.Read rather than XValue.Of.
                if (jv.TryGetValue<bool>(out var b)) return XValue.Of(b);
                if (Json.Number(jv) is { } n) return XValue.Of(n);
                if (jv.TryGetValue<string>(out var t)) return XValue.Read(t);
            }
        }
        if (DerivedFields.FindNamed(m, e, name) is { } derived) return derived.AsValue;
        // An imported table keeps the value it is found under; several tables may hold a
        // field of one name, so a name qualified by a table's name is read in that table.
        if (name.Contains('.'))
        {
            var native = TagText.ImportedNode(e, name) ?? (type is null ? null : TagText.ImportedNode(type, name));
            if (native is not null) return Imported(native);
        }
        // Whatever fixed value the element records under the name: a set whose rows
        // no longer hold their identifier, or a table this scheme does not import.
        foreach (var holder in new[] { e, type })
        {
            var value = holder?.Attrs
                .FirstOrDefault(kv => TagText.Squash(kv.Key) == key).Value as JsonValue;
            // Only numeric attributes are taken at this step; text attributes wait until after the
            // quantities below, so a quantity of the same name wins over a recorded text.
            if (value is not null && Json.Number(value) is { } stored) return XValue.Of(stored);
        }
        // The full name is tried first, then the bare key. A set-qualified quantity such as
        // "Qto_X.Area" is therefore found before a plain "Area" from another set.
        if ((more?.Invoke(name) ?? more?.Invoke(key)) is { } placed) return XValue.Of(placed);
        foreach (var holder in new[] { e, type })
        {
            // A recorded text value and a constant are the same field: a parameter named
            // for the one reads the other, as the drawings already hold them.
            if (holder?.Attrs.FirstOrDefault(kv => TagText.Squash(kv.Key) == key).Value is JsonValue { } tv
                && tv.TryGetValue<string>(out var text))
                return XValue.Read(text);
        }
        // These built-in names are reached only when no parameter, attribute or quantity of the
        // same name exists, so a parameter called "name" hides the element's name.
        switch (key)
        {
            case "name": return XValue.Of(e.Name);
            case "mark": return XValue.Read(TagText.Mark(m, e));
            case "typemark": return XValue.Of(MarkRules.TypeMark(m, type) ?? "");
            case "type":
            {
                return XValue.Of(
                    (type?.Name ?? e.Name)
                    ?? e.Name);
            }
            case "class":
            {
                var cls = e.Class;
                // For example, "IfcWall" gives "Wall"; a class without the prefix is returned as
                // it stands.
                return XValue.Of(cls.StartsWith("Ifc", System.StringComparison.Ordinal) ? cls[3..] : cls);
            }
        }
        if ((TagText.ImportedNode(e, name) ?? (type is null ? null : TagText.ImportedNode(type, name))) is { } importedNode)
            return Imported(importedNode);
        // Fields built by a mark scheme are read likewise, table by table.
        if (DerivedFields.Value(m, e, name) is { } built) return XValue.Read(built);
        // What the project records among its own custom fields.
        if (ParamScopes.Globals(m).Any(c => TagText.Squash(c.Key) == key))
            return ParamScopes.ProjectFormulaValue(m, name);
        return null;
    }

    /// <summary>A table row's recorded value in either of its lossless forms.</summary>
    private static XValue Imported(JsonNode v)
    {
        // A table's value is the value's record when it had a type, a bare value
        // otherwise; a formula reads the value.
        if (v is JsonObject cell && cell["value"] is JsonValue inner) v = inner;
        // Bool is checked before string, and a number is checked only after both fail. A value
        // that is none of these is returned as the imported text.
        if (v is JsonValue jv && jv.TryGetValue<bool>(out var b)) return XValue.Of(b);
        if (v is JsonValue jt && jt.TryGetValue<string>(out var t)) return XValue.Read(t);
        return Json.Number(v) is { } n ? XValue.Of(n) : XValue.Of(TagText.ImportedText(v));
    }

    /// <summary>
    /// The value <paramref name="p"/> computes on <paramref name="e"/>: a fixed value as
    /// it stands, a formula evaluated – its own parameters, its type's, and its sets' –
    /// with <paramref name="more"/> for what is not a parameter, such as a quantity.
    /// </summary>
    public static (double? value, string? error) Evaluate(IModelView m, Entity e, Entity? type, JsonObject p, Func<string, double?>? more = null, int depth = 0)
    {
        var (v, error) = EvaluateValue(m, e, type, p, more);
        // A failed evaluation and a text result both give a null number. Only the text case builds
        // its own message, and it drops whatever the evaluation reported.
        if (v is not { } x) return (null, error);
        return x.Number is { } n ? (n, null) : (null, $"„{x.Text}” is a text, not a number.");
    }

    /// <summary>
    /// A parameter's value kept as it came out: a text stays a text and a number a
    /// number, so the caller decides which kind it needs.
    /// </summary>
    public static (XValue? value, string? error) EvaluateValue(IModelView m, Entity e, Entity? type, JsonObject p,
        Func<string, double?>? more = null)
    {
        var f = (string?)p[Key] ?? "";
        // The key joins the element id, the parameter's set and its squashed name with a unit
        // separator, so two sets holding a parameter of one name on one element are told apart,
        // and a name containing a dot cannot collide with a set boundary.
        var key = $"{e.Id}\u001F{Params.SetOf(p)}\u001F{TagText.Squash((string?)p["name"] ?? "")}";
        // [ThreadStatic] fields start null on every thread, so each thread builds its own set on
        // first use.
        _busy ??= new HashSet<string>();
        // A set is a HashSet, so at most MaxDepth parameters can be open at once; the sixteenth
        // nested read is refused with the same message as a true loop, even when no parameter
        // repeats. Reaching the limit or meeting a parameter already on the chain both return
        // before the try, so the finally never removes a key this call did not add.
        if (_busy.Count >= MaxDepth || !_busy.Add(key))
            return (null, $"„{(string?)p["name"]}” reads itself, through other formulas.");
        try
        {
            // A template always yields text and reports no error, because Fill's result is wrapped
            // as is. Only an expression can return an evaluation error from here.
            return IsTemplate(f)
                ? (XValue.Of(TagText.Fill(f, m, e, units: DraftingResources.Book(m).Units, more: more)), null)
                : Expr.TryEvalValue(f, n => Read(m, e, type, more, n));
        }
        finally { _busy.Remove(key); }
    }

    /// <summary>The element's quantities by name, for a formula to use like a parameter.</summary>
    public static Func<string, double?>? Quantities(IQueryContext q, string id)
    {
        Dictionary<string, double>? map = null;
        return name =>
        {
            // The quantities are loaded on the first call and kept for the life of the returned
            // function. A second call on the same function never sees newer quantities.
            if (map is null)
            {
                map = new Dictionary<string, double>();
                // Held under the name it is read by and a set-qualified name, so a formula
                // can tell groups of one name apart.
                foreach (var set in q.Quantities(id))
                    foreach (var qty in set.Quantities)
                    {
                        // TryAdd keeps the first value met. Where two sets hold a quantity of one
                        // name, the bare name reads the earlier set, and the set-qualified name
                        // tells them apart.
                        map.TryAdd(TagText.Squash(qty.Name), qty.Value);
                        map.TryAdd(TagText.Squash(set.Name + "." + qty.Name), qty.Value);
                    }
            }
            return map.TryGetValue(TagText.Squash(name), out var v) ? v
                : QuantityNames.Resolve(name, k => map.TryGetValue(k, out var f) ? f : null) is { } r ? r.Value : null;
        };
    }

    /// <summary>
    /// A parameter object with its formula replaced by the value it read — what the
    /// web page shows in a cell, and saving writes back as a fixed value. A text value
    /// stays text rather than being forced into a number.
    /// </summary>
    public static JsonObject ResolvedOne(IModelView m, Entity e, Entity? type, JsonObject p,
        Func<string, double?>? more = null)
    {
        var r = (JsonObject)p.DeepClone();
        var (v, _) = EvaluateValue(m, e, type, p, more);
        // A bool kind stores the value's truth and a text or choice kind its text. Any other kind
        // keeps a number rounded to 9 places, or null when the value is text, and the evaluation
        // error is discarded.
        r["value"] = v is not { } x ? null
                     : (string?)p["kind"] is "text" or "choice" ? x.AsText
                     : (string?)p["kind"] is "bool" ? x.Truth
                     : x.Number is { } n ? Math.Round(n, 9) : null;
        return r;
    }

    /// <summary>
    /// An element's parameters with their formulas replaced by the values they read —
    /// what the web page shows and the reports export. An expression reads the
    /// element's own, its type's, and its sets' parameters, and the quantities, so one
    /// parameter can be built from another; a template reads the values everywhere a
    /// field is written.
    /// </summary>
    public static List<JsonObject> Resolved(IModelView m, Entity e, Entity? type, Func<string, double?>? more = null)
    {
        if (e?.Attrs["params"] is not JsonArray all) return new List<JsonObject>();
        return all.OfType<JsonObject>()
            .Select(p => IsFormula(p) ? ResolvedOne(m, e, type, p, more) : p)
            .ToList();
    }

    /// <summary>'text' if <paramref name="formula"/> computes a text on <paramref name="e"/>, otherwise 'number'.</summary>
    public static string KindOf(IModelView m, Entity e, string formula)
    {
        if (IsTemplate(formula)) return "text";
        var type = m.RelatingOf(e.Id, "IfcRelDefinesByType");
        var (v, _) = Expr.TryEvalValue(formula, n => Read(m, e, type, null, n));
        // A text that parses as a number, such as "12", still counts as a number. The check is
        // made with no quantities, so a formula that reads only quantities is judged on null
        // fields.
        return v is { IsText: true, IsNumericText: false } ? "text" : "number";
    }

    private static JsonObject Result(XValue? value, string? error, string? kind = null)
    {
        var result = new JsonObject
        {
            // A text stays text: "000" is not the number 0.
            ["value"] = value is { } v
                ? (kind is "text" or "choice" ? v.AsText : v.Number is { } n ? Math.Round(n, 9) : v.AsText)
                : null,
            ["error"] = error,
        };
        result["text"] = value is not { } w ? null
            : w.Number is { } d && !w.IsText ? d.ToString("0.###", CultureInfo.InvariantCulture) : w.AsText;
        return result;
    }

    // ---------------- API ----------------

    public static void Register(IModuleRegistry r)
    {
        // Every formula's value on this element: the value a parameter shows, and a
        // formula column, both come from here.
        r.Query("params.evaluate", (q, a) =>
        {
            var e = q.Model.Get((string?)a["id"] ?? "") ?? throw new CommandException("Which element?");
            var type = q.Model.RelatingOf(e.Id, "IfcRelDefinesByType");
            // A formula reads the element's quantities too, like its parameters.
            var more = Quantities(q, e.Id);
            var list = new JsonArray();
            foreach (var p in (e.Attrs["params"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Where(p => IsFormula((JsonObject)p)))
            {
                var (value, error) = EvaluateValue(q.Model, e, type, p, more);
                var kind = (string?)p["kind"];
                // A text result on a parameter that is not of a text kind is reported as an error
                // in place of a value, matching what Evaluate says.
                if (value is { Number: null } && kind is not "text" and not "choice")
                {
                    error = $"„{value.Value.Text}” is a text, not a number.";
                    value = null;
                }
                var entry = Result(value, error, kind);
                entry["name"] = (string?)p["name"];
                entry["pset"] = (string?)p["pset"];
                entry[Key] = (string?)p[Key];
                list.Add(entry);
            }
            return new JsonObject { ["params"] = list };
        });
        // One formula's value, for the page to show while the user is still writing it.
        r.Query("params.tryFormula", (q, a) =>
        {
            var e = q.Model.Get((string?)a["id"] ?? "") ?? throw new CommandException("Which element?");
            var type = q.Model.RelatingOf(e.Id, "IfcRelDefinesByType");
            var formula = (string?)a[Key] ?? "";
            try
            {
                // The formula is checked first, so an unfinished one shows its syntax error. It is
                // not evaluated against the element in that state.
                Check(formula);
            }
            catch (CommandException ex)
            {
                return Result(null, ex.Message);
            }
            // The probe's name "?" only labels a loop message. Its key cannot match a stored
            // parameter, because those keys carry real names.
            var probe = new JsonObject
            {
                ["name"] = "?",
                [Key] = formula,
            };
            var (value, error) = EvaluateValue(q.Model, e, type, probe, Quantities(q, e.Id));
            return Result(value, error, (string?)a["kind"]);
        });
        // The labels a field can be written with for this element.
        r.Query("params.fields", (q, a) =>
        {
            var e = q.Model.Get((string?)a["id"] ?? "") ?? throw new CommandException("Which element?");
            return TagText.Fields(q.Model, e, DraftingResources.Book(q.Model).Units);
        });
        // Where a formula looks: the scopes a field can be qualified by, nearest
        // first, with what this element is bound to (id absent when it is not), and
        // the functions an expression can call.
        r.Query("params.scopes", (q, a) =>
        {
            // No element is required here. With an unknown id the scope names and functions are
            // still listed, with null ids and names.
            var e = q.Model.Get((string?)a["id"] ?? "");
            return new JsonObject
            {
                ["scopes"] = new JsonArray(ParamScopes.Names.Select(s => (JsonNode)new JsonObject
                {
                    ["scope"] = s,
                    // Absent when the element is not bound there, or is not in this file.
                    ["id"] = e is null ? null : ParamScopes.Of(q.Model, e, s)?.Id,
                    ["name"] = e is null ? null : ParamScopes.Of(q.Model, e, s)?.Name,
                }).ToArray()),
                ["functions"] = new JsonArray(Expr.FunctionNames.Select(f => (JsonNode)f).ToArray()),
            };
        });
    }
}
