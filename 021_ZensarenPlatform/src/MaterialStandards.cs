using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Export;
using Zensaren.Drawing.Hatch;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Readings of a model's <c>materialStandard</c>s list: caught on parse, thrown away when the
/// array changes.</summary>
public static class MaterialStandards
{
    /// <summary>The project attribute naming the standard the model is drawn to:
    /// <c>zensaren</c>, a built-in, or the id of one of the model's own.</summary>
    public const string Key = "materialStandard";

    public const string ListKey = "materialStandards";

    /// <summary>The look's revision, stamped on every model drawn in the new look. A model without the stamp
    /// is a drawing of the old look: its standards resolve to the old Zensaren.</summary>
    public const string LookRevKey = "materialLookRev";
    public const int LookRev = 1;

    /// <summary>
    /// Keyed weakly on the array node itself: a changed list is a new array, so the old reading is
    /// dropped with it and never served stale. The parse is shared, so callers must not change the
    /// list they get.
    /// </summary>
    private static readonly ConditionalWeakTable<JsonNode, List<MaterialStandard>> Parsed = new();

    /// <summary>The model's own standards, as the project writes them.</summary>
    public static IReadOnlyList<MaterialStandard> Own(Zensaren.Model.Entity? project) =>
        project?.Attrs[ListKey] is JsonArray a
            ? Parsed.GetValue(a, n => [.. ((JsonArray)n).OfType<JsonObject>().Select(TryRead).OfType<MaterialStandard>()])
            : [];

    /// <summary>
    /// A standard that cannot be read is left out of the model's list rather than failing every
    /// reader of it.
    /// </summary>
    private static MaterialStandard? TryRead(JsonObject o)
    {
        try { return MaterialStandard.Read(o, builtIn: false); }
        catch (FormatException) { return null; }
    }

    /// <summary>The standard the model is drawn to: the model's own, else Zensaren. From the project itself, where
    /// the models themselves live — not from the context's current project, which the model this is asked of
    /// may not belong to.</summary>
    public static string CurrentId(Zensaren.Model.Entity? project) => (string?)project?.Attrs[Key] is { Length: > 0 } id ? id : "zensaren";

    /// <summary>Whether a model is drawn in the new look: a model without the stamp is a drawing of the old look.</summary>
    public static bool NewLook(Zensaren.Model.Entity? project) => Zensaren.Model.Json.Number(project?.Attrs[LookRevKey]) >= LookRev;
    public static bool NewLook(IModelView m) => NewLook(Spatial.Project(m));

    /// <summary>Zensaren as this model is drawn: in the new look
    /// (<see cref="MaterialStandard.ZensarenCurrent"/>), in the old look the one it always was
    /// (<see cref="MaterialStandard.Zensaren"/>).</summary>
    public static MaterialStandard ZensarenOf(Zensaren.Model.Entity? project) => NewLook(project) ? MaterialStandard.ZensarenCurrent : MaterialStandard.Zensaren;

    /// <summary>Built-ins as this model is drawn: in the new look as shipped, otherwise with the old Zensaren first.</summary>
    public static IReadOnlyList<MaterialStandard> BuiltInsOf(Zensaren.Model.Entity? project) => NewLook(project) ? MaterialStandard.BuiltIns
        : [MaterialStandard.Zensaren, .. MaterialStandard.BuiltIns.Skip(1)];

    /// <summary>The standard <paramref name="id"/> names: a built-in first, else one of the project's own.</summary>
    public static MaterialStandard? Find(Zensaren.Model.Entity? project, string? id)
    {
        if (id is null) return null;
        var builtIn = MaterialStandard.FindBuiltIn(id);
        // Ids compare without case, both for built-ins here and for the model's own.
        return builtIn is null ? Own(project).FirstOrDefault(s => string.Equals(s.Id, id, System.StringComparison.OrdinalIgnoreCase))
            : builtIn.IsZensaren ? ZensarenOf(project) : builtIn; // Zensaren is one standard, drawn in the model's look
    }

    /// <summary>The standard this model is drawn to, as a model. An unknown id is the Zensaren the model was
    /// drawn to before standards (<see cref="CurrentId"/> says which).</summary>
    public static MaterialStandard Of(IModelView m) => Of(Spatial.Project(m));
    /// <summary>
    /// A current id that names nothing, such as one whose standard was removed, falls back to
    /// Zensaren in the model's look.
    /// </summary>
    public static MaterialStandard Of(Zensaren.Model.Entity? project) => Find(project, CurrentId(project)) ?? ZensarenOf(project);

    private static Zensaren.Model.Entity Project(IModelView m) =>
        Spatial.Project(m) ?? throw new CommandException("The model has no project.");

    /// <summary>A standard checked: the pens through <see cref="DraftingResources.CheckStandardLine"/>,
    /// each rule's graphics through <see cref="DraftingResources.CheckStandardGraphics"/>, and
    /// after that the structural check the file's own reader applies.</summary>
    public static MaterialStandard Checked(IModelView m, JsonObject given)
    {
        MaterialStandard s;
        try { s = MaterialStandard.Read(given, builtIn: false); }
        catch (FormatException e) { throw new CommandException(e.Message); }
        // The pens and rules are checked on the standard's own serialised form, so fields the
        // reader does not know are already gone.
        var json = s.ToJson();
        var where = "„" + s.Name + "”";
        if (given["pens"] is JsonObject pens)
        {
            var kept = new JsonObject();
            foreach (var k in new[] { "hatch", "cut" })
                if (DraftingResources.CheckStandardLine(m, pens[k], where, k == "hatch" ? "the hatch pen" : "the cut pen") is { } line) kept[k] = line;
            // Pens that fail their check are dropped; when neither survives, the pens object goes
            // too rather than staying empty.
            if (kept.Count > 0) json["pens"] = kept; else json.Remove("pens");
        }
        var rules = json["rules"] as JsonArray ?? [];
        for (var i = 0; i < rules.Count; i++)
        {
            var r = (JsonObject)rules[i]!;
            foreach (var kind in MaterialGraphics.Kinds)
                if (r[kind] is JsonObject obj) r[kind] = DraftingResources.CheckStandardGraphics(m, obj, $"{where}, rule {i + 1}, {kind}", s.Patterns);
        }
        // Read a second time because the checks above may have changed or dropped graphics, and
        // the result must still be a valid standard.
        try { return MaterialStandard.Read(json, builtIn: false); }
        catch (FormatException e) { throw new CommandException(e.Message); }
    }

    /// <summary>A free id for a standard, from a name.</summary>
    public static string FreeId(Zensaren.Model.Entity? project, string name)
    {
        // A slug is taken if it names a built-in as well as one of the model's own, so a new
        // standard never hides a built-in.
        bool Taken(string id) => Find(project, id) is not null;
        var slug = System.Text.RegularExpressions.Regex
            .Replace(MaterialStandard.FoldText(name.Trim().ToLowerInvariant(), "all"), "[^a-z0-9]+", "-").Trim('-');
        if (slug.Length == 0) slug = "standard";
        // Cut at 60 characters, with a hyphen left at the cut trimmed away.
        if (slug.Length > 60) slug = slug[..60].TrimEnd('-');
        if (!Taken(slug)) return slug;
        // Numbering starts at 2, so the second "brick" is "brick-2".
        var n = 2;
        while (Taken(slug + "-" + n)) n++;
        return slug + "-" + n;
    }

    private static void WriteOwn(ICommandContext ctx, string id, JsonObject? standard)
    {
        var project = Project(ctx.Model);
        var attrs = project.CloneAttrs();
        var all = (attrs[ListKey] as JsonArray) ?? [];
        // Matched by id without case, the same way Find matches, so saving a standard replaces it
        // rather than adding a twin.
        var at = all.OfType<JsonObject>().ToList().FindIndex(x => string.Equals((string?)x["id"], id, System.StringComparison.OrdinalIgnoreCase));
        if (standard is null) { if (at >= 0) all.RemoveAt(at); }
        else if (at >= 0) all[at] = standard; else all.Add(standard);
        // An emptied list is removed from the project rather than written as an empty array.
        if (all.Count > 0) attrs[ListKey] = all; else attrs.Remove(ListKey);
        // Saving the standard the model is drawn to also brings its patterns in, as applying it
        // would.
        if (standard is not null && string.Equals(CurrentId(project), id, System.StringComparison.OrdinalIgnoreCase))
            TakePatterns(attrs, MaterialStandard.Read(standard, builtIn: false), out _, out _);
        // Removing the current standard makes the model fall back to Zensaren.
        if (standard is null && string.Equals(CurrentId(project), id, System.StringComparison.OrdinalIgnoreCase))
            attrs.Remove(Key);
        ctx.Replace(project.With(attrs: attrs));
    }

    /// <summary>Host patterns taken into the model's drafting store, taken the way a file copies a pattern:
    /// new patterns are added, those of this name only where they are not already identical.</summary>
    private static void TakePatterns(JsonObject attrs, MaterialStandard s, out int added, out int updated)
    {
        added = updated = 0;
        if (s.Patterns.Count == 0) return;
        // The model's patterns are held as one serialised text; an absent or empty one counts as
        // none.
        var own = (string?)attrs["hatchPatterns"] is { Length: > 0 } t ? Pat.Parse(t).Patterns : [];
        var list = own.ToList();
        foreach (var p in s.Patterns)
        {
            var at = list.FindIndex(x => string.Equals(x.Name, p.Name, System.StringComparison.OrdinalIgnoreCase));
            if (at < 0) { list.Add(p); added++; }
            else if (Pat.Serialize(new[] { list[at] }, true) != Pat.Serialize(new[] { p }, true)) { list[at] = p; updated++; }
        }
        // The pattern text is written back only when something changed, leaving the attributes
        // otherwise untouched.
        if (added + updated > 0) attrs["hatchPatterns"] = Pat.Serialize(list, true);
    }

    /// <summary>What applying a standard does to one material's body: with <paramref name="overwrite"/> the
    /// fields the standard's matching rules set are cleared (and the material's own pens where the standard
    /// carries pens of its own), and the rule's category is taken where the material has none.</summary>
    private static (Zensaren.Model.Entity material, JsonObject cleared) Applied(Zensaren.Model.Entity mat, MaterialStandard s, bool overwrite)
    {
        var attrs = mat.CloneAttrs();
        var cleared = new JsonObject();
        var category = mat.Str("category");
        var cut = s.CutRule(mat.Name, category);
        var elev = s.ElevationRule(mat.Name, category);
        if (overwrite)
        {
            foreach (var kind in MaterialGraphics.Kinds)
            {
                if (attrs[kind] is not JsonObject obj) continue;
                // Elevation fields come from the elevation rule; every other kind from the cut
                // rule plus the pen fields the standard carries. Only fields the material actually
                // holds are cleared.
                var fields = (kind == "elevation" ? elev?.FieldsOf("elevation") ?? [] : (cut?.FieldsOf(kind) ?? []).Concat(Pens())).Distinct().Where(obj.ContainsKey).ToList();
                if (fields.Count == 0) continue;
                foreach (var f in fields) obj.Remove(f);
                // A graphics object left empty is removed whole.
                if (obj.Count == 0) attrs.Remove(kind);
                cleared[kind] = new JsonArray([.. fields.Select(f => (JsonNode)f)]);
            }
            if (cut is not null && cut.Membrane is not null && attrs.ContainsKey("membrane"))
            {
                attrs.Remove("membrane");
                cleared["membrane"] = true;
            }
        }
        // Without overwrite a rule's category only fills a material that has none; with it, a
        // differing category is replaced. The cut rule's category wins over the elevation rule's.
        if ((cut?.Category ?? elev?.Category) is { } cat && (category is null || overwrite && category != cat))
            attrs["category"] = cat;
        IEnumerable<string> Pens()
        {
            if (s.HatchPen is not null) yield return "hatchColor";
            if (s.HatchPen is not null) yield return "hatchWeight";
            if (s.HatchPen is not null) yield return "hatchLineType";
            if (s.CutPen is not null) yield return "cutLine";
        }
        // An unchanged material is returned as the same instance, so the caller can tell by
        // reference which materials to write.
        return (attrs.ToJsonString() == mat.Attrs.ToJsonString() ? mat : mat.With(attrs: attrs), cleared);
    }

    /// <summary>Applies a standard to every material of the model: with <paramref name="overwrite"/> each
    /// material's own graphics the standard sets are cleared first. The standard is remembered on the model and
    /// its patterns taken in. <paramref name="preview"/> changes nothing: it reports each material's look before
    /// and after.</summary>
    public static JsonObject Apply(ICommandContext? ctx, IModelView m, MaterialStandard s, bool overwrite, bool preview, double? scale)
    {
        var project = Project(m);
        var from = Of(project);
        var paper = MaterialHatchUpgrade.PaperSurfaces(project);
        var changed = new JsonArray();
        var installed = new List<Zensaren.Model.Entity>();
        // Counts the materials whose resolved look differs, which can differ from those whose
        // attributes changed.
        var how = 0;
        foreach (var mat in m.OfClass("IfcMaterial").OrderBy(x => x.Name, System.StringComparer.OrdinalIgnoreCase))
        {
            var (after, cleared) = Applied(mat, s, overwrite);
            if ((object)after != mat) installed.Add(after);
            if (preview)
            {
                // Before is drawn to the standard the model is on now, after to the one being
                // applied, on the same paper and scale.
                var before = Looks(mat, from, paper, scale);
                var now = Looks(after, s, paper, scale);
                var hit = !JsonNode.DeepEquals(before, now); if (hit) how++;
                var entry = new JsonObject
                {
                    ["id"] = mat.Id,
                    ["name"] = mat.Name,
                    ["changed"] = hit,
                    ["before"] = before,
                    ["after"] = now,
                };
                if (cleared.Count > 0) entry["cleared"] = cleared;
                if (after.Str("category") != mat.Str("category")) entry["category"] = after.Str("category");
                changed.Add(entry);
            }
        }
        if (preview)
            return new JsonObject
            {
                ["standard"] = s.Id,
                ["from"] = from.Id,
                ["overwrite"] = overwrite,
                ["changed"] = how,
                ["materials"] = changed,
            };
        // Only a preview may run without a command; writing needs one.
        if (ctx is null) throw new System.InvalidOperationException("Applying a standard needs a command.");
        var projectAttrs = project.CloneAttrs();
        // Zensaren is the default, so choosing it removes the key rather than storing its id.
        if (s.IsZensaren) projectAttrs.Remove(Key); else projectAttrs[Key] = s.Id;
        TakePatterns(projectAttrs, s, out var pAdded, out var pUpdated); // the standard's hatches, wherever the model does not own them yet
        ctx.Replace(project.With(attrs: projectAttrs));
        // The project is replaced first, then only the materials whose attributes changed.
        foreach (var x in installed) ctx.Replace(x);
        return new JsonObject
        {
            ["standard"] = s.Id,
            ["from"] = from.Id,
            ["materials"] = installed.Count,
            ["patternsAdded"] = pAdded,
            ["patternsUpdated"] = pUpdated,
        };
    }

    private static JsonObject Looks(Zensaren.Model.Entity mat, MaterialStandard s, bool paper, double? scale) =>
        new(MaterialGraphics.Kinds.Select(k => KeyValuePair.Create(k, (JsonNode?)MaterialGraphics.Resolve(mat, k, null, paper, scale, s, null).ToJson())));

    /// <summary>A standard of a model, for export: the current material looks of the project laid out as
    /// the rules a standard is made of (each material's authored graphics verbatim), followed by the rules of
    /// the standard it is based on when asked.</summary>
    public static JsonObject FromProject(IModelView m, JsonObject a)
    {
        var project = Project(m);
        var name = ((string?)a["name"])?.Trim();
        if (name is not { Length: > 0 }) throw new CommandException("A standard needs a name.");
        var lang = ((string?)a["language"])?.Trim().ToLowerInvariant();
        var language = lang is { Length: 2 or 3 } ? lang : "en";
        // Rules of the base standard are included unless withRules is given as false.
        var withRules = a["withRules"] is not JsonValue w || !w.TryGetValue<bool>(out var b) || b;
        var based = Of(project);
        // Without the base's rules, names are folded fully; with them they fold as the base does,
        // so both sets match alike.
        var fold = withRules ? based.Fold : "all";
        var rules = new JsonArray();
        foreach (var mat in m.OfClass("IfcMaterial").OrderBy(x => x.Name, System.StringComparer.OrdinalIgnoreCase))
        {
            var fields = MaterialGraphics.Kinds.Where(k => mat.Attrs[k] is JsonObject o && o.Count > 0).ToList();
            var membrane = mat.Attrs["membrane"] is JsonValue v && v.TryGetValue<bool>(out var mb) ? mb : (bool?)null;
            if (fields.Count == 0 && membrane is null) continue;
            var key = MaterialStandard.FoldText(MaterialGraphics.Normalise(mat.Name), fold);
            // Each rule matches exactly its material's folded, escaped name, in the chosen
            // language.
            var rule = new JsonObject { ["match"] = new JsonObject { ["names"] = new JsonObject { [language] = new JsonArray((JsonNode)("^" + System.Text.RegularExpressions.Regex.Escape(key) + "$")) } } };
            foreach (var k in fields) rule[k] = mat.Attrs[k]!.DeepClone();
            if (membrane is not null) rule["membrane"] = membrane;
            // A membrane with no elevation graphics is given an elevation with no hatch.
            if (membrane == true && rule["elevation"] is null) rule["elevation"] = new JsonObject { ["hatch"] = null };
            if (mat.Str("category") is { } cat && MaterialStandard.Categories.Contains(cat)) rule["category"] = cat;
            rules.Add(rule);
        }
        // The project's own rules come first, so they win over the base's for the same material.
        if (withRules) foreach (var r in based.Rules) rules.Add(r.Json.DeepClone());
        if (rules.Count == 0) throw new CommandException("The project's materials set no graphics of their own to make a standard of.");
        // Every host pattern a rule names, once.
        var host = DraftingResources.Patterns(m);
        var named = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        void Names(JsonNode? n)
        {
            // Any "hatch" value that is a non-empty text is a pattern name; every other value is
            // searched further.
            if (n is JsonObject o) { foreach (var (k, x) in o) if (k == "hatch" && (string?)(x as JsonValue) is { Length: > 0 } p) named.Add(p); else Names(x); }
            else if (n is JsonArray arr) foreach (var x in arr) Names(x);
        }
        Names(rules);
        var patterns = host.Where(p => named.Contains(p.Name)).ToList();
        // The base's patterns are added only where the model has none of that name.
        if (withRules) patterns.AddRange(based.Patterns.Where(p => !patterns.Any(x => x.Name.Equals(p.Name, System.StringComparison.OrdinalIgnoreCase))));
        var standard = new JsonObject { ["id"] = MaterialStandards.FreeId(project, name), ["name"] = name };
        foreach (var k in new[] { "description", "author", "country", "norm", "version", "license" })
        {
            var v = ((string?)a[k])?.Trim();
            if (v is { Length: > 0 }) standard[k] = v;
        }
        // A standard without a version is given 1.0.0.
        standard["version"] ??= "1.0.0";
        standard["languages"] = a["languages"] is JsonArray langs ? langs.DeepClone() : new JsonArray((JsonNode)language);
        // A standard is indicative unless told otherwise.
        standard["indicative"] = a["indicative"] is JsonValue b2 && b2.TryGetValue<bool>(out var ind) ? ind : true;
        if (withRules) standard["basedOn"] = based.Id;
        if (fold == "ro") standard["fold"] = fold;
        if (withRules && ((JsonObject)based.Json)["pens"] is JsonObject basedPens) standard["pens"] = basedPens.DeepClone();
        if (patterns.Count > 0) standard["patterns"] = Pat.Serialize(patterns, true);
        standard["rules"] = rules;
        return standard;
    }

    /// <summary>The project's standards as recorded in a file: the standards of <paramref name="ids"/> (all
    /// the model's own when none are given) and the one the model is drawn to; nothing when the model has
    /// none of its own and is drawn to Zensaren.</summary>
    public static JsonObject? FileSection(IModelView m, IReadOnlyList<string>? ids)
    {
        var project = Project(m);
        var own = ids is null ? Own(project).ToList() : [.. ids.Select(id => Find(project, id) ?? throw new CommandException($"There is no material standard „{id}”."))];
        // A model with no standards of its own, drawn to Zensaren, writes nothing to the file.
        if (own.Count == 0 && CurrentId(project) == "zensaren") return null;
        return new JsonObject { ["standards"] = new JsonArray([.. own.Select(s => (JsonNode?)s.ToJson())]), ["current"] = CurrentId(project) };
    }

    /// <summary>Standards of a file's "materialGraphics" section; a malformed one is a refusal of the whole
    /// file, as for its other parts.</summary>
    public static List<MaterialStandard> InFile(JsonObject file)
    {
        var list = new List<MaterialStandard>();
        foreach (var n in (file["materialGraphics"] as JsonObject)?["standards"] as JsonArray ?? [])
            if (n is JsonObject o) try { list.Add(MaterialStandard.Read(o, builtIn: false)); } catch (FormatException e) { throw new CommandException("A material standard of the file cannot be read: " + e.Message); }
        return list;
    }

    /// <summary>Whether the model holds a standard of this id, and whether it is identical to the given one.</summary>
    public static (bool own, bool identical) Compare(IModelView m, MaterialStandard s)
    {
        var own = Find(Spatial.Project(m), s.Id);
        return (own is not null, own is not null && JsonNode.DeepEquals(own.Json, s.Json));
    }

    /// <summary>Standards of a file brought into the model: a new one is added, an identical one kept, a
    /// differing one asked of ("skip" leaves it, "both" and a built-in take the file's under a fresh id and
    /// name, otherwise the file's replaces the model's).</summary>
    public static void Import(ICommandContext ctx, JsonObject file, Func<string, string, string> choice, ref int added, ref int updated, ref int kept, ref int skipped,
        List<string> renamed)
    {
        foreach (var s in InFile(file))
        {
            var (own, identical) = Compare(ctx.Model, s);
            // A new standard is checked against this model before it is written.
            if (!own) { WriteOwn(ctx, s.Id, Checked(ctx.Model, s.ToJson()).ToJson()); added++; }
            else if (identical) kept++;
            else
            {
                var c = choice(Key, s.Id);
                if (c == "skip") skipped++;
                else if (c == "both" || MaterialStandard.FindBuiltIn(s.Id) is not null)
                {
                    var project = Project(ctx.Model);
                    Func<string, bool> taken = n => Own(project).Concat(MaterialStandard.BuiltIns).Any(x => x.Name.Equals(n, System.StringComparison.OrdinalIgnoreCase));
                    var json = s.ToJson();
                    // The fresh id is made from the old id, and the name is changed only if
                    // another standard already bears it.
                    json["id"] = MaterialStandards.FreeId(project, s.Id);
                    json["name"] = taken(s.Name) ? LibraryMerge.FreeName(taken, s.Name) : s.Name;
                    var copy = Checked(ctx.Model, json);
                    WriteOwn(ctx, copy.Id, copy.ToJson()); added++; renamed.Add(copy.Name);
                }
                else { WriteOwn(ctx, s.Id, Checked(ctx.Model, s.ToJson()).ToJson()); updated++; }
            }
        }
    }

    /// <summary>A standard drawn onto the sample: each reference detail is built in a fresh session carrying
    /// the standard asked of (given in the request, or by id, or the model's own), its views made at the scale
    /// asked and rendered; optionally all of them laid out on one sheet as SVG or PDF.</summary>
    public static JsonObject PreviewSheet(IQueryContext q, JsonObject a)
    {
        // The session's own catalogue carries the modules to draw with; the verifier's does not.
        var catalog = q.Services as ModuleCatalog ?? throw new CommandException("No modules to draw with.");
        var scale = Zensaren.Model.Json.Number(a["scale"]) ?? 50;
        // The scale is 50 when not given.
        if (scale < 1 || scale > 1000) throw new CommandException("A scale is 1 to 1000.");
        var source = Spatial.Project(q.Model);
        var asked = a["standard"] is JsonObject s ? Checked(q.Model, s) : Find(source, (string?)a["id"] ?? CurrentId(source)) ?? throw new CommandException("There is no material standard „" + ((string?)a["id"]) + "”.");
        HashSet<string>? details = a["details"] is JsonArray dd ? dd.Select(x => (string?)x).OfType<string>().ToHashSet(System.StringComparer.OrdinalIgnoreCase) : null;
        var drawings = a["drawings"] is not JsonValue dv || !dv.TryGetValue<bool>(out var dvv) || dvv; // false for the screen's render
        var views = new JsonArray();
        var placed = new List<(string title, Views.Rendered rendered)>();
        foreach (var (name, build) in MaterialReferenceDetails.All)
        {
            if (details is not null && !details.Contains(name)) continue;
            // Every detail gets a fresh session, so one detail's edits never reach another.
            var session = new Session(catalog, new ProductManifest("standard-preview", "Standard preview", ["core", .. catalog.Modules.Select(x => x.Id).Where(x => x != "core")], null, null, null));
            session.Edit("Standard", edit =>
            {
                var p = Spatial.Project(edit.Model);
                if (p is null) return;
                var projectAttrs = p.CloneAttrs();
                // The source's patterns and drafting settings are copied so the sample draws as
                // the model would.
                foreach (var key in new[] { "hatchPatterns", "drafting" })
                    if (source?.Attrs[key] is { } node) projectAttrs[key] = node.DeepClone();
                // A built-in needs no entry of its own; any other is put in the session's list so
                // Find resolves it.
                if (!asked.BuiltIn)
                    projectAttrs[ListKey] = new JsonArray((JsonNode)asked.ToJson());
                if (!asked.IsZensaren) projectAttrs[Key] = asked.Id;
                TakePatterns(projectAttrs, asked, out _, out _);
                edit.Replace(p.With(attrs: projectAttrs));
            });
            MaterialReferenceDetails.Detail bodies;
            try { MaterialReferenceDetails.EveryLayerInPlans(session); bodies = build(session); }
            catch (CommandException) { continue; } // a host without the views' facility draws the book without the ones it asks of
            var list = new JsonArray();
            foreach (var (label, view) in bodies.Views)
            {
                var ask = (JsonObject)view.DeepClone();
                ask["scale"] = scale;
                ask["name"] = bodies.Title + " — " + label;
                session.Execute("view.create", ask, out var made);
                var v = Views.Find(session.Model, (string?)made?["id"] ?? "") ?? throw new CommandException("The sample's view could not be made.");
                var reader = session.Reader;
                var rendered = Views.Render(reader, v, false, true, true);
                placed.Add((bodies.Title + " — " + label, rendered));
                var row = new JsonObject { ["name"] = label, ["kind"] = (string?)view["kind"] };
                if (drawings) row["drawing"] = Views.DrawingOf(reader, v, rendered);
                list.Add(row);
            }
            views.Add(new JsonObject { ["name"] = bodies.Name, ["title"] = bodies.Title, ["views"] = list });
        }
        var o = new JsonObject { ["standard"] = asked.Summary(), ["scale"] = scale, ["details"] = views };
        var svg = a["svg"] is JsonValue sv && sv.TryGetValue<bool>(out var sv2) && sv2;
        var pdf = a["pdf"] is JsonValue pv && pv.TryGetValue<bool>(out var pv2) && pv2;
        if (svg || pdf)
        {
            var page = Sheet(asked, scale, placed);
            if (svg) o["svg"] = SvgWriter.Write(page, null, null);
            if (pdf) o["pdf"] = System.Convert.ToBase64String(PdfWriter.Write([page], null, null));
        }
        return o;
    }

    private static readonly HashSet<string> ModelLayers = ["FILL", "HATCH", "CUT", "SEEN", "HIDDEN", "BEYOND", "OVERHEAD", "MEMBRANE", "SURFACE-HATCH", "SURFACE-FILL"];

    /// <summary>The sample as a sheet of its own bodies: a title line, then the views flowed across the page
    /// in rows, each one's title under it, all at the scale asked.</summary>
    private static PaperPage Sheet(MaterialStandard asked, double scale, List<(string title, Views.Rendered rendered)> placed)
    {
        // The sheet is 594 units wide; k turns model metres into page units at 1:scale, so at 1:50
        // one metre is 20 units.
        const double page = 594;
        var k = 1000 / scale;
        var pens = new List<Pen>();
        var text = new Pen("TEXT", "#000000");
        pens.Add(text);
        text.Texts.Add(new PenText(new Vec2(15, 21), asked.Name + (asked.Norm is { Length: > 0 } n && !asked.Name.Contains(n, System.StringComparison.OrdinalIgnoreCase) ? " (" + n + ")" : ""), 6));
        text.Texts.Add(new PenText(new Vec2(15, 28), $"Zensaren material standard „{asked.Id}” v{asked.Version ?? "1"} · 1:{scale:0.##}" + (asked.Indicative ? " · indicative" : ""), 3));
        const double margin = 15, gap = 18, caption = 7, top = 41;
        double x = margin, y = top, row = 0;
        // Only the model's own layers are drawn, moved onto the page.
        foreach (var (title, rendered) in placed)
        {
            double w, h;
            // A rendering without bounds has nothing to place and takes no room on the sheet.
            if (rendered.Bounds is { } b0)
            {
                w = (b0.Max.X - b0.Min.X) * k; h = (b0.Max.Y - b0.Min.Y) * k;
                // A view starts a new row only when it is not already first in its row, so a view
                // wider than the page still gets placed, alone, rather than looping; its width is
                // taken as at least its title's, at 1.4 units a character.
                if (x > margin && x + System.Math.Max(w, title.Length * 1.4) > page - margin) { x = margin; y += row + gap + caption; row = 0; }
                var (ox, oy) = (x, y);
                Vec2 at(Vec2 p)
                {
                    // Page y grows downward while model y grows upward, so each point is measured
                    // down from the view's top edge.
                    var q = k * (b0.Max.Y - p.Y);
                    return new Vec2(ox + (p.X - b0.Min.X) * k, oy + q);
                }
                foreach (var src in rendered.Pens.Where(p => ModelLayers.Contains(p.Layer)))
                {
                    var pen = new Pen(src.Layer, src.Stroke, src.Width, src.Fill, src.Dash);
                    foreach (var s2 in src.Segments) pen.Segments.Add((at(s2.A), at(s2.B)));
                    foreach (var l in src.Loops) pen.Loops.Add(l.Select(at).ToArray());
                    if (pen.Segments.Count > 0 || pen.Loops.Count > 0) pens.Add(pen);
                }
                text.Texts.Add(new PenText(new Vec2(x, y + h + caption), title, 2.5));
                x += System.Math.Max(System.Math.Max(w, 40), title.Length * 1.4) + gap;
                row = System.Math.Max(row, h);
            }
        }
        // The page is at least 200 units tall; below that it grows to the last row plus its
        // caption and the margin.
        return new PaperPage(page, System.Math.Max(200, y + row + caption + margin), pens, asked.Name, "round");
    }

    /// <summary>The standard-bearing commands: the list and query of a model's standards, an authored
    /// standard (saved, duplicated, removed), applying one to a model, a standard from the project, and the
    /// preview sheet. Zensaren is built in, so the catalogue is never empty.</summary>
    public static void Register(IModuleRegistry r)
    {
        r.Query("standards.materialList", (IQueryContext q, JsonObject _) =>
        {
            var project = Spatial.Project(q.Model);
            return new JsonObject
            {
                ["current"] = MaterialStandards.Of(project).Id,
                ["standards"] = new JsonArray([.. BuiltInsOf(project).Concat(MaterialStandards.Own(project)).Select(s => (JsonNode)s.Summary())])
            };
        });
        r.Query("standards.materialGet", (IQueryContext q, JsonObject a) =>
        {
            var s = MaterialStandards.Find(Spatial.Project(q.Model), (string?)a["id"]) ?? throw new CommandException("There is no material standard „" + ((string?)a["id"]) + "”.");
            return new JsonObject { ["standard"] = s.ToJson(), ["builtin"] = s.BuiltIn, ["current"] = MaterialStandards.Of(Spatial.Project(q.Model)).Id == s.Id };
        });
        r.Command("standards.materialSet", "Material standard", (ICommandContext ctx, JsonObject a) =>
        {
            if (a["standard"] is not JsonObject given) throw new CommandException("Give the standard: {name, rules, …}.");
            var project = Project(ctx.Model);
            var standard = (JsonObject)given.DeepClone();
            var id = ((string?)standard["id"])?.Trim();
            if (id is not { Length: > 0 }) standard["id"] = id = MaterialStandards.FreeId(project, (string?)standard["name"] ?? "standard");
            // A built-in's id cannot be saved over; it has to be duplicated first.
            if (MaterialStandard.FindBuiltIn(id) is not null) throw new CommandException("„" + id + "” is built in: duplicate it to change it.");
            var set = MaterialStandards.Checked(ctx.Model, standard);
            MaterialStandards.WriteOwn(ctx, set.Id, set.ToJson());
            return new JsonObject { ["id"] = set.Id };
        });
        r.Command("standards.materialDuplicate", "Duplicate material standard", (ICommandContext ctx, JsonObject a) =>
        {
            var project = Project(ctx.Model);
            var s = MaterialStandards.Find(project, (string?)a["id"]) ?? throw new CommandException("There is no material standard „" + ((string?)a["id"]) + "”.");
            var json = s.ToJson();
            var name = ((string?)a["name"])?.Trim();
            // When no name is given, a free one is made from the source's name, avoiding both
            // built-ins and the model's own.
            name = name is { Length: > 0 } ? name : LibraryMerge.FreeName(n => MaterialStandards.Own(project).Concat(MaterialStandard.BuiltIns).Any(x => x.Name.Equals(n, System.StringComparison.OrdinalIgnoreCase)), s.Name);
            json["id"] = MaterialStandards.FreeId(project, name);
            json["name"] = name;
            json["basedOn"] = s.Id;
            var copy = MaterialStandards.Checked(ctx.Model, json);
            MaterialStandards.WriteOwn(ctx, copy.Id, copy.ToJson());
            return new JsonObject { ["id"] = copy.Id };
        });
        r.Command("standards.materialRemove", "Remove material standard", (ICommandContext ctx, JsonObject a) =>
        {
            var id = (string?)a["id"] ?? throw new CommandException("Which standard?");
            if (MaterialStandard.FindBuiltIn(id) is not null) throw new CommandException("„" + id + "” is built in: it cannot be removed.");
            var project = Project(ctx.Model);
            var own = MaterialStandards.Own(project).Any(s => s.Id.Equals(id, System.StringComparison.OrdinalIgnoreCase));
            // The raw list is searched too, so a saved entry that cannot be read can still be
            // removed.
            if (!own && !(((project.Attrs[MaterialStandards.ListKey]) as JsonArray) ?? []).OfType<JsonObject>().Any(x => string.Equals((string?)x["id"], id, System.StringComparison.OrdinalIgnoreCase)))
                throw new CommandException("The project has no material standard „" + id + "”.");
            MaterialStandards.WriteOwn(ctx, id, null);
            return new JsonObject { ["current"] = MaterialStandards.Of(Project(ctx.Model)).Id };
        });
        r.Command("standards.applyMaterials", "Apply material standard", (ICommandContext ctx, JsonObject a) =>
        {
            var standard = MaterialStandards.Find(Spatial.Project(ctx.Model), (string?)a["id"]) ?? throw new CommandException("There is no material standard „" + ((string?)a["id"]) + "”.");
            var overwrite = a["overwrite"] is JsonValue ow && ow.TryGetValue<bool>(out var o) && o;
            var preview = a["preview"] is JsonValue pv3 && pv3.TryGetValue<bool>(out var pv) && pv;
            // A preview is given no command, so nothing is written.
            return MaterialStandards.Apply(preview ? null : ctx, ctx.Model, standard, overwrite, preview, Zensaren.Model.Json.Number(a["scale"]));
        });
        r.Query("standards.applyPreview", (IQueryContext q, JsonObject a) =>
        {
            var standard = MaterialStandards.Find(Spatial.Project(q.Model), (string?)a["id"]) ?? throw new CommandException("There is no material standard „" + ((string?)a["id"]) + "”.");
            var overwrite = a["overwrite"] is JsonValue ow && ow.TryGetValue<bool>(out var o) && o;
            return MaterialStandards.Apply(null, q.Model, standard, overwrite, true, Zensaren.Model.Json.Number(a["scale"]));
        });
        r.Command("standards.fromProject", "Standard from project", (ICommandContext ctx, JsonObject a) =>
        {
            var standard = MaterialStandards.Checked(ctx.Model, MaterialStandards.FromProject(ctx.Model, a));
            MaterialStandards.WriteOwn(ctx, standard.Id, standard.ToJson());
            return new JsonObject { ["id"] = standard.Id, ["rules"] = standard.Rules.Count };
        });
        r.Query("standards.previewSheet", (IQueryContext q, JsonObject a) => MaterialStandards.PreviewSheet(q, a));
    }
}
