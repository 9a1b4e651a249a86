using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform.Cde;
using Zensaren.Platform.Cde.Remarks;

namespace Zensaren.Platform.Coordination;

/// <summary>
/// An MEP run against the openings cut for it in walls, slabs and roofs.
///
/// A run can pass through a host with no opening, or stand out of an opening that is too
/// small, or fit. An opening nothing passes through can be reported too. The clashes can be
/// written out as remarks, so they can be discussed and tracked.
/// </summary>
public static class OpeningClashes
{
    /// <summary>A run goes through an opening and fits it.</summary>
    public const string Ok = "ok";

    /// <summary>A run is drawn straight through a host with no void in it.</summary>
    public const string Missing = "missing";

    /// <summary>A run is in a void, but its silhouette does not clear the void's.</summary>
    public const string TooSmall = "tooSmall";

    /// <summary>An opening in a wall or slab that nothing goes through.</summary>
    public const string Empty = "empty";

    /// <summary>The pair could not be checked: an operation on their geometry failed.</summary>
    public const string Unchecked = "unchecked";

    /// <summary>
    /// Booleans come back dirty around their edges by a fraction of a millimetre, so the
    /// volume of the part that is inside has to clear this before it counts.
    /// </summary>
    private const double VolumeEps = 1e-8;

    /// <summary>
    /// How close a pipe has to come to a void's face for the two to count as the same cut.
    /// A fit through a perfectly sized opening is not exactly zero: the silhouette test is
    /// a vertex against a polyhedron, so a vertex that just grazes a face reads as a
    /// fraction of a millimetre outside it. Half a millimetre is far below anything that
    /// matters on a job, and far above the float noise it is there to absorb.
    /// </summary>
    private const double DistanceEps = 5e-4;

    /// <summary>The classes that count as an MEP run.</summary>
    public static readonly string[] MepClasses =
        ["IfcPipeSegment", "IfcDuctSegment", "IfcCableSegment", "IfcCableCarrierSegment", "IfcFlowSegment"];

    /// <summary>The classes a run is checked against.</summary>
    public static readonly string[] HostClasses = ["IfcWall", "IfcSlab", "IfcRoof"];

    /// <summary>Whether an entity counts as MEP: a segment of one of <see cref="MepClasses"/>, or a provision-for-void proxy.</summary>
    public static bool IsMep(Entity e) =>
        MepClasses.Contains(e.Class)
        || e.Class == "IfcBuildingElementProxy" && e.PredefinedType == "PROVISIONFORVOID";

    /// <summary>
    /// The tolerances for this run.
    /// </summary>
    /// <param name="Clearance">
    /// Working space a run needs either side of it, in metres, between 0 and 0.5.
    /// </param>
    /// <param name="ReportEmpty">Also report openings in walls and slabs that nothing goes through.</param>
    public sealed record Options(double Clearance = 0, bool ReportEmpty = false)
    {
        public static Options From(IModelView m, JsonObject? a)
        {
            var proposal = OpeningVoids.Settings(m);
            // A clearance in the request wins over the one in the saved settings. Either way it is
            // clamped to 0–0.5 m, so 0.8 becomes 0.5 and a negative value becomes 0. The empty
            // flag counts only when it is a real JSON true.
            return new(
                System.Math.Clamp(Json.Number(a?["clearance"]) ?? Json.Number(proposal["clearance"]) ?? 0, 0, 0.5),
                (a?[Empty] ?? proposal[Empty]) as JsonValue is { } e && e.TryGetValue<bool>(out var v) && v);
        }
    }

    /// <summary>An element's solids and the box around all of them.</summary>
    private sealed record Body(Entity Entity, List<Solid> Solids, (Vec3 Min, Vec3 Max) Box);

    /// <summary>The solids of an element with faces, or null when it has none or its geometry cannot be read.</summary>
    private static Body? BodyOf(IQueryContext q, Entity e)
    {
        ElementGeometry? geometry;
        try
        {
            geometry = q.Geometry(e.Id);
        }
        catch (Exception ex) when (ex is ModelException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
        // Solids with no faces cannot be intersected or measured, so they are dropped. An element
        // left with none is skipped entirely.
        var solids = geometry?.Parts.Select(p => p.Solid).Where(s => s.Faces.Length != 0).ToList() ?? new List<Solid>();
        if (solids.Count == 0) return null;
        // Bounds can come back null for a solid, so those solids add nothing to the element's box.
        var boxes = solids.Select(Measure.Bounds).OfType<(Vec3 Min, Vec3 Max)>().ToList();
        if (boxes.Count == 0) return null;
        return new Body(e, solids, (
            new Vec3(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), boxes.Min(b => b.Min.Z)),
            new Vec3(boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y), boxes.Max(b => b.Max.Z))));
    }

    /// <summary>An element's name, or its class without the IFC prefix when it has none.</summary>
    private static string Label(Entity e) =>
        e.Name is { Length: > 0 } name ? name : e.Class.Replace("Ifc", "");

    /// <summary>Every clash in the model, sorted the way the issues report wants them.</summary>
    public static List<OpeningClash> Run(IQueryContext q, Options o)
    {
        var m = q.Model;
        var results = new List<OpeningClash>();
        var booleans = q.Services.Get<ISolidBooleans>();
        // Without a boolean engine nothing can be measured, so the result is empty. The query
        // reports this through the "available" field.
        if (booleans is null) return results;

        var voids = OpeningVoids.Of(q, VoidOptions.All);
        var voidsOf = voids.GroupBy(v => v.HostId).ToDictionary(g => g.Key, g => g
            .Select(v => (v, Measure.Bounds(v.Solid)!.Value)).ToList());
        // A negative offset shrinks every void by the clearance. It is keyed by void so each
        // opening can be matched with its smaller twin. With no clearance the plain voids serve
        // both roles.
        var shrunk = o.Clearance > 0
            ? OpeningVoids.Of(q, VoidOptions.All with { Offset = -o.Clearance }).ToDictionary(v => v.Key)
            : voids.ToDictionary(v => v.Key);
        // The 1e-6 pad lets boxes that only touch at a face still count, so a run ending flush on
        // a wall is tested.
        static bool Overlap((Vec3 Min, Vec3 Max) a, (Vec3 Min, Vec3 Max) b, double pad = 1e-6) =>
            a.Min.X <= b.Max.X + pad && b.Min.X <= a.Max.X + pad &&
            a.Min.Y <= b.Max.Y + pad && b.Min.Y <= a.Max.Y + pad &&
            a.Min.Z <= b.Max.Z + pad && b.Min.Z <= a.Max.Z + pad;

        var hosts = HostClasses.SelectMany(m.OfClass).Select(e => BodyOf(q, e)).OfType<Body>().ToList();
        var used = new HashSet<string>();
        // Only provisions that were not cut are kept. When several share a run and host, the first
        // one's reason is the one reported.
        var held = Provisions.Of(m, q.Services, null, 0, null)
            .Where(p => !p.Cuts)
            .GroupBy(p => (p.SourceId, p.HostId))
            .ToDictionary(g => g.Key, g => g.First().Held);

        // The list is taken once up front, so the model is not enumerated again for every host.
        foreach (var mep in m.Entities.Where(IsMep).ToList())
        {
            var body = BodyOf(q, mep);
            if (body is null) continue;
            foreach (var host in hosts)
            {
                // The box test is a cheap filter, so booleans only run on pairs that could touch.
                if (!Overlap(body.Box, host.Box)) continue;
                try
                {
                    var inside = new List<Solid>();
                    foreach (var p in body.Solids)
                        foreach (var x in host.Solids)
                        {
                            // Solids without bounds are skipped rather than intersected.
                            if (Measure.Bounds(p) is not { } a || Measure.Bounds(x) is not { } b) continue;
                            if (!Overlap(a, b)) continue;
                            // Slivers at or below VolumeEps are boolean noise along shared faces,
                            // not real overlap.
                            if (booleans.Intersection(p, x) is { } s && Measure.Volume(s) > VolumeEps)
                                inside.Add(s);
                        }

                    // One wall carries several openings at the same centre: the door, a
                    // sleeve for a pipe, a smoke vent. A run is only drawn through an
                    // opening it is actually in, so the same pipe is not reported once
                    // for each of them, and a run that fits two of them side by side has
                    // to clear both rather than being credited with whichever one it
                    // happened to be listed first.
                    var susp = new List<OpeningVoid>();
                    var fit = new Dictionary<string, List<Solid>>();
                    // Hosts without voids get an empty list, so every run through them can only
                    // come out as missing.
                    foreach (var (v, vb) in voidsOf.GetValueOrDefault(host.Entity.Id) ?? [])
                    {
                        if (!Overlap(body.Box, vb)) continue;
                        var cut = new List<Solid>();
                        foreach (var p in body.Solids)
                            if (booleans.Intersection(p, v.Solid) is { } s && Measure.Volume(s) > VolumeEps)
                                cut.Add(s);
                        // A void whose box overlaps the run but whose solid does not meet it is
                        // neither used nor counted as fitting.
                        if (cut.Count == 0) continue;
                        fit[v.Key] = cut;
                        susp.Add(v);
                        // Marking the void as used here is what keeps it out of the empty-opening
                        // report, whatever the run's own result turns out to be.
                        used.Add(v.Key);
                        // The part of a cut that lies outside the void shrunk by the clearance is
                        // inside the working space. Adding it to inside turns a fit without room
                        // to spare into a too-small result.
                        if (o.Clearance > 0 && shrunk.TryGetValue(v.Key, out var bare))
                            foreach (var s in cut)
                                if (booleans.Difference(s, [bare.Solid]) is { } bit && Measure.Volume(bit) > VolumeEps)
                                    inside.Add(bit);
                    }
                    // The boxes overlapped but no solid actually touched host or void, so this
                    // pair is not reported.
                    if (inside.Count == 0 && susp.Count == 0) continue;

                    // The view centres on the offending material when there is any, otherwise on
                    // the voids the run passes through.
                    var at = Centre(inside.Count > 0 ? inside : [.. susp.Select(v => v.Solid)]);
                    var label = Label(mep);

                    // Nothing sticks out of the host or the clearance band, but the run is in at
                    // least one void, so it fits. Fit is measured against the first void it was
                    // found in.
                    if (inside.Count == 0)
                    {
                        var v0 = susp[0];
                        results.Add(new OpeningClash(Ok, mep.Id, host.Entity.Id, v0, 0, at,
                            $"{label} goes through {v0.Mark} in {Label(host.Entity)}.") { Fit = SizeIn(v0, fit[v0.Key]) });
                        continue;
                    }

                    // The run has material inside the host and touches no void of it.
                    if (susp.Count == 0)
                    {
                        // Whether the opening was held back on purpose, and why.
                        var why = held.GetValueOrDefault((mep.Id, host.Entity.Id));
                        var note = why == "structural" ? " It bears load: not cut automatically."
                            : why == "order" ? " It ranks over the run in the cut order: not cut automatically."
                            : "";
                        results.Add(new OpeningClash(Missing, mep.Id, host.Entity.Id, null, 0, at,
                            $"No opening: {label} goes through {Label(host.Entity)} where it has none.{note}") { Held = why });
                        continue;
                    }

                    // With a clearance, the run is measured against the void shrunk by it,
                    // so it has to keep that working space free as well as go through.
                    var target = susp.Select(v => shrunk.GetValueOrDefault(v.Key) ?? v).ToList();
                    // Each vertex of the offending material is measured to the nearest of the
                    // run's voids, and the worst vertex sets the gap. So a run that fits two
                    // openings side by side is judged against whichever one each part is actually
                    // in.
                    var gap = inside.SelectMany(p => p.Vertices).Select(p => target.Min(v => DistanceTo(v.Solid, p))).Max();
                    if (gap < DistanceEps)
                    {
                        results.Add(new OpeningClash(Ok, mep.Id, host.Entity.Id, susp[0], 0, at,
                            $"{label} goes through {susp[0].Mark} in {Label(host.Entity)}.") { Fit = SizeIn(susp[0], fit[susp[0].Key]) });
                        continue;
                    }

                    // Rounded up, not nearest: the message says how big the opening has to
                    // be, so it has to be one the plan could be cut to.
                    var mm = System.Math.Ceiling(gap * 1000 - 0.05);
                    results.Add(new OpeningClash(TooSmall, mep.Id, host.Entity.Id, susp[0], gap, at,
                        $"Opening too small: {label} stands {mm:0} mm out of {susp[0].Mark} in {Label(host.Entity)}"
                        + (o.Clearance > 0 ? $" (keeping {o.Clearance * 1000:0} mm clear)" : "") + "."));
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // Per pair: one engine refusing one operation should not blank the
                    // whole check. Reported rather than dropped, so it shows.
                    var at = new Vec3((Math.Max(body.Box.Min.X, host.Box.Min.X) + Math.Min(body.Box.Max.X, host.Box.Max.X)) / 2,
                        (Math.Max(body.Box.Min.Y, host.Box.Min.Y) + Math.Min(body.Box.Max.Y, host.Box.Max.Y)) / 2,
                        (Math.Max(body.Box.Min.Z, host.Box.Min.Z) + Math.Min(body.Box.Max.Z, host.Box.Max.Z)) / 2);
                    // The mark point is the middle of where the two boxes overlap, since no
                    // boolean result is available.
                    results.Add(new OpeningClash(Unchecked, mep.Id, host.Entity.Id, null, 0, at,
                        $"{Label(mep)} through {Label(host.Entity)} could not be checked: the geometry of one of them is not a closed solid."));
                }
            }
        }

        if (o.ReportEmpty)
        {
            // A void nothing goes through is a cost the model pays for nothing.
            // Only walls and slabs are judged this way: a stair's opening is made for
            // reasons of its own, not because something passes through it.
            foreach (var v in voids.Where(v => !used.Contains(v.Key) && v.Kind is "wall" or "slab" && !IsStairwell(m, v)))
                results.Add(new OpeningClash(Empty, null, v.HostId, v, 0, Centre(new[] { v.Solid }),
                    $"{v.Mark} in {(m.Get(v.HostId) is { } hostEntity ? Label(hostEntity) : "?")}: nothing goes through it."));
        }

        // OrderBy is stable, so within each status results keep the order of the loops. Ok and
        // Unchecked both rank 3 and come last.
        return results.OrderBy(r => r.Status switch { Missing => 0, TooSmall => 1, Empty => 2, _ => 3 }).ToList();
    }

    /// <summary>
    /// The size of the part of a run that is inside its opening: its extent along the
    /// opening, then its height when the opening's axis is known, or its extent across
    /// the opening when it is not.
    /// </summary>
    private static (double, double)? SizeIn(OpeningVoid v, List<Solid> inside)
    {
        var pts = inside.SelectMany(s => s.Vertices).ToList();
        if (pts.Count == 0) return null;

        if (v.Along is { } along)
        {
            // Along the known axis the extent is measured in plan, and the height is the Z span of
            // the cut.
            var ext = pts.Select(p => Vec2.Dot(p.Xy, along)).ToList();
            return (ext.Max() - ext.Min(), pts.Max(p => p.Z) - pts.Min(p => p.Z));
        }

        // No axis on record: take the edge of the opening's outline that is as long as
        // its width.
        var dir = new Vec2(1, 0);
        // The outline is taken in plan, so the result is only meaningful for openings cut through
        // vertically.
        var hull = Polygon2.ConvexHull(v.Solid.Vertices.Select(p => p.Xy).ToList());
        for (int i = 0; i < hull.Length; i++)
        {
            var e = hull[(i + 1) % hull.Length] - hull[i];
            // Only a four-sided outline is trusted. Its edge that matches the width to within 2 mm
            // gives the direction. Anything else keeps the X axis.
            if (hull.Length == 4 && e.Length > 1e-6 && Math.Abs(e.Length - v.Width) < 2e-3) { dir = e.Normalized(); break; }
        }
        var across = dir.Perp;
        var s1 = pts.Select(p => Vec2.Dot(p.Xy, dir)).ToList();
        var s2 = pts.Select(p => Vec2.Dot(p.Xy, across)).ToList();
        return (s1.Max() - s1.Min(), s2.Max() - s2.Min());
    }

    /// <summary>
    /// Whether a void is a stair's opening, which is made for the stair rather than for
    /// anything to pass through.
    /// </summary>
    private static bool IsStairwell(IModelView m, OpeningVoid v) =>
        v.OpeningId is { } id && m.Get(id)?.Str("stairId") is not null;

    /// <summary>The middle of everything the check touched.</summary>
    private static Vec3 Centre(IReadOnlyList<Solid> solids)
    {
        var b = solids.Select(Measure.Bounds).OfType<(Vec3 Min, Vec3 Max)>().ToList();
        // With no measurable solid the centre falls back to the origin.
        if (b.Count == 0) return new Vec3(0, 0, 0);
        var min = new Vec3(b.Min(x => x.Min.X), b.Min(x => x.Min.Y), b.Min(x => x.Min.Z));
        var max = new Vec3(b.Max(x => x.Max.X), b.Max(x => x.Max.Y), b.Max(x => x.Max.Z));
        return (min + max) * 0.5;
    }

    /// <summary>
    /// How far a point is from a solid's surface: the distance to its nearest triangle.
    /// Measured by triangle rather than by plane, because a pipe past the edge of a wall
    /// is in a corner of two planes at once and neither plane sees it.
    /// </summary>
    public static double DistanceTo(Solid s, Vec3 p)
    {
        // The solid is tessellated at 90 so every face is covered by triangles. The surface is
        // then searched triangle by triangle, which costs one tessellation per call.
        var mesh = Tessellator.Tessellate(s, 90);
        Vec3 V(int i) => new(mesh.Positions[i * 3], mesh.Positions[i * 3 + 1], mesh.Positions[i * 3 + 2]);
        var d = double.MaxValue;
        // Indices come in threes, and the loop stops before an incomplete trailing triple.
        for (int i = 0; i + 2 < mesh.Indices.Length; i += 3)
            d = Math.Min(d, PointTriangle(p, V(mesh.Indices[i]), V(mesh.Indices[i + 1]), V(mesh.Indices[i + 2])));
        return d;
    }

    /// <summary>
    /// The distance from a point to a triangle in space: zero when it is on it, and the
    /// shortest distance to its face, an edge or a corner when it is not.
    /// </summary>
    public static double PointTriangle(Vec3 p, Vec3 a, Vec3 b, Vec3 c)
    {
        var ab = b - a; var ac = c - a; var ap = p - a;
        var d1 = Vec3.Dot(ab, ap); var d2 = Vec3.Dot(ac, ap);
        // Each test checks whether p lies in the region nearest a corner or an edge. These are a,
        // b, the edge ab, c, the edge ac, then the edge bc. Only if none applies is p over the
        // face.
        if (d1 <= 0 && d2 <= 0) return (p - a).Length;
        var bp = p - b; var d3 = Vec3.Dot(ab, bp); var d4 = Vec3.Dot(ac, bp);
        if (d3 >= 0 && d4 <= d3) return (p - b).Length;
        var vc = d1 * d4 - d3 * d2;
        if (vc <= 0 && d1 >= 0 && d3 <= 0) return (p - (a + ab * (d1 / (d1 - d3)))).Length;
        var cp = p - c; var d5 = Vec3.Dot(ab, cp); var d6 = Vec3.Dot(ac, cp);
        if (d6 >= 0 && d5 <= d6) return (p - c).Length;
        var vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0) return (p - (a + ac * (d2 / (d2 - d6)))).Length;
        var va = d3 * d6 - d5 * d4;
        if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return (p - (b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6))))).Length;
        // The face case projects p using barycentric weights vb/den and vc/den. A degenerate
        // triangle makes the sum zero here.
        var den = 1 / (va + vb + vc);
        return (p - (a + ab * (vb * den) + ac * (vc * den))).Length;
    }

    // --- JSON and remarks --------------------------------------------------

    public static JsonObject ToJson(IModelView m, List<OpeningClash> results, bool booleans) => new()
    {
        ["results"] = new JsonArray(results.Select(r => (JsonNode?)r.ToJson(m)).ToArray()),
        ["counts"] = new JsonObject { [Ok] = results.Count(r => r.Status == Ok), [Missing] = results.Count(r => r.Status == Missing),
            [TooSmall] = results.Count(r => r.Status == TooSmall), [Empty] = results.Count(r => r.Status == Empty) },
        ["available"] = booleans,
    };

    /// <summary>
    /// Records the clashes as remarks, which is what makes them discussable: a consultant can
    /// mark one done or ask about it, and the next check updates it instead of adding another.
    /// </summary>
    public static (int Added, int Updated) ToRemarks(ICommandContext ctx, IEnumerable<OpeningClash> clashes, string? author) =>
        ToRemarks(ctx, clashes.Where(c => c.IsClash).Select(RemarkSource.Of), author, out _);

    /// <summary>
    /// Everything a clash remark is made of, detached from the engines: taken either from a
    /// run of the check or from a stored clash report.
    /// </summary>
    public sealed record RemarkSource(string MepId, string HostId, string Status, double By,
        Vec3 Centre, string Message, string? Mark, string? OpeningId, int? Number = null)
    {
        public static RemarkSource Of(OpeningClash c) => new(c.MepId, c.HostId, c.Status, c.By, c.Centre, c.Message, c.Void?.Mark, c.Void?.OpeningId);
    }

    public static (int Added, int Updated) ToRemarks(ICommandContext ctx, IEnumerable<RemarkSource> clashes,
        string? author, out List<string> ids)
    {
        int added = 0, updated = 0;
        ids = new List<string>();
        foreach (var c in clashes)
        {
            // The remark id comes from the run and the host alone, so a later check of the same
            // pair lands on the same remark and updates it. It does not create a second one, even
            // when the status or size has changed.
            var remarkId = GlobalId.ToGuid(OpeningVoids.DerivedId(c.MepId + "|" + c.HostId, "clash"));
            var id = Cde.Remarks.Remarks.IdOf(remarkId);
            // Anything that is not missing is titled as too small. The millimetres round the same
            // way as in the check's own message.
            var title = c.Status == Missing ? $"No opening: {ctx.Model.Get(c.MepId)?.Name} / {ctx.Model.Get(c.HostId)?.Name}"
                : $"Opening too small: {c.Mark} ({Math.Ceiling(c.By * 1000 - 0.05):0} mm)";
            var desc = c.Number is { } number ? $"Clash {number}: {c.Message}" : c.Message;
            // The camera sits 2 m back in X and Y and 1.5 m up, looking at the centre. Because the
            // offset always has a horizontal part, dir is never vertical and the cross product
            // with Z never vanishes.
            var camera = new Vec3(c.Centre.X - 2, c.Centre.Y - 2, c.Centre.Z + 1.5);
            var dir = (c.Centre - camera).Normalized();
            // Crossing twice gives an up vector square to the view direction and leaning toward
            // world Z.
            var up = Vec3.Cross(Vec3.Cross(dir, new Vec3(0, 0, 1)).Normalized(), dir).Normalized();
            var elements = new List<string> { c.MepId, c.HostId };
            if (c.OpeningId is not null) elements.Add(c.OpeningId);
            var now = Bcf.Now();

            var prev = ctx.Model.Get(id);
            // Only a remark is updated in place, keeping its status and comments. Title,
            // description and modification stamp are refreshed from this check.
            if (prev?.Class == "ZensarenRemark")
            {
                var t = Cde.Remarks.Remarks.Read(prev);
                ctx.Replace(Cde.Remarks.Remarks.ToEntity(t with { Title = title, Description = desc, ModifiedDate = now, ModifiedAuthor = author }));
                updated++; ids.Add(id);
                continue;
            }
            if (ctx.Model.Get(id) is not null) continue;   // someone's remark already holds that id: theirs, not this check's to rename

            // Each new remark gets a fresh viewpoint id. The selection is the run, the host and,
            // when known, the opening.
            var vp = new BcfViewpoint(Guid.NewGuid(), new BcfCamera(true, P(camera), P(dir), P(up), 60, 1, null), elements, true, [], [], [], null, null);
            ctx.Add(Cde.Remarks.Remarks.ToEntity(new BcfTopic(remarkId, title, desc, "Clash", "Open", "Normal", null,
                now, author, null, null, null, null, null, ["Openings vs MEP"], [], [vp], null)));
            added++; ids.Add(id);
        }
        return (added, updated);
    }

    private static BcfPoint P(Vec3 v) => new(v.X, v.Y, v.Z);

    // --- Modules -----------------------------------------------------------

    public static void Register(IModuleRegistry r)
    {
        // "available" tells the caller whether an empty result means nothing was found or nothing
        // could be checked.
        r.Query("coordination.clashes", (q, a) => ToJson(q.Model, Run(q, Options.From(q.Model, a)),
            q.Services.Get<ISolidBooleans>() is not null));

        r.Command("coordination.remarks", "Clashes as remarks",
            (ctx, a) =>
            {
                // A blank or absent author falls back to "Zensaren".
                var author = ((string?)a["author"])?.Trim() is { Length: > 0 } name ? name : "Zensaren";
                // A stored clash report takes precedence over a fresh run. Only its open items
                // that are missing or too small and have a run become remarks.
                var src = ClashReports.Read(ctx.Model) is { } report
                    ? report.Items.Where(i => i.State == "open"
                        && i.Kind is OpeningClashes.Missing or OpeningClashes.TooSmall && i.MepId is not null)
                        .Select(i => new OpeningClashes.RemarkSource(i.MepId!, i.HostId, i.Kind, i.By, i.Centre, i.Message, i.Mark, i.OpeningId, i.Number))
                        .ToList()
                    : Run(ctx.Query, Options.From(ctx.Model, a)).Where(c => c.IsClash).Select(OpeningClashes.RemarkSource.Of).ToList();
                var (added, updated) = ToRemarks(ctx, src, author, out var ids);
                return new JsonObject { ["added"] = added, ["updated"] = updated, ["ids"] = new JsonArray(ids.Select(x => (JsonNode?)x).ToArray()) };
            });

        r.Service<ICdeRule>(new MepRule());
    }

    private sealed class MepRule : ICdeRule
    {
        public string Id => "openingsMep";
        public string Label => "Openings vs MEP";
        /// <summary>
        /// Findings from this rule are reported but do not block.
        /// </summary>
        public bool Blocking => false;
        /// <summary>
        /// Findings come from the stored clash report, not from a fresh run, so they reflect the
        /// last saved check.
        /// </summary>
        public IEnumerable<CdeFinding> Run(CdeCheckContext c) =>
            ClashReports.Findings(c.Model, Id);
    }
}
