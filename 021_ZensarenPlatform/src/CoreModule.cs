using System.Text.Json.Nodes;
using Zensaren.Platform.Coordination;

namespace Zensaren.Platform;

/// <summary>The platform's own module, "core": the catalog puts it before every other, so the
/// classes, commands and queries of the platform's features stand before any module's. Every
/// product carries it; it has no folder under <c>modules/</c>.</summary>
public sealed class CoreModule : IZensarenModule
{
    public string Id => "core";
    public string Name => "Core";

    /// <summary>The classes the core registers, and those the platform keeps without a descriptor
    /// of their own: the spatial structure, materials and their layer sets, and shared bodies.</summary>
    private static readonly HashSet<string> Classes =
    [
        "IfcProject", "IfcSite", "IfcBuilding", "IfcBuildingStorey",
        "IfcMaterial", "IfcMaterialLayerSet", "IfcMaterialLayerSetUsage", StoredBodies.SharedClass,
        Arrays.Class, Callouts.Class, Cde.CdeIssues.Class, Cde.IdsFiles.Class, Cde.PdfRemarks.CdeRemarks.Class,
        Cde.References.References.Class, Cde.Remarks.Remarks.Class, Classifications.Class, Components.Class,
        ViewBoundaries.Class, ClashReports.Class, CutOrder.Class, Documents.Documents.Class, Groups.Class,
        Images.Class, Insets.Class, Lighting.Lights.ProfileClass, Links.Class, ProfileLibraries.ProjectProfiles.Class,
        Profiles.Class, RulePacks.Class, Sheets.Class, Symbols.Class, TitleBlocks.Class, Views.Class,
    ];

    /// <summary>True when the platform owns the class: no other module may register it.</summary>
    public static bool Owns(string ifcClass) => Classes.Contains(ifcClass);

    public void Register(IModuleRegistry r)
    {
        // Each feature registers its own parts, and the features it is made of.
        Analysis.JgExchange.Register(r);
        Arrays.Register(r);
        Assemblies.Register(r);
        Attachments.Register(r);
        BrowserSets.Register(r);
        Cde.Cde.Register(r);
        Cde.Remarks.Remarks.Register(r);
        Classifications.Register(r);
        ColourPalette.Register(r);
        Components.Register(r);
        OpeningVoids.Register(r);
        VoidDrawings.Register(r);
        CutOrder.Register(r);
        Dependencies.Register(r);
        DimLines.Register(r);
        DisplayQuality.Register(r);
        Documents.Documents.Register(r);
        DraftingResources.Register(r);
        DrawingKeys.Register(r);
        ElementFaces.Register(r);
        ExternalBodies.Register(r);
        FieldCatalog.Register(r);
        GraphicsSets.Register(r);
        Groups.Register(r);
        HatchOrigins.Register(r);
        OutlineSplits.Register(r);
        Images.Register(r);
        LevelDatum.Register(r);
        LibraryImports.Register(r);
        Lighting.Lights.Register(r);
        Links.Register(r);
        Location.Register(r);
        MarkRules.Register(r);
        Marks.Register(r);
        MaterialGraphicsSets.Register(r);
        MaterialKeys.Register(r);
        MaterialStandards.Register(r);
        MaterialTable.Register(r);
        Notations.Register(r);
        PaperViews.Register(r);
        ParamFormulas.Register(r);
        PathEdits.Register(r);
        PointCloudLinks.Register(r);
        ProfileLibraries.ProfileLibraryCommands.Register(r);
        Profiles.Register(r);
        PublishSets.Register(r);
        RulePacks.Register(r);
        Sheets.Register(r);
        StandardsLibrary.Register(r);
        StoreyMove.Register(r);
        StructuralUsage.Register(r);
        Sun.Register(r);
        SymbolSlots.Register(r);
        Symbols.Register(r);
        TableImport.Register(r);
        Thermal.Register(r);
        TitleBlocks.Register(r);
        TypeOrder.Register(r);
        TypePacks.Register(r);
        TypePreviews.Register(r);
        ViewFilters.Register(r);
        ViewLinework.Register(r);
        ViewShadows.Register(r);
        ViewStyles.Register(r);
        Views.Register(r);
        r.Command("element.delete", "Delete", Delete);
        // The element's own edits, the batch, and the property table they fill (ElementEdits).
        r.Command("element.update", "Edit element", ElementEdits.Update);
        r.Command("element.rename", "Rename", ElementEdits.Rename);
        r.Command("element.setParam", "Set parameter", ElementEdits.SetParam);
        r.Command("element.setMark", "Set mark", ElementEdits.SetMark);
        r.Command("element.removePset", "Remove property set", ElementEdits.RemovePset);
        r.Command("element.removeParam", "Remove parameter", ElementEdits.RemoveParam);
        r.Command("edit.batch", "Edit", ElementEdits.Batch);
        r.Service<TableTarget>(PropertyTable.Target);
        // Move, copy, rotate, mirror, align, pin, and the storeys: the shared cores as commands.
        // element.transform re-joins what moved or was made, and says what moved and what was made.
        r.Command("element.transform", "Transform", (ctx, a) =>
        {
            var t = ElementTransform.Run(ctx, a);
            ElementTransform.JoinWhatMeets(ctx, t);
            return new JsonObject
            {
                ["moved"] = new JsonArray([.. t.Moved.Select(x => (JsonNode)x)]), ["made"] = t.Made,
                ["copies"] = new JsonObject(t.Copies.Select(c => KeyValuePair.Create(c.Key, (JsonNode?)c.Value))),
                ["kept"] = new JsonArray([.. t.Kept.Select(x => (JsonNode)x)]),
            };
        });
        r.Command("element.align", "Align", ElementAlign.Run);
        // element.pin { ids, pinned }: a missing flag pins.
        r.Command("element.pin", "Pin", (ctx, a) => new JsonObject
            { ["changed"] = Pins.Set(ctx, Args.Ids(a), a["pinned"] is not JsonValue v || !v.TryGetValue(out bool p) || p) });
        r.Command("storey.create", "New storey", (ctx, a) => new JsonObject
        {
            ["id"] = Spatial.AddStorey(ctx, Spatial.EnsureBuilding(ctx), null,
                (string?)a["name"] ?? $"Storey {Spatial.Storeys(ctx.Model).Count() + 1}",
                Args.Number(a, "elevation"), a["height"] is null ? 3.0 : Args.Number(a, "height")).Id,
        });
        // storey.update { id, name?, elevation?, height? }: what is given replaces the storey's own.
        r.Command("storey.update", "Change storey", (ctx, a) =>
        {
            var s = Spatial.Require(ctx.Model, (string?)a["id"], "IfcBuildingStorey");
            var attrs = s.CloneAttrs();
            foreach (var k in new[] { "elevation", "height" })
                if (a[k] is not null) attrs[k] = Args.Number(a, k);
            ctx.Replace(s.With((string?)a["name"], attrs));
            return new JsonObject { ["id"] = s.Id };
        });

        // The platform's own placers and capabilities.
        var fills = new ReferenceFills();
        r.Service<IHostedPlacement>(fills);
        r.Service<IDeletion>(fills);
        var references = new ReferencePlacement();
        r.Service<IElementPlacement>(references);
        r.Service<IElementRise>(references);
        r.Service<IElementPlacement>(new ViewMarkerPlacement());
        r.Service<IIfcElementSets>(new ThermalIfcSets());

        // The project upgrades, run in this order on every project opened.
        r.Service<IProjectUpgrade>(new DraftLayers.ListUpgrade());
        r.Service<IProjectUpgrade>(new MaterialHatchUpgrade());
        r.Service<IProjectUpgrade>(new ViewStyles.StructureUpgrade());
        r.Service<IProjectUpgrade>(new ViewStyles.FloorHatchUpgrade());
        r.Service<IProjectUpgrade>(new ViewDetail.LevelUpgrade());
        r.Service<IProjectUpgrade>(new StoreyPlans.DefaultPlanUpgrade());
        r.Service<IProjectUpgrade>(new SitePlans.KeysUpgrade());
        r.Service<IProjectUpgrade>(new ViewFilterUpgrade());
    }

    /// <summary>element.delete { ids }: the services that drive elements answer first; the deletion
    /// laws check the rest as one batch, the followers settle what depended on it while it is still
    /// there, and each element goes through the first law that deletes it, else plainly.</summary>
    private static JsonNode Delete(ICommandContext ctx, JsonObject a)
    {
        var ids = Args.Ids(a).Where(id => ctx.Model.Get(id) is not null).ToList();
        if (ids.Count == 0) throw new CommandException("Select what to delete first.");
        var rest = Driven.Rest(ids, Driven.Before(ctx, new DrivenEdit("element.delete", ids, a)));
        var deleting = rest.ToHashSet();
        var laws = ctx.Services.All<IDeletion>();
        foreach (var id in rest)
            foreach (var law in laws) law.Check(ctx.Model, ctx.Model.Get(id)!, deleting);
        foreach (var followers in ctx.Services.All<IDeletionFollowers>()) followers.Deleting(ctx, deleting);
        foreach (var id in rest)
            if (ctx.Model.Get(id) is not null && !laws.Any(law => law.Delete(ctx, id))) ctx.Remove(id);
        return new JsonObject { ["deleted"] = new JsonArray([.. ids.Select(x => (JsonNode)x)]) };
    }
}
