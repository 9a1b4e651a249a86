/*
 * Describes a structural section profile by kind, measurements in metres and material, and
 * converts it four ways: to a drawing shape, to a map card JSON, to a wire JSON form, and back
 * from that form. From parses the wire form, resolves the kind through KindOf and fills missing
 * sizes. ToJson writes only positive measurements, and From reads absent ones as 0, so zeros
 * survive the round trip. Problem then applies the size rules of each kind.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform.Analysis;

namespace Zensaren.Platform.ProfileLibraries;

/// A profile, by its kind and its measurements in metres, with its material and
/// the measurements as they were given. `Rings` is only for an arbitrary outline;
/// `Family` and `Standard` say where the profile came from.
public sealed record SectionProfile
{ public static readonly string[] Kinds = new[]
	{ "I", "asymI", "U", "T", "L", "RHS", "CHS", "C", "Z", "SIGMA", "rectangle", "circle", "ellipse", "outline" };

	/// The densities by material, kg/m³; `other` has none.
	public static readonly IReadOnlyDictionary<string, double> Densities =
		new Dictionary<string, double>
		{ [ "steel" ] = 7850, [ "aluminium" ] = 2700, [ "timber" ] = 470,
			[ "concrete" ] = 2500, [ "pvc" ] = 1400, [ "stainless" ] = 7900, [ "other" ] = 0 };

	public required string Name { get; init; }

	/// `I`, `asymI`, `U`, `T`, `L`, `RHS`, `CHS`, `C`, `Z`, `SIGMA`, `rectangle`, `circle`, `ellipse`, `outline`.
	public required string Kind { get; init; }

	public double H { get; init; }
	public double B { get; init; }
	public double Tw { get; init; }
	public double Tf { get; init; }
	public double R1 { get; init; }
	public double R2 { get; init; }
	public double Lip { get; init; }
	public double Slope { get; init; }
	public double B2 { get; init; }
	public double Tf2 { get; init; }

	public IReadOnlyList<IReadOnlyList<Vec2>>? Rings { get; init; }
	public string? Family { get; init; }
	public string? Standard { get; init; }
	public string Material { get; init; } = "steel";
	public string? Category { get; init; }
	public double? Density { get; init; }
	public string? Source { get; init; }

	/// The measurements as given — empty when none were.
	public IReadOnlyDictionary<string, double> Given { get; init; } = new Dictionary<string, double>();

	/// The profile's own density, else its material's.
	public double DensityOrDefault => Density ?? Densities.GetValueOrDefault(Material, 0);

	/// <summary>
	/// True for ten fixed kinds; a C counts only with a lip and a Z only without one, while SIGMA
	/// and outline never count.
	/// </summary>
	public bool HasIfcForm => Kind switch
	{
		"I" or "asymI" or "U" or "T" or "L" or "RHS" or "CHS" or "rectangle" or "circle" or "ellipse" => true,
		"C" => Lip > 0,
		"Z" => Lip <= 0,
		_ => false
	};

	/// <summary>
	/// Circles and CHS take their depth from B. Toe uses R2 when it is positive. Otherwise an L
	/// gets half of R1 (R1 0.012 gives 0.006), an RHS gets R1 − Tw floored at 0 (R1 0.010 and Tw
	/// 0.004 give 0.006), and every other kind gets 0.
	/// </summary>
	public SectionShape Shape() =>
		new(Kind, B, Kind is "circle" or "CHS" ? B : H, Tw, Tf, Lip, Name)
		{
			Root = R1,
			Toe = R2 > 0 ? R2 : Kind == "L" ? R1 / 2 : Kind == "RHS" ? Math.Max(R1 - Tw, 0) : 0,
			Slope = Slope,
			Width2 = B2,
			Flange2 = Tf2,
			Rings = Rings,
			Standard = Standard,
			Family = Family
		};

	/// The map card's JSON — an asymmetric I and an ellipse go as their drawn outline.
	public JsonObject SectionJson(string? profileId = null)
	{
		var o = new JsonObject();
		switch (Kind)
		{
			case "asymI":
			case "ellipse":
				o["kind"] = "outline";
				o["rings"] = RingsJson(Outline());
				break;
			case "outline":
				o["kind"] = "outline";
				o["rings"] = RingsJson(Rings ?? Array.Empty<IReadOnlyList<Vec2>>());
				break;
			default:
				o["kind"] = Kind;
				break;
		}
		o["width"] = Math.Max(B, B2);
		o["depth"] = Kind is "circle" or "CHS" ? B : H;
		// Solid shapes and kinds sent as outlines carry no web or flange thickness.
		if (Kind is not ("rectangle" or "circle" or "ellipse" or "outline" or "asymI"))
		{
			o["web"] = Tw;
			o["flange"] = Tf;
		}
		if (Lip > 0) o["lip"] = Lip;
		o["name"] = Name;
		if (R1 > 0) o["r1"] = R1;
		if (R2 > 0) o["r2"] = R2;
		if (Slope > 0) o["slope"] = Slope;
		if (Standard != null) o["standard"] = Standard;
		if (Family != null) o["family"] = Family;
		if (profileId != null) o["profileId"] = profileId;
		return o;
	}

	public IReadOnlyList<IReadOnlyList<Vec2>> Outline() => Drawing.Rings(this);

	/// <summary>
	/// Each ring becomes an array of [x, y] pairs rounded to 7 decimals.
	/// </summary>
	public static JsonArray RingsJson(IEnumerable<IReadOnlyList<Vec2>> rings) =>
		new(rings.Select(r => (JsonNode)new JsonArray(r.Select(p =>
			(JsonNode)new JsonArray(Math.Round(p.X, 7), Math.Round(p.Y, 7))).ToArray())).ToArray());

	/// The display name — each measurement in millimetres.
	public static string LabelOf(string kind, double h, double b, double tw, double tf)
	{
		// Converts metres to millimetres with at most one decimal and an invariant dot, so 0.0055
		// prints as "5.5"; an RHS with h = b = 0.1 and tw = 0.005 is labelled "SHS 100×100×5".
		static string M(double v) => (v * 1000).ToString("0.#", CultureInfo.InvariantCulture);
		return kind switch
		{
			"CHS" => "CHS " + M(b) + "×" + M(tw),
			"RHS" => $"{(Math.Abs(h - b) < 1e-9 ? "SHS" : "RHS")} {M(h)}×{M(b)}×{M(tw)}",
			"L" => $"L {M(h)}×{M(b)}×{M(tw)}",
			"circle" => "Ø" + M(b),
			"rectangle" => M(b) + "×" + M(h),
			"C" or "Z" => $"{kind} {M(h)}×{M(b)}×{M(tw)}",
			"SIGMA" => $"Σ {M(h)}×{M(b)}×{M(tw)}",
			"outline" => "Outline " + M(h) + "×" + M(b),
			_ => $"{kind} {M(h)}×{M(b)}×{M(tw)}×{M(tf)}"
		};
	}

	/// Rounds to a nano-unit, so the binary floats don't print as noise.
	private static double R(double v) => Math.Round(v, 9);

	/// A profile's wire form — round-trips through [From].
	public JsonObject ToJson()
	{
		// Material is always written, but density only when the profile sets its own, so a
		// material default is not frozen into the wire form.
		var o = new JsonObject { ["name"] = Name, ["kind"] = Kind };
		if (Family != null) o["family"] = Family;
		if (Standard != null) o["standard"] = Standard;
		o["material"] = Material;
		if (Category != null) o["category"] = Category;
		if (Density is double density) o["density"] = density;
		// Zero or negative measurements are left out and read back as 0 by From.
		if (H > 0) o["h"] = R(H);
		if (B > 0) o["b"] = R(B);
		if (Tw > 0) o["tw"] = R(Tw);
		if (Tf > 0) o["tf"] = R(Tf);
		if (R1 > 0) o["r1"] = R(R1);
		if (R2 > 0) o["r2"] = R(R2);
		if (Lip > 0) o["lip"] = R(Lip);
		if (Slope > 0) o["slope"] = R(Slope);
		if (B2 > 0) o["b2"] = R(B2);
		if (Tf2 > 0) o["tf2"] = R(Tf2);
		if (Rings is { Count: > 0 } rings) o["rings"] = RingsJson(rings);
		// Given values follow the order of ProfileProps.Keys and are rounded to 15 decimals.
		if (Given.Count > 0)
			o["props"] = new JsonObject(Given
				.OrderBy(k => Array.IndexOf(ProfileProps.Keys, k.Key))
				.Select(k => KeyValuePair.Create<string, JsonNode?>(k.Key, JsonValue.Create(Math.Round(k.Value, 15)))));
		if (Source != null) o["source"] = Source;
		return o;
	}

	/// Reads the wire form back; null without an object or a name.
	public static SectionProfile? From(JsonNode? n)
	{
		var o = n as JsonObject;
		// Yields 0 when a key is absent or not a number; it is called only after the null check
		// below, which is what makes the o! safe.
		double N(string k) => Json.Number(o![k]) ?? 0;
		if (o == null || (string?)o["name"] is not { Length: > 0 } name) return null;
		// A missing or unrecognised kind becomes an outline.
		var kind = KindOf((string?)o["kind"]) ?? "outline";
		var given = new Dictionary<string, double>();
		// Only finite numbers under keys listed in ProfileProps.Keys are kept as given
		// measurements.
		if (o["props"] is JsonObject props)
			foreach (var (key, value) in props)
				if (Json.Number(value) is double v && double.IsFinite(v) && ProfileProps.Keys.Contains(key))
					given[key] = v;
		var material = (string?)o["material"];
		var p = new SectionProfile
		{
			Name = name.Trim(), Kind = kind,
			H = N("h"), B = N("b"), Tw = N("tw"), Tf = N("tf"), R1 = N("r1"), R2 = N("r2"),
			Lip = N("lip"), Slope = N("slope"), B2 = N("b2"), Tf2 = N("tf2"),
			Rings = RingsFrom(o["rings"]),
			Family = (string?)o["family"], Standard = (string?)o["standard"],
			Material = material is { Length: > 0 } ? material : "steel",
			Category = (string?)o["category"],
			Density = Json.Number(o["density"]),
			Source = (string?)o["source"],
			Given = given
		};
		// Either size alone fills both, so a CHS stored with only h = 0.1 ends with b = 0.1 as
		// well.
		if (kind is "circle" or "CHS" && p.B <= 0) p = p with { B = p.H };
		if (kind is "circle" or "CHS" && p.H <= 0) p = p with { H = p.B };
		// Without a usable size, an outline takes the bounding box of all its ring points; points
		// (0, 0) and (0.2, 0.1) give B 0.2 and H 0.1.
		if (kind == "outline" && p.Rings is { Count: > 0 } rings && (p.H <= 0 || p.B <= 0))
		{
			var points = rings.SelectMany(x => x).ToList();
			p = p with
			{
				B = points.Max(q => q.X) - points.Min(q => q.X),
				H = points.Max(q => q.Y) - points.Min(q => q.Y)
			};
		}
		return p;
	}

	private static IReadOnlyList<IReadOnlyList<Vec2>>? RingsFrom(JsonNode? n)
	{
		if (n is not JsonArray a) return null;
		// Rings of fewer than three points are dropped, and null replaces an empty list, so Rings
		// from here is null or non-empty.
		var rings = a.OfType<JsonArray>().Select(r => Args.StoredPoints(r)).Where(r => r.Count >= 3).ToList();
		return rings.Count > 0 ? rings : null;
	}

	/// The kind a spelling names — any case of a kind, or a common alias; null for none.
	public static string? KindOf(string? s)
	{
		if (string.IsNullOrWhiteSpace(s)) return null;
		var t = s.Trim();
		// Any letter case of a kind returns its canonical spelling, so "rhs" gives "RHS". Aliases
		// are then matched upper-cased, so "shs" gives "RHS" and "bar" gives "circle".
		foreach (var k in Kinds)
			if (string.Equals(k, t, StringComparison.OrdinalIgnoreCase)) return k;
		return t.ToUpperInvariant() switch
		{
			"H" => "I",
			"SHS" => "RHS",
			"SIGMA" or "Σ" => "SIGMA",
			"RECT" => "rectangle",
			"BAR" or "ROUND" => "circle",
			"ARBITRARY" => "outline",
			_ => null
		};
	}

	/// What is wrong with the profile, or null when nothing is.
	public string? Problem()
	{
		// This comparison is case-sensitive, so a Kind set directly as "rhs" is rejected here.
		if (!Kinds.Contains(Kind)) return $"„{Name}”: an unknown kind „{Kind}”.";
		if (Kind == "outline")
		{
			// An outline is valid with at least one ring of three or more points whose absolute
			// signed area exceeds 1e-12; its H and B are not checked.
			if (Rings is not { Count: > 0 } rings
				|| !rings.Any(x => x.Count >= 3 && Math.Abs(Polygon2.SignedArea(x)) > 1e-12))
				return "„" + Name + "”: its outline encloses no area.";
			return null;
		}
		// The negated comparisons make NaN sizes fail as well.
		if (!(H > 0) || !(B > 0)) return "„" + Name + "”: it needs a depth and a width.";
		switch (Kind)
		{
			case "I":
			case "asymI":
			case "T":
			case "U":
				// Two flanges must fit inside the depth, so H 0.2 with Tf 0.1 fails.
				if (!(Tw > 0) || !(Tf > 0) || !(Tw < B) || !(2 * Tf < H))
					return "„" + Name + "”: its web and flanges must be thinner than it.";
				break;
			case "L":
				if (!(Tw > 0) || !(Tw < Math.Min(H, B)))
					return "„" + Name + "”: its legs must be thinner than they are long.";
				break;
			case "RHS":
			case "CHS":
				// Two walls must fit within the smaller side; for a CHS both sides are the
				// diameter once From has filled them.
				if (!(Tw > 0) || !(2 * Tw < Math.Min(H, B)))
					return "„" + Name + "”: its wall must be thinner than half of it.";
				break;
			case "C":
			case "Z":
			case "SIGMA":
				// A lip of zero is allowed, but it must stay under half the depth, and two sheet
				// thicknesses must fit within the width.
				if (!(Tw > 0) || !(2 * Tw < B) || !(Lip >= 0) || !(Lip < H / 2))
					return "„" + Name + "”: its sheet must be thinner than its flanges, its lips shorter than half its depth.";
				break;
		}
		return null;
	}
}
