using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Mep;

/// <summary>
/// MEP draughting symbols: the built-in sets and the project's own.
///
/// A drawing stamps symbols by key. The set they come from is the project's choice
/// (`set` in the project's attributes) or the built-in one. A set draws some keys itself
/// and falls back on its `base` for the rest. Sets are exported and imported as symbol
/// library files.
/// </summary>
public static class MepSymbols
{
	/// <summary>Where a project keeps its sets: the project attribute of this name.</summary>
	public const string Key = "mepSymbols";

	/// <summary>The built-in set a project uses unless it chooses another.</summary>
	public const string Default = "iso";

	/// <summary>The key a symbols file keeps an MEP symbol set under.</summary>
	public const string FileKey = "mepSymbolSet";

	/// <summary>The key of the drop stamp (a rise going down).</summary>
	public const string Drop = "drop";

	/// <summary>The built-in sets, the default one first.</summary>
	public static readonly IReadOnlyList<MepSymbolSet> Builtin = LoadBuiltin();

	private static List<MepSymbolSet> LoadBuiltin()
	{
		var assembly = typeof(MepSymbols).Assembly;
		var sets = new List<MepSymbolSet>();
		string[] names = assembly.GetManifestResourceNames()
			.Where(n => n.StartsWith("Zensaren.Mep.SymbolSets.", StringComparison.Ordinal))
			.Order(StringComparer.Ordinal).ToArray();
		foreach (string name in names)
		{
			using var stream = assembly.GetManifestResourceStream(name);
			// true marks these as built-in sets.
			MepSymbolSet? set = MepSymbolSet.From(JsonNode.Parse(stream!), true);
			if (set is not null) sets.Add(set);
		}
		// The default set comes first, then the rest by id. Resources that don't parse into a set
		// are dropped.
		return sets.OrderBy(s => s.Id == Default ? 0 : 1).ThenBy(s => s.Id, StringComparer.Ordinal).ToList();
	}

	/// <summary>Every key: one per role, then the drop.</summary>
	public static IEnumerable<string> Keys => Roles.All.Select(r => r.Id).Append(Drop);

	/// <summary>True when `key` is one of them.</summary>
	public static bool IsKey(string key) => key == Drop || Roles.Get(key) is not null;

	/// <summary>The name a surface gives a key.</summary>
	public static string Label(string key) => key switch
	{
		Drop   => "Drop (going down)",
		"rise" => "Rise (going up)",
		_      => Roles.Get(key)?.Label ?? key,
	};

	/// <summary>The key a stamp goes under: a role's own, or the drop for a rise going down.</summary>
	public static string KeyOf(Role role, bool down = false) => role.IsRise && down ? Drop : role.Id;

	private static JsonObject? Settings(IModelView m)
		=> Spatial.Project(m)?.Attrs[Key] as JsonObject;

	/// <summary>The project's own sets, in order — empty when it keeps none.</summary>
	public static IReadOnlyList<MepSymbolSet> ProjectSets(IModelView m)
		=> [.. (Settings(m)?["sets"] as JsonArray ?? []).Select(n => MepSymbolSet.From(n, false)).OfType<MepSymbolSet>()];

	/// <summary>Every set: the built-ins first, then the project's own.</summary>
	public static IEnumerable<MepSymbolSet> All(IModelView m)
		=> Builtin.Concat(ProjectSets(m));

	/// <summary>The set with this id, built-in or project's own.</summary>
	public static MepSymbolSet? Find(IModelView m, string? id)
		=> id is null ? null
		: Builtin.FirstOrDefault(s => s.Id == id) ?? ProjectSets(m).FirstOrDefault(s => s.Id == id);

	/// <summary>The set the model shows and edits — its own choice, or the built-in one.</summary>
	public static string Chosen(IModelView m)
	{
		string? id = (string?)Settings(m)?["set"];
		// A chosen id that no longer resolves falls back on the default.
		return id is not null && Find(m, id) is not null ? id : Default;
	}

	/// <summary>The set and the sets it falls back on, the set first and a built-in one last. Each appears once.</summary>
	public static List<MepSymbolSet> Chain(IModelView m, string setId)
	{
		var chain = new List<MepSymbolSet>();
		// The loop stops when a set repeats, so a cycle of bases ends instead of looping. A set
		// with no base falls back on the default, and the default itself on nothing.
		for (MepSymbolSet? s = Find(m, setId); s is not null && chain.All(x => x.Id != s.Id);
			 s = Find(m, s.Base ?? (s.Id == Default ? null : Default)))
			chain.Add(s);
		// Every chain ends in the default set, even when the loop stopped early on a cycle or a
		// missing base, so a key always has somewhere to fall back.
		if (chain.All(s => s.Id != Default)) chain.Add(Find(m, Default)!);
		return chain;
	}

	/// <summary>The stamp a key has in the model's chosen set.</summary>
	public static MepSymbolChoice For(IModelView m, string key)
		=> For(m, key, Chosen(m));

	/// <summary>The stamp a key has in the set asked for — its own draw, else the one it falls back on.</summary>
	public static MepSymbolChoice For(IModelView m, string key, string? setId)
	{
		// A null setId still builds a chain: Find returns null, so the chain is just the default
		// built-in set.
		foreach (MepSymbolSet set in Chain(m, setId!))
		{
			if (!set.Symbols.TryGetValue(key, out MepSymbolEntry? entry)) continue;
			// A linked symbol that no longer exists falls back on the next set in the chain.
			if (entry.SymbolId is { } linked)
			{
				SymbolDef? def = Symbols.DefOf(m, linked);
				// A linked symbol that was deleted is skipped, so the next set in the chain
				// decides.
				if (def is null) continue;
				return new MepSymbolChoice(key, entry, def, set.Id);
			}
			return new MepSymbolChoice(key, entry, entry.Def, set.Id);
		}
		// No set in the chain draws the key: it gets a coded stamp named after the role's symbol,
		// and a drop is stamped as a rise.
		string name = key is Drop ? "rise" : Roles.Get(key)?.Symbol ?? key;
		return new MepSymbolChoice(key, new MepSymbolEntry(name, true, null), null, Default);
	}

	// -- setting things -----------------------------------------------------------------

	/// <summary>Change the project's settings in one edit.</summary>
	private static void Write(ICommandContext ctx, Action<JsonObject> change)
	{
		Entity project = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
		JsonObject attrs = project.CloneAttrs();
		// The settings are cloned before `change` runs, so the model's attributes are never edited
		// in place.
		var settings = attrs[Key] as JsonObject is { } old ? (JsonObject)old.DeepClone() : new JsonObject();
		change(settings);
		// An empty list of sets is dropped, and so are empty settings, so an unused project keeps
		// no trace of this attribute.
		if (settings["sets"] is JsonArray { Count: 0 }) settings.Remove("sets");
		if (settings.Count > 0) attrs[Key] = settings; else attrs.Remove(Key);
		ctx.Replace(project.With(attrs: attrs));
	}

	private static void WriteSets(JsonObject settings, IEnumerable<MepSymbolSet> sets)
		=> settings["sets"] = new JsonArray(sets.Select(s => s.ToJson()).ToArray());

	private static string FreeName(IModelView m, string name, string? except = null)
		=> Names.Free(n => ProjectSets(m).Any(s => s.Id != except && s.Name.Equals(n, StringComparison.OrdinalIgnoreCase)),
			name.Trim() is { Length: > 0 } n ? n : "MEP symbols");

	private static string NewId(IModelView m)
	{
		// Counts up from set1 and takes the first id that is free among both built-in and project
		// sets.
		for (int n = 1;; n++) if (Find(m, $"set{n}") is null) return $"set{n}";
	}

	/// <summary>Create a set. `from` copies another — its own draws and choices — else it starts out without draws of its own (`base` aside).</summary>
	public static MepSymbolSet Create(ICommandContext ctx, string? name, string? baseId, string? from, string? standard, bool use)
	{
		MepSymbolSet? source = Find(((IEdit)ctx).Model, from)
			?? (from is null ? null : throw new CommandException("There is no such symbol set to copy."));
		// Without an explicit base, a copy of a built-in set falls back on that set (or on its own
		// base), while a copy of a project set shares its base. The default is the last resort.
		string b = baseId ?? (source is { Builtin: true } ? source.Base ?? source.Id : source?.Base) ?? Default;
		if (Find(((IEdit)ctx).Model, b) is null) throw new CommandException("There is no such symbol set to start from.");
		string id = NewId(((IEdit)ctx).Model);
		string cn = FreeName(((IEdit)ctx).Model, name!);
		string? st = standard ?? source?.Standard;
		// From a built-in source only the entries without a coded draw are copied; the coded ones
		// still reach the copy through its base.
		var made = new MepSymbolSet(id, cn, st, b, source is not null
			? new Dictionary<string, MepSymbolEntry>(source.Symbols.Where(x => !source.Builtin || x.Value.Coded is null), StringComparer.Ordinal)
			: new Dictionary<string, MepSymbolEntry>(StringComparer.Ordinal));
		Write(ctx, s =>
		{
			WriteSets(s, ProjectSets(((IEdit)ctx).Model).Append(made));
			if (use) s["set"] = made.Id;
		});
		return made;
	}

	/// <summary>The project's own set by id (built-ins cannot change in place).</summary>
	private static MepSymbolSet Own(IModelView m, string id)
		=> ProjectSets(m).FirstOrDefault(s => s.Id == id)
		   ?? throw new CommandException(Builtin.Any(s => s.Id == id)
			   ? "A built-in set stays as it is: make a set of your own from it."
			   : "There is no such symbol set.");

	private static void Replace(ICommandContext ctx, MepSymbolSet set)
		=> Write(ctx, s => WriteSets(s, ProjectSets(((IEdit)ctx).Model).Select(x => x.Id == set.Id ? set : x)));

	/// <summary>Draw a stamp under its key in a set of the project's own. `symbolId` null to draw none.</summary>
	public static string SetRoleSymbol(ICommandContext ctx, string? setId, string key, string? symbolId)
	{
		if (!IsKey(key)) throw new CommandException("„" + key + "” is not an MEP role.");
		if (symbolId is not null && Symbols.DefOf(((IEdit)ctx).Model, symbolId) is null)
			throw new CommandException("There is no such symbol.");

		string target = setId ?? Chosen(((IEdit)ctx).Model);
		// Only an unnamed target triggers the copy. An explicit built-in id reaches Own below and
		// fails there.
		if (setId is null && Find(((IEdit)ctx).Model, target) is { Builtin: true } builtin)
		{
			// Drawing on a built-in set makes a set of the project's own first.
			target = Create(ctx, builtin.Pending ? builtin.Name : "Project symbols",
					builtin.Pending ? null : builtin.Id, builtin.Pending ? builtin.Id : null,
					builtin.Pending ? builtin.Standard : null, true).Id;
		}

		// The set is read again after a possible Create, so it holds that set's entries.
		MepSymbolSet set = Own(((IEdit)ctx).Model, target);
		var symbols = new Dictionary<string, MepSymbolEntry>(set.Symbols, StringComparer.Ordinal);
		if (symbolId is null) symbols.Remove(key);
		else symbols[key] = new MepSymbolEntry(null, true, symbolId);
		Replace(ctx, set with { Symbols = symbols });
		return set.Id;
	}

	// -- import and export as library files ----------------------------------------------

	/// <summary>A set of its own as an .lapinsymbols file: the set's data and every drawn symbol it uses (never the built-in ones).</summary>
	public static JsonObject Export(IModelView m, string id)
	{
		MepSymbolSet set = Own(m, id);
		// Only linked symbols that still exist are exported; coded draws and dangling links are
		// left out.
		var used = set.Symbols.Where(x => x.Value.SymbolId is { } linked && Symbols.DefOf(m, linked) is not null).ToList();
		if (used.Count == 0) throw new CommandException("The set draws no symbol of its own yet: give a role a drawn symbol first.");
		JsonObject file = Symbols.Export(m, used.Select(x => x.Value.SymbolId!).Distinct(), set.Name);
		var roles = new JsonObject();
		foreach ((string key, MepSymbolEntry entry) in used.OrderBy(x => x.Key, StringComparer.Ordinal))
			roles[key] = new JsonObject { ["symbol"] = Symbols.NameOf(m, entry.SymbolId!) };
		var spec = new JsonObject { ["name"] = set.Name };
		if (set.Standard is { Length: > 0 }) spec["standard"] = set.Standard;
		// A base is written only when it is built-in, because a project set's id would mean
		// nothing in another project.
		if (set.Base is not null && Builtin.Any(b => b.Id == set.Base)) spec["base"] = set.Base;
		spec["symbols"] = roles;
		file[FileKey] = spec;
		return file;
	}

	/// <summary>An .lapinsymbols file, read: its set's name, draws and role choices.</summary>
	public static (string Name, string? Standard, string? Base, Dictionary<string, string> Roles) ReadSet(string text)
	{
		LibraryFile.Doc file = LibraryFile.Read(text, Symbols.Spec);
		var spec = file.Root[FileKey] as JsonObject ?? throw new CommandException(
			"This symbols file holds no MEP symbol set: import it in Manage → Symbols….");
		var roles = new Dictionary<string, string>(StringComparer.Ordinal);
		foreach ((string key, JsonNode? node) in spec["symbols"] as JsonObject ?? [])
			if (IsKey(key) && (string?)node?["symbol"] is { Length: > 0 } name) roles[key] = name;
		string? named = (string?)spec["name"];
		return (named is { Length: > 0 } ? named : "MEP symbols", (string?)spec["standard"], (string?)spec["base"], roles);
	}

	/// <summary>Bring a symbols file in as a set: its draws (by name and preview), then the set with the role choices that stand.</summary>
	public static JsonObject Import(ICommandContext ctx, string text, JsonObject? choices, string? all, bool use)
	{
		(string name, string? standard, string? baseId, Dictionary<string, string> chosen) = ReadSet(text);
		List<(string Name, SymbolDef Def)> read = Symbols.Read(text);
		// Every row is decided with the same choices and `all` that Symbols.Import gets, so this
		// list lines up with the ids it returns.
		List<string> decided = read.Select(s => LibraryMerge.Decide(Symbols.Rows(((IEdit)ctx).Model, [s], "")[0], choices, all)).ToList();
		JsonObject result = Symbols.Import(ctx, text, choices, all, null);
		var names = ((result["ids"] as JsonArray) ?? []).Select(x => (string?)x).ToList();
		var wanted = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		// read and decided run one for one. Symbols.Import only returns ids for rows that were not
		// skipped, so j counts those rows alone. For example, decisions of keep, skip, keep take
		// ids 0 and 1.
		for (int i = 0, j = 0; i < read.Count; i++)
			if (decided[i] == "skip")
			{
				// A skipped row uses the model's symbol of the same name, ignoring case, so a role
				// can still point at it.
				if (((IModelView)((IEdit)ctx).Model).OfClass("ZensarenSymbol").FirstOrDefault(e => e.Name.Equals(read[i].Name, StringComparison.OrdinalIgnoreCase)) is { } same) wanted.TryAdd(read[i].Name, same.Id);
			}
			else
			{
				if (j < names.Count && names[j] is { } id) wanted.TryAdd(read[i].Name, id);
				j++;
			}
		// Only a built-in base from the file is kept; a project set's id would name nothing here,
		// so the default is used instead.
		MepSymbolSet set = Create(ctx, name,
			baseId is not null && Builtin.Any(b => b.Id == baseId) ? baseId : Default, null, standard, use);
		var symbols = new Dictionary<string, MepSymbolEntry>(StringComparer.Ordinal);
		foreach ((string key, string stamp) in chosen)
			if (wanted.TryGetValue(stamp, out string? symbol)) symbols[key] = new MepSymbolEntry(null, true, symbol);
		Replace(ctx, set with { Symbols = symbols });
		result["id"] = set.Id;
		result["name"] = set.Name;
		result["roles"] = symbols.Count;
		return result;
	}

	private static JsonObject SetJson(IModelView m, MepSymbolSet s)
		=> new()
		{
			["id"] = s.Id,
			["name"] = s.Name,
			["standard"] = s.Standard,
			["base"] = s.Base,
			["builtin"] = s.Builtin,
			["pending"] = s.Pending,
			["description"] = s.Description,
			["needs"] = s.Needs is { } needs ? new JsonArray(needs.Select(x => (JsonNode)x).ToArray()) : null,
			["own"] = s.Symbols.Count(x => x.Value.Coded is null),
		};

	// -- the boundary ---------------------------------------------------------------------

	/// <summary>The boundary commands of the MEP symbol sets.</summary>
	public static void Register(IModuleRegistry r)
	{
		r.Query("symbolSets", (q, a) =>
		{
			IModelView m = q.Model;
			string chosen = Chosen(m);
			string shown = (string?)a["setId"] is { } id && Find(m, id) is not null ? id : chosen;
			// Previews are on unless the request gives an explicit false.
			bool previews = a["previews"] is not JsonValue p || !p.TryGetValue<bool>(out bool pv) || pv;
			var roles = new JsonArray();
			foreach (string key in Keys)
			{
				MepSymbolChoice choice = For(m, key, shown);
				var role = new JsonObject
				{
					["key"] = key,
					["label"] = Label(key),
					["from"] = choice.SetId,
					["paper"] = choice.Paper,
					["symbolId"] = choice.Entry.SymbolId,
					["symbolName"] = choice.Entry.SymbolId is { } drawn ? Symbols.NameOf(m, drawn) : null,
					["own"] = choice.SetId == shown && choice.Entry.Coded is null,
					["services"] = key is Drop ? new JsonArray("*")
						: new JsonArray(Roles.Require(key).Ports.Select(port => port.Service).Distinct().Select(x => (JsonNode)x!).ToArray()),
				};
				if (previews) role["glyph"] = MepGlyphs.ToJson(MepGlyphs.Of(m, key, shown, 100));
				roles.Add(role);
			}
			return new JsonObject
			{
				["set"] = chosen,
				["shown"] = shown,
				["sets"] = new JsonArray(All(m).Select(s => SetJson(m, s)).ToArray()),
				["keys"] = roles,
			};
		});

		r.Command("setSymbolSet", "MEP symbol set", (ctx, a) =>
		{
			string? id = (string?)a["id"] is { Length: > 0 } s ? s : null;
			if (id is not null && Find(((IModelView)ctx.Model), id) is null) throw new CommandException("There is no such symbol set.");
			// A pending built-in set draws nothing yet, so it cannot be chosen directly.
			if (id is not null && Find(((IModelView)ctx.Model), id) is { Builtin: true, Pending: true } still)
				throw new CommandException("„" + still.Name + "” has no symbols yet: make a set of your own from it and draw its symbols.");
			Write(ctx, s =>
			{
				// Choosing the default is stored as no choice, so that settings can empty out.
				if (id is null or Default) s.Remove("set"); else s["set"] = id;
			});
			return null;
		});

		r.Command("createSymbolSet", "New MEP symbol set", (ctx, a) =>
		{
			string? from = (string?)a["from"] is { Length: > 0 } s ? s : null;
			string? name = (string?)a["name"] is { Length: > 0 } n ? n
				: from is not null && Find(((IModelView)ctx.Model), from) is { } o ? o.Pending ? o.Name : o.Name + " copy"
				: "MEP symbols";
			// A missing or non-boolean `use` counts as true.
			bool use = a["use"] is not JsonValue v || !v.TryGetValue<bool>(out bool u) || u;
			MepSymbolSet made = Create(ctx, name, (string?)a["base"] is { Length: > 0 } b ? b : null,
				from, (string?)a["standard"], use);
			return new JsonObject { ["id"] = made.Id, ["name"] = made.Name };
		});

		r.Command("updateSymbolSet", "Change MEP symbol set", (ctx, a) =>
		{
			MepSymbolSet set = Own(((IModelView)ctx.Model), (string?)a["id"] ?? "");
			if ((string?)a["name"] is { } n)
				set = set with { Name = FreeName(((IModelView)ctx.Model), n.Trim() is { Length: > 0 } t ? t
					: throw new CommandException("A symbol set needs a name."), set.Id) };
			if (a.ContainsKey("standard"))
				set = set with { Standard = (string?)a["standard"] is { Length: > 0 } s ? s.Trim() : null };
			if ((string?)a["base"] is { Length: > 0 } b)
			{
				// Checking b's chain for this set rejects a base that would bring the fallback
				// back round to it.
				if (Find(((IModelView)ctx.Model), b) is null
					|| b == set.Id || Chain(((IModelView)ctx.Model), b).Any(x => x.Id == set.Id))
					throw new CommandException("A set falls back on another set, never on itself.");
				set = set with { Base = b };
			}
			Replace(ctx, set);
			return null;
		});

		r.Command("deleteSymbolSet", "Delete MEP symbol set", (ctx, a) =>
		{
			MepSymbolSet set = Own(((IModelView)ctx.Model), (string?)a["id"] ?? "");
			IModelView m = ((IEdit)ctx).Model;
			Write(ctx, s =>
			{
				// Sets that fall back on this one fall back on what it fell back on instead,
				// and a choice that pointed at it is the model's again to make.
				WriteSets(s, ProjectSets(m).Where(x => x.Id != set.Id)
					.Select(x => x.Base == set.Id ? x with { Base = set.Base ?? Default } : x));
				// When the deleted set was chosen, the choice is removed, so the model falls back
				// on the default.
				if ((string?)s["set"] == set.Id) s.Remove("set");
			});
			return null;
		});

		r.Command("setRoleSymbol", "MEP role symbol", (ctx, a) =>
		{
			string role = (string?)a["role"] ?? throw new CommandException("Which role?");
			string setId = SetRoleSymbol(ctx, (string?)a["setId"] is { Length: > 0 } s ? s : null,
				role, (string?)a["symbolId"] is { Length: > 0 } d ? d : null);
			return new JsonObject { ["setId"] = setId };
		});

		r.Query("exportSymbolSet", (q, a) =>
		{
			JsonObject file = Export(q.Model, (string?)a["id"] ?? "");
			string name = (string?)file[FileKey]?["name"] ?? "MEP symbols";
			// Characters other than letters, digits, space, hyphen and underscore become
			// underscores in the suggested file name.
			string suggested = string.Concat(name.Select(ch => char.IsLetterOrDigit(ch) || ch is ' ' or '-' or '_' ? ch : '_'))
				.Trim() + ".lapinsymbols";
			return new JsonObject { ["text"] = LibraryFile.Text(file), ["file"] = suggested };
		});

		r.Query("readSymbolSet", (q, a) =>
		{
			string text = (string?)a["text"] ?? "";
			(string name, string? standard, string? baseId, Dictionary<string, string> chosen) = ReadSet(text);
			List<(string Name, SymbolDef Def)> drawn = Symbols.Read(text);
			return new JsonObject
			{
				["name"] = name,
				["standard"] = standard,
				["base"] = baseId,
				["roles"] = new JsonArray(chosen.Select(x => (JsonNode)new JsonObject
				{
					["role"] = x.Key,
					["label"] = Label(x.Key),
					["symbol"] = x.Value,
				}).ToArray()),
				["preview"] = LibraryMerge.Preview(Symbols.Rows(q.Model, drawn, "")),
			};
		});

		r.Command("importSymbolSet", "Import MEP symbol set", (ctx, a) =>
		{
			bool use = a["use"] is not JsonValue v || !v.TryGetValue<bool>(out bool u) || u;
			return Import(ctx, (string?)a["text"] ?? "", a["choices"] as JsonObject, (string?)a["all"], use);
		});
	}
}
