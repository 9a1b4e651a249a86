namespace Zensaren.Ifc;

using Zensaren.Model;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

/// Round-trip for the property, type, material, port and group structure a source file carries but the model does not hold. The reader snapshots it into one payload per element plus shared records for types, materials and groups; the writer re-emits it under the host element. The file's own GLOBAL_IDs are kept wherever two payloads agree on them.
public static class IfcCarry
{
    public sealed record Shared(string Id, JsonObject Attrs);

    /// Snapshots an element's carried structure: its property sets (minus intent sets and those `keep` refuses), its type and material as shared records, its ports with their connections, and its groups. `numbers` is passed on to the property sets' snapshots.
    public static (JsonObject attrs, List<Shared> shared) Capture(StepFile f, Index ix, StepEntity e, string seed, System.Func<string, bool>? keep = null, bool numbers = false)
    {
        var shared = new List<Shared>();
        var attrs = new JsonObject { ["e"] = Snapshot(f, e.Id, root: true) };
        var defs = new JsonArray();
        foreach (var (gid, set) in ix.Defs.GetValueOrDefault(e.Id) ?? new())
        {
            var ent = f.Entities.GetValueOrDefault(set);
            if (ent is null || ent.Type == "IFCPROPERTYSET" && IfcExport.IsIntentSet(IfcModel.Str(ent[2]))) continue;
            if (keep is not null && !keep(IfcModel.Str(ent[2]))) continue;
            var snap = Snapshot(f, set, root: true, numbers: numbers);
            if (snap is null) continue;
            defs.Add(new JsonObject { ["rel"] = gid, ["d"] = snap });
        }
        if (defs.Count > 0) attrs["defs"] = defs;
        if (ix.TypeOf.TryGetValue(e.Id, out var t))
        {
            var id = Record(f, ix, t.t, seed, "type", shared);
            if (id is not null) attrs["type"] = new JsonObject { ["rel"] = t.gid, ["record"] = id };
        }
        if (ix.MaterialOf.TryGetValue(e.Id, out var m))
        {
            var id = Record(f, ix, m.t, seed, "material", shared);
            if (id is not null) attrs["material"] = new JsonObject { ["rel"] = m.gid, ["record"] = id };
        }
        var ports = new JsonArray();
        var connects = new JsonArray();
        foreach (var (gid, port) in ix.Ports.GetValueOrDefault(e.Id) ?? new())
        {
            var snap = Snapshot(f, port, root: true);
            if (snap is null) continue;
            ports.Add(new JsonObject { ["rel"] = gid, ["p"] = snap });
            foreach (var (cgid, other) in ix.Connects.GetValueOrDefault(port) ?? new())
            {
                var b2 = GidOf(f, other);
                var a = GidOf(f, port);
                if (a is null || b2 is null) continue;
                connects.Add(new JsonObject { ["rel"] = cgid, ["a"] = a, ["b"] = b2 });
            }
        }
        if (ports.Count > 0) attrs["ports"] = ports;
        if (connects.Count > 0) attrs["connects"] = connects;
        var groups = new JsonArray();
        foreach (var (gid, g) in ix.Groups.GetValueOrDefault(e.Id) ?? new())
        {
            var id = Record(f, ix, g, seed, "group", shared, ix.ServicesOf.GetValueOrDefault(g));
            if (id is not null) groups.Add(new JsonObject { ["rel"] = gid, ["record"] = id });
        }
        if (groups.Count > 0) attrs["groups"] = groups;
        return (attrs, shared);
    }

    /// The name a record carries at argument 2 where the record is a type or a style; null otherwise.
    public static string? RecordName(JsonObject attrs)
    {
        if (attrs[Snap] is JsonObject a && (string?)a["t"] is { } ct && (ct.EndsWith("TYPE", StringComparison.Ordinal) || ct.EndsWith("STYLE", StringComparison.Ordinal)) && a["a"] is JsonArray aa && aa.Count > 2 && (string?)aa[2] is { } raw && raw.Length >= 2 && raw[0] == '\'' && raw[^1] == '\'') return StepFile.Decode(raw[1..^1].Replace("''", "'"));
        return null;
    }

    public const string Snap = "snap";
    public const string Services = "services";

    /// A shared record for one entity, made once per file and added to `into` each time it is reached; null where the entity cannot be snapshotted.
    static string? Record(StepFile f, Index ix, int id, string seed, string kind, List<Shared> into, string? services = null)
    {
        // GetOrAdd makes each referenced entity's record once per file even when many elements
        // reach it; a null result is cached too, so a failed snapshot is not retried.
        var shared = ix.Records.GetOrAdd(id, _ =>
        {
            var snap = Snapshot(f, id, root: true);
            if (snap is null) return null!;
            // The record id comes from the entity's GLOBAL_ID when it has one, else from its
            // snapshot text, so identical entities without ids collapse into one record.
            var key = GidOf(f, id) ?? snap.ToJsonString();
            var attrs = new JsonObject { [Snap] = snap };
            if (services is not null) attrs[Services] = services;
            // The kind is part of the hash input, so one entity reached as a type and as a group
            // still gives two distinct record ids.
            return new Shared(Step.Guid(seed, "ifc-record\n" + kind + "\n" + key), attrs);
        });
        if (shared is null) return null;
        into.Add(shared);
        return shared.Id;
    }

    /// <summary>
    /// A GLOBAL_ID is 22 characters; anything else, or a value GlobalId.IsValid rejects, counts as
    /// absent so callers fall back to a derived or content key.
    /// </summary>
    static string? Gid(StepEntity r) => r[0] is string s && s.Length == 22 && GlobalId.IsValid(s) ? s : null;

    static string? GidOf(StepFile f, int id) => f.Entities.GetValueOrDefault(id) is { } e ? Gid(e) : null;

    static IEnumerable<int> Refs(object? v) => v is List<object> xs ? xs.OfType<StepRef>().Select(x => x.Id) : v is StepRef r ? new[]{r.Id} : System.Array.Empty<int>();

    /// Kinds a snapshot follows through a reference.
    static bool Follows(string type) => type.StartsWith("IFCPROPERTY", StringComparison.Ordinal) || type.StartsWith("IFCQUANTITY", StringComparison.Ordinal) || type == "IFCCOMPLEXPROPERTY" || type == "IFCPHYSICALCOMPLEXQUANTITY" || type == "IFCELEMENTQUANTITY"
        || type.EndsWith("UNIT", StringComparison.Ordinal) || type == "IFCDERIVEDUNITELEMENT" || type == "IFCDIMENSIONALEXPONENTS" || type == "IFCMEASUREWITHUNIT"
        || type.StartsWith("IFCMATERIAL", StringComparison.Ordinal) || type.EndsWith("PROFILEDEF", StringComparison.Ordinal) || type == "IFCCARTESIANPOINT" || type == "IFCDIRECTION" || type == "IFCAXIS2PLACEMENT2D" || ProfileGeometry.Contains(type);

    /// Curves and operators a profile's geometry is built from.
    static readonly HashSet<string> ProfileGeometry = new()
    {
        "IFCPOLYLINE", "IFCCOMPOSITECURVE", "IFCCOMPOSITECURVESEGMENT", "IFCINDEXEDPOLYCURVE", "IFCCARTESIANPOINTLIST2D", "IFCTRIMMEDCURVE", "IFCCIRCLE", "IFCELLIPSE", "IFCLINE", "IFCVECTOR", "IFCBSPLINECURVEWITHKNOTS", "IFCRATIONALBSPLINECURVEWITHKNOTS", "IFCCARTESIANTRANSFORMATIONOPERATOR2D", "IFCCARTESIANTRANSFORMATIONOPERATOR2DNONUNIFORM",
    };

    /// One entity and what it references, as `{ t, a }` with each argument in STEP text or a nested snapshot. A root entity is taken whatever its kind; below it only kinds `Follows` names. With `numbers` a single value's typed text is replaced by the head `IfcValueText` parses from it. A snapshot of an IFC2X3 file is padded with `$` to the arity IFC4 gives its class.
    public static JsonObject? Snapshot(StepFile f, int id, bool root = false, int depth = 0, bool numbers = false)
    {
        const int MaxDepth = 16;
        // The depth cap ends reference cycles and runaway nesting; past 16 levels the branch
        // yields null, which makes the parent drop it to `$` or fail.
        if (depth > MaxDepth || f.Entities.GetValueOrDefault(id) is not { } e || (!root && !Follows(e.Type)) || Ifc4Lacks.Contains(e.Type)) return null;
        var geometric = Geometric(e.Type);
        var a = new JsonArray();
        for (var i = 0; i < e.Args.Count; i++)
        {
            // The first argument of an SI unit is written as `*`, so the unit never carries a
            // reference to a dimension entity.
            if (e.Type == "IFCSIUNIT" && i == 0) { a.Add("*"); continue; }
            // Only argument 2 of a single-value property is normalised, and only when its typed
            // text parses; otherwise the value is kept as read.
            if (numbers && i == 2 && e.Type == "IFCPROPERTYSINGLEVALUE" && e.Args[i] is StepTyped nv && nv.Value is string ns && IfcValueText.Parse(ns) is { } parsed)
            {
                a.Add(parsed.Item1);
                continue;
            }
            // One argument that cannot be carried voids the whole snapshot rather than leaving a
            // half-written entity.
            if (Arg(f, e.Args[i], depth, numbers, geometric) is not { } node) return null;
            a.Add(node);
        }
        if (f.Schema.StartsWith("IFC2X3", StringComparison.OrdinalIgnoreCase))
        {
            // Classes listed in Ifc4Counts are padded to that count; a root door or window with 10
            // arguments goes to 13, and a root of 8 arguments whose class has a predefined type
            // goes to 9. Anything else is left as it is.
            var q = Ifc4Counts.TryGetValue(e.Type, out var n) ? n : root && (e.Type is "IFCDOOR" or "IFCWINDOW") && a.Count == 10 ? 13 : root && a.Count == 8 && IfcExport.HasPredefined(e.Type) ? 9 : 0;
            while (a.Count < q) a.Add("$");
        }
        return new JsonObject { ["t"] = e.Type, ["a"] = a };
    }

    /// Profile geometry is carried whole or not at all: an unfollowed reference inside it voids the snapshot rather than becoming `$`.
    static bool Geometric(string type) => type.EndsWith("PROFILEDEF", StringComparison.Ordinal) || ProfileGeometry.Contains(type);

    /// A reference the snapshot may drop to `$`: one that names nothing, or an entity the snapshot does not follow.
    static bool Unfollowed(StepFile f, StepRef r, bool strict) => !strict && (f.Entities.GetValueOrDefault(r.Id) is not { } er || !Follows(er.Type) || Ifc4Lacks.Contains(er.Type));

    static JsonNode? Arg(StepFile f, object? v, int depth, bool numbers, bool strict)
    {
        // A reference that resolves to nothing or to an unfollowed kind becomes `$`, except inside
        // strict geometry, where it returns null and voids the parent.
        if (v is StepRef r) return (JsonNode?)Snapshot(f, r.Id, depth: depth + 1, numbers: numbers) ?? (Unfollowed(f, r, strict) ? "$" : null);
        if (v is List<object> l && l.Any(x => x is StepRef))
        {
            var xs = new List<JsonNode?>();
            var dropped = 0;
            foreach (var x in l)
            {
                if (x is not StepRef xr) { xs.Add(Text(x)); continue; }
                if (Snapshot(f, xr.Id, depth: depth + 1, numbers: numbers) is { } s) xs.Add(s);
                else if (Unfollowed(f, xr, strict)) dropped++;
                else return null;
            }
            // A list that lost any member is replaced by `$` as a whole, so a partial list is
            // never written.
            return dropped > 0 ? "$" : new JsonArray(xs.ToArray());
        }
        return Text(v);
    }

    /// Attribute counts IFC4 gives these classes.
    static readonly Dictionary<string, int> Ifc4Counts = new()
    {
        ["IFCMATERIAL"] = 3,
        ["IFCMATERIALLAYER"] = 7,
        ["IFCMATERIALLAYERSET"] = 3,
        ["IFCMATERIALLAYERSETUSAGE"] = 5,
        ["IFCDISTRIBUTIONPORT"] = 10,
        ["IFCPROPERTYBOUNDEDVALUE"] = 6,
        ["IFCPROPERTYTABLEVALUE"] = 8,
        ["IFCQUANTITYLENGTH"] = 5,
        ["IFCQUANTITYAREA"] = 5,
        ["IFCQUANTITYVOLUME"] = 5,
        ["IFCQUANTITYCOUNT"] = 5,
        ["IFCQUANTITYWEIGHT"] = 5,
        ["IFCQUANTITYTIME"] = 5,
    };

    /// Classes IFC4 no longer has; a snapshot never carries them.
    static HashSet<string> Ifc4Lacks = new() { "IFCELECTRICALELEMENT", "IFCEQUIPMENTELEMENT", "IFCELECTRICDISTRIBUTIONPOINT", "IFCELECTRICHEATERTYPE", "IFCGASTERMINALTYPE", "IFCELECTRICALBASEPROPERTIES" };

    /// The STEP text of a plain argument value.
    public static string Text(object? v) => v switch
    {
        null => "$",
        string s => Step.S(s),
        double d => Real(d),
        long n => n.ToString(CultureInfo.InvariantCulture),
        StepEnum e => Step.E(e.Value),
        StepTyped t => $"{t.Type}({Text(t.Value)})",
        List<object> l => Step.L(l.Select(Text)),
        _ => "$",
    };

    static string Real(double d)
    {
        // STEP has no text for NaN or infinity, so such values are written as 0.
        if (!double.IsFinite(d)) return "0.";
        var r = d.ToString("R", CultureInfo.InvariantCulture);
        if (r.Contains('.')) return r;
        var i = r.IndexOfAny(new[]{'E', 'e'});
        // STEP reals need a decimal point: 1E+20 becomes 1.E+20 and 5 becomes 5.
        return i < 0 ? r + "." : r[..i] + "." + r[i..];
    }

    /// Writes carried payloads back as STEP lines on host elements; an identical line is written once however many times it is reached.
    public sealed class Writer
    {
        Step f;
        readonly Dictionary<string, string> written = new(), gidContent = new(), ports = new();
        readonly Dictionary<(string cls, string gid), (string relating, List<string> related)> rels = new();
        readonly List<(string gid, string a, string b)> connects = new();
        readonly Dictionary<string, string?> services = new();

        public Writer(Step f) => this.f = f;

        /// Writes one snapshot. A `replace` value supplies the text for an argument; null falls back to writing the value as it was read. A GLOBAL_ID already written with other content is replaced by one derived from `owner`.
        public string Emit(JsonObject snap, string owner, System.Func<int, string?>? replace = null)
        {
            var t = (string)snap["t"]!;
            var node = snap["a"] as JsonArray ?? new JsonArray();
            var args = new string[node.Count];
            for (var i = 0; i < node.Count; i++)
            {
                args[i] = replace?.Invoke(i) ?? ArgText(node[i], owner);
            }
            // A quoted 22-character GLOBAL_ID is 24 characters with its quotes, so only such a
            // first argument is treated as an id and unquoted here.
            var sig = args.Length > 0 && args[0].Length == 24 && args[0][0] == '\'' ? args[0][1..^1] : null;
            var tail = t + "(" + string.Join(",", args) + ")";
            // Dedup is on the full line text, so the same snapshot reached from several elements
            // yields one STEP entity and the same reference every time.
            if (written.TryGetValue(tail, out var hit)) return hit;
            if (sig is not null && GlobalId.IsValid(sig))
            {
                var content = t + "(" + string.Join(",", args.Skip(1)) + ")";
                // The same GLOBAL_ID with different content after it would make two entities share
                // an id, so the later one gets an id derived from the owner and the original one;
                // identical content keeps the file's id.
                if (gidContent.TryGetValue(sig, out var seen) && seen != content)
                {
                    args[0] = Step.S(Step.Guid(owner, sig));
                    tail = t + "(" + string.Join(",", args) + ")";
                    // The derived id is stable for one owner and id, so a second hit from the same
                    // owner reuses the line written the first time.
                    if (written.TryGetValue(tail, out hit)) return hit;
                }
                else gidContent[sig] = content;
            }
            return written[tail] = f.Add(t, args);
        }

        string ArgText(JsonNode? n, string owner) => n switch
        {
            JsonObject o => Emit(o, owner),
            JsonArray l => Step.L(l.Select(x => x is JsonObject o ? Emit(o, owner) : (string?)x ?? "$")),
            _ => (string?)n ?? "$"
        };

        public static string? ArgOf(JsonObject own, int i) => own["e"]?["a"] is JsonArray a && i < a.Count && a[i] is JsonValue v ? (string?)v : null;
        public static (string type, int arity)? ClassOf(JsonObject own) => own["e"] is JsonObject e && (string?)e["t"] is { } t ? (t, (e["a"] as JsonArray)?.Count ?? 0) : null;

        /// The names of the carried property sets.
        public static IEnumerable<string> SetNames(JsonObject own) => (own["defs"] as JsonArray)?.OfType<JsonObject>().Select(d => d["d"] is JsonObject s ? Name(s) : null).OfType<string>() ?? Array.Empty<string>();

        static string? Name(JsonObject snap, int at = 2) => snap["a"] is JsonArray a && at < a.Count && a[at] is JsonValue v ? Unquote((string?)v) : null;

        static string? Unquote(string? literal) => literal is { Length: >= 2 } s && s[0] == '\'' && s[^1] == '\'' ? StepFile.Decode(s[1..^1].Replace("''", "'")) : null;

        /// Writes an element's carried payload under `entity`: its property sets except those named in `skip` (a set named in `user` gets the element's values through `single`), its type, material, ports, connections and groups. The relationships are collected and written by `Finish`.
        public void Element(IModelView m, JsonObject own, string entity, string owner, IReadOnlyDictionary<string, List<(string gid, string value)>> user, IReadOnlySet<string> skip, Func<string, string, string> single)
        {
            foreach (var d in (own["defs"] as JsonArray)?.OfType<JsonObject>() ?? Array.Empty<JsonObject>())
            {
                if (d["d"] is not JsonObject set) continue;
                var name = Name(set);
                if (name is not null && skip.Contains(name)) continue;
                var values = name is not null ? user.GetValueOrDefault(name) : null;
                // Only a property set named in `user` has its property list (argument 4) rebuilt;
                // every other set is written exactly as carried.
                var id = values is not null && (string)set["t"]! == "IFCPROPERTYSET" ? Emit(set, owner, i => i == 4 ? Patched(set, owner, values, single) : null) : Emit(set, owner);
                Relate("IFCRELDEFINESBYPROPERTIES", (string)d["rel"]!, owner, "defs:" + name, id, entity);
            }
            if (own["type"] is JsonObject t && Record(m, t) is { } type)
                Relate("IFCRELDEFINESBYTYPE", (string)t["rel"]!, owner, "type", Emit(type, owner), entity);
            if (own["material"] is JsonObject mt && Record(m, mt) is { } mat)
                Relate("IFCRELASSOCIATESMATERIAL", (string)mt["rel"]!, owner, "material", Emit(mat, owner), entity);
            foreach (var p in (own["ports"] as JsonArray)?.OfType<JsonObject>() ?? Array.Empty<JsonObject>())
                if (p["p"] is JsonObject snap) { var id = Emit(snap, owner); if (ArgTextOf(snap, 0) is { } gid) ports[gid] = id; Relate("IFCRELNESTS", (string)p["rel"]!, owner, "ports", entity, id); }
            foreach (var c in (own["connects"] as JsonArray)?.OfType<JsonObject>() ?? Array.Empty<JsonObject>())
                if ((string?)c["a"] is { } a && (string?)c["b"] is { } b)
                    connects.Add(((string?)c["rel"] ?? Step.Guid(owner, "connects/" + a + "/" + b), a, b));
            foreach (var g in (own["groups"] as JsonArray)?.OfType<JsonObject>() ?? Array.Empty<JsonObject>())
                if (Record(m, g) is { } snap)
                {
                    var id = Emit(snap, owner);
                    var e = m.Get((string?)g["record"] ?? "");
                    Relate("IFCRELASSIGNSTOGROUP", (string)g["rel"]!, owner, "group", id, entity);
                    // The first service link seen for a group is kept; later elements reaching the
                    // same group do not overwrite it.
                    if (!services.ContainsKey(id)) services[id] = e?.Str(Services);
                }
        }

        static string? ArgTextOf(JsonObject snap, int i) => snap["a"] is JsonArray a && i < a.Count && (string?)a[i] is { Length: 24 } s ? s[1..^1] : null;

        /// The set's property list with the element's values in place of the carried properties of the same name, followed by each value the set did not carry.
        string Patched(JsonObject set, string owner, List<(string name, string value)> values, Func<string, string, string> single)
        {
            var items = new List<string>();
            var done = new HashSet<string>();
            foreach (var n in (set["a"] as JsonArray)?[4] as JsonArray ?? new JsonArray())
            {
                if (n is not JsonObject p) continue;
                var pname = Name(p, 0);
                // A carried property whose name the element supplies is replaced by the element's
                // value, matched on the first entry of that name.
                var at = values.FindIndex(v => v.name == pname);
                if (pname is not null && at >= 0)
                {
                    items.Add(single(pname, values[at].value));
                    done.Add(pname);
                }
                else items.Add(Emit(p, owner));
            }
            foreach (var (name, value) in values)
                if (done.Add(name)) items.Add(single(name, value));
            return Step.L(items);
        }

        /// The snapshot a record link names, where the model holds that record.
        static JsonObject? Record(IModelView m, JsonObject link) => (string?)link["record"] is { } id && m.Get(id) is { Class: "ZensarenIfcRecord" } e ? e.Attrs[Snap] as JsonObject : null;

        /// Collects one related element under a relationship; a carried GLOBAL_ID already relating something else gets one derived from `owner`.
        void Relate(string cls, string? gid, string owner, string key, string relating, string related)
        {
            var id = gid is not null && GlobalId.IsValid(gid) ? gid : Step.Guid(owner, "carried/" + key);
            if (!rels.TryGetValue((cls, id), out var rel)) rels[(cls, id)] = rel = (relating, new List<string>());
            // One carried relationship id that would relate two different objects is split: the
            // second relating object gets an id derived from the owner and the first id.
            if (rel.relating != relating)
            {
                id = Step.Guid(owner, id);
                if (!rels.TryGetValue((cls, id), out rel)) rels[(cls, id)] = rel = (relating, new List<string>());
            }
            // A related element is listed once per relationship however often it is reached.
            if (!rel.related.Contains(related)) rel.related.Add(related);
        }

        /// Writes the collected relationships: the carried ones, the port connections whose both ends were written, and each group's service link to `building`.
        public void Finish(string building)
        {
            foreach (var ((cls, gid), (relating, related)) in rels)
            {
                var s = Step.S(gid);
                var rs = Step.L(related);
                switch (cls)
                {
                    // IFCRELNESTS puts the relating object before the related list, and
                    // IFCRELASSIGNSTOGROUP puts the group last after an object-type `$`; the
                    // remaining kinds take related then relating.
                    case "IFCRELNESTS": f.Add(cls, new[] { s, "$", "$", "$", relating, rs }); break;
                    case "IFCRELASSIGNSTOGROUP": f.Add(cls, new[] { s, "$", "$", "$", rs, "$", relating }); break;
                    default: f.Add(cls, new[] { s, "$", "$", "$", rs, relating }); break;
                }
            }
            var seen = new HashSet<string>();
            foreach (var (gid, a, b) in connects)
                if (ports.TryGetValue(a, out var pa) && ports.TryGetValue(b, out var pb) && seen.Add(gid))
                    f.Add("IFCRELCONNECTSPORTS", new[] { Step.S(gid), "$", "$", "$", pa, pb, "$" });
            foreach (var (group, gid) in services)
                if (gid is not null && GlobalId.IsValid(gid) && building.Length > 0)
                    f.Add("IFCRELSERVICESBUILDINGS", new[] { Step.S(gid), "$", "$", "$", group, Step.L(new[] { building }) });
        }
    }

    public sealed class Index
    {
        internal readonly ConcurrentDictionary<int, Shared> Records = new();
        public readonly Dictionary<int, List<(string gid, int set)>> Defs = new();
        public readonly Dictionary<int, (string gid, int t)> TypeOf = new();
        public readonly Dictionary<int, (string gid, int t)> MaterialOf = new();
        public readonly Dictionary<int, List<(string gid, int port)>> Ports = new();
        public readonly Dictionary<int, List<(string gid, int other)>> Connects = new();
        public readonly Dictionary<int, List<(string gid, int t)>> Groups = new();
        public readonly Dictionary<int, string> ServicesOf = new();

        public Index(StepFile f)
        {
            // The relating object is the entity reference at index 5; anything else there is not followed
            void Add<T>(Dictionary<int, List<T>> d, int key, T value)
            {
                if (!d.TryGetValue(key, out var l)) l = d[key] = new();
                l.Add(value);
            }
            // Each relating object is read at index 5; a relationship that holds anything other
            // than a reference there is skipped.
            static StepRef? TypeRef(StepEntity r) => r[5] switch { StepRef t => t, _ => null };

            foreach (var r in f.OfType("IFCRELDEFINESBYPROPERTIES"))
                if (TypeRef(r) is { } rt)
                    foreach (var o in Refs(r[4])) Add(Defs, o, (Gid(r), rt.Id));
            foreach (var r in f.OfType("IFCRELDEFINESBYTYPE"))
                if (TypeRef(r) is { } rt)
                    foreach (var o in Refs(r[4])) TypeOf[o] = (Gid(r), rt.Id);
            foreach (var r in f.OfType("IFCRELASSOCIATESMATERIAL"))
                if (TypeRef(r) is { } rt)
                    foreach (var o in Refs(r[4])) MaterialOf[o] = (Gid(r), rt.Id);
            foreach (var r in f.OfType("IFCRELNESTS"))
                if (r[4] is StepRef rt)
                    foreach (var c in Refs(r[5]))
                    {
                        var ent = f.Entities.GetValueOrDefault(c);
                        if (ent is not null && ent.Type == "IFCDISTRIBUTIONPORT") Add(Ports, rt.Id, (Gid(r), c));
                    }
            foreach (var r in f.OfType("IFCRELCONNECTSPORTTOELEMENT"))
                if (r[4] is StepRef p && r[5] is StepRef el) Add(Ports, el.Id, (Gid(r), p.Id));
            foreach (var r in f.OfType("IFCRELCONNECTSPORTS"))
                if (r[4] is StepRef pa && r[5] is StepRef pb) Add(Connects, pa.Id, (Gid(r), pb.Id));
            foreach (var r in f.OfType("IFCRELASSIGNSTOGROUP"))
                if (r[6] is StepRef gr)
                    foreach (var o in Refs(r[4])) Add(Groups, o, (Gid(r), gr.Id));
            foreach (var r in f.OfType("IFCRELSERVICESBUILDINGS"))
                if (r[4] is StepRef b) ServicesOf[b.Id] = Gid(r);
        }
    }
}
