using Zensaren.Model;
using Zensaren.Platform;
using System.Text.Json.Nodes;

namespace Zensaren.Architecture;

/// <summary>
/// Joinery presets that are pure data: doors, windows and garage doors built as ordinary specs.
/// </summary>
public static class JoinerySpecs
{
    public static JoinerySpec Door => JoinerySpec.DefaultDoor("Door 900×2100");

    public static JoinerySpec Window => JoinerySpec.DefaultWindow("Window 1200×1500");

    /// <summary>
    /// Two equal columns with one mullion between them; the meeting stile is rebated on the right
    /// leaf.
    /// </summary>
    public static JoinerySpec DoubleDoor =>
        JoinerySpec.DefaultDoor("Double door 1500×2100") with
        {
            Mark = "DD", Width = 1.5,
            Columns = [1, 1],
            Panels = [new JoineryPanel(0, 0, "swing-left"), new JoineryPanel(1, 0, "swing-right")],
            Mullions = [0],
            Meeting = new JoineryMeeting("rebated", "right", null, null, true)
        };

    /// <summary>
    /// A garage door preset: geometry fixed, operation and leaf profile chosen.
    /// </summary>
    static JoinerySpec Garage(string name, string mark, double width, double height,
                              string op, JoineryGarage garage) =>
        JoinerySpec.DefaultDoor(name) with
        {
            Mark = mark,           Width = width, Height = height,
            Columns = [1],         Rows = [1],
            Panels = [new JoineryPanel(0, 0, op)],
            Threshold = 0,         IsExternal = true,
            Frame = new JoineryFrame(0.08, 0.04, 0.06, 0.06, 0),
            Colors = new JoineryColors("#8c9096", "#9cc8e8", "#e9e9e6"),
            Position = new JoineryPosition("interior", 0),
            Hardware = new JoineryHardware("lever", 1.05),
            Garage = garage
        };

    /// <summary>
    /// All garage presets share one leaf setup apart from the profile, so they differ only in size,
    /// operation and leaf surface.
    /// </summary>
    public static JoinerySpec SectionalGarageDoor => Garage(
        "Sectional garage door 2400×2100", "GD", 2.4, 2.1, "sectional-overhead",
        new JoineryGarage(null, "ribbed", false, 0.9, "left", "standard",
                          null, null, null, 0.6, "inside", "canopy", true));

    /// <summary>A roller garage door with a flat leaf.</summary>
    public static JoinerySpec RollerGarageDoor => Garage(
        "Roller garage door 2400×2100", "GD", 2.4, 2.1, "roller",
        new JoineryGarage(null, "flat", false, 0.9, "left", "standard",
                          null, null, null, 0.6, "inside", "canopy", true));

    /// <summary>An up-and-over garage door with a ribbed leaf.</summary>
    public static JoinerySpec UpAndOverGarageDoor => Garage(
        "Up-and-over garage door 2500×2125", "GD", 2.5, 2.125, "up-and-over",
        new JoineryGarage(null, "ribbed", false, 0.9, "left", "standard",
                          null, null, null, 0.6, "inside", "canopy", true));

    /// <summary>A side-sliding sectional garage door with a v-groove leaf.</summary>
    public static JoinerySpec SideSlidingGarageDoor => Garage(
        "Side-sliding garage door 2500×2125", "GD", 2.5, 2.125, "sectional-side-left",
        new JoineryGarage(null, "v-groove", false, 0.9, "left", "standard",
                          null, null, null, 0.6, "inside", "canopy", true));

    /// <summary>
    /// A pair of side-hinged garage doors: the double door widened and framed for a garage.
    /// </summary>
    public static JoinerySpec SideHingedGarageDoors => DoubleDoor with
    {
        Name = "Side-hinged garage doors 2400×2100",
        Mark = "GD",
        Width = 2.4,
        Height = 2.1,
        Threshold = 0,
        IsExternal = true,
        Frame = new JoineryFrame(0.09, 0.06, 0.06, 0.06, 0),
        Sash = new JoinerySash(0.10, 0.06, 0.045, 0.024)
    };

    /// <summary>
    /// A balcony door beside a solid panel under a tilt-turn window, in the PVC profile system.
    /// </summary>
    public static JoinerySpec BalconyDoorWindow
    {
        get
        {
            // The PVC system supplies frame, sash and profile together, so the three match; only
            // the sash glazing is overridden.
            var (frame, sash, profile) = Joinery.ProfileSystems["pvc"];
            // The columns sum to the width and the rows to the height: 0.85 + 0.75 = 1.6 and 0.85
            // + 1.30 = 2.15 of 2.2.
            return JoinerySpec.DefaultDoor("Balcony door + window 1600×2200") with
            {
                Mark = "DW", Width = 1.6, Height = 2.2,
                Columns = [0.85, 0.75], Rows = [0.85, 1.30],
                IsExternal = true, Threshold = 0.02,
                Frame = frame,
                Sash = sash with { Glazing = "4-16-4" },
                Profile = profile,
                Board = new JoineryBoard(0.20, 0.05),
                Panels = [new JoineryPanel(0, 0, "swing-left", 1, 2, false, "glass"),
                          new JoineryPanel(1, 0, "fixed", 1, 1, false, "solid"),
                          new JoineryPanel(1, 1, "tilt-turn-right")],
                Colors = new JoineryColors("#f2f2f2", "#9cc8e8", "#f2f2f2"),
                ThermalTransmittance = 1.1
            };
        }
    }

    /// <summary>
    /// A door between two fixed sidelights under a fixed transom across the full width.
    /// </summary>
    public static JoinerySpec DoorWithSidelights =>
        JoinerySpec.DefaultDoor("Door with sidelights and transom 1900×2500") with
        {
            Mark = "DS", Width = 1.9, Height = 2.5,
            Columns = [0.4, 1.0, 0.4], Rows = [2.1, 0.35],
            IsExternal = true,
            Sash = new JoinerySash(0.10, 0.06, 0.06, 0.024, "4-16-4"),
            Panels = [new JoineryPanel(0, 0, "fixed"),
                      new JoineryPanel(1, 0, "swing-left"),
                      new JoineryPanel(2, 0, "fixed"),
                      new JoineryPanel(0, 1, "fixed", 3, 1)]
        };

    /// <summary>
    /// A lift-and-slide portal: a fixed pane beside a leaf that lifts and slides to the left.
    /// </summary>
    public static JoinerySpec LiftSlidePortal =>
        JoinerySpec.DefaultDoor("Lift-and-slide portal 3000×2200") with
        {
            Mark = "HS", Width = 3.0, Height = 2.2,
            Columns = [1.0, 1.0], Rows = [1.0],
            IsExternal = true, Threshold = 0,
            Frame = new JoineryFrame(0.160, 0.070, 0.080, 0.080, 0.000),
            Sash = new JoinerySash(0.090, 0.070, 0.070, 0.024, "4-16-4"),
            Panels = [new JoineryPanel(0, 0, "fixed"),
                      new JoineryPanel(1, 0, "lift-slide-left")],
            Colors = new JoineryColors("#5c6066", "#9cc8e8", "#5c6066"),
            ThermalTransmittance = 1.2
        };

    /// <summary>
    /// Two leaves down to the floor, a tilt-turn and a side-hung one, in the PVC profile system.
    /// </summary>
    public static JoinerySpec FrenchWindow
    {
        get
        {
            // Same profile system as the balcony door, so both presets share frame and sash sizes.
            var (frame, sash, profile) = Joinery.ProfileSystems["pvc"];
            // SillHeight 0 and a zero board let the leaves run down to the floor, unlike the
            // default window.
            return JoinerySpec.DefaultWindow("French window 1400×2200") with
            {
                Mark = "FW", Width = 1.4, Height = 2.2, SillHeight = 0,
                Columns = [1.0, 1.0], Rows = [1.0],
                Board = new JoineryBoard(0, 0),
                Frame = frame,
                Sash = sash with { Glazing = "4-16-4" },
                Profile = profile,
                Panels = [new JoineryPanel(0, 0, "tilt-turn-left"),
                          new JoineryPanel(1, 0, "side-right")]
            };
        }
    }

    /// <summary>
    /// A single frameless glass leaf, double-acting on a floor spring.
    /// </summary>
    public static JoinerySpec FloorSpringDoor =>
        JoinerySpec.DefaultDoor("Frameless door on floor spring 1000×2100") with
        {
            Mark = "GD", Width = 1.00,
            Columns = [1], Rows = [1],
            Panels = [new JoineryPanel(0, 0, "double-acting-left")],
            Threshold = 0, Style = "frameless-glass",
            Frameless = new JoineryFrameless("floor-spring", 0.012, 0.004, 0.008, "auto", 0.055, "patch", 90)
        };
}

/// <summary>
/// Opening sills by mode. Structural measures the sill above the wall's own base;
/// Finished measures it above the finished floor. Project-wide, mode Structural writes no key
/// at all, so the saved file of a project that never turns Finished keeps its shape.
/// </summary>
public static class OpeningSills
{
    /// <summary>On an opening: the mode its sill is measured in.</summary>
    public const string Key = "sillFrom";

    /// <summary>On the Project: the default an opening takes when its own names no mode.</summary>
    public const string ProjectKey = "sillFrom";

    /// <summary>On the wall or its type: the level the finished floor lies at.</summary>
    public const string FinishedFloorKey = "finishedFloor";

    public const string Structural = "structural";
    public const string Finished = "finished";

    /// <summary>
    /// The two modes in a fixed order, Structural first.
    /// </summary>
    public static readonly string[] References = [Structural, Finished];

    /// <summary>On an opening: whether its head reaches up to the structure.</summary>
    public const string ReachKey = "reachStructure";

    /// <summary>Whether a Finished opening's head reaches up to the structure.</summary>
    public static bool ReachesStructure(Entity opening) =>
        FromFinished(opening) && opening.Bool(ReachKey);

    /// <summary>Whether an opening's sill is measured from the finished floor.</summary>
    public static bool FromFinished(Entity opening) => opening.Str(Key) == Finished;

    /// <summary>Reads a stated mode, refusing anything else.</summary>
    public static string? Parse(string? s)
    {
        // Null passes through as "no mode stated", so the opening takes the project default; any
        // other text is refused instead of being read as Structural.
        if (s is not null && s != Structural && s != Finished)
            throw new CommandException(
                "A sill is measured from the structural level (structural) or the finished floor (finished).");
        return s;
    }

    /// <summary>The default a new opening takes, read from the Project.</summary>
    public static string ProjectDefault(IModelView m) =>
        Spatial.Project(m)?.Str(ProjectKey) == Finished ? Finished : Structural;

    /// <summary>The finished floor as the wall states it, else its type's (0, the default).</summary>
    public static double FinishedFloor(IModelView m, Entity wall)
    {
        // The wall's own value wins over its type's, even when it is 0, since NumOrNull tells a
        // stated 0 apart from an absent key.
        if (wall.NumOrNull(FinishedFloorKey) is double floor) return floor;
        var type = m.RelatingOf(wall.Id, "IfcRelDefinesByType");
        // A type that is not an IfcWallType is ignored, so a wall related to some other type falls
        // back to 0.
        return type is { Class: "IfcWallType" } && type.NumOrNull(FinishedFloorKey) is double typeFloor
            ? typeFloor : 0;
    }

    /// <summary>A Finished opening's wall base (0, any other mode or no wall).</summary>
    public static double BaseOf(IModelView m, Entity opening, Entity? wall = null)
    {
        // Only a Finished opening carries an offset: a Structural one already stands on the wall's
        // own base, so its base is 0 whatever the wall's finished floor says.
        if (!FromFinished(opening)) return 0;
        // A wall passed in saves the lookup; otherwise the opening's host is found, and anything
        // that is not an IfcWall, or no host at all, yields 0.
        wall ??= Openings.WallOf(m, opening.Id);
        return wall is { Class: "IfcWall" } ? FinishedFloor(m, wall) : 0;
    }

    /// <summary>The sill above the wall's own base, whatever mode the opening reads in.</summary>
    public static double StructuralSill(IModelView m, Entity opening, Entity? wall = null) =>
        FromFinished(opening) ? opening.Num("sill", 0) + BaseOf(m, opening, wall) : opening.Num("sill", 0);

    /// <summary>The Project's key, reading structural as its absence.</summary>
    public static void Write(JsonObject attrs, string reference)
    {
        // Structural is written as the absence of the key, so a project that never turns Finished
        // keeps the same saved file; any value other than Finished clears it.
        if (reference == Finished) attrs[ProjectKey] = Finished;
        else attrs.Remove(ProjectKey);
    }

    /// <summary>
    /// Refuses a wall edit that would let one of its openings climb out of it:
    /// only a Finished opening's wall changes the height it stands at.
    /// </summary>
    public static void CheckWall(IModelView m, Entity wall)
    {
        // Only Finished openings are checked, since a change to the finished floor moves only
        // them; a Structural opening's place in the wall does not depend on it.
        foreach (var p in Openings.PlacedOn(m, wall.Id))
            if (FromFinished(p.Opening))
                Openings.CheckFits(m, wall, p.Along, p.Sill, p.Width, p.Height,
                    p.Opening.Id, false);
    }

    /// <summary>The same check over every wall of a type.</summary>
    public static void CheckType(IModelView m, Entity type)
    {
        // The list is copied before the walk so the set of related walls is fixed while each wall
        // is checked.
        foreach (var w in m.RelatedOf(type.Id, "IfcRelDefinesByType").Where(w => w.Class == "IfcWall").ToList())
            CheckWall(m, w);
    }

    /// <summary>Sets or clears the finished floor on a wall's or type's attributes, 0 to 1 m.</summary>
    public static void SetFinishedFloor(JsonObject attrs, System.Text.Json.Nodes.JsonNode? value)
    {
        // A null value clears the key, and the wall then falls back to its type's floor or 0.
        if (value is null) { attrs.Remove(FinishedFloorKey); return; }
        if (Json.Number(value) is not double floor)
            throw new CommandException("The finished floor is a height over the wall's base, in metres.");
        // The negated range also refuses NaN, which fails both comparisons; 0 and 1 themselves are
        // allowed.
        if (floor is not (>= 0 and <= 1))
            throw new CommandException("The finished floor lies 0 to 1000 mm over the wall's base.");
        attrs[FinishedFloorKey] = floor;
    }
}
