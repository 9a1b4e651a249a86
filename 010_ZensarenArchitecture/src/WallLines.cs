using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>Dimension lines from walls: the faces, the core and the joins of each straight wall on a storey.</summary>
public static class WallLines
{
    static JsonArray J(Vec2 p) => new(Math.Round(p.X, 9), Math.Round(p.Y, 9));

    public static JsonObject Of(IQueryContext q, JsonObject a)
    {
        var m = q.Model;
        var id = (string?)a["id"];
        // An id wins over storeyId; a wall on no storey, or neither key given, is an error.
        var sid = id != null
            ? Spatial.StoreyOf(m, Spatial.Require(m, id, "IfcWall").Id)?.Id ?? throw new CommandException("The wall is on no storey.")
            : (string?)a["storeyId"] is { Length: > 0 } s ? s : throw new CommandException("Which storey (storeyId) or wall (id)?");
        var list = new JsonArray();
        foreach (var l in LinesOf(m, sid))
        {
            var o = new JsonObject { ["id"] = l.Id, ["name"] = l.Name, ["start"] = J(l.Start), ["end"] = J(l.End),
                ["faces"] = new JsonArray(Math.Round(l.FaceMin, 9), Math.Round(l.FaceMax, 9)),
            };
            // The core only where it lies strictly inside the faces.
            if (l.CoreMin > l.FaceMin + 1e-6 || l.CoreMax < l.FaceMax - 1e-6)
            {
                o["core"] = new JsonArray(Math.Round(l.CoreMin, 9), Math.Round(l.CoreMax, 9));
            }
            // The join arrays are emitted even when empty, so readers can rely on all three keys.
            o["joins"] = new JsonObject { ["start"] = cep(l.JoinsStart), ["end"] = cep(l.JoinsEnd), ["path"] = cep(l.JoinsPath) };
            list.Add(o);
        }
        return new() { ["storeyId"] = sid, ["walls"] = list };
    }

    /// <summary>Every straight wall on the storey as a dimension line: its faces, its core bands' extent
    /// (the faces where it has no core band), its reference offset and what each end and its path join.</summary>
    public static IEnumerable<DimLine> LinesOf(IModelView m, string storeyId)
    {
        foreach (var c in m.OfClass("IfcWall"))
        {
            if (Spatial.StoreyOf(m, c.Id)?.Id != storeyId)
            {
                continue;
            }
            // Arc walls and walls without a frame cannot be drawn as a straight dimension line and
            // are skipped.
            if (PathCurve.Of(c).IsArc || Walls.Frame(c, m) is not { } f)
            {
                continue;
            }
            var core = Walls.Section(m, c).Where(b => b.Core).ToList();
            // With no core band the core extent falls back to the faces, which the query then
            // omits.
            var (yFrom, yTo) = core.Count > 0 ? (core.Min(b => b.From), core.Max(b => b.To)) : (f.YMin, f.YMax);
            var before = WallReference.Before(m, c);
            var (joinsStart, joinsEnd, joinsPath) = DimLines.JoinsOf(m, c.Id);
            yield return new DimLine(c.Id, c.Name, "wall", f.Start, f.End, f.YMin, f.YMax, yFrom, yTo, before, null, joinsStart, joinsEnd, joinsPath);
        }
    }

    /// <summary>
    /// A null list yields an empty array rather than failing.
    /// </summary>
    internal static JsonArray cep(IReadOnlyList<string> ids) => new((ids ?? []).Select(x => (JsonNode?)x).ToArray());
}
