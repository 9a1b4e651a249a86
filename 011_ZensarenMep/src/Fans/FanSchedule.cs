using Zensaren.Architecture;
using Zensaren.Model;
using Zensaren.Platform;
namespace Zensaren.Mep.Fans;
public sealed class FanSchedule : IScheduleSource
{
    public string Kind => "fans";
    public string Label => "Fan schedule";
    /// <summary>
    /// One row per exhaust fan: the fan's mark and the room it stands in, its kind and size, its airflow, how it is mounted,
    /// what switches it, its height and where it discharges. Fans are listed by elevation, then by mark.
    /// The trailing total carries no mark, so it files nowhere a pick of it would carry it off.
    /// </summary>
    public ScheduleGrid Grid(IQueryContext q)
    {
        var m = q.Model;
        var rooms = FanRooms.Of(q);
        var rows = new List<IReadOnlyList<string>>();
        var marks = new List<string>();
        double total = 0;
        // Ordinal ties keep the row order the same whatever the OS culture.
        foreach (var f in m.OfClass("ZensarenExhaustFan").OrderBy(f => Spatial.Elevation(m, f)).ThenBy(f => f.Name, System.StringComparer.Ordinal))
        {
            var s = ExhaustFans.SpecOf(m, f);
            // Spec sizes are in metres and print as whole millimetres. For example, 0.125 prints
            // as "125".
            var size = s.Kind.Key == "louvrePanel"
                ? $"Ø{FanRooms.N(s.Diameter * 1000)}, panel {FanRooms.N(s.FaceSize.Item1 * 1000)} × {FanRooms.N(s.FaceSize.Item2 * 1000)}"
                : $"Ø{FanRooms.N(s.Diameter * 1000)}, grille " +
                  (s.Square ? $"{FanRooms.N(s.Face * 1000)} × {FanRooms.N(s.Face * 1000)}" : $"Ø{FanRooms.N(s.Face * 1000)}");
            total += s.Airflow;
            rows.Add([f.Name, FanRooms.Label(FanRooms.RoomOf(m, rooms, f)), s.Kind.Label, size,
                      FanRooms.N(s.Airflow), s.Mounting, s.Control, FanRooms.N(f.Num("height") * 1000),
                      f.Str("ductId") is { } d && m.Get(d) != null ? f.Str("outlet") ?? "wall" : s.Mounting == "wall" ? "through the wall" : ""]);
            // Marks stay index-for-index with rows, so each row picks its own fan.
            marks.Add(f.Id);
        }
        if (rows.Count > 0)
        {
            // Nine cells, one per header column, or the grid misaligns.
            rows.Add(["Total", "", $"{rows.Count} pcs", "", FanRooms.N(total), "", "", "", ""]);
            // The null mark keeps marks as long as rows without tying the total to any entity.
            marks.Add(null!);
        }
        return new ScheduleGrid(Label,
            "Mark,Room,Kind,Size (mm),Airflow (m³/h),Mounting,Control,Height (mm),Outlet".Split(','), rows, marks);
    }
}
/// <summary>
/// The ventilation check, read back as a table: every room that is wet or hangs an extract fan, the minimum its function requires
/// (BA-202 — at least 8 air changes an hour in a bathroom, 6 in a WC or a kitchen, 4 as the general floor), and what the fans actually
/// extract. A room's number is its identity; a schedule that cannot say which bathroom it is reporting is one a workshop cannot act on.
/// </summary>
public sealed class FanRoomCheck : IScheduleSource
{
    public string Kind => "fanRooms";
    public string Label => "Room extract check";

    /// <summary>The air-change rule a room's function carries: the air changes an hour and the least flow, in cubic metres an
    /// hour, the function asks of its own — a bathroom eight and fifty-four, a WC six and twenty-five, a kitchen six and a hundred
    /// and eight. Every other function extracts at four and asks no floor.
    /// </summary>
    public static (double ChangesPerHour, double LitresPerSecond) Rule(string? function)
        => function switch { "Bath" => (8, 54), "WC" => (6, 25), "Kitchen" => (6, 108), _ => (4, 0) };

    /// <summary>The least the room must move, in cubic metres an hour: the larger of the air changes its volume asks and the floor
    /// its function carries of its own, so the needed column and the fans column compare like with like.</summary>
    public static double Required(double volume, string? function)
    {
        var (changes, floor) = Rule(function);
        // A 6 m³ bathroom needs 8 × 6 = 48, so its floor of 54 wins. A 30 m³ kitchen needs 6 × 30
        // = 180, which is above its floor of 108.
        return System.Math.Max(floor, changes * volume);
    }

    private static bool Wet(Entity room)
    {
        var f = room.Str("function");
        // A set wet function settles it before the name is consulted.
        if (f is "Bath" or "WC" or "Kitchen") return true;
        // A room whose function says nothing wet — older than the card, or placed by hand — is read by what it is called.
        var n = room.Name.ToLowerInvariant();
        // Names are matched as lowercase substrings, so "Baie 2" or "Dus" counts as wet.
        return n.Contains("bath") || n.Contains("baie") || n.Contains("wc") || n.Contains("toilet")
            || n.Contains("shower") || n.Contains("dus") || n.Contains("kitchen") || n.Contains("bucat");
    }

    private static string? Function(Entity room)
    {
        var f = room.Str("function");
        // Any non-empty function is kept as written. One outside the three named ones falls to the
        // general rule of 4 and no floor.
        if (!string.IsNullOrEmpty(f)) return f;
        var n = room.Name.ToLowerInvariant();
        if (n.Contains("bath") || n.Contains("baie") || n.Contains("shower") || n.Contains("dus")) return "Bath";
        if (n.Contains("wc") || n.Contains("toilet")) return "WC";
        if (n.Contains("kitchen") || n.Contains("bucat")) return "Kitchen";
        return null;
    }

    public ScheduleGrid Grid(IQueryContext q)
    {
        var m = q.Model;
        var rooms = FanRooms.Of(q);
        // Every exhaust fan's airflow, summed per room it stands in.
        var extract = new Dictionary<string, double>();
        foreach (var f in m.OfClass("ZensarenExhaustFan"))
        {
            var r = FanRooms.RoomOf(m, rooms, f);
            // Fans standing in no room add to no total and never appear in this check.
            if (r != null) extract[r.Id] = extract.GetValueOrDefault(r.Id) + ExhaustFans.SpecOf(m, f).Airflow;
        }
        var rows = new List<IReadOnlyList<string>>();
        var marks = new List<string>();
        // Rooms without a number sort by name. An empty number sorts ahead of every numbered room.
        foreach (var (room, _, outline) in rooms.OrderBy(r => r.Room.Str("number") ?? r.Room.Name, System.StringComparer.Ordinal))
        {
            // A room is checked when it is wet, or when something already extracts there — a bedroom with a fan in it
            // must still show whether the fan is enough.
            if (!Wet(room) && !extract.ContainsKey(room.Id)) continue;
            var n = Rooms.MeasuresOf(room, outline, q.Model);
            var function = Function(room);
            var needed = Required(n.NetVolume, function);
            var check = extract.GetValueOrDefault(room.Id);
            // The small tolerance lets an exact match that lost a hair to floating point still
            // read OK. "No fan" means nothing extracts there at all, which only a wet room can
            // reach.
            var verdict = check + 1e-6 >= needed ? "OK" : check > 0 ? "Too little" : "No fan";
            // The air-change column shows the function's rate, even where the floor set the needed
            // figure.
            rows.Add([FanRooms.Label(room), function ?? "", FanRooms.N(n.NetVolume, "0.0"), FanRooms.N(Rule(function).ChangesPerHour), FanRooms.N(needed),
                      FanRooms.N(check), verdict]);
            marks.Add(room.Id);
        }
        return new ScheduleGrid(Label,
            "Room,Function,Volume (m³),Air changes (1/h),Needed (m³/h),Fans (m³/h),Check".Split(','), rows, marks);
    }
}
