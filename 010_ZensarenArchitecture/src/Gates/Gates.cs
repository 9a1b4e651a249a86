/*
 * Registers a gate element class and a gate type class with the platform, and supplies the
 * geometry, quantities, catalogs, services, commands and preview query for them. A type keeps its
 * design in a "spec" object, which GateSpec reads. A gate gets that spec through its
 * IfcRelDefinesByType link, so SpecOf and TypeOf drive both geometry and quantities. Placing a
 * gate goes through TypeFor, which finds or makes a type, then LineNear, which snaps to a line,
 * then Add. Build draws one gate into a LocalBuilder in a local frame. Geometry turns that into
 * parts per material role, and Preview turns it into JSON outlines.
 */
using System.Text.Json.Nodes;

namespace Zensaren.Architecture.Gates;

using static Zensaren.Model.Json;
using static Zensaren.Model.Numbers;

public static class Gates
{
	public const string Class = "ZensarenGate";
	public const string TypeClass = "ZensarenGateType";
	public const string Article = "LAP-GATE";
	public const string MotorArticle = "LAP-GATEMOT";

	/// <summary>
	/// Gate kinds whose entity shows the swing and opening-angle fields; HandKinds gates the hand
	/// field the same way, and the two lists overlap.
	/// </summary>
	private static readonly string[] SwingKinds = ["swing", "doubleSwing", "pedestrian", "swingWicket", "folding"];
	private static readonly string[] HandKinds = ["swing", "pedestrian", "sliding", "cantilever", "swingWicket"];

	/// <summary>
	/// Every hook is registered on r; each command reads its JSON arguments in a and edits through
	/// ctx.
	/// </summary>
	public static void Register(Platform.IModuleRegistry r)
	{
		r.Class(new Platform.ClassDescriptor(Class, "Gate", new Platform.FieldDescriptor[]
		{
			new("rotation", "Rotation (°)", "number"),
			new("offset", "Above the ground", "length", -3, 3),
			new("swing", "Opens to", "choice", null, null, ["in", "out"], false, null, Platform.FieldDescriptor.When("gateKind", SwingKinds)),
			new("hand", "Hinges or parks on the", "choice", null, null, ["left", "right"], false, null, Platform.FieldDescriptor.When("gateKind", HandKinds)),
			new("open", "Drawn open (°, 0: closed)", "number", 0, 180, null, false, null, Platform.FieldDescriptor.When("gateKind", SwingKinds)),
		}, "#4d5b66", "element"));
		r.Class(new Platform.ClassDescriptor(TypeClass, "Gate type", [], "#4d5b66", "type"));

		r.Geometry(Class, (e, m, _) => Geometry(e, m));

		// Width and area count the wicket too, so a swing gate with a wicket reports its combined
		// clear width, leaving out the pier between them.
		r.Quantities(Class, (e, _, m) =>
		{
			var spec = SpecOf(m, e);
			return [new Platform.QuantitySet("Zensaren_GateQuantities",
			[
				new("Count", 1, "COUNT", "Count"),
				new("Width", spec.Width + spec.WicketWidth, "LENGTH", "Clear width"),
				new("Height", spec.Height, "LENGTH", "Height"),
				new("Area", (spec.Width + spec.WicketWidth) * spec.Height, "AREA", "Area"),
			])];
		});

		r.Catalog("gateKinds", GateKinds.Catalog());
		r.Catalog("gateParams", GateKinds.ParamsCatalog());
		r.Catalog("gateStyles", new JsonArray([.. GateStyles.All.Select(x => x.ToJson())]));
		Drawing.Views.Generator.SymbolicInPlan.Add(Class);

		r.Service<Platform.IGeometryFilter>(new GateCuts());
		r.Service<Platform.IElementPlacement>(new GatePlacement());
		r.Service<Platform.IScheduleSource>(new GateSchedule());
		GateSchedule.RegisterTemplate(r);

		r.Command("createGateType", "New gate type", (ctx, a) =>
		{
			// A style name takes precedence: its spec is the base, with the caller's spec keys
			// laid over it, and the name falls back to the style's name; otherwise a kind is
			// required.
			if ((string?)a["style"] is { } sk)
			{
				var st = GateStyles.Find(sk) ?? throw new Platform.CommandException($"There is no built-in gate style „{sk}”.");
				var created = CreateType(ctx, GateKinds.Find(st.Kind), (string?)a["name"] ?? st.Name, Over(st.Spec, a["spec"] as JsonObject));
				return new JsonObject { ["id"] = created.Id };
			}
			var kind = GateKinds.Find((string?)a["kind"]) ?? throw new Platform.CommandException($"A gate is one of {string.Join(", ", GateKinds.All.Select(k => k.Key))}.");
			var born = CreateType(ctx, kind, (string?)a["name"], a["spec"] as JsonObject);
			return new JsonObject { ["id"] = born.Id };
		});

		r.Command("updateGateType", "Change gate type", (ctx, a) =>
		{
			var type = RequireType(ctx.Model, (string?)a["id"]);
			// Works on a deep copy so the stored spec is not changed in place; a type without a
			// spec starts from the first listed kind's defaults.
			var spec = (type.Attrs["spec"] as JsonObject)?.DeepClone() as JsonObject ?? GateKinds.NewSpec(GateKinds.All[0]);
			// The old spec is cloned before the merge, because Merge changes spec in place and old
			// must keep the previous values.
			var old = new GateSpec((JsonObject)spec.DeepClone());
			if (a["spec"] is JsonObject delta) GateKinds.Merge(spec, delta, old.Kind);
			var fresh = new GateSpec(spec);
			EnsureMaterials(ctx, fresh);
			var attrs = type.CloneAttrs();
			attrs["spec"] = spec;
			// The article list is regenerated only while its codes still equal what the old spec
			// would have produced, so a hand-edited list is left alone.
			if (Codes(attrs["articles"]) == Codes(Articles(old))) attrs["articles"] = Articles(fresh);
			var nm = ((string?)a["name"])?.Trim();
			var name = nm is { Length: > 0 } ? nm : type.Name;
			ctx.Replace(type.With(name, attrs));
			// On a rename, only gates still carrying the old type name are renamed; gates with a
			// name of their own keep it.
			if (name != type.Name)
				foreach (var gate in Model.ModelViewExtensions.RelatedOf(ctx.Model, type.Id, "IfcRelDefinesByType").Where(x => x.Class == Class && x.Name == type.Name).ToList())
					ctx.Replace(gate.With(name));
			return null;
		});

		r.Command("duplicateGateType", "Duplicate gate type", (ctx, a) =>
		{
			var type = RequireType(ctx.Model, (string?)a["id"]);
			var nm = ((string?)a["name"])?.Trim();
			// Without a given name the copy is named "<name> copy", made unique against existing
			// type names.
			var name = nm is { Length: > 0 } ? nm : Unique(ctx.Model, type.Name + " copy");
			var copy = new Model.Entity(ctx.NewId(), TypeClass, name, type.CloneAttrs(), type.PredefinedType);
			ctx.Add(copy);
			return new JsonObject { ["id"] = copy.Id };
		});

		r.Command("placeGate", "Gate", (ctx, a) =>
		{
			// With no storey given, the first storey in the model is used; Require rejects a
			// missing or wrong-class id.
			var storeyId = (string?)a["storeyId"] ?? Platform.Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id;
			var storey = Platform.Spatial.Require(ctx.Model, storeyId, "IfcBuildingStorey");
			var type = TypeFor(ctx, (string?)a["typeId"], (string?)a["kind"], (string?)a["style"]);
			var at = Platform.Args.Point(a, "x", "y");
			var rot = Number(a["rotation"]) ?? 0;
			string? on = null;
			// Snapping is on unless onLine is a JSON boolean false; a missing or non-boolean value
			// leaves it on.
			var snap = a["onLine"] is not JsonValue { } flag || !flag.TryGetValue<bool>(out var onLine) || onLine;
			// A second point counts only when it lies more than 0.1 from the first, so a single
			// click still places by point and rotation.
			var line = Number(a["x2"]) is { } ex && Number(a["y2"]) is { } ey && new Zensaren.Geometry.Vec2(ex, ey) - at is var d && d.Length > 0.1
				? new Zensaren.Geometry.Vec2(ex, ey) : (Zensaren.Geometry.Vec2?)null;
			if (line is { } t)
			{
				// The opening runs along the line the clicks traced.
				at = (at + t) * 0.5;
				// The angle is taken from the midpoint to the second point, which points the same
				// way as from the first point, so a click at (0,0) then (4,0) gives at (2,0) and
				// rotation 0.
				rot = Math.Atan2(t.Y - at.Y, t.X - at.X) * 180 / Math.PI;
			}
			// Within 1.5 of a line the gate moves to the foot point and takes the line's
			// direction.
			if (snap && LineNear(ctx.Model, storey.Id, at, 1.5) is { } hit)
			{
				// When the user traced a direction, a line pointing more than 90° away is
				// reversed; for example a line at 0° and a trace at 170° give cos(-170°) < 0, so
				// the gate takes 180°.
				var flip = line is not null && Math.Cos((hit.Rotation - rot) * Math.PI / 180) < 0;
				(at, rot, on) = (hit.At, flip ? hit.Rotation + 180 : hit.Rotation, hit.Id);
			}
			// Add writes swing "in" and hand "right", so the requested values are written over
			// them afterwards.
			var gate = Add(ctx, storey, type, at, rot);
			// The swing and the hand are set per gate, not in the type.
			if ((string?)a["swing"] is "in" or "out" || (string?)a["hand"] is "left" or "right")
			{
				var e = ctx.Model.Get(gate);
				var attrs = e.CloneAttrs();
				if ((string?)a["swing"] is "in" or "out") attrs["swing"] = (string?)a["swing"];
				if ((string?)a["hand"] is "left" or "right") attrs["hand"] = (string?)a["hand"];
				ctx.Replace(e.With(null, attrs));
			}
			return new JsonObject { ["id"] = gate, ["on"] = on };
		});

		r.Command("setGateType", "Change type", (ctx, a) =>
		{
			var type = RequireType(ctx.Model, (string?)a["typeId"]);
			var spec = new GateSpec(type.Attrs["spec"] as JsonObject);
			foreach (var id in Platform.Args.Ids(a))
			{
				var gate = ctx.Model.Get(id) is { } g && g.Class == Class ? g : throw new Platform.CommandException("Only a gate takes a gate type.");
				// A gate named exactly like its current type follows the new type's name; a
				// renamed gate keeps its own.
				var own = gate.Name == TypeOf(ctx.Model, gate)?.Name;
				ctx.Relate("IfcRelDefinesByType", type.Id, gate.Id);
				var attrs = gate.CloneAttrs();
				// The kind key and label are copied onto the gate, so they must be refreshed here
				// whenever the type changes.
				attrs["gateKind"] = spec.Kind.Key;
				attrs["objectType"] = spec.Kind.Label;
				ctx.Replace(gate.With(own ? type.Name : gate.Name, attrs));
			}
			return null;
		});

		r.Command("flipGate", "Flip", (ctx, a) =>
		{
			// The default axis is the swing; a missing hand flips to "left" and a missing swing
			// flips to "out", since anything but "left" or "out" counts as the other side.
			var axis = (string?)a["axis"] ?? "swing";
			foreach (var id in Platform.Args.Ids(a))
			{
				var gate = ctx.Model.Get(id) is { } g && g.Class == Class ? g : throw new Platform.CommandException("Only a gate flips here.");
				var attrs = gate.CloneAttrs();
				if (axis == "hand") attrs["hand"] = gate.Str("hand") == "left" ? "right" : "left";
				else attrs["swing"] = gate.Str("swing") == "out" ? "in" : "out";
				ctx.Replace(gate.With(null, attrs));
			}
			return null;
		});

		r.Query("gatePreview", (q, a) =>
		{
			JsonObject spec;
			// An unknown style name is not an error here; the code falls through to the kind
			// argument.
			if ((string?)a["style"] is { } sk && GateStyles.Find(sk) is { } st)
				spec = GateKinds.NewSpec(GateKinds.Find(st.Kind), st.Spec);
			else
				spec = GateKinds.NewSpec(GateKinds.Find((string?)a["kind"]) ?? throw new Platform.CommandException("Which kind?"));
			if (a["spec"] is JsonObject d)
			{
				var delta = (JsonObject)d.DeepClone();
				// The delta's kind is dropped, so a preview never changes kind; Merge is told the
				// spec's current kind.
				delta.Remove("kind");
				GateKinds.Merge(spec, delta, new GateSpec(spec).Kind);
			}
			var sp = new GateSpec(spec);
			// The preview is drawn at the origin with no rotation, swinging in, with the hand
			// defaulting to right.
			var b = new Platform.LocalBuilder(new Zensaren.Geometry.Vec2(0, 0), 0, 0);
			Build(b, sp, "in", (string?)a["hand"] ?? "right");
			return Preview(q.Model, b, sp);
		});
	}

	/// <summary>The style's values with the given ones laid over them.</summary>
	static JsonObject Over(JsonObject style, JsonObject? given)
	{
		// A shallow overlay: each top-level key of given replaces the style's key whole, and
		// values are deep-cloned so neither source is shared.
		var s = (JsonObject)style.DeepClone();
		foreach (var (k, v) in given ?? new JsonObject())
			s[k] = v?.DeepClone();
		return s;
	}

	/// <summary>
	/// The type is found through the element's type link and filtered to the gate type class.
	/// </summary>
	public static Model.Entity? TypeOf(Model.IModelView m, Model.Entity e) => Platform.Types.Of(m, e, TypeClass);
	/// <summary>
	/// With no type, GateSpec is built from null, so geometry and quantities still get a spec.
	/// </summary>
	public static GateSpec SpecOf(Model.IModelView m, Model.Entity e) => new(TypeOf(m, e)?.Attrs["spec"] as JsonObject);

	/// <summary>
	/// A null id is looked up as the empty string, so it ends in the same "no such gate type"
	/// error.
	/// </summary>
	static Model.Entity RequireType(Model.IModelView m, string? id) => m.Get(id ?? "") is { Class: var c } t && c == TypeClass
		? t : throw new Platform.CommandException("There is no such gate type.");

	static string Unique(Model.IModelView m, string name) =>
		Model.Names.Free(m.OfClass(TypeClass).Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase).Contains, name);

	static string Mm(double v) => Model.Numbers.Mm(v);

	/// <summary>
	/// For example a kind labelled "Swing" with width 3 and no wicket gives "Swing" followed by
	/// Mm(3) and Mm(height).
	/// </summary>
	static string DefaultName(GateSpec s) => $"{s.Kind.Label} {Mm(s.Width + s.WicketWidth)} × {Mm(s.Height)}";

	/// <summary>
	/// Every type lists the gate article counted per piece; a motorised spec also lists the motor
	/// article.
	/// </summary>
	static JsonArray Articles(GateSpec s)
	{
		var a = new JsonArray { new JsonObject { ["code"] = Article, ["basis"] = "count" } };
		if (s.Motor) a.Add(new JsonObject { ["code"] = MotorArticle, ["basis"] = "count" });
		return a;
	}

	/// <summary>
	/// Codes joined with "|", used only to compare two article lists by code and order; a non-array
	/// gives "".
	/// </summary>
	static string Codes(JsonNode? articles) => articles is JsonArray a ? string.Join("|", a.Select(x => (string?)x?["code"])) : "";

	/// <summary>
	/// Each role's material is created if it is missing; its colour comes from the role default
	/// that names this material, else from the known colours by name.
	/// </summary>
	static void EnsureMaterials(Model.IEdit edit, GateSpec s)
	{
		foreach (var role in GateKinds.Roles)
		{
			var name = s.MaterialName(role);
			if (Platform.Materials.Find(edit.Model, name) is null)
				Platform.Materials.Ensure(edit, name,
					GateKinds.RoleDefaults.Values.FirstOrDefault(v => v.Material == name).Colour
						?? GateKinds.KnownColors.GetValueOrDefault(name));
		}
	}

	public static Model.Entity CreateType(Model.IEdit edit, GateKind kind, string? name, JsonObject? given = null)
	{
		var config = given?.DeepClone() as JsonObject;
		// "kind" is stripped from the caller's config, so the kind argument alone decides the
		// kind.
		config?.Remove("kind");
		var spec = GateKinds.NewSpec(kind, config);
		var s = new GateSpec(spec);
		EnsureMaterials(edit, s);
		var attrs = new JsonObject
		{
			["spec"] = spec,
			["articles"] = Articles(s),
			["ifcOperation"] = kind.Operation,
		};
		// Only kinds with a user operation write ifcUserOperation.
		if (kind.UserOperation is not null) attrs["ifcUserOperation"] = kind.UserOperation;
		var type = new Model.Entity(edit.NewId(), TypeClass,
			Unique(edit.Model, string.IsNullOrWhiteSpace(name) ? DefaultName(s) : name!.Trim()), attrs, "GATE");
		edit.Add(type);
		return type;
	}

	/// <returns>The type to place with: the asked one, a built-in style, else the first entered kind's, else a new one with built-ins.</returns>
	public static Model.Entity TypeFor(Model.IEdit edit, string? typeId, string? kind, string? style = null)
	{
		// An explicit type id wins, and a bad id throws instead of falling back.
		if (typeId is not null) return RequireType(edit.Model, typeId);
		if (style is not null)
		{
			var st = GateStyles.Find(style) ?? throw new Platform.CommandException($"There is no built-in gate style „{style}”.");
			// A style reuses the first type whose name equals the style's name, and creates one
			// only when there is none.
			return edit.Model.OfClass(TypeClass).FirstOrDefault(t => t.Name == st.Name) ?? CreateType(edit, GateKinds.Find(st.Kind), st.Name, st.Spec);
		}
		// With no kind given, "doubleSwing" is assumed; otherwise the first type of that kind is
		// reused, or a new one is made with default values.
		var np = GateKinds.Find(kind ?? "doubleSwing")
			?? throw new Platform.CommandException($"A gate is one of {string.Join(", ", GateKinds.All.Select(x => x.Key))}.");
		return edit.Model.OfClass(TypeClass).FirstOrDefault(t => new GateSpec(t.Attrs["spec"] as JsonObject).Kind.Key == np.Key)
			?? CreateType(edit, np, null);
	}

	/// <summary>Places a gate of the type at the point and files it in the storey.</summary>
	public static string Add(Model.IEdit edit, Model.Entity storey, Model.Entity type, Zensaren.Geometry.Vec2 at, double rotation)
	{
		var s = new GateSpec(type.Attrs["spec"] as JsonObject);
		// The gate starts with the type's name, which setGateType and updateGateType later compare
		// to decide whether it follows the type.
		Model.Entity gate = new(edit.NewId(), Class, type.Name, new JsonObject
		{
			["at"] = new JsonArray(Math.Round(at.X, 5), Math.Round(at.Y, 5)),
			["rotation"] = Math.Round((rotation % 360 + 360) % 360, 4),
			["swing"] = "in",
			["hand"] = "right",
			["gateKind"] = s.Kind.Key,
			["objectType"] = s.Kind.Label,
			["exportAs"] = "IfcDoor",
		}, "GATE");
		edit.Add(gate);
		// Both the storey containment and the type link must be made, since the spec is read
		// through the type link.
		Platform.Spatial.Contain(edit, storey.Id, gate.Id);
		edit.Relate("IfcRelDefinesByType", type.Id, gate.Id);
		return gate.Id;
	}

	/// <summary>The nearest line within reach of <paramref name="p"/> on the level: its foot point, direction and id.</summary>
	public static (Zensaren.Geometry.Vec2 At, double Rotation, string Id)? LineNear(Model.IModelView m, string? storeyId, Zensaren.Geometry.Vec2 p, double reach)
	{
		(Zensaren.Geometry.Vec2 At, double Rotation, string Id, double D)? best = null;
		// Projects p onto segment a→v, clamped to the segment, and keeps the result only if it
		// lies within reach and strictly closer than the best so far; on a tie the first line
		// found wins.
		void Try(string id, Zensaren.Geometry.Vec2 a, Zensaren.Geometry.Vec2 v)
		{
			var d = v - a;
			var len = d.Length;
			// Segments shorter than 0.2 are skipped, which also avoids dividing by a near-zero
			// length.
			if (len < 0.2) return;
			var t = d * (1 / len);
			var at = Math.Clamp(Zensaren.Geometry.Vec2.Dot(p - a, t), 0, len);
			var foot = a + t * at;
			var dist = (p - foot).Length;
			if (dist > reach || best is { D: var bd } && dist >= bd) return;
			// The rotation is the segment's direction from a to v in degrees, so it depends on the
			// order the points are stored in.
			best = (foot, Math.Atan2(t.Y, t.X) * 180 / Math.PI, id, dist);
		}
		foreach (var e in m.Entities)
		{
			// Gates and the runs of ducts, pipes and cables are no lines for a gate.
			if (e.Class == Class || e.Class.StartsWith("IfcDuct", StringComparison.Ordinal)
				|| e.Class.StartsWith("IfcPipe", StringComparison.Ordinal) || e.Class.StartsWith("IfcCable", StringComparison.Ordinal)) continue;
			var level = Platform.Spatial.StoreyOf(m, e.Id)?.Id;
			// Parcel outlines of three or more points offer every edge, including the closing one,
			// and are checked before the storey filter, so they count on any level.
			if (e.Attrs["parcel"] is JsonArray oa && Platform.Args.StoredPoints(oa) is { Count: >= 3 } opts)
			{
				for (var i = 0; i < opts.Count; i++) Try(e.Id, opts[i], opts[(i + 1) % opts.Count]);
				continue;
			}
			// Entities on another storey are skipped; entities with no storey fall through to the
			// checks below.
			if (level is not null && level != storeyId) continue;
			if (e.Class == "IfcWall")
			{
				// Only a straight wall on the level takes a gate.
				if (level == storeyId && !Platform.PathCurve.Of(e).IsArc) Try(e.Id, Walls.Start(e), Walls.End(e));
				continue;
			}
			// Every segment of a line; a closed outline also its last one.
			if (e.Attrs["points"] is JsonArray pa && pa.Count >= 2 && !e.Attrs.ContainsKey("systemId"))
			{
				var pts = Platform.Args.StoredPoints(pa)!;
				for (var i = 1; i < pts.Count; i++) Try(e.Id, pts[i - 1], pts[i]);
				// The closing edge is added for flagged closed lines and for the parcel, area and
				// building kinds.
				if (pts.Count >= 3 && (e.Bool("closed") || e.Str("kind") is "parcel" or "area" or "building"))
					Try(e.Id, pts[^1], pts[0]);
			}
			else if (level == storeyId && Platform.Args.TryPoint(e.Attrs["start"]) is { } s && Platform.Args.TryPoint(e.Attrs["end"]) is { } en)
				Try(e.Id, s, en);
		}
		return best is { } found ? (found.At, found.Rotation, found.Id) : null;
	}

	/// <summary>The wall a gate stands in, by its plan band, else none.</summary>
	public static Model.Entity? HostOf(Model.IModelView m, Model.Entity gate)
	{
		// A gate with no stored point has no host.
		var at = Platform.Args.TryPoint(gate.Attrs["at"]);
		if (at is not { } p) return null;
		var rot = gate.Num("rotation", 0) * Math.PI / 180;
		var dir = new Zensaren.Geometry.Vec2(Math.Cos(rot), Math.Sin(rot));
		var level = Platform.Spatial.StoreyOf(m, gate.Id)?.Id;
		foreach (var w in m.OfClass("IfcWall"))
		{
			if (Platform.Spatial.StoreyOf(m, w.Id)?.Id != level) continue;
			if (Platform.PathCurve.Of(w).IsArc) continue;
			var a = Walls.Start(w);
			var b = Walls.End(w);
			var t = b - a;
			var len = t.Length;
			if (len < 0.1) continue;
			var u = (b - a) * (1 / len);
			// The wall must run within 3° of the gate's direction, either way round, since the
			// absolute cross product is compared with sin 3°.
			if (Math.Abs(Zensaren.Geometry.Vec2.Cross(u, dir)) > Math.Sin(3 * Math.PI / 180)) continue;
			var along = Zensaren.Geometry.Vec2.Dot(p - a, u);
			// The gate's point must project inside the wall's length.
			if (along < 0 || along > len) continue;
			var bands = Walls.Section(m, w);
			if (bands.Count == 0) continue;
			var on = Zensaren.Geometry.Vec2.Dot(p - a, u.Perp);
			// The sideways offset must fall inside the wall's section bands, widened by 0.02 on
			// each side; the first wall that passes is returned, not the nearest.
			if (on < bands.Min(x => x.From) - 0.02 || on > bands.Max(x => x.To) + 0.02) continue;
			return w;
		}
		return null;
	}

	/// <summary>Plan, elevation and three-dimensional shape of one gate.</summary>
	public static Platform.ElementGeometry? Geometry(Model.Entity e, Model.IModelView m)
	{
		if (Platform.Args.TryPoint(e.Attrs["at"]) is not { } at) return null;
		var s = SpecOf(m, e);
		// The base height is the storey elevation plus the gate's own offset, which the field
		// limits to -3…3.
		var off = Platform.Spatial.Elevation(m, e) + e.Num("offset", 0);
		var hand = e.Str("hand") ?? "right";
		// A left-handed gate is built mirrored.
		var b = new Platform.LocalBuilder(at, off, e.Num("rotation", 0), hand == "left");
		// The per-gate open angle, if set, overrides the spec's opening angle.
		Build(b, s, e.Str("swing") ?? "in", hand, e.NumOrNull("open"));
		var parts = new List<Platform.GeometryPart>();
		foreach (var role in GateKinds.Roles)
		{
			// Roles with no solids produce no part, so the part count varies with the spec.
			if (!b.Solids.TryGetValue(role, out var list) || list.Count == 0) continue;
			var mat = Platform.Materials.Find(m, s.MaterialName(role));
			var color = mat?.Str("color") ?? GateKinds.RoleDefaults[role].Colour;
			// Each part is named after its role with the first letter capitalised and tagged
			// "gate:<role>".
			parts.Add(new(char.ToUpperInvariant(role[0]) + role[1..], color,
				Platform.LocalBuilder.Combine(list, "gate"), mat?.Id, $"gate:{role}"));
		}
		var half = s.Overall / 2;
		// Snap points are the gate's point and the two ends of its overall width along the local x
		// axis.
		return new(parts, b.Plan, [at, b.Q(-half, 0), b.Q(half, 0)]);
	}

	static List<(double From, double To, bool Wicket)> Openings(GateSpec s)
	{
		// A plain gate is one opening centred on x = 0.
		if (s.Kind.Key != "swingWicket") return [(-s.Width / 2, s.Width / 2, false)];
		var w = s.Width + s.PierSize + s.WicketWidth;
		// A wicket gate places the main opening and the wicket side by side with one pier width
		// between them, centred as a whole; for example width 3, pier 0.2 and wicket 1 give w =
		// 4.2, with the main opening at -2.1…0.9 and the wicket at 1.1…2.1.
		return [(-w / 2, -w / 2 + s.Width, false), (w / 2 - s.WicketWidth, w / 2, true)];
	}

	/// <summary>Body in the local frame: x along the wall, y across it.</summary>
	static void Build(Platform.LocalBuilder b, GateSpec s, string swing, string hand, double? open = null)
	{
		// go is the side the gate opens toward: +1 (+y) for "in", -1 for "out".
		var go = swing == "out" ? -1.0 : 1.0;
		var pier = s.PierSize;
		var openings = Openings(s);
		// Every opening keeps its own supports; two openings a wicket apart share a third between them.
		var bounds = new List<double>();
		// Each opening adds a pier centre half a pier outside each of its edges; in the example
		// above this gives -2.2, 1.0, 1.0 and 2.2.
		foreach (var (a, c, _) in openings) { bounds.Add(a - pier / 2); bounds.Add(c + pier / 2); }
		if (pier > 0)
		{
			// Rounding before Distinct merges the shared middle centre, so the wicket example gets
			// three piers, not four.
			foreach (var cx in bounds.Select(x => Math.Round(x, 6)).Distinct())
			{
				b.Box("pier", cx - pier / 2, cx + pier / 2, -pier / 2, pier / 2, 0, s.PierHeight);
				b.Rect("heavy", cx - pier / 2, cx + pier / 2, -pier / 2, pier / 2);
				// Masonry piers get a cap chosen by "cap", defaulting to a pyramid; any other cap
				// value draws none. Non-masonry piers get a thin plate instead.
				if (s.Piers == "masonry")
				{
					var over = pier / 2 + 0.03;
					switch (s.Str("cap", "pyramid"))
					{
						case "flat": b.Box("cap", cx - over, cx + over, -over, over, s.PierHeight, s.PierHeight + 0.06); break;
						case "pyramid":
							b.Box("cap", cx - over, cx + over, -over, over, s.PierHeight, s.PierHeight + 0.04);
							b.Frustum("cap", cx - over, cx + over, -over, over, s.PierHeight + 0.04, s.PierHeight + 0.04 + over * 0.6, over - 0.01);
							break;
					}
				}
				else
					b.Box("frame", cx - pier / 2 - 0.01, cx + pier / 2 + 0.01, -pier / 2 - 0.01, pier / 2 + 0.01, s.PierHeight, s.PierHeight + 0.008);
			}
		}
		var frame = s.Frame;
		var gx0 = openings.Min(o => o.From);
		var gx1 = openings.Max(o => o.To);
		// An invisible pick rectangle covers all openings plus a pier on each side and is at least
		// 0.3 deep.
		b.Rect("hit", gx0 - pier, gx1 + pier, -Math.Max(pier / 2, 0.15), Math.Max(pier / 2, 0.15));
		if (s.Kind.Slides)
		{
			var g = s.Gap;
			var t = s.LeafLength;
			// A sliding leaf runs beside the piers on the opening side, offset from the gate line
			// by half a pier, 0.03 and half a frame.
			var y = go * (pier / 2 + 0.03 + frame / 2);
			var left = s.Kind.Key == "sliding" ? -s.Width / 2 - 0.1 : -s.Width / 2 - 0.05;
			// The leaf is LeafLength long, starting just left of the opening, and stands on the
			// ground gap.
			Leaf(b, s, left, left + t, y, TopAt, g, frame);
			if (s.Kind.Key == "sliding")
				b.Box("hardware", left, s.Width / 2 + t, y - 0.015, y + 0.015, 0, Math.Min(0.03, g));
			else
			{
				// Two roller supports beside the opening.
				foreach (var t2 in new[] { s.Width / 2 + pier + 0.25, s.Width / 2 + pier + 0.25 + Math.Max(0.6, 0.35 * s.Width) })
					b.Box("hardware", t2 - 0.15, t2 + 0.15, y - 0.1, y + 0.1, 0, Math.Max(0.05, g - 0.005));
			}
			if (s.Motor)
				b.Box("motor", s.Width / 2 + pier + 0.05, s.Width / 2 + pier + 0.35, y + go * 0.05 - 0.12, y + go * 0.05 + 0.12, 0, 0.35);
			if (s.Lock) b.Box("hardware", left + 0.02, left + 0.06, y - frame / 2 - 0.03, y + frame / 2 + 0.03, 1, 1.15);
			b.Rect("symbol", left, left + t, y - frame / 2, y + frame / 2);
			// ParkingZone is read with .Value here, so every sliding spec must supply it.
			var (zf, zt) = s.ParkingZone.Value;
			b.Rect("dashed", zf, zt, y - 0.12, y + 0.12);
			b.Line("dashed", [(left, y), (zt, y)]);
			// The travel arrow lies 0.3 further toward the opening side and points toward +x.
			var arrow = y + go * 0.3;
			b.Line("symbol", [(-s.Width / 4, arrow), (s.Width / 4, arrow)]);
			b.Line("symbol", [(s.Width / 4 - 0.12, arrow - 0.06), (s.Width / 4, arrow), (s.Width / 4 - 0.12, arrow + 0.06)]);
			if (s.Motor)
				b.Rect("symbol", s.Width / 2 + pier + 0.05, s.Width / 2 + pier + 0.35, y + go * 0.05 - 0.12, y + go * 0.05 + 0.12);
			return;
		}
		// The drawn opening angle: the gate's own, else the style's.
		var span = Math.Clamp(open ?? s.OpeningAngle, 0, 180);
		foreach (var (a, c, wicket) in openings)
		{
			var width = c - a;
			// Each leaf: its hinge, its width and the side it reaches to.
			List<(double Hinge, double Width, int Side)> leaves = [];
			// A single leaf hangs on the right edge, reaching left, and stops 0.01 short of each
			// end.
			if (wicket || s.Kind.Key is "swing" or "pedestrian")
				leaves.Add((c - 0.01, width - 0.02, -1));
			else if (s.Kind.Key == "folding")
			{
				// Each side folds in Panels sections of equal width, working inward from both
				// ends.
				var w = (width / 2 - 0.02) / s.Panels;
				for (var k = 0; k < s.Panels; k++)
				{
					leaves.Add((a + 0.01 + k * w, w, 1));
					leaves.Add((c - 0.01 - k * w, w, -1));
				}
			}
			else
			{
				// Double leaves leave a 0.01 gap at the centre: each is width/2 - 0.015 wide from
				// a hinge 0.01 inside the edge.
				leaves.Add((a + 0.01, width / 2 - 0.015, 1));
				leaves.Add((c - 0.01, width / 2 - 0.015, -1));
			}
			foreach (var (x, w, side) in leaves)
			{
				var (b0, b1) = side >= 0 ? (x, x + w) : (x - w, x);
				Leaf(b, s, b0, b1, 0, TopAt, s.Gap, frame);
				// Two hinges, low and high, on the hinge line.
				foreach (var z in new[] { s.Gap + 0.2, Math.Min(s.Height, TopAt(x)) - 0.2 })
					b.CylinderZ("hardware", x, 0, Math.Max(0.012, frame * 0.3), z - 0.06, z + 0.06, 8);
			}
			if (s.Lock && s.Kind.Key != "folding")
			{
				// The lock goes near the free end of a single leaf, else at the middle where the
				// two leaves meet; folding gates get none.
				var lx = leaves.Count == 1 ? (leaves[0].Side > 0 ? c - 0.03 : a + 0.03) : (a + c) / 2;
				b.Box("hardware", lx - 0.06, lx + 0.06, -frame / 2 - 0.03, frame / 2 + 0.03, 0.95, 1.15);
			}
			if (s.Motor && !wicket)
				foreach (var (x, w, side) in leaves.Take(s.Kind.Key == "folding" ? 0 : 2))
					b.Box("motor", Math.Min(x, x + side * w * 0.6), Math.Max(x, x + side * w * 0.6),
						go * (frame / 2 + 0.05) - 0.05, go * (frame / 2 + 0.05) + 0.05, 0.85, 0.95);
			if (s.Kind.Key == "folding")
			{
				// The set zigzags open: each section turns by its own angle.
				var w = (width / 2 - 0.02) / s.Panels;
				foreach (var (x0, side) in new[] { (a + 0.01, 1), (c - 0.01, -1) })
				{
					List<(double, double)> pts = [(x0, 0)];
					for (var k = 0; k < s.Panels; k++)
					{
						// Sections alternate between 80° and 10° from the gate line, giving the
						// drawn zigzag.
						var ang = (k % 2 == 0 ? 80 : 10) * Math.PI / 180;
						var (px, py) = pts[^1];
						pts.Add((px + side * w * Math.Cos(ang) * (k % 2 == 0 ? 1 : 1), py + go * w * Math.Sin(ang)));
					}
					b.Line("symbol", pts.ToArray());
					b.Arc("symbol", x0, 0, w, side > 0 ? 0 : 180, side > 0 ? go * 80 : 180 - go * 80, 10);
				}
			}
			else
			{
				foreach (var (x, w, side) in leaves)
				{
					// The arc the closed leaf swung through.
					var closed = side > 0 ? 0.0 : 180.0;
					// A leaf at rest points along +x (side +1) or -x (side -1); adding
					// side·go·span turns both leaves toward the opening side, for example 180 - 90
					// = 90 for a right-hung leaf opened 90° inward.
					var a2 = closed + side * go * span;
					var rad = a2 * Math.PI / 180;
					var tip = (x + w * Math.Cos(rad), w * Math.Sin(rad));
					var edge = (-Math.Sin(rad) * frame / 2, Math.Cos(rad) * frame / 2);
					b.Loop("symbol", new[] { (x + edge.Item1, edge.Item2), (tip.Item1 + edge.Item1, tip.Item2 + edge.Item2),
						(tip.Item1 - edge.Item1, tip.Item2 - edge.Item2), (x - edge.Item1, -edge.Item2) });
					b.Arc("symbol", x, 0, w, closed, a2, 16);
				}
			}
			b.Line("symbol", [(a, 0), (c, 0)]);
		}

		// The top edge at x: flat, else rising to an arch or a peak over the first opening.
		double TopAt(double x)
		{
			// The top is flat for flat tops and for every sliding kind.
			if (s.Top == "flat" || s.Kind.Slides) return s.Height;
			var (start, end) = openings[0].Wicket ? (gx0, gx1) : (openings[0].From, openings[0].To);
			var u = Math.Clamp((x - start) / (end - start), 0, 1);
			var rise = s.Num("rise", 0.25);
			// Arched rises along a sine and any other top to a central peak; for example with rise
			// 0.25 at mid-span (u = 0.5) both reach Height + 0.25.
			return s.Top == "arched" ? s.Height + rise * Math.Sin(Math.PI * u) : s.Height + rise * (1 - Math.Abs(2 * u - 1));
		}
	}

	/// <summary>One leaf between x0 and x1, from z0 up to its top, with its frame and infill.</summary>
	static void Leaf(Platform.LocalBuilder b, GateSpec s, double x0, double x1, double y, Func<double, double> top, double z0, double f)
	{
		// A leaf too narrow for two frame sides plus 0.02 is not drawn at all.
		if (x1 - x0 < 2 * f + 0.02) return;
		// Only shaped tops need 12 steps along the top edge; flat ones need just the two corners.
		var steps = s.Top == "flat" || s.Kind.Slides ? 1 : 12;
		List<(double X, double Z)> Outline(double inset)
		{
			var o = new List<(double, double)> { (x0 + inset, z0 + inset), (x1 - inset, z0 + inset) };
			for (var i = 0; i <= steps; i++)
			{
				var x = x1 - inset - (x1 - x0 - 2 * inset) * i / steps;
				o.Add((x, top(x) - inset));
			}
			// Consecutive duplicate points, such as where an inset corner repeats, are dropped so
			// the outline has no zero-length edges.
			return o.Where((p, i) => i == 0 || Math.Abs(p.Item1 - o[i - 1].Item1) > 1e-6 || Math.Abs(p.Item2 - o[i - 1].Item2) > 1e-6).ToList();
		}
		var outer = Outline(0);
		var inner = Outline(f);
		// The frame is the outer outline with the inner one as a hole, f thick across y.
		b.Slab("frame", outer, y - f / 2, y + f / 2, [inner]);
		var ix0 = x0 + f;
		var ix1 = x1 - f;
		var bottom = z0 + f;
		var spacing = Math.Max(0.05, s.Num("spacing", 0.12));
		switch (s.Infill)
		{
			case "verticalBars":
			{
				var w = Math.Max(0.012, f * 0.33);
				// For example an inner width of 1.0 at spacing 0.12 gives floor(8.33) = 8 bars,
				// 1/9 ≈ 0.111 apart, so there is no bar at either post.
				var count = Math.Max(1, (int)Math.Floor((ix1 - ix0) / spacing));
				var step = (ix1 - ix0) / (count + 1);
				for (var i = 1; i <= count; i++)
				{
					var cx = ix0 + i * step;
					// Spear-topped bars rise above the rail; plain ones stop below it.
					var spear = s.Bool("spears");
					// Spear bars run up to 0.08 above the top line before their tip; plain bars
					// stop at the inner edge of the frame.
					var tipZ = spear ? top(cx) + 0.08 : InnerTop(cx);
					b.Box("infill", cx - w / 2, cx + w / 2, y - w / 2, y + w / 2, bottom, tipZ);
					if (spear) b.Frustum("infill", cx - w, cx + w, y - w, y + w, tipZ, tipZ + 0.07, w - 0.002);
				}
				break;
			}
			case "horizontalSlats":
			{
				var depth = spacing * 0.7;
				// Slats stop below the lowest of nine samples of the inner top, so on an arched
				// leaf none crosses the rail.
				var low = Enumerable.Range(0, 9).Select(InnerTopAt).Min();
				var z = bottom + (spacing - depth) / 2;
				while (z + depth <= low + 1e-6)
				{
					b.Box("infill", ix0, ix1, y - 0.012, y + 0.012, z, z + depth);
					z += spacing;
				}
				break;
			}
			default:
			{
				// A solid panel, else a thin mesh.
				var t = s.Infill == "solid" ? Math.Min(0.03, f * 0.5) : 0.004;
				b.Slab("infill", inner, y - t / 2, y + t / 2); break;
			}
		}
		double InnerTop(double x) => top(x) - f;
		double InnerTopAt(int i) => InnerTop(ix0 + (ix1 - ix0) * i / 8);
	}

	/// <summary>
	/// Coordinates are rounded to five decimals for JSON output.
	/// </summary>
	internal static double Round5(double v) => Math.Round(v, 5);

	/// <summary>Plan and front outlines of a gate, as JSON.</summary>
	static JsonObject Preview(Model.IModelView m, Platform.LocalBuilder b, GateSpec s)
	{
		// A colour comes from the model's material first, then the known colours by material name,
		// then the role default.
		var colors = GateKinds.Roles.ToDictionary(role => role,
			role => Platform.Materials.Find(m, s.MaterialName(role))?.Str("color")
				?? GateKinds.KnownColors.GetValueOrDefault(s.MaterialName(role)) ?? GateKinds.RoleDefaults[role].Colour);
		// DefaultIfEmpty keeps Max and Min from throwing when nothing was drawn in front, which
		// gives a size of 0.
		var xs = b.Front.SelectMany(f => f.Outline.Select(p => p.Item1)).DefaultIfEmpty(0).ToList();
		var zs = b.Front.SelectMany(f => f.Outline.Select(p => p.Item2)).DefaultIfEmpty(0).ToList();
		return new JsonObject
		{
			["plan"] = new JsonArray([.. b.Plan.Where(i => i.Kind != "hit").Select(i => (JsonNode)new JsonObject
			{
				["kind"] = i.Kind, ["closed"] = i.Closed,
				["points"] = new JsonArray([.. i.Points.SelectMany<Zensaren.Geometry.Vec2, JsonNode?>(p => [Round5(p.X), Round5(p.Y)])]),
			})]),
			["front"] = new JsonArray([.. b.Front.Select((f, i) => (F: f, I: i)).OrderByDescending(x => x.F.Item3).Select(x => (JsonNode)new JsonObject
			{
				["role"] = x.F.Role, ["color"] = colors.GetValueOrDefault(x.F.Role, "#999999"),
				["points"] = new JsonArray([.. x.F.Outline.SelectMany<(double, double), JsonNode?>(p => [Round5(p.Item1), Round5(p.Item2)])]),
				["holes"] = b.FrontHoles.TryGetValue(x.I, out var holes)
					? new JsonArray([.. holes.Select(h => (JsonNode)new JsonArray([.. h.SelectMany<(double, double), JsonNode?>(p => [Round5(p.Item1), Round5(p.Item2)])]))]) : null,
			})]),
			["width"] = Round5(xs.Max() - xs.Min()),
			["height"] = Round5(zs.Max() - zs.Min()),
			["overall"] = Round5(s.Overall),
			["parking"] = s.ParkingZone is { } zone ? Round5(zone.Item2 - zone.Item1) : null,
			["leaf"] = s.Kind.Slides ? Round5(s.LeafLength) : null,
		};
	}
}
