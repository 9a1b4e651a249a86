/*
 * Describes an open-web steel joist as plain numbers: two angle chords, their placement, end seats
 * and the web pattern. JoistChord gives a chord's section as rectangles, an outline and an area,
 * placed below a given top height. JoistSpec carries the whole joist, its named presets, and a
 * JSON round trip. Of falls back on the default preset for each key that is missing or unusable.
 * Problem then checks one rule at a time and reports the first that fails.
 */
namespace Zensaren.Steel;

using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

/// <summary>An angle chord: a leg ("leg") by the stated height, of the stated thickness.</summary>
public sealed record JoistChord(double Leg, double Height, double Thickness, string Flange)
{
	/// <summary>
	/// Each tuple holds two horizontal extents and then two vertical extents, as the code fills
	/// them. The vertical leg and the flange meet without overlap. For a top flange with Leg 0.04,
	/// Height 0.04, Thickness 0.004 and top 0, the leg spans 0 to 0.004 across and -0.04 to 0 up.
	/// The flange spans 0.004 to 0.04 across and -0.004 to 0 up. Any Flange other than "top" is
	/// drawn as a bottom flange.
	/// </summary>
	public IReadOnlyList<(double X, double Y, double W, double H)> Rects(double top)
		=> Flange == "top"
		? new ReadOnlyArray<(double X, double Y, double W, double H)>(new[] { (0, Thickness, top - Height, top), (Thickness, Leg, top - Thickness, top) })
		: new ReadOnlyArray<(double X, double Y, double W, double H)>(new[] { (0, Thickness, top - Height, top), (Thickness, Leg, top - Height, top - Height + Thickness) });

	/* The section outline. */
	public IReadOnlyList<Vec2> Outline(double top)
		=> Flange == "top"
		? new ReadOnlyArray<Vec2>(new Vec2[]
		  {
			new(0, top - Height), new(Thickness, top - Height), new(Thickness, top - Thickness),
			new(Leg, top - Thickness), new(Leg, top), new(0, top),
		  })
		: new ReadOnlyArray<Vec2>(new Vec2[]
		  {
			new(0, top - Height), new(Leg, top - Height), new(Leg, top - Height + Thickness),
			new(Thickness, top - Height + Thickness), new(Thickness, top), new(0, top),
		  });

	/* The section's area, in square metres. */
	public double Area => Leg * Thickness + (Height - Thickness) * Thickness;
}

/// <summary>A joist: two chords and the webs between them.</summary>
public sealed record JoistSpec(
	double Depth,
	JoistChord Top,
	JoistChord Bottom,
	double Gap,
	double TopDrop,
	double BottomSetback,
	double SeatDepth,
	double SeatLength,
	string Webs,
	double WebSize,
	double WebThickness,
	double Panel,
	bool Verticals)
{
	/// <summary>
	/// Of reads its fallbacks from this preset, so it must stay a key of Presets, or the lookup in
	/// Of throws.
	/// </summary>
	public const string DefaultPreset = "OWJ 400";

	/// <summary>
	/// S accepts only these values for "webs". Problem lets "lines" go without a size.
	/// </summary>
	public static readonly string[] WebKinds = { "rod", "angle", "lines" };
	public static readonly string[] Flanges = { "top", "bottom" };
	/// <summary>
	/// The same 19 property names that ToJson writes and Of reads.
	/// </summary>
	public static readonly string[] Keys =
	{
		"depth", "gap", "topLeg", "topHeight", "topThickness", "topFlange", "topDrop",
		"bottomLeg", "bottomHeight", "bottomThickness", "bottomFlange", "bottomSetback", "seatDepth", "seatLength",
		"webs", "webSize", "webThickness", "panel", "verticals",
	};

	/// <summary>
	/// Make passes the panel length as both the bottom setback and the panel. OWJ 400 therefore has
	/// a 0.6 setback, 0.6 panels, rod webs of 0.016, a 0.064 by 0.102 seat and no verticals.
	/// </summary>
	public static readonly IReadOnlyDictionary<string, JoistSpec> Presets = new Dictionary<string, JoistSpec>
	{
		["OWJ 300"] = Make(0.3, new JoistChord(0.035, 0.035, 0.004, "top"), new JoistChord(0.03, 0.03, 0.004, "bottom"), 0.016, 0.5, 0.014),
		["OWJ 400"] = Make(0.4, new JoistChord(0.04, 0.04, 0.004, "top"), new JoistChord(0.035, 0.035, 0.004, "bottom"), 0.018, 0.6, 0.016),
		["OWJ 500"] = Make(0.5, new JoistChord(0.05, 0.05, 0.005, "top"), new JoistChord(0.04, 0.04, 0.004, "bottom"), 0.02, 0.7, 0.018),
		["OWJ 600"] = Make(0.6, new JoistChord(0.06, 0.06, 0.006, "top"), new JoistChord(0.05, 0.05, 0.005, "bottom"), 0.022, 0.8, 0.02),
	};

	/// <summary>
	/// Every preset gets top drop 0, web thickness 0.003 and rod webs.
	/// </summary>
	private static JoistSpec Make(double depth, JoistChord top, JoistChord bottom, double gap, double panel, double rod)
		=> new(depth, top, bottom, gap, 0, panel, 0.064, 0.102, "rod", rod, 0.003, panel, false);

	/// <summary>
	/// Numbers are rounded to six decimals by R, so Of(ToJson()) can differ from the original in
	/// the seventh decimal.
	/// </summary>
	public JsonObject ToJson() => new()
	{
		["depth"] = R(Depth), ["gap"] = R(Gap),
		["topLeg"] = R(Top.Leg), ["topHeight"] = R(Top.Height), ["topThickness"] = R(Top.Thickness), ["topFlange"] = Top.Flange, ["topDrop"] = R(TopDrop),
		["bottomLeg"] = R(Bottom.Leg), ["bottomHeight"] = R(Bottom.Height), ["bottomThickness"] = R(Bottom.Thickness), ["bottomFlange"] = Bottom.Flange, ["bottomSetback"] = R(BottomSetback),
		["seatDepth"] = R(SeatDepth), ["seatLength"] = R(SeatLength),
		["webs"] = Webs, ["webSize"] = R(WebSize), ["webThickness"] = R(WebThickness), ["panel"] = R(Panel), ["verticals"] = Verticals,
	};

	public static JoistSpec Of(JsonObject? a)
	{
		// When Json.Number yields null, the preset value is used instead.
		double N(string k, double dv) => Json.Number(a?[k]) ?? dv;
		// Only a value that is a member of the allowed list is taken. A missing key, an object or
		// an unknown word gives the default.
		string S(string k, string dv, string[] allowed)
			=> (string?)(a?[k] as JsonValue) is { } t && Array.Exists(allowed, x => x == t) ? t : dv;
		var d = Presets[DefaultPreset];
		// "verticals" is taken only when it reads as a JSON boolean.
		return new JoistSpec(
			N("depth", d.Depth),
			new JoistChord(N("topLeg", d.Top.Leg), N("topHeight", d.Top.Height), N("topThickness", d.Top.Thickness), S("topFlange", d.Top.Flange, Flanges)),
			new JoistChord(N("bottomLeg", d.Bottom.Leg), N("bottomHeight", d.Bottom.Height), N("bottomThickness", d.Bottom.Thickness), S("bottomFlange", d.Bottom.Flange, Flanges)),
			N("gap", d.Gap), N("topDrop", d.TopDrop), N("bottomSetback", d.BottomSetback),
			N("seatDepth", d.SeatDepth), N("seatLength", d.SeatLength),
			S("webs", d.Webs, WebKinds), N("webSize", d.WebSize), N("webThickness", d.WebThickness), N("panel", d.Panel),
			a?["verticals"] is JsonValue b && b.TryGetValue<bool>(out var v) ? v : d.Verticals);
	}

	/* What is wrong with the joist, or null when there is nothing. */
	public string? Problem()
	{
		// The tests are written negated so that NaN fails them and is reported. Only the first
		// failing rule is returned, so the order of the checks decides the message.
		if (!(Depth >= 0.05 && Depth <= 3))
		{
			return "A joist is 50 mm to 3 m deep.";
		}
		foreach (var (chord, where) in new[] { (Top, "top"), (Bottom, "bottom") })
		{
			if (!(chord.Thickness > 0 && chord.Leg > chord.Thickness && chord.Height > chord.Thickness))
			{
				return $"The {where} chord's angles need legs longer than they are thick.";
			}
		}
		if (!(Gap >= 0 && Gap <= Depth))
		{
			return "The angles' gap is 0 or more, less than the joist's depth.";
		}
		// For OWJ 400 the sum is 0 + 0.04 + 0.035 = 0.075, which is within the 0.4 depth.
		if (TopDrop < 0 || TopDrop + Top.Height + Bottom.Height > Depth)
		{
			return "The two chords must fit in the joist's depth, the top one under its top.";
		}
		if (BottomSetback < 0)
		{
			return "The bottom chord's setback is 0 or more.";
		}
		if (SeatDepth < 0 || SeatLength < 0 || SeatDepth > Depth)
		{
			return "A seat is 0 or more deep and long, no deeper than the joist.";
		}
		// Line webs are drawn without bars, so only "rod" and "angle" need a positive size.
		if (Webs != "lines" && !(WebSize > 0))
		{
			return "Webs of bars or angles need a size.";
		}
		// An angle web's thickness must stay strictly below its leg.
		if (Webs == "angle" && !(WebThickness > 0 && WebThickness < WebSize))
		{
			return "Angle webs need a thickness less than their leg.";
		}
		if (!(Panel >= 0.05))
		{
			return "A panel is 50 mm long at least.";
		}
		return null;
	}

	/* The work lines through the middle of each chord, measured down from the joist's top. */
	public (double Top, double Bottom) WorkLines => (-TopDrop - Top.Height / 2, -Depth + Bottom.Height / 2);

	/// <summary>
	/// Six decimals keeps metres to the micrometre.
	/// </summary>
	private static double R(double v) => Math.Round(v, 6);
}
