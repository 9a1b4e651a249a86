/*
 * Validates requests to extend a layer of a wall, floor, roof or wall or floor type, reads and
 * rewrites element outlines with their edge rises, and creates door and window types.
 * LayerExtentCheck screens an extent's target and settles its edge index, and LayerExtentFits then
 * tests the extents merged from type and element against the layer's size. OutlineOf picks the
 * outer outline or a hole to edit, Index checks a corner number against it, and ReplaceOutline
 * writes the edited outline back. On that write a floor's layer extents are remapped, and a roof's
 * edge data too when its corner count changes.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

public sealed partial class ArchitectureModule : IZensarenModule, IViewAnnotations
{
	/// <summary>
	/// Throws CommandException on any invalid request. On success index is null for a whole
	/// outline, a type or a wall edge, and is kept only for a roof or floor "edge" after a range
	/// check.
	/// </summary>
	private static void LayerExtentCheck(IModelView m, Entity e, int layer, string edge, ref int? index)
	{
		if (e.Class is "IfcWallType" or "IfcSlabType")
		{
			var layers = LayerSets.LayersOf(m, e.Id);
			if (layers.Count == 0) throw new CommandException("The type has no layers.");
			// The layer is zero-based, but messages count from 1, so layer 0 reads as layer 1.
			if (layer >= layers.Count) throw new CommandException($"The type has no layer {layer + 1}.");
			// The negated comparison rejects a NaN thickness as well as a zero or negative one.
			if (!(layers[layer].Thickness > 1e-9)) throw new CommandException("A layer of no thickness has no body to extend.");
			// A wall type takes only the names in WallEdges, and a floor type only "outline",
			// since no edge index is settled for a type.
			if (e.Class == "IfcWallType" ? !LayerExtents.WallEdges.Contains(edge) : edge != "outline")
				throw new CommandException(e.Class == "IfcWallType" ? "A wall's layer extends at its start, end, bottom or top." : "A floor type's layer extends all round: one edge is a floor's own.");
			index = null;
			return;
		}
		if (e.Class == "IfcRoof")
		{
			if (StoredBodies.Has(e) || e.Attrs["reference"] is not null)
				throw new CommandException("A reference keeps its file's body: convert it to a native element first.");
			var roofLayers = Roofs.Roof.LayersOf(e);
			if (roofLayers.Count == 0) throw new CommandException("The roof has no custom layers.");
			if (layer >= roofLayers.Count) throw new CommandException($"The roof has no layer {layer + 1}.");
			if (!(roofLayers[layer].Thickness > 1e-9)) throw new CommandException("A layer of no thickness has no body to extend.");
			if (edge == "outline") { index = null; return; }
			if (edge != "edge") throw new CommandException("A roof's layer extends all round its outline or at one edge of it.");
			var edges = Roofs.Roof.Contour(e).Count;
			// A missing index fails the pattern too. For example, a roof contour of 4 points
			// accepts edges 0 to 3.
			if (index is not { } i || i < 0 || i >= edges)
				throw new CommandException($"Which edge? The roof's outline has {edges}, from 0.");
			return;
		}
		if (e.Class is not ("IfcWall" or "IfcSlab"))
			throw new CommandException("Layer extents are for walls, floors and roofs and their types.");
		if (StoredBodies.Has(e) || e.Attrs["reference"] is not null)
			throw new CommandException("A reference keeps its file's body: convert it to a native element first.");
		var bands = LayerSets.BandsOf(m, e.Id);
		if (bands is not { Count: > 0 }) throw new CommandException("The element has no layers: give it a type with layers first.");
		// Bands are matched by their Index field, not by their position in the list.
		if (!bands.Any(b => b.Index == layer)) throw new CommandException($"The element has no layer {layer + 1}.");
		var band = bands.First(b => b.Index == layer);
		if (!(band.To - band.From > 1e-9)) throw new CommandException("A layer of no thickness has no body to extend.");
		if (e.Class == "IfcWall")
		{
			if (!LayerExtents.WallEdges.Contains(edge)) throw new CommandException("A wall's layer extends at its start, end, bottom or top.");
			index = null;
			return;
		}
		if (edge == "outline") { index = null; return; }
		if (edge != "edge") throw new CommandException("A floor's layer extends all round its outline or at one edge of it.");
		var corners = Slabs.Corners(e).Count;
		if (index is not { } j || j < 0 || j >= corners)
			throw new CommandException($"Which edge? The floor's outline has {corners}, from 0.");
	}

	/// <summary>
	/// Called with attrs already holding the new outline, while slab still has the old corners. An
	/// empty remap result removes the key instead of storing an empty list.
	/// </summary>
	private static void RemapExtents(Entity slab, JsonObject attrs, IReadOnlyList<Vec2> corners)
	{
		var extents = LayerExtents.Of(slab);
		if (extents is not { Count: > 0 }) return;
		var json = LayerExtents.ToJson(LayerExtents.RemapEdges(extents, Slabs.Corners(slab), corners, null, null));
		if (json is not null) attrs["layerExtents"] = json;
		else attrs.Remove("layerExtents");
	}

	/// <summary>
	/// A hole chosen through OutlineHoles.Index returns that hole's corners and rises. Otherwise
	/// the outer outline is returned after the ellipse test.
	/// </summary>
	private static (Entity Element, IReadOnlyList<Vec2> Corners, double[] Rises) OutlineOf(ICommandContext ctx, JsonObject a)
	{
		var e = ctx.Model.Get((string?)a["id"] ?? "") ?? throw new CommandException("The element is not in the project.");
		var outlined = e.Class is "IfcSlab" or "IfcRoof" or "ZensarenCeiling"
			|| e.Class == "IfcOpeningElement" && e.Attrs["contour"] is not null && e.Str("stairId") is null
			|| e.Class == "IfcSpace" && !e.Bool("auto")
			|| e.Class == "ZensarenBalcony" && e.Attrs["contour"] is not null;
		if (!outlined)
			throw new CommandException("Only a floor, a floor opening, a ceiling, a roof, a drawn room or a drawn balcony has its outline's edges bent and its corners rounded here.");
		if (StoredBodies.Has(e) || e.Attrs["reference"] is not null)
			throw new CommandException("An element kept as it came from its file is not edited by its outline.");
		var corners = Slabs.Corners(e);
		if (corners.Count < 3) throw new CommandException("The element has no outline.");
		if (OutlineHoles.Index(a, e) is { } hole)
		{
			var h = OutlineHoles.Of(e)[hole];
			return (e, h.Corners, h.Rises);
		}
		var ellipses = Slabs.Ellipses(e);
		// A bend request (rise given) tests only edge f. A corner request also tests edge f-1,
		// wrapping round, since the corner sits between the two. For example, with 5 corners f = 0
		// tests ellipses[0] and ellipses[4].
		if (ellipses is not null && Json.Number(a["index"]) is { } f && f >= 0 && f < corners.Count
			&& (ellipses[(int)f] != null || a["rise"] is null && ellipses[((int)f - 1 + corners.Count) % corners.Count] != null))
			throw new CommandException("That edge runs along an ellipse: only a corner between two straight edges is rounded or cut, and an elliptical edge is not bent.");
		return (e, corners, Slabs.Rises(e));
	}

	/// <summary>
	/// Fractional numbers fail the Math.Floor test. For example, with n = 4, index 2 passes, while
	/// 2.5 and 4 throw.
	/// </summary>
	private static int Index(JsonObject a, int n)
	{
		if (Json.Number(a["index"]) is not { } i || i < 0 || i >= n || i != Math.Floor(i))
			throw new CommandException($"Which corner? The outline has {n}, from 0.");
		return (int)i;
	}

	/// <summary>
	/// was holds the corners before the edit and is used only to match roof edges. Holes and
	/// balconies take their own paths and skip ArcOutline.Check.
	/// </summary>
	private static void ReplaceOutline(ICommandContext ctx, Entity e, IReadOnlyList<Vec2> was, IReadOnlyList<Vec2> corners, IReadOnlyList<double> rises, int? hole = null)
	{
		if (hole is { } h)
		{
			ctx.Replace(e.With(null, OutlineHoles.Replaced(e, h, corners, rises, "contour", "arcs"), null));
			return;
		}
		if (e.Class == "ZensarenBalcony")
		{
			Balconies.BalconyModule.Update(ctx, new JsonObject
			{
				["id"] = e.Id,
				["contour"] = Slabs.ContourJson(corners),
				["arcs"] = ArcOutline.ToJson(rises) ?? new JsonArray(corners.Select(_ => (JsonNode)0).ToArray()),
			});
			return;
		}
		// The label names the element in the messages from ArcOutline.Check.
		var what = e.Class == "IfcSlab" ? "A floor" : e.Class == "IfcRoof" ? "A roof" : e.Class == "ZensarenCeiling" ? "A ceiling" : e.Class == "IfcSpace" ? "A room" : "An opening";
		var (checkedCorners, checkedRises) = ArcOutline.Check(corners, rises, what, null, false);
		var attrs = e.CloneAttrs();
		Slabs.SetOutline(attrs, checkedCorners, checkedRises);
		if (e.Class == "IfcRoof")
		{
			// Edges are matched only when the corner count changed, and edge-keyed roof attributes
			// are renumbered to follow.
			var match = checkedCorners.Count != was.Count ? Roofs.RoofEdges.Match(was, checkedCorners) : null;
			if (match is not null) Roofs.RoofEdges.Renumber(attrs, match);
			var roof = e.With(null, attrs, null);
			// Both checks run before Replace, so a failing roof throws before the model changes.
			CheckRoof(ctx.Model, roof);
			CheckRoofOpenings(ctx.Model, roof);
			ctx.Replace(roof);
			// Downpipes run after the new roof is in the model, with the identity mapping for
			// points.
			if (match is not null) Roofs.RoofEdges.Downpipes(ctx, e, roof, match, p => p, null);
			return;
		}
		Slabs.SetEllipses(attrs, new JsonObject(), e);
		// Must precede Replace, because RemapExtents reads the old corners from e.
		if (e.Class == "IfcSlab") RemapExtents(e, attrs, checkedCorners);
		OutlineHoles.Apply(attrs, new JsonObject(), "contour", "arcs");
		ctx.Replace(e.With(null, attrs, null));
	}

	/// <summary>
	/// The element's own extents replace type extents at the same place, and offsets under 1e-9 are
	/// dropped. The result must leave the layer at least 0.01 of length, height or a non-crossing
	/// outline.
	/// </summary>
	private static void LayerExtentFits(IModelView m, Entity e, IReadOnlyList<LayerExtents.Extent> own, int layer)
	{
		if (e.Class is not ("IfcWall" or "IfcSlab")) return;
		var type = LayerExtents.TypeOf(m, e);
		var extents = (type is null ? Array.Empty<LayerExtents.Extent>() : LayerExtents.Of(type))
			.Where(x => !own.Any(y => LayerExtents.SamePlace(x, y)))
			.Concat(own)
			.Where(x => Math.Abs(x.Offset) > 1e-9)
			.ToList();
		if (e.Class == "IfcWall")
		{
			// Short values below zero shorten the layer. For example, a 3.0 wall with -1.6 at its
			// start and -1.5 at its end sums to -0.1 and fails.
			if (PathCurve.Of(e).Length + LayerExtents.Short(extents, layer, "start") + LayerExtents.Short(extents, layer, "end") < 0.01)
				throw new CommandException("The layer would stop short of both ends by more than the wall is long.");
			var band = LayerSets.BandsOf(m, e.Id).First(b => b.Index == layer);
			var height = Walls.HeightOf(m, e);
			// The band's span defaults to the full wall height and is clamped into it. For
			// example, a null Z0 and Z1 on a 2.7 wall give 2.7.
			if (Math.Clamp(band.Z1 ?? height, 0d, height) - Math.Clamp(band.Z0 ?? 0d, 0d, height)
				+ LayerExtents.Short(extents, layer, "bottom") + LayerExtents.Short(extents, layer, "top") < 0.01)
				throw new CommandException("The layer would stop short of its bottom and top by more than it is high.");
		}
		else
		{
			var (corners, built) = Slabs.Built(e, extents, null);
			extents = built.ToList();
			// The contour is tested twice, with the full offsets and with only the shortening
			// ones. A null from either test counts as self-crossing.
			if (LayerExtents.SlabContour(corners, extents, layer, x => x.Offset) is null
				|| LayerExtents.SlabContour(corners, extents, layer, x => Math.Min(0d, x.Offset)) is null)
				throw new CommandException("The layer's outline would cross itself: a smaller extent.");
		}
	}

	/// <summary>
	/// Each pair becomes a two-element array, so [(1, 2)] becomes [[1, 2]].
	/// </summary>
	internal static JsonArray PairsJson(List<(double, double)> l) =>
		new(l.Select(x => (JsonNode)new JsonArray((JsonNode)x.Item1, x.Item2)).ToArray());

	private static void AddDoorType(ICommandContext ctx, JsonArray made, string name, double w, double h) =>
		made.Add((JsonNode)Openings.CreateType(ctx, JoinerySpec.DefaultDoor(name) with { Width = w, Height = h }).Id);

	/// <summary>
	/// The id of each created type is appended to made.
	/// </summary>
	private static void AddWindowType(ICommandContext ctx, JsonArray made, string name, double w, double h, double sill, bool single = false)
	{
		var spec = JoinerySpec.DefaultWindow(name) with { Width = w, Height = h, SillHeight = sill };
		if (single)
			spec = spec with { Columns = new[] { 1d }, Panels = new[] { new JoineryPanel(0, 0, "tilt-turn-left", 1, 1, false, null) } };
		// Kind is derived from the final spec, so it reflects the single-panel change.
		made.Add((JsonNode)Openings.CreateType(ctx, spec with { Kind = Joinery.KindOf(spec) }).Id);
	}
}
