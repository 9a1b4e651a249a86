namespace Zensaren.Platform;

using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;

/// A linework converter: which shapes it takes ("closed", "open" or
/// any), the views it works in, its options, and the steps that turn
/// one shape on a storey into model elements.
/// </summary>
public sealed record LineworkConverter(
    string Id, string Label, string Module, string Takes,
    string[] Views,
    IReadOnlyList<LineworkOption> Options,
    Func<IQueryContext, Entity, LineworkShape, JsonObject, IReadOnlyList<TableStep>> Steps,
    string? Description = null)
{
    /// Together, when set: all the shapes the converter accepts on the
    /// storey are converted at once, into groups of shape ids and their
    /// steps. Per-shape otherwise.
    /// </summary>
    public Func<IQueryContext, Entity, IReadOnlyList<LineworkShape>, JsonObject, IReadOnlyList<LineworkGroup>>? Together { get; init; }

    /// Whether the converter takes this shape.
    public bool Accepts(LineworkShape s) => Takes switch
    {
        "closed" => s.Closed,
        "open"   => !s.Closed || s.Kind == "polyline", // a polyline is open whether it says so

        _        => true,
    };

    /// <summary>
    /// Steps and Together are functions and are not serialized, so the JSON describes the converter
    /// but cannot run it. A missing Description still writes the "description" key, with a JSON
    /// null value. Views and options go into new arrays built on each call.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["id"] = Id, ["label"] = Label, ["module"] = Module,
        ["takes"] = Takes, ["description"] = Description, ["views"] = new JsonArray([.. Views.Select(v => (JsonNode)v)]),
        ["options"] = new JsonArray([.. Options.Select(o => (JsonNode)o.ToJson())]),
    };
}

/// The ids of the shapes one group converts, and its steps.
public sealed record LineworkGroup(IReadOnlyList<string> Ids, IReadOnlyList<TableStep> Steps);

/// Looking up the converters, and the guards and option readers
/// they share.
/// </summary>
public static class LineworkConversion
{
    /// Every conversion this edition ships.
    public static IEnumerable<LineworkConverter> Converters(IServices s) => s.All<LineworkConverter>();

    /// The one conversion with that id, or a message saying there is none.
    /// </summary>
    public static LineworkConverter Converter(IServices s, string id)
        => Converters(s).FirstOrDefault(c => c.Id == id)
            ?? throw new CommandException($"There is no conversion „{id}” in this edition.");

    /// The storey a conversion acts on: the storey of the plan it was
    /// drawn on. Anywhere else, a message saying where to do it.
    /// </summary>
    public static Entity PlanStorey(IModelView m, Entity view)
    {
        // Only a view whose kind is "plan" is looked up through its storeyId. Any other view
        // leaves level null, so the throw below follows.
        var level = view.Str("kind") == "plan" ? m.Get(view.Str("storeyId") ?? "") : null;
        // The lookup must also yield an IfcBuildingStorey. An id that names some other element is
        // refused with the same message as a missing one, so no conversion runs off a storey.
        return level != null && level.Class == "IfcBuildingStorey"
            ? level
            : throw new CommandException(
                "Linework becomes walls, floors, beams and columns on a plan: its storey is theirs.");
    }

    /// A boolean option, or the fallback when it is missing or not a boolean.
    /// </summary>
    public static bool Flag(JsonObject options, string key, bool fallback)
        => options[key] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : fallback;

    /// Refuses a curved shape, naming what needs straight edges and the
    /// shape's kind.
    /// </summary>
    public static void Straight(LineworkShape s, string what)
    {
        // Only the Curved flag is checked, and the check runs before any steps are built. A curved
        // shape stops the whole command rather than being skipped. The message names the kind so
        // the user knows to redraw it as a polyline.
        if (s.Curved) throw new CommandException(
            $"{what} has straight edges only: the {s.Kind} is not converted (draw it as a polyline).");
    }

    /// A number an option holds, or null.
    /// </summary>
    public static double? Num(JsonObject options, string key)
        => Model.Json.Number(options[key]);

    /// A point list as a JSON array of [x, y] pairs, rounded to nine places.
    /// </summary>
    public static JsonArray Points(IEnumerable<Vec2> pts)
        => new([.. pts.Select(p => (JsonNode)new JsonArray { (JsonNode)Math.Round(p.X, 9), Math.Round(p.Y, 9) })]);
}
