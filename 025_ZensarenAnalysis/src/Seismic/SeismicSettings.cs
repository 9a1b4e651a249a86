using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Analysis.Seismic;

/// <summary>
/// What the code says about earthquakes (P100-1/2013 or EN 1998-1): the site's ag and TC, the ground,
/// the importance class, q and ξ, the directions' combination, the modal combination, the accidental
/// torsion, how the recorded stiffnesses crack, the diaphragm and the drifts. They live as `seismic`
/// on the project; defaults kick in when a line is left out. INDICATIVE (EN 1998-1 Annex A or
/// P100-1/2013): for a building's project both values come from the national annex and the site's
/// values — set them before the analysis.
/// </summary>
public sealed record SeismicSettings
{
	public const string Key = "seismic";
	public const string P100 = "P100-1/2013";
	public const string En1998 = "EN 1998-1";
	public const string Indicative = "indicative: P100-1/2013 (or EN 1998-1, its recommended values); the site's ag and TC are yours";
	public static readonly string[] Codes = { P100, En1998 };
	public static readonly double[] TcChoices = { 0.7, 1.0, 1.6 };
	public static readonly string[] Grounds = { "A", "B", "C", "D", "E" };
	public static readonly string[] Classes = { "I", "II", "III", "IV" };
	public static readonly string[] ModalChoices = { "cqc", "srss" };
	public static readonly string[] DirectionChoices = { "30%", "srss" };
	public static readonly string[] DiaphragmChoices = { "none", "rigid" };
	/// <summary>
	/// Built from the initializers, so it is the single source of every fallback in Read and of the
	/// form's defaults.
	/// </summary>
	public static readonly SeismicSettings Default = new();

	/// <summary>Which code draws the spectrum and the combination factors.</summary>
	public string Code { get; init; } = P100;
	/// <summary>The design ground acceleration ag as a fraction of g (P100-1/2013 Table A1, an objective expertise) — null when you don't give it: then no earthquake is computed.</summary>
	public double? Ag { get; init; }
	/// <summary>The corner period TC — P100-1/2013 Table 3.1: 0.7, 1.0 or 1.6 s.</summary>
	public double Tc { get; init; } = 1.0;
	/// <summary>The ground type S — A, B, C, D or E (P100-1/2013 Table 3.5).</summary>
	public string Ground { get; init; } = "C";
	/// <summary>The spectrum type — 1 the bigger expected magnitude, 2 the smaller one (EN only).</summary>
	public int SpectrumType { get; init; } = 1;
	/// <summary>The importance class (a question for the beneficiary) — I, II, III or IV.</summary>
	public string Importance { get; init; } = "III";
	/// <summary>The behaviour factor q — bigger lets the elastic spectrum be cut further.</summary>
	public double Q { get; init; } = 1.5;
	/// <summary>The damping ratio ξ of the elastic spectrum — 5% for a building.</summary>
	public double Damping { get; init; } = 0.05;
	/// <summary>How the modes are combined — cqc (complete quadratic) or srss.</summary>
	public string ModalRule { get; init; } = "cqc";
	/// <summary>How the two horizontal components are combined — 30% (the 0.30 rule) or srss.</summary>
	public string DirectionRule { get; init; } = "30%";
	/// <summary>The accidental eccentricity θ as a fraction of the storey's width — P100-1/2013/EN 1998-1 4.3.2 (5%).</summary>
	public double Torsion { get; init; } = 0.05;
	/// <summary>How many modes the code's rule asks for, up to this limit.</summary>
	public int Modes { get; init; } = 60;
	/// <summary>Concrete's cracked stiffness factor on the recorded Ec·I (EN 1998-1 4.3.1: 0.5).</summary>
	public double CrackedConcrete { get; init; } = 0.5;
	/// <summary>Masonry's cracked stiffness factor on the recorded E·I (0.5).</summary>
	public double CrackedMasonry { get; init; } = 0.5;
	/// <summary>none or rigid — rigid gives every level three diaphragm degrees of freedom.</summary>
	public string Diaphragm { get; init; } = "none";
	/// <summary>The serviceability drift limit dr/h (EN 1998-1 4.4.3.2: 0.005).</summary>
	public double DriftSls { get; init; } = 0.005;
	/// <summary>The ultimate drift limit dr/h (0.025).</summary>
	public double DriftUls { get; init; } = 0.025;
	/// <summary>The reduction factor ν for the SLS damage limitation (0.5).</summary>
	public double DriftNu { get; init; } = 0.5;
	/// <summary>Snow's ψ2 in the seismic combination — null: P100's (0.4); EN 1998-1's qinsi isn't cut.</summary>
	public double? SnowPsi2 { get; init; }

	/// <summary>Whether an earthquake is computed — a ground acceleration is given.</summary>
	public bool Given => Ag is > 0;
	/// <summary>
	/// Compares by exact string, so only the P100 constant selects the P100 branches; Read only
	/// accepts listed codes.
	/// </summary>
	public bool IsP100 => Code == P100;
	/// <summary>Snow's ψ2 — the given one, else 0.4 by P100 and 0 by EN.</summary>
	public double SnowPsi2Used => SnowPsi2 ?? (IsP100 ? 0.4 : 0.0);
	/// <summary>The importance factor γI — P100-1/2013 Table 4.3 (1.4/1.2/1/0.8 for classes I to IV, EN 1998-1 the reversed set).</summary>
	public double Gamma => IsP100
		? Importance switch { "I" => 1.4, "II" => 1.2, "III" => 1.0, _ => 0.8 }
		: Importance switch { "I" => 0.8, "II" => 1.0, "III" => 1.2, _ => 1.4 };

	/// <summary>The project's seismic settings, defaults for what isn't given.</summary>
	public static SeismicSettings Of(IModelView m) =>
		Spatial.Project(m)?.Attrs[Key] is JsonObject o ? Read(o) : Default;

	/// <summary>
	/// NaN and infinities count as not given, so the caller's default applies instead.
	/// </summary>
	private static double? Num(JsonObject o, string k) =>
		Json.Number(o[k]) is { } v && double.IsFinite(v) ? v : null;

	private static SeismicSettings Read(JsonObject o)
	{
		var d = Default;
		var cr = o["cracked"] as JsonObject;
		var dr = o["drift"] as JsonObject;
		// Each field falls back to the default independently, so one bad or missing entry never
		// discards the rest; strings outside their choice list count as missing.
		return new()
		{
			Code = o["code"]?.GetValue<string>() is { } c && Codes.Contains(c) ? c : d.Code,
			Ag = Num(o, "ag"),
			Tc = Num(o, "tc") is { } v ? v : d.Tc,
			Ground = o["ground"]?.GetValue<string>() is { } g && Grounds.Contains(g) ? g : d.Ground,
			SpectrumType = Num(o, "spectrum") is { } sp && sp == 2.0 ? 2 : 1,
			Importance = o["importance"]?.GetValue<string>() is { } i && Classes.Contains(i) ? i : d.Importance,
			Q = Num(o, "q") is { } q ? q : d.Q,
			Damping = Num(o, "damping") is { } dm ? dm : d.Damping,
			ModalRule = o["modal"]?.GetValue<string>() is { } md && ModalChoices.Contains(md) ? md : d.ModalRule,
			DirectionRule = o["directions"]?.GetValue<string>() is { } dt && DirectionChoices.Contains(dt) ? dt : d.DirectionRule,
			Torsion = Num(o, "torsion") is { } tor ? tor : d.Torsion,
			Modes = (int)(Num(o, "modes") is { } mo ? mo : d.Modes),
			CrackedConcrete = cr is null || Num(cr, "concrete") is not { } cc ? d.CrackedConcrete : cc,
			CrackedMasonry = cr is null || Num(cr, "masonry") is not { } cm ? d.CrackedMasonry : cm,
			Diaphragm = o["diaphragm"]?.GetValue<string>() is { } dia && DiaphragmChoices.Contains(dia) ? dia : d.Diaphragm,
			DriftSls = dr is null || Num(dr, "sls") is not { } ds ? d.DriftSls : ds,
			DriftUls = dr is null || Num(dr, "uls") is not { } du ? d.DriftUls : du,
			DriftNu = dr is null || Num(dr, "nu") is not { } dn2 ? d.DriftNu : dn2,
			SnowPsi2 = Num(o, "snowPsi2"),
		};
	}

	/// <summary>
	/// Writes the resolved values, so snowPsi2 is the used one (0.4 or 0) and gamma and given are
	/// derived; this shape carries more keys than Write accepts, so it can't be sent back
	/// unchanged.
	/// </summary>
	public JsonObject ToJson() => new()
	{
		["code"] = Code,
		["ag"] = Ag,
		["tc"] = Tc,
		["ground"] = Ground,
		["spectrum"] = SpectrumType,
		["importance"] = Importance,
		["gamma"] = Gamma,
		["q"] = Q,
		["damping"] = Damping,
		["modal"] = ModalRule,
		["directions"] = DirectionRule,
		["torsion"] = Torsion,
		["modes"] = Modes,
		["cracked"] = new JsonObject { ["concrete"] = CrackedConcrete, ["masonry"] = CrackedMasonry },
		["diaphragm"] = Diaphragm,
		["drift"] = new JsonObject { ["sls"] = DriftSls, ["uls"] = DriftUls, ["nu"] = DriftNu },
		["snowPsi2"] = SnowPsi2Used,
		["given"] = Given,
	};

	/// <summary>The panel's form — the current values, the defaults and the choices to pick from.</summary>
	public JsonObject OptionsJson()
	{
		// The form gets the current values plus the defaults beside them, letting the panel show
		// what a cleared field would revert to.
		var o = ToJson();
		o["defaults"] = Default.ToJson();
		o["choices"] = new JsonObject
		{
			["code"] = new JsonArray(Codes.Select(x => (JsonNode)x).ToArray()),
			["tc"] = new JsonArray(TcChoices.Select(x => (JsonNode)x).ToArray()),
			["ground"] = new JsonArray(Grounds.Select(x => (JsonNode)x).ToArray()),
			["importance"] = new JsonArray(Classes.Select(x => (JsonNode)x).ToArray()),
			["modal"] = new JsonArray(ModalChoices.Select(x => (JsonNode)x).ToArray()),
			["directions"] = new JsonArray(DirectionChoices.Select(x => (JsonNode)x).ToArray()),
			["diaphragm"] = new JsonArray(DiaphragmChoices.Select(x => (JsonNode)x).ToArray()),
		};
		// Masonry q values per kind, regular and irregular, offered to the form only; they are not
		// applied to Q here.
		o["masonryQ"] = new JsonArray(
			new JsonObject { ["kind"] = "ZNA", ["regular"] = 1.75, ["irregular"] = 1.50 },
			new JsonObject { ["kind"] = "ZC", ["regular"] = 2.25, ["irregular"] = 2.00 },
			new JsonObject { ["kind"] = "ZC+AR", ["regular"] = 2.50, ["irregular"] = 2.25 },
			new JsonObject { ["kind"] = "ZIA", ["regular"] = 2.75, ["irregular"] = 2.50 });
		o["indicative"] = Indicative;
		return o;
	}

	/// <summary>
	/// Invariant culture keeps the decimal point in messages, e.g. 0.005 rather than 0,005.
	/// </summary>
	internal static string N(double v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);

	/// <summary>
	/// Records the wanted parameters on the project — a JSON object of the `seismic` shape. Only what's
	/// given is validated and written (a key given as null drops it back to the default); `ag` null
	/// says "no earthquake". Nothing given is a refusal.
	/// </summary>
	public static void Write(ICommandContext ctx, JsonObject a)
	{
		string[] keys = { "code", "ag", "tc", "ground", "spectrum", "importance", "q", "damping",
			"modal", "directions", "torsion", "modes", "cracked", "diaphragm", "drift", "snowPsi2" };
		// A request with no known key is refused even if it is empty; unknown keys are refused by
		// the loop below, before any value is validated.
		if (!keys.Any(a.ContainsKey))
			throw new CommandException("Say what to set: " + string.Join(", ", keys) + ".");
		foreach (var k in a.Select(x => x.Key))
			if (!keys.Contains(k)) throw new CommandException($"„{k}” is not a seismic parameter: {string.Join(", ", keys)}.");
		var proj = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
		var attrs = proj.CloneAttrs();
		// The existing block is deep-cloned so a refused command throws before anything on the
		// project changes; the clone is only swapped in by the Replace at the end.
		var own = attrs[Key] is JsonObject e ? (JsonObject)e.DeepClone() : new JsonObject();
		void Num(string key, double? given, double min, double max, string what)
		{
			if (!a.ContainsKey(key)) return;
			// A key sent as null removes the stored value, so Read falls back to the default for
			// it on the next load.
			if (a[key] is null) { own.Remove(key); return; }
			if (given is { } v && double.IsFinite(v) && v >= min && v <= max) own[key] = v;
			else throw new CommandException($"{what} is a number from {N(min)} to {N(max)}.");
		}
		void One(string key, string? given, string[] choices, string what)
		{
			if (!a.ContainsKey(key)) return;
			if (a[key] is null) { own.Remove(key); return; }
			if (given is { } v && choices.Contains(v)) own[key] = v;
			else throw new CommandException(what + " is one of " + string.Join(", ", choices) + ".");
		}
		void Parts(string key, JsonObject? given, (string Name, double Min, double Max, string What)[] parts)
		{
			if (!a.ContainsKey(key)) return;
			if (a[key] is null) { own.Remove(key); return; }
			if (given is not { } g) throw new CommandException(key + " is {" + string.Join(", ", parts.Select(p => p.Name)) + "}.");
			// Sub-objects merge field by field into what is stored: sending only "sls" keeps the
			// stored "uls" and "nu".
			var cur = own[key] is JsonObject o ? (JsonObject)o.DeepClone() : new JsonObject();
			foreach (var (name, min, max, what) in parts)
				if (g.ContainsKey(name))
				{
					if (g[name] is null) cur.Remove(name);
					else if (Json.Number(g[name]) is { } v && double.IsFinite(v) && v >= min && v <= max) cur[name] = v;
					else throw new CommandException($"{what} is a number from {N(min)} to {N(max)}.");
				}
			// An emptied sub-object is dropped rather than stored as {}, so Read sees it as absent
			// and uses every default for that group.
			if (cur.Count > 0) own[key] = cur;
			else own.Remove(key);
		}

		One("code", (string?)a["code"], Codes, "The seismic code");
		Num("ag", Json.Number(a["ag"]), 0.01, 1.5, "The design ground acceleration ag (a fraction of g)");
		// The TC membership check must run before Num, because Num only enforces the 0.7 to 1.6
		// range and would accept values between the listed periods; the 1e-9 tolerance lets 1 or
		// 1.0000000001 match 1.0.
		if (a.ContainsKey("tc") && a["tc"] is not null)
		{
			if (Json.Number(a["tc"]) is not { } tc || !TcChoices.Any(x => Math.Abs(x - tc) < 1e-9))
				throw new CommandException("The corner period TC is 0.7, 1.0 or 1.6 s (P100-1/2013 Table 3.1).");
		}
		// Still needed after the check above, to store the value or drop it when given as null.
		Num("tc", Json.Number(a["tc"]), 0.7, 1.6, "TC");
		One("ground", (string?)a["ground"], Grounds, "The ground type");
		// Same split as TC: this rejects 1.5 or any non-integer, which the 1 to 2 range check
		// below would accept; Read then maps anything but 2 back to type 1.
		if (a.ContainsKey("spectrum") && a["spectrum"] is not null && Json.Number(a["spectrum"]) is not (1.0 or 2.0))
			throw new CommandException("The spectrum type is 1 or 2 (EN 1998-1 3.2.2.2).");
		Num("spectrum", Json.Number(a["spectrum"]), 1.0, 2.0, "The spectrum type");
		One("importance", (string?)a["importance"], Classes, "The importance class");
		Num("q", Json.Number(a["q"]), 1.0, 8.0, "The behaviour factor q");
		Num("damping", Json.Number(a["damping"]), 0.005, 0.30, "The damping ratio ξ");
		One("modal", (string?)a["modal"], ModalChoices, "The modal combination");
		One("directions", (string?)a["directions"], DirectionChoices, "The combination of the directions");
		Num("torsion", Json.Number(a["torsion"]), 0.0, 0.20, "The accidental eccentricity (a fraction of the storey's width)");
		Num("modes", Json.Number(a["modes"]), 1, 300, "The modes' limit");
		Parts("cracked", a["cracked"] as JsonObject, new[]
		{
			(Name: "concrete", Min: 0.1, Max: 1.0, What: "Concrete's cracked stiffness factor"),
			(Name: "masonry", Min: 0.1, Max: 1.0, What: "Masonry's cracked stiffness factor"),
		});
		One("diaphragm", (string?)a["diaphragm"], DiaphragmChoices, "The diaphragm");
		Parts("drift", a["drift"] as JsonObject, new[]
		{
			(Name: "sls", Min: 0.001, Max: 0.05, What: "The serviceability drift limit"),
			(Name: "uls", Min: 0.005, Max: 0.10, What: "The ultimate drift limit"),
			(Name: "nu", Min: 0.1, Max: 1.0, What: "The reduction factor ν"),
		});
		Num("snowPsi2", Json.Number(a["snowPsi2"]), 0.0, 1.0, "Snow's ψ2 in the seismic combination");
		// When every key has been cleared the whole `seismic` attribute goes away, leaving the
		// project as if never set and Of returning Default.
		attrs.Remove(Key);
		if (own.Count > 0) attrs[Key] = own;
		ctx.Replace(proj.With(attrs: attrs));
	}
}
