using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Drafting.Cad;

namespace Zensaren.Studio;

/// <summary>A floor, a floor opening, a ceiling, a drawn room or a platform edited as a sketch on a plan view of
/// its own: the view's drafts start as the element's outline and holes, and when the sketch is finished the closed
/// loops are read back from the drafts - an arc's bow into the element's rise - and handed to the element's own
/// update command.</summary>
public static class OutlineSketches
{
    /// <summary>The attribute an element carries: the sketch its outline was last read back from.</summary>
    public const string Key = "outlineSketch";

    /// <summary>The attribute a sketch's own view carries: the element it is a sketch of.</summary>
    public const string OfKey = "outlineSketchOf";

    const double Tol = 1e-5;

    static string UpdateCommand(Entity e) => e.Class switch
    {
        "IfcSlab" => "architecture.updateSlab",
        "ZensarenCeiling" => "architecture.updateCeiling",
        "IfcOpeningElement" when e.Attrs["contour"] is not null && e.Str("stairId") == null => "architecture.updateSlabOpening",
        "IfcSpace" when e.Attrs["contour"] is not null && !e.Bool("auto") => "architecture.updateRoom",
        "IfcEarthworksCut" when e.Attrs["contour"] is not null && e.PredefinedType != "TRENCH" => "civil.updatePlatform",
        _ => null,
    };

    /// <summary>
    /// Only slabs, ceilings and platforms take holes; for an opening or a room, finishOutline
    /// refuses a sketch with more than one loop.
    /// </summary>
    static bool TakesHoles(Entity e) => e.Class switch
    {
        "IfcSlab" or "ZensarenCeiling" or "IfcEarthworksCut" => true,
        _ => false,
    };

    /// <summary>Whether the element's outline is edited as a sketch of its own: it has an update command, no
    /// stored body and is not a reference.</summary>
    public static bool Editable(Entity e) =>
        UpdateCommand(e) != null && !Platform.StoredBodies.Has(e) && e.Attrs["reference"] == null;

    static IReadOnlyList<Vec2> Corners(Entity e)
    {
        return Args.StoredPoints(e.Attrs["contour"]);
    }

    /// <summary>
    /// The command is looked up by name at run time, so a product lacking the module fails here
    /// with a message rather than with a null handler.
    /// </summary>
    static CommandEntry Command(ICommandContext ctx, string name) =>
        ((object)ctx.Services as ModuleCatalog)?.Command(name)
        ?? throw new CommandException($"Editing an outline as a sketch needs {name}, not in this product.");

    /// <summary>The outline, closed, as sketch shapes: a segment where an edge has no rise, an arc about the
    /// edge's centre where it has one (its direction by the rise's sign), and an elliptical arc where
    /// <paramref name="ellipses"/> names an ellipse for the edge.</summary>
    public static List<Shape> ShapesOf(IReadOnlyList<Vec2> corners, IReadOnlyList<double> rises,
        IReadOnlyList<EllipseEdge> ellipses = null)
    {
        var shapes = new List<Shape>();
        for (int i = 0; i < corners.Count; i++)
        {
            // An ellipse named for the edge wins over its rise; the rise at that index is then not
            // read.
            if (ellipses != null && i < ellipses.Count && ellipses[i] is { } e)
            {
                // The span may run either way; the ellipse is always stored counter-clockwise from
                // the lower angle to the higher, so a negative sweep swaps the ends.
                var (start, sweep) = e.Span(corners[i], corners[(i + 1) % corners.Count]);
                var (from, to) = sweep > 0 ? (start, start + sweep) : (start + sweep, start);
                shapes.Add(new Ellipse(e.C, e.M, e.Ratio, Geo.NormAngle(from), Geo.NormAngle(to)));
                continue;
            }
            var edge = ArcOutline.Edge(corners, rises, i);
            if (edge.IsArc)
            {
                Vec2 s = edge.Start - edge.Centre, t = edge.End - edge.Centre;
                double a0 = System.Math.Atan2(s.Y, s.X), a1 = System.Math.Atan2(t.Y, t.X);
                double from = a0, to = a1;
                // A negative rise keeps the arc running from start to end; a positive one swaps
                // the angles, so the arc bows to the other side of the chord.
                shapes.Add(edge.Rise < 0 ? new Arc(edge.Centre, edge.Radius, from, to)
                                         : new Arc(edge.Centre, edge.Radius, to, from));
            }
            else shapes.Add(new Line(edge.Start, edge.End));
        }
        return shapes;
    }

    static JsonObject Ref(string shape, string part) =>
        new() { ["shape"] = shape, ["part"] = part };

    /// <summary>
    /// Picks whichever end of the shape lies nearer the corner, so a coincident constraint names
    /// the right end even after an arc was drawn with its angles swapped; a tie goes to the start.
    /// </summary>
    static string EndAt(Shape s, Vec2 p) =>
        s switch
        {
            Line l => (l.A - p).Length <= (l.B - p).Length ? "start" : "end",
            Arc a => (a.At(a.Start) - p).Length <= (a.At(a.End) - p).Length ? "start" : "end",
            Ellipse e => (e.At(e.Start) - p).Length <= (e.At(e.End) - p).Length ? "start" : "end",
            _ => "start",
        };

    /// <summary>A closed outline traced out of a sketch's shapes - lines, polylines, arcs, or a whole circle
    /// alone: its corners and each edge's rise.</summary>
    public static (List<Vec2> Corners, double[] Rises) Loop(IReadOnlyList<Shape> shapes)
    {
        var (p, r, _) = Trace(shapes);
        return (p, r);
    }

    public static (List<Vec2> Corners, double[] Rises, EllipseEdge[] Ellipses) Trace(IReadOnlyList<Shape> shapes)
    {
        // A whole circle alone is the outline circle, every edge an arc.
        if (shapes.Count == 1 && shapes[0] is Circle c)
        {
            var (circle, circleRises) = ArcOutline.Circle(c.C, c.R);
            return (circle, circleRises, null);
        }
        // A whole ellipse alone is the elliptical outline, every edge elliptical.
        if (shapes.Count == 1 && shapes[0] is Ellipse el && el.Whole)
        {
            var (circle, belems) = EllipseEdge.Whole(el.C, el.M, el.Ratio);
            return (circle, new double[4], belems);
        }
        var pieces = new List<Piece>();
        foreach (var s in shapes)
        {
            switch (s)
            {
                case Line l:
                    // Edges shorter than the tolerance are dropped, so a doubled click leaves no
                    // zero-length edge that would count as an extra end.
                    if ((l.B - l.A).Length > Tol) pieces.Add(new Piece(l.A, l.B, 0));
                    break;
                case Polyline pl:
                    // A closed polyline adds its closing edge from the last point back to the
                    // first; an open one stops one short.
                    for (int i = 0; i < (pl.Closed ? pl.Pts.Count : pl.Pts.Count - 1); i++)
                        if ((pl.Pts[(i + 1) % pl.Pts.Count] - pl.Pts[i]).Length > Tol)
                            pieces.Add(new Piece(pl.Pts[i], pl.Pts[(i + 1) % pl.Pts.Count], 0));
                    break;
                // An arc is one edge, its rise the sagitta of its sweep, negative.
                case Arc arc:
                {
                    // The rise is the sagitta, negative as ShapesOf reads it: a radius of 2 over a
                    // quarter sweep gives -2 * (1 - cos(pi/4)), about -0.586.
                    double span = arc.Sweep;
                    pieces.Add(new Piece(arc.At(arc.Start), arc.At(arc.End),
                        -arc.R * (1 - System.Math.Cos(span / 2))));
                    break;
                }
                case Circle:
                    throw new CommandException(
                        "A circle is an outline only alone: trim it into arcs to join it to other lines.");
                case Ellipse { Whole: true }:
                    throw new CommandException(
                        "An ellipse is an outline only alone: trim it into elliptical arcs to join it to other lines.");
                // A part of an ellipse is one elliptical edge, with no rise.
                case Ellipse part:
                    pieces.Add(new Piece(part.At(part.Start), part.At(part.End), 0,
                        new EllipseEdge(part.C, part.M, part.Ratio, true)));
                    break;
            }
        }
        // One piece cannot close on itself here; a lone circle or whole ellipse has already
        // returned above.
        if (pieces.Count < 2) throw new CommandException("The sketch has no closed outline: draw its edges end to end.");
        // Every end meets exactly one other: a lone end is a loose edge, a third end at the same point a branch.
        var ends = pieces.SelectMany(p => new[] { p.A, p.B }).ToList();
        // Counts every end met by no other end within the tolerance; each such end counts once, so
        // an open gap between two edges reports two loose ends.
        int free = ends.Count(p => ends.Count(q => Same(p, q)) == 1);
        if (free > 0)
            throw new CommandException(
                $"The sketch is not closed: {free} loose end{(free == 1 ? "" : "s")}. Join its edges end to end (Trim, Extend, Fillet).");
        if (ends.Any(p => ends.Count(q => Same(p, q)) > 2))
            throw new CommandException(
                "The sketch branches: more than two edges meet at a point. Keep one outline, trim the rest.");
        var loop = new List<Piece>(pieces);
        var chain = new List<Piece> { loop[0] };
        loop.RemoveAt(0);
        // Walks from the end of the chain to the next piece touching it, reversing that piece when
        // its far end touches, which also negates its rise so the bow stays on the same side.
        while (loop.Count > 0)
        {
            var at = chain[^1].B;
            int hit = loop.FindIndex(p => Same(p.A, at) || Same(p.B, at));
            // No piece touches this end any more: the chain has closed back on its first piece,
            // and anything left over forms a second loop.
            if (hit < 0) break;
            chain.Add(Same(loop[hit].A, at) ? loop[hit] : loop[hit].Reversed);
            loop.RemoveAt(hit);
        }
        if (loop.Count > 0)
            throw new CommandException("The sketch holds more than one outline: keep one, its edges end to end.");
        var corners = chain.Select(p => p.A).ToList();
        var rises = chain.Select(p => p.Rise).ToList();
        var ellipses = chain.Select(p => p.El).ToList();
        // Merge two collinear segments meeting at a corner, never across a circular or elliptical edge.
        for (int i = corners.Count - 1; i >= 0 && corners.Count > 3; i--)
        {
            int prev = (i - 1 + corners.Count) % corners.Count;
            if (rises[i] == 0 && rises[prev] == 0 && ellipses[i] == null && ellipses[prev] == null)
            {
                var prevP = corners[prev];
                var pt = corners[i];
                var nextP = corners[(i + 1) % corners.Count];
                var d1 = (pt - prevP).Normalized();
                var d2 = (nextP - pt).Normalized();
                // Same direction, not just parallel: the dot test keeps a corner where the outline
                // doubles back on itself.
                if (System.Math.Abs(Vec2.Cross(d1, d2)) < 1e-9 && Vec2.Dot(pt - prevP, nextP - pt) > 0)
                {
                    corners.RemoveAt(i); rises.RemoveAt(i); ellipses.RemoveAt(i);
                }
            }
        }
        // Ellipses come back null when no edge is elliptical, so callers store no ellipse list for
        // a plain outline.
        return (corners, rises.ToArray(), ellipses.Any(x => x != null) ? ellipses.ToArray() : null);
    }


    /// <summary>A closed outline and its holes traced out of a sketch's shapes: shapes sharing a corner are
    /// grouped into one loop, each loop traced with <see cref="Trace"/>, the one of the largest area the outline
    /// and every other a hole. A whole circle or a whole ellipse is a loop of its own.</summary>
    public static (List<Vec2> Corners, double[] Rises, EllipseEdge[] Ellipses, List<OutlineHoles.Hole> Holes)
        Loops(IReadOnlyList<Shape> shapes)
    {
        // Union-find over shapes: shapes sharing an end mark join one group, and each group is
        // traced as its own loop.
        int[] group = [.. Enumerable.Range(0, shapes.Count)];
        int Find(int i) => group[i] != i ? group[i] = Find(group[i]) : i;
        for (int i = 0; i < shapes.Count; i++)
            for (int j = 0; j < i; j++)
            {
                // A whole circle or whole ellipse has no ends to share and always stays a group of
                // its own.
                if (shapes[j] is Circle or Ellipse { Whole: true } || shapes[i] is Circle or Ellipse { Whole: true })
                    continue;
                if (Corners(shapes[i]).Any(p => Corners(shapes[j]).Any(q => SameMark(p, q))))
                    group[Find(i)] = Find(j);
            }
        var loops = Enumerable.Range(0, shapes.Count).GroupBy(Find)
            .Select(g => Trace([.. g.Select(i => shapes[i])])).ToList();
        if (loops.Count == 0) throw new CommandException("The sketch has no closed outline: draw its edges end to end.");
        // The outline is the loop enclosing the largest area, whichever way round it runs; all
        // other loops become holes.
        var outer = loops.MaxBy(l => System.Math.Abs(ArcOutline.SignedArea(l.Corners, l.Rises, l.Ellipses)))!;
        // Holes are picked by reference, not by value: only the outer loop's own corner list is
        // left out.
        var holes = loops.Where(l => l.Corners != outer.Corners)
            .Select(l => OutlineHoles.Checked(l.Corners, l.Rises, l.Ellipses)).ToList();
        return (outer.Corners, outer.Rises, outer.Ellipses, holes);
    }

    /// <summary>The sketch view an element is edited on - the one <see cref="Register"/>'s command made.</summary>
    public static Entity ViewOf(IModelView m, string elementId) =>
        m.OfClass("ZensarenView").FirstOrDefault(v => v.Str(OutlineSketches.OfKey) == elementId);

    /// <summary>Whether the sketch stored with the element was read back into the outline the element still has;
    /// otherwise the outline was edited elsewhere since.</summary>
    static bool SameOutline(JsonObject sketch, Entity e) =>
        JsonNode.DeepEquals(sketch["contour"], e.Attrs["contour"]) &&
        JsonNode.DeepEquals(sketch["arcs"], e.Attrs["arcs"]) &&
        JsonNode.DeepEquals(sketch["holes"], e.Attrs["holes"]) &&
        JsonNode.DeepEquals(sketch["ellipses"], e.Attrs["ellipses"]) &&
        JsonNode.DeepEquals(sketch["holeArcs"], e.Attrs["holeArcs"]) &&
        JsonNode.DeepEquals(sketch["holeEllipses"], e.Attrs["holeEllipses"]);

    public static void Register(IModuleRegistry r)
    {
        /// Edit sketch: open a plan view of the element's own, the element hidden on it, its drafts the sketch
        /// the element was last finished with when its outline is unchanged since, else its outline and holes
        /// drawn afresh with coincident constraints between neighbouring edges. A sketch already open is returned.
        r.Command("editOutline", "Edit sketch", (ctx, a) =>
        {
            // An id that is missing or not a string is looked up as the empty string and so fails
            // as not in the project.
            var e = ((IEdit)ctx).Model.Get((string?)a["id"] ?? "") ?? throw new CommandException("The element is not in the project.");
            if (UpdateCommand(e) == null)
                throw new CommandException("Only a floor, a floor opening, a ceiling, a drawn room or a platform has its outline edited as a sketch.");
            if (!Editable(e))
                throw new CommandException("An element kept as a reference from its file is not edited as a sketch.");
            // Already being sketched: the sketch is shown and edited again, not a second one made on top of it.
            if (ViewOf(((IEdit)ctx).Model, e.Id) is { } open)
                return new JsonObject { ["viewId"] = open.Id,
                    ["ids"] = new JsonArray(Drafting.Cad.Drafts.On(((IEdit)ctx).Model, open.Id).Select(d => (JsonNode)d.Id).ToArray()),
                    ["constraints"] = 0, ["rebuilt"] = false };
            var corners = Corners(e);
            if (corners.Count < 3) throw new CommandException("The element has no outline.");
            var storey = Zensaren.Platform.Spatial.StoreyOf(((IEdit)ctx).Model, e.Id)
                // An opening with no storey of its own takes the storey of the element it voids.
                ?? (e.Class == "IfcOpeningElement" && Zensaren.Model.ModelViewExtensions.RelatingOf(((IEdit)ctx).Model, e.Id, "IfcRelVoidsElement") is { } w
                    ? Zensaren.Platform.Spatial.StoreyOf(((IEdit)ctx).Model, w.Id) : null)
                // A platform with no storey of its own opens on the first storey.
                ?? (e.Class == "IfcEarthworksCut" ? Zensaren.Platform.Spatial.Storeys(((IEdit)ctx).Model).FirstOrDefault() : null)
                ?? throw new CommandException("The element stands on no storey.");
            var made = Command(ctx, "view.create").Handler(ctx, new JsonObject
            { ["kind"] = "plan", ["storeyId"] = storey.Id, ["name"] = "Sketch: " + e.Name }) as JsonObject;
            var view = ((IEdit)ctx).Model.Get((string?)made?["id"] ?? "")
                ?? throw new CommandException("The sketch's view could not be made.");
            // The view names its element and hides it.
            var sketchAttrs = view.CloneAttrs();
            // This mark ties the view to its element; ViewOf, finishOutline and cancelOutline all
            // find the sketch by it.
            sketchAttrs[OfKey] = (JsonNode)e.Id;
            sketchAttrs["hiddenElements"] = new JsonArray((JsonNode)e.Id);
            ((IEdit)ctx).Replace(view.With(null, sketchAttrs, null));
            var shapeIds = new List<string>();
            int constraintCount = 0;
            bool rebuilt = false;
            // An outline unchanged since its sketch was finished opens as that sketch again: its shapes and every
            // constraint between them.
            if (e.Attrs[Key] is JsonObject prior && SameOutline(prior, e) && prior["shapes"] is JsonArray priorShapes)
            {
                var ids = new Dictionary<string, string>();
                foreach (var node in priorShapes.OfType<JsonObject>())
                {
                    var shape = Shape.From(node["shape"]);
                    if (shape == null) continue;
                    // Each stored shape is copied onto the new view under a new id; ids maps each
                    // old id to its copy.
                    var draft = Drafting.Cad.Drafts.Add(ctx, view.Id, "0", shape, Drafting.Cad.Drafts.CheckRole(node["role"]));
                    if ((string?)node["id"] is { } oldId) ids[oldId] = draft.Id;
                    shapeIds.Add(draft.Id);
                }
                // Its constraints come with it, each re-pointed at the copy that shape became.
                var kept = new JsonArray();
                foreach (var stored in (prior["constraints"] as JsonArray ?? []).OfType<JsonObject>())
                {
                    var record = (JsonObject)stored.DeepClone();
                    record.Remove("id");
                    var refs = record["refs"] as JsonArray ?? [];
                    // A constraint naming a shape that was not copied back is dropped whole rather
                    // than left half pointing nowhere.
                    if (refs.OfType<JsonObject>().Any(r => !ids.ContainsKey((string?)r["shape"] ?? "")))
                        continue;
                    foreach (var r in refs.OfType<JsonObject>()) r["shape"] = ids[(string)r["shape"]!];
                    record["viewId"] = view.Id;
                    kept.Add(record);
                }
                if (kept.Count > 0)
                {
                    Command(ctx, "studio.addConstraint").Handler(ctx,
                        new JsonObject { ["constraints"] = kept });
                    constraintCount = kept.Count;
                }
            }
            else
            {
                // Rebuilt is true only when a stored sketch existed but no longer matched the
                // outline.
                rebuilt = e.Attrs[Key] != null;
                var coincidents = new JsonArray();
                // The outer loop first, then each hole as its own group of sketch shapes.
                var loops = new List<(IReadOnlyList<Vec2> Corners, IReadOnlyList<double> Rises, IReadOnlyList<EllipseEdge> Ellipses)>
                    { (corners, ArcOutline.Rises(e.Attrs["arcs"], corners.Count), EllipseEdge.Of(e, "contour")) };
                loops.AddRange(OutlineHoles.Of(e).Select(h => (h.Corners, (IReadOnlyList<double>)h.Rises, (IReadOnlyList<EllipseEdge>)h.Ellipses)));
                foreach (var (ring, rise, ell) in loops)
                {
                var shapes = ShapesOf(ring, rise, ell);
                var ids = shapes.Select(s => Drafting.Cad.Drafts.Add(ctx, view.Id, "0", s, null).Id).ToList();
                shapeIds.AddRange(ids);
                // Two neighbouring edges are held together at their shared corner by a coincident constraint;
                // an elliptical edge gets none.
                for (int i = 0; i < shapes.Count; i++)
                {
                    int j = (i + 1) % shapes.Count;
                    // Constraints join only pairs of straight or circular edges; a pair with an
                    // elliptical edge stays unjoined.
                    if (shapes[i] is not Ellipse && shapes[j] is not Ellipse)
                    {
                        // The shared corner of edge i and edge j is corner j, the start of the
                        // following edge.
                        var p = ring[j];
                        coincidents.Add(new JsonObject
                        {
                            ["kind"] = "coincident", ["viewId"] = view.Id,
                            ["refs"] = new JsonArray(Ref(ids[i], EndAt(shapes[i], p)), Ref(ids[j], EndAt(shapes[j], p))),
                        });
                    }
                }
                }
                if (coincidents.Count > 0)
                    Command(ctx, "studio.addConstraint").Handler(ctx, new JsonObject { ["constraints"] = coincidents });
            }
            return new JsonObject { ["viewId"] = view.Id, ["ids"] = new JsonArray(shapeIds.Select(x => (JsonNode)x).ToArray()),
                ["constraints"] = constraintCount, ["rebuilt"] = rebuilt };
        });

        /// Finish sketch: read the sketch's loops back into the element's outline, rises, ellipses and holes
        /// through the element's own update command, store the sketch with the element, then drop the sketch's
        /// drafts, its constraints and its view.
        r.Command("finishOutline", "Finish sketch", (ctx, a) =>
        {
            var view = Zensaren.Platform.Views.Find(((IEdit)ctx).Model, (string?)a["viewId"] ?? "") ?? throw new CommandException("There is no such view.");
            var e = view.Str(OutlineSketches.OfKey) is { } k ? ((IEdit)ctx).Model.Get(k) : null;
            if (e == null)
                throw new CommandException(view.Str(OutlineSketches.OfKey) == null
                    ? "That view is not an outline's sketch." : "The element whose sketch this is is gone.");
            var drafts = Drafting.Cad.Drafts.On(((IEdit)ctx).Model, view.Id).ToList();
            // Only drafts with no role or the profile role form the outline; other roles are kept
            // with the sketch but not traced.
            var parts = drafts.Where(d => d.Str("role") is null or "profile")
                .Select(d => (d, shape: Drafting.Cad.Drafts.ShapeOf(d)))
                .Where(x => x.shape != null).ToList();
            var shapes = new List<Shape>();
            shapes.AddRange(parts.Select(x => x.shape));
            var (corners, rises, ellipses, holes) = Loops(shapes);
            // Extra loops are allowed only for classes that take holes; otherwise the same message
            // as for a loose second outline is given.
            if (holes.Count > 0 && !TakesHoles(e))
                throw new CommandException("The sketch holds more than one outline: keep one, its edges end to end.");
            var updated = new JsonObject
            {
                ["id"] = e.Id,
                ["points"] = new JsonArray(corners.Select(p => (JsonNode)new JsonArray(p.X, p.Y)).ToArray()),
                ["arcs"] = new JsonArray(rises.Select(x => (JsonNode)x).ToArray()),
                ["ellipses"] = new JsonArray((ellipses ?? new EllipseEdge[corners.Count])
                    .Select(x => (JsonNode)x?.ToJson()!).ToArray()),
            };
            if (TakesHoles(e))
            {
                var store = new JsonObject();
                OutlineHoles.Write(store, holes);
                updated["holes"] = store["holes"]?.DeepClone() ?? new JsonArray();
                if (store["holeArcs"] is { } hArcs) updated["holeArcs"] = hArcs.DeepClone();
                if (store["holeEllipses"] is { } hEllipses) updated["holeEllipses"] = hEllipses.DeepClone();
            }
            Command(ctx, OutlineSketches.UpdateCommand(e)).Handler(ctx, updated);
            // The outline is stored as read back after the update, so SameOutline compares against
            // what the update command actually wrote.
            var after = ((IEdit)ctx).Model.Get(e.Id)!;
            var attrs = after.CloneAttrs();
            // The element keeps its sketch: every shape and constraint, and the outline as stored after the
            // update, so the sketch opens the way it was left while the outline is unchanged.
            {
                var relations = SketchConstraints.ListOf(SketchConstraints.CarrierOf(((IEdit)ctx).Model, view.Id))
                    .Select(c => (JsonNode)c).ToArray();
                var shapeSketch = new JsonObject
                {
                    ["shapes"] = new JsonArray(drafts.Select(d =>
                    {
                        // Each shape is stored with its draft id, so stored constraint refs still
                        // match when the sketch is opened again.
                        var node = new JsonObject { ["id"] = d.Id, ["shape"] = d.Attrs["shape"]?.DeepClone() };
                        if (d.Str("role") is { } role) node["role"] = role;
                        return (JsonNode)node;
                    }).ToArray()),
                    ["constraints"] = new JsonArray(relations),
                    ["contour"] = attrs["contour"]?.DeepClone(),
                };
                if (attrs["arcs"] is { } arcs) shapeSketch["arcs"] = arcs.DeepClone();
                foreach (var name in new[] { "holes", "holeArcs", "holeEllipses", "ellipses" })
                    if (attrs[name] is { } piece) shapeSketch[name] = piece.DeepClone();
                attrs[Key] = shapeSketch;
                ((IEdit)ctx).Replace(after.With(null, attrs, null));
            }
            // The sketch is finished: its drafts and their constraints go, then the view and its carrier.
            Drop(ctx, view, drafts);
            return new JsonObject { ["id"] = e.Id };
        });

        /// Cancel sketch: drop the sketch, the element's outline untouched.
        r.Command("cancelOutline", "Cancel sketch", (ctx, a) =>
        {
            var view = Zensaren.Platform.Views.Find(((IEdit)ctx).Model, (string?)a["viewId"] ?? "") ?? throw new CommandException("There is no such view.");
            if (view.Str(OutlineSketches.OfKey) == null) throw new CommandException("That view is not an outline's sketch.");
            Drop(ctx, view, Drafting.Cad.Drafts.On(((IEdit)ctx).Model, view.Id).ToList());
            return null;
        });

        /// The sketch view an element is edited on, null when its outline is not being sketched.
        r.Query("outlineSketchView", (q, a) =>
            new JsonObject { ["viewId"] = OutlineSketches.ViewOf(q.Model, (string?)a["id"] ?? "")?.Id });
    }

    static void Drop(ICommandContext ctx, Entity view, IEnumerable<Entity> drafts)
    {
        foreach (var d in drafts) ((IEdit)ctx).Remove(d.Id);
        if (SketchConstraints.CarrierOf(((IEdit)ctx).Model, view.Id) is { } carrier) ((IEdit)ctx).Remove(carrier.Id);
        ((IEdit)ctx).Remove(view.Id);
    }

    /// Two points at the same mark, within the sketch tolerance.
    static bool Same(Vec2 p, Vec2 q) => (p - q).Length <= Tol;

    /// One edge of the outline: its ends, its rise (zero when straight) and, for an elliptical edge, its ellipse.
    readonly record struct Piece(Vec2 A, Vec2 B, double Rise, EllipseEdge El = null)
    {
        /// <summary>
        /// Reversing an edge also negates its rise and reverses its ellipse, keeping the same curve
        /// traced the other way.
        /// </summary>
        public Piece Reversed => new(B, A, -Rise, El?.Reversed);
    }

    /// Two corners at the same mark, within the sketch tolerance.
    internal static bool SameMark(Vec2 p, Vec2 q) => (p - q).Length <= OutlineSketches.Tol;

    /// One shape's end marks: a line's and an arc's ends, a closed polyline's every corner and an open one's
    /// two ends, an elliptical arc's ends.
    internal static IEnumerable<Vec2> Corners(Shape s) => s switch
    {
        Line l => new[] { l.A, l.B },
        Polyline pl => pl.Closed ? (IReadOnlyList<Vec2>)pl.Pts : new Vec2[] { pl.Pts[0], pl.Pts[^1] },
        Arc a => new[] { a.At(a.Start), a.At(a.End) },
        // A whole ellipse is a closed loop with no ends; a part of an ellipse is one open edge.
        Ellipse { Whole: false } e => new[] { e.At(e.Start), e.At(e.End) },
        _ => [],
    };
}
