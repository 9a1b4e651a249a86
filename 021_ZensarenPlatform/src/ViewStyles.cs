using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

public static class ViewStyles
{
    public sealed record Style(string Id, string Name, string? Discipline, string Layers, bool Joins,
        bool Overhead, bool Ifc2d = true, bool Voids = false, bool VoidSizes = true,
        bool FinishHatch = true, bool SurfaceHatch = true, string Entourage = "outline", string? EntourageFill = null,
        string? GraphicsSet = null, int Detail = 350,
        bool WallFinishesPlan = true, bool WallFinishesSection = true,
        bool FloorFinishesPlan = true, bool FloorFinishesSection = true,
        string? LayersPlan = null, string? LayersSection = null,
        bool FinishElements = true, double MinHatchSpacing = 0.7, SmallScaleCut? SmallScaleCut = null,
        string? MaterialGraphicsSet = null,
        string Beyond = "full", double NearDepth = 1.0, bool? HalftoneOthers = null,
        string Vegetation = "coloured", bool FloorHatch = false)
    {
        /// <summary>Whether the style halftones the other disciplines: its own value, or true for an
        /// MEP style.</summary>
        public bool HalftonesOthers => HalftoneOthers ?? string.Equals(Discipline, "MEP", StringComparison.OrdinalIgnoreCase);

        /// <summary>The layers of one view with the style's own page variations laid over them: a plan
        /// uses LayersPlan, a section or an elevation LayersSection, and any other kind Layers.</summary>
        public string LayersFor(string? viewKind) => (viewKind switch
        {
            "plan" or null => LayersPlan,
            "section" or "elevation" => LayersSection,
            _ => null,
        }) ?? Layers;

        public JsonObject ToJson() => WithSet(new JsonObject
        {
            ["id"] = Id, ["name"] = Name, ["discipline"] = Discipline,
            ["layers"] = Layers, ["joins"] = Joins, ["overhead"] = Overhead, ["ifc2d"] = Ifc2d,
            ["voids"] = Voids, ["voidSizes"] = VoidSizes, ["finishHatch"] = FinishHatch,
            ["floorHatch"] = FloorHatch, ["surfaceHatch"] = SurfaceHatch, ["entourage"] = Entourage,
            ["entourageFill"] = EntourageFill, ["detail"] = Detail,
            ["wallFinishesPlan"] = WallFinishesPlan, ["wallFinishesSection"] = WallFinishesSection,
            ["floorFinishesPlan"] = FloorFinishesPlan, ["floorFinishesSection"] = FloorFinishesSection,
            ["minHatchSpacing"] = MinHatchSpacing,
        });

        /// <summary>
        /// Whether a view of this kind draws the finishes of this `category` ("walls"/"slabs"): a plan
        /// by the plan fields, a section or an elevation by the section fields, any other kind always.
        /// </summary>
        public bool DrawsFinishes(string? viewKind, string category)
        {
            // A null kind counts as a plan. Kinds other than plan, section and elevation always
            // draw finishes, and so do categories other than walls and slabs.
            bool plan = viewKind is null or "plan";
            if (!plan && viewKind is not "section" and not "elevation") return true;
            return category == "walls" ? (plan ? WallFinishesPlan : WallFinishesSection)
                 : category == "slabs" ? (plan ? FloorFinishesPlan : FloorFinishesSection) : true;
        }

        /// <summary>The fields written only when they differ from their defaults.</summary>
        private JsonObject WithSet(JsonObject o)
        {
            // Only non-default values are stored, which keeps saved styles short. From restores
            // each missing field to the same default.
            if (GraphicsSet is not null) o["graphicsSet"] = GraphicsSet;
            if (LayersPlan is not null) o["layersPlan"] = LayersPlan;
            if (LayersSection is not null) o["layersSection"] = LayersSection;
            if (!FinishElements) o["finishElements"] = false;
            if (SmallScaleCut is not null) o["smallScaleCut"] = SmallScaleCut.ToJson();
            if (MaterialGraphicsSet is not null) o["materialGraphicsSet"] = MaterialGraphicsSet;
            if (Beyond != "full") o["beyond"] = Beyond;
            // This compares with a tolerance, so a near depth that differs from 1.0 only by
            // rounding is not written.
            if (Math.Abs(NearDepth - 1.0) > 1e-9) o["nearDepth"] = NearDepth;
            if (HalftoneOthers is { } h) o["halftoneOthers"] = h;
            if (Vegetation != "coloured") o["vegetation"] = Vegetation;
            return o;
        }

        public static Style From(JsonObject o)
        {
            string? layers = (string?)o["layers"];
            // A style stored without finishHatch or surfaceHatch gets it on only when it is not
            // structural, MEP or coordination, by discipline or by the built-in id. This matches
            // the built-in defaults, so an older style keeps drawing as before.
            bool architecturalByDefault = !((string?)o["discipline"] == "Structure" || (string?)o["discipline"] == "MEP"
                || (string?)o["id"] is "structural" or "mep" or "coordination");
            return new Style((string?)o["id"] ?? "", (string?)o["name"] ?? "Style",
                (string?)o["discipline"],
                layers is not null && LayerModes.Contains(layers) ? layers : "all",
                o["joins"] is not JsonValue j || !j.TryGetValue<bool>(out var jv) || jv,
                o["overhead"] is not JsonValue k || !k.TryGetValue<bool>(out var kv) || kv,
                o["ifc2d"] is not JsonValue z || !z.TryGetValue<bool>(out var zv) || zv,
                o["voids"] is JsonValue v && v.TryGetValue<bool>(out var vv) && vv,
                o["voidSizes"] is not JsonValue vs || !vs.TryGetValue<bool>(out var vsv) || vsv,
                o["finishHatch"] is JsonValue fh && fh.TryGetValue<bool>(out var fhv) ? fhv : architecturalByDefault,
                o["surfaceHatch"] is JsonValue sh && sh.TryGetValue<bool>(out var shv) ? shv : architecturalByDefault,
                (string?)o["entourage"] is { } en && EntourageModes.Contains(en) ? en : "outline",
                FillOf(o["entourageFill"]),
                (string?)o["graphicsSet"] is { Length: > 0 } gs ? gs : null,
                PlanDetail.LodOf(o["detail"]) ?? ((string?)o["discipline"] == "Structure" || (string?)o["id"] == "structural" ? 400 : 350),
                On(o["wallFinishesPlan"]), On(o["wallFinishesSection"]),
                On(o["floorFinishesPlan"]), On(o["floorFinishesSection"]),
                Mode(o["layersPlan"]), Mode(o["layersSection"]),
                On(o["finishElements"]), Spacing(o["minHatchSpacing"]) ?? 0.7,
                SmallScaleCut.Read(o["smallScaleCut"], null),
                (string?)o["materialGraphicsSet"] is { Length: > 0 } ms ? ms : null,
                (string?)o["beyond"] is { } bm && BeyondModes.Contains(bm) ? bm : "full",
                Json.Number(o["nearDepth"]) is { } nd && nd >= 0 && double.IsFinite(nd) ? nd : 1.0,
                Own(o["halftoneOthers"]),
                (string?)o["vegetation"] is { } vv2 && VegetationModes.Contains(vv2) ? vv2 : "coloured",
                o["floorHatch"] is JsonValue fk && fk.TryGetValue<bool>(out var fkv) && fkv);
        }

        /// <summary>A hatch spacing on paper, 0 or more, or null when the value is no such
        /// thing.</summary>
        internal static double? Spacing(JsonNode? n) =>
            Json.Number(n) is { } s && s >= 0 && double.IsFinite(s) ? s : null;

        /// <summary>
        /// An unknown page layer mode reads as null, so the style's Layers applies instead.
        /// </summary>
        private static string? Mode(JsonNode? n) => (string?)n is { } m && LayerModes.Contains(m) ? m : null;

        /// <summary>Finish elements and the finish controls default on; JSON null is the same as
        /// absent.</summary>
        private static bool On(JsonNode? n) => n is not JsonValue v || !v.TryGetValue<bool>(out var b) || b;
    }

    /// <summary>The defaults without page layer variations and without finish elements.</summary>
    public static IReadOnlyList<Style> LegacyDefaults => Defaults
        .Select(s => s with { LayersPlan = null, LayersSection = null, FinishElements = false })
        .ToList();

    /// <summary>The styles a model's views name: its project's "viewStyles", or the standard's
    /// defaults — the new-look ones on a maquette standard — when there are none.</summary>
    public static IReadOnlyList<Style> All(IModelView m)
    {
        var p = Spatial.Project(m);
        // Styles without an id are dropped, because views and commands find styles by id. An empty
        // or missing stored array falls back to the defaults.
        return p?.Attrs[Key] is JsonArray { Count: > 0 } a
            ? a.OfType<JsonObject>().Select(Style.From).Where(s => s.Id.Length > 0).ToList()
            : MaterialStandards.NewLook(p) ? NewDefaults : Defaults;
    }

    /// <summary>The style a view names, or the project's styles' first one for its discipline, or the
    /// first of them.</summary>
    public static Style StyleOf(IModelView m, Entity view)
    {
        var all = All(m);
        // A view's own named style wins. A name that no longer exists falls through to the
        // discipline match.
        if (view.Str("viewStyle") is { } id && all.FirstOrDefault(s => s.Id == id) is { } named) return named;
        string discipline = view.Str("discipline") ?? "Architecture";
        return all.FirstOrDefault(s => string.Equals(s.Discipline, discipline, StringComparison.OrdinalIgnoreCase)) ?? all[0];
    }

    /// <summary>The style a view draws by: its style with the layers of the view's kind, and the
    /// view's own "styleOverrides" laid over it.</summary>
    public static Style Of(IModelView m, Entity view)
    {
        var style = StyleOf(m, view);
        // Per-kind layers are resolved first and then cleared. This means a view override of
        // "layers" below replaces the page-specific value too, and anything reading the result
        // sees one Layers value only.
        var s = style with { Layers = style.LayersFor(view.Str("kind")), LayersPlan = null, LayersSection = null };
        if (view.Attrs["styleOverrides"] is not JsonObject o) return s;
        return s with
        {
            Layers = (string?)o["layers"] is { } l && LayerModes.Contains(l) ? l : s.Layers,
            Joins = o["joins"] is JsonValue j && j.TryGetValue<bool>(out var jv) ? jv : s.Joins,
            Overhead = o["overhead"] is JsonValue k && k.TryGetValue<bool>(out var kv) ? kv : s.Overhead,
            Ifc2d = o["ifc2d"] is JsonValue z && z.TryGetValue<bool>(out var zv) ? zv : s.Ifc2d,
            Voids = o["voids"] is JsonValue v && v.TryGetValue<bool>(out var vv) ? vv : s.Voids,
            VoidSizes = o["voidSizes"] is JsonValue vs && vs.TryGetValue<bool>(out var vsv) ? vsv : s.VoidSizes,
            FinishHatch = o["finishHatch"] is JsonValue fh && fh.TryGetValue<bool>(out var fhv) ? fhv : s.FinishHatch,
            SurfaceHatch = o["surfaceHatch"] is JsonValue sh && sh.TryGetValue<bool>(out var shv) ? shv : s.SurfaceHatch,
            FloorHatch = Own(o["floorHatch"]) ?? s.FloorHatch,
            Entourage = (string?)o["entourage"] is { } en && EntourageModes.Contains(en) ? en : s.Entourage,
            EntourageFill = o.ContainsKey("entourageFill") ? FillOf(o["entourageFill"]) : s.EntourageFill,
            Detail = PlanDetail.LodOf(o["detail"]) ?? s.Detail,
            WallFinishesPlan = Own(o["wallFinishesPlan"]) ?? s.WallFinishesPlan,
            WallFinishesSection = Own(o["wallFinishesSection"]) ?? s.WallFinishesSection,
            FloorFinishesPlan = Own(o["floorFinishesPlan"]) ?? s.FloorFinishesPlan,
            FloorFinishesSection = Own(o["floorFinishesSection"]) ?? s.FloorFinishesSection,
            MinHatchSpacing = Style.Spacing(o["minHatchSpacing"]) ?? s.MinHatchSpacing,
            SmallScaleCut = o["smallScaleCut"] is JsonObject sc ? SmallScaleCut.Read(sc, s.SmallScaleCut) : s.SmallScaleCut,
            MaterialGraphicsSet = (string?)o["materialGraphicsSet"] is { Length: > 0 } ms ? (ms == NoSet ? null : ms) : s.MaterialGraphicsSet,
            Beyond = (string?)o["beyond"] is { } bm && BeyondModes.Contains(bm) ? bm : s.Beyond,
            NearDepth = Json.Number(o["nearDepth"]) is { } nd && nd >= 0 && double.IsFinite(nd) ? nd : s.NearDepth,
            HalftoneOthers = Own(o["halftoneOthers"]) ?? s.HalftoneOthers,
            Vegetation = (string?)o["vegetation"] is { } vg && VegetationModes.Contains(vg) ? vg : s.Vegetation,
        };
    }

    /// <summary>The layer modes a view may draw by.</summary>
    public static readonly string[] LayerModes = ["all", "noFinishes", "core", "coreLoadBearing"];

    /// <summary>The style's fields a view may override in its "styleOverrides".</summary>
    public static readonly string[] Fields = ["layers", "joins", "overhead", "ifc2d", "voids", "voidSizes",
        "finishHatch", "floorHatch", "surfaceHatch", "entourage", "entourageFill",
        "detail", "minHatchSpacing", "smallScaleCut", "materialGraphicsSet",
        "wallFinishesPlan", "wallFinishesSection", "floorFinishesPlan", "floorFinishesSection",
        "beyond", "nearDepth", "halftoneOthers", "vegetation"];

    /// <summary>What a view draws beyond a storey's cut: everything ("full"), what lies within the
    /// near depth ("near"), or nothing past the cut ("cut").</summary>
    public static readonly string[] BeyondModes = ["full", "near", "cut"];

    /// <summary>How entourage planting draws: coloured, or in the maquette look.</summary>
    public static readonly string[] VegetationModes = ["coloured", "maquette"];

    /// <summary>The fields that say whether wall and floor finishes are drawn in plan and in
    /// section.</summary>
    public static readonly string[] FinishFields =
        ["wallFinishesPlan", "wallFinishesSection", "floorFinishesPlan", "floorFinishesSection"];

    /// <summary>How entourage draws: its outline, abstract, detailed, or not at all.</summary>
    public static readonly string[] EntourageModes = ["outline", "abstract", "detailed", "none"];

    /// <summary>The value that names no set or no fill.</summary>
    public const string NoSet = "none";

    private const string SpacingProblem = "minHatchSpacing is a distance on paper in mm, 0 or more (0: every real-size hatch is drawn).";

    private static string VegetationMode(JsonNode n) =>
        (string?)n is { } m && VegetationModes.Contains(m)
            ? m
            : throw new CommandException($"„{n}” is not coloured or maquette.");

    private static string BeyondMode(JsonNode n) =>
        (string?)n is { } m && BeyondModes.Contains(m)
            ? m
            : throw new CommandException($"„{n}” is not full, near or cut.");

    /// <summary>A near depth in metres, 0 or more.</summary>
    private static double NearDepthOf(JsonNode n) =>
        Json.Number(n) is { } d && d >= 0 && double.IsFinite(d)
            ? d
            : throw new CommandException("nearDepth is a distance in metres, 0 or more.");

    private static string EntourageMode(JsonNode n) =>
        (string?)n is not { } m ? "outline"
        : EntourageModes.Contains(m) ? m
        : throw new CommandException($"„{m}” is not outline, abstract, detailed or none.");

    /// <summary>A fill colour as #rrggbb, or null for anything else.</summary>
    private static string? FillOf(JsonNode? n) =>
        (object?)n is JsonValue v && v.TryGetValue<string>(out var f) && f is ['#', _, _, _, _, _, _]
            ? f : null;

    /// <summary>
    /// NoSet and the empty string both mean "no fill" and give null. view.setStyle turns that null
    /// back into NoSet so the override survives as a key.
    /// </summary>
    private static string CheckedFill(JsonNode? n) =>
        n is null || (string?)n is "" or NoSet ? null!
            : FillOf(n) ?? throw new CommandException("A fill is a colour (#rrggbb) or none.");

    /// <summary>
    /// The material graphics set a style or a view names, checked to exist: for none, null on a style
    /// and none on a view.
    /// </summary>
    private static string? CheckedSet(IModelView m, JsonNode? v, bool view)
    {
        // A view needs NoSet kept as a value, because a null override would be removed and the
        // style's set would come back. A style simply stores no set.
        if (v is null || (string?)v is "" or NoSet) return view ? NoSet : null;
        string toName = (string?)v ?? throw new CommandException("materialGraphicsSet is a material graphics set's id, or none.");
        // The stored id is the one Find returns, not the text as given, so later comparisons see
        // the set's own id.
        return MaterialGraphicsSets.Find(m, toName)?.Id
            ?? throw new CommandException($"There is no material graphics set „{toName}”.");
    }

    /// <summary>An own value: true, false, or the view has none of its own.</summary>
    private static bool? Own(JsonNode? n) => (object?)n is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;

    /// <summary>
    /// Whether a view of this style draws one part of an element, by the style's layers and finish
    /// elements.
    /// </summary>
    public static bool Draws(IModelView m, Style s, string element, string? partKey,
        Dictionary<string, IReadOnlyList<LayerBand>?> cache) =>
        Draws(m, s.Layers, element, partKey, cache, s.FinishElements);

    /// <summary>
    /// The same question for one layer mode, without a style.
    /// </summary>
    public static bool Draws(IModelView m, string layers, string element, string? partKey,
        Dictionary<string, IReadOnlyList<LayerBand>?> cache, bool finishElements = true)
    {
        if (layers == "all") return true;
        // Whole finish elements, such as room finishes, skirtings and finish-type coverings, are
        // dropped before any per-layer test. This only happens when the style draws finish
        // elements at all.
        if (finishElements && m.Get(element) is { } fe && LeavesOut(layers, FinishElementSub(m, fe))) return false;
        if (layers == "coreLoadBearing")
        {
            // coreLoadBearing is core plus a load-bearing test on the element, so it continues as
            // "core" once the element passes.
            if (m.Get(element) is { } e && !BearsLoad(m, e)) return false;
            layers = "core";
        }
        // Parts not keyed "layer:<n>", or with a non-numeric n, are always drawn. For example
        // "layer:3" gives band index 3. The "all" test repeats because layers may have been
        // rewritten to "core" above.
        if (layers == "all" || partKey is not { } key || !key.StartsWith("layer:", StringComparison.Ordinal)
            || !int.TryParse(key.AsSpan(6), System.Globalization.CultureInfo.InvariantCulture, out int i)) return true;
        // The cache is keyed by element, and a null result is cached too, so each element's bands
        // are looked up once per cache.
        if (!cache.TryGetValue(element, out var bands)) cache[element] = bands = LayerSets.DrawnBandsOf(m, element);
        // Without drawn bands, the layers of the element's reference type decide. An index outside
        // them is drawn.
        if (bands is null && m.Get(element) is { } el && ReferenceLayers.Of(m, el) is { } own)
        {
            // layers named by the element's reference type
            if (i < 0 || i >= own.Layers.Count) return true;
            return layers == "core"
                ? own.Layers[i].Core || !own.Layers.Any(l => l.Core)
                : own.Layers[i].Sub != "finishes";
        }
        if (bands is null || i < 0 || i >= bands.Count) return true;
        var band = bands[i];
        // In noFinishes, core bands always draw and other bands draw unless their material is a
        // finish. In core mode, only core bands draw, unless no band is core.
        return layers == "core" ? band.Core || !bands.Any(b => b.Core) : band.Core || !LayerSets.IsFinish(m, band);
    }

    /// <summary>
    /// Whether a 3D view in one layer mode shows one geometry part: a reveal shows unless its material
    /// is a finish, any other part as <see cref="Draws(IModelView, string, string, string?, Dictionary{string, IReadOnlyList{LayerBand}?}, bool)"/> says.
    /// </summary>
    public static bool Shows3d(IModelView m, string layers, string element, GeometryPart part,
        Dictionary<string, IReadOnlyList<LayerBand>?> cache)
    {
        if (layers == "all") return true;
        // This load-bearing check has to happen here, because reveals return before Draws could
        // make it.
        if (layers == "coreLoadBearing" && m.Get(element) is { } e && !BearsLoad(m, e)) return false;
        // Reveals carry no layer index, so they are judged by material alone. A reveal with no
        // material, or an unknown one, shows.
        if (part.Key is { } k && k.StartsWith("reveal", StringComparison.Ordinal))
            return part.Material is not { } mk || m.Get(mk) is not { } mm || !Materials.IsFinish(mm);
        return Draws(m, layers, element, part.Key, cache);
    }

    /// <summary>The layer modes that leave the part out, or null when none does.</summary>
    public static string[]? HiddenBy(IModelView m, string element, GeometryPart part,
        Dictionary<string, IReadOnlyList<LayerBand>?> cache)
    {
        // "all" never hides anything, so it is skipped. The list is only allocated once some mode
        // hides the part, so the common case returns null without allocating.
        List<string>? hidden = null;
        foreach (string layers in LayerModes)
            if (layers != "all" && !Shows3d(m, layers, element, part, cache))
                (hidden ??= []).Add(layers);
        return hidden?.ToArray();
    }

    /// <summary>A layer mode from JSON: all when absent, an error when unknown.</summary>
    public static string LayersOf(JsonNode? n) => Checked((string?)n ?? "all");

    private static string Checked(string l) => LayerModes.Contains(l) ? l : throw new CommandException($"„{l}” is not {LayerModesText}.");

    private const string LayerModesText = "all, noFinishes, core or coreLoadBearing";

    /// <summary>
    /// Whether a layer mode leaves out an element of this sub-element: noFinishes its finishes, the
    /// core modes any of them.
    /// </summary>
    public static bool LeavesOut(string layers, string? sub) => sub is not null &&
        (layers == "noFinishes" ? sub == "finishes" : layers is "core" or "coreLoadBearing");

    /// <summary>The sub-element of an IFC covering by its predefined type.</summary>
    private static string? CoveringSub(string? predefined) => predefined switch
    {
        "FLOORING" or "CLADDING" or "CEILING" or "MOLDING" or "SKIRTINGBOARD" => "finishes",
        "INSULATION" => "insulation",
        "MEMBRANE" => "membranes",
        _ => null,
    };

    /// <summary>
    /// An element's own sub-element: a room finish, a skirting and a finish zone are finishes, else
    /// what its reference type makes the whole of it, else a covering's by its predefined type or its
    /// type's.
    /// </summary>
    public static string? FinishElementSub(IModelView m, Entity e) =>
        e.Class is "ZensarenRoomFinish" or "ZensarenSkirting" or "ZensarenFinishZone" ? "finishes"
            : ReferenceLayers.WholeSub(m, e) is { } own ? own
            : e.Class == "IfcCovering"
                ? CoveringSub(e.PredefinedType ?? m.RelatingOf(e.Id, "IfcRelDefinesByType")?.PredefinedType)
                : null;

    /// <summary>Whether an element's structure draws under coreLoadBearing — structural
    /// role or material class, alone: its architect's cares do not take it out.</summary>
    public static bool BearsLoad(IModelView m, Entity e) => StructuralUsage.ForViews(m, e).Effective;

    private static JsonObject WithHalftone(Style s)
    {
        var o = s.ToJson();
        // halftonesOthers (with an s) is the effective value, derived for MEP styles. It sits next
        // to halftoneOthers, the style's own value, which ToJson writes only when set.
        o["halftonesOthers"] = s.HalftonesOthers;
        return o;
    }

    private static JsonArray Write(IEnumerable<Style> styles) => new(styles.Select(s => (JsonNode)s.ToJson()).ToArray());

    private static void Save(ICommandContext ctx, IEnumerable<Style> styles)
    {
        var p = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
        // The attributes are cloned, so the current project entity is not changed. The change goes
        // through ctx.Replace only.
        var attrs = p.CloneAttrs();
        attrs[Key] = Write(styles);
        ctx.Replace(p.With(null, attrs));
    }

    private static Style Patch(Style s, JsonObject a)
    {
        // A blank name is ignored, whereas a blank discipline clears the style's discipline.
        if (((string?)a["name"])?.Trim() is { Length: > 0 } n) s = s with { Name = n };
        if (a.ContainsKey("discipline")) s = s with { Discipline = ((string?)a["discipline"])?.Trim() is { Length: > 0 } t ? t : null };
        if ((string?)a["layers"] is { } l) s = s with { Layers = Checked(l) };
        if (a.ContainsKey("layersPlan")) s = s with { LayersPlan = (string?)a["layersPlan"] is { } lp ? Checked(lp) : null };
        if (a.ContainsKey("layersSection")) s = s with { LayersSection = (string?)a["layersSection"] is { } lsx ? Checked(lsx) : null };
        if (a["joins"] is JsonValue j && j.TryGetValue<bool>(out var jv)) s = s with { Joins = jv };
        if (a["overhead"] is JsonValue k && k.TryGetValue<bool>(out var kv)) s = s with { Overhead = kv };
        if (a["ifc2d"] is JsonValue z && z.TryGetValue<bool>(out var zv)) s = s with { Ifc2d = zv };
        if (a["voids"] is JsonValue v && v.TryGetValue<bool>(out var vv)) s = s with { Voids = vv };
        if (a["voidSizes"] is JsonValue vs && vs.TryGetValue<bool>(out var vsv)) s = s with { VoidSizes = vsv };
        if (a["finishHatch"] is JsonValue fh && fh.TryGetValue<bool>(out var fhv)) s = s with { FinishHatch = fhv };
        if (a["surfaceHatch"] is JsonValue sh && sh.TryGetValue<bool>(out var shv)) s = s with { SurfaceHatch = shv };
        if (a["floorHatch"] is JsonValue fk && fk.TryGetValue<bool>(out var fkv)) s = s with { FloorHatch = fkv };
        if (a.ContainsKey("entourage")) s = s with { Entourage = EntourageMode(a["entourage"]!) };
        if (a.ContainsKey("entourageFill")) s = s with { EntourageFill = CheckedFill(a["entourageFill"]!) };
        // A detail that PlanDetail cannot read is rejected rather than kept at its old value.
        if (a.ContainsKey("detail")) s = s with { Detail = PlanDetail.LodOf(a["detail"]) is { } b ? b
            : throw new CommandException("A level of development is 100, 200, 300, 350 or 400.") };
        if (a.ContainsKey("graphicsSet")) s = s with { GraphicsSet = (string?)a["graphicsSet"] is { Length: > 0 } gs ? gs : null };
        if (a.ContainsKey("minHatchSpacing")) s = s with { MinHatchSpacing = Style.Spacing(a["minHatchSpacing"]) ?? throw new CommandException(SpacingProblem) };
        // A JSON null clears the small-scale cut. Any other value is checked, then laid over the
        // current one.
        if (a.ContainsKey("smallScaleCut")) s = s with { SmallScaleCut = a["smallScaleCut"] is null ? null : SmallScaleCut.Read(SmallScaleCut.Checked(a["smallScaleCut"]!), s.SmallScaleCut) };
        if (a.ContainsKey("materialGraphicsSet"))
            s = s with { MaterialGraphicsSet = (string?)a["materialGraphicsSet"] is { Length: > 0 } m && m != NoSet ? m : null };
        // Here and for vegetation, a JSON null resets the field to its default, and only an
        // unknown value throws.
        if (a.ContainsKey("beyond")) s = s with { Beyond = a["beyond"] is null ? "full" : BeyondMode(a["beyond"]!) };
        // null resets to the default of 1 metre
        if (a.ContainsKey("nearDepth")) s = s with { NearDepth = a["nearDepth"] is null ? 1.0 : NearDepthOf(a["nearDepth"]!) };
        // A null halftoneOthers removes the style's own value, so HalftonesOthers falls back to
        // the discipline rule.
        if (a.ContainsKey("halftoneOthers")) s = s with
        {
            HalftoneOthers = a["halftoneOthers"] is { } h
                ? Own(h) ?? throw new CommandException("halftoneOthers is true, false or null.") : null,
        };
        if (a.ContainsKey("vegetation")) s = s with { Vegetation = a["vegetation"] is null ? "coloured" : VegetationMode(a["vegetation"]!) };
        if (a.ContainsKey("finishElements")) s = s with { FinishElements = Own(a["finishElements"]!) ?? throw new CommandException("finishElements is true or false.") };
        // Each finish field present is set on its own. JSON null throws, because these fields have
        // no "unset" state.
        foreach (string f in FinishFields) if (a.ContainsKey(f)) s = s with
        {
            // only true or false
            WallFinishesPlan = f == "wallFinishesPlan" ? Own(a[f]!) ?? throw new CommandException($"{f} is true or false.") : s.WallFinishesPlan,
            WallFinishesSection = f == "wallFinishesSection" ? Own(a[f]!) ?? throw new CommandException($"{f} is true or false.") : s.WallFinishesSection,
            FloorFinishesPlan = f == "floorFinishesPlan" ? Own(a[f]!) ?? throw new CommandException($"{f} is true or false.") : s.FloorFinishesPlan,
            FloorFinishesSection = f == "floorFinishesSection" ? Own(a[f]!) ?? throw new CommandException($"{f} is true or false.") : s.FloorFinishesSection,
        };
        return s;
    }

    public static readonly IReadOnlyList<Style> Defaults =
    [
        new("architectural", "Architectural", "Architecture", "all", true, true, LayersPlan: "noFinishes", FloorHatch: true),
        new("structural", "Structural", "Structure", "core", true, true, FinishHatch: false, SurfaceHatch: false, Detail: 400),
        new("mep", "MEP", "MEP", "all", true, true, FinishHatch: false, SurfaceHatch: false),
        new("coordination", "Coordination", null, "all", true, true, Voids: true, FinishHatch: false, SurfaceHatch: false),
    ];

    /// <summary>
    /// The maquette-look defaults differ only by giving structural and MEP a material set. The ids
    /// stay the same, so views keep their names.
    /// </summary>
    public static readonly IReadOnlyList<Style> NewDefaults = Defaults
        .Select(s => s.Id switch
        {
            "structural" => s with { MaterialGraphicsSet = "structure" },
            "mep" => s with { MaterialGraphicsSet = "mep" },
            _ => s,
        })
        .ToList();

    /// <summary>Turns finish elements off in every style of a project saved before the structure
    /// revision; a project without styles of its own first gets the legacy ones.</summary>
    public sealed class StructureUpgrade : IProjectUpgrade
    {
        public (IReadOnlyList<Entity>, IReadOnlyList<Relation>) Upgrade(IReadOnlyList<Entity> entities, IReadOnlyList<Relation> relations)
        {
            var project = entities.FirstOrDefault(e => e.Class == "IfcProject");
            if (project is null) return (entities, relations);
            // The revision is rounded, so a stored 1.6 counts as 2. A missing or non-numeric value
            // stays null, and null >= StructureRev is false, so such a project is upgraded.
            int? rev = Json.Number(project.Attrs[StructureRevKey]) is { } r ? (int)Math.Round(r) : null;
            if (rev >= StructureRev) return (entities, relations);
            var ps = project.CloneAttrs();
            // a model saved before any revision draws by the legacy styles
            if (!rev.HasValue && ps[Key] is not JsonArray { Count: > 0 })
                ps[Key] = Write(LegacyDefaults);
            // This branch is only reached with a known older revision and no styles: the current
            // defaults are stored with finish elements off.
            if (ps[Key] is not JsonArray { Count: > 0 } a)
                ps[Key] = Write(Defaults.Select(s => s with { FinishElements = false }));
            else foreach (var o in a.OfType<JsonObject>())
                o["finishElements"] = false;
            // Stamping the revision makes the upgrade run once. A second pass returns at the check
            // above.
            ps[StructureRevKey] = StructureRev;
            var up = project.With(null, ps);
            return (entities.Select(e => e.Id == project.Id ? up : e).ToList(), relations);
        }
    }

    /// <summary>Turns the floor hatch off in every style of a project saved before the floor hatch
    /// revision, so its floors draw as they did.</summary>
    public sealed class FloorHatchUpgrade : IProjectUpgrade
    {
        public (IReadOnlyList<Entity>, IReadOnlyList<Relation>) Upgrade(IReadOnlyList<Entity> entities, IReadOnlyList<Relation> relations)
        {
            var project = entities.FirstOrDefault(e => e.Class == "IfcProject");
            if (project is null) return (entities, relations);
            // A missing or non-numeric revision fails the pattern, so the project is upgraded.
            if (Json.Number(project.Attrs[FloorHatchRevKey]) is >= FloorHatchRev) return (entities, relations);
            var ps = project.CloneAttrs();
            // Existing style objects are edited in place inside the cloned attrs. Only the project
            // entity is replaced.
            if (ps[Key] is JsonArray { Count: > 0 } a)
                foreach (var o in a.OfType<JsonObject>()) o["floorHatch"] = false;
            else
                // a project without styles of its own gets its standard's defaults, floor hatch off
                ps[Key] = Write((MaterialStandards.NewLook(project) ? NewDefaults : Defaults)
                    .Select(s => s with { FloorHatch = false }));
            // This is stamped even when no style changed, so the upgrade never repeats.
            ps[FloorHatchRevKey] = FloorHatchRev;
            var up = project.With(null, ps);
            return (entities.Select(e => e.Id == project.Id ? up : e).ToList(), relations);
        }
    }

    public const string Key = "viewStyles";

    public const string Maquette = "maquette";

    public const double DefaultNearDepth = 1.0;

    public const string StructureRevKey = "structureRev";

    public const int StructureRev = 2;

    public const string FloorHatchRevKey = "floorHatchRev";

    public const int FloorHatchRev = 1;

    /// <summary>
    /// Forget one material graphics set everywhere a style or a view may have named it — the id is the
    /// stored truth, so a deletion must not leave a name behind.
    /// </summary>
    internal static void ForgetMaterialSet(ICommandContext ctx, string setId)
    {
        // Set ids are compared ignoring case, so any casing a style or view stored is forgotten
        // too.
        bool Names(string? id) => string.Equals(id, setId, StringComparison.OrdinalIgnoreCase);
        var styles = All(ctx.Model).ToList();
        if (styles.Any(s => Names(s.MaterialGraphicsSet))) Save(ctx, styles.Select(
            s => Names(s.MaterialGraphicsSet) ? s with { MaterialGraphicsSet = null } : s));
        // The views are collected into a list first, because ctx.Replace changes the model while
        // it is being enumerated.
        foreach (var v in ctx.Model.OfClass("ZensarenView").Where(v => Names((string?)v.Attrs["styleOverrides"]?["materialGraphicsSet"])).ToList())
        {
            var o = v.CloneAttrs();
            // The override object is deep-cloned before a key is removed, because the node belongs
            // to the view's existing attributes.
            var rest = (JsonObject)o["styleOverrides"]!.DeepClone();
            rest.Remove("materialGraphicsSet");
            // An override object left empty is dropped instead of stored.
            if (rest.Count > 0) o["styleOverrides"] = rest; else o.Remove("styleOverrides");
            ctx.Replace(v.With(null, o));
        }
    }

    /// <summary>
    /// Forget one graphics set in every style that names it.
    /// </summary>
    internal static void ForgetSet(ICommandContext ctx, string setId)
    {
        var styles = All(ctx.Model).ToList();
        if (styles.Any(s => s.GraphicsSet == setId)) Save(ctx, styles.Select(s => s.GraphicsSet == setId ? s with { GraphicsSet = null } : s));
    }

    public static void Register(IModuleRegistry r)
    {
        // The list carries each style's effective halftone alongside its stored fields.
        r.Query("viewStyle.list", (q, _) => new JsonArray([.. All(q.Model).Select(s => (JsonNode)WithHalftone(s))]));
        r.Query("view.style", (q, a) =>
        {
            // An unknown view id answers null rather than throwing.
            if (Views.Find(q.Model, (string?)a["id"] ?? "") is not { } view) return null;
            var style = StyleOf(q.Model, view);
            var overrides = view.Attrs["styleOverrides"] as JsonObject ?? new JsonObject();
            return new JsonObject
            {
                ["style"] = style.ToJson(), ["named"] = view.Str("viewStyle") is not null, ["resolved"] = WithHalftone(Of(q.Model, view)),
                // the fields the view overrides
                ["overrides"] = new JsonArray([.. Fields.Where(overrides.ContainsKey).Select(f => (JsonNode)f)]),
            };
        });
        r.Command("viewStyle.create", "New view style", (ctx, a) =>
        {
            var styles = All(ctx.Model).ToList();
            var source = (string?)a["from"] is { } sid
                ? styles.FirstOrDefault(s => s.Id == sid) ?? throw new CommandException("There is no such view style.")
                : styles[0];
            string name = ((string?)a["name"])?.Trim() is { Length: > 0 } n ? n : source.Name + " copy";
            // A taken name gets a numbered copy name, starting at 2: "Architectural copy", then
            // "Architectural copy 2", "Architectural copy 3" and so on, until one is free.
            for (int i = 2; styles.Any(s => s.Name == name);) name = $"{source.Name} copy {i++}";
            if (a.ContainsKey("materialGraphicsSet"))
            {
                // checked here rather than by Patch, which takes the id as given
                a = (JsonObject)a.DeepClone();
                a["materialGraphicsSet"] = CheckedSet(ctx.Model, a["materialGraphicsSet"], view: false);
            }
            // The new style starts as a copy of its source with a fresh id. Patch then applies the
            // rest of the arguments, including an explicit "name", which wins over the generated
            // one.
            var style2 = Patch(source with { Id = ctx.NewId(), Name = name }, a);
            styles.Add(style2);
            Save(ctx, styles);
            return new JsonObject { ["id"] = style2.Id };
        });
        r.Command("viewStyle.update", "Change view style", (ctx, a) =>
        {
            var styles = All(ctx.Model).ToList();
            int at = styles.FindIndex(s => s.Id == (string?)a["id"]);
            if (at < 0) throw new CommandException("There is no such view style.");
            if (a.ContainsKey("materialGraphicsSet"))
            {
                a = (JsonObject)a.DeepClone();
                a["materialGraphicsSet"] = CheckedSet(ctx.Model, a["materialGraphicsSet"], view: false);
            }
            styles[at] = Patch(styles[at], a);
            Save(ctx, styles);
            return null;
        });
        r.Command("viewStyle.delete", "Delete view style", (ctx, a) =>
        {
            var styles = All(ctx.Model).ToList();
            string? id = (string?)a["id"];
            if (styles.All(s => s.Id != id)) throw new CommandException("There is no such view style.");
            // At least one style has to stay, because StyleOf falls back to the first style.
            if (styles.Count == 1) throw new CommandException("A project keeps at least one view style.");
            Save(ctx, styles.Where(s => s.Id != id));
            // Views that named the deleted style lose the name, and from then on resolve by their
            // discipline.
            foreach (var v in ctx.Model.OfClass("ZensarenView").Where(v => v.Str("viewStyle") == id).ToList())
            {
                var o = v.CloneAttrs();
                o.Remove("viewStyle");
                ctx.Replace(v.With(null, o));
            }
            return null;
        });
        r.Command("view.setStyle", "View style", (ctx, a) =>
        {
            // GraphicsSets.Target picks the entity and the way its attributes are written back.
            // The 3D view is handled specially below.
            var (e, write) = GraphicsSets.Target(ctx, (string?)a["id"]);
            var attrs = e.CloneAttrs();
            // Removing "kind" from the 3D view makes LayersFor treat it like a plan, because a
            // null kind picks LayersPlan.
            if (e.Id == "3d") attrs.Remove("kind");
            // A blank discipline removes the view's own one, so StyleOf falls back to
            // Architecture.
            if (a.ContainsKey("discipline")) { var d = ((string?)a["discipline"])?.Trim(); if (d is { Length: > 0 }) attrs["discipline"] = d; else attrs.Remove("discipline"); }
            if (a.ContainsKey("style"))
                if ((string?)a["style"] is { Length: > 0 } sid) attrs["viewStyle"] = All(ctx.Model).Any(s => s.Id == sid) ? sid : throw new CommandException("There is no such view style.");
                else attrs.Remove("viewStyle");
            // The overrides are deep-cloned, because the original node belongs to the old
            // attributes and is edited below.
            var overrides = attrs["styleOverrides"]?.DeepClone() as JsonObject ?? new JsonObject();
            foreach (string f in Fields) if (a.ContainsKey(f))
            {
                var v = a[f];
                // A JSON null in the arguments clears that one override, so the view goes back to
                // the style's value.
                if (v is null) overrides.Remove(f);
                else if (f == "layers") overrides[f] = Checked((string?)v ?? throw new CommandException($"„{v}” is not {LayerModesText}."));
                else if (f == "entourage") overrides[f] = EntourageMode(v);
                else if (f == "entourageFill") overrides[f] = CheckedFill(v) ?? NoSet;
                else if (f == "detail") overrides[f] = PlanDetail.LodOf(v) is { } d ? d : throw new CommandException("A level of development is 100, 200, 300, 350 or 400.");
                else if (f == "minHatchSpacing") overrides[f] = Style.Spacing(v) is { } s ? s : throw new CommandException(SpacingProblem);
                else if (f == "smallScaleCut") overrides[f] = SmallScaleCut.Checked(v);
                else if (f == "materialGraphicsSet") overrides[f] = CheckedSet(ctx.Model, v, view: true);
                else if (f == "beyond") overrides[f] = BeyondMode(v);
                else if (f == "nearDepth") overrides[f] = NearDepthOf(v);
                else if (f == "vegetation") overrides[f] = VegetationMode(v);
                else overrides[f] = v is JsonValue b && b.TryGetValue<bool>(out var bv) ? bv : throw new CommandException($"{f} is true or false.");
            }
            // An override object that ends up empty is removed, so a view with no overrides
            // carries no key.
            if (overrides.Count > 0) attrs["styleOverrides"] = overrides; else attrs.Remove("styleOverrides");
            write(attrs);
            return null;
        });
    }
}
