using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Drawing;

namespace Zensaren.Architecture;

/// <summary>
/// A thin finish painted over a bounded part of a wall, a floor or a ceiling. It exports as an IfcCovering that covers its
/// host, flagged as cladding, flooring or ceiling by the way the face looks.
/// </summary>
public static partial class FinishZones
{
    /// <summary>The class of a zone.</summary>
    public const string Class = "ZensarenFinishZone";

    /// <summary>A surface finish the user has typed in.</summary>
    public const string TypeClass = "ZensarenSurfaceFinishType";

    static Entity CreateType(ICommandContext ctx, SurfaceFinishSpec spec)
    {
        foreach (var l in spec.Layers) EnsureMaterial(ctx, l.Material);
        var type = new Entity(ctx.NewId(), TypeClass, spec.Name, new JsonObject { ["spec"] = spec.ToJson(), ["exportAs"] = "IfcCoveringType" });
        ctx.Add(type);
        return type;
    }

    // A material the catalogue has never heard of, given a category: insulation for an insulating layer, a finish otherwise.
    static void EnsureMaterial(ICommandContext ctx, string name)
    {
        // An existing material is left as it is, so its category is never overwritten.
        if (Materials.Find(ctx.Model, name) is not null) return;
        var m = Materials.Ensure(ctx, name);
        var attrs = m.CloneAttrs();
        attrs["category"] = name.Contains("insulation", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("wool", StringComparison.OrdinalIgnoreCase) ? "Insulation" : "Finish";
        ctx.Replace(m.With(null, attrs, null));
    }

    /// <summary>The attrs for a zone, naming its finish: a surface finish, a room finish and its part, or a typed-in stack,
    /// whose materials are made first. What it returns carries no host or face; the caller adds those.</summary>
    static JsonObject FinishArgs(ICommandContext ctx, JsonObject a, Frame f)
    {
        var arguments = new JsonObject();
        if ((string?)a["finishType"] is { } fid)
        {
            var ft = ctx.Model.Get(fid) ?? throw new CommandException("The finish is not in the project.");
            if (ft.Class == TypeClass) arguments["finishType"] = fid;
            else if (ft.Class == RoomFinishes.TypeClass)
            {
                // With no part given, the part follows the face's own direction.
                var part = (string?)a["part"] ?? PartFor(f);
                if (!RoomFinishes.PartNames.Contains(part)) throw new CommandException("A room finish's part is floor, walls or ceiling.");
                arguments["finishType"] = fid;
                arguments["part"] = part;
            }
            else throw new CommandException("Paint with a surface finish or a room finish.");
        }
        else if (a["layers"] is JsonArray layers)
        {
            // A stack typed in: its materials are made first.
            var stack = ReadLayers(layers);
            // An empty stack is refused before any material is made.
            if (stack.Count == 0) throw new CommandException("Paint with a layer at least.");
            foreach (var l in stack) EnsureMaterial(ctx, l.Material);
            arguments["layers"] = new JsonArray(stack.Select(x => (JsonNode)new JsonObject { ["material"] = x.Material, ["thickness"] = x.Thickness }).ToArray());
            if ((string?)a["name"] is { Length: > 0 } named) arguments["finishName"] = named;
        }
        else throw new CommandException("Choose a finish to paint with.");
        return arguments;
    }

    // Paints a zone of a finish over a host's face. The zones already on the face are cleared first: with a seed, those whose
    // seed lands in the same region as it; otherwise all of them, or with keepRegions only those without a seed. The zone is
    // named after its host, its face and its finish, exports as a covering of its host, and is filed in the host's storey.
    static Entity Paint(ICommandContext ctx, Entity host, Frame f, Vec2? seed, JsonObject finish, bool keepRegions = false)
    {
        var m = ctx.Model;
        var existing = OnFace(m, host.Id, f.Face.Role);
        if (seed is { } sd)
        {
            var regions = Regions(m, f, host.Id);
            var at = RegionAt(regions, sd);
            if (at < 0) throw new CommandException("That point is off the face.");
            // Only zones that carry a seed can be matched to a region; a seedless zone on the face
            // is kept when a seed is given.
            foreach (var z in existing.Where(z => Seed(z) is { } s && RegionAt(regions, s) == at))
                ctx.Remove(z.Id);
        }
        else foreach (var z in existing.Where(z => !keepRegions || Seed(z) is null)) ctx.Remove(z.Id);
        // The finish object itself becomes the zone's attrs, so the caller's JsonObject is written
        // into and must not be reused.
        var attrs = finish;
        attrs["hostId"] = host.Id;
        attrs["face"] = f.Face.Role;
        // Rounded to six places so the stored seed does not carry float noise.
        if (seed is { } p) attrs["seed"] = new JsonArray(Math.Round(p.X, 6), Math.Round(p.Y, 6));
        // One past the highest order of every zone in the model, or 1 when there is none; a later
        // zone always gets a higher order than any before it.
        attrs["order"] = m.OfClass(Class).Select(z => z.Num("order", 0)).DefaultIfEmpty(0).Max() + 1;
        attrs["exportAs"] = "IfcCovering";
        attrs["covers"] = host.Id;
        // A face whose normal is within about 17 degrees of horizontal (|N.Z| < 0.3) is a wall;
        // otherwise up-facing is a floor and down-facing a ceiling.
        var flags = f.Upright ? "CLADDING" : f.N.Z > 0 ? "FLOORING" : "CEILING";
        // Named after its host, its face and its finish, so two zones on one face read apart.
        var probe = new Entity("", Class, "", attrs);
        var zone = new Entity(ctx.NewId(), Class, $"{host.Name} · {f.Face.Label} · {FinishOf(m, probe).Name}", attrs, flags);
        ctx.Add(zone);
        // Filed in the host's storey, if it has one.
        var storey = Spatial.StoreyOf(m, host.Id);
        // A host with no storey leaves the zone outside any storey.
        if (storey is not null) Spatial.Contain(ctx, storey.Id, zone.Id);
        return zone;
    }

    /// <summary>
    /// Keyed weakly on the geometry, so cached measures go away with it.
    /// </summary>
    static readonly ConditionalWeakTable<ElementGeometry, List<ZoneMeasure>> Built = new();

    /// <summary>
    /// Only a JSON true counts; a missing node, a string or a number reads as false.
    /// </summary>
    internal static bool IsTrue(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    internal static JsonArray Layers(IEnumerable<(string material, double thickness)> l) =>
        new(l.Select(x => (JsonNode)new JsonObject { ["material"] = x.material, ["thickness"] = x.thickness }).ToArray());

    /// <summary>The paintable plane of a host face: where it sits, which way is right and up, its ring, and — for a curved
    /// run — how it curves. An opening or a zone maps a model point onto it, keeps the parts inside, and turns them
    /// back.</summary>
    public sealed record Frame(ElementFace Face, Vec3 O, Vec3 U, Vec3 V, Vec3 N, List<Vec2> Outline,
        List<List<Vec2>> Holes, bool MitreLow, bool MitreHigh, ArcSide? Arc = null)
    {
        // Over a curved face the plane is its flattening: u runs along the arc, v up, and the depth off the face.
        public Vec2 Map(Vec3 p) => Arc is not null ? Arc.Map(p).Xy : new Vec2(Vec3.Dot(p - O, U), Vec3.Dot(p - O, V));
        public double Depth(Vec3 p) => Arc is not null ? Arc.Map(p).Z : Vec3.Dot(p - O, N);
        public Vec3 At(Vec2 q, double w = 0) => Arc is not null ? Arc.At(q, w) : O + U * q.X + V * q.Y + N * w;

        public bool Upright => Math.Abs(N.Z) < 0.3;
        public double U0 => Outline.Min(p => p.X);
        public double U1 => Outline.Max(p => p.X);
        public double V0 => Outline.Min(p => p.Y);
        public double V1 => Outline.Max(p => p.Y);

        /// <summary>The same face with no curve: a plain frame on the flattening's own axes.</summary>
        public Frame Flat => Arc is not null
            ? this with { O = Vec3.Zero, U = new Vec3(1, 0, 0), V = new Vec3(0, 1, 0), N = Vec3.UnitZ, Arc = null }
            : this;

        /// <summary>A traced run's points in the model: on a flat face each point mapped through; on a curved one with every
        /// arc station an edge crosses put in between, so the edges follow the curve.</summary>
        public List<Vec3> Trace(IReadOnlyList<Vec2> pts, double w = 0, bool closed = true)
        {
            // A flat face, or fewer than two points, has no edges to bend, so each point maps
            // straight through.
            if (Arc is null || pts.Count < 2) return pts.Select(q => At(q, w)).ToList();
            var stations = Arc.Stations(pts.Min(p => p.X), pts.Max(p => p.X));
            var outline = new List<Vec3>();
            for (var i = 0; i < pts.Count; i++)
            {
                outline.Add(At(pts[i], w));
                // An open run has no edge from its last point back to its first.
                if (i + 1 == pts.Count && !closed) break;
                var a = pts[i];
                var b = pts[(i + 1) % pts.Count];
                // An edge with no run along u crosses no station, and skipping it avoids dividing
                // by zero below.
                if (Math.Abs(b.X - a.X) < 1e-9) continue;
                foreach (var u in b.X > a.X ? stations : stations.AsEnumerable().Reverse())
                    if ((u - a.X) * (u - b.X) < -1e-12) outline.Add(At(a + (b - a) * ((u - a.X) / (b.X - a.X)), w));
            }
            return outline;
        }
    }

    /// <summary>The curve a curved face follows: the centreline, the face's offset from it, its side and its base
    /// height.</summary>
    public sealed partial record ArcSide(PathCurve Curve, double Offset, int Side, double Base)
    {
        double Length => Curve.Length;
        /// <summary>
        /// The ratio of the face's length to the centreline's: with radius 5 and offset 0.5 on the
        /// side the test picks, 1 - 0.5/5 = 0.9, so 10 of arc reads as 9 along the face.
        /// </summary>
        double Scale => 1 - (Curve.Rise > 0 ? -1 : 1) * Offset / Curve.Radius;
        /// <summary>
        /// The flattened u runs against the side, so the two sides of one curve read in opposite
        /// directions.
        /// </summary>
        int Sign => -Side;

        // Arc-length along the centreline to distance along the face, and back: scaled by the offset on the curve,
        // straight past its ends.
        public double U(double s) => Sign * (s < 0 ? s : s > Length ? Length * Scale + (s - Length) : s * Scale);
        public double S(double u)
        {
            var a = Sign * u;
            // Inverts U piecewise, using the scaled length Length * Scale as the break point on
            // the face side.
            return a < 0 ? a : a > Length * Scale ? Length + (a - Length * Scale) : a / Scale;
        }
        // The offset from the centreline of a point at depth w off the face.
        double Y(double w) => Offset + Side * w;
        // A model point as {u, height, depth}: its station on the curve, its height over the base, its distance off the face.
        public Vec3 Map(Vec3 p)
        {
            var s = Curve.Project(p.Xy);
            var dy = Vec2.Dot(p.Xy - Curve.PointAt(s), Curve.TangentAt(s).Perp);
            // Depth is measured from the face, signed by side so positive runs the same way off
            // either face.
            return new Vec3(U(s), p.Z - Base, Side * (dy - Offset));
        }

        public Vec3 At(Vec2 q, double w) => Curve.At(S(q.X), Y(w)).At(Base + q.Y);

        /// <summary>A point at station u and height v on the straight chord between stations ua and ub, at depth w.</summary>
        public Vec3 Chorded(double ua, double ub, double u, double v, double w)
        {
            var at = Curve.At(S(ua), Y(w));
            var to = Curve.At(S(ub), Y(w));
            return (at + (to - at) * ((u - ua) / (ub - ua))).At(Base + v);
        }

        /// <summary>The run's ends and every station of the curve that falls strictly between them, in order.</summary>
        public List<double> Stations(double u0, double u1) => [u0,
            .. Curve.Stations(0, Length).Select(U).Where(u => u > u0 + 1e-9 && u < u1 - 1e-9).Order(),
            .. u1 > u0 + 1e-9 ? [u1] : Array.Empty<double>()];

        /// <summary>A plan point's place on the flattening, as {u, depth}.</summary>
        public (double u, double v) InPlan(Vec2 p) { var q = Map(p.At(Base)); return (q.X, q.Z); }
    }
}
