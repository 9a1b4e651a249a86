using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Transport;

/// <summary>The lift's own properties, read from the panel's <c>attrs</c> object: its drive
/// (traction, MRL, hydraulic, home or vacuum lift), the car, its door and the shaft. A vacuum lift
/// has a round tube and a round hall door, so it carries its own: a round cabin that fits the tube,
/// a ring beam under the head unit, its columns, the door, the colours.</summary>
public sealed class ElevatorSpec
{
    /// <summary>
    /// Never null: a missing attrs object becomes an empty one, so every property falls back to its
    /// default.
    /// </summary>
    private readonly JsonObject a;
    public ElevatorSpec(JsonObject? attrs) => a = attrs ?? new();

    /// <summary>
    /// Number read with a default; no clamping here, each property clamps its own range.
    /// </summary>
    private double N(string k, double d) => Json.Number(a[k]) ?? d;
    /// <summary>
    /// Only a string listed in allowed is kept; any other value or type gives the default.
    /// </summary>
    private string S(string k, string[] allowed, string d) =>
        a[k] is JsonValue v && v.TryGetValue<string>(out var s) && allowed.Contains(s) ? s : d;
    /// <summary>
    /// Only a JSON true counts; a missing key, a string or a number reads as false.
    /// </summary>
    private bool B(string k) => a[k] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
    private string C(string k, string d) => HexColor.Read(a[k], d);

    /// <summary>traction, mrl, hydraulic, home, vacuum.</summary>
    public static readonly string[] Drives = ["traction", "mrl", "hydraulic", "home", "vacuum"];
    /// <summary>Polycarbonate, glass.</summary>
    public static readonly string[] TubeMaterials = ["polycarbonate", "glass"];
    /// <summary>Sliding, swing, none — the door between the tube and the hall.</summary>
    public static readonly string[] VacuumDoors = ["sliding", "swing", "none"];
    /// <summary>Sliding, none — the car's door.</summary>
    public static readonly string[] CabinDoors = ["sliding", "none"];
    /// <summary>Centre, side.</summary>
    public static readonly string[] Openings = ["centre", "side"];
    /// <summary>Left, right, back.</summary>
    public static readonly string[] Sides = ["left", "right", "back"];
    /// <summary>Front, through — a through car has a door at the back too.</summary>
    public static readonly string[] Entrances = ["front", "through"];
    /// <summary>Top, beside, none.</summary>
    public static readonly string[] MachineRooms = ["top", "beside", "none"];
    /// <summary>None, type1..3 — EN 81-70 accessible car dimensions.</summary>
    public static readonly string[] AccessibleTypes = ["none", "type1", "type2", "type3"];
    /// <summary>The tube diameters offered, m.</summary>
    public static readonly double[] TubePresets = [0.75, 0.933, 1.3];
    /// <summary>The tube wall drawn, m: 12 mm for glass, 10 mm for polycarbonate.</summary>
    public double TubeWall => TubeMaterial == "glass" ? 0.012 : 0.010;

    /// <summary>
    /// Every drive-dependent default below follows this; an unknown drive reads as mrl.
    /// </summary>
    public string Drive => S("drive", Drives, "mrl");
    /// <summary>True for a vacuum lift — a round cabin in a round tube, no machine room.</summary>
    public bool Vacuum => Drive == "vacuum";

    /// <summary>The rated load, kg: 205 by default for a vacuum lift, 630 otherwise.</summary>
    public double Load => Math.Max(50, N("load", Vacuum ? 205 : 630));

    /// <summary>The rated speed, m/s.</summary>
    public double Speed => Math.Max(0.05, N("speed", Drive switch { "hydraulic" => 0.63, "home" => 0.15, "vacuum" => 0.15, _ => 1.0 }));

    /// <summary>The cabin's width in plan, along its door, m. A vacuum lift's, the cabin's diameter.</summary>
    public double CabinWidth => Vacuum ? CabinDiameter : Math.Clamp(N("cabinWidth", 1.1), 0.6, 4.0);
    /// <summary>The cabin's depth in plan, m. A vacuum lift's, the cabin's diameter.</summary>
    public double CabinDepth => Vacuum ? CabinDiameter : Math.Clamp(N("cabinDepth", 1.4), 0.6, 6.0);
    /// <summary>The cabin's height, floor to ceiling, m.</summary>
    public double CabinHeight => Math.Clamp(N("cabinHeight", Vacuum ? 2.05 : 2.2), 1.9, 4.0);
    /// <summary>The cabin's area in plan, m².</summary>
    public double CabinArea => Vacuum ? Math.PI * CabinDiameter * CabinDiameter / 4 : CabinWidth * CabinDepth;

    /// <summary>The persons the car is for: the attrs' own number when given, else by the tube's
    /// diameter for a vacuum lift, else EN 81-20's rule (<see cref="En81.Persons"/>) for the rated
    /// <see cref="Load"/> and <see cref="CabinArea"/>.</summary>
    public int Persons
    {
        get
        {
            // A stored number of 1 or more wins and is rounded to whole persons; 0, negatives and
            // non-numbers fall through to the derived value.
            if (Json.Number(a["persons"]) is { } n && n >= 1) return (int)Math.Round(n);
            // By tube diameter: under 0.85 m is 1 person, under 1.1 m is 2, otherwise 3; the
            // default 0.933 m tube gives 2.
            if (Vacuum) return TubeDiameter < 0.85 ? 1 : TubeDiameter < 1.1 ? 2 : 3;
            return En81.Persons(Load, CabinArea);
        }
    }

    /// <summary>True when the cabin has a glass panel. Never for a vacuum lift.</summary>
    public bool Glass => !Vacuum && B("glass");

    /// <summary>Front, through.</summary>
    public string Entrance => Vacuum ? "front" : S("entrances", Entrances, "front");
    /// <summary>True when the car is reachable from the back too.</summary>
    public bool Through => Entrance == "through";

    /// <summary>The door's width, m.</summary>
    public double DoorWidth => Math.Clamp(N("doorWidth", 0.8), 0.5, 3.0);
    /// <summary>The door's height, m.</summary>
    public double DoorHeight => Math.Clamp(N("doorHeight", 2.0), 1.8, 3.5);
    /// <summary>side or centre.</summary>
    public string DoorOpening => S("doorOpening", Openings, "side");

    /// <summary>How many door panels: 1 to 3 for a side opening, 2 or 4 for a centre one.</summary>
    public int DoorPanels
    {
        get
        {
            // Clamped before snapping, so a centre door takes 1 to 4 and a side door 1 to 3.
            int n = (int)Math.Clamp(Math.Round(N("doorPanels", 2)), 1, DoorOpening == "centre" ? 4 : 3);
            // A centre door has an even count: 1 or 2 becomes 2, and 3 or 4 becomes 4.
            return DoorOpening == "centre" ? n < 3 ? 2 : 4 : n;
        }
    }

    /// <summary>left, right, back — a through car's is never at the back.</summary>
    public string Counterweight
    {
        // The back side is taken as left for a through car, whose back is a second entrance.
        get { var s = S("counterweight", Sides, "left"); return s == "back" && Through ? "left" : s; }
    }

    /// <summary>type1, type2, type3, none.</summary>
    public string Accessible => S("accessible", AccessibleTypes, "none");

    /// <summary>top, beside, none — none for a vacuum lift; by default top for traction,
    /// beside for hydraulic.</summary>
    public string MachineRoom => Vacuum ? "none" : S("machineRoom", MachineRooms, Drive switch
    {
        "traction" => "top",
        "hydraulic" => "beside",
        _ => "none",
    });

    /// <summary>The pit depth, m. A vacuum lift has none.</summary>
    public double Pit => Vacuum ? 0 : Math.Clamp(N("pit", SuggestedPit(Drive, Speed)), 0.05, 4.0);
    /// <summary>The headroom, m. A vacuum lift's is its cabin height and roof gap.</summary>
    public double Headroom => Vacuum ? CabinHeight + CabinRoofGap : Math.Clamp(N("headroom", SuggestedHeadroom(Drive, Speed)), 2.2, 8.0);

    /// <summary>The shaft wall's wall type id — resolved at the host side, not here, so this
    /// class stays platform-free. <c>null</c> for none.</summary>
    public string? ShaftWallType => a["shaftWallTypeId"] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;
    /// <summary>The shaft wall's thickness, m.</summary>
    public double ShaftThickness => Math.Clamp(N("shaftThickness", 0.2), 0.05, 0.6);

    /// <summary>True when the shaft is glazed. Never for a vacuum lift.</summary>
    public bool ShaftGlass => !Vacuum && B("shaftGlass");

    /// <summary>True for a firefighters' lift.</summary>
    public bool FireFighting => B("fireFighting");

    /// <summary>True when there is a fire exit.</summary>
    public bool FireExit => B("fireExit");

    /// <summary>A vacuum tube's diameter in plan, m.</summary>
    public double TubeDiameter => Math.Clamp(N("tubeDiameter", 0.933), 0.6, 1.6);
    /// <summary>A cabin's diameter for a tube, to the mm: the tube less 120 mm.</summary>
    public static double DerivedCabinDiameter(double tube) => Math.Round((tube - 0.12) * 1000d) / 1000d;
    /// <summary>The cabin's own round diameter, m — at most the tube less 80 mm.</summary>
    public double CabinDiameter =>
        Math.Clamp(N("cabinDiameter", DerivedCabinDiameter(TubeDiameter)), 0.4, TubeDiameter - 0.08);

    /// <summary>The columns carrying the ring beam. <c>0</c> omits them.</summary>
    public int Columns => (int)Math.Clamp(Math.Round(N("columns", 4)), 0, 12);
    /// <summary>The columns' square section, m.</summary>
    public double ColumnSize => Math.Clamp(N("columnSize", 0.05), 0.02, 0.2);
    /// <summary>The ring beam's height, m.</summary>
    public double RingBeamHeight => Math.Clamp(N("ringBeamHeight", 0.2), 0.03, 0.6);
    /// <summary>The ring beam's band width, m.</summary>
    public const double RingWidth = 0.06;
    /// <summary>The gap over a vacuum lift's cabin, m, added to its height for the headroom.</summary>
    public const double CabinRoofGap = 0.25;
    /// <summary>The margin either side of an opening, m: the ring width or a column and 5 mm,
    /// whichever is larger.</summary>
    public double OpeningMargin => Math.Max(RingWidth, ColumnSize + 0.005);
    /// <summary>The head unit's height, m.</summary>
    public double HeadUnitHeight => Math.Clamp(N("headUnitHeight", 0.55), 0.2, 1.5);
    /// <summary>The base ring's height, m.</summary>
    public double BaseRingHeight => Math.Clamp(N("baseRingHeight", 0.08), 0.02, 0.3);
    /// <summary>sliding, swing, or none — the door between the tube and the hall.</summary>
    public string DoorKind => S("doorKind", VacuumDoors, "sliding");
    /// <summary>sliding or none — the car's own door.</summary>
    public string CabinDoor => S("cabinDoor", CabinDoors, "sliding");

    /// <summary>The door's direction, degrees from 0 to 360; a landing may turn it by its
    /// <see cref="LandingAngle"/>.</summary>
    public double DoorAngle => Angle(N("doorAngle", 0));

    /// <summary>The door frame's width, m.</summary>
    public double DoorFrame => Math.Clamp(N("doorFrame", 0.04), 0.0, 0.2);

    /// <summary>The frame's colour.</summary>
    public string FrameColor => C("frameColor", "#2b2f33");
    /// <summary>The tube's colour.</summary>
    public string TubeColor => C("tubeColor", "#bcd9e6");
    /// <summary>The cabin's colour.</summary>
    public string CabinColor => C("cabinColor", "#d4d8dc");
    /// <summary>polycarbonate or glass.</summary>
    public string TubeMaterial => S("tubeMaterial", TubeMaterials, "polycarbonate");

    /// <summary>A landing's own door angle from <c>doorAngles</c>. No entry means the common one.</summary>
    public double LandingAngle(string storeyId) =>
        a["doorAngles"] is JsonObject d && Json.Number(d[storeyId]) is { } v ? Angle(v) : DoorAngle;
    /// <summary>
    /// Maps any angle into [0, 360): -90 gives 270, and 450 gives 90.
    /// </summary>
    private static double Angle(double v) => (v % 360 + 360) % 360;

    /// <summary>The clearances the drive asks for, m.</summary>
    public (double Pit, double Head, double TubeInside, double TubeOutside) Clearances => Drive switch
    {
        "traction" => (0.15, 0.35, 0.40, 0.30),
        "mrl" => (0.15, 0.40, 0.40, 0.30),
        "hydraulic" => (0.15, 0.30, 0.40, 0.30),
        _ => (0.07, 0.12, 0.15, 0.08),
    };

    /// <summary>The least wall length the door needs where it opens, m.</summary>
    public double DoorWallNeed => DoorOpening == "centre"
        ? DoorPanels < 4 ? DoorWidth * 2 : DoorWidth * 1.5
        : DoorWidth * (1 + 1d / DoorPanels);

    /// <summary>Checks against EN 81 and the drive's limits — metres, m². Empty when it fits.</summary>
    public List<string> Checks(double travel)
    {
        // A vacuum lift has its own limits; the EN 81-20 area and person rules below are not
        // applied to it.
        if (Vacuum) return VacuumChecks(travel);
        var result = new List<string>();
        double area = CabinArea;
        if (area > En81.AreaForLoad(Load) + 1e-6)
            result.Add($"EN 81-20: a car of {F(area)} m² needs a rated load of at least {F0(En81.LoadForArea(area))} kg ({F0(Load)} kg allows {F(En81.AreaForLoad(Load))} m²).");
        // Compares against whole persons by load, so 8 persons with 600 kg (8 at 75 kg) passes but
        // 9 does not.
        if (Persons > Math.Floor(Load / 75d + 1e-9))
            result.Add($"EN 81-20: {Persons} persons need a rated load of {Persons * 75} kg.");
        if (En81.AreaForPersons(Persons) > area + 1e-6)
            result.Add($"EN 81-20: {Persons} persons need a car of {F(En81.AreaForPersons(Persons))} m².");
        if (En81.Accessible.TryGetValue(Accessible, out var acc))
        {
            // The 1e-6 tolerance keeps exactly minimum sizes such as 1.10 × 1.40 m from failing
            // through rounding.
            if (CabinWidth < acc.Width - 1e-6 || CabinDepth < acc.Depth - 1e-6)
                result.Add($"EN 81-70 {Accessible[..4] + " " + Accessible[4..]}: the car is at least {F0(acc.Width * 1000)} × {F0(acc.Depth * 1000)} mm.");
            if (DoorWidth < acc.Door - 1e-6)
                result.Add($"EN 81-70 {Accessible[..4] + " " + Accessible[4..]}: the door is at least {F0(acc.Door * 1000)} mm wide.");
        }
        if (DoorWidth > CabinWidth + 1e-6) result.Add("The door is wider than the car.");
        if (Drive == "hydraulic" && travel > 18) result.Add($"A hydraulic lift travels up to about 18 m; this one travels {F(travel)} m.");
        if (Drive == "home" && Speed > 0.150001) result.Add("A home lift (EN 81-41) runs at 0.15 m/s at most.");
        if (Drive == "home" && Load > 500) result.Add("A home lift (EN 81-41) carries up to about 500 kg.");
        // Reads the raw attribute because Counterweight already turns back into left for a through
        // car and could not show the conflict.
        if ((string?)a["counterweight"] == "back" && Through)
            result.Add("A through car keeps its counterweight at a side.");
        return result;
    }

    /// <summary>The vacuum lift's own limits: the tube, the door and the cabin in it.</summary>
    private List<string> VacuumChecks(double travel)
    {
        var result = new List<string>();
        // The door may take at most 90% of the tube's diameter: a 0.933 m tube allows about 840
        // mm.
        if (DoorWidth > TubeDiameter * 0.9) result.Add($"The door ({F0(DoorWidth * 1000)} mm) is wider than the tube allows ({F0(TubeDiameter * 900)} mm).");
        if (DoorHeight > CabinHeight + 1e-6) result.Add("The door is higher than the cabin.");
        if (Speed > 0.150001) result.Add("A vacuum lift (EN 81-41) runs at about 0.15 m/s at most.");
        if (Load > 250) result.Add($"Vacuum lifts carry up to about 250 kg (indicative).");
        if (travel > 15) result.Add($"Vacuum lifts travel up to about 15 m (indicative); this one travels {F(travel)} m.");
        // Only a cabin diameter given in the attrs is checked; CabinDiameter itself is clamped to
        // the tube less 80 mm, so the clamped value would never show the excess.
        if (Json.Number(a["cabinDiameter"]) is { } cd && cd > TubeDiameter - 0.08 + 1e-6)
            result.Add($"The cabin is at most {F0((TubeDiameter - 0.08) * 1000)} mm in this tube.");
        return result;
    }

    /// <summary>Suggested pit depth for a drive and speed, m, on whole 50 mm.</summary>
    public static double SuggestedPit(string drive, double speed) => R05(drive switch
    {
        "traction" => 1.2 + 0.25 * speed,
        "mrl" => 1.1 + 0.15 * speed,
        "hydraulic" => 1.2,
        "vacuum" => 0,
        _ => 0.15,
    });

    /// <summary>Suggested headroom for a drive and speed, m, on whole 50 mm.</summary>
    public static double SuggestedHeadroom(string drive, double speed) => R05(drive switch
    {
        "traction" => 3.4 + 0.3 * speed,
        "mrl" => 3.4 + 0.2 * speed,
        "hydraulic" => 3.5,
        "vacuum" => 2.4,
        _ => 2.5,
    });

    /// <summary>
    /// Rounds to the nearest 50 mm: 1.43 m gives 1.45 m.
    /// </summary>
    private static double R05(double v) => Math.Round(v * 20) / 20;

    /// <summary>
    /// Invariant culture keeps the decimal point a dot in the messages whatever the host's locale.
    /// </summary>
    private static string F(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);
    /// <summary>
    /// Whole numbers for kg and mm in messages, rounded with Math.Round's default to-even rule at
    /// .5.
    /// </summary>
    private static string F0(double v) => Math.Round(v).ToString(CultureInfo.InvariantCulture);
}
