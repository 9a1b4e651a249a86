using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>
/// A <c>ZensarenKerb</c> the line way: a kerb with no hardscape under it, laid along
/// points drawn or along an element's run, its heights following that line or the
/// ground under it. It takes a kerb's shape, profile and quantities.
///
/// The same run may also carry a <i>variation in kerb height</i> along itself:
/// <c>drops</c>, a list of stretches each with a <c>reveal</c> — how high the top
/// of the kerb stands <i>over the paving</i> there, 0 where it meets the road.
/// A station is cut at every drop's edge, and each stretch of one reveal is
/// lofted on its own.
/// </summary>
public static class KerbLines
{
    /// <summary>The step at which a ground-following kerb's run is densified.</summary>
    public const double Step = 1.0;
    /// <summary>What a kerb's heights follow: its line, or the ground under it.</summary>
    public static readonly string[] Follows = ["line", "ground"];
    public static readonly string[] Sides = ["right", "left"];

    /// <summary>A stretch's top over the paving, in metres ("0" at a crossing).</summary>
    public sealed record Drop(double From, double To, double Reveal);

    /// <summary>The line of a <c>ZensarenKerb</c>: its stations along the horizontal,
    /// one height per station — already lifted.</summary>
    public sealed record Line(List<Vec2> Plan, List<double> Z, bool Closed, List<string> Notes);

    /// <summary>Is the entity a kerb the line way, a standalone one rather than a
    /// hardscape's border?</summary>
    public static bool Is(Entity e) => Kerbs.Is(e) && e.Str("hardscape") is null;

    /// <summary>The kerb's drops along itself.</summary>
    public static List<Drop> DropsOf(Entity e)
    {
        return e.Attrs["drops"] is JsonArray a
            ? [.. a.OfType<JsonObject>().Select(o =>
            {
                if (Json.Number(o["from"]) is not { } from || Json.Number(o["to"]) is not { } to
                    || Json.Number(o["reveal"]) is not { } reveal)
                    return null;
                // from and to may be given in either order. A negative stored reveal is read as 0.
                return new Drop(Math.Min(from, to), Math.Max(from, to), Math.Max(0.0, reveal));
            }).OfType<Drop>()]
            : [];
    }

    /// <summary>The line a kerb lays: points drawn besides, or an element's run;
    /// its heights from the line, or from the ground where it follows the ground
    /// or has none, then lifted.</summary>
    public static Line Laid(IModelView m, Entity e)
    {
        var notes = new List<string>();
        List<Vec2> plan; List<double?> z; bool closed;
        if (e.Attrs["along"] is JsonObject along)
        {
            var run = SiteLines.Along(m, along, notes);
            if (run is null) return new Line([], [], false, notes);
            (plan, closed, z) = (run.Plan, run.Closed, run.Z);
        }
        else
        {
            var s = FeatureLines.SpecOf(e.Attrs);
            if (s.Corners.Count < 2)
                return new Line([], [], false, ["A kerb needs two points at least."]);
            var pts = FeatureLines.Line(s, s.Z).ToList();
            closed = s.Closed;
            // A closed run drawn back onto its start loses the duplicate end point, because
            // closure is carried by the flag instead.
            if (closed && pts.Count > 1 && (pts[0].Xy - pts[^1].Xy).Length < 1e-9)
                pts.RemoveAt(pts.Count - 1);
            plan = [.. pts.Select(p => p.Xy)];
            z = [.. pts.Select(p => (double?)(double.IsFinite(p.Z) ? p.Z : null))];
        }
        if (e.Str("follow") == "ground")
        {
            // Over the ground at the kerb's step.
            (plan, _) = SiteLines.Densify(plan, z, closed, Step);
            // Following the ground discards the line's own heights. Densifying at Step samples the
            // surface every metre rather than only at corners.
            z = [.. plan.Select(p => SiteLines.Surface(m, p))];
        }
        else if (z.Any(x => x is null))
            // Any station over the ground too — none left without a height.
            z = [.. z.Select((x, i) => x ?? SiteLines.Surface(m, plan[i]))];
        if (z.Any(x => x is null))
        {
            // Nothing under part of the run either: lay it at the neighbours' height over that part.
            notes.Add("Part of it has no height and no ground under it: it is laid at its neighbours' height there.");
            // Gaps are filled forward from the last known height. Leading gaps take the first
            // known height, and a run with no height anywhere is laid at 0.
            double seed = z.FirstOrDefault(x => x is not null) ?? 0.0;
            for (int i = 0; i < z.Count; i++)
                if (z[i] is null) z[i] = seed; else seed = z[i]!.Value;
        }
        double lift = e.NumOrNull("lift") ?? 0.0;
        return new Line(plan, [.. z.Select(x => x!.Value + lift)], closed, notes);
    }

    /// <summary>The length a kerb laid along the line runs once through: its
    /// stations along the plan — a closed run back to its first station.</summary>
    public static double Length(Line l)
    {
        var st = SiteLines.Stations(l.Plan, l.Closed);
        // The last station is the total length. A closed run's stations include the closing
        // segment.
        return st is { Length: > 0 } ? st[^1] : 0.0;
    }

    /// <summary>The solids a kerb lays along its line, and the run each lies on.</summary>
    public static List<(int Segment, Solid Solid)> Solids(IModelView m, Entity k)
    {
        const double DropEpsilon = 1e-9;
        var line = Laid(m, k);
        var made = new List<(int, Solid)>();
        if (line.Plan.Count < 2) return made;
        var spec = Kerbs.SpecOf(k);
        var profile = Kerbs.Profile(m, k, spec);
        bool right = k.Str("side") != "left";
        var drops = DropsOf(k);
        var pts = line.Plan.ToList();
        var z = line.Z.ToList();
        // A closed run repeats its first station at the end, so the loft returns to the start and
        // the stations measure the closing segment.
        if (line.Closed) { pts.Add(pts[0]); z.Add(z[0]); }
        var st = SiteLines.Stations(pts, false).ToList();
        // A station at each drop's edge inside the run, so every stretch takes its own reveal.
        foreach (var cut in drops.SelectMany(d => new[] { d.From, d.To })
                    .Where(x => x > 1e-6 && x < st[^1] - 1e-6).Distinct().OrderBy(x => x))
        {
            // cut lies strictly inside the run and st[0] is 0, so j is always at least 1 here and
            // st[j - 1] exists. A cut within 1e-6 of an existing station reuses that station
            // rather than adding a sliver.
            int j = st.FindIndex(x => x >= cut - DropEpsilon);
            if (j < 0 || Math.Abs(st[j] - cut) < 1e-6) continue;
            // The new station is interpolated in plan and height. For example, stations 0 and 10
            // with a cut at 4 give fr 0.4, so the point sits 40% of the way along with 40% of the
            // height change.
            double fr = (cut - st[j - 1]) / (st[j] - st[j - 1]);
            pts.Insert(j, pts[j - 1] + (pts[j] - pts[j - 1]) * fr);
            z.Insert(j, z[j - 1] + (z[j] - z[j - 1]) * fr);
            // st is kept in step with pts and z, so later cuts and the run lookup see the inserted
            // station.
            st.Insert(j, cut);
        }
        int n = pts.Count;
        // Runs of consecutive segments sharing one reveal, each lofted on its own.
        var runs = new List<(int From, int To, double? Reveal)>();
        for (int i = 0; i + 1 < n; i++)
        {
            if ((pts[i + 1] - pts[i]).Length < 1e-9) continue;
            // A segment takes the reveal of the first drop containing its midpoint. Since every
            // drop edge is now a station, a segment lies wholly inside or outside each drop. Where
            // drops overlap, list order decides the reveal.
            var reveal = drops.FirstOrDefault(d => (st[i] + st[i + 1]) / 2 >= d.From - DropEpsilon
                && (st[i] + st[i + 1]) / 2 <= d.To + DropEpsilon)?.Reveal;
            // Runs merge only when they are contiguous and have an equal reveal, with null meaning
            // "no drop". A skipped zero-length segment breaks contiguity and starts a new run.
            if (runs.Count > 0 && runs[^1].To == i && runs[^1].Reveal == reveal)
                runs[^1] = (runs[^1].From, i + 1, reveal);   // the run continues at the same reveal
            else
                runs.Add((i, i + 1, reveal));
        }
        for (int segment = 0; segment < runs.Count; segment++)
        {
            var (from, to, reveal) = runs[segment];
            // Under a drop the profile is clamped at its reveal, never below the kerb's depth.
            var profileDrop = reveal is { } level ? Kerbs.Clamp(profile, Math.Max(-spec.Depth, level)) : profile;
            // A clamped profile with fewer than three points has no area to loft, so that run
            // makes no solid.
            if (profileDrop.Count < 3) continue;
            var rings = new List<IReadOnlyList<Vec3>>();
            for (int i = from; i <= to; i++)
            {
                Vec2 nr;
                // first is true when a segment comes before station i, and last when one comes
                // after it. A closed run always has both, so its seam is mitred like any corner.
                bool first = i > 0 || line.Closed, last = i < n - 1 || line.Closed;
                // For a closed run, pts ends with a copy of pts[0], so the segment before station
                // 0 is n-2, the one ending at that copy.
                int pi = i > 0 ? i - 1 : n - 2;
                int qi = i < n - 1 ? i : 0;
                double stretch = 1.0;
                if (!first) nr = Along(i);                       // the kerb base
                else if (!last) nr = Along(pi);                  // the kerb end
                else
                {
                    var a = Along(pi); var b = Along(qi);
                    var t = a + b;
                    var node = t.Normalized();
                    // Opposite directions sum to zero, so the first segment's normal is used
                    // instead.
                    if (node.Length < 1e-9) node = a;
                    double d = Vec2.Dot(node, a);
                    // The mitre stretch is 1/cos of half the turn, so the profile keeps its width
                    // square to both segments. A 90° turn gives d ≈ 0.707 and a stretch of about
                    // 1.414. Near-reversals are capped at 4 so the corner does not shoot out.
                    stretch = Math.Min(4.0, d > 1e-6 ? 1.0 / d : 4.0);
                    nr = node;
                }
                var q = pts[i];
                double zz = z[i];
                Vec2 Along(int e)
                {
                    var dir = (pts[e + 1] - pts[e]).Normalized();
                    return right ? new Vec2(dir.Y, -dir.X) : new Vec2(-dir.Y, dir.X);
                }
                rings.Add([.. profileDrop.Select(v => (q + nr * (v.X * stretch)).At(zz + v.Y))]);
            }
            var lofted = SiteGeometry.LoftMany(rings, "kerb");
            if (lofted is not null) made.Add((segment, lofted));
        }
        return made;
    }

    /// <summary>The kerb's geometry along its line: the profile swept off it per
    /// station and lofted between the outlines, with its line and outer edge in
    /// plan. Only notes when there is no line to run along.</summary>
    public static ElementGeometry? Geometry(Entity k, IModelView m)
    {
        var line = Laid(m, k);
        if (line.Plan.Count < 2)
            return new ElementGeometry([], null, null, line.Notes.Count > 0 ? line.Notes : ["A kerb needs two points at least."]);
        string? material = k.Str("material");
        string color = material is null ? "#9c9a94" : Materials.ColorOf(m, material);
        // The part keeps its run index in its id, "kerb:N", so the id follows the run even when a
        // run yields no solid and part numbering shifts.
        var made = Solids(m, k).Select(((int Segment, Solid Solid) s, int i) =>
            {
                return new GeometryPart(i == 0 ? "Kerb" : $"Kerb {i + 1}", color, s.Solid, material, "kerb:" + s.Segment);
            }).Cast<GeometryPart>().ToList();
        var spec = Kerbs.SpecOf(k);
        bool right = k.Str("side") != "left";
        // The paving's edge beside the kerb: the profile's flat top runs out to the road.
        var edge = Polyline2.Offset(line.Plan, right ? -spec.Width : spec.Width, line.Closed);
        var plan = new List<PlanItem>
        {
            new("heavy", line.Closed, [.. line.Plan]),
            new("heavy", line.Closed, [.. edge]),
        };
        return new ElementGeometry(made, plan, [line.Plan[0], line.Plan[^1]], line.Notes.Count > 0 ? line.Notes : null);
    }

    /// <summary>The quantities of a kerb laid along a line: its length, the part of
    /// it with a drop in it (whatever the reveal), and its volume.</summary>
    public static IEnumerable<QuantitySet> Quantities(Entity k, ElementGeometry? g, IModelView m)
    {
        if (g is null) yield break;
        var line = Laid(m, k);
        if (line.Plan.Count < 2) yield break;
        double length = Length(line), dropped = DropsOf(k)
            .Sum(d => Math.Max(0.0, Math.Min(d.To, length) - Math.Max(d.From, 0.0)));
        yield return new QuantitySet("Zensaren_KerbQuantities",
        [
            new Quantity("Length", length, "LENGTH", "Length"),
            new Quantity("DroppedLength", dropped, "LENGTH", "Dropped"),
            new Quantity("Volume", g.Parts.Sum(p => Measure.Volume(p.Solid)), "VOLUME", "Volume"),
        ]);
    }

    /// <summary>The standalone kerbs whose footprint reaches over an outline: their
    /// plan run offset out to each side, any part of that offset outline falling
    /// inside the outline (boundary touches ignored, as on every site tool).
    /// Hardscape kerbs are the hardscape's to keep with its paving, not these.</summary>
    public static IEnumerable<Entity> Over(IModelView m, IReadOnlyList<Vec2> outline)
    {
        if (outline.Count < 3) yield break;
        double x0 = outline.Min(p => p.X), y0 = outline.Min(p => p.Y);
        double x1 = outline.Max(p => p.X), y1 = outline.Max(p => p.Y);
        foreach (var k in m.OfClass("ZensarenKerb").Where(Is))
        {
            var line = Laid(m, k);
            if (line.Plan.Count < 2) continue;
            var spec = Kerbs.SpecOf(k);
            // A bounding-box test, widened by the kerb width plus 1 cm, skips kerbs that cannot
            // reach the outline before any sampling.
            double reach = spec.Width + 0.01;
            if (line.Plan.Max(p => p.X) + reach < x0 || line.Plan.Min(p => p.X) - reach > x1
                || line.Plan.Max(p => p.Y) + reach < y0 || line.Plan.Min(p => p.Y) - reach > y1) continue;
            bool right = k.Str("side") != "left";
            int segments = line.Closed ? line.Plan.Count : line.Plan.Count - 1;
            bool inside = false;
            for (int i = 0; i < segments && !inside; i++)
            {
                var a = line.Plan[i]; var b = line.Plan[(i + 1) % line.Plan.Count];
                var d = b - a; double len = d.Length;
                if (len < 1e-9) continue;
                var u = (b - a) * (1.0 / len);
                var outward = right ? new Vec2(u.Y, -u.X) : new Vec2(-u.Y, u.X);
                // Samples are taken at most 0.25 m apart along each segment, with at least two
                // intervals. At each sample, points a quarter, half and three quarters of the
                // width out are tested.
                int n = Math.Max(2, (int)Math.Ceiling(len / 0.25));
                for (int s = 0; s <= n && !inside; s++)
                    foreach (double t in new[] { 0.25, 0.5, 0.75 })
                    {
                        var p = a + u * (len * s / n) + outward * (spec.Width * t);
                        // A point counts only when it lies more than MinBury inside the outline,
                        // so a kerb running along the outline's edge is not picked up.
                        if (Polygon2.Contains(outline, p) && Distance(outline, p) > MinBury) { inside = true; break; }
                    }
            }
            if (inside) yield return k;
        }
    }

    /// <summary>How deep a kerb reaching into a hardscape counts as inside it: a
    /// mere graze of the paving's edge is not taking the paving's kerb.</summary>
    private const double MinBury = 1e-3;

    /// <summary>The distance from a point to a loop's outline.</summary>
    private static double Distance(IReadOnlyList<Vec2> loop, Vec2 p)
    {
        double best = double.PositiveInfinity;
        for (int i = 0; i < loop.Count; i++)
            best = Math.Min(best, Polyline2.SegmentDistance(p, loop[i], loop[(i + 1) % loop.Count]));
        return best;
    }

    /// <summary>The standalone kerbs declared for a terrain.</summary>
    public static IEnumerable<Entity> Of(IModelView m, string terrainId)
        => m.OfClass("ZensarenKerb").Where(e => Is(e) && e.Str("terrain") == terrainId);

    /// <summary>Writes the line style's words onto a kerb's attrs: its <c>points</c>
    /// (or <c>along</c>) with arcs and closure, its <c>side</c>, <c>follow</c>,
    /// <c>lift</c> and <c>drops</c>, then the kerb's own shape.</summary>
    private static void Apply(ICommandContext ctx, JsonObject attrs, JsonObject a)
    {
        var m = ctx.Model;
        if (a["along"] is not null)
        {
            attrs["along"] = SiteLines.AlongArg(m, a["along"]);
            attrs.Remove("points");
            attrs.Remove("arcs");
            attrs.Remove("closed");
        }
        else if (a["points"] is not null)
        {
            var (points, zs) = FeatureLines.ReadPoints(a["points"]);
            if (points.Count < 2) throw new CommandException("A kerb needs two points at least.");
            attrs["points"] = FeatureLines.PointsJson(points, zs);
            if (a["arcs"] is JsonArray arcs) attrs["arcs"] = arcs.DeepClone();
            else attrs.Remove("arcs");
            // Closure is kept only when it is explicitly true and there are at least three points.
            // Anything else leaves the run open.
            if (a["closed"] is JsonValue closedV && closedV.TryGetValue<bool>(out var closed)
                && closed && points.Count >= 3) attrs["closed"] = true;
            else attrs.Remove("closed");
            attrs.Remove("along");
        }
        if ((string?)a["side"] is { } side)
        {
            if (!Sides.Contains(side)) throw new CommandException("A kerb stands on the right or the left of its line.");
            attrs["side"] = side;
        }
        if ((string?)a["follow"] is { } follow)
        {
            if (!Follows.Contains(follow)) throw new CommandException("A kerb follows its line's heights or the ground.");
            attrs["follow"] = follow;
        }
        if (a.ContainsKey("lift"))
        {
            // A lift that is absent, non-numeric or effectively zero removes the attribute.
            // Otherwise it is stored rounded to 6 decimals.
            if (Json.Number(a["lift"]) is { } lift && Math.Abs(lift) > 1e-12)
                attrs["lift"] = Math.Round(lift, 6);
            else attrs.Remove("lift");
        }
        // Where the drops come from: an explicit list replaces them, and one drop given
        // replaces the drops it overlaps.
        var drops = DropsOf(new Entity("probe", "ZensarenKerb", "probe", attrs));
        if (a["drops"] is JsonArray list)
            drops = [.. list.OfType<JsonObject>().Select(o =>
            {
                if (Json.Number(o["from"]) is not { } from || Json.Number(o["to"]) is not { } to)
                    throw new CommandException("A drop is {from, to, reveal}: stations along the kerb.");
                if (Json.Number(o["reveal"]) is not { } reveal)
                    throw new CommandException("A drop's reveal is its height over the paving (0 at a crossing).");
                var (f, t) = (Math.Min(from, to), Math.Max(from, to));
                return new Drop(f, t, reveal);
            })];
        if (a["drop"] is JsonObject one)
        {
            if (Json.Number(one["from"]) is not { } from) throw new CommandException("Where does the drop start? from, a station.");
            if (Json.Number(one["to"]) is not { } to) throw new CommandException("Where does it end? to, a station.");
            var (f, t) = (Math.Min(from, to), Math.Max(from, to));
            // Drops overlapping the new span are removed, while drops that merely touch its ends
            // stay. Giving no reveal therefore clears that span without adding a drop.
            drops = [.. drops.Where(d => d.To <= f + 1e-9 || d.From >= t - 1e-9)];
            if (Json.Number(one["reveal"]) is { } reveal) drops.Add(new Drop(f, t, reveal));
        }
        // Validation runs on the merged list, so stored drops and new ones must both have a
        // non-negative reveal and a positive length.
        if (drops.Any(d => d.Reveal < 0)) throw new CommandException("A dropped kerb's reveal is 0 or more above the paving.");
        if (drops.Any(d => d.To - d.From < 1e-6)) throw new CommandException("A drop runs from one station to a further one.");
        // Drops are written sorted by start and rounded. An empty result removes the attribute.
        if (drops.Count > 0)
            attrs["drops"] = new JsonArray(drops.OrderBy(d => d.From).Select(d => (JsonNode)new JsonObject
            {
                ["from"] = Math.Round(d.From, 6), ["to"] = Math.Round(d.To, 6), ["reveal"] = Math.Round(d.Reveal, 6),
            }).ToArray());
        else attrs.Remove("drops");
        Kerbs.ApplyShape(ctx, attrs, a);
    }

    // -- commands, registration and placement --------------------------------

    /// <summary>Adds one kerb along a line: <c>points</c> where standing on its own,
    /// or <c>along</c> where following an element's run. Drawn points follow the
    /// ground and a run follows its line unless <c>follow</c> says otherwise. It is
    /// declared for the terrain under it; <c>terrainId</c> names another,
    /// <c>standalone</c> opts out of any. <c>side</c> (right/left), <c>follow</c>
    /// (line/ground), <c>drop</c>/<c>drops</c> and the kerb's own shape settings
    /// ride along.</summary>
    public static JsonObject Add(ICommandContext ctx, JsonObject a)
    {
        var m = ctx.Model;
        if (a["points"] is null && a["along"] is null)
            throw new CommandException("A kerb runs along points drawn or along an element: give points or along.");
        var attrs = new JsonObject { ["exportAs"] = "IfcKerb" };
        // When follow is not given, drawn points default to the ground and a run along an element
        // defaults to its line. This is set before Apply, so an explicit follow overrides it.
        if (a["follow"] is null) attrs["follow"] = a["along"] is not null ? "line" : "ground";
        Apply(ctx, attrs, a);
        // The probe gets a deep clone, so laying it cannot share JSON nodes with the attrs stored
        // on the new kerb.
        var candidate = new Entity("probe", "ZensarenKerb", "probe", (JsonObject)attrs.DeepClone());
        var line = Laid(m, candidate);
        if (line.Plan.Count < 2)
            throw new CommandException(line.Notes.FirstOrDefault() ?? "A kerb needs two points at least.");
        // Terrain precedence: standalone true means none, an explicit terrainId must exist, and
        // otherwise the terrain under the plan is used.
        var terrain = a["standalone"] is JsonValue sv && sv.TryGetValue<bool>(out var stand) && stand ? null
            : (string?)a["terrainId"] is { Length: > 0 } id ? Terrains.Require(m, id) : SiteLines.TerrainUnder(m, line.Plan);
        if (terrain is not null) attrs["terrain"] = terrain.Id;
        int count = m.OfClass("ZensarenKerb").Count(Is);
        // The default name counts only standalone kerbs, so numbers can repeat after deletions.
        string name = ((string?)a["name"])?.Trim() is { Length: > 0 } named ? named : $"Kerb {count + 1}";
        var kerb = new Entity(ctx.NewId(), "ZensarenKerb", name, attrs);
        ctx.Add(kerb);
        // The storey comes from an explicit id, then the terrain's storey, then the first storey.
        // With none at all the command fails, after the kerb has already been added to the
        // context.
        string storeyId = (string?)a["storeyId"]
            ?? (terrain is not null ? Spatial.StoreyOf(m, terrain.Id)?.Id : null)
            ?? Spatial.Storeys(m).FirstOrDefault()?.Id
            ?? throw new CommandException("The project has no storey.");
        Spatial.Contain(ctx, storeyId, kerb.Id);
        var result = new JsonObject { ["id"] = kerb.Id };
        if (terrain is not null) result["terrainId"] = terrain.Id;
        return result;
    }

    public static void Register(IModuleRegistry r)
    {
        r.Service<IElementPlacement>(new LinePlacement("ZensarenKerb"));
        r.Service<IElementRise>(new Rise());
        r.Service<INodeProps>(new Props());
        r.Command("addKerb", "Kerb", (ctx, a) => Add(ctx, a));

        // Changes a standalone kerb: its line, drops, terrain and name.
        r.Command("updateKerb", "Change kerb", (ctx, a) =>
        {
            var m = ctx.Model;
            if (m.Get((string?)a["id"] ?? "") is not { } old || !Is(old))
                throw new CommandException("There is no such standalone kerb (a hardscape's kerb is changed with its hardscape).");
            var attrs = old.CloneAttrs();
            Apply(ctx, attrs, a);
            // With neither standalone nor terrainId given, the current terrain is kept as it is.
            if (a["standalone"] is JsonValue sv && sv.TryGetValue<bool>(out var stand) && stand)
                attrs.Remove("terrain");
            else if ((string?)a["terrainId"] is { Length: > 0 } id)
                attrs["terrain"] = Terrains.Require(m, id).Id;
            // A null name keeps the kerb's existing name.
            var name = ((string?)a["name"])?.Trim() is { Length: > 0 } nm ? nm : (string?)null;
            ctx.Replace(old.With(name, attrs));
            return null;
        });
    }

    /// <summary>A standalone kerb's type row: its run's length and end heights.</summary>
    private sealed class Props : INodeProps
    {
        public void Add(Entity e, IModelView m, JsonObject props)
        {
            if (!Is(e)) return;
            var line = Laid(m, e);
            if (line.Plan.Count < 2) return;
            props["standalone"] = true;
            props["length"] = Math.Round(Length(line), 6);
            props["startZ"] = Math.Round(line.Z[0], 6);
            props["endZ"] = Math.Round(line.Z[^1], 6);
            if (line.Notes.Count > 0) props["notes"] = new JsonArray([.. line.Notes.Select(x => (JsonNode)x)]);
            if (e.Str("terrain") is { } t) props["terrainId"] = t;
        }
    }

    /// <summary>Raising a standalone kerb: drawn points with a height at every corner
    /// are raised with it; otherwise its <c>lift</c> grows.</summary>
    private sealed class Rise : IElementRise
    {
        public bool Handles(Entity e) => Is(e);
        public bool Lift(ICommandContext ctx, Entity e, double dz)
        {
            var attrs = e.CloneAttrs();
            var s = FeatureLines.SpecOf(e.Attrs);
            // Corners are raised directly only when every corner has a height and the heights are
            // not ignored for the ground. Any other case accumulates the rise in lift, so the laid
            // heights still move by dz.
            if (e.Attrs["points"] is not null && e.Str("follow") != "ground"
                && s.Z.All(z => z is not null))
                attrs["points"] = FeatureLines.PointsJson(s.Corners,
                    [.. s.Z.Select(z => z + dz)]);
            else attrs["lift"] = Math.Round((e.NumOrNull("lift") ?? 0.0) + dz, 6);
            ctx.Replace(e.With(null, attrs));
            return true;
        }
    }
}
