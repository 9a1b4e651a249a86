/*
 * Keeps user templates as a JSON array on the project entity under Key, beside the built-in
 * templates from DocumentTemplates, and registers the queries and commands that list, read, save,
 * delete, rename, import and restyle them. Every template write builds the whole new list and goes
 * through Put or Store, which replace the project entity. Built-ins are never stored: commands
 * that would change one either refuse or give the copy a fresh id from NewId.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Model;

namespace Zensaren.Platform.Documents;

public static class DocumentTemplateStore
{
	public const  string Key       = "documentTemplates";
	/// <summary>
	/// Parallel tables: the character at index k of Accented folds to the character at index k of
	/// Plain, so both must keep the same length and order.
	/// </summary>
	private const string Accented  = "ăâîșşțţàáäãåçèéêëìíïñòóôöõøùúûüýÿőűłńśźżćęą";
	private const string Plain     = "aaissttaaaaaceeeeiiinoooooouuuuyyoulnszzcea";
	/// <summary>
	/// Only JSON objects in the stored array count; no project or no array gives an empty sequence.
	/// </summary>
	private static IEnumerable <JsonObject> Kept(IModelView m) => Spatial.Project(m)?.Attrs[Key] as JsonArray is { } a ? a.OfType <JsonObject>() : [];
	public static IReadOnlyList <DocTemplate> Project(IModelView m)
	{
		List <DocTemplate> list = [];
		// A stored template that DocumentTemplates.From rejects is logged to standard error and
		// skipped, so one bad entry does not hide the others.
		foreach (JsonObject o in Kept(m))
			try { list.Add(DocumentTemplates.From(o)); }
			catch (CommandException e) { Console.Error.WriteLine($"[documents] project template {(string)o["id"]}: {e.Message}"); }
		return list;
	}
	/// <summary>
	/// A project template wins over a built-in with the same id.
	/// </summary>
	public static DocTemplate? Find(IModelView m, string id) => Project(m).FirstOrDefault(t => t.Id == id) ?? DocumentTemplates.Find(id);
	public static DocTemplate Resolve(IModelView m, JsonNode given) =>
		given is JsonValue v && v.TryGetValue <string>(out string id) ? Find(m, id) ?? throw new CommandException($"There is no template „{id}”.")
		: DocumentTemplates.Resolve(given);
	public static JsonObject Json(DocTemplate t)
	{
		// Page and blocks are deep-cloned so the result shares no nodes with the template, since a
		// JsonNode can have only one parent.
		JsonObject o = new()
		               { ["id"]      = t.Id,          ["title"] = t.Title, ["description"] = t.Description, ["lang"]    = t.Lang,
		                 ["isoType"] = t.IsoType,     ["page"]  = t.Page.DeepClone(),
		                 ["inputs"]  = new JsonArray(t.Inputs.Select(i => i.ToJson()).ToArray()),
		                 ["blocks"]  = t.Blocks.DeepClone() };
		if (t.Indicative)
			o["indicative"] = true;
		return o;
	}
	/// <summary>The saved template of a document: its blocks, styles, inputs and page settings.</summary>
	public static DocTemplate FromDocument(Entity doc, string id, string title, string? description)
	{
		string      lang   = doc.Str("lang") is { Length: > 0 } l ? l : "ro";
		JsonObject  page   = doc.Attrs["page"] as JsonObject ?? [];
		List <DocInput> ins =
			((doc.Attrs["inputDefs"] as JsonArray ?? [])).Select(DocInput.From).OfType <DocInput>().ToList();
		return new(id, title, description ?? "", lang, (JsonObject)page.DeepClone(), ins,
			doc.Attrs["blocks"] is JsonArray ba ? (JsonArray)ba.DeepClone() : [], Documents.IsoType(doc), false);
	}
	/// <summary>A template identity from a title: letters, digits and dashes, free among built-ins and project.</summary>
	public static string NewId(IModelView m, string title)
	{
		StringBuilder sb = new();
		// Example: "Ofertă nouă!" lowercases, folds ă to a and turns the space and "!" into
		// dashes, giving "oferta-noua-", trimmed to "oferta-noua"; if taken, "oferta-noua-2", then
		// "-3".
		foreach (char ch in title.ToLowerInvariant())
		{
			int k = Accented.IndexOf(ch);
			char c = k >= 0 ? Plain[k] : ch;
			sb.Append(char.IsAsciiLetterOrDigit(c) ? c : '-');
		}
		string core = Regex.Replace(sb.ToString(), @"-+", "-").Trim('-');
		// The cut to 40 characters can leave a trailing dash, so it is trimmed again; a title with
		// no letters or digits falls back to "template".
		if (core.Length > 40) core = core[..40].TrimEnd('-');
		if (core.Length == 0) core = "template";
		HashSet <string> taken = Taken(m);
		if (!taken.Contains(core)) return core;
		for (int n = 2;; n++) if (!taken.Contains($"{core}-{n}")) return $"{core}-{n}";
	}
	private static HashSet <string> Taken(IModelView m)
	{
		HashSet <string> ids = [];
		foreach (string b in DocumentTemplates.BuiltIn.Select(t => t.Id)) ids.Add(b);
		foreach (string p in Kept(m).Select(t => (string)t["id"] ?? "")) ids.Add(p);
		return ids;
	}
	private static void Store(ICommandContext ctx, IEnumerable <JsonObject> templates)
	{
		Entity  proj = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
		JsonObject attrs  = proj.CloneAttrs();
		// Each template is deep-cloned into the new array, so nodes still owned by the caller's
		// objects are not reparented; an empty list removes the attribute instead of storing an
		// empty array.
		JsonArray  arr    = new(templates.Select(t => (JsonNode)t.DeepClone()).ToArray());
		if (arr.Count > 0) attrs[Key] = arr;
		else attrs.Remove(Key);
		ctx.Replace(proj.With(null, attrs));
	}
	private static void Put(ICommandContext ctx, DocTemplate t)
	{
		JsonObject    o = Json(t);
		List <JsonObject> all = Kept(ctx.Model).ToList();
		// Upsert by id: an existing entry is replaced in place, keeping list order; a new one is
		// appended.
		int           i = all.FindIndex(x => (string)x["id"] == t.Id);
		if (i >= 0) all[i] = o;
		else all.Add(o);
		Store(ctx, all);
	}
	private static JsonObject RequireProject(IModelView m, string id) =>
		Kept(m).FirstOrDefault(t => (string)t["id"] == id)
		?? throw new CommandException(DocumentTemplates.Find(id) is not null
			                              ? "A built-in template is not changed: duplicate it into the project or the library first."
			                              : $"There is no template „{id}” in the project.");
	private static string Title(JsonNode n)
	{
		string? s = ((string?)n)?.Trim();
		return s is { Length: > 0 } ? s : throw new CommandException("A template needs a title.");
	}
	public static JsonObject Summary(DocTemplate t, string origin)
	{
		JsonObject o = t.Summary();
		o["origin"] = origin;
		return o;
	}
	public static void Register(IModuleRegistry r)
	{
		r.Query("document.templates", (q, _) =>
		{
			List <JsonNode> all = [..DocumentTemplates.BuiltIn.Select(t => (JsonNode)Summary(t, "builtin")), ..Project(q.Model).Select(t => (JsonNode)Summary(t, "project"))];
			return new JsonArray(all.ToArray());
		});
		r.Query("document.templateJson", (q, a) =>
		{
			if ((string?)a["templateId"] is string id)
				return Json(Find(q.Model, id) ?? throw new CommandException($"There is no template „{id}”."));
			// Without templateId a template is built from the document but not saved; the title
			// falls back to the document's name.
			Entity    made  = Documents.Require(q.Model, (string)a["id"]);
			string    tl    = ((string?)a["title"])?.Trim() is { Length: > 0 } x ? x : made.Name;
			return Json(FromDocument(made, (string?)a["newId"] is { Length: > 0 } n ? n : NewId(q.Model, tl), tl, (string?)a["description"]));
		});
		r.Command("document.saveTemplate", "Save as template", (ctx, a) =>
		{
			Entity    doc   = Documents.Require(ctx.Model, (string)a["id"]);
			string    title = Title(a["title"]);
			string?   given = (string?)a["templateId"];
			// A given id is used as is unless it names a built-in, which is refused; with none, a
			// fresh id comes from the title.
			string    id    = given is { Length: > 0 } ? DocumentTemplates.Find(given) is null ? given : throw new CommandException("A built-in template is not replaced: save under a new title.") : NewId(ctx.Model, title);
			string    ident = id;
			string    text  = title;
			string? dsc =
				(string?)a["description"] ??
				(string?)Kept(ctx.Model).FirstOrDefault(x => (string)x["id"] == ident)?["description"];
			DocTemplate t = FromDocument(doc, ident, text, dsc);
			// Style and blocks are validated before Put, so a template that fails leaves the
			// project unchanged.
			DocumentStyles.Check(t.Page);
			DocumentBlocks.Check(t.Blocks);
			Put(ctx, t);
			return new JsonObject { ["templateId"] = id };
		});
		r.Command("document.deleteTemplate", "Delete template", (ctx, a) =>
		{
			string id = (string)a["templateId"];
			RequireProject(ctx.Model, id);
			Store(ctx, Kept(ctx.Model).Where(t => (string)t["id"] != id));
			return null;
		});
		r.Command("document.renameTemplate", "Rename template", (ctx, a) =>
		{
			// The stored object is cloned and edited, then passed back through
			// DocumentTemplates.From so Put stores it in the shape Json writes.
			JsonObject t = (JsonObject)RequireProject(ctx.Model, (string)a["templateId"]).DeepClone();
			t["title"] = Title(a["title"]);
			if (a.ContainsKey("description"))
				t["description"] = ((string?)a["description"])?.Trim() ?? "";
			Put(ctx, DocumentTemplates.From(t));
			return null;
		});
		r.Command("document.importTemplate", "Import template", (ctx, a) =>
		{
			DocTemplate t   = DocumentTemplates.From(a["template"] as JsonObject ?? throw new CommandException("Which template?"));
			DocumentStyles.Check(t.Page);
			bool         stock    = DocumentTemplates.Find(t.Id) is not null;
			bool         held     = Kept(ctx.Model).Any(x => (string)x["id"] == t.Id);
			// Overwrite holds only for a JSON true on an id already in the project that is not a
			// built-in; a built-in id, or a held one without overwrite, gets a fresh id from the
			// title.
			bool         replace  = held && !stock && a["overwrite"] is JsonValue o && o.TryGetValue <bool>(out bool w) && w;
			if (stock || held && !replace) t = t with { Id = NewId(ctx.Model, t.Title) };
			if (a.ContainsKey("title")) t = t with { Title = Title(a["title"]) };
			Put(ctx, t);
			return new JsonObject { ["templateId"] = t.Id, ["replaced"] = replace };
		});
		r.Command("document.setStyle", "Document style", (ctx, a) =>
		{
			// A missing or empty style removes the page's style.
			JsonObject?  stl  = a["style"] as JsonObject is { Count: > 0 } o ? (JsonObject)o.DeepClone() : null;
			// Check reads page["style"], so the style is wrapped in a page object to be validated.
			if (stl is not null) DocumentStyles.Check(new() { ["style"] = stl.DeepClone() });
			static JsonObject PageWith(JsonObject? page, JsonObject? stl)
			{
				JsonObject p = page?.DeepClone() as JsonObject ?? [];
				if (stl is not null) p["style"] = stl.DeepClone();
				else p.Remove("style");
				return p;
			}
			if ((string?)a["templateId"] is string tplId)
			{
				// With templateId only a project template is restyled; otherwise the document's
				// own page is.
				JsonObject     t = (JsonObject)RequireProject(ctx.Model, tplId).DeepClone();
				t["page"] = PageWith(t["page"] as JsonObject, stl);
				Put(ctx, DocumentTemplates.From(t));
				return null;
			}
			Entity    e  = Documents.Require(ctx.Model, (string)a["id"]);
			JsonObject attrs = e.CloneAttrs();
			attrs["page"] = PageWith(attrs["page"] as JsonObject, stl);
			ctx.Replace(e.With(null, attrs));
			return null;
		});
		r.Query("document.style", (q, a) =>
			((string?)a["templateId"] is string tplId
				 ? (Find(q.Model, tplId) ?? throw new CommandException($"There is no template „{tplId}”.")).Page
				 : Documents.Require(q.Model, (string)a["id"]).Attrs["page"] as JsonObject)?["style"]?.DeepClone() as JsonObject ?? []);
	}
}
