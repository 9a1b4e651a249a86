using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Platform;
using Zensaren.Platform.Analysis;
using Zensaren.Platform.Coordination;
using Zensaren.Platform.Documents;
using Zensaren.Architecture.Stairs;
using Zensaren.Architecture.Roofs;
using Zensaren.Architecture.Balconies;
using Zensaren.Architecture.Gates;
using Zensaren.Architecture.Schedules;
namespace Zensaren.Architecture;

public sealed partial class ArchitectureModule : IZensarenModule, IViewAnnotations
{
    /// <summary>
    /// Registers everything this module contributes to the host: services, element classes,
    /// geometry, quantities, cutters, catalogues, commands and queries. Later registrations assume
    /// the earlier ones in the same call, so keep related groups together when reordering.
    /// </summary>
    public void Register(IModuleRegistry r)
    {
        // The module itself serves as one IViewAnnotations provider, and the next line adds a
        // second one. Both stay registered under the same interface, so neither replaces the
        // other.
        r.Service<IViewAnnotations>(this);
        r.Service<IViewAnnotations>(new RoofUnfoldMarks());
        r.Service<IElementViewRoles>(new RoofViewRoles());
        r.Service<ITypePreview>(new WallTypePreview());
        r.Service<INodeProps>(new WallReference.Props());
        r.Service<ILayerExtentCuts>(new LayerExtents.Cuts());
        r.Service<IIfcSweptBodies>(new LeaningWallBodies());
        LineworkConverters.Register(r);
        JoineryOutlineBoard.Register(r);
        r.Service<IInstanceMembers>(new RoomInstanceMembers());

        // The tag command works on the model from the command context. It returns the tag result,
        // the follow-up from AfterTagOpenings, and true.
        r.Command("tagOpenings", "Tag doors and windows",
            (_, _, ctx, _) =>
                Task.FromResult((BuildingTools.TagOpenings(ctx.Model), BuildingTools.AfterTagOpenings, true)));

        // Several wall fields are shown only under the condition built by FieldDescriptor.When on
        // the named key. The min and max arguments bound numeric input, for example cut angles
        // within -80 to 80 and lean within -60 to 60.
        r.Class(new ClassDescriptor("IfcWall", "Wall", new[]
        {
            new FieldDescriptor("height", "Height", "length", 0.01,
                When: FieldDescriptor.When("top", "")),
            new FieldDescriptor("baseOffset", "Base offset", "length"),
            new FieldDescriptor("finishedFloor", "Finished floor above base", "length", 0, 1),
            new FieldDescriptor("topOffset", "Top offset", "length",
                When: FieldDescriptor.When("topOffset", "\u0001never")),
            new FieldDescriptor("arc", "Arc rise", "length"),
            new FieldDescriptor("cutPriority", "Cut priority", "number", 0, 100),
            new FieldDescriptor("roofTop", "Top under a roof", "choice",
                Choices: RoofTop.Modes),
            new FieldDescriptor("hatchAlign", "Hatch alignment", "choice",
                Choices: HatchAlign.ElementChoices),
            new FieldDescriptor("startAngle", "Start cut angle", "angle", -80, 80,
                When: FieldDescriptor.When("startAngle", "!")),
            new FieldDescriptor("endAngle", "End cut angle", "angle", -80, 80,
                When: FieldDescriptor.When("endAngle", "!")),
            new FieldDescriptor("lean", "Lean", "angle", -60, 60,
                When: FieldDescriptor.When("lean", "\u0001never")),
            new FieldDescriptor("leanFrom", "Lean from", "choice", Choices: WallLean.Froms,
                When: FieldDescriptor.When("leanFrom", "\u0001never")),
            new FieldDescriptor("openingCut", "Openings in a leaning wall", "choice", Choices: WallLean.Cuts,
                When: FieldDescriptor.When("openingCut", "\u0001never")),
            new FieldDescriptor("thicknessTop", "Thickness at top", "length", 0.01, 10,
                When: FieldDescriptor.When("thicknessTop", "\u0001never")),
            new FieldDescriptor("plumbFace", "Face that stays plumb", "choice", Choices: WallTaper.Faces,
                When: FieldDescriptor.When("plumbFace", "\u0001never")),
            new FieldDescriptor("taperLayer", "Layer that tapers", "number", 0, 99,
                When: FieldDescriptor.When("taperLayer", "\u0001never")),
        }, Color: "#b5654a", Category: "element"));

        // Wall types repeat finishedFloor with the same 0 to 1 range as walls, so the two
        // definitions should be kept in step.
        r.Class(new ClassDescriptor("IfcWallType", "Wall type", new[]
        {
            new FieldDescriptor("mark", "Mark", "text"),
            new FieldDescriptor("finishedFloor", "Finished floor above base", "length", 0, 1),
        }, Color: "#b5654a", Category: "type"));

        r.Class(new ClassDescriptor("IfcOpeningElement", "Opening", new[]
        {
            new FieldDescriptor("width", "Width", "length", 0.01),
            new FieldDescriptor("height", "Height", "length", 0.01),
        }, Color: "#c9ced6", Category: "element"));
        r.Class(new ClassDescriptor("IfcDoor", "Door", Array.Empty<FieldDescriptor>(), Color: "#c8a27a", Category: "element"));
        r.Class(new ClassDescriptor("IfcWindow", "Window", Array.Empty<FieldDescriptor>(), Color: "#9cc8e8", Category: "element"));
        r.Class(new ClassDescriptor("IfcDoorType", "Door type", Array.Empty<FieldDescriptor>(), Color: "#c8a27a", Category: "type"));
        r.Class(new ClassDescriptor("IfcWindowType", "Window type", Array.Empty<FieldDescriptor>(), Color: "#9cc8e8", Category: "type"));

        r.Service<IVoidShapes>(new VoidShapes());
        r.Service<IIfcElementSets>(new JoineryDataSets());
        r.Service<IIfcElementSets>(new FloorSpringSets());
        Thermal.AddLayers("IfcRoof", (view, e) => Exchange.IfcRoofThermal(view, e));

        r.Service<IOpeningVoids>(new ArchitectureVoids());
        r.Service<IWallOpenings>(new ArchitectureWallOpenings());
        r.Service<IOpeningMaker>(new OpeningMaker());
        r.Service<IJoineryIfc>(new JoineryIfc());
        r.Service<IIfcRecognizer>(new ForeignElements());
        r.Service<ITypeAssigner>(new TypeAssigner());
        r.Service<IAnalyticalElements>(new ArchitectureAnalytical());
        r.Service<INodeProps>(new RoofOpeningFrames());
        r.Service<IStoreyLevels>(new Levels());
        r.Service<IStoreyCopy>(new StoreyCopies());
        r.Service<IElementFaces>(new ArchitectureFaces());
        r.Service<IElementPlacement>(new RoofPlacement());
        r.Service<IElementPlacement>(new WallPlacement());
        r.Service<IHostedPlacement>(new HostedOpenings());
        r.Service<IHostedPlacement>(new DownpipeHosting());
        r.Service<IDeletion>(new RoofDeletion());
        // WallTopDeletion is created twice: once here as an IDeletion, and again further down as
        // an IElementUpdate. The two instances share no state.
        r.Service<IDeletion>(new WallTopDeletion());
        // One RoomFinishLinks instance is registered as both a transform follower and a deletion
        // follower. Any state it keeps is shared between the two roles, so keep it a single
        // instance.
        var rooms = new RoomFinishLinks();
        r.Service<ITransformFollowers>(rooms);
        r.Service<IDeletionFollowers>(rooms);
        r.Service<IDeletionFollowers>(new AttachedLinks());
        r.Service<IAttachable>(new WallAttach());
        // This is a second, separate WallTopDeletion instance, registered for element updates. It
        // is unrelated to the IDeletion instance above.
        r.Service<IElementUpdate>(new WallTopDeletion());

        r.Geometry("IfcDoor", (view, e) => Task.FromResult(Joinery.Mesh(view, e, MeshDetail.Full)));
        r.Geometry("IfcWindow", (view, e) => Task.FromResult(Joinery.Mesh(view, e, MeshDetail.Full)));
        r.Geometry("IfcOpeningElement", (view, e) => Task.FromResult(Joinery.Mesh(view, e, MeshDetail.Full)));
        r.Service<IPlanAtCut>(new JoineryPlanAtCut());
        r.Quantities("IfcDoor", (view, e) => Task.FromResult(Joinery.Quantities(view, e)));
        r.Quantities("IfcWindow", (view, e) => Task.FromResult(Joinery.Quantities(view, e)));

        // The joinery catalogue is built once at registration. Later changes to the Joinery or
        // GarageDoors lists are not reflected unless the module registers again.
        r.Catalog("joinery", new JsonObject
        {
            ["windowOperations"] = new JsonArray(Joinery.WindowOperations
                .Select(o => (JsonNode)JsonValue.Create(o)!).ToArray()),
            ["doorOperations"] = new JsonArray(Joinery.DoorOperations
                .Select(o => (JsonNode)JsonValue.Create(o)!).ToArray()),
            ["profileSystems"] = new JsonObject(Joinery.ProfileSystems.Select(p => KeyValuePair.Create(p.Key, (JsonNode)new JsonObject
            {
                // Profile dimensions are cast to double so the JSON holds numbers whatever numeric
                // type the profile uses.
                ["frame"] = (double)p.Value.Frame,
                ["sash"] = (double)p.Value.Sash,
                ["width"] = (double)p.Value.WidthWindow,
                ["alu"] = (double)p.Value.Alu,
                ["characteristic"] = p.Value.Characteristic,
            }))),
            ["infills"] = new JsonArray(Joinery.Infills
                .Select(i => (JsonNode)JsonValue.Create(i)!).ToArray()),
            ["defaultDoor"] = (JsonNode?)JoinerySpecs.Door.ToJson(),
            ["defaultWindow"] = (JsonNode?)JoinerySpecs.Window.ToJson(),
            ["doorPresets"] = new JsonObject
            {
                ["double"] = (JsonNode?)JoinerySpecs.DoubleDoor.ToJson(),
                ["floor-spring"] = (JsonNode?)JoinerySpecs.FloorSpringDoor.ToJson(),
                ["garage-sectional"] = (JsonNode?)JoinerySpecs.SectionalGarageDoor.ToJson(),
                ["garage-roller"] = (JsonNode?)JoinerySpecs.RollerGarageDoor.ToJson(),
                ["garage-up-and-over"] = (JsonNode?)JoinerySpecs.UpAndOverGarageDoor.ToJson(),
                ["garage-side-sliding"] = (JsonNode?)JoinerySpecs.SideSlidingGarageDoor.ToJson(),
                ["garage-side-hinged"] = (JsonNode?)JoinerySpecs.SideHingedGarageDoors.ToJson(),
                ["balcony-door-window"] = (JsonNode?)JoinerySpecs.BalconyDoorWindow.ToJson(),
                ["door-sidelights"] = (JsonNode?)JoinerySpecs.DoorWithSidelights.ToJson(),
                ["lift-slide"] = (JsonNode?)JoinerySpecs.LiftSlidePortal.ToJson(),
                ["french-window"] = (JsonNode?)JoinerySpecs.FrenchWindow.ToJson(),
            },
            ["garage"] = new JsonObject
            {
                ["operations"] = new JsonArray(GarageDoors.Operations.Select(o => (JsonNode)JsonValue.Create(o)!).ToArray()),
                ["finishes"] = new JsonArray(GarageDoors.Finishes.Select(o => (JsonNode)JsonValue.Create(o)!).ToArray()),
                ["tracks"] = new JsonArray(GarageDoors.Tracks.Select(o => (JsonNode)JsonValue.Create(o)!).ToArray()),
                ["sizes"] = new JsonArray(GarageDoors.Sizes.Select(s => (JsonNode)new JsonObject
                {
                    ["label"] = s.Label,
                    ["width"] = s.Width,
                    ["height"] = s.Height,
                }).ToArray()),
                ["indicative"] = true,
            },
            ["floorSprings"] = new JsonArray(Frameless.Springs.Select(s => (JsonNode)new JsonObject
            {
                ["id"] = s.Id,
                ["name"] = s.Name,
                ["category"] = s.Category,
                ["action"] = s.Action,
                ["indicativeForces"] = s.IndicativeForces,
                ["outward"] = s.Outward,
                ["inward"] = s.Inward,
                ["minWidth"] = s.MinWidth,
                ["maxWidth"] = s.MaxWidth,
                ["minHeight"] = s.MinHeight,
                ["maxHeight"] = s.MaxHeight,
                ["minLeaf"] = s.MinLeaf,
                ["maxLeaf"] = s.MaxLeaf,
                ["leafRatio"] = s.LeafRatio,
                ["standard"] = s.Standard,
            }).ToArray()),
            ["meetingKinds"] = new JsonArray(JoineryMeeting.Kinds
                .Select(k => (JsonNode)JsonValue.Create(k)!).ToArray()),
            ["defaultMeeting"] = new JsonObject
            {
                ["kind"] = "rebated", ["active"] = "right",
                ["width"] = 0.014, ["thickness"] = 0.012,
                ["bolts"] = true, ["astragalWidth"] = 0.045,
            },
            ["shapes"] = new JsonArray(JoineryShapes.Kinds
                .Select(k => (JsonNode)JsonValue.Create(k)!).ToArray()),
            ["headBars"] = new JsonArray(JoineryShapes.HeadBars
                .Select(k => (JsonNode)JsonValue.Create(k)!).ToArray()),
            ["muntins"] = new JsonArray(JoineryShapes.MuntinPatterns
                .Select(k => (JsonNode)JsonValue.Create(k)!).ToArray()),
        });
        r.Query("joineryPreview", JoineryPreview.Build);
        r.Query("joineryPreview3d", JoineryPreview.Build3d);
        r.Catalog("bayStyles", BayWindows.Catalog());
        // All three bay-style commands report BayWindows.Changed as the affected set, whichever
        // style was saved, renamed or deleted.
        r.Command("saveBayStyle", "Save bay window style",
            (_, p, _, _) => Task.FromResult((BayWindows.Save(p), BayWindows.Changed, true)));
        r.Command("renameBayStyle", "Rename bay window style",
            (_, p, _, _) => Task.FromResult((BayWindows.Rename(p), BayWindows.Changed, true)));
        r.Command("deleteBayStyle", "Delete bay window style",
            (_, p, _, _) => Task.FromResult((BayWindows.Delete(p), BayWindows.Changed, true)));
        r.Command("joinerySymbols", "Opening symbols",
            (_, p, ctx, _) => Task.FromResult(JoinerySymbols.Put(p, ctx)));

        r.Class(new ClassDescriptor("IfcSlab", "Floor", new[]
        {
            new FieldDescriptor("offset", "Top offset", "length"),
            new FieldDescriptor("cutPriority", "Cut priority", "number", 0, 100),
        }, Color: "#a8a8a8", Category: "element"));

        // Cutters carry a priority: walls 50, roofs 55, floors 60. Changing one of these numbers
        // changes which of these element kinds cuts which.
        r.Cutter("IfcWall", 50, (e, _) => Task.FromResult(Walls.Envelope(e)));
        // Floors return the envelope they are given unchanged, so a floor cutter adds no shape of
        // its own.
        r.Cutter("IfcSlab", 60, (_, env) => Task.FromResult(env));

        r.Class(new ClassDescriptor("IfcSlabType", "Floor type", Array.Empty<FieldDescriptor>(),
            Color: "#a8a8a8", Category: "type"));
        r.Geometry("IfcSlab", (view, e) => Task.FromResult(Slabs.Mesh(view, e)));
        r.Quantities("IfcSlab", Slabs.Quantities);
        LintelProducts.Register(r);
        CurtainWalls.Register(r);
        Sunshades.Register(r);
        WindowSills.Register(r);

        Zensaren.Architecture.Stairs.StairsModule.Register(r);

        AccessibilityRuleSection.Register(r);
        UnderStairs.Register(r);
        Ceilings.Register(r);
        Skirtings.Register(r);
        WallSweeps.Register(r);

        r.Service<IPathPieces>(new WallPieces());
        r.Service<ISplitFollower>(new HostedParts());
        OutlineEdits.Register(r);
        RoomFinishes.Register(r);
        FinishZones.Register(r);
        RoomOpenings.Register(r);
        TypeExchange.Register(r);
        // Creating a floor type returns only the result, with no affected-element list. Updating a
        // type reports every type recorded in BeamBlockSchedule.ChangedTypes.
        r.Command("createSlabType", "New floor type", (_, p, _, _) => Task.FromResult<object?>(SlabTypes.Create(p)));
        r.Command("updateSlabType", "Change floor type", (_, p, _, _) => Task.FromResult((SlabTypes.Change(p), BeamBlockSchedule.ChangedTypes.ToArray(), true)));
        // Many commands cast p["uid"] directly. A missing or non-numeric uid throws before the
        // action runs, so callers must always send it.
        r.Command("setBeamBlock", "Beam and block floor", (_, p, _, _) => Task.FromResult((BeamBlock.Make(p), (int[])[(int)p!["uid"]!], true)));
        r.Command("setFloorSpan", "Span direction", (_, p, _, _) => Task.FromResult((Slabs.SetSpan(p), (int?)(int)p!["uid"]!, true)));
        // Importing beam and block types reports an empty affected list, because no element
        // changes.
        r.Command("importBeamBlockTypes", "Import beam and block types", (_, p, _, _) => Task.FromResult((BeamBlock.ImportTypes(p), new int[0], true)));
        r.Query("beamBlockPreview", BeamBlock.Preview);
        r.Query("beamBlockPresets", (_, _) => Task.FromResult<object?>(BeamBlock.Presets()));
        r.Command("addSlab", "Floor", (_, p, _, _) => Task.FromResult<object?>(Slabs.Add(p)));
        // Corner and edge commands report the slab id taken from the "slab" key, not from "uid".
        r.Command("roundCorner", "Fillet corner", (_, p, _, _) => Task.FromResult((Corners.Round(p), (int)p!["slab"]!, true)));
        r.Command("chamferCorner", "Chamfer corner", (_, p, _, _) => Task.FromResult((Corners.Chamfer(p), (int)p!["slab"]!, true)));
        r.Command("setEdgeArc", "Edge arc", (_, p, _, _) => Task.FromResult((Corners.ArcEdge(p), (int)p!["slab"]!, true)));
        r.Query("outlineInside", Corners.Measure);
        r.Query("buildingOutline", Corners.Building);
        r.Command("addFloorFromBuilding", "Floor", (_, p, _, _) => Task.FromResult<object?>(Slabs.AddFromBuilding(p)));
        r.Command("addOutlineHole", "Hole in outline", (_, p, _, _) => Task.FromResult((Slabs.AddOutlineHole(p), ES.IntArr(p, "uids"), true)));
        r.Command("removeOutlineHole", "Remove hole", (_, p, _, _) => Task.FromResult((Slabs.RemoveOutlineHole(p), ES.IntArr(p, "uids"), true)));
        r.Command("updateSlab", "Change floor", (_, p, _, _) => Task.FromResult((Slabs.Update(p), (int[])[(int)p!["uid"]!], true)));
        // Setting or clearing layer extents reports whatever LayerExtents.CutChangedFor computes
        // from the same payload, so cuts on neighbouring elements can be refreshed as well.
        r.Command("setLayerExtent", "Layer extent", (_, p, _, _) => Task.FromResult((LayerExtents.Set(p), LayerExtents.CutChangedFor(p), true)));
        r.Query("layerEdges", LayerExtents.Edges);
        r.Command("clearLayerExtents", "Clear layer extents", (_, p, _, _) => Task.FromResult((LayerExtents.Clear(p), LayerExtents.CutChangedFor(p), true)));
        r.Command("addSlabOpening", "Floor opening", (_, p, _, _) => Task.FromResult<object?>(Slabs.AddOpening(p)));
        // A floor-opening update reports the host slab, resolved from the "slab" key by ES.Slab,
        // rather than the opening itself.
        r.Command("updateSlabOpening", "Change floor opening", (_, p, _, _) => Task.FromResult((Slabs.UpdateOpening(p), (int[])[ES.Slab(p, "slab")], true)));
        r.Command("setSlabType", "Change type", (_, p, _, _) => Task.FromResult((Slabs.SetType(p), (int?)(int)p!["uid"]!, true)));
        FloorSlopes.Register(r);

        new ScheduleEntity().Register(r);
        r.Service<IScheduleSource>(new RoomSchedule());
        r.Service<IScheduleSource>(new BeamBlockSchedule());

        r.Service<IIfcEnvelopes>(new SlabEnvelopes());

        r.Service<IElementBuildUps>(new RoomFinishBuildUps());
        r.Service<IElementUpdate>(new RoomUpdate());
        r.Service<IProjectUpgrade>(new RoomNameUpgrade());
        r.Service<IElementUpdate>(new RoofCoveringUpdate());
        r.Service<IProjectUpgrade>(new RoofCoveringUpgrade());
        r.Service<IProjectUpgrade>(new RoofDeckUpgrade());
        r.Service<IElementBuildUps>(new RoofBuildUps());

        r.Service<IScheduleSource>(new RoofTimberSchedule());
        RoofTimberSchedule.RegisterTemplate(r);

        r.Service<IDocumentFields>(new DocumentFields());
        RoomScopes.Register();

        TagRules.AddMeasure("IfcDoor", OpeningMarkers.Measure);
        TagRules.AddMeasure("IfcWindow", OpeningMarkers.Measure);
        OpeningMarkers.RegisterFields();

        RoomDividerElements.Register(r);

        // The room fill opacity ranges from 0 to 100 percent. The hatch scale ranges from 0.01 to
        // 100. The ceiling source is either the slab or a false ceiling.
        r.Class(new ClassDescriptor("IfcSpace", "Room", new[]
        {
            new FieldDescriptor("number", "Number", "text"),
            new FieldDescriptor("function", "Function", "text"),
            new FieldDescriptor("department", "Department", "text"),
            new FieldDescriptor("finishFloor", "Floor finish", "text"),
            new FieldDescriptor("height", "Height", "length", 0.1),
            new FieldDescriptor("baseOffset", "Base offset", "length"),
            new FieldDescriptor("fillColor", "Own colour", "color"),
            new FieldDescriptor("fillOpacity", "Own opacity %", "number", 0, 100),
            new FieldDescriptor("fillHatch", "Own hatch", "text"),
            new FieldDescriptor("hatchScale", "Hatch scale", "number", 0.01, 100),
            new FieldDescriptor("hatchColor", "Hatch colour", "color"),
            new FieldDescriptor("finishHatch", "Show floor finish hatch", "bool"),
            new FieldDescriptor("ceilingFrom", "Ceiling", "choice", Choices: new[] { "slab", "falseCeiling" }),
        }, Color: "#9ec5e8", Category: "element"));

        r.Geometry("IfcSpace", Rooms.Geometry);
        r.Quantities("IfcSpace", Rooms.Quantities);
        ColorSchemes.Register(r);
        r.Command("addRoom", "Room", (_, p, _, _) => Task.FromResult<object?>(Rooms.Add(p)));
        r.Command("updateRoom", "Change room", (_, p, _, _) => Task.FromResult((Rooms.Update(p), (int[])[(int)p!["uid"]!], true)));
        r.Command("updateRooms", "Update rooms", (_, p, _, _) => Task.FromResult<object?>(Rooms.UpdateBatch(p)));

        // The roof descriptor is kept in RoofClass before it is registered, so other code in the
        // class can reach the same instance.
        RoofClass = new ClassDescriptor("IfcRoof", "Roof", new[]
        {
            new FieldDescriptor("style", "Style", "choice", null, null, RoofCatalog.Styles.Select(s => s.Id).ToArray(), true),
            new FieldDescriptor("shape", "Shape", "choice", Choices: RoofCatalog.Shapes),
            new FieldDescriptor("pitch", "Pitch (eaves)", "angle", 1, 85, When: FieldDescriptor.When("shape", "!flat")),
            new FieldDescriptor("overhang", "Eave overhang", "length", 0, 5),
            new FieldDescriptor("gableOverhang", "Gable overhang", "length", 0, 5),
            new FieldDescriptor("upperPitch", "Mansard: upper pitch", "angle", 1, 60, When: Mansard),
            new FieldDescriptor("mansardInset", "Mansard: break inset", "length", 0.2, 5, When: Mansard),
            new FieldDescriptor("rise", "Barrel: rise at the crown", "length", 0.05, 30, When: FieldDescriptor.When("shape", "barrel")),
            new FieldDescriptor("ridgeDirection", "Ridge direction (gable, shed)", "choice", Choices: new[] { "auto", "x", "y" }),
            new FieldDescriptor("shedFlip", "Shed: flip the slope", "bool", When: FieldDescriptor.When("shape", "shed")),
            new FieldDescriptor("eaveOffset", "Wall plate over the storey's top", "length"),
            new FieldDescriptor("covering", "Covering", "choice", Choices: RoofCatalog.Coverings.Select(c => c.Id).ToArray()),
            new FieldDescriptor("coveringMaterial", "Covering material", "material"),
            new FieldDescriptor("coveringThickness", "Covering thickness", "length", 0.002, 0.5),
            new FieldDescriptor("structure", "Structure", "choice", Choices: Roof.Structures,
                When: FieldDescriptor.When("shape", "!flat", "!barrel")),
            new FieldDescriptor("deckMaterial", "Deck material", "material", When: Unframed),
            new FieldDescriptor("deckThickness", "Deck thickness", "length", 0.01, 1, When: Unframed),
            new FieldDescriptor("cutPriority", "Cut priority", "number", 0, 100),
            new FieldDescriptor("rafterSection", "Rafters and chords (cm, or mm)", "choice", Choices: Roof.RafterSections,
                When: Framed),
            new FieldDescriptor("rafterSpacing", "Rafter spacing", "length", 0.3, 2, When: Framed),
            new FieldDescriptor("webSection", "Truss webs", "choice", Choices: Roof.RafterSections,
                When: FramedAs("trusses")),
            new FieldDescriptor("timberGrade", "Timber grade", "choice", Choices: Roof.TimberGrades,
                When: Framed),
            new FieldDescriptor("collarHeight", "Collar ties: share of the rise", "number", 0.3, 0.9,
                When: FramedAs("collar")),
            new FieldDescriptor("collarSection", "Collar tie section", "choice", Choices: Roof.RafterSections,
                When: FramedAs("collar")),
            new FieldDescriptor("collarFlat", "Collar ties laid flat", "bool",
                When: FramedAs("collar")),
            new FieldDescriptor("rafterTail", "Rafter tails", "choice", Choices: RoofParts.TailTypes, When: Framed),
            new FieldDescriptor("rafterSeat", "Rafter seat on the wall plate", "choice",
                Choices: new[] { "birdsmouth", "none" }, When: Framed),
            new FieldDescriptor("purlins", "Purlins per slope", "number", 0, 3, When: Framed),
            new FieldDescriptor("purlinSection", "Purlin section", "choice", Choices: Roof.BeamSections,
                When: FramedAs("rafters")),
            new FieldDescriptor("purlinFlat", "Purlins laid flat", "bool",
                When: FramedAs("rafters")),
            new FieldDescriptor("ridgeSection", "Ridge beam section", "choice", Choices: Roof.BeamSections,
                When: FramedAs("rafters")),
            new FieldDescriptor("ridgeFlat", "Ridge beam laid flat", "bool",
                When: FramedAs("rafters")),
            new FieldDescriptor("plateSection", "Wall plate section", "choice", Choices: Roof.BeamSections,
                When: Framed),
            new FieldDescriptor("plateFlat", "Wall plate laid flat", "bool",
                When: Framed),
            new FieldDescriptor("gutterProfile", "Gutters", "choice", Choices: RoofCatalog.GutterProfiles),
            new FieldDescriptor("gutterMaterial", "Gutter material", "choice", Choices: RoofCatalog.GutterMaterials),
            new FieldDescriptor("snowGuards", "Snow guards", "choice", Choices: new[] { "True", "False" }),
            new FieldDescriptor("gutterWidth", "Gutter size", "length", 0.06, 0.4),
            new FieldDescriptor("gutterOffset", "Gutter out from the eave", "length", -0.1, 0.5),
            new FieldDescriptor("gutterDrop", "Gutter below the covering", "length", 0, 0.5),
            new FieldDescriptor("gutterFall", "Gutter fall (mm/m)", "number", 0, 20),
            new FieldDescriptor("gutterEnds", "Gutter end caps", "choice", Choices: new[] { "True", "False" }),
            new FieldDescriptor("downpipes", "Downpipes", "choice", Choices: new[] { "auto", "elements", "none" }),
            new FieldDescriptor("downpipeDiameter", "Downpipe size", "length", 0.04, 0.3),
        }, Color: "#b0563d", Category: "element");

        r.Class(RoofClass);

        // When RoofCuts.RestEnvelope gives a result, its second item is passed before its first to
        // Roof.Mesh. Keep that order if the tuple changes. Otherwise the roof is meshed at full
        // detail.
        r.Geometry("IfcRoof", (view, e) => Task.FromResult(RoofCuts.RestEnvelope(view, e) is { } span
            ? Roof.Mesh(view, e, span.Item2, span.Item1)
            : Roof.Mesh(view, e, MeshDetail.Full)));
        r.Class(new ClassDescriptor("IfcRoofType", "Roof type", Array.Empty<FieldDescriptor>(),
            Color: "#b5655a", Category: "type"));
        // The roof cutter sits at priority 55, between walls (50) and floors (60).
        r.Cutter("IfcRoof", 55, RoofCuts.Envelope);
        r.Quantities("IfcRoof", (view, e) => Task.FromResult(Roof.Quantities(view, e)));

        Zensaren.Architecture.Roofs.Drainage.Register(r);
        Zensaren.Architecture.Stairs.Railings.Register(r);
        Zensaren.Architecture.Balconies.BalconyModule.Register(r);
        Zensaren.Architecture.Gates.Gates.Register(r);
        // Roof styles and coverings are serialised through the source-generated
        // ArchitectureCatalogJson context, so the list types used here must stay declared in that
        // context.
        r.Catalog("roofStyles", System.Text.Json.JsonSerializer.SerializeToNode(RoofCatalog.Styles, ArchitectureCatalogJson.Default.IReadOnlyListStyle));
        r.Catalog("roofCoverings", System.Text.Json.JsonSerializer.SerializeToNode(RoofCatalog.Coverings, ArchitectureCatalogJson.Default.IReadOnlyListCovering));
        // addRoof reports the uid that the caller passed in, so the payload must already carry it.
        r.Command("addRoof", "Roof", (_, p, ctx, _) => Task.FromResult(
            (RoofModel.Add(p, ctx), (int?)(int)p!["uid"]!, true)));
        r.Command("addRoofOpening", "Roof opening", (_, p, _, _) => Task.FromResult(
            (RoofModel.AddOpening(p), p!["roof"]!.GetValue<int>(), true)));
        // An opening update reports both the roof named in the payload and the roof that
        // RoofModel.OpeningRoof finds for the opening. The null-forgiving operator assumes that
        // lookup always finds a roof.
        r.Command("updateRoofOpening", "Change roof opening", (_, p, _, _) => Task.FromResult(
            (RoofModel.UpdateOpening(p), new[] { p!["roof"]!.GetValue<int>(), RoofModel.OpeningRoof((int)p["uid"]!)! }, true)));
        // A removal reports the roof of the opening, looked up by uid inside the command's result
        // tuple.
        r.Command("removeRoofOpening", "Remove roof opening", (_, p, _, _) => Task.FromResult(
            (RoofModel.RemoveOpening(p), new[] { RoofModel.OpeningRoof((int)p!["uid"]!)! }, true)));
        // The affected list for a style change always ends with an extra -1 entry after the styled
        // roofs.
        r.Command("roofStyle", "Roof style", (model, p, ctx, _) => Task.FromResult(
            (RoofModel.SetStyle(model, p, ctx), RoofModel.StyledRoofs(model, p).Concat([-1]).ToArray(), true)));
        // Roof updates, unfolding and exploding all read the affected ids from the "uids" array. A
        // missing array or a null entry throws.
        r.Command("updateRoof", "Change roof", (_, p, _, _) => Task.FromResult(
            (RoofModel.Update(p), p!["uids"]!.AsArray().Select(u => (int)u!).ToArray(), true)));
        r.Command("unfoldRoofCovering", "Unfolded covering", (m, p, ctx, _) => Task.FromResult(
            (RoofRailings.Unfold.UnfoldCovering(m, p, ctx), p!["uids"]!.AsArray().Select(u => (int)u!).ToArray(), true)));
        r.Command("explodeRoof", "Explode roof", (_, p, _, _) => Task.FromResult(
            (RoofModel.Explode(p), p!["uids"]!.AsArray().Select(u => (int)u!).ToArray(), true)));
        // Saving a roof style is the only style command that receives the requesting user.
        r.Command("saveRoofStyle", "Save roof style", (_, p, _, reqUser) => Task.FromResult<object?>(RoofModel.SaveStyle(p, reqUser)));
        r.Command("renameRoofStyle", "Rename roof style", (_, p, _, _) => Task.FromResult<object?>(RoofModel.RenameStyle(p)));
        r.Command("deleteRoofStyle", "Delete roof style", (_, p, _, _) => Task.FromResult<object?>(RoofModel.DeleteStyle(p)));
        r.Command("createRoofType", "New roof type", (_, p, _, _) => Task.FromResult<object?>(Roof.CreateType(p)));
        r.Command("updateRoofType", "Change roof type", (_, p, _, _) => Task.FromResult((Roof.ChangeType(p), RoofModel.TypedRoofs(p).ToArray(), true)));
        r.Command("setRoofType", "Change type", (_, p, _, _) => Task.FromResult((Roof.SetType(p), RoofModel.TypedRoofs(p).ToArray(), true)));
        r.Query("roofPreview", RoofModel.Preview);

        r.Command("addDoor", "Door", (_, p, _, _) => Task.FromResult<object?>(Walls.AddOpening(p, "door")));
        r.Command("addWindow", "Window", (_, p, _, _) => Task.FromResult<object?>(Walls.AddOpening(p, "window")));
        // Only the kinds "door" and "window" pass through. Any other value, a null kind or no kind
        // at all creates a plain opening.
        r.Command("addWallOpening", "Opening", (_, p, _, _) => Task.FromResult<object?>(Walls.AddOpening(
        p, p!["kind"]?.GetValue<string?>() is "door" or "window" ? p["kind"]!.GetValue<string>() : "opening")));
        r.Command("updateWallOpening", "Change opening", (_, p, _, _) => Task.FromResult((Walls.UpdateOpening(p), new[] { (int)p!["uid"]! }, true)));
        BareOpenings.Register(r);
        r.Command("moveOpening", "Move opening", (_, p, _, _) => Task.FromResult((Walls.MoveOpening(p), new[] { (int)p!["uid"]! }, true)));
        // Defaults are stored under the fixed key "Building.JoineryDefaults", which the
        // openingDefaults query reads back. Both must use the same key.
        r.Command("setOpeningDefaults", "Door and window defaults", (_, p, _, _) => Task.FromResult(
            (Defaults.Set("Building.JoineryDefaults", p), (int[])[], true)));
        r.Query("openingDefaults", (_, _) => Task.FromResult<object?>(Defaults.Get("Building.JoineryDefaults")));
        r.Command("setCutThrough", "Cut the walls it passes through", (_, p, _, _) => Task.FromResult(
            (Joinery.SetCutThrough(p), new[] { (int)p!["uid"]! }, true)));
        r.Command("setReachStructure", "Opening down to the structure", (_, p, _, _) => Task.FromResult(
            (Joinery.SetReachStructure(p), new[] { (int)p!["uid"]! }, true)));
        r.Query("openingReferences", Walls.OpeningReferences);
        r.Query("wallLines", Walls.WallLines);
        r.Service<IDimLineProvider>(new WallDimLines());
        r.Command("flipJoinery", "Flip", (_, p, _, _) => Task.FromResult((Walls.FlipJoinery(p), new[] { (int)p!["uid"]! }, true)));
        r.Command("createJoineryType", "New door or window type", (_, p, _, _) => Task.FromResult<object?>(Walls.CreateJoineryType(p)));
        r.Command("createThaiJoinery", "Thai door and window types", (_, p, _, _) => Task.FromResult<object?>(Walls.CreateThaiJoinery(p)));
        // Type-level joinery changes report every element that uses the type, taken from
        // Walls.JoineryUses.
        r.Command("updateJoineryType", "Change door or window type", (_, p, _, _) => Task.FromResult((Walls.UpdateJoineryType(p), Walls.JoineryUses(p).ToArray(), true)));
        r.Command("joineryMaterials", "Set door and window materials", (_, p, _, _) => Task.FromResult((Walls.SetMaterials(p), Walls.JoineryUses(p).ToArray(), true)));
        r.Command("setJoineryType", "Change type", (_, p, _, _) => Task.FromResult((Walls.SetJoineryType(p), new[] { (int)p!["uid"]! }, true)));
        r.Command("setJoinerySize", "Door or window size", (_, p, _, _) => Task.FromResult((Walls.SetJoinerySize(p), new[] { (int)p!["uid"]! }, true)));
        r.Command("setJoineryPosition", "Place the frame in the wall", (_, p, _, _) => Task.FromResult((Walls.SetJoineryPosition(p), new[] { (int)p!["uid"]! }, true)));
        r.Command("setJoineryOpen", "Show door or window open or closed", (_, p, _, _) => Task.FromResult((Walls.SetJoineryOpen(p), new[] { (int)p!["uid"]! }, true)));
        r.Command("setJoineryData", "Door and window data", (_, p, _, _) => Task.FromResult((Walls.SetJoineryData(p), new[] { ES.Int(p, "uid") }, true)));

        r.Geometry("IfcWall", (view, e) => Task.FromResult(Walls.Detail.Mesh(view, e, MeshDetail.Full)));
        r.PathElement("IfcWall", Walls.Frame);
        r.Quantities("IfcWall", Walls.Quantities);
        // The default zones catalogue is built from the "Brick" zone set.
        r.Catalog("defaultZones", new JsonArray(WallZones.Defaults("Brick")
            .Select(z => (JsonNode)z).ToArray()));

        r.Command("createWallType", "New wall type", (_, p, _, _) => Task.FromResult<object?>(Walls.CreateType(p)));
        r.Command("updateWallType", "Change wall type", (_, p, _, _) => Task.FromResult((Walls.UpdateType(p), Walls.TypeUses(p).ToArray(), true)));
        r.Command("addWall", "Wall", (_, p, _, _) => Task.FromResult<object?>(Walls.Add(p)));
        r.Command("wallsAlong", "Walls along a shape", (_, p, _, _) => Task.FromResult<object?>(Walls.Along(p)));
        // Join reports a single id read through ES.Int from "uids", not the whole list.
        r.Command("joinWalls", "Join walls", (_, p, _, _) => Task.FromResult((Walls.Join(p), new[] { ES.Int(p, "uids") }, true)));
        r.Command("wallFromSolids", "Make a layered wall from solids", (_, p, _, _) => Task.FromResult((LayeredWall.FromSolids(p), new[] { ES.Int(p, "uid") }, true)));
        // The query shares the name wallFromSolids with the command above, but only measures and
        // changes nothing.
        r.Query("wallFromSolids", (view, p) => Task.FromResult<object?>(LayeredWall.Measure(view, p!["uid"]!.GetValue<int>())));
        // Showing the original solids reports the host from the "host" key.
        r.Command("showOriginalSolids", "Show the original solids", (_, p, _, _) => Task.FromResult((LayeredWall.ShowOriginalSolids(p), new[] { p!["host"]!.GetValue<int>() }, true)));
        // Fillet, chamfer and join-style changes report both walls, given as uid1 and uid2.
        r.Command("filletWalls", "Fillet walls", (_, p, _, _) => Task.FromResult((Walls.Fillet(p), new[] { ES.Int(p, "uid1"), ES.Int(p, "uid2") }, true)));
        r.Command("chamferWalls", "Chamfer walls", (_, p, _, _) => Task.FromResult((Walls.Chamfer(p), new[] { ES.Int(p, "uid1"), ES.Int(p, "uid2") }, true)));
        r.Command("trimWall", "Trim wall", (_, p, _, _) => Task.FromResult((StretchWall.Trim(p), new[] { ES.Int(p, "uid") }, true)));
        r.Command("extendWall", "Extend wall", (_, p, _, _) => Task.FromResult((StretchWall.Extend(p), new[] { ES.Int(p, "uid") }, true)));
        r.Command("restyleJoins", "Join style", (_, p, _, _) => Task.FromResult((Walls.Restyle(p),
            new[] { ES.Int(p, "uid1"), ES.Int(p, "uid2") }, true)));
        // Attaching and detaching report the wall from the "wall" key.
        r.Command("attachToRoof", "Attach to roof", (_, p, _, _) => Task.FromResult((WallAttach.AttachToRoof(p), new[] { ES.Int(p, "wall") }, true)));
        r.Command("detachFromRoof", "Detach from roof", (_, p, _, _) => Task.FromResult((WallAttach.Detach(p), new[] { ES.Int(p, "wall") }, true)));
        r.Command("updateWall", "Change wall", (_, p, _, _) => Task.FromResult((Walls.Update(p), new[] { ES.Int(p, "uid") }, true)));
        r.Command("setWallTop", "Wall top", (_, p, _, _) => Task.FromResult((Walls.SetTop(p), new[] { ES.Int(p, "uid") }, true)));
        // Changing a wall type's top reports every wall of that type, found by the type id in the
        // payload.
        r.Command("setWallTypeTop", "Wall type's top", (_, p, _, _) => Task.FromResult((Walls.SetTypeTop(p), Walls.TypedWalls((int)p!["type"]!).ToArray(), true)));
        // The point is read as a two-element array of x at index 0 and y at index 1. A shorter
        // array throws.
        r.Query("wallTop", (_, p) => Task.FromResult<object?>(Walls.TopAt(p!["uid"]!.GetValue<int>(), (double)p["point"]![0]!, (double)p["point"]![1]!)));
        r.Command("setWallType", "Change type", (_, p, _, _) => Task.FromResult((Walls.SetWallType(p), new[] { (int)p!["uid"]! }, true)));
        r.Command("setWallThickness", "Change wall thickness", (_, p, _, _) => Task.FromResult((Walls.SetThickness(p), new[] { p!["uid"]!.GetValue<int>() }, true)));
        r.Command("setWallReference", "Reference line", (_, p, _, _) => Task.FromResult((Walls.SetReference(p),
            new[] { p!["uid"]!.GetValue<int>() }, true)));
        r.Command("flipWall", "Flip", (_, p, _, _) => Task.FromResult((Walls.FlipWall(p), new[] { (int)p!["uid"]! }, true)));
        r.Command("setWallProfile", "Wall profile", (_, p, _, _) => Task.FromResult((Walls.SetProfile(p), new[] { p!["uid"]!.GetValue<int>() }, true)));
    }
}
