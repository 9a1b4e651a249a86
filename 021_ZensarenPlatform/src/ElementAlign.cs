using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// Shared core of "element.align": lines up elements to the line a reference gives.
/// </summary>
/// <remarks>
/// The caller gives two points of the reference line and two points of the line to line up with
/// it. A reference on a grid axis or a reference plane can also hold the alignment as a lock.
/// </remarks>
public static class ElementAlign
{
	/// <summary>The angle between two lines a move can still line up, in radians (0.1&#160;degree).</summary>
	public const double AngleTolerance = 0.0017453292519943296;

	/// <summary>
	/// The translation that lines an element's line up with a reference line, both given by two
	/// points: the reference's direction is taken as it points, the moved line only up to its sign.
	/// Null when the lines are not parallel (within <see cref="AngleTolerance"/>): an element is
	/// lined up without turning, so the directions must already agree.
	/// </summary>
	public static Vec2? Offset(Vec2 ra, Vec2 rb, Vec2 la, Vec2 lb)
	{
		var dr = (rb - ra).Normalized();
		var dl = (lb - la).Normalized();
		// Only the reference's direction sets the normal, so the offset does not depend on which
		// way the moved line was drawn.
		var d = dr;
		// The cross product of unit vectors is the sine of the angle between them, and its
		// absolute value ignores the moved line's sign. So a moved line pointing the other way
		// still counts as parallel.
		if (Math.Abs(Vec2.Cross(d, dl)) > Math.Sin(AngleTolerance)) return null;
		var n = d.Perp;
		// Only the part of ra - la across the reference is kept. With the reference on the x axis
		// and la at (3, -2), the offset is (0, 2).
		return n * Vec2.Dot(ra - la, n);
	}

	/// <summary>
	/// Moves one or more elements onto a reference line. With "rotate", when the lines are not
	/// parallel, the elements first turn in plan about the "pivot" (projected onto the moved line,
	/// or the moved line's middle if not given) until the lines are parallel; the turn and the move
	/// are separate steps. With "lock", the elements are then locked to the reference.
	/// </summary>
	public static JsonObject Run(ICommandContext ctx, JsonObject a)
	{
		var ids = Args.Ids(a).ToList();
		if (ids.Count == 0) throw new CommandException("Pick the element to align.");
		var (ra, rb) = Line(a["reference"], "reference");
		var (la, lb) = Line(a["line"], "line to align");
		string? refId = (string?)a["referenceId"];
		if (refId is not null && ids.Contains(refId)) throw new CommandException("Pick a line on another element: the reference stays where it is.");
		// The lock target is found before anything is moved, so a reference that cannot be locked
		// fails with the model untouched.
		JsonObject? locked = a["lock"] is JsonValue lv && lv.TryGetValue(out bool want) && want
			? (LockTarget(ctx.Model, refId) ?? throw new CommandException("Only a grid axis or a reference plane keeps an alignment locked: align without the lock."))
			: null;
		var r = new JsonObject { ["ids"] = new JsonArray([.. ids.Select(x => (JsonNode)x)]) };
		ElementTransform.Result? turned = null;
		if (Offset(ra, rb, la, lb) is null && a["rotate"] is JsonValue rv && rv.TryGetValue(out bool rot) && rot)
		{
			if (a["frame"] is not null) throw new CommandException("Elements turn in a plan: in a section or an elevation, pick a line parallel to the reference.");
			// A door or a window turns only with its wall: say so before turning anything.
			foreach (string id in ids)
				if (ctx.Model.RelatingOf(id, "IfcRelFillsElement") is not null) throw new CommandException("A door or a window turns with its wall: pick a line on it parallel to the reference.");
			// The turn that makes the lines parallel: the moved line's direction against the reference's.
			var dr = (rb - ra).Normalized();
			var dl = (lb - la).Normalized();
			// This is the signed angle from the moved line to the reference, in (-π, π].
			double turn = Math.Atan2(Vec2.Cross(dl, dr), Vec2.Dot(dl, dr));
			// The turn is folded into (-π/2, π/2], since a line matches its reverse. A turn of
			// 170° becomes -10°.
			if (turn > Math.PI / 2) turn -= Math.PI;
			else if (turn <= -Math.PI / 2) turn += Math.PI;
			// A given pivot is projected onto the moved line, so the moved line still passes
			// through it after the turn.
			var pivot = (Args.TryPoint(a["pivot"]) is Vec2 p ? la + dl * Vec2.Dot(p - la, dl) : (la + lb) * 0.5);
			Vec2 Turn(Vec2 q) { var (cx, sy) = (Math.Cos(turn), Math.Sin(turn)); var v = q - pivot; return pivot + new Vec2(v.X * cx - v.Y * sy, v.X * sy + v.Y * cx); }
			// The turn, as a step of its own.
			double degrees = turn * 180 / Math.PI;
			var t = new JsonObject { ["ids"] = new JsonArray([.. ids.Select(x => (JsonNode)x)]), ["op"] = "rotate", ["center"] = new JsonArray((JsonNode)pivot.X, (JsonNode)pivot.Y), ["angle"] = degrees };
			turned = ElementTransform.Run(ctx, t);
			(la, lb) = (Turn(la), Turn(lb));
			r["turned"] = Math.Round(degrees, 9);
		}
		if (Offset(ra, rb, la, lb) is not Vec2 off) throw new CommandException("The lines are not parallel: Align moves an element square to the reference, so pick a line parallel to it (Rotate it first).");
		r["by"] = new JsonArray((JsonNode)off.X, (JsonNode)off.Y);
		// A move shorter than 1e-9 is skipped. After a turn alone, what the turned elements meet
		// is still joined.
		if (off.Length > 1e-9)
		{
			var t = new JsonObject { ["ids"] = new JsonArray([.. ids.Select(x => (JsonNode)x)]), ["op"] = "move", ["by"] = new JsonArray((JsonNode)off.X, (JsonNode)off.Y) };
			if (a["frame"] is JsonObject f) t["frame"] = f.DeepClone();
			var moved = ElementTransform.Run(ctx, t);
			// Join what the moved elements now meet.
			ElementTransform.JoinWhatMeets(ctx, moved);
		}
		else if (turned is not null) ElementTransform.JoinWhatMeets(ctx, turned);
		if (locked is not null)
		{
			// The lock comes last, after the turn and the move have put the elements on the line.
			Pins.LockTo(ctx, ids, locked);
			r["locked"] = locked.DeepClone();
		}
		return r;
	}

	/// <summary>
	/// What a reference id names as a line an alignment can be held to: "#..." is a grid line (the
	/// grid's tag follows the "#"), a "ZensarenView" of kind "plane" is a reference plane, anything
	/// else is not a line to lock. Null when the id stands for no line.
	/// </summary>
	public static JsonObject? LockTarget(IModelView m, string? referenceId)
	{
		if (string.IsNullOrEmpty(referenceId)) return null;
		int i = referenceId.IndexOf('#');
		// When i > 0, there is a grid id before the "#". A leading "#" or no "#" falls through to
		// the plane lookup.
		if (i > 0)
		{
			var grid = m.Get(referenceId[..i]);
			if (grid is not null && grid.Class == "IfcGrid") return new JsonObject { ["kind"] = "axis", ["gridId"] = grid.Id, ["tag"] = referenceId[(i + 1)..] };
		}
		var e = m.Get(referenceId);
		if (e is not null && e.Class == "ZensarenView" && e.Str("kind") == "plane") return new JsonObject { ["kind"] = "plane", ["id"] = e.Id };
		return null;
	}

	/// <summary>The line two different given points name.</summary>
	static (Vec2 A, Vec2 B) Line(JsonNode? n, string what)
	{
		if (n is JsonArray a && a.Count == 2 && Args.TryPoint(a[0]) is Vec2 x && Args.TryPoint(a[1]) is Vec2 y)
		{
			// Two points closer than 1e-9 give no direction, and normalizing their difference
			// would not yield a unit vector.
			if ((y - x).Length < 1e-9) throw new CommandException($"The {what} needs two different points.");
			return (x, y);
		}
		throw new CommandException($"Give the {what} as two points.");
	}
}
