using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Studio;

/// <summary>
/// Parametric parts: reusable geometry definitions whose placements cook on demand into the
/// existing display graph. The definition owns its drafting model and parameter schema; every
/// placement stores only a catalog reference plus named values. Consumers read the cooked
/// display entities and ordinary roles, and never inherit the part bookkeeping.
/// </summary>
public static class Families
{
    public const string Class = "ZensarenSolidType";
    public const string InstanceClass = "IfcBuildingElementProxy";
    public const string FileFormat = "zensaren-family";
    public static readonly string[] Planes = Parts.Planes;
    public static readonly string[] ParamKinds = Parts.ParamKinds;

    public static void Register(IModuleRegistry r)
    {
        // Only definitions that Parts.DefOf recognises are listed, sorted by name ignoring case.
        r.Query("families", (q, _) => new JsonObject
        {
            ["families"] = new JsonArray(q.Model.OfClass(Class)
                .Where(e => Parts.DefOf(e) is not null)
                .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                .Select(e => (JsonNode)new JsonObject
                {
                    ["id"] = e.Id,
                    ["name"] = e.Name,
                    ["def"] = e.Attrs["def"]?.DeepClone(),
                    ["uses"] = Parts.Uses(q.Model, e),
                }).ToArray()),
        });
        r.Query("familyPreview", (q, a) => Parts.Preview(a, q.Model, true));
        r.Command("createFamily", "New family", (ctx, a) => Parts.Create(ctx, a, "Family"));
        // Update, delete, place and export all resolve the id through Parts.Require with true
        // before acting.
        r.Command("updateFamily", "Change family", (ctx, a) => Parts.Update(ctx, a, Parts.Require(ctx.Model, (string)a["id"]!, true)));
        r.Command("deleteFamily", "Delete family", (ctx, a) => Parts.Delete(ctx, Parts.Require(ctx.Model, (string)a["id"]!, true)));
        r.Command("placeFamily", "Family object", (ctx, a) => Parts.Place(ctx, a, Parts.Require(ctx.Model, (string)a["familyId"]!, true)));
        r.Command("setFamilyValues", "Family values", Parts.SetValues);
        r.Command("familyFromSketch", "Family from sketch", (ctx, a) => Parts.FromSketch(ctx, a, "Family"));
        // The export is written with format version 1 and the .lapinfamily extension, tagged with
        // the model's library source.
        r.Query("exportFamily", (q, a) => Parts.FileText(Parts.Require(q.Model, (string)a["id"]!, true), FileFormat, 1, ".lapinfamily", LibraryFile.SourceOf(q.Model)));
        r.Command("importFamily", "Import family", Parts.Import);
    }
}
