using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>How marks are numbered — a project setting.</summary>
/// <remarks>
/// A mark is <c>prefix + number + suffix</c>; the rule's <c>pattern</c> instead writes the tag — <c>{prefix}U{mark}{suffix}</c>
/// marks every door "U7". Unless you ask for a renumbering, a mark keeps its number.
/// </remarks>
public static partial class MarkRules
{
    /// <summary>The project attribute the rules are kept in — one object keyed by category.</summary>
    public const string Key = "markRules";

    /// <summary>The per-occurrence integer behind a mark's trailing <c>{n}</c> — <see cref="Number"/>.</summary>
    public const string NumberKey = "markNo";

    /// <summary>What every category gets until its own rule is written down — and what an empty pattern means.</summary>
    public const string DefaultPattern = "{prefix}{mark}{suffix}";

    // How deep mark fillings nest on this thread: a rule reaching another element's mark stops here.
    [ThreadStatic]
    static int depth;

    /// <summary>What <c>{variant}</c> counts, by category, when the rule tells none — sizes on the opening:
    /// a door D1 of two sizes is two variants, D1.1 and D1.2, and one of a size is 1.</summary>
    /// <remarks>
    /// Measured on the element itself. Doors and windows only: a room has no size of its own and a wall's size is not its
    /// model's to count.
    /// </remarks>
    public static string DefaultVariantBy(string category) =>
        category is "door" or "window" ? "{openingWidth}x{openingHeight}" : "";

    /// <summary>The variant an element is given: the distinct keys of its category's members of the same type, numbered in
    /// the order they are first met — one number per key, so every door of a size is the same variant. On a store the
    /// numbering is kept until the store's revision moves, so coding a building asks once.</summary>
    public static int Variant(IModelView m, MarkCategory c, MarkRule rule, Entity e)
    {
        if (c.IsType) return 1; // a type is one of its own
        // Untyped members share the empty type id, so they are counted as one group.
        var type = m.RelatingOf(e.Id, "IfcRelDefinesByType")?.Id ?? "";
        Dictionary<string, int> Map()
        {
            var keys = new Dictionary<string, int>(StringComparer.Ordinal); // first-seen order
            var of = new Dictionary<string, int>();
            foreach (var x in Members(m, c))
            {
                if ((m.RelatingOf(x.Id, "IfcRelDefinesByType")?.Id ?? "") != type) continue;
                var key = VariantKey(m, c, rule, x);
                // keys.Count is read before the key is added, so the first key met gets 1 and the
                // second gets 2.
                if (!keys.TryGetValue(key, out var v)) keys[key] = v = keys.Count + 1;
                of[x.Id] = v;
            }
            return of;
        }
        var by = rule.VariantBy.Length > 0 ? rule.VariantBy : DefaultVariantBy(c.Id);
        Dictionary<string, int> map;
        if (m is ModelStore store)
        {
            var cached = variants.GetOrCreateValue(store);
            lock (cached)
            {
                // Any revision move drops every map of the store, whichever category changed.
                if (cached.Revision != store.Revision)
                {
                    cached.Maps.Clear();
                    cached.Revision = store.Revision;
                }
                // The key includes the variantBy text, so previews with different variantBy over
                // the same revision do not share a numbering.
                if (!cached.Maps.TryGetValue((c.Id, type, by), out map!))
                    cached.Maps[(c.Id, type, by)] = map = Map();
            }
        }
        else
            map = Map();
        // A member missing from the map, such as a foreign instance, is variant 1.
        return map.GetValueOrDefault(e.Id, 1);
    }

    /// <summary>What an occurrence's variant is keyed by: the rule's <c>variantBy</c>, else its category's default, filled
    /// over the element.</summary>
    public static string VariantKey(IModelView m, MarkCategory c, MarkRule rule, Entity e)
    {
        var by = rule.VariantBy.Length > 0 ? rule.VariantBy : DefaultVariantBy(c.Id);
        // With nothing to key by, all members of a type share the empty key and are all variant 1.
        return by.Length == 0
            ? ""
            : TagText.Fill(
                    by,
                    m,
                    e,
                    new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        // Neither the mark nor the variant feeds a variant: the variant field fills empty.
                        ["prefix"] = rule.Prefix,
                        ["suffix"] = rule.Suffix,
                        ["variant"] = "",
                    },
                    "mm")
                .Trim();
    }

    /// <summary>The number carried on the end of <paramref name="text"/> — its last run of digits, padding and all; <c>0</c>
    /// for no run at all.</summary>
    public static int Trailing(string text)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        var i = text.Length;
        while (i > 0 && char.IsAsciiDigit(text[i - 1])) i--; // ASCII, not `char.IsDigit`: the fullwidth «０» is "a digit" — and not a mark's
        // Leading zeros are read away, so "D007" gives 7 and "D0" gives 0, which Seed treats as no
        // number. Nine digits always fit an int; ten may not, so "W1234567890" gives 0.
        return i < text.Length && text.Length - i <= 9 && int.TryParse(text.AsSpan(i), out var n) ? n : 0; // more than nine digits do not fit an integer
    }

    /// <summary>Where a number is found for an element of a category — its mark's trailing digits first, and its name's only
    /// when the category has numbered names.</summary>
    static int Seed(MarkCategory c, Entity e)
    {
        var n = MarkRules.Trailing(e.Str("mark"));
        return n > 0 ? n : c.NumberedNames ? MarkRules.Trailing(e.Name) : 0;
    }

    /// <summary>Numbers for the unnumbered members, scope by scope: the number a member's mark or name carries when no other
    /// member of its scope holds it, else the next one past the highest held.</summary>
    public static Dictionary<string, int> Numbers(MarkCategory c, IEnumerable<(Entity E, string Scope)> items)
    {
        var numbers = new Dictionary<string, int>();
        foreach (var scope in items.GroupBy(x => x.Scope))
        {
            var taken = scope.Select(x => Number(x.E)).OfType<int>().ToHashSet();
            var unnumbered = scope.Where(x => Number(x.E) is null).Select(x => x.E).ToList();
            var rest = new List<Entity>();
            foreach (var e in unnumbered)
            {
                var seed = Seed(c, e);
                // Add returns false for a number already held. So when two members carry the same
                // number in their mark or name, only the first met keeps it. The other joins those
                // numbered past the highest.
                if (seed > 0 && taken.Add(seed)) numbers[e.Id] = seed;
                else rest.Add(e);
            }
            // Numbers are not filled into gaps: with 1 and 4 held and two members with no usable
            // seed, they get 5 and 6.
            var last = taken.DefaultIfEmpty(0).Max();
            foreach (var e in rest)
            {
                numbers[e.Id] = ++last;
                taken.Add(last);
            }
        }
        return numbers;
    }

    /// <summary>Gives every unnumbered member of a category its number; how many were numbered.</summary>
    public static int NumberMissing(ICommandContext ctx, MarkCategory c, MarkRule rule)
    {
        var m = ctx.Model;
        // Members are listed once, before any number is written.
        var numbers = Numbers(c, Members(m, c).Select(e => (e, ScopeOf(m, c, rule, e))).ToList());
        foreach (var (id, n) in numbers)
            SetNumber(ctx, m.Get(id), n);
        return numbers.Count;
    }

    static void SetNumber(IEdit edit, Entity e, int n)
    {
        var attrs = e.CloneAttrs();
        attrs[NumberKey] = n;
        edit.Replace(e.With(attrs: attrs));
    }

    /// <summary>Numbers a category's members 1, 2, 3… in each scope in the <paramref name="order"/> asked, on each level when
    /// <paramref name="byStorey"/>; how many numbers changed.</summary>
    public static int Renumber(ICommandContext ctx, MarkCategory c, string order, bool byStorey)
    {
        // The order is checked before anything is written.
        if (!Orders.Contains(order))
            throw new CommandException($"Renumber by {string.Join(", ", Orders)}, not „{order}”.");
        var m = ctx.Model;
        var rule = RuleFor(m, c.Id);
        // Index records model order, the last tiebreak in both orderings, so equal keys always
        // give the same numbering.
        var members = Members(m, c).Select((e, i) => (E: e, Index: i)).ToList();
        var changed = 0;
        foreach (var scope in members.GroupBy(x => ScopeOf(m, c, rule, x.E)))
        {
            List<Entity> ordered;
            if (c.IsType || order == "current")
            {
                // Types have no position, so they are ordered by their current number, unnumbered
                // last, then by name. With byStorey, occurrences are ordered by elevation first.
                ordered = scope
                    .OrderBy(x => byStorey && !c.IsType ? Spatial.Elevation(m, x.E) : 0d)
                    .ThenBy(x => Number(x.E) ?? int.MaxValue)
                    .ThenBy(x => c.IsType ? x.E.Name : "", StringComparer.CurrentCulture)
                    .ThenBy(x => x.Index)
                    .Select(x => x.E)
                    .ToList();
            }
            else
            {
                var placed = scope.Select(x => (x.E, x.Index, Centre(ctx.Query, x.E.Id), byStorey ? Spatial.Elevation(m, x.E) : 0d)).ToList();
                ordered = [];
                // Levels are grouped by exact elevation and numbered lowest first. Without
                // byStorey every member has elevation 0 and falls in one group.
                foreach (var level in placed.GroupBy(x => x.Item4).OrderBy(l => l.Key))
                    ordered.AddRange(Bands(level.ToList(), order == "rows"));
            }
            // Numbering restarts at 1 in every scope. Only numbers that differ are written and
            // counted.
            var n = 0;
            foreach (var e in ordered)
            {
                n++;
                if (Number(e) != n)
                {
                    SetNumber(ctx, e, n);
                    changed++;
                }
            }
        }
        return changed;
    }

    /// <summary>The members in bands: rows run top to bottom and left to right along each, columns left to right and top to
    /// bottom down each. Members whose positions across a band lie within <see cref="BandTolerance"/> of its first share it;
    /// ties keep the members' order.</summary>
    static IEnumerable<Entity> Bands(List<(Entity E, int Index, Vec2 At, double Level)> items, bool rows)
    {
        // Rows sort by descending Y so the top band comes first; columns sort by ascending X. The
        // secondary key orders members along a band the same way.
        double PrimaryKey((Entity E, int Index, Vec2 At, double Level) x) => rows ? -x.At.Y : x.At.X;
        double SecondaryKey((Entity E, int Index, Vec2 At, double Level) x) => rows ? x.At.X : -x.At.Y;
        var sorted = items.OrderBy(PrimaryKey).ThenBy(SecondaryKey).ThenBy(x => x.Index).ToList();
        for (var i = 0; i < sorted.Count;)
        {
            var start = PrimaryKey(sorted[i]);
            var end = i;
            while (end < sorted.Count && PrimaryKey(sorted[end]) - start <= BandTolerance) end++;
            // Within a band the position across it no longer counts: members are reordered along
            // it, and model order breaks ties.
            foreach (var x in sorted.Skip(i).Take(end - i).OrderBy(SecondaryKey).ThenBy(x => x.Index))
                yield return x.E;
            i = end;
        }
    }

    /// <summary>How far apart two members' positions across a band may be and still share it.</summary>
    public const double BandTolerance = 0.5;

    static Vec2 Centre(IQueryContext q, string id)
    {
        var g = q.Geometry(id);
        var b = g is null ? null : Measure.Bounds(g.Parts.Select(p => p.Solid));
        // An element with no geometry or no bounds is placed at the origin, so it sorts as if it
        // stood there.
        return b is { } box ? new((box.Item1.X + box.Item2.X) / 2, (box.Item1.Y + box.Item2.Y) / 2) : new(0, 0);
    }

    /// <summary>The checked form of a stored rule — what a write (<c>markRules.set</c>) keeps and a preview is built with, so an
    /// unwritable rule never exists: the lengths the rule is made of, and a scope the project has.</summary>
    public static MarkRule Check(JsonNode? node)
    {
        var rule = MarkRule.From(node);
        if (rule.Prefix.Length > 16 || rule.Suffix.Length > 16)
            throw new CommandException("A mark's prefix or suffix is 16 characters at most.");
        if (rule.Pattern.Length > 120)
            throw new CommandException("A mark's pattern is 120 characters at most.");
        if (rule.VariantBy.Length > 120)
            throw new CommandException("What tells a variant is 120 characters at most.");
        // A variant keyed by its own variant, or by the mark that can print it, would depend on
        // itself.
        if (rule.VariantBy.Contains("{variant}", StringComparison.Ordinal) || rule.VariantBy.Contains("{mark}", StringComparison.Ordinal))
            throw new CommandException("A variant is told by its sizes or other fields, not by its mark or its variant.");
        // A mark's prefix and suffix are plain text: a brace in one does not open a field.
        if (rule.Prefix.IndexOfAny(['{', '}']) >= 0 || rule.Suffix.IndexOfAny(['{', '}']) >= 0)
            throw new CommandException("A prefix or a suffix is plain text: the pattern holds the {fields}.");
        // Fields do not nest and every opening has a closing, in the pattern and in what tells a variant alike.
        foreach (var written in new[] { rule.Pattern, rule.VariantBy })
        {
            // This local counts brace nesting and hides the thread-static field of the same name.
            // The filling depth is not touched here.
            var depth = 0;
            foreach (var ch in written)
            {
                depth += ch == '{' ? 1 : ch == '}' ? -1 : 0;
                // Below 0 catches a closing brace before its opening; above 1 catches a field
                // opened inside another.
                if (depth is < 0 or > 1)
                    throw new CommandException("A mark's pattern closes each {field} it opens.");
            }
            if (depth != 0) throw new CommandException("A mark's pattern closes each {field} it opens.");
        }
        // Only a scope given as a string is checked here.
        if (node is JsonObject o && o["scope"] is JsonValue sv && sv.TryGetValue<string>(out var scope)
            && scope is not ("project" or "storey"))
            throw new CommandException("A mark is numbered in the project or on each storey.");
        return rule;
    }

    /// <summary>Write <paramref name="rules"/> as the project's mark rules, ordered by category; none left removes the
    /// attribute.</summary>
    static void Write(ICommandContext ctx, Dictionary<string, MarkRule> rules)
    {
        var project = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
        var attrs = project.CloneAttrs();
        // With no rules left the attribute is removed, instead of holding an empty object.
        if (rules.Count == 0)
            attrs.Remove(Key);
        else
            attrs[Key] = new JsonObject(rules.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => KeyValuePair.Create<string, JsonNode?>(kv.Key, kv.Value.ToJson())));
        ctx.Replace(project.With(attrs: attrs));
    }

    /// <summary>One category's rule as it is shown: the rule, how many members it has and the marks of its first four.</summary>
    static JsonObject Describe(IModelView m, MarkCategory c, MarkRule? rule = null)
    {
        rule ??= RuleFor(m, c.Id);
        var members = Members(m, c).ToList();
        var samples = new JsonArray();
        // Unnumbered members get the numbers NumberMissing would give them. These are worked out
        // over all members, so the four samples agree with a real write. Nothing is stored.
        var numbers = rule.UsesNumber
            ? Numbers(c, members.Select(e => (e, ScopeOf(m, c, rule, e))))
            : new Dictionary<string, int>();
        foreach (var e in members.Take(4))
        {
            // A mark the element carries itself always wins over the rule.
            var mark = e.Str("mark")
                ?? (rule.IsDefault ? TagText.Coded(m, e) : Apply(m, e, rule, Number(e) ?? numbers.GetValueOrDefault(e.Id)));
            samples.Add(new JsonObject
            {
                ["id"] = e.Id,
                ["name"] = e.Name,
                ["mark"] = mark,
                ["own"] = e.Str("mark") is not null,
            });
        }
        var o = rule.ToJson();
        o["id"] = c.Id;
        o["label"] = c.Label;
        o["isType"] = c.IsType;
        o["count"] = members.Count;
        o["isDefault"] = rule.IsDefault;
        o["samples"] = samples;
        if (!c.IsType && DefaultVariantBy(c.Id) is { Length: > 0 } by)
            o["defaultVariantBy"] = by;
        return o;
    }

    /// <summary>The mark rules' services, queries and commands.</summary>
    public static void Register(IModuleRegistry r)
    {
        r.Service<ICommandFollowUp>(new FollowUp());
        r.Service<IProjectUpgrade>(new NumbersUpgrade());
        r.Query("markRules.list", (q, _) => new JsonObject
        {
            ["defaultPattern"] = DefaultPattern,
            ["categories"] = new JsonArray(Categories.Select(c => (JsonNode)Describe(q.Model, c)).ToArray()),
        });
        r.Query("markRules.preview", (q, a) => Describe(q.Model, Category((string)a["category"]!), Check(a["rule"])));
        r.Command("markRules.set", "Mark rules", (ctx, a) =>
        {
            if (a["rules"] is not JsonObject asked) throw new CommandException("Which rules?");
            // Starting from the stored set keeps every category the request does not name.
            var rules = new Dictionary<string, MarkRule>(All(ctx.Model));
            foreach (var (id, node) in asked)
            {
                var c = Category(id);
                // A null rule resets the category. Default rules are removed rather than stored.
                var rule = node is null ? new MarkRule("", "", DefaultPattern, "project", "") : Check(node);
                if (rule.IsDefault) rules.Remove(c.Id);
                else rules[c.Id] = rule;
            }
            Write(ctx, rules);
            var numbered = 0;
            // Missing numbers are filled only for the categories this request named.
            foreach (var (id, rule) in rules)
                if (asked.ContainsKey(id) && rule.UsesNumber)
                    numbered += NumberMissing(ctx, Category(id), rule);
            return new JsonObject { ["numbered"] = numbered };
        });
        r.Command("markRules.renumber", "Renumber marks", (ctx, a) =>
        {
            var c = Category((string)a["category"]!);
            // byStorey is true unless the argument is the bool false.
            var byStorey = a["byStorey"] is not JsonValue v || !v.TryGetValue<bool>(out var flag) || flag;
            return new JsonObject { ["changed"] = Renumber(ctx, c, (string?)a["order"] ?? "rows", byStorey) };
        });
    }

    /// <summary>The renumbering orders — <c>rows</c> (top to bottom, left to right), <c>columns</c> (left to right, each top
    /// to bottom), or <c>current</c> (by the number each element already carries).</summary>
    public static readonly string[] Orders = ["rows", "columns", "current"];

    /// <summary>The fields a pattern writes from the rule and the element's numbering.</summary>
    public static readonly string[] Tokens = ["prefix", "suffix", "mark", "n", "variant"];

    /// <summary>Every category a project can write a rule for.</summary>
    public static readonly IReadOnlyList<MarkCategory> Categories =
    [
        new("wall", "Walls", ["IfcWall"], false, false),
        new("wallType", "Wall types", ["IfcWallType"], true, false),
        new("door", "Doors", ["IfcDoor"], false, true),
        new("doorType", "Door types", ["IfcDoorType"], true, false),
        new("window", "Windows", ["IfcWindow"], false, true),
        new("windowType", "Window types", ["IfcWindowType"], true, false),
        new("floor", "Floors", ["IfcSlab"], false, false),
        new("floorType", "Floor types", ["IfcSlabType"], true, false),
        new("column", "Columns", ["IfcColumn"], false, false),
        new("columnType", "Column types", ["IfcColumnType"], true, false),
        new("beam", "Beams", ["IfcBeam"], false, false),
        new("beamType", "Beam types", ["IfcBeamType"], true, false),
        new("footing", "Footings", ["IfcFooting"], false, false),
        new("footingType", "Footing types", ["IfcFootingType"], true, false),
        new("stair", "Stairs and ramps", ["IfcStair", "IfcRamp"], false, true),
    ];
    /// <summary>
    /// ToDictionary throws on a class listed under two categories, so each class belongs to one.
    /// </summary>
    static readonly Dictionary<string, MarkCategory> byClass = Categories.SelectMany(c => c.Classes.Select(x => (x, c))).ToDictionary(p => p.x, p => p.c);
    /// <summary>
    /// Keyed weakly by the project entity. An edited project is a new entity, and the old entry
    /// goes when that entity is collected.
    /// </summary>
    static readonly ConditionalWeakTable<Entity, Dictionary<string, MarkRule>> cache = new();
    static readonly Dictionary<string, MarkRule> Empty = [];

    // Variant numberings per model, dropped when the store's revision moves; read and filled under the entry's lock, so two
    // coders never race the shared dictionary.
    static readonly ConditionalWeakTable<IModelView, VariantCache> variants = new();

    private sealed class VariantCache
    {
        public long Revision = -1;
        public readonly Dictionary<(string, string, string), Dictionary<string, int>> Maps = new();
    }

    /// <summary>A category's live members — model elements, not foreign instances.</summary>
    public static IEnumerable<Entity> Members(IModelView m, MarkCategory c) => c.Classes.SelectMany(m.OfClass).Where(e => !Foreign(e));

    /// <summary>
    /// Types are never scoped by storey. Under a per-storey rule, elements with no storey share the
    /// empty scope.
    /// </summary>
    static string ScopeOf(IModelView m, MarkCategory c, MarkRule rule, Entity e) =>
        rule.PerStorey && !c.IsType ? Spatial.StoreyOf(m, e.Id)?.Id ?? "" : "";

    /// <summary>The category an element class belongs to, or null.</summary>
    public static MarkCategory? CategoryOf(string ifcClass) => byClass.GetValueOrDefault(ifcClass);

    /// <summary>The category the protocol asked for by id, or the one sentence that explains the set.</summary>
    public static MarkCategory Category(string id) =>
        Categories.FirstOrDefault(c => c.Id == id)
            ?? throw new CommandException($"Marks are built for {string.Join(", ", Categories.Select(c => c.Id))}, not „{id}”.");

    /// <summary>Whether <paramref name="pattern"/> writes the <b>number</b> — a literal <c>n</c>, or an expression computing
    /// it (<c>{=n mod 2}</c>).</summary>
    public static bool UsesNumber(string pattern) =>
        pattern.Contains("{n}", StringComparison.Ordinal) || FormulaN().IsMatch(pattern);

    /// <summary>Whether <paramref name="pattern"/> writes the <b>variant</b> — a literal <c>variant</c>, or a formula
    /// naming it.</summary>
    public static bool UsesVariant(string pattern) =>
        pattern.Contains("{variant}", StringComparison.Ordinal) || FormulaVariant().IsMatch(pattern);

    /// <summary>
    /// Matches n only as a whole name inside {=…}: {=n mod 2} matches, while {=count}, {=a.n} and a
    /// call to n( do not.
    /// </summary>
    [GeneratedRegex(@"\{=[^{}]*(?<![\w.])n(?![\w.(])[^{}]*\}")]
    private static partial Regex FormulaN();

    [GeneratedRegex(@"\{=[^{}]*(?<![\w.])variant(?![\w.(])[^{}]*\}")]
    private static partial Regex FormulaVariant();

    /// <summary>The whole rule set of a model's project, by category; default rules are left out.</summary>
    /// <remarks>
    /// Cached per project entity: the set is read for every mark a document is coded with — thousands of times
    /// over one model — and a command's edit is a new project and a new entry.
    /// </remarks>
    public static IReadOnlyDictionary<string, MarkRule> All(IModelView m)
    {
        var project = Spatial.Project(m);
        if (project is null || project.Attrs[Key] is not JsonObject k) return Empty;
        return cache.GetValue(project, p =>
        {
            var set = new Dictionary<string, MarkRule>();
            foreach (var (name, node) in (JsonObject)p.Attrs[Key]!)
                if (Categories.Any(c => c.Id == name) && MarkRule.From(node) is { IsDefault: false } r)
                    set[name] = r;
            return set;
        });
    }

    /// <summary>The category's rule, or the default one.</summary>
    public static MarkRule RuleFor(IModelView m, string category) => All(m).GetValueOrDefault(category) ?? new("", "", DefaultPattern, "project", "");

    /// <summary>The rule a project wrote for an element's category; null when it wrote none, for an element of no category
    /// and for a foreign instance.</summary>
    public static MarkRule? RuleOf(IModelView m, Entity e)
    {
        var set = All(m);
        if (set.Count == 0 || CategoryOf(e.Class) is not { } c || Foreign(e)) return null;
        return set.GetValueOrDefault(c.Id);
    }

    static bool Foreign(Entity e) => e.Attrs["ifc"] is not null;

    /// <summary>The per-occurrence number <paramref name="e"/> shows, or null.</summary>
    public static int? Number(Entity e)
    {
        var n = e.NumOrNull(NumberKey);
        // Only 1 up to int.MaxValue - 1 counts as a number. Zero and negatives read as unnumbered,
        // and int.MaxValue stays free as the sort key Renumber gives unnumbered members.
        return n is >= 1 and < int.MaxValue ? (int)n.Value : null;
    }

    /// <summary>The element's mark by its category's rule and its own number; null when no rule applies.</summary>
    public static string? Evaluate(IModelView m, Entity e)
    {
        if (RuleOf(m, e) is not { } rule) return null;
        return Apply(m, e, rule, Number(e));
    }

    /// <summary>One rule's text for an element with <paramref name="n"/> as its number — the element's coded mark when the
    /// text comes out empty or the filling nests too deep.</summary>
    public static string Apply(IModelView m, Entity e, MarkRule rule, int? n)
    {
        // The mark is the element's own tag — the bare coding branch. The one value '{mark}' names: a cycle leaves exactly
        // it standing.
        var mark = TagText.Coded(m, e);
        // Up to seven nested fillings run. Past that, the coded mark stands in, which is what a
        // rule reaching back into itself ends on.
        if (depth > 6) return mark;
        depth++;
        // The finally restores the depth even when a filling throws, so one failure does not leave
        // the thread's count raised.
        try
        {
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["prefix"] = rule.Prefix,
                ["suffix"] = rule.Suffix,
                ["n"] = n?.ToString(CultureInfo.InvariantCulture) ?? "",
                ["mark"] = mark,
                ["tag"] = mark,
            };
            // The variant is worked out only when the pattern prints it, since working it out
            // scans the whole category.
            if (rule.UsesVariant && CategoryOf(e.Class) is { } c)
                fields["variant"] = Variant(m, c, rule, e).ToString(CultureInfo.InvariantCulture);
            var text = TagText.Fill(rule.Pattern, m, e, fields, "mm").Trim();
            // A pattern that fills to nothing still shows the coded mark.
            return text.Length > 0 ? text : mark;
        }
        finally
        {
            depth--;
        }
    }

    // The mark a schedule or a filter shows for a type: the file's when it has one, else the rule's.
    public static string? TypeMark(IModelView m, Entity? type) =>
        type?.Str("mark") ?? (type is null ? null : Evaluate(m, type));

    // After a command: an element created or put back in a numbered category gets a number no peer of its scope holds.
    sealed class FollowUp : ICommandFollowUp
    {
        public JsonNode? After(ICommandContext ctx, IEdit edit, string command, JsonObject args, JsonNode? result)
        {
            var m = ctx.Model;
            var set = All(m);
            if (set.Count == 0 || !set.Values.Any(x => x.UsesNumber)) return result;
            var changes = edit.EntityChanges;
            if (changes.Count == 0) return result;
            // Each changed element with the form it had before the command; none for one created in it.
            var born = new Dictionary<string, Entity?>();
            foreach (var x in changes)
                if (!born.ContainsKey(x.Id)) born[x.Id] = x.Before;
            Dictionary<(string Id, string Scope), Dictionary<int, int>>? held = null;
            // How many members of each (category, scope) hold each number, counted once per command.
            Dictionary<int, int> NumberCounts(MarkCategory c, MarkRule rule, string scope)
            {
                // Built once per (category, scope), then updated as numbers are handed out, so two
                // elements in the same command never receive the same number.
                held ??= new();
                if (!held.TryGetValue((c.Id, scope), out var of))
                {
                    of = new();
                    foreach (var x in MarkRules.Members(m, c))
                        if (MarkRules.Number(x) is { } n && MarkRules.ScopeOf(m, c, rule, x) == scope) of[n] = of.GetValueOrDefault(n) + 1;
                    held[(c.Id, scope)] = of;
                }
                return of;
            }
            foreach (var (id, was) in born)
                if (m.Get(id) is { } e && CategoryOf(e.Class) is { } c && !Foreign(e) && set.TryGetValue(c.Id, out var rule) && rule.UsesNumber)
                {
                    var sc = ScopeOf(m, c, rule, e);
                    var of = NumberCounts(c, rule, sc);
                    var own = Number(e);
                    // An element that lost its number takes back the one it held, when no peer holds it now.
                    if (own is null && was is not null && Number(was) is { } old && of.GetValueOrDefault(old) == 0)
                    {
                        of[old] = 1;
                        MarkRules.SetNumber(ctx, e, old);
                        continue;
                    }
                    // A numbered element keeps its number unless it is new and a peer holds the same.
                    if (own is not null && (was is not null || of.GetValueOrDefault(own.Value) <= 1)) continue;
                    // The element gives up its duplicate, so its old number no longer counts as
                    // held by it.
                    if (own is not null) of[own.Value]--;
                    // The next number past the highest still held: with counts {1:1, 3:2} and a
                    // new element holding 3, the count drops to {1:1, 3:1} and the element gets 4.
                    // Gaps below the highest are not refilled.
                    var number = of.Where(kv => kv.Value > 0).Select(kv => kv.Key).DefaultIfEmpty(0).Max() + 1;
                    of[number] = 1;
                    MarkRules.SetNumber(ctx, e, number);
                }
            return result;
        }
    }

    /// <summary>Numbers the unnumbered members of every category whose stored rule prints a number, when a project is
    /// opened.</summary>
    public sealed class NumbersUpgrade : IProjectUpgrade
    {
        public (IReadOnlyList<Entity>, IReadOnlyList<Relation>) Upgrade(IReadOnlyList<Entity> entities, IReadOnlyList<Relation> relations)
        {
            if (entities.FirstOrDefault(e => e.Class == "IfcProject")?.Attrs[Key] is not JsonObject stored)
                return (entities, relations);
            var marked = stored
                .Where(kv => Categories.Any(c => c.Id == kv.Key))
                .Select(kv => (Category: Category(kv.Key), Rule: MarkRule.From(kv.Value)))
                .Where(x => !x.Rule.IsDefault && x.Rule.UsesNumber)
                .ToList();
            if (marked.Count == 0) return (entities, relations);
            Dictionary<string, string>? storeyOf = null;
            var numbers = new Dictionary<string, int>();
            string StoreyOf(string id)
            {
                // Built only when a per-storey rule asks for it. An element in several containment
                // relations takes the first; one in none has the empty scope.
                storeyOf ??= relations
                    .Where(r => r.Class == "IfcRelContainedInSpatialStructure")
                    .SelectMany(r => r.Related.Select(x => (x, r.Relating)))
                    .GroupBy(p => p.x)
                    .ToDictionary(g => g.Key, g => g.First().Relating);
                return storeyOf.GetValueOrDefault(id) ?? "";
            }
            Entity WithNumber(Entity e)
            {
                if (!numbers.TryGetValue(e.Id, out var n)) return e;
                var attrs = e.CloneAttrs();
                attrs[NumberKey] = n;
                return e.With(attrs: attrs);
            }
            foreach (var (c, rule) in marked)
            {
                var members = entities.Where(e => c.Classes.Contains(e.Class) && !Foreign(e)).ToList();
                // A category whose members all carry numbers is skipped.
                if (members.All(e => Number(e) is not null)) continue;
                foreach (var (id, n) in Numbers(c, members.Select(e => (e, rule.PerStorey && !c.IsType ? StoreyOf(e.Id) : ""))))
                    numbers[id] = n;
            }
            // With nothing numbered, the original lists are returned unchanged.
            if (numbers.Count == 0) return (entities, relations);
            return (entities.Select(WithNumber).ToList(), relations);
        }
    }
}
