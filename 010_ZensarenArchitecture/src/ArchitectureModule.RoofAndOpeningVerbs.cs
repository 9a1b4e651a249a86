/*
 * Handles the roof, roof-opening, roof-style, roof-type and wall-opening commands, each taking a
 * context and a JSON argument object and returning a JSON result or null. Roof edits share one
 * sequence: RoofDraft builds a candidate, CheckRoof and CheckRoofOpenings validate it,
 * RoofCoverings.Ensure brings the coverings in line, and ctx.Replace stores it. Roof openings are
 * a JSON array in the roof's "openings" attribute; handlers clone it, change the copy and write
 * the result back. Doors, windows and bare openings go to AddFill, Openings and BareOpenings, and
 * the sill reference comes from the argument or the project default.
 */
using Zensaren.Architecture.Roofs;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using System.Text.Json.Nodes;
using static Zensaren.Platform.ZaltanorLocale;

namespace Zensaren.Architecture;

/// <summary>The first building knowledge that settles on Zensaren: spaces, walls and roofs.</summary>
public sealed partial class ArchitectureModule : IZensarenModule, IViewAnnotations
{
	private sealed partial class Verbs
	{
		#region Zaltanor.Roof

		internal JsonNode AddRoof(ICommandContext ctx, JsonObject a)
		{
			// Without a storeyId the roof goes into the first storey of the model, and the command
			// fails if there is none.
			var storey = (string?)a["storeyId"]
				?? Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id
				?? throw new CommandException("The project has no storey.");
			var (polyline, arcs) = Slabs.OutlineArg(a["arcs"], Points(a), null, "A roof");
			var style = Roofs.ProjectRoofStyles.Of(ctx.Model, (string?)a["style"]);
			// A matching project style starts from the first catalog style and is applied on top
			// at the next step. A name that matches no project style must be a catalog style, or
			// the command fails. With no name, the Thai locale gets th_hip_tile and any other
			// locale gets the first catalog style.
			var shape = style == null
				? (string?)a["style"] is { } name
					? RoofCatalog.StyleOf(name) ?? throw new CommandException("There is no roof style „" + name + "”.")
					: Thai ? RoofCatalog.StyleOf("th_hip_tile") : RoofCatalog.Styles[0]
				: RoofCatalog.Styles[0];
			var attrs = Roofs.Roof.Attrs(shape, polyline);
			ArcOutline.Write(attrs, arcs);
			// Apply runs last, on attrs that already hold the outline and the arcs.
			if (style != null) Roofs.ProjectRoofStyles.Apply(attrs, style, polyline);
			var roof = new Entity(ctx.NewId(), "IfcRoof",
				$"{(Thai ? "หลังคา" : "Roof")} {Numbering.Next(ctx.Model.OfClass("IfcRoof"))}", attrs, "NOTDEFINED");
			// Settle can return a new entity, so roof is reassigned before it is checked and
			// added.
			roof = Roofs.RoofCoverings.Settle(ctx, null, roof);
			CheckRoof(ctx.Model, roof);
			ctx.Add(roof);
			Spatial.Contain(ctx, storey, roof.Id);
			// A type is only assigned for a non-empty typeId, and every roof revision the
			// assignment produces passes through CheckedRoof.
			if ((string?)a["typeId"] is { Length: > 0 } typeId)
				Roofs.RoofTypes.Assign(ctx, roof, Spatial.Require(ctx.Model, typeId, "IfcRoofType"),
					next => CheckedRoof(ctx, next));
			return new JsonObject { ["id"] = roof.Id };
		}

		internal JsonNode AddRoofOpening(ICommandContext ctx, JsonObject a)
		{
			var point = P(a, "x", "y");
			// Without a roofId, the first roof whose top shape has a slope under the point is
			// taken.
			var roof = (string?)a["roofId"] is { } id
				? Spatial.Require(ctx.Model, id, "IfcRoof")
				: ctx.Model.OfClass("IfcRoof").FirstOrDefault(x =>
					  Roofs.RoofTop.ShapeOf(x, ctx.Model) is { } shape && Roofs.RoofOpenings.HostAt(shape, point) != null)
				  ?? throw new CommandException("Click on a slope of a roof.");
			// Any kind other than "dormer" is treated as a window.
			var kind = (string?)a["kind"] == "dormer" ? "dormer" : "window";
			var opening = new JsonObject { ["id"] = ctx.NewId(), ["kind"] = kind, ["x"] = point.X, ["y"] = point.Y };
			// Only numeric values are copied, so missing or non-numeric keys stay unset on the new
			// entry.
			foreach (var key in new[] { "width", "length", "wallHeight", "pitch", "overhang", "thickness" })
				if (Json.Number(a[key]) is { } value) opening[key] = value;
			if ((string?)a["dormerShape"] is "shed" or "gable") opening["dormerShape"] = (string?)a["dormerShape"];
			// The default name counts openings of the same kind: with two dormers already on the
			// roof, a new one is named "Dormer 3".
			var number = Roofs.RoofOpenings.Of(roof).Count(x => x.Kind == kind) + 1;
			var name = ((string?)a["name"])?.Trim();
			opening["name"] = name is { Length: > 0 } ? name : kind == "window" ? $"Roof window {number}" : $"Dormer {number}";
			// Existing nodes are deep-cloned because a JsonNode can have only one parent, and
			// putting the stored nodes in a new array would throw.
			var existing = (roof.Attrs["openings"] as JsonArray)?.Select(x => x!.DeepClone()) ?? Array.Empty<JsonNode>();
			WriteRoofOpenings(ctx, roof, [.. existing, opening], (string)opening["id"]!);
			return new JsonObject { ["roofId"] = roof.Id, ["id"] = (string)opening["id"]! };
		}

		internal JsonNode EditRoofOpening(ICommandContext ctx, JsonObject a)
		{
			var roof = Spatial.Require(ctx.Model, (string?)a["roofId"], "IfcRoof");
			// Edits are made on cloned objects, so the roof's stored attributes are untouched
			// until WriteRoofOpenings runs.
			var openings = (roof.Attrs["openings"] as JsonArray)?.Select(x => (JsonObject)x!.DeepClone()).ToList() ?? new List<JsonObject>();
			var opening = openings.FirstOrDefault(x => (string?)x["id"] == (string?)a["id"]) ?? throw new CommandException("The roof has no such opening.");
			foreach (var key in new[] {"x", "y", "width", "length", "wallHeight", "pitch", "overhang", "thickness" })
				if (Json.Number(a[key]) is { } value) opening[key] = value;
			if ((string?)a["dormerShape"] is "shed" or "gable") opening["dormerShape"] = (string?)a["dormerShape"];
			if ((string?)a["name"] is { } name && name.Trim() is { Length: > 0 } trimmed) opening["name"] = trimmed;
			// The size rule is checked after the merge, so it judges stored and new values
			// together. A missing width or length gives null, which compares false and passes.
			if (Json.Number(opening["width"]) < 0.2 || Json.Number(opening["length"]) < 0.2)
				throw new CommandException("A roof window or a dormer is at least 200 mm wide and long.");
			WriteRoofOpenings(ctx, roof, [.. openings], (string)opening["id"]!);
			return null;
		}

		internal JsonNode DeleteRoofOpening(ICommandContext ctx, JsonObject a)
		{
			var roof = Spatial.Require(ctx.Model, (string?)a["roofId"], "IfcRoof");
			// An id that matches nothing leaves the list as it was, but the roof is still
			// replaced.
			var openings = (roof.Attrs["openings"] as JsonArray)?.Select(x => x!.DeepClone()).Where(x => (string?)x["id"] != (string?)a["id"]).ToList() ?? new List<JsonNode>();
			var attrs = roof.CloneAttrs();
			// An empty list removes the key rather than storing an empty array.
			if (openings.Count > 0) attrs["openings"] = new JsonArray([.. openings]);
			else attrs.Remove("openings");
			ctx.Replace(roof.With(attrs: attrs));
			return null;
		}

		internal JsonNode SetRoofStyle(ICommandContext ctx, JsonObject a)
		{
			var roof = Spatial.Require(ctx.Model, (string?)a["id"], "IfcRoof");
			// The style must exist either in the catalog or among the project's saved styles.
			if (RoofCatalog.StyleOf((string?)a["style"]) == null
			    && Roofs.ProjectRoofStyles.Of(ctx.Model, (string?)a["style"]) == null)
				throw new CommandException("There is no such roof style.");
			// The draft changes only the style and keeps everything else from the roof.
			var draft = RoofDraft(ctx.Model, roof, new JsonObject { ["style"] = (string?)a["style"] });
			CheckRoof(ctx.Model, draft);
			CheckRoofOpenings(ctx.Model, draft);
			Roofs.RoofCoverings.Ensure(ctx, draft);
			ctx.Replace(draft);
			return null;
		}

		internal JsonNode EditRoof(ICommandContext ctx, JsonObject a)
		{
			var roof = Spatial.Require(ctx.Model, (string?)a["id"], "IfcRoof");
			var draft = RoofDraft(ctx.Model, roof, a);
			CheckRoof(ctx.Model, draft);
			CheckRoofOpenings(ctx.Model, draft);
			Roofs.RoofCoverings.Ensure(ctx, draft);
			ctx.Replace(draft);
			// Downpipes are only revisited when the outline came in through "points" or "x1".
			// RoofEdges.Match pairs the old contour with the new one, and points are mapped
			// unchanged.
			if (a["points"] != null || a["x1"] != null)
				Roofs.RoofEdges.Downpipes(ctx, roof, draft,
					Roofs.RoofEdges.Match(Roofs.Roof.Contour(roof), Roofs.Roof.Contour(draft)), p => p, null);
			return null;
		}

		internal JsonNode UnfoldRoof(ICommandContext ctx, JsonObject a) =>
			new JsonObject { ["id"] = Roofs.RoofUnfold.View(ctx, Spatial.Require(ctx.Model, (string?)a["id"], "IfcRoof")).Id };

		internal JsonNode ExplodeRoof(ICommandContext ctx, JsonObject a)
		{
			var roof = Spatial.Require(ctx.Model, (string?)a["id"], "IfcRoof");
			var ids = Roofs.Roof.Explode(ctx, roof);
			return new JsonObject { ["ids"] = new JsonArray([.. ids.Select(id => (JsonNode)id)]) };
		}

		internal JsonNode SaveRoofStyle(ICommandContext ctx, JsonObject a)
		{
			var roof = Spatial.Require(ctx.Model, (string?)a["id"], "IfcRoof");
			var original = RoofDraft(ctx.Model, roof, a);
			// Every roof revision the save produces is checked and then settled against the entity
			// currently stored under its id.
			var styleId = Roofs.ProjectRoofStyles.Save(ctx, original, (string?)a["name"] ?? "", (string?)a["styleId"],
				next =>
				{
					CheckRoof(ctx.Model, next);
					CheckRoofOpenings(ctx.Model, next);
					return Roofs.RoofCoverings.Settle(ctx, ctx.Model.Get(next.Id), next);
				});
			return new JsonObject { ["styleId"] = styleId };
		}

		internal JsonNode RenameRoofStyle(ICommandContext ctx, JsonObject a)
		{
			// Missing values become empty strings, and ProjectRoofStyles decides how to treat
			// them.
			Roofs.ProjectRoofStyles.Rename(ctx, (string?)a["styleId"] ?? "", (string?)a["name"] ?? "");
			return null;
		}

		internal JsonNode DeleteRoofStyle(ICommandContext ctx, JsonObject a)
		{
			Roofs.ProjectRoofStyles.Delete(ctx, (string?)a["styleId"] ?? "");
			return null;
		}

		internal JsonNode CreateRoofType(ICommandContext ctx, JsonObject a)
		{
			var values = Params.ParseList(a["params"], "IfcRoofType");
			// With no roofId, the type is created without a roof to take its shape from.
			var shape = (string?)a["roofId"] is { Length: > 0 } id ? Spatial.Require(ctx.Model, id, "IfcRoof") : null;
			return new JsonObject {
				["id"] = Roofs.RoofTypes.Create(
					ctx, (string?)a["name"], shape, values, next => CheckedRoof(ctx, next)).Id
			};
		}

		internal JsonNode UpdateRoofType(ICommandContext ctx, JsonObject a)
		{
			var type = Spatial.Require(ctx.Model, (string?)a["id"], "IfcRoofType");
			var shape = (string?)a["roofId"] is { Length: > 0 } id ? Spatial.Require(ctx.Model, id, "IfcRoof") : null;
			Roofs.RoofTypes.Update(ctx, type, (string?)a["name"], shape, next => CheckedRoof(ctx, next));
			return null;
		}

		internal JsonNode AssignRoofType(ICommandContext ctx, JsonObject a)
		{
			// An empty or missing typeId passes null, which Assign receives for every listed roof.
			var type = (string?)a["typeId"] is { Length: > 0 } id ? Spatial.Require(ctx.Model, id, "IfcRoofType") : null;
			foreach (var roofId in Ids(a))
				Roofs.RoofTypes.Assign(ctx, Spatial.Require(ctx.Model, roofId, "IfcRoof"), type,
					next => CheckedRoof(ctx, next));
			return null;
		}

		internal JsonNode PreviewRoof(IQueryContext q, JsonObject a)
		{
			var roof = Spatial.Require(q.Model, (string?)a["id"], "IfcRoof");
			// An invalid draft is reported as a problem together with the roof's current
			// attributes, so the query returns instead of throwing.
			try { return Roofs.RoofPreview.Of(RoofDraft(q.Model, roof, a), q.Model); }
			catch (CommandException ex) { return new JsonObject { ["problem"] = ex.Message, ["attrs"] = roof.Attrs.DeepClone() }; }
		}

		#endregion

		#region Zaltanor.Openings

		internal JsonNode AddDoor(ICommandContext ctx, JsonObject a) =>
			AddFill(ctx, a, "door");

		internal JsonNode AddWindow(ICommandContext ctx, JsonObject a) =>
			AddFill(ctx, a, "window");

		internal JsonNode AddOpening(ICommandContext ctx, JsonObject a)
		{
			var wall = Spatial.Require(ctx.Model, (string?)a["wallId"], "IfcWall");
			// A profile array makes an outlined opening, which is only allowed in a straight wall.
			if (a["profile"] is JsonArray profile)
			{
				var curve = PathCurve.Of(wall);
				if (curve.IsArc)
					throw new CommandException("An opening of its own outline goes in a straight wall.");
				var points = Args.StoredPoints(profile);
				return new JsonObject { ["id"] = Openings.AddOutlined(ctx, wall, points, ArcOutline.RisesArg(a["arcs"], points.Count)).Id };
			}
			// An explicit along wins; otherwise the x and y point, defaulting to 0,0, is projected
			// onto the wall.
			var along = Json.Number(a["along"])
			            ?? Openings.AlongOf(wall, new(Json.Number(a["x"]) ?? 0, Json.Number(a["y"]) ?? 0));
			// Defaults are a sill of 0, a width of 0.9 and a height of 2.1.
			var placed = Openings.AddBare(ctx, wall, along, Json.Number(a["sill"]) ?? 0, Json.Number(a["width"]) ?? .9,
				Json.Number(a["height"]) ?? 2.1, (string?)a["shape"], Json.Number(a["rise"]),
				OpeningSills.Parse((string?)a["sillFrom"]) ?? OpeningSills.ProjectDefault(ctx.Model));
			return new JsonObject { ["id"] = placed.Id };
		}

		internal JsonNode UpdateOpening(ICommandContext ctx, JsonObject a)
		{
			BareOpenings.Update(ctx, a);
			return null;
		}

		internal JsonNode MoveOpenings(ICommandContext ctx, JsonObject a)
		{
			// The ids are listed once so an empty selection is rejected before anything moves, and
			// any unknown id fails the command.
			var ids = Ids(a).ToList();
			if (ids.Count == 0) throw new CommandException("Nothing to move.");
			var sillFrom = OpeningSills.Parse((string?)a["sillFrom"]);
			foreach (var id in ids)
				Openings.Move(ctx, ctx.Model.Get(id) ?? throw new CommandException("Nothing to move."),
					Json.Number(a["along"]), Json.Number(a["sill"]), sillFrom);
			return null;
		}

		internal JsonNode SetSillDefault(ICommandContext ctx, JsonObject a)
		{
			var project = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
			var attrs = project.CloneAttrs();
			// When the key is present, only "finished" is stored and any other value removes it.
			// When the key is absent, the project is replaced unchanged.
			if (a.ContainsKey("sillFrom"))
			{
				if (OpeningSills.Parse((string?)a["sillFrom"]) == "finished")
					attrs["sillFrom"] = "finished";
				else attrs.Remove("sillFrom");
			}
			ctx.Replace(project.With(attrs: attrs));
			return null;
		}

		internal JsonNode GetSillDefault(IQueryContext q, JsonObject a) =>
			new JsonObject { ["sillFrom"] = OpeningSills.ProjectDefault(q.Model) };

		#endregion
	}
}
