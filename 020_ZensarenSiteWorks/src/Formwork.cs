using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.SiteWorks.LayoutHelpers;

namespace Zensaren.SiteWorks;

/// <summary>Concrete formwork: the shape classes, the default spec for each kind
/// (slab, beam, upright), reading a spec over those defaults, and the lookups on a
/// formwork shape's type, host, faces and props.</summary>
public static partial class Formwork
{
    /// <summary>The `Shape.Class`.</summary>
    public const string Class = "ZensarenFormwork";

    /// <summary>The `Shape.Class` of a formwork's type.</summary>
    public const string TypeClass = "ZensarenFormworkType";

    /// <summary>The colour a piece of formwork is drawn in.</summary>
    public const string Color = "#d9b77a";

    // Timber parts and steel props each have a colour of their own.
    private const string TimberColor = "#c48a3a", PropColor = "#d0502a";

    /// <summary>The default `props` list: prop sizes by the range they extend over,
    /// shortest to longest.</summary>
    private static JsonArray PropsJson() => [
        new JsonObject { ["name"] = "Prop 1.5–2.5 m", ["min"] = 1.48, ["max"] = 2.5 },
        new JsonObject { ["name"] = "Prop 1.7–3.0 m", ["min"] = 1.72, ["max"] = 3.0 },
        new JsonObject { ["name"] = "Prop 2.0–3.5 m", ["min"] = 1.97, ["max"] = 3.5 },
        new JsonObject { ["name"] = "Prop 2.5–4.1 m", ["min"] = 2.47, ["max"] = 4.1 },
        new JsonObject { ["name"] = "Prop 3.0–5.5 m", ["min"] = 3.04, ["max"] = 5.5 },
    ];

    /// <summary>A fresh spec for a given kind: <c>"beam"</c>, <c>"upright"</c>, or a
    /// slab's for any other kind.</summary>
    public static JsonObject DefaultSpec(string kind) => kind switch
    {
        "beam" => new JsonObject
        {
            ["plywood"] = 0.021, ["bearerHeight"] = 0.2, ["bearerWidth"] = 0.08, ["bearers"] = 2,
            ["propSpacing"] = 1.2,
            ["yokes"] = new JsonArray(YokeJson(0.5, 0.6), YokeJson(0.8, 0.5), YokeJson(1.2, 0.4), YokeJson(2.0, 0.3)),
            ["chamfer"] = 0.02, ["props"] = PropsJson(), ["reuses"] = 4, ["article"] = "", ["articleText"] = "",
        },
        "upright" => new JsonObject
        {
            ["panelWidths"] = new JsonArray(2.4, 1.2, 0.9, 0.75, 0.6, 0.45, 0.3),
            ["panelHeights"] = new JsonArray(2.7, 1.2, 0.6),
            ["panelThickness"] = 0.12, ["tieAlong"] = 1.2, ["tieUp"] = 1.35,
            ["clampSpacing"] = 0.6,
            ["braceSpacing"] = 2.5,
            ["reuses"] = 20,
            ["article"] = "", ["articleText"] = ""
        },
        _ => new JsonObject
        {
            ["system"] = "beams", ["plywood"] = 0.021, ["secondaryHeight"] = 0.2, ["primaryHeight"] = 0.2, ["beamWidth"] = 0.08,
            ["lengths"] = new JsonArray(2.45, 2.65, 2.9, 3.3, 3.6, 3.9, 4.5, 4.9, 5.9),
            ["spacing"] = new JsonArray(RowJson(0.2, 0.5, 2.0, 1.5), RowJson(0.25, 0.5, 1.5, 1.25), RowJson(0.3, 0.4, 1.5, 1.0),
                RowJson(0.4, 0.4, 1.25, 0.9), RowJson(0.5, 0.33, 1.0, 0.8)),
            ["edgeInset"] = 0.15, ["upstand"] = 0.05, ["props"] = PropsJson(),
            ["panelLength"] = 1.5, ["panelWidth"] = 0.75, ["panelThickness"] = 0.12,
            ["reuses"] = 4, ["article"] = "", ["articleText"] = "",
        },
    };

    private static JsonObject YokeJson(double depth, double spacing) => new() { ["depth"] = depth, ["spacing"] = spacing };
    private static JsonObject RowJson(double t, double s, double p, double prop) => new() { ["thickness"] = t, ["secondary"] = s, ["primary"] = p, ["prop"] = prop };

    /// <summary>
    /// Entries whose max is not above min, or whose min is not above zero, are dropped. The rest
    /// are sorted by max, so `PropFor` picks the shortest prop that reaches. For a length of 2.6 m,
    /// "Prop 1.5–2.5 m" is passed over and "Prop 1.7–3.0 m" is chosen. A spec whose `props` is
    /// missing or not an array yields an empty list.
    /// </summary>
    private static List<PropSize> Props(JsonObject s) => (s["props"] as JsonArray)?.OfType<JsonObject>()
        .Select(p => new PropSize(Str(p, "name", "Prop"), Num(p, "min", 0), Num(p, "max", 0)))
        .Where(p => p.Max > p.Min && p.Min > 0).OrderBy(p => p.Max).ToList() ?? [];

    /// <summary>The defaults overlaid with whatever `o` has of each knob, each read
    /// with a floor under it. The spacing rows are sorted by thickness; with none, a
    /// single default row is used.</summary>
    public static SlabSpec ReadSlab(JsonObject o)
    {
        // Merging over the defaults means a knob missing from `o` takes its default value. The
        // fallbacks passed to `Num` and `Nums` below apply only where the merged value itself
        // cannot be read.
        var s = LayoutHelpers.Merge(DefaultSpec("slab"), o);
        // Each row's spacings get a floor, but thickness does not. The rows are ordered by
        // thickness so they can be looked up from the thinnest slab upward.
        var rows = (s["spacing"] as JsonArray)?.OfType<JsonObject>()
            .Select(r => new Row(Num(r, "thickness", 0.2), Math.Max(0.1, Num(r, "secondary", 0.5)), Math.Max(0.3, Num(r, "primary", 1.5)), Math.Max(0.3, Num(r, "prop", 1.2))))
            .OrderBy(r => r.Thickness).ToList() ?? [];
        // This keeps at least one row, so a lookup on the rows never faces an empty list, even
        // when `spacing` was saved empty or as a non-array.
        if (rows.Count == 0) rows.Add(new Row(0.2, 0.5, 1.5, 1.2));
        // An unknown system name falls back to "beams" rather than carrying through.
        var system = Str(s, "system", "beams");
        // `reuses` is cast to int, which truncates before the floor of 1 is applied: 4.9 becomes
        // 4, and 0 or a negative value becomes 1. The floors keep each size or spacing positive,
        // or at least non-negative where zero is allowed.
        return new SlabSpec(SlabSystems.Contains(system) ? system : "beams",
            Math.Max(0.005, Num(s, "plywood", 0.021)),
            Math.Max(0, Num(s, "secondaryHeight", 0.2)), Math.Max(0, Num(s, "primaryHeight", 0.2)), Math.Max(0.02, Num(s, "beamWidth", 0.08)),
            Nums(s, "lengths", [2.45, 2.9, 3.3, 3.9, 4.9]), rows,
            Math.Max(0, Num(s, "edgeInset", 0.15)), Math.Max(0, Num(s, "upstand", 0.05)),
            Props(s), Math.Max(0.3, Num(s, "panelLength", 1.5)), Math.Max(0.3, Num(s, "panelWidth", 0.75)), Math.Max(0.02, Num(s, "panelThickness", 0.12)),
            Math.Max(1, (int)Num(s, "reuses", 4)));
    }

    /// <summary>As `ReadSlab`.</summary>
    public static BeamSpec ReadBeam(JsonObject o)
    {
        // Same merge over defaults as `ReadSlab`, using the beam defaults.
        var s = LayoutHelpers.Merge(DefaultSpec("beam"), o);
        // Yokes are ordered by depth with a floor on spacing only. Depth is left as read.
        var yokes = (s["yokes"] as JsonArray)?.OfType<JsonObject>()
            .Select(y => new Yoke(Num(y, "depth", 0.5), Math.Max(0.1, Num(y, "spacing", 0.5))))
            .OrderBy(y => y.Depth).ToList() ?? [];
        // With no yokes saved, one yoke of depth 1 at 0.5 spacing stands in, so the list is never
        // empty.
        if (yokes.Count == 0) yokes.Add(new Yoke(1, 0.5));
        return new BeamSpec(Math.Max(0.005, Num(s, "plywood", 0.021)),
            Math.Max(0, Num(s, "bearerHeight", 0.2)), Math.Max(0.02, Num(s, "bearerWidth", 0.08)), Math.Max(1, (int)Num(s, "bearers", 2)),
            Math.Max(0.3, Num(s, "propSpacing", 1.2)),
            yokes,
            Math.Max(0, Num(s, "chamfer", 0.02)), Props(s), Math.Max(1, (int)Num(s, "reuses", 4)));
    }

    /// <summary>As `ReadSlab`.</summary>
    public static UprightSpec ReadUpright(JsonObject o)
    {
        // Same merge as `ReadSlab`. An upright has no props and no spacing table, only scalar
        // knobs and the panel size lists.
        var s = LayoutHelpers.Merge(DefaultSpec("upright"), o);
        // Tie, clamp and brace spacings have floors, which keep counts derived from them finite.
        return new UprightSpec(Nums(s, "panelWidths", [2.4, 1.2, 0.9, 0.6, 0.3]),
            Nums(s, "panelHeights", [2.7, 1.2, 0.6]),
            Math.Max(0.01, Num(s, "panelThickness", 0.12)),
            Math.Max(0.3, Num(s, "tieAlong", 1.2)), Math.Max(0.3, Num(s, "tieUp", 1.35)), Math.Max(0.2, Num(s, "clampSpacing", 0.6)),
            Math.Max(0.5, Num(s, "braceSpacing", 2.5)), Math.Max(1, (int)Num(s, "reuses", 20)));
    }

    /// <summary>The article and its text from the spec of `e`'s type; both empty
    /// where there is no type or no spec.</summary>
    public static (string Standard, string Text) ArticleOf(IModelView m, Entity e)
    {
        // A type whose `spec` is missing or not an object gives two empty strings, the same as
        // having no type at all.
        var s = TypeOf(m, e)?.Attrs["spec"] as JsonObject;
        return s == null ? ("", "") : (Str(s, "article", ""), Str(s, "articleText", ""));
    }

    /// <summary>`e`'s formwork type, or `null` where there is none.</summary>
    public static Entity? TypeOf(IModelView m, Entity e) => Types.Of(m, e, TypeClass);

    /// <summary>The days before the formwork is stripped: the type spec's
    /// `stripAfter` where it is a finite, non-negative number, rounded; otherwise
    /// the kind's default (`DefaultStripAfter`).</summary>
    public static int StripAfter(IModelView m, Entity e)
    {
        // A negative, NaN or infinite `stripAfter`, or one that is not a number, falls back to the
        // kind's default. `Math.Round` rounds halves to even, so 10.5 gives 10 and 11.5 gives 12.
        var s = TypeOf(m, e)?.Attrs["spec"] as JsonObject;
        return s != null && Zensaren.Model.Json.Number(s["stripAfter"]) is { } d && d >= 0 && double.IsFinite(d)
            ? (int)Math.Round(d) : DefaultStripAfter(KindOf(e));
    }

    /// <summary>The days a kind is stripped after when its type doesn't say: 7 for
    /// an upright, 21 for anything else.</summary>
    public static int DefaultStripAfter(string kind) => kind switch { "upright" => 7, _ => 21 };

    /// <summary>`e`'s recorded kind where it is <c>"beam"</c> or <c>"upright"</c>;
    /// <c>"slab"</c> otherwise.</summary>
    public static string KindOf(Entity e)
    {
        // Any other value, including none, counts as a slab. This matches `DefaultSpec` and
        // `DefaultStripAfter`, which also treat anything unnamed as the slab case.
        var kind = e.Str("kind");
        return kind is "beam" or "upright" ? e.Str("kind") : "slab";
    }

    /// <summary>The kind an element of an `IfcClass` is formed as, or `null` for a
    /// class that takes no formwork.</summary>
    public static string? KindFor(string ifcClass) => ifcClass switch
    {
        "IfcSlab" => "slab",
        "IfcBeam" => "beam",
        "IfcWall" or "IfcColumn" or "IfcFooting" => "upright",
        _ => null,
    };

    /// <summary>The element a formwork shape stands on, or `null` where none is recorded.</summary>
    public static Entity? HostOf(IModelView m, Entity e) => e.Str("host") is { } h ? m.Get(h) : null;

    /// <summary>The faces `e` is made of: the saved list where there is one, or the
    /// kind's default set.</summary>
    public static IReadOnlyList<string> FacesOf(Entity e) =>
        (e.Attrs["faces"] as JsonArray)?.Select(x => (string)x!).OfType<string>().ToList() is { Count: > 0 } saved ? saved
        : KindOf(e) switch
        {
            "beam" => ["Bottom", "Side.Left", "Side.Right", "Edge.BottomLeft", "Edge.BottomRight"],
            "upright" => ["Auto"],
            _ => ["Soffit", "Edges"],
        };

    /// <summary>The first of `sizes` whose range covers `length`, or `null` where
    /// none does.</summary>
    public static PropSize? PropFor(IReadOnlyList<PropSize> sizes, double length) =>
        sizes.FirstOrDefault(p => length >= p.Min - 1e-9 && length <= p.Max + 1e-9);
}
