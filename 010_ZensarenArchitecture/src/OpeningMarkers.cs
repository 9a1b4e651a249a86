using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>Tags for doors and windows in plan views: a line across the host wall at the opening, with its labels,
/// bubble or symbol, and the opening sizes those labels can print.</summary>
public static class OpeningMarkers
{
	/// <summary>The sizes an opening's tags can print, by name.</summary>
	public static readonly string[] SizeKeys =
	{
		"width", "height", "sill", "openingWidth", "openingHeight",
		"clearWidth", "clearHeight", "sillFinished", "frameWidth", "frameDepth"
	};

	/// <summary>The tags in a plan, one per tagged door or window, each as a <see cref="ViewMark"/> whose data records
	/// the opening and the parts of the tag.</summary>
	public static IEnumerable<ViewMark> Marks(ViewContext c)
	{
		if (c.Kind != "plan") yield break;
		var m = c.Model;
		foreach (var tag in m.OfClass("IfcAnnotation").Where(x => x.PredefinedType == "TAG" && x.Str("viewId") == c.View.Id))
		{
			var fill = m.Get(tag.Str("element") ?? "");
			if (fill is not ({ Class: "IfcDoor" } or { Class: "IfcWindow" })) continue;
			var type = TagRules.TypeOf(m, c.Book, tag, fill);
			if (type is not { Shape: "opening" }) continue;
			var opening = Openings.OpeningOf(m, fill.Id); if (opening == null) continue;
			var wall = Openings.WallOf(m, opening.Id); if (wall == null) continue;
			var mark = Mark(c, tag, fill, wall, Openings.Place(m, opening), type);
			if (mark != null) yield return TagRules.Off(tag) ? TagRules.Ghost(mark, c.Mm) : mark;
		}
	}

	// One opening tag: a line through the opening across the host wall with labels at its ends and, for a
	// bubbled type, a bubble or symbol at the outer end and lines beside the line.
	static ViewMark? Mark(ViewContext c, Entity tag, Entity fill, Entity wall, Openings.Placed p, TagType type)
	{
		var f = Openings.FrameOf(c.Model, wall, p.Along);

		// flipSide swaps which wall face counts as outer, and with it which end is a and which is
		// b.
		var (yHigh, yLow) = (fill.Bool("flipSide") ? -1 : 1) > 0 ? (f.YMin, f.YMax) : (f.YMax, f.YMin);

		var outer = c.Frame.Map(f.At(p.Along, yHigh, 0));
		var inner = c.Frame.Map(f.At(p.Along, yLow, 0));
		// A frame with no depth at the opening gives no direction to draw across, so no tag is
		// drawn.
		var outward = outer - inner; if (outward.Length < 1e-9) return null;
		// along is outward turned a quarter turn anticlockwise.
		outward = outward.Normalized(); var along = new Vec2(-outward.Y, outward.X);
		var parts = tag.Attrs["parts"] as JsonObject;
		var mm = c.Mm;

		// How far the line reaches past the wall faces by itself, and how much each end adds or takes off, in
		// millimetres — an end is never pulled in closer than half a millimetre to the wall's middle
		double reach = type.Reach * mm;
		double half = (outer - inner).Length / 2;
		// Each end's own extension, in millimetres, adds to the shared reach or takes away from
		// it. The floor of -half + 0.5 mm stops a negative extension from carrying an end past the
		// wall's middle.
		double Gap(string key) => Math.Max(reach + (LabelParts.Of(parts, key).Ext ?? 0) * mm, -half + 0.5 * mm);

		var innerReach = inner - outward * reach;
		var outerReach = outer + outward * reach;
		var endA = inner - outward * Gap("a");
		var endB = outer + outward * Gap("b");
		// The line's origin is the middle of the wall, moved outward by the joinery frame's offset
		// and the type's own line offset.
		var origin = (outer + inner) * 0.5 + outward * ((p.Spec?.Frame.Offset ?? 0) + (type.LineOffset ?? 0));
		if (type.Bubbled)
		{
			// For a bubbled type the near end is either a set distance inside the inner face or
			// the origin itself. The far end is a fixed line length past the origin, whatever the
			// wall is.
			var near = type.LineInside is { } d ? inner - outward * d : origin;
			outerReach = origin + outward * type.LineLengthOrDefault;
			innerReach = near;
			// On a bubbled line the end extensions add to the drawn ends only. The reach floor
			// above does not apply here.
			endB = outerReach + outward * ((LabelParts.Of(parts, "b").Ext ?? 0) * mm);
			endA = innerReach - outward * ((LabelParts.Of(parts, "a").Ext ?? 0) * mm);
		}

		var style = Standards.TextOf(c.Book, tag.Str("textStyle") ?? type.TextStyle);
		var color = style.Color ?? "#000000";
		var mark = new ViewMark(tag.Id);
		mark.Line(endA, endB, "TAG", Pens.Default.Item4, color);

		// Every size key is present in the lookup, so a template naming a size this opening lacks
		// prints blank rather than failing; sizes that do exist are already formatted in the
		// type's unit.
		var values = Sizes(c.Model, p, wall).ToDictionary(kv => kv.Key, kv => TagText.Length(kv.Value, type.Unit, c.Book.Units), StringComparer.OrdinalIgnoreCase);
		foreach (var key in SizeKeys) values.TryAdd(key, "");
		double h = style.Height * mm;
		var data = new JsonArray { LabelParts.EndData("a", endA, innerReach, outward * -1, mm, LabelParts.Of(parts, "a")), LabelParts.EndData("b", endB, outerReach, outward, mm, LabelParts.Of(parts, "b")) };
		var alongLine = type.TextOrientation == "along";

		void Label(string prefix, IReadOnlyList<string> lines, Vec2 end, Vec2 away)
		{
			// Labels are turned so they always read upright. Text written along the line is
			// anchored at its start or end, whichever faces away from the line end, so it grows
			// away from the wall.
			double rot = LabelParts.Upright(LabelParts.AngleOf(alongLine ? away : along));
			var h1 = !alongLine ? "middle" : Vec2.Dot(LabelParts.Dir(rot), away) > 0 ? "start" : "end";
			var fold = new Vec2(-LabelParts.Dir(rot).Y, LabelParts.Dir(rot).X);
			for (int i = 0; i < lines.Count; i++)
			{
				var key = prefix + i; var part = LabelParts.Of(parts, key);
				// Lines written along the tag fold apart across it, centred on the end; otherwise they stack away from it
				var at = alongLine ? end + away * (h * 0.6) + fold * (h * 1.4 * ((lines.Count - 1) / 2.0 - i)) : end + away * (h * (.9 + 1.4 * i));
				var lead = LabelParts.Moved(at, part, along, outward, mm);
				var angle = part.Rot is { } r ? LabelParts.Upright(rot + r) : rot;
				var text = new PenText(lead, lines[i], style.Height, angle, h1, "middle", style.Bold, style.Font, style.Italic);
				mark.Text(text, color);
				var box = LabelParts.BoxOf(text, mm);
				// The part data keeps both the computed seat and the moved position, so a later
				// edit can tell a user's offset apart from the layout.
				data.Add(LabelParts.TextData(key, lead, at, along, outward, mm, angle, rot, box.Item1 + LabelParts.Dir(angle) * (box.Item2 + h), part, box));
			}
		}

		IReadOnlyList<string> Lines(string? template) =>
			string.IsNullOrEmpty(template) ? Array.Empty<string>() : TagText.Lines(template, c.Model, fill, values, c.Book.Units);

		if (type.Bubbled)
		{
			// Symbol returns false when the symbol cannot be laid, and the written lines are drawn
			// instead.
			if (!(type.Symbol is { } symbol && Symbol(c, mark, data, symbol, fill, values, endB, outward, along, alongLine, parts, color)))
				Bubble(mark, data, endB, outward, along, alongLine, Lines(type.Written), type.BubbleSizeOrDefault / 2, style, color, parts, mm);
			// The lines beside the tag sit halfway between the outer face (or the line's origin) and the outer end
			double faceAt = Vec2.Dot(outer - origin, outward);
			double endAt = Vec2.Dot(endB - origin, outward);
			// For example, with the face at 100 mm, the end at 400 mm and h at 3 mm, the lines
			// beside the line sit at 250 mm.
			double from = faceAt > 0 && faceAt < endAt - h ? faceAt : 0;
			var middle = origin + outward * ((from + endAt) / 2);
			Beside("ab", middle, outward, along, Lines(type.Above), 1, style, color, mark, data, parts, mm);
			Beside("be", middle, outward, along, Lines(type.Below), -1, style, color, mark, data, parts, mm);
			Label("c", Lines(type.Centre), origin - outward * (type.CentreOffset ?? 0), outward * -1);
			Label("i", Lines(type.Inner), endA - outward * (type.InnerOffset ?? 0), outward * -1);
		}
		else
		{
			if (!(type.Symbol is { } symbol && Symbol(c, mark, data, symbol, fill, values, endB, outward, along, alongLine, parts, color)))
				Label("o", TagText.Lines(type.Written, c.Model, fill, values, c.Book.Units), endB, outward);
			Label("i", TagText.Lines(type.Inner, c.Model, fill, values, c.Book.Units), endA, outward * -1);
		}
		mark.Data = new JsonObject { ["of"] = fill.Id, ["marker"] = true, ["parts"] = data };
		mark.Snaps.Add(endA); mark.Snaps.Add(endB);
		return mark;
	}

	/// <summary>The bubbled end: the written lines centred just past the line's far end, inside a circle when the
	/// type gives the bubble a size.</summary>
	static void Bubble(ViewMark mark, JsonArray data, Vec2 b, Vec2 outward, Vec2 along, bool alongLine, IReadOnlyList<string> lines, double r, TextStyle style, string color, JsonObject? parts, double mm)
	{
		double h = style.Height * mm;
		var part = LabelParts.Of(parts, "o0");
		double angle = LabelParts.Upright(LabelParts.AngleOf(alongLine ? outward : along));
		double rot = part.Rot is { } turn ? LabelParts.Upright(angle + turn) : angle;
		double width = lines.Count == 0 ? h : lines.Max(l => LabelParts.Width(l, h, null, false, false));
		// Without a circle the text block stands clear of the line by half its own extent along it
		double reach = r > 0 ? r : Math.Max(width * Math.Abs(Vec2.Dot(LabelParts.Dir(angle), outward)), h * 1.4 * Math.Max(1, lines.Count)) / 2 + .9 * mm;
		var anchor = b + outward * reach;
		var center = LabelParts.Moved(anchor, part, along, outward, mm);
		if (r > 0) mark.Polyline(ViewMark.Circle(center, r), true, "TAG", Pens.Default.Item4, color);
		var left = LabelParts.Dir(rot);
		var across = new Vec2(-left.Y, left.X);
		for (int i = 0; i < lines.Count; i++)
			mark.Text(new PenText(center + across * (h * 1.4 * ((lines.Count - 1) / 2.0 - i)), lines[i], style.Height, rot, "middle", "middle", style.Bold, style.Font, style.Italic), color);
		// Without a circle, the recorded box is half the widest line across and 0.7 h per line in
		// height.
		double header = r > 0 ? r : h * 0.7 * Math.Max(1, lines.Count), half = r > 0 ? r : width / 2;
		data.Add(LabelParts.TextData("o0", center, anchor, along, outward, mm, rot, angle, center + left * (half + 2.5 * mm), part,
			(center, half, header, rot)));
	}

	// Lines either side of the tag's line, stacked away from it: above on one side, below on the other
	static void Beside(string prefix, Vec2 middle, Vec2 outward, Vec2 along, IReadOnlyList<string> lines, int side, TextStyle style, string color, ViewMark mark, JsonArray data, JsonObject? parts, double mm)
	{
		double h = style.Height * mm;
		double angle = LabelParts.Upright(LabelParts.AngleOf(outward));
		var left = new Vec2(-LabelParts.Dir(angle).Y, LabelParts.Dir(angle).X);
		for (int i = 0; i < lines.Count; i++)
		{
			var key = prefix + i; var part = LabelParts.Of(parts, key);
			var at = middle + left * (side * h * (.9 + 1.4 * i));
			var lead = LabelParts.Moved(at, part, along, outward, mm);
			var rot = part.Rot is { } turn ? LabelParts.Upright(angle + turn) : angle;
			var text = new PenText(lead, lines[i], style.Height, rot, "middle", "middle", style.Bold, style.Font, style.Italic);
			mark.Text(text, color);
			var beside = LabelParts.BoxOf(text, mm);
			data.Add(LabelParts.TextData(key, lead, at, along, outward, mm, rot, angle, beside.Item1 + LabelParts.Dir(rot) * (beside.Item2 + h), part, beside));
		}
	}

	/// <summary>A symbol tag: the type's symbol laid just past the line's far end, standing clear of it. False when
	/// the symbol cannot be laid, so the caller writes the text instead.</summary>
	static bool Symbol(ViewContext c, ViewMark mark, JsonArray data, string symbolId, Entity fill, IReadOnlyDictionary<string, string> values, Vec2 b, Vec2 outward, Vec2 along, bool alongLine, JsonObject? parts, string color)
	{
		double mm = c.Mm;
		var part = LabelParts.Of(parts, "o0");
		double angle = LabelParts.Upright(LabelParts.AngleOf(alongLine ? outward : along));
		// a is the same angle in radians, for the rotation maths below.
		double rot = part.Rot is { } turn ? LabelParts.Upright(angle + turn) : angle, a = rot * Math.PI / 180;
		if (TagSymbols.Lay(c, symbolId, b, a, fill, values) is not { } laid) return false;
		var (drawing, xf) = laid;
		var (low, high) = drawing.Bounds();
		// This is the centre of the symbol's bounds in model units before rotation. It is rotated
		// below so that the centre, not the symbol's own origin, lands on the anchor.
		double cx = (low.X + high.X) / 2 * xf.Unit, cy = (low.Y + high.Y) / 2 * xf.Unit;
		// Half sizes never below a millimetre, so an empty symbol still stands clear of the line
		double w = Math.Max((high.X - low.X) / 2 * xf.Unit, mm), hh = Math.Max((high.Y - low.Y) / 2 * xf.Unit, mm);
		var from = new Vec2(cx * Math.Cos(a) - cy * Math.Sin(a), cx * Math.Sin(a) + cy * Math.Cos(a));
		var u = LabelParts.Dir(rot);
		var usw = new Vec2(-Math.Sin(a), Math.Cos(a));
		// This is the half-extent of the rotated box along outward, so the symbol stands just past
		// the line end whatever its turn.
		double clear = w * Math.Abs(Vec2.Dot(u, outward)) + hh * Math.Abs(Vec2.Dot(usw, outward));
		var anchor = b + outward * (clear + .9 * mm);
		var to = LabelParts.Moved(anchor, part, along, outward, mm);
		// The symbol is shifted by anchor minus rotated centre, which puts its centre on the moved
		// anchor.
		var r = to - from;
		TagSymbols.Into(c, mark, (drawing, xf with { At = r }), r, a, "TAG", color);
		var at = to + u * (w + 2.5 * mm);
		data.Add(LabelParts.TextData("o0", to, anchor, along, outward, mm, rot, angle, at, part, (to, w, hh, rot)));
		return true;
	}

	/// <summary>Every size an opening's tags can print, in metres: the joinery's own sizes where there is a spec, the
	/// wall opening, the sill over the opening's base and over the wall's finished floor, and the clear and frame
	/// sizes where a spec gives them.</summary>
	public static IReadOnlyDictionary<string, double> Sizes(IModelView m, Openings.Placed p, Entity? wall)
	{
		var all = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
		{
			["width"] = p.Spec?.Width ?? p.Width, ["height"] = p.Spec?.Height ?? p.Height,
			["sill"] = p.FillSill - p.SillBase, ["openingWidth"] = p.Width, ["openingHeight"] = p.Height,
			["sillFinished"] = p.FillSill - (wall is { Class: "IfcWall" } ? OpeningSills.FinishedFloor(m, wall) : 0)
		};
		// Without a spec, the clear and frame sizes are left out, so their labels print blank.
		if (p.Spec is { } spec)
		{
			// The clear height depends on a model-wide choice about whether the threshold is taken
			// off.
			var (clearWidth, clearHeight) = Joinery.ClearOpening(spec, Joinery.ClearHeightLessThreshold(m));
			all["clearWidth"] = clearWidth;
			all["clearHeight"] = clearHeight;
			// For frameless joinery the frame width is 0, and the depth is the glass thickness.
			all["frameWidth"] = spec.Frameless != null ? 0 : spec.Frame.Width;
			all["frameDepth"] = spec.Frameless is { } l ? l.Glass : spec.Frame.Depth;
		}
		return all;
	}

	/// <summary>The same sizes for one element's opening, or nothing for one with none, so their labels print empty
	/// instead of a false 0.</summary>
	public static IReadOnlyDictionary<string, double>? SizesOf(IModelView m, Entity fill)
	{
		var opening = Openings.OpeningOf(m, fill.Id); if (opening == null) return null;
		return Sizes(m, Openings.Place(m, opening), Openings.WallOf(m, opening.Id));
	}

	public static double? Measure(IModelView m, Entity fill, string name)
	{
		// Names are matched on their squashed form, so a spelling that differs only in ways Squash
		// ignores still finds the key. A name that is not a size key gives null.
		var key = TagText.Squash(name);
		var hit = SizeKeys.FirstOrDefault(k => TagText.Squash(k) == key);
		return hit != null && SizesOf(m, fill) is { } all && all.TryGetValue(hit, out var v) ? v : null;
	}

	/// <summary>Offers the opening sizes as derived fields of doors and windows, in millimetres.</summary>
	public static void RegisterFields()
	{
		var named = new[] { ("clearWidth", "Clear opening width, inside the frame (mm)"), ("clearHeight", "Clear opening height, inside the frame (mm)"),
			("openingWidth", "Wall opening width (mm)"), ("openingHeight", "Wall opening height (mm)"), ("sillFinished", "Sill over the finished floor (mm)"),
			("frameWidth", "Frame face width (mm)"), ("frameDepth", "Frame depth, across the wall (mm)") };
		foreach (var cls in new[] { "IfcDoor", "IfcWindow" })
			foreach (var (key, label) in named)
				DerivedFields.Add(cls, new(key, label, (m, e) => SizesOf(m, e) is { } all && all.TryGetValue(key, out var v) ? DerivedFields.Number(Math.Round(v * 1000, 3)) : null));
	}

	/// <summary>Tag every door and window on the view's storey, as <c>tag</c> does one at a time. Only openings whose
	/// host wall is on that storey are tagged.</summary>
	public static int TagAll(ICommandContext ctx, Entity view, string? doorType, string? windowType)
	{
		var m = ctx.Model; var book = DraftingResources.Book(m);
		var storey = view.Str("storeyId");
		// An opening that already has a tag in this view is not tagged again
		var tagged = m.OfClass("IfcAnnotation")
			.Where(x => x.PredefinedType == "TAG" && x.Str("viewId") == view.Id).Select(x => x.Str("element")).ToHashSet();
		int n = 0;
		// The list is copied first because ctx.Add changes the model while it is being walked.
		foreach (var fill in m.OfClass("IfcDoor").Concat(m.OfClass("IfcWindow")).ToList())
		{
			if (tagged.Contains(fill.Id)) continue;
			var opening = Openings.OpeningOf(m, fill.Id); if (opening == null) continue;
			var wall = Openings.WallOf(m, opening.Id); if (wall == null) continue;
			// The storey is taken from the host wall, not from the door or window itself.
			if (Spatial.StoreyOf(m, wall.Id)?.Id != storey) continue;
			string? name = fill.Class == "IfcDoor" ? doorType : windowType;
			// With no type named, the tag rules choose one for the element before the book's own
			TagType? type = name == null ? TagRules.RuleType(m, book, fill) : null;
			type ??= book.TagTypeOf(name, fill.Class);
			// A type that was named but not found stops the whole command. An element that simply
			// has no type is skipped.
			if (type == null && name != null) throw new CommandException("There is no such tag type.");
			if (type == null) continue;
			var p = Openings.Place(m, opening);
			// The tag is placed at the opening's centre on the wall's reference line, at a depth
			// of 0 across the wall.
			var at = Openings.FrameOf(m, wall, p.Along).At(p.Along, 0, 0);
			ctx.Add(new(ctx.NewId(), "IfcAnnotation", "Tag " + TagText.Mark(m, fill), new JsonObject { ["viewId"] = view.Id, ["element"] = fill.Id, ["field"] = "mark", ["tagType"] = type.Id, ["at"] = new JsonArray(at.X, at.Y) }, "TAG"));
			n++;
		}
		return n;
	}
}
