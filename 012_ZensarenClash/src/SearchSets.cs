using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Clash;

/// <summary>Saved clash search sets. Rules use a small operator vocabulary so UI, report, and matcher can share one evaluation model.</summary>
public static class SearchSets
{
    public const string
        Class = "ZensarenSearchSet",
        Is = "is", IsOneOf = "isOneOf", IsNot = "isNot", IsNotAnyOf = "isNotAnyOf",
        Contains = "contains", NotContains = "notContains", StartsWith = "startsWith",
        AtLeast = "atLeast", AtMost = "atMost", Greater = "greater", Less = "less", Between = "between",
        Exists = "exists", Missing = "missing";

    /// <summary>
    /// This list must stay in step with the operator constants above it.
    /// </summary>
    public static readonly string[] Ops = [Is, IsOneOf, IsNot, IsNotAnyOf, Contains, NotContains, StartsWith,
        AtLeast, AtMost, Greater, Less, Between, Exists, Missing];

    /// <summary>Rule endpoints match ElementFilter field selectors. <c>field</c> keeps ordinary named IFC fields distinct from stored properties.</summary>
    public const string
        ClassField = "class", PredefinedType = "predefinedType", Type = "type", Storey = "storey",
        Material = "material", Name = "name", Link = "link", Parameter = "parameter",
        Category = "category", Group = "group", Phase = "phase", Demolished = "demolished", Structural = "structural",
        Field = "field";

    /// <summary>
    /// This list must stay in step with the field constants above it.
    /// </summary>
    public static readonly string[] Fields = [ClassField, PredefinedType, Type, Storey, Material, Name, Link, Parameter,
        Category, Group, Phase, Demolished, Structural, Field];

    /// <summary>Curated default class sets.</summary>
    public static readonly string[] StructureClasses =
    [
        "IfcColumn", "IfcBeam", "IfcFooting", "IfcSlab", "IfcMember", "IfcPlate", "IfcPile", "ZensarenSteelMember"
    ];
    public static readonly string[] ServicesClasses =
    [
        "IfcDuctSegment", "IfcDuctFitting", "IfcPipeSegment", "IfcPipeFitting", "IfcCableCarrierSegment",
        "IfcCableCarrierFitting", "IfcCableSegment", "IfcFlowSegment", "IfcFlowTerminal", "IfcAirTerminal",
        "IfcSanitaryTerminal", "IfcSpaceHeater", "IfcLightFixture", "IfcOutlet", "IfcSwitchingDevice",
        "IfcElectricDistributionBoard", "IfcFlowController", "IfcValve", "IfcFlowMeter", "IfcFilter", "IfcBoiler",
        "IfcBurner", "IfcFan", "IfcPump", "IfcTank", "IfcDistributionChamberElement", "IfcUnitaryEquipment",
        "IfcFireSuppressionTerminal"
    ];
    public static readonly string[] ArchitectureClasses =
    [
        "IfcWall", "IfcCurtainWall", "IfcDoor", "IfcWindow", "IfcStair", "IfcStairFlight", "IfcRamp", "IfcRailing",
        "IfcRoof", "IfcCovering"
    ];

    /// <summary>
    /// Negative operators are the ones ToFilter applies as exclusions, outside the Match-all group.
    /// </summary>
    public static bool IsNegative(string op) => op is IsNot or IsNotAnyOf or NotContains;
    public static bool IsText(string op) => op is Contains or NotContains or StartsWith;
    public static bool IsNumeric(string op) => op is AtLeast or AtMost or Greater or Less or Between;
    public static bool TakesNoValue(string op) => op is Exists or Missing;

    /// <summary>A saved search set: identity, match mode, and query rules.</summary>
    public sealed record Set(string Id, string Name, bool MatchAll, IReadOnlyList<SetRule> Rules, IReadOnlyList<RuleGroup> Groups);

    /// <summary>Loads a set entity.</summary>
    public static Set Read(Entity e)
    {
        var c = RuleGroup.From(e.Attrs);
        return new(e.Id, e.Name ?? "", c.MatchAll, c.Rules, c.Groups);
    }

    /// <summary>Maps a saved rule endpoint onto the shared entity filter field vocabulary.</summary>
    static string FieldOf(SetRule r) => r.Field switch
    {
        Parameter => "@text:" + (r.Parameter ?? "").Trim(),
        Field => (r.Parameter ?? "").Trim(),
        _ => "@" + r.Field,
    };

    /// <summary>Translates one saved rule into a filter condition group.</summary>
    static ConditionGroup Translate(SetRule r)
    {
        // Parameter rules map to "@text:" plus the trimmed name. Field rules map to the bare
        // trimmed name. Any other endpoint maps to "@" plus the endpoint, so "storey" becomes
        // "@storey".
        string field = FieldOf(r);
        // Values are trimmed before matching, so " A " and "A" are the same target.
        var vals = r.Values.Select(v => v.Trim()).ToList();
        ConditionGroup One(FieldCondition g) => new(false, [g], System.Array.Empty<ConditionGroup>());
        switch (r.Op)
        {
            case Is or IsOneOf or IsNot or IsNotAnyOf:
            {
                bool negative = r.Op is IsNot or IsNotAnyOf;
                // An empty relationship target is navigation absence, not an IFC value named "".
                if (r.Field == Link && vals.Contains(""))
                {
                    var named = vals.Where(v => v.Length > 0).ToList();
                    // When a link target list includes the empty value, a negative rule means "has
                    // a link that is none of the named ones", so Exists is ANDed with none-of. A
                    // positive rule means "has no link, or has one of the named ones", so Missing
                    // is ORed with one-of. For example, isNot ["", "A"] becomes Exists AND none of
                    // ["A"].
                    return negative
                        ? new(false, [new(field, Exists, null), ..(named.Count > 0 ? new FieldCondition[] { new(field, "none of", null, named) } : [])], System.Array.Empty<ConditionGroup>())
                        : new(true, [new(field, Missing, null), ..(named.Count > 0 ? new FieldCondition[] { new(field, "one of", null, named) } : [])], System.Array.Empty<ConditionGroup>());
                }
                return One(new(field, negative ? "none of" : "one of", null, vals));
            }
            // Empty text values are dropped here, so they cannot act as a pattern for contains,
            // not-contains or starts-with.
            case Contains: return One(new(field, Contains, null, [..vals.Where(v => v.Length > 0)]));
            case NotContains: return One(new(field, "not contains", null, [..vals.Where(v => v.Length > 0)]));
            case StartsWith: return One(new(field, "starts with", null, [..vals.Where(v => v.Length > 0)]));
            case AtLeast: return One(new(field, "≥", vals[0]));
            case AtMost: return One(new(field, "≤", vals[0]));
            case Greater: return One(new(field, ">", vals[0]));
            case Less: return One(new(field, "<", vals[0]));
            // Only the first two values are used as the range bounds; any further values are
            // ignored.
            case Between: return One(new(field, Between, null, [..vals.Take(2)]));
            case Exists: return One(new(field, Exists, null));
            case Missing: return One(new(field, Missing, null));
            // An unrecognised operator yields an empty group with no conditions.
            default: return new(false, System.Array.Empty<FieldCondition>(), System.Array.Empty<ConditionGroup>());
        }
    }

    /// <summary>Places scalar child matches on the parent and keeps real child groups as recursive condition groups.</summary>
    static void Add(List<FieldCondition> conditions, List<ConditionGroup> groups, ConditionGroup g)
    {
        // A group with exactly one condition and no nesting is flattened into its parent. Its own
        // AND/OR flag does not matter with a single member, so precedence is unchanged.
        if (g.Conditions.Count == 1 && g.Nested.Count == 0) conditions.Add(g.Conditions[0]);
        else groups.Add(g);
    }

    /// <summary>Translates one authored boolean node; child groups stay nested, preserving precedence.</summary>
    static ConditionGroup Translate(RuleGroup group)
    {
        var conditions = new List<FieldCondition>();
        var nested = new List<ConditionGroup>();
        foreach (var r in group.Rules)
            if (r.IsComplete) Add(conditions, nested, Translate(r));
        foreach (var g in group.Groups)
            if (g.HasConditions) nested.Add(Translate(g));
        // The first argument is the OR flag, so it is true exactly when the group is not
        // Match-all.
        return new(!group.MatchAll, conditions, nested);
    }

    /// <summary>
    /// Compiles a saved set into one filter. Exclusions always apply; the remaining rules and groups
    /// are combined by the set's Match-all.
    /// </summary>
    public static ElementFilter ToFilter(Set set)
    {
        var conditions = new List<FieldCondition>();
        var nested = new List<ConditionGroup>();
        var included = new List<FieldCondition>();
        var includedGroups = new List<ConditionGroup>();
        foreach (var r in set.Rules)
            if (r.IsComplete)
            {
                // Negative rules go straight into the top-level AND, outside the Match-all group,
                // so an exclusion filters elements even when the set matches any.
                if (IsNegative(r.Op)) Add(conditions, nested, Translate(r));
                else Add(included, includedGroups, Translate(r));
            }
        foreach (var g in set.Groups)
            if (g.HasConditions) includedGroups.Add(Translate(g));
        // All positive rules and groups are wrapped in one group whose OR flag is the inverse of
        // MatchAll. The wrapper is only added when it has content, so a set with only exclusions
        // matches everything not excluded.
        if (included.Count + includedGroups.Count > 0)
            nested.Add(new(!set.MatchAll, included, includedGroups));
        return ElementFilter.All with { Conditions = conditions, Nested = nested };
    }

    /// <summary>Whether an element belongs to a set (select-set execution and run pruning). One-shot convenience;
    /// batch loops create a Matcher once and reuse its context.</summary>
    public static bool Matches(IQueryContext q, Set set, Entity e)
        => new Matcher(q).Matches(ToFilter(set), e);

    /// <summary>Reusable matcher with its own filter context, created once rather than for every element.</summary>
    public sealed class Matcher(IQueryContext q)
    {
        /// <summary>
        /// The context is built once per Matcher and shared by every Matches call on it.
        /// </summary>
        public readonly ElementFilter.Context Context = new(q);
        public bool Matches(ElementFilter f, Entity e)
            => f.Matches(Context, e, new ElementFields(q, e, Context.Units));
    }

    /// <summary>Actual values returned by one rule endpoint, before set targets are interpreted.</summary>
    public static IReadOnlyList<string> Texts(ElementFilter.Context ctx, string field, string? parameter, Entity e)
    {
        if (field == Field)
        {
            string? name = parameter?.Trim();
            // Ordinary IFC/direct fields are a third explicit domain alongside class and stored Parameter:@, so
            // NormalWeight, TypeName, etc. cannot collide with user extension parameters of the same name.
            if (name is { Length: > 0 } && new ElementFields(ctx.Query, e, ctx.Units).Value(name) is { Exists: true } value)
                return [value.Shown];
            return System.Array.Empty<string>();
        }
        // A blank parameter name returns no values instead of querying the bare "@text:" selector.
        if (field == Parameter && string.IsNullOrWhiteSpace(parameter)) return System.Array.Empty<string>();
        // A throwaway rule is built only to reuse FieldOf's mapping; its operator and values play
        // no part in the lookup.
        return ElementFacets.Values(ctx, e, FieldOf(new(field, Is, System.Array.Empty<string>(), parameter)));
    }

    /// <summary>The value interpretation shared by the pill (displayed value) and the rule predicates (actual
    /// IFC properties, with definition fallback).</summary>
    public static string? ParameterValue(Entity e, string name) => ElementFacets.StoredValue(e, name);

    /// <summary>Number parser shared with predicates (unit suffix stripped).</summary>
    public static bool TryNumber(string text, out double value) => Numbers.Parse(text, NumberMode.Leading) is { } n ? (value = n, true).Item2 : !(value = 0).Equals(0);

    /// <summary>A clash endpoint distilled to what its label and duplicate summary may mention.</summary>
    public static ClashFacts Facts(IQueryContext q, Entity e)
    {
        var m = q.Model;
        // Material ids that do not resolve to an entity, or resolve to an unnamed one, are
        // dropped. Repeated names appear only once in the result.
        var materials = ElementFilter.MaterialsOf(new ModelQuery(m, q.Services, q.Describe), e)
            .Select(id => m.Get(id)?.Name)
            .OfType<string>()
            .Where(n => n.Length > 0)
            .Distinct()
            .ToList();
        // When no link entity resolves, the raw linkId attribute is used instead.
        string link = Links.Of(m, e)?.Name ?? e.Str("linkId");
        return new(e, q.Describe(e.Class)?.Label ?? e.Class, ReferenceTypes.NameOf(m, e),
            Spatial.StoreyOf(m, e, true)?.Name, materials, link);
    }

    /// <summary>The standard class-set rule for new-set defaults.</summary>
    public static JsonObject ClassSet(IEnumerable<string> classes) =>
        new RuleGroup(false, [new(ClassField, IsOneOf, [..classes])], []).ToJson();
}
