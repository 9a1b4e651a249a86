/*
 * Builds the solids and plan cut of an arc wall, along with helpers for cutting under a roof,
 * splitting the plan cut at openings, placing lintels on straight walls and building a wall's
 * bounding envelope. ArcGeometry starts with one list of problem notes, which every later step
 * shares and which comes back with the result. It resolves the ends at the joins and the roof
 * steps, then builds the core zones, the other layers, the plan pieces and the lintel boxes. The
 * parts are then trimmed under the roof and passed through cut priorities and layer extents, in
 * that order. LintelPieces applies the same lintel rules to straight walls, laying the runs out
 * from the wall's start.
 */
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

public static partial class Walls
{
    private static ElementGeometry ArcGeometry(Entity wall, Platform.PathCurve c, IModelView m, IServices services)
    {
        // Each check below that finds a problem appends a note here; the list is returned only
        // when it holds at least one note.
        var problems = new List<string>();
        var topProblem = WallTop.Problem(m, wall);
        if (topProblem != null) problems.Add(topProblem);
        var despiteProblem = WallTops.Problem(m, wall, services);
        if (despiteProblem != null) problems.Add(despiteProblem);
        var slantProblem = WallLean.Problem(m, wall, services);
        if (slantProblem != null) problems.Add(slantProblem);
        var taperProblem = WallTaper.Problem(m, wall, services);
        if (taperProblem != null) problems.Add(taperProblem);
        var pathJoins = services?.Get<IPathElements>();
        // Without the path service, both ends are null and go to c.Ends as they are.
        var joins = pathJoins != null ? Joins.EndsOf(m, wall, pathJoins, problems) : new (Vec2 Inner, EndCut Cut)?[2];
        var length = c.Length;
        var z = Spatial.Base(m, wall);
        var height = HeightOf(m, wall);
        var bands = Section(m, wall);
        // yMin and yMax span the whole section across all bands, from the lowest From to the
        // highest To.
        var yMin = bands.Min(x => x.From);
        var yMax = bands.Max(x => x.To);
        // from and to are functions of the offset y, giving the arc position of the wall's start
        // and end at that depth.
        var (from, to) = c.Ends(joins[0], joins[1], yMin, yMax);
        var (steps, built) = ArcRoof(wall, c, m, services, from, to, yMin, yMax, z, height);
        // When any step's fifth item is set, the parts are later trimmed under the roof, and
        // HeightExtents is told so.
        var despiteTop = steps.Any(x => x.Item5 != null);
        var extents = LayerExtents.Effective(wall, m);
        var type = TypeOf(m, wall.Id);
        var zones = type == null ? (IReadOnlyList<ZoneBand>)System.Array.Empty<ZoneBand>() : WallZones.Bands(WallZones.Of(type), height);
        var hosted = Openings.PlacedOn(m, wall.Id);
        var booleans = services?.Get<ISolidBooleans>();
        // Openings are cut unless the options service is present and turns CutOpenings off; if the
        // service is missing, the ?? falls back to true.
        var cutters = services?.Get<GeometryOptions>()?.CutOpenings ?? true
            ? hosted.SelectMany(o => Openings.ArcCutters(m, wall, c, z, yMin, yMax, o)).Select(x => (x.Item1, x.Item2)).ToList()
            : new List<(Openings.Placed, Solid)>();
        if (cutters.Count > 0 && booleans == null)
            problems.Add("Openings need the boolean library (manifold), missing here: the wall is drawn uncut.");
        var core = bands.FirstOrDefault(b => b.Core);
        var lintelBoxes = new List<(Lintel Lintel, int Index, Solid Box)>();
        // Lintels are placed only when the core has a thickness above 1e-9.
        if (core.To - core.From > 1e-9)
        {
            var rule = LintelRuleOf(m, wall);
            // a is the later start and b the earlier end of the two core faces, so both faces
            // cover a..b; for example, starts of 0.2 and 0.35 give a = 0.35.
            var a = Math.Max(from(core.From), from(core.To));
            var b = Math.Min(to(core.From), to(core.To));
            foreach (var lintel in Lintels.ForWall(hosted.Select(o => Lintels.Of(m, o)).ToList(), zones, rule, (a, b, height)))
            {
                // A downstand spans the whole core in one slice, while other lintels take the
                // slices their rule gives.
                var slices = lintel.Kind == "downstand" ? new List<(double, double)> { (core.From, core.To) } : Lintels.Slices(lintel.Rule, core.From, core.To, true);
                for (var s = 0; s < slices.Count; s++)
                {
                    // Each box covers the lintel's arc range X0..X1 and the slice's depth, and
                    // rises from the wall base plus Z0 to Z1; a null box is skipped.
                    var box = Prism.ExtrudeFootprint(c.Band(_ => lintel.X0, _ => lintel.X1, slices[s].Item1, slices[s].Item2), z + lintel.Z0, lintel.Z1 - lintel.Z0, "lintel");
                    if (box != null) lintelBoxes.Add((lintel, s, box));
                }
            }
        }
        // The openings, lintel boxes and lintel cuts each part is cut by.
        var cut = new WallCuts { booleans = booleans, cutters = cutters, lintelBoxes = lintelBoxes, z = z, problems = problems };
        GeometryPart Cut(GeometryPart part, double z0, double z1, bool isCore = false) => cut.Cut(part, z0, z1, isCore);
        // How far a band's face runs from the start, or to the end, of the arc at offset y.
        Func<double, double> AboveOf(Band band, string edge) => edge == "start"
            ? y => from(y) - LayerExtents.Short(extents, band.Index, "start")
            : y => to(y) + LayerExtents.Short(extents, band.Index, "end");
        // A band's end as its middle has it.
        double BandEnd(Band band, string edge) => AboveOf(band, edge)((band.From + band.To) / 2);
        var cutAt = PlanCutAbove(m, wall);
        // The gaps are the along-arc spans of the openings the plan cut passes through, sorted by
        // start; an opening at Along 2.0 with width 0.9 gives (1.55, 2.45).
        var gaps = hosted.Where(o => CutAtPlan(o, cutAt)).Select(o => (Start: o.Along - o.Width / 2, End: o.Along + o.Width / 2)).OrderBy(g => g.Start).ToList();
        var parts = new List<GeometryPart>();
        var plan = new List<PlanItem>();
        var setBands = LayerSets.BandsOf(m, wall.Id);
        foreach (var band in bands)
        {
            // Bands of no thickness give neither solids nor plan pieces.
            if (band.To - band.From <= 1e-9) continue;
            // The solid's ends are taken at the band's mid-depth, so the footprint has the same
            // end positions on both faces.
            var s0 = BandEnd(band, "start");
            var s1 = BandEnd(band, "end");
            var footprint = c.Band(_ => s0, _ => s1, band.From, band.To);
            var (bottom, top) = HeightExtents(extents, band, height, despiteTop);
            // A core with zones is split into one solid per zone, and every other band into
            // HeightPieces.
            if (band.Core && zones.Count > 0)
            {
                for (var i = 0; i < zones.Count; i++)
                {
                    var zone = zones[i];
                    // Only the first zone reaches down by bottom, and only the last reaches up by
                    // top, unless the wall is built above its height and the gable takes top. With
                    // zones 0–0.3 and 0.3–2.7, bottom 0.1, top 0.05 and built 2.7, this gives
                    // −0.1–0.3 and 0.3–2.75.
                    var z0 = zone.Z0 - (i == 0 ? bottom : 0);
                    var z1 = zone.Z1 + (i == zones.Count - 1 && built <= height + 1e-9 ? top : 0);
                    if (z1 - z0 <= 1e-6) continue;
                    var solid = Prism.ExtrudeFootprint(footprint, z + z0, z1 - z0, zone.Zone.Name);
                    if (solid != null) parts.Add(Cut(new GeometryPart(zone.Zone.Name, Materials.ColorOf(m, zone.Zone.Material), solid, zone.Zone.Material, $"zone:{zone.Zone.Key}"), z0, z1, true));
                }
                // A wall built above its height gets one more solid from height up to built plus
                // top.
                if (built > height + 1e-9)
                {
                    // Above the eaves: the material of the last masonry zone, else that of the topmost zone.
                    var parapet = (zones.LastOrDefault(zb => zb.Zone.Role == "masonry") ?? zones[^1]).Zone;
                    var gable = Prism.ExtrudeFootprint(footprint, z + height, built + top - height, "gable");
                    if (gable != null) parts.Add(Cut(new GeometryPart($"Gable ({parapet.Name})", Materials.ColorOf(m, parapet.Material), gable, parapet.Material, "zone:gable"), height, built + top, true));
                }
            }
            else
            {
                // LayerSpan may give no span, in which case the layer has no solids.
                var layerTop = LayerSpan(band, built, bottom, top);
                if (layerTop is var (lo, hi))
                    foreach (var (z0, z1, material, name) in HeightPieces(m, band, lo, hi))
                    {
                        var solid = Prism.ExtrudeFootprint(footprint, z + z0, z1 - z0, name);
                        if (solid != null) parts.Add(Cut(new GeometryPart(name, Materials.ColorOf(m, material), solid, material, $"layer:{band.Index}"), z0, z1, band.Core));
                    }
            }
            // The band's cut in plan, broken at the openings.
            var s00 = AboveOf(band, "start");
            var s10 = AboveOf(band, "end");
            // Starting at negative infinity means the first plan piece begins at the band's own
            // start.
            var extentAbove = double.NegativeInfinity;
            // A closing gap at positive infinity makes the last piece run to the band's end.
            foreach (var g in gaps.Append((double.PositiveInfinity, double.PositiveInfinity)))
            {
                // A fresh per-iteration copy, so since keeps this piece's start after extentAbove
                // moves on.
                var after = extentAbove;
                Func<double, double> until = s => PlanUntil(s, s10, g);
                Func<double, double> since = s => PlanSince(s, s00, after);
                // A piece is kept only when it has positive length on both faces; for a band from
                // 0 to 5 with gaps (1.55, 2.45) and (3, 4), this gives 0–1.55, 2.45–3 and 4–5.
                if (until(band.From) - since(band.From) > 1e-9 && until(band.To) - since(band.To) > 1e-9)
                    plan.Add(new PlanItem("cut", true,
                        c.Band(since, until, band.From, band.To), 0, 2, null, null,
                        setBands != null && band.Index < setBands.Count ? LayerSets.SubOf(m, setBands[band.Index]) : null));
                // Max keeps the furthest opening end, so overlapping openings do not restart the
                // plan cut inside an earlier one.
                extentAbove = Math.Max(extentAbove, g.Item2);
            }
        }
        if (despiteTop)
        {
            if (booleans == null)
                problems.Add("The roof needs the boolean library (manifold), missing here: the wall keeps its height.");
            else
            {
                // The roof solids reach past each step's ends by 0.05 plus a tenth of the wall
                // depth; a depth of 0.4 gives 0.09.
                var reach = 0.05 + (yMax - yMin) * 0.1;
                // The roof solids are built once, on the first part, and cached under key 0 for
                // all parts.
                var aboveBy = new Dictionary<double, List<Solid>>();
                // A part the roof leaves nothing of drops out.
                parts = parts.Select(part => UnderRoof(part)).OfType<GeometryPart>().ToList();
                // A part with the roof over each step of the arc taken off it; null when nothing is
                // left, whole when the cut fails.
                GeometryPart? UnderRoof(GeometryPart part)
                {
                    if (!aboveBy.TryGetValue(0, out var over))
                        aboveBy[0] = over = [.. steps.Select(x => AboveRoof(x.Line ?? [(0, height), (x.Len, height)], 0,
                            x.Centre, x.Across, x.Across.Perp, z, yMin, yMax, built, reach)).OfType<Solid>()];
                    if (over.Count == 0) return part;
                    try
                    {
                        var under = booleans.Difference(part.Solid, over, part.Solid.Tag);
                        // A result with a volume of 1e-9 or less counts as empty, and the part is
                        // dropped.
                        return under is null || Measure.Volume(under) <= 1e-9 ? null : part with { Solid = under };
                    }
                    catch (InvalidOperationException e)
                    {
                        problems.Add($"{part.Name}: the roof could not be cut ({e.Message}).");
                        return part;
                    }
                }
            }
        }
        parts = CutPriorities.Apply(wall, m, services, parts, problems);
        // Extent pieces carry absolute heights, so subtracting z gives the wall-relative range
        // that Cut expects.
        foreach (var piece in ExtentPieces(wall, m, services, false, null))
            LayerExtents.AddJoined(parts, Cut(new GeometryPart(piece.Name, Materials.ColorOf(m, piece.Material), piece.Solid, piece.Material, piece.Key), piece.Z0 - z, piece.Z1 - z, piece.Core), booleans);
        // Lintel boxes are added only when the boolean library is present.
        if (booleans != null)
        {
            var ringBeam = zones.FirstOrDefault(zb => zb.Zone.Role == "ringBeam");
            foreach (var (lintel, index, box) in lintelBoxes)
            {
                // A downstand takes the ring-beam zone's material, or none if there is no such
                // zone. Any other lintel takes its rule's named material, else the reinforced
                // concrete one.
                var beamMaterial = lintel.Kind == "downstand" ? ringBeam?.Zone.Material
                    : lintel.Rule?.Material is { } own ? Materials.Find(m, own)?.Id
                    : Materials.Find(m, "Reinforced concrete")?.Id;
                // A lintel with no material is drawn in a fixed grey.
                var boxColor = beamMaterial == null ? "#a8a8a8" : Materials.ColorOf(m, beamMaterial);
                var boxName = lintel.Kind == "downstand" ? "Ring beam over opening" : lintel.Precast ? "Lintel (precast)" : "Lintel (cast)";
                // Only kind "lintel" gets a beam type id from its rule.
                parts.Add(new GeometryPart(boxName, boxColor, box, beamMaterial, $"{lintel.Kind}:{lintel.Key}:{index}") { TypeId = lintel.Kind == "lintel" ? lintel.Rule?.BeamTypeIn(m) : null });
            }
        }
        parts = LayerExtents.CutBy(wall, m, services, parts, problems);
        // The three points are the arc's start, its end and the point halfway along it.
        return new ElementGeometry(parts, plan, new Vec2[] { c.Start, c.End, c.PointAt(length / 2) }, problems.Count > 0 ? problems : null);
    }

    /// <summary>
    /// The profile closed a metre above the built height and reaching out past both ends, swept across the
    /// wall's whole depth.
    /// </summary>
    private static Solid? AboveRoof(List<(double, double)> profile, double shift, Vec2 start, Vec2 dir, Vec2 left,
        double z, double yMin, double yMax, double built, double reach = 2)
    {
        // The closing edge runs one metre above the built height.
        var top = built + 1;
        var extended = new List<(double, double)> { (profile[0].Item1 - reach, top) };
        // The profile's first segment is extended back by reach, but kept at least half a metre
        // under the top; a one-point profile uses its own height. For the profile (0,2.7),(4,3.5)
        // and a reach of 0.09, this gives 2.682.
        extended.Add((profile[0].Item1 - reach, profile.Count > 1 ? Math.Min(top - 0.5, HeightAt(profile[0], profile[1], profile[0].Item1 - reach)) : profile[0].Item2));
        extended.AddRange(profile);
        extended.Add((profile[^1].Item1 + reach, profile.Count > 1 ? Math.Min(top - 0.5, HeightAt(profile[^2], profile[^1], profile[^1].Item1 + reach)) : profile[^1].Item2));
        extended.Add((profile[^1].Item1 + reach, top));
        var points = extended.Select(P =>
        {
            // Profile x, less shift, runs along dir from start, and profile height is added to z;
            // the section starts 0.05 outside the yMin face.
            var point = start + dir * (P.Item1 - shift) + left * (yMin - 0.05);
            return new Vec3(point.X, point.Y, z + P.Item2);
        }).ToList();
        // The sweep depth adds 0.1 to the wall's depth, so the solid passes 0.05 beyond each face.
        var depth = left * (yMax - yMin + 0.1);
        return Prism.Extrude(points, null, new Vec3(depth.X, depth.Y, 0), "roof");
    }

    /// <summary>The height at <paramref name="x"/> on the line through two profile points.</summary>
    private static double HeightAt((double X, double Z) a, (double X, double Z) b, double x)
        => Math.Abs(b.X - a.X) < 1e-12 ? a.Z : a.Z + (b.Z - a.Z) * (x - a.X) / (b.X - a.X);

    /// <summary>The plan cut's height above the wall's base.</summary>
    internal static double PlanCutAbove(IModelView m, Entity wall) => Openings.PlanCut - wall.Num("baseOffset", 0);

    /// <summary>Whether the plan cut passes through an opening.</summary>
    private static bool CutAtPlan(Openings.Placed o, double cut) => o.Sill < cut && o.Sill + o.Height > cut;

    /// <summary>Where a band's plan piece stops: at its own end, or where the next opening starts.</summary>
    private static double PlanUntil(double y, Func<double, double> end, (double Start, double End) gap) => Math.Min(end(y), gap.Start);

    /// <summary>Where a band's plan piece starts again: at its own start, or after the openings passed.</summary>
    private static double PlanSince(double y, Func<double, double> start, double after) => Math.Max(start(y), after);

    /// <summary>The rule a wall's type sets for the lintels over its openings, resolved against the
    /// model's lintel types; null where the type sets none.</summary>
    public static LintelRule? LintelRuleOf(IModelView m, Entity wall)
        => LintelRule.From(TypeOf(m, wall.Id)?.Attrs["lintels"])?.Resolve(m);

    /// <summary>The runs of the lintels over a straight wall's openings and those passing through
    /// it: each lintel's slices across the core, laid from the wall's own start, at their heights;
    /// a run reaching a joined end is free to extend into the wall met there.</summary>
    public static List<LintelPiece> LintelPieces(Entity wall, IModelView m, IServices? services,
        IReadOnlyList<Openings.Placed>? passing = null)
    {
        var pieces = new List<LintelPiece>();
        var start = Start(wall);
        var axis = End(wall) - start;
        // Too short and arc walls get no pieces here.
        if (axis.Length < MinLength || PathCurve.Of(wall).IsArc) return pieces;
        var dir = axis.Normalized();
        var core = Section(m, wall).FirstOrDefault(b => b.Core);
        if (core.To - core.From <= 1e-9) return pieces;
        var height = HeightOf(m, wall);
        var z = Spatial.Base(m, wall);
        var type = TypeOf(m, wall.Id);
        var zones = type == null ? (IReadOnlyList<ZoneBand>)System.Array.Empty<ZoneBand>() : WallZones.Bands(WallZones.Of(type), height);
        // The lintels are held between the wall's ends as its joins leave them.
        double a = 0, b = axis.Length;
        if (services?.Get<IPathElements>() is { } paths)
        {
            // Each join point is projected onto the wall axis to get its distance from the start.
            var ends = Joins.WithOwnEnds(Joins.EndsOf(m, wall, paths, [], null), wall, Frame(wall, m));
            if (ends[0] is { } s) a = Vec2.Dot(s.Item1 - start, dir);
            if (ends[1] is { } e) b = Vec2.Dot(e.Item1 - start, dir);
        }
        // Openings passing through the wall are handled as if they were placed on it.
        var openings = Openings.PlacedOn(m, wall.Id).Concat(passing ?? []).Select(o => Lintels.Of(m, o)).ToList();
        foreach (var lintel in Lintels.ForWall(openings, zones, LintelRuleOf(m, wall), (a, b, height)))
        {
            var slices = lintel.Kind == "downstand" ? [(core.From, core.To)] : Lintels.Slices(lintel.Rule, core.From, core.To, true);
            for (var i = 0; i < slices.Count; i++)
                pieces.Add(new LintelPiece(lintel, i, start, dir, lintel.X0, lintel.X1, slices[i].A, slices[i].B,
                    z + lintel.Z0, z + lintel.Z1, lintel.X0 <= a + 1e-6, lintel.X1 >= b - 1e-6));
        }
        return pieces;
    }

    /// <summary>
    /// Gives the wall's solid without openings, zones or roof. A tapered wall returns its taper
    /// envelope at once and does not go through the lean mapping. Otherwise an arc wall is swept
    /// along its curve and a straight wall over a rectangle, then mapped through the lean if there
    /// is one.
    /// </summary>
    public static Solid? Envelope(Entity wall, IModelView m)
    {
        Vec2 start = Start(wall), end = End(wall);
        if ((end - start).Length < MinLength) return null;
        Vec2 along = (end - start).Normalized(), across = along.Perp;
        var bands = Section(m, wall);
        var from = bands.Min(b => b.From);
        var to = bands.Max(b => b.To);
        var base0 = Spatial.Base(m, wall);
        if (WallTaper.Of(m, wall) is { } tapered) return WallTaper.Envelope(tapered, start, end, base0);
        var c = Platform.PathCurve.Of(wall);
        var solid = c.IsArc
            ? Prism.ExtrudeFootprint(c.Band(_ => 0, _ => c.Length, from, to), base0, HeightOf(m, wall), "wall")
            : Prism.ExtrudeFootprint(new[] { start + across * from, end + across * from, end + across * to, start + across * to }, base0, HeightOf(m, wall), "wall");
        if (solid == null) return null;
        var lean = WallLean.Of(m, wall);
        return lean == null ? solid : WallLean.Mapped(solid, WallLean.Map(lean, start, (end - start).Normalized(), base0));
    }
}
