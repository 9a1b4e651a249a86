using System.Text.Json.Nodes;
using Zensaren.Drawing.Hatch;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting.Cad;

/// <summary>Drafted two-dimensional shapes on a model view: lines, arcs, circles, ellipses and polylines.
/// They live as ordinary entities: class <c>IfcAnnotation</c>, drafting type <c>DRAFT</c>, the
/// view they belong to named by <c>viewId</c>, their style by <c>layer</c>, their geometry by <c>shape</c>.
/// A shape may carry a <c>role</c> naming the construction it serves (see <see cref="Roles"/>); the <c>draft</c>
/// role marks a construction helper.</summary>
public static class Drafts
{
	/// <summary>The drafting type they carry.</summary>
	public const string Predefined = "DRAFT";

	/// <summary>Their thinnest and thickest tolerated line weight, in millimetres.</summary>
	public const double MinWeight = 0.05, MaxWeight = 2.0;

	/// <summary>The layer name construction helpers draw on.</summary>
	public const string ConstructionLayer = "CONSTRUCTION";

	/// <summary>A drafted shape's line weight in millimetres: its own positive <c>weight</c> value, clamped to what the
	/// formats carry, else its layer's.</summary>
	public static double WeightOf(Entity e, CadLayer layer) =>
		e.NumOrNull("weight") is { } w && w > 0 ? Math.Clamp(w, MinWeight, MaxWeight) : layer.Weight;

	/// <summary>A drafted shape's dash pattern in millimetres: its own <c>lineType</c>'s, else its layer's.</summary>
	public static double[]? DashOf(Entity e, CadLayer layer, Zensaren.Drawing.StyleBook book)
	{
		var own = e.Str("lineType");
		// A named line type with no dashes gives null (a continuous line), not the layer's
		// pattern.
		return string.IsNullOrEmpty(own) ? layer.DashIn(book) : Zensaren.Drawing.Standards.DashOf(book, own) is { Length: > 0 } d ? d : null;
	}

	/// <summary>The style layers — the project's <c>draftLayers</c> palette, with a <c>0</c> always present.</summary>
	public static IReadOnlyList<CadLayer> Layers(IModelView m)
	{
		var a = Spatial.Project(m);
		var list = (a?.Attrs["draftLayers"] as JsonArray)?.Select(CadLayer.From).OfType<CadLayer>().ToList() ?? [];
		// A missing "0" layer goes in front, so LayerOf's fallback to the first entry lands on it.
		// A project "0" layer further down stays where it is.
		if (list.All(l => l.Name != "0")) list.Insert(0, new("0", "#18181b", 0.25, "continuous", true));
		if (list.Any(l => l.Group is not null) &&
			(a?.Attrs["drafting"]?["layerGroups"] as JsonArray) is { } groups)
			for (var i = 0; i < list.Count; i++)
				if (list[i].Group is { } gid &&
				    groups.OfType<JsonObject>().FirstOrDefault(x => (string?)x["id"] == gid) is { } g)
					list[i] = list[i] with
					{
						GroupHidden = (g["visible"] as JsonValue)?.TryGetValue<bool>(out var v) == true && !v,
						GroupLocked = (g["locked"] as JsonValue)?.TryGetValue<bool>(out var k) == true && k,
					};
		return list;
	}

	/// <summary>The layer of that name, else the palette's first.</summary>
	public static CadLayer LayerOf(IModelView m, string? name)
		{ var l = Layers(m); return l.FirstOrDefault(x => x.Name == name) ?? l[0]; }

	/// <summary>Write the style palette back.</summary>
	public static void WriteLayers(ICommandContext ctx, IEnumerable<CadLayer> layers)
	{
		var project = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
		var attrs = project.CloneAttrs();
		attrs["draftLayers"] = new JsonArray([.. layers.Select(l => l.ToJson())]);
		ctx.Replace(project.With(attrs: attrs));
	}

	/// <summary>The shapes that belong to a view.</summary>
	public static IEnumerable<Entity> On(IModelView m, string viewId) =>
		m.OfClass("IfcAnnotation").Where(e => e.PredefinedType == Predefined && e.Str("viewId") == viewId);

	/// <summary>A drafted shape's geometry.</summary>
	public static Shape? ShapeOf(Entity e) => Shape.From(e.Attrs["shape"]);

	/// <summary>A drafted shape in 3D: with <c>heights</c>, its line or polyline points lifted one height each;
	/// otherwise its runs laid into the plane of the 2D view it is drafted on. Symbol instances answer for themselves.
	/// Null for a <c>draft</c>-role or DXF shape, a shape on a 3D view, or one with nothing to lay.</summary>
	public static ElementGeometry? Geometry3d(Entity e, IModelView m, IServices services)
	{
		if (e.PredefinedType == "SYMBOL") return SymbolInstances.Geometry3d(e, m, services);
		if (e.PredefinedType != Predefined) return null;
		var shape = ShapeOf(e);
		var color = e.Str("color") ?? RoleColor(e.Str("role"))
			?? LayerOf(m, e.Str("layer")).Color;
		// One height per point; a closed ring may leave out its closing point's height, which repeats the first.
		if (e.Attrs["heights"] is JsonArray zs)
		{
			var pts = shape switch
			{
				Line l => new List<Vec2> { l.A, l.B },
				Polyline p => p.Closed ? [.. p.Pts, p.Pts[0]] : [.. p.Pts],
				_ => null,
			};
			if (pts == null) return null;
			// A height that is not a number counts as 0 rather than dropping out, so the counts
			// still line up.
			var hs = zs.Select(z => Zensaren.Model.Json.Number(z) ?? 0).ToList();
			// A closed ring's points end with a repeat of the first, so a height list one short
			// gets the first height again. For example, a four-corner polygon gives five points,
			// and four heights become five. The check on three or more points keeps a two-point
			// line with one height from being padded.
			if (hs.Count == pts.Count - 1 && pts.Count >= 3) hs.Add(hs[0]);
			return hs.Count == pts.Count
				? new ElementGeometry([], Lines: [pts.Select((p, i) => new Zensaren.Geometry.Vec3(p.X, p.Y, hs[i])).ToList()], LineColor: color)
				: null;
		}
		// The heights branch has already returned, so a draft-role or DXF shape with heights still
		// gets 3D lines. Only flat shapes are refused here.
		if (shape == null || e.Str("role") == "draft") return null;
		if (e.Bool("dxf")) return null;
		if (Views.Find(m, e.Str("viewId") ?? "") is not { } view || view.Str("kind") == "3d") return null;
		var (min, max) = Geo.Bounds(shape);
		// The plane is picked at the horizontal middle of the shape's bounds. For example, bounds
		// from x 2 to 8 ask for the plane at 5.
		var plane = Views.PlaneOf(m, services, view, (min.X + max.X) / 2);
		if (plane == null) return null;
		var runs = Flatten(shape);
		return runs.Count == 0 ? null : new ElementGeometry([], Lines: runs.Select(run => (IReadOnlyList<Zensaren.Geometry.Vec3>)run.Select(plane.World).ToList()).ToList(), LineColor: color);
	}

	/// <summary>The shape's runs as 3D paths: a shape with heights gives its 3D runs, any other its runs laid into its
	/// view's plane, each with the shape's centre where it has one. A closed shape's runs drop their repeated closing point.
	/// Null while the shape has no run to give.</summary>
	public static IReadOnlyList<DraftedRun>? Runs(Entity e, IModelView m, IServices services)
	{
		if (e.Class != "IfcAnnotation" || e.PredefinedType != Predefined || ShapeOf(e) is not { } shape) return null;
		bool closed = shape is Circle or Polyline { Closed: true } or Ellipse { Whole: true };
		// A shape with heights is already in the model's own frame: no plane.
		if (e.Attrs["heights"] is JsonArray && Geometry3d(e, m, services) is { Lines: { Count: > 0 } lines })
		{
			List<DraftedRun> solid = [];
			solid.AddRange(lines.Select(l => new DraftedRun(WithoutClosing(l.ToList(), closed), closed)));
			return solid;
		}
		if (Views.Find(m, e.Str("viewId") ?? "") is not { } view || view.Str("kind") == "3d") return null;
		var (min, max) = Geo.Bounds(shape);
		var plane = Views.PlaneOf(m, services, view, (min.X + max.X) / 2);
		if (plane == null) return null;
		// A circle's, arc's or ellipse's centre, in the world.
		Vec3? centre = shape switch { Circle c => plane.World(c.C), Arc a => plane.World(a.C), Ellipse el => plane.World(el.C), _ => null };
		List<DraftedRun> runs = [];
		runs.AddRange(Flatten(shape).Select(run => new DraftedRun(WithoutClosing(run.Select(plane.World).ToList(), closed), closed, centre)));
		return runs;
	}

	/// <summary>A closed run of more than two points without its last point, else the run as it is.</summary>
	internal static List<T> WithoutClosing<T>(List<T> run, bool closed) => closed && run.Count > 2 ? [.. run[..^1]] : run;

	/// <summary>A shape's runs as points in its view's plane, circles and arcs divided into chords.
	/// Empty for other shapes.</summary>
	public static List<List<Vec2>> Flatten(Shape s)
	{
		List<Vec2> Round(Vec2 centre, double radius, double start, double sweep)
		{
			// The range makes count + 1 points, so both ends of the sweep are included. For a full
			// circle the last point lands back on the first.
			int count = Chords.Count(radius, sweep);
			return [.. Enumerable.Range(0, count + 1).Select(k =>
			{ double t = start + sweep * k / count; return new Vec2(centre.X + radius * Math.Cos(t), centre.Y + radius * Math.Sin(t)); })];
		}
		return s switch
		{
			Line l => [new List<Vec2> { l.A, l.B }],
			Polyline { Pts.Count: >= 2 } p => [[.. p.Pts, .. p.Closed ? new[] { p.Pts[0] } : Array.Empty<Vec2>()]],
			Circle c when c.R > 1e-9 => [Round(c.C, c.R, 0, 2 * Math.PI)],
			Arc a when a.R > 1e-9 => [Round(a.C, a.R, a.Start, a.Sweep)],
			Ellipse e => [e.Points()],
			_ => [],
		};
	}

	/// <summary>Load the shape, or throw a <see cref="CommandException"/> saying why it can't be used.
	/// Pass <paramref name="editable"/><c>=false</c> for the operations that don't change the shape.</summary>
	public static Entity Require(IModelView m, string id, bool editable = true)
	{
		// A null id is looked up as an empty string instead of being passed on as null.
		var e = m.Get(id ?? "") is { Class: "IfcAnnotation", PredefinedType: Predefined } x ? x
			: throw new CommandException("Not a drafted shape.");
		// With editable false, a shape on a locked layer still loads for read-only use.
		if (editable && LayerOf(m, e.Str("layer")).Held)
			throw new CommandException($"The layer „{e.Str("layer")}” is locked.");
		return e;
	}

	/// <summary>A role's own colour: green for a boundary, ink for a riser; else null, so the layer's colour applies.</summary>
	public static string? RoleColor(string? role) => role switch
	{
		"boundary" => "#16a34a",
		"riser" => "#18181b",
		_ => null,
	};

	/// <summary>The roles a drafted shape may carry.</summary>
	public static readonly string[] Roles = ["draft", "profile", "hole", "path", "rail", "axis", "endProfile", "boundary", "riser"];

	/// <summary>Check a role argument that arrives as untyped JSON: null/empty is no role, a known one is that, else a
	/// <see cref="CommandException"/>.</summary>
	public static string? CheckRole(JsonNode? role)
	{
		var s = (string?)role;
		return string.IsNullOrEmpty(s) ? null
			: Roles.Contains(s) ? s
			: throw new CommandException($"„{s}” is not a role ({string.Join(", ", Roles)}).");
	}

	/// <summary>Add a shape to a view.</summary>
	public static Entity Add(ICommandContext ctx, string viewId, string layer, Shape shape, string? role = null)
	{
		var attrs = new JsonObject { ["viewId"] = viewId, ["layer"] = layer ?? "0", ["shape"] = shape.ToJson() };
		if (role != null) attrs["role"] = role;
		// A draft-role or role-less shape is named by its kind, such as "Circle 3". Any other role
		// is named by its title, such as "End profile 2".
		var e = new Entity(ctx.NewId(), "IfcAnnotation", UniqueName(ctx.Model, viewId, role is not null and not "draft" ? Title(role) : Name(shape)), attrs, Predefined);
		ctx.Add(e);
		return e;
	}

	/// <summary>Replace a shape's geometry, keeping its other attributes.</summary>
	public static void Set(ICommandContext ctx, Entity e, Shape shape)
	{
		var attrs = e.CloneAttrs(); attrs["shape"] = shape.ToJson();
		ctx.Replace(e.With(attrs: attrs));
	}

	private static string Name(Shape s) => s switch
	{
		Line => "Line",
		Polyline { Closed: true } => "Polygon",
		Polyline => "Polyline",
		Circle => "Circle",
		Arc => "Arc",
		Ellipse { Whole: true } => "Ellipse",
		Ellipse => "Elliptical arc",
		_ => "Shape",
	};

	/// <summary>A role's title: the role capitalised, an end profile spelled out.</summary>
	private static string Title(string role) => role == "endProfile" ? "End profile" : char.ToUpperInvariant(role[0]) + role[1..];

	/// <summary>A name for a new shape: its word and a number one past the highest the view's shapes already carry with
	/// that word, so no name is taken twice.</summary>
	public static string UniqueName(IModelView m, string viewId, string word)
	{
		var taken = On(m, viewId).Select(x => x.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
		// For example, with "Line 2" and "Line 7" taken (case-insensitive), n starts at 8. Names
		// whose tail is not a number count as 0.
		int n = 1 + taken.Select(n => n.StartsWith(word + " ", StringComparison.OrdinalIgnoreCase) && int.TryParse(n[(word.Length + 1)..], out var i) ? i : 0).DefaultIfEmpty(0).Max();
		while (taken.Contains($"{word} {n}")) n++;
		return $"{word} {n}";
	}

	/// <summary>A view's own boundaries: its drafted shapes, and its drawing's lines and cut outlines where it has one.
	/// Minus <paramref name="exceptId"/>, a shape not to bound itself.</summary>
	public static List<Shape> Boundaries(ICommandContext ctx, Entity view, string? exceptId)
	{
		List<Shape> shapes = On(ctx.Model, view.Id).Where(e => e.Id != exceptId).Select(ShapeOf).OfType<Shape>().ToList();
		// The view may generate no drawing, in which case only drafted shapes bound.
		var drawing = Views.Generate(ctx.Query, view).Item1;
		if (drawing != null)
		{
			shapes.AddRange(drawing.Lines.Select(l => (Shape)new Line(l.A, l.B)));
			shapes.AddRange(drawing.Cuts.SelectMany(c => c.Loops).Select(l => (Shape)new Polyline(l, true)));
		}
		return shapes;
	}

	/// <summary>A view's loops, for finding enclosed regions: its closed polygons, circles and whole ellipses as rings,
	/// and its drawing's cut outlines.</summary>
	public static List<IReadOnlyList<Vec2>> Loops(ICommandContext ctx, Entity view)
	{
		var loops = new List<IReadOnlyList<Vec2>>();
		// A hatch's own entity is never an edge — it fills its region without bounding it.
		foreach (var s in On(ctx.Model, view.Id).Where(e => e.Attrs["hatch"] == null).Select(ShapeOf).OfType<Shape>())
			switch (s)
			{
				case Polyline { Closed: true } p when p.Pts.Count >= 3: loops.Add(p.Pts); break;
				case Circle ci: loops.Add(Geo.Polylines(ci).First().SkipLast(1).ToList()); break;
				case Ellipse { Whole: true } el: loops.Add(el.Points().SkipLast(1).ToList()); break;
			}
		var drawing = Views.Generate(ctx.Query, view).Item1;
		if (drawing != null) loops.AddRange(drawing.Cuts.SelectMany(c => c.Loops).Select(l => (IReadOnlyList<Vec2>)l));
		return loops;
	}

	/// <summary>A hatch's pattern units, where it names them.</summary>
	public static HatchUnits? UnitsOf(JsonObject hatch) => HatchScale.Parse((string?)hatch["units"]);

	/// <summary>A hatch's own loops, for filling the plot — its region's rings as the hatched entity carries them.</summary>
	public static IReadOnlyList<IReadOnlyList<Vec2>> HatchLoops(Entity e)
		=> (e.Attrs["hatch"]?["loops"] as JsonArray)?.OfType<JsonArray>()
			.Select(l => Args.StoredPoints(l)).ToList() ?? [];

	/// <summary>The lines, fills and hatches a model view's drafted shapes draw, one mark per shape.
	/// Which shapes are hatches is read by whether they carry a <c>hatch</c> record.</summary>
	public static IEnumerable<ViewMark> Marks(ViewContext c)
	{
		var layers = Layers(c.Model).ToDictionary(l => l.Name);
		var hidden = (c.View.Attrs["hiddenLayers"] as JsonArray)?.Select(x => (string?)x).ToHashSet() ?? [];
		var patterns = DraftingResources.Patterns(c.Model);
		var graph = VisibilityGraphics.Of(c.Model, c.View);
		foreach (var e in On(c.Model, c.View.Id))
		{
			// Layers always yields a "0" layer, so this fallback lookup has a target. Two layers
			// with the same name make ToDictionary throw.
			var layer = layers.GetValueOrDefault(e.Str("layer") ?? "0") ?? layers["0"]; // an unknown layer draws as `0`
			if (!layer.Shows || hidden.Contains(layer.Name)) continue;
			string? color = e.Str("color") ?? RoleColor(e.Str("role")) ?? layer.Color;
			// A shape from a link is hidden with its link and drawn grey where the link is halftone.
			if (e.Str("linkId") is { } lid)
			{
				var l = c.Model.Get(lid);
				// A link id that resolves to nothing, or to a non-link entity, hides the shape
				// just like a hidden link.
				if (l is not { Class: "ZensarenLink" } || !Links.Visible(l)) continue;
				if (Links.IsHalftone(l)) color = "#9ca3af";
			}
			// View halftone overrides any colour, including a role's or the link's.
			if (graph.Halftone(e)) color = "#9ca3af";
			var mark = new ViewMark(e.Id);
			if (e.Attrs["hatch"] is JsonObject hatch)
			{
				// A hatch fills its region: a background colour behind a pattern, a solid fill, or the pattern's lines.
				var hloops = HatchLoops(e);
				// A hatch with no stored loops yields no mark at all.
				if (hloops.Count == 0) continue;
				var pat = HatchLibrary.Find((string?)hatch["pattern"] ?? "LINES45", patterns);
				string? back = HexColor.IsColour((string?)hatch["background"]) ? ((string)hatch["background"]!).Trim() : null;
				// A background is painted only behind a line pattern. A solid fill already covers
				// the region.
				if (back is not null && pat is not null && !pat.Solid)
					mark.Fills.Add((hloops, back));
				// An unknown pattern name fills solid in the shape's colour.
				if (pat == null || pat.Solid) mark.Fills.Add((hloops, color!));
				else if (BattHatch.Is(pat))
				{
					foreach (var s in BattHatch.Segments(hloops, 1.2 * c.Mm, 20000))
						mark.Line(s.A, s.B, layer.Name, Pens.Default.Seen, color!);
				}
				else
				{
					double scale = Json.Number(hatch["scale"]) ?? 1;
					var origin = Args.TryPoint(hatch["origin"]);
					var lay = HatchScale.Lay(pat, c.Scale, scale, Json.Number(hatch["angle"]) ?? 0, origin, 20000, UnitsOf(hatch), ViewStyles.Of(c.Model, c.View).MinHatchSpacing);
					if (lay != null)
						foreach (var s in HatchFill.Segments(hloops, pat, lay).Item1)
							mark.Line(s.A, s.B, layer.Name, Pens.Default.Seen, color!);
				}
				foreach (var l in hloops)
					mark.Shapes.Add(new Polyline(l, true).ToJson().Also(j => j["hatch"] = true));
				foreach (var l in hloops)
					for (var ei = 0; ei < l.Count; ei++)
						mark.Edges.Add((l[ei], l[(ei + 1) % l.Count]));
				// The region itself is hittable only when filled, by a solid or a background. A
				// bare line pattern leaves hits to its lines.
				mark.Hit = (hloops, pat == null || pat.Solid || back != null);
				mark.Snaps.AddRange(hloops.SelectMany(l => l));
				yield return mark;
				continue;
			}
			if (ShapeOf(e) is not { } shape) continue;
			// A cloud outline applies to closed polylines and circles only.
			bool construction = e.Str("role") == "draft";
			// The cloud value is in millimetres on paper and is scaled by c.Mm below. Zero,
			// negative or missing means no cloud.
			double cloud = e.NumOrNull("cloud") is > 0 and var cw && (shape is Polyline { Closed: true } || shape is Circle) ? cw : 0;
			foreach (var run in Geo.Polylines(shape))
				// Construction helpers draw grey and dashed on their own layer.
				if (construction)
					mark.Polyline(run, false, ConstructionLayer, Pens.Default.Seen, "#8f98a3", [2, 1.5]);
				else
					mark.Polyline(cloud > 0 ? Cloud(run, cloud * c.Mm) : run, false, layer.Name, WeightOf(e, layer), color!,
						DashOf(e, layer, c.Book));
			// A clouded outline no longer follows the exact curve, so the curve is added only when
			// there is no cloud.
			if (cloud == 0) if (CurveOf(shape) is { } cur) mark.Curves.Add(cur);
			var keys = Geo.Keys(shape); mark.Snaps.AddRange([.. keys.Endpoints, .. keys.Midpoints, .. keys.Centers, .. keys.Quadrants]);
			mark.Shapes.Add(shape.ToJson());
			yield return mark;
		}
	}

	private static JsonObject Also(this JsonObject o, Action<JsonObject> f) { f(o); return o; }

	/// <summary>A circle's, arc's or ellipse's exact curve; null for other shapes and degenerate ones.</summary>
	public static PenCurve? CurveOf(Shape s) => s switch
	{
		Circle { R: > 1e-9 } c => PenCurve.Circle(c.C, c.R),
		Arc { R: > 1e-9 } a => PenCurve.Arc(a.C, a.R, a.Start, a.Sweep),
		Ellipse { A: > 1e-9, Ratio: > 0 } el => PenCurve.Ellipse(el.C, el.M, el.Ratio, el.Whole ? 0 : el.Start, el.Sweep),
		_ => null,
	};

	/// <summary>A ring drawn as a revision cloud: each side split into chords about <paramref name="arc"/> long, each
	/// chord bowed outward as a half-ellipse. A last point repeating the first is dropped first. A ring of fewer than
	/// three points, or a non-positive <paramref name="arc"/>, passes through.</summary>
	public static List<Vec2> Cloud(IReadOnlyList<Vec2> ring, double arc)
	{
		// A repeated closing point is removed first, so the last side is not split into a
		// zero-length chord.
		List<Vec2> pts = ring.Count > 1 && (ring[0] - ring[^1]).Length < 1e-12 ? [.. ring.Take(ring.Count - 1)] : [.. ring];
		// A ring this short, or a non-positive arc, comes back as given, including any closing
		// point.
		if (pts.Count < 3 || arc <= 0) return [.. ring];
		// This sums the cross products of the points (twice the signed area). Its sign tells the
		// ring's winding.
		double area = 0; for (int i = 0; i < pts.Count; i++)
			area += Vec2.Cross(pts[i], pts[(i + 1) % pts.Count]);
		// Whichever spin puts the bulges outside the ring.
		double sign = area >= 0 ? -1 : 1;
		// The left normal of each side points inward on a counter-clockwise ring, so the sign
		// flips it outward there.
		List<Vec2> @out = [pts[0]];
		for (int i = 0; i < pts.Count; i++)
		{
			Vec2 a = pts[i], b = pts[(i + 1) % pts.Count];
			Vec2 v = b - a;
			double len = v.Length;
			if (len < 1e-12) continue;
			// Each side gets at least one chord. For example, a side 10 long with arc 3 gives
			// round(3.33) = 3 chords, and a side 1 long still gets 1.
			int nn = Math.Max(1, (int)Math.Round(len / arc));
			Vec2 tu = v * (1 / len), no = new Vec2(-tu.Y, tu.X) * sign;
			for (int j = 0; j < nn; j++)
			{
				Vec2 p = a + v * (j / (double)nn), q = a + v * ((j + 1) / (double)nn);
				Vec2 m = (p + q) * 0.5, half = (q - p) * 0.5; double semi = half.Length;
				// Eight points along the bulge, the last on the chord's far end.
				for (int k = 1; k <= 8; k++)
				{
					// t runs from π/8 to π, so no point repeats the chord's start. At k = 8, cos
					// is -1 and sin is 0, which lands exactly on q, the next chord's start.
					double t = Math.PI * k / 8;
					@out.Add(m - half * Math.Cos(t) + no * (semi * Math.Sin(t)));
				}
			}
		}
		return @out;
	}
}
