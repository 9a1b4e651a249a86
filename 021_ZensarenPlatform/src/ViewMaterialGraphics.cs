using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Hatch;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Drawing.Views;
using Json = Zensaren.Model.Json;
using Ids = Zensaren.Model.ModelViewExtensions;
using GlobalId = Zensaren.Model.GlobalId;

namespace Zensaren.Platform;

/// <summary>
/// The per-view material resolver. It starts from each material's book look, lays the view's
/// Material graphics set over it and resolves each layer polygon in turn. Per-layer looks, the
/// small-scale cut and the view's own graphics rows all apply to that one polygon.
/// </summary>
public sealed class ViewMaterialGraphics
{
    private readonly IModelView _m;
    private readonly string _kind;
    private readonly double? _scale;
    private readonly bool _paper;
    private readonly string _align;
    private readonly MaterialStandard _standard;
    private readonly SmallScaleCut _small;
    private readonly MaterialGraphicsSets.Set _set;
    private readonly VisibilityGraphics _vg;
    private readonly bool _layerLooks;
    private readonly Dictionary<string, ResolvedMaterial> _base = new();
    private readonly Dictionary<string, ResolvedMaterial> _materials = new();
    private readonly Dictionary<string, IReadOnlyList<LayerBand>> _bands = new();
    private readonly Dictionary<string, string> _outlineKeys = new();

    public ViewMaterialGraphics(IModelView m, string kind, double? scale,
                                ViewStyles.Style style = null,
                                VisibilityGraphics visibility = null, bool smallScale = true)
    {
        _m = m; _kind = kind; _scale = scale;
        _paper = MaterialHatchUpgrade.PaperSurfaces(m);
        _align = MaterialHatchUpgrade.AlignDefault(m);
        _standard = MaterialStandards.Of(m);
        // The small-scale cut applies only outside elevations, only when the scale is known, and
        // only when the style's cut holds at that scale; otherwise it is null and every band
        // resolves normally.
        _small = smallScale && kind != "elevation" && scale is { } sc
                 && style?.SmallScaleCut is { } cut && cut.Holds(sc) ? cut : null;
        var name = style?.MaterialGraphicsSet;
        _set = name is not null ? MaterialGraphicsSets.Find(m, name) : null;
        // A visibility set with no sub-element, filter or element graphics is dropped here, so
        // Band and Surface skip the per-element lookups entirely.
        _vg = visibility is { HasSubGraphics: true } or { HasFilterGraphics: true }
                                                   or { HasElementGraphics: true }
            ? visibility : null;
        _layerLooks = LayerGraphics.Any(m);
    }

    /// <summary>The view-scoped resolver (folio Material graphics set applied).</summary>
    public static ViewMaterialGraphics For(IModelView m, Entity view, string kind, double scale)
        => new(m, kind, scale, ViewStyles.Of(m, view), VisibilityGraphics.Of(m, view));

    /// <summary>The applicable Material graphics set — also used for the tag overrides.</summary>
    public MaterialGraphicsSets.Set Set => _set;

    /// <summary>The small-scale cut in force under this resolver (null above it) — exposed for the generated-schedule row.</summary>
    public SmallScaleCut SmallScale => _small;

    /// <summary>True when the cut replaces each layer's look by the element-wide core look — the
    /// bands merge to one view-scoped line. Solid/outline fill
    /// or drop the layers themselves, so the per-layer check would misread as "uniform".</summary>
    public bool MergesBands => _small?.Mode is "solid" or "outline";

    public ResolvedMaterial Material(string id)
    {
        if (id is null) return null;
        // Results are cached per id, so each material runs through Base and SetOver at most once
        // per resolver. A null id resolves to null and is never cached.
        return _materials.TryGetValue(id, out var m) ? m : _materials[id] = SetOver(Base(id), id);
    }

    /// <summary>
    /// Resolution order: an element in the model resolves from its entity. A valid global id with
    /// no element resolves to null. Any other string is treated as a material name with no authored
    /// entity. Each result is cached, nulls included.
    /// </summary>
    private ResolvedMaterial Base(string id) => _base.TryGetValue(id, out var m) ? m :
        _base[id] = _m.Get(id) is { } e ? MaterialGraphics.Resolve(e, _kind, null, _paper, _scale, _standard, _align)
              : GlobalId.IsValid(id) ? null
              // An anonymous material-layer name with no authored material — the inline name carries its own book entry.
              : MaterialGraphics.Resolve(null, _kind, id, _paper, _scale, _standard, _align);

    /// <summary>The Material graphics set's pair for this material overrides its book entry.</summary>
    private ResolvedMaterial SetOver(ResolvedMaterial g, string id)
    {
        if (_set is null || g is null || id is null) return g;
        // Only an IfcMaterial entity supplies the name. Otherwise the id counts as a name only
        // when it is not a valid global id, and with no name the set does not apply.
        var mat = _m.Get(id) is { Class: "IfcMaterial" } m ? m : null;
        var name = mat?.Name ?? (GlobalId.IsValid(id) ? null : id);
        if (name is null) return g;
        var entry = _set.For(mat?.Id, name, MaterialGraphicsSets.CategoryOf(mat, name, _standard));
        var over = entry?.For(_kind, _scale);
        return over is null ? g : MaterialGraphics.Over(g, over) with { GraphicsSet = _set.Id };
    }

    /// <summary>The look of one polygon — a layer band or the element footprint.</summary>
    public ResolvedMaterial Band(DPolygon p)
    {
        // Each band is its own row on the Material layer set: the authored per-layer look
        // lays over the material's book look, then the Material graphics set applies.
        var bl = !_layerLooks || p.Material is null ? null
                 : LayerGraphics.Of(BandsOf(p.Element), p.Key, p.Material);
        // The order is layer look over book look, then the small-scale cut, then the Material
        // graphics set. Moving SetOver ahead of the cut would let the cut erase the set's
        // override.
        var g = _small is { } sc && SmallScaleCut.Takes(p.Class)
            // The small-scale look follows the same path as any other; the cut takes over before
            // the Material graphics set, per the applicable cut.
            ? SetOver(SmallScaled(p.Material is null ? null : LayerGraphics.Over(Base(p.Material), bl, _scale), p, sc), p.Material)
            : bl is null ? Material(p.Material) : SetOver(LayerGraphics.Over(Base(p.Material), bl, _scale), p.Material);
        // The view's sub-element rule, filter rows and element row lay over the look,
        // the small-scale cut included.
        if (_vg is not null && _m.Get(p.Element) is { } ce)
        {
            // SubOver reads g.Membrane without a null check, so it runs only on an existing look.
            // The filter and element rows can start a look from null.
            if (g is not null && _vg.SubGraphics(ce, p.Key) is var (rr, rc)) g = SubOver(g, rr, rc);
            if (_vg.FilterGraphics(ce) is { } fl) g = FilterOver(g, fl, p.Class, cut: true);
            if (_vg.ElementRow(ce.Id) is { } ceRow) g = ElementOver(g, ceRow, p.Class, cut: true);
        }
        return g;
    }

    /// <summary>The surface look for an element: the view's filter graphics, then
    /// the view's element row over the given look.</summary>
    public ResolvedMaterial Surface(string element, string cls, ResolvedMaterial g)
    {
        if (_vg is null || _m.Get(element) is not { } e) return g;
        if (_vg.FilterGraphics(e) is { } fl) g = FilterOver(g, fl, cls, cut: false);
        if (_vg.ElementRow(e.Id) is { } er) g = ElementOver(g, er, cls, cut: false);
        return g;
    }

    /// <summary>The element row over any look. Only the columns the row holds
    /// apply; an explicit JSON null clears a hatch or fill, never lands as a colour.</summary>
    private static ResolvedMaterial ElementOver(ResolvedMaterial g, JsonObject r, string cls, bool cut)
    {
        // Cut / surface column mapping.
        var (hatch, fill, scale, angle) = cut
            ? ("cutHatch", "cutFill", "cutHatchScale", "cutHatchAngle")
            : ("surfaceHatch", "surfaceFill", "surfaceHatchScale", "surfaceHatchAngle");
        // This tests for the key, not its value, so an explicit JSON null still counts as given
        // and clears the column.
        bool Gives(string k) => r.ContainsKey(k);
        var line = cut ? MaterialLine.From(r["cutLine"]) : null;
        if (!Gives(hatch) && !Gives(fill) && !Gives(scale) && !Gives(angle)
            && !Gives("hatchColor") && !Gives("hatchHalftone") && line is null) return g;
        // A membrane keeps its own look (FireSurface) — the row is not an override.
        if (g?.Membrane == true) return g;
        // With no look underneath, only a real hatch, fill or cut line starts one.
        if (g is null && (!Gives(hatch) || IsNone(r[hatch])) && (!Gives(fill) || IsNone(r[fill]))
            && line is null) return null;
        // The new look joins on the element's class. Elements of different classes whose rows
        // start a look from nothing therefore never merge into one run.
        g ??= new ResolvedMaterial("", null, 1, null, null, false, false, null, "element", 0, "view")
        { JoinAs = "\u0001class:" + cls };
        // Only a positive, finite scale counts: 0, -2 or NaN fall back to 1 when a hatch is given,
        // and leave the current scale untouched otherwise.
        var sc = Json.Number(r[scale]) is > 0 and var s && double.IsFinite(s) ? s : (double?)null;
        // A non-finite or missing angle counts as absent.
        var ag = Json.Number(r[angle]) is var a && double.IsFinite(a ?? double.NaN) ? a : (double?)null;
        // A given hatch resets scale, angle, units and background, so nothing from the inherited
        // hatch carries over.
        if (Gives(hatch))
            g = g with { Hatch = IsNone(r[hatch]) ? null : ((string)r[hatch]).ToUpperInvariant(),
                         HatchScale = sc ?? 1, HatchAngle = ag ?? 0, HatchUnits = null,
                         Background = null, KeepsHatch = true };
        else if (sc is not null || ag is not null)
            g = g with { HatchScale = sc ?? g.HatchScale, HatchAngle = ag ?? g.HatchAngle,
                         KeepsHatch = g.Hatch is not null || g.KeepsHatch };
        if (Gives(fill))
            // A row fill drops the material's fill opacity.
            g = g with { Fill = IsNone(r[fill]) ? null : Colour(r[fill]),
                         FillOpacity = null, KeepsFill = true, FilterFill = true };
        if (Colour(r["hatchColor"]) is { } hcs)
            g = g with { HatchColor = hcs };
        if (r["hatchHalftone"] is JsonValue ht && ht.TryGetValue<bool>(out var halftone))
            g = g with { Halftone = halftone };
        if (line is not null) g = g with { CutLine = g.CutLine?.Over(line) ?? line };
        // The row's full JSON joins the key, so elements with differing rows never share a drawing
        // run, and identical rows still can.
        return g with { JoinAs = (g.JoinAs ?? MaterialGraphics.Normalise(g.Name))
                         + "\u0001element:" + r.ToJsonString() };
    }

    /// <summary>A filter graphics row over the resolved look for cut or non-cut.</summary>
    private static ResolvedMaterial FilterOver(ResolvedMaterial g, VisibilityGraphics.FilterLook fl,
                                               string cls, bool cut)
    {
        var r = fl.Row;
        var (hatch, fill) = cut ? ("cutHatch", "cutFill") : ("surfaceHatch", "surfaceFill");
        // A row that gives none of these columns leaves the look untouched. This includes the
        // non-cut pass, where a cutLine alone counts for nothing.
        if (!fl.Gives(hatch) && !fl.Gives(fill) && !fl.Gives("hatchColor")
            && !fl.Gives("hatchHalftone") && !(cut && fl.Gives("cutLine"))) return g;
        if (g?.Membrane == true) return g;
        if (g is null && (!fl.Gives(hatch) || IsNone(r[hatch])) && (!fl.Gives(fill) || IsNone(r[fill]))
            && !(cut && fl.Gives("cutLine"))) return null;
        g ??= new ResolvedMaterial("", null, 1, null, null, false, false, null, "filter", 0, "view")
        { JoinAs = "\u0001class:" + cls };
        // Unlike the element row, a filter row carries no hatch scale or angle, so a filter hatch
        // always draws at scale 1 and angle 0.
        if (fl.Gives(hatch))
            g = g with { Hatch = IsNone(r[hatch]) ? null : ((string)r[hatch]).ToUpperInvariant(),
                         HatchScale = 1, HatchAngle = 0, HatchUnits = null, Background = null,
                         KeepsHatch = true };
        if (fl.Gives(fill))
            g = g with { Fill = IsNone(r[fill]) ? null : Colour(r[fill]),
                         FillOpacity = null, KeepsFill = true, FilterFill = true };
        if (Colour(r["hatchColor"]) is { } hcs) g = g with { HatchColor = hcs };
        if (r["hatchHalftone"] is JsonValue ht && ht.TryGetValue<bool>(out var hh))
            g = g with { Halftone = hh };
        if (cut && MaterialLine.From(r["cutLine"]) is { } line)
            g = g with { CutLine = g.CutLine?.Over(line) ?? line };
        // The filter key joins the key, so polygons under different filters never merge.
        return g with { Filters = fl.Names, JoinAs = (g.JoinAs ?? MaterialGraphics.Normalise(g.Name))
                            + "\u0001filter:" + fl.Key };
    }

    /// <summary>A sub-element property rule over the resolved look: its cut hatch, fill,
    /// lines and halftone.</summary>
    private static ResolvedMaterial SubOver(ResolvedMaterial g, JsonObject row, JsonObject category)
    {
        // Cut hatch (not on membranes; "none" clears an inherited hatch)
        if (row.ContainsKey("cutHatch") && !g.Membrane)
            g = g with { Hatch = IsNone(row["cutHatch"]) ? null : ((string)row["cutHatch"]).ToUpperInvariant(),
                         HatchScale = 1, HatchAngle = 0, HatchUnits = null, Background = null,
                         KeepsHatch = true };
        if (row.ContainsKey("fillColor"))
            g = g with { Fill = IsNone(row["fillColor"]) ? null : Colour(row["fillColor"]),
                         // an authored rule fill outranks the category's pre-seeded fill opacity
                         FillOpacity = null, KeepsFill = true };
        var lineColor = Colour(row["lineColor"]);
        var lineWeight = Pens.WeightMm(VisibilityGraphics.WeightText(row["lineWeight"]));
        if (lineColor is not null || lineWeight is not null)
        {
            // The cut line takes the rule's weight as given. The separator takes the seen-line
            // weight derived from it, with the same colour.
            var cut = new MaterialLine(lineColor, lineWeight);
            var sep = new MaterialLine(lineColor, lineWeight is { } w ? Pens.SeenWeight(w) : null);
            g = g with { CutLine = g.CutLine?.Over(cut) ?? cut,
                         SeparatorLine = g.SeparatorLine?.Over(sep) ?? sep };
        }
        // Only an explicit true halftones; false or a non-boolean leaves the look as it is.
        if (row["halftone"] is JsonValue ht && ht.TryGetValue<bool>(out var halftone) && halftone)
        {
            // the rule's own fill, else the category's, and both lines fold to half tone.
            var hue = row.ContainsKey("fillColor") ? g.Fill : Colour(category?["fillColor"]) ?? g.Fill;
            g = g with { Halftone = true,
                         Fill = hue is null ? null : Fold(hue), KeepsFill = hue is not null || g.KeepsFill,
                         CutLine = (g.CutLine ?? new MaterialLine()) with { Color = Fold(g.CutLine?.Color) },
                         SeparatorLine = (g.SeparatorLine ?? new MaterialLine()) with { Color = Fold(g.SeparatorLine?.Color) } };
        }
        return g;

        // A missing colour folds from black, so an unset line still comes out as a 50% mix rather
        // than null.
        static string Fold(string c) => HexColor.Mix(c ?? "#000000", 0.50);
    }

    /// <summary>
    /// The Small-Scale Cut look (the effective mode + colour — authored or the style cut's
    /// default): the renderer's small-scale rule draws single lines; only the core
    /// layer (and membrane materials, and every non-layered polygon) keeps a fill.
    /// </summary>
    private ResolvedMaterial SmallScaled(ResolvedMaterial g, DPolygon p, SmallScaleCut sc)
    {
        // With no look underneath, a blank look stands in, so every small-scale mode still yields
        // a polygon look.
        var a = g ?? new ResolvedMaterial("", null, 1, null, null, false, false, null, "name", 0, "view");
        var c = sc.Color ?? "#000000";
        return sc.Mode switch
        {
            // a one-colour box: every polygon joins one run in the colour.
            "solid" => a with { Hatch = null, Background = null, Fill = c, FillOpacity = null,
                                Membrane = false, SeparatorLine = null, JoinAs = "\u0001solid:" + c },
            // outlined: the footprint rings of the same element (all its layers merge
            // into one outline) hang on the element's outline key; nothing fills.
            "outline" => a with { Hatch = null, Background = null, Fill = null, FillOpacity = null,
                                  Membrane = false, SeparatorLine = null,
                                  JoinAs = "\u0001outline:" + OutlineKey(p.Element) },
            _ => g?.Membrane == true ? g
                 : IsCore(p) ? a with { Hatch = null, Background = null, Fill = c, FillOpacity = null }
                             : a with { Hatch = null, Background = null, Fill = null, FillOpacity = null },
        };
    }

    /// The element's type when it has one, else the element itself.
    private string OutlineKey(string element) =>
        _outlineKeys.TryGetValue(element, out var k) ? k : _outlineKeys[element] =
            Ids.RelatingOf(_m, element, "IfcRelDefinesByType")?.Id ?? element;

    /// <summary>
    /// Drawn bands are cached per element, since every band polygon of an element asks for the same
    /// list.
    /// </summary>
    private IReadOnlyList<LayerBand> BandsOf(string element) =>
        _bands.TryGetValue(element, out var b) ? b : _bands[element] = LayerSets.DrawnBandsOf(_m, element);

    /// <summary>Whether the polygon is the core layer: the flagged band when any flags; else
    /// the widest. A polygon outside the bands counts as core.</summary>
    private bool IsCore(DPolygon p)
    {
        var bands = BandsOf(p.Element);
        // With no bands, the element counts as core and keeps its fill.
        if (bands is null || bands.Count == 0) return true;
        var self = LayerGraphics.IndexOf(bands, p.Key, p.Material);
        if (self < 0) return true;   // membrane on the frame, etc.
        if (bands.Any(b => b.Core)) return bands[self].Core;
        // Ties keep the earlier band: widths 50, 200, 200 make band 1 the core.
        var core = 0;
        for (var j = 1; j < bands.Count; j++)
            if (Math.Abs(bands[j].To - bands[j].From) > Math.Abs(bands[core].To - bands[core].From)) core = j;
        return self == core;
    }

    /// <summary>
    /// A missing or null node, an empty string and "none" all mean "clear".
    /// </summary>
    private static bool IsNone(JsonNode n) => (string)n is "" or "none" or null;

    /// <summary>
    /// Only valid hex colours pass, lowercased, so "#AABBCC" and "#aabbcc" join as one run.
    /// Anything else yields null.
    /// </summary>
    private static string Colour(JsonNode n) =>
        (string)n is { } s && HexColor.IsColour(s) ? s.ToLowerInvariant() : null;
}
