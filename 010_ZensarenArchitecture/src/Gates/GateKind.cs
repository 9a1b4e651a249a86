using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Gates;

/// A type of gate and the ArchiCAD door operation it stands for. The defaults are the
/// dimensions of a typical drive or pedestrian gate, in metres
public sealed record GateKind(string Key, string Label, string Operation, string? UserOperation = null,
	JsonObject? Defaults = null)
{
	/// This gate as catalogue JSON — its key, label, operation and defaults
	public JsonObject ToJson() => new()
	{
		["key"] = Key,
		["label"] = Label,
		["operation"] = Operation,
		["defaults"] = Defaults!.DeepClone()
	};

	/// Whether it rotates open about a side hinge
	public bool Swings => Key is "swing" or "doubleSwing" or "pedestrian" or "swingWicket";

	/// Whether it runs along the opening
	public bool Slides => Key is "sliding" or "cantilever";
}

/// The gate catalogue, the operations and defaults it uses, and what a spec takes.
/// Every default dimension is a typical drive or pedestrian gate, in metres; a caller
/// gives a gate what it is instead.
public static class GateKinds
{
	/// An infill pattern of the leaf, told apart in the catalogue's `choices`
	public static readonly string[] Infills = ["verticalBars", "horizontalSlats", "solid", "mesh",
		"perforated"];

	/// The type of the leaf's top edge
	public static readonly string[] Tops = ["flat", "arched", "pointed"];

	/// How the pier it hangs on is built, told apart in the catalogue's `choices`
	public static readonly string[] Piers = ["masonry", "steel", "none"];

	/// The capping of a masonry pier, told apart in the catalogue's `choices`
	public static readonly string[] Caps = ["flat", "pyramid", "none"];

	/// The parts a gate is faced from — each takes a material as a role value — in the
	/// order they are faced and listed
	public static readonly string[] Roles = ["frame", "infill", "pier", "cap", "hardware", "motor"];

	/// A material role's default, so a part never stands as nothing
	public static readonly IReadOnlyDictionary<string, (string Material, string Colour)> RoleDefaults = new Dictionary<string, (string, string)>
	{
		["frame"] = ("Steel painted anthracite", "#363b40"),
		["infill"] = ("Steel painted anthracite", "#363b40"),
		["pier"] = ("Brick facing", "#a4583f"),
		["cap"] = ("Precast concrete", "#bdb8ad"),
		["hardware"] = ("Steel galvanised", "#a7adb2"),
		["motor"] = ("Plastic grey (motor)", "#8f969d")
	};

	/// What a colour's name stands for in Zensaren's catalogue of materials — everything
	/// else reads as what it is, `#rrggbb`
	public static readonly IReadOnlyDictionary<string, string> KnownColors =
		new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			["Larch wood"] = "#a8754a",
			["Steel mesh galvanised"] = "#9aa1a6",
			["Perforated steel sheet"] = "#5a6066",
			["Rendered masonry"] = "#d9d3c7",
			["Steel painted black"] = "#1f2124",
			["Aluminium white"] = "#efefec",
			["Stone cladding"] = "#b9ad97",
			["Steel painted green"] = "#2f4a3a"
		};

	/// Every gate type with its defaults. `wicketWidth` sizes a gate's pedestrian door
	/// and `panels` a folding gate's panels
	public static readonly IReadOnlyList<GateKind> All =
	[
		new GateKind("swing", "Swing gate", "SINGLE_SWING_LEFT", Defaults: Common(2.5, 1.6, "verticalBars", "masonry")),
		new GateKind("doubleSwing", "Double swing gate", "DOUBLE_DOOR_SINGLE_SWING", Defaults: Common(3.6, 1.6, "verticalBars", "masonry")),
		new GateKind("sliding", "Sliding gate", "SLIDING_TO_LEFT",
			Defaults: Common(4, 1.6, "horizontalSlats", "masonry", ("gap", 0.08), ("motor", true))),
		new GateKind("cantilever", "Cantilever sliding gate", "SLIDING_TO_LEFT",
			Defaults: Common(4.5, 1.6, "verticalBars", "steel", ("gap", 0.1), ("motor", true))),
		new GateKind("pedestrian", "Pedestrian gate", "SINGLE_SWING_LEFT", Defaults: Common(1, 1.6, "verticalBars", "masonry")),
		new GateKind("swingWicket", "Gate with side pedestrian door", "USERDEFINED",
			"Double swing gate with a pedestrian door",
			Common(3.6, 1.6, "verticalBars", "masonry", ("wicketWidth", 1.0))),
		new GateKind("folding", "Folding gate", "DOUBLE_DOOR_FOLDING", Defaults: Common(3.6, 1.6, "solid", "steel", ("panels", 2)))
	];

	/// The gate types that open about a hinge, so take an opening angle
	private static readonly string[] SwingKinds = ["swing", "doubleSwing", "pedestrian", "swingWicket", "folding"];

	/// <summary>
	/// Builds a JSON object from key and value pairs in order.
	/// </summary>
	private static JsonObject D(params (string, JsonNode?)[] v)
	{
		var o = new JsonObject();
		// A repeated key keeps its last value.
		foreach (var (k, x) in v) o[k] = x;
		return o;
	}

	/// <summary>
	/// Builds the condition map a parameter carries: it applies only while `key` holds one of
	/// `values`.
	/// </summary>
	private static Dictionary<string, string[]> If(string key, params string[] values) => new() { [key] = values };

	/// <summary>
	/// The defaults every gate type shares, with the type's own size, infill and piers; `more` adds
	/// or overrides keys.
	/// </summary>
	private static JsonObject Common(double width, double height, string infill, string piers, params (string, JsonNode?)[] more)
	{
		var d = D(("width", width),
			("height", height),
			("gap", 0.05),
			("frame", 0.06),
			("infill", infill),
			("spacing", 0.12),
			("top", "flat"),
			("rise", 0.25),
			("spears", false),
			("piers", piers),
			("pierSize", piers == "steel" ? 0.1 : 0.4),
			("pierHeight", height + 0.2),
			("cap", "pyramid"),
			("motor", false),
			("lock", true),
			("openingAngle", 90.0));
		// Later pairs overwrite the common ones, so a sliding gate's gap becomes 0.08 and its
		// motor on, while keys like `panels` are added.
		foreach (var (k, v) in more) d[k] = v;
		return d;
	}

	/// The gate of this key, or none
	public static GateKind? Find(string key) => All.FirstOrDefault(k => k.Key == key);

	/// The catalogue, one entry per gate type with its swing or sliding and its defaults
	public static JsonArray Catalog() => [.. All.Select(k => k.ToJson())];

	/// The catalogue of the numbers and choices a gate spec takes
	public static JsonArray ParamsCatalog() => [.. Params.Select(p => p.ToJson())];

	/// A gate spec built from the gate's own defaults (`kind` already settled), with the
	/// default material of each role, and what the caller gave merged in
	public static JsonObject NewSpec(GateKind kind, JsonObject? given = null)
	{
		var spec = new JsonObject { ["kind"] = kind.Key };
		// Defaults are deep-cloned so editing a spec never changes the shared catalogue entry.
		foreach (var (key, value) in kind.Defaults!) spec[key] = value?.DeepClone();
		// Every role starts with its default material name; the colour in RoleDefaults is not
		// copied into the spec.
		spec["materials"] = new JsonObject(
			RoleDefaults.Select(kv => KeyValuePair.Create<string, JsonNode?>(kv.Key, kv.Value.Material)));
		if (given != null) Merge(spec, given, kind);
		return spec;
	}

	/// Merges what a caller gave into a spec, every value checked against its parameter.
	/// A value of null returns it to that gate's own default, or drops it
	public static void Merge(JsonObject spec, JsonObject given, GateKind kind)
	{
		foreach (var (key, value) in given)
		{
			// The kind is settled before merging and cannot be switched by the caller's input; a
			// `kind` given here is skipped silently.
			if (key == "kind") continue;
			if (key == "materials")
			{
				// A part a gate is faced from takes a name from Zensaren's catalogue of
				// materials. A role the gate does not have is refused; a blank name
				// falls back on that role's default.
				if (value is not JsonObject faces) throw new CommandException("Materials are given by role.");
				// Materials are merged into the spec's existing set, so roles the caller leaves
				// out keep what they had rather than being cleared.
				var materials = spec["materials"] as JsonObject ?? new JsonObject();
				foreach (var (role, material) in faces)
				{
					if (!Roles.Contains(role)) throw new CommandException("A gate's materials are its " + string.Join(", ", Roles) + ".");
					// A material that is not a JSON string makes this cast throw rather than give
					// a readable message; a JSON null or an all-blank name falls back on the role
					// default below.
					var name = ((string?)material)?.Trim();
					materials[role] = string.IsNullOrEmpty(name) ? RoleDefaults[role].Material : name;
				}

				spec["materials"] = materials;
				continue;
			}

			// Every other key must be a known parameter; nothing unlisted reaches the spec.
			var p = Params.FirstOrDefault(x => x.Key == key) ?? throw new CommandException("A gate has no „" + key + "”.");
			if (value is null)
			{
				// A key no gate of this kind defaults, such as `wicketWidth` on a swing gate, has
				// no fallback, so null removes it from the spec instead of leaving a stale value.
				var fallback = kind.Defaults![key];
				if (fallback != null)
					spec[key] = fallback.DeepClone();
				else
					spec.Remove(key);
				continue;
			}

			switch (p.Kind)
			{
				case "length":
				case "number":
					var n = Json.Number(value) ?? throw new CommandException(p.Label + " is a number.");
					// The 1e-9 slack lets a value that lands a hair past a bound through float
					// rounding still pass, so a width of 12.0000000001 is taken as 12; the value
					// stored is the one given, not clamped.
					if (n < p.Min - 1e-9 || n > p.Max + 1e-9)
						throw new CommandException(p.Label + " is between " + p.Min?.ToString(CultureInfo.InvariantCulture) +
							" and " + p.Max?.ToString(CultureInfo.InvariantCulture) + ".");
					// Only `panels` is rounded to a whole count, so 2.6 panels become 3; other
					// numbers, like the opening angle, keep their fraction.
					spec[key] = p.Kind == "number" && key == "panels" ? Math.Round(n) : n;
					break;
				case "bool":
					spec[key] = value is JsonValue bv && bv.TryGetValue<bool>(out var b)
						? b : throw new CommandException(p.Label + " is on or off.");
					break;
				default:
					// A choice given as a non-string, such as a number 2, is read from its JSON
					// text with quotes trimmed, so it is still checked against the choices and
					// refused rather than crashing the cast.
					var s = value is JsonValue sv && sv.TryGetValue<string>(out var text) ? text : value.ToJsonString().Trim('"');
					if (!p.Choices.Contains(s)) throw new CommandException(p.Label + " is one of " + string.Join(", ", p.Choices) + ".");
					spec[key] = s;
					break;
			}
		}
	}

	/// The numbers and choices a gate spec takes, grouped as they are shown; `If` names
	/// the values of another parameter under which one applies
	public static readonly IReadOnlyList<GateParam> Params =
	[
		new("width", "Clear width", "length", 0.6, 12, null, Group: "Gate"),
		new("height", "Height", "length", 0.6, 3.5, null, Group: "Gate"),
		new("gap", "Gap to the ground", "length", 0, 0.3, null, Group: "Gate"),
		new("wicketWidth", "Pedestrian door width", "length", 0.7, 1.5, null, If("kind", "swingWicket"), Group: "Gate"),
		new("panels", "Panels each side", "number", 1, 4, null, If("kind", "folding"), Group: "Gate"),
		new("openingAngle", "Opening angle (°)", "number", 45, 180, null, If("kind", SwingKinds), Group: "Gate"),
		new("frame", "Frame size", "length", 0.03, 0.15, null, Group: "Leaves"),
		new("infill", "Infill", "choice", null, null, Infills, Group: "Leaves"),
		new("spacing", "Bar or slat spacing", "length", 0.05, 0.4, null, If("infill", "verticalBars", "horizontalSlats"), Group: "Leaves"),
		new("spears", "Spear tips on the bars", "bool", null, null, null, If("infill", "verticalBars"), Group: "Leaves"),
		new("top", "Top", "choice", null, null, Tops, Group: "Leaves"),
		new("rise", "Rise of the top", "length", 0.05, 1.2, null, If("top", "arched", "pointed"), Group: "Leaves"),
		new("piers", "Piers", "choice", null, null, Piers, Group: "Piers"),
		new("pierSize", "Pier size", "length", 0.05, 0.9, null, If("piers", "masonry", "steel"), Group: "Piers"),
		new("pierHeight", "Pier height", "length", 0.5, 4, null, If("piers", "masonry", "steel"), Group: "Piers"),
		new("cap", "Cap", "choice", null, null, Caps, If("piers", "masonry"), Group: "Piers"),
		new("motor", "Motor", "bool", null, null, null, Group: "Hardware"),
		new("lock", "Handle and lock", "bool", null, null, null, Group: "Hardware")
	];
}
