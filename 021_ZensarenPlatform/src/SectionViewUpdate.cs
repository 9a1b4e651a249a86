namespace Zensaren.Platform;

using Zensaren.Geometry;
using Zensaren.Model;

// Editing a section view by its cutting line: when the line moves along its own direction, the view's line-work and
// the elements placed on the view slide with it.
public static class SectionViewAnchor
{
    // Returns the new view shifted by the distance its cut moved along the cut direction; views that are not plain
    // section views, or whose cut turned, are returned unchanged.
    public static Entity KeepOnModel(ICommandContext ctx, Entity oldView, Entity newView)
    {
        if (oldView.Str("kind") != "section" || newView.Str("kind") != "section") return newView;
        if (ElementViews.Is(oldView) || AcrossSections.Is(oldView)) return newView;
        var oldPath = SectionPaths.Resolve(ctx.Model, ctx.Services, oldView).Pts;
        var newPath = SectionPaths.Resolve(ctx.Model, ctx.Services, newView).Pts;
        if (oldPath is null || newPath is null) return newView;
        var oldCut = SectionPaths.Cuts(oldView, oldPath).Pieces;
        var newCut = SectionPaths.Cuts(newView, newPath).Pieces;
        if (oldCut.Count == 0 || newCut.Count == 0) return newView;
        var oDir = (oldCut[0].B - oldCut[0].A).Normalized();
        var nDir = (newCut[0].B - newCut[0].A).Normalized();
        // The dot product of the two unit directions is 1 only when they point the same way; a
        // reversed cut gives -1 and is also left unslid.
        if (Vec2.Dot(oDir, nDir) < 1 - 1e-6) return newView; // the cut turned: no slide
        // The slide is measured along the new direction: old start minus new start, projected.
        // Example: old start (5,0), new start (2,0), direction (1,0) gives dx = 3.
        var dx = Vec2.Dot(oldCut[0].A - newCut[0].A, nDir);
        if (Math.Abs(dx) <= 1e-9) return newView;
        // The shift is applied in view coordinates, along x only, so the view's vertical stays
        // put.
        newView = ViewLinework.Shift(newView, dx, 0);
        // Each element placed on the view is moved by the same slide, through the placement handler that takes it.
        var d = new Placement2D(p => new Vec2(p.X + dx, p.Y), 0, false);
        var handlers = ctx.Services.All<IElementPlacement>().ToList();
        // Every model entity id is passed to the handlers as the included set.
        var included = ctx.Model.Entities.Select(x => x.Id).ToHashSet();
        // The list is materialised before any handler runs, so the enumeration does not walk the
        // entities while they are being transformed.
        foreach (var item in ctx.Model.Entities.Where(x => x.Str("viewId") == newView.Id).ToList())
            handlers.FirstOrDefault(p => p.Handles(item))?.Transform(ctx, item, d, included);
        return newView;
    }
}

// Additional fields an edit may write on a section view: how structural bodies are cut from a given scale on.
public sealed record SmallScaleCut(string Mode = SmallScaleCut.AsMaterial, double From = SmallScaleCut.DefaultFrom,
    string? Color = null)
{
    // «asMaterial» leaves the cut as the material draws it; the other modes apply from the scale «From» on.
    public const string AsMaterial = "asMaterial", Solid = "solid", Outline = "outline", CoreOnly = "coreOnly";
    public static readonly string[] Modes = [AsMaterial, Solid, Outline, CoreOnly];

    // Merged onto the existing structure, like the dimensions overrides: a field left out keeps its value.
    private static readonly HashSet<string> Fields = ["mode", "from", "color"];

    public const double DefaultFrom = 200; // 1:200

    // Whether the small-scale cut applies at the given scale denominator.
    public bool Holds(double scale) => Mode != AsMaterial && scale >= From - 1e-9;

    public System.Text.Json.Nodes.JsonObject ToJson()
    {
        var o = new System.Text.Json.Nodes.JsonObject { ["mode"] = Mode, ["from"] = From };
        // A null colour is left out rather than written as null, so reading it back keeps the
        // colour underneath.
        if (Color is not null) o["color"] = Color;
        return o;
    }

    // The authored structure read back out; fields missing or invalid keep the values of «under».
    public static SmallScaleCut? Read(System.Text.Json.Nodes.JsonNode? n, SmallScaleCut? under = null)
    {
        if (n is not System.Text.Json.Nodes.JsonObject o) return under;
        var from = under ?? new SmallScaleCut(AsMaterial, DefaultFrom);
        // An unknown mode falls back to the underlying one instead of failing; Checked is where
        // refusal happens.
        var mode = o["mode"]?.GetValue<string>() is { } m && Modes.Contains(m) ? m : from.Mode;
        // Denominators below 1, NaN and infinity keep the underlying value.
        var value = Zensaren.Model.Json.Number(o["from"]) is { } v && v >= 1 && double.IsFinite(v) ? v : from.From;
        // A present «color» key, even null or invalid, clears to null; only a missing key
        // inherits.
        var color = o.ContainsKey("color")
            ? (o["color"]?.GetValue<string>() is { } c && HexColor.IsColour(c) ? c.ToLowerInvariant() : null)
            : from.Color;
        return new SmallScaleCut(mode, value, color);
    }

    // Checked where it is given: unknown fields and mis-shaped values are refused, never coerced, never dropped.
    public static System.Text.Json.Nodes.JsonObject Checked(System.Text.Json.Nodes.JsonNode? v)
    {
        if (v is not System.Text.Json.Nodes.JsonObject o) throw new CommandException(
            "smallScaleCut is {mode: asMaterial | solid | outline | coreOnly, from: a scale (200 for 1:200), color?: #rrggbb}.");
        var checkedFields = new System.Text.Json.Nodes.JsonObject();
        foreach (var (key, val) in o)
        {
            if (!Fields.Contains(key)) throw new CommandException(
                $"„{key}” is not a field of smallScaleCut (mode, from, color).");
            switch (key)
            {
                case "mode":
                    if (val?.GetValue<string>() is not { } mo || !Modes.Contains(mo)) throw new CommandException(
                        $"smallScaleCut's mode is {string.Join(", ", Modes)}.");
                    checkedFields[key] = mo;
                    break;
                case "from":
                    // The range is inclusive at both ends: 1 and 100000 are both accepted.
                    if (Zensaren.Model.Json.Number(val) is not { } fr || fr is not (>= 1 and <= 100_000))
                        throw new CommandException(
                            "smallScaleCut's from is a scale denominator, 1 to 100000 (200 for 1:200).");
                    checkedFields[key] = fr;
                    break;
                // Only «color» reaches here, since unknown keys were refused above; an explicit
                // null is kept so it can clear the colour.
                default:
                    checkedFields[key] = val is null
                        ? null
                        : val.GetValue<string>() is { } co && HexColor.IsColour(co)
                            ? co.ToLowerInvariant()
                            : throw new CommandException("smallScaleCut's color is a colour (#rrggbb), or null for the category's.");
                    break;
            }
        }
        return checkedFields;
    }

    // The IFC classes whose bodies a small-scale cut applies to.
    public static bool Takes(string ifcClass) => ifcClass.ToUpperInvariant() switch
    {
        "IFCWALL" or "IFCWALLSTANDARDCASE" or "IFCWALLELEMENTEDCASE" or "IFCSLAB" or "IFCSLABSTANDARDCASE" or "IFCROOF"
            or "IFCBEAM" or "IFCBEAMSTANDARDCASE" or "IFCPILE" or "IFCCOLUMN" or "IFCCOLUMNSTANDARDCASE" or "IFCMEMBER"
            or "IFCMEMBERSTANDARDCASE" or "IFCPLATE" or "IFCFOOTING" or "IFCCHIMNEY" => true,
        _ => false,
    };
}

// A material layer's own graphics, laid over the category's.
public static class LayerGraphics
{
    // Which layer the graphics are for: the key the band carries (a layer's «layer:<index>»), else the material's name;
    // -1 when neither finds one.
    public static int IndexOf(System.Collections.Generic.IReadOnlyList<LayerBand> bands, string? key, string? material)
    {
        // The index after «layer:» must parse and fall inside the bands; an out-of-range or
        // malformed key falls through to the material name rather than returning -1.
        if (key is not null && key.StartsWith("layer:", System.StringComparison.Ordinal)
            && int.TryParse(key.AsSpan(6), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var index) && index >= 0 && index < bands.Count)
            return index;
        if (material is not null)
            for (var i = 0; i < bands.Count; i++)
                if (bands[i].Material == material) return i;
        return -1;
    }

    // Whether any material layer set of the model gives a layer graphics of its own.
    public static bool Any(Zensaren.Model.IModelView m) =>
        m.OfClass("IfcMaterialLayerSet").Any(s => (s.Attrs["layers"] is System.Text.Json.Nodes.JsonArray ls
            && ls.Any(l => l is System.Text.Json.Nodes.JsonObject lo && lo["graphics"] is System.Text.Json.Nodes.JsonObject)));

    // The layer's graphics object, found by its band's key, else its material; none where the list is absent or
    // empty or no layer is found.
    public static System.Text.Json.Nodes.JsonObject? Of(System.Collections.Generic.IReadOnlyList<LayerBand>? bands, string? key, string? material)
    {
        if (bands is null || bands.Count == 0) return null;
        var index = IndexOf(bands, key, material);
        return index < 0 ? null : bands[index].Graphics;
    }

    // The layer's graphics over the resolved material: first without its scale steps, then the step that applies at
    // the scale; the join key is extended by the layer so differing layers do not join.
    public static Zensaren.Drawing.ResolvedMaterial? Over(Zensaren.Drawing.ResolvedMaterial? g, System.Text.Json.Nodes.JsonObject? layer, double? scale)
    {
        if (g is null || layer is null || Zensaren.Drawing.ViewGraphics.From(layer) is not { } parsed) return g;
        // The scale steps are stripped first so the base fields apply at every scale; the matching
        // step is laid over afterwards and wins where both set a field.
        var set = Zensaren.Drawing.MaterialGraphics.Over(g, parsed with { ByScale = null });
        if (parsed.StepAt(scale) is var (step, _)) set = Zensaren.Drawing.MaterialGraphics.Over(set, step.Fields);
        return set with { JoinAs = (set.JoinAs ?? Zensaren.Drawing.MaterialGraphics.Normalise(set.Name)) + "\u0001layer:" + layer.ToJsonString() };
    }
}
