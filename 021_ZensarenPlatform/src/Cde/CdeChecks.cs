/*
 * Runs a fixed set of document checks over sheets, views and model elements, plus any rules added
 * by services and hooks, and collects what they find. Run builds one CdeCheckContext from the
 * chosen sheets, the pending revision and the project's naming scheme, and every rule reads from
 * it. Each rule turns that context into findings with severity "block" or "warn", a message, and
 * the ids of an element, sheet or view. Required takes the properties to ask for from the project
 * settings, falling back to DefaultRequired. ToJson packages the findings with their counts and
 * the list of rules.
 */
using System.Text.Json.Nodes;
using Zensaren.Drawing.Views;
using Zensaren.Model;
using Zensaren.Platform.Documents;

namespace Zensaren.Platform.Cde;

/// <summary>Builtin CDE checks, which the client's services and hooks add to, and the public entry that runs
/// the lot.</summary>
public static class CdeChecks
{
    /// <summary>
    /// Classes the storey rule examines; that rule skips doors and windows even though they are
    /// listed here.
    /// </summary>
    static string[] Building = { "IfcWall", "IfcSlab", "IfcRoof", "IfcColumn", "IfcBeam", "IfcDoor", "IfcWindow",
        "IfcStair", "IfcRamp", "IfcCurtainWall", "IfcFooting", "IfcMember", "IfcCovering", "IfcRailing" };
    /// <summary>
    /// Classes the type rule expects to carry an IfcRelDefinesByType relation.
    /// </summary>
    static string[] Typed = { "IfcWall", "IfcSlab", "IfcRoof", "IfcDoor", "IfcWindow", "IfcCurtainWall", "IfcStair", "IfcRamp" };
    /// <summary>
    /// Classes the material rule asks for a material, directly or through their type.
    /// </summary>
    static string[] WithMaterial = { "IfcWall", "IfcSlab", "IfcRoof", "IfcColumn", "IfcBeam", "IfcFooting", "IfcMember" };
    /// <summary>
    /// Uses the element's name when it has one; otherwise the class with "Ifc" removed, so an
    /// unnamed IfcWall reads "Wall".
    /// </summary>
    static string Label(Entity e) => e.Name is { Length: > 0 } n ? n : e.Class.Replace("Ifc", "");

    /// <summary>
    /// Joins number and name and trims, so number "A101" with name "Ground floor" gives "A101
    /// Ground floor", and a missing number leaves just "Ground floor".
    /// </summary>
    static string SheetLabel(Entity s) => $"{(string)s.Str("number")} {s.Name}".Trim();

    /// <summary>
    /// Used in full when settings give no requiredProps list; also supplies the classes for a
    /// listed name that matches one of these entries.
    /// </summary>
    public static readonly (string Name, string[] Classes)[] DefaultRequired =
    {
        ("IsExternal", new[] { "IfcWall", "IfcSlab", "IfcRoof", "IfcDoor", "IfcWindow" }),
        ("LoadBearing", new[] { "IfcWall", "IfcSlab", "IfcColumn", "IfcBeam" }),
        ("FireRating", new[] { "IfcDoor" }),
    };

    /// <summary>
    /// Yields each required property name with the classes it is asked of.
    /// </summary>
    public static IEnumerable<(string Name, string[] Classes)> Required(IModelView m)
    {
        // Only a missing or non-array setting falls back to the defaults; an empty array yields no
        // requirements at all.
        if (Cde.Settings(m)["requiredProps"] is JsonArray list)
        {
            // Entries that are not strings are dropped.
            foreach (var n in list.Select(x => x is JsonValue v && v.TryGetValue<string>(out var str) ? str : null).OfType<string>())
            {
                // For a name not among the defaults, FirstOrDefault returns the default tuple,
                // whose Classes is null, so the fallback gathers every class of every standard
                // property set defining the name; if none defines it, the array is empty and
                // nothing is asked.
                var d = DefaultRequired.FirstOrDefault(d => d.Name == n).Classes
                    ?? StandardPsets.All.Where(s => s.Properties.ContainsKey(n)).SelectMany(s => s.Classes).Distinct().ToArray();
                yield return (n, d);
            }
        }
        else foreach (var r in DefaultRequired) yield return r;
    }

    public static readonly IReadOnlyList<ICdeRule> Builtin =
    [
        new Rule("titleBlock", "Title block", true, c => {
            var f = new List<CdeFinding>();
            foreach (var s in c.Sheets)
            {
                // A missing sheet number and a missing or default "Sheet" title are blocking; the
                // other fields only warn.
                if ((string)s.Str("number") is not { Length: > 0 }) f.Add(TitleBlocking(s, "The sheet has no number."));
                if (s.Name is not { Length: > 0 } || s.Name == "Sheet") f.Add(TitleBlocking(s, $"Sheet {s.Str("number")} has no title."));
                // Drawn by is the only signature field whose absence blocks.
                if (ProjectInfo.TitleField(c.Model, s, "drawnBy") is null)
                    f.Add(TitleBlocking(s, $"Sheet {SheetLabel(s)}: „Drawn by” is empty."));
                if (ProjectInfo.TitleField(c.Model, s, "checkedBy") is null)
                    f.Add(TitleWarning(s, $"Sheet {SheetLabel(s)}: „Checked by” is empty."));
                // The date is read from the sheet's own field rather than through
                // ProjectInfo.TitleField, as the revision is below.
                if (CdeCheckContext.Field(s, "date") is null)
                    f.Add(TitleWarning(s, $"Sheet {SheetLabel(s)}: the date is empty (today's is printed)."));
                if (ProjectInfo.TitleField(c.Model, s, "phase") is null)
                    f.Add(TitleWarning(s, $"Sheet {SheetLabel(s)}: the phase is empty."));
                // Without a revision the issue would stamp, the revision on the sheet is the only one there is.
                if (c.Revision is null && CdeCheckContext.Field(s, "revision") is null)
                    f.Add(TitleWarning(s, $"Sheet {SheetLabel(s)}: the revision is empty (an issue sets it)."));
                // A sheet with no view on it cannot be read at any scale.
                if (!Sheets.Place(c.Query, s).Any(p => !p.Content))
                    f.Add(TitleWarning(s, $"Sheet {SheetLabel(s)} has no view on it, so no scale."));
                // A field the drawing stores that no known field and no client's block carries is shown as nothing.
                if (TitleBlocks.Unknown(c.Query, s) is { Count: > 0 } u)
                    f.Add(TitleWarning(s, $"Sheet {SheetLabel(s)}: the title block has fields Zensaren does not know: {string.Join(", ", u)}."));
            }
            return f;
        }),
        new Rule("viewScale", "View scale", true, c => c.Sheets.SelectMany(s => Sheets.Viewports(s)
            .Select(vp => Views.Find(c.Model, vp.ViewId))            // a viewport whose view is gone is there but not placed
            .Where(v => v is not null && !(v.NumOrNull("scale") > 0))
            .Select(v => new CdeFinding("viewScale", "block", $"View „{v!.Name}” on sheet {SheetLabel(s)} has no scale.", null, s.Id, v.Id)))),
        new Rule("viewOutside", "View on the paper", true, c => c.Sheets.SelectMany(s => Sheets.Place(c.Query, s)
            .Select(p => (p, problems: Sheets.Problems(c.Model, s, p)))
            .Where(x => x.problems.Count > 0)
            .Select(x => new CdeFinding("viewOutside", "block",
                $"„{x.p.View.Name}” on sheet {SheetLabel(s)} {(x.problems.Contains("outside") ? "runs past the frame" : "")}{(x.problems.Count == 2 ? " and " : "")}{(x.problems.Contains("titleBlock") ? "lies over the title block" : "")}.",
                null, s.Id, x.p.View.Id)))),
        new Rule("legend", "Legend", false, c => {
            var f = new List<CdeFinding>();
            // Only placements that are not content, that is views, are checked for a legend.
            foreach (var s in c.Sheets)
            foreach (var pl in Sheets.Place(c.Query, s).Where(p => !p.Content))
            {
                // A LEGEND annotation whose viewId points at this view exempts it.
                if (c.Model.OfClass("IfcAnnotation").Any(a => a.PredefinedType == "LEGEND" && a.Str("viewId") == pl.View.Id)) continue;
                // A colour scheme alone warrants the warning; otherwise hatch and fill pens are
                // keyed by fill, or by stroke and dash pattern, and four or more distinct keys
                // warn, e.g. three fills and one dashed hatch.
                if (pl.View.Str("colorScheme") is { Length: > 0 })
                    f.Add(new CdeFinding("legend", "warn", $"„{pl.View.Name}” on sheet {SheetLabel(s)} colours its rooms by a scheme and has no legend.", null, s.Id, pl.View.Id));
                else if (pl.Drawing.Pens.Where(p => p.Layer is "FILL" or "HATCH")
                         .Select(p => p.Fill ?? p.Stroke + "/" + string.Join(",", p.Dash ?? Array.Empty<double>()))
                         .Distinct().Count() >= 4)
                    f.Add(new CdeFinding("legend", "warn", $"„{pl.View.Name}” on sheet {SheetLabel(s)} draws several hatches and fills and has no legend.", null, s.Id, pl.View.Id));
            }
            return f;
        }),
        new Rule("viewUnplaced", "Views on no sheet", false, c => {
            // Viewports on every sheet in the model count as placed, not only the sheets this run
            // checks.
            var placed = c.Model.OfClass("ZensarenSheet").SelectMany(Sheets.Viewports).Select(v => v.ViewId).ToHashSet();
            // Only plan, section and elevation views are expected on a sheet.
            return c.Model.OfClass("ZensarenView")
                .Where(v => v.Str("kind") is "plan" or "section" or "elevation" && !placed.Contains(v.Id))
                .Select(v => new CdeFinding("viewUnplaced", "warn", $"View „{v.Name}” is on no sheet.", null, null, v.Id));
        }),
        new Rule("northArrow", "North arrow", false, c => c.Model.OfClass("ZensarenView")
            .Where(v => SitePlans.Of(v) is not null && !SitePlans.NorthArrow(c.Model, v))
            .Select(v => new CdeFinding("northArrow", "warn", $"Site plan „{v.Name}” has no north arrow.", null, null, v.Id))),
        new Rule("revisionUnchanged", "Revision after a change", true, c => {
            var f = new List<CdeFinding>();
            foreach (var s in c.Sheets)
            {
                // Skips sheets never issued, and those whose last issued file stored no drawing
                // hash to compare.
                if (CdeIssues.LastOf(c.Model, s.Id) is not (var last, var file) || file.DrawingHash is null) continue;
                // A revision about to be stamped by the pending issue takes the place of the one
                // on the sheet.
                var revision = c.Revision ?? CdeCheckContext.Field(s, "revision");
                // Blocks when the revision matches the last issue but the drawing hash differs,
                // e.g. sent out as "B", changed since, and still "B".
                if (revision == last.Revision && c.DrawingHash(s) != file.DrawingHash)
                    f.Add(new CdeFinding("revisionUnchanged", "block", $"Sheet {SheetLabel(s)} changed since it went out as {last.Revision} ({last.Name}) but is still {revision}.", null, s.Id));
            }
            return f;
        }),
        new Rule("naming", "File name", true, c => c.Sheets.SelectMany(s => {
            // The file name the project's naming scheme gives this sheet, validated below.
            var name = c.Naming.For(c.Model, s);
            var problems = c.Naming.Validate(name);
            // The digit problem is put first so it leads that sheet's naming findings.
            if (CdeNaming.NumberOf(s.Str("number")) is null) problems.Insert(0, $"the sheet number „{s.Str("number")}” ends in no digits");
            // Each naming problem becomes its own blocking finding on the sheet.
            return problems.Select(p => new CdeFinding("naming", "block", $"Sheet {SheetLabel(s)} → {name}: {p}.", null, s.Id));
        })),
        new Rule("storey", "Elements on a storey", false, c => c.Model.Entities
            .Where(e => Building.Contains(e.Class) && e.Class is not ("IfcDoor" or "IfcWindow") && Spatial.StoreyOf(c.Model, e.Id) is null)
            .Select(e => new CdeFinding("storey", "warn", Label(e) + " is on no storey.", e.Id))),
        new Rule("type", "Elements with a type", false, c => c.Model.Entities
            .Where(e => Typed.Contains(e.Class) && c.Model.RelatingOf(e.Id, "IfcRelDefinesByType") is null)
            .Select(e => new CdeFinding("type", "warn", Label(e) + " has no type.", e.Id))),
        new Rule("material", "Elements with a material", false, c => c.Model.Entities
            .Where(e => WithMaterial.Contains(e.Class) && !HasMaterial(c.Model, e))
            .Select(e => new CdeFinding("material", "warn", Label(e) + " has no material.", e.Id))),
        new Rule("openingTag", "Door and window tags", false, c => {
            // A tag annotation is told apart from wording the drafter typed by its `element` link, which every tag
            // gets on placing; both carry PredefinedType TAG, and wording has none of the link.
            var tagged = c.Model.OfClass("IfcAnnotation")
                .Where(a => a.PredefinedType is "TAG" && a.Str("element") is not null)
                .Select(a => a.Str("element"))!.ToHashSet();
            // Doors and windows whose id no linked tag points at.
            return c.Model.Entities
                .Where(e => e.Class is "IfcDoor" or "IfcWindow" && !tagged.Contains(e.Id))
                .Select(e => new CdeFinding("openingTag", "warn", Label(e) + " has no tag.", e.Id));
        }),
        new Rule("catalogueThickness", "Catalogue thicknesses", false, c => c.Model.OfClass("IfcMaterialLayerSet").SelectMany(set => {
            // The owner is the first existing element tied to the layer set by
            // IfcRelAssociatesMaterial; without one, the message and finding fall back to the set
            // itself.
            var owner = c.Model.RelationsOf(set.Id).FirstOrDefault(r => r.Class == "IfcRelAssociatesMaterial" && r.Relating == set.Id)
                ?.Related.Select(c.Model.Get).FirstOrDefault(e => e is not null);
            // Thicknesses are multiplied by 1000 into millimetres, so 0.175 is checked as 175 mm;
            // layers of near-zero thickness are skipped.
            return Zensaren.Model.Layers.Read(set).Select(l => (l, m: c.Model.Get(l.Material)))
                   .Where(x => x.l.Thickness > 1e-9 && !MaterialMeasure.InCatalogue(MaterialMeasure.Of(x.m), x.l.Thickness * 1000))
                   .Select(x => new CdeFinding("catalogueThickness", "warn", $"Layer of {x.m.Name} in {owner?.Name ?? set.Name} is {MaterialFields.Mm(x.l.Thickness * 1000)} mm, not a catalogue thickness.", owner?.Id ?? set.Id));
        })),
        new Rule("roomNumber", "Room numbers", false, c => c.Model.OfClass("IfcSpace")
            .Where(r => r.Str("number") is not { Length: > 0 })
            .Select(r => new CdeFinding("roomNumber", "warn", $"Room „{r.Name}” has no number.", r.Id))),
        new Rule("psetCommon", "Required properties", false, c => {
            var f = new List<CdeFinding>();
            // Each required name is checked only on elements of the classes Required paired with
            // it.
            foreach (var (name, classes) in Required(c.Model))
            foreach (var e in c.Model.Entities.Where(e => classes.Contains(e.Class)))
            {
                // The first standard property set that applies to the element's class and defines
                // the name; with none, the element is not asked.
                var set = StandardPsets.All.FirstOrDefault(s => StandardPsets.AppliesTo(s, e.Class) && s.Properties.ContainsKey(name));
                if (set is null) continue;
                // An element whose structural usage is already said is not asked for LoadBearing.
                if (name == "LoadBearing" && StructuralUsage.Said(c.Model, e) is not null) continue;
                // The finding names that set, e.g. "Wall: Pset_WallCommon.IsExternal is empty."
                // when the set found has that name.
                if (!HasParam(c.Model, e, set.Name, name))
                    f.Add(new CdeFinding("psetCommon", "warn", $"{Label(e)}: {set.Name}.{name} is empty.", e.Id));
            }
            // A structural element whose property and its own Structural tick disagree.
            foreach (var e in c.Model.Entities.Where(q => StructuralUsage.Applies(q.Class)))
                if (StructuralUsage.SaidOf(c.Model, e) is (var tick, _, true))
                    f.Add(new CdeFinding("psetCommon", "warn", $"{Label(e)}: its Structural tick ({(tick ? "on" : "off")}) and its LoadBearing property disagree; the tick wins.", e.Id));
            return f;
        }),
    ];

    static bool HasMaterial(IModelView m, Entity e)
    {
        // A non-empty material text or a material object on the element counts directly.
        if (e.Str("material") is { Length: > 0 } || e.Attrs["material"] is JsonObject) return true;
        // So does a material association on the element itself.
        if (m.RelatingOf(e.Id, "IfcRelAssociatesMaterial") is not null) return true;
        // A construction type counts as the element's material only when it says what its material is.
        if (m.RelatingOf(e.Id, "IfcRelDefinesByType") is not Entity t) return false;
        // Any of the type's material association, a non-empty layer list or a material text
        // counts.
        return m.RelatingOf(t.Id, "IfcRelAssociatesMaterial") is not null
            || t.Attrs["layers"] is JsonArray { Count: > 0 } || t.Str("material") is { Length: > 0 };
    }

    /// <summary>
    /// Looks for a value first on the element, then on its type.
    /// </summary>
    static bool HasParam(IModelView m, Entity e, string pset, string name)
    {
        // An empty text reads as an answer no more than a missing value does.
        static bool In(Entity x, string pset, string name) => x.Attrs["params"] is JsonArray a &&
            a.OfType<JsonObject>().Any(p => (string)p["pset"]! == pset && string.Equals((string)p["name"]!, name, StringComparison.OrdinalIgnoreCase)
                && p["value"] is JsonValue v && (!v.TryGetValue<string>(out var s) || s.Length > 0));
        // The set name must match exactly and the property name ignoring case; a non-string value
        // such as false counts as present, only an empty string does not.
        if (In(e, pset, name)) return true;
        // The element's type is asked too; for a door's or window's IsExternal the type's spec counts as an answer.
        var exterior = name == "IsExternal" && e.Class is "IfcDoor" or "IfcWindow"
            && m.RelatingOf(e.Id, "IfcRelDefinesByType") is Entity d && d.Attrs["spec"] is JsonObject spec && spec["isExternal"] is JsonValue;
        // The door or window spec test runs before the type's own parameters are looked at.
        return exterior || m.RelatingOf(e.Id, "IfcRelDefinesByType") is { } t && In(t, pset, name);
    }

    /// <summary>The builtin checks, then those the services and the hooks add.</summary>
    public static IEnumerable<ICdeRule> Rules(IQueryContext q) =>
        Builtin.Concat(q.Services.All<ICdeRule>()).Concat(CdeHooks.Rules);

    /// <summary>Runs every check and returns the findings, blocking ones first.</summary>
    /// <param name="revision">The revision the issue to run now would stamp, until it happens; null is no revision control.</param>
    public static List<CdeFinding> Run(IQueryContext q, IReadOnlyList<Entity>? sheets = null, string? revision = null)
    {
        // The naming scheme is read once per run and shared by every rule through the context.
        var naming = Cde.Naming(q.Model);
        // Without a given list, every ZensarenSheet in the model is checked.
        var ctx = new CdeCheckContext(q, sheets ?? q.Model.OfClass("ZensarenSheet").ToList(), revision, naming);
        // OrderBy is stable, so within blocking and within warnings the findings keep rule order.
        return Rules(q).SelectMany(r => r.Run(ctx)).OrderBy(f => f.Blocking ? 0 : 1).ToList();
    }

    // the title-block findings, reported on the sheet
    internal static CdeFinding TitleBlocking(Entity s, string message) => new("titleBlock", "block", message, null, s.Id);
    internal static CdeFinding TitleWarning(Entity s, string message) => new("titleBlock", "warn", message, null, s.Id);

    /// <summary>
    /// Both counts come from the findings passed in, while the rule list is rebuilt from Rules, so
    /// it also shows rules that found nothing.
    /// </summary>
    public static JsonObject ToJson(IQueryContext q, List<CdeFinding> findings) =>
        new()
        {
            ["blocking"] = findings.Count(f => f.Blocking),
            ["warnings"] = findings.Count(f => !f.Blocking),
            ["findings"] = new JsonArray(findings.Select(f => f.ToJson()).ToArray()),
            ["rules"] = new JsonArray(Rules(q).Select(r => new JsonObject { ["id"] = r.Id, ["label"] = r.Label, ["blocking"] = r.Blocking }).ToArray()),
        };
}
