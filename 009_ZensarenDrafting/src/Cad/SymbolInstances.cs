/*
 * Turns placed symbol instances into view marks, flat linework and 3d strokes, and registers the
 * commands that place, change, flip, explode and create symbols and hatch patterns. Linework and
 * Explode both build the same placement transform from the instance pose and the view scale, then
 * render the definition through SymbolRender. Saving as a symbol runs the other way: ItemsOf maps
 * chosen drafting into the definition's units relative to a base point and angle. The command
 * handlers share Ids, Require and Apply for reading arguments, and they change the model only
 * through the command context.
 */
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Hatch;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting.Cad;

// A symbol placed on a drafting view or on a sheet: its marks on the view, its linework
// flat and in 3d, and the commands that place, change, flip, save and explode symbols.
public static class SymbolInstances
{
	/// <summary>
	/// PredefinedType that marks an IfcAnnotation as a placed symbol; Require, Geometry3d and the
	/// place and save commands all test or set it.
	/// </summary>
	public const string Predefined = "SYMBOL";

	// One mark per symbol on the view whose layer shows and isn't hidden there,
	// in that layer's colour.
	public static IEnumerable<ViewMark> Marks(ViewContext c)
	{
		// Layers are keyed by name, so the lookups below are exact and case-sensitive.
		var layers = Drafts.Layers(c.Model).ToDictionary(l => l.Name);
		// A view without a "hiddenLayers" array hides nothing; entries that are not strings become
		// null in the set.
		var hidden = c.View.Attrs["hiddenLayers"] is JsonArray arr ? arr.Select(x => (string?)x).ToHashSet()! : new HashSet<string?>();
		// Only instances attached to this view are drawn; instances placed on a sheet carry no
		// "viewId" and never match.
		foreach (var e in Symbols.Instances(c.Model).Where(e => e.Str("viewId") == c.View.Id))
		{
			// An instance with no layer, or a layer name that no longer exists, is drawn on layer
			// "0".
			var l = layers.GetValueOrDefault(e.Str("layer") ?? "0") ?? layers["0"];
			if (!l.Shows || hidden.Contains(l.Name)) continue;
			// Instances for which Symbols.Mark yields null are skipped rather than drawn empty.
			if (Symbols.Mark(c, e, l.Name, l.Color) is { } m) yield return m;
		}
	}

	// The symbol's linework mapped into the view's own drafting frame, with its closed ink
	// paths (solid areas and hatch) as "closed" runs. Null when this is not a symbol with
	// its definition here; empty lists when there's nothing to draw.
	public static (List<List<Vec2>> Stroke, List<List<Vec2>> Closed)?
		Linework(IModelView m, Entity e, Entity view)
	{
		// A missing or unknown "symbolId" gives no definition, which is the null result.
		var d = Symbols.DefOf(m, e.Str("symbolId"));
		if (d == null) return null;
		var (at, rotation, scale, fx, fy) = Symbols.Pose(e);
		// View scale as metres per paper millimetre: a 1:100 view gives u = 0.1, and a view
		// without a scale is taken as 1:100.
		double u = (view.NumOrNull("scale") ?? 100) / 1000;
		bool model = d.Scale == "model";
		// Model symbols are drawn in millimetres, so 1 unit is 0.001 m; annotation symbols are
		// paper-sized, so at 1:100 and instance scale 2 one unit becomes 0.1 × 2 = 0.2 view
		// metres.
		double gain = (model ? 0.001 : u) * scale;
		// The last scale argument always equals gain / u: scale for annotation symbols, and scale
		// × 0.001 / u for model ones (0.01 at 1:100 and scale 1).
		var x = new SymbolXf(at, rotation * Math.PI / 180, gain,
			model ? scale * 0.001 / u : scale, fx, fy);
		// The definition is rendered in its own units, with gain passed along; the transform x
		// then places every point.
		var r = SymbolRender.Render(m, d, Symbols.Resolver(m, d, e, view, at), gain);
		var strokes = new List<List<Vec2>>();
		foreach (var s in r.Strokes)
		{
			var run = s.Pts.Select(x.Point).ToList();
			// A closed stroke gets its first point appended so the run ends where it starts, but
			// only with three or more points and a gap above 1e-12.
			if (s.Closed && run.Count >= 3 && (run[0] - run[^1]).Length > 1e-12) run.Add(run[0]);
			// Runs with fewer than two points cannot be drawn and are dropped.
			if (run.Count >= 2) strokes.Add(run);
		}
		var closed = r.Fills.SelectMany(f => f.Loops).Concat(r.Hatches.SelectMany(h => h.Loops))
			.Select(l => l.Select(x.Point).ToList()).Where(l => l.Count >= 3).ToList();
		return (strokes, closed);
	}

	// The same strokes in world 3d, on the work plane of the view the instance stands on.
	// Null in a 3d view, for an underlay, or when nothing is drawn.
	public static ElementGeometry? Geometry3d(Entity e, IModelView m, IServices services)
	{
		// Anything that is not a placed symbol, or that is an underlay, has no 3d geometry here.
		if (e.PredefinedType != Predefined || Underlays3d.IsUnderlay(e)) return null;
		var view = Views.Find(m, e.Str("viewId") ?? "");
		// A symbol on a missing view or on a 3d view stays flat, so no 3d strokes are made.
		if (view == null || view.Str("kind") == "3d") return null;
		var lin = Linework(m, e, view);
		// Without at least one stroke there is nothing to lift into 3d; filled and hatched areas
		// are not carried into 3d.
		if (lin is not { Stroke.Count: > 0 } l) return null;
		var x = l.Stroke.SelectMany(r => r).Select(p => p.X).ToList();
		// The work plane is looked up at the horizontal middle of the strokes' X extent, e.g.
		// strokes from X = 2 to X = 6 ask for the plane at X = 4.
		var plane = Views.PlaneOf(m, services, view, (x.Min() + x.Max()) / 2);
		if (plane == null) return null;
		// The instance's own colour wins, and otherwise the colour of its layer is used.
		string? color = e.Str("color") ?? Drafts.LayerOf(m, e.Str("layer")).Color;
		return new ElementGeometry([], null, null, null, null,
			l.Stroke.Select(run => (IReadOnlyList<Vec3>)run.Select(plane.World).ToList()).ToList(), color);
	}

	/// <summary>
	/// Fetches an entity for a command and rejects a missing id or anything that is not an
	/// IfcAnnotation of the symbol type.
	/// </summary>
	static Entity Require(IModelView m, string? id)
	{
		var e = m.Get(id ?? "");
		if (e == null || e.Class != "IfcAnnotation" || e.PredefinedType != Predefined)
			throw new CommandException("Not a placed symbol.");
		return e;
	}

	/// <summary>
	/// An "ids" array wins over "id". Non-string entries are dropped, so an empty array yields an
	/// empty list without error; a single "id" must be a non-empty string.
	/// </summary>
	static List<string> Ids(JsonObject a)
	{
		if (a["ids"] is not JsonArray arr)
		{
			string? one = (string?)a["id"];
			if (one is not { Length: > 0 }) throw new CommandException("Which symbols?");
			return [one];
		}
		return arr.Select(x => (string?)x).OfType<string>().ToList();
	}

	/// <summary>
	/// Reads a point from a JSON array of at least two finite numbers and ignores any further
	/// entries; `what` names the argument in the error message.
	/// </summary>
	static Vec2 P(JsonNode? n, string what)
	{
		if (n is JsonArray { Count: >= 2 } && Json.Number(n[0]) is { } x && Json.Number(n[1]) is { } y
			&& double.IsFinite(x) && double.IsFinite(y)) return new Vec2(x, y);
		throw new CommandException(what + " is [x, y].");
	}

	/// <summary>
	/// Points are stored rounded to 9 decimals.
	/// </summary>
	static JsonArray J(Vec2 p) => [Math.Round(p.X, 9), Math.Round(p.Y, 9)];

	/// <summary>
	/// Only a real JSON boolean counts; any other value, a string included, gives null, so callers
	/// leave the flag unchanged.
	/// </summary>
	static bool? B(JsonNode? n) => n is JsonValue v && v.TryGetValue(out bool b) ? b : null;

	/// <summary>
	/// Applies a partial update: only keys present in `a` change `attrs`, and each value is checked
	/// before it is written, so a bad argument throws before later keys are read.
	/// </summary>
	static void Apply(IModelView m, JsonObject attrs, JsonObject a)
	{
		string? sym = (string?)a["symbolId"];
		if (sym is { Length: > 0 })
		{
			if (Symbols.DefOf(m, sym) == null) throw new CommandException("There is no such symbol.");
			attrs["symbolId"] = sym;
		}
		if (a.ContainsKey("at")) attrs["at"] = J(P(a["at"], "Where it stands"));
		// The angle is normalised into [0, 360): -90 becomes ((-90 % 360) + 360) % 360 = 270, and
		// 450 becomes 90.
		if (Json.Number(a["angle"]) is { } ang) attrs["angle"] = Math.Round(((ang % 360) + 360) % 360, 9);
		if (a.ContainsKey("scale"))
		{
			// The negated range test also rejects NaN, because every comparison with NaN is false.
			if (Json.Number(a["scale"]) is not { } sc || !(sc > 0 && sc <= 1000))
				throw new CommandException("A symbol's scale is above 0 and at most 1000.");
			attrs["scale"] = sc;
		}
		if (B(a["flipX"]) is { } fx) attrs["flipX"] = fx;
		if (B(a["flipY"]) is { } fy) attrs["flipY"] = fy;
		if (a.ContainsKey("layer"))
		{
			// A null or empty layer means layer "0", and the chosen layer must exist.
			string layer = (string?)a["layer"] is { Length: > 0 } s ? s : "0";
			if (Drafts.Layers(m).All(x => x.Name != layer))
				throw new CommandException("There is no drafting layer „" + layer + "”.");
			attrs["layer"] = layer;
		}
		if (a.ContainsKey("color"))
		{
			// A non-empty colour overrides the layer colour; null or an empty string removes the
			// override.
			if ((string?)a["color"] is { Length: > 0 } c) attrs["color"] = c;
			else attrs.Remove("color");
		}
		if (a["values"] is JsonObject vals)
		{
			// Values are merged into the existing set: a null entry deletes that key, and any
			// other node is stored as its ToString text.
			var have = attrs["values"] as JsonObject ?? new JsonObject();
			foreach (var (k, node) in vals)
				if (node == null) have.Remove(k);
				else have[k] = node.ToString();
			// The clone is needed because `have` may already be the node under attrs["values"],
			// and a System.Text.Json node can have only one parent; an empty set removes the key.
			if (have.Count > 0) attrs["values"] = have.DeepClone();
			else attrs.Remove("values");
		}
	}

	// The drafting of a view as a symbol's items (SymbolDef), in the symbol's own
	// units — model metres when `model` — angle `angle` about `base`; none from
	// construction lines. Texts take their resolved style; `attr.` tokens in texts and
	// table cells are declared as the symbol's attributes.
	public static (JsonArray Items, List<SymbolAttribute> Attrs) ItemsOf(IModelView m,
		Entity view, IEnumerable<Entity> sources, Vec2 @base, double angle, bool model)
	{
		// Same scale rule as Linework: at 1:100 u = 0.1, and a model symbol's unit is 0.001 m (one
		// millimetre).
		double u = (view.NumOrNull("scale") ?? 100) / 1000;
		double unit = model ? 0.001 : u;
		double cs = Math.Cos(-angle), sn = Math.Sin(-angle);
		Vec2 Conv(Vec2 p)
		{
			var r = p - @base;
			// Subtracts the base, rotates by -angle and divides by the unit: at 1:100 with angle
			// 0, a point 0.5 m right of the base becomes 5 annotation units or 500 model units.
			return new Vec2(r.X * cs - r.Y * sn, r.X * sn + r.Y * cs) * (1 / unit);
		}
		JsonArray Pt(Vec2 p) { var q = Conv(p); return [R(q.X), R(q.Y)]; }
		// Converts a drafting angle in radians to degrees relative to the symbol's angle,
		// normalised into [0, 360).
		double A(double rad) => (((rad - angle) * 180 / Math.PI) % 360 + 360) % 360;
		var book = DraftingResources.Book(m);
		var items = new JsonArray();
		var keys = new List<string>();
		// Collects each `attr.` key once, compared case-insensitively, keeping the first spelling
		// met; a bare "attr." with nothing after it is ignored.
		void Declare(string text)
		{
			foreach (string t in TitleBlocks.Tokens(text).Concat(FormulaNames(text)))
				if (t.StartsWith("attr.", StringComparison.Ordinal)
					&& t[5..] is { Length: > 0 } k
					&& !keys.Contains(k, StringComparer.OrdinalIgnoreCase)) keys.Add(k);
		}
		foreach (var e in sources) switch (e.Class)
		{
			case "IfcAnnotation" when e.PredefinedType == "TEXT":
			{
				var st = Standards.ResolveText(book, Dimensions.ParamsOf(e));
				string text = e.Str("text") ?? "";
				Vec2 at = Args.PointOf(e.Attrs["at"]);
				var (ax, align) = Texts.AlignOf(e);
				double rad = e.Num("angle", 0) * Math.PI / 180;
				// A text with a positive width has its anchor moved along its direction by ax ×
				// width, so the item stands at the point its alignment refers to.
				if (e.NumOrNull("width") is { } wd && wd > 0)
					at += new Vec2(Math.Cos(rad), Math.Sin(rad)) * (ax * wd);
				var o = new JsonObject
				{
					["type"] = "text", ["at"] = Pt(at), ["text"] = text,
					["h"] = R(model ? st.Height * u * 1000 : st.Height),
					["angle"] = R(A(rad)), ["align"] = align, ["valign"] = "bottom",
					["bold"] = st.Bold, ["italic"] = st.Italic, ["font"] = st.Font,
				};
				if (st.Color != null) o["color"] = st.Color;
				items.Add(o);
				Declare(text);
				break;
			}
			case "IfcAnnotation" when e.PredefinedType == "DRAFT":
			{
				// Drafting with role "draft" (construction lines) is left out of the symbol.
				if (e.Str("role") == "draft") break;
				var ly = Drafts.LayerOf(m, e.Str("layer"));
				string? color = e.Str("color");
				// Adds the layer's weight under the given key, the element's colour when it has
				// one, and the layer's dash pattern when the resource book gives one.
				JsonObject Stroked(JsonObject o, string widthKey = "stroke")
				{
					o[widthKey] = ly.Weight;
					if (color != null) o["color"] = color;
					if (ly.DashIn(book) is { } dash) o["dash"] = new JsonArray(dash.Select(d => (JsonNode?)d).ToArray());
					return o;
				}
				var hatch = e.Attrs["hatch"] as JsonObject;
				// A solid area leaves as `fill`, a hatch pattern as `hatch`.
				if (hatch != null)
				{
					// A hatch with no pattern name is taken as LINES45, and a name the library
					// cannot find is treated as solid.
					string fill = (string?)hatch["pattern"] ?? "LINES45";
					var hatchPat = HatchLibrary.Find(fill, DraftingResources.Patterns(m));
					bool solidHatch = hatchPat?.Solid ?? true;
					// Each hatch loop becomes its own closed polyline with zero stroke.
					foreach (var loop in Drafts.HatchLoops(e))
					{
						var o = new JsonObject
						{
							["type"] = "polyline", ["pts"] = new JsonArray(loop.Select(p => (JsonNode?)Pt(p)).ToArray()),
							["closed"] = true, ["stroke"] = 0,
						};
						// A solid area with no own colour is filled "byInstance".
						if (solidHatch) o["fill"] = color ?? "byInstance";
						else
						{
							var hj = new JsonObject
							{
								["pattern"] = fill, ["scale"] = Json.Number(hatch["scale"]) ?? 1,
								["angle"] = Math.Round(((Json.Number(hatch["angle"]) ?? 0) - angle * 180 / Math.PI) % 360, 6),
							};
							if (color != null) hj["color"] = color;
							o["hatch"] = hj;
						}
						items.Add(o);
					}
					break;
				}
				var sh = Drafts.ShapeOf(e);
				switch (sh)
				{
					// Lines and arcs carry their weight under "w"; polylines, circles and ellipses
					// use "stroke".
					case Line ln:
						items.Add(Stroked(new JsonObject
						{
							["type"] = "line", ["a"] = Pt(ln.A), ["b"] = Pt(ln.B),
						}, "w"));
						break;
					case Polyline pl:
						items.Add(Stroked(new JsonObject
						{
							["type"] = "polyline",
							["pts"] = new JsonArray(pl.Pts.Select(q => (JsonNode?)Pt(q)).ToArray()),
							["closed"] = pl.Closed,
						}));
						break;
					case Circle c:
						items.Add(Stroked(new JsonObject
						{
							["type"] = "circle", ["c"] = Pt(c.C), ["r"] = R(c.R / unit),
						}));
						break;
					case Arc r:
						items.Add(Stroked(new JsonObject
						{
							["type"] = "arc",
							["c"] = Pt(r.C), ["r"] = R(r.R / unit), ["start"] = R(A(r.Start)), ["end"] = R(A(r.End)),
						}, "w"));
						break;
					case Ellipse el:
						// A whole ellipse drops its repeated last point and closes.
						var run = el.Points(); if (el.Whole && run.Count > 1) run.RemoveAt(run.Count - 1);
						items.Add(Stroked(new JsonObject
						{
							["type"] = "polyline", ["pts"] = new JsonArray(run.Select(q => (JsonNode?)Pt(q)).ToArray()),
							["closed"] = el.Whole,
						}));
						break;
				}
				break;
			}
			case "IfcAnnotation" when e.PredefinedType == "TABLE":
			{
				// The table leaves as a symbol item `table` at the annotation's point and
				// angle, its sizes in the symbol's units; the `attr.` tokens of its cells
				// are declared like a text's.
				if (e.Attrs["table"] is not JsonObject t) break;
				// Table sizes are scaled by the same factor as text heights: 1 for annotation
				// symbols, u × 1000 (100 at 1:100) for model ones.
				var scaled = DraftingTables.Scaled(t, model ? u * 1000 : 1);
				var item = new JsonObject
				{
					["type"] = "table", ["at"] = Pt(Args.PointOf(e.Attrs["at"])),
					["angle"] = R(A(e.Num("angle", 0) * Math.PI / 180)), ["table"] = scaled,
				};
				if (e.Str("textStyle") is { } styleName) item["style"] = styleName;
				items.Add(item);
				// A table without rows declares no attributes; rows or cells that are not JSON
				// objects are skipped.
				var rows = t["rows"] as JsonArray ?? new JsonArray();
				foreach (var cell in rows.SelectMany(row => (row as JsonObject)?["cells"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
					if ((string?)cell["t"] is { } ct) Declare(ct);
				break;
			}
		}
		// Every discovered key becomes an attribute whose label is the key itself and whose
		// default is empty.
		return (items, keys.Select(k => new SymbolAttribute(k, k, "")).ToList());
	}

	// The names used inside the `{=...}` formulas of a text, a `|format` suffix left out.
	static IEnumerable<string> FormulaNames(string text)
	{
		// Scans each "{=" in turn; the next search starts two characters later.
		for (int at = text.IndexOf("{=", StringComparison.Ordinal); at >= 0;
			at = text.IndexOf("{=", at + 2, StringComparison.Ordinal))
		{
			// A formula without a closing brace yields nothing. For "{=attr.w*2|0.00}" only
			// "attr.w*2" is handed to Expr.Names, since the part after the last "|" is the format.
			if (text.IndexOf('}', at) is { } close and >= 0
				&& text[(at + 2)..close] is var body && body.LastIndexOf('|') is var bar
				&& Expr.Names(bar >= 0 ? body[..bar] : body) is { } names)
				foreach (string n in names) yield return n;
		}
	}

	// Flatten an instance into drafting, at its pose: every line, shape, hatch and text
	// of the symbol as annotation elements on the instance's own layer and colour, in its
	// view — and the symbol instance itself removed. Only a symbol on a view is exploded.
	static List<string> Explode(ICommandContext ctx, Entity e)
	{
		// Builds the same transform as Linework, so exploded drafting lands where the instance was
		// drawn.
		var m = ctx.Model;
		string viewId = e.Str("viewId") ?? throw new CommandException("Only a symbol on a view is exploded into drafting.");
		var view = Views.Find(m, viewId) ?? throw new CommandException("The symbol's view is gone.");
		var d = Symbols.DefOf(m, e.Str("symbolId")) ?? throw new CommandException("The symbol's definition is gone.");
		var (at, angle, scale, fx, fy) = Symbols.Pose(e);
		double u = (view.NumOrNull("scale") ?? 100) / 1000;
		bool model = d.Scale == "model";
		double gain = (model ? 0.001 : u) * scale;
		var x = new SymbolXf(at, angle * Math.PI / 180, gain,
			model ? scale * 0.001 / u : scale, fx, fy);
		string layer = e.Str("layer") ?? "0";
		string? color = e.Str("color");
		var made = new List<string>();
		// Unfilled circles and arcs map back to real circles and arcs; the rest is
		// rendered and drafted as its pieces.
		void Add(Shape s)
		{
			// Each shape is added to the instance's view and layer; when the instance has its own
			// colour, the new element is replaced with a copy carrying that colour.
			var je = Drafts.Add(ctx, viewId, layer, s);
			if (color != null) { var o = je.CloneAttrs(); o["color"] = color; je = je.With(null, o); ctx.Replace(je); }
			made.Add(je.Id);
		}
		var items = new JsonArray();
		foreach (var o in d.Items.OfType<JsonObject>())
		{
			string? ty = (string?)o["type"];
			bool circle = ty == "circle";
			// A circle with a fill other than none is not a plain outline, so it goes through
			// rendering instead.
			if (circle && (string?)o["fill"] is not (null or "" or "none")) circle = false;
			if (circle && o["hatch"] == null && Json.Number(o["r"]) is { } rr && rr > 0)
			{ Add(new Circle(x.Point(Lin(o["c"])), rr * gain)); continue; }
			if (ty == "arc" && Json.Number(o["r"]) is { } rA && rA > 0)
			{
				var (SA, EA) = ((Json.Number(o["start"]) ?? 0) * Math.PI / 180,
					(Json.Number(o["end"]) ?? 0) * Math.PI / 180);
				// Start and end directions go through the transform, so rotation and flips reach
				// the arc's angles.
				var (DS, DE) = (x.Dir(new Vec2(Math.Cos(SA), Math.Sin(SA))),
					x.Dir(new Vec2(Math.Cos(EA), Math.Sin(EA))));
				var (a1, a2) = (Math.Atan2(DS.Y, DS.X), Math.Atan2(DE.Y, DE.X));
				// A mirroring transform reverses the arc's sense, so start and end are swapped to
				// keep the same piece of the circle.
				Add(x.Mirrors
					? new Arc(x.Point(Lin(o["c"])), rA * gain, Geo.NormAngle(a2), Geo.NormAngle(a1))
					: new Arc(x.Point(Lin(o["c"])), rA * gain, Geo.NormAngle(a1), Geo.NormAngle(a2)));
				continue;
			}
			// Everything else is rendered below into strokes, areas and texts.
			items.Add((JsonObject)o.DeepClone());
		}
		// Only the items not already turned into circles and arcs are rendered, with the
		// instance's attribute resolver.
		var sym = SymbolRender.Render(m, d with { Items = items }, Symbols.Resolver(m, d, e, view, at), gain);
		foreach (var st in sym.Strokes)
		{
			var run = st.Pts.Select(x.Point).ToList();
			// An open two-point stroke becomes a Line; anything else becomes a polyline.
			Add(run.Count == 2 && !st.Closed ? new Line(run[0], run[1]) : new Polyline(run, st.Closed));
		}
		// Solid areas and hatch: a closed drafted area with its hatch, first ring the
		// boundary, the rest holes.
		foreach (var (loops, pattern, hatchScale, hatchAngle, hatchColor) in sym.Fills.Select(f => (f.Loops, "SOLID", 1.0, 0.0, f.Color))
			.Concat(sym.Hatches.Select(h => (h.Loops, h.Pattern, h.Scale, h.Angle + angle, h.Color))))
		{
			// The first transformed loop is the element's shape; all loops, that one included, are
			// kept in hatch.loops.
			var loopsAt = loops.Select(l => l.Select(x.Point).ToList()).ToList();
			var o = new JsonObject
			{
				["viewId"] = viewId, ["layer"] = layer,
				["shape"] = new Polyline(loopsAt[0], true).ToJson(),
				["hatch"] = new JsonObject
				{
					["pattern"] = pattern, ["scale"] = hatchScale, ["angle"] = hatchAngle,
					["loops"] = new JsonArray(loopsAt.Select(l => (JsonNode?)new JsonArray(
						l.Select(p => (JsonNode?)J(p)).ToArray())).ToArray()),
				},
			};
			// An area's own colour wins over the instance colour.
			if ((hatchColor ?? color) is { } c) o["color"] = c;
			var je = new Entity(ctx.NewId(), "IfcAnnotation", Drafts.UniqueName(m, viewId, "Hatch"), o, "DRAFT");
			ctx.Add(je);
			made.Add(je.Id);
		}
		foreach (var t in sym.Texts)
		{
			var (pos, rot, align, h) = SymbolRender.LayText(t, x);
			// Its placed width, and the offset coming back onto the point it stands on.
			double wd = TextMeasure.Width(t.Text, h, t.Font, t.Bold, t.Italic) * u;
			double rr = rot * Math.PI / 180;
			Vec2 dir = new(Math.Cos(rr), Math.Sin(rr)), outc = new(-Math.Sin(rr), Math.Cos(rr));
			// The point is moved back to the text's start and baseline: end alignment moves back
			// the full width, middle alignment half of it, and a middle baseline half the height.
			double sx = align == "end" ? wd : align == "middle" ? wd / 2 : 0,
				sy = t.Baseline == "middle" ? h * u / 2 : 0;
			var p0 = pos - dir * sx - outc * sy;
			var o = new JsonObject
			{
				["viewId"] = viewId, ["layer"] = layer, ["at"] = J(p0), ["text"] = t.Text, ["angle"] = Math.Round(rot, 6),
				["textHeight"] = R(h),
			};
			if (color != null) o["color"] = color;
			var je = new Entity(ctx.NewId(), "IfcAnnotation", "Text", o, "TEXT");
			ctx.Add(je);
			made.Add(je.Id);
		}
		// The instance is removed only after all the pieces are added, so an exception thrown
		// earlier leaves it in place.
		ctx.Remove(e.Id);
		return made;
	}

	public static void Register(IModuleRegistry r)
	{
		// Places a symbol on a view (not a 3d one) or on a sheet.
		r.Command("drafting.placeSymbol", "Place symbol", (ctx, a) =>
		{
			// The symbol must exist; a viewId is checked first, so a sheetId is used only when no
			// viewId is given.
			var m = ctx.Model;
			if ((string?)a["symbolId"] is not { Length: > 0 } sym) throw new CommandException("Which symbol?");
			if (Symbols.DefOf(m, sym) == null) throw new CommandException("There is no such symbol.");
			var o = new JsonObject { ["symbolId"] = sym, ["layer"] = "0" };
			if ((string?)a["viewId"] is { Length: > 0 } vid)
			{
				var view = Views.Find(m, vid);
				if (view == null || view.Str("kind") == "3d")
					throw new CommandException("A symbol is placed on a plan, a section, an elevation or a drafting view.");
				o["viewId"] = vid;
			}
			else if ((string?)a["sheetId"] is { Length: > 0 } sid)
			{
				var s = m.Get(sid);
				if (s == null || s.Class != "ZensarenSheet") throw new CommandException("There is no such sheet.");
				o["sheetId"] = sid;
			}
			else throw new CommandException("A symbol is placed on a view or a sheet.");
			// A position is required here, and Apply then checks and writes it with the other
			// optional keys.
			if (!a.ContainsKey("at")) throw new CommandException("Where does the symbol stand?");
			Apply(m, o, a);
			// The instance is named after its symbol, or "Symbol" when the name cannot be found.
			var e = new Entity(ctx.NewId(), "IfcAnnotation", Symbols.NameOf(m, sym) ?? "Symbol", o, Predefined);
			ctx.Add(e);
			return new JsonObject { ["id"] = e.Id };
		});
		r.Command("drafting.setSymbol", "Change symbol", (ctx, a) =>
		{
			// Every id is checked and updated in turn, so a bad id further on throws after earlier
			// instances were already replaced in the context.
			foreach (string id in Ids(a))
			{
				var e = Require(ctx.Model, id);
				var attrs = e.CloneAttrs();
				Apply(ctx.Model, attrs, a);
				// A new display name is looked up only when the symbol itself changes.
				string? name = (string?)a["symbolId"] is { Length: > 0 } s ? Symbols.NameOf(ctx.Model, s) : null;
				ctx.Replace(e.With(name, attrs));
			}
			return null;
		});
		// Flips one axis of the placement.
		r.Command("drafting.flipSymbol", "Flip symbol", (ctx, a) =>
		{
			// Any axis other than "x" or "y" is rejected before any instance is touched.
			string key = (string?)a["axis"] switch { "x" => "flipX", "y" => "flipY",
				_ => throw new CommandException("Flip across x (left ↔ right) or y (up ↔ down)?") };
			foreach (string id in Ids(a))
			{
				var e = Require(ctx.Model, id);
				var attrs = e.CloneAttrs();
				// Each flip toggles the instance's current flag for that axis.
				attrs[key] = !e.Bool(key);
				ctx.Replace(e.With(null, attrs));
			}
			return null;
		});
		// Saves a view's chosen drafting as a symbol definition,
		// replacing the drafting by default.
		r.Command("drafting.toSymbol", "Save as symbol", (ctx, a) =>
		{
			var m = ctx.Model;
			var view = Views.Find(m, (string?)a["viewId"] ?? "") ?? throw new CommandException("There is no such view.");
			var sources = Ids(a).Select(id => m.Get(id) ?? throw new CommandException("Something chosen is gone.")).ToList();
			// Every chosen element must be a DRAFT, TEXT or TABLE annotation on this very view.
			if (sources.Any(e => e.Class != "IfcAnnotation"
				|| e.PredefinedType is not ("DRAFT" or "TEXT" or "TABLE")
				|| e.Str("viewId") != view.Id))
				throw new CommandException("A symbol is made of drafted lines, shapes, hatches, texts and tables of this view.");
			var bp = P(a["base"], "The insertion point");
			// The angle arrives in degrees and ItemsOf takes radians.
			double angle = (Json.Number(a["angle"]) ?? 0) * Math.PI / 180;
			bool model = (string?)a["scale"] == "model";
			var (items, attrs) = ItemsOf(m, view, sources, bp, angle, model);
			// A choice made up only of construction lines, or of drafting that yields no items,
			// has nothing to save.
			if (items.Count == 0)
				throw new CommandException("Nothing to save: construction lines are not part of a symbol.");
			var given = (a["attributes"] as JsonArray)?.Select(SymbolAttribute.From).OfType<SymbolAttribute>().ToList()
				?? new List<SymbolAttribute>();
			// Attributes passed in win; discovered ones are added only when no given attribute has
			// the same key, compared case-insensitively.
			var merged = given.Concat(attrs.Where(f => given.All(g => !g.Key.Equals(f.Key, StringComparison.OrdinalIgnoreCase)))).ToList();
			// The definition goes through ToJson and Parse, so it is built from its own serialised
			// form.
			var def = SymbolDef.Parse(new SymbolDef(model ? "model" : "annotation",
				(string?)a["category"] is { Length: > 0 } cat ? cat : "other", items, merged,
				(string?)a["description"]).ToJson())!;
			var s = Symbols.Create(ctx, (string?)a["name"] ?? "Symbol", def);
			string? instanceId = null;
			// Replacing is the default whenever "replace" is missing or not a boolean.
			if (B(a["replace"]) ?? true)
			{
				// The instance takes the most used layer among the sources; on a tie the layer met
				// first wins, and with no layers at all it is "0".
				string layer = sources.Where(e => e.Str("layer") is { }).GroupBy(e => e.Str("layer")!)
					.OrderByDescending(g => g.Count()).FirstOrDefault()?.Key ?? "0";
				foreach (var e in sources) ctx.Remove(e.Id);
				// The instance stands at the base point with the given angle normalised to [0,
				// 360), so it covers exactly the drafting it replaces.
				var props = new JsonObject
				{
					["symbolId"] = s.Id, ["viewId"] = view.Id, ["at"] = J(bp),
					["angle"] = Math.Round((((Json.Number(a["angle"]) ?? 0) % 360) + 360) % 360, 9), ["layer"] = layer,
				};
				var inst = new Entity(ctx.NewId(), "IfcAnnotation", s.Name, props, Predefined);
				ctx.Add(inst);
				instanceId = inst.Id;
			}
			// instanceId stays null when the drafting is kept.
			return new JsonObject { ["symbolId"] = s.Id, ["name"] = s.Name, ["instanceId"] = instanceId };
		});
		// Saves a view's chosen drafting as a hatch pattern: its lines and arcs
		// clipped to a cell, in paper or model units.
		r.Command("drafting.toPattern", "Save as hatch pattern", (ctx, a) =>
		{
			var m = ctx.Model;
			// The view may be named by "viewId" or by "view".
			var view = Views.Find(m, (string?)a["viewId"] ?? (string?)a["view"] ?? "")
				?? throw new CommandException("There is no such view.");
			var sources = Ids(a).Select(id => m.Get(id) ?? throw new CommandException("Something chosen is gone.")).ToList();
			// Hatched drafting cannot go into a pattern; only plain lines and shapes of this view
			// are accepted.
			if (sources.Any(e => e.Class != "IfcAnnotation"
				|| e.PredefinedType != "DRAFT" || e.Str("viewId") != view.Id
				|| e.Attrs["hatch"] is JsonObject))
				throw new CommandException("A hatch pattern is drawn with drafted lines, polylines, arcs and circles of this view.");
			string Err(string? n) => HatchPatternCommands.CheckName(n);
			string name = Err((string?)a["name"]);
			var units = a["units"] == null ? HatchUnits.Paper
				: HatchScale.Parse((string?)a["units"]) ?? throw new CommandException("A pattern's units are \"paper\" or \"model\".");
			// Multiplying by this factor turns view metres into pattern units: paper units at 1:50
			// give 1000 / 50 = 20 per metre (paper millimetres), and model units give 1000.
			double per = units != HatchUnits.Model
				? 1000 / (view.NumOrNull("scale") is { } s && s > 0 ? s : 100) : 1000;
			// Construction lines are dropped, and the rest is broken into segment and arc
			// primitives.
			var prims = sources.Where(e => e.Str("role") != "draft").Select(Drafts.ShapeOf).OfType<Shape>()
				.SelectMany(Geo.Prims).ToList();
			if (prims.Count == 0)
				throw new CommandException("Nothing to save: construction lines are not part of a pattern.");
			var cell = a["cell"] as JsonObject;
			var (lo, hi) = Bounds(prims);
			// The cell's origin defaults to the lower corner of the linework's box, and its width
			// and height to the reach from that origin to the box's upper corner.
			var origin = cell?["origin"] is { } o ? P(o, "The cell's origin") : lo;
			double w = Json.Number(cell?["width"]) ?? hi.X - origin.X, h = Json.Number(cell?["height"]) ?? hi.Y - origin.Y;
			// Both sides must exceed 0.01 pattern units, and the negated tests also reject NaN.
			if (!(w * per > 0.01) || !(h * per > 0.01)) throw new CommandException("The cell has a width and a height (the view's metres).");
			Vec2 Conv(Vec2 p) => (p - origin) * per;
			var ls = new List<TileLine>();
			var ars = new List<TileArc>();
			foreach (var p in prims)
			{
				switch (p)
				{
					// Segments are clipped to the cell; a segment lying wholly outside yields null
					// and is skipped.
					case SegP seg when ClipSeg(Conv(seg.A), Conv(seg.B), w * per, h * per) is { } t:
						ls.Add(t);
						break;
					case ArcP arc:
						var c = Conv(arc.C);
						double r = arc.R * per;
						// Arcs are not clipped: an arc is kept whole when its circle's bounding
						// square touches the cell, and dropped otherwise.
						if (c.X + r < 0 || c.Y + r < 0 || c.X - r > w * per || c.Y - r > h * per) break;
						// A full circle is stored from 0 through 360 degrees; a partial arc keeps
						// its start and its sweep in degrees.
						ars.Add(new TileArc(c, r, arc.Full ? 0 : arc.Start * 180 / Math.PI,
							arc.Full ? 360 : Geo.Sweep(arc.Start, arc.End) * 180 / Math.PI));
						break;
				}
			}
			if (ls.Count + ars.Count == 0)
				throw new CommandException("Nothing of the linework is inside the cell.");
			var pt = TileFit.Make(name, ((string?)a["description"])?.Trim() ?? "",
				units, Math.Round(w * per, 6), Math.Round(h * per, 6), ls, ars);
			HatchPatternCommands.Add(ctx, pt);
			// "kind" reports whether the fitted pattern came out as a tile or as line families.
			return new JsonObject { ["name"] = pt.Name, ["kind"] = pt.Tile != null ? "tile" : "lines", ["families"] = pt.Families.Count };
		});
		r.Command("drafting.explodeSymbol", "Explode symbol", (ctx, a) =>
		{
			var made = new JsonArray();
			// Each instance is exploded in turn, and the ids of all the pieces made are returned
			// together.
			foreach (string id in Ids(a))
				foreach (string mid in Explode(ctx, Require(ctx.Model, id))) made.Add(mid);
			return new JsonObject { ["ids"] = made };
		});
	}

	// The bounding box of a set of linework: segment ends and the squares around arcs' circles.
	static (Vec2 Lo, Vec2 Hi) Bounds(List<Prim> prims)
	{
		// An empty list would leave lo above hi; the one caller checks that there is linework
		// first.
		var lo = new Vec2(double.MaxValue, double.MaxValue);
		var hi = new Vec2(double.MinValue, double.MinValue);
		void Take(Vec2 p)
		{
			lo = new(Math.Min(lo.X, p.X), Math.Min(lo.Y, p.Y));
			hi = new(Math.Max(hi.X, p.X), Math.Max(hi.Y, p.Y));
		}
		foreach (var p in prims) switch (p)
			{
				case SegP s: Take(s.A); Take(s.B); break;
				// An arc counts with the square around its whole circle, whatever its sweep.
				case ArcP c: Take(c.C - new Vec2(c.R, c.R)); Take(c.C + new Vec2(c.R, c.R)); break;
			}
		return (lo, hi);
	}

	/// <summary>
	/// Moves an instance's stored pose with a 2d placement: its point is mapped, its angle is
	/// turned and normalised into [0, 360), and a mirroring placement toggles flipY.
	/// </summary>
	public static void Carry(JsonObject attrs, Placement2D t)
	{
		var p = Args.PointOf(attrs["at"]);
		attrs["at"] = J(t.Point(p));
		double angle = (Json.Number(attrs["angle"]) ?? 0) * Math.PI / 180;
		double na = t.Angle(angle) * 180 / Math.PI;
		attrs["angle"] = Math.Round(((na % 360) + 360) % 360, 9);
		if (t.Mirrored)
			attrs["flipY"] = attrs["flipY"] is JsonValue v && v.TryGetValue(out bool b) && b == true ? false : true;
	}

	/// <summary>
	/// Sizes and angles written into symbol items are rounded to 4 decimals.
	/// </summary>
	static JsonNode R(double v) => Math.Round(v, 4);
	static Vec2 Lin(JsonNode? n) => Zensaren.Platform.Args.PointOf(n);

	// A segment (in the pattern's units, origin at the cell's) clipped to the cell;
	// null when nothing of it is inside.
	static TileLine? ClipSeg(Vec2 pa, Vec2 pb, double wm, double hm)
	{
		// Clips with the Liang–Barsky parameters. The box is widened by eps on each side so that
		// edge-hugging lines survive, and the ends are then clamped back into [0, wm] × [0, hm].
		Vec2 Clamp(Vec2 v) => new(Math.Clamp(v.X, 0.0, wm), Math.Clamp(v.Y, 0.0, hm));
		var d = pb - pa; double t0 = 0, t1 = 1, eps = 1e-6;
		foreach (var (p, q) in new (double P, double Q)[] { (-d.X, pa.X + eps), (d.X, wm + eps - pa.X),
			(-d.Y, pa.Y + eps), (d.Y, hm + eps - pa.Y) })
		{
			// A segment parallel to this edge is dropped when it lies outside it, and otherwise
			// this edge does not limit it.
			if (Math.Abs(p) < 1e-15) { if (q < 0) return null; continue; }
			double v = q / p;
			// Example: from (-5, 2) to (15, 2) in a 10 × 10 cell, the left edge gives t0 = 0.25
			// and the right edge t1 = 0.75, so the result runs from (0, 2) to (10, 2).
			if (p < 0) t0 = Math.Max(t0, v); else t1 = Math.Min(t1, v);
			if (t0 > t1) return null;
		}
		return new TileLine(Clamp(pa + d * t0), Clamp(pa + d * t1));
	}
}
