using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A dimension line of a class: a line running along one axis, two offset ranges on that
/// axis (the faces and the core) plus, optionally, the geometric datum the offsets measure from.
/// The core is the preferred dimension; the two faces alternates.</summary>
public sealed record DimLine(
    string Id,
    string Name,
    string Kind,
    Vec2 Start,
    Vec2 End,
    double FaceMin,
    double FaceMax,
    double CoreMin,
    double CoreMax,
    double? Reference = null,
    string? Part = null,
    IReadOnlyList<string>? JoinsStart = null,
    IReadOnlyList<string>? JoinsEnd = null,
    IReadOnlyList<string>? JoinsPath = null)
{
    /// <summary>The core offsets' midpoint.</summary>
    public double CoreCentre => (CoreMin + CoreMax) / 2;
}

/// <summary>The dimension-line query.</summary>
public static class DimLines
{
    public static void Register(IModuleRegistry r) =>
        r.Query("view.dimLines", Of);

    public static JsonObject Of(IQueryContext q, JsonObject a)
    {
        IModelView m = q.Model;
        string storeyId;
        string? id = (string?)a["id"];
        // An element id takes precedence over storeyId; an empty id is treated as absent.
        if (id is { Length: > 0 })
        {
            // Checked before the storey lookup so an unknown id and an element with no storey give
            // different errors.
            if (m.Get(id) is null) throw new CommandException("There is no such element.");
            string? owner = Spatial.StoreyOf(m, id)?.Id;
            if (owner is null) throw new CommandException("The element is on no storey.");
            storeyId = owner;
        }
        else
        {
            string? given = (string?)a["storeyId"];
            if (given is not { Length: > 0 }) throw new CommandException("Which storey (storeyId) or element (id)?");
            storeyId = given;
        }
        // Null when kinds is absent or not an array, meaning no filter; an empty array filters out
        // every line. Non-string entries are dropped.
        HashSet<string>? kinds = (a["kinds"] as JsonArray)?.Select(static x => (string?)x).OfType<string>().ToHashSet();
        var lines = new JsonArray();
        // Lines from every provider are concatenated in provider order; duplicates across
        // providers are not merged.
        foreach (IDimLineProvider p in q.Services.All<IDimLineProvider>())
            foreach (DimLine line in p.Lines(m, storeyId))
                if (kinds is null || kinds.Contains(line.Kind))
                {
                    var o = new JsonObject
                    {
                        ["id"] = line.Id,
                        ["name"] = line.Name,
                        ["kind"] = line.Kind,
                        ["start"] = J(line.Start),
                        ["end"] = J(line.End),
                        ["faces"] = Pair(line.FaceMin, line.FaceMax),
                        ["core"] = Pair(line.CoreMin, line.CoreMax),
                        ["coreCentre"] = Math.Round(line.CoreCentre, 9),
                    };
                    if (line.Part is not null) o["part"] = line.Part;
                    if (line.Reference is { } reference) o["reference"] = Math.Round(reference, 9);
                    // The joins object appears only if some list is set, and then carries all
                    // three keys, an unset list becoming an empty array.
                    if (line.JoinsStart is not null || line.JoinsEnd is not null || line.JoinsPath is not null)
                        o["joins"] = new JsonObject
                        {
                            ["start"] = Ids(line.JoinsStart),
                            ["end"] = Ids(line.JoinsEnd),
                            ["path"] = Ids(line.JoinsPath),
                        };
                    lines.Add(o);
                }
        // The resolved storey is echoed so a caller who passed an element id learns which storey
        // was used.
        return new JsonObject { ["storeyId"] = storeyId, ["lines"] = lines };
    }

    /// <summary>
    /// Coordinates are rounded to 9 decimals so floating noise does not show in the JSON, e.g.
    /// 0.30000000000000004 becomes 0.3.
    /// </summary>
    private static JsonArray J(Vec2 p) => new((JsonNode)Math.Round(p.X, 9), (JsonNode)Math.Round(p.Y, 9));

    private static JsonArray Pair(double a, double b) => new((JsonNode)Math.Round(a, 9), (JsonNode)Math.Round(b, 9));

    /// <summary>
    /// A null list serialises as an empty array.
    /// </summary>
    private static JsonArray Ids(IReadOnlyList<string>? ids) => new((ids ?? []).Select(static x => (JsonNode)x).ToArray());

    /// <summary>Every connection of a member, with the end it is at: <c>start</c> at the along-0
    /// end, <c>end</c> at the along-L end, <c>path</c> along the middle. A connection that names
    /// no end goes in <c>path</c>.</summary>
    public static (List<string> Start, List<string> End, List<string> Path) JoinsOf(IModelView m, string id)
    {
        var start = new List<string>();
        var end = new List<string>();
        var path = new List<string>();
        foreach (Relation j in Joins.Of(m, id))
        {
            // A join names this member's end under relatingConnection when the member is the
            // relating side, else under relatedConnection; missing Attrs or role gives null and
            // the join lands in path.
            string? role = (string?)j.Attrs?[j.Relating == id ? "relatingConnection" : "relatedConnection"];
            string other = Joins.Other(j, id);
            (role == "ATSTART" ? start : role == "ATEND" ? end : path).Add(other);
        }
        return (start, end, path);
    }
}
