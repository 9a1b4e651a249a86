using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;
public static partial class Views
{
    /// The pens and marks of one view's drawing, in the view frame, at the view's drawing scale.
    /// `print` withholds what belongs only on a working surface: reference planes, view boundaries
    /// and the like. `insets` withholds the inset details' marks; `withMarks` leaves the marks undrawn.
    public static Rendered Render(IQueryContext q, Entity view, bool print = false, bool insets = true, bool withMarks = true)
    {
        // A paper fragment shows its sheet in place at its window, unless that sheet is being
        // placed already.
        var m = q.Model;
        // A paper fragment not being printed returns its sheet's own rendering, placed at the
        // window; the Placing check stops a sheet already mid-placement from re-entering this path
        // and recursing.
        if (PaperViews.Is(view) && !print && PaperViews.SheetOf(m, view) is { } sheet && !PaperViews.Placing(sheet))
            return PaperViews.With(sheet, Sheets.Place(q, sheet), () => Render(q, view, print, insets, withMarks));
        // Without a recorded scale the view draws at 100.
        var scale = view.NumOrNull("scale") ?? 100.0;
        var (generated, spec, kind_, drawnParts, pieces) = GenerateWith(q, view);
        // Nothing generated or no spec gives an empty drawing that still carries the view's scale
        // and kind, falling back to "plan" when the view names none.
        if (generated == null || spec == null)
            return new([], [], null, scale, view.Str("kind") ?? "plan", kind_, [], null, null, null, null);
        // edits recorded on the view, applied to the lines of its drawing; the opening picks keep
        // the drawing as it was generated
        var unedited = generated;
        // The unedited generation is kept in unedited before this call, since the opening pick
        // marks below are built on the drawing as generated, not as edited.
        var (lineworked, edited) = Linework.Apply(generated, ViewLinework.Edits(view));
        generated = lineworked;
        // at detail 100 or under, or where the view's materials merge their bands, no layer sets
        // are asked for
        string kind = spec.Kind == "plan" ? "plan"
            : spec.Kind is "elevation" or "3d" && !spec.Cut ? "elevation" : "section";
        var viewMaterials = ViewMaterialGraphics.For(m, view, kind, scale);
        var layerSets = new Dictionary<string, IReadOnlyList<LayerRef>>();
        var axes = new Dictionary<string, Zensaren.Drawing.ElementHatch>();
        var ownHatch = new Dictionary<string, Zensaren.Drawing.ElementHatch>();
        // Shallow means no layer sets are passed to the material pass, so cut elements draw as
        // single bands rather than their layers.
        bool shallow = ViewDetail.Of(m, view, null) <= 100 || viewMaterials.MergesBands;
        var hatched = Zensaren.Drawing.Views.MaterialDrawing.Apply(generated,
            section => viewMaterials.Band(section),
            shallow ? null : id => layerSets.GetValueOrDefault(id), _ => true,
            ViewStyles.Of(m, view).Joins,
            id => ownHatch.GetValueOrDefault(id),
            shallow, id => axes.GetValueOrDefault(id));
        // a cut left without a fill asks the services' cut-fill drawings, once per element; the
        // first that answers fills it
        var fillDrawings = q.Services.All<ICutFill>();
        // The per-element cache lets every cut of one element share a single query of the
        // services, including a null answer, so an element no service fills is asked only once.
        if (fillDrawings is { Count: > 0 })
        {
            var filled = new Dictionary<string, string?>();
            for (int i = 0; i < generated.Cuts.Count; i++)
            {
                // Cuts that are hidden or already filled by material hatching are left alone; the
                // services only fill the gaps.
                if (hatched.HidePolygons.Contains(i) || hatched.Fills.GetValueOrDefault(i) != null) continue;
                var el = generated.Cuts[i].Element;
                if (!filled.TryGetValue(el, out var fill))
                    filled[el] = fill = m.Get(el) is { } owner
                        ? fillDrawings.Select(d => d.FillOf(m, owner)).FirstOrDefault(x => x != null) : null;
                if (fill != null) hatched.Fills[i] = fill;
            }
        }
        var spatial = Spatial.Project(m);
        var graphicsJson = GraphicsSets.Of(m, view);
        var categoryGraphics = graphicsJson?["categories"] is JsonObject cats
            ? cats.Select(c => (c.Key, g: CategoryGraphics.From(c.Value)))
                  .Where(x => x.g != null).ToDictionary(x => x.Key, x => x.g!)
            : null;
        var penTable = LineStyles.ReadTable(spatial?.Attrs["penTable"]);
        var elementGiven = new Dictionary<string, string>();
        var elementFilters = q.Services.All<IViewElementFilter>();
        bool halftonePlan = spec.Kind == "plan" && StoreyDisplay.Of(view).Halftone;
        var visibility = VisibilityGraphics.Of(m, view);
        // The element graphics are deep-cloned so that folding in the visibility rows below never
        // writes back into the view's stored graphics.
        JsonObject? query = graphicsJson?["elements"]?.DeepClone() as JsonObject;
        if (visibility.ElementRows is { } rows)
            foreach (var (element, row) in rows)
            {
                if (ElementGraphics.LinesOf(row as JsonObject) is { } lineRows)
                {
                    query ??= [];
                    // Line rows from visibility overwrite matching keys of any element entry
                    // already present, key by key, rather than replacing the whole entry.
                    if (query[element] is not JsonObject target)
                        query[element] = target = [];
                    foreach (var (key, value) in lineRows)
                        target[key] = value?.DeepClone();
                }
            }
        var revealed = ViewHiding.Revealed(view);
        // The per-element colour pass runs only when something could give a colour, sparing a walk
        // over every drawn element otherwise.
        if (elementFilters.Count > 0 || halftonePlan || visibility.HasOverrides || revealed.Count > 0)
            foreach (var id in generated.Cuts.Select(c => c.Element)
                     .Concat(generated.Lines.Select(l => l.Element))
                     .Concat((generated.Fills ?? []).Select(f => f.Element))
                     .Concat((generated.Texts ?? []).Select(t => t.Element))
                     .Distinct())
            {
                if (m.Get(id) is not { } element) continue;
                // The order of this chain is the precedence: forced-visible magenta, then the
                // first filter with a value, then the visibility surface colour, then the halftone
                // grey for storey-shown elements in a plan.
                if (revealed.Contains(id)) elementGiven[id] = "#d33fb0";
                // the first filter that answers with a colour outranks the view's own overrides
                else if (elementFilters.Select(x => x.For(q, view, element)).FirstOrDefault(x => x.HasValue) is { Item2: { } given })
                    elementGiven[id] = given;
                else if (visibility.ColorOf(element) is { } surface)
                    elementGiven[id] = surface;
                else if (halftonePlan && ShowsByStorey(m, view, element) == true)
                    elementGiven[id] = "#9ca3af";
                // Visibility line graphics are added only for elements the query has no entry for
                // yet, so rows already folded in above keep priority.
                if (visibility.LinesOf(element) is { } graphics && query?.ContainsKey(id) != true)
                    (query ??= [])[id] = graphics;
            }
        var penTypes = DraftingResources.Book(m).LineTypes;
        var styleSets = LineStyles.For(spatial?.Attrs["objectStyles"] as JsonObject,
            graphicsJson?["categories"] as JsonObject, query, penTable, scale, penTypes);
        var options = new Zensaren.Drawing.Views.Pens.Options(scale, spec.Hidden, styleSets, categoryGraphics,
            DraftingResources.Patterns(m), 60000, elementGiven, penTable,
            penTypes, ViewStyles.Of(m, view).MinHatchSpacing,
            Standards.TextOf(DraftingResources.Book(m), "standard").Height);
        List<Pen> pens = Pens.Of(generated, hatched, options);
        // AllSurfaces is reset before the surface pieces are built, so nothing from a previous
        // render carries over: the faces of the drawn parts, worked once and shared by every piece.
        List<ViewFaces.Face>? AllSurfaces = null;
        SurfaceHatches.Piece SurfacePiece(ViewSpec pieceSpec, double station, ViewDrawing drawing, int index)
        {
            ViewFaces? scene = null;
            return new(pieceSpec, station, () => scene ??= ViewShadows.Scene(pieceSpec, drawnParts, drawing,
                AllSurfaces ??= ViewFaces.FacesOf(drawnParts.Select((p, i) => (p.Solid, i)).ToList())), index);
        }
        // A view drawn in one piece is treated as a single piece at offset 0.0 holding the whole
        // generation.
        List<SurfaceHatches.Piece> surfacePieces = pieces != null
            ? [.. pieces.Select((p, index) => SurfacePiece(p.Item1, p.Item2, p.Item3, index))]
            : [SurfacePiece(spec, 0.0, generated, 0)];
        bool modelled = spec.Kind != "3d";
        bool surfaces = modelled && !spec.CutOnly;
        List<Pen> surfaced = surfaces
            ? SurfaceHatches.PensOf(m, view, surfacePieces, drawnParts, Background(generated, spec, options),
                new Dictionary<string, string>())
            : [];
        if (surfaces && spec.Kind == "plan" && pieces == null)
            surfaced.AddRange(SurfaceHatches.PlanPensOf(m, view, spec, generated, drawnParts, options));
        var shadow = surfaces ? ViewShadows.PenOf(m, view, surfacePieces) : null;
        int surfaceGap = 0;
        var behindPens = new List<Pen>();
        // Behind-pen order is fills, then the shadow, then the other surface pens, so the shadow
        // lies over the surface fills but under their lines; all of them go ahead of the model
        // pens.
        behindPens.AddRange(surfaced.Where(p => p.Layer == "SURFACE-FILL"));
        if (shadow is not null) behindPens.Add(shadow);
        behindPens.AddRange(surfaced.Where(p => p.Layer != "SURFACE-FILL"));
        pens.InsertRange(surfaceGap, behindPens);
        // the view's active crop holds the pens to its region
        var crop = ViewCrops.ActiveOf(m, view, scale);
        // Clip returns null for a pen wholly outside the crop; OfType drops those.
        if (crop is not null) pens = pens.Select(p => crop.Clip(p, crop.Model)).OfType<Pen>().ToList();
        var frames = Components.DetailsIn(m, view, graphicsJson, spec, q.Services);
        var surfaceSeen = surfaces && spec.Kind != "plan"
            ? new SeenSurfaces(generated, surfacePieces, drawnParts, view.Id)
            : SeenSurfaces.CutsOnly(generated, view.Id);
        var context = new ViewContext(frames, view, spec.Kind, spec.Frame, scale, DraftingResources.Book(m), generated,
            q.Geometry) { Services = q.Services, Query = frames == m ? q : new OverlayQuery(q, frames), Seen = surfaceSeen };
        bool paper = spec.Kind == "paper";
        List<ViewMark> marks = paper ? PaperViews.Marks(q, context)
            : spec.Kind == "3d" ? []   // the model as seen, traced bare — its annotations are drawings
            : [.. Marks(context).Concat(TagMarks(context)).Concat(Location.Marks(context)).Concat(SitePlans.Marks(context))
                .Concat(insets ? Insets.Marks(q, context, print) : [])
                .Concat(Callouts.Marks(context))];
        if (!paper && modelled)
        {
            // the sheet's own words and keys — printed, never pickable
            marks.AddRange(DrawingKeys.Marks(context));
            if (!print) marks.AddRange(RefPlaneMarks(context));
            if (!print) marks.AddRange(ViewBoundaries.Marks(context));
            // the services' annotation drawings; one that fails contributes nothing
            foreach (var drawings in q.Services.All<IViewAnnotations>())
                try { marks.AddRange(drawings.Marks(context)); } catch (CommandException) { }
            // the voids, where the view's style asks for them, and the clashes, where they show
            if (ViewStyles.Of(m, view) is { } style && style.Voids)
                try { marks.AddRange(Coordination.VoidDrawings.Marks(q, context, spec, Pieces(q, view),
                    style.VoidSizes, styleSets,
                    categoryGraphics is null ? null : categoryGraphics.GetValueOrDefault("voids"), marks)); }
                catch (CommandException) { }
            if (Coordination.ClashMarks.Shows(view, print))
                try { marks.AddRange(Coordination.ClashMarks.Marks(q, context, spec, Pieces(q, view))); }
                catch (CommandException) { }
        }

        marks.AddRange(PickMarks(generated, spec.Hidden));
        // an opening's drawn representation is pickable on every piece of the drawing it shows on
        if (!paper && modelled && spec.Kind != "plan")
            marks.AddRange(OpeningPickMarks(q, view, pieces
                ?? [(spec, 0.0, unedited)], visibility));
        // a mark a style hides from this view's kind is off
        marks.RemoveAll(visibility.HidesMark);
        // a drawing recorded `hidden` is drawn but off: the picker toggles it, nothing else re-reads it
        var hiddenHere = ViewHiding.Hidden(view);
        // Marks without an owner compare as the empty string, so they are removed only if the
        // empty string is recorded as hidden.
        if (hiddenHere.Count > 0) marks.RemoveAll(x => hiddenHere.Contains(x.Owner ?? ""));
        // the element(s) forced visible on this view paint magenta
        if (revealed.Count > 0)
            foreach (var mark in marks)
            {
                if (mark.Owner == null) continue;
                // A mark counts as revealed when either its own owner or that owner's owner is
                // forced visible.
                if (!revealed.Contains(mark.Owner))
                {
                    var own = VisibilityGraphics.OwnerOf(m, mark.Owner);
                    if (own is null || !revealed.Contains(own.Id)) continue;
                }
                ViewHiding.Recolor(mark);
            }
        // point cloud slices through a drawing's cut, splat images for a 3d view — a view drawn in
        // several pieces finds neither
        if (pieces is null && modelled && !paper)
            try { marks.AddRange(PointCloudSlices.Marks(context, spec, visibility)); }
            catch (CommandException) { }
        if (!modelled && pieces is null)
            try { marks.AddRange(SplatSheets.Marks(context, spec, visibility, drawnParts)); }
            catch (CommandException) { }
        // Annotation recolouring runs last among the colour passes, after the reveal magenta, so a
        // view's annotation graphics can override it.
        if (visibility.Graphics?["annotations"] is JsonObject { Count: > 0 })
            foreach (var mark in marks) visibility.Recolor(mark);
        if (crop is not null)
        {
            // The crop trims the marks before its own frame is added, so the frame itself is never
            // trimmed.
            crop.Marks(marks);
            if (crop.Crop.Visible) marks.Add(crop.Frame(view.Id));
        }

        var under = new Dictionary<string, Pen>();
        var atop = new Dictionary<string, Pen>();
        // marks with a depth are drawn in depth order; the rest under or over the drawing
        var flat = new List<(ViewMark Mark, double Depth)>();
        var drawn = new List<ViewMark>();
        // A mark's depth is its owner's draw order on this view: below zero behind the drawing, above it over.
        double DepthOf(ViewMark x) => x.Owner is { } o && m.Get(o) is { } oe && DrawOrder.OnView(oe, view.Id) ? DrawOrder.Of(oe) : 0;
        foreach (var mark in marks)
        {
            var depth = DepthOf(mark);
            // A depth of exactly zero counts as no depth: such marks go under or over the whole
            // drawing rather than into the depth runs.
            if (depth != 0) flat.Add((mark, depth));
            else drawn.Add(mark);
        }
        flat = [.. flat.OrderBy(x => x.Depth)];
        behindPens = [];
        var overPens = new List<Pen>();
        // one mark's fills, strokes and texts into a dictionary of pens, one pen per layer, text,
        // width and dash
        void Into(Dictionary<string, Pen> into, ViewMark mark, string fillLayer, bool wholePanel)
        {
            foreach (var (c, fill) in mark.Fills)
            {
                var key = $"FILL:{fill}";
                if (!into.TryGetValue(key, out var p)) into[key] = p = new(fillLayer, null, 0, fill, null);
                p.Loops.AddRange(c);
            }
            var curved = mark.Curves.Count > 0 ? new HashSet<Pen>() : null;
            foreach (var (a, b, layer, width, text, dash) in mark.Lines)
            {
                if (layer == "PICK") continue;
                // construction lines never print
                if (wholePanel && layer == ConstructionLayer) continue;
                // The key carries layer, text, width and dash pattern, so marks sharing all four
                // merge into one pen; a missing dash keys as the empty string, distinct from any
                // real pattern.
                var key = $"{layer}:{text}:{width}:{(dash == null ? "" : string.Join(" ", dash))}";
                if (!into.TryGetValue(key, out var p)) into[key] = p = new(layer, text, width, null, dash);
                p.Segments.Add((a, b));
                // Every line pen this mark touched receives all the mark's curves, so a pen shared
                // by several curved marks collects the curves of each.
                curved?.Add(p);
            }
            if (curved is not null)
                foreach (var pen in curved) pen.Curves.AddRange(mark.Curves);
            foreach (var (box, t) in mark.Texts)
            {
                var key = $"TEXT:{t}";
                if (!into.TryGetValue(key, out var p)) into[key] = p = new("TEXT", t, 0, null, null);
                p.Texts.Add(box);
            }
        }
        // runs of marks on one side of the drawing, nearest last; a filled or imaged mark after
        // lines or texts starts a new run, so it never covers what its run drew before it
        if (withMarks)
        {
            Dictionary<string, Pen>? run = null;
            bool runBehind = false;
            bool isolatedOcclusion = false;
            void EndRun()
            {
                if (run is null) return;
                foreach (var pen in run.Values) (runBehind ? behindPens : overPens).Add(pen);
                run = null;
            }
            foreach (var (mark, away) in flat)
            {
                bool imaged = mark.Fills.Count > 0 || mark.Images.Count > 0;
                // A run ends when the side changes (negative depth is behind) or when a fill or
                // image follows lines or text in the current run; for example depths -2, -1, 3
                // give a behind run and then an over run.
                if (run is null || runBehind != (away < 0) || imaged && isolatedOcclusion)
                {
                    EndRun();
                    run = new Dictionary<string, Pen>();
                    runBehind = away < 0;
                    isolatedOcclusion = false;
                }
                // In print the construction layer is dropped from the marks.
                Into(run!, mark, "DRAFT-FILL", print);
                if (mark.Images.Count > 0)
                {
                    if (!run!.TryGetValue("IMAGE", out var image))
                        run["IMAGE"] = image = new("IMAGE", null, 0, null, null);
                    image.Images.AddRange(mark.Images);
                }
                // Only lines off the pick layer, or texts, make a later fill start a new run;
                // pick-only marks never force one.
                isolatedOcclusion |= mark.Lines.Any(l => l.Layer != "PICK") || mark.Texts.Count > 0;
            }
            EndRun();
        }
        foreach (var mark in withMarks ? drawn : [])
            Into(mark.Under ? under : atop, mark, mark.Under ? "ROOM-FILL" : "DRAFT-FILL", print);
        // underlay first, the rooms over them
        pens.InsertRange(0, under.Values.OrderBy(p => p.Fill == null ? 1 : 0));
        // Behind pens were rebuilt from the depth runs and are placed straight after the
        // under-marks, ahead of the model pens.
        pens.InsertRange(under.Count, behindPens);
        // the images of the marks drawn without depth, under everything else
        if (withMarks && drawn.SelectMany(x => x.Images).ToList() is { Count: > 0 } images)
        {
            var pen = new Pen("IMAGE", null, 0, null, null);
            pen.Images.AddRange(images);
            // The image clip is only set for an unrotated crop, since the clip is an axis-aligned
            // box.
            if (crop is { Turn: 0 })
            {
                var (clipMin, clipMax) = crop.Model;
                pen.Clip = (clipMin.X, clipMin.Y, clipMax.X, clipMax.Y);
            }
            // Image pens sit at index 0, beneath even the under-marks.
            pens.Insert(0, pen);
        }
        pens.AddRange(overPens);
        pens.AddRange(atop.Values.OrderBy(p => p.Fill == null ? 1 : 0));
        if (paper && !print)
            // only the sheet's own underlay, which a print never draws
            pens.InsertRange(0, PaperViews.Underlay(q, view));
        // the marks without depth pick first, then the nearest
        List<ViewMark> picked = [];
        picked.AddRange(drawn);
        // Depth marks were sorted nearest last, so reversing puts the nearest first for picking.
        picked.AddRange(flat.Select(x => x.Mark).Reverse());
        marks = picked;
        List<Vec2> bounds = [];
        if (crop is not null) bounds.AddRange(crop.Corners(crop.Model));
        else if (generated.Bounds is { } g) bounds.AddRange([g.Item1, g.Item2]);
        // With a crop active, marks that belong to the crop's model region are left out of the
        // extent, since the crop's corners already bound it.
        foreach (var mark in marks.Where(x => crop is null || !ViewCrops.Active.OfModel(x)))
        {
            foreach (var (a, b, _, _, _, _) in mark.Lines) bounds.AddRange([a, b]);
            // Text height is in paper millimetres; times scale over 1000 gives model units, so 2.5
            // mm at 1:100 adds 0.25.
            foreach (var (box, _) in mark.Texts) bounds.AddRange([box.At, box.At + new Vec2(0, box.Height * scale / 1000)]);
            // a point cloud slice's corners join the frame the plot fits
            foreach (var image in mark.Images)
                if (image.ImageId.StartsWith("pointcloud:", StringComparison.Ordinal))
                    bounds.AddRange(image.Corners);
        }
        (Vec2, Vec2)? frame = bounds.Count > 0
            ? (new Vec2(bounds.Min(p => p.X), bounds.Min(p => p.Y)), new Vec2(bounds.Max(p => p.X), bounds.Max(p => p.Y)))
            : null;
        // a board view's hosted placements live on the board and print too: the frame takes in the
        // board's bounds
        if (paper && PaperViews.IsBoard(m, view))
        {
            if (PaperViews.Bounds(m, view) is (var lo, var hi))
                frame = frame is (var min, var max)
                    ? (new Vec2(Math.Min(min.X, lo.X), Math.Min(min.Y, lo.Y)),
                       new Vec2(Math.Max(max.X, hi.X), Math.Max(max.Y, hi.Y)))
                    : (lo, hi);
        }
        else if (paper)
            frame = PaperViews.Bounds(m, view);   // the sheet's bounds ARE the view's
        // a plan drawn in one piece carries the outline curves of its pens
        if (spec.Kind == "plan" && !paper && pieces is null)
            OutlineCurves.Attach(m, pens, p => context.Map(p));
        // A section's below depth is reported only when it is under 10000; larger values leave it
        // null.
        double? below = spec.Kind == "section" && spec.Below < 10000 ? spec.Below : null;
        // a section drawn in several pieces records each piece's frame and run
        List<(ViewFrame Frame, double From, double To)>? ranges = null;
        if (spec.Kind == "section" && Pieces(q, view) is { Count: > 1 } swept)
            ranges = [.. swept.Select(p => (p.Item1.Frame, p.Item2, p.Item2 + p.Item1.Span!.Value.Item2))];
        return new Rendered(pens, marks, frame, scale, spec.Kind, null,
            spec.Kind == "plan" ? ViewRanges.Problems(Range(m, view)) : [], edited,
            paper ? null : spec.Frame, below, ranges)
        {
            Window = spec.Span is { } span && spec.Rise is { } rise
                ? (new Vec2(span.Item1, rise.Item1), new Vec2(span.Item2, rise.Item2)) : null,
            Generated = generated,
            Seen = surfaceSeen,
        };
    }
}
