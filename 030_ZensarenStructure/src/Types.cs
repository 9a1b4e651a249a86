using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>Finding, or creating, the column type of a section.</summary>
public static class ColumnTypes
{
    /// <summary>The <c>IfcColumnType</c> of a section, read from the model —
    /// creating it when nothing in it matches, so every column with the same
    /// shape hangs from the same type.</summary>
    public static Entity ColumnTypeOf(ICommandContext ctx, string sectionName)
    {
        var section = Section.Parse(JsonValue.Create(sectionName));
        // Both the name and the whole section must match, so a same-named section with other
        // dimensions gets its own type.
        Entity? t = ctx.Model.OfClass("IfcColumnType")
            .FirstOrDefault(t => Section.From(t.Attrs["section"]) is { } ts &&
                                 ts.Name == section.Name && ts.Equals(section));
        if (t is null)
            t = Columns.CreateType(ctx, "Column " + (section.Name ?? sectionName),
                section, null,
                section.IsProfile ? "Steel" : "Reinforced concrete");
        return t;
    }
}

/// <summary>
/// Naming and editing structure types: column, beam and footing types.
/// </summary>
public static class StructureTypes
{
    /// <summary>The name the model gives a structure type before anyone names it —
    /// or <c>null</c> when there is nothing to name it by.</summary>
    public static string? AutoName(IModelView m, Entity type)
        => type.Class switch
        {
            "IfcColumnType" => Section.From(type.Attrs["section"]) is { } s
                ? "Column " + s.Label : null,
            "IfcBeamType" => Section.From(type.Attrs["section"]) is { } s
                ? "Beam " + s.Label : null,
            "IfcFootingType" when StripFootings.ProfileOf(m, type) is { } profile
                => "SF " + profile.Name,
            // A strip footing is named for its core layer (or, lacking one, its
            // thickest layer), in centimetres.
            "IfcFootingType" when StripFootings.IsStrip(type)
                => LayerSets.LayersOf(m, type.Id) is { Count: > 0 } ls
                   ? $"SF {(ls.FirstOrDefault(l => l.Core) ?? ls.MaxBy(l => l.Thickness)).Thickness * 100d:0}"
                   : null,
            // A pad footing is named for its first step's length and width,
            // in centimetres.
            "IfcFootingType" when PadFootings.IsPad(type)
                => PadFootings.Steps(type) is { Count: > 0 } st
                   ? $"PF {st[0].Length * 100d:0}×{st[0].Width * 100d:0}" : null,
            _ => null,
        };

    /// <summary>The given material, trimmed — or the fallback when none is
    /// given.</summary>
    public static string MaterialOr(string? material, string fallback)
        => string.IsNullOrWhiteSpace(material) ? fallback : material.Trim();

    /// <summary>
    /// Edits a structure type from the given arguments: a column or beam type's section,
    /// height, finish layers and stock lengths; a strip footing's profile, dimensions and
    /// core; a pad footing's steps; the material and the name. Instances that carried the
    /// old name take the new one.
    /// </summary>
    public static void Update(ICommandContext edit, Entity type, JsonObject a)
    {
        // Arguments absent from the object leave the stored attribute as it is; a key present with
        // null clears it where the code allows.
        var old = a;
        var oldName = type.Name;
        // Whether the type still carries the name the model gave it; if so, the
        // name follows the edit.
        var auto = AutoName(edit.Model, type) == oldName;
        var attrs = type.CloneAttrs();

        // An argument given explicitly, even as null, overrides the stored value; only an absent
        // key falls back to it.
        string? Str(string k) => old.ContainsKey(k)
            ? (string?)old[k]
            : attrs[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

        switch (type.Class)
        {
            case "IfcColumnType":
            case "IfcBeamType":
                if (old["section"] is not null || old["profile"] is not null)
                    attrs["section"] = Section.FromArgs(edit, old, out _).ToJson();
                if (type.Class == "IfcColumnType" && old.ContainsKey("height"))
                {
                    var height = Json.Number(old["height"]);
                    if (height is { } h)
                    {
                        // Written as a negation so NaN is rejected along with zero and negatives.
                        if (!(h > 0d)) throw new CommandException("A column's height must be positive.");
                        attrs["height"] = h;
                    }
                    else attrs.Remove("height");
                }
                if (type.Class == "IfcColumnType" && old.ContainsKey("finishLayers"))
                {
                    var finish = ColumnLayers.Parse(edit, old["finishLayers"]);
                    // An empty list removes the attribute instead of storing an empty one.
                    if (finish.Count > 0) attrs["finishLayers"] = ColumnLayers.Write(finish);
                    else attrs.Remove("finishLayers");
                }
                if (old.ContainsKey("mark") || old.ContainsKey("bearing") || old.ContainsKey("lengths")
                    || old.ContainsKey("manufacturer") || old.ContainsKey("code"))
                {
                    // An explicit "lengths" argument replaces the stored list, even when it is
                    // empty; non-numeric entries are dropped, so they never reach the positive
                    // check below.
                    List<double> lengths = (old.ContainsKey("lengths")
                        ? (old["lengths"] as JsonArray ?? new JsonArray()).Select(Json.Number).OfType<double>().ToList()
                        : (attrs["lengths"] as JsonArray ?? new JsonArray()).Select(Json.Number).OfType<double>().ToList());
                    if (lengths.Any(l => !(l > 0d))) throw new CommandException("A stock length must be positive.");
                    var was = LintelTypes.Read(edit.Model, type);
                    // A length keeps its own code only when the old type gave it one differing
                    // from the type's code; all others get an empty code, so codes stay parallel
                    // to lengths.
                    var codes = lengths.Select(l => was?.CodeOf(l) is { } c && c != was!.Code ? c : "").ToList();
                    var brg = old.ContainsKey("bearing") ? Json.Number(old["bearing"]) : Json.Number(attrs["bearing"]);
                    if (brg is { } b && b < 0) throw new CommandException("A bearing is zero or more.");
                    LintelTypes.Write(attrs, lengths, codes, Str("code"), Str("manufacturer"), brg, Str("mark"));
                }
                break;
            case "IfcFootingType":
                if (StripFootings.IsStrip(type))
                {
                    // Only a bare null profile, with no profileId or catalog, means clearing;
                    // anything else is read as a new profile.
                    if (old.ContainsKey("profile") && old["profile"] is null && old["profileId"] is null && old["catalog"] is null)
                    {
                        // Clearing the profile leaves the stem's layers, so there
                        // must be some.
                        if (LayerSets.LayersOf(edit.Model, type.Id).Count == 0)
                            throw new CommandException(
                                "This type was made of a profile: it has no stem layers to go back to; make a standard type instead.");
                        attrs.Remove("profile");
                        attrs.Remove("profileId");
                    }
                    else if (Profiles.FromArgs(edit, old) is (var shape, var profileId))
                        Profiles.Assign(attrs, shape, profileId);
                    foreach (var key in new[] { "stemHeight", "footingWidth", "footingHeight" })
                        if (Json.Number(old[key]) is { } v)
                        {
                            if (!(v > 0d))
                                throw new CommandException("The stem's height and the footing's width and height must be positive.");
                            attrs[key] = v;
                        }
                    if (Json.Number(old["bottom"]) is { } bot) attrs["bottom"] = bot;
                }
                else if (PadFootings.IsPad(type))
                {
                    // One step or several, each with a length, a width and a height.
                    if (old["steps"] is JsonArray ls)
                    {
                        // Missing sizes become zero, so the check below rejects the step instead
                        // of storing it.
                        List<PadStep> steps = [.. ls.OfType<JsonObject>().Select(s =>
                            new PadStep(Json.Number(s["length"]) ?? 0, Json.Number(s["width"]) ?? 0, Json.Number(s["height"]) ?? 0))];
                        if (steps.Count == 0) throw new CommandException("A pad footing needs at least one step.");
                        if (steps.Any(s => !(s.Length > 0 && s.Width > 0 && s.Height > 0)))
                            throw new CommandException("Every step needs a length, a width and a height.");
                        attrs["steps"] = new JsonArray([.. steps.Select(s => (JsonNode)new JsonObject { ["length"] = s.Length, ["width"] = s.Width, ["height"] = s.Height })]);
                    }
                    if (Json.Number(old["bottom"]) is { } bot) attrs["bottom"] = bot;
                }
                else throw new CommandException("„" + type.Name + "” is not a column, beam or footing type.");
                break;
            default:
                throw new CommandException("„" + type.Name + "” is not a column, beam or footing type.");
        }
        // A footing type keeps its material under "concrete", every other type under "material".
        if ((string?)old["material"] is { } material && !string.IsNullOrWhiteSpace(material))
            attrs[type.Class == "IfcFootingType" ? "concrete" : "material"] =
                Materials.Ensure(edit, material.Trim()).Id;
        // The type is replaced before the core is rewritten and the name derived, so both read the
        // edited attributes, not the originals.
        edit.Replace(type.With(predefinedType: null, attrs: attrs));
        // A strip footing's core: the core layer takes the new thickness.
        if (type.Class == "IfcFootingType" && StripFootings.IsStrip(type) && Json.Number(old["core"]) is { } core)
        {
            if (!(core > 0)) throw new CommandException("The core must be thicker than nothing.");
            if (LayerSets.LayersOf(edit.Model, type.Id) is { Count: > 0 } layers)
            {
                // The core layer is the one marked so or, lacking one, the thickest;
                // the footings of this type then follow the rewritten layers.
                int coreAt = layers.ToList().FindIndex(l => l.Core);
                // With no layer marked as core, the thickest is used, matching how AutoName picks
                // the layer a strip footing is named for.
                if (coreAt < 0) coreAt = layers.ToList().IndexOf(layers.MaxBy(l => l.Thickness));
                var rewritten = layers.Select((l, k) => new LayerSpec(
                    edit.Model.Get(l.Material)?.Name ?? "Reinforced concrete",
                    k == coreAt ? core : l.Thickness, l.Core, null, l.Name)).ToList();
                LayerSets.Rewrite(edit, edit.Model.Get(type.Id), rewritten);
                // The list is materialised first because SetType edits the model while it is being
                // walked.
                foreach (var o in edit.Model.RelatedOf(type.Id, "IfcRelDefinesByType")
                    .Where(e => e.Class == "IfcFooting").ToList())
                    StripFootings.SetType(edit, o, edit.Model.Get(type.Id));
            }
        }
        var t = edit.Model.Get(type.Id);
        // A non-blank "name" wins; a blank or null one resets to the automatic name, as does an
        // edit of a still auto-named type; otherwise the old name stays.
        var name = a.ContainsKey("name") && !string.IsNullOrWhiteSpace((string?)a["name"])
            ? ((string)a["name"]).Trim()
            : a.ContainsKey("name") || auto ? AutoName(edit.Model, t) ?? oldName : oldName;
        if (name == oldName) return;
        edit.Replace(t.With(name: name));
        // Only instances still carrying the old type name follow the rename; instances named
        // otherwise keep their own names.
        foreach (var o in edit.Model.RelatedOf(type.Id, "IfcRelDefinesByType")
            .Where(e => e.Name == oldName).ToList())
            edit.Replace(o.With(name: name));
    }
}
