using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Mep;

/* The material of the lengths in a run: what makes a generic run a
   heating run, a gas run, a drainage branch. Short defaults to the label. */
public sealed record RunMaterial(string Id, string Label, string[] Services, string[]? Aliases = null)
{
    public string? Short { get; init; } = Label;
}

/* The catalogue of run materials and the services each may serve. */
public static class RunMaterials
{
    public static readonly IReadOnlyList<RunMaterial> All =
    [
        new("steel", "Black steel", ["heating", "gas", "fuelOil", "fireWater"], ["Steel"]) { Short = "St" },
        new("copper", "Copper", ["heating", "coldWater", "hotWater", "gas", "fuelOil"]) { Short = "Cu" },
        new("pex-al-pex", "PEX-AL-PEX multilayer", ["heating", "coldWater", "hotWater", "gas"], ["PEX", "Pexal"]) { Short = "PEX-AL-PEX" },
        new("pe", "PE 100 (buried)", ["gas", "coldWater"], ["PE", "Polyethylene"]) { Short = "PE" },
        new("pp-r", "PP-R", ["coldWater", "hotWater"]) { Short = "PP-R" },
        new("pvc", "PVC drainage", ["drainage"], ["PVC"]) { Short = "PVC" },
        new("pp-drain", "PP drainage", ["drainage"]) { Short = "PP" },
        new("galvanised", "Galvanised steel duct", ["supplyAir", "extractAir"], ["Galvanised steel"]) { Short = "⬓" },
        new("flex-duct", "Flexible duct", ["supplyAir", "extractAir"]) { Short = "Flex" },
        new("cable", "Cable in conduit", ["electrical"], ["Copper"]) { Short = "Cable" },
        new("fire-cable", "Fire-resistant cable", ["fireAlarm"], ["Fire cable"]) { Short = "FR cable" },
        new("galvanised-pipe", "Galvanised steel pipe", ["fireWater", "coldWater"], ["Galvanised pipe"]) { Short = "Zn" },
    ];

    /* Looks a material up by its Id, with an alias as fallback, ignoring case. */
    public static RunMaterial? Get(string? id) =>
        id is null
            ? null
            : All.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase)
                || (x.Aliases?.Any(a => string.Equals(a, id, StringComparison.OrdinalIgnoreCase)) == true));

    // The named material, or else the first material of the service.
    public static RunMaterial Of(string service, string? id)
    {
        var m = Get(id);
        // A named material that does not serve the service is still returned when it exists; the
        // service's first material is used only when the id matches nothing, and First throws if
        // no material serves the service.
        return m is not null && m.Services.Contains(service) ? m : Get(id) ?? All.First(x => x.Services.Contains(service));
    }

    /* Materials eligible for one service. */
    public static IEnumerable<RunMaterial> For(string service) => All.Where(x => x.Services.Contains(service));
}

/* RunPieces: splits a run into pieces, moves its branch connections onto
   the pieces and, where asked, places a coupling at the cut. */
public sealed class RunPieces : IPolylinePieces
{
    public bool Handles(Entity e) => Runs.IsRun(e);

    public (List<Vec2> points, double[]? rises) Line(Entity e)
    {
        var p = Runs.Points(e);
        // One value per segment, all zero; an empty or one-point run gets none.
        return (p, new double[Math.Max(0, p.Count - 1)]);
    }

    public void Piece(IModelView m, Entity e, JsonObject attrs, PolySlice slice, bool newStart, bool newEnd)
    {
        attrs["points"] = Runs.J(slice.Points);
        var levels = Runs.PointLevelsOf(e);
        var node = levels is null ? null
            : Runs.RemapLevels(Runs.Points(e), levels, slice.Points,
                Runs.SettingOf(m, e).Elevation, loop: false);
        if (node is null) attrs.Remove("levels"); else attrs["levels"] = node;
    }

    public void Rehost(ICommandContext ctx, Entity e, IReadOnlyList<PathPiece> pieces, JsonObject args)
    {
        var m = ctx.Model;
        var total = Pipes.Length(Runs.Points(e));
        var st = Runs.SettingOf(m, e);
        // Two pieces mean the run was cut in two; otherwise it was trimmed to one piece.
        var between = pieces.Count == 2;
        /* The cut point, on the run's centreline. */
        Vec3? at = between
            ? On(Runs.Centreline(m, e, st, out _), new PolylineEdits.Line(Runs.Points(e), null).At(pieces[0].S1))
            : null;

        /* Branches hosted on the run move to the piece their station falls on. */
        foreach (var rel in m.RelationsOf(e.Id, "IfcRelConnectsPorts")
            .Where(r => r.Related.Contains(e.Id) && r.Relating != e.Id).ToList())
        {
            var station = Json.Number(rel.Attrs?["station"]) ?? 0;
            // A branch exactly on a shared cut station matches both pieces; the tolerance lets it
            // land on the first one listed, and a station outside every piece means the branch sat
            // on a trimmed-away part.
            var to = pieces.FirstOrDefault(p => station >= p.S0 - 1e-6 && station <= p.S1 + 1e-6);
            if (to.Id is null)
                throw new CommandException($"„{m.Get(rel.Relating)?.Name}” branches off „{e.Name}” on the part cut away: disconnect it first, or keep that part.");
            var attrs = rel.Attrs?.DeepClone() as JsonObject ?? new JsonObject();
            // Stations become relative to the new piece: a branch at 7.5 on a piece starting at 5
            // gets 2.5. The clamp keeps a station inside the tolerance band from going negative.
            attrs["station"] = Math.Round(Math.Max(0, station - to.S0), 9);
            ctx.ReplaceRelation(rel with
            {
                Related = [.. rel.Related.Select(x => x == e.Id ? to.Id : x)],
                Attrs = attrs
            });
        }

        if (between)
        {
            // After a cut the far end belongs to the second piece, so the end connection is moved
            // there while the start stays with the first piece.
            var end = Runs.Connection(m, e.Id, "end");
            if (end is not null)
                ctx.ReplaceRelation(end with { Relating = pieces[1].Id });
        }
        else
        {
            // An end is disconnected only when trimming moved it; the tolerance treats an end
            // within 1e-9 of its old station as unchanged.
            if (Math.Abs(pieces[0].S0) > 1e-9)
                Runs.Disconnect(ctx, e, "start");
            if (Math.Abs(pieces[0].S1 - total) > 1e-9)
                Runs.Disconnect(ctx, e, "end");
        }

        /* A coupling joins the two pieces unless the run is a pair or args turn it off. */
        if (!between || st.Pair)
            return;
        if (args["coupling"] is JsonValue flag && flag.TryGetValue<bool>(out var coupling) && !coupling)
            return;
        var system = Runs.SystemOf(ctx.Model, e);
        if (system is null)
            return;
        var storey = Spatial.StoreyOf(ctx.Model, e.Id);
        if (storey is null)
            return;

        // The coupling is turned to the last segment of the kept first piece, so that piece must
        // hold at least two points.
        var kept = Runs.Points(ctx.Model.Get(pieces[0].Id));
        var dir = kept[^1] - kept[^2];
        var role = Roles.Require("coupling");
        // The cut point is set whenever there are two pieces, and the earlier returns leave only
        // that case here.
        var point = at!.Value;
        var level = Spatial.Elevation(ctx.Model, e);
        var hub = Nodes.Place(ctx, system, role, storey.Id, new JsonObject
        {
            ["x"] = Math.Round(point.X, 9),
            ["y"] = Math.Round(point.Y, 9),
            ["rotation"] = Math.Round(Math.Atan2(dir.Y, dir.X) * 180 / Math.PI, 6),
            ["elevation"] = Math.Round(point.Z - level - role.Ports[0].At.Z, 9)
        });
        Runs.Connect(ctx, ctx.Model.Get(pieces[0].Id), "end", hub, "in");
        // The hub is read again from the model so this connection builds on the one just made to
        // its inlet.
        Runs.Connect(ctx, ctx.Model.Get(pieces[1].Id), "start", ctx.Model.Get(hub.Id), "out");
    }

    /* The point of a 3D polyline nearest to p in plan, its height interpolated along the segment. */
    private static Vec3 On(IReadOnlyList<Vec3> line, Vec2 p)
    {
        // With fewer than two points the loop never runs, and p is returned at the first point's
        // height, or at zero for an empty line.
        var best = (Dist: double.MaxValue, At: new Vec3(p.X, p.Y, line.Count > 0 ? line[0].Z : 0d));
        for (var i = 0; i + 1 < line.Count; i++)
        {
            var a = line[i];
            var b = line[i + 1];
            var ab = b.Xy - a.Xy;
            var len2 = Vec2.Dot(ab, ab);
            // A segment of zero length in plan projects to its start point instead of dividing by
            // zero.
            var t = len2 < 1e-12 ? 0d : Math.Clamp(Vec2.Dot(p - a.Xy, ab) / len2, 0d, 1d);
            var q = a.Xy + ab * t;
            var d = (q - p).Length;
            // A nearly equal later distance does not replace an earlier one, so ties go to the
            // first segment.
            if (d < best.Dist - 1e-9)
                best = (d, new Vec3(q.X, q.Y, a.Z + (b.Z - a.Z) * t));
        }
        return best.At;
    }
}
