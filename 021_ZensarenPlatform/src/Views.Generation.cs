using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Platform;

/// Generates a view drawing from an authored view entity.
public static partial class Views
{
    /// <summary>
    /// Drops the pieces and parts; a result with no spec comes back with null drawing and spec.
    /// </summary>
    public static (ViewDrawing Drawing, ViewSpec Spec, string Warning) Generate(IQueryContext q, Entity view)
        => GenerateWith(q, view) is var (d, s, w, _, _) ? (d, s, w) : default;

    /// <summary>The spec a view is drawn by (its kind, frame and bands), worked from the parts it gathers without
    /// drawing them; null when the view cannot be drawn.</summary>
    public static ViewSpec? SpecOf(IQueryContext q, Entity view)
        => PaperViews.Is(view) ? PaperSpec
            : view.Str("kind") == "drafting" ? DraftingSpec
            : view.Str("kind") == "3d" ? View3dDrawings.Prepare(q.Model, view, Gather(q, view).Parts, q.Services).Spec
            : Spec(q.Model, view, Gather(q, view).Parts, q.Services).Spec;

    // The drawing, its spec and warning, plus the parts as handed back to the caller and, for a section torn into pieces, each piece's drawing at its station.
    static (ViewDrawing? Drawing, ViewSpec? Spec, string? Warning,
        List<DrawPart> Parts, List<(ViewSpec Spec, double Station, ViewDrawing Drawing)>? Pieces) GenerateWith(IQueryContext q, Entity view)
    {
        if (PaperViews.Is(view))
            return (new ViewDrawing([], [], null, null, null), PaperSpec, null, [], null);
        if (view.Str("kind") == "drafting")
            return (new ViewDrawing([], [], null, null, null), DraftingSpec, null, [], null);
        var silhouettes = new List<DrawSilhouette>();
        var outlines = new List<DLine>();
        var (parts, symbols, fillParts, textParts) = Gather(q, view, silhouettes, outlines);
        ViewSpec? spec;
        string? warning = null;
        if (view.Str("kind") == "3d")
        {
            // A 3D view is drawn as plain geometry: no symbols, fills, texts or silhouettes.
            (spec, parts) = View3dDrawings.Prepare(q.Model, view, parts, q.Services);
            symbols = [];
            fillParts = [];
            textParts = [];
            silhouettes.Clear();
        }
        else
            (spec, warning) = Spec(q.Model, view, parts, q.Services);
        // Parts drawn only by their silhouette are left out of the parts handed back
        var drawingParts = parts.Any(p => p.BySilhouette) ? parts.Where(p => !p.BySilhouette).ToList() : parts;
        // With no spec there is no drawing, but the warning and the parts are still handed back.
        if (spec == null)
            return (null, null, warning, drawingParts, null);
        var keys = new Dictionary<string, string>();
        var joins = ViewStyles.Of(q.Model, view).Joins;
        Func<DrawPart, string> seamKey = p => PartSeamKey(q.Model, p, joins, keys);
        // A section torn into pieces is stitched back from the piece drawings, each shifted to its station
        ViewDrawing drawn;
        List<(ViewSpec Spec, double Station, ViewDrawing Drawing)>? pieces = null;
        // Only a section with more than one piece is stitched; a single cut or none falls back to
        // drawing the whole spec.
        if (spec.Kind == "section" && Pieces(q, view) is { Count: > 1 } ps)
        {
            pieces = new(ps.Count);
            foreach (var (pspec, station) in ps)
                pieces.Add((pspec, station, Generator.Draw(parts, pspec, symbols, seamKey, silhouettes)));
            // Each piece is drawn in its own frame, so it is shifted by its station before
            // joining; without the shift the pieces would overlap.
            drawn = ViewDrawing.Join([.. pieces.Select(p => p.Drawing.Shifted(p.Station))]);
        }
        else drawn = Generator.Draw(parts, spec, symbols, seamKey, silhouettes);
        // A plan carries the gathered fills and texts
        if (spec.Kind == "plan" && (fillParts.Count > 0 || textParts.Count > 0))
            drawn = drawn with { Fills = fillParts, Texts = textParts };
        // and the gathered outlines.
        if (spec.Kind == "plan" && outlines.Count > 0)
            drawn = drawn with { Outlines = outlines };
        return (drawn, spec, null, drawingParts, pieces);
    }

    // The pieces of a torn section: each cut's spec and its station; empty when the view is no section or has no path.
    public static List<(ViewSpec Spec, double Station)> Pieces(IQueryContext q, Entity view)
    {
        var pieces = new List<(ViewSpec Spec, double Station)>();
        if (view.Str("kind") != "section")
            return pieces;
        var path = SectionPaths.Resolve(q.Model, q.Services, view).Item1;
        if (path == null)
            return pieces;
        var (cuts, cutsFlag) = SectionPaths.Cuts(view, path);
        var hidden = ShowsHidden(Spatial.Project(q.Model), "section", view.Str("hiddenLines"));
        // A view without a depth is cut 10000 deep.
        var depth = view.NumOrNull("depth") ?? 10000;
        foreach (var cut in cuts)
            pieces.Add((Seeing(q.Model, view, ViewSpec.Section(cut.A, cut.B, depth, hidden, cutsFlag), 0), cut.Station));
        return pieces;
    }

    // The seam key of a material and class, cached per pair.
    public static string SeamKeyOf(IModelView m, string? material, string? ifcClass, Dictionary<string, string> cache)
    {
        var key = material + "|" + ifcClass;
        if (cache.TryGetValue(key, out var seamKey))
            return seamKey;
        // A material that is null or not found in the model resolves to null, and the seam key is
        // then taken from the class alone.
        var resolved = material != null && m.Get(material) is { } entity
            ? MaterialGraphics.Resolve(entity, "elevation", null, false, null, MaterialStandards.Of(m), null)
            : null;
        // The cache key joins material and class with a bar, so a null material and a null class
        // each count as empty text in the key.
        return cache[key] = MaterialDrawing.SeamKey(resolved, ifcClass);
    }

    // Elements drawn only beyond the cut get a grey pen, unless they already have a colour.
    static Pens.Options Background(ViewDrawing drawing, ViewSpec spec, Pens.Options options)
    {
        // Plans and views with no beyond range keep their options unchanged.
        if (spec.Kind == "plan" || spec.BeyondFrom == null)
            return options;
        var near = drawing.Lines.Where(l => l.Role != "beyond").Select(l => l.Element).ToHashSet();
        // An element with any non-beyond line counts as near, so only elements seen solely beyond
        // the cut are greyed; one drawn both ways keeps its pen.
        var beyond = drawing.Lines.Where(l => l.Role == "beyond" && !near.Contains(l.Element)).Select(l => l.Element).ToHashSet();
        if (beyond.Count == 0)
            return options;
        // The element colours are copied into a new dictionary so the passed options are not
        // changed.
        var colors = options.ElementColors?.ToDictionary(kv => kv.Key, kv => kv.Value) ?? new Dictionary<string, string>();
        foreach (var element in beyond)
            colors.TryAdd(element, "#9ca3af");
        return options with { ElementColors = colors };
    }
    /// <summary>The key a drawn part's seams join by (<see cref="SeamKeyOf"/>); with the view style's joins
    /// off, parts join only within their own element, as their cut faces do. Null keeps a part apart.</summary>
    static string? PartSeamKey(IModelView m, DrawPart p, bool joins, Dictionary<string, string> cache)
        => SeamKeyOf(m, p.Material, p.Class, cache) is not { } key ? null : joins ? key : key + "\0" + p.Element;

    /// <summary>Every part, symbol, fill and text the view draws: the geometry of each element the view shows
    /// (not hidden on it, by its graphics, by a filter or, on a plan, by the storeys it shows), part by part as
    /// its graphics, part filters and level of detail keep them; its 3D lines; and on a plan its plan items at
    /// the view's detail. An element drawn by its silhouettes hands them to <paramref name="silhouettes"/>
    /// and its parts are marked as drawn by them.</summary>
    static (List<DrawPart> Parts, List<DrawSymbol> Symbols, List<DFill> Fills, List<DText> Texts) Gather(
        IQueryContext q, Entity view, List<DrawSilhouette>? silhouettes, List<DLine>? outlines)
    {
        var m = q.Model;
        var kind = view.Str("kind") ?? "plan";
        var plan = kind == "plan";
        var vg = VisibilityGraphics.Of(m, view);
        var hidden = ViewHiding.Hidden(view);
        var filters = q.Services.All<IViewElementFilter>();
        var partFilters = q.Services.All<IViewPartFilter>();
        var lod = ViewDetail.Of(m, view, vg);
        var planDetail = PlanDetail.Of(view.NumOrNull("scale") ?? 100);
        var scale = view.NumOrNull("scale") ?? 100;
        // On a plan: the storey it shows and its cut, metres above that storey, for the services that re-make plan items.
        var storey = plan ? m.Get(view.Str("storeyId") ?? "") : null;
        var cut = view.NumOrNull("cutHeight") ?? DefaultCut;
        var spans = q.Services.All<IStoreySpans>();
        var atCut = q.Services.All<IPlanAtCut>();
        var inView = q.Services.All<IPlanInView>();
        List<DrawPart> parts = []; List<DrawSymbol> symbols = []; List<DFill> fills = []; List<DText> texts = [];
        foreach (var e in m.Entities)
        {
            // Openings are voids and spaces are rooms: neither is drawn as a body.
            if (e.Class is "IfcOpeningElement" or "IfcSpace" || hidden.Contains(e.Id) || vg.Hides(e)) continue;
            if (filters.Any(f => f.For(q, view, e) is { Hide: true })) continue;
            // An element spanning storeys (a lift) belongs to every storey it crosses.
            var span = storey is null ? null : spans.FirstOrDefault(x => x.Handles(e) && x.On(m, e, storey));
            if (plan && span is null && ShowsByStorey(m, view, e) is null) continue;
            if (vg.Shaped(q, e.Id, q.Geometry(e.Id)) is not { } g) continue;
            var bySilhouette = silhouettes is not null && !plan && g.Silhouettes is { Count: > 0 };
            if (bySilhouette) silhouettes!.AddRange(g.Silhouettes!.Select(x => new DrawSilhouette(x, e.Id, e.Class)));
            foreach (var p in g.Parts)
            {
                // A part made without a solid and without a mesh to build one from has no body.
                if (!p.HasSolid && p.Mesh is null) continue;
                if (p.Key is { } key && (vg.HidesPart(e, key) || !PlanDetail.Shows(e.Class, key, lod)
                    || partFilters.Any(f => f.Hides(q, view, e, key)))) continue;
                parts.Add(new DrawPart(p.Solid, e.Id, e.Class, p.Key, p.Material, p.CutInPlan) { BySilhouette = bySilhouette });
            }
            foreach (var line in g.Lines ?? [])
                symbols.Add(new DrawSymbol([], false, e.Id, e.Class, "projection") { Points3 = line });
            if (!plan) continue;
            // Its plan on this storey, else at this cut, else its own; then as each service re-makes it for this view.
            var planItems = span?.PlanOn(m, e, storey!) ?? atCut.FirstOrDefault(x => x.Handles(e))?.PlanAt(m, e, cut) ?? g.Plan ?? [];
            foreach (var x in inView.Where(x => x.Handles(e))) planItems = x.PlanIn(m, view, e, planItems);
            foreach (var planItem in planItems)
            {
                if (!planItem.At(planDetail)) continue;
                var item = planItem.OnPaper(scale);
                switch (item.Kind)
                {
                    // Contours (the major ones heavy) and the terrain's edge, a coverage's reach, a lift's tube walls (cut)
                    // and landing door, a run's centre line: each a line like a symbol's; a dashed one hidden.
                    case "symbol" or "outline" or "cut" or "heavy" or "overhead" or "contour" or "contourMajor" or "terrainEdge"
                        or "reach" or "wall" or "door" or "line" or "dashed" when item.Points.Count >= 2:
                        var symbol = new DrawSymbol(item.Points, item.Closed, e.Id, e.Class,
                            item.Kind switch { "cut" or "heavy" or "wall" or "contourMajor" => "cut", "overhead" => "overhead", "dashed" => "hidden", _ => "projection" }, item.Style);
                        symbols.Add(symbol);
                        // An outline is also handed over as the element's outline.
                        if (item.Kind == "outline")
                            outlines?.AddRange(Enumerable.Range(0, item.Closed ? item.Points.Count : item.Points.Count - 1).Select(i =>
                                new DLine(item.Points[i], item.Points[(i + 1) % item.Points.Count], symbol.Role, e.Id, e.Class, Own: item.Style)));
                        break;
                    case "fill" when item.Points.Count >= 3:
                        fills.Add(new DFill([[.. item.Points]], e.Id, e.Class, item.Style?.Color ?? g.LineColor ?? "#d0d0d0"));
                        break;
                    case "text" when item.Text is { Length: > 0 } text && item.Points.Count > 0:
                        texts.Add(new DText(item.Points[0], text, item.TextHeight > 0 ? item.TextHeight : null, item.TextAngle,
                            e.Id, e.Class, item.Style?.Color ?? "#000000"));
                        break;
                }
            }
        }
        return (parts, symbols, fills, texts);
    }
}
