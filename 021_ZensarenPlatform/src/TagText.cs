using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Drawing;
using Zensaren.Model;
namespace Zensaren.Platform {
/// <summary>Resolves a tag's {field} placeholders against a live element: the IFC
/// mark and name, pset properties, quantities, and the element's type.</summary>
public static partial class TagText {
    /// <summary>
    /// Captures text between braces that holds no braces itself, so "{{x}}" fills only the inner
    /// field.
    /// </summary>
    [GeneratedRegex(@"\{([^{}]+)\}")]
    private static partial Regex Field();

    /// <summary>An element's printed mark: its assigned or generated mark, else its
    /// plain Mark property, then a rule-built one, else the coded default.</summary>
    public static string? Mark(IModelView m, Entity e) =>
        Marks.MarkOf(m, e) ?? e.Str("mark") ?? MarkRules.Evaluate(m, e) ?? Coded(m, e);

    /// <summary>An element's default mark: its type's mark, else the type's name
    /// (display name of the type — nobody typed this mark), else its own name.</summary>
    public static string? Coded(IModelView m, Entity e)
    {
        var type = m.RelatingOf(e.Id, "IfcRelDefinesByType");
        return type is null
            ? e.Name
            : MarkRules.TypeMark(m, type) ?? type.Name ?? e.Name;
    }

    /// <summary>Drop dashes, dots and spaces, fold case — mark formats travel on paper,
    /// sheets and lines, so "A1-001", "A1.001" and "A1 001" must find the same mark.</summary>
    public static string Squash(string s) => new(s.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>The element's own stored parameters, each a JSON object.</summary>
    private static IEnumerable<JsonObject> Stored(Entity? e)
    {
        if (e?.Attrs["params"] is not JsonArray a) return [];
        return a.OfType<JsonObject>();
    }

    /// <summary>A parameter by name, case-insensitively. The name may carry a group —
    /// "Zensaren_Energy.Rating", which is how two sets can both carry Rating. An unqualified
    /// name prefers a parameter that belongs to no set.</summary>
    private static JsonObject? Param(Entity e, string key) => Param(Stored(e), key);

    private static JsonObject? Param(IEnumerable<JsonObject> stored, string key)
    {
        // A parameter with no value still counts when it is a formula, since its value is resolved
        // later.
        var props = stored.Where(p => p["value"] is not null || ParamFormulas.IsFormula(p)).ToList();
        var dot = key.IndexOf('.');
        if (dot > 0)
        {
            var set = key[..dot].Trim();
            var name = Squash(key[(dot + 1)..]);
            bool setOwn = string.Equals(set, "Zensaren_Parameters", StringComparison.OrdinalIgnoreCase);
            // A qualified key matches the set and the squashed name together; "Zensaren_Parameters"
            // stands for parameters that belong to no set, so "Zensaren_Parameters.Rating" finds
            // the set-less Rating.
            var exact = props.FirstOrDefault(p => Squash((string?)p["name"] ?? "") == name
                && (setOwn ? Params.SetOf(p) == null
                           : string.Equals(Params.SetOf(p), set, StringComparison.OrdinalIgnoreCase)));
            // When no qualified match exists the whole key, dot and set included, is squashed and
            // tried as a bare name below, so a name that itself contains a dot can still be found.
            if (exact is not null) return exact;
        }
        var k = Squash(key);
        // Among same-named parameters a set-less one sorts first; ties keep stored order.
        return props.Where(p => Squash((string?)p["name"] ?? "") == k)
                    .OrderBy(p => Params.SetOf(p) is null ? 0 : 1).FirstOrDefault();
    }

    /// <summary>The imported property a tag named: "Pset_X.Name", or a bare name
    /// matched case-insensitively — first Pset wins.</summary>
    private static string? Imported(Entity? e, string key)
    {
        var node = ImportedNode(e, key);
        return node is null ? null : ImportedText(node);
    }

    /// <summary>An imported property node as the text a tag would print it as.</summary>
    public static string? ImportedText(JsonNode? v)
    {
        if (v is JsonValue jv && jv.TryGetValue<string>(out var s)) return s;
        if (v is JsonValue jb && jb.TryGetValue<bool>(out var b)) return b ? "yes" : "no";
        if (Json.Number(v) is double d) return d.ToString("0.###", CultureInfo.InvariantCulture);
        // A {value,unit,kind} object prints only its value; the unit is dropped.
        if (v is JsonObject jo && jo["value"] is JsonValue jn) return jn.ToString();   // {value,unit,kind}
        // Strings, booleans, numbers and value objects are handled above; anything else prints as
        // raw JSON.
        return v!.ToJsonString();
    }

    /// <summary>An imported property node by the name a tag used: "Pset_X.Name", or
    /// a bare name matched case-insensitively — first Pset wins.</summary>
    public static JsonNode? ImportedNode(Entity? e, string key)
    {
        if (e?.Attrs["properties"] is not JsonObject props) return null;
        var dot = key.IndexOf('.');
        var set = dot > 0 ? key[..dot].Trim() : null;
        var name = Squash(dot > 0 ? key[(dot + 1)..] : key);
        foreach (var (pset, node) in props)
        {
            if (node is not JsonObject o) continue;
            if (set != null && !string.Equals(pset, set, StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var (n, v) in o)
                if (Squash(n) == name && v is not null) return v;
        }
        return null;
    }

    /// <summary>A stored parameter as text for tag and schedule — kind-aware: a length
    /// prints in the given unit, an area in m², an angle in degrees; booleans are
    /// written out as yes/no.</summary>
    public static string ParamText(JsonObject p, string units = "mm")
    {
        if (p["value"] is not JsonNode v) return "";
        var kind = (string?)p["kind"] ?? "text";
        if (kind == "bool")
            return v is JsonValue jb && jb.TryGetValue<bool>(out var b) ? (b ? "yes" : "no") : v.ToString();
        if (Json.Number(v) is double d)
            return kind switch
            {
                "length" => Length(d, "project", units),
                "area" => d.ToString("0.##", CultureInfo.InvariantCulture) + " m²",
                "angle" => d.ToString("0.#", CultureInfo.InvariantCulture) + "°",
                _ => d.ToString("0.###", CultureInfo.InvariantCulture),
            };
        return v is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : v.ToString();
    }

    /// <summary>A field's live text. <paramref name="units"/> is the sheet's length
    /// unit, used by fields that print a length.</summary>
    public static string Value(IModelView m, Entity e, string field, IReadOnlyDictionary<string, string>? extra = null,
        string units = "mm", Func<string, double?>? more = null)
    {
        var key = field.Trim();
        // A leading '=' makes the whole field an expression, so it is checked before caller
        // values, aliases or built-ins could claim the text.
        if (key.StartsWith('=')) return FormulaText(m, e, key[1..], extra, more);

        // Values supplied by the caller win first.
        if (extra is not null && extra.FirstOrDefault(kv =>
                string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)) is { Key: not null } own) return own.Value;

        // <scope>.<name> reads another element the tag points at:
        // the space a pump serves, the project its model belongs to.
        if (ParamScopes.Split(m, e, key) is { } split)
        {
            var (scoped, inner) = split;
            // A recognised scope with nothing linked prints empty rather than falling through to
            // this element's own fields.
            if (scoped is null) return "";
            if (scoped.Class == "IfcProject")
                return ParamScopes.ProjectValue(m, inner) ?? Value(m, scoped, inner, units: units);
            return Value(m, scoped, inner, units: units);
        }

        // An alias counts only when a candidate yields non-empty text; a resolved alias with no
        // text prints empty.
        if (FieldAliases.TryResolve(m, key, s => Value(m, e, s, extra, units, more), s => s.Length > 0,
            out var aliased)) return aliased ?? "";

        var type = m.RelatingOf(e.Id, "IfcRelDefinesByType");
        var k = key.ToLowerInvariant();
        switch (k)
        {
            case "mark" or "tag":
                return Mark(m, e) ?? "";
            case "name":
                return e.Name ?? "";
            case "class":
                // Only the "Ifc" prefix is stripped, so IfcWall prints as "Wall".
                return e.Class.StartsWith("Ifc", StringComparison.Ordinal) ? e.Class[3..] : e.Class;
            case "type":
                return type?.Name ?? e.Name ?? "";
            case "typemark":
                // The type is passed on even when the element has none, so this field relies on
                // MarkRules.TypeMark accepting that.
                return MarkRules.TypeMark(m, type!) ?? "";
            case "qty":
                return Marks.CountOf(m, e).ToString(CultureInfo.InvariantCulture);
        }

        // Project-wide fields ride the Project element, readable from any tag.
        if (e.Class == "IfcProject"
            && ParamScopes.ProjectValue(m, key) is string pfield) return pfield;

        // A joined table's cell for this element's mark.
        if (Classifications.TagValue(m, e, type, key) is string joined) return joined;

        // The element's own parameters, then its type's.
        var pe = Param(Stored(e), key);
        if (pe is not null)
            return ParamText(ParamFormulas.IsFormula(pe) ? ParamFormulas.ResolvedOne(m, e, type, pe, more) : pe,
                units);
        var pt = Param(Stored(type), key);
        if (pt is not null)
            return ParamText(ParamFormulas.IsFormula(pt) ? ParamFormulas.ResolvedOne(m, type, null, pt, null) : pt,
                units);

        // A catalogue derivation by its shortname: {NBI}, {TPV}, {SC}, {Wallname(1)}.
        if (DerivedFields.FindNamed(m, e, key) is NamedField nf)
            return nf.Text is string text && nf.Kind == "text"
                ? text
                : ParamText(new JsonObject
                {
                    ["kind"] = nf.Kind,
                    ["value"] = nf.Kind == "bool"
                        ? (nf.Number is double n ? JsonValue.Create(n != 0) : null)
                        : JsonValue.Create(nf.Number),
                }, units);

        // An imported property: a Pset, element over type, exact or bare name
        // matched case-insensitively (first Pset wins).
        if ((Imported(e, key) ?? Imported(type, key)) is string imported) return imported;

        // A plain attribute on the element, then on its type.
        if ((e.Str(key) ?? type?.Str(key)) is string named) return named;

        // Computed fields: derived from what's edited — U-value, R-value, thickness.
        if (DerivedFields.Value(m, e, key) is string derived) return derived;

        // A formula variable, preset or global defined in Project Info.
        if (more?.Invoke(key) is double g) return Expr.Format(g, null);
        var k2 = Squash(key);
        // The last fallback matches project globals by squashed key or label; an unknown field
        // prints empty, never the placeholder.
        return ParamScopes.Globals(m).FirstOrDefault(c => Squash(c.Key) == k2 || Squash(c.Label) == k2)?.Printed ?? "";
    }

    /// <summary>An =expression field, read live from the element it's on. Names in
    /// the expression resolve through the extra values first, then the element's
    /// parameters; an expression that cannot be evaluated prints as &lt;expr&gt;.</summary>
    private static string FormulaText(IModelView m, Entity e, string body,
        IReadOnlyDictionary<string, string>? extra, Func<string, double?>? more)
    {
        var (expr, format) = LiveText.SplitFormat(body);
        var type = m.RelatingOf(e.Id, "IfcRelDefinesByType");
        XValue? v = Expr.TryEvalValue(expr, n =>
            extra is { } x && x.FirstOrDefault(kv => string.Equals(kv.Key, n, StringComparison.OrdinalIgnoreCase)) is { Key: not null } own
                ? XValue.Read(own.Value)
                : ParamFormulas.Read(m, e, type, more, n), null).Item1;
        // A failed evaluation prints the trimmed expression in angle brackets, so a broken formula
        // is visible on the sheet.
        return v is { } r ? Expr.Format(r, format) : "<" + expr.Trim() + ">";
    }

    /// <summary>Fill {field} placeholders in a template from one element.</summary>
    public static string Fill(string template, IModelView m, Entity e, IReadOnlyDictionary<string, string>? extra = null,
        string units = "mm", Func<string, double?>? more = null)
        => Field().Replace(template, x => Value(m, e, x.Groups[1].Value, extra, units, more));

    /// <summary>Every {field} name offered in the picker, grouped so the UI can section
    /// them. <c>field</c> is the name a template writes inside braces — "Pump.name",
    /// "Zensaren_Energy.Rating" — <c>set</c> the set it carries, <c>name</c> the bare name,
    /// <c>group</c> "element" | "type" | "standard" | "imported" | a scope name.</summary>
    public static JsonArray Fields(IModelView m, Entity e, string units = "mm")
    {
        var type = m.RelatingOf(e.Id, "IfcRelDefinesByType");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new JsonArray();
        void add(string field, string? set, string name, string group)
        {
            // Builtins are added first, then element, type, standard, imported and scoped fields,
            // so an earlier group keeps a name that a later one repeats, compared
            // case-insensitively.
            if (!seen.Add(field)) return;                                  // the first field of a name wins
            list.Add(new JsonObject
            {
                ["field"] = field, ["set"] = set, ["name"] = name, ["group"] = group,
                ["value"] = Value(m, e, field, units: units),
            });
        }
        // Each entry carries its current value, so building the list evaluates every field once.
        foreach (var builtin in Builtin) add(builtin, null, builtin, "element");
        foreach (var (group, owner) in new[] { ("element", e), ("type", type) })
            foreach (var p in Stored(owner))
                if (((string?)p["name"])?.Trim() is { Length: > 0 } pname)
                    add(Params.SetOf(p) is { } set ? set + "." + pname : pname, Params.SetOf(p), pname, group);
        foreach (var s in StandardPsets.All.Where(s => StandardPsets.AppliesTo(s, e.Class)))
            foreach (var prop in s.Properties.Keys) add(s.Name + "." + prop, s.Name, prop, "standard");
        // Imported properties; element's own over type's.
        foreach (var owner in new[] { e, type })
        {
            if (owner?.Attrs["properties"] is not JsonObject props) continue;
            foreach (var (pset, node) in props)
                if (node is JsonObject po)
                    foreach (var (n, _) in po)
                        add(pset + "." + n, pset, n, "imported");
        }
        // Linked elements, one level of scopes: the space above, the building below.
        foreach (var scope in ParamScopes.Names.Where(s => s != "type"))
        {
            var other = ParamScopes.Of(m, e, scope);
            // A scope that resolves back to this element is skipped so its fields are not offered
            // twice under another prefix.
            if (other is null || other.Id == e.Id) continue;               // nothing linked, or self
            add($"{scope}.name", null, "name", scope);
            if (other.Class == "IfcProject")
            {
                foreach (var (f, label) in Zensaren.Platform.Documents.ProjectInfo.Fields)
                    add("project." + f, null, label, scope);
                foreach (var c in ParamScopes.Globals(m))
                    add("project." + c.Key, null, c.Label, scope);
            }
            foreach (var p in Stored(other))
                if (((string?)p["name"])?.Trim() is { Length: > 0 } pname)
                    add(Params.SetOf(p) is { } set ? $"{scope}.{set}.{pname}" : $"{scope}.{pname}", Params.SetOf(p), pname, scope);
        }
        return list;
    }

    /// <summary>The filled template split on | into non-empty, trimmed lines.</summary>
    public static IReadOnlyList<string> Lines(string template, IModelView m, Entity e,
        IReadOnlyDictionary<string, string>? extra = null, string units = "mm")
        => Fill(template, m, e, extra, units).Split('|')
            .Select(l => l.Trim()).Where(l => l.Length > 0).ToList();

    /// <summary>Built-in pseudo-fields.</summary>
    public static readonly string[] Builtin = ["mark", "name", "class", "type"];

    /// <summary>A metric length in a named sheet unit. "project" stands for
    /// <paramref name="projectUnits"/>. Imperial (ft-in, in) delegates to the
    /// drawing standards' converter.</summary>
    public static string Length(double metres, string unit, string projectUnits = "mm")
    {
        if (unit == "project") unit = projectUnits;
        // Imperial units go to the standards converter with a precision argument of 2; only
        // "ft-in" asks for feet and inches.
        if (unit is "ft-in" or "in") return Standards.FormatImperial(metres, unit == "ft-in", 2);
        var (v, suf) = unit switch
        {
            "mm" => (metres * 1000.0, "0.#"),
            "m" => (metres, "0.00"),
            _ => (metres * 100.0, "0.#"),
        };
        // Rounding to three places first steadies the format's own rounding, e.g. 1.2345 m in mm
        // becomes 1234.5 and prints "1234.5".
        return Math.Round(v, 3).ToString(suf, CultureInfo.InvariantCulture);
    }
}
/// <summary>Shared text calculations</summary>
public static class TextWrap
{
    /// <summary>Lines for a text — one per line break. With maxW set, each long line
    /// breaks at whole words; a single word wider than the line stays whole (a
    /// room name never splits mid-name). Widths estimated at charW per character.</summary>
    public static List<string> Lines(string body, double charW, double? maxW)
        => Lines(body, s => s.Length * charW, maxW);

    /// <summary>As above, with any width function — a caller that knows the real
    /// metrics passes them.</summary>
    public static List<string> Lines(string body, Func<string, double> width, double? maxW)
    {
        var source = body.Replace("\r\n", "\n").Split('\n');
        // With no positive width (null, zero or negative) lines break only at line breaks; CRLF
        // was folded first so a Windows break does not leave a stray carriage return.
        if (maxW is not > 0) return [.. source];
        // The tiny slack keeps a line whose estimated width equals maxW from wrapping when
        // floating-point sums land just above it, e.g. 10 chars × 0.1 giving 1.0000000000000002
        // against 1.0.
        var cap = maxW.Value + 1e-9;
        var lines = new List<string>();
        foreach (var line in source)
        {
            if (width(line) <= cap) { lines.Add(line); continue; }
            var current = "";
            foreach (var word in line.Split(' '))
            {
                // The first word always starts a line even if it alone exceeds the cap, so an
                // over-wide word stays whole and never produces an empty line before it.
                if (current.Length == 0) { current = word; continue; }
                // Only the words joined so far are measured; splitting on single spaces means runs
                // of spaces become empty words that are kept, so spacing inside a wrapped line is
                // preserved.
                if (width(current + " " + word) <= cap) current += " " + word;
                else { lines.Add(current); current = word; }
            }
            lines.Add(current);
        }
        return lines;
    }
}
}
