using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Drawing.Import;
using Zensaren.Model;
namespace Zensaren.Platform.ProfileLibraries;

/// <summary>A cross-section as a reusable project type: an entity of its own class holding the
/// profile, which other entities reference by id from their section. Profiles can be drafted from
/// outlines in the model or read from a DXF.</summary>
public static class ProjectProfiles
{
    public const string Class = "ZensarenSectionProfile";

	/// <summary>The profile a type entity holds.</summary>
	public static SectionProfile Read(Entity e) => SectionProfile.From(e.Attrs["profile"]);

	/// <summary>Place a type into the library model by its name. A type with the same name in the
	/// same library is returned as it is, together with whether its content differs from the
	/// given profile; otherwise a new type is added.</summary>
	public static (Entity Type, bool Existing) Ensure(ICommandContext ctx, SectionProfile p,
		string? library, string? standard = null)
	{
		var problem = p.Problem();
		if (problem is not null) throw new CommandException(problem);
		var lib = string.IsNullOrWhiteSpace(library) ? null : library.Trim();
		var json = p.ToJson();
		// Name matches ignore case, but the library must match exactly, with no library matching
		// only no library.
		foreach (var e in ctx.Model.OfClass(Class))
			if (string.Equals(e.Name, p.Name, StringComparison.OrdinalIgnoreCase) &&
				e.Str("library") == lib)
				return (e, !JsonNode.DeepEquals(e.Attrs["profile"], json));
		var attrs = new JsonObject { ["profile"] = json,
			["added"] = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) };
		if (lib is not null) attrs["library"] = lib;
		if (p.Source is not null) attrs["source"] = p.Source;
		// 'EN steel (Zensaren)' has no number to derive from, only a letter convention; any
		// other group - catalogues included - is the catalogued standard's number.
		var std = !string.IsNullOrWhiteSpace(standard) ? standard.Trim()
			: lib == "EN steel (Zensaren)" ? "EN" : ProfileStandards.Group(p.Standard);
		if (std is not null) attrs["standard"] = std;
		var e3 = new Entity(ctx.NewId(), Class, p.Name, attrs);
		ctx.Add(e3);
		return (e3, false);
	}

	/// <summary>Who references this type: an entity whose section's <c>profileId</c> names it.</summary>
	public static List<Entity> TypesUsing(IModelView m, string id) =>
		[.. m.Entities.Where(e => e.Attrs.Any(kv => Holds(kv.Value, id, 0)))];

	/// <summary>A section placed by reference, wherever it sits in the attrs: directly, or nested up
	/// to two levels deep - an IfcInclude carries it as <c>profile.section</c>, and must keep pointing
	/// at its type when the type is edited.</summary>
	static bool Holds(JsonNode n, string id, int depth) => n is JsonObject o &&
		((o["profileId"] is JsonValue v && v.TryGetValue<string>(out var s) && s == id) ||
		 (depth < 2 && o.Any(kv => kv.Value is JsonObject && Holds(kv.Value, id, depth + 1))));

	static void Replace(JsonObject attrs, string id, SectionProfile p, int depth)
	{
		// Keys are copied first because attrs[key] is assigned inside the loop.
		foreach (var key in attrs.Select(kv => kv.Key).ToList())
			if (attrs[key] is JsonObject o)
			{
				// The whole section is replaced by the profile's section JSON under the same id,
				// so referencing entities carry the edited profile inline. Deeper objects are
				// searched only up to depth 2, matching Holds.
				if (o["profileId"] is JsonValue v && v.TryGetValue<string>(out var s) && s == id)
					attrs[key] = p.SectionJson(id);
				else if (depth < 2) Replace(o, id, p, depth + 1);
			}
	}

	/// <summary>Edit a type and rewrite the section of every entity that references it.
	/// Returns how many entities followed.</summary>
	public static int Update(ICommandContext ctx, Entity copy, SectionProfile p)
	{
		var problem = p.Problem();
		if (problem is not null) throw new CommandException(problem);
		var attrs = copy.CloneAttrs();
		attrs["profile"] = p.ToJson();
		attrs["updated"] = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
		ctx.Replace(copy.With(p.Name, attrs));
		// References are found by id, which the edit keeps, so the lookup still finds every user.
		var used = TypesUsing(ctx.Model, copy.Id);
		foreach (var e in used)
		{
			var a = e.CloneAttrs();
			Replace(a, copy.Id, p, 0);
			ctx.Replace(e.With(attrs: a));
		}
		return used.Count;
	}

	/// <summary>'aluminium' → 'Aluminium', for the type's material field.</summary>
	public static string MaterialName(string material) => material switch
	{
		"aluminium" => "Aluminium",
		"timber" => "Glued laminated timber",
		"concrete" => "Reinforced concrete",
		"pvc" => "PVC",
		"stainless" => "Stainless steel",
		_ => "Steel",
	};

	/// <summary>The profile with a summary of derived properties: the area, the mass (given or
	/// computed) and how many checks it raises.</summary>
	public static JsonObject WithSummary(SectionProfile p)
	{
		var o = p.ToJson();
		var v = ProfileProps.Compute(p).Values;
		var s = new JsonObject();
		if (v.TryGetValue("A", out var A)) s["A"] = A;
		// A given mass takes precedence over the computed one.
		if (p.Given.TryGetValue("mass", out var given)) s["mass"] = given;
		else if (v.TryGetValue("mass", out var mass)) s["mass"] = mass;
		var checks = ProfileProps.Checks(p, v).Count;
		// Checks appear in the summary only when there is at least one.
		if (checks > 0) s["checks"] = checks;
		o["summary"] = s;
		return o;
	}

	/// <summary>The outlines seen as what they are - areas with holes: an outline nested
	/// inside an odd number of others is a hole, the rest are solid.</summary>
	public static SectionProfile FromOutlines(List<List<Vec2>> loops, string name, string? material, string? source)
	{
		// Outlines with fewer than 3 points, or with an area of 1e-12 or less, are dropped before
		// nesting is judged.
		var kept = loops.Where(l => l.Count >= 3 && Math.Abs(Polygon2.SignedArea(l)) > 1e-12).ToList();
		if (kept.Count == 0) throw new CommandException("No closed outline enclosing an area.");
		// Whether one outline sits inside another is tested relative to the centre of the
		// outlines' bounding box, so that far-off coordinates keep their precision.
		var all = kept.SelectMany(l => l).ToList();
		// Centre of the bounding box of all kept vertices; B and H below are measured from the
		// unshifted rings, so the shift does not affect the result's size.
		var origin = new Vec2((all.Min(p => p.X) + all.Max(p => p.X)) / 2,
			(all.Min(p => p.Y) + all.Max(p => p.Y)) / 2);
		var shifted = kept.Select(l => l.Select(p => p - origin).ToList()).ToList();
		// Largest outline first, so any outline that contains another is always classified before
		// the one it holds.
		var sign = shifted.OrderByDescending(l => Math.Abs(Polygon2.SignedArea(l))).ToList();
		// A hole is decided by nesting, whatever way the outline was drawn: going by orientation
		// alone would punch out every outline drawn clockwise.
		var rings = new List<IReadOnlyList<Vec2>>();
		var solids = new List<List<Vec2>>();
		foreach (var l in sign)
		{
			// Nesting depth at the outline's first vertex: solids hold their CCW ring, and holes
			// were stored reversed with negative area, so the sign check counts each enclosing
			// outline exactly once.
			var depth = solids.Count(o => Polygon2.Contains(o, l[0]))
				+ rings.Count(r => Polygon2.SignedArea(r) < 0 && Polygon2.Contains(r, l[0]));
			var draft = Polygon2.EnsureCcw(l).ToList();
			// Holes are stored clockwise (reversed from CCW) and solids counter-clockwise,
			// whatever way they were drawn. Depth 1 is a hole; depth 2, an island inside a hole,
			// is solid again.
			if (depth % 2 == 1) rings.Add(draft.AsEnumerable().Reverse().ToList());
			else { solids.Add(draft); rings.Add(draft); }
		}
		var verts = rings.SelectMany(r => r).ToList();
		return new SectionProfile { Name = name, Kind = "outline", Rings = rings, Material = material, Source = source,
			B = verts.Max(p => p.X) - verts.Min(p => p.X), H = verts.Max(p => p.Y) - verts.Min(p => p.Y) };
	}

	/// <summary>A profile that cannot be swept says so when it is defined, not when it is placed.</summary>
	public static void CheckRings(IReadOnlyList<List<Vec2>> rings)
	{
		for (int i = 0; i < rings.Count; i++)
		{
			if (Math.Abs(Polygon2.SignedArea(rings[i])) < 1e-10)
				throw new CommandException($"Outline {i + 1} encloses no area.");
			// j starts at i, so each pair of outlines is compared once and each outline is also
			// compared with itself.
			for (int j = i; j < rings.Count; j++)
				for (int a = 0; a < rings[i].Count; a++)
					for (int b = i == j ? a + 2 : 0; b < rings[j].Count; b++)
					{
						// The first and last edges share vertex 0 and would otherwise be tested as
						// a pair.
						if (i == j && a == 0 && b == rings[i].Count - 1) continue;
						if (Xing(rings[i][a], rings[i][(a + 1) % rings[i].Count],
								rings[j][b], rings[j][(b + 1) % rings[j].Count]))
							throw new CommandException(i == j
								? $"Outline {i + 1} crosses itself."
								: $"Outlines {i + 1} and {j + 1} cross each other.");
					}
		}
	}

	/// <summary>The outlines the user drew: closed polylines and circles.</summary>
	public static List<List<Vec2>> DraftedLoops(IModelView m, IEnumerable<string> ids)
	{
		var loops = new List<List<Vec2>>();
		foreach (var id in ids)
		{
			// Only annotations with a shape object are read; other ids, and unknown ones, are
			// skipped.
			if (m.Get(id) is not { Class: "IfcAnnotation" } a ||
				a.Attrs["shape"] is not JsonObject sh) continue;
			switch ((string)sh["type"]!)
			{
				// Only polylines whose closed flag is stored as true are taken; open or unflagged
				// ones are skipped.
				case "polyline" when sh["closed"] is JsonValue cv && cv.TryGetValue<bool>(out var cl) && cl:
				{
					var pts = Args.StoredPoints(sh["pts"]);
					// A missing or non-numeric bulge counts as 0, a straight edge, and so does any
					// vertex past the end of the bulge list.
					var bulges = (sh["bulges"] as JsonArray)?.Select(b => Json.Number(b) ?? 0).ToList();
					var verts = pts.Select((p, i) => new ProfileVertex(p.X, p.Y,
						bulges != null && i < bulges.Count ? bulges[i] : 0)).ToList();
					if (verts.Count >= 3) loops.Add(new ProfileShape("", verts).Outline().ToList());
					break;
				}
				case "circle":
				{
					var c = Args.TryPoint(sh["c"] ?? sh["center"]);
					var r = Json.Number(sh["r"]);
					if (c is { } cc && r is { } rr && rr > 0) loops.Add(Circle(cc, rr));
					break;
				}
			}
		}
		return loops;
	}

	static List<Vec2> Circle(Vec2 c, double r)
	{
		// The vertex count comes from Chords.Circle for this radius, and the points are spaced
		// evenly from angle 0.
		int n = Chords.Circle(r);
		return Enumerable.Range(0, n).Select(k => new Vec2(
			c.X + r * Math.Cos(2 * Math.PI * k / n), c.Y + r * Math.Sin(2 * Math.PI * k / n))).ToList();
	}

	/// <summary>Loops from a DXF file, in metres. The unit is the caller's when given, else the
	/// file's own when it says one; a file that says none is taken as mm when it spans more than
	/// 5 units, else as metres. Returns the factor, so the user hears what was assumed.</summary>
	public static List<List<Vec2>> DxfLoops(byte[] bytes, double? unit, out double factor)
	{
		var doc = DxfReader.Read(bytes);
		var loops = new List<List<Vec2>>();
		foreach (var e in doc.Entities)
			switch (e)
			{
				case DxfPolyline { Closed: true } p when p.Vertices.Count >= 3:
					loops.Add(new ProfileShape("", p.Vertices.Select(v => new ProfileVertex(v.Location.X, v.Location.Y, v.Bulge)).ToList()).Outline().ToList());
					break;
				case DxfCircle { R: > 0 } c: loops.Add(Circle(c.C, c.R)); break;
			}
		if (loops.Count == 0) throw new CommandException(
			"The DXF has no closed polyline or circle: draw the profile's outline (and its holes) as closed polylines.");
		var env = loops.SelectMany(l => l).Aggregate(
			(min: new Vec2(double.MaxValue, double.MaxValue), max: new Vec2(double.MinValue, double.MinValue)),
			(b, p) => (new Vec2(Math.Min(b.min.X, p.X), Math.Min(b.min.Y, p.Y)),
				new Vec2(Math.Max(b.max.X, p.X), Math.Max(b.max.Y, p.Y))));
		// Precedence is caller, then file, then size. For example, a 250-unit span gives 0.001, so
		// 250 becomes 0.25 m; a span of 3 gives 1.
		factor = unit ?? doc.UnitFactor ?? (Math.Max(env.max.X - env.min.X, env.max.Y - env.min.Y) > 5 ? 0.001 : 1);
		// An out parameter cannot be captured by a lambda, so it is copied to a local first.
		double f = factor;
		return loops.Select(l => l.Select(p => p * f).ToList()).ToList();
	}

	public static JsonObject ProjectJson(IModelView m)
	{
		var copies = new JsonArray();
		foreach (var e in m.OfClass(Class))
			copies.Add(new JsonObject { ["id"] = e.Id, ["name"] = e.Name, ["library"] = e.Str("library"),
				["standard"] = e.Str("standard") ?? ProfileStandards.Group(Read(e)?.Standard),
				["source"] = e.Str("source"), ["added"] = e.Str("added"),
				["updated"] = e.Str("updated"), ["profile"] = e.Attrs["profile"]?.DeepClone(),
				["types"] = new JsonArray(TypesUsing(m, e.Id).Select(t => (JsonNode)t.Id).ToArray()) });
		var legacy = new JsonArray();
		foreach (var t in m.Entities.Where(e =>
			e.Attrs["section"] is JsonObject s && s["profileId"] == null && s["kind"] != null))
		{
			var s = (JsonObject)t.Attrs["section"]!;
			// An equal catalogued profile is reported by name so the inline section can be matched
			// to a catalogued one; the name is null when none matches.
			var builtin = BuiltInProfiles.All.FirstOrDefault(p => Same(p, s));
			legacy.Add(new JsonObject { ["typeId"] = t.Id, ["typeName"] = t.Name, ["class"] = t.Class,
				["section"] = s.DeepClone(), ["builtin"] = builtin?.Name });
		}
		var standards = ProfileStandards.OfProject(m);
		return new JsonObject { ["copies"] = copies, ["legacy"] = legacy,
			["standards"] = standards == null ? null : new JsonArray(standards.Select(x => (JsonNode)x).ToArray()) };
	}

	/// <summary>Is the catalogued profile the one this inline section names?</summary>
	public static bool Same(SectionProfile p, JsonObject s)
	{
		// Dimensions are equal within 1e-5. Missing fields read as 0.
		bool Eq(double a, double b) => Math.Abs(a - b) < 1e-5;
		double N(string k) => Json.Number(s[k]) ?? 0;
		var kind = (string?)s["kind"];
		if (kind == "H") kind = "I"; if (kind == "Σ") kind = "SIGMA";
		if (kind != p.Kind) return false;
		var b = N("width");
		// Round kinds have no depth; their height is the width.
		var h = p.Kind is "CHS" or "circle" ? b : N("depth");
		var web = N("web");
		var tw = web > 0 ? web : N("thickness");
		var fl = N("flange");
		// When no flange thickness is given, it is taken to equal the web thickness, which itself
		// falls back to the wall thickness.
		var tf = fl > 0 ? fl : tw;
		return Eq(b, p.B) && Eq(h, p.H) &&
			(p.Kind is "rectangle" or "circle" || (Eq(tw, p.Tw) && Eq(tf, p.Tf))) &&
			Eq(N("lip"), p.Lip);
	}

	/// <summary>Whether two segments cross each other properly; touching does not count.</summary>
	internal static bool Xing(Vec2 a, Vec2 b, Vec2 c, Vec2 d)
	{
		double ab1 = Side(a, b, c), ab2 = Side(a, b, d), cd1 = Side(c, d, a), cd2 = Side(c, d, b);
		// Both sides must be strictly beyond 1e-12, so shared endpoints, touching and collinear
		// overlaps never count as a crossing.
		return ((ab1 > 1e-12 && ab2 < -1e-12) || (ab1 < -1e-12 && ab2 > 1e-12)) &&
			((cd1 > 1e-12 && cd2 < -1e-12) || (cd1 < -1e-12 && cd2 > 1e-12));
	}

	internal static double Side(Vec2 p, Vec2 q, Vec2 r) => Vec2.Cross(q - p, r - p);
}
