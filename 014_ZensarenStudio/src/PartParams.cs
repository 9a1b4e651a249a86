using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Studio;

/// <summary>
/// A part's own parameters. Evaluation lives here, together with the
/// commands that add, change, remove and reorder one parameter at a time
/// while keeping every formula and placed instance that names it buildable.
/// </summary>
public static class PartParams
{
    /// <summary>JSON numbers read too — a hand-edited <c>true</c> still stands as 1.</summary>
    private static double? Num(JsonNode? n)
        => n is JsonValue v && v.TryGetValue(out bool b) ? (b ? 1 : 0) : Model.Json.Number(n);
    private static bool? Flag(JsonNode? n)
        => n is JsonValue v && v.TryGetValue(out bool b) ? b : null;

    /// <summary>
    /// The formula a parameter carries, trimmed, or nothing when it has none
    /// or only a blank one.
    /// </summary>
    internal static string? FormulaOf(JsonObject p)
        => (string?)p["formula"] is { } t && t.Trim() is { Length: > 0 } f ? f : null;

    /// <summary>
    /// Whether a parameter is derived: one whose value its formula makes.
    /// </summary>
    internal static bool IsDerived(JsonObject p) => FormulaOf(p) != null;

    /// <summary>
    /// Whether an instance may hold its own value of it: by its flag, and an
    /// absent flag means yes.
    /// </summary>
    internal static bool IsInstance(JsonObject p) => Flag(p["instance"]) ?? true;

    internal static bool IsText(JsonObject p) => (string?)p["kind"] == "text";

    /// <summary>
    /// The measure a number says of itself, or nothing when it is blank or
    /// <c>none</c>.
    /// </summary>
    internal static string? MeasureOf(JsonObject p)
        => p["measure"] is JsonValue v && v.TryGetValue(out string? t)
            && t.Trim() is { Length: > 0 } m && m != "none" ? m : null;

    /// <summary>
    /// A part's parameters, or none when its definition has no list yet.
    /// </summary>
    private static List<JsonObject> ParamsOf(JsonObject def)
        => (def["params"] as JsonArray ?? []).OfType<JsonObject>().ToList();

    /// <summary>
    /// A well-formed key: a letter, then letters, digits and underscores, at
    /// most 24 of them — the word a formula names it by, so <c>Parts2</c>
    /// works and <c>2Parts</c> cannot. <see cref="Reserved"/> words are
    /// refused.
    /// </summary>
    internal static string ValidKey(string? given)
    {
        var k = given?.Trim();
        if (k is not { Length: > 0 and <= 24 } || !char.IsLetter(k[0])
            || !k.All(c => char.IsLetterOrDigit(c) || c == '_'))
            throw new CommandException("Each parameter has a key of letters and digits (W, Height, HasShelf).");
        if (Reserved.Contains(k, StringComparer.OrdinalIgnoreCase))
            throw new CommandException($"„{k}” is a word formulas keep; give the parameter another key.");
        return k;
    }

    /// <summary>
    /// The words formulas keep, matched whole and ignoring case:
    /// <see cref="Scan"/> passes them through untouched, and
    /// <see cref="ValidKey"/> refuses them as keys.
    /// </summary>
    private static readonly string[] Reserved = ["pi", "true", "false", "and", "or", "not"];

    /// <summary>
    /// Walks a formula word by word — numbers (with their exponents),
    /// identifiers, the rest verbatim — handing every identifier that is not a
    /// <see cref="Reserved"/> word, and not called like a function, to
    /// <paramref name="word"/>: the one traversal both reads (which
    /// parameters a formula names) and writes (the renaming) build on, so they
    /// can never disagree about what counts as a word.
    /// </summary>
    private static string Scan(string text, Func<string, string> word)
    {
        var sb = new StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (char.IsDigit(c) || (c == '.' && i + 1 < text.Length && char.IsDigit(text[i + 1])))
            {
                int j = i;
                while (j < text.Length && (char.IsDigit(text[j]) || text[j] == '.')) j++;
                if (j < text.Length && (text[j] == 'E' || text[j] == 'e') && j + 1 < text.Length
                    && (char.IsDigit(text[j + 1]) || text[j + 1] is '+' or '-'))
                {
                    // Steps over the E and its sign or first digit together, so 1e-3 is read as
                    // one number and its - is not taken for a minus.
                    j += 2;
                    while (j < text.Length && char.IsDigit(text[j])) j++;
                }
                sb.Append(text, i, j - i);
                // Everything from the first digit up to here is copied verbatim, so a number can
                // never reach the word callback, nor the letters of an exponent like the e in 2e5.
                i = j;
            }
            else if (char.IsLetter(c) || c == '_')
            {
                int j = i;
                while (j < text.Length && (char.IsLetterOrDigit(text[j]) || text[j] is '.' or '_')) j++;
                string w = text[i..j];
                // A name followed by spaces and then an opening parenthesis still counts as a
                // call, so sin (x) keeps sin but passes x on.
                int k = j;                                     // peek past spaces: a NAME CALLED like a function
                while (k < text.Length && char.IsWhiteSpace(text[k])) k++;
                bool call = k < text.Length && text[k] == '(';

                // A name called like a function is that function, and a
                // reserved word stays itself.
                sb.Append(call || Reserved.Contains(w, StringComparer.OrdinalIgnoreCase) ? w : word(w));
                i = j;
            }
            else { sb.Append(c); i++; }
        }
        return sb.ToString();
    }

    /// <summary>
    /// The keys a formula names, matched ignoring case, in first-named order.
    /// </summary>
    public static List<string> NamesIn(string formula)
    {
        var seen = new List<string>();
        Scan(formula, w =>
        {
            // Duplicates are dropped ignoring case, so W and w count once and the first spelling
            // seen is the one kept.
            if (!seen.Contains(w, StringComparer.OrdinalIgnoreCase)) seen.Add(w);
            return w;
        });
        return seen;
    }

    /// <summary>
    /// The formula with every written mention of <paramref name="oldKey"/>
    /// become <paramref name="newKey"/> — whatever case the old one was
    /// written in.
    /// </summary>
    public static string Rename(string formula, string oldKey, string newKey)
        => Scan(formula, w => w.Equals(oldKey, StringComparison.OrdinalIgnoreCase) ? newKey : w);

    // =====================================================================
    //  Every stretch of text on a definition that a formula could name a
    //  parameter in — and writing one back.
    // =====================================================================

    /// <summary>A stretch of formula text, where it sits, and how to write it back.</summary>
    internal sealed record Site(string Where, string Text, Action<string> Set);

    private static void Cell(List<Site> o, string where, JsonArray? a)
    {
        if (a == null) return;
        for (int i = 0; i < a.Count; i++)
        {
            // The index is copied into a local so each Set lambda writes its own cell and not the
            // last value of the loop variable.
            int k = i;
            // Only string cells are sites; numbers in the same array cannot name a parameter and
            // are skipped.
            if (a[k] is JsonValue v && v.TryGetValue(out string? t))
                o.Add(new Site(where, t, (s) => a[k] = s));
        }
    }

    private static void Cell(List<Site> o, string where, JsonObject obj, string key)
    {
        if (obj[key] is JsonValue v && v.TryGetValue(out string? t))
            o.Add(new Site(where, t, (s) => obj[key] = s));
    }

    /// <summary>
    /// Every stretch of text on a definition that a formula could name a
    /// parameter in: a parameter's own formula, a body's corner and hole
    /// coordinates, depth, condition and offset, a sketch's offset and each
    /// constraint's formula. These are the references a deletion or a
    /// renaming has to find; every site can write its text back through
    /// <see cref="Site.Set"/>.
    /// </summary>
    internal static List<Site> Sites(JsonObject def)
    {
        var all = new List<Site>();
        foreach (var p in ParamsOf(def)) Cell(all, $"the formula of {(string?)p["key"]}", p, "formula");
        int n = 0;
        foreach (var b in (def["bodies"] as JsonArray ?? []).OfType<JsonObject>())
        {
            string nm = Parts.BodyName(b, ++n);
            foreach (var pt in (b["points"] as JsonArray ?? []).OfType<JsonArray>())
                Cell(all, $"the corners of {nm}", pt);
            foreach (var h in (b["holes"] as JsonArray ?? []).OfType<JsonArray>())
                foreach (var pt in h.OfType<JsonArray>()) Cell(all, $"the holes of {nm}", pt);
            Cell(all, $"the depth of {nm}", b, "depth");
            Cell(all, $"the condition of {nm}", b, "when");
            Cell(all, $"the offset of {nm}", b["offset"] as JsonArray);
        }
        foreach (var s in PartSketches.SketchesOf(def).OfType<JsonObject>())
        {
            // A sketch without a name or id still yields sites; its label just ends in an empty
            // name.
            string nm = (string?)s["name"] ?? (string?)s["id"] ?? "";
            Cell(all, $"the offset of sketch {nm}", s["offset"] as JsonArray);
            foreach (var co in PartSketches.ConstraintsOf(s))
                Cell(all, $"the {(string?)co["kind"]} {(string?)co["id"]} of sketch {nm}", co, "formula");
        }
        return all;
    }

    /// <summary>
    /// The derived parameters in evaluation order, each after the derived
    /// ones its formula names. Strict, a formula naming a text or an unknown
    /// word, or formulas going round, are refused; otherwise they are
    /// passed over.
    /// </summary>
    internal static List<JsonObject> Order(IReadOnlyList<JsonObject> ps, bool strict)
    {
        // ToDictionary throws on two keys equal ignoring case; Add and Update refuse such
        // duplicates, so the list is expected to hold none.
        var byKey = ps.ToDictionary(p => (string)p["key"]!, StringComparer.OrdinalIgnoreCase);
        var deps = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in ps.Where(IsDerived))
        {
            string key = (string)p["key"]!;
            var named = new List<string>();
            foreach (var name in NamesIn(FormulaOf(p)!))
            {
                // A name that matches a number parameter is stored with the parameter's own
                // spelling, so later lookups in deps and byKey agree whatever case the formula
                // used.
                if (byKey.TryGetValue(name, out var other) && !IsText(other))
                    named.Add((string)other["key"]!);
                else if (strict)
                    throw new CommandException(byKey.TryGetValue(name, out var text)
                        ? $"The formula of {key} names „{text["key"]}”, a text: formulas read numbers."
                        : $"The formula of {key} names „{name}”, which is not a parameter of the part (it has {string.Join(", ", byKey.Keys)}).");
            }
            deps[key] = named;
        }

        // This is a depth-first sort: state 1 means on the current path, so meeting it again is a
        // cycle, and state 2 means already placed in the order.
        var state = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);   // 1 visiting, 2 done
        var stack = new List<string>();
        var order = new List<JsonObject>();
        void Visit(string k)
        {
            if (state.TryGetValue(k, out int st))
            {
                if (st == 2) return;
                if (strict)
                {
                    // The cycle is reported from the repeated key's first place on the stack
                    // onward, closed by the key again, for example A → B → A.
                    int at = stack.FindIndex(x => x.Equals(k, StringComparison.OrdinalIgnoreCase));
                    throw new CommandException("The formulas go round: " + string.Join(" → ", stack.Skip(at).Append(k)) + ".");
                }
                // When not strict, a cycle is just cut here; the parameters it leaves out never
                // get a source in Resolve and are reported as going round there.
                return;
            }
            state[k] = 1;
            stack.Add(k);
            foreach (var n in deps.TryGetValue(k, out var named) ? named : new List<string>())
                if (deps.ContainsKey(n)) Visit(n);
            stack.RemoveAt(stack.Count - 1);
            state[k] = 2;
            // A parameter is added to the order only after everything it names, so each formula
            // reads values that are already worked out.
            order.Add(byKey[k]);
        }
        foreach (var p in ps.Where(IsDerived)) Visit((string)p["key"]!);
        return order;
    }

    /// <summary>A value by key, case ignored.</summary>
    private static JsonNode? Lookup(JsonObject? o, string key)
        => o?.FirstOrDefault(kv => kv.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>A value as text: a string as it is, a number plainly written, anything else as JSON.</summary>
    private static string Text(JsonNode? n)
    {
        if (n is not JsonValue v) return "";
        if (v.TryGetValue(out string? s)) return s;
        // Numbers go through the same nine-decimal format Show uses, so 2.50 reads as 2.5 and 3.0
        // as 3.
        return Model.Json.Number(v) is double d
            ? d.ToString("0.#########", CultureInfo.InvariantCulture)
            : v.ToJsonString();
    }

    private static string Show(double v)
        => Math.Round(v, 9).ToString("0.#########", CultureInfo.InvariantCulture);

    /// <summary>
    /// Why a value cannot stand for a parameter — not a number, not whole
    /// for an integer, or outside its bounds — or nothing when it can.
    /// </summary>
    internal static string? OutOfBounds(JsonObject p, double v)
    {
        string? key = (string?)p["key"];
        string? label = (string?)p["label"];
        // The label is shown only when it adds something, so W with label Width reads as Width
        // (W), and W labelled W reads as W.
        string? name = label is { Length: > 0 } && !label.Equals(key, StringComparison.Ordinal) ? $"{label} ({key})" : key;
        if (!double.IsFinite(v)) return name + " is not a number.";
        // The 1e-9 tolerance lets values like 2.0000000001 from formula arithmetic still pass as
        // whole numbers and within their bounds.
        if ((string?)p["kind"] == "integer" && Math.Abs(v - Math.Round(v)) > 1e-9)
            return $"{name} is a whole number, not {Show(v)}.";
        if (Num(p["min"]) is double min && v < min - 1e-9)
            return $"{name} is at least {Show(min)}, not {Show(v)}.";
        if (Num(p["max"]) is double max && v > max + 1e-9)
            return $"{name} is at most {Show(max)}, not {Show(v)}.";
        return null;
    }

    /// <summary>
    /// A part's parameters evaluated: numbers (a bool as 0 or 1) and texts by
    /// key, where each value came from, and what is wrong with any value that
    /// breaks its bounds or whose formula cannot be worked out.
    /// </summary>
    public sealed class Resolved
    {
        public Dictionary<string, double> Numbers { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Texts { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Sources { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Problems { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    public static JsonNode? Add(ICommandContext ctx, JsonObject a)
    {
        var (entity, def) = PartSketches.PartOf(ctx.Model, (string?)a["partId"]);
        if (a["param"] is not JsonObject p4)
            throw new CommandException("Which parameter: {param: {key, kind, default?, formula?, …}}?");

        string key = PartParams.ValidKey((string?)p4["key"]);
        // A part without a list gets an empty one here, so its first parameter creates it.
        if (def["params"] is not JsonArray list) def["params"] = list = [];
        if (list.OfType<JsonObject>().Any(x => ((string?)x["key"])?.Equals(key, StringComparison.OrdinalIgnoreCase) == true))
            throw new CommandException($"„{entity.Name}” has a parameter „{key}” already.");

        var param = (JsonObject)p4.DeepClone();
        param["key"] = key;
        // The default is filled in only when neither default nor formula was given; numbers start
        // at their minimum, or 0 when there is none.
        if (param["default"] == null && param["formula"] == null)   // a derived one needs none — it is read, not authored
            param["default"] = (string?)param["kind"] switch
            {
                "text"   => "",
                "bool"   => false,
                _        => PartParams.Num(param["min"]) ?? 0.0,
            };
        list.Add(param);
        // Nothing in the definition changes until this commit; a refusal above leaves the part as
        // it was.
        PartSketches.Commit(ctx, entity, def);
        return new JsonObject { ["key"] = key };
    }

    /// <summary>
    /// Converts a value a parameter already holds to a new kind: to text a
    /// value written plainly, to a number a number or a text's own words, to
    /// a bool 0/1, to an integer rounded. What does not convert is nil, and
    /// the caller decides what to do about it.
    /// </summary>
    private static JsonNode? Convert(JsonNode? v, string kind)
    {
        if (kind == "text")
            return Text(v);
        if ((PartParams.Num(v) ?? (v is JsonValue txt && txt.TryGetValue(out string? s)
            ? LiveText.Number(s) : null)) is not double val)
            return null;
        return kind switch
        {
            "bool"    => val != 0 ? 1.0 : 0.0,
            "integer" => Math.Round(val),
            _         => val,
        };
    }

    /// <summary>
    /// Re-authors one parameter: its kind (the default and every instance's
    /// own value converted; bounds dropped for a text or bool, the measure for
    /// a text, bool or angle), measure, default, formula, label, unit, group,
    /// description, flags and bounds, and its key (renamed in every formula
    /// and moved in every instance's values). Returns the final key and how
    /// many instances lost their own value.
    /// </summary>
    public static JsonNode? Update(ICommandContext ctx, JsonObject a)
    {
        var (entity, def) = PartSketches.PartOf(ctx.Model, (string?)a["partId"]);
        var list = def["params"] as JsonArray ?? new JsonArray();
        int i = IndexOf(list, (string?)a["key"]!, entity);
        var p = (JsonObject)list[i]!;
        string key = (string?)p["key"]!;
        if (a["changes"] is not JsonObject ch)
            throw new CommandException("What changes: {changes: {…}}?");

        string oldKind = (string?)p["kind"] ?? "length";
        if (ch["kind"] is JsonValue kv && kv.TryGetValue(out string? kind) && kind != oldKind)
        {
            if (!Parts.ParamKinds.Contains(kind)) throw new CommandException("A parameter is a " + string.Join(", ", Parts.ParamKinds) + ".");
            p["kind"] = kind;
            // A derived parameter's value comes from its formula, so its stored default is left as
            // it is.
            if (!PartParams.IsDerived(p))                            // nothing stored to convert — its formula is read
                p["default"] = Convert(p["default"], kind) ?? (kind == "text" ? (JsonNode)"" : 0.0);
            if (kind is "text" or "bool")
            {
                // Bounds are removed for text and bool because OutOfBounds would otherwise check
                // 0/1 or text against numbers meant for the old kind.
                p.Remove("min"); p.Remove("max");
            }
            if (kind is "text" or "bool" or "angle") p.Remove("measure");
        }
        if (ch.ContainsKey("measure"))
        {
            // `none`, or blank, is NO measure.
            string? m = ch["measure"] is JsonValue mv && mv.TryGetValue(out string? s) && s.Trim() is { Length: > 0 } w
                      && w != "none" ? w : null;
            if (m != null) p["measure"] = m;
            else p.Remove("measure");
        }
        if (ch.ContainsKey("default")) p["default"] = ch["default"]?.DeepClone();

        // A formula written makes the parameter derived; an empty one makes
        // it plain again, the value it held kept as its default. Omission
        // keeps the formula as it is.
        if (ch.ContainsKey("formula"))
        {
            if (ch["formula"] is JsonValue fv && fv.TryGetValue(out string? f) && f.Trim().Length > 0)
            {
                p["formula"] = f.Trim();
                // A newly written formula removes the default unless the same change sets one
                // explicitly.
                if (!ch.ContainsKey("default")) p.Remove("default");
            }
            else if (PartParams.IsDerived(p))
            {
                if (!ch.ContainsKey("default"))                          // the value it held frozen in as its `default`
                {
                    // The value is read before the formula is removed, so the frozen default is
                    // what the formula last produced, rounded to nine decimals.
                    if (Parts.Values(def, null).TryGetValue(key, out double f2))
                        p["default"] = Math.Round(f2, 9);
                    else p["default"] = 0.0;
                }
                p.Remove("formula");
            }
        }
        foreach (var (src, dst) in new[] { ("label", "label"), ("unit", "unit"), ("group", "group"), ("description", "description") })
        {
            if (!ch.ContainsKey(src)) continue;
            if (ch[src] is JsonValue v && v.TryGetValue(out string? s) && s.Trim().Length > 0) p[dst] = s.Trim();
            else p.Remove(dst);
        }
        foreach (var flag in new[] { "instance", "published" })
            if (ch.ContainsKey(flag)) p[flag] = Flag(ch[flag])
                ?? throw new CommandException($"{flag} is true or false.");
        foreach (var b in new[] { "min", "max" })
            if (ch.ContainsKey(b)) { if (ch[b] == null) p.Remove(b); else p[b] = ch[b]!.DeepClone(); }

        string newKind = (string?)p["kind"] ?? "length";
        // Uses the parameter after every change above, so a formula added or the instance flag
        // cleared in this same update empties the instances' own values.
        bool noOwn = PartParams.IsDerived(p) || !PartParams.IsInstance(p);
        int dropped = 0;
        EachOwn(ctx, entity, (e, own) =>
        {
            string? hit = own.Select(x => x.Key).FirstOrDefault(x => x.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (hit == null) return false;
            if (noOwn)                                         // derived or not an instance's: no own value now
            { dropped++; return own.Remove(hit); }
            // When the kind is unchanged the values stay as they are, even if the bounds changed;
            // Resolve reports out-of-range values as problems.
            if (newKind == oldKind) return false;              // a label/unit/group edit leaves the instances' values alone
            // The throw stops the update before Commit; instances already passed were only
            // replaced on ctx, and the message says nothing was changed.
            own[hit] = Convert(own[hit], newKind) ?? throw new CommandException($"„{e.Name}” has {key} = {own[hit]?.ToJsonString()}, which is no {newKind}. Nothing was changed.");
            return true;
        });

        // A new key: ValidKey vets it, a name taken already refuses, then
        // every site's text is rewritten, then every instance's saved value
        // moves to the new key.
        string final = key;
        // A new key equal to the old one after trimming is not a rename; one that differs only in
        // case does go through the rename steps.
        if (ch["newKey"] is JsonValue nv && nv.TryGetValue(out string? nk) && nk.Trim() != key)
        {
            final = PartParams.ValidKey(nk);
            // The parameter itself is left out of the clash check, so a rename that only changes
            // case is allowed.
            if (list.OfType<JsonObject>().Where(x => !ReferenceEquals(x, p))
                .Any(x => ((string?)x["key"])?.Equals(final, StringComparison.OrdinalIgnoreCase) == true))
                throw new CommandException($"„{entity.Name}” has a parameter „{final}” already.");
            // Each site's text is read before its setter runs, so rewriting one site does not
            // change what the others read.
            foreach (var s in Sites(def))
            {
                string was = s.Text, now = PartParams.Rename(was, key, final);
                // Only sites whose text really changed are written back, so untouched formulas
                // keep their exact text.
                if (now != was) s.Set(now);
            }
            // The key is changed after the sites are rewritten so that every formula and the
            // parameter agree when the definition is committed.
            p["key"] = final;
            EachOwn(ctx, entity, (_, own) =>
            {
                string? hit = own.Select(x => x.Key).FirstOrDefault(x => x.Equals(key, StringComparison.OrdinalIgnoreCase));
                if (hit == null) return false;
                // The value is cloned before the old key is removed because a JsonNode cannot be
                // added under a new key while it still has a parent.
                var val = own[hit]?.DeepClone(); own.Remove(hit); own[final] = val;
                return true;
            });
        }
        PartSketches.Commit(ctx, entity, def);
        return new JsonObject { ["key"] = final, ["droppedValues"] = dropped };
    }

    /// <summary>
    /// Removes one parameter, refused while any other site of the definition
    /// still names it. Instance values of it are dropped with it; returns how
    /// many instances lost one.
    /// </summary>
    public static JsonNode? Remove(ICommandContext ctx, JsonObject a)
    {
        var (entity, def) = PartSketches.PartOf(ctx.Model, (string?)a["partId"]);
        var list = def["params"] as JsonArray ?? new JsonArray();
        int i = IndexOf(list, (string?)a["key"]!, entity);
        string key = (string?)(list[i] as JsonObject)?["key"]!;

        // Which sites name it: every site except the parameter's own formula.
        string own = $"the formula of {key}";
        // Distinct keeps a body that names the key at several corners from being listed more than
        // once in the message.
        var using_ = PartParams.Sites(def).Where(s => s.Where != own
            && PartParams.NamesIn(s.Text).Contains(key, StringComparer.OrdinalIgnoreCase))
            .Select(s => s.Where).Distinct().ToList();
        if (using_.Count > 0)
            throw new CommandException($"„{key}” is used by {string.Join(", ", using_)}: change those first.");

        list.RemoveAt(i);
        int dropped = EachOwn(ctx, entity, (_, o) => PartParams.Drop(o, key));
        PartSketches.Commit(ctx, entity, def);
        return new JsonObject { ["droppedValues"] = dropped };
    }

    /// <summary>
    /// Moves one parameter to another place in the part's list, the index
    /// kept within the list.
    /// </summary>
    public static JsonNode? Move(ICommandContext ctx, JsonObject a)
    {
        var (entity, def) = PartSketches.PartOf(ctx.Model, (string?)a["partId"]);
        var list = def["params"] as JsonArray ?? new JsonArray();
        int i = IndexOf(list, (string?)a["key"]!, entity);
        if (Model.Json.Number(a["to"]) is not double to0 || !double.IsFinite(to0))
            throw new CommandException("Where to: {to: index}.");
        // The target is rounded and clamped into the list, so -3 moves the parameter first and 99
        // moves it last.
        int to = (int)Math.Clamp(Math.Round(to0), 0, list.Count - 1);
        // Moving to the place it already has commits nothing.
        if (to == i) return null;
        var node = list[i];
        list.RemoveAt(i);
        list.Insert(to, node);
        PartSketches.Commit(ctx, entity, def);
        return null;
    }

    public static JsonNode? Values(IQueryContext q, JsonObject a)
    {
        // Only an entity that is a placed instance is accepted; a missing id is looked up as an
        // empty string and refused the same way.
        var e = q.Model.Get((string?)a["id"] ?? "") is { } x && Parts.IsInstance(x)
            ? x : throw new CommandException("Not a placed part.");
        var def = Parts.DefOf(Parts.TypeOf(q.Model, e))
            ?? throw new CommandException("Its part is gone, or no longer has a definition.");
        var r = PartParams.Resolve(def, e.Attrs["values"] as JsonObject);
        return new JsonObject { ["values"] = new JsonArray(
            ParamsOf(def).Select(p => (JsonNode?)ValueJson(p, r)).ToArray()) };
    }

    internal static JsonObject ValueJson(JsonObject p, Resolved r)
    {
        string key = (string?)p["key"] ?? "";
        // A text's value is its TEXT; a number's is its VALUE — judged by the
        // parameter, not by the maps.
        var o = new JsonObject { ["key"] = key,
            ["value"] = PartParams.IsText(p)
                ? (JsonNode?)(r.Texts.TryGetValue(key, out string? t) ? t : "")
                : (r.Numbers.TryGetValue(key, out double v) ? (JsonNode?)Math.Round(v, 9) : null),
            ["source"] = r.Sources.TryGetValue(key, out string? s) ? s : "default" };
        if (r.Problems.TryGetValue(key, out string? bad)) o["problem"] = bad;
        return o;
    }

    /// <summary>
    /// The index of a parameter by key, case ignored, refused when the part
    /// has none of that key.
    /// </summary>
    private static int IndexOf(JsonArray list, string key, Entity part)
    {
        int i = list.OfType<JsonObject>().ToList().FindIndex(p => ((string?)p["key"])?.Equals(key, StringComparison.OrdinalIgnoreCase) == true);
        return i >= 0 ? i : throw new CommandException($"„{part.Name}” has no parameter „{key}”.");
    }

    /// <summary>
    /// Evaluates a part's parameters under <paramref name="over"/>: plain
    /// ones from their default, an instance's own value where it may hold
    /// one, and the overlay above both; then derived ones in
    /// <see cref="Order"/>, each by its formula. A value outside its bounds,
    /// a formula that cannot be worked out and formulas that go round are
    /// kept as problems.
    /// </summary>
    public static Resolved Resolve(JsonObject def, JsonObject? own, JsonObject? over = null)
    {
        var r = new Resolved();
        var ps = ParamsOf(def);
        foreach (var p in ps)
        {
            string key = (string?)p["key"]!;
            if (PartParams.IsDerived(p)) continue;
            bool inst = PartParams.IsInstance(p);
            // A parameter that is not per instance reports "type" as its source, because an
            // instance's own value is ignored for it.
            r.Sources[key] = inst ? "default" : "type";
            if (PartParams.IsText(p))
            {
                string t = Text(p["default"]);
                if (inst && Lookup(own, key) is JsonValue tv) { t = Text(tv); r.Sources[key] = "instance"; }
                // The overlay wins over the default and the instance's value but does not change
                // the source.
                if (Lookup(over, key) is JsonValue tvOver) t = Text(tvOver);
                // A text has no range to check.
                r.Texts[key] = t;
            }
            else
            {
                double val = Num(p["default"]) ?? 0;
                if (inst && Num(Lookup(own, key)) is double s) { val = s; r.Sources[key] = "instance"; }
                // An overlay value is still checked, so a value out of range is kept and reported
                // as a problem instead of refused.
                if (Num(Lookup(over, key)) is double o) val = o;                  // a caller asked: wins, even past a range
                if (PartParams.OutOfBounds(p, val) is string reason)
                    r.Problems[key] = reason;
                r.Numbers[key] = val;
            }
        }
        // Derived ones: dependencies first (a formula may name another
        // derived parameter).
        foreach (var dp in PartParams.Order(ps, false))
        {
            string key = (string?)dp["key"]!;
            r.Sources[key] = "formula";
            var (value, error) = Expr.TryEval(PartParams.FormulaOf(dp)!,
                n => r.Numbers.TryGetValue(n, out var v) ? (double?)v : null);
            if (value is not double val) { r.Problems[key] = $"The formula of {key}: {error}"; continue; }

            // Formula results are made to fit the kind: a bool becomes 0 or 1 and an integer is
            // rounded before the bounds are checked.
            val = (string?)dp["kind"] switch
            {
                "bool"    => val != 0 ? 1 : 0,
                "integer" => Math.Round(val),
                _         => val,
            };
            if (PartParams.OutOfBounds(dp, val) is string reason) r.Problems[key] = reason;
            r.Numbers[key] = val;
        }
        // Order(ps, false) silently leaves out parameters on a cycle; any derived parameter still
        // without a source was one of them.
        foreach (var dp in ps.Where(PartParams.IsDerived))                     // left over ⇒ went round
            if (!r.Sources.ContainsKey((string?)dp["key"]!))
                r.Problems[(string?)dp["key"]!] = $"The formula of {dp["key"]} goes round.";
        return r;
    }

    /// <summary>Validates one parameter object for an add/update write.</summary>
    internal static JsonObject CheckOne(JsonObject po, string key)
    {
        string kind = (string?)po["kind"] ?? "length";
        if (!Parts.ParamKinds.Contains(kind)) throw new CommandException("A parameter is a " + string.Join(", ", Parts.ParamKinds) + ".");

        // A blank or missing label becomes the key itself.
        var p = new JsonObject { ["key"] = key, ["label"] = ((string?)po["label"])?.Trim() is { Length: > 0 } l ? l : key, ["kind"] = kind };
        // A derived one carries its formula and no value: its value is what
        // the formula makes of the parameters around it. A text takes none.
        string? f = po["formula"] is JsonValue fv && fv.TryGetValue(out string? s) && s.Trim() is { Length: > 0 } ft ? ft : null;
        // A formula replaces the default completely, so a derived parameter gets no default from
        // this check.
        if (f != null) { if (kind == "text") throw new CommandException($"{key} is a text: a text takes no formula."); p["formula"] = ParamFormulas.Check(f); }
        else if (kind == "text") p["default"] = Text(po["default"]);
        else
        {
            // A number needs a value — and a plain one, within ±1000.
            if (PartParams.Num(po["default"]) is not double d)
                throw new CommandException($"{key} needs its default.");
            // A non-finite default such as NaN or infinity is refused together with anything
            // beyond ±1000.
            if (!double.IsFinite(d) || Math.Abs(d) > 1000)
                throw new CommandException($"{key}'s default is a number within ±1000.");
            p["default"] = d;
        }
        // Blank or absent is simply no unit, group or description.
        foreach (var k in new[] { "unit", "group", "description" })
            if (po[k] is JsonValue v && v.TryGetValue(out string? s2) && s2.Trim() is { Length: > 0 } t) p[k] = t;
        foreach (var k in new[] { "instance", "published" })
            if (PartParams.Flag(po[k]) is bool b) p[k] = b;

        // A measure must be a known one, and only a length or a number can
        // carry it.
        if (PartParams.MeasureOf(po) is { } mt)
        {
            if (AuthoredQuantities.KindOf(mt) == null) throw new CommandException(
                $"{key}'s measure is one of " + string.Join(", ", AuthoredQuantities.Measures.Select(m => m.Item1)) + ", or none.");
            if (kind is "text" or "bool" or "angle") throw new CommandException(
                $"{key} is a {kind}: only a length or a number can be a measure.");
            p["measure"] = mt;
        }
        // min/max: either, both or none; a minimum not above the maximum.
        if (kind is not ("text" or "bool"))
        {
            foreach (var k in new[] { "min", "max" })
                if (po[k] != null)
                    p[k] = Num(po[k]) is { } v && double.IsFinite(v) ? v
                        : throw new CommandException($"{key}'s {k} is a number.");
            // Both bounds were stored only after being checked as finite numbers, so reading them
            // back as values cannot be null here.
            if (p["min"] is JsonNode mi && p["max"] is JsonNode ma
                && PartParams.Num(mi)!.Value > PartParams.Num(ma)!.Value)
                throw new CommandException($"{key}'s minimum is above its maximum.");
            // The default itself must lie within the bounds.
            if (f == null && PartParams.OutOfBounds(p, PartParams.Num(p["default"])!.Value) is string bad)
                throw new CommandException($"Its default: {bad}");
        }
        return p;
    }

    /// <summary>
    /// Passes a copy of every instance's own values through
    /// <paramref name="change"/>; those it changed are written back, an
    /// emptied list dropping the whole values attribute. Returns how many
    /// instances changed.
    /// </summary>
    static int EachOwn(ICommandContext ctx, Entity type, Func<Entity, JsonObject, bool> change)
    {
        int n = 0;
        foreach (var e in Instances(ctx.Model, type))
        {
            // Instances with no own values, or an empty values object, are skipped and can never
            // be counted.
            if (e.Attrs["values"] is not JsonObject own0 || own0.Count == 0) continue;
            // The callback works on a clone, so an instance that returns false, or throws halfway,
            // keeps its values as they were.
            var own = (JsonObject)own0.DeepClone();
            if (!change(e, own)) continue;
            n++;
            var attrs = e.CloneAttrs();
            // An empty values object removes the attribute altogether instead of leaving an empty
            // one.
            if (own.Count == 0) attrs.Remove("values"); else attrs["values"] = own;
            ctx.Replace(e.With(attrs: attrs));
        }
        return n;
    }

    /// <summary>
    /// Removes an instance's value of a parameter, its key matched ignoring
    /// case; whether one was there.
    /// </summary>
    static bool Drop(JsonObject own, string key)
        => own.Select(kv => kv.Key).FirstOrDefault(k => k.Equals(key, StringComparison.OrdinalIgnoreCase)) is { } hit
            && own.Remove(hit);

    /// <summary>Every instance of a definition.</summary>
    static List<Entity> Instances(IModelView m, Entity type)
        => m.RelatedOf(type.Id, "IfcRelDefinesByType").Where(Parts.IsInstance).ToList();

    public static void Register(IModuleRegistry r)
    {
        r.Command("addPartParam", "Add parameter", Add);
        r.Command("updatePartParam", "Change parameter", Update);
        r.Command("removePartParam", "Remove parameter", Remove);
        r.Command("movePartParam", "Move parameter", Move);
        r.Query("partValues", Values);
    }
}
