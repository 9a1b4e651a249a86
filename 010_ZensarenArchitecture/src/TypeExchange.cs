using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>Wall and floor types to and from a file: as JSON, the whole type together with the
/// materials it uses; as CSV, one row per layer, which is what a CSV is for: sorting, filtering,
/// and a schedule that opens as a table.</summary>
public static class TypeExchange
{
	public const string Format = "zensaren-types";

	private static readonly (string Kind, string Class)[] Kinds =
	{
		("wall", "IfcWallType"),
		("floor", "IfcSlabType"),
	};

	private static readonly string[] Header =
		{ "Kind", "Type", "Mark", "Layer", "Material", "Thickness (mm)", "Core", "From (mm)", "To (mm)", "Note" };

	/// <summary>Material attributes that say when a material was made or brought in, not what it is.</summary>
	private static readonly string[] Volatile = { "added", "imported" };

	public static IEnumerable<(string Kind, Entity Type)> Types(IModelView m, IReadOnlyCollection<string>? kinds = null) =>
		Kinds.Where(k => kinds == null || kinds.Count == 0 || kinds.Contains(k.Kind))
			.SelectMany(k => m.OfClass(k.Class).OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
				.Select(t => (k.Kind, t)));

	public static JsonObject Json(IModelView m, IReadOnlyCollection<string>? kinds = null)
	{
		var types = new JsonArray();
		var materials = new List<string>();
		foreach (var (kind, t) in Types(m, kinds))
		{
			types.Add(TypeJson(m, kind, t));
			foreach (var l in LayerSets.LayersOf(m, t.Id))
			{
				materials.Add(l.Material);
				if (l.Parts != null) foreach (var p in l.Parts) materials.Add(p.Material);
			}
			foreach (var s in WallSweepTypes.Defs(t))
				if ((string?)s["material"] is { } m2) materials.Add(m2);
		}

		// A type carries only the id of each material in it — on its own a file could not
		// say what those ids are. A material is a small, stable thing (a definition and a
		// colour), so the ones these types use travel with it.
		var bundled = new JsonArray();
		// A material used by several layers or types is bundled once.
		foreach (var id in materials.Distinct())
		{
			var mat = m.Get(id);
			// Only materials travel; anything else an id here names stays behind.
			if (mat == null || !string.Equals(mat.Class, "IfcMaterial", StringComparison.Ordinal)) continue;

			var attrs = mat.CloneAttrs();
			// „added” and „imported” say when a material came to be here, so taking them across
			// would make a copy read newer than the original.
			foreach (var k in Volatile) attrs.Remove(k);
			bundled.Add(new JsonObject { ["name"] = mat.Name, ["attrs"] = attrs });
		}

		return LibraryFile.Write(Spec, new JsonObject
		{
			["types"] = types,
			["materials"] = bundled,
		}, LibraryFile.SourceOf(m));
	}

	/// <summary>The library file format these packages are written and read with.</summary>
	public static LibraryFile.Spec Spec => LibraryFile.Of(Format);

	private static JsonObject TypeJson(IModelView m, string kind, Entity t)
	{
		var layers = new JsonArray();
		foreach (var l in LayerSets.LayersOf(m, t.Id))
		{
			// The material by NAME. The id means nothing the day this file is bundled into
			// another library — and it would silently attach to whatever happens to share
			// its number there. A name survives the trip; the id is recovered on arrival.
			var mat = m.Get(l.Material);
			var o = new JsonObject
			{
				["material"] = mat?.Name ?? l.Material,
				["thickness"] = Math.Round(l.Thickness, 6),
			};
			if (l.Core) o["core"] = true;
			if (mat?.Str("color") is { } c) o["color"] = c;
			if (l.Name is { Length: > 0 } n) o["name"] = n;
			if (l.From is { } from) o["from"] = Math.Round(from, 6);
			if (l.To is { } to) o["to"] = Math.Round(to, 6);
			if (l.Priority is { } p) o["priority"] = p;
			if (l.Note is { Length: > 0 } note) o["note"] = note;
			if (l.Category is { Length: > 0 } cat) o["category"] = cat;
			if (l.ExtendDown == true) o["extendDown"] = true;
			if (l.ExtendUp == true) o["extendUp"] = true;
			// Its edges and outline are geometry of its own — without them a layer that
			// was cut to size arrives ignoring the cut.
			if (l.Graphics is { Count: > 0 } g) o["graphics"] = g.DeepClone();
			// Each part by its material's name, with its height, colour and name.
			if (l.Parts is { Count: > 0 } pp)
				o["parts"] = new JsonArray(pp.Select(p => (JsonNode)new JsonObject
				{
					["material"] = m.Get(p.Material)?.Name ?? p.Material,
					["height"] = Math.Round(p.Height, 6),
					["color"] = m.Get(p.Material)?.Str("color"),
					["name"] = p.Name,
				}).ToArray());
			layers.Add(o);
		}
		var type = new JsonObject { ["kind"] = kind, ["name"] = t.Name };
		if (t.Str("mark") is { Length: > 0 } mark) type["mark"] = mark;
		type["layers"] = layers;
		if (kind == "wall")
		{
			if (WallSweepTypes.Export(m, t) is { } sweeps) type["sweeps"] = sweeps;
		}
		// The params array belongs to the type's attributes. It is cloned because a node already
		// attached to a parent cannot be added to another.
		if (t.Attrs["params"] is JsonArray parts && parts.Count > 0) type["params"] = parts.DeepClone();

		return type;
	}

	/// <summary>The same package as a table: one row per layer, the type's own fields
	/// repeated down its rows. „Core” as yes or blank — exactly what the cell is read
	/// as on the way back in.</summary>
	public static string Csv(IModelView m, IReadOnlyCollection<string>? kinds = null)
	{
		var sb = new StringBuilder();
		sb.AppendLine(string.Join(',', Header.Select(Cell)));
		// Rows are built from the JSON package, so names, rounding and defaults match the JSON
		// export exactly.
		foreach (var t in (Json(m, kinds)["types"] as JsonArray ?? []).OfType<JsonObject>())
		{
			int i = 0;
			// The counter advances only for unnamed layers, so with the second of three layers
			// named, the others are written as "1" and "2". ReadCsv drops a purely numeric layer
			// name, so these numbers never come back as names.
			foreach (var l in (t["layers"] as JsonArray ?? []).OfType<JsonObject>())
				sb.AppendLine(string.Join(',',
					new[] { (string)t["kind"]!, (string)t["name"]!, (string?)t["mark"] ?? "",
						(string?)l["name"] ?? (++i).ToString(CultureInfo.InvariantCulture), (string)l["material"]!,
						Mm(l["thickness"]), l["core"] == null ? "" : "yes",
						Mm(l["from"]), Mm(l["to"]), ((string?)l["note"] ?? "").Replace("\r\n", " ").Replace('\n', ' ') }
						.Select(Cell)));
		}
		return sb.ToString();
	}

	/// <summary>
	/// Metres become millimetres rounded to three places, e.g. 0.2135 gives "213.5". A missing
	/// value gives an empty cell.
	/// </summary>
	private static string Mm(JsonNode? metres) =>
		Zensaren.Model.Json.Number(metres) is { } m ? Math.Round(m * 1000, 3).ToString(CultureInfo.InvariantCulture) : "";

	private static string Cell(string s) => CsvText.Field(s);

	/// <summary>A file as the types it holds: a bare array of types, the wrapped document, or a CSV.
	/// With <paramref name="rename"/>, the material names it maps are replaced inside each type before
	/// the type is read.</summary>
	public static List<FileType> Read(string text, IReadOnlyDictionary<string, string>? rename = null)
	{
		// A byte order mark and leading blank space are skipped before the first character decides
		// the shape. Anything not starting with { or [ is read as CSV.
		var trimmed = text.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
		if (trimmed.StartsWith('{') || trimmed.StartsWith('['))
		{
			var doc = Doc(trimmed);
			var wrapper = doc as JsonObject;
			// A bare array is the list of types itself. An object must hold the list under
			// "types", or the file is refused.
			var types = wrapper != null ? wrapper["types"] as JsonArray : doc as JsonArray;
			if (types == null) throw new CommandException("The JSON has no list of types.");

			return types.OfType<JsonObject>().Select(t =>
			{
				// A material is named inside the type, so a rename has to reach the type before it is read.
				if (rename != null && rename.Count > 0) t = (JsonObject)Renamed(t, rename, false)!;
				var name = ((string?)t["name"])?.Trim();
				if (string.IsNullOrEmpty(name)) throw new CommandException("Every type needs a name.");
				if (t["params"] is { } pp && pp is not JsonArray)
					throw new CommandException($"The parameters of „{name}” are not a list.");

				return new FileType(KindOf((string?)t["kind"]), name!,
					((string?)t["mark"])?.Trim() is { Length: > 0 } mk ? mk : null,
					LayerSets.Parse(t["layers"], $"The type „{name}”"),
					t["sweeps"] as JsonArray, t["params"] as JsonArray, t);
			}).ToList();
		}

		// A spreadsheet the person assembled. One row per layer, the type's own fields repeated
		// down its rows — the shape Csv() writes, so a type can travel as a file you edit.
		return ReadCsv(trimmed);
	}

	private static JsonNode? Doc(string json)
	{
		JsonNode? parsed;
		try { parsed = JsonNode.Parse(json); } catch (Exception e) { throw new CommandException("The file is not JSON a type list reads: " + e.Message); }

		// Only an object declaring this format is unwrapped through the library file. A bare
		// array, or an object without the format, is returned as parsed.
		if (parsed is JsonObject wrapper && (string?)(wrapper["format"] as JsonValue) == Format)
			return LibraryFile.Read(wrapper, Spec).Root;
		return parsed;
	}

	// ---- Importing, as the categories do ----------------------------------------------------------
	//
	// An existing type is updated (the default), skipped, or brought in beside it under a free name.
	// A material the file defines that differs from the model's is kept (the default), updated, or
	// brought in beside it under a free name, the file's types then naming that one.

	/// <summary>The rows of the merge: every type of the file, then every material it brings,
	/// each with whether the model has it and what differs.</summary>
	private static List<LibraryMerge.Row> Rows(IModelView m, string text)
	{
		var preview = Preview(m, text);
		var rows = new List<LibraryMerge.Row>();
		foreach (var t in (preview["types"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
		{
			var differs = (t["differs"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToList();
			// Not in the model gives New. In the model with something differing gives Name. In the
			// model with nothing differing gives Same.
			var match = (bool?)t["exists"] != true ? LibraryMerge.Match.New
				: differs is { Count: > 0 } ? LibraryMerge.Match.Name : LibraryMerge.Match.Same;
			rows.Add(new LibraryMerge.Row("type:" + (string?)t["name"], (string?)t["kind"] == "floor" ? "Floor type" : "Wall type",
				(string?)t["name"] ?? "", match, differs, null, "update"));
		}

		var materials = (preview["materials"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
			.ToDictionary(x => (string?)x["name"] ?? "",
				x => (x["differs"] as JsonArray)?.Select(d => (string?)d).OfType<string>().ToList(),
				StringComparer.OrdinalIgnoreCase);
		foreach (var (name, _) in ReadMaterials(text))
		{
			var differs = materials.GetValueOrDefault(name);
			// Preview lists only existing materials whose definition differs. So "Name" means a
			// real conflict, and "Same" means the model already has an identical one.
			var match = Materials.Find(m, name) == null ? LibraryMerge.Match.New
				: materials.ContainsKey(name) ? LibraryMerge.Match.Name : LibraryMerge.Match.Same;
			rows.Add(new LibraryMerge.Row("material:" + name, "Material", name, match, differs, null, "skip"));
		}
		return rows;
	}

	/// <summary>The whole file with the answers given for its conflicting rows.</summary>
	private static JsonObject ImportAll(ICommandContext ctx, string text, JsonObject? choices, string all)
	{
		var mats = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		var types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		// Only conflicting rows take an answer. Everything else imports with the defaults:
		// materials kept, types updated.
		foreach (var r in Rows(ctx.Model, text).Where(x => x.Conflict))
		{
			var answer = LibraryMerge.Decide(r, choices, all);
			// The keys are built as "material:" plus a name (9 characters) and "type:" plus a name
			// (5 characters), so these slices recover the bare name, e.g. "material:Brick" gives
			// "Brick".
			if (r.Key.StartsWith("material:", StringComparison.Ordinal)) mats[r.Key[9..]] = LibraryMerge.Word(answer, LibraryMerge.MaterialChoices);
			else types[r.Key[5..]] = answer;
		}
		return ResultJson(Import(ctx, text, mats, types));
	}

	/// <summary>What bringing the file in did — see <see cref="ResultJson"/>.</summary>
	public sealed record Result(int Created, int Updated, int Skipped, List<string> Renamed,
		LibraryMerge.MaterialTally Materials);

	private static JsonObject ResultJson(Result r) => new()
	{
		["created"] = r.Created,
		["updated"] = r.Updated,
		["skipped"] = r.Skipped,
		// Every name something arrived under — the types put beside the model's, and the materials.
		["renamed"] = new JsonArray(r.Renamed.Concat(r.Materials.Renamed).Select(n => (JsonNode)n).ToArray()),
		["materials"] = r.Materials.ToJson(),
		// Types made and materials made, together.
		["added"] = r.Created + r.Materials.Made,
		["kept"] = r.Materials.Kept,
	};

	/// <summary>The materials a file brings, as the library file writes them: by name, with their
	/// definition. The first of a name wins; a file without a material list brings none.</summary>
	public static List<(string Name, JsonObject Attrs)> ReadMaterials(string text)
	{
		var t = text.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
		// Materials come only with an object document. A CSV or a bare array of types brings none.
		if (!t.StartsWith('{') || Doc(t) is not JsonObject o || o["materials"] is not JsonArray list)
			return [];

		var result = new List<(string Name, JsonObject Attrs)>();
		foreach (var m in list.OfType<JsonObject>())
		{
			var name = ((string?)m["name"])?.Trim();
			if (name is not { Length: > 0 }) throw new CommandException("Every material of the file needs a name.");
			if (m["attrs"] is not JsonObject attrs) throw new CommandException($"The material „{name}” has no definition (attrs).");
			// Names are compared without regard to case, and the first definition of a name wins.
			if (!result.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
				result.Add((name, (JsonObject)attrs.DeepClone()));
		}
		return result;
	}

	/// <summary>A copy of the node in which every string under a key naming a material is replaced
	/// by what <paramref name="rename"/> maps it to.</summary>
	private static JsonNode? Renamed(JsonNode? n, IReadOnlyDictionary<string, string> rename, bool material) => n switch
	{
		JsonObject o => new JsonObject(o.Select(kv =>
			KeyValuePair.Create(kv.Key,
				Renamed(kv.Value, rename, material || kv.Key.Contains("material", StringComparison.OrdinalIgnoreCase))))),
		JsonArray a => new JsonArray(a.Select(v => Renamed(v, rename, material)).ToArray()),
		// A NAMED material is renamed wherever it appears, so no reference is left pointing at a
		// material that does not exist.
		JsonValue v when material && v.TryGetValue(out string? s) && rename.TryGetValue(s.Trim(), out var to) =>
			JsonValue.Create(to),
		_ => n?.DeepClone(),
	};

	/// <summary>One type of a file, exactly as it is — kind, name, the type's own mark, the buildup,
	/// its sweeps and parameters, and the <see cref="Source"/> object it was read from, kept whole.</summary>
	public sealed record FileType(string Kind, string Name, string? Mark, IReadOnlyList<LayerSpec> Layers,
		JsonArray? Sweeps, JsonArray? Params, JsonObject Source);

	private static string KindOf(string? kind)
	{
		// A missing or blank kind reads as a wall. Any spelling not listed stops the read.
		var k = (kind ?? "wall").Trim().ToLowerInvariant();
		return k switch
		{
			"wall" or "walls" or "perete" or "" => "wall",
			"slab" or "floor" or "slabs" or "placa" or "placă" or "floors" => "floor",
			_ => throw new CommandException($"„{k}” is not a kind of type Zensaren brings in: wall or floor."),
		};
	}

	private static List<FileType> ReadCsv(string text)
	{
		// Rows whose cells are all blank are dropped. Fewer than two rows left means a header with
		// no layers.
		var rows = CsvText.Read(text).Where(r => r.Any(c => c.Trim().Length > 0)).ToList();
		if (rows.Count < 2) throw new CommandException("The CSV has no layers under its header.");

		// The columns are found by NAME, so a sorted or extended table still reads.
		var head = rows[0].Select(h => h.Trim().ToLowerInvariant()).ToList();
		// A header matches a name exactly or as the name followed by a space, so "Thickness (mm)"
		// is found by "thickness". The first matching column is used.
		int col(params string[] names) => head.FindIndex(h => names.Any(n => h == n || h.StartsWith(n + " ")));
		int iKind = col("kind"), iName = col("type", "name"), iMark = col("mark"), iLayerName = col("layer"),
			iMat = col("material"), iThk = col("thickness"), iCore = col("core"),
			iFrom = col("from"), iTo = col("to"), iNote = col("note");
		if (iName < 0 || iMat < 0 || iThk < 0) throw new CommandException("The CSV needs at least the columns Type, Material and Thickness (mm).");

		// A type's layers are consecutive rows; keep their order. A type's own mark is read off
		// its first row.
		var order = new List<(string kind, string name)>();
		var found = new Dictionary<(string kind, string name), (string? mark, List<JsonObject> layers)>();
		foreach (var raw in rows.Skip(1))
		{
			string cel(int i) => i >= 0 && i < raw.Count ? raw[i].Trim() : "";
			var name = cel(iName);
			if (name.Length == 0) continue;

			// An empty kind cell reads as a wall. Kind is part of the key, so a wall type and a
			// floor type may share a name.
			var key = (KindOf(cel(iKind)), name);
			if (!found.TryGetValue(key, out var entry))
			{
				var mk = cel(iMark);
				// The mark comes only from a type's first row. Marks on its later rows are
				// ignored.
				entry = (mk is { Length: > 0 } ? mk : null, new List<JsonObject>());
				found[key] = entry;
				order.Add(key);
			}

			var o = new JsonObject { ["material"] = cel(iMat), ["thickness"] = Metres(cel(iThk), name) };
			if (cel(iCore).ToLowerInvariant() is "1" or "x" or "yes" or "y" or "true" or "da" or "si" or "sì" or "tak" or "sim" or "core")
				o["core"] = true;
			// A layer name that parses as an integer is the ordinal Csv() writes for an unnamed
			// layer, so it is dropped rather than becoming a name.
			if (iLayerName >= 0 && cel(iLayerName) is { Length: > 0 } ln && !int.TryParse(ln, out _))
				o["name"] = ln;
			if (cel(iFrom).Length > 0) o["from"] = Metres(cel(iFrom), name);
			if (cel(iTo).Length > 0) o["to"] = Metres(cel(iTo), name);
			if (cel(iNote).Length > 0) o["note"] = cel(iNote);
			entry.layers.Add(o);
		}

		return order.Select(k =>
		{
			// The type as the file's own shape carries it: kind, name, layers and, if any, the mark.
			var source = new JsonObject
			{
				["kind"] = k.kind,
				["name"] = k.name,
				["layers"] = new JsonArray([.. found[k].layers.Select(x => (JsonNode?)x.DeepClone())]),
			};
			if (found[k].mark is { } mt) source["mark"] = mt;
			return new FileType(k.kind, k.name, found[k].mark,
				LayerSets.Parse(
					new JsonArray([.. found[k].layers.Select(l => (JsonNode?)l.DeepClone())]),
					"The type „" + k.name + "”"), null, null, source);
		}).ToList();
	}

	/// <summary>
	/// Millimetres become metres, e.g. "213" gives 0.213.
	/// </summary>
	private static double Metres(string mm, string type) =>
		// Millimetres in the file: a wall thickness in metres is a column of noughts nobody
		// reads, and 0.213 where 213 was meant is the kind of mistake a schedule is for.
		Numbers.Parse(mm) is { } v ? v / 1000 : throw new CommandException($"„{mm}” is not a thickness in millimetres (type „{type}”).");

	/// <summary>A file against this model: every type it holds, and for one that already
	/// exists here, which parts of it differ; and every material it brings that the model
	/// already has under its name with another definition, with what differs.</summary>
	public static JsonObject Preview(IModelView m, string text)
	{
		var file = Read(text);
		var types = new JsonArray();
		foreach (var f in file)
		{
			var cls = f.Kind == "floor" ? "IfcSlabType" : "IfcWallType";
			var existing = m.OfClass(cls).FirstOrDefault(x => string.Equals(x.Name, f.Name, StringComparison.OrdinalIgnoreCase));
			var row = new JsonObject
			{
				["kind"] = f.Kind,
				["name"] = f.Name,
				["exists"] = existing != null,
			};

			if (existing != null)
			{
				// The model's type in the very shape the file is written in, against the file's own;
				// the buildup always, the rest only where the file says something about it.
				var current = TypeJson(m, f.Kind, existing);
				var differs = new JsonArray();
				foreach (var key in new[] { "layers", "mark", "sweeps", "params" })
				{
					// The buildup is always compared. The mark, sweeps and params are compared
					// only when the file carries them, so a CSV type, which has neither sweeps nor
					// params, never differs on those.
					if (key != "layers" && !f.Source.ContainsKey(key)) continue;
					if (!JsonNode.DeepEquals(Comparable(current[key]), Comparable(f.Source[key])))
						differs.Add(LibraryMerge.Label(key));
				}
				if (differs.Count > 0) row["differs"] = differs;
			}

			types.Add(row);
		}

		// A material of the file for which the model has none is no conflict (it would be added),
		// so only an existing one is compared against what it would become.
		var materialsRows = new JsonArray();
		foreach (var (name, def) in ReadMaterials(text))
		{
			var existing = Materials.Find(m, name);
			if (existing == null) continue;

			var differs = LibraryMerge.Differs(existing.Attrs, def, Volatile);
			if (differs is { Count: > 0 }) materialsRows.Add(new JsonObject
			{
				["name"] = name,
				["differs"] = new JsonArray(differs.Select(x => (JsonNode?)x).ToArray()),
			});
		}
		return new JsonObject
		{
			["types"] = types,
			["materials"] = materialsRows,
		};
	}

	/// A node as it is compared: without colours and null members, and with numbers rounded
	/// to six places.
	private static JsonNode? Comparable(JsonNode? n) => n switch
	{
		JsonObject o => new JsonObject(o.Where(kv => kv.Key != "color" && kv.Value != null)
			.Select(kv => KeyValuePair.Create(kv.Key, Comparable(kv.Value))).ToArray()),
		JsonArray a => new JsonArray(a.Select(Comparable).ToArray()),
		JsonValue v when v.GetValueKind() == JsonValueKind.Number && Zensaren.Model.Json.Number(v) is { } d => JsonValue.Create(Math.Round(d, 6)),
		_ => n?.DeepClone(),
	};

	/// <summary>The types of a file into the model as they are written in it: a buildup REPLACES
	/// what the type was, and a colliding material keeps the model's definition.</summary>
	public static (int created, int updated) Import(ICommandContext ctx, string text)
	{
		// With no choices, every differing material is kept and every existing type is updated.
		var result = Import(ctx, text, null, null);
		return (result.Created, result.Updated);
	}

	/// <summary>With each decision of the dialog: which way a colliding material resolves, and
	/// whether an existing type is taken as the file has it ("update") or left alone ("skip")
	/// or brought in beside it under a free name ("both").</summary>
	public static Result Import(
		ICommandContext ctx, string text,
		IReadOnlyDictionary<string, string>? materialChoices, IReadOnlyDictionary<string, string>? typeChoices)
	{
		// The whole file is read and checked before any material is added, so a malformed type
		// stops the import while the model is still untouched.
		var file = Read(text);
		if (file.Count == 0) throw new CommandException("The file has no types.");

		// Materials first: the types refer to them by name, and a name that already exists here
		// with another definition is resolved as chosen before any type is read against it.
		var materials = new LibraryMerge.MaterialTally();
		var resolved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		foreach (var (name, def) in ReadMaterials(text))
		{
			// The file's "added" and "imported" are dropped before any use, so a new material is
			// written without them and the comparison ignores them.
			foreach (var k in Volatile) def.Remove(k);
			// An identical one is kept with nothing said; a different one is kept, replaced, or
			// written alongside under a free name, as chosen.
			var existing = Materials.Find(ctx.Model, name);
			if (existing == null) { ctx.Add(new Entity(ctx.NewId(), "IfcMaterial", name, def)); materials.Made++; }
			else if (LibraryMerge.Differs(existing.Attrs, def, Volatile).Count != 0)
			{
				// Without a choice, a differing material keeps the model's definition.
				var choice = materialChoices?.GetValueOrDefault(name) ?? "keep";
				switch (choice)
				{
					case "update":
						foreach (var k in Volatile)
						{
							// An updated material keeps its own "added" and "imported" values. The
							// file's values were stripped above, and taking them would date the
							// material to the file.
							var keep = existing.Attrs[k];
							if (keep != null) def[k] = keep.DeepClone();
						}
						ctx.Replace(existing.With(attrs: def)); materials.Updated++;
						break;

					case "both":
						var second = LibraryMerge.FreeName(ctx.Model, "IfcMaterial", name);
						ctx.Add(new Entity(ctx.NewId(), "IfcMaterial", second, def));
						resolved[name] = second; materials.Made++; materials.Renamed.Add(second);
						break;

					default: materials.Kept++; break;
				}
			}
		}

		// A second Read FOR THE IMPORT, over the resolved material names.
		var actual = Read(text, resolved);

		int created = 0, updated = 0, kept = 0;
		var renamed = new List<string>();
		foreach (var f in actual)
			{
				var cls = f.Kind == "floor" ? "IfcSlabType" : "IfcWallType";
				var existing = ctx.Model.OfClass(cls).FirstOrDefault(x => string.Equals(x.Name, f.Name, StringComparison.OrdinalIgnoreCase));
				// Only a type that already exists takes a decision. It defaults to "update". A new
				// type has no decision and is created.
				var decision = existing != null ? typeChoices?.GetValueOrDefault(f.Name) ?? "update" : null;
				if (decision == "skip") { kept++; continue; }

				var name = f.Name;
				if (decision == "both")
				{
					name = LibraryMerge.FreeName(ctx.Model, cls, f.Name);
					// Clearing existing makes a "both" type be created under the free name. Its
					// sweeps are also imported and parsed as for a new type, not against the
					// model's one.
					renamed.Add(name); existing = null;
				}

				var file_params = f.Params is { } p ? Params.ParseList(p, cls) : null;
				// Only a wall type carries sweeps: the file's are brought in as definitions first,
				// then read against the type they go to.
				var imported_sweeps = f.Kind == "wall" && f.Sweeps is { } s ? WallSweepTypes.Import(ctx, s, existing) : null;
				var sweeps = f.Kind == "wall" && f.Sweeps != null ? WallSweepTypes.Parse(ctx, existing, imported_sweeps) : null;

				if (existing == null)
				{
					var created_type = f.Kind == "floor"
						// A floor has no sweeps.
						? Slabs.CreateType(ctx, name, f.Layers)
						: WallTypes.Create(ctx, name, f.Layers, f.Mark, null, null, sweeps);
					// A floor type takes no mark when it is made, so it is set afterwards.
					if (f.Kind == "floor" && f.Mark is { } mk) SetAttr(ctx, created_type.Id, "mark", JsonValue.Create(mk));
					if (file_params is { Count: > 0 }) SetAttr(ctx, created_type.Id, "params", file_params);
					created++;
				}
				else
				{
					if (f.Kind == "floor") Slabs.UpdateType(ctx, existing, null, f.Layers);
					else WallTypes.Update(ctx, existing, null, f.Layers, sweeps: sweeps);
					// The mark follows the file; a type brought in without one keeps the one it has.
					if (f.Mark is { } m2) SetAttr(ctx, existing.Id, "mark", JsonValue.Create(m2));
					// The file's params with the type — so a type brought in WITH a parameter keeps
					// it, and a type arriving with an empty list says so rather than keeping what it had.
					if (file_params is not null) SetAttr(ctx, existing.Id, "params", file_params.Count > 0 ? file_params : null);
					updated++;
				}
			}

		return new Result(created, updated, kept, renamed, materials);
	}

	/// <summary>Write ONE attribute of an entity, and only when it changes — so asking for a state
	/// it already has changes nothing and spends nothing. A null value removes the attribute.</summary>
	private static void SetAttr(ICommandContext ctx, string id, string key, JsonNode? value)
	{
		var e = ctx.Model.Get(id);
		// Writing the value already there, or removing an absent attribute, changes nothing and
		// makes no replace.
		if (JsonNode.DeepEquals(e.Attrs[key], value)) return;
		var attrs = e.CloneAttrs();
		if (value == null) attrs.Remove(key); else attrs[key] = value;

		ctx.Replace(e.With(attrs: attrs));
	}

	public static void Register(IModuleRegistry r)
	{
		r.Query("exportTypes", (q, a) =>
		{
			// `kinds` restricts the package to some kinds of type, spelled as a file may spell them.
			var kinds = a["kinds"] is JsonArray arr ? arr.Select(k => (string?)k).OfType<string>().Select(KindOf).ToList() : null;
			// One of the two package shapes, named by the caller.
			var text = (string?)a["format"] == "csv" ? Csv(q.Model, kinds) : Json(q.Model, kinds).ToJsonString(new JsonSerializerOptions { WriteIndented = true });
			return new JsonObject { ["text"] = text };
		});

		r.Query("readTypes", (q, a) => Preview(q.Model, (string?)a["text"] ?? throw new CommandException("Nothing to read.")));

		r.Command("importTypes", "Import types", (ctx, a) =>
			ResultJson(Import(ctx, (string?)a["text"] ?? throw new CommandException("Nothing to bring in."),
				LibraryMerge.Choices(a["materials"], LibraryMerge.MaterialChoices),
				LibraryMerge.Choices(a["types"], LibraryMerge.TypeChoices))));

		// The whole of types importing, through the shared library format: the rows of a file and
		// the import with the answers given for them.
		r.Service<ILibraryFormat>(new LibraryFormat(Spec, (q, text) => Rows(q.Model, text), ImportAll));
		r.Service<IScheduleSource>(new TypeAssemblies());
	}
}
