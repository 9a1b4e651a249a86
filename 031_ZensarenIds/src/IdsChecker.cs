/*
 * Checks an IFC model against the specifications of an IDS document and reports, for each one, a
 * status with counts and failures. Run builds one IfcFacts view of the STEP file and passes every
 * specification, in order, to a single IdsChecker. That checker shares the view, the cancellation
 * token and the progress callback across all of them. Check narrows a pool of entities, keeps
 * those that every applicability facet accepts, and then tests each requirement facet on every
 * kept entity through Holds, which dispatches by facet kind. Failure records are capped, and a
 * failing entity is traced up its decomposition to the nearest whole that the caller's inModel
 * predicate knows.
 */
using System.Collections;
using Zensaren.Ifc;

namespace Zensaren.Ids;

public sealed class IdsChecker
{
    readonly IfcFacts f;
    /// <summary>
    /// Given a GlobalId, says whether the caller's model knows it; when null, ElementOf ties no
    /// failure to an element.
    /// </summary>
    readonly Func<string, bool>? inModel;
    readonly CancellationToken stop;
    readonly Action<int, int>? progress;

    /// <summary>
    /// Cap on failure records kept per specification; records past it are only counted in dropped,
    /// while failed counts and failed ids stay complete.
    /// </summary>
    public const int MaxFailures = 2000;

    /// <param name="stop">Checked between objects: the caller cancels, the caller keeps its own.
    /// (CancellationToken.None is a full member of CancellationToken, not its absence: nothing
    /// can cancel it, and a token costs nothing until it is asked.)
    /// </param>
    /// <param name="progress">The first is objects inspected, the second how many there may be.</param>
    public IdsChecker(IfcFacts facts, Func<string, bool>? inModel = null,
        CancellationToken stop = default, Action<int, int>? progress = null)
    {
        f = facts; this.inModel = inModel; this.stop = stop; this.progress = progress;
    }

    public static IdsRun Run(StepFile file, IdsDocument ids, Func<string, bool>? inModel = null,
        CancellationToken stop = default, Action<int, int>? progress = null)
    {
        // Timing starts before the facts are built, so the reported milliseconds cover reading the
        // model as well as checking it.
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var facts = new IfcFacts(file, stop);
        var checker = new IdsChecker(facts, inModel, stop, progress);
        // One checker serves all specifications, and each result carries its position in the
        // document as its index.
        var results = ids.Specifications.Select((s, i) => checker.Check(s, i)).ToList();
        return new IdsRun(facts.Schema, results, facts.Objects.Count, watch.ElapsedMilliseconds);
    }

    /// <summary>
    /// While applicability is tested, cancellation and progress are handled once per this many pool
    /// entries rather than for each entity.
    /// </summary>
    const int Slice = 256;

    /// <summary>Decided for each specification on its own.</summary>
    public IdsSpecResult Check(IdsSpecification s, int index)
    {
        string usage = s.Usage.ToString().ToLowerInvariant();
        // A requirement's text gains a lowercase cardinality prefix unless it is required, so an
        // optional one reads "optional: ..."; the list is indexed like s.Requirements, and
        // failures take their text from it.
        var requirements = s.Requirements.Select(r => (r.Cardinality == IdsCardinality.Required ? "" : r.Cardinality.ToString().ToLowerInvariant() + ": ") + r.Text).ToList();
        // A specification for another schema is reported as skipped with zero counts rather than
        // failed.
        if (!s.IfcVersions.Contains(f.Schema))
        {
            return new IdsSpecResult(index, s.Name, s.Identifier, s.Description, s.Instructions, usage, "skipped", 0, 0, 0,
                $"For {string.Join(", ", s.IfcVersions)}; the model is {f.Schema}.",
                Array.Empty<IdsFailure>(), Array.Empty<string>(), Array.Empty<string>(), requirements, 0);
        }
        var candidates = new List<StepEntity>();
        var pool = Candidates(s);
        int n = 0;
        foreach (var e in pool)
        {
            // n counts every pool entity, so with Slice at 256 the token and progress fire at 256,
            // 512 and so on, and a pool under 256 reports no progress.
            if (++n % Slice == 0) { stop.ThrowIfCancellationRequested(); progress?.Invoke(n, pool.Count); }
            // Applicability facets are tested as required, so an entity becomes a candidate only
            // when all of them hold; an empty applicability list admits the whole pool.
            if (s.Applicability.All(x => Holds(x, e, IdsCardinality.Required).Ok)) candidates.Add(e);
        }

        var failures = new List<IdsFailure>();
        var failedIds = new List<string>();
        var failedElements = new List<string>();
        var seenElements = new HashSet<string>();
        int failed = 0, dropped = 0;
        // Records one facet failure, or only counts it in dropped once MaxFailures records exist;
        // the count of failed entities is left to Notice.
        void Fail(StepEntity e, int facet, string requirement, string actual, string expected, string instructions)
        {
            string id = GlobalId(e);
            string? element = ElementOf(e);
            if (failures.Count < MaxFailures)
                failures.Add(new(id, IfcModel.ClassName(e.Type!), Name(e), element, facet, requirement, actual, expected, instructions));
            else dropped++;
        }
        // Counts an entity as failed once, however many of its facets failed, and lists its
        // element only the first time that element appears.
        void Notice(StepEntity e)
        {
            failed++; failedIds.Add(GlobalId(e));
            string? el = ElementOf(e);
            if (el != null && seenElements.Add(el)) failedElements.Add(el);
        }
        // Facet -1 marks the failure of a prohibited specification as a whole.
        if (s.Usage == IdsUsage.Prohibited)
        {
            foreach (var e in candidates)
            {
                Fail(e, -1, "Prohibited", "applies", "no entity it applies to", s.Instructions);
                Notice(e);
            }
            // Zero candidates pass; otherwise every candidate is a failure and none counts as
            // passed.
            return new(index, s.Name, s.Identifier, s.Description, s.Instructions, usage,
                candidates.Count == 0 ? "pass" : "fail", candidates.Count, 0, failed,
                candidates.Count == 0 ? null : $"{candidates.Count} entities match a prohibited specification.",
                failures, failedIds, failedElements, requirements, dropped);
        }

        int ok = 0;
        foreach (var e in candidates)
        {
            // Here cancellation is checked for each candidate, because each one runs every
            // requirement.
            stop.ThrowIfCancellationRequested();
            bool all = true;
            for (int i = 0; i < s.Requirements.Count; i++)
            {
                var r = s.Requirements[i];
                var o = Holds(r, e, r.Cardinality);
                // Every requirement is tested even after one fails, so each failing facet gets its
                // own record; a requirement's own instructions take precedence over the
                // specification's.
                if (!o.Ok) { all = false; Fail(e, i, requirements[i], o.Actual, o.Expected, r.Instructions ?? s.Instructions); }
            }
            if (all) ok++; else Notice(e);
        }
        // Only a required specification fails for lack of candidates; an optional one with none
        // passes.
        string status = failed > 0 || (s.Usage == IdsUsage.Required && candidates.Count == 0) ? "fail" : "pass";
        string? msg = s.Usage == IdsUsage.Required && candidates.Count == 0
            ? "Required, and nothing in the model is what it applies to." : null;
        return new(index, s.Name, s.Identifier, s.Description, s.Instructions, usage,
            status, candidates.Count, ok, failed, msg, failures, failedIds, failedElements, requirements, dropped);
    }

    /// <returns>The entities of the named classes when the applicability's entity facet names them
    ///   by a single value or by a plain enumeration, otherwise all objects.</returns>
    IReadOnlyList<StepEntity> Candidates(IdsSpecification s)
    {
        // Only the first entity facet narrows the pool; the full applicability test in Check still
        // runs on every entity in it.
        var e = s.Applicability.OfType<IdsEntityFacet>().FirstOrDefault();
        if (e?.Name is { Simple: not null } one) return f.File.OfType(one.Simple).ToList();
        if (e?.Name is { Restriction.Enumeration: { Count: > 0 } v, Restriction.Patterns.Count: 0 })
            return v.Distinct().SelectMany(f.File.OfType).OrderBy(x => x.Id).ToList();
        return f.Objects;
    }

    /// <summary>The GlobalId that a failure reports; else #id.</summary>
    static string GlobalId(StepEntity e) => e[0] is string s && s.Length == 22 ? s : "#" + e.Id;
    /// <summary>
    /// Reads the name argument: the first for IFCMATERIAL, the second for IFCMATERIALLAYERSET, and
    /// the third for any other entity with more than two arguments, else null.
    /// </summary>
    static string? Name(StepEntity e)
    {
        string t = e.Type!;
        if (t == "IFCMATERIAL" || t == "IFCMATERIALLAYERSET") return IfcModel.Str(e[t == "IFCMATERIAL" ? 0 : 1]);
        return e.Args.Count > 2 ? IfcModel.Str(e[2]) : null;
    }
    /// <returns>The GlobalId of the entity, or of its nearest whole, that the model knows.</returns>
    string? ElementOf(StepEntity e)
    {
        // Without an inModel predicate, no failure is tied to an element.
        if (inModel == null) return null;
        var s = e;
        // The walk takes at most 16 steps up, which also ends any loop in the parent chain.
        for (int hop = 0; s != null && hop < 16; hop++)
        {
            string id = GlobalId(s);
            if (inModel(id)) return id;
            // Only the first parent through one of the listed relations is followed; when none
            // matches, FirstOrDefault yields a default whose Relation is null, and the walk ends.
            var up = f.Parents(s.Id).FirstOrDefault(p => p.Relation is "IFCRELAGGREGATES" or "IFCRELNESTS"
                or "IFCRELVOIDSELEMENT IFCRELFILLSELEMENT");
            s = up.Relation == null ? null : f.Get(up.Whole);
        }
        return null;
    }

    /// <summary>
    /// Result of one facet test; Actual and Expected are filled only on failure and end up in the
    /// failure record.
    /// </summary>
    readonly record struct Outcome(bool Ok, string Actual = "", string Expected = "");

    static Outcome Pass => new(true);

    /// <summary>
    /// Failure paths: building an error string here is proportional to failures, never to the
    /// universe.
    /// </summary>
    Outcome Holds(IdsFacet f, StepEntity e, IdsCardinality card) => f switch
    {
        IdsEntityFacet x => Entity(x, e),
        IdsAttributeFacet x => Attribute(x, e, card),
        IdsPropertyFacet x => Property(x, e, card),
        IdsClassificationFacet x => Classification(x, e, card),
        IdsMaterialFacet x => Material(x, e, card),
        IdsPartOfFacet x => PartOf(x, e, card),
        _ => new(false, "", "a facet Zensaren does not know"),
    };

    /// <summary>
    /// Tests only the class name and predefined type and ignores cardinality, so the same test
    /// serves applicability, requirements and the wholes in PartOf.
    /// </summary>
    Outcome Entity(IdsEntityFacet f, StepEntity e)
    {
        if (!IdsMatch.AcceptsText(f.Name, e.Type!)) return new(false, e.Type!, f.Name.ToString());
        if (f.PredefinedType is not null)
        {
            var (pt, fromDefault) = this.f.PredefinedType(e);
            // A predefined type that only the default supplies also passes where the facet
            // accepts USERDEFINED.
            if (!IdsMatch.AcceptsText(f.PredefinedType, pt!))
            {
                // For example, a facet that accepts USERDEFINED passes an entity whose predefined
                // type came from the default, whatever value that default gives.
                bool userDefined = fromDefault && IdsMatch.AcceptsText(f.PredefinedType, "USERDEFINED");
                if (!userDefined)
                    return new(false, pt ?? "no predefined type", f.PredefinedType.ToString());
            }
        }
        return Pass;
    }

    /// <summary>
    /// any looks at IsNull while Fits looks at IsEmpty, so a matched attribute can count as present
    /// and still fail Fits.
    /// </summary>
    Outcome Attribute(IdsAttributeFacet f, StepEntity e, IdsCardinality card)
    {
        var matched = this.f.Attributes(e).Where(a => IdsMatch.AcceptsText(f.Name, a.Name)).ToList();
        bool any = matched.Any(a => !a.Value.IsNull);
        string expected = f.Value is null ? $"{f.Name} filled in" : $"{f.Name} = {f.Value}";
        // Optional with value X on an attribute holding Y: any is true, so the optional arm is
        // skipped, Fits fails on the last arm, and the facet fails; prohibited with a value passes
        // whenever Fits fails.
        return card switch
        {
            IdsCardinality.Optional when any == false => Pass,
            IdsCardinality.Prohibited => ((f.Value is null) ? !any : !Fits())
                ? Pass : new(false, Describe(f.Name, matched), f.Value is null ? $"no {f.Name}" : $"{f.Name} not {f.Value}"),
            _ => Fits() ? Pass : new(false, Describe(f.Name, matched), expected),
        };

        bool Fits() => matched.Count > 0 && matched.All(a => !a.Value.IsEmpty && (f.Value is null || IdsMatch.Accepts(f.Value, a.Value)));

        static string Describe(IdsValue name, List<(string Name, IfcVal Value)> matched) => matched.Count == 0
            ? $"no attribute {name}"
            : string.Join("; ", matched.Select(a => $"{a.Name} = {a.Value}"));
    }

    Outcome Property(IdsPropertyFacet f, StepEntity e, IdsCardinality card)
    {
        // Both the set name and the property name go through the facet's matching, so one facet
        // can match several properties across sets.
        var props = this.f.Properties(e).Where(p => IdsMatch.AcceptsText(f.PropertySet, p.Set)
            && IdsMatch.AcceptsText(f.BaseName, p.Name)).ToList();
        string expected = $"{f.PropertySet}.{f.BaseName}{(f.DataType != null ? " as " + f.DataType : "")}{(f.Value != null ? $" = {f.Value}" : "")}";
        // Prohibited fails on any matching property, whatever its value or datatype.
        if (card == IdsCardinality.Prohibited)
            return props.Count == 0 ? Pass : new(false, Describe(props), $"no {f.PropertySet}.{f.BaseName}");
        if (props.Count == 0)
            return card == IdsCardinality.Optional ? Pass : new(false, $"no {f.PropertySet}.{f.BaseName}", expected);
        // Every matched property must satisfy the facet, and the first that does not supplies the
        // failure text.
        foreach (var p in props)
        {
            string? why = Why(f, p);
            if (why != null) return new(false, $"{p.Set}.{p.Name}: {why}", expected);
        }
        return Pass;
    }

    static string Describe(List<IfcProp> props) => string.Join("; ", props.Select(p => $"{p.Set}.{p.Name} = {string.Join(", ", p.Values)}"));

    /// <summary>
    /// What is wrong with a property against its facet, or null when it satisfies it.
    /// </summary>
    static string? Why(IdsPropertyFacet f, IfcProp p)
    {
        // Checks run in order, and the first problem found is the answer.
        if (p.Kind == "unsupported") return "a complex or reference property, which IDS does not read";
        if (p.Values.Count == 0 || p.Values.All(v => v.IsEmpty)) return "empty";
        // Catches a single value or quantity whose first value is empty even when later values are
        // not.
        if (p.Kind is "single" or "quantity" && p.Values[0].IsEmpty) return "empty";
        if (f.DataType != null)
        {
            // Empty values have no datatype to mismatch, so they are skipped.
            if (!p.Values.Where(v => !v.IsEmpty).All(v => v.Type == f.DataType))
                return string.Join(", ", p.Values.Select(v => v.Type ?? "untyped").Distinct()) + ", not " + f.DataType;
        }
        if (f.Value == null) return null;
        string whole = string.Join(", ", p.Values);
        var rr = f.Value.Restriction;
        // ranged is true when the facet's restriction sets any minimum or maximum.
        bool ranged = rr is not null && (rr.MinInclusive is not null || rr.MinExclusive is not null
            || rr.MaxInclusive is not null || rr.MaxExclusive is not null);
        switch (p.Kind)
        {
            case "bounded" when p.Lower == null && p.Upper == null:
                return "no bounds";
            // With a range in the facet, both bounds must exist and be accepted by it, so an open
            // bound fails.
            case "bounded" when ranged:
                return p.Lower is { } lo && p.Upper is { } hi && IdsMatch.Accepts(f.Value, lo) && IdsMatch.Accepts(f.Value, hi)
                    ? null : "bounds " + (p.Lower?.ToString() ?? "open") + " to " + (p.Upper?.ToString() ?? "open");
            // A single numeric facet value must lie between the bounds or be IdsMatch.Equal to
            // one; for example, 5 against bounds 2 to 10 passes, and a missing bound counts as
            // open.
            case "bounded" when f.Value.Simple is { } s && IdsTypes.TryNumber(s, out double want):
                return (N(p.Lower) is not { } low || want >= low || IdsMatch.Equal(want, low))
                    && (N(p.Upper) is not { } high || want <= high || IdsMatch.Equal(want, high))
                    ? null : "bounds " + (p.Lower?.ToString() ?? "open") + " to " + (p.Upper?.ToString() ?? "open");
            case "bounded":
                // Otherwise one accepted value is enough.
                return p.Values.Any(v => IdsMatch.Accepts(f.Value, v)) ? null : whole;
            case "enumerated":
            case "list":
            case "table":
                // A ranged facet needs every value to be accepted; any other facet needs just one.
                return (ranged ? p.Values.All(v => IdsMatch.Accepts(f.Value, v)) : p.Values.Any(v => IdsMatch.Accepts(f.Value, v)))
                    ? null : whole;
            default:
                // Single values, quantities and any other kind are judged by their first value
                // alone.
                return IdsMatch.Accepts(f.Value, p.Values[0]) ? null : whole;
        }

        // Numeric value of a bound: its Si value when present, else a raw double or long, else
        // null, which counts as an open bound.
        double? N(IfcVal? v) => v is { } x ? x.Si ?? (x.Raw is double d ? d : x.Raw is long l ? l : (double?)null) : null;
    }

    Outcome Classification(IdsClassificationFacet f, StepEntity e, IdsCardinality card)
    {
        var all = this.f.Classifications(e);
        // Only the system selects classifications; codes are compared in Fits, and a facet with no
        // value accepts any classification in the system.
        var matched = all.Where(c => IdsMatch.AcceptsText(f.System, c.System)).ToList();
        string expected = f.Value is null ? $"classified in {f.System}" : $"{f.System}: {f.Value}";
        return card switch
        {
            IdsCardinality.Optional when matched.Count == 0 => Pass,
            IdsCardinality.Prohibited => ((f.Value is null) ? matched.Count == 0 : !Fits())
                ? Pass : new(false, Describe(all), "not " + expected),
            _ => Fits() ? Pass : new(false, Describe(all), expected),
        };

        bool Fits() => matched.Any(c => f.Value is null || c.Codes.Any(code => IdsMatch.AcceptsText(f.Value, code)));

        // Lists every classification, not only the matched ones, each with its first code.
        static string Describe(IReadOnlyList<IfcFacts.Classified> all) => all.Count == 0
            ? "not classified"
            : string.Join("; ", all.Select(c => (c.System ?? "(no system)") + ": " + (c.Codes.Count == 0 ? "(no code)" : c.Codes[0])));
    }

    Outcome Material(IdsMaterialFacet f, StepEntity e, IdsCardinality card)
    {
        // A null list means no material; an empty list means a material without a name, which
        // still satisfies a facet that gives no value.
        var names = this.f.Materials(e);
        string expected = f.Value is null ? "a material" : $"material {f.Value}";
        return card switch
        {
            IdsCardinality.Optional when names is null => Pass,
            IdsCardinality.Prohibited => ((f.Value is null) ? names is null : !Any())
                ? Pass : new(false, Describe(), "not " + expected),
            _ => Any() ? Pass : new(false, Describe(), expected),
        };
        bool Any() => names is not null && (f.Value is null || names.Any(n => IdsMatch.AcceptsText(f.Value, n)));
        string Describe() => names is null ? "no material"
            : names.Count == 0 ? "a material with no name" : string.Join(", ", names.Distinct());
    }

    /// <summary>
    /// Whether the entity is part of a whole that the facet's entity accepts, through the named
    /// relation or, with none named, through any.
    /// </summary>
    Outcome PartOf(IdsPartOfFacet f, StepEntity e, IdsCardinality card)
    {
        // Every whole reached by the walk is tried, so a matching whole anywhere up the tree
        // counts.
        var wholes = Wholes(e, f.Relation);
        bool any = wholes.Any(w => this.f.Get(w) is { } whole && Entity(f.Entity, whole).Ok);
        string expected = $"part of {f.Entity.Name}" + (f.Entity.PredefinedType != null ? $" {f.Entity.PredefinedType}" : "")
            + (f.Relation != null ? " by " + f.Relation : "");
        // Any cardinality other than prohibited, optional included, needs a matching whole.
        if (card == IdsCardinality.Prohibited)
            return any ? new(false, DescribeWhole(wholes), "not " + expected) : Pass;
        return any ? Pass : new(false, DescribeWhole(wholes), expected);

        // Names at most the first four wholes, each with its name in quotes where it has one.
        string DescribeWhole(List<int> ws) => ws.Count == 0 ? "part of nothing"
                : "part of " + string.Join(", ", ws.Take(4).Select(this.f.Get).OfType<StepEntity>()
                    .Select(w => IfcModel.ClassName(w.Type!) + (Name(w) is { Length: > 0 } ? " „" + Name(w) + "”" : "")));
    }

    /// <summary>
    /// Wholes stops once its result holds this many entries; queue entries are not counted.
    /// </summary>
    const int MaxPartwalkVisits = 10000;

    List<int> Wholes(StepEntity e, string? relation)
    {
        // The start entity is marked as seen so that a cycle back to it is not reported, and each
        // whole is reached at most once.
        var seen = new HashSet<int> { e.Id };
        var result = new List<int>();
        // Walks up the decomposition and containment tree, breadth first.
        var stack = new Queue<(int id, bool inTree)>();
        stack.Enqueue((e.Id, false));
        while (stack.Count > 0 && result.Count < MaxPartwalkVisits)
        {
            var (id, inTree) = stack.Dequeue();
            foreach (var up in f.Parents(id))
            {
                // Where a relation is named only it is followed; containment also walks up
                // through IfcRelAggregates.
                bool want = relation is null || (relation == "IFCRELCONTAINEDINSPATIALSTRUCTURE"
                    ? up.Relation is "IFCRELCONTAINEDINSPATIALSTRUCTURE" or "IFCRELAGGREGATES"
                    : up.Relation == relation);
                if (!want || !seen.Add(up.Whole)) continue;
                // Under containment, take a wall aggregated into an assembly that a storey
                // contains: the assembly is reached by aggregation and not listed, the storey is
                // listed, and so is a building aggregating the storey, since containment has
                // already been passed.
                bool hit = inTree || (relation == "IFCRELCONTAINEDINSPATIALSTRUCTURE" && up.Relation == "IFCRELCONTAINEDINSPATIALSTRUCTURE");
                // With any other relation named, or none, every whole that is followed is listed.
                if (hit || relation != "IFCRELCONTAINEDINSPATIALSTRUCTURE") result.Add(up.Whole);
                // Under containment a whole counts only once the walk has passed a containment relation.
                stack.Enqueue((up.Whole, hit));
            }
        }
        return result;
    }
}
