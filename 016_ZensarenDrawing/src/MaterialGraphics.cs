using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Drawing;

public static class MaterialGraphics
{
    public const double MembraneThickness = 0.002;

    /// <summary>Surface cutting kinds, in resolve order.</summary>
    public static readonly string[] Kinds = { "section", "plan", "elevation" };

    /// <summary>Trimmed, lower case, whitespace runs collapsed to one space.</summary>
    public static string Normalise(string name) =>
        Regex.Replace(name.Trim().ToLowerInvariant(), @"\s+", " ");

    /// <summary>
    /// Folds diacritics so that names written with or without them match the same heuristics. Both
    /// comma-below and cedilla forms are handled.
    /// </summary>
    private static string Fold(string name) =>
        Normalise(name).Replace('ă', 'a').Replace('â', 'a').Replace('î', 'i')
            .Replace('ș', 's').Replace('ş', 's').Replace('ț', 't').Replace('ţ', 't');

    /// <summary>
    /// Name heuristics of revision 3.27. Order is the heuristic's: membrane words read
    /// as membrane, insulation, masonry before concrete.
    /// </summary>
    private static readonly (Regex Re, Guess G)[] Guesses325 =
    {
        (new(@"vapou?r|barrier|membrane|foil|\bdpc\b|damp|bitum|sheet|folie|barier"), new(Membrane: true)),
        (new(@"insul|wool|eps\b|xps\b|polystyren|pir\b|pur\b|vata|izola"), new(Hatch: "BATT")),
        (new(@"brick|masonry|block|caramid|zidari|bca|aac"), new(Hatch: "BRICK")),
        (new(@"concrete|beton|screed|sapa|c\d\d/"), new(Hatch: "CONCRETE")),
        (new(@"timber|wood|clt|osb|plywood|lemn"), new(Hatch: "WOOD")),
        (new(@"steel|metal|otel|alumin"), new(Hatch: "STEEL")),
        (new(@"gravel|ballast|pietris|aggregate"), new(Hatch: "GRAVEL")),
        (new(@"earth|soil|pamant|ground"), new(Hatch: "EARTH")),
        (new(@"tile|ceramic|gresie|faianta"), new(Hatch: "TILES")),
        (new(@"plaster|render|gypsum|tencuial|gips|finish|paint"), new()),
    };

    /// <summary>Name heuristics of revision 4.56: glazing and air gaps, reinforced
    /// concrete, and masonry as diagonal lines.</summary>
    private static readonly (Regex Re, Guess G)[] Guesses456 =
    {
        (new(@"vapou?r|barrier|membrane|foil|\bdpc\b|damp|bitum|sheet|folie|barier"), new(Membrane: true)),
        (new(@"insul|wool|eps\b|xps\b|polystyren|pir\b|pur\b|vata|izola"), new(Hatch: "BATT")),
        (new(@"glass|glazing|sticla|geam|\bair\b|cavity|\baer\b|lama de aer"), new()),
        (new(@"reinforced|armat|\brc\b|stahlbeton"), new(Hatch: "RCONCRETE")),
        (new(@"brick|masonry|block|caramid|zidari|bca|aac"), new(Hatch: "LINES45")),
        (new(@"concrete|beton|screed|sapa|c\d\d/"), new(Hatch: "CONCRETE")),
        (new(@"timber|wood|clt|osb|plywood|lemn"), new(Hatch: "WOOD")),
        (new(@"steel|metal|otel|alumin"), new(Hatch: "STEEL")),
        (new(@"gravel|ballast|pietris|aggregate"), new(Hatch: "GRAVEL")),
        (new(@"earth|soil|pamant|ground"), new(Hatch: "EARTH")),
        (new(@"tile|ceramic|gresie|faianta"), new(Hatch: "TILES")),
        (new(@"plaster|render|gypsum|tencuial|gips|finish|paint|vopsea|stucco"), new()),
    };

    /// <summary>The name heuristic standing alone, for a name that has no material.
    /// <paramref name="rev"/> 0 answers a task revision 3.27 set, 1 a revision 4.56's;
    /// other values the current walk's, through <see cref="FromName"/>.</summary>
    public static string? LegacyFromName(string name, int rev = 0)
    {
        // With rev 0, a membrane name gives null and so does no match. With rev 1, a membrane name
        // gives null but an unmatched name falls back to LINES45. Any other rev goes through the
        // standard's cut rule.
        string? hatch =
            rev == 0 ? GuessOf(name, Guesses325) is { Membrane: false } g0 ? g0.Hatch : null :
            rev == 1 ? GuessOf(name, Guesses456) is { } g1 ? g1.Membrane ? null : g1.Hatch : "LINES45" :
            FromName(name).Hatch;
        return hatch;
    }

    /// <summary>The elevation pattern a name suggests: on paper, revision 3.27's table;
    /// otherwise the house standard's elevation rule.</summary>
    public static string? ElevationFromName(string name, bool paper = false) =>
        paper ? ElevationGuesses327.FirstOrDefault(r => r.Re.IsMatch(Fold(name))).Hatch
            : MaterialStandard.Zensaren.ElevationRule(name)?.Elevation?.Hatch is { Length: > 0 } hatch
                ? hatch.ToUpperInvariant() : null;

    /// <summary>Elevation name heuristics of revision 3.27; the first match answers.</summary>
    private static readonly (Regex Re, string? Hatch)[] ElevationGuesses327 =
    {
        (new(@"clay tile|concrete tile|roof ?tile|tigla|olan|shingle|sindrila|slate|ardezie"), "HORIZONTAL"),
        (new(@"vapou?r|barrier|membrane|foil|\bdpc\b|damp|bitum|folie|barier"), null),
        (new(@"insul|wool|eps\b|xps\b|polystyren|pir\b|pur\b|vata|izola"), null),
        (new(@"plaster|render|gypsum|tencuial|gips|paint|vopsea|stucco|adhesive|adeziv"), null),
        (new(@"brick|masonry|block|caramid|zidari|bca|aac|clinker"), "BRICK"),
        (new(@"stone|piatra|granit|marble|marmura|travertin|limestone|calcar|sandstone|ashlar"), "STONE"),
        (new(@"timber|wood|lemn|larch|cedar|pine|spruce|lambriu|siding|weatherboard|scandura"), "BOARDS"),
        (new(@"clad|placare|sandwich|trapez|tabla|zinc|copper|cupru|standing seam|faltuit|corrugated|cutat|metal sheet|steel sheet|roof sheet"), "VERTICAL"),
        (new(@"concrete|beton|screed|sapa|c\d\d/"), null),
        (new(@"\bsand\b|nisip"), "SAND"),
        (new(@"gravel|ballast|pietris|aggregate"), "GRAVEL"),
        (new(@"earth|soil|pamant|ground"), "EARTH"),
        (new(@"tile|ceramic|gresie|faianta|porcelain"), "TILES"),
    };

    private static Guess? GuessOf(string name, (Regex Re, Guess G)[] table)
    {
        string s = Fold(name);
        // The first matching entry answers, so the table order decides overlaps. For example,
        // "vapour barrier wool" reads as a membrane.
        foreach (var (re, g) in table) if (re.IsMatch(s)) return g;
        return null;
    }

    /// <summary>The pattern and membrane choice the standard's cut rule for
    /// <paramref name="category"/> would suggest for a picker's name, or null.</summary>
    private static Guess? Suggested(string name, MaterialStandard? standard = null,
        string? category = null)
    {
        // The house standard is used when none is given.
        StandardRule? rule = (standard ?? MaterialStandard.Zensaren).CutRule(name, category);
        if (rule is null) return null;
        string? hatch = rule.Section?.Hatch;
        // Only an explicit true marks a membrane. A missing section hatch or an empty one gives no
        // pattern.
        return new Guess(rule.Membrane == true, hatch is { Length: > 0 } ? hatch.ToUpperInvariant() : null);
    }

    /// <summary>Pattern and whether the name means a membrane, for the pickers' fill
    /// (the current walk); empty when no rule matches.</summary>
    public static (string? Hatch, bool Membrane) FromName(string name) =>
        Suggested(name) is { } s ? (s.Hatch, s.Membrane) : (null, false);

    /// <summary>
    /// The material's own section/plan/elevation doc, and the step of it the model view's
    /// scale reaches.
    /// </summary>
    private static (ViewGraphics? Graphics, (string Kind, int Index)? Step) Own(Entity? material, string kind, double? scale)
    {
        if (material is null) return (null, null);
        return OwnOf(material.Attrs, kind, scale);
    }

    /// <summary>
    /// The own doc of <paramref name="kind"/> read from a material's attributes (a plan
    /// over its section), each at the step <paramref name="scale"/> reaches.
    /// </summary>
    public static (ViewGraphics? Graphics, (string Kind, int Index)? Step) OwnOf(JsonObject attrs, string kind, double? scale)
    {
        (string Kind, int Index)? step = null;
        // Records which kind and step index the scale reached. When a plan is resolved, the plan's
        // hit is recorded after the section's and so replaces it.
        ViewGraphics? OwnDoc(string k)
        {
            ViewGraphics? g = ViewGraphics.From(attrs[k]);
            if (g?.StepAt(scale) is { } hit)
            {
                step = (k, hit.Item2);
                // The step's fields sit over the doc they belong to, so a step only needs to set
                // what changes at that scale.
                return Merge(g, hit.Item1.Fields);
            }
            return g;
        }
        ViewGraphics? own = kind switch
        {
            "section" => OwnDoc("section"),
            "plan" => Merge(OwnDoc("section"), OwnDoc("plan")),
            _ => OwnDoc("elevation"),
        };
        return (own, step);
    }

    /// <summary>
    /// <paramref name="b"/> over <paramref name="a"/>: each setting b sets takes, the rest
    /// stay a's; backgrounds and lines merge through their own <c>Over</c>.
    /// <c>null</c> when both sides are.
    /// </summary>
    public static ViewGraphics? Merge(ViewGraphics? a, ViewGraphics? b)
    {
        // Either side may be null, and the other then answers unchanged. Both null gives null.
        if (a is null) return b;
        if (b is null) return a;
        // Each setting the upper doc sets takes; the ones it leaves stay the base doc's.
        return new ViewGraphics
        {
            Hatch = b.Hatch ?? a.Hatch,
            HatchScale = b.HatchScale ?? a.HatchScale,
            Fill = b.Fill ?? a.Fill,
            HatchPen = b.HatchPen ?? a.HatchPen,
            HatchAngle = b.HatchAngle ?? a.HatchAngle,
            HatchAlign = b.HatchAlign ?? a.HatchAlign,
            HatchColor = b.HatchColor ?? a.HatchColor,
            HatchWeight = b.HatchWeight ?? a.HatchWeight,
            HatchLineType = b.HatchLineType ?? a.HatchLineType,
            HatchOpacity = b.HatchOpacity ?? a.HatchOpacity,
            Halftone = b.Halftone ?? a.Halftone,
            FillOpacity = b.FillOpacity ?? a.FillOpacity,
            BackgroundHatch = a.BackgroundHatch is { } ba ? ba.Over(b.BackgroundHatch) : b.BackgroundHatch,
            // the border and the join the same way: each end of each is its own
            CutLine = a.CutLine is { } ca ? ca.Over(b.CutLine) : b.CutLine,
            SeparatorLine = a.SeparatorLine is { } sa ? sa.Over(b.SeparatorLine) : b.SeparatorLine,
            HatchUnits = b.HatchUnits ?? a.HatchUnits,
        };
    }

    /// <summary>
    /// The surface a drawing draws: the material's own doc, at the step the scale reaches,
    /// over the standard's rule for its name and category.
    /// </summary>
    public static ResolvedMaterial Resolve(Entity? material, string kind = "section",
        string? name = null, bool paperSurfaces = false, double? scale = null,
        MaterialStandard? standard = null, string? alignDefault = null)
    {
        // An explicit name wins over the material's own name. Without either, the empty name is
        // what the standard's rules are asked about.
        name ??= material?.Name ?? "";
        standard ??= MaterialStandard.Zensaren;
        var (own, step) = Own(material, kind, scale);
        bool isElev = kind == "elevation";
        string? category = material?.Str("category");
        // Paper surfaces on the house standard keep revision 3.27's elevation table.
        ViewGraphics? common;
        StandardRule? rule;
        // This branch leaves the rule null, so a paper elevation never takes a membrane from the
        // rule. A name matching no paper entry gets an empty hatch, which later resolves to no
        // hatch.
        if (isElev && paperSurfaces && standard.IsZensaren)
        {
            string paperHatch = ElevationFromName(name, paper: true) ?? "";
            common = new ViewGraphics(Hatch: paperHatch);
            rule = null;
        }
        else (common, rule) = standard.For(kind, name, category, scale);

        // An own pattern drops the rule's scale, angle and units; an own background
        // pattern drops the rule's background.
        if (common != null && own?.Hatch != null)
            common = common with { HatchScale = null, HatchAngle = null, HatchUnits = null };
        // An own background pattern replaces the rule's background outright rather than merging
        // field by field through Over.
        if (common != null && own?.BackgroundHatch?.Hatch != null) common = common with { BackgroundHatch = null };

        ViewGraphics? g = Merge(common, own);
        string? color = material?.Str("color");
        string? hatch = g?.Hatch is { Length: > 0 } hv ? hv.ToUpperInvariant() : null;
        // A fill of "material" means the material's own colour, which may be null. An empty fill
        // means no fill.
        string? fill = g?.Fill is { Length: > 0 } fv ? fv == "material" ? color : fv : null;
        // The source is "own" when the material has any own doc of this kind, or carries a
        // "membrane" key at all, even one set to false.
        bool ownPattern = own != null || (material?.Attrs.ContainsKey("membrane") ?? false);
        // The material's own boolean "membrane" wins either way, so an explicit false overrides a
        // membrane rule. Without one, only the rule decides, and never in an elevation, where a
        // membrane is drawn as a surface.
        bool membrane = material?.Attrs["membrane"] is JsonValue mv && mv.TryGetValue<bool>(out var mb) ? mb
                        : !isElev && rule?.Membrane == true;
        // A membrane's hatch is dropped after merging, so neither an own pattern nor a rule's
        // pattern survives for a membrane.
        if (membrane) hatch = null;        // a membrane is a line, filled with colour
        bool joints = material?.Attrs["drawJoints"] is JsonValue jv && jv.TryGetValue<bool>(out var jb) && jb;

        BackgroundHatch? bg = g?.BackgroundHatch is { Hatch: { Length: > 0 } bgh } gb
            ? gb with { Hatch = bgh.ToUpperInvariant() } : null;
        var merged = g;
        return new ResolvedMaterial(
            name,
            hatch,
            merged?.HatchScale ?? 1.0,
            fill,
            merged?.HatchPen,
            membrane,
            joints,
            color,
            ownPattern ? "own" : "name",
            merged?.HatchAngle ?? 0,
            merged?.HatchAlign ?? alignDefault ?? "view",
            JoinsOf(material))
        {
            HatchColor = merged?.HatchColor,
            HatchWeight = merged?.HatchWeight,
            HatchLineType = merged?.HatchLineType,
            // 100 or more reads as no opacity of its own
            HatchOpacity = merged?.HatchOpacity is { } o && o < 100 ? o : null,
            Halftone = merged?.Halftone ?? false,
            FillOpacity = fill != null && merged?.FillOpacity is { } fo && fo < 100 ? fo : null,
            Background = membrane ? null : bg,
            CutLine = merged?.CutLine,
            SeparatorLine = merged?.SeparatorLine,
            HatchUnits = merged?.HatchUnits,
            Step = step,
            Standard = standard.IsZensaren ? null : standard.Id,
        };
    }

    /// <summary>
    /// A view's own doc laid over a resolved surface: hatching takes with its sizes
    /// and its background; a setting the doc sets takes too; a fill of its own over a fill
    /// of the material's; a membrane stays a membrane.
    /// </summary>
    public static ResolvedMaterial Over(ResolvedMaterial r, ViewGraphics g)
    {
        var o = r;
        // A hatch set on the view, even an empty one, replaces the whole hatching: pattern, sizes
        // and background. Unset sizes fall back to scale 1 and angle 0, not to the resolved
        // values.
        if (g.Hatch != null)
        {
            // An empty hatch clears the pattern. A membrane never takes a pattern from a view.
            string? h = g.Hatch.Length > 0 && !r.Membrane ? g.Hatch.ToUpperInvariant() : null;
            BackgroundHatch? bg = g.BackgroundHatch is { Hatch: { Length: > 0 } bh } gbh && !r.Membrane
                ? gbh with { Hatch = bh.ToUpperInvariant() } : null;
            o = o with { Hatch = h, HatchScale = g.HatchScale ?? 1.0, HatchAngle = g.HatchAngle ?? 0,
                HatchUnits = g.HatchUnits, Background = bg };
        }
        else
        {
            if (g.HatchScale is { } s) o = o with { HatchScale = s };
            if (g.HatchAngle is { } a) o = o with { HatchAngle = a };
            if (g.HatchUnits is { } u) o = o with { HatchUnits = u };
            if (g.BackgroundHatch is { } gb && !r.Membrane)
            {
                BackgroundHatch? bg = r.Background is { } rb ? rb.Over(gb) : gb;
                // A background whose merged pattern is empty is dropped entirely.
                bg = bg is { Hatch: { Length: > 0 } gh } ? bg with { Hatch = gh.ToUpperInvariant() } : null;
                o = o with { Background = bg };
            }
        }
        // An empty fill clears the fill, and "material" refers back to the resolved colour.
        if (g.Fill != null) o = o with { Fill = g.Fill.Length == 0 ? null : g.Fill == "material" ? r.Color : g.Fill };
        if (g.FillOpacity is { } fo) o = o with { FillOpacity = fo >= 100 ? null : fo };
        // Opacity without a fill means nothing, so it is cleared even when the view set it.
        if (o.Fill == null) o = o with { FillOpacity = null };
        if (g.HatchPen is { } pen) o = o with { HatchPen = pen };
        if (g.HatchAlign != null) o = o with { HatchAlign = g.HatchAlign };
        return o with { HatchColor = g.HatchColor ?? o.HatchColor,
            HatchWeight = g.HatchWeight ?? o.HatchWeight, HatchLineType = g.HatchLineType ?? o.HatchLineType,
            HatchOpacity = g.HatchOpacity is { } op ? (op >= 100 ? null : op) : o.HatchOpacity,
            Halftone = g.Halftone ?? o.Halftone,
            // the border and the join the same way: each end of each is its own
            CutLine = r.CutLine is { } rc ? rc.Over(g.CutLine) : g.CutLine,
            SeparatorLine = r.SeparatorLine is { } rs ? rs.Over(g.SeparatorLine) : g.SeparatorLine };
    }

    /// <summary>The fill as ink: the opacity folded into the colour's alpha.</summary>
    public static string? FillInk(ResolvedMaterial g) =>
        g.Fill is { } f
            ? (g.FillOpacity is { } op ? HexColor.WithAlpha(f, op / 100) : f)
            : null;

    /// <summary>Whether the material's underlays join those of their neighbours;
    /// true unless the material says otherwise.</summary>
    public static bool JoinsOf(Entity? material) =>
        material?.Attrs["joins"] is JsonValue jv && jv.TryGetValue<bool>(out var j) ? j : true;

    /// <summary>
    /// The IFC's own hatching as view graphics: a pattern the library knows by its name,
    /// else the one the name suggests; without a pattern, a line angle as horizontal lines
    /// or LINES45; the background as fill.
    /// </summary>
    public static ViewGraphics? FromIfcHatch(string? pattern, double? scale, double? linesAngleDeg,
        string? background, IEnumerable<Hatch.HatchPattern>? extra = null)
    {
        ViewGraphics? g = null;
        if (pattern is not null)
        {
            // A library pattern keeps its own name. An unknown name is guessed through the house
            // standard's cut rule and may give nothing, and an explicit pattern never falls back
            // to the lines angle.
            string? named = Hatch.HatchLibrary.Find(pattern, extra) is not null
                ? pattern.ToUpperInvariant()
                : Suggested(pattern)?.Hatch;
            if (named is not null) g = new ViewGraphics(Hatch: named, HatchScale: scale ?? 1.0);
        }
        else if (linesAngleDeg is { } a)
        {
            // Folds any angle into [0, 180) so that negative and wrapped angles compare alike. For
            // example, -30 gives 150, which is LINES45. 540 gives 0 and 179.5 stays 179.5, and
            // both read as HORIZONTAL because each is within 1 degree of 0 or 180.
            double r = (a % 180 + 180) % 180;
            g = new ViewGraphics(
                Math.Abs(r) < 1 || Math.Abs(r - 180) < 1 ? "HORIZONTAL" : "LINES45",
                HatchScale: 1.0);
        }
        // A background with no pattern still yields graphics, carrying an empty hatch that
        // resolves to none.
        if (background is not null) g = (g ?? new ViewGraphics(Hatch: "")) with { Fill = background };
        return g;
    }

    /// <summary>
    /// What an interchange writer carries: the material's colour and transparency, and
    /// the hatches <see cref="Resolve"/> names for its section and, where the material has
    /// docs of them, its plan and elevation. Null when the material has none of these.
    /// </summary>
    public static JsonObject? Appearance(Entity material)
    {
        var a = material.Attrs;
        // Transparency alone does not make an appearance.
        if (!a.ContainsKey("section") && !a.ContainsKey("plan") && !a.ContainsKey("elevation")
            && !a.ContainsKey("color")) return null;
        var o = new JsonObject();
        string? color = material.Str("color");
        if (color is not null) o["color"] = color;
        if (a["transparency"] is { } tr) o["transparency"] = tr.DeepClone();
        var c = new JsonObject();
        void Put(string kind)
        {
            var surface = Resolve(material, kind);
            // A membrane's section is left out, but its plan and elevation are still written when
            // it has docs of them.
            if (kind == "section" && surface.Membrane) return;    // a membrane's section is a line
            if (MaterialGraphics.HatchObject(surface) is { } h) c[kind] = h;
        }
        Put("section");
        // Plan and elevation are written only when the material has docs of its own for them. The
        // section is always tried.
        if (a.ContainsKey("plan")) Put("plan");
        if (a.ContainsKey("elevation")) Put("elevation");
        if (c.Count > 0) o["hatches"] = c;
        return o;
    }

    internal static JsonObject? HatchObject(ResolvedMaterial g)
    {
        // The result is null when there is nothing to draw. A lone colour or weight does not
        // warrant an object.
        if (string.IsNullOrEmpty(g.Hatch) && string.IsNullOrEmpty(g.Fill) && g.Background is null) return null;
        var o = new JsonObject();
        if (!string.IsNullOrEmpty(g.Hatch)) o["pattern"] = g.Hatch.ToUpperInvariant();
        // Scale is written only beside a pattern, and only when it differs from the default of 1.
        if (!string.IsNullOrEmpty(g.Hatch) && g.HatchScale != 1.0) o["scale"] = g.HatchScale;
        if (!string.IsNullOrEmpty(g.Fill)) o["background"] = g.Fill;
        if (g.HatchColor is not null) o["color"] = g.HatchColor;
        // the hatch layer's own line weight, where one is set
        if (g.HatchWeight is { } lw) o["weight"] = lw;
        // the pattern's own backdrop
        if (g.Background is { } bg) o["backgroundHatch"] = bg.ToJson();
        return o;
    }

    /// <summary>
    /// Membrane defaults to false and Hatch to null. An empty Guess therefore means a known
    /// material that is drawn without a pattern.
    /// </summary>
    private sealed record Guess(bool Membrane = false, string? Hatch = null);
}
