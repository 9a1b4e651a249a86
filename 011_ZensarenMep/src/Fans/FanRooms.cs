using System.Globalization;
using Zensaren.Architecture;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Outline = Zensaren.Architecture.Rooms.Outline;
namespace Zensaren.Mep.Fans;
/// <summary>
/// The read side of “which room is this fan in?”. It lives apart from the install card so a schedule can answer the same question without
/// duplicating it, and so the answer is settled exactly one way: a fan is in the room whose true outline holds a point just in front of
/// the fan, read off the fan's own rotation. The point is tested on the room's own storey — a fan on another floor has no business
/// answering here, however near — and a fan standing in no room at all belongs to none.
/// It is a card, not an SVG: callers ask the model, never the markup.
/// </summary>
internal static class FanRooms
{
    /// <summary>Every room with a true, closed outline, and the storey it stands on. Rooms read without an outline are not here at all.</summary>
    public static List<(Entity Room, string StoreyId, Outline Outline)> Of(IQueryContext q)
    {
        var m = q.Model;
        // The outline is read once per room here, so every fan lookup tests the same outlines.
        return [.. m.OfClass("IfcSpace")
            .Select(r => (Room: r, StoreyId: Spatial.StoreyOf(m, r.Id)?.Id,
                          Outline: Rooms.Of(r, m, id => q.Geometry(id))))
            .Where(x => x.Outline != null)
            .Select(x => (x.Room, x.StoreyId, x.Outline!))];
    }

    /// <summary>The point a tenth of a metre out from the fan along its facing, read off its rotation.</summary>
    public static Vec2 Probe(Entity fan)
    {
        var at = Args.PointOf(fan.Attrs["at"]);
        var a = fan.Num("rotation") * System.Math.PI / 180;
        // Rotation is in degrees, and zero faces negative y. At 90° the probe sits 0.1 m along
        // positive x. The tenth of a metre keeps a fan set on a wall line inside the room it
        // faces.
        return at + new Vec2(System.Math.Sin(a), -System.Math.Cos(a)) * 0.1;
    }

    /// <summary>The room a fan stands in: the room on the fan's own storey whose outline holds its probe point, or none.</summary>
    public static Entity? RoomOf(IModelView m, List<(Entity Room, string StoreyId, Outline Outline)> rooms, Entity fan)
    {
        var storey = Spatial.StoreyOf(m, fan.Id)?.Id;
        var p = Probe(fan);
        // With no match, the default tuple's Room is null, so the fan belongs to no room. Where
        // outlines overlap, the first room in the list wins. A fan and a room with no storey match
        // each other by their shared null.
        return rooms.FirstOrDefault(r => r.StoreyId == storey && r.Outline.Holds(p)).Room;
    }

    /// <summary>A room's number and name as one cell, kept in one place so two reports that
    /// both name a room cannot name the same room by two spellings.</summary>
    public static string Label(Entity? room) => room is null ? ""
        : room.Str("number") is { Length: > 0 } number ? number + " " + room.Name : room.Name;

    /// <summary>A number as the table prints it — whole units unless a format says otherwise.
    /// Invariant culture, so a decimal comma from a Romanian or French OS never lands in a schedule's CSV.</summary>
    public static string N(double v, string format = "0") => v.ToString(format, CultureInfo.InvariantCulture);
}
