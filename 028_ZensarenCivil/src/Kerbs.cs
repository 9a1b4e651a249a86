using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

using static System.Math;

namespace Zensaren.Civil;

/// The kerb a hardscape wears along its edges: a block swept along the edges it is set on, one solid for each run of
/// consecutive edges with the same drop, mitred at the corners inside a run. A dropped run has its section cut off at
/// its reveal above the paving. A kerb with no hardscape runs along a line instead.
public static class Kerbs
{
    /// The kerb's class, and the attribute that names the hardscape it is on.
    public const string Class = "ZensarenKerb", HostKey = "hardscape";

    /// <summary>
    /// The IFC class a kerb exports as.
    /// </summary>
    public const string IfcKerbClass = "IfcKerb";

    /// The kerb's colour when it has no material.
    public const string Color = "#9c9a94";

    /// <param name="On">Which edges the kerb runs on, one each, from the first corner.</param>
    /// <param name="Drop">Each edge's reveal above the paving where the kerb is dropped there, or null.</param>
    /// <param name="Height">Its height above the paving.</param>
    /// <param name="Width">Its width.</param>
    /// <param name="Depth">How far it reaches below the paving.</param>
    /// <param name="Shape">Its section, one of <see cref="Shapes"/>.</param>
    public sealed record Spec(bool[] On, double?[] Drop, double Height, double Width, double Depth, string Shape);

    /// The shapes, each in the catalogue of profiles built into this system.
    public static readonly string[] Shapes = ["upright", "bevelled", "rounded"];

    public static bool Is(Entity e) => e.Class == Class;

    public static Entity? Of(IModelView m, string hardscapeId) =>
        m.OfClass(Class).FirstOrDefault(k => k.Str(HostKey) == hardscapeId);

    /// Reads the spec off the kerb's attributes; with no edge list it runs on every edge. A kerb along a line has no edges.
    public static Spec SpecOf(Entity k, int edges = 0)
    {
        bool on;
        var all = k.Attrs["edges"] is not JsonArray;
        var E = new bool[edges];
        var D = new double?[edges];
        var edgesJson = k.Attrs["edges"] as JsonArray;
        var dropsJson = k.Attrs["drops"] as JsonArray;
        for (var i = 0; i < edges; i++)
        {
            // When an edge list exists, a missing, non-boolean or false slot means no kerb on that
            // edge; only a true value turns it on.
            E[i] = all || edgesJson is not null && i < edgesJson.Count && edgesJson[i] is JsonValue v && v.TryGetValue(out on) && on;
            // A drop slot that is missing or non-numeric reads as no drop.
            D[i] = dropsJson is null || i >= dropsJson.Count ? null : Json.Number(dropsJson[i]);
        }

        // Height and depth are kept from going below 0 and width below 0.02, whatever is stored;
        // an unknown shape reads as upright.
        return new(E, D, Max(0, k.Num("height", 0.12)), Max(0.02, k.Num("width", 0.15)), Max(0, k.Num("depth", 0.25)),
            k.Str("shape") is { } shape && Shapes.Contains(shape) ? shape : "upright");
    }

    /// The kerb's section. A kerb whose profile has been set carries its own outline, moved so its left edge is at 0
    /// and its top at the kerb's height; otherwise the catalogue's outline for its shape.
    public static List<Vec2> Profile(IModelView m, Entity k, Spec s)
    {
        if (Profiles.Of(m, k) is { } profile && profile.Outline() is { Count: >= 3 } op)
        {
            var left = op.Min(p => p.X); var top = op.Max(p => p.Y);
            // The custom outline is moved so its leftmost point sits at x 0 and its highest at the
            // kerb's height; e.g. a top at y 0.3 with height 0.12 moves down by 0.18.
            return op.Select(p => new Vec2(p.X - left, p.Y - top + s.Height)).ToList();
        }

        return Profiles.CatalogueEntry(CatalogueId(s.Shape)).Shape(
            new JsonObject { ["height"] = s.Height, ["width"] = s.Width, ["depth"] = s.Depth }).Outline();
    }

    /// The catalogue profile each shape is built from.
    public static string CatalogueId(string shape) =>
        shape switch { "bevelled" => "kerbBevelled", "rounded" => "kerbRounded", _ => "kerbUpright" };

    /// Cuts the section off at top, dropping a point that repeats the one kept before it and a last one that closes
    /// onto the first.
    public static List<Vec2> Clamp(List<Vec2> p, double top)
    {
        var result = new List<Vec2>();
        // Cutting can flatten several top points onto one height, and neighbours that become equal
        // are merged within 1e-7.
        foreach (var q in p.Select(q => q.Y > top ? q with { Y = top } : q))
            if (result.Count == 0 || (result[^1] - q).Length > 1e-7) result.Add(q);
        // A section whose last point repeats its first would loft a zero-length side, so the
        // closing duplicate is dropped.
        if (result.Count > 1 && (result[0] - result[^1]).Length <= 1e-7) result.RemoveAt(result.Count - 1);
        return result;
    }

    /// The kerb's solids, one per run of consecutive edges it is on with the same drop: at each point of the run's
    /// outline the section is set along the bisector of its two edges' normals, stretched to keep the width square to
    /// the edges, and the rings are lofted. An open end of a run turns square to its own edge where the neighbouring
    /// edge has no kerb.
    public static List<(int Edge, Solid Geometry)> Solids(IModelView m, Entity k, Entity host)
    {
        var corners = Hardscapes.Corners(host);
        int n = corners.Count;
        if (n < 3) return [];
        var solved = Hardscapes.Top(host);
        var spec = SpecOf(k, n);
        if (!spec.On.Any(x => x)) return [];
        var profile = Profile(m, k, spec);
        // Which edge each point of the solved outline lies on.
        var pts = solved.Points;
        int count = pts.Count;
        var around = new int[count];
        for (var i = 0; i < n; i++)
        {
            var ring = Hardscapes.EdgePoints(solved, i);
            // Each edge's last point is the next edge's first, so it is left to that edge; every
            // point then maps to the edge that leaves it.
            for (var q = 0; q + 1 < ring.Count; q++) around[ring[q]] = i;
        }

        // The outward normal of the outline's segment from point i to the next.
        Vec2 NormalAt(int i) { var e = (pts[(i + 1) % count] - pts[i]).Normalized(); return new(e.Y, -e.X); }
        // Two edges belong to one run when the kerb is on both with the same drop.
        bool Uniform(int a, int b) => spec.On[a] && spec.On[b] && spec.Drop[a] == spec.Drop[b];
        var runs = new List<List<int>>();
        // The walk starts at an edge that begins a run, so a run never splits across the wrap from
        // the last edge to the first. With no such edge, every edge is on with one drop and the
        // whole loop is one run.
        var start = Enumerable.Range(0, n).FirstOrDefault(e => spec.On[e] && !Uniform((e - 1 + n) % n, e), -1);
        if (start < 0) runs.Add([.. Enumerable.Range(0, n)]);
        else
            for (var step = 0; step < n; step++)
            {
                var e = (start + step) % n;
                if (!spec.On[e]) continue;
                // An edge joins the current run only if it directly follows the run's last edge; a
                // skipped edge in between starts a new run even when the drops match.
                if (runs.Count > 0 && Uniform(runs[^1][^1], e) && runs[^1][^1] == (e - 1 + n) % n) runs[^1].Add(e);
                else runs.Add([e]);
            }

        var result = new List<(int Edge, Solid)>();
        foreach (var edges in runs)
        {
            var drop = spec.Drop[edges[0]];
            // The cut height never goes below the kerb's depth, so a reveal is limited to -Depth
            // at most. A cut that leaves fewer than 3 points makes no section, and the run is
            // skipped.
            var top = drop is { } depth ? Clamp(profile, Max(-spec.Depth, depth)) : profile;
            if (top.Count < 3) continue;

            var v = new List<int>();
            foreach (var e in edges)
            {
                var r = Hardscapes.EdgePoints(solved, e);
                // Neighbouring edges share their corner point, so every edge after the first skips
                // its first point to avoid a duplicate ring.
                v.AddRange(v.Count == 0 ? r : r.Skip(1));
            }

            var rings = new List<IReadOnlyList<Vec3>>();
            for (var q = 0; q < v.Count; q++)
            {
                var i = v[q];
                var prev = (i - 1 + count) % count;
                var stretch = 1.0;
                Vec2 normal;
                var first = q == 0;
                var last = q == v.Count - 1;
                // An open end with a kerbed neighbour still mitres, so its face meets the
                // neighbouring run's; only an end whose neighbour has no kerb turns square to its
                // own edge.
                var firstCompensation = !first || spec.On[around[prev]];
                var lastComp = !last || spec.On[around[i]];
                if (first && !firstCompensation)
                {
                    normal = NormalAt(i);
                }
                else if (last && !lastComp)
                {
                    normal = NormalAt(prev);
                }
                else
                {
                    var a = NormalAt(prev);
                    var b = NormalAt(i);
                    var sumED = a + b;
                    Vec2 maybeNormal = sumED.Normalized();
                    // Opposite normals sum to nearly zero, and normalizing that gives no usable
                    // direction, so the previous edge's normal stands in.
                    if (maybeNormal.Length < 1e-9) maybeNormal = a;
                    var cos = Vec2.Dot(maybeNormal, a);
                    // The mitre stretch is 1/cos of the angle between the bisector and either edge
                    // normal, so the section's width stays square to both edges; e.g. at a 90°
                    // corner cos is about 0.707 and the stretch about 1.41. It is capped at 4 so a
                    // near-reversing corner (cos near 0) cannot throw the ring far out.
                    stretch = Min(4, cos > 1e-6 ? 1 / cos : 4);
                    normal = maybeNormal;
                }
                var z = solved.Z[i];
                rings.Add([.. top.Select(v => (pts[i] + normal * (v.X * stretch)).At(z + v.Y))]);
            }

            // Each solid is keyed by its run's first edge, and that key tags its geometry part.
            if (SiteGeometry.LoftMany(rings, "kerb") is { } solid) result.Add((edges[0], solid));
        }

        return result;
    }

    /// The length along the hardscape's edges the kerb runs on.
    public static double Length(IModelView m, Entity k, Entity host)
    {
        var corners = Hardscapes.Corners(host);
        var rises = Hardscapes.Rises(host);
        var spec = SpecOf(k, corners.Count);
        return Enumerable.Range(0, corners.Count).Where(e => spec.On[e])
            .Sum(e => ArcOutline.Edge(corners, rises, e).Length);
    }

    public static ElementGeometry Geometry(Entity k, IModelView m, IServices a)
    {
        // Only a kerb with no host attribute at all runs along a line.
        if (k.Str(HostKey) is null) return KerbLines.Geometry(k, m); // a kerb along a line, not on a hardscape

        // A kerb whose hardscape is gone or is no longer one draws nothing and says why.
        if (m.Get(k.Str(HostKey) ?? "") is not { } host || !Hardscapes.Is(host))
            return new([], null, null,
                ["The kerb's hardscape is not in the project."]);

        var material = k.Str("material");
        var color = material is not null ? Materials.ColorOf(m, material) : Color;
        var parts = Solids(m, k, host)
            .Select((x, i) => new GeometryPart(i == 0 ? "Kerb" : $"Kerb {i + 1}", color, x.Geometry,
                material, "kerb:" + x.Edge)).ToList();
        return new(parts, null, null,
            parts.Count == 0 ? new[] { "The kerb runs along none of its hardscape's edges." } : null);
    }

    public static IEnumerable<QuantitySet> Quantities(Entity k, ElementGeometry g, IModelView m)
    {
        if (k.Str(HostKey) is null) // a kerb along a line, measured as the lines are
        {
            foreach (var line in KerbLines.Quantities(k, g, m)) yield return line;
            yield break;
        }

        // Volume is summed from the geometry's parts, so without geometry nothing is reported.
        if (g == null) yield break;
        if (m.Get(k.Str(HostKey) ?? "") is not { } host) yield break;
        var corners = Hardscapes.Corners(host);
        var rises = Hardscapes.Rises(host);
        var spec = SpecOf(k, corners.Count);
        // Dropped length counts only edges the kerb is on and that have a drop, including a drop
        // of 0.
        double dropped = Enumerable.Range(0, corners.Count).Where(e => spec.On[e] && spec.Drop[e] is not null)
            .Sum(e => ArcOutline.Edge(corners, rises, e).Length);
        yield return new("Zensaren_KerbQuantities", [
            new("Length", Length(m, k, host), "LENGTH", "Length"),
            new("DroppedLength", dropped, "LENGTH", "Dropped"),
            new("Volume", g.Parts.Sum(p => Measure.Volume(p.Solid)), "VOLUME", "Volume")]);
    }

    /// Sets a hardscape's kerb: which edges it runs on and where it is dropped, its height, width, depth, shape and
    /// material; with "on" false the kerb is removed.
    public static string? SetKerb(ICommandContext ctx, Entity host, JsonObject a)
    {
        var m = ctx.Model;
        var k = Of(m, host.Id);
        // Only an explicit false removes the kerb; a missing or non-boolean "on" leaves it to be
        // set.
        if (a["on"] is JsonValue v && v.TryGetValue<bool>(out var on) && !on)
        {
            if (k is not null) ctx.Remove(k.Id);
            return null;
        }

        int edges = Hardscapes.Corners(host).Count;
        // A new kerb starts with its host and its IFC export class; an existing one keeps its
        // other attributes.
        var attrs = k?.CloneAttrs() ?? new() { [HostKey] = host.Id, ["exportAs"] = IfcKerbClass };
        if (a["all"] is JsonValue every && every.TryGetValue<bool>(out var all) && all) attrs.Remove("edges");
        if (a["edges"] is JsonArray edgesJson)
        {
            var flags = Enumerable.Range(0, edges)
                .Select(i => i < edgesJson.Count && edgesJson[i] is JsonValue w && w.TryGetValue<bool>(out var x) && x).ToList();
            // Storing no list means every edge, so an all-true list is dropped rather than stored.
            if (flags.All(x => x)) attrs.Remove("edges");
            else attrs["edges"] = new JsonArray([.. flags.Select(x => (JsonNode)x)]);
        }

        // Each edge keeps its own drop in a slot of `drops`; a new list replaces them all, and a single drop sets one
        // edge's.
        var drops = Enumerable.Range(0, edges).Select(i =>
            attrs["drops"] is JsonArray old && i < old.Count ? Json.Number(old[i]) : null).ToList();
        if (a["drops"] is JsonArray given)
            drops = Enumerable.Range(0, edges).Select(i => i < given.Count ? Json.Number(given[i]) : null).ToList();
        if (a["drop"] is JsonObject dropped)
        {
            // The edge must be a whole number within 0 to edges-1.
            if (Json.Number(dropped["edge"]) is not { } edge || edge < 0 || edge >= edges || edge != Floor(edge))
                throw new CommandException($"Which edge? The hardscape has {edges}, from 0.");
            drops[(int)edge] = Json.Number(dropped["reveal"]);
        }

        if (drops.Any(d => d is < 0)) throw new CommandException("A dropped kerb's reveal is 0 or more above the paving.");
        if (drops.Any(d => d is not null))
            attrs["drops"] = new JsonArray([.. drops.Select(d => d is { } depth ? (JsonNode)Round(depth, 6) : null)]);
        else attrs.Remove("drops");
        ApplyShape(ctx, attrs, a);
        if (k is not null) { ctx.Replace(k.With(attrs: attrs)); return k.Id; }

        var kerb = new Entity(ctx.NewId(), Class, host.Name + " kerb", attrs);
        ctx.Add(kerb);
        // A new kerb goes into the host's storey when the host has one.
        if (Spatial.StoreyOf(m, host.Id) is { } storey) Spatial.Contain(ctx, storey.Id, kerb.Id);
        return kerb.Id;
    }

    /// The shape attributes a request may set: height, width and depth, the catalogue shape, one of the project's own
    /// profiles (or none), and the material, defaulting to a concrete kerb.
    public static void ApplyShape(ICommandContext ctx, JsonObject attrs, JsonObject a)
    {
        var m = ctx.Model;
        foreach (var field in new[] { "height", "width", "depth" })
            if (Json.Number(a[field]) is { } n)
            {
                // The 0 to 2 m range here does not raise width to 0.02; SpecOf does that when
                // reading.
                if (n is < 0 or > 2) throw new CommandException("A kerb's " + field + " is between 0 and 2 m.");
                attrs[field] = n;
            }

        if ((string?)a["shape"] is { } shape)
        {
            if (!Shapes.Contains(shape))
                throw new CommandException("A kerb is " + string.Join(", ", Shapes) + ", or a profile of the project's.");
            attrs["shape"] = shape;
        }

        // A present but empty or null profileId clears the profile; an absent one leaves it as it
        // is.
        if (a.ContainsKey("profileId"))
            if ((string?)a["profileId"] is { Length: >0 } generic)
            {
                var profile = Spatial.Require(m, generic, "ZensarenProfile");
                Profiles.Assign(attrs, Profiles.Read(profile) ?? throw new CommandException("„" + profile.Name + "” has no outline."), profile.Id);
            }
            else
            {
                attrs.Remove("profileId");
                attrs.Remove("profile");
            }
        if ((string?)a["material"] is { Length: >0 } material)
            attrs["material"] = Materials.Ensure(ctx, material, "#a5a29b").Id;
        else if (attrs["material"] is null)
            attrs["material"] = Materials.Ensure(ctx, "Concrete kerb", "#a5a29b").Id;
    }

    /// Reorders the kerb's stored per-edge flags and drops with <see cref="ArcOutline.RunBack"/>.
    public static void RunBack(ICommandContext ctx, Entity k, int n)
    {
        var spec = SpecOf(k, n);
        var a = k.CloneAttrs();
        // Only stored lists are reordered; an absent list stays absent and still means every edge
        // or no drops.
        if (a["edges"] is JsonArray)
            a["edges"] = new JsonArray([.. ArcOutline.RunBack<bool>(spec.On).Select(b => (JsonNode)b)]);
        if (a["drops"] is JsonArray)
            a["drops"] = new JsonArray([.. ArcOutline.RunBack<double?>(spec.Drop).Select(d => (JsonNode?)d)]);
        ctx.Replace(k.With(attrs: a));
    }

    public static void Register(IModuleRegistry r)
    {
        r.Class(new(Class, "Kerb", [
            new("height", "Height above the paving", "length", 0, 2),
            new("width", "Width", "length", 0.02, 2),
            new("depth", "Depth below the paving", "length", 0, 2),
            new("shape", "Shape", "choice", Choices: Shapes)], Color, "element"));
        r.Geometry(Class, Geometry);
        r.Quantities(Class, Quantities);
        r.Command("setHardscapeKerb", "Hardscape kerb", (ctx, a) =>
        {
            var host = Spatial.Require(ctx.Model, (string)a["id"]!, "ZensarenHardscape");
            return SetKerb(ctx, host, a) is { } id ? new JsonObject { ["id"] = id } : null;
        });
        KerbLines.Register(r);
    }
}
