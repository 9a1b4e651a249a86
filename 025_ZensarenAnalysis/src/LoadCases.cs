using System.Text.Json.Nodes;

namespace Zensaren.Analysis;

/// <summary>
/// The load cases of a model: what they are, the defaults a new model is given, and the checks an edit
/// of one passes.
/// </summary>
public static partial class LoadCases
{
    /// <summary>The three kinds of action: permanent, variable and accidental.</summary>
    public static readonly string[] ActionTypes = ["PERMANENT_G", "VARIABLE_Q", "EXTRAORDINARY_A"];

    /// <summary>Where an action comes from: self weight, the finishing, something in the space, the snow, the
    /// wind, an earthquake, or anything else.</summary>
    public static readonly string[] ActionSources =
        ["DEAD_LOAD_G", "COMPLETION_G1", "LIVE_LOAD_Q", "SNOW_S", "WIND_W", "EARTHQUAKE_E", "USERDEFINED"];

    /// <summary>The kinds of derived load a case may take.</summary>
    public static readonly string[] DerivedKinds = ["finishes", "partitions", "occupancy", "snow", "wind"];

    /// <summary>
    /// The cases a new model is dressed in: the self weight, the finishes and partitions, the imposed load
    /// of category A, the snow and the wind.
    /// </summary>
    private static readonly Spec[] Defaults =
    [
        new("G1", "Self weight", ActionTypes[0], ActionSources[0], true, [], null),
        new("G2", "Finishes and partitions", ActionTypes[0], ActionSources[1], false, [Finishes, Partitions], null),
        new("Q-A", "Imposed, category A", ActionTypes[1], ActionSources[2], false, [Occupancy], "A"),
        new("S", "Snow", ActionTypes[1], ActionSources[3], false, [Snow], Snow),
        new("W", "Wind", ActionTypes[1], ActionSources[4], false, [], Wind),
    ];

    /// <summary>One row of the palette, before it is an entity.</summary>
    private sealed record Spec(
        string Code, string Name, string ActionType, string ActionSource,
        bool SelfWeight, string[] Derives, string? Category);

    /// <summary>The load cases in a model.</summary>
    public static List<LoadCase> All(Model.IModelView m)
    {
        var s = CombinationSettings.Of(m);
        return [..m.OfClass(Class).Select(e => WithFactors(Read(e), s))];
    }

    /// <summary>A load case as its entity states it: a missing action reads as permanent, a missing
    /// source as the one its action and category give.</summary>
    private static LoadCase Read(Model.Entity e)
    {
        var action = e.Str("actionType") ?? Permanent;
        var psi = e.Attrs["psi"] as JsonObject;
        return new LoadCase(e.Id, e.Str("code") ?? e.Name, e.Name, action,
            e.Str("actionSource") ?? DefaultSource(action, e.Str("category")),
            e.Attrs["selfWeight"] is JsonValue w && w.TryGetValue<bool>(out var on) && on,
            (e.Attrs["derives"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToList() ?? [],
            e.Str("category")!,
            psi is not null && Model.Json.Number(psi["0"]) is { } p0 && Model.Json.Number(psi["1"]) is { } p1
                && Model.Json.Number(psi["2"]) is { } p2 ? new Psi(p0, p1, p2) : null)
        {
            WindDirection = e.Str("windDirection"),
            RoofCpe = e.Str("roofCpe"),
        };
    }

    /// <summary>
    /// What ψ the case is taken at, from this job's rules for its category.
    /// </summary>
    private static LoadCase WithFactors(LoadCase c, CombinationSettings s)
        => c with
        {
            GivenPsi = s.GivenPsi(c.Category),
            SetPsi = s.SetPsi(c.Category),
        };

    /// <summary>The load case with this GUID, or <c>null</c>.</summary>
    public static LoadCase? Find(Model.IModelView m, string id)
        => id is not null && m.Get(id) is { Class: Class } e ? WithFactors(Read(e), CombinationSettings.Of(m)) : null;

    /// <summary>
    /// The load case whose derived loads include this kind, or <c>null</c> if none does.
    /// </summary>
    /// <remarks>
    /// <paramref name="category"/> settles it for the imposed load, which may be taken in more than one
    /// case at a time: the one of the room's category is the one that carries it.
    /// <para><paramref name="direction"/> settles the snow the same way, and with <paramref name="set"/>
    /// the wind.</para>
    /// </remarks>
    public static LoadCase? Taking(IEnumerable<LoadCase> cases, string kind, string? category = null, string? direction = null,
        string? set = null)
        => cases.FirstOrDefault(c => c.Takes(kind) && kind switch
        {
            Occupancy => c.Category == category,
            Snow => c.WindDirection == direction,
            Wind => c.WindDirection == direction && (c.RoofCpe ?? "min") == (set ?? "min"),
            _ => true,
        });

    /// <summary>Makes a load case of this derived kind for a command that needs one, and returns its GUID.</summary>
    public static string Make(Platform.ICommandContext ctx, string code, string name, string category,
        string derives, string? direction, string? set = null)
    {
        // A derived case is always variable; its source is snow only when the category is snow,
        // and wind for any other category, so an imposed category passed here would be stored with
        // the wind source.
        var made = Make(ctx, new Spec(code, name, ActionTypes[1], category == Snow ? ActionSources[3] : ActionSources[4],
            false, [derives], category));
        var attrs = made.CloneAttrs();
        if (direction is not null)
            attrs["windDirection"] = direction;
        if (set is not null)
            attrs["roofCpe"] = set;
        // The case is added first and then replaced only when there is a direction or a set to
        // record, so a plain case costs one edit and not two.
        if (direction is not null || set is not null)
            ctx.Replace(made.With(null, attrs, null));
        return made.Id;
    }

    /// <summary>
    /// Checks an edit of a load case against the model and returns its name and attributes: the action,
    /// category and source fit together, one case carries the self weight, each derived load goes in one
    /// case, ψ lies between 0 and 1, and the code is short and free.
    /// </summary>
    public static System.ValueTuple<string, System.Text.Json.Nodes.JsonObject> Write(
        System.Text.Json.Nodes.JsonObject a, Model.IModelView m, Model.Entity? was = null)
    {
        // The case being edited is left out, so it never collides with itself on its code, its
        // self weight or its derived loads; a new case (was null) is checked against every case.
        var others = All(m).Where(c => c.Id != was?.Id).ToList();
        var attrs = was?.CloneAttrs() ?? new JsonObject();

        // A key present in the edit wins even when it holds null or blanks: a name given as null
        // or "  " is an error and does not fall back to the stored name.
        var name = a.ContainsKey("name") ? ((string?)a["name"])?.Trim() : was?.Name;
        if (string.IsNullOrEmpty(name))
            throw new Platform.CommandException("Every load case needs a name.");

        var actionType = a.ContainsKey("actionType") ? (string?)a["actionType"] : was?.Str("actionType");
        if (actionType is null || !ActionTypes.Contains(actionType))
            throw new Platform.CommandException($"A load case's action is {string.Join(", ", ActionTypes)}.");
        attrs["actionType"] = actionType;

        // For category and source, an empty or null value clears what was stored, while an absent
        // key keeps it; the check then runs on whichever value is left.
        if (a.ContainsKey("category"))
        {
            var given = (string?)a["category"];
            if (!string.IsNullOrEmpty(given))
                attrs["category"] = given;
            else
                attrs.Remove("category");
        }
        var category = (string?)attrs["category"];
        if (category is not null && !Categories.IsCaseCategory(category))
            throw new Platform.CommandException(
                $"„{category}” is not a category: one of {string.Join(", ", Categories.All.Select(x => x.Key))}, snow or wind.");
        // A category on a permanent or accidental case is refused, including one kept from before
        // when only the action is changed.
        if (category is not null && actionType != Variable)
            throw new Platform.CommandException("Only a variable case has a category.");

        if (a.ContainsKey("actionSource"))
        {
            var given = (string?)a["actionSource"];
            if (!string.IsNullOrEmpty(given))
                attrs["actionSource"] = given;
            else
                attrs.Remove("actionSource");
        }
        // With no source stored or given, one follows from action and category, e.g. variable with
        // category snow gives SNOW_S and variable with category B gives LIVE_LOAD_Q.
        var source = (string?)attrs["actionSource"] ?? DefaultSource(actionType, category);
        if (!ActionSources.Contains(source))
            throw new Platform.CommandException($"A load case's source is {string.Join(", ", ActionSources)}.");
        attrs["actionSource"] = source;

        if (a.ContainsKey("selfWeight"))
        {
            // Anything but a JSON true, such as false, "true" or 1, clears the self weight rather
            // than being refused.
            if (a["selfWeight"] is JsonValue given && given.TryGetValue<bool>(out var on) && on)
                attrs["selfWeight"] = true;
            else
                attrs.Remove("selfWeight");
        }
        // The self weight is checked whether it was just set or kept from before, so changing the
        // holder's action away from permanent is refused.
        if (attrs["selfWeight"] is JsonValue weight && weight.TryGetValue<bool>(out var selfWeight) && selfWeight)
        {
            if (actionType != Permanent)
                throw new Platform.CommandException("The self weight is a permanent action.");
            if (others.FirstOrDefault(c => c.SelfWeight) is { } holder)
                throw new Platform.CommandException($"The self weight is in „{holder.Code}” already: one case carries it.");
        }

        if (a.ContainsKey("derives"))
        {
            // Duplicates are dropped while order is kept, e.g. ["snow","snow"] is stored as
            // ["snow"]; an empty list or null clears the derived loads.
            if (a["derives"] is JsonArray list && list.Count > 0)
            {
                var kinds = new List<string>();
                foreach (var node in list)
                {
                    var kind = (string?)node;
                    if (kind is null || !DerivedKinds.Contains(kind))
                        throw new Platform.CommandException($"A case derives {string.Join(", ", DerivedKinds)}.");
                    if (!kinds.Contains(kind))
                        kinds.Add(kind);
                }
                attrs["derives"] = new JsonArray([.. kinds.Select(k => (JsonNode)k)]);
            }
            else if (a["derives"] is null or JsonArray)
                attrs.Remove("derives");
            else
                throw new Platform.CommandException("A case's derived loads are a list: finishes, partitions, occupancy, snow, wind.");
        }

        // A direction or set is checked only when the edit gives one; a value kept from before is
        // taken as it stands.
        foreach (var (key, allowed) in new[] { ("windDirection", Climate.Directions), ("roofCpe", Climate.RoofSets) })
        {
            if (!a.ContainsKey(key))
                continue;
            var given = (string?)a[key];
            if (!string.IsNullOrEmpty(given))
            {
                if (!allowed.Contains(given))
                    throw new Platform.CommandException($"A case's {key} is {string.Join(", ", allowed)}.");
                attrs[key] = given;
            }
            else
                attrs.Remove(key);
        }
        var direction = (string?)attrs["windDirection"];
        var set = (string?)attrs["roofCpe"];

        // The derived loads are checked after direction, set and category are final, since each
        // test below depends on them, and they run for kept entries as well as new ones.
        var derives = (attrs["derives"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToList() ?? [];
        foreach (var kind in derives)
        {
            switch (kind)
            {
                case Occupancy:
                    // Categories.Of must know the category, so a snow or wind category, which
                    // passes the check above, still cannot carry the rooms' imposed load.
                    if (actionType != Variable || category is null || Categories.Of(category) is null)
                        throw new Platform.CommandException("The rooms' imposed loads go in a variable case of their category of use.");
                    if (Taking(others, Occupancy, category) is { } rooms)
                        throw new Platform.CommandException($"The rooms of category {category} are in „{rooms.Code}” already.");
                    break;
                case Snow:
                    if (actionType != Variable || category != Snow)
                        throw new Platform.CommandException("The snow goes in a variable case of category snow.");
                    // Snow cases are told apart by direction alone; two with no direction clash
                    // with each other.
                    if (Taking(others, Snow, null, direction) is { } snow)
                        throw new Platform.CommandException($"This arrangement of the snow is in „{snow.Code}” already.");
                    break;
                case Wind:
                    if (actionType != Variable || category != Wind)
                        throw new Platform.CommandException("The wind goes in a variable case of category wind.");
                    // A wind case needs a direction, whereas a snow case may have none.
                    if (direction is null)
                        throw new Platform.CommandException("A wind case says where the wind blows towards: windDirection +x, -x, +y or -y.");
                    // A missing set counts as "min", so a case with no roofCpe clashes with one
                    // set to "min" in the same direction.
                    if (Taking(others, Wind, null, direction, set) is { } wind)
                        throw new Platform.CommandException($"This wind is in „{wind.Code}” already.");
                    break;
                default:
                    // Finishes and partitions have no qualifier, so only one case in the model may
                    // take each.
                    if (Taking(others, kind) is { } holder)
                        throw new Platform.CommandException($"The {kind} are in „{holder.Code}” already: a derived load goes in one case.");
                    break;
            }
        }

        if (a.ContainsKey("psi"))
        {
            if (a["psi"] is null)
                attrs.Remove("psi");
            else if (a["psi"] is JsonObject given)
            {
                var psi = new JsonObject();
                foreach (var key in new[] { "0", "1", "2" })
                {
                    // All three of "0", "1" and "2" are required; ends count, so 0 and 1 are
                    // valid, and any other key given is dropped.
                    if (Model.Json.Number(given[key]) is not { } value || value is not (>= 0d and <= 1d))
                        throw new Platform.CommandException("ψ0, ψ1 and ψ2 are numbers between 0 and 1.");
                    psi[key] = value;
                }
                attrs["psi"] = psi;
            }
            else
                throw new Platform.CommandException("ψ is {\"0\": ψ0, \"1\": ψ1, \"2\": ψ2}.");
        }

        // The code is settled last because a fresh one depends on the action and category checked
        // above.
        var code = a.ContainsKey("code") ? ((string?)a["code"])?.Trim() : was?.Str("code");
        if (string.IsNullOrEmpty(code))
            code = FreshCode(others, actionType, category);
        // A generated code can be refused here too, e.g. a long category name gives "Q-" plus that
        // name.
        if (code.Length > 16)
            throw new Platform.CommandException("A load case's code is short: G1, Q-A, S.");
        // Codes compare without case, so "q-a" clashes with "Q-A".
        if (others.Any(c => string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase)))
            throw new Platform.CommandException($"There is a load case „{code}” already.");
        attrs["code"] = code;
        return (name, attrs);
    }

    /// <summary>Makes a load case from its row of the palette and adds it to the model.</summary>
    private static Model.Entity Make(Platform.ICommandContext ctx, Spec s)
    {
        var obj = new System.Text.Json.Nodes.JsonObject
        {
            ["code"] = s.Code,
            ["actionType"] = s.ActionType,
            ["actionSource"] = s.ActionSource
        };
        if (s.SelfWeight)
            obj["selfWeight"] = true;
        if (s.Derives.Length > 0)
            obj["derives"] = new System.Text.Json.Nodes.JsonArray(
                [.. s.Derives.Select(d => (System.Text.Json.Nodes.JsonNode)d)]);
        if (s.Category is not null)
            obj["category"] = s.Category;
        var ent = new Model.Entity(ctx.NewId(), Class, s.Name, obj);
        ctx.Add(ent);
        return ent;
    }

    /// <summary>
    /// Dresses a model that has no load cases in the defaults, and returns the GUIDs of what it made.
    /// A model that has any load case is left alone.
    /// </summary>
    public static List<string> EnsureDefaults(Platform.ICommandContext ctx)
    {
        // A model with any load case, even one that is not among the defaults, gets none of them
        // added.
        if (ctx.Model.OfClass(Class).Any())
            return [];
        return [.. Defaults.Select(s => Make(ctx, s).Id)];
    }

    /// <summary>
    /// The case an occupancy derived load is taken in when nothing says otherwise: <c>Q-A</c>, made when
    /// the model has none.
    /// </summary>
    public static string DefaultForLoads(Platform.ICommandContext ctx)
    {
        EnsureDefaults(ctx);
        // When no case has the code Q-A, one is made, but it takes the occupancy load only if no
        // other case already carries category A, so the one-case-per-category rule still holds.
        return All(ctx.Model).FirstOrDefault(c => string.Equals(c.Code, "Q-A", StringComparison.OrdinalIgnoreCase)) is { } c
            ? c.Id
            : Make(ctx, Defaults[2] with { Derives = Taking(All(ctx.Model), Occupancy, "A") is null
                ? [Occupancy] : [] }).Id;
    }

    /// <summary>
    /// The load case for an imposed load of this category, made if none takes it.
    /// </summary>
    public static string EnsureCategory(Platform.ICommandContext ctx, string category)
    {
        EnsureDefaults(ctx);
        var cases = All(ctx.Model);
        if (Taking(cases, Occupancy, category) is { } made)
            return made.Id;
        // The code is kept free, e.g. with "Q-B" taken the new case is "Q-B2".
        var code = Unique(cases, $"Q-{category}");
        return Make(ctx, new Spec(code, $"Imposed, category {category}",
            ActionTypes[1], ActionSources[2], false, [Occupancy], category)).Id;
    }

    /// <summary>The first code from <paramref name="code"/> that no case has, it as it is if it is free.</summary>
    public static string Unique(IReadOnlyList<LoadCase> cases, string code)
    {
        if (!cases.Any(c => string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase)))
            return code;
        // Numbering starts at 2, so the first copy of "S" is "S2", never "S1".
        for (var i = 2; ; i++)
            if (!cases.Any(c => string.Equals(c.Code, $"{code}{i}", StringComparison.OrdinalIgnoreCase)))
                return $"{code}{i}";
    }

    private static string FreshCode(IReadOnlyList<LoadCase> cases, string actionType, string? category)
    {
        // A variable case with a category reuses its palette code; the rest are numbered from 1 by
        // action, e.g. G1, G2, or A1 for an accidental case.
        if (actionType == ActionTypes[1] && category is not null)
            return Unique(cases, category switch { Snow => "S", Wind => "W", _ => $"Q-{category}" });
        var prefix = actionType switch { Permanent => "G", Variable => "Q", _ => "A" };
        for (var i = 1; ; i++)
            if (!cases.Any(c => string.Equals(c.Code, $"{prefix}{i}", StringComparison.OrdinalIgnoreCase)))
                return $"{prefix}{i}";
    }

    /// <summary>
    /// The source a case's action is from, where its entry does not name one: from what it carries.
    /// </summary>
    private static string DefaultSource(string actionType, string? category)
        => actionType switch
        {
            Permanent => ActionSources[0],
            Variable => category switch
            {
                Snow => ActionSources[3],
                Wind => ActionSources[4],
                _ => ActionSources[2],
            },
            _ => "USERDEFINED",
        };

    /// <summary>The user loads in the load case with this GUID.</summary>
    public static IEnumerable<Model.Entity> UserLoadsOf(Model.IModelView m, string caseId)
        => UserLoads.Classes.SelectMany(m.OfClass).Where(e => e.Str("caseId") == caseId);

    public const string Class = "IfcStructuralLoadCase";
    /// <summary>The permanent action, spelt as IFC spells it.</summary>
    public const string Permanent = "PERMANENT_G";
    /// <summary>The variable action, spelt as IFC spells it.</summary>
    public const string Variable = "VARIABLE_Q";
    /// <summary>The accidental action, spelt as IFC spells it.</summary>
    public const string Extraordinary = "EXTRAORDINARY_A";

    /// <summary>
    /// The kinds of derived load a case may take.
    /// </summary>
    public const string Finishes = "finishes";
    public const string Partitions = "partitions";
    public const string Occupancy = "occupancy";
    public const string Snow = "snow";
    public const string Wind = "wind";

    /// <summary>
    /// Reads a case's own ψ, <c>{"0": ψ0, "1": ψ1, "2": ψ2}</c>, or <c>null</c> where it is not whole.
    /// </summary>
    private static Psi? ReadPsi(JsonNode n)
        => n is JsonObject o
            && Model.Json.Number(o["0"]) is { } a && Model.Json.Number(o["1"]) is { } b && Model.Json.Number(o["2"]) is { } c
            ? new(a, b, c) : null;
}
