using System.Text.Json.Nodes;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

public static class View3dDrawings
{
    public const double DefaultFov = 45.0;
    public const double DefaultAspect = 16.0 / 9.0;
    public const double Near = 0.1;

    // With no saved camera, the camera is chosen from the placed geometry's bounds.
    public sealed record Camera3d(double Azimuth, double Pitch, double Distance, Vec3 Target,
                                  bool Ortho, double FovDeg = DefaultFov,
                                  double Aspect = DefaultAspect)
    {
        public Vec3 Look => new(Math.Cos(Azimuth) * Math.Cos(Pitch),
                                Math.Sin(Azimuth) * Math.Cos(Pitch), Math.Sin(Pitch));

        /// <summary>
        /// Right always lies horizontal, so Up is tilted only by pitch.
        /// </summary>
        public Vec3 Right => new(Math.Sin(Azimuth), -Math.Cos(Azimuth), 0);

        public Vec3 Up => Vec3.Cross(Right, Look).Normalized();

        public Vec3 Eye => Target - Look * Distance;
    }

    public static Camera3d CameraOf(Entity view, (Vec3 Min, Vec3 Max)? bounds)
    {
        if (view.Attrs["camera"] is JsonObject camera &&
            camera["target"] is JsonArray target && target.Count >= 3)
        {
            var azimuth = Json.Number(camera["azimuth"]) ?? Math.PI / 4;
            var pitch = Json.Number(camera["pitch"]) ?? -0.5;
            // Distance is floored at 0.01 so Eye stays off the target.
            var distance = Math.Max(0.01, Json.Number(camera["distance"]) ?? 30);
            var t = new Vec3(Json.Number(target[0]) ?? 0, Json.Number(target[1]) ?? 0,
                             Json.Number(target[2]) ?? 0);
            var ortho = camera["ortho"] is JsonValue v && v.TryGetValue<bool>(out var o) && o;
            // A perspective figure reads the saved FOV and aspect, each guarded to a sane range.
            var fov = Json.Number(camera["fov"]) is double f && f > 1 && f < 179
                      ? f : DefaultFov;
            var aspect = Json.Number(camera["aspect"]) is double a && a > 0.05 && a < 20
                         ? a : DefaultAspect;
            return new Camera3d(azimuth, pitch, distance, t, ortho, fov, aspect);
        }
        // With no saved camera and no bounds, this unit box gives a default framing.
        var (lo, hi) = bounds ?? (new Vec3(-1, -1, 0), new Vec3(1, 1, 1));
        var center = (lo + hi) * 0.5;
        // The floor of 1 keeps the distance positive for point-like or empty bounds.
        var extent = Math.Max(1.0, (hi - lo).Length / 2);
        const double frameFov = Math.PI / 4;
        // Sets the distance so a sphere of radius extent fits a 45° field, with 5% margin. For
        // example, extent 10 gives 10 / sin(22.5°) ≈ 26.1, times 1.05 ≈ 27.4.
        return new Camera3d(Math.PI / 4, -Math.PI / 6, extent / Math.Sin(frameFov / 2) * 1.05, center, true);
    }

    /// <summary>Prepares a 3d view: the storey filter and the section-box cut, then either an
    /// iso frame, an orthographic camera frame, or a perspective projection of the culled
    /// parts.</summary>
    public static (ViewSpec Spec, List<DrawPart> Kept) Prepare(
        Zensaren.Model.IModelView m, Entity view, IReadOnlyList<DrawPart> gathered, IServices? services)
    {
        var booleans = services?.Get<Zensaren.Geometry.ISolidBooleans>();
        var kept = gathered
            .Select(p => p.BySilhouette ? p with { BySilhouette = false } : p)
            .Where(p => p.Solid.Vertices.Length > 0).ToList();

        // The authored storey window: "some" keeps only the named storeys, and parts on no
        // storey follow the view's "unplaced" flag.
        var storeys = Views.Storeys3d.Of(view);
        // The filter is skipped only when all storeys are shown and unplaced parts are kept.
        if (storeys.Mode == "some" || !storeys.Unplaced)
        {
            // Caches each element's storey so the lookup runs once per element, not once per part.
            var storeyOf = new Dictionary<string, string?>();
            kept = kept.Where(p =>
            {
                if (!storeyOf.TryGetValue(p.Element, out var s))
                {
                    storeyOf[p.Element] = s = Spatial.StoreyOf(m, p.Element)?.Id;
                }
                return s is not null ? storeys.Mode != "some" || storeys.Storeys.Contains(s)
                                     : storeys.Unplaced;
            }).ToList();
        }

        var sb = SectionBoxOf(view);
        if (sb is not null)
        {
            kept = Keep(kept, sb.ToBox, sb.Min, sb.Max, sb.ToWorld, booleans);
        }

        // An iso frame, when one applies, takes precedence over any camera and skips the
        // perspective step.
        if (ElementViews.IsoFrame(m, services, view, kept) is { } frame)
        {
            return (new ViewSpec("3d", frame, false), kept);
        }

        var cam = CameraOf(view, Bounds(kept));
        var (right, up, look) = (cam.Right, cam.Up, cam.Look);
        var spec = new ViewSpec("3d", new ViewFrame(cam.Target, right, up, look), false);
        if (cam.Ortho)
        {
            return (spec, kept);
        }

        // Perspective: geometry culled in camera axes, then projected; each kept solid's
        // vertices mapped to display axes, x right, y up, z the depth (camera distance minus
        // the squared distance over the depth along the look).
        var eye = cam.Eye;
        Vec3 ToCam(Vec3 p)
        {
            var d = p - eye;
            return new Vec3(Vec3.Dot(d, right), Vec3.Dot(d, up), Vec3.Dot(d, look));
        }
        Vec3 FromCam(Vec3 p) => eye + right * p.X + up * p.Y + look * p.Z;
        double Along(Vec3 v) => (v - eye).Length;
        // Twice the farthest vertex's distance from the eye, plus 10, puts the side and far planes
        // beyond all geometry. In practice only the near plane cuts.
        double extent = kept.Count == 0 ? 10
                        : kept.SelectMany(p => p.Solid.Vertices).Max(Along) * 2 + 10;
        // A small positive near floor keeps the perspective divide finite.
        double nearFloor = Math.Min(Near, cam.Distance / 2);
        // Uses mustCut so that a part crossing the near plane is never kept uncut. If it were, its
        // vertices behind the eye would divide by zero or a negative depth and flip.
        kept = Keep(kept, ToCam, new Vec3(-extent, -extent, nearFloor), new Vec3(extent, extent, extent),
                    FromCam, booleans, mustCut: true);

        double dist = cam.Distance;
        Vec3 Project(Vec3 p)
        {
            var c = ToCam(p);
            // Maps camera depth c.Z to dist - dist²/c.Z. A point at c.Z = dist lands at depth 0,
            // and depth approaches dist as c.Z grows. For example, with dist 30 and c.Z 60, x and
            // y are halved and depth is 15. This relies on every kept vertex having c.Z > 0, which
            // the near cut above ensures.
            return new Vec3(c.X * dist / c.Z, c.Y * dist / c.Z, dist - dist * dist / c.Z);
        }

        var kept2 = kept
            .Select(p => p with { Solid = SolidBuilder.Transform(p.Solid, Project) })
            .ToList();
        // The field of view as half-widths at the projection scale: vertical from the FOV,
        // horizontal scaled by the aspect.
        double scale = dist * Math.Tan(cam.FovDeg * Math.PI / 360.0);
        return (new ViewSpec("3d",
                    new ViewFrame(new Vec3(0, 0, 0), new Vec3(1, 0, 0), new Vec3(0, 1, 0), Vec3.UnitZ),
                    false)
                { Span = (-scale * cam.Aspect, scale * cam.Aspect), Rise = (-scale, scale) },
                kept2);
    }

    /// <summary>A section box: its corners in box axes, rotated by <see cref="Rot"/> about Z.</summary>
    public sealed record Box(Vec3 Min, Vec3 Max, double Rot)
    {
        public Vec3 ToBox(Vec3 p)
        {
            var (c, s) = (Math.Cos(Rot), Math.Sin(Rot));
            // ToBox rotates by -Rot and ToWorld by +Rot, so the two are inverses about Z.
            return new Vec3(c * p.X + s * p.Y, -s * p.X + c * p.Y, p.Z);
        }

        public Vec3 ToWorld(Vec3 p)
        {
            var (c, s) = (Math.Cos(Rot), Math.Sin(Rot));
            return new Vec3(c * p.X - s * p.Y, s * p.X + c * p.Y, p.Z);
        }
    }

    public static Box? SectionBoxOf(Entity view)
    {
        if (view.Attrs["sectionBox"] is not JsonObject sb ||
            sb["min"] is not JsonArray lo || sb["max"] is not JsonArray hi ||
            lo.Count < 3 || hi.Count < 3)
        {
            return null;
        }
        Vec3 V(JsonArray a) => new(Json.Number(a[0]) ?? 0, Json.Number(a[1]) ?? 0,
                                   Json.Number(a[2]) ?? 0);
        return new Box(V(lo), V(hi), Json.Number(sb["rot"]) ?? 0);
    }

    /// <summary>Keeps the parts that overlap a box in the axes returned by
    /// <paramref name="toAxes"/>. A part wholly outside is dropped and one wholly inside is
    /// kept uncut. A straddling part, without boolean services, is dropped if
    /// <paramref name="mustCut"/> and kept otherwise; with services it is clipped to the box,
    /// and a clip that proves empty drops the part.</summary>
    private static List<DrawPart> Keep(List<DrawPart> parts, Func<Vec3, Vec3> toAxes,
                                       Vec3 min, Vec3 max, Func<Vec3, Vec3> toWorld,
                                       ISolidBooleans? booleans, bool mustCut = false)
    {
        Solid? cutter = null;
        var keptParts = new List<DrawPart>(parts.Count);
        foreach (var p in parts)
        {
            // Starts from infinities so the first vertex sets both corners. Solids with no
            // vertices were dropped in Prepare, so lo and hi end up finite.
            var (lo, hi) = (new Vec3(double.PositiveInfinity, double.PositiveInfinity,
                                     double.PositiveInfinity),
                            new Vec3(double.NegativeInfinity, double.NegativeInfinity,
                                     double.NegativeInfinity));
            foreach (var v in p.Solid.Vertices)
            {
                var a = toAxes(v);
                (lo, hi) = (new Vec3(Math.Min(lo.X, a.X), Math.Min(lo.Y, a.Y), Math.Min(lo.Z, a.Z)),
                    new Vec3(Math.Max(hi.X, a.X), Math.Max(hi.Y, a.Y), Math.Max(hi.Z, a.Z)));
            }
            // The 1e-9 tolerance treats parts that merely touch a face as overlapping or inside,
            // not outside.
            if (hi.X < min.X - 1e-9 || hi.Y < min.Y - 1e-9 || hi.Z < min.Z - 1e-9 ||
                lo.X > max.X + 1e-9 || lo.Y > max.Y + 1e-9 || lo.Z > max.Z + 1e-9)
            {
                continue;
            }
            if (lo.X >= min.X - 1e-9 && lo.Y >= min.Y - 1e-9 && lo.Z >= min.Z - 1e-9 &&
                hi.X <= max.X + 1e-9 && hi.Y <= max.Y + 1e-9 && hi.Z <= max.Z + 1e-9)
            {
                keptParts.Add(p);
                continue;
            }
            if (booleans is null)
            {
                if (!mustCut)
                {
                    keptParts.Add(p);
                }
                continue;
            }
            // The cutter is built once per call, centred in the given axes and mapped back through
            // toWorld. For the perspective cut it is a box in camera axes. If no box can be built,
            // every straddling part is dropped, whatever mustCut is.
            cutter ??= Prism.Box((min + max) * 0.5, max.X - min.X, max.Y - min.Y, max.Z - min.Z, null) is { } box
                ? Zensaren.Geometry.SolidBuilder.Transform(box, toWorld)
                : null;
            if (cutter is null)
            {
                continue;
            }
            Solid? clipped;
            try
            {
                clipped = booleans.Intersection(p.Solid, cutter);
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                if (!mustCut)
                {
                    keptParts.Add(p);
                }
                continue;
            }
            // A clip with no vertices means the part only touched the box, so it is dropped.
            if (clipped is { Vertices.Length: > 0 })
            {
                keptParts.Add(p with { Solid = clipped });
            }
        }
        return keptParts;
    }

    // The bounds of the parts' solids.
    private static (Vec3 Min, Vec3 Max)? Bounds(IReadOnlyList<DrawPart> parts) =>
        Measure.Bounds(parts.Select(p => p.Solid));
}
