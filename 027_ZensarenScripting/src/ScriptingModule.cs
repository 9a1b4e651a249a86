using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Scripting;

/// <summary>Keeps a project's Python scripts as model entities. It provides
/// commands to save, rename, delete and watch them and queries to list and get
/// them. It also exports each script as a package text under <c>scripts/</c>.
/// Generic element edits may not change a script.</summary>
public sealed class ScriptingModule : IZensarenModule, IPackageTexts, IDrivenElements
{
    public const string ModuleId = "scripting", Class = "ZensarenScript", Language = "python";

    /// <summary>The largest script accepted, counted in UTF-8 bytes.</summary>
    public const int MaxBytes = 1_048_576;

    /// <summary>The script attribute that stores the watched element ids and measures.</summary>
    public const string WatchKey = "watch";

    /// <summary>The refusal given when a guest edits a script through a generic element command.</summary>
    public const string HostOnly = "Only the host can do that.";

    /// <summary>A valid script name. It contains no path separators, no reserved
    /// characters and no control characters. It may not start with a dot, it has
    /// at most 119 characters before the extension, and it ends in <c>.py</c>.</summary>
    private static readonly Regex NamePattern = new(
        @"^[^/\\:*?""<>|\x00-\x1f.][^/\\:*?""<>|\x00-\x1f]{0,118}\.py$",
        RegexOptions.CultureInvariant);

    public string Id => ModuleId;
    public string Name => "Scripting";
    string IPackageTexts.Module => ModuleId;

    public static string HashOf(string code) => Hashes.Script(code);

    public void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(Class, "Script",
            [new FieldDescriptor("code", "Code", "text", required: true),
             new FieldDescriptor("language", "Language", "text", required: true),
             new FieldDescriptor("description", "Description", "text"),
             new FieldDescriptor("sha256", "SHA-256", "text", required: true)],
            "#3776ab", "resource", false));
        r.Service<IPackageTexts>(this);
        r.Service<IDrivenElements>(this);

        r.Command("save", "Save script", (ctx, a) =>
        {
            var name = NameOf(a);
            var code = (string?)a["code"] ?? throw new CommandException("The script's code is missing.");
            // The limit is on UTF-8 bytes, not characters, so 400,000 three-byte characters
            // (1,200,000 bytes) are refused.
            if (Encoding.UTF8.GetByteCount(code) > MaxBytes)
                throw new CommandException($"A project's script is at most {MaxBytes / 1_048_576} MB.");
            // A missing or empty id means a new script. An id that is not a script throws instead
            // of creating one.
            var existing = (string?)a["id"] is { Length: > 0 } id ? Script(ctx.Model, id) : null;
            RefuseTaken(ctx.Model, name, existing?.Id);
            // Cloning the stored attributes keeps keys this command does not set, such as the
            // watch, across a save.
            var attrs = existing?.CloneAttrs() ?? new JsonObject();
            attrs["code"] = code;
            attrs["language"] = Language;
            attrs["sha256"] = HashOf(code);
            if (a.ContainsKey("description"))
            {
                var text = ((string?)a["description"])?.Trim();
                // A blank or whitespace-only description removes the attribute. Omitting the key
                // leaves the stored one as it is.
                if (text is { Length: > 0 }) attrs["description"] = text;
                else attrs.Remove("description");
            }
            if (existing is null)
            {
                var made = new Entity(ctx.NewId(), Class, name, attrs);
                ctx.Add(made);
                return Json(made, true);
            }
            var e = existing.With(name, attrs);
            // Replace only when the name or the serialized attributes differ, so saving unchanged
            // code and name records no edit. Attribute order counts, so the clone keeps the stored
            // order.
            if (e.Name != existing.Name || attrs.ToJsonString() != existing.Attrs.ToJsonString()) ctx.Replace(e);
            return Json(e, false);
        });

        r.Command("rename", "Rename script", (ctx, a) =>
        {
            var e = Script(ctx.Model, (string)a["id"]!);
            var name = NameOf(a);
            RefuseTaken(ctx.Model, name, e.Id);
            if (name != e.Name) ctx.Replace(e.With(name));
            // The reply is built from the new name even when nothing was replaced.
            return Json(e.With(name), false);
        });

        r.Command("delete", "Delete script", (ctx, a) =>
        {
            var e = Script(ctx.Model, (string)a["id"]!);
            ctx.Remove(e.Id);
            return null;
        });

        // Sets the element ids and measure keys a script watches. The script is
        // found by id, or by name when no id is given. Empty lists for both
        // remove the watch.
        r.Command(WatchKey, "Watch for script", (ctx, a) =>
        {
            var e = (string?)a["id"] is { Length: > 0 } id ? Script(ctx.Model, id)
                : All(ctx.Model).FirstOrDefault(x => string.Equals(x.Name, ((string?)a["name"])?.Trim(), StringComparison.OrdinalIgnoreCase))
                  ?? throw new CommandException($"The project has no script „{(string?)a["name"]}”.");
            var ids = Names(a["ids"], 10_000, "elements");
            foreach (var x in ids)
                if (ctx.Model.Get((string)x!) is null) throw new CommandException($"There is no {x} to watch.");
            var keys = Names(a["measures"], 100, "measures");
            var attrs = e.CloneAttrs();
            // Empty lists for both ids and measures remove the watch key, so an empty watch is
            // never stored.
            if (ids.Count == 0 && keys.Count == 0) attrs.Remove(WatchKey);
            else attrs[WatchKey] = new JsonObject { ["ids"] = ids, ["measures"] = keys };
            if (attrs.ToJsonString() != e.Attrs.ToJsonString()) ctx.Replace(e.With(attrs: attrs));
            return Json(e.With(attrs: attrs), false);
        });

        r.Query("list", (q, _) => new JsonArray(All(q.Model).Select(e => Json(e, false)).ToArray()));
        // Returns one script with its code. The script is found by id, or by
        // name (case-insensitive) when no id is given.
        r.Query("get", (q, a) =>
        {
            // Name lookup takes the first match in the sorted list. Names are unique regardless of
            // case, so at most one script matches.
            var e = (string?)a["id"] is { Length: > 0 } id
                ? Script(q.Model, id)
                : All(q.Model).FirstOrDefault(x => string.Equals(x.Name, ((string?)a["name"])?.Trim(), StringComparison.OrdinalIgnoreCase))
                  ?? throw new CommandException($"The project has no script „{(string?)a["name"]}”.");
            var o = Json(e, false);
            o["code"] = e.Str("code") ?? "";
            return o;
        });
    }

    /// <summary>
    /// Listing is sorted by name in the current culture, ignoring case. The order can therefore
    /// vary with the culture.
    /// </summary>
    private static IEnumerable<Entity> All(IModelView m) => m.OfClass(Class).OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase);

    /// <summary>
    /// A null id becomes "", which no entity matches, so it ends in the same "no such script"
    /// error.
    /// </summary>
    private static Entity Script(IModelView m, string id) =>
        m.Get(id ?? "") is { Class: Class } e ? e : throw new CommandException("The project has no such script.");

    private static string NameOf(JsonObject a)
    {
        // Trimming comes before the extension check and the pattern, so leading or trailing spaces
        // never reach a stored name.
        var n = ((string?)a["name"])?.Trim() ?? throw new CommandException("Give the script a name first.");
        // A name given without the extension gets ".py" added. One that ends in ".PY" keeps its
        // own case, so the check below rejects it.
        if (!n.EndsWith(".py", StringComparison.OrdinalIgnoreCase)) n += ".py";
        return NamePattern.IsMatch(n) ? n
            : throw new CommandException($"„{n}” is not a script's name: letters, digits and spaces, ending .py.");
    }

    // Script names are compared case-insensitively, because scripts are written
    // out as files and two names that differ only in case would collide.
    // <paramref name="self"/> is the id of the script being saved or renamed.
    // That script's own name does not count as taken.
    private static void RefuseTaken(IModelView m, string name, string? self)
    {
        if (m.OfClass(Class).Any(e => e.Id != self && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new CommandException($"The project has a script called „{name}” already.");
    }

    /// <summary>A script's summary: id, name, hash, size in bytes and line count.
    /// It adds the description and watch when present, and <c>created</c> for a
    /// new script.</summary>
    private static JsonObject Json(Entity e, bool created)
    {
        var code = e.Str("code") ?? "";
        var attrs = new JsonObject
        {
            ["id"] = e.Id, ["name"] = e.Name,
            ["sha256"] = e.Str("sha256") ?? Hashes.Script(code), ["bytes"] = Encoding.UTF8.GetByteCount(code),
            ["lines"] = code.Length == 0 ? 0 : code.Split('\n').Length - (code.EndsWith('\n') ? 1 : 0)
        };
        if (e.Str("description") is { } d) attrs["description"] = d;
        if (e.Attrs[WatchKey] is JsonObject w) attrs[WatchKey] = w.DeepClone();
        if (created) attrs["created"] = true;
        return attrs;
    }

    /// <summary>The distinct strings of a parameter array that have 1 to 300
    /// characters. At most <paramref name="max"/> are allowed, and an error names
    /// them as <paramref name="what"/>.</summary>
    private static JsonArray Names(JsonNode? n, int max, string what)
    {
        var v = (n as JsonArray ?? []).Select(x => (string?)x).OfType<string>().Where(x => x.Length is > 0 and <= 300).ToList();
        // The limit counts distinct strings after the too-long and empty ones are dropped. Two
        // hundred copies of one id count as one and are accepted.
        return v.Distinct().Count() > max
            ? throw new CommandException($"A script watches at most {max} {what}.")
            : new JsonArray(v.Distinct().Select(x => (JsonNode)x).ToArray());
    }

    public IEnumerable<(string Path, string Text)> Texts(IModelView model) =>
        model.OfClass(Class).Where(e => NamePattern.IsMatch(e.Name)).Select(e => ("scripts/" + e.Name, e.Str("code") ?? ""));

    // ---- script entities under generic element edits ----

    /// <inheritdoc />
    public bool Drives(IModelView m, Entity e) => e.Class == Class;

    /// <inheritdoc />
    public void Before(ICommandContext ctx, DrivenEdit edit, DrivenOutcome outcome)
    {
        // Guests are refused every generic edit of a script, deletes included, before the delete
        // case is allowed through.
        if (HostFiles.GuestCall) throw new CommandException(HostOnly);
        // The host may delete a script as a generic element. Every other generic command on a
        // script is refused.
        if (edit.Command == "element.delete") return;
        throw new CommandException("A project's script is changed in the Script panel (View → Script), not here.");
    }
}
