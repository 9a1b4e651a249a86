using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// An IfcSlab: a horizontal body with a flat top, defined by an outline, a layered thickness below its top, and
/// optional openings. A slab is added as a FLOOR.
///
/// A slab's contour is an attribute (it is edited whole and never steps or splits), as a wall's body is.
///
/// <para>The <c>arcs</c> attribute keeps a rise for each side, so a side may bulge as an arc, and the
/// <c>ellipses</c> attribute lets a side run along an ellipse instead.</para></summary>
public static class Slabs
{
    public static IReadOnlyList<Vec2> Corners(Entity slab)
    {
        // Points with fewer than two numbers are skipped, and a coordinate that is not a number
        // reads as 0.
        var contour = slab.Attrs["contour"] as JsonArray;
        return contour == null
            ? (IReadOnlyList<Vec2>)new List<Vec2>()
            : contour.OfType<JsonArray>().Where(p => p.Count >= 2)
                     .Select(p => new Vec2(Json.Number(p[0]) ?? 0, Json.Number(p[1]) ?? 0)).ToList();
    }

    public static double[]? Rises(Entity e) =>
        e.Attrs["arcs"] is JsonArray
            ? ArcOutline.Rises(e.Attrs["arcs"], Corners(e).Count) : null;

    /// <summary>
    /// The outline as drawn: the corners, with each side bulged by its rise or walked along its ellipse. A floor
    /// with no curves comes back as its own corners.
    /// </summary>
    public static IReadOnlyList<Vec2> Contour(Entity slab) =>
        Ellipses(slab) is { } eps ? ArcOutline.Points(Corners(slab), Rises(slab), null, eps) // A floor that carries a part of its outline along an ellipse builds that part as the ellipse.
        :
        slab.Attrs["arcs"] is JsonArray && Rises(slab) is { } rises
            ? ArcOutline.Points(Corners(slab), rises) : Corners(slab);

    /// <summary>An edge's invariants, for a floor whose outline carries ellipses.</summary>
    public static EllipseEdge[] Ellipses(Entity e) =>
        e.Attrs["ellipses"] is JsonArray ? EllipseEdge.Of(e) : null;

    // ---- the outline's rings --------------------------------------------------------------------------

    /// <summary>The area inside the outline, through its curves.</summary>
    public static double Area(Entity e) =>
        Math.Abs(ArcOutline.SignedArea(Corners(e), Rises(e), Ellipses(e)));

    /// <summary>The length around the outline, through its curves.</summary>
    public static double Perimeter(Entity e) =>
        ArcOutline.Perimeter(Corners(e), Rises(e), Ellipses(e));

    /// <summary>
    /// What a slab is built to: its outline with the arcs made real, and its extents, each edge extent moved onto
    /// every piece its edge was walked into. <paramref name="edgeOf"/>, when given, is filled with the corner
    /// each piece of the outline starts from.
    /// </summary>
    public static (IReadOnlyList<Vec2> contour, IReadOnlyList<LayerExtents.Extent> extents) Built(
        Entity slab, IReadOnlyList<LayerExtents.Extent> extents, List<int> edgeOf = null)
    {
        var corners = Corners(slab);
        var rises = Rises(slab);
        var ellipses = Ellipses(slab);
        // With no arcs and no ellipses every piece is its own side, so the map is the identity and
        // the extents pass through unchanged.
        if (rises == null && ellipses == null) { edgeOf?.AddRange(Enumerable.Range(0, corners.Count)); return (corners, extents); }
        // A list is still needed when the caller passes none, because the extents below are mapped
        // through it.
        var points = (edgeOf ?? new List<int>());
        var contour = ArcOutline.Points(corners, rises, points, ellipses);
        var mapped = new List<LayerExtents.Extent>();
        foreach (var e in extents)
        {
            // An edge extent is copied to every piece its side was walked into. With four corners
            // and side 1 bulged into three pieces, the list is [0,1,1,1,2,3], and an extent on
            // edge 1 becomes extents on pieces 1, 2 and 3. Extents that are not edge extents keep
            // their index.
            if (e.Edge == "edge" && e.Index is int i)
            {
                // A corner index that no piece maps back to yields no extent, so that extent is
                // dropped.
                for (int k = 0; k < points.Count; k++)
                    if (points[k] == i) mapped.Add(e with { Index = k });
            }
            else mapped.Add(e);
        }
        return (contour, mapped);
    }

    // ---- editing the model's shape --------------------------------------------------------------------

    public static JsonArray ContourJson(IEnumerable<Vec2> pts) =>
        [..pts.Select(p => (JsonNode)new JsonArray(p.X, p.Y))];

    /// <summary>
    /// Proper corners and the side flags to go with them, written the way the attribute is edited — the flags as
    /// one JSON, and dropped when the outline straightens again.
    /// </summary>
    public static void SetOutline(JsonObject attrs, IReadOnlyList<Vec2> corners,
                                  IReadOnlyList<double> rises)
    {
        attrs["contour"] = ContourJson(corners);
        ArcOutline.Write(attrs, rises);
    }

    /// <summary>
    /// Writes the ellipse flags the arguments give for the stored outline, and zeroes the rise of every side an
    /// ellipse takes over.
    /// </summary>
    public static void SetEllipses(JsonObject attrs, JsonObject a, Entity was)
    {
        var pts = Args.StoredPoints(attrs["contour"]);
        var eps = EllipseEdge.Arg(a, pts, was);
        EllipseEdge.Write(attrs, eps);
        if (eps != null && ArcOutline.Rises(attrs["arcs"], pts.Count) is { } rises)
            ArcOutline.Write(attrs, rises.Select((r, i) => eps[i] != null ? 0.0 : r).ToList()); // The rises, with each
    } // ellipse's side zeroed — the ellipse owns its bulge.

    /// <summary>
    /// A floor's whole outline argument in one rule: the rises given, or else the ones the floor had while they
    /// still fit its corners, checked together with the corners; with no rises, the corners checked alone.
    /// </summary>
    public static (List<Vec2> contour, double[]? rises) OutlineArg(JsonNode? arcs, IReadOnlyList<Vec2> points,
                                                                   Entity was = null, string what = "A floor") =>
        arcs is JsonArray ? ArcOutline.Check(points, ((JsonArray)arcs).Select(x => Json.Number(x) ?? 0).ToArray(), what)
        : (was != null && Rises(was) is { } prev && prev.Length == points.Count
            ? ArcOutline.Check(points, prev, what)
            : ((what == "A floor" ? CheckContour((IReadOnlyList<Vec2>)points) : ArcOutline.Check(points, null, what).Item1).ToList(), null));

    /// <summary>A floor's corners as given: none doubled up, at least three, enclosing something, counter-clockwise.</summary>
    public static IReadOnlyList<Vec2> CheckContour(IReadOnlyList<Vec2> pts)
    {
        var kept = new List<Vec2>();
        foreach (var p in pts)
            if (kept.Count == 0 || (p - kept[^1]).Length > 1e-6) kept.Add(p);
        // A ring given closed, with its first corner repeated at the end, loses that repeat, so a
        // square of five points keeps four.
        if (kept.Count > 1 && (kept[0] - kept[^1]).Length <= 1e-6) kept.RemoveAt(kept.Count - 1);
        if (kept.Count < 3) throw new CommandException("A floor needs at least three corners.");
        // Three or more distinct corners that lie on one line still fail this check, because their
        // area is zero.
        if (Math.Abs(Polygon2.SignedArea(kept)) < 1e-6) throw new CommandException("The floor's outline encloses nothing.");
        return Polygon2.EnsureCcw(kept).ToList();
    }

    /// <summary>
    /// The model's first floor type; when it has none, one is made here of the default layers.
    /// </summary>
    public static Entity EnsureDefaultType(IEdit edit) =>
        edit.Model.OfClass("IfcSlabType").FirstOrDefault() ?? CreateType(edit, null, DefaultLayers);

    // ---- the building's floor and slab types ------------------------------------------------------------

    /// <summary>
    /// Makes a floor type from the layers a floor is built of.
    /// </summary>
    public static Entity CreateType(IEdit edit, string name, IReadOnlyList<LayerSpec> layers)
    {
        LayerSets.Validate(layers, "A floor type");
        // The core names the type; when there is none the thickest layer stands in.
        var core = layers.FirstOrDefault(l => l.Core) ?? layers.MaxBy(l => l.Thickness);
        var title = string.IsNullOrWhiteSpace(name)
            ? core.Material + " floor " + LayerSets.Millimetres(layers.Sum(l => l.Thickness)) : name.Trim();
        var type = new Entity(edit.NewId(), "IfcSlabType", title, new JsonObject(), "FLOOR");
        edit.Add(type);
        LayerSets.Attach(edit, type, layers);
        return type;
    }

    /// <summary>Edits a floor type's name and/or its layers.</summary>
    public static void UpdateType(IEdit edit, Entity type, string name, IReadOnlyList<LayerSpec> layers)
    {
        if (name != null)
        {
            if (name.Trim().Length == 0) throw new CommandException("A type's name cannot be empty.");
            edit.Replace(type.With(name.Trim()));
        }
        if (layers == null) return;
        LayerSets.Validate(layers, "A floor type");
        // The type is fetched again because the rename above may have replaced the entity.
        LayerSets.Rewrite(edit, edit.Model.Get(type.Id), layers);
        // The list is taken as a snapshot before LayOut edits the model. Every floor of the type
        // is laid out again by the new layers.
        foreach (var slab in edit.Model.RelatedOf(type.Id, "IfcRelDefinesByType").ToList())
            if (slab.Class == "IfcSlab") LayOut(edit, slab, type);
    }

    /// <summary>
    /// Lays a floor's layers out through its thickness (AXIS3), by its type.
    /// </summary>
    private static void LayOut(IEdit edit, Entity slab, Entity type) =>
        LayerSets.LayOut(edit, slab, type, "AXIS3", (_, _) => 0, true);

    /// <summary>Sets which floor type a floor is, and lays it out by the new type.</summary>
    public static void SetType(IEdit edit, Entity slab, Entity type)
    {
        edit.Relate("IfcRelDefinesByType", type.Id, slab.Id);
        LayOut(edit, slab, type);
    }

    /// <summary>
    /// A floor's outline is corners, and it is closed; a repeated corner or a sliver would be a wall of nowhere
    /// on the plan.
    /// </summary>
    public static Entity Add(IEdit edit, string storeyId, IReadOnlyList<Vec2> contour, double offset,
                             Entity type, IReadOnlyList<double> rises = null)
    {
        List<Vec2> checkedPoints; double[] checkedRises;
        if (rises == null)
        {
            checkedPoints = CheckContour(contour).ToList(); checkedRises = null;
        }
        else (checkedPoints, checkedRises) = ArcOutline.Check(contour, rises, "A floor");
        type ??= EnsureDefaultType(edit);
        var attrs = new JsonObject { ["offset"] = offset };
        SetOutline(attrs, checkedPoints, checkedRises);
        // A new floor takes its type's name as its own.
        var slab = new Entity(edit.NewId(), "IfcSlab", type.Name, attrs, "FLOOR");
        edit.Add(slab);
        // The floor is placed in its storey before its layout, since its top comes from the
        // storey's elevation.
        Spatial.Contain(edit, storeyId, slab.Id);
        SetType(edit, slab, type);
        return slab;
    }

    /// <summary>
    /// The floor's bands through its thickness, measured from its top: where each starts and ends, its material,
    /// its name and its layer's index. A slab with no layer set is one band of its thickness (0.2 when none is
    /// given), going down from its top.
    /// </summary>
    public static IReadOnlyList<(double From, double To, string Material, string Name, int Index)> Section(IModelView m, Entity slab)
    {
        var bands = LayerSets.BandsOf(m, slab.Id);
        return bands == null
            ? new List<(double From, double To, string Material, string Name, int Index)>
                { (-slab.NumOrNull("thickness").GetValueOrDefault(0.2), 0, null, slab.Name, 0) }
            : bands.Select(b => (b.From, b.To, b.Material, b.Name, b.Index)).ToList();
    }

    public static ElementGeometry Geometry(Entity slab, IModelView m, IServices services = null)
    {
        var (contour, extents) = Built(slab, LayerExtents.Effective(slab, m));
        // A floor with fewer than three outline points gives no parts, only the problem.
        if (contour.Count < 3) return new ElementGeometry(Array.Empty<GeometryPart>(), null, null, new List<string> { "The floor has no outline." });
        var z = Top(m, slab);
        var parts = new List<GeometryPart>();
        var problems = new List<string>();
        var holes = OutlineHoles.Built(slab);
        var shaped = FloorSlopes.Has(slab);
        if (shaped) parts.AddRange(FloorSlopes.Parts(slab, m, services, contour, index =>
            LayerExtents.SlabContour(contour, extents, index, Short), holes, problems));
        else foreach (var (from, to, material, name, index) in Section(m, slab))
        {
            // Zero-thickness bands are skipped, but their quantities are still reported later
            // through ZeroLayerArea.
            if (to - from <= 1e-9) continue; // A zero-thickness layer — a membrane — is no span.
            var footprint = LayerExtents.SlabContour(contour, extents, index, Short);
            if (footprint == null)
                problems.Add($"{name}: its edges moved as its extents say would leave no outline; built to the floor's.");
            // When a band's edge moves leave no outline, it is built to the floor's outline
            // instead.
            var solid = Prism.ExtrudeFootprint(footprint ?? contour, holes, z + from, to - from, name);
            if (solid != null) parts.Add(new GeometryPart(name, Materials.ColorOf(m, material), solid, material, $"layer:{index}"));
        }

        // Openings, as in every viewer: a floor's openings are holes through its whole thickness.
        var rings = Holes(m, slab.Id).Select(h => h.contour).ToList();
        // The pieces are gathered before the openings are cut, so they pass through the same
        // cutters as the parts.
        var pieces = ExtentPieces(slab, m, services, false);
        if (rings.Count > 0 && (parts.Count > 0 || pieces.Count > 0) && (services?.Get<GeometryOptions>()?.CutOpenings ?? true))
        {
            // Every part and piece cut by all the openings at once; one cut down to nothing is dropped.
            var booleans = services?.Get<ISolidBooleans>();
            if (booleans == null) problems.Add("Openings in floors need the boolean library (manifold), missing here.");
            else
            {
                var section = Section(m, slab);
                // The cutters reach 0.05 past the bottom and top bands so they never share a face
                // with the slab. At a top of 3.0 with bands from -0.22 to 0, they run from 2.73 to
                // 3.05.
                var z0 = z + section.Min(b => b.From) - 0.05;
                var z1 = z + section.Max(b => b.To) + 0.05;
                if (shaped)
                {
                    // A sloped floor reaches below and above its level bands; the cutters are lowered by how far
                    // it reaches down and raised by how far it reaches up.
                    var (dn, up) = FloorSlopes.Reach(m, slab, services);
                    z0 += Math.Min(0, dn);
                    z1 += Math.Max(0, up);
                }
                var cutters = rings.Select(h => Prism.ExtrudeFootprint(h, z0, z1 - z0, "opening")).OfType<Solid>().ToList();
                Solid Cut(Solid solid, string name)
                {
                    // A difference that fails leaves the solid uncut and records a problem. A null
                    // result means the solid was cut to nothing, and the selects below drop it.
                    try { return booleans.Difference(solid, cutters, solid.Tag); }
                    catch (InvalidOperationException e) { problems.Add(name + ": an opening could not be cut (" + e.Message + ")."); return solid; }
                }
                parts = parts.Select(p => Cut(p.Solid, p.Name) is { } cut ? p with { Solid = cut } : null)
                             .OfType<GeometryPart>().ToList();
                pieces = pieces.Select(p => Cut(p.Solid, p.Name) is { } cut ? p with { Solid = cut } : null)
                               .OfType<LayerExtents.Piece>().ToList();
            }
        }
        // …then the cuts the model's priorities set between this floor and what it meets…
        parts = CutPriorities.Apply(slab, m, services, parts, problems);
        // …then the wall layers that extend through this floor are taken out of it…
        var taken = WallExtensions(slab, m, services);
        if (taken != null && taken.Count > 0)
        {
            var cut = services?.Get<ISolidBooleans>();
            if (cut != null) parts = parts
                .Select(p => { try { var c = cut.Difference(p.Solid, taken, p.Solid.Tag);
                                     // A part left with no measurable volume (1e-9 or less) is
                                     // dropped. A part whose cut throws is kept whole.
                                     return c != null && Measure.Volume(c) > 1e-9 ? p with { Solid = c } : null; }
                               catch (InvalidOperationException e) { problems.Add(p.Name + ": a wall's layer could not be taken out of it (" + e.Message + ")."); return p; } })
                .OfType<GeometryPart>().ToList();
        }
        // …then the extent pieces are joined onto the parts.
        foreach (var piece in pieces)
            LayerExtents.AddJoined(parts, new GeometryPart(piece.Name, Materials.ColorOf(m, piece.Material), piece.Solid, piece.Material, piece.Key),
                                   services?.Get<ISolidBooleans>());
        // This runs after the pieces are joined, so it also reaches the joined extents.
        parts = LayerExtents.CutBy(slab, m, services, parts, problems);

        // THE OUTLINE AS DRAWN. Each layer lays out along the outline the edges its extents gave it; the set
        // drawn are the distinct ones, so a floor in which every layer stops where the slab does has one line.
        var extendedContours = new List<IReadOnlyList<Vec2>>();
        foreach (var (from, to, _, _, index) in Section(m, slab))
        {
            if (to - from <= 1e-9) continue;
            // The drawn outline uses the full offset, outward reach included, unlike the Short
            // footprint used for the bodies.
            var contourAt = LayerExtents.SlabContour(contour, extents, index, x => x.Offset) ?? contour;
            // Same matches only rings with the same number of points in the same order, each
            // within 1e-9.
            if (!extendedContours.Any(o => Same(o, contourAt))) extendedContours.Add(contourAt);
        }
        // An empty list here would leave the floor with no plan line.
        if (extendedContours.Count == 0) extendedContours.Add(contour); // A floor of no thickness still draws its outline.
        var representation = extendedContours.Select(c => new PlanItem("outline", true, c)).ToList();
        representation.AddRange(rings.Concat(holes).Select(h => new PlanItem("outline", true, h)));
        var geometry = new ElementGeometry(parts, representation, contour, problems.Count > 0 ? problems : null);
        var beams = BeamBlock.Of(m, slab);
        return beams == null ? geometry : BeamBlock.Apply(slab, geometry, m, services, beams);
    }

    /// <summary>
    /// Clamps each offset to zero or below, so a band's own footprint only ever shrinks. An offset
    /// of 0.1 becomes 0 and -0.05 stays -0.05. Anything that reaches outward is built separately by
    /// ExtentPieces.
    /// </summary>
    private static double Short(LayerExtents.Extent x) => Math.Min(0, x.Offset);

    private static bool Same(IReadOnlyList<Vec2> a, IReadOnlyList<Vec2> b) =>
        a.Count == b.Count && a.Zip(b).All(p => (p.First - p.Second).Length < 1e-9);

    /// <summary>
    /// The pieces of each band that reach past the floor's own outline: the band's outline as its extents move it
    /// out, less the band's outline as drawn. With <paramref name="cuttingOnly"/>, only extents that cut (and that
    /// <paramref name="which"/> accepts) reach out.
    /// </summary>
    public static List<LayerExtents.Piece> ExtentPieces(Entity slab, IModelView m, IServices services, bool cuttingOnly,
                                                        Func<LayerExtents.Extent, bool> which = null)
    {
        bool Reaches(LayerExtents.Extent x) =>
            x.Offset > 1e-9 && (!cuttingOnly || (x.Cuts && (which?.Invoke(x) ?? true)));

        var pieces = new List<LayerExtents.Piece>();
        var (contour, extents) = Built(slab, LayerExtents.Effective(slab, m));
        if (!extents.Any(Reaches)) return pieces;
        var booleans = services?.Get<ISolidBooleans>();
        // Without the boolean library no pieces are made at all.
        if (booleans == null || contour.Count < 3) return pieces;
        var top = Top(m, slab);
        foreach (var (from, to, material, name, index) in Section(m, slab))
        {
            if (to - from <= 1e-9) continue;
            // A band whose edges no reaching extent moves gives no piece.
            if (LayerExtents.SlabDistances(extents, index, contour.Count, x => Reaches(x) ? x.Offset : 0) == null) continue;
            var outer = LayerExtents.SlabContour(contour, extents, index, x => Reaches(x) ? x.Offset : Short(x));
            if (outer == null) continue;
            var inner = LayerExtents.SlabContour(contour, extents, index, Short) ?? contour;
            var body = Prism.ExtrudeFootprint(outer, top + from, to - from, name);
            if (body == null) continue;
            // The floor's own body is widened by 0.001 above and below, so the difference leaves
            // no sliver skin at the band's top or bottom faces.
            var own = Prism.ExtrudeFootprint(inner, top + from - 0.001, to - from + 0.002, name);
            Solid piece;
            try { piece = own != null ? booleans.Difference(body, [own], body.Tag) : body; }
            catch (InvalidOperationException) { piece = null; }
            // A piece that fails to cut, or that has no measurable volume, is skipped.
            if (piece == null || Measure.Volume(piece) <= 1e-9) continue;
            var core = LayerSets.BandsOf(m, slab.Id)?.Any(b => b.Index == index && b.Core) ?? false;
            pieces.Add(new LayerExtents.Piece(piece, material, name, $"layer:{index}", core, top + from, top + to));
        }
        return pieces;
    }

    // The solids of the wall layers that extend up or down into this floor, from the walls near its outline.
    private static List<Solid> WallExtensions(Entity slab, IModelView m, IServices services)
    {
        var taken = new List<Solid>();
        var types = m.OfClass("IfcWallType")
            .Where(t => LayerSets.LayersOf(m, t.Id).Any(l => l.ExtendDown == true || l.ExtendUp == true)).ToList();
        if (types.Count == 0) return taken;
        var outline = Contour(slab);
        // Only walls whose axis box meets the outline's box, grown by 1 on each side, are asked
        // for their extensions.
        double minX = outline.Min(p => p.X) - 1, minY = outline.Min(p => p.Y) - 1;
        double maxX = outline.Max(p => p.X) + 1, maxY = outline.Max(p => p.Y) + 1;
        foreach (var type in types)
            foreach (var wall in m.RelatedOf(type.Id, "IfcRelDefinesByType").Where(w => w.Class == "IfcWall"))
            {
                var start = Walls.Start(wall);
                var end = Walls.End(wall);
                if (Math.Max(start.X, end.X) < minX || Math.Min(start.X, end.X) > maxX ||
                    Math.Max(start.Y, end.Y) < minY || Math.Min(start.Y, end.Y) > maxY) continue;
                // Only extensions that the wall assigns to this slab are taken out.
                taken.AddRange(Walls.Extensions(wall, m, services).Where(x => x.Slab == slab.Id).Select(x => x.Solid));
            }
        return taken;
    }

    // ---- openings ---------------------------------------------------------------------------------

    /// <summary>The body an opening cuts out of a floor: its outline through the floor's whole thickness, and a little past.</summary>
    public static Solid OpeningSolid(IModelView m, Entity slab, Entity opening)
    {
        var ring = HoleContour(m, opening);
        var section = Section(m, slab);
        if (ring.Count < 3 || section.Count == 0) return null;
        var top = Top(m, slab);
        // The same 0.05 margin as the cutters in Geometry, so a single opening cuts as deep as all
        // of them together.
        var z0 = top + section.Min(b => b.From) - 0.05;
        var z1 = top + section.Max(b => b.To) + 0.05;
        return Prism.ExtrudeFootprint(ring, z0, z1 - z0, "opening");
    }

    /// <summary>The floor's openings with their outlines, those with at least three corners.</summary>
    public static IEnumerable<(Entity opening, IReadOnlyList<Vec2> contour)> Holes(IModelView m, string slabId) =>
        m.RelatedOf(slabId, "IfcRelVoidsElement").Where(o => o.Class == "IfcOpeningElement")
         .Select(o => (o, HoleContour(m, o))).Where(h => h.Item2.Count >= 3);

    /// <summary>An opening's outline: a stair's or ramp's opening when it belongs to one, its own outline otherwise.</summary>
    public static IReadOnlyList<Vec2> HoleContour(IModelView m, Entity opening)
    {
        var stairId = opening.Str("stairId");
        var stair = stairId != null ? m.Get(stairId) : null;
        if (stair == null || (stair.Class != "IfcStair" && stair.Class != "IfcRamp")) return Contour(opening);
        // A stair or ramp that gives no opening outline yields an empty ring, which Holes then
        // leaves out.
        return Stairs.StairBuilder.OpeningContour(m, stair) ?? Array.Empty<Vec2>();
    }

    /// <summary>Cuts an opening of the given outline through a floor.</summary>
    public static Entity AddOpening(IEdit edit, Entity slab, IReadOnlyList<Vec2> contour, IReadOnlyList<double> rises = null)
    {
        List<Vec2> checkedPoints; double[] checkedRises;
        if (rises == null)
        {
            checkedPoints = CheckContour(contour).ToList(); checkedRises = null;
        }
        else (checkedPoints, checkedRises) = ArcOutline.Check(contour, rises, "An opening");
        var attrs = new JsonObject();
        SetOutline(attrs, checkedPoints, checkedRises);
        var opening = new Entity(edit.NewId(), "IfcOpeningElement", "Floor opening", attrs, "OPENING");
        edit.Add(opening);
        edit.AddRelation(new Relation(edit.NewId(), "IfcRelVoidsElement", slab.Id, [opening.Id], null));
        return opening;
    }

    /// <summary>The level of the floor's top: its storey's elevation plus its offset.</summary>
    public static double Top(IModelView m, Entity slab) => Spatial.Elevation(m, slab) + slab.Num("offset", 0);

    /// <summary>The floor's whole body without its cuts: the shaped floor's envelope, or its outline through all its bands.</summary>
    public static Solid Envelope(Entity slab, IModelView m)
    {
        // A shaped floor that gives no envelope of its own falls back to the flat prism.
        if (FloorSlopes.Has(slab) && FloorSlopes.Envelope(slab, m) is { } shapedBody) return shapedBody;
        var outline = Contour(slab);
        if (outline.Count < 3) return null;
        var section = Section(m, slab);
        var top = Top(m, slab);
        var bottom = section.Min(b => b.From);
        return Prism.ExtrudeFootprint(outline, OutlineHoles.Built(slab), top + bottom, section.Max(b => b.To) - bottom, "slab");
    }

    // A zero-thickness layer's area: the volume of the band that supports it over that band's thickness.
    private static double? ZeroLayerArea(IModelView m, Entity slab, ElementGeometry g,
        IReadOnlyList<(double From, double To, string Material, string Name, int Index)> section, int i)
    {
        if (LayerSets.BandsOf(m, slab.Id)?.FirstOrDefault(b => b.Core) is not { Core: true } core) return null;
        // A negative index means no band was found to support the layer. A layer is also only
        // measured when the floor has a core band.
        var support = LayerExtents.ZeroLayerSupport(section.Count, i, core.Index, j => section[j].To - section[j].From);
        if (support < 0) return null;
        var (from, to, _, _, index) = section[support];
        var volume = g.Parts.Where(p => p.Key == $"layer:{index}").Sum(p => Measure.Volume(p.Solid));
        // The area is the supporting band's volume divided by its thickness. For example, 3 m³
        // over 0.15 gives 20 m².
        return volume > 0 ? volume / (to - from) : null;
    }

    public static IEnumerable<QuantitySet> Quantities(Entity slab, ElementGeometry g, IModelView m)
    {
        // A floor with no built parts reports no quantities at all.
        if (g == null || g.Parts.Count == 0) yield break;
        var area = Area(slab) - OutlineHoles.Area(slab); // The area inside the outline, holes taken out.
        var section = Section(m, slab); // The floor's thickness across all its bands.
        // Width is the total thickness, from the lowest band bottom to the highest band top.
        var width = section.Max(b => b.To) - section.Min(b => b.From);
        var bb = BeamBlock.Of(m, slab);
        if (bb != null)
            foreach (var q in BeamBlock.Quantities(bb, g, m, area * width)) yield return q;
        var net = g.Parts.Sum(p => Measure.Volume(p.Solid));
        var shaped = FloorSlopes.Has(slab);
        // The gross volume is the plan area times the total thickness. For example, 20 m² at 0.22
        // gives 4.4 m³. A shaped floor uses its own figure when it has one.
        var gross = shaped ? FloorSlopes.GrossVolume(slab, m) ?? area * width : area * width;
        // With a beam block, the bearing volume is taken off the net volume, and the result is
        // held to no more than the gross volume.
        if (bb != null) net = Math.Min(net - BeamBlock.BearingVolume(bb), gross);
        yield return new QuantitySet("Qto_SlabBaseQuantities", new[]
        {
            new Quantity("Width", width, "LENGTH"),
            new Quantity("Perimeter", Perimeter(slab), "LENGTH"),
            new Quantity("GrossArea", area, "AREA", "Gross area"),
            new Quantity("NetArea", ZaltanorLocale.Thai ? area : width > 0 ? net / width : 0, "AREA", "Net area"), // In Thailand a floor's sale is its plan area, not the real area of its (slanted) top.
            new Quantity("GrossVolume", gross, "VOLUME", "Gross volume"),
            new Quantity("NetVolume", net, "VOLUME", "Net volume")
        });

        // One set per band of its own section, whatever the band holds — core, coat, membrane.
        for (int i = 0; i < section.Count; i++)
        {
            var (from, to, material, name, index) = section[i];
            if (to - from <= 1e-9)
            {
                // A zero-thickness band has no body of its own, so its area is borrowed from the
                // band that supports it.
                var borrowed = ZeroLayerArea(m, slab, g, section, i);
                if (borrowed is { } z)
                    yield return new QuantitySet("Zensaren_SlabLayerQuantities",
                        new[] { new Quantity("Width", 0, "LENGTH"),
                                new Quantity("NetArea", z, "AREA", "Net area"),
                                new Quantity("NetVolume", 0, "VOLUME", "Net volume") },
                        $"layer:{index}", name, material);
                continue;
            }
            var parts = g.Parts.Where(p => p.Key == $"layer:{index}").ToList();
            // A band whose parts were all cut away reports no set.
            if (parts.Count == 0) continue;
            var volume = parts.Sum(p => Measure.Volume(p.Solid));
            yield return new QuantitySet("Zensaren_SlabLayerQuantities",
                new[] { new Quantity("Width", to - from, "LENGTH"),
                        new Quantity("NetArea", to - from > 0 ? volume / (to - from) : 0, "AREA", "Net area"),
                        new Quantity("NetVolume", volume, "VOLUME", "Net volume") },
                $"layer:{index}", name, material);
        }
        // A shaped floor adds its own sets.
        if (shaped) foreach (var q in FloorSlopes.Quantities(slab, g, m)) yield return q;
    }

    /// <summary>The default layers a floor type is made of.</summary>
    public static readonly IReadOnlyList<LayerSpec> DefaultLayers =
        [new("Floor finish", 0.02), new("Screed", 0.05), new("Reinforced concrete", 0.15, true)];
}
