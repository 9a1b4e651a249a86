using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

public static partial class FinishZones
{
    /// <summary>The class of a split line drawn on a face.</summary>
    public const string SplitClass = "ZensarenFinishSplit";

    /// <summary>The faces of a host a finish can be painted on: those with an area, and curved sides.</summary>
    public static List<ElementFace> Paintable(IServices services, Entity host, IModelView m)
        => [.. ElementFaces.Of(services, host, m).Where(f => f.Curve || f.Outline.Count >= 3)];

    /// <summary>The face under a point: a flat face as the faces' own pick finds it, else the
    /// curved side nearest the point in plan, within reach.</summary>
    static ElementFace? FaceAt(IModelView m, Entity host, IReadOnlyList<ElementFace> faces, Vec3 p, Vec3? normal, double reach)
    {
        if (ElementFaces.At(faces, p, normal, reach) is { } flat) return flat;
        // A curved side is an edge to the pick above: it is found by its distance in plan.
        return faces.Where(f => f.Curve && f.Outline.Count >= 2)
            .Select(f => (f, d: Enumerable.Range(0, f.Outline.Count - 1)
                .Min(i => Polyline2.SegmentDistance(p.Xy, f.Outline[i].Xy, f.Outline[i + 1].Xy))))
            .Where(x => x.d <= reach).OrderBy(x => x.d).Select(x => x.f).FirstOrDefault();
    }

    /// <summary>A point on the face in face coordinates: a model point mapped onto it, or one already
    /// given as [u, v].</summary>
    public static Vec2 OnFace(Frame f, Vec3 p, bool planar) => planar ? p.Xy : f.Map(p);

    /// <summary>
    /// The paintable plane of one face of a host, or null where the host has no such face. A wall's
    /// sides run from its start (u along the wall on the right, against it on the left), a slab's
    /// faces from its first corner; v runs up an upright face, along plan Y on a level one.
    /// </summary>
    public static Frame? FrameOf(IModelView m, IServices services, Entity? host, string? role)
    {
        if (host is null || role is null || ElementFaces.Find(services, host, m, role) is not { } face) return null;
        var n = face.Normal.Normalized();
        if (face.Curve) return ArcFrame(m, host, face, n);
        if (face.Outline.Count < 3) return null;
        Vec3 u;
        if (Math.Abs(n.Z) > 0.7) u = new Vec3(1, 0, 0);
        else u = Vec3.Cross(Vec3.UnitZ, n).Normalized();
        var v = Vec3.Cross(n, u);
        var start = host.Class == "IfcWall" && Walls.Frame(host, m) is { } w ? w.Start
            : host.Class == "IfcSlab" && Slabs.Contour(host) is { Count: > 0 } c ? c[0]
            : face.Outline[0].Xy;
        var a = start.At(face.Outline.Min(q => q.Z));
        var o = a - n * Vec3.Dot(a - face.Outline[0], n);
        Vec2 Map(Vec3 p) => new(Vec3.Dot(p - o, u), Vec3.Dot(p - o, v));
        return new Frame(face, o, u, v, n, [.. face.Outline.Select(Map)],
            [.. (face.Holes ?? []).Select(h => h.Select(Map).ToList())], false, false);
    }

    /// <summary>A curved wall side flattened: u along the arc, v up from the wall's base, its
    /// openings as holes.</summary>
    static Frame? ArcFrame(IModelView m, Entity host, ElementFace face, Vec3 n)
    {
        var curve = PathCurve.Of(host);
        if (!curve.IsArc || Walls.Frame(host, m) is not { } w) return null;
        var left = face.Role == "Face.Left";
        var arc = new ArcSide(curve, left ? w.YMax : w.YMin, left ? 1 : -1, Spatial.Base(m, host));
        var h = Walls.HeightOf(m, host);
        List<Vec2> Box(double s0, double s1, double v0, double v1)
        {
            double a = Math.Min(arc.U(s0), arc.U(s1)), b = Math.Max(arc.U(s0), arc.U(s1));
            return [new(a, v0), new(b, v0), new(b, v1), new(a, v1)];
        }
        var holes = Openings.PlacedOn(m, host.Id)
            .Select(p => Box(p.Along - p.Width / 2, p.Along + p.Width / 2, p.Sill, p.Sill + p.Height)).ToList();
        var u = Vec3.Cross(Vec3.UnitZ, n).Normalized();
        return new Frame(face, Vec3.Zero, u, Vec3.UnitZ, n, Box(0, curve.Length, 0, h), holes, false, false, arc);
    }

    /// <summary>The lines that split one face: its split records (a height across the face, or
    /// picked points) and, on a straight upright face, the walls that cross it.</summary>
    static List<(Vec2 A, Vec2 B)> SplitSegments(IModelView m, Frame f, string hostId, string role)
    {
        var segs = new List<(Vec2 A, Vec2 B)>();
        foreach (var s in m.OfClass(SplitClass).Where(x => x.Str("hostId") == hostId && x.Str("face") == role))
        {
            // A height split runs one past either end, so it surely crosses the outline.
            if (s.NumOrNull("height") is double y)
            {
                segs.Add((new Vec2(f.U0 - 1, f.V0 + y), new Vec2(f.U1 + 1, f.V0 + y)));
                continue;
            }
            var pts = Args.StoredPoints(s.Attrs["points"]);
            if (s.Bool("closed") && pts.Count >= 3) pts.Add(pts[0]);
            for (var i = 0; i + 1 < pts.Count; i++) segs.Add((pts[i], pts[i + 1]));
        }
        if (f.Upright && f.Arc is null) AddIntersectingWallSplits(m, f, hostId, segs);
        return segs;
    }

    /// <summary>The command's element, its face and the picked point: the face named by "face"
    /// (a zone or split given as "id" names its own), else the one under "point".</summary>
    static (Entity Host, Frame Frame, Vec3? Point, bool Planar) Resolve(ICommandContext ctx, JsonObject a, bool required)
    {
        var m = ctx.Model;
        var host = m.Get((string?)a["id"] ?? "") ?? throw new CommandException("Which element?");
        var role = (string?)a["face"];
        if (host.Class is Class or SplitClass)
        {
            role ??= host.Str("face");
            host = m.Get(host.Str("hostId") ?? "") ?? throw new CommandException("The finish's element is gone.");
        }
        var point = Args.TryPoint3(a["point"], needZ: false);
        if (required && point is null) throw new CommandException("Pick a point on the face: point [x, y, z].");
        var planar = a["point"] is JsonArray { Count: 2 };
        if (role is null)
        {
            if (point is null || planar) throw new CommandException("Which face? Give its face or a point on it.");
            var normal = Args.TryPoint3(a["normal"], needZ: true);
            role = FaceAt(m, host, Paintable(ctx.Services, host, m), point.Value, normal, normal is null ? 1 : 0.3)?.Role
                ?? throw new CommandException($"„{host.Name}” has no face there.");
        }
        var frame = FrameOf(m, ctx.Services, host, role) ?? throw new CommandException($"„{host.Name}” has no face „{role}” to finish.");
        return (host, frame, point, planar);
    }

    /// <summary>After any command, the zones and splits whose element it removed go with it.</summary>
    sealed class HostGone : ICommandFollowUp
    {
        public JsonNode After(ICommandContext ctx, IEdit edit, string command, JsonObject args, JsonNode result)
        {
            var gone = edit.EntityChanges.Where(c => c.Before is not null && c.After is null).Select(c => c.Before!.Id).ToHashSet();
            if (gone.Count == 0) return result;
            foreach (var z in ctx.Model.Entities.Where(x => x.Class is Class or SplitClass && gone.Contains(x.Str("hostId") ?? "")).ToList())
                ctx.Remove(z.Id);
            return result;
        }
    }
}
