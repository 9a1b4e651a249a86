using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Material rows: a material per row, found by name or id, its data in the other columns:
/// a set.property (<c>Pset_MaterialThermal.ThermalConductivity (W/(m·K))</c>), a known name with a
/// unit (<c>λ (W/(m·K))</c>, <c>Density (kg/m³)</c>) or any other heading, which is the material's
/// own parameter. A material the project does not have is made only where the row says Create;
/// an id with another name renames it.</summary>
public static class MaterialTable
{
	public const string Id = "core.materials";
	public const string Skip = "Skip";
	public const string Create = "Create";

	public static readonly TableTarget Target = new(
		Id, "Material data", "core",
		[new("material", "Material", "text", false,
			["Material name", "Name", "Nume", "Denumire", "Material", "Materialul", "Werkstoff", "Matériau", "Materiale", "Materiał", "Materiais", "Nombre"],
			null, "The material's name, as the project has it (case and spaces aside)."),
		 new("id", "Material id", "text", false,
			["Id", "GlobalId", "Global Id", "Guid", "IfcGUID", "Material id"], null,
			"The material's id, as Export data… writes it: found even when its name changed (the Material column then renames it)."),
		 new("description", "Description", "text", false,
			["Descriere", "Beschreibung", "Specification", "Specificație"]),
		 new("category", "Category", "text", false, ["Categorie", "Kategorie", "Catégorie", "Categoría", "Categoria"]),
		 new("ifMissing", "Rows with no such material", "choice", false, null,
			[Skip, Create], "Skip: only the project's materials change. Create: a row whose material the project lacks makes it.", true)],
		Steps,
		Open: true,
		Description: "Fills or changes the data of the project's materials, found by name or id; each other column is a parameter (Set.Name for a property set, a unit in brackets).",
		Example: [["EPS 100", "", "Expanded polystyrene", "Insulation"], ["Concrete C25/30", "", "", "Structure"]])
	{
		OpenColumn = (q, heading) =>
		{
			var c = Column(q.Model, heading);
			// A heading that cannot be written is reported with its error, and the heading is
			// shown as written.
			return c.Error == null ? (c.Describe, null) : (heading, c.Error);
		}
	};

	/// <summary>One heading, read the way this table reads it: the name back, the parameter,
	/// the unit held and the unit the heading says; or the reason it cannot be written.</summary>
	public sealed record Col(string Pset, string Name, string Kind, string HeadingUnit,
		string Describe, string Error = null)
	{
		/// <summary>The quantity of what is stored, <c>null</c> for a unitless parameter.</summary>
		internal Quantity Quantity { get; init; }

		/// <summary>One unit's worth of it, in <see cref="Quantity"/>'s base.</summary>
		internal double HeldPer { get; init; } = 1;
	}

	/// <summary>A quantity and the units it is measured in, with the factor of each toward its
	/// base; <c>null</c> for a unit of another quantity.</summary>
	internal sealed record Quantity(string Name, Func<string, double?> Per);

	static readonly Quantity Stress = new("stress (Pa, kPa, MPa, N/mm², GPa, psi, ksi)", Analysis.StructuralMaterials.PascalPer);
	static readonly Quantity Density = new("density (kg/m³, g/cm³, t/m³)", u => NormUnit(u) switch
	{
		"kg/m3" => 1, "g/cm3" or "kg/dm3" or "t/m3" or "kg/l" or "g/ml" => 1000, "g/m3" => 0.001,
		_ => null
	});
	static readonly Quantity Conductivity = new("thermal conductivity (W/(m·K), mW/(m·K))", u => NormUnit(u) switch
	{
		"w/(mk)" or "w/(mc)" or "w/mk" or "w/mc" or "w/m/k" => 1, "mw/m/k" or "mw/mk" or "mw/(mk)" => 0.001,
		_ => null
	});
	/// <summary>
	/// Lengths use the shared unit table. Any other quantity found there is not a length, so it
	/// yields null.
	/// </summary>
	static readonly Quantity Length = new("length (m, cm, mm)", u =>
		TableUnits.Find(u) is ("length", var f) ? f.Factor : null);

	/// <summary>The standard sets' members that hold a quantity: a unit written beside them is
	/// read into it, and a unit of another quantity is refused by name, as a length is from
	/// YoungModulus.</summary>
	static readonly Dictionary<string, Quantity> StandardQuantities = new(StringComparer.Ordinal)
	{
		["YoungModulus"] = Stress, ["ShearModulus"] = Stress, ["HardeningModule"] = Stress,
		["CompressiveStrength"] = Stress, ["YieldStress"] = Stress, ["UltimateStress"] = Stress,
		["ProportionalStress"] = Stress,
		["MassDensity"] = Density, ["ThermalConductivity"] = Conductivity, ["MaxAggregateSize"] = Length
	};

	/// <summary>Headings this table knows by name, in their spellings: where each is stored, its
	/// kind, and the quantity and unit it is held in.</summary>
	static readonly Preset[] Presets =
	[
		new(["thermalconductivity", "thermalconductivityλ", "λ", "lambda", "conductivitatetermica", "conductivitatetermică",
			"conductivitatetermicaλ", "conductivitatetermicăλ", "wärmeleitfähigkeit", "warmeleitfahigkeit", "conductivitethermique",
			"conductivitéthermique"],
			"Pset_MaterialThermal", "ThermalConductivity", "number", Conductivity, 1, "W/(m·K)"),
		new(["density", "massdensity", "ρ", "rho", "densitate", "densitatea", "densitateaaparenta", "densitateaaparentă",
			"masaspecifica", "masăspecifică", "dichte", "rohdichte", "massevolumique", "densidad", "densità", "densita"],
			"Pset_MaterialCommon", "MassDensity", "number", Density, 1, "kg/m³"),
		new(["μ", "µ", "mu", "vapourresistance", "vaporresistance", "vapourresistanceμ", "vaporresistanceμ", "vapourresistancefactor",
			"vaporresistancefactor", "watervapourresistancefactor", "diffusionresistancefactor", "factorderezistentaladifuziavaporilor",
			"factorderezistențăladifuziavaporilor", "rezistentaladifuzie", "rezistențaladifuzie", "rezistențăladifuzie"],
			"Pset_MaterialHygroscopic", "UpperVaporResistanceFactor", "number"),
		new(Analysis.StructuralMaterials.ModulusNames, null, "Young's modulus", "number", Stress, 1e6, "MPa"),
		new(Analysis.StructuralMaterials.Compressive.Names, null, "Compressive strength", "number", Stress, 1e6, "MPa"),
		new(Analysis.StructuralMaterials.Yield.Names, null, "Yield strength", "number", Stress, 1e6, "MPa"),
		new(["reactiontofire", "reactiontofireclass", "reactialafoc", "reacțialafoc", "clasadereactielafoc", "clasadereacțielafoc",
			"brandverhalten"], null, "Reaction to fire", "text")
	];

	sealed record Preset(HashSet<string> Names, string Pset, string Name, string Kind,
		Quantity Quantity = null, double HeldPer = 1, string Unit = "");

	/// <summary>One heading of the table, read: what is stored and where. <c>λ</c> is
	/// Pset_MaterialThermal.ThermalConductivity, <c>MassDensity</c> and a bare <c>Density</c> are
	/// Pset_MaterialCommon.MassDensity, <c>Set.Name</c> is that set's property; anything else is
	/// a parameter on the material itself.</summary>
	public static Col Column(IModelView m, string heading)
	{
		// A material's own parameter already so named keeps it.
		var full = heading.Trim();
		// This runs before any set or preset reading, so a heading that already names an existing
		// material parameter keeps writing to it, even if it looks like Set.Name or a known name
		// such as Density.
		if (m.OfClass("IfcMaterial").Any(x => Stored(x).Any(p => Params.Same(p, null, full))))
			return new(null, full, null, null, $"own parameter „{full}”");
		var (name, unit) = SplitHeading(full);
		// A set's parameter: Pset_MaterialCommon.MassDensity, with or without the unit beside it.
		var dot = name.LastIndexOf('.');
		// A dot counts as a set separator only when text stands on both sides, the name does not
		// start with a space and the set part has no spaces. So "Pset_MaterialCommon.MassDensity"
		// splits, while a sentence with a full stop stays whole.
		if (dot > 0 && dot < name.Length - 1 && !char.IsWhiteSpace(name[dot + 1]) && !name[..dot].Contains(' '))
		{
			var set = name[..dot].Trim();
			var key = name[(dot + 1)..].Trim();
			if (set.Equals("Zensaren_Material", StringComparison.OrdinalIgnoreCase)
				|| set.Equals("Zensaren_Parameters", StringComparison.OrdinalIgnoreCase))
				return Own(unit is null ? key : $"{key} ({unit})");
			if (StandardPsets.IsStandard(set))
			{
				var pset = StandardPsets.All.FirstOrDefault(s => s.Name.Equals(set, StringComparison.OrdinalIgnoreCase)
					&& StandardPsets.AppliesTo(s, "IfcMaterial"));
				var prop = pset?.Properties.Keys.FirstOrDefault(k => k.Equals(key, StringComparison.OrdinalIgnoreCase));
				try
				{
					var (sn, sp) = StandardPsets.Check("IfcMaterial", pset?.Name ?? set, prop ?? key);
					// IFC holds a mass density in kg/m³, a conductivity in W/(m·K), a strength or a
					// modulus in pascal, a length in metres; a written unit the set does not give
					// is read into it, and a unit of another quantity is refused by name, as a
					// length is from YoungModulus.
					var quantity = StandardQuantities.GetValueOrDefault(prop);
					// A unit is checked only for members listed in StandardQuantities. Other
					// standard members accept any written unit, and their values are stored as
					// written.
					if (unit != null && quantity != null && quantity.Per(unit) is null)
						return new(sn, prop, sp, unit, full, $"„{unit}” is not a unit of {quantity.Name}.");
					var where = quantity == null ? (unit != null ? " (as written: IFC holds it in its SI unit)" : "")
						: unit != null ? $", from {unit} to IFC's SI unit" : " (IFC's SI unit)";
					return new(sn, prop, sp, unit, $"{sn}.{prop}{where}") { Quantity = quantity };
				}
				catch (CommandException e) { return new(set, key, null, unit, full, e.Message); }
			}
			// The project's own property set: the parameter keeps its unit in its name.
			try
			{
				var (pn, _) = StandardPsets.Check("IfcMaterial", set, key);
				var param = unit is null ? key : $"{key} ({unit})";
				return new(pn, param, null, null, $"{pn}.{param}");
			}
			catch (CommandException e) { return new(set, key, null, unit, full, e.Message); }
		}
		// A recognized heading: in any of its listed spellings, with or without diacritics, in any case.
		var squashed = TagText.Squash(name);
		// Both the squashed form and the plainly lowercased form are tried, so a spelling listed
		// either way matches.
		var raw = name.Trim().ToLowerInvariant();
		if (Presets.FirstOrDefault(p => p.Names.Contains(squashed) || p.Names.Contains(raw)) is { } pre)
		{
			var set = pre.Pset == null ? $"own parameter „{pre.Name}”" : $"{pre.Pset}.{pre.Name}";
			// A heading unit on a preset with no quantity, or a unit of another quantity, is
			// refused when the heading is read, before any cell is converted.
			if (unit != null && (pre.Quantity == null || pre.Quantity.Per(unit) is null))
				return new(pre.Pset, pre.Name, pre.Kind, unit, set,
					pre.Quantity == null ? $"{set} has no unit; „{unit}” cannot be converted." : $"„{unit}” is not a unit of {pre.Quantity.Name}.");
			var where = pre.Unit.Length > 0 ? $" in {pre.Unit}" : "";
			return new(pre.Pset, pre.Name, pre.Kind, unit, unit != null ? $"{set}{where}, from {unit}" : $"{set}{where}")
			{
				Quantity = pre.Quantity, HeldPer = pre.HeldPer
			};
		}
		// Any other heading is the material's own parameter, named as written.
		return Own(full);
	}

	static Col Own(string name) => new(null, name, null, null, $"own parameter „{name}”");

	/// <summary>The material's parameters, <c>params</c> rows of the IfcMaterialProperties set,
	/// of an IFC-read store and of one a recorded row wrote alike.</summary>
	static IEnumerable<JsonObject> Stored(Entity mat) =>
		mat.Attrs["params"] is JsonArray a ? a.OfType<JsonObject>() : [];

	/// <summary>A material's name as it is found again: spaces aside, case aside: the project's
	/// <c>RIGIPS  H2</c> is the row's <c>Rigips H2</c>.</summary>
	public static string Key(string name) => new([.. from char c in name where !char.IsWhiteSpace(c) select char.ToLowerInvariant(c)]);

	/// <summary>The project's material with that name, by <see cref="Key"/> where the exact name
	/// is not there; <c>null</c> if it is none. More than one by the key is named, not guessed.</summary>
	public static Entity Find(IModelView m, string name)
	{
		var exact = Materials.Find(m, name.Trim());
		if (exact != null) return exact;
		var k = Key(name);
		// Several materials with the same key cannot be told apart by name, so all of them are
		// listed in the error instead of one being picked.
		var all = m.OfClass("IfcMaterial").Where(x => Key(x.Name) == k).ToList();
		if (all.Count > 1)
			throw new CommandException(
				$"„{name.Trim()}” matches {all.Count} materials: {string.Join(", ", all.Select(x => $"„{x.Name}”"))}.");
		return all.FirstOrDefault();
	}

	static string Num(double v) => v.ToString("R", CultureInfo.InvariantCulture);

	/// <summary>A row's cell as the parameter it is written: the kind's value, a real number in
	/// the unit the heading — or the project — says, checked against the kind.</summary>
	static JsonNode Value(Col c, string kind, string text, JsonArray options)
	{
		var name = c.Pset != null ? $"{c.Pset}.{c.Name}" : c.Name;
		switch (kind)
		{
			case "number" or "length" or "area" or "angle":
				if (TableUnits.Split(text) is not (var n, var written))
					throw new CommandException($"{name}: „{text}” is not a number.");
				// A unit written in the cell, or else the heading's; one that is not of this
				// parameter's quantity is refused by name; one left over on a unitless number
				// is refused rather than the unit thrown away.
				var unit = written ?? c.HeadingUnit;
				if (unit != null && c.Quantity != null)
				{
					var f = c.Quantity.Per(unit) ?? throw new CommandException($"{name}: „{unit}” is not a unit of {c.Quantity.Name}.");
					// The cell's value is brought to the unit the parameter is held in: its unit's
					// factor to the base, divided by one held unit's factor. For example, 210 GPa
					// under Young's modulus (held in MPa, HeldPer 1e6) is 210 × 1e9 / 1e6 =
					// 210000.
					n = n * f / c.HeldPer;
				}
				else if (unit != null && kind == "length") n *= TableUnits.Factor("length", unit);
				else if (written != null && c.Quantity == null
					&& TableUnits.Parse(text) is null)
					throw new CommandException($"{name}: „{text}” is not a number (its unit goes in the heading).");
				return Params.Check(kind, JsonValue.Create(n), options);
			case "bool":
				return TableImport.Norm(text) switch
				{
					"yes" or "oui" or "sim" or "tak" or "true" or "da" or "ja" or "si" or "1" or "x" => JsonValue.Create(true),
					"no" or "nu" or "false" or "nein" or "non" or "nao" or "nie" or "0" => JsonValue.Create(false),
					_ => throw new CommandException($"{name}: „{text}” is not yes or no.")
				};
			default:
				try { return Params.Check(kind, JsonValue.Create(text), options); }
				catch (CommandException e) { throw new CommandException($"{name}: {e.Message}"); }
		}
	}

	static IReadOnlyList<TableStep> Steps(IQueryContext q, TableRow row)
	{
		var m = q.Model;
		var named = row.Text("material");
		var id = row.Text("id");
		if (named == null && id == null) throw new CommandException("The row names no material (a Material or an Id column).");
		Entity mat = null;
		if (id != null)
		{
			// The id is tried first. An unknown id is an error only when there is no name to fall
			// back on; with a name, the lookup continues by name below.
			mat = m.Get(id) is { Class: "IfcMaterial" } by ? by
				: named != null ? null : throw new CommandException($"No material has the id „{id}”.");
		}
		mat ??= Find(m, named);
		// The seen map and the column cache live in row.Shared, so each row sees what earlier rows
		// recorded: a second row for the same material is refused, and each heading is read only
		// once.
		if (!row.Shared.TryGetValue("seen", out var seo)) row.Shared["seen"] = seo = new Dictionary<string, int>();
		var seen = (Dictionary<string, int>)seo;
		// A material not yet in the project is keyed by its spaced and cased name under a "new:"
		// prefix. Two Create rows for "EPS 100" and "eps100" then collide here instead of making
		// two materials.
		var key = mat?.Id ?? "new:" + Key(named);
		if (seen.TryGetValue(key, out var first))
			throw new CommandException($"„{mat?.Name ?? named}” is already in row {first}.");
		seen[key] = row.Number;
		// Without Create in ifMissing, a row whose material is missing leaves only a note and
		// writes nothing.
		if (mat is null && (row.Text("ifMissing") is { } im
			? TableImport.Choice(Target.Columns.First(c => c.Key == "ifMissing"), im) : null) != Create)
			return [TableStep.Note($"„{named}”: no such material in the project, skipped", "skipped")];
		// The stored parameters are deep-cloned, so the edits below change only the copy. The
		// unchanged store is still needed for the comparison that decides whether to write.
		var arr = mat != null
			? new JsonArray([.. Stored(mat).Select(p => (JsonNode)p.DeepClone())])
			: new JsonArray();
		var done = new List<string>();
		if (!row.Shared.TryGetValue("columns", out var co)) row.Shared["columns"] = co = new Dictionary<string, Col>();
		var cache = (Dictionary<string, Col>)co;
		foreach (var (heading, text) in row.OpenCells)
		{
			if (!cache.TryGetValue(heading, out var col)) cache[heading] = col = Column(m, heading);
			if (col.Error != null) throw new CommandException($"{heading}: {col.Error}");
			// The set's declared kind, or the one already stored, else the text's own reading.
			var prev = arr.OfType<JsonObject>().FirstOrDefault(p => Params.Same(p, col.Pset, col.Name));
			// The kind comes from the heading's preset, else from the parameter already stored,
			// else from the text: a cell that reads as a number makes a number parameter, anything
			// else a text one.
			var kind = col.Kind ?? (string)prev?["kind"] ?? (TableUnits.Parse(text).HasValue ? "number" : "text");
			var value = Value(col, kind, text, prev?["options"] as JsonArray);
			var param = prev ?? (JsonObject)new() { ["name"] = col.Name };
			param["kind"] = kind;
			param["value"] = value;
			// A written value replaces any formula, so the parameter then holds the value and is
			// no longer computed.
			param.Remove("formula");
			if (col.Pset != null) param["pset"] = col.Pset;
			if (prev is null) arr.Add((JsonNode)param);
			done.Add($"{(col.Pset != null ? col.Pset + "." : "")}{col.Name} = {(value is JsonValue jv && jv.TryGetValue<double>(out var dv) ? Num(dv) : value?.ToString())}");
		}
		var desc = row.Text("description");
		var cat = row.Text("category");
		if (desc != null) done.Add($"description „{(desc.Length > 40 ? desc[..40] + "…" : desc)}”");
		if (cat != null) done.Add($"category {cat}");
		if (mat is null)
		{
			var create = new JsonObject { ["name"] = named.Trim() };
			// A new material gets params only when the row filled at least one.
			if (arr.Count > 0) create["params"] = arr;
			if (desc != null) create["description"] = desc;
			if (cat != null) create["category"] = cat;
			return [new("material.create", create,
				$"New material „{named.Trim()}”" + (done.Count > 0 ? $": {string.Join(", ", done)}" : ""), "new")];
		}
		var steps = new List<TableStep>();
		var label = $"„{mat.Name}”";
		// A rename happens only when both an id and a different name are given. The new name must
		// not already belong to another material, or two materials would share it.
		if (id != null && named != null && named.Trim() != mat.Name)
		{
			var other = Materials.Find(m, named.Trim());
			if (other != null && other.Id != mat.Id) throw new CommandException($"There is already a material „{named.Trim()}”.");
			steps.Add(new("material.update", new JsonObject { ["id"] = mat.Id, ["name"] = named.Trim() },
				$"{label}: renamed „{named.Trim()}”", "matched"));
		}
		var set = new JsonObject { ["id"] = mat.Id };
		var held = mat.Attrs["params"] as JsonArray ?? new JsonArray();
		// Both lists are compared in parsed form, so a row that writes back the values already
		// held produces no setData step.
		if (!JsonNode.DeepEquals(Params.ParseList(arr, "IfcMaterial"), Params.ParseList(held, "IfcMaterial")))
			set["params"] = arr;
		// Line endings and trailing whitespace are evened out before comparing, so a description
		// that only differs in them is not rewritten.
		if (desc != null && desc.Replace("\r\n", "\n").TrimEnd() != mat.Str("description")) set["description"] = desc;
		if (set.Count > 1) steps.Add(new("material.setData", set, $"{label}: {string.Join(", ", done)}", "matched"));
		// The category goes through its own update step and is sent only when it differs from the
		// one held.
		if (cat != null && cat != mat.Str("category"))
			steps.Add(new("material.update", new JsonObject { ["id"] = mat.Id, ["category"] = cat }, $"{label}: category {cat}", "matched"));
		if (steps.Count == 0) steps.Add(TableStep.Note($"{label}: " + (done.Count > 0 ? "unchanged" : "nothing to change"), "matched"));
		return steps;
	}

	/// <summary>One row per material, the ids naming which; a column per parameter, its
	/// <c>Set.Name</c> where it is not the project's own (read back when the sheet is the
	/// model's record).</summary>
	public static List<List<string>> Export(IModelView m, IReadOnlyCollection<string> ids = null)
	{
		var mats = m.OfClass("IfcMaterial").Where(x => ids == null || ids.Contains(x.Id)).OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
		// Every parameter the materials hold, once, by set and name.
		var cols = new List<(string Pset, string Name)>();
		foreach (var k in mats.SelectMany(Stored))
		{
			var set = Params.SetOf(k);
			var name = ((string)k["name"])?.Trim() ?? "";
			// Parameters are matched by set and name ignoring case, so variants that differ only
			// in case share one column. Nameless parameters get no column.
			if (name.Length > 0 && !cols.Any(x => string.Equals(x.Pset, set, StringComparison.OrdinalIgnoreCase)
				&& string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
				cols.Add((set, name));
		}
		// Grouped: the standard sets' properties, then the project's own sets', then the
		// material's own parameters, each group in the order first met.
		cols = [.. cols.Select((k, i) => (k, i)).OrderBy(x => Dmv(x.k)).ThenBy(x => x.i).Select(x => x.k)];
		var head = new List<string> { "Material", "Category", "Description" };
		head.AddRange(cols.Select(k => k.Pset != null ? $"{k.Pset}.{k.Name}" : k.Name));
		// The id goes last, so the Material column can be edited and sent back as a rename.
		head.Add("Id");
		var rows = new List<List<string>> { head };
		foreach (var mt in mats)
		{
			var row = new List<string> { mt.Name, mt.Str("category") ?? "", mt.Str("description") ?? "" };
			var parms = Stored(mt).ToList();
			foreach (var (set, name) in cols)
			{
				var p = parms.FirstOrDefault(x => Params.Same(x, set, name));
				// A formula's outcome is never what the material holds; it is read from its
				// inputs, not written.
				row.Add(p is null || p["formula"] != null ? "" : p["value"] is { } v ? v is JsonValue j
					? j.TryGetValue<bool>(out var b) ? b ? "yes" : "no"
					: j.TryGetValue<double>(out var n) ? Num(n) : v.ToString() : v.ToString() : "");
			}
			row.Add(mt.Id);
			rows.Add(row);
		}
		return rows;
	}

	/// <summary>Standard sets first (0), the project's own sets next (1), the material's own
	/// parameters last (2).</summary>
	internal static int Dmv((string Pset, string Name) k) => k.Pset is null ? 2 : !StandardPsets.IsStandard(k.Pset) ? 1 : 0;

	/// <summary>The table, and the materials' data as one CSV (delimiter <c>;</c>, the first line
	/// the headings) or one XLSX.</summary>
	public static void Register(IModuleRegistry r)
	{
		r.Service(Target);
		r.Query("material.exportData", (q, a) =>
		{
			// Entries in ids that are not strings are dropped. With no ids array, every material
			// is exported.
			var rows = Export(q.Model, a["ids"] is JsonArray want ? want.Select(x => (string)x).OfType<string>().ToHashSet() : null);
			if ((string)a["format"] == "xlsx")
				return new JsonObject
				{
					["data"] = Convert.ToBase64String(Zensaren.Drawing.Export.XlsxWriter.Write(
						[("Materials", [.. rows.Select(x => (IReadOnlyList<string>)x)])])),
					["file"] = "materials-data.xlsx"
				};
			var csv = new StringBuilder();
			// Each CSV line is ended with CRLF, and the lines are joined with ';' between fields.
			foreach (var f in rows) csv.Append(CsvText.Line(f, ';')).Append("\r\n");
			return new JsonObject { ["text"] = csv.ToString(), ["file"] = "materials-data.csv" };
		});
	}

	/// <summary>A heading's name (the sentence around its last bracketed group) and that group.</summary>
	public static (string Name, string Type) SplitHeading(string heading)
	{
		var h = heading.Trim();
		// The shortest heading that can carry a unit is three characters, such as "a(b)". A
		// heading not ending in a closing bracket has no unit.
		if (h.Length < 3 || h[^1] is not (')' or ']')) return (h, null);
		var depth = 0;
		for (var i = h.Length - 1; i >= 0; i--)
		{
			var ch = h[i];
			// Brackets are counted from the end, so the unit group may hold nested brackets, as in
			// "λ (W/(m·K))".
			if (ch is ')' or ']') depth++;
			else if (ch is '(' or '[' && --depth == 0)
			{
				var body = h[..i].Trim();
				var name = h[(i + 1)..^1].Trim();
				// An empty name or an empty bracket leaves the heading whole with no unit.
				return body.Length > 0 && name.Length > 0 ? (body, name) : (h, null);
			}
		}
		return (h, null);
	}

	/// <summary>A unit reduced to a comparable spelling; <c>² · *</c> join <c>2</c>.</summary>
	static string NormUnit(string u) => u.Trim().ToLowerInvariant().Replace(" ", "")
		.Replace("²", "2").Replace("³", "3").Replace("·", "").Replace("*", "").Replace("^", "").Replace("°", "");
}
