using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// The project's rule pack: numbers the model can't take from the element
/// (rise, gluing gap, bolt transfer, minimum pitch) gathered into one place.
/// Zensaren's bundled numbers are one pack among them, used where the project
/// has chosen none, indicative like the models. Each section belongs to a
/// module; a pack that doesn't bring a section leaves that module its defaults.
/// </summary>
public static class RulePacks
{
	public const string Class = "ZensarenRulePack";
	public const string Key = "rulePack";
	public const string Builtin = "builtin:rules:ro";
	public const string BuiltinName = "Romania (indicative)";

	public const string FileFormat = "zensaren-rules";
	public const int FileVersion = 1;

	/// <summary>The pack's title block: what the pack is and where its numbers come from.
	/// Plain text, kept in the pack's attrs outside the sections.</summary>
	public static readonly string[] MetaKeys = ["country", "edition", "language", "sources"];

	/// <summary>The modules' sections.</summary>
	public static IEnumerable<IRuleSection> Sections(IServices s) => s.All<IRuleSection>();

	/// <summary>The project's pack, or Zensaren's builtin where there is none.</summary>
	public static string ActiveId(IModelView m)
	{
		var id = Spatial.Project(m)?.Str(Key);
		// A key that names a deleted entity, or an entity of another class, falls back to the
		// builtin rather than failing.
		return id is { Length: > 0 } && m.Get(id) is { Class: Class } ? id : Builtin;
	}

	/// <summary>
	/// The builtin is rebuilt from the section defaults on every call, as deep copies. A caller may
	/// change the result without touching the defaults. null means the id names no pack.
	/// </summary>
	private static JsonObject? Def(IModelView m, IServices s, string id) => id == Builtin
		? new JsonObject(Sections(s).Select(x => KeyValuePair.Create(x.Key, (JsonNode?)x.Default.DeepClone())))
		: m.Get(id) is { Class: Class } e ? e.Attrs["def"] as JsonObject : null;

	/// <summary>A section's numbers under the active pack, checked the way the
	/// section itself reads them; its builtin where the pack's slot doesn't pass.</summary>
	public static JsonObject Section(IModelView m, IServices s, string key)
	{
		var section = Sections(s).FirstOrDefault(x => x.Key == key)
			?? throw new CommandException($"No module of this edition reads the rules' „{key}”.");
		var node = Def(m, s, ActiveId(m))?[key];
		// A slot that fails the check, or is missing, yields the builtin default instead of an
		// error. Reading never throws for a broken pack.
		try { return section.Check(node); }
		catch (CommandException) { return section.Default; }
	}

	/// <summary>The active pack's own, unchecked numbers for a section.
	/// null → the pack has none here (or the builtin is active).</summary>
	public static JsonObject? RawSection(IModelView m, string key)
	{
		var id = ActiveId(m);
		// These numbers are unchecked, so a caller must validate them itself.
		return id != Builtin && m.Get(id) is { } e && e.Attrs["def"]?[key] is JsonObject v ? v : null;
	}

	/// <summary>A section as the active pack gives it, or null where there are no
	/// services or the edition has no section of that name.</summary>
	public static JsonObject? TrySection(IModelView m, IServices? s, string key)
	{
		if (s is null || !Sections(s).Any(x => x.Key == key)) return null;
		return Section(m, s, key);
	}

	/// <summary>A pack's sections from a body: the file's header, prose and meta keys
	/// are skipped, known sections are checked, unknown ones are kept as they are.</summary>
	private static JsonObject Parse(IServices s, JsonNode? n)
	{
		if (n is not JsonObject given)
			throw new CommandException("A rule pack is an object of sections (stairs, rebar, bolts, roofs).");
		var parsed = new JsonObject();
		foreach (var (key, value) in given)
		{
			// Header and meta keys can sit beside the sections in one file body. They are skipped
			// here so they are never stored as sections.
			if (key is "format" or "version" or "name" or "indicative" or "description" || MetaKeys.Contains(key)) continue;
			var section = Sections(s).FirstOrDefault(x => x.Key == key);
			// Sections unknown to this edition are kept verbatim, so a pack made with more modules
			// keeps them through a round trip.
			try { parsed[key] = section is null ? value?.DeepClone() : section.Check(value); }
			catch (CommandException ex) { throw new CommandException($"{section?.Label ?? key}: {ex.Message}"); }
		}
		return parsed;
	}

	// ---- the pack's own meta — title block, outside the sections ----------

	private const int MaxSources = 30, MaxSourceLength = 300;

	/// <summary>The pack's meta from a request/import body key by key, starting from
	/// <paramref name="had"/> (update keeps the fields it didn't speak of); "" clears one.
	/// A key given with the wrong shape is rejected.</summary>
	private static JsonObject Meta(JsonObject given, JsonObject? had = null)
	{
		var meta = had?.DeepClone() as JsonObject ?? new JsonObject();
		foreach (var key in MetaKeys)
		{
			if (!given.ContainsKey(key)) continue;
			var node = given[key];
			if (key == "sources")
			{
				// A cited list: null/[] clears it, else text lines (trimmed, empties out), bounded.
				if (node is null) { meta.Remove(key); continue; }
				// The length is checked before trimming. A line of 300 characters plus padding is
				// rejected even though its trimmed text would fit.
				if (node is not JsonArray arr || arr.Count > MaxSources
					|| arr.Any(x => x is not JsonValue v || !v.TryGetValue(out string? _) || ((string)x!).Length > MaxSourceLength))
					throw new CommandException($"The sources are a list of at most {MaxSources} lines of up to {MaxSourceLength} characters.");
				var lines = arr.Select(x => ((string)x!).Trim()).Where(x => x.Length > 0).ToList();
				if (lines.Count == 0) meta.Remove(key); else meta[key] = new JsonArray(lines.Select(x => (JsonNode?)x).ToArray());
				continue;
			}
			// A null value is treated like "", so it clears the field.
			var text = node is null ? "" : node is JsonValue v && v.TryGetValue(out string? s)
				? s.Trim()
				: throw new CommandException($"The pack's {key} is a text.");
			var max = key == "language" ? 10 : 120;
			if (text.Length > max) throw new CommandException($"The pack's {key} is at most {max} characters.");
			// Only the lowercase-language form, with an optional uppercase region, passes, for
			// example "en" or "en-GB". "EN" and "en-gb" fail.
			if (key == "language" && text.Length > 0 && !Regex.IsMatch(text, "^[a-z]{2}(-[A-Z]{2})?$"))
				throw new CommandException("The pack's language is a two-letter code (sv, ro, en).");
			if (text.Length == 0) meta.Remove(key); else meta[key] = text;
		}
		return meta;
	}

	/// <summary>Writes the pack's meta into <paramref name="target"/>, in place,
	/// replacing whatever meta it held.</summary>
	private static void PutMeta(JsonObject target, JsonObject? meta)
	{
		// Every meta key is removed first, so keys absent from the new meta do not linger.
		foreach (var k in MetaKeys) target.Remove(k);
		if (meta is not null) foreach (var (k, v) in meta) target[k] = v?.DeepClone();
	}

	/// <summary>The pack's meta as the reads need it — only what it says.</summary>
	private static JsonObject MetaOf(Entity e) => new(MetaKeys
		.Where(k => e.Attrs[k] is not null)
		.Select(k => KeyValuePair.Create(k, (JsonNode?)e.Attrs[k]!.DeepClone())));

	/// <summary>A name unused among the packs in the library (the builtin counts).</summary>
	private static string FreeName(IModelView m, string name, string? except = null)
	{
		var taken = m.OfClass(Class).Where(e => e.Id != except).Select(e => e.Name)
			.Append(BuiltinName).ToHashSet(StringComparer.OrdinalIgnoreCase);
		return Names.Free(taken.Contains, name);
	}

	private static Entity Require(IModelView m, string? id) =>
		m.Get(id ?? "") is { Class: Class } e ? e
			: id == Builtin ? throw new CommandException("Zensaren's rules stay as they are: duplicate them to change them.")
			: throw new CommandException("There is no such rule pack.");

	public static void Register(IModuleRegistry r)
	{
		r.Class(new(Class, "Rule pack", Array.Empty<FieldDescriptor>(), "#555555", "resource"));

		// rules.list (query) — the project's packs: the builtin first (always
		// there) and the project's own, by name, plus the sections there are.
		r.Query("rules.list", (q, _) =>
		{
			var m = q.Model;
			var active = ActiveId(m);
			JsonArray items = [new JsonObject { ["id"] = Builtin, ["name"] = BuiltinName, ["builtin"] = true, ["active"] = active == Builtin }];
			foreach (var e in m.OfClass(Class).OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
				items.Add(new JsonObject { ["id"] = e.Id, ["name"] = e.Name, ["builtin"] = false, ["active"] = active == e.Id, ["description"] = e.Str("description"),
					["meta"] = MetaOf(e) });
			return new JsonObject { ["items"] = items, ["active"] = active,
				["sections"] = new JsonArray(Sections(q.Services!).Select(x => (JsonNode)new JsonObject { ["key"] = x.Key, ["label"] = x.Label }).ToArray()) };
		});

		// rules.get (query) — one pack's numbers in full, the builtin's too,
		// each section checked like the section does, a broken or unfilled one
		// sitting on its builtin; with the pack's meta and the defaults.
		r.Query("rules.get", (q, args) =>
		{
			var id = (string?)args["id"] is { Length: > 0 } x ? x : ActiveId(q.Model);
			var def = Def(q.Model, q.Services!, id) ?? throw new CommandException("There is no such rule pack.");
			var result = new JsonObject { ["id"] = id, ["name"] = id == Builtin ? BuiltinName : q.Model.Get(id)?.Name, ["builtin"] = id == Builtin, ["indicative"] = true };
			result["meta"] = id == Builtin ? new JsonObject() : MetaOf(q.Model.Get(id)!);
			var sections = new JsonObject();
			foreach (var section in Sections(q.Services!))
			{
				try { sections[section.Key] = section.Check(def[section.Key]); }
				catch (CommandException) { sections[section.Key] = section.Default; }
			}
			result["sections"] = sections;
			result["defaults"] = new JsonObject(Sections(q.Services!).Select(x => KeyValuePair.Create(x.Key, (JsonNode?)x.Default.DeepClone())));
			return result;
		});

		// rules.create (command) — a new pack, named; either a copy of another
		// pack's numbers (duplicating is the path to changing Zensaren's) or from `def`.
		r.Command("rules.create", "New rule pack", (ctx, args) =>
		{
			JsonObject def; string? name;
			if ((string?)args["from"] is { Length: > 0 } fromId)
			{
				var from = Def(ctx.Model, ctx.Services!, fromId) ?? throw new CommandException("There is no such rule pack to copy.");
				def = (JsonObject)from.DeepClone();
				// The default name is "<source name> copy". FreeName then adds its own suffix if
				// that is taken too.
				name = (string?)args["name"] is { Length: > 0 } given ? given : (fromId == Builtin ? BuiltinName : ctx.Model.Get(fromId)!.Name) + " copy";
			}
			else
			{
				def = Parse(ctx.Services!, args["def"] ?? new JsonObject());
				name = (string?)args["name"] ?? "Rules";
			}
			var attrs = new JsonObject { ["def"] = def };
			if ((string?)args["description"] is { Length: > 0 } desc) attrs["description"] = desc;
			// The title block: copied from the source when a project pack is duplicated;
			// the body's own meta overrides either way.
			if ((string?)args["from"] is { Length: > 0 } f && f != Builtin && ctx.Model.Get(f) is { Class: Class } fromE) PutMeta(attrs, MetaOf(fromE));
			// The meta is read back from the attrs as they stand, so keys copied from the source
			// survive unless the body names them. An empty string, or a null source list, clears a
			// copied one. The throwaway Entity exists only to feed MetaOf.
			PutMeta(attrs, Meta(args, MetaOf(new Entity("", Class, "", attrs))));
			var pack = new Entity(ctx.NewId(), Class, FreeName(ctx.Model, name.Trim()), attrs);
			ctx.Add(pack);
			if (args["activate"] is JsonValue jv && jv.TryGetValue(out bool act) && act) SetActive(ctx, pack.Id);
			return new JsonObject { ["id"] = pack.Id, ["name"] = pack.Name };
		});

		// rules.update (command) — the pack's numbers edited: the whole
		// blob replaced where `def` is given, one section where `section` +
		// `values` (null clears it back to the builtin).
		r.Command("rules.update", "Edit rule pack", (ctx, args) =>
		{
			var pack = Require(ctx.Model, (string?)args["id"]);
			var attrs = pack.CloneAttrs();
			// A deep copy, so editing the def never reaches the pack's stored attrs before
			// Replace.
			var def = (attrs["def"] as JsonObject)?.DeepClone() as JsonObject ?? new JsonObject();
			// A whole `def` replaces everything. A `section` given in the same call is then
			// applied on top of it.
			if (args["def"] is JsonObject whole) def = Parse(ctx.Services!, whole);
			if ((string?)args["section"] is { Length: > 0 } sec)
			{
				var section = Sections(ctx.Services!).FirstOrDefault(x => x.Key == sec)
					?? throw new CommandException($"No module of this edition reads the rules' „{sec}”.");
				def[sec] = args["values"] is null ? null : section.Check(args["values"]);
				// Assigning null keeps the key with a null value, so it is removed. A pack without
				// the key reads the builtin default for that section.
				if (def[sec] is null) def.Remove(sec);
			}
			attrs["def"] = def;
			// The pack's own prose and its meta: given, they land; clearing the prose removes it.
			if (args.ContainsKey("description"))
			{
				if ((string?)args["description"] is { Length: > 0 } desc) attrs["description"] = desc; else attrs.Remove("description");
			}
			if (MetaKeys.Any(args.ContainsKey)) PutMeta(attrs, Meta(args, MetaOf(pack)));
			var name = (string?)args["name"];
			// A null name leaves the name as it is, while a blank one is rejected. The pack's own
			// id is left out, so keeping its current name is not counted as a clash.
			var finalName = name is null ? null : name.Trim() is { Length: > 0 } n ? FreeName(ctx.Model, n, pack.Id)
				: throw new CommandException("A rule pack needs a name.");
			ctx.Replace(pack.With(name: finalName, attrs: attrs));
			return null;
		});

		// rules.delete (command) — a project's pack goes (the active one hands
		// over to the builtin first); the builtin can't.
		r.Command("rules.delete", "Delete rule pack", (ctx, args) =>
		{
			var pack = Require(ctx.Model, (string?)args["id"]);
			// The project is moved off the pack before the pack is removed, so its key never
			// points at a missing entity. ActiveId would fall back anyway, but the stale key would
			// remain.
			if (ActiveId(ctx.Model) == pack.Id) SetActive(ctx, Builtin);
			ctx.Remove(pack.Id);
			return null;
		});

		// rules.setActive (command) — the project's pick; null = the builtin.
		r.Command("rules.setActive", "Project rules", (ctx, args) =>
		{
			var id = (string?)args["id"] is { Length: > 0 } x ? x : Builtin;
			if (id != Builtin) Require(ctx.Model, id);
			SetActive(ctx, id);
			return null;
		});

		// rules.export — a pack as the library file, .lapinrules: the pack's
		// name, the indicative mark, its prose and meta, then its sections.
		r.Query("rules.export", (q, args) =>
		{
			var id = (string?)args["id"] is { Length: > 0 } x ? x : ActiveId(q.Model);
			var def = Def(q.Model, q.Services!, id) ?? throw new CommandException("There is no such rule pack.");
			var name = id == Builtin ? BuiltinName : q.Model.Get(id)!.Name;
			var body = new JsonObject { ["name"] = name, ["indicative"] = true };
			if (id != Builtin && q.Model.Get(id)?.Str("description") is { Length: > 0 } desc) body["description"] = desc;
			if (id != Builtin) PutMeta(body, MetaOf(q.Model.Get(id)!));
			// The stored def passes through Parse again, so exported sections are checked and a
			// broken one fails the export. The sections are added after the header, so a section
			// key equal to a header key would overwrite it.
			foreach (var (key, value) in Parse(q.Services!, def)) body[key] = value?.DeepClone();
			return new JsonObject { ["text"] = LibraryFile.Write(Spec, body, LibraryFile.SourceOf(q.Model)).ToJsonString(new JsonSerializerOptions { WriteIndented = true }), ["file"] = $"{name}.lapinrules" };
		});

		// rules.import — a library file into the project: without `choices`/`all`
		// it is added (renamed where the name is taken), with them it is merged
		// the library's way. `activate` makes the result the project's pack.
		r.Command("rules.import", "Import rule pack", (ctx, args) =>
		{
			var choices = args["choices"] as JsonObject;
			var all = (string?)args["all"];
			var merge = choices is not null || all is not null;
			var result = Import(ctx, (string?)args["text"] ?? "", choices, all, merge);
			if (args["activate"] is JsonValue jv && jv.TryGetValue(out bool act) && act && (string?)result["id"] is { } id) SetActive(ctx, id);
			return result;
		});

		// The library's row seam: preview rows and the merge apply.
		r.Service<ILibraryFormat>(new LibraryFormat(Spec,
			(q, text) => [Row(q.Model, q.Services!, Read(text))],
			(ctx, text, choices, all) => Import(ctx, text, choices, all, true)));

		// rules.check (query) — every module's rule checks against the active pack;
		// a check that fails outright is left out.
		r.Query("rules.check", (q, _) =>
		{
			var findings = new List<RuleFinding>();
			// A check that throws CommandException is dropped silently, so the list is partial
			// rather than failing. Other exceptions still propagate.
			foreach (var c in q.Services!.All<IRuleCheck>()) try { findings.AddRange(c.Check(q)); } catch (CommandException) { }
			return new JsonObject { ["pack"] = ActiveId(q.Model) == Builtin ? BuiltinName : q.Model.Get(ActiveId(q.Model))!.Name,
				["findings"] = new JsonArray(findings.Select(f => (JsonNode)new JsonObject { ["module"] = f.Module, ["element"] = f.ElementId, ["severity"] = f.Severity, ["message"] = f.Message }).ToArray()) };
		});
	}

	// ---- the library file ---------------------------------------------------

	public static LibraryFile.Spec Spec => LibraryFile.Of(FileFormat);

	private static JsonObject Read(string text) => LibraryFile.Read(text, Spec).Root;

	private static string NameIn(JsonObject file) => ((string?)file["name"])?.Trim() is { Length: > 0 } n ? n : "Rules";

	/// <summary>One pack's library row: matched by name against the project's packs,
	/// the same where its sections, prose and meta all agree.</summary>
	private static LibraryMerge.Row Row(IModelView m, IServices s, JsonObject file)
	{
		var name = NameIn(file);
		var existing = m.OfClass(Class).FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
		// A match needs the sections, the description and the meta to agree. Parse and Meta here
		// also run the section checks, so a broken file throws before any row is shown.
		var kind = existing is null ? LibraryMerge.Match.New
			: JsonNode.DeepEquals(existing.Attrs["def"], Parse(s, file))
				&& existing.Str("description") == (string?)file["description"]
				&& JsonNode.DeepEquals(MetaOf(existing), Meta(file))
				? LibraryMerge.Match.Same : LibraryMerge.Match.Id;
		// A row is only ever New, Same or Id here, so the Name branch never fires and the
		// extra list stays null.
		return new(name, Key, name, kind, kind == LibraryMerge.Match.Name ? new[] { "rules" } : null, null, null);
	}

	/// <summary>Applies an import: plain add, or the merge's decision (same, skip,
	/// update, or added under a free name). The file is read and its sections
	/// checked before the model is touched.</summary>
	private static JsonObject Import(ICommandContext ctx, string text, JsonObject? choices, string? all, bool merge)
	{
		var file = Read(text);
		var row = Row(ctx.Model, ctx.Services!, file);
		var collided = ctx.Model.OfClass(Class).FirstOrDefault(e => string.Equals(e.Name, row.Name, StringComparison.OrdinalIgnoreCase));
		var tally = new LibraryMerge.Tally();
		// A plain add falls to "both" whenever the name is taken or equals the builtin's, and
		// "both" lands in the default branch, which adds under a free name. So a plain import
		// never overwrites a pack.
		var action = !merge ? (collided is null && row.Name != BuiltinName ? "add" : "both")
			: LibraryMerge.Decide(row, choices, all, null);
		string id; JsonObject attrs;
		switch (action)
		{
			case "same":
				tally.Kept++;
				// "same" and "skip" leave the model untouched. The collided pack's id is still
				// returned so that `activate` can pick it. When a row is Same or Conflict, a pack
				// with that name exists, so collided is set here.
				id = collided!.Id;
				break;
			case "skip":
				tally.Skipped++;
				id = collided!.Id;
				break;
			case "update":
				attrs = collided!.CloneAttrs();
				attrs["def"] = Parse(ctx.Services!, file);
				if ((string?)file["description"] is { Length: > 0 } d) attrs["description"] = d; else attrs.Remove("description");
				PutMeta(attrs, Meta(file));
				ctx.Replace(collided!.With(attrs: attrs));
				tally.Updated++;
				id = collided!.Id;
				break;
			default:
				// This is the same taken set as FreeName builds, with the builtin's name counted,
				// so an imported pack can never be named like Zensaren's. For example, a file named
				// "Romania (indicative)" is added under a free name and reported in Renamed.
				var taken = ctx.Model.OfClass(Class).Select(e => e.Name).Append(BuiltinName).ToHashSet(StringComparer.OrdinalIgnoreCase);
				var name = !taken.Contains(row.Name) ? row.Name : LibraryMerge.FreeName(taken.Contains, row.Name);
				var added = new Entity(ctx.NewId(), Class, name, new JsonObject { ["def"] = Parse(ctx.Services!, file) });
				if ((string?)file["description"] is { Length: > 0 } d2) added.Attrs["description"] = d2;
				PutMeta(added.Attrs, Meta(file));
				ctx.Add(added);
				tally.Added++;
				if (name != row.Name) tally.Renamed.Add(name);
				id = added.Id;
				break;
		}
		var outcome = tally.ToJson();
		outcome["id"] = id;
		outcome["name"] = ctx.Model.Get(id)!.Name;
		return outcome;
	}

	private static void SetActive(ICommandContext ctx, string id)
	{
		var project = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
		var attrs = project.CloneAttrs();
		if (id == Builtin) attrs.Remove(Key); else attrs[Key] = id;
		ctx.Replace(project.With(attrs: attrs));
	}

	// ---- the reads the seams take numbers with --------------------------------

	/// <summary>A number from <paramref name="given"/>, checked to lie between
	/// <paramref name="min"/> and <paramref name="max"/>; where it is absent, the
	/// <paramref name="fallback"/>'s number as it stands, else <paramref name="min"/>.</summary>
	public static double Num(JsonObject given, JsonObject fallback, string key, double min, double max, string label)
	{
		// An absent key is taken from the fallback without the range check. A missing fallback
		// value gives min.
		if (given[key] is not { } n) return Json.Number(fallback[key]) ?? min;
		var v = Json.Number(n) ?? throw new CommandException($"{label} is a number.");
		// NaN and infinities are rejected along with values out of range. The range includes both
		// ends.
		return double.IsFinite(v) && v >= min && v <= max ? v : throw new CommandException($"{label} is between {min} and {max}.");
	}
}

/// <summary>One finding of a module's rule check: the module, the element it is about, its severity and what it says.</summary>
public sealed record RuleFinding(string Module, string ElementId, string Severity, string Message);
