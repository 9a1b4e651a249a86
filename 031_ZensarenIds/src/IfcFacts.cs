/*
 * Indexes an IFC model read from a STEP file, then answers questions about its objects: their
 * type, parent edges, predefined type, attributes, properties and quantities, classifications and
 * material names. The constructor walks the rooted entities once. It records each entity by id,
 * turns each IFCREL* entity into entries in per-object dictionaries keyed by the related object's
 * id, and keeps the remaining non-property-definition entities as Objects. It then links material
 * property sets to their materials and reads the project's units. Query methods resolve ids
 * through Get and read these dictionaries; Properties also stores each result in _props.
 */
using Zensaren.Ifc;

namespace Zensaren.Ids;

public sealed class IfcFacts
{
    /// <summary>
    /// A single label, one string containing a space, used for both void and fill edges, so Parents
    /// reports both kinds the same way.
    /// </summary>
    public const string VoidsFills = "IFCRELVOIDSELEMENT IFCRELFILLSELEMENT";
    public StepFile File { get; }
    public string Schema { get; }

    public IReadOnlyList<StepEntity> Objects { get; }
    /// <summary>
    /// Every rooted entity by id; Get falls back to parsing File.Entities for any id not found
    /// here.
    /// </summary>
    readonly Dictionary<int, StepEntity> _byId = new();
    /// <summary>
    /// Object id to relating type id; a later IFCRELDEFINESBYTYPE naming the same object overwrites
    /// the earlier one.
    /// </summary>
    readonly Dictionary<int, int> _typeOf = new();
    /// <summary>
    /// Object id to property-definition ids, in file order, with duplicates kept; _classifications
    /// and _materials below follow the same pattern.
    /// </summary>
    readonly Dictionary<int, List<int>> _definitions = new();
    readonly Dictionary<int, List<int>> _classifications = new();
    readonly Dictionary<int, List<int>> _materials = new();
    // decomposition edge and the rel it came through
    readonly Dictionary<int, List<(string Rel, int Parent)>> _parents = new();
    /// <summary>
    /// Material entity id to the ids of the material property entities that reference it.
    /// </summary>
    readonly Dictionary<int, List<int>> _materialProperties = new();
    /// <summary>
    /// Unit type enum text, such as LENGTHUNIT, to the factor IfcUnits.Factor returned for the
    /// project's unit of that type.
    /// </summary>
    readonly Dictionary<string, double> _units = new();
    readonly Dictionary<int, List<IfcProp>> _props = new();

    public IfcFacts(StepFile file, CancellationToken stop = default)
    {
        File = file;
        var s = file.Schema.ToUpperInvariant();
        // The order of tests matters: "IFC4X3..." also starts with "IFC4", so it must be tested
        // first. For example, "ifc4x3_add1" becomes IFC4X3_ADD2. Unmatched schemas stay as their
        // upper-cased text.
        Schema = s.StartsWith("IFC4X3", StringComparison.Ordinal) ? "IFC4X3_ADD2"
            : s.StartsWith("IFC2X3", StringComparison.Ordinal) ? "IFC2X3"
            : s.StartsWith("IFC4", StringComparison.Ordinal) ? "IFC4" : s;
        var objects = new List<StepEntity>();
        int n = 0;
        foreach (var e in file.Rooted)
        {
            // Cancellation is checked once per 4096 entities, when n reaches 4096, 8192 and so on.
            if ((++n & 0xFFF) == 0) stop.ThrowIfCancellationRequested();
            _byId[e.Id] = e;
            // Relations and the listed property definitions are still stored in _byId but never
            // appear in Objects.
            if (e.Type.StartsWith("IFCREL", StringComparison.Ordinal)) Relationship(e);
            else if (!PropertyDefinitions.Contains(e.Type)) objects.Add(e);
        }
        Objects = objects;
        // IFC4 IfcMaterialProperties points to its material at argument 3, and IFC2X3 extended
        // properties at argument 0; only a direct reference is linked.
        foreach (var pset in file.OfType("IFCMATERIALPROPERTIES").Concat(file.OfType("IFCEXTENDEDMATERIALPROPERTIES")))
            if (pset[pset.Type == "IFCMATERIALPROPERTIES" ? 3 : 0] is StepRef m) Add(_materialProperties, m.Id, pset.Id);
        Units();
    }

    static void Add<T>(Dictionary<int, List<T>> d, int key, T value)
    {
        // Creates the list on the key's first use, then appends to it.
        if (!d.TryGetValue(key, out var l)) d[key] = l = new List<T>(); l.Add(value);
    }

    /// <summary>
    /// A list yields the ids of its references and skips other items, a single reference yields its
    /// own id, and anything else yields nothing.
    /// </summary>
    static IEnumerable<int> Refs(object? v) => v is List<object?> l ? l.OfType<StepRef>().Select(r => r.Id)
        : v is StepRef r ? new[] { r.Id } : Array.Empty<int>();

    /// <summary>
    /// Each case reads fixed argument positions. Aggregates and nests take the whole from argument
    /// 4 and the parts from 5, while the other cases take related objects from argument 4. Both
    /// group relations are recorded under one label. For fills and voids, the entity at argument 5
    /// gets the one at argument 4 as its parent.
    /// </summary>
    void Relationship(StepEntity r)
    {
        switch (r.Type)
        {
            case "IFCRELDEFINESBYTYPE":
                if (r[5] is StepRef t) foreach (var o in Refs(r[4])) _typeOf[o] = t.Id;
                break;
            case "IFCRELDEFINESBYPROPERTIES":
                foreach (var d in Refs(r[5])) foreach (var o in Refs(r[4])) Add(_definitions, o, d);
                break;
            case "IFCRELASSOCIATESCLASSIFICATION":
                if (r[5] is StepRef c) foreach (var o in Refs(r[4])) Add(_classifications, o, c.Id);
                break;
            case "IFCRELASSOCIATESMATERIAL":
                if (r[5] is StepRef m) foreach (var o in Refs(r[4])) Add(_materials, o, m.Id);
                break;
            case "IFCRELAGGREGATES":
                if (r[4] is StepRef a) foreach (var o in Refs(r[5])) Add(_parents, o, ("IFCRELAGGREGATES", a.Id));
                break;
            case "IFCRELNESTS":
                if (r[4] is StepRef nest) foreach (var o in Refs(r[5])) Add(_parents, o, ("IFCRELNESTS", nest.Id));
                break;
            case "IFCRELCONTAINEDINSPATIALSTRUCTURE":
                if (r[5] is StepRef cs) foreach (var o in Refs(r[4])) Add(_parents, o, ("IFCRELCONTAINEDINSPATIALSTRUCTURE", cs.Id));
                break;
            case "IFCRELASSIGNSTOGROUP":
            case "IFCRELASSIGNSTOGROUPBYFACTOR":
                if (r[6] is StepRef grp) foreach (var o in Refs(r[4])) Add(_parents, o, ("IFCRELASSIGNSTOGROUP", grp.Id));
                break;
            case "IFCRELFILLSELEMENT":
                if (r[4] is StepRef building && r[5] is StepRef opening) { Add(_parents, opening.Id, (VoidsFills, building.Id)); return; }
                break;
            case "IFCRELVOIDSELEMENT":
                if (r[4] is StepRef element && r[5] is StepRef voided) Add(_parents, voided.Id, (VoidsFills, element.Id));
                break;
        }
    }

    /// <summary>
    /// The fallback parse lets ids outside Rooted, such as nested values, still resolve; the result
    /// may be null.
    /// </summary>
    public StepEntity? Get(int id) => _byId.TryGetValue(id, out var e) ? e : File.Entities.Parse(id);
    public StepEntity? Get(object? r) => r is StepRef x ? Get(x.Id) : null;

    public StepEntity? TypeOf(StepEntity e) =>
        _typeOf.TryGetValue(e.Id, out var t) ? Get(t) : null;

    /// <summary>
    /// Returns a fresh empty list when the id has no recorded parents.
    /// </summary>
    public IReadOnlyList<(string Relation, int Whole)> Parents(int id) =>
        _parents.TryGetValue(id, out var p) ? p : new List<(string, int)>();

    /// <summary>
    /// Treated as a type when the entity name ends in TYPE or STYLE and it has at least six
    /// arguments, because Properties then reads argument 5 as its property sets.
    /// </summary>
    public static bool IsType(StepEntity e) => (e.Type.EndsWith("TYPE", StringComparison.Ordinal) || e.Type.EndsWith("STYLE", StringComparison.Ordinal)) && e.Args.Count >= 6;

    public IReadOnlyList<(string Name, IfcVal Value)> Attributes(StepEntity e)
    {
        // Names come per argument position and a null name skips that argument; the loop stops at
        // the shorter of the two counts.
        var names = IfcAttributes.Of(e.Type, e.Args.Count, Schema);
        var r = new List<(string, IfcVal)>(names.Count);
        for (int i = 0; i < names.Count && i < e.Args.Count; i++)
            if (names[i] is { } n)
            {
                var v = Plain(e.Args[i]);
                // Only numeric length attributes are converted. For example, 2500 with a
                // LENGTHUNIT factor of 0.001 gives Si 2.5. With no project length unit the factor
                // is 1.
                var u = IfcAttributes.IsLength(n) && v.Raw is double or long ? Number(v.Raw) * Unit("LENGTHUNIT") : (double?)null;
                r.Add((n, u is null ? v : v with { Si = u }));
            }
        return r;
    }
    /// <summary>
    /// Non-numbers give 0; every caller checks that the value is numeric first.
    /// </summary>
    static double Number(object? v) => v is double d ? d : v is long l ? l : 0;

    // The value as written: no unit conversion, and a typed wrapper's
    // declared type preserved.
    public static IfcVal Plain(object? v) => v switch
    {
        StepEnum { Value: "T" } => new(true, null),
        StepEnum { Value: "F" } => new(false, null),
        StepEnum { Value: "U" } => new(Unknown.Value, null),
        StepEnum e => new(e.Value, null),
        StepTyped t => Plain(t.Value) with { Type = t.Type },
        _ => new(v, null),
    };

    // A raw number inside a unit-typed wrapper is converted by the unit the
    // property names itself, else by the project's unit for that measure.
    IfcVal Measured(object? v, StepEntity? ownUnit)
    {
        var val = Plain(v);
        // Conversion needs both a number and a wrapper type that IfcUnits maps to a unit type;
        // bare untyped numbers keep Si unset.
        if (val.Raw is double or long && val.Type is { } t && IfcUnits.UnitTypeOf(t) is { } ut)
            return val with { Si = Number(val.Raw) * (ownUnit is not null ? IfcUnits.Factor(this, ownUnit) : Unit(ut)) };
        return val;
    }

    // The type's PredefinedType wins when it gives one; otherwise the object's
    // own. Asked is set when USERDEFINED defers to ObjectType (occurrence) or
    // ElementType/ProcessType (type).
    public (string? PredefinedType, bool Asked) PredefinedType(StepEntity e)
    {
        // Any non-null value on the type wins, NOTDEFINED included, so a type saying NOTDEFINED
        // hides the occurrence's own value.
        if (TypeOf(e) is { } t && Own(t, true) is { PredefinedType: not null } own) return own;
        return Own(e, IsType(e));
    }

    (string? PredefinedType, bool Asked) Own(StepEntity e, bool isType)
    {
        // A missing PredefinedType, or one that is not text, yields a default value whose Raw is
        // null, so the result is (null, false).
        var attrs = Attributes(e);
        var p = attrs.FirstOrDefault(a => a.Name == "PredefinedType").Value.Raw as string;
        if (p is null) return (null, false);
        if (p != "USERDEFINED") return (p, false);
        var o = !isType ? attrs.FirstOrDefault(a => a.Name == "ObjectType").Value.Raw as string
            : attrs.FirstOrDefault(a => a.Name is "ElementType" or "ProcessType").Value.Raw as string;
        // With USERDEFINED, Asked is true; the result is the ObjectType or ElementType/ProcessType
        // text when non-empty, and otherwise "USERDEFINED" itself.
        return (o is { Length: > 0 } ? o : p, true);
    }

    // A relating type's property sets reach every occurrence; where the
    // occurrence defines the same property itself, its own value wins. An IFC
    // material carries its own IFC4 MaterialProperties (or IFC2X3
    // ExtendedMaterialProperties).
    public IReadOnlyList<IfcProp> Properties(StepEntity e)
    {
        // Results are cached by entity id, so later calls return the same list object.
        if (_props.TryGetValue(e.Id, out var cached)) return cached;
        var results = new List<IfcProp>();
        // Material entities take only their linked material property sets and return before any
        // type lookup.
        if (e.Type is "IFCMATERIAL" or "IFCMATERIALLAYER" or "IFCMATERIALPROFILE" or "IFCMATERIALCONSTITUENT")
        {
            foreach (var p in _materialProperties.GetValueOrDefault(e.Id) ?? new())
                if (Get(p) is { } m)
                    Set(m, m.Type == "IFCMATERIALPROPERTIES" ? Atom(m[0]) : Atom(m[3]), m.Type == "IFCMATERIALPROPERTIES" ? m[2] : m[1], results);
            return _props[e.Id] = results;
        }
        foreach (var d in _definitions.GetValueOrDefault(e.Id) ?? new())
            Definition(Get(d)!, results);
        // own starts as the same list as results; it is replaced only when a type is merged in.
        var own = results;
        if (TypeOf(e) is { } etype)
        {
            var fromType = new List<IfcProp>();
            // The type contributes both its own HasPropertySets at argument 5 and the sets linked
            // to it by IFCRELDEFINESBYPROPERTIES.
            foreach (var d in Refs(etype[5]))
                Definition(Get(d)!, fromType);
            foreach (var d in _definitions.GetValueOrDefault(etype.Id) ?? new())
                Definition(Get(d)!, fromType);
            // the occurrence's own values override the type's
            var have = own.Select(p => (p.Set, p.Name)).ToHashSet();
            var merged = new List<IfcProp>(own);
            merged.AddRange(fromType.Where(p => !have.Contains((p.Set, p.Name))));
            own = merged;
        }
        // When the queried entity is itself a type, its argument-5 sets are appended with no (set,
        // name) de-duplication.
        if (IsType(e))
            foreach (var d in Refs(e[5]))
                Definition(Get(d)!, own);
        return _props[e.Id] = own;
    }

    // A text attribute, bare or inside a typed wrapper; anything else reads as empty
    static string? Atom(object? v) => v as string ?? (v as StepTyped)?.Value as string ?? "";

    void Definition(StepEntity? d, List<IfcProp> into)
    {
        if (d is null) return;
        switch (d.Type)
        {
            case "IFCPROPERTYSET":
                Set(d, Atom(d[2]), d[4], into);
                break;
            case "IFCELEMENTQUANTITY":
                Quantities(d, into);
                break;
            default:
                // Atom gives "" for non-text, so an unnamed set is skipped.
                if (d.Type.EndsWith("PROPERTIES", StringComparison.Ordinal) && Atom(d[2]) is { Length: > 0 } mname)
                {
                    // any other named predefined property set: its plain
                    // attributes from the fifth on become single values
                    var names = IfcAttributes.Of(d.Type, d.Args.Count, Schema);
                    // Only scalar attributes are taken: nulls, references and lists are skipped.
                    // Each is converted by its wrapper type and the project unit.
                    for (int i = 4; i < names.Count && i < d.Args.Count; i++)
                        if (names[i] is { } n && d.Args[i] is not (null or StepRef or List<object?>))
                            into.Add(new(mname, n, "single", new[] { Measured(d.Args[i], null) }));
                }
                break;
        }
    }

    /// <summary>
    /// Each referenced property becomes one IfcProp under setName, named by argument 0; ids that do
    /// not resolve are skipped.
    /// </summary>
    void Set(StepEntity set, string setName, object? props, List<IfcProp> into)
    {
        foreach (var pid in Refs(props))
        {
            if (Get(pid) is not { } p) continue;
            var name = Atom(p[0]);
            switch (p.Type)
            {
                case "IFCPROPERTYSINGLEVALUE":
                    // The unit at argument 3, if present, overrides the project unit for this
                    // value.
                    into.Add(new(setName, name, "single", new[] { Measured(p[2], Get(p[3])) }));
                    break;
                case "IFCPROPERTYENUMERATEDVALUE":
                    // Enumerated values never use a unit of their own, only the project unit for
                    // their wrapper type.
                    into.Add(new(setName, name, "enumerated", p[2] is List<object?> vs ? vs.Select(v => Measured(v, null)).ToArray() : Array.Empty<IfcVal>()));
                    break;
                case "IFCPROPERTYLISTVALUE":
                    into.Add(new(setName, name, "list", p[2] is List<object?> ls ? ls.Select(v => Measured(v, Get(p[3]))).ToArray() : Array.Empty<IfcVal>()));
                    break;
                case "IFCPROPERTYBOUNDEDVALUE":
                    // Upper is read from argument 2, lower from 3, and the unit from 4. For
                    // example, only an upper of 30 gives a one-element value list, with lower
                    // null.
                    var unit = Get(p[4]);
                    var upper = p[2] is not null ? Measured(p[2], unit) : (IfcVal?)null;
                    var lower = p[3] is not null ? Measured(p[3], unit) : (IfcVal?)null;
                    // both bounds kept, lower first
                    into.Add(new(setName, name, "bounded", new[] { lower, upper }.Where(v => v != null).Select(v => v!.Value).ToArray(), lower, upper));
                    break;
                case "IFCPROPERTYTABLEVALUE":
                    var rows = new List<IfcVal>();
                    // Defining values (unit at 5) come before defined values (unit at 6) in one
                    // flat list, so row pairing is not kept.
                    if (p[2] is List<object?> d1) rows.AddRange(d1.Select(v => Measured(v, Get(p[5]))));
                    if (p[3] is List<object?> d2) rows.AddRange(d2.Select(v => Measured(v, Get(p[6]))));
                    into.Add(new(setName, name, "table", rows));
                    break;
                default:
                    // Other property kinds are still listed by name, with no values.
                    into.Add(new(setName, name, "unsupported", Array.Empty<IfcVal>()));
                    break;
            }
        }
    }

    /// <summary>
    /// Exact entity names kept out of Objects; other *PROPERTIES types not listed here still count
    /// as objects.
    /// </summary>
    static readonly HashSet<string> PropertyDefinitions = new()
    {
        "IFCPROPERTYSET", "IFCELEMENTQUANTITY", "IFCPROPERTYSETTEMPLATE",
        "IFCSIMPLEPROPERTYTEMPLATE", "IFCCOMPLEXPROPERTYTEMPLATE",
        "IFCPERMEABLECOVERINGPROPERTIES", "IFCDOORLININGPROPERTIES", "IFCDOORPANELPROPERTIES",
        "IFCWINDOWLININGPROPERTIES", "IFCWINDOWPANELPROPERTIES",
        "IFCREINFORCEMENTDEFINITIONPROPERTIES", "IFCPREDEFINEDPROPERTYSET", "IFCQUANTITYSET",
        "IFCPROPERTYSETDEFINITION",
    };

    /// <summary>
    /// The set name is at argument 2 and the quantity references at 5. The quantity kind chooses
    /// the measure type that drives unit conversion.
    /// </summary>
    void Quantities(StepEntity q, List<IfcProp> into)
    {
        var set = Atom(q[2]);
        foreach (var qid in Refs(q[5]))
        {
            if (Get(qid) is not { } qv) continue;
            var type = qv.Type switch
            {
                "IFCQUANTITYLENGTH" => "IFCLENGTHMEASURE",
                "IFCQUANTITYAREA" => "IFCAREAMEASURE",
                "IFCQUANTITYVOLUME" => "IFCVOLUMEMEASURE",
                "IFCQUANTITYWEIGHT" => "IFCMASSMEASURE",
                "IFCQUANTITYCOUNT" => "IFCCOUNTMEASURE",
                "IFCQUANTITYTIME" => "IFCTIMEMEASURE",
                "IFCQUANTITYNUMBER" => "IFCNUMERICMEASURE",
                _ => null,
            };
            // Unknown quantity kinds are still listed by name, marked unsupported.
            if (type is null) { into.Add(new(set, Atom(qv[0])!, "unsupported", Array.Empty<IfcVal>())); continue; }
            var raw = qv[3];
            // Integers become doubles except for counts, so a length of 3 reads as 3.0 while a
            // count stays 3.
            if (raw is long l && type != "IFCCOUNTMEASURE") raw = (double)l;
            var val = new IfcVal(raw, type);
            if (val.Raw is double or long && IfcUnits.UnitTypeOf(type) is { } ut)
                val = val with { Si = Number(val.Raw) * (Get(qv[2]) is { } own ? IfcUnits.Factor(this, own) : Unit(ut)) };
            into.Add(new(set, Atom(qv[0])!, "quantity", new[] { val }));
        }
    }

    // The object's own references come first.
    public IReadOnlyList<Classified> Classifications(StepEntity e)
    {
        // References that do not resolve to a classification are dropped by OfType.
        var r = (_classifications.GetValueOrDefault(e.Id) ?? new()).Select(Classification).OfType<Classified>().ToList();
        // the type contributes only the systems the object doesn't name itself
        if (TypeOf(e) is { } type)
        {
            // For example, if the object names system A and the type names systems A and B, only B
            // is added from the type. A null system also counts as a name here.
            var systems = r.Select(c => c.System).ToHashSet();
            r.AddRange((_classifications.GetValueOrDefault(type.Id) ?? new()).Select(Classification).OfType<Classified>()
                .Where(c => !systems.Contains(c.System)));
        }
        return r;
    }

    Classified? Classification(int id)
    {
        var e = Get(id);
        if (e is null) return null;
        // A direct association with a classification gives its name at argument 3 and no codes.
        if (e.Type == "IFCCLASSIFICATION") return new(Atom(e[3]), Array.Empty<string>());
        // ReferencedSource is either another reference or the classification itself
        if (e.Type != "IFCCLASSIFICATIONREFERENCE") return null;
        var codes = new List<string>();
        var at = e;
        // Follows ReferencedSource at argument 3 for at most 64 steps, collecting each non-empty
        // identification from leaf upward. For example, reference "21.10" whose source is "21"
        // gives codes ["21.10", "21"].
        for (int n = 0; at is not null && n < 64; at = Get(at[3]), n++)
        {
            if (at.Type == "IFCCLASSIFICATION") return new(Atom(at[3]), codes);
            if (at.Type != "IFCCLASSIFICATIONREFERENCE") break;
            if (Atom(at[1]) is { Length: > 0 } c) codes.Add(c);
        }
        return new(null, codes);   // the source chain never reached the system
    }

    /// <summary>
    /// The system name is null when the reference chain ends without a classification; codes run
    /// from leaf to root.
    /// </summary>
    public sealed class Classified
    {
        public Classified(string? System, IReadOnlyList<string> Codes)
        {
            this.System = System;
            this.Codes = Codes;
        }
        public string? System { get; }
        public IReadOnlyList<string> Codes { get; }
    }

    // All associations, not the first; an object without its own takes its type's
    public IReadOnlyList<string>? Materials(StepEntity e)
    {
        var rels = _materials.GetValueOrDefault(e.Id);
        // The type's associations are used only when the object has none of its own.
        if ((rels is null || rels.Count == 0) && TypeOf(e) is { } t) rels = _materials.GetValueOrDefault(t.Id);
        // Null means no association at all; an empty list means associations exist but yielded no
        // names.
        if (rels is null || rels.Count == 0) return null;
        var names = new List<string>();
        foreach (var rel in rels)
            Material(Get(rel), names, 0);
        return names;
    }

    void Material(StepEntity? m, List<string> names, int depth)
    {
        // The depth limit of 8 ends recursion through deep or looping material structures.
        if (m is null || depth > 8) return;
        switch (m.Type)
        {
            case "IFCMATERIAL":
                Name(m[0]);
                if (m.Args.Count > 2) Name(m[2]);      // category, IFC4
                break;
            case "IFCMATERIALLIST":
                foreach (var o in Refs(m[0])) Material(Get(o), names, depth + 1);
                break;
            case "IFCMATERIALLAYERSETUSAGE":
                Material(Get(m[0]), names, depth + 1);
                break;
            case "IFCMATERIALPROFILESETUSAGE":
            case "IFCMATERIALPROFILESETUSAGETAPERING":
                Material(Get(m[0]), names, depth + 1);
                break;
            case "IFCMATERIALLAYERSET":
                // The layer set's name is at argument 1 and its layers at 0.
                Name(m[1]);
                foreach (var o in Refs(m[0])) Material(Get(o), names, depth + 1);
                break;
            case "IFCMATERIALLAYER":
            case "IFCMATERIALLAYERWITHOFFSETS":
                Material(Get(m[0]), names, depth + 1);
                if (m.Args.Count > 3) Name(m[3]);      // Name
                if (m.Args.Count > 5) Name(m[5]);      // Category, IFC4
                break;
            case "IFCMATERIALPROFILESET":
                Name(m[0]);
                // Profile and constituent sets hold their name at 0 and their members at 2.
                foreach (var o in Refs(m[2])) Material(Get(o), names, depth + 1);
                break;
            case "IFCMATERIALPROFILE":
            case "IFCMATERIALPROFILEWITHOFFSETS":
                Name(m[0]);
                Material(Get(m[2]), names, depth + 1);
                if (m.Args.Count > 5) Name(m[5]);      // Category, IFC4
                break;
            case "IFCMATERIALCONSTITUENTSET":
                Name(m[0]);
                foreach (var o in Refs(m[2])) Material(Get(o), names, depth + 1);
                break;
            case "IFCMATERIALCONSTITUENT":
                Name(m[0]);
                Material(Get(m[2]), names, depth + 1);
                if (m.Args.Count > 4) Name(m[4]);      // Category, IFC4
                break;
        }

        // Names are appended in walk order, duplicates kept; empty or non-text values are skipped.
        void Name(object? v) { if (Atom(v) is { Length: > 0 } s) names.Add(s); }
    }

    void Units()
    {
        // Units come from UnitsInContext at argument 8 of the first project, or else the first
        // project library.
        var project = File.OfType("IFCPROJECT").FirstOrDefault() ?? File.OfType("IFCPROJECTLIBRARY").FirstOrDefault();
        if (Get(project?[8]) is not { } ua) return;
        foreach (var u in Refs(ua[0]).Select(Get).OfType<StepEntity>())
        {
            // Only SI and conversion-based units are read; the unit type is the enum at argument
            // 1, and a later unit of the same type overwrites an earlier one.
            if (u.Type is not ("IFCSIUNIT" or "IFCCONVERSIONBASEDUNIT" or "IFCCONVERSIONBASEDUNITWITHOFFSET")) continue;
            if ((u[1] as StepEnum)?.Value is { } type)
                _units[type] = IfcUnits.Factor(this, u);
        }
    }

    /// <summary>
    /// A factor of 1 is the default when the project declares no unit of that type.
    /// </summary>
    public double Unit(string unitType) => _units.TryGetValue(unitType, out var f) ? f : 1;
}
