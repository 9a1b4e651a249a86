using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.RoofPanels;

/// <summary>The project's own roof panel profiles, each described the way Zensaren's own <see cref="PanelProfiles.BuiltIn">profiles</see> are: its form, stock lengths
/// and colours. A roof says which one to use by its id.</summary>
/// <remarks>A profile is an entity of the class <see cref="Class"/>, kept in the project. <c>duplicateProfile</c> copies one to begin from, either a built-in or one
/// of the project's. <c>createProfile</c>, <c>updateProfile</c> and <c>deleteProfile</c> keep the list up to date, and a profile that still covers a roof is not deleted.
/// <c>projectProfiles</c> is the query that lists them.</remarks>
public static class ProjectProfiles
{
    /// <summary>The entity class of a profile.</summary>
    public const string Class = "ZensarenPanelProfile";

    /// <summary>The format's name in a library file.</summary>
    public const string FileFormat = "zensaren-panel-profiles";

    /// <summary>The profiles' file format.</summary>
    public static LibraryFile.Spec Spec => LibraryFile.Of(FileFormat);

    private static readonly Regex IdPattern = new("^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$", RegexOptions.CultureInvariant);

    /// <summary>One profile's whole description, written the way a built-in profile is.</summary>
    public static JsonObject DefOf(Entity e) => e.Attrs["def"] as JsonObject ?? new JsonObject();

    private static string IdOf(Entity e) => (string?)DefOf(e)["id"] ?? "";

    /// <summary>The profile with this id, or <c>null</c>.</summary>
    public static Entity? Find(IModelView m, string? id)
        => id is { Length: > 0 } ? m.OfClass(Class).FirstOrDefault(e => string.Equals(IdOf(e), id, StringComparison.OrdinalIgnoreCase)) : null;

    /// <summary>
    /// The argument is tried first as an entity id and then as a profile id, so callers may send
    /// either.
    /// </summary>
    private static Entity Require(IModelView m, string? id)
        => m.Get(id ?? "") is { Class: Class } e ? e : Find(m, id) ?? throw new CommandException("There is no such roof panel profile in the project.");

    /// <summary>The roofs that cover with this profile.</summary>
    public static List<Entity> Uses(IModelView m, string id)
        => m.OfClass("IfcRoof").Where(r => RoofPanels.ChoiceOf(r) is { } c && string.Equals(c.Profile, id, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>A profile as it is to go into the project, or why not.</summary>
    /// <remarks>Its id and name are trimmed, and the id must be free. Its order range or stock lengths are checked, and each colour needs a code of its own.
    /// The whole profile must also read (<see cref="PanelProfile.Read"/>) and pass its own check (<see cref="PanelProfile.Problem"/>).</remarks>
    public static JsonObject Check(JsonNode? n, IModelView? m = null, Entity? self = null)
    {
        if (n is not JsonObject src) throw new CommandException("A roof panel profile is an object, in the format of the built-in ones.");
        // Everything below changes the copy, so the caller's node is left as it was.
        var def = (JsonObject)src.DeepClone()!;
        var id = ((string?)def["id"])?.Trim() ?? "";
        if (!IdPattern.IsMatch(id)) throw new CommandException("A profile's id is up to 64 letters, digits, dots, dashes or underscores (my-tile-35).");
        // Built-in ids are refused outright, so a project profile can never shadow one Zensaren
        // supplies.
        if (PanelProfiles.Find(id) is not null) throw new CommandException($"„{id}” is one of Zensaren's own profiles: a profile of the project takes an id of its own.");
        // The profile being updated may keep its own id; any other project profile with the same
        // id, in any letter case, blocks it.
        if (m is not null && Find(m, id) is { } taken && taken.Id != self?.Id) throw new CommandException($"The project has a profile „{id}” already.");
        def["id"] = id;
        def["name"] = (((string?)def["name"])?.Trim() is { Length: > 0 } nm ? nm : id);
        if (def["order"] is JsonObject order)
        {
            var min = Json.Number(order["min"]) ?? 0;
            var max = Json.Number(order["max"]) ?? 0;
            // The least length must be above zero, the most no shorter than it and the step not
            // negative. A missing value counts as 0, so a range without a least length fails.
            if (!(min > 0 && !(max < min) && !((Json.Number(order["step"]) ?? 0) < 0)))
                throw new CommandException("An order range is its least length, a step and its most, the most no shorter than the least.");
        }
        else if (def["lengths"] is not JsonArray)
            throw new CommandException("A profile is bought in stock lengths (lengths) or made to order (order).");
        var colors = def["colors"] as JsonArray ?? [];
        List<string> codes = [.. colors.OfType<JsonObject>().Select(c => ((string?)c["code"])?.Trim() ?? "")];
        // Codes are compared without letter case, so "ral7016" and "RAL7016" count as one code. An
        // empty or whitespace-only code is refused.
        if (codes.Any(c => c.Length == 0) || codes.Distinct(StringComparer.OrdinalIgnoreCase).Count() != codes.Count)
            throw new CommandException("Each colour has a code of its own (RAL 7016: 7016).");
        PanelProfile read;
        try { read = PanelProfile.Read(def); }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException or ArgumentException) { throw new CommandException("The profile does not read: " + ex.Message); }
        if (read.Problem() is { } problem) throw new CommandException(problem);
        // With no accessory laps the largest lap is 0, so the accessory length must still be above
        // zero.
        if (read.ValleyGap < 0 || read.MinPitch < 0 || read.AccessoryLength <= read.AccessoryLaps.Values.DefaultIfEmpty(0).Max())
            throw new CommandException("A profile's valley gap and least pitch are not negative, its accessories longer than their laps.");
        return def;
    }

    /// <summary>A new profile's id that is not taken by a built-in or by a profile in the project.</summary>
    private static string FreeId(IModelView m, string stem)
    {
        bool Taken(string id) => PanelProfiles.Find(id) is not null || Find(m, id) is not null;
        if (!Taken(stem)) return stem;
        var n = 2;
        while (Taken($"{stem}-{n}")) n++;
        return $"{stem}-{n}";
    }

    /// <summary>A new profile's name that is not taken among the project's.</summary>
    private static string FreeName(IModelView m, string name)
        => m.OfClass(Class).Any(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))
            ? LibraryMerge.FreeName(m, Class, name)
            : name;

    /// <summary>A profile to start another from. It copies a built-in or any profile in the project, with a free id and its name followed by <c>"(copy)"</c>.
    /// Its article numbers keep the id of the profile it was copied from.</summary>
    public static JsonObject Copy(IModelView m, string from, string? name = null)
    {
        JsonObject? raw = PanelProfiles.Raw(from);
        var def = raw ?? (Find(m, from) is { } e ? (JsonObject)DefOf(e).DeepClone()! : throw new CommandException($"There is no roof panel profile „{from}”."));
        var oldId = (string)def["id"]!;
        // Article numbers are fixed to the source's id before the id changes, so a copy keeps
        // ordering the source's articles. With no article pattern, "{id}/{color}" is used, so
        // "tile-35" gives "tile-35/{color}".
        def["article"] = ((string)def["article"]! is { Length: > 0 } a ? a : "{id}/{color}").Replace("{id}", oldId, StringComparison.Ordinal);
        // The stem "-copy" is tried first, then "-copy-2", "-copy-3" and so on, skipping ids taken
        // by built-ins as well.
        def["id"] = FreeId(m, oldId + "-copy");
        def["name"] = FreeName(m, name?.Trim() is { Length: > 0 } n ? n : ((string?)def["name"] ?? oldId) + " (copy)");
        // A copy of a built-in is based on that built-in; a copy of a project profile keeps the
        // base it already had, or takes the source's id when it had none.
        def["basedOn"] = raw is not null ? oldId : (string)def["basedOn"]! ?? oldId;
        return def;
    }

    private static Entity Make(ICommandContext ctx, JsonObject def)
        => new(ctx.NewId(), Class, (string)def["name"]!, new JsonObject { ["def"] = def });

    /// <summary>A profile as it is listed: its id and name, its description and the roofs that cover with it.</summary>
    private static JsonObject Row(IModelView m, Entity e)
    {
        var def = DefOf(e);
        var profile = IdOf(e);
        var uses = Uses(m, profile);
        JsonObject? summary = null;
        string? problem = null;
        // A stored profile that no longer resolves is still listed, with the reason in problem and
        // no summary.
        try { summary = PanelProfiles.Resolve(def, null).ToJson(); }
        catch (ArgumentException ex) { problem = ex.Message; }
        return new JsonObject { ["id"] = e.Id, ["profile"] = profile, ["name"] = e.Name, ["basedOn"] = (string?)def["basedOn"],
            ["uses"] = uses.Count, ["roofs"] = new JsonArray([.. uses.Select(r => (JsonNode)r.Name)]),
            ["summary"] = summary, ["problem"] = problem, ["def"] = def.DeepClone() };
    }

    /// <summary>A roof on a changed profile: pointed at its id, and whatever it chose that the profile no longer offers removed.</summary>
    private static void Follow(ICommandContext ctx, Entity roof, PanelProfile profile)
    {
        var attrs = roof.CloneAttrs();
        var panels = (JsonObject)attrs["panels"]!;
        panels["profile"] = profile.Id;
        // Whatever the roof chose and the changed profile no longer offers is removed, so
        // the roof falls back to the profile's own default rather than naming a colour,
        // support or ridge that is gone.
        if ((string?)panels["color"] is { } color && !profile.Colors.Any(c => c.Code == color)) panels.Remove("color");
        // A kept length must be one the changed profile still orders; a profile bought in
        // stock lengths drops every chosen maximum length.
        if (Json.Number(panels["maxLength"]) is { } m && (!profile.OnOrder || !profile.MaxLengths.Contains((int)m))) panels.Remove("maxLength");
        if ((string?)panels["support"] is { } support && !profile.Support.Any(x => x.Id == support)) panels.Remove("support");
        if ((string?)panels["ridge"] is { } ridge && !profile.Ridges.Contains(ridge)) panels.Remove("ridge");
        ctx.Replace(roof.With(null, attrs));
        // The material is ensured for the colour left after the clean-up above, so a
        // removed colour falls back to the profile's first colour, or null when it has
        // none.
        RoofPanels.EnsureMaterial(ctx, profile, (string?)panels["color"] ?? profile.Colors.FirstOrDefault()?.Code);
    }

    /// <summary>Queries and commands on the project's profiles.</summary>
    public static void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(Class, "Roof panel profile", Array.Empty<FieldDescriptor>(), "#6b6f73", "resource"));

        // Built-ins come first in their own order; project profiles follow, sorted by name in the
        // current culture.
        r.Query("projectProfiles", (q, _) => new JsonObject
        {
            ["builtin"] = new JsonArray([.. PanelProfiles.BuiltIn.Select(p => (JsonNode)new JsonObject
                { ["profile"] = p.Id, ["name"] = p.Name, ["maker"] = p.Maker, ["summary"] = p.ToJson(), ["def"] = PanelProfiles.Raw(p.Id) })]),
            ["project"] = new JsonArray([.. q.Model.OfClass(Class).OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).Select(e => (JsonNode)Row(q.Model, e))])
        });

        r.Command("duplicateProfile", "Duplicate roof panel profile", (ctx, a) =>
        {
            var def = Check(Copy(ctx.Model, (string?)a["from"] ?? throw new CommandException("Which profile?"), (string?)a["name"]), ctx.Model);
            var e = Make(ctx, def);
            ctx.Add(e);
            return new JsonObject { ["id"] = e.Id, ["profile"] = (string?)def["id"] };
        });

        r.Command("createProfile", "New roof panel profile", (ctx, a) =>
        {
            var def = Check(a["def"], ctx.Model);
            def["name"] = FreeName(ctx.Model, (string)def["name"]!);
            var e = Make(ctx, def);
            ctx.Add(e);
            return new JsonObject { ["id"] = e.Id, ["profile"] = (string?)def["id"] };
        });

        r.Command("updateProfile", "Change roof panel profile", (ctx, a) =>
        {
            var e = Require(ctx.Model, (string?)a["id"]);
            var def = Check(a["def"], ctx.Model, e);
            var id = IdOf(e);
            // The roofs are found by the id the profile had before the change. Check lets the id
            // change when the new one is free, and each roof is then pointed at the new id below.
            var uses = Uses(ctx.Model, id);
            ctx.Replace(e.With((string)def["name"]!, new JsonObject { ["def"] = def }));
            var profile = PanelProfile.Read(def);
            foreach (var roof in uses) Follow(ctx, roof, profile);
            return null;
        });

        r.Command("deleteProfile", "Delete roof panel profile", (ctx, a) =>
        {
            var e = Require(ctx.Model, (string?)a["id"]);
            // A profile still covering a roof is never removed, so no roof is left pointing at a
            // missing id.
            if (Uses(ctx.Model, IdOf(e)) is var uses && uses.Count > 0)
                throw new CommandException($"{e.Name} covers {string.Join(", ", uses.Select(x => x.Name))}: choose another profile for {(uses.Count == 1 ? "it" : "them")} first.");
            ctx.Remove(e.Id);
            return null;
        });

        // The project's profiles as a library file: the query writes them, and the format below reads them back in.
        r.Query("exportProfiles", (q, a) =>
        {
            var ids = a["ids"] is JsonArray arr ? arr.Select(x => (string?)x).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase) : null;
            // An entry in ids may be an entity id or a profile id. Without ids, every project
            // profile is written.
            var chosen = q.Model.OfClass(Class).Where(e => ids is null || ids.Contains(e.Id) || ids.Contains(IdOf(e))).OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).Select(e => (JsonNode)DefOf(e).DeepClone()!).ToArray();
            if (chosen.Length == 0) throw new CommandException("The project has no roof panel profiles of its own to write.");
            var file = LibraryFile.Write(Spec, new JsonObject { ["profiles"] = new JsonArray(chosen) }, LibraryFile.SourceOf(q.Model));
            return new JsonObject { ["text"] = LibraryFile.Text(file), ["file"] = $"Roof panel profiles.{Spec.Extension}" };
        });
        r.Command("importProfiles", "Import roof panel profiles", (ctx, a) => Import(ctx, (string?)a["text"] ?? "", a["choices"] as JsonObject, (string?)a["all"]));
        r.Service<ILibraryFormat>(new LibraryFormat(Spec, (q, text) => Rows(q.Model, ReadFile(text)), Import));
    }

    /// <summary>The profiles of a file, each one checked.</summary>
    private static List<JsonObject> ReadFile(string text)
        => LibraryFile.Read(text, Spec).Root["profiles"] is JsonArray a ? [.. a.Select(n => Check(n))] : [];

    /// <summary>Each profile in a file, compared with what the project already has: new, the same, or changed.</summary>
    private static List<LibraryMerge.Row> Rows(IModelView m, List<JsonObject> profiles)
        => [.. profiles.Select(def =>
        {
            // A file profile is matched to the project by its profile id without letter case, not
            // by name or entity id.
            var found = Find(m, (string?)def["id"]);
            return found is null
                ? new LibraryMerge.Row((string?)def["id"]!, "panelProfile", (string?)def["name"], LibraryMerge.Match.New)
                : new LibraryMerge.Row((string?)def["id"]!, "panelProfile", (string?)def["name"],
                    JsonNode.DeepEquals(DefOf(found), def) ? LibraryMerge.Match.Same : LibraryMerge.Match.Id,
                    LibraryMerge.Differs(DefOf(found), def));
        })];

    /// <summary>Brings a file's profiles into the project. Each one is added, updated over the one it changed, added beside it under a new id and name, or left out.
    /// When a profile is updated, the roofs that use it follow it as they do on <c>updateProfile</c>.</summary>
    private static JsonObject Import(ICommandContext ctx, string? text, JsonObject? choices, string? all)
    {
        var profiles = ReadFile(text);
        var t = new LibraryMerge.Tally();
        // Rows is built from the same list in the same order, so Zip pairs each profile with its
        // own row.
        foreach (var (def, row) in profiles.Zip(Rows(ctx.Model, profiles)))
        {
            switch (LibraryMerge.Decide(row, choices, all))
            {
                case "add":
                    // Only the name is made free here: Decide is expected to give "add" to rows
                    // found new, whose id is already free.
                    def["name"] = FreeName(ctx.Model, (string)def["name"]!);
                    ctx.Add(Make(ctx, def));
                    t.Added++;
                    break;
                case "update":
                {
                    // "update" comes only for a row that found a match, so Find returns the
                    // profile to be replaced.
                    var e = Find(ctx.Model, (string?)def["id"])!;
                    ctx.Replace(e.With((string)def["name"]!, new JsonObject { ["def"] = def }));
                    var profile = PanelProfile.Read(def);
                    foreach (var roof in Uses(ctx.Model, profile.Id))
                        Follow(ctx, roof, profile);
                    t.Updated++;
                    break;
                }
                case "both":                    // the profile that is there stays, and one of its own joins it
                {
                    // Both the id and the name are made free, so the profile already in the
                    // project and its roofs are untouched.
                    def["id"] = FreeId(ctx.Model, (string)def["id"]!);
                    var name = LibraryMerge.FreeName(ctx.Model, Class, (string)def["name"]!);
                    def["name"] = name;
                    ctx.Add(Make(ctx, def));
                    t.Added++; t.Renamed.Add(name);
                    break;
                }
                case "skip": t.Skipped++; break;
                // Any other decision keeps what the project already has and counts it as kept.
                default: t.Kept++; break;
            }
        }
        return t.ToJson();
    }
}
