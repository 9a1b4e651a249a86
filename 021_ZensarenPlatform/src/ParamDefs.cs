namespace Zensaren.Platform;

/// <summary>The user's parameter definitions (the model attribute <c>paramDefs</c>) and the
/// commands on them. A definition names a parameter and fixes its kind; <c>pset</c> files
/// it in a property set.</summary>
public static class ParamDefs
{
    public const string Key = "paramDefs";
    public const string FileFormat = "zensaren-parameters";

    /// <param name="Options">The values a <c>list</c> allows, in order.</param>
    /// <param name="Classes">The classes (<c>IfcClass</c> names, e.g. <c>IfcWall</c>) it applies to.
    /// Both are advisory: kept and exchanged, never enforced.</param>
    public sealed record Def(
        string Id, string Name, string Kind, string? Pset,
        System.Text.Json.Nodes.JsonArray? Options, System.Text.Json.Nodes.JsonArray? Classes,
        string? Description);

    /// <summary>Every definition, in the order given.</summary>
    public static List<Def> All(Zensaren.Model.IModelView m) =>
        (Spatial.Project(m)?.Attrs[Key] as System.Text.Json.Nodes.JsonArray ?? [])
            .OfType<System.Text.Json.Nodes.JsonObject>().Select(Read).OfType<Def>().ToList();

    private static Def? Read(System.Text.Json.Nodes.JsonObject o)
    {
        string? name = ((string?)o["name"])?.Trim();
        // Entries with a blank name or an unknown kind are dropped silently on reading, so a bad
        // stored entry never stops the rest from loading.
        if (string.IsNullOrEmpty(name) || (string?)o["kind"] is not { } kind || !Params.Kinds.Contains(kind)) return null;
        return new(
            (string?)o["id"] ?? Zensaren.Model.GlobalId.New(), name, kind,
            ((string?)o["pset"]) is { Length: > 0 } set ? set : null,
            o["options"] as System.Text.Json.Nodes.JsonArray,
            o["classes"] as System.Text.Json.Nodes.JsonArray,
            (string?)o["description"]);
    }

    private static System.Text.Json.Nodes.JsonObject Json(Def d)
    {
        var o = new System.Text.Json.Nodes.JsonObject
        {
            ["id"] = d.Id, ["name"] = d.Name, ["kind"] = d.Kind,
        };
        if (d.Pset is not null) o["pset"] = d.Pset;
        if (d.Options is not null) o["options"] = d.Options.DeepClone();
        if (d.Classes is not null) o["classes"] = d.Classes.DeepClone();
        if (d.Description is not null) o["description"] = d.Description;
        return o;
    }

    /// <summary>Replaces the list (or clears it). The one place that writes it.</summary>
    private static void Write(ICommandContext ctx, List<Def> defs)
    {
        var project = Spatial.Project(ctx.Model)
            ?? throw new CommandException("The model has no project.");
        // The attributes are cloned and the project replaced as a whole through the context,
        // rather than edited in place.
        var attrs = project.CloneAttrs();
        // An empty list removes the attribute instead of storing an empty array, so an empty model
        // carries no key.
        if (defs.Count == 0) attrs.Remove(Key);
        else attrs[Key] = new System.Text.Json.Nodes.JsonArray(
            defs.Select(d => (System.Text.Json.Nodes.JsonNode)Json(d)).ToArray());
        ctx.Replace(project.With(null, attrs, null));
    }

    /// <summary>The definition with that name (and pset), if any. <c>null</c> pset matches any set.</summary>
    public static Def? Find(Zensaren.Model.IModelView m, string name, string? pset = null)
        => All(m).FirstOrDefault(d =>
            string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)
            && (pset is null || string.Equals(d.Pset, pset, StringComparison.OrdinalIgnoreCase)));

    // ---- commands & queries ----------------------------------------------------

    public static void Register(IModuleRegistry r)
    {
        r.Query("params.defs", (q, _) => new System.Text.Json.Nodes.JsonObject
        {
            ["defs"] = new System.Text.Json.Nodes.JsonArray(
                All(q.Model).Select(d => (System.Text.Json.Nodes.JsonNode)Json(d)).ToArray()),
        });

        // Arguments: def {...} — one with an existing id, or the same name and pset, replaces it; a new one is added.
        r.Command("params.setDef", "Parameter definition", (ctx, a) =>
        {
            var given = a["def"] as System.Text.Json.Nodes.JsonObject
                ?? throw new CommandException("Which definition?");
            var defs = All(ctx.Model);
            // A match by id or by the same name and pset (both case-insensitive) replaces that
            // entry; the first match wins, so with both present the earlier one in the list is
            // replaced.
            int at = defs.FindIndex(d => d.Id == (string?)given["id"]
                || (string.Equals(d.Name, (string?)given["name"], StringComparison.OrdinalIgnoreCase)
                    && string.Equals(d.Pset, (string?)given["pset"], StringComparison.OrdinalIgnoreCase)));
            // An existing entry's id is passed in, so a replacement keeps the id it had even when
            // the request carries another or none.
            var def = Check(given, at >= 0 ? defs[at].Id : null);
            if (at >= 0) defs[at] = def;
            else defs.Add(def);
            Write(ctx, defs);
            return new System.Text.Json.Nodes.JsonObject { ["id"] = def.Id };
        });

        r.Command("params.removeDef", "Remove parameter definition", (ctx, a) =>
        {
            var defs = All(ctx.Model);
            // Nothing removed means an unknown or missing id, which is reported instead of writing
            // an unchanged list.
            if (defs.RemoveAll(d => d.Id == (string?)a["id"]) == 0)
                throw new CommandException("There is no such definition.");
            Write(ctx, defs);
            return null;
        });

        // The definitions as a library file, and the name to save it under.
        r.Query("params.exportDefs", (q, _) =>
        {
            var doc = LibraryFile.Write(
                Spec,
                new System.Text.Json.Nodes.JsonObject
                {
                    ["parameters"] = new System.Text.Json.Nodes.JsonArray(
                        All(q.Model).Select(d => (System.Text.Json.Nodes.JsonNode)Json(d)).ToArray()),
                },
                LibraryFile.SourceOf(q.Model));
            return new System.Text.Json.Nodes.JsonObject
            {
                ["text"] = doc.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
                ["file"] = "parameters.lapinparams",
            };
        });

        r.Command("params.importDefs", "Import parameter definitions", (ctx, a) =>
        {
            // keep is true only for a JSON boolean true; an explicit all overrides it, and keep
            // alone turns into skipping every conflict.
            var keep = a["keep"] is System.Text.Json.Nodes.JsonValue k && k.TryGetValue<bool>(out var b) && b;
            return Import(ctx, (string?)a["text"] ?? "",
                a["choices"] as System.Text.Json.Nodes.JsonObject, (string?)a["all"] ?? (keep ? "skip" : null));
        });

        r.Service<ILibraryFormat>(new LibraryFormat(
            Spec,
            (q, text) => Rows(q.Model, ReadFile(text)),
            Import));
    }

    public static LibraryFile.Spec Spec => LibraryFile.Of(FileFormat);

    /// <summary>The definitions a file carries (each checked the same way a user was asked).</summary>
    private static List<Def> ReadFile(string text)
        => (LibraryFile.Read(text, Spec).Root["parameters"] as System.Text.Json.Nodes.JsonArray
            ?? []).OfType<System.Text.Json.Nodes.JsonObject>().Select(x => Check(x)).ToList();

    /// <summary>The definition this one corresponds to — the same id, or failing that the
    /// same name and pset. -1 if there is none.</summary>
    private static int IndexOf(List<Def> defs, Def def)
        => defs.FindIndex(d => d.Id == def.Id
            || (string.Equals(d.Name, def.Name, StringComparison.OrdinalIgnoreCase)
                && string.Equals(d.Pset, def.Pset, StringComparison.OrdinalIgnoreCase)));

    private static List<LibraryMerge.Row> Rows(Zensaren.Model.IModelView m, List<Def> given)
    {
        var defs = All(m);
        return given.Select(def =>
        {
            int at = IndexOf(defs, def);
            if (at < 0) return new LibraryMerge.Row(def.Name, "parameter",
                def.Pset is null ? def.Name : def.Pset + "." + def.Name,
                LibraryMerge.Match.New, null, null, null);
            // The file's id is copied onto the model's copy before comparing, so a definition that
            // differs only in id counts as Same, not Modified.
            var have = defs[at] with { Id = def.Id };               // the id is how one travels — not what differs
            return new LibraryMerge.Row(def.Name, "parameter",
                def.Pset is null ? def.Name : def.Pset + "." + def.Name,
                System.Text.Json.Nodes.JsonNode.DeepEquals(Json(have), Json(def)) ? LibraryMerge.Match.Same : LibraryMerge.Match.Id,
                ["definition"], null, null);
        }).ToList();
    }

    /// <summary>Merges a file's definitions into the model's; returns the tally of what was done.</summary>
    private static System.Text.Json.Nodes.JsonObject Import(
        ICommandContext ctx, string text, System.Text.Json.Nodes.JsonObject? choices, string? all)
    {
        var given = ReadFile(text);
        var defs = All(ctx.Model);
        var tally = new LibraryMerge.Tally();
        // Rows are built from the same list in the same order, so the Zip pairs each definition
        // with its own row; indices are looked up against the list as it grows, so a later entry
        // can match one added earlier in this import.
        foreach (var (def, row) in given.Zip(Rows(ctx.Model, given)))
        {
            int at = IndexOf(defs, def);
            switch (LibraryMerge.Decide(row, choices, all, null))
            {
                case "add": defs.Add(def); tally.Added++; break;
                // The model's id is kept rather than the file's, so anything already pointing at
                // this definition still finds it; only name, kind, set, options, classes and
                // description come from the file.
                case "update": defs[at] = def with { Id = defs[at].Id }; tally.Updated++; break;               // the id stays: anything pointing at it still does
                case "both":
                {
                    // The copy gets a name not yet used in the same pset (case-insensitive), so it
                    // never collides with the entry it duplicates.
                    string name = LibraryMerge.FreeName(n => defs.Any(
                        d => string.Equals(d.Name, n, StringComparison.OrdinalIgnoreCase)
                             && string.Equals(d.Pset, def.Pset, StringComparison.OrdinalIgnoreCase)), def.Name);
                    // A fresh id keeps the copy distinct from the original it was made beside.
                    defs.Add(def with { Id = Zensaren.Model.GlobalId.New(), Name = name });
                    tally.Added++;
                    tally.Renamed.Add(name);
                    break;
                }
                case "skip": tally.Skipped++; break;
                default: tally.Kept++; break;
            }
        }
        Write(ctx, defs);
        return tally.ToJson();
    }

    /// <summary>The definition a request asks for, checked. <paramref name="id"/> keeps it
    /// known (an update keeps its id; an import makes one).</summary>
    private static Def Check(System.Text.Json.Nodes.JsonObject o, string? id = null)
    {
        string? name = ((string?)o["name"])?.Trim();
        // Names are trimmed first, so whitespace-only counts as missing; over 80 characters is
        // refused with the same message.
        if (string.IsNullOrEmpty(name) || name.Length > 80)
            throw new CommandException("A parameter needs a name.");
        if ((string?)o["kind"] is not { } kind || !Params.Kinds.Contains(kind))
            throw new CommandException("A parameter's kind is one of " + string.Join(", ", Params.Kinds) + ".");
        string? pset = ((string?)o["pset"])?.Trim();
        // A pset starting with the IFC prefix is allowed only when it is exactly one of the
        // standard sets by name (case-sensitive); any other name with that prefix is refused.
        if (pset is { Length: > 0 } && StandardPsets.IsStandard(pset)
            && StandardPsets.All.All(s => !string.Equals(s.Name, pset, StringComparison.Ordinal)))
            throw new CommandException("„Pset_” is IFC's own prefix: a set of the user's never starts with it.");
        return new Def(
            id ?? (string?)o["id"] ?? Zensaren.Model.GlobalId.New(), name, kind, pset is { Length: > 0 } ? pset : null,
            o["options"] as System.Text.Json.Nodes.JsonArray, o["classes"] as System.Text.Json.Nodes.JsonArray,
            ((string?)o["description"])?.Trim() is { Length: > 0 } desc ? desc : null);
    }
}
