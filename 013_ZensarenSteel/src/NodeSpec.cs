using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Zensaren.Structure;

namespace Zensaren.Steel;

/// <summary>
/// The resolved atom the node footprints draw from.  Every field is
/// always present, so the footprint functions never test for null and
/// the header can present the resolution exactly as the body computes
/// it.
/// </summary>
public sealed record NodeSpec(
	double Plate, double Bolt, string Grade, int Rows, int Cols,
	double Edge, double Pitch, double Gauge, double Extension,
	bool Stiffeners, string Base, string Anchor, int Anchors,
	double AnchorLength, double Grout, double Gap, bool RowsGiven)
{
	/// <summary>
	/// The hole clearance zones for a bolt diameter, as millimetres:
	/// the bolt cutoff (null the default for anything larger) and its
	/// +mm.  One table for the designer and the drawings; a caller's
	/// rule set, where given, replaces it.  An exact fit (24 mm in a
	/// 24 table) falls in that row.
	/// </summary>
	public static readonly (double? bolt, double plus)[] Clearances =
	[
		(14.0, 1.0), (24.0, 2.0), (null, 3.0),
	];

	public static double Hole(double bolt, IReadOnlyList<(double? bolt, double plus)>? clearances = null)
	{
		// The millimetre comparison allows 1e-9 so an exact fit stays in its row: 0.024 gives
		// 0.026, while 0.027 gives 0.030.
		var mm = bolt * 1000;
		foreach (var (cutoff, plus) in clearances ?? Clearances)
			if (cutoff is null || mm <= cutoff + 1e-9)
				return bolt + plus / 1000;
		// Reached only when no row has a null cutoff: a larger bolt takes the last row's
		// clearance. The list must not be empty.
		var set = clearances ?? Clearances;
		return bolt + set[^1].plus / 1000;
	}

	/// <summary>
	/// Round up to the stock increment (the body's up): 5 mm for the
	/// edge, pitch or plate, 10 mm for the extension, 50 mm (an exact
	/// multiple) for an anchor length.
	/// </summary>
	private static double Up5(double m) =>
		Math.Ceiling(m * 1000 / 5 - 1e-9) * 5 / 1000;
	/// <summary>
	/// This rounds up to 10 mm (0.081 becomes 0.09), despite the 5 mm naming of its neighbours.
	/// </summary>
	private static double Up10(double m) =>
		Math.Ceiling(m * 100 - 1e-9) / 100;
	/// <summary>
	/// This rounds up to 50 mm: a 24 mm straight anchor is 0.72, which becomes 0.75.
	/// </summary>
	private static double Up50(double m) =>
		Math.Ceiling(m * 20 - 1e-9) / 20;

	/// <summary>
	/// Resolve a node over the physics defaults.  Explicit solver
	/// params win; anything unset falls out of the section: the bolt,
	/// plate and anchors scale with its depth, the gauge with its
	/// width, and the anchor length follows the bolt diameter.
	/// </summary>
	public static NodeSpec Resolve(string kind, Section bolted, NodeParams p, IReadOnlyList<(double? bolt, double plus)>? clearances = null)
	{
		var depth = bolted.Depth;
		var isBase = kind == "base";
		var fixedBase = isBase && (p.Base ?? "pinned") == "fixed";

		// bolt and its hole: each connection kind has its own sizes,
		// stepped by the section depth; anything else goes by depth alone.
		var bolt = p.Bolt ?? (isBase ? fixedBase ? depth < 0.5 ? 0.024 : 0.03 : depth < 0.4 ? 0.020 : 0.024
			: kind == "post" ? 0.016 : kind == "cleat" ? depth < 0.25 ? 0.012 : 0.016
			: kind == "gusset" ? depth < 0.07 ? 0.012 : 0.016
			: kind == "fly" ? 0.012 : depth < 0.3 ? 0.016 : depth < 0.45 ? 0.020 : depth < 0.6 ? 0.024 : 0.027);
		var hole = Hole(bolt, clearances);

		// positions: pitch >= 3 holes or 60 mm, edge >= 1.5 holes, both
		// rounded up to 5 mm; the gauge spans the section width less two
		// edges, to 5 mm, held within 70-140 mm.
		var edge = p.Edge ?? Up5(1.5 * hole);
		// For a 20 mm bolt the hole is 0.022, so the pitch is max(0.066, 0.060) rounded up to
		// 0.070, and the edge is 0.033 rounded up to 0.035.
		var pitch = p.Pitch ?? Up5(Math.Max(3 * hole, 0.060));
		var plate = p.Plate ?? (isBase ? fixedBase ? depth < 0.5 ? 0.030 : 0.040 : depth < 0.4 ? 0.020 : 0.025
			: kind == "post" || kind == "gusset" ? 0.010 : kind == "cleat" ? depth < 0.25 ? 0.008 : 0.010
			: kind == "fly" ? 0.006 : Math.Max(0.012, Up5(bolt)));
		var bw = bolted.Width;
		// This rounds to the nearest 5 mm, not up. A 0.2 width with a 0.035 edge gives 0.13.
		var gauge = p.Gauge ?? Math.Clamp(Math.Round((bw - 2 * edge) * 200) / 200, 0.070, 0.140);

		// anchors: a fixed base takes 4 below 400 mm depth, 6 below
		// 600 mm, else 8; otherwise 2 below 300 mm, else 4.  A pinned
		// base keeps at most four, a fixed base at least four.  The
		// anchor length is 30 bolt diameters straight, 25 hooked, 20
		// with a plate, rounded up to 50 mm.
		var anchors = p.Anchors ?? (fixedBase ? depth < 0.4 ? 4 : depth < 0.6 ? 6 : 8 : depth < 0.3 ? 2 : 4);
		// These clamps also apply to an explicit Anchors value, but only for a base; other kinds
		// keep whatever count resolves.
		if (isBase && !fixedBase && anchors > 4) anchors = 4;
		if (isBase && fixedBase && anchors < 4) anchors = 4;
		var anchor = p.Anchor ?? "straight";
		var anchorLength = p.AnchorLength ?? Up50(bolt * (anchor == "hooked" ? 25 : anchor == "plate" ? 20 : 30));
		var grade = p.Grade ?? (isBase ? "5.6" : "8.8");

		// Rows stays 0 when unset. RowsGiven records whether the caller chose the rows, since 0
		// alone cannot tell.
		return new NodeSpec(
			plate, bolt, grade, p.Rows ?? 0, p.Cols ?? 2,
			edge, pitch, gauge,
			p.Extension ?? (kind == "eaves" ? Up10(2 * edge + 0.010) : 0),
			p.Stiffeners ?? kind == "eaves" || fixedBase, fixedBase ? "fixed" : "pinned", anchor,
			anchors, anchorLength, p.Grout ?? 0.030, p.Gap ?? 0.020, p.Rows is not null);
	}

	public JsonObject ToJson() => new()
	{
		["plate"] = Plate, ["bolt"] = Bolt, ["grade"] = Grade,
		["rows"] = Rows, ["cols"] = Cols, ["edge"] = Edge,
		["pitch"] = Pitch, ["gauge"] = Gauge, ["extension"] = Extension,
		["stiffeners"] = Stiffeners, ["base"] = Base, ["anchor"] = Anchor,
		["anchors"] = Anchors, ["anchorLength"] = AnchorLength,
		["grout"] = Grout, ["gap"] = Gap,
	};
}
