using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Roofs;

public static partial class Roof
{
    /// <summary>The roof in 3D, with the cuts where it meets other roofs applied; cutting the
    /// solids needs the boolean library, without it only the plan is cut.</summary>
    public static ElementGeometry Geometry(Entity roof, IModelView m, IServices? services = null)
    {
        var whole = Whole(roof, m, services);
        // Without services, or with nothing built, the whole-roof geometry is returned uncut.
        if (whole is null || whole.Parts.Count == 0 || services is null) return whole!;
        var r = Resolve(roof, m);
        if (r is null) return whole;
        // A flat roof reaches the junction code with a null shape.
        var shape = r.Flat ? null : Solve(r).Shape;
        var cuts = RoofJunctions.Cuts(r, shape, m);
        // Nothing abutted: the whole-roof geometry as it is.
        if (cuts.Count == 0) return whole;
        var plan = whole.Plan is null ? null : RoofJunctions.Plan(whole.Plan, r, shape, cuts);
        // Without the boolean service only the plan is cut; the 3D parts stay whole and a
        // diagnostic says so.
        if (services.Get<ISolidBooleans>() is not { } booleans)    // the boolean module missing: plan only
            return whole with
            {
                Plan = plan,
                Diagnostics = [.. whole.Diagnostics ?? [], "Where it meets another roof it needs the boolean library (manifold), missing here."]
            };
        var diagnostics = new List<string>();
        var parts = RoofJunctions.Apply(whole.Parts, cuts, booleans, diagnostics);
        return whole with
        {
            Parts = parts,
            Plan = plan,
            Diagnostics = diagnostics.Count > 0 ? [.. whole.Diagnostics ?? [], .. diagnostics] : whole.Diagnostics
        };
    }

    /// <summary>The whole-roof geometry, before the junction cuts.</summary>
    private static ElementGeometry? Whole(Entity roof, IModelView m, IServices? services)
    {
        List<string> diagnostics = [];
        var r = Resolve(roof, m);
        // An outline with fewer than three corners gives an empty geometry whose only content is
        // the diagnostic.
        if (r is null) return new ElementGeometry([], null, null, ["A roof needs at least 3 corners."]);
        List<GeometryPart> parts = [];
        List<PlanItem> plan = [];
        var footprint = EaveOutline(r);
        plan.Add(new PlanItem("overhead", true, footprint));
        var material = RoofCoverings.MaterialOf(roof, m);
        var color = RoofCoverings.ColorOf(roof, m, r.Covering);
        if (r.Flat)
        {
            // A layered flat roof: one prism per layer, stacked up from the base. A layer whose
            // prism cannot be built drops out, the rest stand.
            if (r.HasLayers)
            {
                // Each layer sits on the top of the one before; a layer that fails to build still
                // raises the next one by its thickness.
                var z = r.BaseZ;
                for (var layerIndex = 0; layerIndex < r.Layers.Count; layerIndex++)
                {
                    var layer = r.Layers[layerIndex];
                    // A material name not found in the model is kept as given.
                    var mat = layer.Material.Length > 0
                        ? Materials.Find(m, layer.Material)?.Id ?? layer.Material : null;
                    var col = layer.Material.Length > 0 ? Materials.ColorOf(m, mat) : "#c9ced6";
                    // The layer's own eave contour, else the roof's.
                    var layerEave = LayerEaveOutline(r, layerIndex) ?? footprint;
                    var layerSolid = Prism.ExtrudeFootprint(layerEave, z, layer.Thickness, $"layer:{layerIndex}");
                    if (layerSolid is not null)
                        parts.Add(new(layer.DisplayName, col, layerSolid, mat, $"layer:{layerIndex}"));
                    z += layer.Thickness;
                }
            }
            else
            {
                // The deck, then the covering on top of it.
                var deck = Prism.ExtrudeFootprint(footprint, r.BaseZ, r.StructureDepth, "deck");
                if (deck is not null)
                    parts.Add(new("Deck", RoofCoverings.DeckColorOf(roof, m), deck, RoofCoverings.DeckMaterialOf(roof, m), "deck"));
                var covering = Prism.ExtrudeFootprint(footprint, r.BaseZ + r.StructureDepth, r.Covering.Thickness, "covering");
                if (covering is not null) parts.Add(new("Covering", color, covering, material, "covering"));
            }
            return new ElementGeometry(parts, plan, r.Outline);
        }
        var solved = Solve(r);
        var shape = solved.Shape;
        if (shape is null)
            return new ElementGeometry([], plan, r.Outline, [solved.Problem ?? "The roof cannot be solved."]);

        var minPitch = RoofRuleSection.MinPitch(m, r.Covering);
        // The minimum-pitch warning covers eave edges only, and only on unlayered, non-barrel
        // roofs.
        if (!r.HasLayers && !r.Barrel && r.Rules.Any(x => x.Kind == EdgeKind.Eave && x.Pitch < minPitch))
            diagnostics.Add($"{r.Covering.Id} needs a pitch of at least {minPitch:0}°.");

        // The roof windows and dormers, placed in their planes. A barrel roof takes none.
        var openings = r.Barrel ? [] : RoofOpenings.Place(roof, shape, m, diagnostics);
        if (r.Barrel && RoofOpenings.Of(roof).Any())
            diagnostics.Add("A barrel roof takes no roof windows or dormers yet: they are left out.");
        if (r.HasLayers)
        {
            // One band per layer, stacked from the base layer offset, each on the layer's own
            // shape.
            var ozPrev = r.BaseLayerOffset;
            for (var li = 0; li < r.Layers.Count; li++)
            {
                var layer = r.Layers[li];
                // Each layer is built on its own shape, extended or clipped by its own edge
                // offsets.
                var lShape = LayerShape(r, shape, li, diagnostics);
                var lTag = $"layer:{li}";
                var mat = layer.Material.Length > 0
                    ? Materials.Find(m, layer.Material)?.Id ?? layer.Material : null;
                var col = layer.Material.Length > 0 ? Materials.ColorOf(m, mat) : "#c9ced6";
                var lsolids = Slopes(r, lShape, openings, ozPrev, layer.Thickness, lTag);
                if (lsolids.Count > 0)
                    parts.Add(new(layer.DisplayName, col, Openings.Combine([.. lsolids.Select(x => x.S)], lTag),
                        mat, lTag)
                    { Pieces = Pieces(r, lsolids, layer.DisplayName) });
                ozPrev += layer.Thickness;
            }
        }
        else
        {
            // An unframed roof's deck, then the covering above the structure.
            if (!r.Framed)
            {
                // A framed roof's rafters, built later, take the deck's place, so only an unframed
                // roof gets a deck band.
                var deck = Slopes(r, shape, openings, 0, r.StructureDepth, "deck");
                if (deck is not null && deck.Count > 0)
                    parts.Add(new GeometryPart("Deck", RoofCoverings.DeckColorOf(roof, m),
                        Openings.Combine([.. deck.Select(x => x.S)], "deck"), RoofCoverings.DeckMaterialOf(roof, m), "deck")
                    { Pieces = Pieces(r, deck, "Deck") });
            }
            var covering = Slopes(r, shape, openings, r.StructureDepth, r.Covering.Thickness, "covering");
            if (covering.Count > 0)
                parts.Add(new("Covering", color,
                    Openings.Combine([.. covering.Select(x => x.S)], "covering"), material, "covering")
                { Pieces = Pieces(r, covering, "Covering") });
        }

        // Roof windows and dormers: frames, dormer walls, dormer roofs and glass.
        List<Solid> frame = [], dwal = [], droof = [];
        List<Solid> glass = [];
        foreach (var h in openings)
            if (h.Opening.Kind == "window")
            {
                // A window's frame runs through the structure and covering of a framed roof and
                // the whole build-up otherwise.
                var (f, g, plan1) = RoofOpenings.WindowGeometry(h, r.Framed ? r.StructureDepth + r.Covering.Thickness : r.Thickness);
                frame.AddRange(f); glass.AddRange(g); plan.Add(plan1);
            }
            else
            {
                var (w, dr, g, plan1) = RoofOpenings.DormerGeometry(h, r.Covering.Thickness);
                dwal.AddRange(w); droof.AddRange(dr); glass.AddRange(g); plan.Add(plan1);
            }
        if (frame.Count > 0) parts.Add(new("Roof windows", "#3c4247",
            Openings.Combine(frame, "roof-windows"), null, "roof-windows"));
        if (dwal.Count > 0) parts.Add(new("Dormer walls", "#ece8df",
            Openings.Combine(dwal, "dormer-walls"), null, "dormer-walls"));
        if (droof.Count > 0) parts.Add(new("Dormer roofs", color,
            Openings.Combine(droof, "dormer-roofs"), material, "dormer-roofs"));
        if (glass.Count > 0) parts.Add(new("Glass", "#9cc7e6",
            Openings.Combine(glass, "glass"), null, "glass"));

        // The timber: each member its own part, keyed by truss and role and numbered within
        // them, with its role, section, grade and length.
        var id = new Dictionary<string, int>();
        foreach (var s in RoofParts.Framing(r, shape, openings))
        {
            var body = s.Body(s.Role);
            if (body is null) continue;
            // Members are numbered per key, so "truss:2:rafter:3" is the third rafter of the
            // second truss; the keys also decide the IFC type in Explode.
            var key = s.Truss >= 0 ? $"truss:{s.Truss + 1}:{s.Role}" : "timber:" + s.Role;
            var i = id[key] = id.GetValueOrDefault(key) + 1;
            parts.Add(new($"{RoofParts.RoleLabel(s.Role)} {TimberSection(s)}", "#b98a5a", body, null, $"{key}:{i}")
            {
                PropertySet = "Zensaren_Timber",
                Properties =
                [
                    ("Role", RoofParts.RoleLabel(s.Role)), ("Section", TimberSection(s)),
                    ("Grade", r.Grade), ("Length", Math.Round(s.Length, 3).ToString(System.Globalization.CultureInfo.InvariantCulture))
                ]
            });
        }

        // The gutters, one part per run, in the gutters' colour.
        var metal = MetalColor(roof);
        var gutters = RoofParts.Gutters(r, shape);
        var spec = Drainage.Spec.Of(roof);
        var outlets = Drainage.Outlets(m, r, gutters);
        // One outlet position list per gutter, shared by the gutter bodies and the downpipes.
        var runs = Drainage.RunPlaces(gutters, r, outlets.Select(x => (x.Item1, x.Item2)));
        // Gutters joined into one run become a single part keyed by the run's first gutter,
        // counted from one.
        foreach (var run in Drainage.Runs(gutters, r))
        {
            var solids = run.SelectMany(gi => Drainage.Gutter(gutters[gi], spec, runs[gi], "gutter")).ToList();
            if (solids.Count > 0)
                parts.Add(new(spec.Box ? "Box gutter" : "Half-round gutter", metal,
                    Openings.Combine(solids, "gutter"), null, $"gutter:{run[0] + 1}"));
        }
        // A downpipe from each outlet that has no downpipe of its own, down to the ground, and
        // its symbol in plan.
        Func<Vec2, double> ground = Drainage.GroundAt(m, services);
        var downpipes = 0;
        foreach (var (gutter, at, pipe) in outlets)
        {
            // An outlet that already has its own downpipe is skipped here, so no pipe is drawn
            // twice.
            if (pipe is not null) continue;
            var gt = gutters[gutter];
            var pts = Drainage.Chain(Drainage.OutletAt(gt, at, runs[gutter], spec),
                gt.Out, Drainage.DefaultRoute(Drainage.OutFromWall(r, gt, spec)), ground,
                false, Drainage.PipeDiameterOf(roof) / 2);
            var pipes = Drainage.PipeSolids(pts, Drainage.PipeDiameterOf(roof) / 2, "downpipe");
            if (pipes.Count > 0)
                parts.Add(Drainage.PipePart("Downpipe", metal, Openings.Combine(pipes, "downpipe"),
                    $"downpipe:{++downpipes}", pts));
            var foot = pts[^1].Xy;
            // Twelve points at 30° steps on a 5 cm radius draw the downpipe's circle in plan at
            // its foot.
            plan.Add(new PlanItem("symbol", true,
                Enumerable.Range(0, 12).Select(k => foot + new Vec2(
                    Math.Cos(k * Math.PI / 6), Math.Sin(k * Math.PI / 6)) * 0.05).ToArray()));
        }
        // Snow guards, in the gutters' colour.
        var guards = RoofParts.SnowGuards(r, shape, openings).Select(
            x => RoofParts.Tube(x.Item1, x.Item2, 0.015, 0, "snow")).OfType<Solid>().ToList();
        if (guards.Count > 0)
            parts.Add(new("Snow guards", metal, Openings.Combine(guards, "snow"), null, "snow"));

        // Eave lines are left out of the plan; the footprint already draws them.
        foreach (var l in shape.Lines.Where(l => l.Kind is LineKind.Ridge or LineKind.Hip or LineKind.Valley or LineKind.Break))
            plan.Add(new PlanItem(l.Kind.ToString().ToLowerInvariant(), false, [l.A.Xy, l.B.Xy]));
        return new ElementGeometry(parts, plan, r.Outline, diagnostics.Count > 0 ? diagnostics : null);
    }

    private static List<Solid> Band(Resolved r, RoofShape shape, IReadOnlyList<RoofOpenings.Placed> openings,
        double from, double depth, string tag)
        => [.. Slopes(r, shape, openings, from, depth, tag).Select(x => x.S)];

    /// <summary>Every slope of the roof as a solid, paired with its edge: `depth` thick,
    /// starting `from` above the roof's planes and cut by the roof openings in its plane; a
    /// barrel's bands follow its arc.</summary>
    private static List<(int Edge, Solid S)> Slopes(Resolved r, RoofShape shape,
        IReadOnlyList<RoofOpenings.Placed> openings, double from, double depth, string tag)
    {
        List<(int, Solid)> solids = [];
        if (r.Barrel)
        {
            if (shape.Arc is { } arc)
                for (var edge = 0; edge < shape.Planes.Count; edge++)
                {
                    var inner = shape.Planes[edge].Points;
                    // At `from` = 0 the band starts on the arc surface itself; otherwise both
                    // faces are offset outward along the arc.
                    var outer = from == 0 ? inner
                        : [.. inner.Select(q => arc.Out(q, from))];
                    var s = Shell(outer, [.. inner.Select(q => arc.Out(q, from + depth))], tag);
                    if (s is not null) solids.Add((edge, s));
                }
            return solids;
        }
        for (var i = 0; i < shape.Planes.Count; i++)
        {
            var p = shape.Planes[i];
            // Along the plumb, a thickness measured square to a slope of pitch p is that thickness
            // / cos p: 0.2 at 30° lifts by 0.231.
            var below = from / Math.Cos(p.Pitch * Math.PI / 180);
            // Only openings placed in this plane cut it, lifted by the same plumb amount as the
            // band.
            var holes = openings
                .Where(x => x.Host.PlaneIndex == i)
                .Select(x => (IReadOnlyList<Vec3>)x.Hole.Select(q => q with { Z = q.Z + below }).ToArray())
                .ToArray();
            var s = Prism.Extrude([.. p.Points.Select(q => q with { Z = q.Z + below })], holes,
                new(0, 0, depth / Math.Cos(p.Pitch * Math.PI / 180)), tag);
            if (s is not null) solids.Add((edge: i, s));
        }
        return solids;
    }

    /// <summary>Each slope as its own piece (`slope:N`, N its edge's number) where there are
    /// two or more; a barrel or a single slope has none.</summary>
    private static List<PartPiece>? Pieces(Resolved r, List<(int Edge, Solid S)> band, string name)
    {
        // A single slope, or a barrel's bands, are not split into pieces.
        if (!r.Barrel && band.Count >= 2)
            return [.. band.Select(x => new PartPiece($"slope:{x.Edge + 1}", $"{name}, slope {x.Edge + 1}", x.S))];
        return null;
    }

    /// <summary>The roof's outer envelope as one solid: a framed roof's covering (or its
    /// layers), else the whole build-up. `null` where the roof cannot be solved.</summary>
    public static Solid? Envelope(Entity roof, IModelView m)
    {
        var r = Resolve(roof, m);
        if (r is null) return null;
        // A framed roof: the covering part, or the layer parts of a layered one.
        if (r.Framed)
        {
            // Finding the framed roof's envelope means building the full geometry and reading the
            // covering or layer parts by key.
            var whole = Geometry(roof, m);
            if (!r.HasLayers) return whole?.Parts.FirstOrDefault(p => p.Key == "covering")?.Solid;
            var layers = whole?.Parts.Where(p => p.Key?.StartsWith("layer:") == true)
                .Select(p => p.Solid).ToList() ?? [];
            return layers.Count > 0 ? Openings.Combine(layers, "covering") : null;
        }
        // A flat roof's envelope is one prism of the whole build-up over the eave footprint.
        if (r.Flat)
            return Prism.ExtrudeFootprint(EaveOutline(r), r.BaseZ, r.Thickness, "covering");
        var shape = Solve(r).Shape;
        if (shape is null) return null;
        var openings = r.Barrel ? [] : RoofOpenings.Place(roof, shape, m, []);
        var band = Band(r, shape, openings, 0, r.Thickness, "covering");
        return band.Count > 0 ? Openings.Combine(band, "covering") : null;
    }

    /// <summary>The roof's quantities: its areas along the slopes (less the roof openings) and in
    /// plan, its openings, timber and gutters; then its layers, or its covering, deck and dormer
    /// covering, each with its material.</summary>
    public static IEnumerable<QuantitySet> Quantities(Entity roof, ElementGeometry? geometry, IModelView m)
    {
        var r = Resolve(roof, m);
        if (r is null) yield break;
        double projected = Math.Abs(Polygon2.SignedArea(EaveOutline(r)));
        double gross = projected, gutters = 0;
        IReadOnlyList<RoofOpenings.Placed> holes = [];
        if (!r.Flat && Solve(r).Shape is { } shape)
        {
            gross = shape.Planes.Sum(p => VecMath.NewellNormal(p.Points).Length);
            if (!r.Barrel) holes = RoofOpenings.Place(roof, shape, m, []);
            gutters = RoofParts.Gutters(r, shape).Sum(x => x.Length);
        }
        double net = Math.Max(0, gross - holes.Sum(h => VecMath.NewellNormal(h.Hole).Length));
        yield return new("Qto_RoofBaseQuantities", [
            new Quantity("GrossArea", gross, "AREA", "Gross area"),
            new Quantity("NetArea", net, "AREA", "Net area"),
            new Quantity("ProjectedArea", projected, "AREA", "Area in plan")
        ]);
        double timber = geometry?.Parts.Where(p => p.Key is { } k && (k.StartsWith("timber:", StringComparison.Ordinal)
            || k.StartsWith("truss:", StringComparison.Ordinal))).Sum(p => Measure.Volume(p.Solid)) ?? 0;
        List<Quantity> more = [.. RoofOpenings.Quantities(holes)];
        if (timber > 0) more.Add(new Quantity("TimberVolume", timber, "VOLUME", "Timber"));
        if (gutters > 0) more.Add(new Quantity("GutterLength", gutters, "LENGTH", "Gutters"));
        if (more.Count > 0) yield return new("Zensaren_RoofQuantities", more);
        if (r.HasLayers)
            foreach (var set in LayerQuantities(r, m, gross, net, geometry)) yield return set;
        else
        {
            if (CoveringSet(roof, r, m, gross, net) is { } covering) yield return covering;
            if (!r.Framed && DeckSet(roof, r, m, gross, net, geometry) is { } deck) yield return deck;
        }
        if (DormerSet(roof, r, m, holes) is { } dormers) yield return dormers;
    }

    /// <summary>The covering's quantity set; `null` without a covering material.</summary>
    private static QuantitySet? CoveringSet(Entity roof, Resolved r, IModelView m, double gross, double net)
    {
        var coveringMaterial = RoofCoverings.MaterialOf(roof, m);
        if (coveringMaterial is null) return null;
        return new("Zensaren_RoofCoveringQuantities", [
            new Quantity("Width", r.Covering.Thickness, "LENGTH", "Thickness"),
            new Quantity("GrossArea", gross, "AREA", "Gross area"),
            new Quantity("NetArea", net, "AREA", "Net area")
        ], "covering", $"Covering ({RoofCoverings.NameOf(roof)})", coveringMaterial);
    }

    /// <summary>The dormer roofs' covering as its own quantity set; `null` without a covering
    /// material or dormers.</summary>
    private static QuantitySet? DormerSet(Entity roof, Resolved r, IModelView m, IReadOnlyList<RoofOpenings.Placed> holes)
    {
        var coveringMaterial = RoofCoverings.MaterialOf(roof, m);
        if (coveringMaterial is null) return null;
        var (count, area) = RoofOpenings.DormerRoofs(holes);
        if (count <= 0) return null;
        return new("Zensaren_RoofDormerCoveringQuantities", [
            new Quantity("Width", r.Covering.Thickness, "LENGTH", "Thickness"),
            new Quantity("GrossArea", area, "AREA", "Gross area"),
            new Quantity("NetArea", area, "AREA", "Net area"),
            new Quantity("Count", count, "COUNT", "Dormers")
        ], "dormer-roofs", $"Dormer covering ({RoofCoverings.NameOf(roof)})", coveringMaterial);
    }

    /// <summary>The roof deck as its own quantity set: its material, thickness, areas and
    /// volume. The net volume is the deck part's solid where there is one, as is a barrel's
    /// gross volume; otherwise the area times the thickness.</summary>
    private static QuantitySet? DeckSet(Entity roof, Resolved r, IModelView m,
        double gross, double net, ElementGeometry? geometry)
    {
        var deckMaterial = RoofCoverings.DeckMaterialOf(roof, m);
        if (deckMaterial is null) return null;
        var t = r.StructureDepth;
        var deckSolid = geometry?.Parts.FirstOrDefault(p => p.Key == "deck")?.Solid;
        // Only a deck that was actually built has a solid to measure; the volumes fall back to
        // area times thickness otherwise.
        double? solidVolume = deckSolid is not null ? Measure.Volume(deckSolid) : null;
        return new("Zensaren_RoofDeckQuantities", [
            new Quantity("Width", t, "LENGTH", "Thickness"),
            new Quantity("GrossArea", gross, "AREA", "Gross area"),
            new Quantity("NetArea", net, "AREA", "Net area"),
            new Quantity("GrossVolume", r.Barrel && solidVolume is not null ? solidVolume.Value : gross * t,
                "VOLUME", "Gross volume"),
            new Quantity("NetVolume", solidVolume ?? net * t, "VOLUME", "Net volume")
        ], "deck", $"Deck ({RoofCoverings.DeckNameOf(roof)})", deckMaterial);
    }

    /// <summary>One quantity set per layer of a layered roof: its thickness, the roof's areas,
    /// and the volume of the layer's part where there is one.</summary>
    private static IEnumerable<QuantitySet> LayerQuantities(Resolved r, IModelView m, double gross, double net,
        ElementGeometry? geometry)
    {
        for (var i = 0; i < r.Layers.Count; i++)
        {
            var layer = r.Layers[i];
            var mat = layer.Material.Length > 0
                ? Materials.Find(m, layer.Material)?.Id ?? layer.Material : null;
            var key = $"layer:{i}";
            var part = geometry?.Parts.FirstOrDefault(p => p.Key == key);
            // Only the net volume comes from the solid; the gross volume is always area times
            // thickness.
            var volume = part is not null ? Measure.Volume(part.Solid) : (double?)null;
            yield return new("Zensaren_RoofLayerQuantities", [
                new Quantity("Width", layer.Thickness, "LENGTH", "Thickness"),
                new Quantity("GrossArea", gross, "AREA", "Gross area"),
                new Quantity("NetArea", net, "AREA", "Net area"),
                new Quantity("GrossVolume", gross * layer.Thickness, "VOLUME", "Gross volume"),
                new Quantity("NetVolume", volume ?? net * layer.Thickness, "VOLUME", "Net volume")
            ], key, layer.DisplayName, mat);
        }
    }

    /// <summary>A closed solid between two polylines with the same number of points: each one
    /// fanned into a face, their edges joined, turned outward. `null` where it has no
    /// volume.</summary>
    private static Solid? Shell(IReadOnlyList<Vec3> inner, IReadOnlyList<Vec3> outer, string tag)
    {
        var n = inner.Count;
        List<Vec3> v = [.. inner.Concat(outer)];
        List<(int, int, int)> tris = [];
        // Fans both polylines from their first points, the outer one wound the other way so the
        // two caps face apart.
        for (var k = 1; k + 1 < n; k++)
        {
            tris.Add((0, k + 1, k));
            tris.Add((n, n + k, n + k + 1));
        }
        // Two triangles per edge join the polylines into side walls.
        for (var k = 0; k < n; k++)
        {
            var j = (k + 1) % n;
            tris.Add((k, j, n + j));
            tris.Add((k, n + j, n + k));
        }
        double volume = 0;
        // Summing signed tetrahedra against the origin gives the enclosed volume; its sign shows
        // whether the faces point outward.
        foreach (var (a, b, c) in tris) volume += Vec3.Dot(v[a], Vec3.Cross(v[b], v[c])) / 6;
        if (Math.Abs(volume) < 1e-12) return null;
        // Reversing every triangle turns an inward-facing shell outward.
        var oriented = volume >= 0 ? tris : [.. tris.Select(t => (t.Item1, t.Item3, t.Item2))];
        return SolidFromMesh.Build(v, oriented, tag, 1e-6, 1e-7);
    }
}
