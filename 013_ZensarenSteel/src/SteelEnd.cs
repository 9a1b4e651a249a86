using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;
using static System.Math;

namespace Zensaren.Steel;

/// <summary>
/// How a member meets the rest of the work, set at its ends. A cut with a <b>ref</b>
/// is a <i>connection</i>: it names the member it meets.
/// </summary>
public sealed record SteelEnd(double Extension = 0, string Cut = "square", double PlanAngle = 0,
    double ElevAngle = 0, string? Ref = null,
    // An end may be cut out along its top or bottom flange over a length and a depth.
    double CopeLength = 0, double CopeDepth = 0, bool CopeTop = false, bool CopeBottom = false)
{
    public const string Key = "steelEnds";

    public static readonly SteelEnd Square = new();
    public static readonly string[] Cuts = ["square", "plane", "mitre", "fit"];

    /// <summary>This end is cut away along its flange.</summary>
    public bool Coped => CopeLength > 0 && CopeDepth > 0 && (CopeTop || CopeBottom);

    /// <summary>Whether the cut makes a connection with another member.</summary>
    public bool Refers => Cut is ("mitre" or "fit") && !string.IsNullOrEmpty(Ref);

    public JsonObject ToJson()
    {
        var j = new JsonObject { ["cut"] = Cut };
        if (Extension != 0) j["extension"] = Extension;
        // Angles are written only for a plane cut; for other cuts they are not stored.
        if (Cut == "plane") { j["planAngle"] = PlanAngle; j["elevAngle"] = ElevAngle; }
        // A ref is written only for a mitre or fit, so a ref kept on another cut is dropped on
        // save.
        if (Ref != null && Cut is ("mitre" or "fit")) j["ref"] = Ref;
        // Cope values are written only when all of them make an actual cut, so a zero length or
        // depth leaves no trace.
        if (Coped) { j["copeLength"] = CopeLength; j["copeDepth"] = CopeDepth; j["copeTop"] = CopeTop; j["copeBottom"] = CopeBottom; }
        return j;
    }

    /// <summary>Read an end. Lenient, since a model is read more often than it is written.</summary>
    public static SteelEnd From(JsonNode? n)
    {
        if (n is not JsonObject o) return Square;
        // An unknown or missing cut reads as square rather than failing.
        string cut = (string?)o["cut"] is string c && Cuts.Contains(c) ? c : "square";
        return new SteelEnd(Json.Number(o["extension"]) ?? 0,
            cut, Json.Number(o["planAngle"]) ?? 0, Json.Number(o["elevAngle"]) ?? 0,
            (string?)o["ref"],
            Max(0, Json.Number(o["copeLength"]) ?? 0), Max(0, Json.Number(o["copeDepth"]) ?? 0),
            ReadBool(o["copeTop"]), ReadBool(o["copeBottom"]));
    }

    /// <summary>Read a command's input: like <see cref="From"/>, but a connection names
    /// its member.</summary>
    public static SteelEnd Parse(JsonNode? n)
    {
        // The unknown cut is rejected here, before From would quietly turn it square.
        if (n is JsonObject o && (string?)o["cut"] is string c && !Cuts.Contains(c))
            throw new CommandException($"An end is cut square, by a plane, mitred or fitted, not „{c}”.");
        var e = From(n);
        // An angle of exactly 80 or −80 is refused; 79.9 passes.
        if (Abs(e.PlanAngle) >= 80 || Abs(e.ElevAngle) >= 80)
            throw new CommandException("An end's cut turns less than 80° from square.");
        if (e.Cut is ("mitre" or "fit") && string.IsNullOrEmpty(e.Ref))
            throw new CommandException("A mitred or fitted end names the member it meets.");
        return e;
    }

    public static (SteelEnd Start, SteelEnd End) Of(Entity e)
    {
        if (e.Attrs[Key] is not JsonObject o) return (Square, Square);
        return (From(o["start"]), From(o["end"]));
    }

    public static JsonObject Json2(SteelEnd start, SteelEnd end) => new()
    { ["start"] = start.ToJson(), ["end"] = end.ToJson() };

    /// <summary>
    /// Only a JSON true counts; a string "true", a number or a missing value reads as false.
    /// </summary>
    internal static bool ReadBool(JsonNode? x) => x is JsonValue v && v.TryGetValue(out bool b) && b;
}
