using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Export;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using static Zensaren.Model.Json;

namespace Zensaren.Platform;

/// <summary>Views as data (`ZensarenView`) and the machinery behind them: the view context and standard, scope, cut frames, crossings, planes, levels, orientation, keyed output and the DXF.</summary>
public static partial class Views
{
	// ----- Rendering: the view's drawing as data -----
	public static JsonObject Drawing(IQueryContext q, Entity view)
		=> DrawingOf(q, view, Render(q, view));

	public static byte[] Dxf(IQueryContext q, Entity view, string coords = "internal")
	{
		var r = Render(q, view);
		if (!DxfCoords.Contains(coords)) throw new CommandException($"A DXF is written in internal, project or map coordinates, not {coords}.");
		// The checks run in this order, so an unknown coords value is reported before the check on
		// the view's kind.
		if (coords != "internal" && r.Kind != "plan") throw new CommandException("Only a plan is written in project or map coordinates: a section or elevation has no place on the map.");
		if (coords == "map" && Location.Survey(q.Model) is null) throw new CommandException("The project has no survey point: Manage → Location ties it to the map first.");
		var basePt = Location.Base(q.Model).At;
		var north = Location.Base(q.Model).NorthAngle ?? 0;
		Func<Vec2, Vec2> place = coords switch
		{
			"map" => w => { var (e, n) = GeoRef.ToMap(q.Model, w); return new(e, n); }, // the model's metres on the map, turned to north
			"project" => w => (w - basePt) * 1000, // millimetres from the project base point
			_ => w => w,
		};
		// The rendering gives text heights in paper millimetres: drawn at the view's scale, they are
		// written in metres (internal and map) or millimetres (project), as the coordinates are.
		var unit = r.Scale / (coords == "project" ? 1.0 : 1000.0);
		var turn = coords == "map" ? -north : 0.0;
		// Only internal coordinates turn the drawing by the view's turn. Project and map output
		// leave it unturned before placing it.
		var viewTurn = coords == "internal" ? Turn(q.Model, view) : 0.0; // a plan shows the model turned true north
		// Each segment is turned first and then placed, so map output applies the north turn on
		// top of the unturned drawing.
		// DxfWriter.Page turns paper y (down) over; the view's drawing has y up, so it is turned over
		// here first to come out upright.
		var pens = r.Pens.Select(p => viewTurn == 0 ? p : PaperViews.Map(p, v => Turning.Turn(v, viewTurn), p.Clip))
			.Select(p => PaperViews.Map(p, v => { var w = place(v); return new(w.X, -w.Y); }, p.Clip)).ToList();
		foreach (var p in pens)
			for (var i = 0; i < p.Texts.Count; i++) p.Texts[i] = p.Texts[i] with { Height = p.Texts[i].Height * unit, Angle = p.Texts[i].Angle + turn };
		var title = $"Zensaren · {view.Name} · 1:{r.Scale:0}{coords switch { "map" => $" · {Location.Crs(q.Model) ?? "map"} coordinates, metres", "project" => " · from the project base point, mm", _ => "" }}";
		// Project coordinates are written in millimetres (DXF units 4), internal and map ones in metres (6).
		return DxfWriter.Page(new(0, 0, pens), title, units: coords == "project" ? 4 : 6);
	}

	/// <summary>A view's rendering shaped into its output for documents and sheets. Kind: the kind drawn; scale: the drawing's 1:N; lineCap and units: from the drafting standard; marks: what each owned mark occupies, hits and snaps to; pens: what the backend strokes. Problem: why there is nothing to draw.</summary>
	public static JsonObject DrawingOf(IQueryContext q, Entity view, Rendered r)
	{
		// Even a view with a problem returns an empty pens array, so a reader can still iterate
		// over it.
		if (r.Problem is not null)
			return new() { ["problem"] = r.Problem, ["pens"] = new JsonArray() };
		var book = DraftingResources.Book(q.Model);
		var style = ViewStyles.Of(q.Model, view);
		// Only the all-layers style lists the categories whose finishes are hidden. Every other
		// style reports walls and slabs.
		var inComponent = (style.Layers == "all"
			? VisibilityGraphics.Of(q.Model, view).FinishesHidden.Order().ToList()
			: new List<string> { "walls", "slabs" }).Select(c => (JsonNode)c).ToArray();
		var subs = (style.Layers switch
		{
			"noFinishes" => new[] { "finishes" },
			"core" or "coreLoadBearing" => new[] { "finishes", "insulation", "membranes" },
			_ => Array.Empty<string>(),
		}).Select(c => (JsonNode)c).ToArray();
		var data = new JsonObject
		{
			["hiddenFinishes"] = new JsonArray(inComponent),
			["structure"] = style.Layers,
			["hiddenSubs"] = new JsonArray(subs),
			["kind"] = r.Kind,
			["scale"] = r.Scale,        // a sheet fits each view to its port at its own 1:N
			["lineCap"] = book.LineCap,
			["units"] = book.Units,
			["pens"] = new JsonArray(r.Pens.Select(p => p.ToJson()).ToArray()),
			// Only marks with an owner are listed.
			["marks"] = new JsonArray(r.Marks.Where(x => x.Owner is not null).Select(x => new JsonObject
				{
					["id"] = x.Owner,
					["segments"] = new JsonArray(x.Lines.Select(l => (l.A, l.B)).Concat(x.Edges).SelectMany(l => new[] { l.A.X, l.A.Y, l.B.X, l.B.Y }).Select(v => (JsonNode)Math.Round(v, 5)).ToArray()),
					["hit"] = x.Hit is var (hitLoops, hitSolid) ? new JsonObject
					{
						["solid"] = hitSolid,
						["loops"] = new JsonArray(hitLoops.Select(l => (JsonNode)new JsonArray(l.SelectMany(p => new[] { p.X, p.Y }).Select(v => (JsonNode)Math.Round(v, 5)).ToArray())).ToArray()),
					} : null,
					["snaps"] = new JsonArray(x.Snaps.SelectMany(p => new[] { p.X, p.Y }).Select(v => (JsonNode)Math.Round(v, 5)).ToArray()),
					["shapes"] = x.Shapes.Count > 0 ? new JsonArray(x.Shapes.Select(sh => (JsonNode)sh.DeepClone()).ToArray()) : null,
					["data"] = x.Data?.DeepClone(),
					["pick"] = x.Pick ? true : null,
					// An owner drawn on this view with a negative draw order sits behind the rest.
					["behind"] = x.Owner is { } o && q.Model.Get(o) is { } oe && DrawOrder.OnView(oe, view.Id) && DrawOrder.Of(oe) < 0 ? true : null,
				}).ToArray()),
		};
		if (r.Bounds is var (lo, hi)) data["bounds"] = new JsonArray(lo.X, lo.Y, hi.X, hi.Y);
		// Only a plan carries a problems array. On other kinds the key is absent.
		if (r.Kind == "plan") data["problems"] = new JsonArray(r.RangeProblems.Select(x => (JsonNode)x).ToArray());
		if (r.LineworkOrphans is { Count: > 0 } orphans) data["lineworkOrphans"] = new JsonArray(orphans.Select(x => (JsonNode)x).ToArray());
		// The frame the view was cut in, with its depth and, where there are several, each frame and its span.
		if (r.Frame is { } f)
		{
			data["frame"] = new JsonObject
			{
				["origin"] = Vec3ToJson(f.Origin), ["right"] = Vec3ToJson(f.Right), ["up"] = Vec3ToJson(f.Up), ["dir"] = Vec3ToJson(f.Dir),
			};
			if (r.Depth is { } depth) data["depth"] = depth;
			// A frames list is written only when the view is cut in more than one frame. A single
			// frame is already given above.
			if (r.Frames is { Count: > 1 } fs) data["frames"] = new JsonArray(fs.Select(f => (JsonNode)new JsonObject
			{
				["origin"] = Vec3ToJson(f.Frame.Origin), ["right"] = Vec3ToJson(f.Frame.Right), ["up"] = Vec3ToJson(f.Frame.Up), ["dir"] = Vec3ToJson(f.Frame.Dir),
				["x0"] = Math.Round(f.X0, 6), ["x1"] = Math.Round(f.X1, 6),
			}).ToArray());
		}
		return data;
	}

	/// <summary>A view's level tags: room numbers and room names, which only mean anything on a plan.</summary>
	private static IEnumerable<ViewMark> TagMarks(ViewContext c)
	{
		// Only a view whose tags component receives view tags draws these marks.
		if (!c.Model.Component(c.View, "tags", n => n.Str("receives") == "view")) yield break;
		var group = new ViewMark(c.View.Id);
		foreach (var t in c.Model.OfClass(Tags.Class).Where(t => t.On is "rooms" or "spaces" && t.Str("owner") == c.View.Id).OrderBy(t => t.Id))
		{
			// A tag with no position at this scale is skipped.
			if (Tags.Position(c.Model, t, c.ScaleRatio) is not { } post) continue;
			foreach (var p in post.Lines) group.Line(p.A, p.B, "TAG", Pens.Default.Item4, Lap.Codec.DecodeColor(t.Attrs["color"]) ?? "#000000");
		}
		// A view with no tag lines yields no group at all.
		if (group.Lines.Count > 0) yield return group;
	}

	/// <summary>How a level is shown in this project's views: the line's form and the circle's diameter in millimetres, from the project's viewDefaults — else open, 5 mm.</summary>
	public static (string Style, double Size) LevelMark(Entity? project)
	{
		var defaults = project?.Attrs["viewDefaults"]?["levelMark"] as JsonObject;
		// An unknown style name falls back to open.
		var style = defaults?["style"]?.GetValue<string>() is { } s && LevelMarkStyles.Contains(s) ? s : "open";
		// A size outside 1 to 20, or one that is not a number, falls back to 5: a size of 25 gives
		// 5.
		var size = Number(defaults?["size"]) is { } n && n >= 1 && n <= 20 ? n : 5;
		return (style, size);
	}

	/// <summary>Working-plane lines: every plane view, drawn dashed where this view's planes cut it, with its name at the upper end. A 3D view and a plane's own view draw none.</summary>
	private static IEnumerable<ViewMark> RefPlaneMarks(ViewContext c)
	{
		var model = c.Model;
		if (c.Kind == "3d" || c.View.Str("kind") == "plane") yield break;
		var all = model.OfClass(Class).Where(v => v.Str("kind") == "plane").ToList();
		if (all.Count == 0 || c.Drawing.Bounds is not var (lo0, hi0)) yield break;
		// Paper offsets grow with the scale: at 1:50, small is 0.5, so the one-unit margin widens
		// the bounds by 0.5 on each side.
		var small = c.Scale / 100;
		var text = Standards.ResolveText(c.Book, new());
		const double margin = 1;
		var x0 = lo0.X - margin * small;
		var x1 = hi0.X + margin * small;
		var y0 = lo0.Y - margin * small;
		var y1 = hi0.Y + margin * small;
		// The planes are clipped to the widened x range, so a plane line can run just past the
		// drawing's edge.
		var frames = ViewPlanes(c, x0, x1);
		foreach (var indicator in all)
		{
			var plane = RefPlanes.Of(indicator);
			var group = new ViewMark(indicator.Id);
			foreach (var (frame, f0, f1) in frames)
			{
				// A band narrower than a micrometre-scale tolerance is only a point, so no line is
				// drawn on it.
				if (f1 - f0 < 1e-6) continue; // only a point on this band
				if (PlaneCut(frame, plane, f0, f1, y0, y1) is not var (a, b)) continue;
				group.Line(a, b, ConstructionLayer, Pens.Default.Item4, RefPlaneColor, LineStyles.DashOf("dashed"));
				// The label goes at the upper end; when both ends share a height, the right end
				// counts as upper.
				var (from, to) = b.Y > a.Y + 1e-9 || (Math.Abs(b.Y - a.Y) <= 1e-9 && b.X >= a.X) ? (a, b) : (b, a);
				var unit = (to - from).Normalized();
				// A line running leftwards is labelled with end-anchored text, so the name reads
				// away from the line instead of over it.
				group.Text(new(to + unit * (0.3 * small), indicator.Name, text.Height, 0, unit.X < -0.5 ? "end" : "start", "middle", false, text.Font, false), RefPlaneColor);
				// Both ends become snaps, on every band the plane crosses.
				group.Snaps.AddRange(new[] { a, b });
			}
			if (group.Lines.Count > 0) yield return group;
		}
	}

	/// <summary>The model-space planes a view cuts along, each with the model-x range it is shown over: a section's pieces, a plan's own plane, or else the view's own frame over the whole extent.</summary>
	internal static List<(WorkPlane Frame, double X0, double X1)> ViewPlanes(ViewContext c, double x0, double x1)
	{
		var model = c.Model;
		var planes = new List<(WorkPlane, double, double)>();
		if (c.Kind == "section" && SectionPaths.Resolve(model, c.Services, c.View).Pts is { } pts && SectionPaths.Cuts(c.View, pts) is { Pieces: { Count: > 0 } pieces })
		{
			foreach (var p in pieces)
				if (PlaneOf(model, c.Services, c.View, p.Station + p.Length / 2) is { } f)
					planes.Add((f, Math.Max(x0, p.Station), Math.Min(x1, p.Station + p.Length)));
		}
		else if (c.Kind == "plan")
		{
			if (PlaneOf(model, c.Services, c.View, null) is { } f) planes.Add((f, x0, x1));
		}
		else
			// Any other view, in its own frame.
			planes.Add((new(c.Frame.Origin, c.Frame.Right, c.Frame.Up, -c.Frame.Dir), x0, x1));
		return planes;
	}

	/// <summary>Where a line between two view points crosses one of the view's planes, as that plane's local x within its span — or null.</summary>
	public static double? CrossingX(ViewContext c, Vec2 a, Vec2 b)
	{
		// Infinite bounds leave every section piece's span unclipped.
		foreach (var (frame, f0, f1) in ViewPlanes(c, double.NegativeInfinity, double.PositiveInfinity))
		{
			var p0 = new Vec3(a.X, a.Y, frame.Origin.Z);
			var p1 = new Vec3(b.X, b.Y, frame.Origin.Z);
			var d0 = Vec3.Dot(p0 - frame.Origin, frame.Normal);
			var d1 = Vec3.Dot(p1 - frame.Origin, frame.Normal);
			// A segment parallel to the plane, or with both ends on one side, is skipped. An end
			// lying exactly on the plane still counts.
			if (Math.Abs(d0 - d1) < 1e-9 || d0 * d1 > 0) continue;
			// The crossing is at the fraction d0 / (d0 - d1) of the way: d0 = 2 and d1 = -1 put it
			// two thirds along.
			var pt = p0 + (p1 - p0) * (d0 / (d0 - d1));
			// A small tolerance at the span's ends.
			if (frame.Local(pt).Item1.X is var x && x >= f0 - 1e-6 && x <= f1 + 1e-6) return x;
		}
		// The first plane whose span holds the crossing wins. Null means no plane was crossed
		// inside its span.
		return null;
	}
}
