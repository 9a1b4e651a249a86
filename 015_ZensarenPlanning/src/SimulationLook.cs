using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Planning;

/// <summary>The simulation's L0 colours and toggles, read from the
/// schedule's «simulation» attribute. Until a designer sets one, the defaults
/// this class carries apply.</summary>
public sealed record SimulationLook(
    string Active,
    string Demolishing,
    string Temporary,
    string Planned,
    bool Ghosts,
    bool HideUnlinked,
    bool Layers,
    string Late = "#c2255c",
    string Ahead = "#2f9e44",
    bool Compare = true)
{
    /// <summary>The defaults until a designer sets otherwise.</summary>
    public static readonly SimulationLook Default = new(
        "#e8a33d", "#d64545", "#3d8fd6", "#b8c0c8",
        false, false, true, "#c2255c", "#2f9e44");

    /// <summary>Reads the look back — written by a previous session.</summary>
    public static SimulationLook Read(JsonNode? n)
    {
        // Null, or any node that is not an object, such as an array, yields the defaults whole.
        if (n is not JsonObject o)
            return Default;

        SimulationLook d = Default;
        // A stored colour is lower-cased, so "#C2255C" reads back as "#c2255c"; one that fails to
        // read takes the default.
        static string Color(JsonNode? n, string fallback)
            => HexColor.Read(n) is { } c ? c.ToLowerInvariant() : fallback;

        // Fields missing from the stored object fall back one by one to the defaults, so a look
        // saved before late, ahead or compare existed still reads in full.
        return new SimulationLook(
            Color(o["active"], d.Active),
            Color(o["demolishing"], d.Demolishing),
            Color(o["temporary"], d.Temporary),
            Color(o["planned"], d.Planned),
            (string?)o["plannedMode"] == "ghost",
            (string?)o["unlinked"] == "hide",
            o["layers"] is JsonValue lv && lv.TryGetValue<bool>(out bool b) ? b : d.Layers,
            Color(o["late"], d.Late),
            Color(o["ahead"], d.Ahead),
            o["compare"] is JsonValue cv && cv.TryGetValue<bool>(out bool cmp) ? cmp : d.Compare);
    }

    /// <summary>The look as the schedule stores it — the shape <see cref="Read"/> reads.</summary>
    public JsonObject ToJson() => new()
    {
        ["active"] = Active,
        ["demolishing"] = Demolishing,
        ["temporary"] = Temporary,
        ["planned"] = Planned,
        ["plannedMode"] = Ghosts ? "ghost" : "hide",
        ["unlinked"] = HideUnlinked ? "hide" : "show",
        ["layers"] = Layers,
        ["late"] = Late,
        ["ahead"] = Ahead,
        ["compare"] = Compare,
    };

    /// <summary>The schedule's look — no schedule ⇒ the defaults.</summary>
    public static SimulationLook Of(Plan p) => Read(p.Schedule?.Attrs["simulation"]);
}
