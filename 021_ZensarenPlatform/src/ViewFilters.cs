/*
 * Stores named view filters as a JSON array in the project entity's attributes, reads them back as
 * Filter and Rule records, and registers list and count queries plus create, update and delete
 * commands. Each command parses incoming rules through Rules, changes the list, then rewrites the
 * whole array through Save, which replaces the project with a copy carrying new attributes. For
 * matching, each rule becomes a FieldCondition, each filter becomes an ElementFilter, and Matcher
 * caches that conversion per Filter instance.
 */
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

public static class ViewFilters
{
    public const string Key = "viewFilters";

    /// <summary>
    /// Returns an empty list when there is no project or no array; stored entries whose id is
    /// missing or empty are dropped.
    /// </summary>
    public static IReadOnlyList<Filter> All(IModelView m)
    {
        var proj = Spatial.Project(m);
        var arr = proj?.Attrs[Key] as JsonArray;
        return arr?.OfType<JsonObject>().Select(Read).Where(f => f.Id.Length > 0).ToList() ?? new List<Filter>();
    }

    private static IReadOnlyList<string>? ValuesOf(JsonNode? n) =>
        n is not JsonArray a ? null : a.Select(ValueText).Select(x => x ?? "").ToList();

    /// <summary>
    /// Missing parts fall back: the name to "Filter", the field to "class" and the operator to
    /// "equals". Any match text other than "any" means every rule must hold.
    /// </summary>
    private static Filter Read(JsonObject o) => new(
        (string?)o["id"] ?? "",
        (string?)o["name"] ?? "Filter",
        (string?)o["match"] == "any",
        (o["rules"] as JsonArray)?.OfType<JsonObject>()
            .Select(r => new Rule((string?)r["field"] ?? "class", (string?)r["op"] ?? "equals",
                ValueText(r["value"]), (string?)r["name"], ValuesOf(r["values"])))
            .ToList() ?? new List<Rule>());

    // A value read as text: a string as it is, a number in invariant form, anything else as its JSON.
    private static string? ValueText(JsonNode? n) => n switch
    {
        null => null,
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        JsonValue v when Json.Number(v) is { } d => d.ToString(System.Globalization.CultureInfo.InvariantCulture),
        _ => n.ToJsonString(),
    };

    /// <summary>
    /// Null members are left out, so Read gets them back as null; the values list is written as
    /// strings.
    /// </summary>
    public static JsonObject Write(Rule r)
    {
        var o = new JsonObject { ["field"] = r.Field, ["op"] = r.Op };
        if (r.Value != null) o["value"] = r.Value;
        if (r.Values != null) o["values"] = new JsonArray(r.Values.Select(v => (JsonNode)v).ToArray());
        if (r.Name != null) o["name"] = r.Name;
        return o;
    }

    private static JsonObject Write(Filter f) => new()
    {
        ["id"] = f.Id,
        ["name"] = f.Name,
        ["match"] = f.Any ? "any" : "all",
        ["rules"] = new JsonArray(f.Rules.Select(r => (JsonNode)Write(r)).ToArray()),
    };

    // Rules a command wrote: nothing a filter cannot read, and a named field's formula must check.
    public static IReadOnlyList<Rule> Rules(JsonNode? n)
    {
        // Anything but an array yields no rules, so an update whose "rules" is null clears the
        // filter's rules.
        if (n is not JsonArray a) return Array.Empty<Rule>();
        var rules = new List<Rule>();
        foreach (var o in a.OfType<JsonObject>())
        {
            var field = (string?)o["field"] ?? throw new CommandException("A rule needs a field.");
            var op = (string?)o["op"] ?? "equals";
            if (!Fields.Contains(field)) throw new CommandException($"„{field}” is not a field a filter reads.");
            if (!Ops.Contains(op)) throw new CommandException($"„{op}” is not an operator.");
            var name = ((string?)o["name"])?.Trim();
            // Parameter and field rules must name what they read; the name is kept only for these
            // two fields.
            if ((field == "param" || field == "field") && string.IsNullOrEmpty(name))
                throw new CommandException(field == "param" ? "A parameter rule names its parameter." : "A field rule names its field.");
            // A field rule whose named field has a formula has that formula passed to
            // ParamFormulas.Check before the rule is accepted.
            if (field == "field" && ElementFields.FormulaOf(name!) is { } f) ParamFormulas.Check(f);
            // List operators prefer a "values" array; otherwise "value" is split on commas,
            // trimmed and emptied of blanks, so "A, B,,C" gives A, B and C. When a list is built,
            // Value is stored as null.
            var values = (op == "oneOf" || op == "noneOf")
                ? ValuesOf(o["values"]) ?? ValueText(o["value"])?.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList() ?? new List<string>()
                : null;
            rules.Add(new Rule(field, op, values == null ? ValueText(o["value"]) : null, field == "param" || field == "field" ? name : null, values));
        }
        return rules;
    }

    // A rule for the query engine.
    public static FieldCondition Condition(Rule r)
    {
        // A parameter rule for Width reads "@text:Width", a field rule reads its name unchanged,
        // and any other rule reads "@" plus its field, such as "@class".
        var field = r.Field switch {
            "param" => "@text:" + r.Name,
            "field" => r.Name ?? "",
            _ => "@" + r.Field,
        };
        // An operator that Normal does not map becomes "=".
        return new FieldCondition(field, FieldCondition.Normal(r.Op) ?? "=", r.Value, r.Values);
    }

    public static ElementFilter ToFilter(IReadOnlyList<Rule> rules, bool any) =>
        ElementFilter.All with { Conditions = rules.Select(Condition).ToList(), Any = any };

    // One element against a single rule.
    public static bool Matches(IModelView m, Entity e, Rule r) =>
        new Matcher(new ModelQuery(m)).Matches(e, ToFilter([r], false));

    // One element against a whole filter; a filter without rules matches nothing.
    public static bool Matches(IModelView m, Entity e, Filter f) => new Matcher(new ModelQuery(m)).Matches(e, f);

    // A filter's elements on a storey; openings are left out.
    public static List<Entity> Taken(IModelView m, Filter f)
    {
        // A filter with no rules takes nothing, matching Matcher's rule.
        if (f.Rules.Count == 0) return [];
        var ctx = new Matcher(new ModelQuery(m));
        return m.Entities.Where(e => OnStorey(m, e) && ctx.Matches(e, f)).ToList();
    }

    public static bool OnStorey(IModelView m, Entity e) =>
        e.Class != "IfcOpeningElement" && Spatial.StoreyOf(m, e, true) != null;

    private static void Save(ICommandContext ctx, IEnumerable<Filter> all)
    {
        // The full list is written, so any filter left out of all is removed from the model.
        var proj = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
        var attrs = proj.CloneAttrs();
        attrs[Key] = new JsonArray(all.Select(Write).ToArray());
        ctx.Replace(proj.With(attrs: attrs));
    }

    public static readonly string[] Fields = ["class", "category", "type", "name", "material", "storey", "group", "link", "phase", "demolished", "predefinedType", "structural", "param", "field"];
    public static readonly string[] Ops = ["equals", "notEquals", "contains", "notContains", "beginsWith", "greater", "less", "atLeast", "atMost", "between", "oneOf", "noneOf", "hasValue", "hasNoValue"];

    // Matches elements against filters, building each filter's query once.
    public sealed class Matcher(IQueryContext q)
    {
        private readonly ElementFilter.Context ctx = new(q);
        /// <summary>
        /// Keys compare by reference, so the cache works per Filter instance and not by record
        /// value equality.
        /// </summary>
        private readonly Dictionary<Filter, ElementFilter> filters = new(ReferenceEqualityComparer.Instance);
        public bool Matches(Entity e, ElementFilter f) => f.Matches(ctx, e, new ElementFields(q, e, ctx.Units));
        /// <summary>
        /// The first call for a filter builds its ElementFilter and stores it; later calls reuse
        /// it.
        /// </summary>
        public bool Matches(Entity e, Filter f) => f.Rules.Count != 0 &&
            Matches(e, filters.TryGetValue(f, out var filter) ? filter : filters[f] = ToFilter(f.Rules, f.Any));
    }

    public static void Register(IModuleRegistry r)
    {
        r.Query("viewFilter.list", (q, _) => new JsonArray(All(q.Model).Select(Write).ToArray()));

        // How many elements on a storey the filter takes.
        r.Query("viewFilter.count", (q, a) =>
        {
            // A missing id is null and matches no stored filter, because All drops filters whose
            // id is empty.
            var f = All(q.Model).FirstOrDefault(x => x.Id == (string?)a["id"]) ?? throw new CommandException("There is no such filter.");
            return (JsonNode)Taken(q.Model, f).Count;
        });

        r.Command("viewFilter.create", "New view filter", (ctx, a) =>
        {
            var all = All(ctx.Model).ToList();
            var stem = ((string?)a["name"])?.Trim() is { Length: > 0 } s ? s : "Filter";
            var name = stem;
            // Numbering starts at 2: if "Filter" and "Filter 2" exist, the new filter is named
            // "Filter 3".
            for (var i = 2; all.Any(x => x.Name == name); i++) name = $"{stem} {i}";
            var f = new Filter(ctx.NewId(), name, (string?)a["match"] == "any", Rules(a["rules"]));
            all.Add(f);
            Save(ctx, all);
            return new JsonObject { ["id"] = f.Id };
        });

        r.Command("viewFilter.update", "Change view filter", (ctx, a) =>
        {
            var all = All(ctx.Model).ToList();
            var i = all.FindIndex(x => x.Id == (string?)a["id"]);
            if (i < 0) throw new CommandException("There is no such filter.");
            var f = all[i];
            // A blank name is ignored, any match text other than "any" switches to all, and a
            // "rules" key replaces the rules even when its value is null.
            if (((string?)a["name"])?.Trim() is { Length: > 0 } n) f = f with { Name = n };
            if ((string?)a["match"] is { } m) f = f with { Any = m == "any" };
            if (a.ContainsKey("rules")) f = f with { Rules = Rules(a["rules"]) };
            all[i] = f;
            Save(ctx, all);
            return null;
        });

        r.Command("viewFilter.delete", "Delete view filter", (ctx, a) =>
        {
            var id = (string?)a["id"];
            var all = All(ctx.Model).ToList();
            // Deleting an unknown id is an error and does not save the list again.
            if (all.All(x => x.Id != id)) throw new CommandException("There is no such filter.");
            Save(ctx, all.Where(x => x.Id != id));
            return null;
        });
    }

    /// <summary>
    /// Name is kept only for parameter and field rules, and Values is set only for the oneOf and
    /// noneOf operators.
    /// </summary>
    public sealed record Rule(string Field, string Op, string? Value, string? Name, IReadOnlyList<string>? Values = null);
    public sealed record Filter(string Id, string Name, bool Any, IReadOnlyList<Rule> Rules);
}
