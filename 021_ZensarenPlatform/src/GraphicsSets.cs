using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Hatch;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// Graphics sets — named graphics recipes a model keeps. A set is a name and a graphics recipe
/// (<see cref="VisibilityGraphics"/>); a view shows one <em>by name</em> (its <c>graphicsSet</c>),
/// or its style's, else its own <c>graphics</c>. The sets live once in the model's project
/// (<c>graphicsSets</c>); the Graphics dialog keeps them tidy — save a view's graphics as a set, pick
/// one into a view, remove them.
/// </summary>
public static class GraphicsSets
{
    // The 3D view — the model's one project view of kind 3d, its recipe in the project's "view3d"
    // attribute.
    public const string View3d = "3d";

    static JsonArray Sets(Entity? project) =>
        project?.Attrs["graphicsSets"] as JsonArray ?? new JsonArray();

    /// <summary>
    /// A null id finds nothing. When ids repeat, the first set with that id wins.
    /// </summary>
    static JsonObject? FindSet(IModelView m, string? setId) => setId is null ? null
        : Sets(Spatial.Project(m)).OfType<JsonObject>().FirstOrDefault(s => (string?)s["id"] == setId);

    /// <summary>
    /// The graphics set a view shows by name: its own <c>graphicsSet</c> when that names a set, else —
    /// when the view has no own graphics — its style's set when that names one; null when none.
    /// </summary>
    public static string? EffectiveSet(IModelView m, Entity view)
    {
        var own = view.Str("graphicsSet");
        if (own is not null && FindSet(m, own) is not null) return own;
        // Any own "graphics" object, even {}, stops the style's set from applying. Only an own
        // named set that still exists comes before it.
        if (view.Attrs["graphics"] is JsonObject) return null; // its own (empty or not) takes it all
        var s = ViewStyles.StyleOf(m, view).GraphicsSet;
        return s is not null && FindSet(m, s) is not null ? s : null;
    }

    /// <summary>
    /// The graphics a view shows by: its set by name when it has one, else its own graphics.
    /// </summary>
    public static JsonObject? Of(IModelView m, Entity view) =>
        EffectiveSet(m, view) is { } aSet && FindSet(m, aSet) is { } s
            ? s["graphics"] as JsonObject
            : view.Attrs["graphics"] as JsonObject;

    static JsonObject Of3d(IModelView m) => Spatial.Project(m)?.Attrs["view3d"] as JsonObject ?? [];

    /// <summary>The 3D view as a view element — the model's shape, to draw with <see cref="VisibilityGraphics.Of"/>.</summary>
    public static Entity As3dView(IModelView m)
    {
        // The attrs are a deep copy, so edits to this element never reach the project's "view3d"
        // until written back through Target.
        var attrs = Of3d(m).DeepClone() as JsonObject ?? new JsonObject();
        attrs["kind"] = View3d;
        return new(View3d, "ZensarenView", "3D", attrs, null);
    }

    /// <summary>
    /// The categories and classes a view (a recipe) hides — the lists the spatial browser's Graphics filter shows.
    /// </summary>
    public static (HashSet<string> Categories, HashSet<string> Classes) Hidden(JsonObject? g) =>
        (HiddenKeys(g?["categories"]), HiddenKeys(g?["classes"]));

    /// <summary>Whether a view's recipe hides this element (by its category or its class).</summary>
    public static bool Hides(JsonObject? g, Entity e)
    {
        var (cats, classes) = Hidden(g);
        if (classes.Contains(e.Class)) return true;
        var c = ReferenceLayers.CategoryOf(e);
        return c is not null && cats.Contains(c);
    }

    /// <summary>
    /// The 3D view's categories that start hidden — spaces, linework and rebar.
    /// </summary>
    public static readonly string[] HiddenIn3d = ["spaces", "linework", "rebar"];

    public static bool HiddenByDefault3d(string category) => HiddenIn3d.Contains(category);

    /// <summary>
    /// Whether a view recipe hides this element <em>as drawn</em> (a 3D view) — <see cref="Hides"/> plus
    /// the 3D view's default quiets (<see cref="HiddenIn3d"/>), unless its recipe says otherwise.
    /// </summary>
    public static bool Hides3d(JsonObject? g, Entity e)
    {
        if (Hides(g, e)) return true;
        var c = ReferenceLayers.CategoryOf(e);
        if (c is null || !HiddenByDefault3d(c)) return false;
        // For a category hidden by default in 3D, only an explicit boolean "hidden" in the recipe
        // decides. A missing or non-boolean value keeps it hidden.
        return g?["categories"]?[c]?["hidden"] is JsonValue v && v.TryGetValue<bool>(out var h) ? h : true;
    }

    /// <summary>
    /// The view a graphics command edits — the 3D view, or a project view — and how to write its attrs
    /// back to its place in the model.
    /// </summary>
    internal static (Entity View, Action<JsonObject> Save) Target(ICommandContext ctx, string? id)
    {
        // The 3D view is not an entity of its own. Its attrs are stored under the project's
        // "view3d", so saving rewrites the project.
        if (id == View3d) return (As3dView(ctx.Model), attrs =>
        {
            var proj = Spatial.Project(ctx.Model)!;
            var a = proj.CloneAttrs();
            a["view3d"] = attrs.DeepClone();
            ctx.Replace(proj.With(attrs: a));
        });
        // A null id becomes "" so that Get is asked for a missing id, which falls through to the
        // error.
        var v = ctx.Model.Get(id ?? "") is { Class: "ZensarenView" } x ? x
            : throw new CommandException("Not a view.");
        // The save closure looks the view up again by id at write time, so it replaces the current
        // entity rather than the one captured earlier.
        return (v, attrs => ctx.Replace(ctx.Model.Get(v.Id)!.With(attrs: attrs)));
    }

    /// <summary>Write the graphics sets back — into the model's project.</summary>
    static void WriteSets(ICommandContext ctx, JsonArray sets)
    {
        var proj = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
        var a = proj.CloneAttrs();
        a["graphicsSets"] = sets;
        ctx.Replace(proj.With(attrs: a));
    }

    /// <summary>A category's subcategory row — the six fields (<see cref="VisibilityGraphics.SubFields"/>), pens as weights.</summary>
    static JsonObject? CheckSubRow(IModelView m, JsonObject? row)
    {
        if (row is null) return null;
        var o = new JsonObject();
        foreach (var (k, v) in row)
        {
            if (!VisibilityGraphics.SubFields.Contains(k))
                throw new CommandException($"„{k}” is not a field of a subcategory ({string.Join(", ", VisibilityGraphics.SubFields)}).");
            // A null field is skipped, which drops it from the checked row.
            if (v is null) continue;
            o[k] = k switch
            {
                "hidden" or "halftone" => v is JsonValue jv && jv.TryGetValue(out bool b)
                    ? (JsonNode)b : throw new CommandException($"A subcategory's {k} is true or false."),
                "cutHatch" => (string)v! is ("" or "none") ? "none"
                    : Drawing.Hatch.HatchLibrary.Find((string)v!, DraftingResources.Patterns(m))?.Name
                        ?? throw new CommandException($"There is no hatch pattern „{(string)v!}”."),
                "fillColor" => (string)v! is ("" or "none") ? "none"
                    : (string)v! is var fc && HexColor.IsColour(fc, shortForm: false, alpha: false) ? fc.ToLowerInvariant()
                    : throw new CommandException($"A subcategory's {k} is a colour (#rrggbb)."),
                "lineColor" => (string)v! is var c && HexColor.IsColour(c, shortForm: false, alpha: false) ? c.ToLowerInvariant()
                    : throw new CommandException("A subcategory's lineColor is a colour (#rrggbb)."),
                _ => Pens.WeightMm(VisibilityGraphics.WeightText(v)) is double w
                    ? (JsonNode)w.ToString(CultureInfo.InvariantCulture)
                    : throw new CommandException("A subcategory's lineWeight is a pen of the ISO series (0.13 … 1.0 mm).")
            };
        }
        // A row left with no fields becomes null, so PutRowKey removes it instead of storing {}.
        return o.Count > 0 ? o : null;
    }

    /// <summary>A view filter's recipe row (<see cref="VisibilityGraphics.FilterFields"/>): hatches by
    /// name, fills a colour or <c>none</c>, the hatch halftone a flag, the hatch colour a colour, the cut
    /// line a <c>cutLine</c> — <c>{color, weight}</c>.</summary>
    internal static JsonObject? CheckFilterRow(IModelView m, JsonObject? row)
    {
        var o = new JsonObject();
        // Unlike CheckSubRow, a null row is not allowed here, and an empty row returns {} rather
        // than null.
        foreach (var (k, v) in row!)
        {
            if (!VisibilityGraphics.FilterFields.Contains(k))
                throw new CommandException($"„{k}” is not a field of a view's filter ({string.Join(", ", VisibilityGraphics.FilterFields)}).");
            if (v is null) continue;
            o[k] = k switch
            {
                "cutHatch" or "surfaceHatch" => (string)v! is ("" or "none") ? "none"
                    : Drawing.Hatch.HatchLibrary.Find((string)v!, DraftingResources.Patterns(m))?.Name
                        ?? throw new CommandException($"There is no hatch pattern „{(string)v!}”."),
                "cutFill" or "surfaceFill" => (string)v! is ("" or "none") ? "none"
                    : (string)v! is var fc && HexColor.IsColour(fc, shortForm: false, alpha: false) ? fc.ToLowerInvariant()
                    : throw new CommandException($"A filter's {k} is a colour (#rrggbb) or none."),
                "hatchHalftone" => v is JsonValue jv && jv.TryGetValue(out bool s)
                    ? (JsonNode)s : throw new CommandException("A filter's hatchHalftone is true or false."),
                "hatchColor" => (string)v! is var c && HexColor.IsColour(c, shortForm: false, alpha: false)
                    ? c.ToLowerInvariant() : throw new CommandException("A filter's hatchColor is a colour (#rrggbb)."),
                "cutLine" => cutLine(v),
                _ => v.DeepClone()
            };
        }
        return o;

        static JsonObject cutLine(JsonNode v)
        {
            if (v is not JsonObject line) throw new CommandException("A filter's cutLine is {color?: #rrggbb, weight?: mm}.");
            var co = new JsonObject();
            foreach (var (k, s) in line)
            {
                if (s is null) continue;
                co[k] = k switch
                {
                    "color" => (string)s! is var c && HexColor.IsColour(c, shortForm: false, alpha: false) ? c.ToLowerInvariant()
                        : throw new CommandException("A filter's cutLine color is a colour (#rrggbb)."),
                    "weight" => Json.Number(s) is { } n && n is > 0 and <= 5 ? n
                        : throw new CommandException("A filter's cutLine weight is millimetres on paper, over 0 and up to 5."),
                    _ => throw new CommandException($"„{k}” is not a field of a filter's cutLine (color, weight).")
                };
            }
            // A cutLine with every field null counts as empty and fails rather than being stored.
            return co.Count > 0 ? co : throw new CommandException("A filter's cutLine gives a color, a weight or both.");
        }
    }

    public static void Register(IModuleRegistry r)
    {
        // The element's own skin in a view (which part is fill, hatch and line) — chosen in its card,
        // drawn by the views; it lives in the element's own attrs.
        ElementGraphics.Register(r);
        // Write a row of a view's graphics — a category, subcategory, class, annotation, import, point
        // cloud, filter or link — into the set it shows, or into its own recipe.
        r.Command("view.graphics", "View graphics", (ctx, a) =>
        {
            var (view, save) = Target(ctx, (string?)a["id"]);
            var setId = EffectiveSet(ctx.Model, view);
            var sets = Sets(Spatial.Project(ctx.Model)).DeepClone().AsArray();
            var set = setId is null ? null : sets.OfType<JsonObject>().FirstOrDefault(s => (string?)s["id"] == setId);
            var g = ((set?["graphics"] ?? view.Attrs["graphics"]) as JsonObject)?.DeepClone() as JsonObject
                ?? new JsonObject();
            var value = a["value"] as JsonObject;
            var link = (string?)a["link"];
            if (link is not null && ctx.Model.Get(link) is not { Class: "ZensarenLink" })
                throw new CommandException("There is no such link.");
            var links = (g["links"]?.DeepClone() as JsonObject) ?? new JsonObject();
            // With a link, rows go into a clone of that link's entry and are written back under
            // "links" further down. Without one, lk is the recipe g itself and writes land in it
            // directly.
            var lk = link is not null ? links[link]?.DeepClone() as JsonObject ?? new JsonObject() : g;
            var cat = (string?)a["category"];
            var cls = (string?)a["class"];
            if (cat is not null)
            {
                if (!LineStyles.Categories.Contains(cat)) throw new CommandException($"„{cat}” is not a category.");
                if ((string?)a["sub"] is { } subId)
                {
                    if (!VisibilityGraphics.Subcategories.Contains(subId))
                        throw new CommandException($"„{subId}” is not a subcategory.");
                    value = CheckSubRow(ctx.Model, value);
                    var cats = lk["categories"] as JsonObject ?? new JsonObject();
                    var catRow = cats[cat] as JsonObject ?? new JsonObject();
                    PutRowKey(catRow, "sub", subId, value);
                    PutOrRemove(cats, cat, catRow.Count > 0 ? catRow : null);
                    if (cats.Count > 0) lk["categories"] = cats; else lk.Remove("categories");
                }
                else
                {
                    // The category's row is replaced; its subcategory rows are kept.
                    var subs = lk["categories"]?[cat]?["sub"]?.DeepClone();
                    var row = value?.DeepClone() as JsonObject;
                    if (subs is not null) { row ??= new JsonObject(); row["sub"] = subs; }
                    PutRowKey(lk, "categories", cat, row);
                }
            }
            if (cls is not null) PutRowKey(lk, "classes", cls, value);
            if (a.ContainsKey("detailLevel"))
            {
                // A JSON null, a non-value or an empty string clears the level. A non-empty string
                // or a number must parse as a level of development, or the command fails.
                if (a["detailLevel"] is JsonValue lodValue
                    && (!lodValue.TryGetValue(out string? lodText) || lodText.Length > 0))
                    g["detailLevel"] = PlanDetail.LodOf(lodValue)
                        ?? throw new CommandException("A level of development is 100, 200, 300, 350 or 400.");
                else g.Remove("detailLevel"); // the settings' default — unwritten
            }
            if ((string?)a["annotation"] is { } accat)
            {
                if (!VisibilityGraphics.AnnotationCategories.Contains(accat))
                    throw new CommandException($"„{accat}” is not an annotation category.");
                PutRowKey(g, "annotations", accat, value);
            }
            if ((string?)a["detailSet"] is { } dset)
            {
                if (dset.Trim().Length == 0) throw new CommandException("A detail set needs a name.");
                PutRowKey(g, "detailSets", dset.Trim(), value is { Count: > 0 } ? value : null);
            }
            if (a.ContainsKey("ownAnnotationsOnly"))
            {
                // Only a literal true is stored. False, null or any other value removes the key,
                // because unchecked is the default. An object or array leaves the key untouched.
                if (a["ownAnnotationsOnly"] is JsonValue ov && ov.TryGetValue(out bool keepOwn) && keepOwn)
                    g["ownAnnotationsOnly"] = true;
                else if (a["ownAnnotationsOnly"] is null or JsonValue)
                    g.Remove("ownAnnotationsOnly"); // unchecked — the default
            }
            if ((string?)a["import"] is { } impId)
            {
                var imps = (g["imports"]?.DeepClone() as JsonObject) ?? new JsonObject();
                var imp = imps[impId]?.DeepClone() as JsonObject ?? new JsonObject();
                if ((string?)a["layer"] is { } impLayer)
                    PutRowKey(imp, "layers", impLayer, value);
                else
                {
                    // A whole-import row replaces the import's settings but keeps its per-layer
                    // rows. A "layers" key in the value itself is discarded in favour of the
                    // existing one.
                    var layers = imp["layers"]?.DeepClone(); // keep a layer list a row naming one had
                    imp = value?.DeepClone() as JsonObject ?? new JsonObject();
                    imp.Remove("layers");
                    if (layers is not null) imp["layers"] = layers;
                }
                PutOrRemove(imps, impId, imp.Count > 0 ? imp : null);
                if (imps.Count > 0) g["imports"] = imps; else g.Remove("imports");
            }
            if ((string?)a["pointCloud"] is { } pcId)
            {
                if (ctx.Model.Get(pcId) is not { } lt || !PointCloudLinks.Is(lt))
                    throw new CommandException("There is no such point cloud.");
                PutRowKey(g, "pointClouds", pcId, PointCloudLinks.CheckViewRow(value));
            }
            // The filter list is replaced whole, not merged. Every row must name an existing
            // filter, and an empty array removes the key.
            if (a["filters"] is JsonArray rows)
            {
                var filterIds = ViewFilters.All(ctx.Model).Select(f => f.Id).ToHashSet();
                var checkedRows = new JsonArray();
                foreach (var row in rows.OfType<JsonObject>())
                {
                    if ((string?)row["id"] is not { } fid || !filterIds.Contains(fid))
                        throw new CommandException("There is no such filter.");
                    checkedRows.Add(CheckFilterRow(ctx.Model, row));
                }
                if (checkedRows.Count > 0) lk["filters"] = checkedRows; else lk.Remove("filters");
            }

            if (link == null)
            {
                // An element's own row in the view's graphics.
                if ((string?)a["element"] is { } el)
                    PutRowKey(g, "elements", el, value);
            }
            else
            {
                // A row for the link itself has no category, class or filter. It rebuilds lk from
                // scratch, so keys other than display, hidden and halftone in the old row or in
                // the value are dropped.
                if (cat == null && cls == null && a["filters"] == null)
                {
                    // A link's own row: its categories, classes and filters kept, and only display,
                    // hidden and halftone taken from the value.
                    var fin = new JsonObject();
                    foreach (var k in new[] { "categories", "classes", "filters" })
                        if (lk[k] is { } v) fin[k] = v.DeepClone();
                    if (value is not null)
                        foreach (var (k, v) in value)
                        {
                            if (k == "display" && (string?)v is { } dv
                                && !VisibilityGraphics.LinkDisplays.Contains(dv))
                                throw new CommandException($"„{dv}” is not host or custom.");
                            if (k is "display" or "hidden" or "halftone") fin[k] = v?.DeepClone();
                        }
                    lk = fin;
                }
                if (lk.Count > 0) links[link] = lk; else links.Remove(link);
                if (links.Count > 0) g["links"] = links; else g.Remove("links");
            }
            // The row was written into the cloned sets array, so the whole array is written back
            // to the project; the view itself is left as it was, still naming the set (or its
            // style's).
            if (setId is not null)
            {
                set!["graphics"] = g;
                WriteSets(ctx, sets);
                return null;
            }
            else
            {
                var attrs = view.CloneAttrs();
                // An empty own recipe is still written when the style names a set. EffectiveSet
                // treats any own "graphics" object, even an empty one, as taking it all, so
                // removing it would let the style's set show through again.
                if (g.Count > 0 || ViewStyles.StyleOf(ctx.Model, view).GraphicsSet is not null)
                    attrs["graphics"] = g; // a set beneath must not fall back into the shared graphics
                else attrs.Remove("graphics");
                save(attrs);
                return null;
            }
        });

        // Save a view's own graphics as a graphics set — named, and the view takes it (its own recipe
        // cleared). The set holds a copy; later changes to the view stay with the view until wanted back
        // into the set.
        r.Command("view.saveGraphicsSet", "Save graphics set", (ctx, a) =>
        {
            var (view, save) = Target(ctx, (string?)a["id"]);
            // The name is trimmed before the duplicate check, so " A " and "A" clash. The
            // comparison is ordinal and case-sensitive.
            if ((((string?)a["name"])?.Trim()) is not { Length: > 0 } name)
                throw new CommandException("A graphics set needs a name.");
            var sets = Sets(Spatial.Project(ctx.Model)).DeepClone().AsArray();
            if (sets.OfType<JsonObject>().Any(s => (string?)s["name"] == name))
                throw new CommandException($"There is a set „{name}” already.");
            var id = ctx.NewId();
            // The set holds a copy of what the view showed, which may come from a set it already
            // used, and the view is then pointed at the new set.
            sets.Add(new JsonObject { ["id"] = id, ["name"] = name, ["graphics"] = Of(ctx.Model, view)?.DeepClone() ?? new JsonObject() });
            WriteSets(ctx, sets);
            var attrs = view.CloneAttrs();
            attrs["graphicsSet"] = id;
            attrs.Remove("graphics");
            save(attrs);
            return new JsonObject { ["id"] = id };
        });

        // Use a graphics set, or none — the view follows the named set by reference, its own graphics
        // dropped; none takes the recipe it showed back as the view's own.
        r.Command("view.useGraphicsSet", "Use graphics set", (ctx, a) =>
        {
            var (view, save) = Target(ctx, (string?)a["id"]);
            var setId = (string?)a["setId"];
            if (setId is not null && Sets(Spatial.Project(ctx.Model)).OfType<JsonObject>()
                .All(s => (string?)s["id"] != setId))
                throw new CommandException("There is no such graphics set.");
            var attrs = view.CloneAttrs();
            if (setId is not null) { attrs["graphicsSet"] = setId; attrs.Remove("graphics"); }
            else
            {
                // Of is read before "graphicsSet" is removed, so it still resolves through the
                // set. The view keeps the look it had.
                var g = Of(ctx.Model, view); // the set's recipe, taken with it, belongs to the view now
                if (g is not null) attrs["graphics"] = g.DeepClone();
                else if (ViewStyles.StyleOf(ctx.Model, view).GraphicsSet is not null)
                    attrs["graphics"] = new JsonObject(); // the style still carries a set beneath — the empty recipe its own
                attrs.Remove("graphicsSet");
            }
            save(attrs);
            return null;
        });

        // Remove a graphics set — every view that wore it keeps the set's recipe as its own.
        r.Command("view.removeGraphicsSet", "Remove graphics set", (ctx, a) =>
        {
            var sid = (string?)a["setId"];
            var sets = Sets(Spatial.Project(ctx.Model)).DeepClone().AsArray();
            var set = sets.OfType<JsonObject>().FirstOrDefault(s => (string?)s["id"] == sid)
                ?? throw new CommandException("There is no such graphics set.");
            // Each user bakes the set's recipe into its own — so it keeps looking the way the set showed it.
            foreach (var v in ctx.Model.OfClass("ZensarenView").Where(v => v.Str("graphicsSet") == sid).ToList())
            {
                var a2 = v.CloneAttrs();
                a2.Remove("graphicsSet");
                if (set["graphics"] is JsonObject g) a2["graphics"] = g.DeepClone();
                ctx.Replace(v.With(attrs: a2));
            }
            var h3 = Of3d(ctx.Model); // the 3D view — a set's user like any view
            // Of3d never returns null, so only the set check decides here.
            if (h3 is not null && (string?)h3["graphicsSet"] == sid)
            {
                var (_, save) = Target(ctx, View3d);
                var a2 = (JsonObject)h3.DeepClone();
                a2.Remove("graphicsSet");
                if (set["graphics"] is JsonObject g) a2["graphics"] = g.DeepClone();
                save(a2);
            }
            // A style that wore the set forgets it — and every view that resolved its recipe through that
            // style bakes it in itself (bake-on-removal, as with a view): took it "from style" before, it
            // keeps its own afterwards.
            var styled = ViewStyles.All(ctx.Model).Where(s => s.GraphicsSet == sid).Select(s => s.Id).ToHashSet();
            if (styled.Count > 0)
            {
                // Only views with neither their own set nor their own graphics resolved through
                // the style. The check must run before ForgetSet, while StyleOf still names the
                // set.
                foreach (var v in ctx.Model.OfClass("ZensarenView")
                    .Where(v => v.Str("graphicsSet") is null && v.Attrs["graphics"] is null
                        && styled.Contains(ViewStyles.StyleOf(ctx.Model, v).Id)).ToList())
                {
                    var attrs = v.CloneAttrs();
                    attrs["graphics"] = sets.OfType<JsonObject>()
                        .FirstOrDefault(s => (string?)s["id"] == sid)?["graphics"]?.DeepClone()
                        ?? new JsonObject();
                    ctx.Replace(v.With(attrs: attrs));
                }
                ViewStyles.ForgetSet(ctx, sid);
            }
            // The set is removed last, after every user has copied its recipe out of it.
            sets.Remove(set);
            WriteSets(ctx, sets);
            return null;
        });

        r.Query("view.visibility", (q, a) =>
        {
            var vid = (string?)a["id"];
            var v = vid == View3d ? As3dView(q.Model)
                : Views.Find(q.Model, vid ?? "")
                    ?? throw new CommandException("Not a view.");
            var setId = EffectiveSet(q.Model, v);
            return new JsonObject
            {
                ["graphics"] = Of(q.Model, v)?.DeepClone(),
                ["graphicsSet"] = setId, ["fromStyle"] = setId is not null && v.Str("graphicsSet") != setId,
                // The set the view follows by reference; `fromStyle` when it is its style's.
                ["style"] = ViewStyles.StyleOf(q.Model, v).Name,
                // The view's current detail, its own level and its style's.
                ["detail"] = ViewDetail.Of(q.Model, v, null),
                ["ownDetail"] = ViewDetail.Own(v, VisibilityGraphics.Of(q.Model, v)),
                ["styleDetail"] = ViewStyles.StyleOf(q.Model, v).Detail,
                // The detail sets the model's components name.
                ["detailSets"] = new JsonArray(q.Model.OfClass("ZensarenComponent")
                    .SelectMany(c => Components.DetailSets(q.Model, c.Id)).Distinct()
                    .Order(StringComparer.OrdinalIgnoreCase).Select(x => (JsonNode)x).ToArray()),
                ["sets"] = new JsonArray(Sets(Spatial.Project(q.Model)).OfType<JsonObject>().Select(s =>
                    (JsonNode)new JsonObject { ["id"] = s["id"]?.DeepClone(), ["name"] = s["name"]?.DeepClone() }).ToArray()),
                ["categories"] = new JsonArray(LineStyles.Categories.Select(c => (JsonNode)c).ToArray()),
                // What a view hides until told otherwise: the 3D view the spaces, linework and rebar.
                ["hiddenByDefault"] = new JsonArray((v.Str("kind") == View3d ? LineStyles.Categories.Where(HiddenByDefault3d) : [])
                    .Select(c => (JsonNode)c).ToArray()),
                ["subcategories"] = new JsonObject(VisibilityGraphics.SubcategoriesOf.Select(kv =>
                    KeyValuePair.Create(kv.Key, (JsonNode)new JsonArray(kv.Value.Select(x => (JsonNode)x).ToArray())))),
                ["subcategoryFields"] = new JsonArray(VisibilityGraphics.SubFields.Select(x => (JsonNode)x).ToArray()),
                ["filterFields"] = new JsonArray(VisibilityGraphics.FilterFields.Select(x => (JsonNode)x).ToArray()),
                ["annotations"] = new JsonArray(VisibilityGraphics.AnnotationCategories.Select(c => (JsonNode)c).ToArray()),
                ["filters"] = new JsonArray(ViewFilters.All(q.Model).Select(f =>
                    (JsonNode)new JsonObject { ["id"] = f.Id, ["name"] = f.Name }).ToArray()),
                ["imports"] = Imports(q.Model, v),
                ["pointClouds"] = new JsonArray(PointCloudLinks.All(q.Model).Select(l => PointCloudLinks.VisibilityInfo(l)).ToArray()),
                ["links"] = new JsonArray(Links.All(q.Model).Where(l => !PointCloudLinks.Is(l)).Select(l => (JsonNode)new JsonObject
                {
                    ["id"] = l.Id, ["name"] = l.Name, ["kind"] = l.Str("kind"), ["visible"] = Links.Visible(l),
                    // halftone — the link drawn ghosted.
                    ["halftone"] = Links.IsHalftone(l),
                    ["classes"] = new JsonArray(Links.ElementsOf(q.Model, l.Id)
                        .Where(e => Spatial.StoreyOf(q.Model, e.Id) is not null).Select(e => e.Class)
                        .Distinct().Order().Select(c => (JsonNode)c).ToArray())
                }).ToArray())
            };
        });
        // The spatialized elements a view's graphics hide, by id — what the spatial browser dims under the
        // Graphics filters.
        r.Query("view.hidden3d", (q, a) =>
        {
            // A missing id, or the id "3d", means the project's 3D view. Any other id must be a
            // view of kind 3d.
            var v = (string?)a["id"] is { } vid && vid != View3d
                ? q.Model.Get(vid) is { Class: "ZensarenView" } x && x.Str("kind") == View3d
                    ? x
                    : throw new CommandException("Not a 3D view.")
                : As3dView(q.Model);
            var vg = VisibilityGraphics.Of(q.Model, v);
            return new JsonArray(q.Model.Entities
                .Where(e => Spatial.StoreyOf(q.Model, e.Id) is not null && vg.Hides(e))
                .Select(e => (JsonNode)e.Id).ToArray());
        });
        // The 3D view's drawn looks — each element's colour, transparency and parts.
        r.Query("view.looks3d", (q, a) =>
        {
            var v = (string?)a["id"] is { } vid && vid != View3d
                ? q.Model.Get(vid) is { Class: "ZensarenView" } x && x.Str("kind") == View3d
                    ? x
                    : throw new CommandException("Not a 3D view.")
                : As3dView(q.Model);
            return Looks3d(q, v);
        });
    }

    /// <summary>The imports a view's graphics list: each DXF import shown in the view (every one in the
    /// 3D view) with its layers, and the images placed in the view.</summary>
    static JsonArray Imports(IModelView m, Entity view)
    {
        var rows = new JsonArray();
        var layersByImport = (Spatial.Project(m)?.Attrs["dxfImports"] as JsonObject) ?? [];
        var layersOf = new Dictionary<string, SortedSet<string>>();
        foreach (var e in m.OfClass("IfcAnnotation"))
            if (e.Str("dxfImport") is { } storeyId)
                (layersOf.TryGetValue(storeyId, out var s) ? s : layersOf[storeyId] = []).Add(e.Str("layer") ?? "0");
        foreach (var (id, node) in layersByImport)
        {
            var displayView = (string?)node?["viewId"];
            // The 3D view lists every DXF import. Any other view lists only the imports whose
            // viewId is its own.
            if (view.Str("kind") != View3d && displayView != view.Id) continue;
            rows.Add(new JsonObject
            {
                ["id"] = id,
                ["kind"] = "dxf",
                ["name"] = (string?)node?["file"] ?? "DXF",
                ["viewId"] = displayView,
                ["layers"] = new JsonArray(
                    (layersOf.GetValueOrDefault(id) ?? []).Select(l => (JsonNode)l).ToArray())
            });
        }
        foreach (var image in m.OfClass("ZensarenViewImage")
            .Where(e => e.Str("viewId") == view.Id))
        {
            rows.Add(new JsonObject
            {
                ["id"] = image.Id,
                ["kind"] = "image",
                ["name"] = image.Name,
                ["layers"] = new JsonArray()
            });
        }
        return rows;
    }

    /// <summary>Each element's look in a 3D view: colour, transparency, and a parts map — the colour or
    /// halftone of each part, and which parts are hidden.</summary>
    public static JsonObject Looks3d(IQueryContext q, Entity view)
    {
        var m = q.Model;
        var vg = VisibilityGraphics.Of(m, view);
        int detail = ViewDetail.Of(m, view, vg);
        // Below a level of 300, doors, windows and walls hide the parts PlanDetail says that
        // detail does not show.
        bool sparse = detail < 300;
        var o = new JsonObject();
        foreach (var e in m.Entities)
        {
            if (e.Class == "IfcGrid")
            {
                if (vg.Hides(e) || vg.HidesAnnotation("grids"))
                    o[e.Id] = new JsonObject { ["hidden"] = true };
                continue;
            }
            if (Spatial.StoreyOf(m, e.Id) is null) continue;
            // Steel connections are hidden below a level of 350, whatever the recipe says.
            if (vg.Hides(e) || (detail < 350 && ReferenceLayers.CategoryOf(e) == "steelConnections"))
            { o[e.Id] = new JsonObject { ["hidden"] = true }; continue; }
            JsonObject? look = null;
            if (vg.OpacityOf(e) is { } v) look = new JsonObject { ["opacity"] = Math.Round(v, 3) };
            // #9ca3af is left out, so an element without a recipe colour sends no colour.
            if (vg.ColorOf(e) is { } c && c != "#9ca3af")
                (look ??= [])["color"] = c;
            // A body's parts when it has them: each part's colour or halftone from the recipe, and the
            // parts a sparse view's doors, windows and walls leave out hidden.
            bool autoMine = sparse && e.Class is "IfcDoor" or "IfcWindow" or "IfcWall";
            if (vg.HiddenSubs(e) is not null || autoMine || vg.HasSubGraphics)
            {
                var body = q.Geometry(e.Id);
                if (body is not null)
                {
                    var parts = new JsonObject();
                    foreach (var part in body.Parts)
                    {
                        var key = part.Key;
                        // Parts without a key are skipped, and only the first part with a given
                        // key counts.
                        if (key is null || parts.ContainsKey(key)) continue;
                        if (vg.HidesPart(e, key, true) || (autoMine && !PlanDetail.Shows(e.Class, key, detail)))
                            parts[key] = new JsonObject { ["hidden"] = true };
                        else if (vg.SubGraphics(e, key) is (var f, _))
                        {
                            var po = new JsonObject();
                            if ((string?)f["fillColor"] is { } fc && fc.Length == 7) po["color"] = fc;
                            // A halftone part is drawn at opacity 0.35.
                            if (f["halftone"] is JsonValue jv && jv.TryGetValue(out bool h) && h) po["opacity"] = 0.35;
                            if (po.Count > 0) parts[key] = po;
                        }
                    }
                    if (parts.Count > 0) (look ??= [])["parts"] = parts;
                }
            }
            if (look is not null) o[e.Id] = look;
        }
        return o;
    }

    /// <summary>A recipe's categories or classes map as the set of keys whose row is hidden; empty when
    /// it is not a map.</summary>
    internal static HashSet<string> HiddenKeys(JsonNode? n) => n is JsonObject o
        ? o.Where(c => c.Value?["hidden"] is JsonValue v && v.TryGetValue(out bool h) && h).Select(c => c.Key).ToHashSet()
        : [];

    /// <summary>Write — or drop — an object's key.</summary>
    internal static void PutOrRemove(JsonObject o, string key, JsonObject? val)
    {
        if (val is not null) o[key] = val.DeepClone(); else o.Remove(key);
    }

    /// <summary>Write — or drop — a row in a bucket (a category or class map), dropping the bucket once
    /// it is empty.</summary>
    internal static void PutRowKey(JsonObject o, string bucket, string key, JsonObject? val)
    {
        // A bucket that ends up empty is removed, so a recipe never keeps {} maps.
        var b = o[bucket] as JsonObject ?? new JsonObject();
        PutOrRemove(b, key, val);
        if (b.Count > 0) o[bucket] = b; else o.Remove(bucket);
    }
}
