using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Architecture.Roofs;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// A wall that leans: an IfcWall whose <b>lean</b> attribute is an angle from vertical (negative leans the other way), capped at 60°.
/// </summary>
public static class WallLean
{
	public const string Key = "lean";
	/// <summary>What a leaning wall pivots about: the footing, the axis half way up, or the top.</summary>
	public const string FromKey = "leanFrom";
	/// <summary>What an opening cuts through a leaning wall: the wall (the opening follows the lean) or vertical (the opening stands plumb).</summary>
	public const string CutKey = "openingCut";
	public const string Base = "base", Top = "top", Axis = "axis";
	public const string Wall = "wall", Vertical = "vertical";
	public static readonly string[] Froms = { Base, Top, Axis }, Cuts = { Wall, Vertical };
	public const double Max = 60;

	/// <summary>The angle from vertical, in degrees; 0 when the wall stands plumb. The wall's own value wins over its type's.</summary>
	public static double Angle(IModelView m, Entity wall)
	{
		if (wall.NumOrNull(Key) is { } own)
		{
			return own;
		}

		// A type's lean applies only when the wall has none of its own; a lean of 0 on the wall
		// still wins and keeps it plumb.
		return Walls.TypeOf(m, wall.Id)?.NumOrNull(Key) ?? 0;
	}

	/// <summary>The height a leaning wall pivots about; the footing by default.</summary>
	public static string FromOf(IModelView m, Entity wall)
	{
		// A value that is not one of Froms is ignored and the type's value, then Base, is used.
		var own = wall.Str(FromKey);
		if (own != null && Froms.Contains(own))
		{
			return own;
		}

		var type = Walls.TypeOf(m, wall.Id)?.Str(FromKey);
		return type != null && Froms.Contains(type) ? type : Base;
	}

	public static string CutOf(IModelView m, Entity wall)
	{
		// A value that is not one of Cuts is ignored and the type's value, then Wall, is used.
		var own = wall.Str(CutKey);
		if (own != null && Cuts.Contains(own))
		{
			return own;
		}

		var type = Walls.TypeOf(m, wall.Id)?.Str(CutKey);
		return type != null && Cuts.Contains(type) ? type : Wall;
	}

	/// <summary>The lean a wall reads with, or null when it stands plumb or the lean cannot be given to it.</summary>
	public static Lean Of(IModelView m, Entity wall)
	{
		if (wall.Class != "IfcWall")
		{
			return null;
		}

		var degrees = Angle(m, wall);
		// Angles past the cap by more than rounding are ignored, not clamped; Problem gives the
		// reason to show.
		if (System.Math.Abs(degrees) < 1e-9 || System.Math.Abs(degrees) > Max + 1e-9)
		{
			return null;
		}

		// A tapered wall never leans, whatever its lean attribute says.
		if (WallTaper.Wanted(m, wall))
		{
			return null;
		}

		// One answer per wall per drawing level.
		if (ambient is { } level && level.Cache.TryGetValue(wall.Id, out var seen))
		{
			return seen;
		}

		Lean lean = null;
		// Scoped off while the refusal is asked, so the geometry it reads stands plumb.
		Level saved = ambient;

		// Refusal reads wall geometry (heights, tops, bands) that may itself call Of or Sectioned;
		// with no level in scope those reads see the wall plumb and cannot recurse into this lean.
		ambient = null;
		try
		{
			if (Refusal(m, wall, null) == null)
			{
				var radians = degrees * System.Math.PI / 180;
				var height = Walls.HeightOf(m, wall);
				// With Axis and a height of 3, the pivot is 1.5: the wall's foot moves one way,
				// its top the other, by the same amount.
				var pivot = FromOf(m, wall) == Top ? height : FromOf(m, wall) == Axis ? height / 2 : 0;
				lean = new Lean(degrees, System.Math.Tan(radians), System.Math.Cos(radians), pivot);
			}
		}
		finally
		{
			ambient = saved;
		}

		// Caches null as well as a lean, so a wall that cannot lean is not asked about again at
		// this level.
		if (ambient is { } seeding)
		{
			seeding.Cache[wall.Id] = lean;
		}
		return lean;
	}

	/// <summary>What stops a wall from leaning (or, with <paramref name="taper"/>, from tapering), or null when it can.</summary>
	public static string Refusal(IModelView m, Entity wall, IServices services, bool taper = false)
	{
		var door = taper ? "taper" : Key;
		var doing = taper ? "it keeps its thickness" : "it stands plumb";
		if (PathCurve.Of(wall).IsArc)
		{
			return taper
				? $"A curved wall cannot taper yet (tapered walls, stage 2): {doing}."
				: $"A curved wall cannot lean yet (leaning walls, stage 1): {doing}.";
		}

		if (wall.Attrs["topProfile"] is JsonArray { Count: >= 2 })
		{
			return $"A wall with a top profile of its own cannot {door} yet: {doing}.";
		}
		if (WallEndWraps.Of(m, wall) != "none")
		{
			return $"A wall that wraps a finish round its free ends cannot {door} yet: {doing} (Wrap at free ends: none).";
		}

		var bands = Walls.SectionPlumb(m, wall);
		if (LayerExtents.Effective(wall, m).Count > 0
			|| bands.Any(b => b.ExtendDown || b.ExtendUp))
		{
			return $"A wall whose layers have extents of their own, or go on into the floors, cannot {door} yet: {doing}.";
		}

		var to = Walls.Start(wall);
		var far = Walls.End(wall);
		var dir = (far - to).Normalized();
		// A wall whose ends meet has no direction; it raises no refusal here, and the roof checks
		// below, which need an axis, are skipped. The direction above is worked out before this
		// check and is not used on this path.
		if ((far - to).Length < 1e-9)
		{
			return null;
		}

		if (wall.Str("roofTop") == "attach")
		{
			return $"A wall attached to a roof or a body cannot {door} yet: {doing} (Top under a roof: none).";
		}

		var effective = new RoofTop.WallAxis(to, dir, (far - to).Length, Spatial.Base(m, wall), Walls.HeightOf(m, wall),
			bands.Max(x => x.To) - bands.Min(x => x.From));
		if (WallTops.Profile(wall, effective, m, services) is not null)
		{
			return $"A wall that rises to a roof cannot {door} yet: {doing} (Top under a roof: none).";
		}

		return null;
	}

	/// <summary>Why this wall's lean is not applied, or null when it stands plumb or leans as asked.</summary>
	public static string Problem(IModelView m, Entity wall, IServices services)
	{
		var degrees = Angle(m, wall);
		if (System.Math.Abs(degrees) < 1e-9)
		{
			return null;
		}

		if (System.Math.Abs(degrees) > Max + 1e-9)
		{
			return $"A wall leans at most {Max}°: it stands plumb.";
		}

		if (WallTaper.Wanted(m, wall))
		{
			return "A tapered wall cannot lean as well yet: its lean is ignored (Thickness at top, or Lean, empty).";
		}

		return Refusal(m, wall, services);
	}

	/// <summary>Whether the wall leans or tapers.</summary>
	public static bool Shaped(IModelView m, Entity wall) => Of(m, wall) != null || WallTaper.Of(m, wall) != null;

	/// <summary>Whether the wall is shaped itself, or is a plumb wall that can lean, joined to a wall that leans or tapers.</summary>
	public static bool Touches(IModelView m, Entity wall)
	{
		if (Shaped(m, wall))
		{
			return true;
		}

		// A plumb wall whose lean or taper is asked for but refused is not counted as touching a
		// shaped wall.
		if (System.Math.Abs(Angle(m, wall)) > 1e-9 || WallTaper.Wanted(m, wall))
		{
			return false;
		}

		return Joins.Of(m, wall.Id).Any(j =>
		{
			var other = m.Get(Joins.Other(j, wall.Id));
			return other != null && (System.Math.Abs(Angle(m, other)) > 1e-9 || WallTaper.Wanted(m, other))
				&& Shaped(m, other);
		}) && Refusal(m, wall, null) == null;
	}

	internal static bool Cached(string id, out WallTaper.Taper taper)
	{
		taper = null;
		return ambient is { } level && level.Tapers.TryGetValue(id, out taper);
	}

	internal static void Remember(string id, WallTaper.Taper taper)
	{
		if (ambient is { } level)
		{
			level.Tapers[id] = taper;
		}
	}

	/// <summary>Runs <paramref name="f"/> with no drawing level in scope.</summary>
	internal static T Unleveled<T>(Func<T> f)
	{
		var saved = ambient;
		ambient = null;
		try
		{
			return f();
		}
		finally
		{
			ambient = saved;
		}
	}

	/// <summary>Puts a drawing level at height <paramref name="z"/> in scope until the result is disposed.</summary>
	public static IDisposable At(double z)
	{
		var saved = ambient;
		ambient = new Level(z);
		return new Restore(saved);
	}

	/// <summary>The bands of a wall's section at the drawing level in scope, tapered or leaned; as given when no level is in scope.</summary>
	internal static IReadOnlyList<Walls.Band> Sectioned(IModelView m, Entity wall, IReadOnlyList<Walls.Band> bands)
	{
		if (ambient is not { } level)
		{
			return bands;
		}

		if (WallTaper.Of(m, wall) is { } taper)
		{
			// A taper is asked about before the lean, so a wall that tapers never leans in
			// section.
			return taper.At(bands, level.Z - Spatial.Base(m, wall));
		}

		var lean = Of(m, wall);
		if (lean == null)
		{
			return bands;
		}

		var h = level.Z - Spatial.Base(m, wall);
		return [.. bands.Select(b =>
		{
			return b with { From = lean.At(b.From, h), To = lean.At(b.To, h) };
		})];
	}

	/// <summary>Moves a point across the wall by the lean at its own height above <paramref name="baseZ"/>.</summary>
	public static Func<Vec3, Vec3> Map(Lean lean, Vec2 origin, Vec2 dir, double baseZ)
	{
		var left = dir.Perp;
		return p =>
		{
			// Only the across component is leaned; points along the wall and their heights stay
			// put.
			var across = Vec2.Dot(p.Xy - origin, left);
			var shift = lean.At(across, p.Z - baseZ) - across;
			return new Vec3(p.X + left.X * shift, p.Y + left.Y * shift, p.Z);
		};
	}

	/// <summary>Moves a plan point across the wall by the lean at height <paramref name="h"/>.</summary>
	public static Func<Vec2, Vec2> MapAt(Lean lean, Vec2 origin, Vec2 dir, double h)
	{
		var left = dir.Perp;
		return p =>
		{
			var across = Vec2.Dot(p - origin, left);
			return p + left * (lean.At(across, h) - across);
		};
	}

	public static Solid Mapped(Solid s, Func<Vec3, Vec3> map) => SolidBuilder.Transform(s, map);

	/// <summary>The solid leaned with the wall, or as given when the wall stands plumb.</summary>
	public static Solid Leaned(IModelView m, Entity wall, Solid s)
	{
		// A null solid passes through unchanged.
		if (s == null || Of(m, wall) is not { } lean)
		{
			return s;
		}

		var start = Walls.Start(wall);
		return Mapped(s, Map(lean, start, (Walls.End(wall) - start).Normalized(), Spatial.Base(m, wall)));
	}

	/// <summary>A solid between a bottom polygon at <paramref name="z0"/> and a top polygon of as many points at <paramref name="z1"/>;
	/// a side that is not flat is split into two triangles. Null when the polygons do not make one.</summary>
	public static Solid Loft(IReadOnlyList<Vec2> bottom, double z0, IReadOnlyList<Vec2> top, double z1, string tag)
	{
		if (bottom.Count < 3 || bottom.Count != top.Count || !(z1 - z0 > 1e-9))
		{
			return null;
		}

		var area = Polygon2.SignedArea(bottom);
		if (System.Math.Abs(area) < 1e-12)
		{
			return null;
		}

		var n = bottom.Count;
		// Both rings are reversed together so the bottom runs counter-clockwise and the top
		// corners still pair with the bottom ones by index.
		IReadOnlyList<Vec2> lower = area > 0 ? bottom : [.. bottom.Reverse()];
		IReadOnlyList<Vec2> upper = area > 0 ? top : [.. top.Reverse()];

		var verts = new List<Vec3>(2 * n);
		foreach (var p in lower)
		{
			verts.Add(p.At(z0));
		}
		foreach (var p in upper)
		{
			verts.Add(p.At(z1));
		}

		var faces = new List<FaceInput>
		{
			new FaceInput(Enumerable.Range(0, n).Reverse().ToArray(), null, new Vec3(0, 0, -1), "bottom"),
			new FaceInput(Enumerable.Range(n, n).ToArray(), null, new Vec3(0, 0, 1), Top),
		};

		for (var i = 0; i < n; i++)
		{
			var next = (i + 1) % n;
			int a = i, b = next, c = n + next, d = n + i;
			var up = verts[d] - verts[a];
			// When the bottom edge has shrunk to a point, the side is a triangle and its up edge
			// is taken from b instead.
			if ((verts[b] - verts[a]).Length < 1e-12)
			{
				up = verts[c] - verts[b];
			}

			var normal = Vec3.Cross(verts[b] - verts[a], up);
			if (normal.Length < 1e-15)
			{
				normal = Vec3.Cross(verts[c] - verts[d], verts[c] - verts[b]);
			}

			var newell = VecMath.NewellNormal([verts[a], verts[b], verts[c], verts[d]]);
			var unit = newell.Length > 0 ? newell * (1 / newell.Length) : normal;
			int[] quad = [a, b, c, d];
			// The quad is kept as one face only when all four corners lie within 1e-9 of the plane
			// through a; a leaned side whose bottom and top edges differ in slope is twisted and
			// gets split.
			if (quad.All(k => System.Math.Abs(Vec3.Dot(verts[k] - verts[a], unit)) < 1e-9))
			{
				faces.Add(new FaceInput(quad, null, normal, "side"));
			}
			else
			{
				// The diagonal is picked by the lowest corner in X, then Y, then Z, so the two
				// faces that share this side split it the same way whichever solid builds it.
				var first = quad.MinBy(k => (verts[k].X, verts[k].Y, verts[k].Z));
				if (first == a || first == c)
				{
					faces.Add(new FaceInput([a, b, c], null, Vec3.Cross(verts[b] - verts[a], verts[c] - verts[a]), "side"));
					faces.Add(new FaceInput([a, c, d], null, Vec3.Cross(verts[c] - verts[a], verts[d] - verts[a]), "side"));
				}
				else
				{
					faces.Add(new FaceInput([a, b, d], null, Vec3.Cross(verts[b] - verts[a], verts[d] - verts[a]), "side"));
					faces.Add(new FaceInput([b, c, d], null, Vec3.Cross(verts[c] - verts[b], verts[d] - verts[b]), "side"));
				}
			}
		}

		var solid = SolidBuilder.Make(verts, faces, tag, 1e-6);
		// The builder may return a solid turned inside out; a negative volume is flipped so it
		// always has a positive volume.
		return Measure.SignedVolume(solid) < 0 ? SolidBuilder.Flip(solid) : solid;
	}

	/// <summary>A fill's geometry made to follow its host wall: tapered with a tapered wall, leaned with a leaning one (or shifted whole
	/// when its openings cut vertical), and as given otherwise. The plan is leaned at the plan cut height.</summary>
	public static ElementGeometry Follow(IModelView m, Entity fill, ElementGeometry g, double? planCut = null)
	{
		if (g == null || Openings.OpeningOf(m, fill.Id) is not { } opening || Openings.WallOf(m, opening.Id) is not { } wall
			|| wall.Class != "IfcWall")
		{
			return g;
		}

		// A fill that is seated in a curtain cell is left as given.
		if (CurtainCells.SeatOf(m, fill) != null)
		{
			return g;
		}

		// A taper wins over a lean here, as it does in Of.
		if (WallTaper.Wanted(m, wall))
		{
			return WallTaper.Follow(m, wall, Openings.Place(m, opening), g);
		}

		var lean = Of(m, wall);
		if (lean == null)
		{
			return g;
		}

		var origin = Walls.Start(wall);
		var dir = (Walls.End(wall) - Walls.Start(wall)).Normalized();
		var baseZ = Spatial.Base(m, wall);
		var placed = Openings.Place(m, opening);
		var frame = Openings.FrameOf(m, wall, placed.Along);
		// The plan cut is measured from the wall's base offset; 1.2 is used when no cut height is
		// given.
		var cut = (planCut ?? 1.2) - wall.Num("baseOffset", 0);
		Func<Vec3, Vec3> body;
		Func<Vec2, Vec2> plan;
		if (CutOf(m, wall) == Vertical)
		{
			// With a vertical cut the fill keeps plumb and moves across as a whole by the lean at
			// its centre height, so it does not shear.
			var middle = placed.FillSill + placed.Height / 2;
			var shift = dir.Perp * (lean.At(frame.Centre, middle) - frame.Centre);
			body = q => new Vec3(q.X + shift.X, q.Y + shift.Y, q.Z);
			plan = q => q + shift;
		}
		else
		{
			body = Map(lean, origin, dir, baseZ);
			plan = MapAt(lean, origin, dir, cut);
		}

		return g with
		{
			Parts = [.. g.Parts.Select(x => x with { Solid = Mapped(x.Solid, body) })],
			Plan = g.Plan?.Select(x => x with { Points = [.. x.Points.Select(plan)] }).ToList(),
			Snaps = g.Snaps?.Select(plan).ToList(),
		};
	}

	/// <summary>A fill's plan items made to follow its host wall at the plan cut height <paramref name="cut"/>.</summary>
	public static IReadOnlyList<PlanItem> FollowPlan(IModelView m, Entity fill, IReadOnlyList<PlanItem> items, double cut)
	{
		if (items == null)
		{
			return null;
		}

		// An empty geometry carries only the plan items, so only the plan is moved; null comes
		// back when Follow returns null.
		return Follow(m, fill, new ElementGeometry(Array.Empty<GeometryPart>(), items, null, null, null, null, null, null), cut)?.Plan;
	}

	/// <summary>A lean given in a command, or null when it is cleared.</summary>
	public static double? Parse(JsonNode n, string what = "Lean")
	{
		if (n == null)
		{
			return null;
		}

		if (Json.Number(n) is not { } degrees)
		{
			throw new CommandException(what + " is an angle in degrees from vertical.");
		}

		// NaN and infinity are refused with the same message as an angle past the cap.
		if (!double.IsFinite(degrees) || System.Math.Abs(degrees) > Max)
		{
			throw new CommandException($"{what} is at most {Max}° either way.");
		}

		return degrees;
	}

	/// <summary>Writes the lean settings given in <paramref name="a"/> into <paramref name="attrs"/>.</summary>
	public static void Set(JsonObject attrs, JsonObject a)
	{
		if (a.ContainsKey(Key))
		{
			// A null value clears the lean rather than setting it to 0.
			if (Parse(a[Key]) is { } degrees)
			{
				attrs[Key] = degrees;
			}
			else
			{
				attrs.Remove(Key);
			}
		}

		if (a.ContainsKey(FromKey))
		{
			Choose(attrs, FromKey, a[FromKey], Froms, "Lean from");
		}

		if (a.ContainsKey(CutKey))
		{
			Choose(attrs, CutKey, a[CutKey], Cuts, "Openings in a leaning wall");
		}
	}

	private static void Choose(JsonObject attrs, string key, JsonNode n, string[] values, string what)
	{
		if (n == null)
		{
			attrs.Remove(key);
			return;
		}

		// Anything that is not a string, including a number, is refused.
		var value = n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
		if (value == null || !values.Contains(value))
		{
			throw new CommandException(what + " is one of " + string.Join(", ", values) + ".");
		}

		attrs[key] = value;
	}

	public static bool Given(JsonObject a) => a.ContainsKey(Key) || a.ContainsKey(FromKey) || a.ContainsKey(CutKey);

	/// <summary>One drawing level: its height, and the leans and tapers already worked out at it.</summary>
	private sealed class Level
	{
		public readonly double Z;
		public readonly Dictionary<string, Lean> Cache = new();
		public readonly Dictionary<string, WallTaper.Taper> Tapers = new();
		public Level(double z) { Z = z; }
	}

	private sealed class Restore : IDisposable
	{
		private readonly Level saved;

		public Restore(Level saved) { this.saved = saved; }

		/// <summary>
		/// Puts back the level that was in scope before At, not null, so nested At scopes unwind in
		/// order.
		/// </summary>
		public void Dispose() => ambient = saved;
	}

	[ThreadStatic]
	private static Level ambient;

	/// <summary>One wall's lean: the tilt of its plane about the fixed height, and how far its axis moves across the wall for each metre of
	/// height.</summary>
	public sealed record Lean(double Degrees, double Tan, double Cos, double Pivot)
	{
		/// <summary>How far the axis moves across the wall at this height: zero at the pivot, <see cref="Tan"/> per metre above it.</summary>
		public double Shift(double h) => (h - Pivot) * Tan;

		/// <summary>Where a point <paramref name="y"/> across the wall and <paramref name="h"/> above the footing ends up once leaned.</summary>
		public double At(double y, double h) => y / Cos + Shift(h);
	}
}
