/*
 * A staircase or ramp is held as an immutable record, alongside catalogue arrays of accepted
 * option strings, a library of named presets, derived IFC names and JSON round-tripping. Each
 * preset starts from one of three base factories (Default, Entrance or Ramp) and overrides a few
 * members with `with`, so every call returns a fresh record. From deserialises through the
 * ArchitectureJson context and rejects input that lacks a required sub-record. It then swaps any
 * unknown option string for a fallback and clamps numbers into fixed ranges, so later code sees
 * only catalogue values. ToJson goes the other way through the same context.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zensaren.Architecture.Stairs;

/// <summary>
/// Declarative description of a staircase/ramp.
/// </summary>
public sealed record StairSpec(string Kind, string Name, string Shape, string Turn, int Winders,
    double Width, double Gap, double LandingLength, StairRules Rules,
    StairConstruction Construction, StairFinish Finish, StairRailing Railing,
    double Slope = 0.06, double? Rise = null, double InnerRadius = 0.1, double? Sweep = null,
    double? SideWidth = null, StairPlanSymbols? Symbols = null,
    string RiseFrom = "below", double MaxRun = 9.0, int? WindersEnd = null, int Between = 0,
    double LandingWidth = 0.0, int? LandingRiser = null)
{
    // Catalogue. "winders" is a turn option (Turn = landing | winders), not a
    // shape; U with winders is an intermediate flight with two winder bands.
    public static readonly string[] Shapes = ["straight", "straight-landing", "l", "u", "spiral", "curved", "split"];
    /// <summary>
    /// The subset of Shapes a ramp may take; From turns any other ramp shape into
    /// "straight-landing", and PredefinedType has ramp values only for these four.
    /// </summary>
    public static readonly string[] RampShapes = ["straight", "straight-landing", "l", "u"];
    /// <summary>
    /// From replaces a RiseFrom outside this list with "below".
    /// </summary>
    public static readonly string[] RiseAnchors = ["below", "level"];
    /// <summary>
    /// Ramps are further limited to "rc" or "solid" in From; any unknown kind becomes "rc".
    /// </summary>
    public static readonly string[] Constructions = ["rc", "solid", "treads", "stringers"];
    /// <summary>
    /// From replaces a null or unlisted Railing.Style with "bar".
    /// </summary>
    public static readonly string[] RailingStyles = ["bar", "balusters", "glass", "cable", "panel"];
    /// <summary>
    /// For "l" and "u" shapes, Turn "winders" switches PredefinedType to the winding values; From
    /// replaces an unlisted Turn with "landing".
    /// </summary>
    public static readonly string[] Turns = ["landing", "winders"];
    /// <summary>
    /// From replaces an unlisted Railing.Sides with "none".
    /// </summary>
    public static readonly string[] Sides = ["none", "left", "right", "both"];

    /// <summary>
    /// Named configurations. Each is the record's declared default with one
    /// story layered on.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Func<StairSpec>> Library =
        new Dictionary<string, Func<StairSpec>>
        {
            // Straight concrete stair, balustrade left.
            ["concrete"] = () => Default("Concrete stair 100"),
            // Straight 0.45 m entrance steps.
            ["entrance"] = () => Entrance("Entrance steps"),
            // 180° dog-leg: two straights with no gap, one landing.
            ["dogleg"] = () => Default("Dog-leg stair") with { Shape = "u", Gap = 0 },
            // Quarter-turn winder: an L turning through three fans.
            ["winder"] = () => Default("Winder stair") with { Shape = "l", Turn = "winders", Winders = 3 },
            // Residential U with winders at the turn: 2 − 2(winders) − 1(between) − 1(winders) − 2.
            ["winder-u"] = () => Default("U stair with winders") with
            {
                Shape = "u",
                Turn = "winders",
                Winders = 2,
                WindersEnd = 2,
                Between = 1,
                Width = 0.9,
            },
            // Spiral: 0.80 m steel treads, oak finish, balusters right.
            ["spiral"] = () =>
            {
                // Construction, Finish and Railing are built as new records here rather than
                // copied from Default's, so none of Default's values for them carry over.
                var spec = Default("Spiral stair") with
                {
                    Shape = "spiral",
                    Width = 0.8,
                    InnerRadius = 0.12,
                    Construction = new StairConstruction("treads", 0.05, 0.05, "Steel"),
                    Finish = new StairFinish(0.0, "Oak", 0.02),
                    Railing = new StairRailing("right", 0.9, 0.04, 0.02, 1.2, "balusters", "round"),
                };
                return spec;
            },
            // Curved quarter-turn, radius 1.5 m, 1.2 m treads, glass rails both sides.
            ["curved"] = () => Default("Curved stair") with
            {
                Shape = "curved",
                InnerRadius = 1.5,
                Width = 1.2,
                Railing = new StairRailing("both", 0.9, 0.05, 0.03, 1.2, "glass", "round"),
            },
            // Cantilever: a line of oak slabs (no stringer face), right glass.
            ["cantilever"] = () =>
            {
                // Shape stays Default's "straight"; only the construction, finish and railing
                // change.
                var spec = Default("Cantilever stair") with
                {
                    Construction = new StairConstruction("treads", 0.08, 0.15, "Oak"),
                    Finish = new StairFinish(0.0, "Oak", 0.0),
                    Railing = new StairRailing("right", 0.9, 0.04, 0.03, 1.2, "glass", "round"),
                };
                return spec;
            },
            // Split stair, 1.6 m wide, balusters both sides.
            ["split"] = () => Default("Split stair") with
            {
                Shape = "split",
                Width = 1.6,
                Gap = 0.1,
                Railing = new StairRailing("both", 0.9, 0.05, 0.04, 1.2, "balusters", "round"),
            },
            // Straight accessibility ramp, 6 % with landings.
            ["ramp"] = () => Ramp("Ramp 6 %"),
            // Switchback U ramp honouring a 6 m flight-length limit.
            ["switchback-ramp"] = () => Ramp("Switchback ramp") with { Shape = "u", MaxRun = 6 },
            // Short straight 0.45 m entrance ramp in solid concrete.
            ["entrance-ramp"] = () =>
            {
                // Ramp's "straight-landing" is overridden to "straight", and Rise is set to 0.45
                // where Ramp leaves it null.
                var spec = Ramp("Entrance ramp") with
                {
                    Shape = "straight",
                    Rise = 0.45,
                    Construction = new StairConstruction("solid", 0.2, 0.2, "Concrete"),
                };
                return spec;
            },
        };

    /// <summary>
    /// Baseline for most presets; Rise stays null and every parameter not passed keeps its declared
    /// default.
    /// </summary>
    public static StairSpec Default(string name = "Concrete stair 100") => new(
        Kind: "stair", Name: name, Shape: "straight", Turn: "landing",
        Winders: 3, Width: 1.0, Gap: 0.0, LandingLength: 0.0,
        Rules: StairRules.Residential,
        Construction: new StairConstruction("rc", LandingThickness: 0.15, Waist: 0.15, Concrete: "Reinforced concrete"),
        Finish: new StairFinish(0.03, "Stone", 0.02),
        Railing: new StairRailing("left", 0.9, 0.04, 0.03, 1.2),
        Slope: 0.06);

    /// <summary>0.45 m entrance steps, no balustrade.</summary>
    public static StairSpec Entrance(string name = "Entrance steps") => new(
        Kind: "stair", Name: name, Shape: "straight", Turn: "landing",
        Winders: 3, Width: 2.0, Gap: 0.0, LandingLength: 0.0,
        Rules: StairRules.Entrance,
        Construction: new StairConstruction("solid", LandingThickness: 0.15, Waist: 0.15, Concrete: "Concrete"),
        Finish: new StairFinish(0.03, "Stone", 0.02),
        Railing: new StairRailing("none", 0.9, 0.04, 0.03, 1.2),
        Slope: 0.06, Rise: 0.45);

    /// <summary>A 6 % ramp with landings, rails both sides.</summary>
    public static StairSpec Ramp(string name = "Ramp 6 %") => new(
        Kind: "ramp", Name: name, Shape: "straight-landing", Turn: "landing",
        Winders: 3, Width: 1.2, Gap: 0.1, LandingLength: 1.5,
        Rules: StairRules.Ramp,
        Construction: new StairConstruction("rc", LandingThickness: 0.2, Waist: 0.2, Concrete: "Reinforced concrete"),
        Finish: new StairFinish(0.03, "Stone", 0.0),
        Railing: new StairRailing("both", 0.9, 0.04, 0.03, 1.2, "bar", "square", 0.11, 0.05, 0.3),
        Slope: 0.06);

    /// <summary>
    /// Exact string test; after From, Kind is only "ramp" or "stair".
    /// </summary>
    public bool IsRamp => Kind == "ramp";
    /// <summary>
    /// IFC entity names for the type object and the element, both chosen by IsRamp.
    /// </summary>
    public string TypeClass => IsRamp ? "IfcRampType" : "IfcStairType";
    public string ElementClass => IsRamp ? "IfcRamp" : "IfcStair";

    /// <summary>IfcRampType / IfcStairType predefined value.</summary>
    public string PredefinedType => IsRamp ? Shape switch
    {
        "straight" => "STRAIGHT_RUN_RAMP",
        "straight-landing" => "TWO_STRAIGHT_RUN_RAMP",
        "l" => "QUARTER_TURN_RAMP",
        "u" => "HALF_TURN_RAMP",
        _ => "NOTDEFINED",
    } : Shape switch
    {
        "straight" => "STRAIGHT_RUN_STAIR",
        "straight-landing" => "TWO_STRAIGHT_RUN_STAIR",
        "l" => Turn == "winders" ? "QUARTER_WINDING_STAIR" : "QUARTER_TURN_STAIR",
        "u" => Turn == "winders" ? "HALF_WINDING_STAIR" : "HALF_TURN_STAIR",
        "spiral" => "SPIRAL_STAIR",
        "curved" => "CURVED_RUN_STAIR",
        "split" => "DOUBLE_RETURN_STAIR",
        _ => "NOTDEFINED",
    };

    /// <summary>
    /// True for "l" and "u" whatever Turn says; winders and landings both count.
    /// </summary>
    public bool Turns_ => Shape is "l" or "u";
    /// <summary>
    /// True only for "spiral" and "curved", the two shapes with an InnerRadius-based plan.
    /// </summary>
    public bool Round => Shape is "spiral" or "curved";

    /// <summary>
    /// The record serialises as a JSON object, so the cast and null-forgiving operator hold for any
    /// spec.
    /// </summary>
    public JsonObject ToJson() => (JsonObject)JsonSerializer.SerializeToNode(this, ArchitectureJson.Default.StairSpec)!;

    /// <summary>
    /// Returns null for a null node, a missing Name or sub-record, or a JsonException; otherwise it
    /// returns a normalised copy.
    /// </summary>
    public static StairSpec? From(JsonNode? node)
    {
        try
        {
            // Deserialisation does not enforce non-nullable references, so the null checks on the
            // next line are needed to catch absent properties.
            var spec = node is null ? null : JsonSerializer.Deserialize(node, ArchitectureJson.Default.StairSpec);
            if (spec is null || spec.Name is null || spec.Rules is null || spec.Construction is null
                || spec.Finish is null || spec.Railing is null) return null;
            // Each correction makes a new record with `with`. Shape is checked against the full
            // catalogue first; the ramp-only check later narrows it further. For example, a ramp
            // with "spiral" passes here and then becomes "straight-landing", while a ramp with
            // "zigzag" becomes "straight" here and keeps it.
            if (!Shapes.Contains(spec.Shape)) spec = spec with { Shape = "straight" };
            if (!Turns.Contains(spec.Turn)) spec = spec with { Turn = "landing" };
            if (!Sides.Contains(spec.Railing.Sides)) spec = spec with { Railing = spec.Railing with { Sides = "none" } };
            if (spec.Railing.Style is null || !RailingStyles.Contains(spec.Railing.Style))
                spec = spec with { Railing = spec.Railing with { Style = "bar" } };
            if (spec.Railing.Profile is not ("square" or "round"))
                spec = spec with { Railing = spec.Railing with { Profile = "square" } };
            if (!Constructions.Contains(spec.Construction.Kind))
                spec = spec with { Construction = spec.Construction with { Kind = "rc" } };
            // MinRisers below 1 is raised to 1.
            if (spec.Rules.MinRisers < 1) spec = spec with { Rules = spec.Rules with { MinRisers = 1 } };
            // Symbols is rewritten only if AboveCut or Break is unlisted; a valid member keeps its
            // value and only the bad one falls back ("dashed" or "zigzag").
            if (spec.Symbols is { } sym && (!StairPlan.AboveModes.Contains(sym.AboveCut)
                || !StairPlan.BreakStyles.Contains(sym.Break)))
                spec = spec with { Symbols = sym with
                {
                    AboveCut = StairPlan.AboveModes.Contains(sym.AboveCut) ? sym.AboveCut : "dashed",
                    Break = StairPlan.BreakStyles.Contains(sym.Break) ? sym.Break : "zigzag",
                } };
            // Tests the raw Kind before it is normalised below, which gives the same result
            // because only the exact "ramp" stays a ramp.
            if (spec.Kind == "ramp" && !RampShapes.Contains(spec.Shape))
                spec = spec with { Shape = "straight-landing" };
            // A ramp with "treads" or "stringers" becomes "rc"; stairs keep any listed
            // construction.
            if (spec.Kind == "ramp" && spec.Construction.Kind is not ("rc" or "solid"))
                spec = spec with { Construction = spec.Construction with { Kind = "rc" } };
            // Final normalisation: any Kind other than "ramp" becomes "stair", and numbers are
            // clamped. For example, Winders 0 becomes 1, Width 0.3 becomes 0.5 and Slope 0.9
            // becomes 0.5. Optional values at zero or below become null (Rise −1, LandingRiser 0),
            // and positive ones are clamped, so Sweep 5 becomes 10. WindersEnd keeps null but has
            // no lower cut-off to null, so −3 becomes 1.
            return spec with
            {
                Kind = spec.Kind == "ramp" ? "ramp" : "stair",
                RiseFrom = RiseAnchors.Contains(spec.RiseFrom) ? spec.RiseFrom : "below",
                MaxRun = Math.Clamp(spec.MaxRun, 0, 100),
                Slope = Math.Clamp(spec.Slope, 0.005, 0.5),
                Winders = Math.Clamp(spec.Winders, 1, 6),
                WindersEnd = spec.WindersEnd is { } we ? Math.Clamp(we, 1, 6) : null,
                Between = Math.Clamp(spec.Between, 0, 12),
                Width = Math.Clamp(spec.Width, 0.5, 5),
                Gap = Math.Clamp(spec.Gap, 0, 2),
                LandingLength = Math.Max(0, spec.LandingLength),
                LandingWidth = Math.Max(0, spec.LandingWidth),
                LandingRiser = spec.LandingRiser is > 0 and var lr ? Math.Clamp(lr, 1, 60) : null,
                Rise = spec.Rise is > 0 and var rr ? Math.Clamp(rr, 0.05, 10) : null,
                InnerRadius = Math.Clamp(spec.InnerRadius, 0.03, 20),
                Sweep = spec.Sweep is > 0 and var sw ? Math.Clamp(sw, 10, 1440) : null,
                SideWidth = spec.SideWidth is > 0 and var sd ? Math.Clamp(sd, 0.5, 5) : null,
            };
        }
        catch (JsonException) { return null; }
    }
}
