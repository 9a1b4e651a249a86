using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.CompilerServices;
using Zensaren.Model;

namespace Zensaren.Platform;

/// Field aliases: one name that stands for a set of real fields over a project. Reading
/// walks the sources in order and takes the first that has a value. The list lives on the
/// project element as model data. "tag" and the built-in fields cannot be aliased.
public static class FieldAliases
{
	public const string Key = "fieldAliases";

	/// The ".lapinaliases" library format (LibraryFile).
	public const string FileFormat = "zensaren-field-aliases";

	/// The library format's spec, shared by reading, writing and registration.
	public static LibraryFile.Spec Spec => LibraryFile.Of(FileFormat);

	/// An alias stands for at most this many fields (Check).
	public const int MaxSources = 16;

	/// The aliases being resolved on this thread: an alias met again while it resolves
	/// is not taken as an alias, which unwinds a mutual chain.
	[ThreadStatic]
	private static HashSet<string>? _busy;

	/// A named group of fields: reading walks the sources in order and takes the
	/// first that has a value; each source is a field's name.
	public sealed record Alias(string Name, IReadOnlyList<string> Sources, string? Description = null);

	/// The project's aliases, in their on-model order (empty when none). A
	/// malformed entry is dropped.
	public static List<Alias> All(IModelView m)
            => [..((Spatial.Project(m)?.Attrs[Key] as JsonArray ?? [])
                    .OfType<JsonObject>().Select(Read).OfType<Alias>())];

    /// <summary>
    /// Keyed weakly by the stored array itself: writing the list stores a new array, so a stale
    /// table is never returned after a change, and old tables go when their array does.
    /// </summary>
    private static readonly ConditionalWeakTable<JsonArray, Dictionary<string, Alias>> Tables = [];

    /// <summary>
    /// One shared empty table, so a project without aliases never adds an entry to the cache.
    /// </summary>
    private static readonly Dictionary<string, Alias> None = [];

	/// The project's aliases as a table by squashed name, cached per stored array.
	private static Dictionary<string, Alias> Table(IModelView m)
	{
		var raw = Spatial.Project(m)?.Attrs[Key] as JsonArray;
		// An empty array takes the shared table rather than caching one per array.
		return raw is null || raw.Count == 0 ? None :
				Tables.GetValue(raw, list =>
				{
					var table = new Dictionary<string, Alias>(StringComparer.Ordinal);
					foreach (var a in list.OfType<JsonObject>().Select(Read).OfType<Alias>())
						table.TryAdd(TagText.Squash(a.Name), a);
					return table;
				});
	}

	/// The alias of a key, or null when it is not one (or it is being resolved — see TryResolve).
	public static Alias? Find(IModelView m, string key)
            => Table(m).TryGetValue(TagText.Squash(key), out var a) && _busy?.Contains(TagText.Squash(key)) != true ? a : null;

	/// Reads an alias: the first of its sources whose value has. False when the key is
	/// not an alias; true when it is, with the default value when no source has one.
	public static bool TryResolve<T>(IModelView m, string key, Func<string, T> read, Func<T, bool> has, out T value)
	{
		value = default!;
		var a = Find(m, key);
		if (a is null) return false;
		var squashed = TagText.Squash(a.Name);
		// The set is per thread and created lazily, so concurrent resolutions on other threads
		// never hide each other's aliases.
		_busy ??= [];
		// The alias is marked busy before reading its sources, so a source naming this alias
		// (directly or through another alias) is read as a plain field by Find instead of
		// recursing without end.
		_busy.Add(squashed);
		try
		{
			// The busy mark is removed in finally, so a throwing read or has leaves no alias
			// hidden for later reads on this thread.
			foreach (var s in a.Sources)
				if (read(s) is var v && has(v)) { value = v; return true; }
			// True even when no source has a value: the key is an alias, and value stays default.
			return true;
		}
		finally { _busy.Remove(squashed); }
	}

	private static Alias? Read(JsonObject o)
	{
		var name = ((string?)o["name"])?.Trim() ?? "";
		if (name.Length == 0) return null;
		// Sources that are blank after trimming are dropped; an entry left with no source is not
		// an alias.
		Func<string, bool> b = s => s.Length > 0;
		var sources = ((o["sources"] as JsonArray ?? []))
				.Select(x => ((string?)x)?.Trim()).OfType<string>().Where(b).ToList();
		return sources.Count == 0 ? null : new Alias(name, sources,
				((string?)o["description"])?.Trim() is { Length: > 0 } d ? d : null);
	}

	/// One alias as its JSON object (.lapinaliases file and documents).
	public static JsonObject Json(Alias a)
	{
		var o = new JsonObject
		{
			["name"] = a.Name,
			["sources"] = new JsonArray([.. a.Sources.Select(s => (JsonNode?)s)]),
		};
		if (a.Description is not null) o["description"] = a.Description;
		return o;
	}

	/// One checked alias record: a name without a dot, brace, bar or equals sign,
	/// that is no built-in field and no scope; one to MaxSources sources, each a
	/// field's name of at most 200 characters; an optional description.
	public static Alias Check(JsonObject a)
	{
		var name = ((string?)a["name"])?.Trim() ?? "";
		if (name.Length is 0 or > 80)
			throw new CommandException("An alias needs a name (at most 80 characters).");
		if (name.IndexOfAny(['.', '{', '}', '|', '=']) >= 0)
			throw new CommandException($"„{name}”: an alias's name has no dot, brace, bar or equals sign (a dot starts a set or a scope).");
		if (TagText.Squash(name).Length == 0)
			throw new CommandException($"„{name}”: an alias's name needs a letter or a digit.");
		// "tag" is compared together with the built-in fields, by squashed name, so spelling or
		// case variants are refused too.
		if (TagText.Builtin.Concat(["tag"]).Any(b => TagText.Squash(b) == TagText.Squash(name)))
			throw new CommandException($"„{name}” is a field every element has: an alias takes another name.");
		if (ParamScopes.IsScope(name))
			throw new CommandException($"„{name}” names a scope (its storey, its type…): an alias takes another name.");
		var raw = a["sources"] as JsonArray ?? [];
		// Duplicate sources are dropped ignoring case, keeping the first; the count limit is
		// checked after this, so "A", "a" counts as one.
		var sources = raw.Select(x => ((string?)x)?.Trim()).OfType<string>().Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		if (sources.Count == 0) throw new CommandException($"„{name}”: an alias stands for at least one field.");
		if (sources.Count > MaxSources) throw new CommandException($"„{name}”: an alias stands for at most {MaxSources} fields.");
		if (sources.Any(s => s.Length > 200 || s.Contains('{') || s.Contains('}')))
			throw new CommandException($"„{name}”: a source is a field's name (Set.Property), at most 200 characters.");
		return new Alias(name, sources, ((string?)a["description"])?.Trim() is { Length: > 0 } d ? d : null);
	}

	/// Writes the list onto the project element: its attributes with the list
	/// replaced, or the entry removed when the list is empty. Two aliases with the
	/// same squashed name are refused.
	private static void Write(ICommandContext ctx, List<Alias> aliases)
	{
		var p = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
		if (aliases.GroupBy(a => TagText.Squash(a.Name)).FirstOrDefault(g => g.Count() > 1) is { } dup)
			throw new CommandException("Two aliases are named „" + dup.First().Name + "”.");
		var attrs = p.CloneAttrs();
		// An empty list removes the key rather than storing an empty array.
		if (aliases.Count is 0) attrs.Remove(Key);
		else attrs[Key] = new JsonArray([.. aliases.Select(Json)]);
		ctx.Replace(p.With(null, attrs, null));
	}

	/// The checked aliases a file declares — the ".lapinaliases" library format
	/// (LibraryFile) or a bare array, given as JSON or as its text — with the same
	/// checks as typing the command.
	private static List<Alias> FromFile(JsonNode? given)
	{
		// A string is parsed as the file's text; a JSON array or object is used as given.
		if (given is JsonValue v && v.TryGetValue<string>(out var text))
		{
			try { given = JsonNode.Parse(text); }
			catch (JsonException) { throw new CommandException("That is not an aliases file (.lapinaliases)."); }
		}
		// A bare array skips the library wrapper; anything else must pass LibraryFile.Read for
		// this format.
		if (given is JsonArray flat) return [.. flat.OfType<JsonObject>().Select(Check)];
		var lib = LibraryFile.Read(given, Spec);
		var list = lib.Root["aliases"] as JsonArray ?? [];
		return [.. list.OfType<JsonObject>().Select(Check)];
	}

	/// The given aliases as a ".lapinaliases" library document (LibraryFile).
	public static JsonObject File(IEnumerable<Alias> aliases, string? source = null)
            => LibraryFile.Write(Spec, new JsonObject
					{
						["aliases"] = new JsonArray([.. aliases.Select(Json)]),
					},
					source);

    /// The import preview's rows: each incoming alias, new or meeting a stored one
    /// of the same name (identical, or a conflict to update or skip).
    private static List<LibraryMerge.Row> Rows(IModelView m, IEnumerable<Alias> given)
    {
        var all = All(m);
        return [.. given.Select(x =>
        {
            var hit = all.FirstOrDefault(y => TagText.Squash(y.Name) == TagText.Squash(x.Name));
            return hit is null
                    ? new LibraryMerge.Row(x.Name, "alias", x.Name, LibraryMerge.Match.New, null, null, null)
                    : new LibraryMerge.Row(x.Name, "alias", x.Name,
                            (JsonNode.DeepEquals(Json(hit), Json(x)) ? LibraryMerge.Match.Same : LibraryMerge.Match.Id), ["sources"], ["update", "skip"], null);
		})];
	}

	/// The import: the stored list with the given aliases added (a name meeting a
	/// stored alias replaces it when updated). Returns the tally.
	private static JsonObject Import(ICommandContext ctx, List<Alias> given, JsonObject? choices, string? all)
	{
		var res = All(ctx.Model);
		var tally = new LibraryMerge.Tally();
		// Rows is built from the same list, in the same order, so each alias is paired with its
		// own row.
		foreach (var (x, h) in given.Zip(Rows(ctx.Model, given)))
		{
			// Looked up in res, not the stored list, so an alias added earlier in this import is
			// found by a later one of the same name; i is -1 only when nothing matches, and
			// "update" is offered only for rows that met a stored alias.
			var i = res.FindIndex(y => TagText.Squash(y.Name) == TagText.Squash(x.Name));
			switch (LibraryMerge.Decide(h, choices, all, null))
			{
				case "add": res.Add(x); tally.Added++; break;
				case "update": res[i] = x; tally.Updated++; break;
				case "skip": tally.Skipped++; break;
				default: tally.Kept++; break;
			}
		}
		// Write refuses two aliases with the same squashed name, so an import where two new
		// aliases squash alike and are both added fails as a whole.
		Write(ctx, res);
		return tally.ToJson();
	}

	/// The aliases' queries and commands, and the library format.
	public static void Register(IModuleRegistry r)
	{
		r.Query("fields.aliases", new QueryHandler((q, _) => new JsonObject
		{
			["aliases"] = new JsonArray([.. All(q.Model).Select(Json)]),
		}));

		r.Command("fields.setAlias", "Field alias", new CommandHandler((ctx, a) =>
		{
			var alias = Check(new JsonObject
			{
				["name"] = (string?)a["name"],
				["sources"] = (a["sources"] as JsonArray)?.DeepClone(),
				["description"] = (string?)a["description"],
			});
			var list = All(ctx.Model);
			// With "rename" the stored alias of the old name is replaced in place, keeping its
			// position; without it the new name is looked up, so setting an existing alias updates
			// it.
			var old = ((string?)a["rename"])?.Trim() is { Length: > 0 } rename ? rename : alias.Name;
			var i = list.FindIndex(x => TagText.Squash(x.Name) == TagText.Squash(old));
			// Renaming a missing alias is refused; setting a missing alias without a rename adds
			// it at the end.
			if (i < 0 && old != alias.Name)
				throw new CommandException("There is no alias „" + old + "”.");
			if (i >= 0) list[i] = alias;
			else list.Add(alias);
			Write(ctx, list);
			return new JsonObject { ["name"] = alias.Name };
		}));

		r.Command("fields.removeAlias", "Remove field alias", new CommandHandler((ctx, a) =>
		{
			var list = All(ctx.Model);
			var name = (string?)a["name"] ?? "";
			if (list.RemoveAll(x => TagText.Squash(x.Name) == TagText.Squash(name)) == 0)
				throw new CommandException("There is no alias „" + name + "”.");
			Write(ctx, list);
			return null;
		}));

		r.Command("fields.setAliases", "Field aliases", new CommandHandler((ctx, a) =>
		{
			var given = a["aliases"] as JsonArray ?? throw new CommandException("Which aliases?");
			Write(ctx, [.. given.OfType<JsonObject>().Select(Check)]);
			return null;
		}));

		r.Query("fields.exportAliases", new QueryHandler((q, _) =>
		{
			var file = File(All(q.Model), LibraryFile.SourceOf(q.Model));
			return new JsonObject
			{
				["text"] = file.ToJsonString(new JsonSerializerOptions { WriteIndented = true }),
				["file"] = "aliases.lapinaliases",
				["aliases"] = file["aliases"]!.DeepClone(),
			};
		}));

		r.Command("fields.importAliases", "Import field aliases", new CommandHandler((ctx, a) =>
		{
			var given = a["text"] is JsonValue
					? FromFile(a["text"])
					: FromFile(a["aliases"] as JsonArray ?? throw new CommandException("Which aliases?"));
			// "keep" only sets the default choice to skip; an explicit "all" wins over it.
			var keep = a["keep"] is JsonValue k && k.TryGetValue<bool>(out var b) && b;
			return Import(ctx, given, a["choices"] as JsonObject, (string?)a["all"] ?? (keep ? "skip" : null));
		}));

		r.Service<ILibraryFormat>(new LibraryFormat(Spec,
				(q, text) => Rows(q.Model, FromFile(JsonValue.Create(text))),
				(ctx, text, choices, all) => Import(ctx, FromFile(JsonValue.Create(text)), choices, all)));
	}
}
