using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Wood;

/// <summary>Editing the frame once built: take a stud out, put one back, slide one
/// along the wall, and pull an opening's studs closer or further apart.</summary>
public static class StudEditing
{
    public static void Register(IModuleRegistry r)
    {
        r.Command("editStuds", "Edit studs", (ctx, a) =>
        {
            var (wall, f) = Framed(ctx, (string?)a["id"]);
            double t = f.Spec.Stud.width;
            // A reset starts from no edits; otherwise the arguments apply on top of the wall's edits.
            Framing.StudEdits e = a["reset"] is JsonValue v && v.TryGetValue<bool>(out var rs) && rs
                ? new(Array.Empty<double>(), Array.Empty<double>())
                : Framing.StudEdits.Of(wall) ?? new(Array.Empty<double>(), Array.Empty<double>());
            foreach (double u in Us(a["remove"])) e = Remove(e, u, t);
            foreach (double u in Us(a["add"])) e = Add(e, u, t, f);
            if (a["move"] is JsonObject mv)
            {
                var from = Json.Number(mv["from"]) ?? throw new CommandException("Move which stud? from: its centre along the wall.");
                e = Move(e, from, Json.Number(mv["to"]) ?? throw new CommandException("Move it where? to: along the wall."), t, f);
            }
            Write(ctx, wall, e);
            return null;
        });
        r.Command("frameGrip", "Frame grip", (ctx, a) =>
        {
            (Entity wall, WoodModule.WallFrame f) = Framed(ctx, (string?)a["id"]);
            string key = (string?)a["key"] ?? throw new CommandException("Which grip?");
            double t = f.Spec.Stud.width;
            bool rm = a["remove"] is JsonValue v && v.TryGetValue<bool>(out var rv) && rv;
            var part = key.Split(':');
            switch (part[0])
            {
                case "stud" when part.Length == 2 && double.TryParse(part[1],
                        NumberStyles.Float, CultureInfo.InvariantCulture, out double centre):
                    var e = Framing.StudEdits.Of(wall) ?? new(Array.Empty<double>(), Array.Empty<double>());
                    Write(ctx, wall, rm ? Remove(e, centre, t) : Move(e, centre, Edge(ctx, a, f), t, f));
                    break;
                case "king" or "jack" when part.Length == 3 && f.Result.Openings.TryGetValue(part[1], out var o):
                    // How many studs now stand between the grip and the opening, from
                    // where the grip was dragged. Kings are counted from beyond the jacks.
                    double edge = Edge(ctx, a, f);
                    bool right = part[2] == "R";
                    var (rule, u0, u1, _, _) = o;
                    // Jacks are measured from the opening's own edge; kings from the outer face of
                    // the jacks, so a rule with two jacks of 45 mm starts the king count 90 mm
                    // out.
                    double from = part[0] == "jack"
                        ? (right ? u1 : u0)
                        : right ? u1 + rule.Jacks * t : u0 - rule.Jacks * t;
                    // The drag distance is counted in stud widths and rounded half up, so a grip
                    // dragged 1.2 widths out gives round(1.7) = 2 studs; the count is kept between
                    // 0 and 4.
                    int n = Math.Clamp((int)Math.Round(((right ? edge - from : from - edge) / t) + 0.5), 0, 4);
                    OpeningRule u = rule with
                    {
                        Kings = part[0] == "king" ? n : rule.Kings,
                        Jacks = part[0] == "jack" ? n : rule.Jacks,
                    };
                    var entity = ctx.Model.Get(part[1]) ?? throw new CommandException("The opening is not in the project.");
                    var attrs = entity.CloneAttrs();
                    attrs["woodFraming"] = u.ToJson();
                    ctx.Replace(entity.With(attrs: attrs));
                    break;
                default:
                    throw new CommandException($"„{key}” is not a grip of the frame.");
            }
            return null;
        });
    }

    private static IEnumerable<double> Us(JsonNode? n)
        => n is JsonArray a ? a.Select(Json.Number).OfType<double>() : n is JsonValue && Json.Number(n) is { } u ? [u] : [];

    private static (Entity, WoodModule.WallFrame) Framed(ICommandContext ctx, string? id)
    {
        var e = ctx.Model.Get(id ?? "");
        if (e is null || e.Class != "IfcWall") throw new CommandException("Pick a timber-frame wall.");
        // Pinned walls are refused before the frame is worked out.
        Pins.Refuse([e]);
        return (e, WoodModule.Of(ctx.Model, e, ctx.Query.Geometry(e.Id), ctx.Services) ?? throw new CommandException($"„{e.Name}” is not a straight timber-frame wall."));
    }

    private static void Write(ICommandContext ctx, Entity wall, Framing.StudEdits e)
    {
        // The attributes are re-read from the model rather than from the entity passed in.
        var attrs = ctx.Model.Get(wall.Id).CloneAttrs();
        // No edits at all drops the attribute, so the wall reads as unedited rather than carrying
        // an empty record.
        if (e.Empty) attrs.Remove("frameStuds");
        else attrs["frameStuds"] = e.ToJson();
        ctx.Replace(wall.With(attrs: attrs));
    }

    /// <summary>Out: a stud the allocator put is blanked, one that was put back goes,
    /// so that putting it in and taking it out again is not a trail of edits.</summary>
    public static Framing.StudEdits Remove(Framing.StudEdits e, double u, double t)
        => e.Add.Any(x => Math.Abs(x - u) < t / 2) ? e with { Add = e.Add.Where(x => Math.Abs(x - u) >= t / 2).ToList() }
         : e.Remove.Any(x => Math.Abs(x - u) < t / 2) ? e
         : e with { Remove = [.. e.Remove, u] };

    /// <summary>In, anywhere along the wall: a stud taken out at that centre is put back;
    /// otherwise a stud whose face would strike an upright member is refused, unless a
    /// stud taken out earlier stood there.</summary>
    public static Framing.StudEdits Add(Framing.StudEdits e, double u, double t, WoodModule.WallFrame f)
    {
        if (u < f.U0 || u > f.U1)
            throw new CommandException($"A stud stands on the wall: between {Math.Round(f.U0 * 1000)} and {Math.Round(f.U1 * 1000)} mm along it.");
        // Putting back matches within 1 mm, while the removed-stud exemption below matches within
        // half a stud width.
        if (e.Remove.Any(x => Math.Abs(x - u) < 0.001)) return e with { Remove = [.. e.Remove.Where(x => Math.Abs(x - u) >= 0.001)] };
        // The faces are compared with a 1e-6 tolerance, so a stud exactly touching a neighbour's
        // face is accepted.
        if (f.Result.Members.Any(m => m.Upright && u + t / 2 > m.U0 + 1e-6 && u - t / 2 < m.U1 - 1e-6)
            && !e.Remove.Any(x => Math.Abs(x - u) < t / 2))
            throw new CommandException($"A stud at {Math.Round(u * 1000)} mm would stand on another member: move it clear.");
        return e with { Add = [.. e.Add, u] };
    }

    /// <summary>Slide a stud from one centre to another, two edits: one that
    /// suppresses it in place and one that lays it at the other end. Moving it onto a
    /// stud taken out earlier puts that one back instead.</summary>
    public static Framing.StudEdits Move(Framing.StudEdits e, double from, double to, double t, WoodModule.WallFrame f)
    {
        if (Math.Abs(from - to) < 1e-4) return e;
        var s = Remove(e, from, t);
        // The stud being moved is skipped by testing each upright's centre against the from point,
        // so a short slide does not collide with the stud itself.
        if (f.Result.Members.Any(m => m.Upright
            && Math.Abs((m.U0 + m.U1) / 2 - from) >= t / 2 && to + t / 2 > m.U0 + 1e-6 && to - t / 2 < m.U1 - 1e-6))
            throw new CommandException($"A stud at {Math.Round(to * 1000)} mm would stand on another member: move it clear.");
        // The span check comes after the collision check, so a target that is both off the wall
        // and on a member is reported as a collision.
        if (to < f.U0 || to > f.U1) throw new CommandException("A stud stays on its wall.");
        // A target within 1 mm of a stud taken out earlier puts that stud back rather than adding
        // a second one at the same place.
        return s.Remove.Any(x => Math.Abs(x - to) < 1e-3) ? s with { Remove = [.. s.Remove.Where(x => Math.Abs(x - to) >= 1e-3)] }
             : s with { Add = [.. s.Add, to] };
    }

    /// <summary>The grips the editor drags: one at each stud, and for every opening one
    /// for its kings and one for its jacks on each side.</summary>
    public static JsonArray Grips(WoodModule.WallFrame f, Func<double, double, Vec2> p)
    {
        var r = new JsonArray();
        void G(string key, double n, double z)
        {
            var v = p(n, z);
            r.Add(new JsonObject { ["key"] = key, ["at"] = new JsonArray(Math.Round(v.X, 6), Math.Round(v.Y, 6)) });
        }
        foreach (var m in f.Result.Members.Where(m => m.Role == "stud"))
            G("stud:" + System.FormattableString.Invariant($"{Math.Round((m.U0 + m.U1) / 2, 4)}"), (m.U0 + m.U1) / 2, (m.Z0 + m.Z1) / 2);
        foreach (var (id, (rule, u0, u1, z0, z1)) in f.Result.Openings)
        {
            var ms = f.Result.Members.Where(m => m.Opening == id).ToList();
            foreach (var role in new[] { "king", "jack" })
            {
                // Of the members on each side, the one furthest from the opening is gripped: the
                // smallest start on the left and the largest end on the right.
                var L = ms.Where(m => m.Role == role && m.U1 <= u0 + 1e-6).MinBy(m => m.U0);
                var R = ms.Where(m => m.Role == role && m.U0 >= u1 - 1e-6).MaxBy(m => m.U1);
                // King grips sit at mid-height of the opening, jack grips at its bottom but at
                // least 0.3 up.
                double z = role == "king" ? (z0 + z1) / 2 : Math.Max(z0, 0.3);
                double b = f.Spec.Stud.width;
                double jack = role == "jack" ? u0 : u0 - rule.Jacks * b;
                double jackR = role == "jack" ? u1 : u1 + rule.Jacks * b;
                // With no member of that role on a side, the grip sits half a stud outside the
                // jack line, where the first one would go.
                G(role + ":" + id + ":L", L is not null ? (L.U0 + L.U1) / 2 : jack - b / 2, z);
                G(role + ":" + id + ":R", R is not null ? (R.U0 + R.U1) / 2 : jackR + b / 2, z);
            }
        }
        return r;
    }

    /// <summary>The point picked in the frame elevation, as a distance along the wall
    /// from its start.</summary>
    private static double Edge(ICommandContext ctx, JsonObject a, WoodModule.WallFrame f)
    {
        var v = Zensaren.Platform.Views.Find(ctx.Model, (string?)a["viewId"] ?? "") ?? throw new CommandException("The frame elevation is not in the project.");
        var frame = Zensaren.Platform.Views.Spec(ctx.Model, v, [], ctx.Services).Item1?.Frame
            ?? throw new CommandException("The view has no frame.");
        var p = Zensaren.Platform.Args.TryPoint(a["point"]) ?? throw new CommandException("Where to? point: [x, y].");
        var world = frame.Origin + frame.Right * p.X + frame.Up * p.Y;
        // The picked point is projected onto the wall's direction, so height and distance off the
        // wall are ignored.
        return Vec2.Dot(world.Xy - f.Start, f.Dir);
    }
}
