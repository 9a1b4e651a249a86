using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform.Documents;

namespace Zensaren.Platform;

/// <summary>
/// What a parameter is made of: a name, a kind from a fixed, small list, and a value checked against that kind.
/// One function checks a value of a kind, so that every command writes a parameter the same way.
/// </summary>
public static class Params
{
    // ------------------------------ The shape of the list ------------------------------

    /// <summary>
    /// The kinds a parameter may have. A parameter is only ever one of these.
    /// </summary>
    public static readonly string[] Kinds =
        ["text", "number", "length", "area", "angle", "bool", "choice"];

    /// <summary>The key under which a parameter carries its instance flag.</summary>
    public const string InstanceKey = "instance";

    /// <summary>
    /// The sheet a parameter is stored under — <c>Pset_*</c> or a project's own name. Null when it has none, or
    /// only the program's own default sheet.
    /// </summary>
    public static string? SetOf(JsonObject p)
    {
        // A sheet that is empty or named "Zensaren_Parameters" counts as no sheet, so the default
        // sheet and no sheet compare the same in Same and in the duplicate check.
        string? set = (string?)p["pset"];
        return set is { Length: > 0 } && set != "Zensaren_Parameters" ? set : null;
    }

    /// <summary>Whether a parameter carries the instance flag, set to yes.</summary>
    public static bool IsInstanceDefault(JsonObject p) =>
        p[InstanceKey] is JsonValue v && v.TryGetValue<bool>(out bool b) && b;

    /// <summary>Whether a parameter has this name under this sheet, capitals aside.</summary>
    public static bool Same(JsonObject p, string pset, string name) =>
        string.Equals((string?)p["name"], name, StringComparison.OrdinalIgnoreCase)
        && string.Equals(SetOf(p), pset, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The list as it is stored, checked: every parameter an object with a name, a kind and a value, none twice
    /// under the same sheet. A standard sheet's own kind wins over the one written.
    /// </summary>
    public static JsonArray ParseList(JsonNode? node, string ifcClass)
    {
        if (node is null)
            return [];
        if (node is not JsonArray list)
            throw new CommandException("Parameters are a list.");

        var checked_ = new JsonArray();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (JsonNode? entry in list)
        {
            if (entry is not JsonObject p)
                throw new CommandException("Every parameter is an object: name, kind and value.");
            string name = ((string?)p["name"])?.Trim() is { Length: > 0 } n ? n
                : throw new CommandException("A parameter needs a name.");
            // The standard sheet's check runs before the duplicate test, so the key uses the sheet
            // it returns, not the one written.
            var (pset, standardKind) = StandardPsets.Check(ifcClass, (string?)p["pset"], name);
            // The unit separator joins sheet and name so that no sheet plus name can collide with
            // another pair; an absent sheet counts as empty, and the comparison ignores capitals.
            if (!seen.Add((pset ?? "") + "\u001f" + name))
                throw new CommandException($"„{name}” is there twice.");
            // A kind fixed by a standard sheet overrides the written kind; only when neither
            // exists is the parameter refused.
            string kind = standardKind ?? (string?)p["kind"]
                ?? throw new CommandException($"„{name}” needs its kind ({string.Join(", ", Kinds)}).");
            JsonArray? options = p["options"] as JsonArray;
            // With a formula the stored value is null and is never checked, since the formula
            // supplies it.
            string? formula = (string?)p["formula"] is { Length: > 0 } f ? ParamFormulas.Check(f) : null;
            var clean = new JsonObject { ["name"] = name, ["kind"] = kind,
                ["value"] = formula is null ? Check(kind, p["value"], options) : null };
            if (formula is not null)
                clean["formula"] = formula;
            if (pset is not null)
                clean["pset"] = pset;
            // Options are kept only for a choice, and are copied so the result shares no node with
            // the input.
            if (kind == "choice" && options is not null)
                clean["options"] = options.DeepClone();
            // The instance flag is written only when true; absence means no.
            if (IsInstanceDefault(p))
                clean[InstanceKey] = true;
            checked_.Add(clean);
        }
        return checked_;
    }

    /// <summary>A value of a kind, checked.</summary>
    public static JsonNode? Check(string kind, JsonNode? value, JsonArray? options)
    {
        // The kind is checked before a null value returns, so an unknown kind fails even with no
        // value.
        if (!Kinds.Contains(kind))
            throw new CommandException($"„{kind}” is not a kind of parameter ({string.Join(", ", Kinds)}).");
        if (value is null)
            return null;
        switch (kind)
        {
            case "text":
                // Any JSON, even a number or object, becomes its text form.
                return JsonValue.Create(value.ToString());
            case "bool":
                return value is JsonValue b && b.TryGetValue<bool>(out bool flag)
                    ? JsonValue.Create(flag)
                    : throw new CommandException("Yes or no.");
            case "choice":
            {
                string text = value.ToString();
                // An empty or absent option list accepts any text.
                if (options is { Count: > 0 } && !options.Any(o => (string?)o == text))
                    throw new CommandException($"„{text}” is not one of the choices.");
                return JsonValue.Create(text);
            }
            default:
                // Every remaining kind is numeric; NaN and infinities are refused because JSON
                // cannot carry them.
                if (Model.Json.Number(value) is not { } n || double.IsNaN(n) || double.IsInfinity(n))
                    throw new CommandException("A number.");
                // Only length and area must not go below zero; number and angle may.
                return (kind is "length" or "area")
                       && n < 0
                    ? throw new CommandException("Not below zero.")
                    : JsonValue.Create(n);
        }
    }
}

/// <summary>
/// A scope is an entity's neighbourhood — its type, or the storey, host or project of it — written over a parameter's
/// name: <c>storey.level</c>, <c>type.mark</c>, <c>project.name</c>. A new scope is one line, in <see cref="Added"/> —
/// a module that is loaded adds its own (see ParamScopes.Add below).
/// </summary>
public static class ParamScopes
{
    /// <summary>The scopes of the platform itself.</summary>
    public static readonly string[] Builtin =
        ["type", "storey", "building", "site", "project", "group", "assembly", "host"];

    /// <summary>The scopes a module may add, each an answer to one entity.</summary>
    private static readonly ConcurrentDictionary<string, Func<IModelView, Entity, Entity?>>
        Added = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A scope another module may add, in that module's own load. A second call under the same name replaces the
    /// first. The scopes of the platform itself are theirs by construction ("Builtin" above), not by registering.
    /// </summary>
    public static void Add(string scope, Func<IModelView, Entity, Entity?> of) => Added[scope] = of;

    /// <summary>Every scope, its name as written.</summary>
    public static IEnumerable<string> Names => Builtin.Concat(Added.Keys.Order(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Built-in names are matched without regard to capitals, the same as the added dictionary's
    /// comparer.
    /// </summary>
    public static bool IsScope(string word) =>
        Builtin.Contains(word, StringComparer.OrdinalIgnoreCase) || Added.ContainsKey(word);

    /// <summary>The thing a scope stands for, of the thing a command was told about — null where there is none.</summary>
    public static Entity? Of(IModelView m, Entity e, string scope) =>
        scope.ToLowerInvariant() switch
        {
            "type" => m.RelatingOf(e.Id, "IfcRelDefinesByType"),
            "storey" or "level" => Up(m, e, "IfcBuildingStorey"),
            "building" => Up(m, e, "IfcBuilding"),
            "site" => Up(m, e, "IfcSite"),
            "project" => Spatial.Project(m),
            "group" => Groups.Of(m, e.Id),
            "assembly" => Assemblies.WholeOf(m, e.Id),
            "host" => HostOf(m, e),
            _ => Added.TryGetValue(scope, out var of) ? of(m, e) : null,
        };

    /// <summary>The element a window or door is punched in — through its opening, which is an entity of its own.</summary>
    public static Entity? HostOf(IModelView m, Entity e)
    {
        Entity? opening = m.RelatingOf(e.Id, "IfcRelFillsElement");
        // A filling element reaches its host through its opening; when the opening voids nothing
        // the opening itself is returned. Without a filling relation, the entity is asked directly
        // for what it voids.
        return opening is null ? m.RelatingOf(e.Id, "IfcRelVoidsElement") : m.RelatingOf(opening.Id, "IfcRelVoidsElement") ?? opening;
    }

    /// <summary>Up the spatial tree, the host or the whole a thing belongs to, until a thing of the class is met.</summary>
    private static Entity? Up(IModelView m, Entity e, string cls)
    {
        // The set of visited ids stops the walk if parents, hosts and wholes ever lead back to an
        // entity already seen.
        var seen = new HashSet<string>();
        // Each step tries the spatial parent first, then the host, then the aggregating whole.
        for (var cur = e; cur is not null && seen.Add(cur.Id); cur = Spatial.ParentOf(m, cur.Id) ?? HostOf(m, cur) ?? m.RelatingOf(cur.Id, "IfcRelAggregates"))
            if (cur.Class == cls)
                return cur;
        return null;
    }

    /// <summary>
    /// A key written as <c>type.mark</c> — a scope, and what is asked of what it stands for. To set it is to set
    /// <i>that</i> thing's value; to read, to read the one it stands for's. The owner's own sheet is never read
    /// through a scope: a key whose sheet is the owner's is taken at its word.
    /// </summary>
    public static (Entity Of, string Tail)? Split(IModelView m, Entity e, string key)
    {
        int dot = key.IndexOf('.');
        // A dot first or last leaves an empty scope or tail, so the key is not split.
        if (dot <= 0 || dot == key.Length - 1)
            return null;
        string scope = key[..dot].Trim(), rest = key[(dot + 1)..].Trim();
        // When the owner has its own sheet named like the scope, such as "type", the key is read
        // as sheet and name instead. The entity may be null when the scope has no target.
        return IsScope(scope) && !HasSet(e, scope) ? (Of(m, e, scope), rest) : null;
    }

    private static bool HasSet(Entity e, string set) =>
        e.Attrs["params"] is JsonArray ps && ps.OfType<JsonObject>().Any(p => string.Equals(Params.SetOf(p), set, StringComparison.OrdinalIgnoreCase))
        || e.Attrs["properties"] is JsonObject s && s.Any(kv => string.Equals(kv.Key, set, StringComparison.OrdinalIgnoreCase));

    /// <summary>A project's property in the model, by the name the project itself gave it — how a formula reads the project, and the key a drawing prints, written the same way.</summary>
    public static string? ProjectValue(IModelView m, string key)
    {
        string k = key.Trim();
        // "name" is answered from the project entity before any standard or custom field of that
        // key.
        if (k.Equals("name", StringComparison.OrdinalIgnoreCase))
            return Spatial.Project(m)?.Name;
        if (ProjectInfo.Fields.FirstOrDefault(f => f.Key.Equals(k, StringComparison.OrdinalIgnoreCase)) is { Key: not null } standard)
            return ProjectInfo.Get(m, standard.Key) ?? "";
        // A custom field, by its key or by its name the user gave it — with spaces and capitals the same as without.
        string squashed = TagText.Squash(k);
        // A custom field matches by exact key, or by label or key with spaces and capitals
        // squashed; the first match wins.
        return ProjectInfo.Customs(m).FirstOrDefault(c => c.Key.Equals(k, StringComparison.OrdinalIgnoreCase)
                                                          || TagText.Squash(c.Label) == squashed
                                                          || TagText.Squash(c.Key) == squashed) is { } custom
            ? custom.Printed ?? ""
            : null;
    }

    /// <summary>
    /// A custom property's value as the formula reads it — its own stored word, so a number stays a number. Null
    /// when there is no such custom property; the shown value is what the sheets read, and is the fallback.
    /// </summary>
    public static XValue? ProjectFormulaValue(IModelView m, string key)
    {
        string squashed = TagText.Squash(key);
        // Unlike ProjectValue, labels are not matched here, only keys.
        if (ProjectInfo.Customs(m).FirstOrDefault(c => c.Key.Equals(key, StringComparison.OrdinalIgnoreCase) || TagText.Squash(c.Key) == squashed) is { } custom)
            return custom.Type == "number" && custom.Value is { } raw && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
                ? new XValue(n, custom.Printed)
                : XValue.Read(custom.Printed ?? "");
        // Names and standard fields fall back to the shown value.
        string? shown = ProjectValue(m, key);
        return shown is null ? null : XValue.Read(shown);
    }

    /// <summary>The project's custom properties — the globals a formula may name.</summary>
    public static IEnumerable<ProjectInfo.Custom> Globals(IModelView m) => ProjectInfo.Customs(m);
}
