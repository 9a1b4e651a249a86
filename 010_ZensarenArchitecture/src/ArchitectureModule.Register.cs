/*
 * Registers the architecture module with the host. A single Register call hands the registry
 * services, IFC class descriptors with their editable fields, per-class geometry, quantity and
 * cutter functions, JSON catalogs, and named commands and queries. Most entries go straight to r.
 * Several sub-areas, such as stairs, balconies, gates and curtain walls, receive the same registry
 * through their own static Register calls, and a few go to static tables such as Thermal and
 * TagRules instead. Some objects are built once and reused: one RoomFinishLinks serves two
 * follower interfaces, one Verbs backs the roof and opening commands, and the roof descriptor is
 * kept in RoofClass before it is registered.
 */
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
    /// Everything is declared through calls on r. The method builds handlers and descriptors but
    /// runs none of them, so their work happens only when the host later calls the registered
    /// services, commands and queries. Unqualified handler names such as TagOpenings, SlabEnvelope
    /// or CreateFloorType resolve to members of this partial class.
    /// </summary>
    public void Register(IModuleRegistry r)
    {
        // The module itself implements IViewAnnotations and is registered as one provider, and
        // RoofUnfoldMarks follows under the same interface, so the registry is handed two objects
        // for it. The same pattern repeats for INodeProps, IIfcElementSets, IElementPlacement,
        // IHostedPlacement, IDeletion, IDeletionFollowers, IElementUpdate, IElementBuildUps,
        // IProjectUpgrade and IScheduleSource.
        r.Service<IViewAnnotations>(this);
        r.Service<IViewAnnotations>(new RoofUnfoldMarks());
        r.Service<IElementViewRoles>(new RoofViewRoles());
        r.Service<ITypePreview>(new WallTypePreview());
        r.Service<INodeProps>(new WallReference.Props());
        r.Service<ILayerExtentCuts>(new LayerExtents.Cuts());
        r.Service<IIfcSweptBodies>(new LeaningWallBodies());
        // LineworkConverters and JoineryOutlineBoard add their own entries through the same
        // registry, so what they register does not appear in this method.
        LineworkConverters.Register(r);
        JoineryOutlineBoard.Register(r);
        r.Service<IInstanceMembers>(new RoomInstanceMembers());

        // The tag command tags the doors and windows on the plan view it is given.
        r.Command("tagOpenings", "Tag doors and windows", TagOpenings);

        // The two numbers after a field's kind are passed positionally. Height gives only 0.01,
        // while cutPriority gives 0 and 100, the same pair the floor and roof use for their
        // cutPriority. Many of the later fields pass a ShowIf built from their own key, so each
        // one's visibility depends on that field's own value as FieldDescriptor.When tests it, not
        // on another field.
        r.Class(new ClassDescriptor("IfcWall", "Wall", new[]
        {
            new FieldDescriptor("height", "Height", "length", 0.01,
                ShowIf: FieldDescriptor.When("top", "")),
            new FieldDescriptor("baseOffset", "Base offset", "length"),
            new FieldDescriptor("finishedFloor", "Finished floor above base", "length", 0, 1),
            new FieldDescriptor("topOffset", "Top offset", "length",
                ShowIf: FieldDescriptor.When("topOffset", "\u0001never")),
            new FieldDescriptor("arc", "Arc rise", "length"),
            new FieldDescriptor("cutPriority", "Cut priority", "number", 0, 100),
            new FieldDescriptor("roofTop", "Top under a roof", "choice",
                Choices: RoofTop.Modes),
            new FieldDescriptor("hatchAlign", "Hatch alignment", "choice",
                Choices: HatchAlign.ElementChoices),
            new FieldDescriptor("startAngle", "Start cut angle", "angle", -80, 80,
                ShowIf: FieldDescriptor.When("startAngle", "!")),
            new FieldDescriptor("endAngle", "End cut angle", "angle", -80, 80,
                ShowIf: FieldDescriptor.When("endAngle", "!")),
            new FieldDescriptor("lean", "Lean", "angle", -60, 60,
                ShowIf: FieldDescriptor.When("lean", "\u0001never")),
            new FieldDescriptor("leanFrom", "Lean from", "choice", Choices: WallLean.Froms,
                ShowIf: FieldDescriptor.When("leanFrom", "\u0001never")),
            new FieldDescriptor("openingCut", "Openings in a leaning wall", "choice", Choices: WallLean.Cuts,
                ShowIf: FieldDescriptor.When("openingCut", "\u0001never")),
            new FieldDescriptor("thicknessTop", "Thickness at top", "length", 0.01, 10,
                ShowIf: FieldDescriptor.When("thicknessTop", "\u0001never")),
            new FieldDescriptor("plumbFace", "Face that stays plumb", "choice", Choices: WallTaper.Faces,
                ShowIf: FieldDescriptor.When("plumbFace", "\u0001never")),
            new FieldDescriptor("taperLayer", "Layer that tapers", "number", 0, 99,
                ShowIf: FieldDescriptor.When("taperLayer", "\u0001never")),
        }, Color: "#b5654a", Kind: "element"));

        // The wall type repeats finishedFloor with the same kind and the same 0 and 1 as the wall,
        // so the field is declared on both the instance class and its type, while mark exists only
        // on the type. Wall and wall type share the colour #b5654a.
        r.Class(new ClassDescriptor("IfcWallType", "Wall type", new[]
        {
            new FieldDescriptor("mark", "Mark", "text"),
            new FieldDescriptor("finishedFloor", "Finished floor above base", "length", 0, 1),
        }, Color: "#b5654a", Kind: "type"));

        // A bare opening carries width and height, both given 0.01. It receives a geometry
        // function below, but, unlike doors and windows, no quantities function in this method.
        r.Class(new ClassDescriptor("IfcOpeningElement", "Opening", new[]
        {
            new FieldDescriptor("width", "Width", "length", 0.01),
            new FieldDescriptor("height", "Height", "length", 0.01),
        }, Color: "#c9ced6", Kind: "element"));
        // Doors, windows and their two type classes pass an empty field array, so their
        // descriptors add no editable fields. Each type reuses the colour of its element.
        r.Class(new ClassDescriptor("IfcDoor", "Door", Array.Empty<FieldDescriptor>(), Color: "#c8a27a", Kind: "element"));
        r.Class(new ClassDescriptor("IfcWindow", "Window", Array.Empty<FieldDescriptor>(), Color: "#9cc8e8", Kind: "element"));
        r.Class(new ClassDescriptor("IfcDoorType", "Door type", Array.Empty<FieldDescriptor>(), Color: "#c8a27a", Kind: "type"));
        r.Class(new ClassDescriptor("IfcWindowType", "Window type", Array.Empty<FieldDescriptor>(), Color: "#9cc8e8", Kind: "type"));

        // Void shapes and the two IIfcElementSets providers, one for joinery data and one for
        // floor springs, are registered as separate instances.
        r.Service<IVoidShapes>(new VoidShapes());
        r.Service<IIfcElementSets>(new JoineryDataSets());
        r.Service<IIfcElementSets>(new FloorSpringSets());
        // Roof thermal layers go into the static Thermal table under the class name "IfcRoof"
        // rather than through r, so they are set as a side effect of running Register.
        Thermal.AddLayers("IfcRoof", RoofThermalLayers);

        r.Service<IOpeningVoids>(new ArchitectureVoids());
        r.Service<IWallOpenings>(new ArchitectureWallOpenings());
        r.Service<IOpeningMaker>(new OpeningMaker());
        r.Service<IJoineryIfc>(new JoineryIfc());
        r.Service<IIfcRecognizer>(new ForeignElements());
        r.Service<ITypeAssigner>(new TypeAssigner());
        r.Service<IAnalyticalElements>(new ArchitectureAnalytical());
        // RoofOpeningFrames is the second INodeProps provider, after WallReference.Props near the
        // top.
        r.Service<INodeProps>(new RoofOpeningFrames());
        r.Service<IStoreyLevels>(new Levels());
        r.Service<IStoreyCopy>(new StoreyCopies());
        r.Command("element.copyToStoreys", "Copy to storeys", CopyToStoreys);
        r.Service<IElementFaces>(new ArchitectureFaces());
        r.Service<IElementPlacement>(new RoofPlacement());
        r.Service<IElementPlacement>(new WallPlacement());
        r.Service<IHostedPlacement>(new HostedOpenings());
        r.Service<IHostedPlacement>(new DownpipeHosting());
        r.Service<IDeletion>(new RoofDeletion());
        // WallTopDeletion is constructed twice, here as an IDeletion and again below as an
        // IElementUpdate. The two registrations are therefore separate objects and share no
        // instance state.
        r.Service<IDeletion>(new WallTopDeletion());
        // One RoomFinishLinks object is registered both as a transform follower and as a deletion
        // follower, so any state it keeps is common to both roles.
        var rooms = new RoomFinishLinks();
        r.Service<ITransformFollowers>(rooms);
        r.Service<IDeletionFollowers>(rooms);
        r.Service<IDeletionFollowers>(new AttachedLinks());
        r.Service<IAttachable>(new WallAttach());
        r.Service<IElementUpdate>(new WallTopDeletion());

        // Doors, windows and bare openings each get their own geometry function, but quantities
        // follow only for doors and windows.
        r.Geometry("IfcDoor", SoFillGeom);
        r.Geometry("IfcWindow", SoOpeningFillGeom);
        r.Geometry("IfcOpeningElement", SoOpeningGeom);
        r.Service<IPlanAtCut>(new JoineryPlanAtCut());
        r.Quantities("IfcDoor", QtoDoor);
        r.Quantities("IfcWindow", QtoWindow);

        // The joinery catalog is assembled once, while Register runs. Each static list is copied
        // into a JsonArray through JsonValue.Create, whose null-forgiving result is cast to
        // JsonNode so the array can accept it, and each default spec or preset stores the node its
        // ToJson returns. The "garage" block carries "indicative" set to true, and defaultMeeting
        // is written inline, for example width 0.014, thickness 0.012 and astragalWidth 0.045 with
        // bolts on.
        r.Catalog("joinery", new JsonObject
        {
            ["windowOperations"] = new JsonArray(Joinery.WindowOperations
                .Select(o => (JsonNode)JsonValue.Create(o)!).ToArray()),
            ["doorOperations"] = new JsonArray(Joinery.DoorOperations
                .Select(o => (JsonNode)JsonValue.Create(o)!).ToArray()),
            // Each profile system: its frame, sash and profile records.
            ["profileSystems"] = new JsonObject(Joinery.ProfileSystems.Select(JoineryEntry)),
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
                ["sizes"] = new JsonArray(GarageDoors.Sizes.Select(RegionSizeNode).ToArray()),
                ["indicative"] = true,
            },
            ["floorSprings"] = new JsonArray(Frameless.Springs.Select(FloorSpringNode).ToArray()),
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
        // Both joinery previews are registered as queries, the kind of entry that the
        // wallFromSolids note further down describes as changing nothing.
        r.Query("joineryPreview", JoineryPreview);
        r.Query("joineryPreview3d", JoineryPreview3DOf);
        // The bay style catalog comes from BayWindows.Catalog(), while the save, rename and delete
        // commands that follow act on the stored styles.
        r.Catalog("bayStyles", BayWindows.Catalog());
        // The bay styles are saved on the project entity's "bayStyles" list.
        r.Command("saveBayStyle", "Save bay window style", SaveBayStyle);
        r.Command("renameBayStyle", "Rename bay window style", RenameBayStyle);
        r.Command("deleteBayStyle", "Delete bay window style", DeleteBayStyle);
        r.Command("joinerySymbols", "Opening symbols", SetJoinerySymbols);

        // The floor descriptor names its top offset "offset" and gives cutPriority the same 0 and
        // 100 that walls and roofs use.
        r.Class(new ClassDescriptor("IfcSlab", "Floor", new[]
        {
            new FieldDescriptor("offset", "Top offset", "length"),
            new FieldDescriptor("cutPriority", "Cut priority", "number", 0, 100),
        }, Color: "#a8a8a8", Kind: "element"));

        // Walls, roofs and floors register cutters with 50, 55 and 60 respectively. How these
        // numbers rank the cutters is settled by the registry, not here.
        r.Cutter("IfcWall", 50, WallEnvelope);
        // A floor cuts with its whole body, its shaped envelope where it has one.
        r.Cutter("IfcSlab", 60, SlabEnvelope);

        r.Class(new ClassDescriptor("IfcSlabType", "Floor type", Array.Empty<FieldDescriptor>(),
            Color: "#a8a8a8", Kind: "type"));
        // Floor geometry is a member of this class, while floor quantities come from Slabs.
        r.Geometry("IfcSlab", SlabGeometry);
        r.Quantities("IfcSlab", Slabs.Quantities);
        // Lintels, curtain walls, sunshades and window sills each add their entries through the
        // same registry by their own static methods.
        LintelProducts.Register(r);
        CurtainWalls.Register(r);
        Sunshades.Register(r);
        WindowSills.Register(r);

        Zensaren.Architecture.Stairs.StairsModule.Register(r);

        // Accessibility rules, under-stair spaces, ceilings, skirtings and wall sweeps also
        // register themselves against r in turn.
        AccessibilityRuleSection.Register(r);
        UnderStairs.Register(r);
        Ceilings.Register(r);
        Skirtings.Register(r);
        WallSweeps.Register(r);

        r.Service<IPathPieces>(new WallPieces());
        r.Service<ISplitFollower>(new HostedParts());
        // Outline edits, room finishes, finish zones, room openings and type exchange each
        // register through r in sequence.
        OutlineEdits.Register(r);
        RoomFinishes.Register(r);
        FinishZones.Register(r);
        RoomOpenings.Register(r);
        TypeExchange.Register(r);
        r.Command("createSlabType", "New floor type", CreateFloorType);
        r.Command("updateSlabType", "Change floor type", UpdateFloorType);
        r.Command("setBeamBlock", "Beam and block floor", SetBeamBlock);
        r.Command("setFloorSpan", "Span direction", SetSpanDirection);
        r.Command("importBeamBlockTypes", "Import beam and block types", ImportBeamBlocks);
        // The beam and block preview and presets are queries placed beside the commands that set
        // and import beam and block data.
        r.Query("beamBlockPreview", PreviewBeamBlock);
        r.Query("beamBlockPresets", BeamBlockPresets);
        r.Command("addSlab", "Floor", AddSlab);
        // Corner and edge commands work on any drawn outline: a floor, a floor opening, a ceiling,
        // a roof, a drawn room or balcony, or one of their holes.
        r.Command("roundCorner", "Fillet corner", RoundCorner);
        r.Command("chamferCorner", "Chamfer corner", ChamferCorner);
        r.Command("setEdgeArc", "Edge arc", SetEdgeArc);
        r.Query("outlineInside", OutlineInside);
        r.Query("buildingOutline", BuildingOutline);
        r.Command("addFloorFromBuilding", "Floor", AddFloorFromBuilding);
        r.Command("addOutlineHole", "Hole in outline", AddOutlineHole);
        r.Command("removeOutlineHole", "Remove hole", RemoveOutlineHole);
        r.Command("updateSlab", "Change floor", UpdateSlab);
        r.Command("setLayerExtent", "Layer extent", SetLayerExtent);
        r.Query("layerEdges", LayerEdges);
        r.Command("clearLayerExtents", "Clear layer extents", ClearLayerExtents);
        r.Command("addSlabOpening", "Floor opening", AddSlabOpening);
        r.Command("updateSlabOpening", "Change floor opening", UpdateSlabOpening);
        r.Command("setSlabType", "Change type", SetSlabType);
        FloorSlopes.Register(r);

        // ScheduleEntity registers through an instance Register method. This method adds three
        // schedule sources in all: rooms and beam and block here, and roof timber further down.
        new ScheduleEntity().Register(r);
        r.Service<IScheduleSource>(new RoomSchedule());
        r.Service<IScheduleSource>(new BeamBlockSchedule());

        r.Service<IIfcEnvelopes>(new SlabEnvelopes());

        r.Service<IElementBuildUps>(new RoomFinishBuildUps());
        r.Service<IElementUpdate>(new RoomUpdate());
        // Project upgrades are registered for room names, roof coverings and roof decks, next to
        // the update and build-up services for the same elements.
        r.Service<IProjectUpgrade>(new RoomNameUpgrade());
        r.Service<IElementUpdate>(new RoofCoveringUpdate());
        r.Service<IProjectUpgrade>(new RoofCoveringUpgrade());
        r.Service<IProjectUpgrade>(new RoofDeckUpgrade());
        r.Service<IElementBuildUps>(new RoofBuildUps());

        r.Service<IScheduleSource>(new RoofTimberSchedule());
        // RoofTimberSchedule appears twice: an instance is registered as a schedule source, and a
        // static call registers its template.
        RoofTimberSchedule.RegisterTemplate(r);

        r.Service<IDocumentFields>(new DocumentFields());
        // RoomScopes.Register takes no registry argument, so it sets itself up without r, as the
        // static Thermal and TagRules calls do.
        RoomScopes.Register();

        // Doors and windows share the same OpeningMarkers.Measure for tags, after which the marker
        // fields are registered once.
        TagRules.AddMeasure("IfcDoor", OpeningMarkers.Measure);
        TagRules.AddMeasure("IfcWindow", OpeningMarkers.Measure);
        OpeningMarkers.RegisterFields();

        RoomDividerElements.Register(r);

        // The room's fillOpacity gets 0 and 100 to match its percent label, hatchScale gets 0.01
        // and 100, and height gets 0.1 only. ceilingFrom chooses between "slab" and
        // "falseCeiling".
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
        }, Color: "#9ec5e8", Kind: "element"));

        // Room geometry and quantities both come from Rooms, and colour schemes register before
        // the room commands.
        r.Geometry("IfcSpace", Rooms.Geometry);
        r.Quantities("IfcSpace", Rooms.Quantities);
        ColorSchemes.Register(r);
        r.Command("addRoom", "Room", AddRoom);
        r.Command("updateRoom", "Change room", UpdateRoom);
        r.Command("updateRooms", "Update rooms", UpdateRooms);

        // The roof descriptor is stored in RoofClass before it is registered, so other code in
        // this class can reach the same object. The style field passes null for both numbers, then
        // its choices and true positionally. Pitch, structure and the framing fields pass ShowIf
        // conditions on shape or on the Mansard, Framed, Unframed and FramedAs members. snowGuards
        // and gutterEnds choose between the strings "True" and "False" rather than using the
        // "bool" kind that shedFlip uses, and gutterOffset's first number is -0.1.
        RoofClass = new ClassDescriptor("IfcRoof", "Roof", new[]
        {
            new FieldDescriptor("style", "Style", "choice", null, null, RoofCatalog.Styles.Select(s => s.Id).ToArray(), true),
            new FieldDescriptor("shape", "Shape", "choice", Choices: RoofCatalog.Shapes),
            new FieldDescriptor("pitch", "Pitch (eaves)", "angle", 1, 85, ShowIf: FieldDescriptor.When("shape", "!flat")),
            new FieldDescriptor("overhang", "Eave overhang", "length", 0, 5),
            new FieldDescriptor("gableOverhang", "Gable overhang", "length", 0, 5),
            new FieldDescriptor("upperPitch", "Mansard: upper pitch", "angle", 1, 60, ShowIf: Mansard),
            new FieldDescriptor("mansardInset", "Mansard: break inset", "length", 0.2, 5, ShowIf: Mansard),
            new FieldDescriptor("rise", "Barrel: rise at the crown", "length", 0.05, 30, ShowIf: FieldDescriptor.When("shape", "barrel")),
            new FieldDescriptor("ridgeDirection", "Ridge direction (gable, shed)", "choice", Choices: new[] { "auto", "x", "y" }),
            new FieldDescriptor("shedFlip", "Shed: flip the slope", "bool", ShowIf: FieldDescriptor.When("shape", "shed")),
            new FieldDescriptor("eaveOffset", "Wall plate over the storey's top", "length"),
            new FieldDescriptor("covering", "Covering", "choice", Choices: RoofCatalog.Coverings.Select(c => c.Id).ToArray()),
            new FieldDescriptor("coveringMaterial", "Covering material", "material"),
            new FieldDescriptor("coveringThickness", "Covering thickness", "length", 0.002, 0.5),
            new FieldDescriptor("structure", "Structure", "choice", Choices: Roof.Structures,
                ShowIf: FieldDescriptor.When("shape", "!flat", "!barrel")),
            new FieldDescriptor("deckMaterial", "Deck material", "material", ShowIf: Unframed),
            new FieldDescriptor("deckThickness", "Deck thickness", "length", 0.01, 1, ShowIf: Unframed),
            new FieldDescriptor("cutPriority", "Cut priority", "number", 0, 100),
            new FieldDescriptor("rafterSection", "Rafters and chords (cm, or mm)", "choice", Choices: Roof.RafterSections,
                ShowIf: Framed),
            new FieldDescriptor("rafterSpacing", "Rafter spacing", "length", 0.3, 2, ShowIf: Framed),
            new FieldDescriptor("webSection", "Truss webs", "choice", Choices: Roof.RafterSections,
                ShowIf: FramedAs("trusses")),
            new FieldDescriptor("timberGrade", "Timber grade", "choice", Choices: Roof.TimberGrades,
                ShowIf: Framed),
            new FieldDescriptor("collarHeight", "Collar ties: share of the rise", "number", 0.3, 0.9,
                ShowIf: FramedAs("collar")),
            new FieldDescriptor("collarSection", "Collar tie section", "choice", Choices: Roof.RafterSections,
                ShowIf: FramedAs("collar")),
            new FieldDescriptor("collarFlat", "Collar ties laid flat", "bool",
                ShowIf: FramedAs("collar")),
            new FieldDescriptor("rafterTail", "Rafter tails", "choice", Choices: RoofParts.TailTypes, ShowIf: Framed),
            new FieldDescriptor("rafterSeat", "Rafter seat on the wall plate", "choice",
                Choices: new[] { "birdsmouth", "none" }, ShowIf: Framed),
            new FieldDescriptor("purlins", "Purlins per slope", "number", 0, 3, ShowIf: Framed),
            new FieldDescriptor("purlinSection", "Purlin section", "choice", Choices: Roof.BeamSections,
                ShowIf: FramedAs("rafters")),
            new FieldDescriptor("purlinFlat", "Purlins laid flat", "bool",
                ShowIf: FramedAs("rafters")),
            new FieldDescriptor("ridgeSection", "Ridge beam section", "choice", Choices: Roof.BeamSections,
                ShowIf: FramedAs("rafters")),
            new FieldDescriptor("ridgeFlat", "Ridge beam laid flat", "bool",
                ShowIf: FramedAs("rafters")),
            new FieldDescriptor("plateSection", "Wall plate section", "choice", Choices: Roof.BeamSections,
                ShowIf: Framed),
            new FieldDescriptor("plateFlat", "Wall plate laid flat", "bool",
                ShowIf: Framed),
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
        }, Color: "#b0563d", Kind: "element");

        // Registering RoofClass here, after the assignment, hands the registry the very descriptor
        // stored on the module.
        r.Class(RoofClass);

        // The roof in 3D, cut where it meets other roofs.
        r.Geometry("IfcRoof", Roof.Geometry);
        r.Class(new ClassDescriptor("IfcRoofType", "Roof type", Array.Empty<FieldDescriptor>(),
            Color: "#b5655a", Kind: "type"));
        r.Cutter("IfcRoof", 55, Roof.Envelope);
        r.Quantities("IfcRoof", Roof.Quantities);

        // Drainage, railings, balconies and gates are called by full name, and each adds its own
        // entries to the same registry.
        Zensaren.Architecture.Roofs.Drainage.Register(r);
        Zensaren.Architecture.Stairs.Railings.Register(r);
        Zensaren.Architecture.Balconies.BalconyModule.Register(r);
        Zensaren.Architecture.Gates.Gates.Register(r);
        // Roof styles and coverings are serialized with the source-generated metadata in
        // ArchitectureCatalogJson, so these catalogs hold JSON made from RoofCatalog's lists as
        // they stand when Register runs.
        r.Catalog("roofStyles", System.Text.Json.JsonSerializer.SerializeToNode(RoofCatalog.Styles, ArchitectureCatalogJson.Default.IReadOnlyListStyle));
        r.Catalog("roofCoverings", System.Text.Json.JsonSerializer.SerializeToNode(RoofCatalog.Coverings, ArchitectureCatalogJson.Default.IReadOnlyListCovering));
        // One Verbs object backs the roof commands and roof preview registered here, as well as
        // the door, window, opening and opening-default entries below, so any state it keeps is
        // shared by all of them.
        var verbs = new Verbs();
        r.Command("addRoof", "Roof", verbs.AddRoof);
        r.Command("addRoofOpening", "Roof opening", verbs.AddRoofOpening);
        r.Command("updateRoofOpening", "Change roof opening", verbs.EditRoofOpening);
        r.Command("removeRoofOpening", "Remove roof opening", verbs.DeleteRoofOpening);
        r.Command("roofStyle", "Roof style", verbs.SetRoofStyle);
        r.Command("updateRoof", "Change roof", verbs.EditRoof);
        r.Command("unfoldRoofCovering", "Unfolded covering", verbs.UnfoldRoof);
        r.Command("explodeRoof", "Explode roof", verbs.ExplodeRoof);
        r.Command("saveRoofStyle", "Save roof style", verbs.SaveRoofStyle);
        r.Command("renameRoofStyle", "Rename roof style", verbs.RenameRoofStyle);
        r.Command("deleteRoofStyle", "Delete roof style", verbs.DeleteRoofStyle);
        r.Command("createRoofType", "New roof type", verbs.CreateRoofType);
        r.Command("updateRoofType", "Change roof type", verbs.UpdateRoofType);
        r.Command("setRoofType", "Change type", verbs.AssignRoofType);
        r.Query("roofPreview", verbs.PreviewRoof);

        r.Command("addDoor", "Door", verbs.AddDoor);
        r.Command("addWindow", "Window", verbs.AddWindow);
        // A bare opening: of the given size at a point along the wall, or of its own outline ("profile").
        r.Command("addWallOpening", "Opening", verbs.AddOpening);
        r.Command("updateWallOpening", "Change opening", verbs.UpdateOpening);
        BareOpenings.Register(r);
        r.Command("moveOpening", "Move opening", verbs.MoveOpenings);
        // The project's default sill reference, which the openingDefaults query reads back.
        r.Command("setOpeningDefaults", "Door and window defaults", verbs.SetSillDefault);
        r.Query("openingDefaults", verbs.GetSillDefault);
        // The cut-through and reach-structure commands, and the openingReferences and wallLines
        // queries, use handlers outside Verbs: members of this class or static Of methods.
        r.Command("setCutThrough", "Cut the walls it passes through", SetCutThrough);
        r.Command("setReachStructure", "Opening down to the structure", SetReachStructure);
        r.Query("openingReferences", OpeningReferences.Of);
        r.Query("wallLines", WallLines.Of);
        r.Service<IDimLineProvider>(new WallDimLines());
        // From here the door and window commands use handlers of this class rather than Verbs.
        // setJoineryType carries the label "Change type", the same label that setSlabType,
        // setRoofType and setWallType use.
        r.Command("flipJoinery", "Flip", FlipJoinery);
        r.Command("createJoineryType", "New door or window type", CreateJoineryType);
        r.Command("createThaiJoinery", "Thai door and window types", CreateThaiJoinery);
        r.Command("updateJoineryType", "Change door or window type", UpdateJoineryType);
        r.Command("joineryMaterials", "Set door and window materials", SetJoineryMaterials);
        r.Command("setJoineryType", "Change type", SetJoineryType);
        r.Command("setJoinerySize", "Door or window size", SetJoinerySize);
        r.Command("setJoineryPosition", "Place the frame in the wall", SetJoineryPosition);
        r.Command("setJoineryOpen", "Show door or window open or closed", SetJoineryOpen);
        r.Command("setJoineryData", "Door and window data", SetJoineryData);

        // The wall takes its geometry, path element frame and quantities all from Walls, and it is
        // the only class in this method registered through PathElement.
        r.Geometry("IfcWall", Walls.Geometry);
        r.PathElement("IfcWall", Walls.Frame);
        r.Quantities("IfcWall", Walls.Quantities);
        // The default zones come from WallZones.Defaults with "Brick", each cast to JsonNode so
        // the JsonArray can hold it.
        r.Catalog("defaultZones", new JsonArray(WallZones.Defaults("Brick")
            .Select(z => (JsonNode)z).ToArray()));

        // The wall commands and queries are the module's wall capabilities, under the names the
        // shell sends.
        r.Command("createWallType", "New wall type", CreateWallType);
        // Apart from createWallType, updateWallType and setWallProfile, which use handlers of this
        // class, the wall entries go through Cap or CapQuery with a dotted capability id. The
        // shell-facing name and the id need not match: setWallType, for example, maps to
        // architecture.wall.set_compound.
        r.Command("updateWallType", "Change wall type", UpdateWallType);
        r.Command("addWall", "Wall", Cap("architecture.wall.add"));
        r.Command("wallsAlong", "Walls along a shape", Cap("architecture.wall.add_along"));
        r.Command("joinWalls", "Join walls", Cap("architecture.wall.join"));
        r.Command("wallFromSolids", "Make a layered wall from solids", Cap("architecture.wall.from_solids"));
        // The query shares the name wallFromSolids with the command above, but only plans and
        // changes nothing.
        r.Query("wallFromSolids", CapQuery("architecture.wall.from_solids.preview"));
        r.Command("showOriginalSolids", "Show the original solids", Cap("architecture.wall.from_solids.show"));
        r.Command("filletWalls", "Fillet walls", Cap("architecture.wall.fillet"));
        r.Command("chamferWalls", "Chamfer walls", Cap("architecture.wall.chamfer"));
        r.Command("trimWall", "Trim wall", Cap("architecture.wall.trim"));
        r.Command("extendWall", "Extend wall", Cap("architecture.wall.extend"));
        r.Command("restyleJoins", "Join style", Cap("architecture.wall.restyle_join"));
        r.Command("attachToRoof", "Attach to roof", Cap("architecture.wall.attach_to_roof"));
        r.Command("detachFromRoof", "Detach from roof", Cap("architecture.wall.detach_from_roof"));
        r.Command("updateWall", "Change wall", Cap("architecture.wall.edit"));
        r.Command("setWallTop", "Wall top", Cap("architecture.wall.set_top"));
        r.Command("setWallTypeTop", "Wall type's top", Cap("architecture.wall.set_type_top"));
        // The wallTop query sits beside setWallTop and goes through CapQuery, registered the same
        // way as the wallFromSolids preview.
        r.Query("wallTop", CapQuery("architecture.wall.get_top"));
        r.Command("setWallType", "Change type", Cap("architecture.wall.set_compound"));
        r.Command("setWallThickness", "Change wall thickness", Cap("architecture.wall.set_thickness"));
        r.Command("setWallReference", "Reference line", Cap("architecture.wall.set_reference"));
        r.Command("flipWall", "Flip", Cap("architecture.wall.flip"));
        // setWallProfile is the only wall entry after addWall that bypasses Cap and uses a member
        // handler directly.
        r.Command("setWallProfile", "Wall profile", WallTopProfileCommand);
    }
}
