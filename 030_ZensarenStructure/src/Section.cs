using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Analysis;
using Zensaren.Platform.ProfileLibraries;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using static Zensaren.Model.Json;
using static Zensaren.Platform.Args;
namespace Zensaren.Structure;

/// <summary>
/// The cross-section a linear member is extruded from: a rectangle along its axis, or about it a disc -
/// with its center on the reference line - or a regular polygon inscribed in that disc.
/// </summary>
public sealed record Section(string Kind, double Width, double Depth, double Web = 0, double Flange = 0, string Name = null, double Lip = 0, int Sides = 0)
{
	/// <summary>The sections Zensaren reads well.</summary>
	public static readonly string[] Profiles = ["I", "U", "T", "L", "RHS", "CHS", "C", "Z", "SIGMA", "outline"];

	/// <summary>The kinds of a single wall thickness, whose flanges default to their web.</summary>
	public static readonly string[] ThinWalled = ["RHS", "CHS", "C", "Z", "SIGMA"];

	/// <summary>A selection of the built-in library's sizes.</summary>
	public static readonly string[] CommonNames = ["IPE 200", "IPE 240", "IPE 300", "IPE 330", "IPE 360", "IPE 400", "IPE 450", "IPE 500", "IPE 550", "IPE 600", "HEA 200", "HEA 240", "HEA 300", "HEA 400", "HEB 200", "HEB 300", "UPN 200", "UPN 300", "L 50×50×5", "L 60×60×6", "L 70×70×7", "L 80×80×8", "L 100×100×10", "RHS 100×100×5", "RHS 150×100×6", "RHS 200×100×8", "CHS 60.3×3.2", "CHS 88.9×4", "CHS 114.3×5", "CHS 168.3×6", "C 150×50×2", "C 200×65×2", "Z 150×55×2", "Z 200×65×2", "Σ 200×62×2"];

	/// <summary>
	/// Built lazily on first use, and a name in CommonNames that the library cannot resolve throws
	/// here rather than giving a null entry.
	/// </summary>
	static readonly Lazy<IReadOnlyDictionary<string, Section>> _catalogue = new(() =>
		CommonNames.ToDictionary(n => n, n => Named(n) ?? throw new InvalidOperationException($"The built-in library has no {n}."), StringComparer.OrdinalIgnoreCase));

	/// <summary>The built-in library by name, built once - IPE 300, HEA 240, UPN 200.</summary>
	public static IReadOnlyDictionary<string, Section> Catalogue => _catalogue.Value;

	/// <summary>The root radius of a rolled profile.</summary>
	public double Root { get; init; }
	/// <summary>The toe radius of a rolled profile.</summary>
	public double Toe { get; init; }
	/// <summary>The slope of a rolled profile's flanges.</summary>
	public double Slope { get; init; }
	/// <summary>An outline section's rings.</summary>
	public IReadOnlyList<IReadOnlyList<Vec2>> Rings { get; init; }
	/// <summary>The project profile the section comes from.</summary>
	public string ProfileId { get; init; }
	/// <summary>The standard the section belongs to.</summary>
	public string Standard { get; init; }
	/// <summary>The family the section belongs to.</summary>
	public string Family { get; init; }

	/// <summary>
	/// Equality is written out so that Rings compare point by point; the record's default would
	/// compare the list references only.
	/// </summary>
	public bool Equals(Section o) => o is not null && Kind == o.Kind && Width == o.Width && Depth == o.Depth && Web == o.Web && Flange == o.Flange && Name == o.Name && Lip == o.Lip && Sides == o.Sides
		&& Root == o.Root && Toe == o.Toe && Slope == o.Slope && ProfileId == o.ProfileId && Standard == o.Standard && Family == o.Family && SameRings(Rings, o.Rings);

	/// <summary>
	/// The hash uses fewer fields than Equals and only the rings' total point count, which stays
	/// consistent because equal sections always hash alike.
	/// </summary>
	public override int GetHashCode() => HashCode.Combine(Kind, Width, Depth, Web, Flange, Name, Lip, HashCode.Combine(Sides, Root, ProfileId, Rings?.Sum(r => r.Count) ?? 0));

	static bool SameRings(IReadOnlyList<IReadOnlyList<Vec2>> a, IReadOnlyList<IReadOnlyList<Vec2>> b) =>
		a == null ? b == null : b != null && a.Count == b.Count && a.Zip(b).All(x => x.First.SequenceEqual(x.Second));

	public static Section Rectangle(double width, double depth) => new("rectangle", width, depth);
	public static Section Circle(double diameter) => new("circle", diameter, diameter);
	public static Section Polygon(double diameter, int sides) => new("polygon", diameter, diameter, Sides: sides);

	/// <summary>The library's section of that name, or null when the library has none.</summary>
	public static Section Named(string name)
	{
		var profile = BuiltInProfiles.Find(name);
		return profile == null ? null : From(profile.SectionJson(null));
	}

	/// <summary>A section carries its shape whole: a profile's rings, the flats' web and flanges, the outline its ring and the rest its size.</summary>
	public static Section From(JsonNode n)
	{
		// A member hangs onto a catalogue name instead of the geometry - "IPE 300".
		if (n is JsonValue v && v.TryGetValue<string>(out var named)) return Named(named);
		if (n is not JsonObject o) return null;
		// A record from before the library is filled in from it.
		if ((string)o["name"] is { } legacy && o["width"] == null && o["rings"] == null && Named(legacy) is { } known) return known;
		// H remains beside I for old bodies; the canonical kind is I.
		var kind = (string)o["kind"] ?? "rectangle";
		if (kind == "H") kind = "I";
		if (kind == "Σ") kind = "SIGMA";
		var diameter = Number(o["width"]) ?? Number(o["diameter"]) ?? 0;
		// Circle, CHS and polygon sections take their depth from the diameter, so a stored depth
		// is ignored and both sizes stay equal.
		var size = kind is "circle" or "CHS" or "polygon" ? diameter : Number(o["depth"]) ?? 0;
		var thickness = Number(o["thickness"]);
		var web = Number(o["web"]) ?? thickness ?? 0;
		// A thin-walled kind has one sheet thickness, so a missing flange takes the web's; an open
		// profile falls back to the shared thickness instead, and to 0 without one.
		var flange = Number(o["flange"]) ?? (ThinWalled.Contains(kind) ? web : thickness ?? 0);
		var rings = kind == "outline" ? RingsFrom(o["rings"]) : null;
		// An outline with no stored size takes its bounding box over all rings, holes included;
		// for rings spanning x from -0.1 to 0.2 the width becomes 0.3.
		if (rings != null && (diameter <= 0 || size <= 0))
		{
			var pts = rings.SelectMany(r => r).ToList();
			diameter = pts.Max(p => p.X) - pts.Min(p => p.X);
			size = pts.Max(p => p.Y) - pts.Min(p => p.Y);
		}
		return new Section(kind, diameter, size, web, flange, (string)o["name"], Number(o["lip"]) ?? 0, kind == "polygon" ? (int)(Number(o["sides"]) ?? 0) : 0)
		{
			Root = Number(o["r1"]) ?? 0, Toe = Number(o["r2"]) ?? 0, Slope = Number(o["slope"]) ?? 0,
			Rings = rings, ProfileId = (string)o["profileId"],
			Standard = (string)o["standard"], Family = (string)o["family"]
		};
	}

	/// <summary>A section's rings out of their stored form - each one a run of at least three points; null when there are none.</summary>
	public static IReadOnlyList<IReadOnlyList<Vec2>> RingsFrom(JsonNode n) => n is JsonArray rings
		&& rings.OfType<JsonArray>().Select(r => StoredPoints(r)).Where(r => r.Count >= 3).ToList() is { Count: > 0 } list
		? list
		: null;

	/// <summary>
	/// The section a command is given, with the material it carries: a <c>profile</c> is kept among
	/// the project's profiles and gives its material, while a bare <c>section</c> returns a <c>null</c>
	/// material for the caller to reason about.
	/// </summary>
	public static Section FromArgs(ICommandContext ctx, JsonObject a, out string material)
	{
		material = null;
		if (a["profile"] is JsonObject given)
		{
			var profile = SectionProfile.From(given) ?? throw new CommandException("The profile needs a name and a kind.");
			var entity = ProjectProfiles.Ensure(ctx, profile, (string)a["library"]).Item1;
			material = ProjectProfiles.MaterialName(profile.Material);
			return Parse(ProjectProfiles.Read(entity).SectionJson(entity.Id));
		}
		return Parse(a["section"]);
	}

	public static Section Parse(JsonNode n)
	{
		var s = From(n) ?? throw new CommandException("A section is a rectangle (width, depth), a circle (diameter), a regular polygon (diameter, sides), a profile I, U, T, L (depth, width, web, flange), RHS, CHS, C, Z or Σ (depth, width, thickness, lip), or a catalogue name (IPE 300).");
		// From accepts any kind string, so unknown kinds are turned away here, before the size
		// checks.
		if (s.Kind is not "rectangle" and not "circle" and not "polygon" && !s.IsProfile) throw new CommandException("A section is a rectangle, a circle, a regular polygon, or a profile I, U, T, L, RHS, CHS, C, Z or Σ.");
		// The outline is checked before the size check so an empty or degenerate outline gets the
		// clearer message.
		if (s.Kind == "outline" && (s.Outline().Count < 3 || s.Area <= 1e-10)) throw new CommandException("An outline section needs a closed outline enclosing an area.");
		if (s.Width <= 0 || s.Depth <= 0) throw new CommandException("A section needs a positive size.");
		if (s.Kind == "polygon" && (s.Sides < 3 || s.Sides > 64)) throw new CommandException("A regular polygon has 3 to 64 sides.");
		// The wall is limited by the smaller side, so both inner dimensions stay positive; an RHS
		// 100×50 needs a wall under 25 mm.
		if (s.Kind is "RHS" or "CHS" && (s.Web <= 0 || 2 * s.Web >= Math.Min(s.Width, s.Depth))) throw new CommandException("A hollow section's wall must be thinner than half of it.");
		// The sheet of C, Z and Σ must leave room across the flanges, and lips shorter than half
		// the depth keep the two lips from meeting.
		if (s.Kind is "C" or "Z" or "SIGMA" && (s.Web <= 0 || 2 * s.Web >= s.Width || s.Lip < 0 || s.Lip >= s.Depth / 2)) throw new CommandException("A cold-formed section's sheet must be thinner than its flanges, its lips shorter than half its depth.");
		// Two flanges stack across the depth, hence the factor 2; the web is checked against the
		// full width only.
		if (s.Kind is "I" or "U" or "T" or "L" && (s.Web <= 0 || s.Flange <= 0 || s.Web >= s.Width || 2 * s.Flange >= s.Depth)) throw new CommandException("A profile's web and flanges must be thinner than it.");
		return s;
	}

	/// <summary>Whether the kind is one of the profiles.</summary>
	public bool IsProfile => Profiles.Contains(Kind);
	bool IsOutline => Kind == "outline" && Rings is { Count: > 0 };
	/// <summary>A hollow rectangular or circular section.</summary>
	public bool IsHollow => Kind is "RHS" or "CHS";

	/// <summary>The area its nominal outline bounds - what the plain sections are.</summary>
	public double SharpArea => Kind switch
	{
		"circle" => Math.PI * Width * Width / 4,
		"CHS" => Math.PI / 4 * (Width * Width - (Width - 2 * Web) * (Width - 2 * Web)),
		_ => Math.Abs(Polygon2.SignedArea(Outline())) - Holes().Sum(h => Math.Abs(Polygon2.SignedArea(h))),
	};
	/// <summary>The area of the real shape, fillets included, where the section has one.</summary>
	public double Area => RealShape() is { } real && SectionProperties.RingsOf(real, false) is { Count: > 0 } rings ? rings.Sum(r => Polygon2.SignedArea(r)) : SharpArea;
	/// <summary>Real over nominal - about 1.043 for a rolled profile.</summary>
	public double RealRatio => SharpArea is > 1e-12 and var s ? Area / s : 1;

	/// <summary>The outer outline, centered on the reference line.</summary>
	public IReadOnlyList<Vec2> Outline()
	{
		var w = Width / 2; // half the width
		var h = Depth / 2;
		var t = Web;          // the web's thickness - the wall of a hollow rectangle or a circular ring
		var f = Flange;       // the flanges' thickness
		IReadOnlyList<Vec2> ring;
		if (Kind == "outline")
			return IsOutline
				? Polygon2.EnsureCcw(Rings.Where(r => r.Count >= 3).MaxBy(r => Math.Abs(Polygon2.SignedArea(r))).ToList())
				: Array.Empty<Vec2>();
		switch (Kind)
		{
			case "circle": case "CHS": ring = Ring(w); break;
			case "polygon" when Sides >= 3:
				ring = Enumerable.Range(0, Sides).Select(i => new Vec2(w * Math.Cos(2 * Math.PI * i / Sides), w * Math.Sin(2 * Math.PI * i / Sides))).ToList();
				break;
			case "I":
				// An I or H section - depth h, flange width w, flange f thick, web t.
				ring = [new(-w, -h), new(w, -h), new(w, -h + f), new(t / 2, -h + f), new(t / 2, h - f), new(w, h - f), new(w, h), new(-w, h), new(-w, h - f), new(-t / 2, h - f), new(-t / 2, -h + f), new(-w, -h + f)];
				break;
			case "U": ring = [new(-w, -h), new(w, -h), new(w, -h + f), new(-w + t, -h + f), new(-w + t, h - f), new(w, h - f), new(w, h), new(-w, h)]; break;
			case "T": ring = [new(-t / 2, -h), new(t / 2, -h), new(t / 2, h - f), new(w, h - f), new(w, h), new(-w, h), new(-w, h - f), new(-t / 2, h - f)]; break;
			case "L": ring = [new(-w, -h), new(w, -h), new(w, -h + f), new(-w + t, -h + f), new(-w + t, h), new(-w, h)]; break;
			case "SIGMA" or "C" or "Z":
				// The cold-formed kinds are built from their centreline, so their thickness is the
				// web value alone and the flange is unused.
				return Polygon2.EnsureCcw(Sheet(Centreline(), t));
			default:
				ring = [new(-w, -h), new(w, -h), new(w, h), new(-w, h)]; break;
		}
		return ring;
	}

	SectionShape RealShape()
	{
		if (Kind is not ("I" or "U" or "T" or "L" or "RHS")) return null;
		var shape = StructureAnalytical.Shape(this);
		// a bare library size takes the library's own shape while its dimensions still match
		if (Root <= 0 && Toe <= 0 && Slope <= 0 && Name != null
			&& BuiltInProfiles.Find(Name) is { } p && p.Kind == Kind && Math.Abs(p.B - Width) < 1e-9 && Math.Abs(p.H - Depth) < 1e-9 && Math.Abs(p.Tw - Web) < 1e-9 && Math.Abs(p.Tf - Flange) < 1e-9)
			shape = p.Shape() with { Designation = Name };
		// The root radius falls back to the catalogue's entry for the designation; without any
		// root, toe or slope the section has no real shape and null is returned.
		var root = shape.Root ?? SectionProperties.CatalogueOf(shape.Designation)?.Item3 ?? 0;
		return root > 0 || shape.Toe > 0 || shape.Slope > 0 ? shape : null;
	}

	/// <summary>Whether the section has a real shape with fillets or sloped flanges.</summary>
	public bool HasRealShape => RealShape() != null;

	/// <summary>The real outline and holes where the section has a real shape, the nominal ones otherwise.</summary>
	public (IReadOnlyList<Vec2>, IReadOnlyList<IReadOnlyList<Vec2>>) Real()
	{
		var rings = RealShape() is { } shape ? SectionProperties.RingsOf(shape, true) : null;
		if (rings is not { Count: > 0 }) return (Outline(), Holes());
		// The first ring from RingsOf is taken as the outside and the rest as holes.
		return (rings[0], rings.Skip(1).Select(r => (IReadOnlyList<Vec2>)r).ToList());
	}

	/// <summary>The profile the section stands for: the project's own, the library's matching size, or one made from its dimensions.</summary>
	public SectionProfile AsProfile(IModelView m)
	{
		if (ProfileId != null && m.Get(ProfileId) is { } entity && ProjectProfiles.Read(entity) is { } stored) return stored;
		if (Kind is "polygon" or "outline") return null;
		// The library profile is reused only on an exact dimensional match, the same test
		// RealShape makes.
		if (Name != null && BuiltInProfiles.Find(Name) is { } p && p.Kind == Kind && Math.Abs(p.B - Width) < 1e-9 && Math.Abs(p.H - Depth) < 1e-9 && Math.Abs(p.Tw - Web) < 1e-9 && Math.Abs(p.Tf - Flange) < 1e-9)
			return p;
		return new SectionProfile { Name = Label, Kind = Kind, H = Depth, B = Width, Tw = Web, Tf = Flange, Lip = Lip, R1 = Root, R2 = Toe, Slope = Slope, Standard = Standard, Family = Family, Material = "other" };
	}

	bool Handed => Kind is "L" or "U" or "C" or "Z" or "SIGMA" or "outline";

	/// <summary>The swept solid of the section along the axis, mirrored across its width when flipped.</summary>
	public IfcSweep Sweep(IModelView m, Vec3 origin, Vec3 xDir, Vec3 axis, double depth, bool flipped = false)
	{
		var profile = AsProfile(m);
		// a flipped handed profile is swept back from the far end, so it keeps its parametric form
		if (flipped && Handed && profile != null && profile.HasIfcForm)
			return new IfcSweep(Outline(), Holes(), origin + axis * depth, -xDir, -axis, depth) { Parametric = profile };
		Vec2 Mirror(Vec2 p) => flipped ? p with { X = -p.X } : p;
		return new IfcSweep(
			Polygon2.EnsureCcw(Outline().Select(Mirror).ToList()),
			Holes().Select(h => (IReadOnlyList<Vec2>)Polygon2.EnsureCcw(h.Select(Mirror).ToList()).AsEnumerable().Reverse().ToList()).ToList(),
			origin, xDir, axis, depth) { Parametric = profile };
	}

	/// <summary>The hollow or cut-out parts' rings, without the outer outline - a circular hole reversed to lie against it.</summary>
	public IReadOnlyList<IReadOnlyList<Vec2>> Holes()
	{
		var w = Width / 2;
		var h = Depth / 2;
		if (Kind == "outline")
		{
			if (!IsOutline) return Array.Empty<IReadOnlyList<Vec2>>();
			var outside = Outline();
			// An outline's holes are the clockwise rings whose first point lies inside the outside
			// ring; a counter-clockwise ring is never a hole.
			return Rings.Where(r => r.Count >= 3 && Polygon2.SignedArea(r) < 0 && Polygon2.Contains(outside, r[0])).Select(r => (IReadOnlyList<Vec2>)r.ToList()).ToList();
		}
		return Kind switch
		{
			"RHS" when Web > 0 && Web < w && Web < h =>
				[new Vec2[] { new(-w + Web, -h + Web), new(-w + Web, h - Web), new(w - Web, h - Web), new(w - Web, -h + Web) }],
			"CHS" when Web > 0 && Web < w =>
				[Ring(w - Web).AsEnumerable().Reverse().ToList()],
			_ => Array.Empty<IReadOnlyList<Vec2>>()
		};
	}

	static List<Vec2> Ring(double r)
	{
		// The chord count comes from the radius, so inner and outer rings of a CHS can have
		// different point counts.
		int n = Chords.Circle(r);
		return Enumerable.Range(0, n).Select(i => new Vec2(r * Math.Cos(2 * Math.PI * i / n), r * Math.Sin(2 * Math.PI * i / n))).ToList();
	}

	/// <summary>The centreline of a cold-formed sheet - C, Σ or Z; empty for the other kinds.</summary>
	public IReadOnlyList<Vec2> Centreline()
	{
		var w = Width / 2 - Web / 2; // half the width, to the sheet's centreline
		var h = Depth / 2 - Web / 2; // half the depth, to the sheet's centreline
		// A lip no longer than half the sheet would vanish inside the corner, so it counts as no
		// lip; NaN marks that case.
		var lip = Lip > Web / 2 ? Depth / 2 - Lip : double.NaN; // where the lips end, when there are any
		// With lips the flange stops at the centreline of the lip; without, it runs to the outer
		// edge since no bend takes up the half thickness.
		var top = double.IsNaN(lip) ? Width / 2 : w; // a flange without a lip runs out to the full width
		var pts = new List<Vec2>();
		switch (Kind) {
			case "C":
			case "SIGMA":
				if (!double.IsNaN(lip)) pts.Add(new(w, -lip));
				pts.AddRange([new(top, -h), new(-w, -h)]);
				if (Kind == "SIGMA")
				{
					// With width 0.06 the fold reaches 0.015 in, centred on the quarter depths
					// above and below the middle.
					var fold = Width / 4; // how far the web's fold reaches in
					pts.AddRange([new(-w, -Depth / 4 - fold / 2), new(-w + fold, -Depth / 4 + fold / 2), new(-w + fold, Depth / 4 - fold / 2), new(-w, Depth / 4 + fold / 2)]);
				}
				pts.AddRange([new(-w, h), new(top, h)]);
				if (!double.IsNaN(lip)) pts.Add(new(w, lip));
				break;
			case "Z":
				if (!double.IsNaN(lip)) pts.Add(new(-w, -lip));
				// The Z web stands on x = 0, with its flanges running to opposite sides.
				pts.AddRange([new(-top, -h), new(0, -h), new(0, h), new(top, h)]);
				if (!double.IsNaN(lip)) pts.Add(new(w, lip));
				break;
		}
		return pts;
	}

	/// <summary>A strip of uniform thickness around the line: the line offset to either side, normals mitred at the corners.</summary>
	public static List<Vec2> Sheet(IReadOnlyList<Vec2> line, double t)
	{
		if (line.Count < 2) return [];
		List<Vec2> Side(double off)
		{
			var pts = new List<Vec2>();
			for (var i = 0; i < line.Count; i++)
			{
				var dIn = i > 0 ? (line[i] - line[i - 1]).Normalized() : (line[1] - line[0]).Normalized();
				var dOut = i < line.Count - 1 ? (line[i + 1] - line[i]).Normalized() : dIn;
				// At a corner the offset direction bisects the two segment normals; at the ends
				// dIn and dOut are equal, so it is the plain normal.
				var n = (dIn.Perp + dOut.Perp).Normalized();
				var len = Vec2.Dot(n, dIn.Perp);
				// Dividing by the cosine keeps the true offset t/2 from both segments at a mitre;
				// the 1e-6 floor stops a near reversal from dividing by zero.
				pts.Add(line[i] + n * (off / Math.Max(len, 1e-6)));
			}
			return pts;
		}
		var inner = Side(t / 2);
		var outer = Side(-t / 2);
		// The second side is reversed so the two sides join into one closed ring.
		outer.Reverse();
		return [.. inner, .. outer];
	}

	/// <summary>A catalogue member keeps its name, a hand-made one gets what its shape says.</summary>
	public string Label => Name ?? Kind switch
		{
			"circle" => $"Ø{Width * 1000:0}",
			"polygon" => $"{Sides}-gon {Width * 1000:0.#}",
			"rectangle" => $"{Width * 100:0}×{Depth * 100:0}",
			"I" => $"I/H {Depth * 1000:0}×{Width * 1000:0}",
			"L" => $"L {Width * 1000:0}×{Depth * 1000:0}×{Flange * 1000:0}",
			"RHS" => $"RHS {Depth * 1000:0.#}×{Width * 1000:0.#}×{Web * 1000:0.#}",
			"CHS" => $"CHS {Width * 1000:0.#}×{Web * 1000:0.#}",
			"SIGMA" or "C" or "Z" => $"{(Kind == "SIGMA" ? "Σ" : Kind)} {Depth * 1000:0}×{Width * 1000:0}×{Web * 1000:0.#}",
			"outline" => $"Outline {Depth * 1000:0}×{Width * 1000:0}",
			_ => $"{Kind} {Depth * 1000:0}×{Width * 1000:0}",
		};
	
	/// <summary>A section's own record, every size in metres, as <see cref="From"/> reads it back.</summary>
	public JsonObject ToJson()
	{
		var o = new JsonObject { ["kind"] = Kind, ["width"] = Width, ["depth"] = Depth };
		if (IsProfile) { o["web"] = Web; o["flange"] = Flange; }
		if (Lip > 0) o["lip"] = Lip;
		if (Kind == "polygon") o["sides"] = Sides;
		if (Name != null) o["name"] = Name;
		if (Root > 0) o["r1"] = Root;
		if (Toe > 0) o["r2"] = Toe;
		if (Slope > 0) o["slope"] = Slope;
		// Points are rounded to 7 decimals, a tenth of a micrometre in metres, so a section read
		// back may differ slightly and compare unequal.
		if (Rings is { Count: > 0 }) o["rings"] = new JsonArray(Rings.Select(r => (JsonNode)new JsonArray(r.Select(p => (JsonNode)new JsonArray((JsonNode)Math.Round(p.X, 7), (JsonNode)Math.Round(p.Y, 7))).ToArray())).ToArray());
		if (ProfileId != null) o["profileId"] = ProfileId;
		if (Standard != null) o["standard"] = Standard;
		if (Family != null) o["family"] = Family;
		return o;
	}
}
