using System.Text.Json.Nodes;

namespace Zensaren.Drawing.Views;

// One edge of the view range's top/bottom/depth. `level` names what the offset
// is measured from: "self" is this view's own level, "above"/"below" the
// nearest level above or below it, and "unlimited" leaves the edge unbounded.
public sealed record RangeEdge(string Level, double Offset)
{
	public static readonly string[] Levels = { "self", "above", "below", "unlimited" };

	public static RangeEdge? From(JsonNode? n)
	{
		if (n is not JsonObject o) return null;
		string? level = (string?)o["level"];
		if (level is null || !Levels.Contains(level)) return null;
		return new RangeEdge(level, Model.Json.Number(o["offset"]) ?? 0);
	}

	public JsonObject ToJson() => new()
	{
		["level"]  = Level,
		["offset"] = Offset,
	};
}

// Top, bottom, view depth — the three planes that, with the cut, bound a view
// vertically.
public sealed record ViewRange(RangeEdge Top, RangeEdge Bottom, RangeEdge Depth)
{
	public static ViewRange? From(JsonNode? n)
	{
		if (n is not JsonObject o) return null;
		var t = RangeEdge.From(o["top"]);
		var b = RangeEdge.From(o["bottom"]);
		var d = RangeEdge.From(o["depth"]);
		if (t is null || b is null || d is null) return null;
		return new ViewRange(t, b, d);
	}

	public JsonObject ToJson() => new()
	{
		["top"]    = Top.ToJson(),
		["bottom"] = Bottom.ToJson(),
		["depth"]  = Depth.ToJson(),
	};
}

// A view range resolved against the level list to absolute heights; a null
// edge means "beyond any level" (unlimited).
public sealed record ResolvedRange(
	double Cut, double? Top, double Bottom, double? Depth);

// The plan's screens as distances from the cut plane: how far the range
// reaches below and above it, and, when the view depth lies below the bottom,
// the distance below the cut where the beyond-the-range band starts.
public sealed record RangeBands(double Below, double Above, double? BeyondFrom);

public static class ViewRanges
{
	// Cap for the "unlimited" edge distances.
	public const double Unlimited = 10000;
	public const double MergeLevels = 0.25;

	// The default range: top at the level above, bottom and view depth on the
	// same plane, viewDepth below the cut, or at the view's own level when no
	// non-negative view depth is given.
	public static ViewRange Default(double cutHeight, double? viewDepth = null)
	{
		// A view depth of 5 at cut height 4 gives offset -1, one unit under the own level.
		double low = viewDepth is double d && d >= 0 ? cutHeight - d : 0;
		return new ViewRange(
			new RangeEdge("above", 0),
			new RangeEdge("self", low),
			new RangeEdge("self", low));
	}

	// "above" is the nearest level at or above own+0.25 (a level within a
	// quarter foot of your own is the same storey); "below" the nearest at or
	// below own−0.25, falling back to the own level. A null result means
	// "beyond any level" — the unlimited plane.
	static double? LevelAt(RangeEdge edge, double own, IReadOnlyList<double> levels)
	{
		if (edge.Level == "unlimited") return null;
		var sorted = levels.OrderBy(x => x).ToList();
		if (edge.Level == "above")
		{
			// The 1e-6 slack lets a level exactly 0.25 above count as "above"; with no such level
			// the edge is unbounded and resolves to null.
			double v = sorted.FirstOrDefault(l => l >= own + MergeLevels - 1e-6, double.NaN);
			return double.IsNaN(v) ? null : v + edge.Offset;
		}
		if (edge.Level == "below")
		{
			double v = sorted.LastOrDefault(l => l <= own - MergeLevels + 1e-6, double.NaN);
			// Unlike "above", a missing lower level falls back to the own level instead of going
			// unlimited, so "below" never yields null.
			return (double.IsNaN(v) ? own : v) + edge.Offset;
		}
		return own + edge.Offset;
	}

	// An absent range resolves as the conventional default (see Default).
	public static ResolvedRange Resolve(
		double level, double cutHeight, ViewRange? range, IReadOnlyList<double> levels)
	{
		// Here the default ignores any view depth, so bottom and depth sit at the own level.
		range ??= Default(cutHeight);
		double cut = level + cutHeight;
		double? top = LevelAt(range.Top, level, levels);
		double? bottom = LevelAt(range.Bottom, level, levels);
		double? depth = LevelAt(range.Depth, level, levels);
		// An unlimited bottom is pinned to the view's own level, since ResolvedRange.Bottom cannot
		// be null.
		return new ResolvedRange(cut, top, bottom ?? level, depth);
	}

	// A geometrically nonsensical range — top under the cut, bottom above
	// it, or a depth plane above its bottom. These are only reported.
	public static List<string> Problems(ResolvedRange r)
	{
		var problems = new List<string>();
		if (r.Top is double top && top < r.Cut - 1e-6)
			problems.Add("topBelowCut");
		if (r.Bottom > r.Cut + 1e-6) problems.Add("bottomAboveCut");
		if (r.Depth is double depth && depth > r.Bottom + 1e-6)
			problems.Add("depthAboveBottom");
		return problems;
	}

	// The plan's screens measured from the cut plane (see RangeBands); an
	// unlimited top reaches the full cap, and a beyond-the-range band exists
	// only when the view depth lies below the bottom.
	public static RangeBands Bands(ResolvedRange r)
	{
		// An unlimited depth becomes a plane 10000 below the cut, so the below distance stays
		// finite.
		double depth = r.Depth ?? r.Cut - Unlimited;
		double middle = Math.Min(r.Bottom, r.Cut);
		// The range below the cut ends at whichever is lower of depth and bottom, and never above
		// the cut; e.g. cut 4, bottom 0, depth -2 gives 6.
		double below = Math.Max(0, r.Cut - Math.Min(depth, middle));
		double above = r.Top is double top ? Math.Max(0, top - r.Cut) : Unlimited;
		// The beyond band starts at the bottom, or at the cut when the bottom lies above it; with
		// cut 4 and bottom 0 it starts 4 below the cut.
		double? beyond = depth < middle - 1e-6 ? r.Cut - middle : null;
		return new RangeBands(below, above, beyond);
	}
}
