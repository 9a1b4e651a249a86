using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Graphs;

/// A graph is a set of nodes and wires kept in the model, of no place — stored like a style or a
/// script, and like them never drawn. Graphs are edited in the Graphs panel, not among the
/// elements; the generic commands may list and inspect them but never change one, and a project
/// shares a graph through its „graphs/” folder, not as an element.
public sealed class GraphsModule : IZensarenModule, IPackageTexts, IDrivenElements
{
    public const string ModuleId = "graphs";
    public const string Class = "ZensarenGraph";

    /// The Name matches the intake's directory name, so the graph can live in the project's „graphs/”
    /// folder under the bare name the user gave it.
    static readonly Regex NamePattern = new(@"^[^/\\:*?""<>|\x00-\x1f.][^/\\:*?""<>|\x00-\x1f]{0,99}$", RegexOptions.CultureInvariant);
    public const string HostOnly = "Only the host can do that.";

    public string Id => ModuleId;
    public string Name => "Graphs";
    string IPackageTexts.Module => ModuleId;

    public void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(Class, "Graph",
            [new("description", "Description", "text"), new("graph", "Graph", "text")], "#7c4dff", "resource"));
        r.Service<IPackageTexts>(this);
        r.Service<IDrivenElements>(this);

        r.Command("save", "Save graph", (ctx, a) =>
        {
            // A missing or empty id creates a new graph. A non-empty id must name an existing
            // graph, or the save throws before anything changes.
            var e = (string?)a["id"] is { Length: > 0 } id ? Graph(ctx.Model, id) : null;
            // A new graph always needs a name. An existing one keeps its own unless "name" is
            // passed.
            var name = a.ContainsKey("name") || e is null ? NameOf(a) : e.Name;
            // Checked before any change, and excluding the graph itself, so saving under its own
            // name, even in another case, is allowed.
            RefuseTaken(ctx.Model, name, e?.Id);
            var at = e?.CloneAttrs() ?? [];
            // A new graph always gets a document, an empty one when none is given.
            if (a.ContainsKey("graph") || e is null)
                at["graph"] = GraphDoc.Read(a["graph"] ?? new JsonObject()).ToJson();
            if (a.ContainsKey("description"))
            {
                var d = ((string?)a["description"])?.Trim();
                // A blank or whitespace-only description removes the attribute rather than storing
                // "".
                if (d is { Length: > 0 }) at["description"] = d; else at.Remove("description");
            }
            if (e is null)
            {
                var created = new Entity(ctx.NewId(), Class, name, at);
                ctx.Add(created);
                return Json(created, true);
            }
            var renamed = e.With(name, at);
            // Compared as serialized JSON, so a save that changes nothing leaves the model
            // untouched while still answering.
            if (renamed.Name != e.Name || at.ToJsonString() != e.Attrs.ToJsonString()) ctx.Replace(renamed);
            return Json(renamed, false);
        });

        r.Command("rename", "Rename graph", (ctx, a) =>
        {
            var e = Graph(ctx.Model, (string)a!["id"]!);
            var name = NameOf(a);
            RefuseTaken(ctx.Model, name, e.Id);
            // Replaced only when the name differs; the answer carries the new name either way.
            if (name != e.Name) ctx.Replace(e.With(name, null));
            return Json(e.With(name, null), false);
        });

        r.Command("delete", "Delete graph", (ctx, a) =>
        {
            ctx.Remove(Graph(ctx.Model, (string)a!["id"]!).Id);
            return null;
        });

        // A curator's guesses about how a graph reads outlive the people running it only if kept in
        // the graph, and the graph lives in the model: a graph keeps its inputs between runs.
        r.Command("set", "Change graph inputs", (ctx, a) =>
        {
            var e = Graph(ctx.Model, (string)a!["id"]!);
            // Given values are applied over the stored document; null "values" leaves it as is.
            var doc = GraphDoc.Read(e.Attrs["graph"] ?? new JsonObject()).WithValues(a["values"] as JsonObject);
            var attrs = e.CloneAttrs();
            attrs["graph"] = doc.ToJson();
            // Json(e) reports the id, name and node count, none of which "set" changes, so the old
            // entity serves as the answer.
            if (attrs.ToJsonString() != e.Attrs.ToJsonString()) ctx.Replace(e.With(null, attrs));
            return Json(e, false);
        });

        r.Command("bake", "Bake graph", (ctx, a) =>
        {
            // The inputs given are kept in the stored graph when asked to, or by default unless each
            // user keeps values of their own.
            var stored = DocOf(ctx.Model, a!);
            var doc = stored.WithValues(a["values"] as JsonObject);
            // An explicit boolean "write" decides; otherwise the values are written unless each
            // user keeps their own. Nothing is written for empty values or when an open, unsaved
            // graph is passed.
            if ((a["write"] is JsonValue w && w.TryGetValue<bool>(out var always) ? always : !stored.EachUsersOwnValues) &&
                a["values"] is JsonObject give && give.Count > 0 && a["graph"] is not JsonObject &&
                GraphsModule.Graph(ctx.Model, (string)a["id"]!) is { } owned)
            {
                var attrs = owned.CloneAttrs();
                attrs["graph"] = doc.ToJson();
                if (attrs.ToJsonString() != owned.Attrs.ToJsonString()) ctx.Replace(owned.With(null, attrs));
            }

            // Running commands needs the catalog; any other service provider cannot bake.
            var catalog = ctx.Services as ModuleCatalog ?? throw new CommandException("No commands to bake here.");
            var track = new TrackingContext(ctx, catalog, new ModelQuery(ctx.Model, catalog));
            var ev = new Evaluator(doc, ctx.Model, catalog, track, track.Query, GraphLimits.BakeTime)
            { Storey = (string?)a["storey"] }.RunAll();
            // Bake refuses in full rather than reporting how far it got: most commands apply partway
            // on failure, and partway is not a thing a host builds on. The first failure, in graph
            // order, across every node the evaluation ran — wired or not.
            var f = ev.Results.FirstOrDefault(x => x.Value is { IsCommand: true } v && (v.Error is not null || v.Failed > 0));
            if (f.Value is { } res && f.Key is { } id)
                throw new CommandException("The graph was not baked: „" + Label(doc.Find(id)) + "” failed: " + (res.Error ?? res.Warning));
            return new JsonObject { ["made"] = new JsonArray(ev.Made.Select(x => (JsonNode)x).ToArray()), ["calls"] = ev.Calls };
        });

        r.Query("list", (q, _) => new JsonArray(All(q.Model).Select(e => (JsonNode)Json(e, false)).ToArray()));

        r.Query("get", (q, a) =>
        {
            var e = Graph(q.Model, (string)a!["id"]!);
            var j = Json(e, false);
            j["graph"] = e.Attrs["graph"]?.DeepClone();
            return j;
        });

        r.Query("evaluate", (q, a) => Preview.Of(q, DocOf(q.Model, a!).WithValues(a["values"] as JsonObject), (string?)a["storey"]));

        r.Query("nodes", (q, _) =>
        {
            var catalog = q.Services as ModuleCatalog;
            return new JsonObject
            {
                ["nodes"] = new JsonArray(Builtins.All.Select(d => (JsonNode?)d.ToJson()).ToArray()),
                ["commands"] = new JsonArray((catalog?.Commands ?? [])
                    .Where(c => GraphLimits.Refused(c.Name) is null).OrderBy(c => c.Name, StringComparer.Ordinal)
                    .Select(c => (JsonNode?)new JsonObject { ["name"] = c.Name, ["label"] = c.Label, ["module"] = c.Module }).ToArray()),
                ["queries"] = new JsonArray((catalog?.QueryNames ?? [])
                    .Where(n => GraphLimits.Refused(n) is null).Order(StringComparer.Ordinal)
                    .Select(n => (JsonNode?)n).ToArray())
            };
        });
    }

    /// <summary>
    /// A node's own label first, then its builtin's, else the last ":"-separated part of its kind,
    /// e.g. "x" for "mod:x".
    /// </summary>
    static string Label(GraphNode n) => n.Label ?? Builtins.Of(n.Kind)?.Label ?? n.Kind.Split(':')[^1];

    /// The graph about which a node is asked: the open, unsaved one the host passes with the call
    /// when it has one, else the stored one by its id.
    static GraphDoc DocOf(IModelView m, JsonObject a) =>
        a["graph"] is JsonObject doc ? GraphDoc.Read(doc) : GraphDoc.Read(Graph(m, (string)a["id"]!).Attrs["graph"] ?? new JsonObject());

    /// <summary>
    /// Listed by name in the current culture, ignoring case.
    /// </summary>
    static IEnumerable<Entity> All(IModelView m) => m.OfClass(Class).OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase);

    static Entity Graph(IModelView m, string id)
    {
        // A null id becomes "", so it fails with the same "no such graph" message.
        var e = m.Get(id ?? "");
        if (e is null || e.Class != Class) throw new CommandException("The project has no such graph.");
        return e;
    }

    static string NameOf(JsonObject a) =>
        ((string?)a["name"])?.Trim() is not { } n ? throw new CommandException("Give the graph a name first.") :
        NamePattern.IsMatch(n) ? n : throw new CommandException("„" + n + "” is not a graph's name: letters, digits and spaces, up to 100.");

    static void RefuseTaken(IModelView m, string name, string? self)
    {
        // Names are unique ignoring case, ordinally, so "Roof" and "roof" cannot coexist.
        if (m.OfClass(Class).Any(e => e.Id != self && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new CommandException("The project has a graph called „" + name + "” already.");
    }

    static JsonObject Json(Entity e, bool created)
    {
        var doc = e.Attrs["graph"] as JsonObject;
        var j = new JsonObject { ["id"] = e.Id, ["name"] = e.Name, ["nodes"] = (doc?["nodes"] as JsonArray)?.Count ?? 0 };
        if (e.Str("description") is { } d) j["description"] = d;
        if (created) j["created"] = true;
        return j;
    }

    /// A graph travels with the project as its own file in the project's „graphs/” folder, so sharing
    /// one is the act of putting it there — not an element of the package.
    public IEnumerable<(string Path, string Text)> Texts(IModelView model) =>
        model.OfClass(Class).Where(e => NamePattern.IsMatch(e.Name)).Select(e =>
            ("graphs/" + e.Name + ".json", Indented(e.Attrs["graph"] ?? new JsonObject())));

    static string Indented(JsonNode n)
    {
        using var ms = new MemoryStream();
        // The writer is disposed before the buffer is read, so all output is flushed into the
        // stream.
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true })) n.WriteTo(w);
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// A graph is the curator's to change, in the panel — never among the elements.
    public bool Drives(IModelView m, Entity e) => e.Class == Class;

    public void Before(ICommandContext ctx, DrivenEdit edit, DrivenOutcome outcome)
    {
        // Guest calls are refused outright, even deletes.
        if (HostFiles.GuestCall) throw new CommandException(HostOnly);
        // For the host, the generic delete is the one element command allowed on a graph; every
        // other edit throws.
        if (edit.Command == "element.delete") return;
        throw new CommandException("A graph is changed in the Graphs panel (View → Graphs), not here.");
    }

}
