using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Package;
using Zensaren.Platform;

namespace Zensaren.Protocol;

/// <summary>Takes a project written by an earlier edition apart, and rebuilds it
/// on the current model. It talks to that model only through commands.</summary>
public static class LegacyImport
{
	/// <summary>What came out of it, and what did not: every thing it had to leave
	/// out is said here.</summary>
	public sealed record Result(Diff Diff, List<string> Notes);

	/// <summary>One create command, only if this edition still has it; and then what
	/// it handed back, if it handed back anything at all.</summary>
	/// <remarks>A command this edition lacks is stepped over; one that fails is
	/// said, and stepped over.</remarks>
	static JsonNode? Do(Session session, HashSet<string> has, List<string> notes, string command, JsonObject args)
	{
		// A command missing from this edition is skipped without a note, so every caller has to be
		// ready for a null result.
		if (!has.Contains(command)) return null;
		try
		{
			session.Execute(command, args, out var output);
			return output;
		}
		catch (CommandException error)
		{
			// A failed command is recorded as its name and the error message, and the import goes
			// on.
			notes.Add(command + ": " + error.Message);
			return null;
		}
	}

	static string? Id(JsonNode? output) => (string?)output?["id"];
	/// <summary>
	/// An empty string counts as absent, the same as a missing value or one that is not a string.
	/// </summary>
	static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;
	static double? Num(JsonNode? n) => Json.Number(n);

	/// <summary>The only sections an older project wrote — a rectangle and a
	/// circle — drawn the way this edition does it.</summary>
	internal static JsonObject? Section(JsonNode? n)
	{
		if (n is not JsonObject s) return null;
		// A section with no type or kind is read as a rectangle. A circle without a radius falls
		// through to the rectangle check, where it usually yields null.
		if (string.Equals(Str(s["Type"]) ?? Str(s["kind"]) ?? "Rectangle", "Circle", StringComparison.OrdinalIgnoreCase)
			&& Num(s["Radius"]) is double r)
		{
			return new JsonObject
			{
				["kind"] = "circle",
				["width"] = 2 * r,
				["depth"] = 2 * r,
			};
		}
		if (Num(s["XDim"]) is not { } width || Num(s["YDim"]) is not { } depth) return null;
		return new JsonObject
		{
			["kind"] = "rectangle",
			["width"] = width,
			["depth"] = depth,
		};
	}

	/// <summary>A position the way the old project wrote it, with Y running the
	/// other way, flipped onto the plan.</summary>
	internal static JsonArray Plan(JsonArray q) =>
		new(Num(q[0]) ?? 0, -(Num(q[2]) ?? 0));

	public static Result Run(Session session, LegacyProject old)
	{
		// the import starts from an empty project, with the one storey its lowest level takes over
		session.New(storeys: [Spatial.DefaultStorey(session.Product)]);

		var notes = new List<string>(old.Skipped);
		var has = session.Catalog.Commands.Select(c => c.Name).ToHashSet();
		var storeys = new Dictionary<string, string>();

		// an element goes on the storey it named, or else on the first one
		string StoreyOf(JsonObject element) =>
			Str(element["storeyId"]) is { } key && storeys.TryGetValue(key, out var made)
				? made
				: Spatial.Storeys(session.Model).First().Id;

		// 1. the levels, once and for all, lowest first, because each new one is
		//    put above the one before it. The ground storey that every project
		//    opens with is taken over, not duplicated.
		var levels = old.Storeys.OrderBy(s => Num(s["elevation"]) ?? 0).ToList();
		for (var i = 0; i < levels.Count; i++)
		{
			var storey = levels[i];
			var elevation = Num(storey["elevation"]) ?? 0;
			// When the next level's elevation is unreadable the subtraction is null and the height
			// falls back to 3; the top storey also gets 3. With levels at 0 and 2.8, the first
			// gets 2.8.
			var height = i + 1 < levels.Count ? Num(levels[i + 1]["elevation"]) - elevation ?? 3 : 3;
			// A gap of 0.1 or less, which includes two levels at the same elevation, is not taken
			// as a storey height and becomes 3.
			if (height <= 0.1) height = 3;

			string? made;
			// The lowest level takes over the storey the new project already has, so that one is
			// updated rather than created.
			if (i == 0)
			{
				var first = Spatial.Storeys(session.Model).First().Id;
				Do(session, has, notes, "storey.update", new JsonObject
				{ ["id"] = first, ["name"] = Str(storey["name"]) ?? "Ground floor", ["elevation"] = elevation, ["height"] = height });
				made = first;
			}
			else made = Id(Do(session, has, notes, "storey.create",
				new JsonObject { ["name"] = Str(storey["name"]), ["elevation"] = elevation, ["height"] = height }));
			// Only a storey that was actually made or updated gets an entry; an element naming a
			// lost storey falls back to the first storey through StoreyOf.
			if (made is not null && Str(storey["id"]) is { } key) storeys[key] = made;
		}

		// 2. the materials, before anything that needs one of them
		var materialNames = new Dictionary<string, string>();
		foreach (var material in old.Materials)
		{
			var name = Str(material["name"]) ?? "Material";
			if (Str(material["id"]) is { } key) materialNames[key] = name;
			if (Materials.Find(session.Model, name) is not null) continue;
			Do(session, has, notes, "material.create", new JsonObject
			{ ["name"] = name, ["color"] = Str(material["color"]) });
		}

		// 3. the types, each turned into the kind of type this edition draws from
		var walls = new Dictionary<string, string>();    // old id -> new one
		var joinery = new Dictionary<string, string>();
		foreach (var type in old.Types)
		{
			if (Str(type["id"]) is not { } key) continue;
			var by = Str(type["kind"]);
			switch (by)
			{
				case "wall" when type["layers"] is JsonArray layers && layers.Count > 0:
				{
					var thick = layers.Select(l => Num(l?["thickness"]) ?? 0).ToList();
					// The thickest layer is the core; when two layers are equally thick, IndexOf
					// picks the first of them.
					var core = thick.IndexOf(thick.Max());
					var made = Id(Do(session, has, notes, "architecture.createWallType", new JsonObject
					{
						["name"] = Str(type["name"]),
						["layers"] = new JsonArray(layers.Select((l, i) => (JsonNode)new JsonObject
						{
							// A layer's material goes by the name recorded for its old material
							// id, falling back to the layer's own name and then to "Masonry".
							["material"] = materialNames.GetValueOrDefault(Str(l?["materialId"]) ?? "", Str(l?["name"]) ?? "Masonry"),
							["thickness"] = thick[i],
							["core"] = i == core,
						}).ToArray()),
					}));
					if (made is not null) walls[key] = made;
					break;
				}
				case "door" or "window" when type["spec"] is JsonObject spec:
				{
					// an old type keeps its flag under `props`: lifted up to where
					// this edition reads it, but with anything already there
					// holding.
					var entry = (JsonObject)spec.DeepClone();
					if (entry["props"] is JsonObject props)
					{
						// Only an absent key is filled from props; a value the spec already holds,
						// even a null one written out, is left as it is.
						if (entry["isExternal"] is null)
							entry["isExternal"] = props["isExternal"]?.DeepClone() ?? false;
						if (entry["thermalTransmittance"] is null)
							entry["thermalTransmittance"] = props["thermalTransmittance"]?.DeepClone();
					}

					entry["kind"] = by;
					entry["name"] ??= Str(type["name"]) ?? by;
					entry["mark"] ??= Str(type["mark"]) ?? (by == "door" ? "D" : "W");
					if (Id(Do(session, has, notes, "architecture.createJoineryType", new JsonObject { ["spec"] = entry })) is { } made)
						joinery[key] = made;
					else notes.Add($"the {by} type „{Str(type["name"])}” could not be read: the default {by} takes its place");
					break;
				}
			}
		}

		// 4. the walls, the floors, and what stands on them
		var rebuilt = new Dictionary<string, string>(); // old wall id -> new one

		foreach (var wall in old.Of("wall"))
		{
			// an old wall carries its own line, height and type; this edition asks
			// for each of them when it is drawn.
			var args = new JsonObject
			{
				["storeyId"] = StoreyOf(wall),
				["x1"] = Num(wall["start_x"]),
				["y1"] = Num(wall["start_y"]),
				["x2"] = Num(wall["end_x"]),
				["y2"] = Num(wall["end_y"]),
				["height"] = Num(wall["height"]) ?? 3,
				["baseOffset"] = Num(wall["baseOffset"]) ?? 0,
			};
			if (Str(wall["typeId"]) is { } typeKey && walls.TryGetValue(typeKey, out var typeId)) args["typeId"] = typeId;
			else if (Num(wall["thickness"]) is { } thick && thick > 0)
			{
				// a wall that carried no type still carried a thickness: given one
				// single layer of that thickness, under one type made for it.
				var key = $"thick:{thick}";
				if (!walls.TryGetValue(key, out var made))
				{
					made = Id(Do(session, has, notes, "architecture.createWallType", new JsonObject
					{
						["name"] = $"Wall {thick * 1000:0}",
						["layers"] = new JsonArray(new JsonObject
						{
							["material"] = "Masonry",
							["thickness"] = thick,
							["core"] = true,
						}),
					}));
					if (made is not null) walls[key] = made;
				}
				// When the type could not be made, the wall is still drawn, on the default type.
				if (made is not null) args["typeId"] = made;
			}

			// A wall that fails is not recorded in rebuilt, so any door or window hosted on it is
			// left out later with a note.
			if (Id(Do(session, has, notes, "architecture.addWall", args)) is not { } id) continue;
			if (Str(wall["id"]) is { } wallKey) rebuilt[wallKey] = id;

			// a wall the old one turned the other way round is turned, so that
			// its layers lie the same way
			if (wall["flipLayers"] is JsonValue turned && turned.TryGetValue<bool>(out var flipped) && flipped)
				Do(session, has, notes, "architecture.flipWall", new JsonObject { ["id"] = id });
		}

		// Floor types are keyed by their exact thickness, so 0.2 and 0.20000001 make two types.
		var slabTypes = new Dictionary<double, string>();
		foreach (var slab in old.Of("slab"))
		{
			// An outline with fewer than three points cannot bound a floor and is dropped without
			// a note.
			if (slab["outline"] is not JsonArray outline || outline.Count < 3) continue;
			var thickness = Num(slab["thickness"]) ?? 0.2;
			if (!slabTypes.TryGetValue(thickness, out var type))
			{
				if (Id(Do(session, has, notes, "architecture.createSlabType", new JsonObject
				{
					["name"] = $"Floor {thickness * 1000:0}",
					["layers"] = new JsonArray(new JsonObject
					{
						["material"] = "Reinforced concrete", ["thickness"] = thickness, ["core"] = true,
					}),
				})) is { } made)
					slabTypes[thickness] = type = made;
			}
			// If the floor type could not be made, typeId is null and the floor is still asked
			// for.
			Do(session, has, notes, "architecture.addSlab", new JsonObject
			{
				["storeyId"] = StoreyOf(slab),
				["points"] = outline.DeepClone(),
				["offset"] = Num(slab["topOffset"]) ?? 0,
				["typeId"] = type,
			});
		}

		// one column or beam type for each section an old member carried, made
		// once and shared by every member with that section
		var memberTypes = new Dictionary<string, string>();
		string? MemberType(string kind, JsonObject? section)
		{
			if (section is null) return null;
			// The key is the kind plus the serialized section, so a column and a beam with the
			// same section get separate types.
			var key = kind + section.ToJsonString();
			if (memberTypes.TryGetValue(key, out var have)) return have;
			var made = Id(Do(session, has, notes, kind == "column" ? "structure.createColumnType" : "structure.createBeamType",
				new JsonObject { ["section"] = section }));
			if (made is not null) memberTypes[key] = made;
			return made;
		}

		foreach (var column in old.Of("column"))
		{
			var args = new JsonObject
			{
				["storeyId"] = StoreyOf(column),
				["x"] = Num(column["position_x"]),
				["y"] = Num(column["position_y"]),
				["rotation"] = Num(column["rotation"]) ?? 0,
			};
			if (MemberType("column", Section(column["section"])) is { } t) args["typeId"] = t;
			// The height is set by a second command after the column exists, and only when it is
			// positive.
			if (Id(Do(session, has, notes, "structure.addColumn", args)) is { } made && Num(column["height"]) is { } height && height > 0)
				Do(session, has, notes, "element.update", new JsonObject
				{ ["id"] = made, ["attrs"] = new JsonObject { ["height"] = height } });
		}

		foreach (var beam in old.Of("beam"))
		{
			var args = new JsonObject
			{
				["storeyId"] = StoreyOf(beam),
				["x1"] = Num(beam["start_x"]),
				["y1"] = Num(beam["start_y"]),
				["x2"] = Num(beam["end_x"]),
				["y2"] = Num(beam["end_y"]),
			};
			if (MemberType("beam", Section(beam["section"])) is { } t) args["typeId"] = t;
			Do(session, has, notes, "structure.addBeam", args);
		}

		// columns and beams are frames, and a frame is a module the rest of the
		// application is not obliged to carry: said once, if there are any here
		// and there is nothing to put them on.
		if ((old.Of("column").Any() || old.Of("beam").Any()) && !has.Contains("structure.addColumn"))
			notes.Add("columns and beams: this edition has no structure module");

		// the things cut in walls; and the old opening, which stands there too
		// and is nothing any more
		foreach (var kind in new[] { "door", "window" })
		{
			foreach (var item in old.Of(kind))
			{
				// A door or window is placed only when its host wall was rebuilt in step 4, which
				// is why the walls come first.
				if (Str(item["hostId"]) is not { } hostKey || !rebuilt.TryGetValue(hostKey, out var host))
				{
					notes.Add($"a {kind} without its wall was left out");
					continue;
				}
				var args = new JsonObject { ["wallId"] = host, ["along"] = Num(item["along"]) ?? 0 };
				if (Str(item["typeId"]) is { } typeKey && joinery.TryGetValue(typeKey, out var typeId)) args["typeId"] = typeId;
				if (kind == "window" && Num(item["sill"]) is { } sill) args["sill"] = sill;

				var command = kind == "door" ? "architecture.addDoor" : "architecture.addWindow";
				if (Id(Do(session, has, notes, command, args)) is not { } made) continue;
				// a door that opened the other way is the same door turned about
				// its hinge, not a different one; a window kept its glass inside
				// or outside. Both are taken back the same way, by a flip.
				if (item["flipHand"] is JsonValue hand && hand.TryGetValue<bool>(out var handed) && handed)
					Do(session, has, notes, "architecture.flipJoinery", new JsonObject { ["id"] = made, ["axis"] = "x" });
				// The hand and the facing are separate flips about different axes, so either, both
				// or neither may be applied.
				if (item["flipFacing"] is JsonValue facing && facing.TryGetValue<bool>(out var facingSaved) && facingSaved)
					Do(session, has, notes, "architecture.flipJoinery", new JsonObject { ["id"] = made, ["axis"] = "y" });
			}
		}

		if (old.Of("opening").Any())
			notes.Add($"{old.Of("opening").Count()} bare opening(s) (without a door or window) were left out");

		// 5. views and the sheets that show them
		var byName = new Dictionary<string, string?>();
		// Plans find their storey by level name. The first level with a name wins, and a level
		// whose storey was lost maps to null, so its plans are skipped.
		foreach (var level in levels)
			byName.TryAdd(Str(level["name"]) ?? "", storeys.GetValueOrDefault(Str(level["id"]) ?? ""));
		var views = new Dictionary<string, string>();
		var lostSections = 0;
		foreach (var view in old.Views)
		{
			var key = Str(view["id"]) ?? "";
			string? made = null;
			switch (Str(view["kind"]))
			{
				case "plan":
					var storey = byName.GetValueOrDefault(Str(view["level"]?["name"]) ?? "");
					if (storey is null) break;
					// a plan made by itself for a storey is the storey's own plan view
					if (view["auto"] is JsonValue auto && auto.TryGetValue<bool>(out var plain) && plain)
						made = "plan:" + storey;
					else made = Id(Do(session, has, notes, "view.create", new JsonObject
					{ ["kind"] = "plan", ["storeyId"] = storey, ["name"] = Str(view["name"]), ["cutHeight"] = Num(view["cutHeight"]) ?? 1.2 }));
					break;
				case "elevation":
					if (Str(view["direction"]) is not { } direction) break;
					made = Id(Do(session, has, notes, "view.create", new JsonObject
					{ ["kind"] = "elevation", ["direction"] = direction, ["name"] = Str(view["name"]) }));
					break;
				case "section":
					// Each marker point needs at least three coordinates, because Plan reads the
					// first and third of them.
					if (view["marker"]?["a"] is JsonArray ap && view["marker"]?["b"] is JsonArray bp && ap.Count >= 3 && bp.Count >= 3)
					{
					var a = Plan(ap);
					var b = Plan(bp);
					// A flipped plane is carried over by swapping the ends of the section line.
					if (view["plane"]?["flipped"] is JsonValue turned2 && turned2.TryGetValue<bool>(out var flipped) && flipped)
						(a, b) = (b, a);
					made = Id(Do(session, has, notes, "view.create", new JsonObject
					{ ["kind"] = "section", ["start"] = a, ["end"] = b, ["name"] = Str(view["name"]), ["limitEnds"] = false }));
					}
					else lostSections++;
					break;
			}
			// Views without an id all share the empty key, so the last of them wins.
			if (made is not null) views[key] = made;
		}
		if (lostSections > 0)
			notes.Add($"{lostSections} section(s) without their line: draw them again");

		var laid = 0;
		foreach (var sheet in old.Sheets ?? [])
		{
			// The paper size is kept only when it is two characters starting with 'A', such as
			// "A3"; anything else becomes A1.
			var paper = Str(sheet["paper"]) is { Length: 2 } p && p[0] == 'A' ? p : "A1";
			if (Id(Do(session, has, notes, "sheet.create", new JsonObject
			{
				["number"] = Str(sheet["number"]),
				["name"] = Str(sheet["name"]) ?? "Sheet",
				["paper"] = paper,
				["orientation"] = Str(sheet["orientation"]) ?? "landscape",
			})) is not { } made) continue;
			laid++;
			if (sheet["titleBlock"] is JsonObject tb)
				Do(session, has, notes, "sheet.titleBlock", new JsonObject { ["id"] = made, ["fields"] = tb.DeepClone() });
			foreach (var old2 in (sheet["viewports"] as JsonArray)?.OfType<JsonObject>() ?? [])
			{
				if (!views.TryGetValue(Str(old2["viewId"]) ?? "", out var view))
				{
					notes.Add($"A view on sheet {Str(sheet["number"])} was left out");
					continue;
				}
				// a scale is kept, except on a storey's own plan view
				if (Num(old2["scale"]) is { } scale && scale > 0 && !view.StartsWith("plan:", StringComparison.Ordinal))
					Do(session, has, notes, "element.update", new JsonObject
					{ ["id"] = view, ["attrs"] = new JsonObject { ["scale"] = scale } });
				var placed = Do(session, has, notes, "sheet.addViewport", new JsonObject
				{
					["id"] = made, ["viewId"] = view,
					["x"] = Num(old2["x"]) ?? 200, ["y"] = Num(old2["y"]) ?? 150,
				});
				// The viewport is resized only when it was placed and the old one had a positive
				// width; the height and center go through as they are, and may be null.
				if (placed?["viewportId"] is JsonValue vport && Num(old2["width"]) is { } vw && vw > 0)
					Do(session, has, notes, "sheet.updateViewport", new JsonObject
					{
						["id"] = made, ["viewportId"] = (string?)vport,
						["width"] = Num(old2["width"]), ["height"] = Num(old2["height"]),
						["center"] = old2["center"] is JsonObject c
							? new JsonArray(Num(c["x"]) ?? 0, Num(c["y"]) ?? 0) : null,
					});
			}
		}
		if (laid > 0) notes.Add($"{laid} sheet(s) brought over");

		// The result is a diff made by reloading the whole model as it stands at the end.
		return new Result(session.Load(session.Model.Entities.ToList(), session.Model.Relations.ToList(), session.Path), notes);
	}
}
