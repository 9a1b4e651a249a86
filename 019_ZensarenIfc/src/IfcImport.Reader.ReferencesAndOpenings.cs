/*
 * Turns IFC elements read from a STEP file into reference entities in the model edit, along with
 * their openings and the project's map location. Reference takes an element's prepared data,
 * either cached in prepared or made on the spot, and applies the 2D options and the LeftOutBy
 * filter. It then picks one of three bodies: an instance of a content-deduplicated body, an
 * instance of a body shared per key, or parts stored inline. Referenced writes the attributes,
 * carried records and counters, and queues containment and type relations in relations to run
 * later. OwnBody and Openings build welded mesh parts, and OwnBody cuts openings from shells with
 * boolean differences. Georeference copies the file's map tie or latitude and longitude onto the
 * project.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Geometry;
using Zensaren.Platform;
using BodyPart = (string Name, string Material, System.Collections.Generic.IReadOnlyList<Zensaren.Geometry.Vec3> Vertices, System.Collections.Generic.IReadOnlyList<(int, int, int)> Triangles);

namespace Zensaren.Ifc;

public static partial class IfcImport
{
	private sealed partial class Reader
	{
		/// <summary>The openings that void <paramref name="e"/>, each with its own body and the elements that fill it.</summary>
		private JsonArray? Openings(StepEntity e, ISolidBooleans booleans)
		{
			// Stays null until the first opening with a usable body is found, so an element with
			// no such opening gets null, not an empty array.
			JsonArray? openings = null;
			foreach (StepEntity voids in Rels.VoidsOf[e.Id])
			{
				StepEntity? opening = stepFile.Get(voids[5]);
				if (opening is not { Type: "IFCOPENINGELEMENT" or "IFCOPENINGSTANDARDCASE" or "IFCVOIDINGFEATURE" }) continue;
				string? guid = Str(opening[0]);
				// Openings without a 22-character GlobalId are skipped.
				if (guid is not { Length: 22 }) continue;
				var body = new List<BodyPart>();
				foreach (MeshBuilder mesh in model.OpeningBody(opening.Id, booleans))
				{
					MeshBuilder welded = mesh.Welded();
					if (welded.Triangles.Count > 0) body.Add(("Opening", "#c9ced6", welded.Vertices, welded.Triangles));
				}
				// An opening whose body welds down to no triangles is left out, along with its
				// fills.
				if (body.Count == 0) continue;
				var fills = new JsonArray();
				foreach (StepEntity fill in Rels.FillsOf[opening.Id])
				{
					StepEntity? filler = stepFile.Get(fill[5]);
					if (filler == null) continue;
					string? fillerId = Str(filler[0]);
					// Only fillers with a 22-character id are listed, and each keeps the id of its
					// fills relation as "rel".
					if (fillerId is { Length: 22 }) fills.Add(new JsonObject { ["id"] = fillerId, ["rel"] = Str(fill[0]) });
				}
				openings ??= new JsonArray();
				openings.Add(new JsonObject
				{
					["id"] = guid,
					["name"] = Str(opening[2]),
					["class"] = opening.Type == "IFCVOIDINGFEATURE" ? "IfcVoidingFeature" : "IfcOpeningElement",
					["objectType"] = Str(opening[4]),
					["predefined"] = opening.Args.Count > 8 ? Enum(opening[8]) : null,
					["rel"] = Str(voids[0]),
					["body"] = Colours(body),
					["fills"] = fills,
				});
			}
			return openings;
		}

		/// <summary>
		/// Read once and cached: the first IFCPROJECT's first argument, or "ifc" when there is
		/// none. SharedBody uses it to derive stable ids.
		/// </summary>
		private string Seed => seed ??= Str(stepFile.OfType("IFCPROJECT").FirstOrDefault()?[0]) ?? "ifc";

		private void Reference(IEdit edit, StepEntity e, ISolidBooleans booleans)
		{
			string gid = Str(e[0]);
			if (unreadable.ContainsKey(e.Id)) return;
			// A prepared result is removed from the cache as it is taken, so each is used once;
			// otherwise Prepare runs inside Guarded, and null means there is nothing to write.
			Prepared? ready = prepared.TryRemove(e.Id, out var taken) ? taken : Guarded(e, () => Prepare(e, booleans));
			if (ready == null) return;
			bool hasBody = ready.Body.Parts.Count > 0;
			// A bodiless assembly stops here only when Assembly returns true; otherwise it goes on
			// as an ordinary element.
			if (!hasBody && e.Type == "IFCELEMENTASSEMBLY" && Assembly(edit, e, gid)) return;
			if (ready.Plan2d.Count > 0 || ready.Sections2d + ready.Elevations2d > 0)
			{
				// 2D-only content is counted in left2d and skipped unless Only2d is set.
				if (!hasBody && !options.Only2d)
				{
					left2d++;
					return;
				}
				if (hasBody && !options.Plan2d)
				{
					// With a body but the Plan2d option off, the 2D content is stripped from a
					// copy of the record and counted in without2d.
					ready = ready with { Plan2d = new List<Plan2dItem>(), Sections2d = 0, Elevations2d = 0 };
					without2d++;
				}
			}
			string? leftOut = LeftOutBy(ready, ready.Plan2d.Count > 0);
			if (leftOut != null)
			{
				Drop(leftOut);
				return;
			}
			List<Plan2dItem> plan = ready.Plan2d;
			// The shared path needs both a shared key and a body.
			if (ready.Shared is { } shared && hasBody)
			{
				(string key, Affine3 placement) = shared;
				if (options.Dedupe && ContentBody(edit, e, ready.Body, false) is { } sharedContent)
				{
					(string contentId, Vec3 contentLo) = sharedContent;
					Affine3 at = placement;
					// The instance origin is moved by the offset between the element body's low
					// corner and the content's low corner, passed through the placement. For
					// example, Lo (5,1,0) against content Lo (3,1,0) gives
					// placement.Apply((2,0,0)).
					at = at with { O = placement.Apply(ready.Body.Lo - contentLo) };
					Referenced(edit, e, gid, WithOpenings(Instance(contentId, at), ready), ready);
					instancesByContent++;
					return;
				}
				// Otherwise the body is written once for the key and every element with that key
				// instances it.
				string? sharedId = SharedBody(edit, key, e, ready.Body.Parts);
				if (sharedId != null)
				{
					Referenced(edit, e, gid, Instance(sharedId, placement), ready);
					return;
				}
			}
			if (!hasBody && plan.Count == 0)
			{
				string cls = ClassName(e.Type);
				// With neither body nor plan nothing is written; the element is only counted per
				// class.
				bodiless[cls] = bodiless.GetValueOrDefault(cls) + 1;
				return;
			}
			if (hasBody && options.Dedupe)
			{
				string? hash = ready.Body.Hash;
				// Content deduplication is tried only for hashes used more than once. With an
				// identity placement the origin is simply the offset, e.g. Lo (4,2,0) and bodyLo
				// (1,2,0) give (3,0,0).
				if (hash != null && hashUses.GetValueOrDefault(hash) > 1 && ContentBody(edit, e, ready.Body, true) is { } content)
				{
					(string bodyId, Vec3 bodyLo) = content;
					Affine3 at = Affine3.Identity;
					at = at with { O = ready.Body.Lo - bodyLo };
					Referenced(edit, e, gid, WithOpenings(Instance(bodyId, at), ready), ready);
					instancesByContent++;
					return;
				}
			}
			// Fallback: the parts are stored inline in the element's own attributes.
			Referenced(edit, e, gid, WithOpenings(new JsonObject { ["body"] = Stored(edit, ready.Body.Parts) }, ready), ready);
		}

		private static JsonObject WithOpenings(JsonObject attrs, Prepared p)
		{
			KeptOpenings? kept = p.Openings;
			if (kept == null) return attrs;
			// bodyUncut is written only when a cut was made.
			if (kept.Uncut != null) attrs["bodyUncut"] = Colours(kept.Uncut);
			attrs["ifcOpenings"] = kept.Openings;
			return attrs;
		}

		private List<BodyPart> OwnBody(StepEntity e, ISolidBooleans booleans) => OwnBody(e, booleans, out _);

		/// <summary>The element's own body, with its openings cut away where booleans are at hand; <paramref name="uncut"/> is the body before the cut, when one was made.</summary>
		private List<BodyPart> OwnBody(StepEntity e, ISolidBooleans booleans, out List<BodyPart>? uncut)
		{
			uncut = null;
			var whole = new List<BodyPart>();
			bool cut = false;
			var (shells, openings) = model.Shape(e.Id, booleans);
			List<Solid>? cutters = null;
			// Cutters are built only when there are openings and a boolean engine; meshes that
			// give no solid are dropped by OfType.
			if (openings.Count > 0 && booleans != null)
				cutters = openings.Select(opening =>
				{
					MeshBuilder welded = opening.Welded();
					return SolidFromMesh.Build(welded.Vertices, welded.Triangles, null, 1e-06, 1e-07);
				}).OfType<Solid>().ToList();
			var parts = new List<BodyPart>();
			foreach (var (mesh, colour) in shells)
			{
				MeshBuilder welded = mesh.Welded();
				// whole keeps every welded shell before cutting, so it can be returned as the
				// uncut body.
				if (welded.Triangles.Count > 0) whole.Add(("Body", colour ?? "#c9ced6", welded.Vertices, welded.Triangles));
				if (cutters != null && cutters.Count > 0)
				{
					// When the solid can't be built, the difference returns null, or it throws
					// InvalidOperationException, the shell stays uncut.
					try
					{
						Solid? solid = SolidFromMesh.Build(welded.Vertices, welded.Triangles, null, 1e-06, 1e-07);
						if (solid != null)
						{
							Solid? rest = booleans.Difference(solid, cutters, null);
							if (rest != null)
							{
								welded = MeshBuilder.FromSolid(rest);
								cut = true;
							}
						}
					}
					catch (InvalidOperationException)
					{
					}
				}
				if (welded.Triangles.Count > 0) parts.Add(("Body", colour ?? "#c9ced6", welded.Vertices, welded.Triangles));
			}
			// If any shell was cut, uncut holds all shells as they were before cutting.
			if (cut) uncut = whole;
			return parts;
		}

		/// <summary>The direction the element's material layers are stacked in, from its layer set usage.</summary>
		private Vec3? LayerAxis(StepEntity e)
		{
			if (!carryIndex.Value.MaterialOf.TryGetValue(e.Id, out var material)) return null;
			StepEntity? layers = stepFile.Entities.GetValueOrDefault(material.Item2);
			if (layers == null) return null;
			// A layer set usage gives its direction from argument 1. A bare layer set is taken as
			// AXIS2 for walls and curtain walls and AXIS3 otherwise; other material kinds give no
			// axis.
			string? direction = layers.Type switch
			{
				"IFCMATERIALLAYERSETUSAGE" => Enum(layers[1]),
				"IFCMATERIALLAYERSET" => e.Type is "IFCWALL" or "IFCWALLSTANDARDCASE" or "IFCCURTAINWALL" ? "AXIS2" : "AXIS3",
				_ => null,
			};
			if (direction == null) return null;
			if (direction == "AXIS2")
			{
				IReadOnlyList<Vec3>? axis = model.AxisCurve(e.Id);
				if (axis != null && axis.Count >= 2)
				{
					Vec3 run = axis[axis.Count - 1] - axis[0];
					// For AXIS2 with an axis curve, the horizontal run from first to last point is
					// turned 90° in plan. A run of (3,4,z) gives (-0.8,0.6,0). Runs with a
					// horizontal length of 1e-06 or less fall back to the placement.
					if (Math.Sqrt(run.X * run.X + run.Y * run.Y) > 1e-06) return new Vec3(-run.Y, run.X, 0d).Normalized();
				}
			}
			Affine3 placement = model.Placement(e[5]);
			// AXIS1 maps to the placement's X and AXIS2 to its Y; any other value maps to Z.
			return direction switch
			{
				"AXIS1" => placement.X,
				"AXIS2" => placement.Y,
				_ => placement.Z,
			};
		}

		private void Referenced(IEdit edit, StepEntity e, string gid, JsonObject attrs, Prepared p)
		{
			string ifcClass = ClassName(e.Type);
			// Intent data is applied only outside ReferenceOnly, and only when it has a non-empty
			// owner; the resolved intent class can then replace the IFC class.
			if (!options.ReferenceOnly)
			{
				Intent? intent = IntentOf(e.Id, null);
				if (intent != null)
				{
					string? owner = (string?)intent.Attrs["owner"];
					if (!string.IsNullOrEmpty(owner))
					{
						attrs["owner"] = owner;
						if (intent.Attrs["externalAttrs"] is JsonObject external) attrs["externalAttrs"] = external.DeepClone();
						string? resolved = IfcElementClasses.Resolve(intent.Class);
						if (resolved != null) ifcClass = resolved;
					}
				}
			}
			if (LayerAxis(e) is { } axis && axis.Length > 1e-09)
				attrs["layerAxis"] = new JsonArray(Math.Round(axis.X, 9), Math.Round(axis.Y, 9), Math.Round(axis.Z, 9));
			if (e.Type == "IFCBUILDINGELEMENTPART" && partParents.TryGetValue(e.Id, out int parentId))
			{
				StepEntity? parent = stepFile.Entities.GetValueOrDefault(parentId);
				if (parent != null) attrs["partOf"] = ClassName(parent.Type);
			}
			attrs["reference"] = true;
			attrs["ifcClass"] = ifcClass;
			attrs["objectType"] = Str(e[4]);
			// typeOf may be null, in which case no file type name is written.
			StepEntity? type = typeOf?.GetValueOrDefault(e.Id);
			if (type != null)
			{
				string? typeName = Str(type[2]);
				if (!string.IsNullOrEmpty(typeName)) attrs["fileTypeName"] = typeName;
			}
			attrs["properties"] = p.Properties;
			// The quantity filter matches the property filter: no filter when SkipSets is null.
			var quantities = model.QuantitiesSi(e.Id, options.SkipSets == null ? null : (string name) => options.Keeps(name));
			if (quantities != null && quantities.Count > 0) attrs["fileQuantities"] = ReferenceQuantities.Write(quantities);
			attrs["shape"] = p.Shape;
			if (p.Plan2d.Count > 0)
			{
				attrs["plan2d"] = Zensaren.Platform.Plan2d.Write(p.Plan2d, p.Sections2d, p.Elevations2d);
				with2d++;
			}
			attrs["ifc"] = p.Carried.Item1;
			foreach (IfcCarry.Shared record in p.Carried.Item2)
			{
				// recordsPut makes each carried record be written only once across all elements.
				if (recordsPut.Add(record.Id))
					Put(edit, record.Id, "ZensarenIfcRecord", IfcCarry.RecordName(record.Attrs) ?? "IFC record", record.Attrs, null, false);
			}
			// With no name, the class name without its first three characters is used.
			Put(edit, gid, ifcClass, Str(e[2]) ?? ifcClass.Substring(3), attrs, null, false);
			references++;
			referencesByClass[ifcClass] = referencesByClass.GetValueOrDefault(ifcClass) + 1;
			string storey = StoreyFor(e.Id);
			// Relations are queued as closures and run later; gid and storey are captured now.
			relations.Add(x => Contain(x, gid, storey));
			// Type relations are queued only for sketched elements whose type has an id in
			// typeIds.
			if (sketched.Contains(e.Id))
			{
				foreach (StepEntity rel in Rels.TypeOf[e.Id])
				{
					if (typeIds.TryGetValue(Ref(rel[5]), out string? typeId))
						relations.Add(x => Relate(x, null, "IfcRelDefinesByType", typeId, gid, null));
				}
			}
		}

		/// <summary>The one body that every element sharing <paramref name="key"/> instances, written the first time it is asked for.</summary>
		private string? SharedBody(IEdit edit, string key, StepEntity first, List<BodyPart> parts)
		{
			// A null id is cached too, so later elements with the same key also get null.
			if (sharedBodies.TryGetValue(key, out string? known)) return known;
			string? id = null;
			if (parts.Count > 0)
			{
				// The id is derived from the seed and key, so it repeats for the same project and
				// key.
				id = Step.Guid(Seed, "shared-body\n" + key);
				Put(edit, id, "ZensarenSharedBody", (Str(first[2]) ?? ClassName(first.Type).Substring(3)) + " (shared)",
					new JsonObject { ["body"] = Stored(edit, parts), ["source"] = key }, null, false);
			}
			return sharedBodies[key] = id!;
		}

		private JsonObject PropertiesJson(int product)
		{
			var json = new JsonObject();
			foreach (var (set, values) in model.Properties(product, options.SkipSets == null ? null : (string name) => options.Keeps(name), options.Numbers))
			{
				var props = new JsonObject();
				foreach (var (key, value) in values) props[key] = value;
				// A set name that appears twice overwrites the earlier set.
				json[set] = props;
			}
			return json;
		}

		/// <summary>Ties the project to the map as the file is tied, or places it at the file's latitude and longitude, unless the project already has a tie of its own.</summary>
		private void Georeference(IEdit edit)
		{
			// At most three decimals, in the invariant culture.
			static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

			if (options.ReferenceOnly || locationFromIntent) return;
			FileTie? tie = TieOf(stepFile);
			// RefHeight runs, and latitude and longitude are looked up, only when the file has no
			// map tie.
			if (tie == null) RefHeight(edit);
			(double, double)? place = tie != null ? null : PlaceOf(stepFile);
			if (tie == null && !place.HasValue) return;
			MapTie? current = GeoRef.Tie(edit.Model);
			// An existing project tie wins. A note is added only when eastings or northings differ
			// by more than 0.001.
			if (current != null)
			{
				if (tie != null && (Math.Abs(current.Eastings - tie.Eastings) > 0.001 || Math.Abs(current.Northings - tie.Northings) > 0.001))
					notes.Add($"The file is tied to the map at E {F(tie.Eastings)} N {F(tie.Northings)}, the project at E {F(current.Eastings)} N {F(current.Northings)}: the project keeps its own (Manage → Location).");
				return;
			}
			Entity? project = Spatial.Project(edit.Model);
			if (project == null)
			{
				Spatial.EnsureBuilding(edit);
				project = Spatial.Project(edit.Model);
			}
			JsonObject attrs = project!.CloneAttrs();
			JsonObject location = (attrs["location"] as JsonObject)?.DeepClone() as JsonObject ?? new JsonObject();
			JsonObject origin = location["base"] as JsonObject ?? new JsonObject();
			if (tie != null)
			{
				// The survey point sits at local 0,0 and carries the file's eastings, northings
				// and height.
				location["survey"] = new JsonObject { ["x"] = 0, ["y"] = 0, ["easting"] = tie.Eastings, ["northing"] = tie.Northings, ["elevation"] = tie.Height };
				// North angle and elevation are filled only when missing or zero.
				if (Math.Abs(Zensaren.Model.Json.Number(origin["northAngle"]).GetValueOrDefault()) < 1e-12) origin["northAngle"] = Math.Round(tie.NorthAngle, 9);
				if (Math.Abs(Zensaren.Model.Json.Number(origin["elevation"]).GetValueOrDefault()) < 1e-12) origin["elevation"] = tie.Height;
				Crs? crs = GeoRef.Get(tie.Crs);
				// A known coordinate system is set only when the location has none yet.
				if (crs != null && string.IsNullOrEmpty((string?)location["crs"])) location["crs"] = crs.Id;
				if (crs == null && !string.IsNullOrEmpty(tie.Crs))
					notes.Add("The file's coordinate system " + tie.Crs + " is not one Zensaren knows: the survey point keeps its eastings and northings, with no system (Manage → Location).");
				// The scale is not applied; a note is added when it isn't 1.
				if (Math.Abs(tie.Scale - 1d) > 1e-09)
					notes.Add("The file's map conversion has a scale of " + tie.Scale.ToString("0.######", CultureInfo.InvariantCulture) + ": Zensaren keeps the model at its own size (scale 1).");
				notes.Add($"The project is tied to the map as the file is: E {F(tie.Eastings)} N {F(tie.Northings)}{(crs != null ? " in " + crs.Id : "")}.");
			}
			else
			{
				if (place is not { } latLong) return;
				// Latitude and longitude are not overwritten when the base already has either one.
				if (origin["latitude"] != null || origin["longitude"] != null) return;
				origin["latitude"] = latLong.Item1;
				origin["longitude"] = latLong.Item2;
			}
			location["base"] = origin;
			attrs["location"] = location;
			// The project is replaced with the updated attributes.
			edit.Replace(project.With(null, attrs, null));
		}
	}
}
