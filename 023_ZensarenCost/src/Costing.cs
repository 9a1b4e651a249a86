using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Cost;

/// <summary>
/// The estimate's chapters, in their order, and the distribution systems that route to Installations.
/// </summary>
public static partial class Costing
{
    /// <summary>
    /// The estimate's chapters, in their order. A class that matches none of them falls to Other.
    /// </summary>
    public static readonly string[] Chapters =
        ["Demolition", "Earthworks", "Foundations", "Structure", "Walls", "Roof", "Doors and windows",
         "Finishes and insulation", "Installations", "Site works", "Other"];

    // Class name fragments that mark an element as an installation.
    private static readonly string[] Mep = ["Pipe", "Duct", "Cable", "Flow", "Sanitary", "Light", "Valve", "Pump",
        "Boiler", "SpaceHeater", "Distribution", "Electric", "Fire", "Tank", "Fan", "AirTerminal", "Outlet", "Switch"];

    /// <summary>The class of an estimate entity.</summary>
    public const string Class = "IfcCostSchedule";

    public static string ChapterOf(string cls) => cls switch
    {
        "IfcEarthworksCut" or "IfcEarthworksFill" or "ZensarenPlatform" or "ZensarenTerrain" => "Earthworks",
        "IfcFooting" or "IfcPile" or "ZensarenRetainingWall" => "Foundations",
        "ZensarenSteelMember" or "IfcReinforcingBar" or "IfcRampFlight" or "ZensarenRebar" or "IfcBeam" or "IfcSlab"
            or "IfcRamp" or "IfcColumn" or "IfcMember" or "IfcPlate" or "IfcStair" or "IfcStairFlight"
            or "ZensarenSteelNode" => "Structure",
        "IfcWall" or "IfcCurtainWall" or "ZensarenWallSweep" => "Walls",
        "IfcRoof" => "Roof",
        "IfcDoor" or "IfcWindow" => "Doors and windows",
        "ZensarenSkirting" or "ZensarenCeiling" or "ZensarenRailing" or "IfcRailing" or "IfcCovering"
            or "ZensarenRoomFinish" or "ZensarenFinishZone" => "Finishes and insulation",
        "ZensarenFormwork" or "ZensarenScaffold" => "Site works",
        _ when IfcSchema.IsDistribution(cls) || Mep.Any(x => cls.Contains(x, StringComparison.Ordinal)) => "Installations",
        _ => "Other",
    };

    /// <summary>
    /// The material of an element: its own `material` attribute or relationship, else its type's.
    /// </summary>
    public static string? OwnMaterial(IModelView m, string id)
    {
        var e = m.Get(id);
        if (e == null) return null;
        // The attribute is used only when it points at an actual material entity; otherwise the
        // relationship is tried.
        if (e.Str("material") is { } direct && m.Get(direct)?.Class == "IfcMaterial") return direct;
        if (m.RelatingOf(id, "IfcRelAssociatesMaterial") is { Class: "IfcMaterial" } own) return own.Id;
        // The type is consulted only when the element itself carries no material.
        var t = TypeOf(m, e);
        if (t != null)
        {
            if (t.Str("material") is { } mat && m.Get(mat)?.Class == "IfcMaterial") return mat;
            if (m.RelatingOf(t.Id, "IfcRelAssociatesMaterial") is { Class: "IfcMaterial" } typeMat) return typeMat.Id;
        }
        return null;
    }

    public static Entity? TypeOf(IModelView m, Entity e) => Types.Of(m, e);

    /// <summary>
    /// Which phase is which kind, from the project's phase list; a phase without a kind counts
    /// as construction. A model that declared none defaults to an existing and a new-construction phase.
    /// </summary>
    public static Dictionary<string, string> PhaseKinds(IModelView m)
    {
        Dictionary<string, string> kinds = [];
        var json = Zensaren.Platform.Spatial.Project(m)?.Attrs["phases"] as JsonObject;
        if (json is not null)
        {
            if (json["phases"] is JsonArray phases)
                foreach (var p in phases.OfType<JsonObject>())
                {
                    var id = (string?)p["id"];
                    // Entries without an id are skipped; a repeated id keeps the kind of its last
                    // entry.
                    if (id is { Length: > 0 }) kinds[id] = (string?)p["kind"] ?? "construction";
                }
        }
        // The defaults apply also when a phase list exists but yields no usable id.
        if (kinds.Count == 0) { kinds["existing"] = "existing"; kinds["new-construction"] = "construction"; }
        return kinds;
    }

    /// <summary>
    /// Whether the element was created in an existing phase, and whether it is demolished in a phase
    /// other than the one that created it.
    /// </summary>
    public static (bool Built, bool Removed) WorkOn(Entity e, IReadOnlyDictionary<string, string> kinds)
    {
        var c = e.Str("phaseCreated");
        var d = e.Str("phaseDemolished");
        // An element created and demolished in the same phase never stands, so it is not counted
        // as removed.
        var churn = c is not null && c == d;
        // A creation phase missing from the kinds counts as not existing, so the element is
        // treated as new work.
        return (c is not null && kinds.GetValueOrDefault(c) == "existing",
            d is not null && !churn);
    }

    public static Entity? EstimateOf(IModelView m, string? id = null)
    {
        // An id that is missing or names another class falls back to the model's first estimate,
        // which may be null.
        if (id != null && m.Get(id) is { Class: Class } e) return e;
        return m.OfClass(Class).FirstOrDefault();
    }

    /// <summary>The reference lists in scope, in the order the estimate looks them up in.</summary>
    public static List<PriceLists.List> ListsFor(IModelView m, EstimateSettings s)
    {
        var all = PriceLists.All(m);
        if (s.PriceLists.Count == 0) return all;
        // Ids with no matching list are dropped; the order of the settings, not of the model,
        // decides lookup order.
        var chosen = s.PriceLists.Select(id => all.FirstOrDefault(l => l.Id == id)).OfType<PriceLists.List>().ToList();
        // If no chosen id matches a list, every list is used rather than none.
        return chosen.Count > 0 ? chosen : all;
    }

    /// <summary>The first list that carries the code, with its row.</summary>
    public static (PriceRow Row, PriceLists.List List)? Find(IReadOnlyList<PriceLists.List> lists, string code)
    {
        // Lists are searched in order, so an earlier list shadows a later one that carries the
        // same code.
        foreach (var l in lists)
            if (l.Articles.TryGetValue(code, out var row)) return (row, l);
        return null;
    }

    /// <summary>The elements that have quantity sets, with their sets.</summary>
    public static IEnumerable<(Entity E, IReadOnlyList<QuantitySet> Sets)> Measured(IQueryContext q)
    {
        foreach (var e in q.Model.Entities)
        {
            // Spaces, openings, annotation and grids are not measured as work.
            if (e.Class is "IfcSpace" or "IfcOpeningElement" or "IfcAnnotation" or "IfcGrid") continue;
            var d = q.Describe(e.Class);
            // Classes with no description are still measured; only ones described as something
            // other than an element are skipped.
            if (d is not null && d.Kind != "element") continue;
            var sets = q.Quantities(e.Id);
            if (sets.Count > 0) yield return (e, sets);
        }
    }

    private static bool IsCoreLayer(IModelView m, string id, string? part) =>
        Parts.LayerIndex(part) is { } i && LayerSets.BandsOf(m, id)?.FirstOrDefault(b => b.Index == i) is { Core: true };

    /// <summary>The first rule that claims the measured material, else the first general one.</summary>
    public static ArticleRule? RuleFor(IModelView m, IReadOnlyList<ArticleRule> rules, string? material)
    {
        // With no material no rule applies, not even a general one.
        if (material == null) return null;
        // A rule naming the material wins over any general rule, wherever it stands in the list.
        return rules.FirstOrDefault(r => r.Material == material)
               ?? rules.FirstOrDefault(r => r.Material == null && r.Matches(m, material));
    }

    public static List<(EstimateChapter Chapter, double Net, double Vat, double Gross)> Shares(EstimateResult r)
    {
        var shares = new List<(EstimateChapter, double, double, double)>();
        double net = 0, vat = 0;
        for (var i = 0; i < r.Chapters.Count; i++)
        {
            var c = r.Chapters[i];
            double cn, cv;
            // The last chapter takes what remains of the estimate totals, so rounding in earlier
            // chapters never makes the shares sum away from the net and tax totals; with one
            // chapter it takes the totals whole.
            if (i == r.Chapters.Count - 1)
            {
                cn = Money.Round(r.Totals.Net - net);
                cv = Money.Round(r.Totals.Vat - vat);
            }
            else
            {
                var t = Totals.Of(c.Sums, r.Settings);
                cn = t.Net;
                cv = t.Vat;
            }
            net += cn;
            vat += cv;
            // Gross is rounded from the share's own net and tax, so it always equals their sum to
            // the cent.
            shares.Add((c, cn, cv, Money.Round(cn + cv)));
        }
        return shares;
    }
}
