using System;
using System.Linq;
using Zensaren.Geometry;
using Zensaren.Drawing;
using Zensaren.Model;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zensaren.Architecture;

/// <summary>
/// A window or a door, described by its size and construction. This is one object for both,
/// because the two share almost everything: a rectangle bounded by a frame section, divided by
/// muntins into panes, with sashes in the openable ones, boarded below the glass when there is a
/// sill and boarded entirely when there is not. The model's parametric family holds the parameters
/// and builds this; this class owns the geometry.
///
/// Sizes are in metres, which is what the parameters say.
/// </summary>
public sealed record JoinerySpec(
    string? Kind,                   // "window" or "door": which family type this is
    string Name,
    string Mark,                  // the schedule's label for it: W1, D3
    double Width,
    double Height,
    double SillHeight,            // the bottom of the opening above the floor: 0 for a door
    JoineryFrame Frame,
    JoinerySash Sash,
    double[] Columns,             // the fractions of the width taken by each column of glass
    double[] Rows,
    JoineryPanel[] Panels,
    JoineryBoard Board,
    double Threshold,
    JoineryColors Colors,
    bool IsExternal,
    double? ThermalTransmittance = null,
    LintelRule? Lintel = null,
    JoineryDetails? Details = null,
    JoineryShape? Shape = null,
    JoineryMuntins? Muntins = null,
    JoineryHardware? Hardware = null,
    JoineryMaterials? Materials = null,
    JoineryBay? Bay = null,
    JoineryProfile? Profile = null,
    string? Style = null,
    // The frame and the sashes as a named profile. When present, the section's width and depth
    // replace the spec's frame and sash when it is read.
    JsonObject? FrameSection = null,
    JsonObject? SashSection = null,
    // Where it stands in the wall of the model it was placed into: From "centre" measures from the
    // wall's centre line, From "interior" or "core" from its inner face or its core. Null keeps the model
    // view's frame.
    JoineryPosition? Position = null,
    JoineryFrameless? Frameless = null,
    // Internal divisions: offsets across and down.
    double?[]? Mullions = null,
    double?[]? Transoms = null,
    JoineryMeeting? Meeting = null,            // an opening pair: how the leaves meet, which leaf is the active one
    JoineryGarage? Garage = null,              // a sectional overhead door: the panel depth, and the lintel above the opening it leaves
    bool? ThresholdInPlan = null,              // the ring over the looped threshold across the opening, in plan; null means a door's
    bool? SillsInPlan = null                   // the ring over the sill across the hole the jambs make, in plan; null means a window's
)
{
    /// <summary>
    /// The default window family type. A door is much the same parameters with the sill at the
    /// floor, on the same object.
    /// </summary>
    public static JoinerySpec DefaultWindow(string name = "Window") => new(
        "window", name, "W", 1.2, 1.5, 0.9,
        new JoineryFrame(0.070, 0.06, 0.08, 0.08, 0.0),
        new JoinerySash(0.07, 0.08, 0.04, 0.024),
        new[] { 1.0, 1.0 }, new[] { 1.0 },
        // Two openable sashes, in the same order as the columns they sit in.
        new[] { new JoineryPanel(0, 0, "tilt-turn-left", 1, 1), new JoineryPanel(1, 0, "side-right", 1, 1) },
        new JoineryBoard(0.20, 0.05),
        0.0,
        new JoineryColors("#f2f2f2", "#9cc8e8", "#c8a27a"),
        true, 1.1);

    // The door has no board, a 0.02 threshold, is internal and has no thermal transmittance.
    public static JoinerySpec DefaultDoor(string name = "Door") => new(
        "door", name, "D", 0.9, 2.1, 0.0,
        new JoineryFrame(0.10, 0.05, 0.06, 0.06, 0.0),
        new JoinerySash(0.10, 0.06, 0.04, 0.024),
        new[] { 1.0 }, new[] { 1.0 },
        new[] { new JoineryPanel(0, 0, "swing-left", 1, 1) },
        new JoineryBoard(0.0, 0.0),
        0.02,
        new JoineryColors("#e8e8e8", "#9cc8e8", "#c8a27a"),
        false);

    /// <summary>
    /// Whether this is the door family type. The difference between the two is mostly where the
    /// sill is and whether there is one, which the parameters already say; Kind lets the object
    /// record what it was built as, so that a schedule can tell them apart without inferring it.
    /// </summary>
    public bool IsDoor => Kind == "door";

    /// <summary>
    /// The same spec standing in a wall. `from` is "centre" (the frame's centre line is so many
    /// off the wall's centre line), "interior" (measured from the wall's inner face, towards the
    /// side the spec names) or "core" (measured from the core layers; if no layer is a core the
    /// exterior face stands in, as it does for any other value). It is the frame that moves,
    /// because that is what the wall must support; the glass, the sashes and the hardware are all
    /// drawn from it. Returns this unchanged when the wall's section cannot be measured.
    /// </summary>
    public JoinerySpec Positioned(IModelView m, Entity wall, JoineryPosition? own, bool flipSide)
    {
        // A position passed in takes precedence over the one the spec carries.
        var p = own ?? Position;
        if (p == null) return this;
        double offset;
        if (p.From == "centre")
        {
            // A positive centre distance becomes a negative frame offset, so the sign runs
            // opposite to the distance given.
            offset = -p.Distance;
        }
        else
        {
            // Everything below is in the wall's own frame: X is across it, with `centre` the wall's
            // centre line and `sy` which way the object's side is.
            var bands = Walls.Section(m, wall).Where(b => b.To - b.From > 1e-9).ToList();
            // Zero-thickness bands were dropped above, so a wall with no measurable layer leaves
            // the spec as it is.
            if (bands.Count == 0) return this;
            // The centre is the midpoint of the outermost band edges. Bands spanning 0 to 0.3 put
            // it at 0.15.
            var centre = (bands.Min(b => b.From) + bands.Max(b => b.To)) / 2.0;
            var sy = flipSide ? -1 : 1;
            // This maps a wall coordinate to its signed distance from the centre line, mirrored
            // when the side is flipped. With centre 0.15, w 0.05 and sy 1, it gives 0.10.
            double F(double w) => sy * (centre - w);
            // The larger of a band's two mapped edges is the one towards the exterior side.
            double Exterior(Walls.Band b) => Math.Max(F(b.From), F(b.To));
            // The smaller mapped edge is the one towards the interior side.
            double Interior(Walls.Band b) => Math.Min(F(b.From), F(b.To));
            double Core(Walls.Band b) => Math.Max(F(b.From), F(b.To));
            if (p.From == "interior")
            {
                // The frame's centre sits half its depth in from the interior face plus the
                // distance, and a frameless spec uses its glass thickness instead. With the
                // interior at -0.15, a distance of 0.05 and a depth of 0.07, the offset is -0.065.
                return this with { Frame = Frame with { Offset = bands.Min(Interior) + p.Distance + (Frameless?.Glass ?? Frame.Depth) / 2 } };
            }
            // This is null for any value but "core", and an empty core list also falls back to the
            // exterior face.
            var c = p.From == "core" ? bands.Where(b => b.Core).ToList() : null;
            // The core's outer edge or the exterior face, less the distance, less half the depth.
            // With the face at 0.15, a distance of 0.02 and a depth of 0.07, the offset is 0.095.
            offset = (c is { Count: > 0 } ? c.Max(Core) : bands.Max(Exterior)) - p.Distance - (Frameless?.Glass ?? Frame.Depth) / 2;
        }
        return this with { Frame = Frame with { Offset = offset } };
    }

    /// <summary>
    /// The JSON shape the model stores against a window or a door.
    /// </summary>
    public JsonObject ToJson()
    {
        // Serializing a record through its type info always gives an object node, hence the cast
        // and the null-forgiving operator.
        return (JsonObject)System.Text.Json.JsonSerializer.SerializeToNode(this, ArchitectureJson.Default.JoinerySpec)!;
    }

    /// <summary>
    /// Null where the stored value is not of this shape or misses parts of it.
    /// </summary>
    public static JoinerySpec? From(JsonNode? node)
    {
        try
        {
        // A null node yields a null spec, which the check below rejects.
        var spec = node != null ? JsonSerializer.Deserialize(node, ArchitectureJson.Default.JoinerySpec) : null;
        // Deserializing does not enforce the non-null annotations, so parts missing from the JSON
        // arrive as null and are rejected here.
        if (spec is not { Kind: not null, Name: not null, Mark: not null, Frame: not null, Sash: not null, Columns: not null, Rows: not null, Panels: not null, Board: not null, Colors: not null })
        {
            return null;
        }

        // A named profile is the truer dimensions for the frame and the sashes: where one is given
        // its width and depth replace the rectangle's.
        if (spec.FrameSection is { } f && Json.Number(f["width"]) is { } fw && Json.Number(f["depth"]) is { } fd)
        {
            // Width and depth must both read as numbers, or the frame keeps its own values.
            spec = spec with { Frame = spec.Frame with { Width = fw, Depth = fd } };
        }

        if (spec.SashSection is { } s && Json.Number(s["width"]) is { } sw && Json.Number(s["depth"]) is { } sd)
        {
            // The same rule holds for the sash: both numbers or neither.
            spec = spec with { Sash = spec.Sash with { Width = sw, Depth = sd } };
        }

        // The glass thickness is the build-up's overall thickness (see GlazingBuildUp): where the
        // glazing parses as a build-up, its thickness replaces the sash's. Otherwise the sash keeps
        // what it carried.
        var buildUp = GlazingBuildUp.Parse(spec.Sash.Glazing);
        // Rounding to 5 places keeps summed layer thicknesses from carrying float noise into the
        // stored value.
        if (buildUp != null) spec = spec with { Sash = spec.Sash with { GlassThickness = Math.Round(buildUp.Thickness, 5) } };

        return spec;
        }
        catch (JsonException)
        {
            // Malformed JSON gives null like any other wrong shape, while other exceptions still
            // propagate.
            return null;
        }
    }
}
