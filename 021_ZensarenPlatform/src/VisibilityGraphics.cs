namespace Zensaren.Platform;

using System.Text.Json.Nodes;
using Zensaren.Alignments;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

/// <summary>
/// Visibility graphics: the model's say-how-to-draw settings. They
/// colour, halftone or hide the model's own writing (dimensions,
/// texts, tags, grids, annotations) by category, and colour, hide
/// or weigh a category's line work (its sub-layers too), in plan
/// or in 3D separately. Elements listed in the view's link take
/// their whole setting from it instead.
/// </summary>
public sealed class VisibilityGraphics
{
    /// <summary>What a rebar entry draws.</summary>
    public static readonly string[] RebarSubs = ["longitudinal", "stirrups", "sets"];

    /// <summary>
    /// Every sub-layer there is, for anything that lists them - the
    /// editor first of all; the real say on how one element is drawn
    /// is the element's own layer assignment, not this.
    /// </summary>
    public static readonly string[] Subcategories =
        ["core", "finishes", "insulation", "membranes", "otherLayers", "reveals", .. RebarSubs];

    /// <summary>Layer-bearing form categories share the same layer-kind tabs.</summary>
    static readonly string[] LayerSubs = ["core", "finishes", "insulation", "membranes", "otherLayers"];

    /// <summary>
    /// Which sub-layer tabs each category shows: layer-bearing
    /// categories their layer kinds, doors and windows their reveals,
    /// rebar its own parts.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> SubcategoriesOf =
        new Dictionary<string, string[]>
        {
            ["walls"] = LayerSubs,
            ["slabs"] = LayerSubs,
            ["roofs"] = LayerSubs,
            ["coverings"] = LayerSubs,
            ["beams"] = LayerSubs,
            ["columns"] = LayerSubs,
            ["other"] = LayerSubs,
            ["doors"] = ["reveals"],
            ["windows"] = ["reveals"],
            ["rebar"] = RebarSubs,
        };

    public static readonly string[] LinkDisplays = ["host", "custom"];

    /// <summary>
    /// The annotation entries: the drafted kinds plus the project's
    /// common graphics - grids, storeys, sections, elevations,
    /// callouts, reference planes and view boundaries.
    /// </summary>
    public static readonly string[] AnnotationCategories =
    [
        "dimensions", "texts", "tags", "roomTags", "grids", "levels", "sections",
        "elevations", "callouts", "refPlanes", "viewBoundaries",
        "legends", "symbols", "keys",
    ];

    readonly IModelView m;
    readonly bool in3d;
    readonly IReadOnlyDictionary<string, ViewFilters.Filter> filters;
    ViewFilters.Matcher matcher;

    /// <summary>
    /// The categories each discipline's 2D view draws its own work
    /// with. With halftone others on, elements outside the set are
    /// drawn grey unless their category row says otherwise.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlySet<string>> DisciplineCategories =
        new Dictionary<string, IReadOnlySet<string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["MEP"] = new HashSet<string>(["mep"]),
            ["Structure"] = new HashSet<string>(["walls", "slabs", "roofs", "columns",
                "beams", "other", "rebar", "formwork", "steelConnections"]),
        };

    Dictionary<string, Entity> referenceHosts;

    public const string DxfImportKey = "dxfImport", DxfImportsKey = "dxfImports";

    /// <summary>The fields a filter row styles cut and surface graphics with.</summary>
    public static readonly string[] FilterGraphicsFields =
        ["cutHatch", "cutFill", "hatchColor", "hatchHalftone", "cutLine", "surfaceHatch", "surfaceFill"];

    /// <summary>Every field a filter row may carry.</summary>
    public static readonly string[] FilterFields =
        ["id", "hidden", "color", "halftone", "transparency", "pen", "pattern", .. FilterGraphicsFields];

    bool? hasFilterGraphics;

    /// <summary>The fields a sub-layer row styles its graphics with.</summary>
    public static readonly string[] SubGraphicsFields =
        ["cutHatch", "fillColor", "lineColor", "lineWeight", "halftone"];

    /// <summary>Every field a sub-layer row may carry.</summary>
    public static readonly string[] SubFields = ["hidden", .. SubGraphicsFields];

    bool? hasSubGraphics;

    public JsonObject Graphics { get; }

    /// <summary>The finish parts (walls, slabs) the view's style doesn't draw.</summary>
    public IReadOnlySet<string> FinishesHidden { get; }

    /// <summary>The view style's structure setting ("all" in 3D).</summary>
    public string Structure { get; }

    public bool FinishElements { get; }

    /// <summary>The elements the view is about, or null for all.</summary>
    public IReadOnlySet<string> Subject { get; private init; }

    /// <summary>Whether what lies outside the subject fades rather than hides.</summary>
    public bool SubjectFaded { get; private init; }

    /// <summary>
    /// Whether an element lies outside the view's subject: grids and
    /// storeys always, otherwise model elements on a storey that are
    /// neither annotations nor drafted in a view.
    /// </summary>
    public bool OutsideSubject(Entity e)
        => Subject != null && !Subject.Contains(e.Id)
            && (e.Class is "IfcGrid" or "IfcBuildingStorey"
                || e.Class != "IfcAnnotation" && e.Str("viewId") == null && Spatial.StoreyOf(m, e.Id) is not null);

    readonly Dictionary<string, IReadOnlyList<LayerBand>> bands = [];
    readonly Dictionary<(string, string), bool> matched = [];

    /// <summary>How vegetation is drawn ("coloured" or "maquette").</summary>
    public string Vegetation { get; private init; } = "coloured";

    readonly Dictionary<string, FilterLook> filterLooks = [];

    VisibilityGraphics(IModelView model, JsonObject graphics, bool in3d,
        IReadOnlySet<string> finishesHidden = null, string structure = "all", bool finishElements = true)
    {
        m = model;
        Graphics = graphics;
        this.in3d = in3d;
        FinishesHidden = finishesHidden ?? new HashSet<string>();
        // In 3D the style's structure setting is ignored and everything is drawn.
        Structure = in3d ? "all" : structure;
        FinishElements = finishElements;
        // Without a graphics set no filters are loaded, so every filter row reads as empty.
        filters = graphics == null
            ? new Dictionary<string, ViewFilters.Filter>()
            : ViewFilters.All(model).ToDictionary(f => f.Id);
    }

    /// <summary>The style of a 2D view, or none.</summary>
    static ViewStyles.Style StyleOf2d(IModelView m, Entity view)
        => view.Class == "ZensarenView" && view.Str("kind") != "3d" ? ViewStyles.Of(m, view) : null;

    /// <summary>
    /// The finish parts a plan, section or elevation view's style
    /// doesn't draw, or none.
    /// </summary>
    static HashSet<string> FinishRule(Entity view, ViewStyles.Style style)
    {
        var kind = view.Str("kind");
        // Only plan, section and elevation views, or views without a kind, hide finishes; any
        // other kind, or a missing style, gives none.
        if (kind is not ("plan" or "section" or "elevation" or null) || style == null) return null;
        HashSet<string> hidden = null;
        foreach (var part in new[] { "walls", "slabs" })
        {
            // The set is made only when a part is actually hidden, so a style that draws every
            // finish gives null, which the constructor turns into an empty set.
            if (!style.DrawsFinishes(kind, part)) (hidden ??= []).Add(part);
        }
        return hidden;
    }

    /// <summary>The filter rows of a rule set, with their filters, in the order they read them.</summary>
    IEnumerable<(ViewFilters.Filter Filter, JsonObject Row)> FiltersOf(JsonObject rules)
        // A row whose filter is gone from the model gives nothing.
        => (rules?["filters"] as JsonArray)?.OfType<JsonObject>()
            .Select(r => ((string)r["id"] is { } id && filters.TryGetValue(id, out var f) ? f : null, r))
            .Where(x => x.Item1 != null)
            .Select(x => (x.Item1, x.r)) ?? [];

    /// <summary>Whether the filter catches the element, remembered per pair.</summary>
    bool Takes(ViewFilters.Filter f, Entity e)
        => matched.TryGetValue((f.Id, e.Id), out var yes)
            ? yes
            : matched[(f.Id, e.Id)] = (matcher ??= new(new ModelQuery(m))).Matches(e, f);

    /// <summary>
    /// Every filter row that catches this element, in the order
    /// they read them.
    /// </summary>
    public IEnumerable<JsonObject> FilterRows(Entity e)
        => FiltersOf(RulesFor(e)).Where(x => Takes(x.Item1, e)).Select(x => x.Item2);

    /// <summary>The visibility graphics a view draws with.</summary>
    public static VisibilityGraphics Of(IModelView m, Entity view)
    {
        var style = StyleOf2d(m, view);
        return new VisibilityGraphics(m, GraphicsSets.Of(m, view), view.Str("kind") == "3d",
            FinishRule(view, style), style?.Layers ?? "all", style?.FinishElements ?? true)
        {
            Subject = ElementViews.SubjectOf(view),
            SubjectFaded = ElementViews.ContextOf(view) == "faded",
            ElementRows = view.Attrs["elementGraphics"] is JsonObject eg && eg.Count > 0 ? eg : null,
            ViewId = view.Id,
            Discipline = style != null && style.HalftonesOthers
                && DisciplineCategories.TryGetValue(style.Discipline ?? "", out var disc) ? disc : null,
            Vegetation = view.Class == "ZensarenView" ? (style ?? ViewStyles.Of(m, view)).Vegetation : "coloured",
        };
    }

    public bool Maquette => Vegetation == "maquette";

    /// <summary>A vegetation shape's maquette geometry where the view asks for it.</summary>
    public ElementGeometry Shaped(IQueryContext q, string id, ElementGeometry g)
        => !Maquette || g == null || !g.VegetationShape ? g : q.MaquetteGeometry(id) ?? g;

    /// <summary>The categories of the view's own discipline when others are halftoned, or none.</summary>
    public IReadOnlySet<string> Discipline { get; private init; }

    /// <summary>
    /// Whether an element is another discipline's work, drawn grey.
    /// Annotations, grids, storeys and drafted elements never are, nor
    /// any whose category row sets its own halftone or line colour.
    /// </summary>
    public bool OutsideDiscipline(Entity e)
    {
        // Drafted elements carry a viewId, which is why that check excludes them.
        if (Discipline == null || e.Class is "IfcAnnotation" or "IfcGrid" or "IfcBuildingStorey"
            || e.Str("viewId") != null) return false;
        var cat = ReferenceLayers.CategoryOf(e);
        if (CategoryRow(e) is { } row
            && (row["halftone"] is JsonValue || (string)row["lineColor"] is { Length: > 0 })) return false;
        // In a structural view, a structural class that isn't used structurally is still someone else's.
        if (cat != null && Discipline.Contains(cat))
            return ReferenceEquals(Discipline, DisciplineCategories["Structure"])
                && StructuralUsage.Classes.Contains(e.Class)
                && !StructuralUsage.ForViews(m, e).Effective
                && Spatial.StoreyOf(m, e.Id) is not null;
        // An element outside the discipline is greyed only when it sits on a storey; elements with
        // no storey are left alone.
        return Spatial.StoreyOf(m, e.Id) is not null;
    }

    /// <summary>Visibility graphics for a graphics set read on its own.</summary>
    public static VisibilityGraphics From(IModelView m, JsonObject graphics, bool in3d)
        => new(m, graphics, in3d);

    static bool True(JsonNode n) => n is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>
    /// The element's own link, or none.
    /// </summary>
    public JsonObject LinkRow(string linkId)
        => linkId == null ? null : Graphics?["links"]?[linkId] as JsonObject;

    public bool HasLinks
        => Graphics?["links"] is JsonObject l && l.Count > 0;

    /// <summary>The host rules - or the element's own link's, when that link's display is custom.</summary>
    public JsonObject RulesFor(Entity e)
        => LinkRow(e.Str("linkId")) is { } r && (string)r["display"] == "custom" ? r : Graphics;

    /// <summary>Whether the element is hidden, with whichever rules (the link's own or the view's own) are read.</summary>
    public bool Hides(Entity e)
    {
        // Superseded elements are hidden before any other rule is read, so no link, category or
        // filter row can bring them back.
        if (Superseded.Hidden(m, e)) return true;
        // Outside the view's subject, unless the subject only fades the rest.
        if (!SubjectFaded && OutsideSubject(e)) return true;
        // The link's own hidden row beats every other say.
        if (LinkRow(e.Str("linkId")) is { } lr && True(lr["hidden"])) return true;
        var rules = RulesFor(e);
        // Plans and sections read the 2D hiding rules, 3D views the 3D ones; the two are never
        // mixed for one element.
        if (in3d ? GraphicsSets.Hides3d(rules, e) : GraphicsSets.Hides(rules, e)) return true;
        // Load-bearing structure only: what doesn't bear load goes, and
        // so do the doors, windows and openings of a host that doesn't.
        if (Structure == "coreLoadBearing"
            && (!ViewStyles.BearsLoad(m, e) || HostOf(e) is { } host && !ViewStyles.BearsLoad(m, host))) return true;
        // WholeSub names the one sub-layer an element belongs to entirely; when that sub-layer's
        // row is hidden, the whole element goes rather than one drawn part.
        if (HiddenSubs(e) is { } subs && ReferenceLayers.WholeSub(m, e) is { } w && True(subs[w]?["hidden"])) return true;
        // A finish the view's style doesn't draw hides too.
        if (FinishesHidden.Count > 0 && FinishOf(e) is { } fin && FinishesHidden.Contains(fin)) return true;
        // The first filter that speaks on hiding settles it.
        return FilterRows(e).Select(r => r["hidden"]).FirstOrDefault(x => x is JsonValue) is { } hidden && True(hidden);
    }

    /// <summary>The host a door, window or opening rides in.</summary>
    Entity HostOf(Entity e)
    {
        // Stored fills: filler -> opening -> host.
        if (m.RelatingOf(e.Id, "IfcRelFillsElement") is { } opening)
            return m.RelatingOf(opening.Id, "IfcRelVoidsElement");
        if (e.Class == "IfcOpeningElement")
            return m.RelatingOf(e.Id, "IfcRelVoidsElement");
        // Doors and windows with stored bodies but no stored fill are
        // paired with their host through the host's exported openings.
        if (e.Class is not ("IfcDoor" or "IfcWindow") || !StoredBodies.Has(e)) return null;
        // The filler to host map is built once on first need by scanning every entity; TryAdd
        // keeps the first host when two claim the same filler.
        if (referenceHosts == null)
        {
            referenceHosts = [];
            foreach (var w in m.Entities)
            {
                if (w.Attrs["ifcOpenings"] is JsonArray)
                {
                    foreach (var f in ReferenceFills.Fillers(w)) referenceHosts.TryAdd(f, w);
                }
            }
        }
        return referenceHosts.GetValueOrDefault(e.Id);
    }

    /// <summary>Whether the element is halftone, by its own link's row or its import's.</summary>
    public bool Halftone(Entity e) =>
        LinkRow(e.Str("linkId")) is { } lr && True(lr["halftone"])
        || e.Str(DxfImportKey) is { } from && ImportRow(from) is { } ir && True(ir["halftone"]);

    /// <summary>One import's row, by id.</summary>
    public JsonObject ImportRow(string id)
        => id == null ? null : Graphics?["imports"]?[id] as JsonObject;

    /// <summary>The annotation entry a drafted mark or element belongs to, or none.</summary>
    public static string AnnotationOf(Entity e, ViewMark mk = null)
        // Part dimensions are read as dimensions whatever they are drawn on.
        => (mk?.Owner?.Contains(":partdim:", StringComparison.Ordinal) ?? false) ? "dimensions" : e.Class switch
        {
            "IfcAnnotation" => e.PredefinedType switch
            {
                "DIMENSION" => "dimensions", "TABLEPART" or "TEXT" or "TABLE" => "texts", "TAG" => "tags", "LEGEND" => "legends", "SYMBOL" => "symbols",
                "NORTHARROW" or "SCALEBAR" => "keys", _ => null,
            },
            "IfcGrid" => "grids", "IfcBuildingStorey" => "levels",
            "IfcSpace" => mk != null && !mk.Under && !mk.Pick ? "roomTags" : null,
            "ZensarenView" => e.Str("kind") switch { "section" => "sections", "elevation" => "elevations", "plane" => "refPlanes", _ => null },
            "ZensarenInset" or "ZensarenCallout" => "callouts",
            "ZensarenViewBoundary" => "viewBoundaries",
            _ => null,
        };

    /// <summary>
    /// The first value the element's filters give a field, in the order
    /// the filters read them.
    /// </summary>
    JsonNode FromFilters(Entity e, string field)
        => FilterRows(e).Select(r => r[field]).FirstOrDefault(x => x != null);

    /// <summary>The category row this element's own kind rides in, from whichever rules (the link's own or the view's own) it's read under.</summary>
    JsonObject CategoryRow(Entity e)
    {
        var r = ReferenceLayers.CategoryOf(e);
        return r == null ? null : RulesFor(e)?["categories"]?[r] as JsonObject;
    }

    /// <summary>
    /// This is a quick yes or no over the view's own rules, links, per-element rows, discipline and
    /// faded subject; it does not read link category rows.
    /// </summary>
    public bool HasOverrides =>
        HasLinks || HasElementGraphics
        || Discipline != null
        || SubjectFaded && Subject != null
        || Graphics?["filters"] is JsonArray fs &&
            fs.OfType<JsonObject>().Any(r => r.Count > 2 || r.Any(kv => kv.Key is not ("id" or "hidden")))
        || ((Graphics?["categories"] as JsonObject)?.Any(c =>
            c.Value?["halftone"] != null || c.Value?["transparency"] != null) ?? false);

    /// <summary>Whether any filter row, the view's or a link's, gives cut or surface graphics.</summary>
    public bool HasFilterGraphics => hasFilterGraphics ??= new[] { Graphics }
        .Concat(((Graphics?["links"] as JsonObject) ?? new())
            .Select(l => l.Value as JsonObject))
        .Any(g => g?["filters"] is JsonArray rows && rows.OfType<JsonObject>().Any(
            r => FilterGraphicsFields.Any(r.ContainsKey)));

    /// <summary>The look the element's filters give it, or null for none.</summary>
    public FilterLook FilterGraphics(Entity e)
    {
        if (!HasFilterGraphics) return null;
        if (filterLooks.TryGetValue(e.Id, out var memo)) return memo;
        JsonObject grows = null;
        var named = new List<string>();
        foreach (var (f, g) in FiltersOf(RulesFor(e)))
        {
            // Rows without any cut or surface field are skipped before matching, so the memoised
            // match in Takes is only paid for rows that could add something.
            if (!FilterGraphicsFields.Any(g.ContainsKey) || !Takes(f, e)) continue;
            var adopted = false;
            foreach (var k in FilterGraphicsFields)
            {
                var v = g[k];
                // Fields merge first-wins: a later filter fills only the fields an earlier one
                // left unset. With filter A giving cutFill and filter B giving cutFill and
                // cutLine, the look takes A's cutFill and B's cutLine, and both names are joined
                // as "A + B".
                if (v != null && grows?.ContainsKey(k) != true)
                {
                    (grows ??= new JsonObject())[k] = v.DeepClone();
                    adopted = true;
                }
            }
            // A filter is named only when it contributed at least one field, so a filter that
            // catches the element but whose fields were all taken earlier stays out of the name
            // list.
            if (adopted) named.Add(f.Name);
        }
        // Caching null as well as a look means an element whose filters give nothing is not
        // re-read either; the memo is per instance and per element id.
        return filterLooks[e.Id] = grows == null ? null : new(grows, string.Join(" + ", named));
    }

    /// <summary>
    /// The view's own per-element rows (id -> row), or none.
    /// </summary>
    public JsonObject ElementRows { get; private init; }

    public bool HasElementGraphics => ElementRows != null;

    public JsonObject ElementRow(string id)
        => ElementRows?[id] as JsonObject;

    /// <summary>
    /// The colour an element is drawn in, or null for its own: grey
    /// when faded outside the subject or halftoned by its own row;
    /// otherwise the first filter that gives a colour or halftone;
    /// then its category's halftone, another discipline's work, or
    /// its link's or import's halftone.
    /// </summary>
    public string ColorOf(Entity e) =>
        SubjectFaded && OutsideSubject(e) ? "#9ca3af" :
        True(ElementRow(e.Id)?["halftone"]) ? "#9ca3af" :
        FilterRows(e).Select(r =>
        {
            // Only seven-character colours, such as "#1a2b3c", are taken; other strings fall
            // through to the row's halftone.
            if ((string)r["color"] is { Length: 7 } c) return c;
            return True(r["halftone"]) ? "#9ca3af" : null;
        }).FirstOrDefault(c => c != null)
        // The category's halftone rides the same grey.
        ?? (True(CategoryRow(e)?["halftone"]) ? "#9ca3af"
        : OutsideDiscipline(e) ? "#9ca3af"
        : Halftone(e) ? "#9ca3af" : null);

    /// <summary>
    /// The pen and pattern the element's filters give it, as a Lines
    /// entry for both cuts and projections; none when they give neither.
    /// </summary>
    public JsonObject LinesOf(Entity e)
    {
        var pen = Json.Number(FromFilters(e, "pen"));
        var pattern = (string)FromFilters(e, "pattern");
        JsonObject Spec()
        {
            var o = new JsonObject();
            // The pen is truncated to an integer; 2.7 becomes 2.
            if (pen != null) o["pen"] = (int)pen.Value;
            if (pattern != null) o["pattern"] = pattern;
            return o;
        }
        // When neither is given, nothing is returned, so both entries are only built when
        // something is set.
        if (pen == null && pattern == null) return null;
        return new()
        {
            ["cut"] = Spec(),
            ["projection"] = Spec(),
        };
    }

    /// <summary>
    /// The element's drawn opacity: from the first filter's transparency,
    /// else its category's (percent, clamped to 5%..100% opaque); grey
    /// elements without one are drawn at 35%; otherwise none.
    /// </summary>
    public double? OpacityOf(Entity e)
    {
        var percent = Json.Number(FromFilters(e, "transparency"))
            ?? Json.Number(CategoryRow(e)?["transparency"]);
        // Transparency is a percent: 30 gives 0.7 opacity, 100 or more gives the 0.05 floor. Zero
        // or less is treated as unset and falls through to the grey check.
        if (percent is > 0) return Math.Clamp(1 - percent.Value / 100, 0.05, 1);
        // 0.35 is given only when the element's colour is the halftone grey.
        return ColorOf(e) == "#9ca3af" ? 0.35 : null;
    }

    /// <summary>
    /// The colour an annotation category's entry gives its marks, grey
    /// for halftone, or none for the mark's own.
    /// </summary>
    public string AnnotationColor(string category)
    {
        var row = Graphics?["annotations"]?[category] as JsonObject;
        if (row == null) return null;
        return (string)row["color"] is { Length: 7 } c ? c
            : True(row["halftone"]) ? "#9ca3af" : null;
    }

    /// <summary>The view's detail level, or none.</summary>
    public int? DetailLevel => PlanDetail.LodOf(Graphics?["detailLevel"]);

    /// <summary>
    /// Recolours one drafted mark's graphics (lines, texts, fills) with
    /// the colour its annotation category's entry gives, if any.
    /// </summary>
    public void Recolor(ViewMark mk)
    {
        // A mark is recoloured only when its owner resolves, the owner falls into an annotation
        // entry, and that entry gives a colour or halftone.
        if (OwnerOf(m, mk.Owner) is not { } owner || AnnotationOf(owner, mk) is not { } cat
            || AnnotationColor(cat) is not { } color) return;
        // Each item is read, changed and written back by index because the lists hold copies, so
        // changing the read item alone would not reach the list.
        for (int i = 0; i < mk.Lines.Count; i++) { var l = mk.Lines[i]; l.Color = color; mk.Lines[i] = l; }
        for (int i = 0; i < mk.Texts.Count; i++) { var t = mk.Texts[i]; t.Color = color; mk.Texts[i] = t; }
        for (int i = 0; i < mk.Fills.Count; i++) { var f = mk.Fills[i]; f.Color = color; mk.Fills[i] = f; }
    }

    /// <summary>Whether a detail-set is hidden.</summary>
    public bool HidesDetailSet(string set) => HidesDetailSet(Graphics, set);

    /// <summary>
    /// Whether a detail-set is hidden, for one graphics-set read on
    /// its own.
    /// </summary>
    public static bool HidesDetailSet(JsonObject graphics, string set)
        => True(graphics?["detailSets"]?[set]?["hidden"]);

    public bool HidesAnnotation(string category)
        => True(Graphics?["annotations"]?[category]?["hidden"]);

    /// <summary>The view the marks belong to, when scoping applies.</summary>
    public string ViewId { get; private init; }

    /// <summary>Whether only the view's own annotations are drawn.</summary>
    public bool OwnAnnotationsOnly => True(Graphics?["ownAnnotationsOnly"]);

    /// <summary>Whether a mark belongs to another view's drafting.</summary>
    public bool Foreign(Entity e, ViewMark mk) =>
        ViewId != null
        && AnnotationOf(e, mk) != null
        // Component-detail copies count as the view's own.
        && e.Str("viewId") is { } vv && vv != ViewId && vv != "component-detail"
        && mk.Data?["via"] == null;

    /// <summary>
    /// The sub-layer rows of the element's category, when any of them hides.
    /// </summary>
    public JsonObject HiddenSubs(Entity e)
    {
        var r = ReferenceLayers.CategoryOf(e);
        if (r == null || RulesFor(e)?["categories"]?[r]?["sub"] is not JsonObject subs) return null;
        return subs.Any(s => True(s.Value?["hidden"])) ? subs : null;
    }

    /// <summary>A weight value as text: a string as it stands, a number in the invariant culture, or none.</summary>
    public static string WeightText(JsonNode n)
        => (n as JsonValue) is { } v && v.TryGetValue<string>(out var t) ? t
            : Json.Number(n) is { } d
                ? d.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : null;

    /// <summary>Whether a sub-layer row gives any graphics at all.</summary>
    static bool GivesGraphics(JsonNode row)
        => row is JsonObject o && SubGraphicsFields.Any(o.ContainsKey);

    /// <summary>Whether any sub-layer row gives graphics, so the costly
    /// read can be skipped otherwise.</summary>
    public bool HasSubGraphics => hasSubGraphics ??= Rows(Graphics)
        .Concat(((Graphics?["links"] as JsonObject) ?? new())
            .Select(l => l.Value as JsonObject))
        .Any(g => g?["categories"] is JsonObject cs
            && cs.Any(c => c.Value?["sub"] is JsonObject subs
                && subs.Any(x => GivesGraphics(x.Value))));

    static IEnumerable<JsonObject> Rows(JsonObject g)
    {
        yield return g;
        foreach (var r in (g?["filters"] as JsonArray) ?? [])
            if (r is JsonObject o) yield return o;
    }

    /// <summary>
    /// The sub-layer row that styles one drawn part, with its category
    /// row, from whichever rules (the link's own or the view's own)
    /// it's read under.
    /// </summary>
    public (JsonObject row, JsonObject rules)? SubGraphics(Entity e, string partKey)
    {
        if (!HasSubGraphics) return null;
        var r = ReferenceLayers.CategoryOf(e);
        if (r == null || RulesFor(e)?["categories"]?[r] is not JsonObject cat
            || cat["sub"] is not JsonObject subs) return null;
        return SubOf(e, partKey) is { } s && subs[s] is JsonObject row && GivesGraphics(row) ? (row, cat) : null;
    }

    /// <summary>
    /// Whether one drawn part of an element is hidden: by the view
    /// style's structure or finish settings (cut parts only), or by its
    /// sub-layer's hidden row.
    /// </summary>
    public bool HidesPart(Entity e, string partKey, bool cut = true)
    {
        // Structure and finish settings apply only to cut parts and only when a part key is given;
        // projected parts answer to the sub-layer rows alone.
        if (cut && Structure != "all" && partKey != null
            && !ViewStyles.Draws(m, Structure, e.Id, partKey, bands, FinishElements)) return true;
        if (cut && FinishesHidden.Count > 0 && partKey != null
            && ReferenceLayers.CategoryOf(e) is { } cat
            && FinishesHidden.Contains(cat) && SubOf(e, partKey) == "finishes") return true;
        return HiddenSubs(e) is { } subs && SubOf(e, partKey) is { } s && True(subs[s]?["hidden"]);
    }

    /// <summary>The finish part (walls or slabs) a finish element falls under, or none.</summary>
    string FinishOf(Entity e)
    {
        if (e.Class == "ZensarenRoomFinish")
            return e.Str("part") switch { "walls" => "walls", "floor" => "slabs", _ => null };
        if (e.Class == "ZensarenFinishZone")
            return e.PredefinedType switch
            {
                "CLADDING" when m.Get(e.Str("hostId") ?? "")?.Class == "IfcWall" => "walls",
                "FLOORING" => "slabs",
                _ => null,
            };
        // A wall or slab that is wholly a finish layer.
        var r = ReferenceLayers.CategoryOf(e);
        // A wall or slab counts only when its whole sub-layer is finishes.
        return r is "walls" or "slabs"
            && ReferenceLayers.WholeSub(m, e) == "finishes" ? r : null;
    }

    /// <summary>
    /// The sub-layer a drawn part falls into: reveals by their key,
    /// layer:N by the element's drawn layer bands (or, without them,
    /// by the reference layers); none otherwise.
    /// </summary>
    public string SubOf(Entity e, string partKey)
    {
        if (partKey == null) return null;
        // Any key that begins with "reveal" counts as a reveal, whatever follows.
        if (partKey.StartsWith("reveal", StringComparison.Ordinal)) return "reveals";
        // Only keys of the form "layer:N" with N an integer in the invariant culture go on;
        // "layer:x" or a missing number gives null.
        if (!partKey.StartsWith("layer:", StringComparison.Ordinal)
            || !int.TryParse(partKey.AsSpan(6),
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out var i)) return null;
        // Drawn bands are looked up once per element and kept even when null, and a null list
        // makes the lookup fall back to the reference layers.
        if (!bands.TryGetValue(e.Id, out var list)) bands[e.Id] = list = LayerSets.DrawnBandsOf(m, e.Id);
        return list == null ? ReferenceLayers.SubOfPart(m, e, partKey)
            : i >= 0 && i < list.Count ? LayerSets.SubOf(m, list[i]) : null;
    }

    /// <summary>
    /// The element an owner name refers to - a whole element id, or an
    /// id followed by ':' or '#' and more, read back to the element.
    /// </summary>
    public static Entity OwnerOf(IModelView m, string owner)
    {
        if (owner == null) return null;
        // The whole name is tried first, so an id that itself contains ':' or '#' still resolves.
        if (m.Get(owner) is { } own) return own;
        var cut = owner.IndexOfAny([':', '#']);
        // A separator at the very start gives no element, since cut must be above zero;
        // "w1:layer:2" reads back to "w1".
        return cut > 0 ? m.Get(owner[..cut]) : null;
    }

    /// <summary>Whether a drafted mark is hidden by its category entry, scoping, its imported file, its link or its owner.</summary>
    public bool HidesMark(ViewMark mk)
    {
        // A mark whose owner cannot be found is never hidden here.
        if (OwnerOf(m, mk.Owner) is not { } owner) return false;
        if (AnnotationOf(owner, mk) is { } a && HidesAnnotation(a)) return true;
        // Only the view's own annotations: the other views' drafting stays out.
        if (OwnAnnotationsOnly && Foreign(owner, mk)) return true;
        // A DXF-imported entity: its import row, or its layer's row there.
        if (owner.Str(DxfImportKey) is { } from && ImportRow(from) is { } ir &&
            (True(ir["hidden"]) || owner.Str("layer") is { } layer
                && True(ir["layers"]?[layer]?["hidden"]))) return true;
        // An imported image: the view hides the import as a whole.
        if (owner.Class == "ZensarenViewImage" && True(ImportRow(owner.Id)?["hidden"])) return true;
        // Annotations other than drafts answer only to their link.
        if (owner.Class == "IfcAnnotation" && owner.PredefinedType != "DRAFT")
            return LinkRow(owner.Str("linkId")) is { } lr && True(lr["hidden"]);
        return Hides(owner);
    }

    /// <summary>
    /// The cut and surface graphics an element's filters give it, with
    /// the names of the filters that gave them and a key for comparing looks.
    /// </summary>
    public sealed record FilterLook(JsonObject Row, string Names)
    {
        /// <summary>
        /// The key is the row's JSON text, taken once, so looks with the same fields in the same
        /// order compare equal.
        /// </summary>
        public string Key { get; } = Row.ToJsonString();

        public bool Gives(string field) => Row.ContainsKey(field);
    }
}
