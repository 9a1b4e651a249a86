using System.Text.Json.Nodes;

using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

using static Zensaren.Architecture.CurtainWalls;

namespace Zensaren.Architecture;

/// <summary>The cells a curtain wall is divided into and the doors fitted to
/// them. Cells may carry their own panel type, stored on the wall under
/// <see cref="PanelTypesKey"/>, with "panel" as the wall's shared default.
/// A door is an IfcDoor in the wall's aggregation: it stores which cell it
/// fits — `cell:I:J` — and its spot inside it, and the layout is re-divided
/// around every door when the wall is built.</summary>
public static class CurtainCells
{
	public const string PanelTypeClass = "IfcPlateType";
	public const string PanelTypesKey = "panelTypes";
	public const string CellKey = "cell";

	/// <summary>A strip beside or over a door narrower than this counts as
	/// none.</summary>
	private const double Gap = 0.001;

	public static readonly string[] Aligns = ["left", "center", "right"];

	public static void Register(IModuleRegistry r)
	{
		r.Class(new(PanelTypeClass, "Curtain panel type", [], "#9cc3e6", "type"));

		r.Service<IDeletion>(new CurtainDeletion());
		r.Service<IElementPlacement>(new CurtainWallPlacement());
		r.Service<IHostedPlacement>(new CurtainDoorPlacement());

		r.Catalog("curtainPanelDefault", new CurtainPanelSpec("glass", 0.024, 0, 0.05, 0.06, 0.01, "glass", null, null).ToJson());

		r.Command("createCurtainPanelType", "New curtain panel type", (ctx, a) =>
		{
			CurtainPanelSpec panel = CheckedPanel(a["panel"]);
			string name = ((string?)a["name"])?.Trim() is { Length: > 0 } n
				? n : $"Curtain panel {Numbering.Next(PanelTypes(ctx.Model))}";

			Entity type = new(ctx.NewId(), PanelTypeClass, name,
				new JsonObject { ["panel"] = panel.ToJson() }, "CURTAIN_PANEL");
			ctx.Add(type);
			return new JsonObject { ["id"] = type.Id };
		});

		r.Command("updateCurtainPanelType", "Change curtain panel type", (ctx, a) =>
		{
			Entity type = PanelType(ctx.Model, (string)a["id"]!)
				?? throw new CommandException("There is no such curtain panel type.");

			JsonObject attrs = type.CloneAttrs();
			if (a["panel"] is not null)
				attrs["panel"] = CheckedPanel(a["panel"], CurtainPanelSpec.From(type.Attrs["panel"])).ToJson();

			ctx.Replace(type.With(
				name: ((string?)a["name"])?.Trim() is { Length: > 0 } n ? n : null,
				attrs: attrs));

			return null;
		});

		r.Command("setCurtainPanels", "Curtain wall panels", (ctx, a) =>
		{
			Entity wall = Spatial.Require(ctx.Model, (string)a["id"]!, "IfcCurtainWall");

			List<string> keys = KeysOf(a);
			CurtainLayout l = LayoutOf(ctx.Model, wall).Layout;
			// "panel" is accepted as a key so the wall's shared default can be set along with the
			// cells.
			HashSet<string> known = [..l.Pieces.Where(p => p.Role == "panel").Select(p => p.Key), "panel"];

			string? lost = keys.FirstOrDefault(k => !known.Contains(k));
			if (lost is not null) throw new CommandException($"The curtain wall has no cell „{lost}”.");

			// clear removes the cells' own types: each falls back to the wall's
			// shared default again.
			string? typeId = a["clear"] is JsonValue v && v.TryGetValue(out bool clear) && clear
				? null : PanelType(ctx.Model, (string?)a["typeId"])?.Id
					?? throw new CommandException("Which curtain panel type?");

			JsonObject attrs = wall.CloneAttrs();
			// Keys are removed before being set, so clear and reassign share one path; an emptied
			// object is removed from the wall entirely.
			JsonObject types = attrs[PanelTypesKey] as JsonObject ?? [];

			foreach (string key in keys)
			{
				types.Remove(key);
				if (typeId is not null) types[key] = typeId;
			}

			if (types.Count > 0) attrs[PanelTypesKey] = types;
			else attrs.Remove(PanelTypesKey);

			ctx.Replace(wall.With(attrs: attrs));
			return new JsonObject { ["cells"] = keys.Count };
		});

		r.Command("createCurtainDoorType", "New curtain wall door type", (ctx, a) =>
			new JsonObject { ["id"] = CreateDoorType(ctx, a).Id });

		// One command serves every cell it is given: door is a whole type
		// spec, ignored while a type id is given.
		r.Command("addCurtainDoor", "Curtain wall door", (ctx, a) =>
		{
			Entity wall = Spatial.Require(ctx.Model, (string)a["id"]!, "IfcCurtainWall");

			List<string> keys = KeysOf(a);

			Entity type;
			if ((string?)a["typeId"] is { } typeId)
			{
				if (ctx.Model.Get(typeId) is not { Class: "IfcDoorType" } t)
					throw new CommandException("There is no such door type.");

				type = t;
			}
			else
			{
				type = a["door"] is JsonObject spec ? CreateDoorType(ctx, spec) : EnsureDoorType(ctx);
			}

			// Without an explicit fit flag, a door fills its cell only when neither a type nor a
			// door spec was given, that is, when the default type is used.
			bool fit = (a["fit"] as JsonValue)?.TryGetValue(out bool f) == true ? f : a["typeId"] == null
				&& a["door"] == null;

			JoinerySpec eb = DoorSpecOf(type);
			JsonArray ids = [];

			foreach (string key in keys)
			{
				JsonObject attrs = new()
				{
					[CellKey] = key,
					["fit"] = fit,
					["flipHand"] = false,
					["flipSide"] = false
				};

				SetPlace(attrs, a);

				Entity door = new(ctx.NewId(), "IfcDoor", $"{eb.Mark}{Numbering.Next(ctx.Model.OfClass("IfcDoor"))}",
					attrs, "DOOR");

				ctx.Add(door);
				ctx.Relate("IfcRelDefinesByType", type.Id, door.Id);

				if (Spatial.StoreyOf(ctx.Model, wall.Id) is { } storey) Spatial.Contain(ctx, storey.Id, door.Id);

				ctx.Relate("IfcRelAggregates", wall.Id, door.Id);
				// The door is checked after it is added and related, since seating reads its type
				// and wall relations from the model; a failure refuses the whole command.
				Check(ctx.Model, ctx.Model.Get(door.Id));
				ids.Add(door.Id);
			}

			return new JsonObject { ["ids"] = ids };
		});

		r.Command("updateCurtainDoor", "Change curtain wall door", (ctx, a) =>
		{
			IReadOnlyList<string> ids = Args.Ids(a);
			if (ids.Count == 0) throw new CommandException("Which door?");

			foreach (string id in ids)
			{
				if (ctx.Model.Get(id) is not { } door || WallOf(ctx.Model, door) is null)
					throw new CommandException("That is not a curtain wall door.");

				JsonObject attrs = door.CloneAttrs();

				if ((string?)a["key"] is { Length: > 0 } key) attrs[CellKey] = key;
				if ((a["fit"] as JsonValue)?.TryGetValue(out bool fit) == true) attrs["fit"] = fit;

				SetPlace(attrs, a);
				ctx.Replace(door.With(attrs: attrs));
				Check(ctx.Model, ctx.Model.Get(id));
			}

			return null;
		});

		// The wall's cells with their panel types, the pieces it is built
		// from with its doors in place, and where each door sits — or why it
		// cannot.
		r.Query("curtainCells", (q, a) =>
		{
			Entity wall = Spatial.Require(q.Model, (string)a["id"]!, "IfcCurtainWall");
			(CurtainSpec spec, PathCurve c, CurtainLayout layout) = LayoutOf(q.Model, wall);
			JsonObject? own = wall.Attrs[PanelTypesKey] as JsonObject;

			List<DoorSeat> seats = DoorsOf(q.Model, wall).Select(d => SeatIn(q.Model, wall, spec, layout, c, d)).ToList();
			CurtainLayout built = Built(q.Model, wall, spec, layout, c, null);

			double chord(CurtainPiece p, double x)
			{
				double chordLength = (c.PointAt(layout.U[p.I1]) - c.PointAt(layout.U[p.I0])).Length;
				// A chord station is scaled to the run along the wall by span over chord length,
				// floored at 1e-9 so a zero chord does not divide by zero.
				return layout.U[p.I0] + x * (layout.U[p.I1] - layout.U[p.I0]) / Math.Max(chordLength, 1e-9);
			}

			JsonObject describe(CurtainPiece p)
			{
				// A mullion on a single grid line has insets measured either side of that line;
				// other pieces measure them inward from each end.
				double a0 = p.Role == "mullion" && p.I0 == p.I1 ? layout.U[p.I0] - p.A0 : layout.U[p.I0] + p.A0;
				double a1 = p.Role == "mullion" && p.I0 == p.I1 ? layout.U[p.I0] + p.A1 : layout.U[p.I1] - p.A1;

				// A piece spanning a chord measures its insets along the chord
				// and maps them back onto the run along the wall.
				if (p.I0 != p.I1)
				{
					double cl = (c.PointAt(layout.U[p.I1]) - c.PointAt(layout.U[p.I0])).Length;
					a0 = chord(p, p.A0);
					a1 = chord(p, cl - p.A1);
				}

				JsonObject n = new()
				{
					["key"] = p.Key,
					["role"] = p.Role,
					["x0"] = a0,
					["x1"] = a1,
					["z0"] = p.Z0,
					["z1"] = p.Z1
				};

				if (p.Outline is { } outline)
					n["outline"] = new JsonArray(outline.Select(v => (JsonNode)new JsonArray { v.X, v.Y }).ToArray());

				return n;
			}

			JsonNode withOwn(CurtainPiece p)
			{
				JsonObject n = describe(p);
				Entity? panelType = PanelOf(q.Model, wall, p.Key).Type;

				n["panelType"] = panelType?.Id;
				n["own"] = own?[p.Key] != null;
				n["door"] = seats.FirstOrDefault(s => s.Key == p.Key)?.Door.Id;
				return n;
			}

			JsonNode seat(DoorSeat s)
			{
				JsonObject n = new()
				{
					["id"] = s.Door.Id,
					["name"] = s.Door.Name,
					["key"] = s.Key,
					["problem"] = s.Problem,
					["fit"] = s.Door.Bool("fit"),
					["align"] = s.Door.Str("align") ?? "center",
					["offset"] = s.Door.Num("offset", 0),
					["type"] = q.Model.RelatingOf(s.Door.Id, "IfcRelDefinesByType")?.Id
				};

				if (s.Problem is null)
				{
					// Where the door actually sits, its chord stations mapped
					// back onto the run along the wall.
					n["x0"] = chord(s.Cell, s.X0);
					n["x1"] = chord(s.Cell, s.X1);
					n["z0"] = s.Placed.Sill;
					n["z1"] = s.Placed.Sill + s.Placed.Height;
					n["width"] = s.Placed.Width;
					n["height"] = s.Placed.Height;
				}

				return n;
			}

			return new JsonObject
			{
				["length"] = c.Length,
				["height"] = layout.V[^1],
				["cells"] = new JsonArray(layout.Pieces.Where(p => p.Role == "panel").Select(withOwn).ToArray()),
				["pieces"] = new JsonArray(built.Pieces.Select(describe).ToArray()),
				["doors"] = new JsonArray(seats.Select(seat).ToArray())
			};
		});
	}

	/// <summary>The cells a command acts on: keys, key or both.</summary>
	private static List<string> KeysOf(JsonObject a)
	{
		// Non-string entries are skipped and duplicates merged; the single key is added only when
		// absent from the list.
		List<string>? list = (a["keys"] as JsonArray)?.Select(x => (string?)x!).OfType<string>().Distinct().ToList();
		list ??= [];

		if ((string?)a["key"] is { Length: > 0 } one && !list.Contains(one)) list.Add(one);
		if (list.Count == 0) throw new CommandException("Which cells?");

		return list;
	}

	/// <summary>Writes where a door sits in its cell: align is left, center
	/// or right — center being the default and not stored — and offset a
	/// distance from there; a zero offset is removed.</summary>
	private static void SetPlace(JsonObject attrs, JsonObject a)
	{
		if ((string?)a["align"] is { } align)
		{
			if (!Aligns.Contains(align))
				throw new CommandException("A door aligns " + string.Join(", ", Aligns) + " in its cell.");

			// Center is the default read back when align is absent, so it is removed rather than
			// stored.
			if (align == "center") attrs.Remove("align");
			else attrs["align"] = align;
		}

		if (Json.Number(a["offset"]) is { } offset)
		{
			if (!double.IsFinite(offset)) throw new CommandException("An offset is a length.");
			// An offset within 1e-9 of zero is stored as absent, the same as the default read back
			// by Num("offset", 0).
			if (Math.Abs(offset) < 1e-9) attrs.Remove("offset");
			else attrs["offset"] = offset;
		}
	}

	private static CurtainPanelSpec CheckedPanel(JsonNode? n, CurtainPanelSpec? fallback = null)
	{
		CurtainPanelSpec spec = CurtainPanelSpec.From(n, fallback);
		string? why = spec.Problem();

		return why == null ? spec : throw new CommandException(why);
	}

	/// <summary>The joinery spec of a door type, refused when the type is no
	/// configured door.</summary>
	private static JoinerySpec DoorSpecOf(Entity type)
	{
		JoinerySpec s = JoinerySpec.From(type.Attrs["spec"]);
		return s is { IsDoor: true } ? s
			: throw new CommandException("„" + type.Name + "” is not a door type with a configuration.");
	}

	/// <summary>Panel types the model carries.</summary>
	public static IEnumerable<Entity> PanelTypes(IModelView m) =>
		m.OfClass(PanelTypeClass).Where(t => t.Attrs["panel"] is JsonObject);

	/// <summary>Panel type or null, for a wall's cell override or the setup
	/// command's shared default.</summary>
	private static Entity? PanelType(IModelView m, string? id) =>
		id is not null && m.Get(id) is { Class: PanelTypeClass } t && t.Attrs["panel"] is JsonObject ? t : null;

	/// <summary>A cell's key — panel cell key "panel:I:J", or the cell part
	/// of the split keys ("panel:I:J:left", "panel:I:J:head") a door beside
	/// or above the panel carries.</summary>
	public static string CellKeyOf(string key)
	{
		string[] p = key.Split(':');
		// Keys of three parts or fewer are returned whole; longer split keys keep only their first
		// three parts.
		return p.Length <= 3 ? key : string.Join(':', p.Take(3));
	}

	/// <summary>The panel type a cell reads from the wall's own overrides,
	/// falling back to the wall's shared default.</summary>
	public static (CurtainPanelSpec? Spec, Entity? Type) PanelOf(IModelView m, Entity w, string cellKey)
	{
		if (w.Attrs[PanelTypesKey] is not JsonObject own) return (null, null);

		// A cell's own entry wins over the wall's "panel" default; a wall with no override object
		// has neither, and an id no longer naming a panel type reads as none.
		Entity? type = PanelType(m, (string?)own[cellKey] ?? (string?)own["panel"]);
		return type == null ? (null, null) : (CurtainPanelSpec.From(type.Attrs["panel"]), type);
	}

	/// <summary>The curtain wall a door is a part of — its aggregation owner —
	/// or null.</summary>
	public static Entity? WallOf(IModelView m, Entity door) =>
		door.Class == "IfcDoor" && m.RelatingOf(door.Id, "IfcRelAggregates") is { Class: "IfcCurtainWall" } w
			? w : null;

	/// <summary>Every door the wall carries (IfcDoor in its aggregation).</summary>
	public static List<Entity> DoorsOf(IModelView m, Entity w) =>
		m.RelatedOf(w.Id, "IfcRelAggregates").Where(e => e.Class == "IfcDoor").ToList();

	/// <summary>Where a curtain wall door sits, or null when it is none.</summary>
	public static DoorSeat? SeatOf(IModelView m, Entity door)
	{
		Entity? w = WallOf(m, door);
		if (w == null) return null;

		(CurtainSpec spec, PathCurve c, CurtainLayout l) = LayoutOf(m, w);
		return SeatIn(m, w, spec, l, c, door);
	}

	/// <summary>Refuses a door that cannot be fitted, or one that shares its
	/// cell with another door.</summary>
	private static void Check(IModelView m, Entity door)
	{
		DoorSeat? s = SeatOf(m, door);
		if (s == null) return;

		if (s.Problem != null) throw new CommandException(s.Problem);

		// Only this door's validity is refused here; a clash with another door in the same cell is
		// reported against the door being checked.
		if (DoorsOf(m, s.Wall).Any(o => o.Id != door.Id && o.Str(CellKey) == s.Key))
			throw new CommandException($"The cell {s.Key} already has a door.");
	}

	public static void CheckDoor(IModelView m, Entity door) => Check(m, door);

	// ---- the strip each door leaves ------------------------------------------

	/// <summary>One door as the layout sees it: the cell it fits, its joinery,
	/// its frame and placement, the cell's and the door's stations along the
	/// chord, whether it stands at the floor, and why it cannot be fitted.</summary>
	public sealed record DoorSeat(Entity Door, Entity Wall, string Key, CurtainPiece Cell,
		JoinerySpec Spec, Openings.WallFrame Frame, Openings.Placed Placed, double Chord,
		double CellX0, double CellX1, double X0, double X1, bool Bottom, string? Problem)
	{
		/// <summary>The cell's outline along the chord — null for a
		/// rectangular cell or a refused placement.</summary>
		public IReadOnlyList<Vec2>? Trimmed { get; init; }
	}

	/// <summary>Height of the polygon's boundary above in-plane station x.</summary>
	internal static double Top(IReadOnlyList<Vec2> poly, double x)
	{
		double top = double.NegativeInfinity;

		for (int i = 0; i < poly.Count; i++)
		{
			// The polygon is treated as closed: the last vertex joins the first.
			Vec2 a = poly[i], b = poly[(i + 1) % poly.Count];
			if (x < Math.Min(a.X, b.X) - 1e-9 || x > Math.Max(a.X, b.X) + 1e-9) continue;

			// A vertical edge at x contributes its higher end, avoiding a division by a near-zero
			// run; no edge at x leaves negative infinity.
			top = Math.Max(top, Math.Abs(b.X - a.X) < 1e-12
				? Math.Max(a.Y, b.Y)
				: a.Y + (b.Y - a.Y) * (x - a.X) / (b.X - a.X));
		}

		return top;
	}

	/// <summary>The polygon cut back to <paramref name="xa"/>..<paramref name="xb"/>
	/// and optionally above <paramref name="zMin"/> too — or null when nothing
	/// of any size is left.</summary>
	internal static List<Vec2>? Cut(IReadOnlyList<Vec2> poly, double xa, double xb,
		double zMin = double.NegativeInfinity)
	{
		List<Vec2> Half(List<Vec2> p, Func<Vec2, double> side)
		{
			List<Vec2> list = [];
			for (int i = 0; i < p.Count; i++)
			{
				Vec2 cur = p[i], next = p[(i + 1) % p.Count];
				double s = side(cur), t = side(next);

				if (s >= 0) list.Add(cur);
				// Sutherland–Hodgman clipping against one half-plane: an edge crossing the line
				// adds the crossing point found by linear interpolation of the signed distances.
				if ((s >= 0) != (t >= 0)) list.Add(cur + (next - cur) * (s / (s - t)));
			}

			return list;
		}

		List<Vec2> clip = Half(poly.ToList(), q => q.X - xa);
		clip = Half(clip, q => xb - q.X);
		if (!double.IsNegativeInfinity(zMin)) clip = Half(clip, q => q.Y - zMin);

		// Cutting back to a station the boundary or the sill crosses lands two
		// cuts a hair off the same corner: collapse what merged.
		List<Vec2> distinct = [];
		foreach (Vec2 q in clip)
		{
			if (distinct.Count == 0 || (q - distinct[^1]).Length > 1e-9) distinct.Add(q);
		}

		// The closing vertex is dropped when it repeats the first, so the result never lists a
		// corner twice.
		if (distinct.Count > 1 && (distinct[0] - distinct[^1]).Length <= 1e-9) distinct.RemoveAt(distinct.Count - 1);

		// Fewer than three corners or under 1e-6 of area count as nothing left, so callers get
		// null rather than a degenerate sliver.
		return distinct.Count < 3 || Area(distinct) <= 1e-6 ? null : distinct;
	}

	private static double Area(IReadOnlyList<Vec2> p) => Math.Abs(Polygon2.SignedArea(p));

	/// <summary>Where one door sits in its cell — or why it cannot.</summary>
	internal static DoorSeat SeatIn(IModelView m, Entity w, CurtainSpec spec, CurtainLayout l, PathCurve c, Entity door)
	{
		static string Mm(double v) => Numbers.Mm(v);

		string key = door.Str(CellKey) ?? "";
		CurtainPiece cell = l.Pieces.FirstOrDefault(p => p.Role == "panel" && p.Key == key);
		double cx0 = 0, cx1 = 0;
		List<Vec2>? poly = null;
		double bottom = Base(m, w);

		DoorSeat Refused(string why, CurtainPiece at = default) =>
			new(door, w, key, at, null!, default!, default!, 0, 0, 0, 0, 0, false, why);

		if (cell.Key == null) return Refused($"Its cell ({key}) is no longer in the curtain wall's grid.");

		// The cell: "panel:" + column + ":" + row.
		if (key.Split(':') is not [_, _, var row])
			return Refused($"„{key}” is not a cell.", cell);

		// The door's own type carries its joinery.
		if (m.RelatingOf(door.Id, "IfcRelDefinesByType") is not { } type
			|| JoinerySpec.From(type.Attrs["spec"]) is not { IsDoor: true } doorSpec)
			return Refused("A door needs its door type.", cell);

		Vec2 p0 = c.PointAt(l.U[cell.I0]), p1 = c.PointAt(l.U[cell.I1]);
		double chord = (p1 - p0).Length;
		Vec2 t = (p1 - p0).Normalized();

		cx0 = cell.A0;
		cx1 = chord - cell.A1;

		double frameDepth = spec.Transom.Width;

		// A cell with an outline of its own is measured along its chord. A
		// door stands at the floor in the bottom row, or in an outlined cell
		// whose bottom lies within the edge frame.
		poly = cell.Outline is { Count: >= 3 } q ? ChordOutline(l, cell, chord, q) : null;
		// Row "0" always stands at the floor; an outlined cell does so only when its bottom is
		// within the edge frame depth (or zero without an edge frame), within 1e-6.
		bool atFloor = row == "0"
			|| poly != null && cell.Z0 <= (spec.Edge ? frameDepth : 0) + 1e-6;

		double floor = atFloor ? 0 : cell.Z0;
		bool fit = door.Bool("fit");

		double cw, ch;
		if (!fit)
		{
			cw = doorSpec.Width;
			ch = doorSpec.Height;
		}
		else if (poly == null)
		{
			cw = cx1 - cx0;
			ch = cell.Z1 - floor;
		}
		else
		{
			// A fitted door in an outlined cell takes the lower of the boundary heights at the
			// cell's two sides, so it clears a slope on both jambs.
			double low = Math.Min(Top(poly, cx0), Top(poly, cx1));

			// A boundary that keeps the same height across the cell leaves no
			// headwall above the door — its frame only.
			bool flat = Math.Abs(Top(poly, cx0) - Top(poly, cx1)) <= Gap
				&& poly.Where(q => q.X > cx0 + 1e-6 && q.X < cx1 - 1e-6).All(q => q.Y <= low + Gap || q.Y <= cell.Z0 + 1e-6);

			cw = cx1 - cx0;
			// Unless the boundary is flat across the cell, a transom's depth is kept free over the
			// head; e.g. low 2.6, floor 0, frame 0.06 gives a 2.54 high door.
			ch = low - floor - (flat ? 0 : frameDepth);
		}

		double off = door.Num("offset", 0);
		// A fitted door always fills the cell from cx0 and ignores align and offset; otherwise
		// offset shifts inward from the chosen side, or to the right from the centre.
		double x0 = fit ? cx0 : door.Str("align") switch
		{
			"left" => cx0 + off,
			"right" => cx1 - cw - off,
			_ => (cx0 + cx1 - cw) / 2 + off
		}, x1 = x0 + cw, z1 = floor + ch;

		// The 1e-9 tolerance keeps a cell of exactly 400 × 1000 mm, computed with rounding, from
		// being refused.
		if (cw < 0.4 - 1e-9 || ch < 1 - 1e-9)
			return Refused($"A door needs at least 400 mm of width and 1000 mm of height: {Mm(cw)} × {Mm(ch)} mm is too small for one.", cell);

		if (x0 < cx0 - 1e-6 || x1 > cx1 + 1e-6)
			return Refused($"The door, {Mm(cw)} mm wide, does not fit in its cell ({Mm(cx1 - cx0)} mm) there.", cell);

		double minStrip = spec.Mullion.Width + 0.05, minHead = frameDepth + 0.05;

		// A strip of panel this close to a door is no pane: none or the full
		// minimum.
		bool Strip(double gap, double min) => gap > Gap && gap < min - 1e-9;

		if (Strip(x0 - cx0, minStrip) || Strip(cx1 - x1, minStrip))
			return Refused($"The door leaves a strip too narrow for glass beside it: leave at least {Mm(minStrip)} mm, or none.", cell);

		if (poly == null)
		{
			if (z1 > cell.Z1 + 1e-6) return Refused($"The door, {Mm(ch)} mm high, is taller than its cell ({Mm(cell.Z1 - floor)} mm).", cell);
			if (Strip(cell.Z1 - z1, minHead)) return Refused($"The door leaves a strip too narrow for glass over it: leave at least {Mm(minHead)} mm, or none.", cell);
		}
		else
		{
			// Under a sloping boundary the door must fit below its lower side,
			// with room for a transom over it unless the boundary meets its
			// head on both sides.
			double flatTop = Math.Min(Top(poly, x0), Top(poly, x1));
			bool edgesFlat = Math.Abs(Top(poly, x0) - z1) <= Gap && Math.Abs(Top(poly, x1) - z1) <= Gap;

			if (flatTop < z1 - 1e-6 || (!edgesFlat && flatTop < z1 + frameDepth - 1e-6))
				return Refused($"The door, {Mm(ch)} mm high, does not fit under the curtain wall's boundary there: it leaves {Mm(Math.Max(0, flatTop - floor))} mm over its sill at its lower side{(edgesFlat ? "" : $", and a transom over it needs {Mm(frameDepth)} mm more")}. Lower it, move it to the higher side or choose a higher cell.", cell);

			// Each side strip's boundary is sampled one mullion width out from the jamb, where the
			// side mullion stands, and must still clear the head plus transom.
			if (x0 - cx0 > Gap && Top(poly, x0 - spec.Mullion.Width) < z1 + (edgesFlat ? 0 : frameDepth) - 1e-6
				|| cx1 - x1 > Gap && Top(poly, x1 + spec.Mullion.Width) < z1 + (edgesFlat ? 0 : frameDepth) - 1e-6)
				return Refused("The curtain wall's boundary comes down beside the door under its head: move it in, or let it reach the cell's side.", cell);
		}

		JoinerySpec sized = fit ? doorSpec with { Width = cw, Height = ch } : doorSpec;

		string? bad = Joinery.Problem(sized);
		if (bad != null) return Refused(bad, cell);

		// The frame runs from the cell's start point along the chord, centred on the mullion
		// depth, with the wall's base as its level.
		Openings.WallFrame frame = new(p0, t, t.Perp, bottom, -spec.Mullion.Depth / 2, spec.Mullion.Depth / 2);
		Openings.Placed placed = new(door, door, sized, (x0 + x1) / 2, floor, cw, ch);

		return new(door, w, key, cell, sized, frame, placed, chord, cx0, cx1, x0, x1, atFloor, null) { Trimmed = poly };
	}

	/// <summary>The cell's outline mapped onto the chord <paramref name="chord"/>
	/// units long: the outline runs along the wall
	/// (<see cref="CurtainLayout.U"/>), a door's stations along the chord.</summary>
	private static List<Vec2> ChordOutline(CurtainLayout l, CurtainPiece cell, double chord, IReadOnlyList<Vec2> outline)
	{
		// The span is floored at 1e-9 so a zero-width cell does not divide by zero.
		double span = Math.Max(l.U[cell.I1] - l.U[cell.I0], 1e-9);

		// Only X is rescaled, from the run along the wall to the chord's length; heights are
		// unchanged. A span of 2.1 on a 2.0 chord maps X 1.05 to 1.0.
		return outline.Select(q => new Vec2((q.X - l.U[cell.I0]) * chord / span, q.Y)).ToList();
	}

	// ---- serving: the wall's layout with its doors built in ------------------

	/// <summary>The layout with every door cell re-divided around its door:
	/// mullions and panels beside it, a transom and panel over it, and the
	/// bottom transom split for a door at the floor. <paramref name="problems"/>
	/// collects the doors the layout must skip. A wall carrying no doors is
	/// unchanged.</summary>
	internal static CurtainLayout Built(IModelView m, Entity w, CurtainSpec spec, CurtainLayout l, PathCurve c,
		List<string>? problems)
	{
		List<Entity> doors = DoorsOf(m, w);

		if (doors.Count == 0) return l;

		List<CurtainPiece> pieces = [.. l.Pieces];
		HashSet<string> strings = [];

		// Doors are seated in model order, so when two share a cell the earlier one wins and the
		// later is reported and skipped.
		foreach (Entity door in doors.OrderBy(d => m.Order(d.Id)))
		{
			DoorSeat s = SeatIn(m, w, spec, l, c, door);

			if (s.Problem != null)
			{
				problems?.Add($"{door.Name}: {s.Problem}");
				continue;
			}

			if (!strings.Add(s.Key))
			{
				problems?.Add($"{door.Name}: The cell {s.Key} already has a door.");
				continue;
			}

			// The cell's rectangle is gone; mullions and transoms between
			// cells keep their grid positions.
			pieces.RemoveAll(p => p.Key == s.Key);

			CurtainPiece cell = s.Cell;
			(string i, string j) = s.Key.Split(':') is [_, var idx, var row] ? (idx, row) : ("0", "0");
			double mullion = spec.Mullion.Width, transom = spec.Transom.Width;
			(double a, double t) = (s.Placed.Sill, s.Placed.Sill + s.Placed.Height);

			CurtainPiece Piece(string role, string k, double x0, double x1, double za, double zb, double depth) =>
				new(role, k, cell.I0, cell.I1, x0, s.Chord - x1, za, zb, depth, null, true);

			bool stringGap = s.X0 - s.CellX0 > Gap, stringRight = s.CellX1 - s.X1 > Gap,
				head = cell.Z1 - t > Gap;

			if (s.Trimmed is { } shape)
			{
				// The cell's outline is cut into the pieces beside and over
				// the door; a part that leaves nothing is not drawn.
				double span = l.U[cell.I1] - l.U[cell.I0];
				// A transom goes over the door only when the boundary rises above its head by more
				// than Gap at either jamb; a flat boundary meeting the head leaves the frame
				// alone.
				bool over = Math.Max(Top(shape, s.X0), Top(shape, s.X1)) - t > Gap;

				// A piece from a cut outline, mapped back onto the run along the
				// wall; floor lowers its lowest corners to the given height.
				CurtainPiece? Shape(string role, string k, List<Vec2>? outline, double depth,
					double? floor = null)
				{
					if (outline == null) return null;

					double low = outline.Min(q => q.Y);
					if (floor is { } fz)
						outline = outline.Select(q => q.Y <= low + 1e-9 ? new Vec2(q.X, fz) : q).ToList();
					double x0 = outline.Min(q => q.X), x1 = outline.Max(q => q.X);

					// Chord stations are scaled back onto the run along the wall, the inverse of
					// ChordOutline; on an arc the chord is shorter than the span.
					List<Vec2> along = outline.Select(q => new Vec2(l.U[cell.I0] + q.X * span / s.Chord, q.Y)).ToList();
					return new(role, k, cell.I0, cell.I1, x0, s.Chord - x1,
						outline.Min(q => q.Y), outline.Max(q => q.Y), depth, along, true);
				}

				List<CurtainPiece?> gone = [];

				if (stringGap)
				{
					gone.Add(Shape("mullion", $"mullion:{i}:{j}:left",
						Cut(shape, s.X0 - mullion, s.X0), spec.Mullion.Depth, a));
					gone.Add(Shape("panel", $"panel:{i}:{j}:left",
						Cut(shape, s.CellX0, s.X0 - mullion), spec.PanelThickness));
				}

				if (stringRight)
				{
					gone.Add(Shape("mullion", $"mullion:{i}:{j}:right",
						Cut(shape, s.X1, s.X1 + mullion), spec.Mullion.Depth, a));
					gone.Add(Shape("panel", $"panel:{i}:{j}:right",
						Cut(shape, s.X1 + mullion, s.CellX1), spec.PanelThickness));
				}

				if (over)
				{
					gone.Add(Piece("transom", $"transom:{i}:{j}:head", s.X0, s.X1, t, t + transom, spec.Transom.Depth));

					if (Cut(shape, s.X0, s.X1, t + transom) is { } headwall
						&& headwall.Max(q => q.Y) - headwall.Min(q => q.Y) > 0.02)
						gone.Add(Shape("panel", $"panel:{i}:{j}:head", headwall, spec.PanelThickness));
				}

				pieces.AddRange(gone.OfType<CurtainPiece>());
			}
			else if (head)
			{
				pieces.Add(Piece("transom", $"transom:{i}:{j}:head", s.CellX0, s.CellX1, t, t + transom, spec.Transom.Depth));

				if (cell.Z1 - (t + transom) > 0.02)
					pieces.Add(Piece("panel", $"panel:{i}:{j}:head", s.CellX0, s.CellX1, t + transom, cell.Z1,
						spec.PanelThickness));
			}

			// Outlined cells already received their side pieces from the cut outline above, so the
			// rectangular side pieces are only for cells without one.
			if (stringGap && s.Trimmed == null)
			{
				pieces.Add(Piece("mullion", $"mullion:{i}:{j}:left", s.X0 - mullion, s.X0, a, t, spec.Mullion.Depth));
				pieces.Add(Piece("panel", $"panel:{i}:{j}:left", s.CellX0, s.X0 - mullion, cell.Z0, t, spec.PanelThickness));
			}

			if (stringRight && s.Trimmed == null)
			{
				pieces.Add(Piece("mullion", $"mullion:{i}:{j}:right", s.X1, s.X1 + mullion, a, t, spec.Mullion.Depth));
				pieces.Add(Piece("panel", $"panel:{i}:{j}:right", s.X1 + mullion, s.CellX1, cell.Z0, t, spec.PanelThickness));
			}

			if (s.Bottom)
			{
				// A door at the floor interrupts the bottom transom: only the
				// parts beside the door remain.
				int head0 = pieces.FindIndex(p => p.Key == $"transom:{i}:0");
				if (head0 >= 0)
				{
					CurtainPiece ordinary = pieces[head0];
					pieces.RemoveAt(head0);

					// The transom remnants line up with the side panels: each stops a mullion
					// width short of the door jamb.
					if (stringGap) pieces.Add(Piece("transom", $"transom:{i}:0:left", s.CellX0, s.X0 - mullion, ordinary.Z0, ordinary.Z1, ordinary.Depth));

					if (stringRight) pieces.Add(Piece("transom", $"transom:{i}:0:right", s.X1 + mullion, s.CellX1, ordinary.Z0, ordinary.Z1, ordinary.Depth));
				}
			}
		}

		return l with { Pieces = pieces };
	}

	private static Entity EnsureDoorType(ICommandContext ctx) =>
		ctx.Model.OfClass("IfcDoorType").FirstOrDefault(t => t.Bool("curtainDoor"))
			?? CreateDoorType(ctx, []);

	private static Entity CreateDoorType(ICommandContext ctx, JsonObject a)
	{
		static string Mm(double v) => Numbers.Mm(v);

		int count = (int?)Json.Number(a["leaves"]) ?? 1;

		// The unsigned cast turns any count outside 1..2, zero and negatives included, into a
		// value above 1.
		if ((uint)(count - 1) > 1) throw new CommandException("A curtain wall door has one leaf or two.");

		string op = (string?)a["operation"] ?? "swing";
		if (op is not ("swing" or "sliding")) throw new CommandException("A curtain wall door swings or slides.");

		double w = Json.Number(a["width"]) ?? (count == 2 ? 1.8 : 1), h = Json.Number(a["height"]) ?? 2.2;
		// Glazed defaults to true; only an explicit false makes the leaves solid.
		bool glazed = (a["glazed"] as JsonValue)?.TryGetValue(out bool g) != true || g;

		// Aluminium joinery only, whatever the other profile systems draw.
		(JoineryFrame frame, JoinerySash sash, JoineryProfile profile) = Joinery.ProfileSystems["aluminium"];

		string[] leaves = op == "sliding"
			? count == 2 ? ["door-sliding-left", "door-sliding-right"] : ["door-sliding-left"]
			: count == 2 ? ["swing-left",        "swing-right"]        : ["swing-left"];

		string? name = ((string?)a["name"])?.Trim() is { Length: > 0 } n ? n : "Curtain wall door " + Mm(w) + "×" + Mm(h);

		JsonObject? section = a["frameSection"] as JsonObject;

		JoinerySpec spec = JoinerySpec.DefaultDoor(name) with
		{
			Width = w,
			Height = h,
			Frame = frame with { Offset = 0 },
			Sash = sash,
			Profile = profile,
			Columns = [.. Enumerable.Repeat(1.0, count)],
			Rows = [1.0],
			Panels = [.. leaves.Select((op, i) => new JoineryPanel(i, 0, op, 1, 1, glazed, glazed ? "glass" : "solid"))],
			FrameSection = section?.DeepClone() as JsonObject,
			Colors = new("#3f3f46", "#9cc3e6", "#c8a27a"),
			Hardware = new("pull", 1.05, null),
			IsExternal = true
		};

		Entity type = Openings.CreateType(ctx, NormalisedSpec(spec));

		// Marked so the default curtain wall door type is found again.
		JsonObject attrs = type.CloneAttrs();
		attrs["curtainDoor"] = true;
		ctx.Replace(type.With(attrs: attrs));

		// The type is read back after Replace so the returned entity carries the curtainDoor mark.
		return ctx.Model.Get(type.Id)!;
	}

	/// <summary>The spec as its JSON form reads it back, or the spec itself
	/// when that fails.</summary>
	private static JoinerySpec NormalisedSpec(JoinerySpec s) =>
		JoinerySpec.From(s.ToJson()) ?? s;

	/// <summary>Copies a door into a cell of the given wall, with its type,
	/// its storey and the wall's aggregation.</summary>
	private static string CopyDoor(ICommandContext ctx, Entity d, string wallId, string key)
	{
		IModelView m = ctx.Model;
		Entity? type = m.RelatingOf(d.Id, "IfcRelDefinesByType");
		string mark = type != null && JoinerySpec.From(type.Attrs["spec"]) is { } s ? s.Mark : "";

		JsonObject attrs = d.CloneAttrs();
		attrs[CellKey] = key;

		// A type without a mark keeps the source door's name rather than a new number.
		Entity copy = new(ctx.NewId(), "IfcDoor", mark.Length > 0 ? $"{mark}{Numbering.Next(m.OfClass("IfcDoor"))}" : d.Name,
			attrs, d.PredefinedType);

		ctx.Add(copy);
		if (type != null) ctx.Relate("IfcRelDefinesByType", type.Id, copy.Id);
		if (Spatial.StoreyOf(m, wallId) is { } storey) Spatial.Contain(ctx, storey.Id, copy.Id);

		ctx.Relate("IfcRelAggregates", wallId, copy.Id);
		return copy.Id;
	}

	/// <summary>Deleting a curtain wall takes its doors with it.</summary>
	private sealed class CurtainDeletion : IDeletion
	{
		public bool Delete(ICommandContext ctx, string id)
		{
			if (ctx.Model.Get(id) is not { Class: "IfcCurtainWall" } wall) return false;

			List<Entity> doors = DoorsOf(ctx.Model, wall);
			// A wall without doors is left to the other deletion services by returning false.
			if (doors.Count == 0) return false;

			foreach (Entity door in doors) ctx.Remove(door.Id);

			ctx.Remove(wall.Id);
			return true;
		}
	}

	/// <summary>Moves a curtain wall as its own placement; a copy takes its
	/// doors along into the same cells.</summary>
	private sealed class CurtainWallPlacement : IElementPlacement
	{
		public bool Handles(Entity e) => e.Class == "IfcCurtainWall";

		public void Transform(ICommandContext ctx, Entity e, Placement2D t, IReadOnlySet<string> moving) =>
			Placement.Own(ctx, ctx.Model.Get(e.Id) ?? e, t, moving);

		public string Copy(ICommandContext ctx, Entity e, Placement2D t)
		{
			string id = Placement.DeepCopy(ctx, e, t);

			foreach (Entity door in DoorsOf(ctx.Model, e))
				CopyDoor(ctx, door, id, door.Str(CellKey)!);

			return id;
		}
	}

	/// <summary>Moves or copies curtain wall doors along their wall: each
	/// lands in the column its moved position falls in, in the same row.</summary>
	private sealed class CurtainDoorPlacement : IHostedPlacement
	{
		public bool Handles(IModelView m, Entity e) => WallOf(m, e) != null;

		public string? HostOf(IModelView m, Entity e) => WallOf(m, e)?.Id;

		public IReadOnlyList<string> Transform(ICommandContext ctx, IReadOnlyList<Entity> elements, Placement2D t, bool copy)
		{
			List<string> copies = [];
			List<(Entity Door, string Key)> moves = [];

			foreach (Entity door in elements)
			{
				DoorSeat seat = SeatOf(ctx.Model, door) ?? throw new CommandException("That is not a curtain wall door.");
				if (seat.Problem != null) throw new CommandException($"{door.Name}: {seat.Problem}");

				(_, PathCurve c, CurtainLayout layout) = LayoutOf(ctx.Model, seat.Wall);

				Vec2 moved = t.Point(seat.Frame.At(seat.Placed.Along, 0, 0).Xy);
				// On an arc the moved point is projected onto the curve; on a straight wall it is
				// measured along the wall, so both give a run along the wall comparable with the
				// layout's U stations.
				double along = c.IsArc ? c.Project(moved) : Openings.AlongOf(seat.Wall, moved);

				int? column = Enumerable.Range(0, layout.U.Count - 1)
					.Where(k => along >= layout.U[k] - 1e-9 && along < layout.U[k + 1] + 1e-9)
					.Cast<int?>()
					.FirstOrDefault();

				if (column is not { } i) throw new CommandException($"{door.Name} would land off its curtain wall.");

				moves.Add((door, $"panel:{i}:{seat.Key.Split(':')[2]}"));
			}

			foreach ((Entity door, string key) in moves)
			{
				if (copy)
				{
					string id = CopyDoor(ctx, door, WallOf(ctx.Model, door)!.Id, key);
					Check(ctx.Model, ctx.Model.Get(id));
					copies.Add(id);
				}
				else
				{
					Entity current = ctx.Model.Get(door.Id)!;
					JsonObject attrs = current.CloneAttrs();
					attrs[CellKey] = key;
					ctx.Replace(current.With(attrs: attrs));
				}
			}

			if (!copy)
			{
				foreach ((Entity door, _) in moves) Check(ctx.Model, ctx.Model.Get(door.Id));
			}

			return copies;
		}
	}
}
