namespace Zensaren.Platform;

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform.Documents;

/// <summary>
/// Every field a rule may carry, grouped as the dialog labels its pickers' groups — and the same
/// count over a model's elements, for the schedule setup's field browser.
/// </summary>
public static class FieldCatalog
{
    /// <summary>The scope a parameter may stand at, in words a person knows.</summary>
    private static string ScopeLabel(string scope) => scope.ToLowerInvariant() switch
    {
        "type"     => "Its type",
        "storey"   => "Its storey",
        "building" => "Its building",
        "site"     => "Its site",
        "project"  => "The project",
        "group"    => "Its group",
        "assembly" => "The assembly it is a part of",
        "host"     => "Its host (a door's or window's wall)",
        "room"     => "The room it stands in",
        "fromroom" => "The room on its exterior side",
        "toroom"   => "The room on its interior side",
        _          => scope,
    };

    /// <summary>One dialog group's fields: what a person reads, the token they name, and what it reads now.</summary>
    private sealed class Group(string id, string label, string? scope, Entity? owner)
    {
        public readonly JsonArray Fields = [];

        public JsonObject ToJson() => new()
        {
            ["id"] = id, ["label"] = label, ["scope"] = scope,
            ["entityId"] = owner?.Id, ["entityName"] = owner?.Name, ["entityClass"] = owner?.Class,
            ["fields"] = Fields,
        };
    }

    /// <summary>The built-ins every element carries, before any stored attribute names itself otherwise.</summary>
    private static readonly HashSet<string> Internal = new(StringComparer.OrdinalIgnoreCase)
    {
        "params", "properties", "exportAs", "ifcClass", "reference", "referenceLine",
        "auto", "storeyId", "viewId", "objectType", "ifc", "plan2d", "fileQuantities",
    };

    /// <summary>The always-present row fields, in order, with what a person reads.</summary>
    private static readonly (string token, string label)[] Builtins =
    [
        ("mark", "Its mark: its own, else its type's, else its type's name"),
        ("name", "Its name"),
        ("type", "Its type's name (its own name without a type)"),
        ("class", "Its IFC class, without Ifc"),
    ];

    /// <summary>
    /// Which fields read <paramref name="e"/>, grouped, and what each reads now — its built-ins,
    /// its attributes, its quantities, its parameters, its property sets and the scopes a rule may stand at.
    /// </summary>
    public static JsonObject Available(IQueryContext q, Entity e)
    {
        var m = q.Model;
        var units = DraftingResources.Book(m).Units;

        // The element's quantities, as its formulas read them.
        var quantities = ParamFormulas.Quantities(q, e.Id);

        string Measure(Quantity lo) =>
            lo.Value.ToString("0.###", CultureInfo.InvariantCulture) + (lo.Unit.Length > 0 ? " " + lo.Unit : "");
        var all = q.Quantities(e.Id).SelectMany(s => s.Quantities).ToList();
        string? Value(string token) => TagText.Value(m, e, token, null, units, quantities);
        var groups = new List<Group>();

        // The element's own built-ins.
        var own = new Group("element", "This element", null, e);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // A field's value defaults to reading its token through TagText, the same path a tag or
        // rule takes. Quantities and worked-out queried fields pass their own value instead.
        void Add(Group g, string token, string label, string description,
            string? kind = null, string? value = null, bool formulaOnly = false)
        {
            // One set of tokens is shared by every group, so the order the groups are filled in
            // decides who owns a field. Built-ins come first, then attributes, worked-out fields,
            // quantities, parameters, property sets, aliases, globals and scopes. A stored
            // attribute called "name", for example, stays under "This element" and never repeats
            // in a later group.
            if (!seen.Add(token)) return; // the first group to name a field owns it
            g.Fields.Add(new JsonObject
            {
                ["token"] = token, ["label"] = label, ["value"] = value ?? Value(token),
                ["description"] = description, ["kind"] = kind, ["formulaOnly"] = formulaOnly,
            });
        }

        foreach (var (token, label) in Builtins)
            Add(own, token, token, label);
        groups.Add(own);

        // Its type, whose file property sets are offered with the element's own.
        var type = ModelViewExtensions.RelatingOf(m, e.Id, "IfcRelDefinesByType");

        // Its attributes: what its file gave it that no field describes.
        var attrs = new Group("attributes", "Its attributes", null, e);
        foreach (var (key, label, kind) in AttributesOf(q, e))
            Add(attrs, key, label, "An attribute of the element", kind);
        groups.Add(attrs);

        // Worked out: its class's derived fields, never stored.
        var worked = new Group("derived", "Worked out", null, e);
        foreach (var df in DerivedFields.Of(e.Class))
            Add(worked, df.Key, df.Label, "Worked out on every ask, never stored");
        foreach (var q1 in DerivedFields.QueriedOf(e.Class))
            Add(worked, q1.Key, q1.Label, "Worked out on every ask, never stored (schedules and filters read it)",
                value: DerivedFields.Value(q, e, q1.Key) ?? "");
        groups.Add(worked);

        var qs = new Group("quantities", "Its quantities", null, e);
        foreach (var lo in all)
            Add(qs, lo.Name, lo.Label ?? lo.Name, "A quantity, read in formulas ({= NetArea * 1.1})",
                lo.Kind.ToLowerInvariant(), Measure(lo), formulaOnly: true);

        // Common names (gla, grossarea, gia…) for a quantity the file carries under its own name.
        foreach (var name in QuantityNames.Offered)
        {
            // Resolve reads only through Lookup, and Lookup reads only this element's quantities.
            // So a resolved file name is the name of one of them, and the First below matches it.
            var resolved = QuantityNames.Resolve(name, Lookup);
            if (resolved is null) continue;
            var (file, value) = resolved.Value;
            // The common name takes its kind and shown measure from the file quantity it stands
            // for, not from the bare resolved number.
            var real = all.First(y => y.Name == file);

            Add(qs, name, name, "Its " + file + ", by a common name", real.Kind.ToLowerInvariant(), Measure(real), formulaOnly: true);

            // Lookup matches on squashed names, so a file quantity spelled with other case or
            // separators still answers its common name. For example, "GrossArea" can answer
            // "grossarea".
            double? Lookup(string k) => all.FirstOrDefault(y => TagText.Squash(y.Name) == k)?.Value;
        }

        groups.Add(qs);
        var ps = new Group("params", "Its parameters", null, e);
        foreach (var entry in StoredParams(e))
        {
            var name = ((string?)entry["name"])?.Trim();

            if (name is { Length: > 0 })
            {
                var set = Params.SetOf(entry);
                Add(ps, set is null ? name : set + "." + name, name,
                    ParamFormulas.IsFormula(entry) ? "Your parameter, worked out by its formula" : "Your parameter",
                    (string?)entry["kind"]);
            }
        }

        // A parameter of its part, worked out on every ask.
        foreach (var f in DerivedFields.NamedOf(m, e))
            Add(ps, f.Key, f.Label, f.Description ?? "A parameter of its part, worked out on every ask", f.Kind);

        groups.Add(ps);

        // The IFC sets this element's class carries — built from the schema, empty until a
        // value is given.
        var sets = new Group("standard", "IFC standard properties", null, e);
        foreach (var s in StandardPsets.All.Where(s => StandardPsets.AppliesTo(s, e.Class)))
            foreach (var (name, kind) in s.Properties)
                Add(sets, s.Name + "." + name, name,
                    "A property of an IFC standard set (empty until it is given a value)", kind);

        // The file's own psets, on the element or on its type — whatever the file reader wrote.
        foreach (var owner in new[] { e, type })
        {
            if (owner?.Attrs["properties"] is not JsonObject set) continue;
            foreach (var (pset, dict) in set)
                if (dict is JsonObject props)
                    foreach (var (name, _) in props)
                        Add(sets, pset + "." + name, name, "From the file it came from");
        }

        groups.Add(sets);

        // Aliases: an office's own names for what is read another way — a saved vocabulary any
        // rule may name, resolving to the first of its sources carrying a value.
        var aliases = new Group("aliases", "Your office's names (aliases)", null, Spatial.Project(m));
        foreach (var a in FieldAliases.All(m))
            Add(aliases, a.Name, a.Name, a.Description
                ?? "Your office's name for the first of: " + string.Join(", ", a.Sources));
        groups.Add(aliases);

        // Project parameters: added by their key alone (also read through project.<key>).
        var globalGroup = new Group("globals", "Project parameters, by their key", null, Spatial.Project(m));
        foreach (var g in ParamScopes.Globals(m))
            Add(globalGroup, g.Key, g.Label, "A parameter of the project's (Manage → Project information): read by its key from any element", g.Type);
        groups.Add(globalGroup);

        // Parameter scopes — what stands further up the chain, by name. The project's group also
        // carries its information and its parameters, under project.
        foreach (var scope in ParamScopes.Names)
        {
            var owner = ParamScopes.Of(m, e, scope);
            // This skips a scope that resolves to nothing, or back to the element itself, such as
            // a project asked for its own project. Such a group would only repeat the element's
            // fields.
            if (owner is null || owner.Id == e.Id) continue; // absent, or nothing up there
            var g = new Group(scope, ScopeLabel(scope), scope, owner);
            Add(g, scope + ".name", "name", "Its name");

            // The project group offers project information and globals under "project.", whatever
            // name the scope loop is on. The globals group above already took the bare keys.
            if (owner.Class == "IfcProject")
            {
                foreach (var (id, l) in ProjectInfo.Fields)
                    Add(g, "project." + id, l, "The project's information (Manage → Project information)");
                foreach (var gf in ParamScopes.Globals(m)) // project-level parameters, read by their key
                    Add(g, "project." + gf.Key, gf.Label, "A parameter of the project's (Manage → Project information)", gf.Type);
            }
            else
            {
                // Its mark: its own, else its type's, else its type's name.
                Add(g, scope + ".mark", "mark", "Its mark: its own, else its type's, else its type's name");
                foreach (var (key, l, kind) in AttributesOf(q, owner))
                    Add(g, scope + "." + key, l, "An attribute of the element", kind);

                foreach (var df in DerivedFields.Of(owner.Class))
                    Add(g, scope + "." + df.Key, df.Label, "Worked out on every ask, never stored");
            }

            foreach (var entry in StoredParams(owner))
            {
                var name = ((string?)entry["name"])?.Trim();
                if (name is { Length: > 0 })
                {
                    var set = Params.SetOf(entry);
                    Add(g, set is null ? $"{scope}.{name}" : $"{scope}.{set}.{name}", name, "Your parameter", (string?)entry["kind"]);
                }
            }

            groups.Add(g);
        }

        return new JsonObject
        {
            ["id"] = e.Id, ["name"] = e.Name, ["class"] = e.Class,
            ["groups"] = new JsonArray(groups.Where(g => g.Fields.Count > 0).Select(g => g.ToJson()).ToArray()),
            ["functions"] = new JsonArray(Expr.FunctionNames.Select(f => (JsonNode)f).ToArray()),
        };
    }

    /// <summary>The parameters an element stores itself, by whatever name they were written under.</summary>
    private static IEnumerable<JsonObject> StoredParams(Entity e) =>
        e.Attrs["params"] is JsonArray a ? a.OfType<JsonObject>() : [];

    /// <summary>
    /// An element's plain attributes: the key, the label its class's descriptor gives, and the kind
    /// the descriptor declares (null where it declares none).
    /// </summary>
    private static IEnumerable<(string key, string label, string? kind)> AttributesOf(IQueryContext q, Entity e)
    {
        var described = q.Describe(e.Class)?.Fields ?? [];
        foreach (var (key, v0) in e.Attrs)
        {
            if (v0 is not JsonValue v) continue;

            // Internal and built-in keys already have a row — re-reading them under "Its
            // attributes" would only repeat a field the dialogs already offer; a guid or a long
            // text is never listed.
            if (Internal.Contains(key)
                || Array.Exists(TagText.Builtin, b => string.Equals(b, key, StringComparison.OrdinalIgnoreCase))) continue;
            // A text that reads as a GlobalId, or that runs past 200 characters, is left out. It
            // would make no useful picker row.
            if (v.TryGetValue<string>(out var text) && (GlobalId.IsValid(text) || text.Length > 200)) continue;

            var field = described.FirstOrDefault(f => f.Key == key);
            yield return (key, field?.Label ?? key, field?.Kind);
        }
    }

    public static void Register(IModuleRegistry r)
    {
        r.Query("fields.available", (q, a) =>
        {
            var e = q.Model.Get((string?)a["id"] ?? "") ?? throw new CommandException("Which element?");
            return Available(q, e);
        });

        RegisterModel(r);
        FieldAliases.Register(r);
    }

    /// <summary>
    /// A stored value's shown text and kind: a structured value is read by its value; true/false is
    /// a bool, a number — or text that reads as one — is a number, anything else is text.
    /// </summary>
    private static (string shown, char kind) Stored(JsonNode? v)
    {
        // A structured value such as {"value": …} is read by its inner value, so it shows and
        // counts like a plain one.
        if (v is JsonObject ov && ov["value"] is JsonValue embedded) v = embedded; // a structured value keeps its shown text
        if (v is JsonValue b && b.TryGetValue<bool>(out var flag)) return (flag ? "yes" : "no", 'b');
        // A number stored as text still counts as a number when it parses strictly, so "2.5" pools
        // with 2.5.
        if (v is JsonValue t && t.TryGetValue<string>(out var s)) return (s, FieldValue.StrictNumber(s) != null ? 'n' : 't');

        if (Json.Number(v) is { } n) return (n.ToString("0.###", CultureInfo.InvariantCulture), 'n');
        return (v?.ToJsonString() ?? "", 't');
    }

    /// <summary>A resolved field's shown text and stored kind, by the same rule <see cref="Stored"/> applies.</summary>
    private static (string shown, char kind) Read(FieldValue v) =>
        (v.Shown, v.Number is not null ? 'n' : v.Shown is "yes" or "no" ? 'b' : 't');

    /// <summary>One field pooled across a rule's reach: how often it was filled, and a sample of what it holds.</summary>
    private sealed class Seen(string group, string token, string label)
    {
        public readonly string Group = group;
        public readonly string Token = token;
        public readonly string Label = label;
        /// <summary>The set the field belongs to, where it has one.</summary>
        public string? Set;
        /// <summary>The field's plain description.</summary>
        public string? Description;
        public int Count, Numbers, Bools, Texts;
        public readonly List<string> Examples = [];

        public void Saw(string? text, char kind, int examples)
        {
            ++Count;
            if (kind == 'n') ++Numbers; else if (kind == 'b') ++Bools; else ++Texts;

            // Examples keep the first distinct non-empty texts seen, up to the limit, in row
            // order. Duplicates and empty text never take a slot.
            if (text is { Length: > 0 } s && Examples.Count < examples && !Examples.Contains(s)) Examples.Add(s);
        }

        /// <summary>
        /// A field is "bool" or "number" only when every filled reading had that kind. A single
        /// text reading makes the whole field "text".
        /// </summary>
        public string Kind => Bools > 0 && Numbers == 0 && Texts == 0 ? "bool" : Numbers > 0 && Texts == 0 && Bools == 0 ? "number" : "text";
    }

    /// <summary>
    /// What every element of a rule's reach carries, pooled by field — what the element browser
    /// shows for the model the open rules select. Over a large reach the per-row facts are worked
    /// out on a sample of at most <paramref name="sample"/> elements (every K-th, deterministic);
    /// <c>sampled</c> says whether that happened. The element count is exact either way.
    /// </summary>
    public static JsonObject Across(IQueryContext q, ElementFilter filter, int sample = 2000, int examples = 5)
    {
        var units = DraftingResources.Book(q.Model).Units;
        var all = ElementFilter.Elements(q, filter, units);
        // This is the sampling stride. With 5000 elements and sample 2000 it is ceil(2.5) = 3, so
        // rows 0, 3, 6 and so on are worked out, 1667 rows in all. A sample of 0 counts as 1, and
        // a reach within the sample gives a stride of 1, so every row is measured.
        var step = Math.Max(1, (int)Math.Ceiling(all.Count / (double)Math.Max(1, sample)));
        var fields = new Dictionary<string, Seen>(StringComparer.OrdinalIgnoreCase);
        var described = new Dictionary<string, ClassDescriptor?>(); // one describe per class, not per row
        var kitTypes = new Dictionary<string, List<(string field, string label, string shown, char kind)>>();
        var aliases = FieldAliases.All(q.Model);
        var measured = 0; // rows worked out: every row when the reach fits, its sample when it doesn't

        for (var i = 0; i < all.Count; i++)
        {
            var e = all[i];
            // Rows off the stride still walk their stored attributes, parameters, type fields and
            // property sets, which are cheap. Only the costly readings below wait for a taken row.
            var take = i % step == 0;
            var fv = new ElementFields(q, e, units);
            // Each element gets a fresh set, so a field counts at most once per element, whichever
            // readings reach it.
            var once = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var (token, label2) in Builtins)
            {
                // An unsampled row still bumps each built-in's count, because every element
                // carries one. That keeps built-in counts exact without reading values, and no
                // example or kind is recorded.
                if (!take) { ++Saw("zensaren", token, token, null, label2).Count; continue; }
                var v = fv.Value(token);
                Add("zensaren", token, token, v.Shown, 't', null, label2, ref once);
            }

            // A class is described once and cached, including a null descriptor, so later rows of
            // the same class reuse it.
            if (!described.TryGetValue(e.Class, out var desc)) described[e.Class] = desc = q.Describe(e.Class);

            foreach (var (key, v0) in e.Attrs)
            {
                if (v0 is not JsonValue || Internal.Contains(key)
                    || Array.Exists(TagText.Builtin, b => string.Equals(b, key, StringComparison.OrdinalIgnoreCase))) continue;
                if (v0.GetValueKind() == JsonValueKind.String && ((string?)v0 is { } g && (GlobalId.IsValid(g) || g.Length > 200))) continue;
                var (shown, kind) = Stored(v0);
                Add("zensaren", key, desc?.Fields.FirstOrDefault(f => f.Key == key)?.Label ?? key, shown, kind, null, "An attribute of the element", ref once);
            }

            foreach (var entry in StoredParams(e))
            {
                var name = ((string?)entry["name"])?.Trim();
                if (name is not { Length: > 0 }) continue;
                var set = Params.SetOf(entry);
                (string shown, char kind) v;
                // A stored parameter's value is read as written. A formula's is worked out only on
                // a taken row, and other rows record it as empty text.
                if (!ParamFormulas.IsFormula(entry)) v = Stored(entry["value"]);
                else if (!take) v = ("", 't');
                else v = Read(fv.Value(set is null ? name : set + "." + name));

                // A parameter declared as a measure reads as a number once it has a value.
                var numeric = (string?)entry["kind"] is "number" or "length" or "area" or "angle" or "volume";
                // This applies only once there is a value. An empty measure keeps the kind it was
                // read with.
                if (numeric && v.shown.Length > 0) v.kind = 'n';
                Add("params", set == null ? name : $"{set}.{name}", name, v.shown, v.kind, set,
                    ParamFormulas.IsFormula(entry) ? "Your parameter, worked out by its formula" : "Your parameter", ref once);
            }

            // A parameter of its part, worked out on every ask.
            foreach (var f in DerivedFields.NamedOf(q.Model, e))
                Add("params", f.Key, f.Label, f.Shown, f.Kind == "text" ? 't' : f.Kind == "bool" ? 'b' : 'n',
                    f.Set, f.Description ?? "A parameter of its part, worked out on every ask", ref once);

            // Its type's fields, worked out once per type.
            var type = fv.Type;

            if (type != null)
            {
                // A type's rows are built once per type id and reused by every element of that
                // type.
                if (!kitTypes.TryGetValue(type.Id, out var defs))
                {
                    defs =
                    [
                        ("type.name", "name", type.Name, 't'),
                        ("type.mark", "mark", MarkRules.TypeMark(q.Model, type) ?? "", 't'),
                    ];

                    var td = q.Describe(type.Class);

                    foreach (var (key, v0) in type.Attrs)
                    {
                        if (v0 is not JsonValue || Internal.Contains(key)
                            || Array.Exists(TagText.Builtin, b => string.Equals(b, key, StringComparison.OrdinalIgnoreCase))) continue;
                        if (v0.GetValueKind() == JsonValueKind.String && ((string?)v0 is { } g && (GlobalId.IsValid(g) || g.Length > 200))) continue;
                        var (shown, kind) = Stored(v0);
                        defs.Add(("type." + key, td?.Fields.FirstOrDefault(f => f.Key == key)?.Label ?? key, shown, kind));
                    }

                    foreach (var entry in StoredParams(type))
                    {
                        var name = ((string?)entry["name"])?.Trim();
                        if (name is not { Length: > 0 }) continue;
                        var v = Stored(entry["value"]);
                        var set = Params.SetOf(entry);
                        defs.Add((set == null ? "type." + name : $"type.{set}.{name}", name, v.shown, v.kind));
                    }

                    kitTypes[type.Id] = defs;
                }

                foreach (var (field, label2, text, kind) in defs)
                {
                    // Empty type values are not counted, so the count reads as how many elements'
                    // types fill the field. The type's name is the exception and counts for every
                    // typed element.
                    if (text.Length > 0 || field == "type.name" /* named types, always */)
                        Add("type", field, label2, text, kind, null, null, ref once);
                }
            }

            // The file's own property sets — each its own group, by the set's own name: the
            // element's own first, then its type's.
            foreach (var owner in new[] { e, type })
            {
                if (owner?.Attrs["properties"] is not JsonObject set) continue;

                foreach (var (pset, dict) in set)
                    if (dict is JsonObject props)
                        foreach (var (name, value) in props)
                            if (value is { } v)
                            {
                                var (shown, kind) = Stored(v);
                                Add("pset:" + pset, pset + "." + name, name, shown, kind, pset, "From the file it came from", ref once);
                            }
            }

            // Quantities, worked-out fields, aliases and scopes are read only on taken rows. Their
            // counts are of the sample, and GroupLabel marks those groups as sampled.
            if (take)
            {
                ++measured;

                foreach (var qs in q.Quantities(e.Id))
                    foreach (var lo in qs.Quantities)
                        Add("quantities", lo.Name, lo.Label ?? lo.Name, lo.Value.ToString("0.###", CultureInfo.InvariantCulture), 'n', qs.Name, "A quantity (SI: m, m², m³, kg)", ref once);

                // Worked out on every ask, never stored: its class's derived property. An element
                // without one worked out simply has nothing to add here.
                foreach (var df in DerivedFields.Of(e.Class))
                {
                    var v = fv.Value(df.Key);
                    if (v.Exists) Add("zensaren", df.Key, df.Label, v.Shown, Read(v).kind, null, "Worked out on every ask, never stored", ref once);
                }

                foreach (var df in DerivedFields.QueriedOf(e.Class))
                {
                    var v = fv.Value(df.Key);
                    if (v.Exists) Add("zensaren", df.Key, df.Label, v.Shown, Read(v).kind, null, "Worked out on every ask, never stored", ref once);
                }

                // Your office's names (aliases), read over the rows the pass measures.
                foreach (var a in aliases)
                {
                    var v = fv.Value(a.Name);
                    if (v.Exists) Add("aliases", a.Name, a.Name, v.Shown, Read(v).kind, null, a.Description ?? "The first of: " + string.Join(", ", a.Sources), ref once);
                }

                // The names that stand further up the chains, read off this element — so the
                // count sees them.
                foreach (var scope in ParamScopes.Names)
                {
                    // The type and project scopes are skipped here. The type has its own group,
                    // and the project is the same for every element.
                    if (scope == "type" || scope == "project") continue;
                    var owner = ParamScopes.Of(q.Model, e, scope);
                    if (owner is null || owner.Id == e.Id) continue;
                    Add("scopes", scope + ".name", ScopeLabel(scope) + ": name", owner.Name, 't', null, "Its " + scope + "'s name", ref once);
                }
            }

            void Add(string group, string token, string label, string text, char kind, string? set, string? description, ref HashSet<string> o)
            {
                // The unit separator joins group and token so that no two group and token pairs
                // can run together into one key.
                if (!o.Add(group + "\u001F" + token)) return; // once per element, whatever two readings name it

                Saw(group, token, label, set, description).Saw(text, kind, examples);
            }

            Seen Saw(string group, string token, string label, string? set = null, string? description = null)
            {
                var k = group + "\u001F" + token;
                if (!fields.TryGetValue(k, out var seen)) fields[k] = seen = new Seen(group, token, label) { Set = set, Description = description };
                return seen;
            }
        }

        // A set's field gets a short name — its label alone — only where no other set's field
        // squashes to the same label and no field outside the sets already reads that way.
        var zensarenNames = fields.Values.Where(f => !f.Group.StartsWith("pset:", StringComparison.Ordinal)).Select(f => TagText.Squash(f.Token)).ToHashSet();
        // This gives a short name only where exactly one pset field squashes to that label and no
        // non-pset token squashes the same way. Two sets that both carry "FireRating", for
        // example, get no short name.
        var short_ = fields.Values.Where(f => f.Group.StartsWith("pset:", StringComparison.Ordinal))
            .GroupBy(f => TagText.Squash(f.Label))
            .Where(g => g.Count() == 1 && !zensarenNames.Contains(g.Key))
            .Select(g => g.Single()).ToHashSet();

        var builtinOrder = Builtins.Select(b => b.token).ToList();

        var groups = new JsonArray();

        foreach (var g in fields.Values.GroupBy(f => f.Group).OrderBy(g => GroupRank(g.Key)).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            var (id, label, sampled) = GroupLabel(g.Key);
            // Built-ins keep their declared order ahead of everything else. The rest sort by
            // label, ignoring case and comparing digits as numbers, so "Level 2" sorts before
            // "Level 10".
            var entries = g.OrderBy(f => builtinOrder.IndexOf(f.Token) is var i && i >= 0 ? i : int.MaxValue).ThenBy(f => f.Label, StringComparer.Create(CultureInfo.InvariantCulture, CompareOptions.IgnoreCase | CompareOptions.NumericOrdering)).ToList();

            groups.Add(new JsonObject
            {
                ["id"] = id, ["label"] = label,
                ["sampled"] = sampled && measured < all.Count,
                // The property set the group stands for, for the file's own sets.
                ["set"] = g.Key.StartsWith("pset:", StringComparison.Ordinal) ? g.Key[5..] : null,
                ["fields"] = new JsonArray(entries.Select(f => (JsonNode)new JsonObject
                {
                    ["token"] = f.Token, ["label"] = f.Label, ["kind"] = f.Kind, ["count"] = f.Count,
                    ["examples"] = new JsonArray(f.Examples.Select(x => (JsonNode)x).ToArray()),
                    // The label alone, where it names this field unambiguously; else null.
                    ["set"] = f.Set, ["short"] = short_.Contains(f) ? f.Label : null,
                    ["description"] = f.Description,
                }).ToArray())
            });
        }

        return new JsonObject { ["elements"] = all.Count, ["sample"] = measured, ["groups"] = groups };

        // One dialog group's id, label and whether its count was of a sample.
        static (string id, string label, bool sampled) GroupLabel(string id) => id switch
        {
            "zensaren" => (id, "Zensaren", false),
            "type" => (id, "Its type", false),
            "quantities" => (id, "Its quantities", true),
            "params" => (id, "Its parameters", false),
            "aliases" => (id, "Your office's names (aliases)", true),
            "scopes" => (id, "Its storey, building, group…", true),
            _ => (id, id[5..] /* pset: */, false),
        };

        // Where the groups sort in the picker: the file's own sets before the scopes.
        static int GroupRank(string id) => id switch
        {
            "zensaren" => 0, "type" => 1, "quantities" => 2, "params" => 3, "aliases" => 4, "scopes" => 6, _ => 5,
        };
    }

    /// <summary>Distinct values of a field across the reach, with how many elements take each.</summary>
    public static JsonObject Values(IQueryContext q, string field, ElementFilter filter, int limit = 200, int max = 100000)
    {
        var units = DraftingResources.Book(q.Model).Units;
        var all = ElementFilter.Elements(q, filter, units);
        var counts = new Dictionary<string, (int count, double? number)>(StringComparer.OrdinalIgnoreCase);
        var measured = 0;
        var missing = 0;
        // A field is read as a facet only when it has a facet's form and names a known facet.
        // Anything else goes through the element's ordinary field reading.
        var isFacet = ElementFacets.Is(field) && ElementFacets.Known(field);
        var facetCtx = isFacet ? new ElementFilter.Context(q, null, units) : null;

        // @class counts an element once, by its first value; @phase and @demolished by their
        // last — the current state.
        var firstOnly = field == "@class";
        var lastOnly = field == "@phase" || field == "@demolished";

        foreach (var e in all.Take(max))
        {
            if (facetCtx is not null)
            {
                var shows = ElementFacets.Values(facetCtx, e, field);
                // An element with no value counts as missing, not toward "count". So count plus
                // missing equals the elements walked, which is at most max.
                if (shows.Count == 0) { ++missing; continue; }

                ++measured;

                // A facet can give several values for one element. @class counts only the first,
                // @phase and @demolished only the last, and other facets count each value.
                foreach (var shown in firstOnly ? shows.Take(1) : lastOnly ? shows.TakeLast(1) : shows)
                    counts[shown] = counts.TryGetValue(shown, out var seen)
                        ? (seen.count + 1, seen.number)
                        : (1, FieldValue.StrictNumber(shown));
            }
            else
            {
                var read = new ElementFields(q, e, units).Value(field);
                if (!read.Exists) { ++missing; continue; }

                ++measured;
                var shownValue = read.Shown;
                counts[shownValue] = counts.TryGetValue(shownValue, out var seen)
                    ? (seen.count + 1, seen.number)
                    : (1, read.Number);
            }
        }

        // A field whose every value parses as a number orders and picks as a number.
        var numeric = counts.Count > 0 && counts.Values.All(c => c.number is not null);

        // Ordering compares the numbers themselves, so 9 sorts before 10. A text sort would put
        // "10" before "9".
        var ordered = numeric
            ? counts.OrderBy(kv => kv.Value.number)
            : counts.OrderBy(kv => kv.Key, StringComparer.Create(CultureInfo.InvariantCulture, CompareOptions.IgnoreCase | CompareOptions.NumericOrdering));

        return new JsonObject
        {
            ["field"] = field, ["kind"] = numeric ? "number" : "text",
            ["elements"] = all.Count, ["count"] = measured, ["missing"] = missing,
            ["values"] = new JsonArray(ordered.Take(limit).Select(kv => (JsonNode)new JsonObject { ["value"] = kv.Key, ["count"] = kv.Value.count }).ToArray()),
            ["truncated"] = counts.Count > limit,
            ["sampled"] = all.Count > max,
        };
    }

    /// <summary>
    /// A number given by the caller is clamped into [min, max] and truncated to an int. Anything
    /// that does not read as a number gets the fallback.
    /// </summary>
    private static int Int(JsonNode? n, int fallback, int min, int max) =>
        Json.Number(n) is { } d ? (int)Math.Clamp(d, min, max) : fallback;

    private static void RegisterModel(IModuleRegistry r)
    {
        // The caller's sample is clamped to 10 through 1,000,000, and examples to 1 through 50.
        r.Query("fields.model", (q, a) => Across(q, ElementFilter.Check(a["filter"]), Int(a["sample"], 2000, 10, 1000000), Int(a["examples"], 5, 1, 50)));

        r.Query("fields.values", (q, a) =>
        {
            var field = ((string?)a["field"])?.Trim() is { Length: > 0 } f ? f : throw new CommandException("Which field?");

            return Values(q, field, ElementFilter.Check(a["filter"]), Int(a["limit"], 200, 1, 10000), Int(a["max"], 100000, 1, 10000000));
        });

        r.Query("fields.read", (q, a) =>
        {
            var e = q.Model.Get((string?)a["id"] ?? "") ?? throw new CommandException("Which element?");
            var fields = new ElementFields(q, e);

            return new JsonObject
            {
                ["values"] = new JsonArray((a["fields"] as JsonArray ?? []).Select(x => (string?)x).OfType<string>()
                    .Select(f =>
                    {
                        var v = fields.Value(f);
                        return (JsonNode)new JsonObject { ["field"] = f, ["value"] = v.Exists ? v.Shown : null, ["number"] = v.Number };
                    }).ToArray()),
            };
        });
    }
}
