using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Studio;

/// <summary>
/// A typed Part's IFC export. A <b>type</b> ships its body in its own local frame and
/// one <c>IfcPropertySet</c> of the parameters that define it (neither instance nor
/// derived); every <b>instance</b> carries a set of its own instance and derived
/// parameters, resolved against its overrides.
///
/// <para>Values speak each kind's natural IFC type: a <c>length</c> is
/// <c>IfcLengthMeasure</c>, an angle <c>IfcPlaneAngleMeasure</c> in radians, a text
/// <c>IfcLabel</c>. A parameter that cannot be honestly typed — an <i>indeterminate</i>
/// one, or one with no resolved value — is <b>omitted</b> rather than given an
/// invented default.</para>
/// </summary>
public sealed class PartIfc : IIfcTypeShapes, IIfcElementSets
{
    public const string SetName = "Zensaren_PartParameters";   // the Part's own vocabulary, spelled once

    /// <summary>A part's geometry is one body in its own local <c>MODEL</c> frame — the
    /// occurrence's transform places it.</summary>
    public IfcTypeBody? TypeBody(IModelView model, Entity type)
    {
        if (type.Class != "ZensarenSolidType" || Parts.DefOf(type) is not { } def) return null;
        Dictionary<string, double> values;
        // Values are computed with no overrides; if the definition throws, the type simply ships
        // no body.
        try { values = Parts.Values(def, null, null); }
        catch (CommandException) { return null; }                 // a broken family is no geometry
        var set = Parts.SetOf(type.Id, def, values);
        // A shape set that reports an error ships nothing rather than a partial body.
        if (set.Error is not null) return null;
        // Faces without a material of their own fall back to the type's own material.
        var own = StudioModule.OwnMaterial(model, type);
        // The body stays in local coordinates; each occurrence's own transform places it.
        var local = set.Local(model, false, fallback: own);
        return local.Count > 0 ? new IfcTypeBody(set.KeyOf(false, fallback: own), local) : null;   // a recipe reading nothing (all hidden) has no type to ship
    }

    public IfcStandardSet? TypeSet(IModelView model, Entity type)
    {
        if (type.Class != "ZensarenSolidType" || Parts.DefOf(type) is not { } def) return null;
        // Resolving with no value bag gives the declared defaults, which is what the type itself
        // carries.
        var r = PartParams.Resolve(def, null);   // the type's own values: defaults, no overrides
        List<IfcStandardProperty> properties = [..(from p in Params(def)
                                                where !PartParams.IsInstance(p) && !PartParams.IsDerived(p)   // the defs — instance and derived parameters live on each instance below
                                                select Property(p, r)).OfType<IfcStandardProperty>()];
        return properties.Count > 0 ? new IfcStandardSet(SetName, properties) : null;
    }

    /// <summary>A part <b>type</b> with a definition carries its id as <c>ZensarenPartId</c>,
    /// so the type can be recognized again on import.</summary>
    public IReadOnlyList<(string, string)> TypeIntent(IModelView model, Entity type) =>
        type.Class == "ZensarenSolidType" && Parts.DefOf(type) is not null
            ? [("ZensarenPartId", type.Id)] : [];

    public IEnumerable<IfcStandardSet> Sets(IModelView model, Entity element)
    {
        // Yields nothing for non-instances; any type-level set comes from TypeSet.
        if (!Parts.IsInstance(element)) yield break;
        var def = Parts.DefOf(Parts.TypeOf(model, element));
        if (def is null) yield break;
        var r = PartParams.Resolve(def, element.Attrs["values"] as JsonObject);
        List<IfcStandardProperty> properties = [..(from p in Params(def)
                                                where PartParams.IsInstance(p) || PartParams.IsDerived(p)   // the instance's own state: its overrides and derived snapshot
                                                select Property(p, r)).OfType<IfcStandardProperty>()];
        // An instance with no writable parameters gets no set at all rather than an empty one.
        if (properties.Count > 0) yield return new IfcStandardSet(SetName, properties);
    }

    private static List<JsonObject> Params(JsonObject def) =>
        def["params"] is JsonArray a ? [..a.OfType<JsonObject>()] : [];

    // One shared reading for both sets: the def and the occurrence carry the same schema,
    // so a parameter can never land in the file with two different contracts. Null = omit,
    // with no invented number or phantom string.
    private static IfcStandardProperty? Property(JsonObject p, PartParams.Resolved r)
    {
        var key = (string?)p["key"];
        // A parameter with a reported problem is left out of both sets entirely instead of being
        // written with a guessed value.
        if (key is null || r.Problems.ContainsKey(key)) return null;        // indeterminate — no honest value to write
        // The description comes from the formula first, then the author's sentence, then a label
        // that differs from the key; when none of these applies it stays null.
        var description = PartParams.FormulaOf(p) is { } f ? "Derived: " + f
            : (string?)p["description"] is { Length: > 0 } d ? d
            : (string?)p["label"] is { Length: > 0 } l && l != key ? l : null;   // a public label speaks when the author wrote no sentence for the file
        // Text is chosen by PartParams.IsText rather than the kind string, so a text parameter is
        // never turned into a measure by the switch below.
        if (PartParams.IsText(p))
            return r.Texts.TryGetValue(key!, out var s) ? new IfcStandardProperty(key!, "IFCLABEL", s, description) : null;
        // A missing number omits the property, but a stored 0 is written, as false for a bool and
        // 0 for a number.
        if (!r.Numbers.TryGetValue(key!, out var v)) return null;   // boolean false and 0 are real values, no longer sentinels
        return (string?)p["kind"] switch
        {
            "angle" => new IfcStandardProperty(key!, "IFCPLANEANGLEMEASURE", v * Math.PI / 180.0, description),   // degrees off the wire, radians in the file
            "bool" => new IfcStandardProperty(key!, "IFCBOOLEAN", v != 0, description),
            "integer" => new IfcStandardProperty(key!, "IFCINTEGER", (int)Math.Round(v), description),
            "number" => new IfcStandardProperty(key!, "IFCREAL", v, description),
            _ => new IfcStandardProperty(key!, "IFCLENGTHMEASURE", v, description),   // a measured length
        };
    }
}
