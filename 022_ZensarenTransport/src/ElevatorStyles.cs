/*
 * Holds a fixed catalogue of preset lifts: each entry pairs an id, label, picker group and
 * description with a JsonObject of field values, built by one of two helpers. V makes vacuum tubes
 * under the group "Vacuum" with one shared set of sizes and colours, varying only tube diameter,
 * load, persons, door width and door kind; S makes the rest and derives some values from drive and
 * speed. Find scans All in order and returns the first entry whose id matches, or null when none
 * does. Static initializers run in textual order, so VacuumFields must stay above Fields, whose
 * collection expression spreads it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Zensaren.Transport;

/// <summary>A catalogue of ready-made lifts the user opens and tunes, so no one starts
/// from a blank page.</summary>
public static class ElevatorStyles
{
    /// <summary>The fields a named vacuum lift keeps.</summary>
    public static readonly string[] VacuumFields =
    [
        "tubeDiameter", "cabinDiameter", "tubeMaterial", "columns", "columnSize", "ringBeamHeight", "headUnitHeight", "baseRingHeight",
        "doorKind", "doorAngle", "doorFrame", "cabinDoor", "frameColor", "tubeColor", "cabinColor"
    ];

    /// <summary>All fields a style may set: the general ones followed by the vacuum ones.</summary>
    public static readonly string[] Fields = [.. new List<string>
    {
        "drive", "load", "persons", "speed", "cabinWidth", "cabinDepth", "cabinHeight", "glass", "entrances",
        "doorWidth", "doorHeight", "doorOpening", "doorPanels", "counterweight", "accessible",
        "pit", "headroom", "machineRoom", "shaftThickness", "shaftGlass", "fireFighting", "fireExit",
    }, .. VacuumFields];

    /// <summary>One named vacuum tube (EN 81-41 covers pneumatic lifts): the tube is the
    /// shaft, the hood atop it the machine; the sizes are indicative figures.</summary>
    private static ElevatorStyle V(string id, string label, string description,
        double tube, double load, int persons, double door, string doorKind)
        => new(id, label, "Vacuum", description, new JsonObject
        {
            ["drive"] = "vacuum", ["load"] = load, ["persons"] = persons, ["speed"] = 0.15,
            ["cabinHeight"] = 2.05, ["doorWidth"] = door, ["doorHeight"] = 1.95,
            ["accessible"] = "none", ["fireFighting"] = false, ["fireExit"] = false,
            ["tubeDiameter"] = tube, ["tubeMaterial"] = "polycarbonate",
            ["columns"] = 4, ["columnSize"] = 0.05, ["ringBeamHeight"] = 0.20, ["headUnitHeight"] = 0.55, ["baseRingHeight"] = 0.08,
            ["doorKind"] = doorKind, ["doorAngle"] = 0, ["doorFrame"] = 0.04,
            ["cabinDoor"] = "sliding",
            ["frameColor"] = "#2b2f33", ["tubeColor"] = "#bcd9e6", ["cabinColor"] = "#d4d8dc",
        });

    /// <summary>
    /// Builds a non-vacuum style from arguments that fill the fields in order. The calls here pass
    /// the options by position, so setting entrances means also passing cw, accessible, glass and
    /// shaftGlass first, as the hospital entry does. The machine room is "top" for traction,
    /// "beside" for hydraulic and "none" for any other drive, such as mrl or home. Shaft thickness
    /// is 0.05 whenever shaftGlass is set, else 0.15 for home and 0.2 otherwise, so the panoramic
    /// entry gets 0.05 and the home entry 0.15. Pit and headroom come from ElevatorSpec, and no
    /// vacuum field is set.
    /// </summary>
    private static ElevatorStyle S(string id, string label, string group, string description,
        string drive, double load, int persons, double w, double d, double h,
        double door, double doorH, string opening, int panels, double speed,
        string cw = "left", string accessible = "none", bool glass = false, bool shaftGlass = false,
        string entrances = "front")
        => new(id, label, group, description, new JsonObject
        {
            ["drive"] = drive, ["load"] = load, ["persons"] = persons, ["speed"] = speed,
            ["cabinWidth"] = w, ["cabinDepth"] = d, ["cabinHeight"] = h, ["glass"] = glass,
            ["entrances"] = entrances,
            ["doorWidth"] = door, ["doorHeight"] = doorH, ["doorOpening"] = opening, ["doorPanels"] = panels,
            ["counterweight"] = cw, ["accessible"] = accessible,
            ["pit"] = ElevatorSpec.SuggestedPit(drive, speed),
            ["headroom"] = ElevatorSpec.SuggestedHeadroom(drive, speed),
            ["machineRoom"] = drive switch { "traction" => "top", "hydraulic" => "beside", _ => "none" },
            ["shaftThickness"] = shaftGlass ? 0.05 : (drive == "home" ? 0.15 : 0.2), ["shaftGlass"] = shaftGlass,
            ["fireFighting"] = false, ["fireExit"] = false,
        });

    /// <summary>The catalogue in the order a picker shows it.</summary>
    public static readonly IReadOnlyList<ElevatorStyle> All =
    [
        S("residential-small", "Small residential", "Passenger", "3–4 persons, 250–320 kg: a small block of flats.",
          "mrl", 320, 4, 0.90, 1.00, 2.1, 0.70, 2.00, "side", 2, 1.00),
        S("passenger-standard", "Standard passenger", "Passenger", "6 persons, 450 kg: EN 81-20 allows 1.30 m², so 1000 × 1250 (EN 81-70 type 1).",
          "mrl", 450, 6, 1.00, 1.25, 2.2, 0.80, 2.00, "side", 2, 1.00, "left", "type1"),
        S("passenger-medium", "Medium passenger", "Passenger", "8 persons, 630 kg: the usual lift of flats and offices.",
          "traction", 630, 8, 1.10, 1.40, 2.2, 0.80, 2.00, "side", 2, 1.00),
        S("passenger-large", "Large passenger", "Passenger", "10 persons, 800 kg: EN 81-20 allows 2.00 m², so 1350 × 1400.",
          "traction", 800, 10, 1.35, 1.40, 2.3, 0.90, 2.10, "centre", 2, 1.00),
        S("heavy-duty", "Heavy-duty passenger", "Passenger", "13 persons, 1000 kg: offices, hotels, busy buildings.",
          "traction", 1000, 13, 1.60, 1.40, 2.3, 1.10, 2.10, "centre", 2, 1.60),
        S("accessible", "Wheelchair-accessible", "Accessible", "EN 81-70 type 2: a wheelchair user and a companion, door 900.",
          "mrl", 630, 8, 1.10, 1.40, 2.2, 0.90, 2.00, "side", 2, 1.00, "left", "type2"),
        S("hospital", "Hospital bed lift", "Special", "A bed and its attendants; 1400 × 2400 or 1500 × 2300 need 1500–1600 kg.",
          "traction", 1275, 17, 1.20, 2.30, 2.3, 1.10, 2.10, "side", 3, 1.00, "left", "none", false, false, "through"),
        S("goods", "Goods lift", "Goods", "1000–2000 kg, slow, a wide door; persons may travel with the goods.",
          "traction", 2000, 26, 1.50, 2.70, 2.3, 1.50, 2.30, "side", 2, 0.50, "left", "none", false, false),
        S("hydraulic", "Hydraulic (low-rise)", "Special", "250–1000 kg, up to about 18 m: its power unit in a room beside the shaft.",
          "hydraulic", 630, 8, 1.10, 1.40, 2.2, 0.80, 2.00, "side", 2, 0.63, "left", "none", false),
        S("mrl", "Machine-room-less (MRL)", "Passenger", "320–1600 kg, the machine in the shaft's headroom; a stretcher fits.",
          "mrl", 1000, 13, 1.10, 2.10, 2.2, 0.90, 2.10, "side", 2, 1.00),
        S("panoramic", "Panoramic glass", "Special", "4–13 persons: a glass car in a glass shaft, a centre door.",
          "mrl", 630, 8, 1.10, 1.40, 2.2, 0.80, 2.00, "centre", 2, 1.00, "left", "none", true, true),
        S("home", "Home lift", "Home", "2–4 persons, 0.15 m/s (EN 81-41), a shallow pit, no machine room.",
          "home", 250, 3, 0.80, 0.95, 2.0, 0.70, 2.00, "side", 2, 0.15, "left", "none", false, false),
        V("vacuum-750", "Vacuum lift, one person", "A circular pneumatic lift for one person: a tube of 750 mm, no shaft, no pit (indicative values).", 0.75, 160, 1, 0.52, "sliding"),
        V("vacuum-933", "Vacuum lift, two persons", "A circular pneumatic lift for two persons: a tube of 933 mm, no shaft, no pit (indicative values).", 0.933, 205, 2, 0.60, "sliding"),
        V("vacuum-1300", "Vacuum lift, wheelchair", "A circular pneumatic lift for a wheelchair and a companion: a tube of 1300 mm, a swing door (indicative values).", 1.30, 240, 2, 0.80, "swing"),
    ];

    /// <summary>The style with this id, or null.</summary>
    public static ElevatorStyle Find(string id) => All.FirstOrDefault(s => s.Id == id);
}
