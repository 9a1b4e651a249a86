using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Studio;

/// <summary>
/// The model fields of a typed Part: one <see cref="NamedField"/> per <b>published</b>
/// parameter, read from the instance's own value bag as resolved against its Part's
/// definition. A read-only editor's source: one registration, one resolver, so a
/// parameter added to a Part reaches every reader with no edit.
/// </summary>
public static class PartFields
{
    private const string Owner = "studio.parts";

    /// <summary>Register for every Part class — once, at startup.</summary>
    public static void Register()
    {
        // Each class registered under the same owner; calling this twice would register every
        // class twice.
        foreach (var c in StudioModule.Classes)
            DerivedFields.AddNamed(Owner, c, Of);
    }

    private static List<JsonObject> Params(JsonObject def) =>
        def["params"] is JsonArray a ? [.. a.OfType<JsonObject>()] : [];

    // published defaults true — an author who somehow wrote the field null gets a
    // readable dimension, not a hidden one.
    private static bool Published(JsonObject p) =>
        p["published"] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : true;

    // The Part definition of an instance and its resolved values; null for a non-instance
    // entity or one whose type has no definition.
    private static (JsonObject Def, PartParams.Resolved Values)? Resolved(IModelView m, Entity e)
    {
        if (!Parts.IsInstance(e)) return null;
        var def = Parts.DefOf(Parts.TypeOf(m, e));
        if (def is null) return null;
        return (def, PartParams.Resolve(def, e.Attrs["values"] as JsonObject));
    }

    /// <summary>One <see cref="NamedField"/> per published parameter of the Part this
    /// entity is an instance of — read from its resolved values (anything not overridden
    /// uses its own declared value). Empty for a non-instance entity (e.g. the type itself).</summary>
    public static IReadOnlyList<NamedField> Of(IModelView m, Entity e)
    {
        // Type entities and instances whose type has no definition produce an empty list rather
        // than null.
        if (Resolved(m, e) is not { } resolved) return [];
        var (def, r) = resolved;

        List<NamedField> fields = [];
        foreach (var p in Params(def))
        {
            if (!Published(p)) continue;                    // hidden from the interface
            var key = (string?)p["key"];
            if (key is null || key.Length == 0) continue;

            // An empty label counts as none, as does a null one, so the field never shows a blank
            // caption.
            var label = (string?)p["label"] is { Length: > 0 } l ? l : key;   // no label → by key
            // A parameter with no kind is read as a length, the same default the export uses.
            var kind = (string?)p["kind"] ?? "length";

            // A parameter that borrows a formula says which formula governs it.
            var description = PartParams.FormulaOf(p) is { } f
                ? $"A parameter of its part, worked out by its formula ({f})"
                : "A parameter of its part";

            // Text reads only from the text values and never falls back to the number values, so a
            // text parameter with no resolved text yields no field.
            if (kind == "text")
            {
                if (r.Texts.TryGetValue(key, out var text))
                    fields.Add(new NamedField(key, label, kind, null, text,
                        Set: "Zensaren_PartParameters", Description: description));
            }
            else if (r.Numbers.TryGetValue(key, out var v))
            {
                // Rounding to nine decimals drops floating-point residue, so 2.4000000000000004
                // shows as 2.4, while any intended precision at that scale or coarser survives.
                v = Math.Round(v, 9);                       // geometry noise off the page
                fields.Add(new NamedField(key, label, kind, v,
                    kind == "bool" ? (v != 0 ? "yes" : "no") : null,
                    "Zensaren_PartParameters", Description: description));
            }
            // A dimension that cannot resolve is no field at all.
        }
        return fields;
    }

    /// <summary>The <i>numeric</i> part of <see cref="Of"/> as reporting quantities — the
    /// same read, so a part's quantity take-off agrees with the fields the dialog shows.
    /// Text parts report nothing: a quantity is a number. The kind → quantity mapping is
    /// <see cref="PartParams.MeasureOf"/> read through <see cref="AuthoredQuantities.KindOf"/>.</summary>
    public static QuantitySet? Quantities(IModelView m, Entity e)
    {
        if (Resolved(m, e) is not { } resolved) return null;
        var (def, r) = resolved;

        List<Quantity>? qs = null;
        foreach (var p in Params(def))
        {
            // Unlike Of, there is no published check here, so a hidden measured parameter still
            // reports a quantity.
            if (AuthoredQuantities.KindOf(PartParams.MeasureOf(p)) is not { } kind) continue;   // not a measured kind → not a quantity
            var key = (string?)p["key"];
            if (key is null || key.Length == 0) continue;
            // A NaN or infinite value would poison a take-off sum, so it is dropped here; Of still
            // shows it as a field, so the two may differ on a broken dimension.
            if (!r.Numbers.TryGetValue(key, out var v) || !double.IsFinite(v)) continue;   // a broken dimension is no quantity
            // Checked even when a number resolved: a parameter with a reported problem may still
            // hold a placeholder number, and that must not be reported as measured.
            if (r.Problems.ContainsKey(key)) continue;                            // a problem is never a value
            var label = (string?)p["label"] is { Length: > 0 } l ? l : key;
            (qs ??= []).Add(new Quantity(key, Math.Round(v, 9), kind, label));   // geometry noise off the page
        }
        // Null rather than an empty set when no parameter qualifies, so no empty quantity set is
        // produced.
        return qs is null ? null : new QuantitySet("Zensaren_PartQuantities", qs);
    }
}
