using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Architecture.Roofs;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// The beam-and-block floor: precast joists at a fixed spacing, infill blocks laid between them,
/// then a cast concrete topping. The spec rides on the slab type (in place of a wood spec), so the
/// type editing works unchanged.
/// </summary>
public static class BeamBlock
{
    /// <summary>Type attribute carrying the joist direction when it is taken from the design,
    /// not stated (the <c>spanAngle</c> of the reinforced slabs).</summary>
    public const string SpanKey = "spanAngle";

    /// <summary>Joists are ordered in 250 mm steps; the short ones are padded up.</summary>
    public const double LengthStep = 0.25;

    /// <summary>The direction the joists run in, as a unit in plan: a stated angle first, then the
    /// spec's direction, else along the shorter side of the outline's box (a one-way floor spans its
    /// short dimension).</summary>
    public static Vec2 Direction(BeamBlockSpec spec, IReadOnlyList<Vec2> outline, double? angle = null)
    {
        // The design's own angle, when the slab carries one: a floor designed in another program
        // may span another way than its length says.
        if (angle is { } a)
            return new Vec2(Math.Cos(a * Math.PI / 180), Math.Sin(a * Math.PI / 180));
        switch (spec.Direction)
        {
            case "x": return new Vec2(1, 0);
            case "y": return new Vec2(0, 1);
            case "angle": return new Vec2(Math.Cos(spec.Angle * Math.PI / 180), Math.Sin(spec.Angle * Math.PI / 180));
            default:
                // The default case ("auto" or anything unrecognised) uses the outline's bounding
                // box.
                double w = outline.Max(p => p.X) - outline.Min(p => p.X),
                       d = outline.Max(p => p.Y) - outline.Min(p => p.Y);
                // Ties go to x: on a square box the joists run along x.
                return w <= d + 1e-9 ? new Vec2(1, 0) : new Vec2(0, 1);
        }
    }

    /// <summary>
    /// Subtracts each cut interval from every run, splitting a run in two where a cut lies inside
    /// it; pieces of 1e-6 or less are dropped. Cuts are applied one after another, so overlapping
    /// cuts are fine.
    /// </summary>
    static List<(double, double)> Minus(List<(double, double)> runs, IEnumerable<(double, double)> cuts)
    {
        foreach (var (c0, c1) in cuts)
            runs = runs.SelectMany(r => r.Item2 <= c0 || r.Item1 >= c1
                ? new[] { r }
                : new[] { (r.Item1, Math.Min(r.Item2, c0)), (Math.Max(r.Item1, c1), r.Item2) }.Where(x => x.Item2 - x.Item1 > 1e-6)).ToList();
        return runs;
    }

    /// <summary>
    /// Pairwise overlap of two run lists; with no overlap the result is empty, so an empty list on
    /// either side yields no runs.
    /// </summary>
    static List<(double, double)> Intersect(List<(double, double)> a, List<(double, double)> b)
        => [.. a.SelectMany(x => b.Select(y => (Math.Max(x.Item1, y.Item1), Math.Min(x.Item2, y.Item2)))).Where(r => r.Item2 - r.Item1 > 1e-6)];

    /// <summary>
    /// The layout of one floor, in its own frame: <c>u</c> runs along the joists, <c>v</c> across them.
    /// Pure, so the preview and the model draw the same floor.
    /// </summary>
    public static Result Layout(BeamBlockSpec spec, IReadOnlyList<Vec2> outline, IReadOnlyList<IReadOnlyList<Vec2>> holes, Vec2 along)
    {
        var warn = new List<string>();
        var d = along.Normalized();
        var n = d.Perp;
        double V(Vec2 p) => Vec2.Dot(p, n);
        double U(Vec2 p) => Vec2.Dot(p, d);
        List<(double, double)> Crossings(double v) => RoofParts.Crossings(outline, n * v, d);
        double bw = spec.JoistWidth;

        double vMin = outline.Select(V).Min(), vMax = outline.Select(V).Max();
        double width = vMax - vMin;

        // Openings as boxes in the floor's frame, widened along the joists by a joist width each way.
        var boxes = holes.Where(h => h.Count >= 3).Select(h =>
        {
            // Openings are widened by a joist width along the joists, so a joist stops short of an
            // opening's edge instead of running into it.
            var a = h.Min(p => U(p)) - bw; var b = h.Max(p => U(p)) + bw;
            double c = h.Min(p => V(p)), e = h.Max(p => V(p));
            return (a, b, c, e);
        }).ToList();
        IEnumerable<(double, double)> Cuts(double v0, double v1)
            => boxes.Where(b => v1 > b.Item3 && v0 < b.Item4).Select(b => (b.Item1, b.Item2));

        // Joist lines: as many as fit at the spacing, the leftover split evenly between both edges.
        var joistV = new List<double>();
        if (width >= bw)
        {
            // Count the joist lines that fit: one, plus one per whole spacing beyond the first
            // joist's width. E.g. width 4.2, bw 0.12, spacing 0.6: floor(4.08/0.6)=6, so 7 lines;
            // the 1e-9 keeps an exact fit from rounding down a line.
            int nj = (int)Math.Floor((width - bw) / spec.Spacing + 1e-9) + 1;
            // The unused width, halved, puts the first line in from vMin. With 7 lines at 0.6 the
            // lines span 3.6, so push = (4.2 - 3.6)/2 = 0.3 and the lines sit at 0.3 … 3.9.
            double push = (width - (nj - 1) * spec.Spacing) / 2;
            for (int k = 0; k < nj; k++) joistV.Add(vMin + push + k * spec.Spacing);
        }
        else warn.Add("The floor is narrower than a joist.");

        // Each line's runs inside the outline, lengthened by the bearing at both ends, less the
        // openings it crosses; pieces shorter than 0.3 m are dropped.
        var joists = new List<Joist>();
        foreach (var v in joistV)
        {
            // Bearing extends each run past the outline at both ends, so joists rest on the
            // supports; those ends lie outside the slab outline.
            var runs = Crossings(v).Select(r => (r.Item1 - spec.Bearing, r.Item2 + spec.Bearing)).ToList();
            // The cut strip is the joist's own width, so an opening that touches any part of the
            // joist's width breaks it.
            foreach (var (s0, s1) in Minus(runs, Cuts(v - bw / 2, v + bw / 2)))
            {
                // Pieces under 0.3 m are not laid; the blocks next to them lose their support too,
                // since blocks only go where both neighbours have a joist.
                if (s1 - s0 >= 0.3)
                    joists.Add(new Joist(joists.Count, v, s0, s1));
            }
        }

        // The blocks: between two neighbouring lines, wherever both have a joist and the space
        // between lies inside the outline and clear of openings, whole blocks from the run's start,
        // then a cut one for a rest over 2 cm.
        var blocks = new List<Block>();
        var rows = new List<(double U0, double U1, double V0, double V1)>();
        for (int k = 0; k + 1 < joistV.Count; k++)
        {
            double w = joistV[k] + bw / 2, v1 = joistV[k + 1] - bw / 2;
            // The gap between two joists counts only where both its edges lie inside the outline;
            // the 1e-4 nudges keep each probe off the joist edge itself so an edge on the
            // outline's side is not counted as a crossing.
            var span = Intersect(Crossings(w + 1e-4), Crossings(v1 - 1e-4));
            // Runs of the left and right joist lines, matched by line position; a block needs a
            // joist on both sides, hence both are intersected with the span.
            var left = joists.Where(j => Math.Abs(j.V - joistV[k]) < 1e-9).Select(j => (j.U0, j.U1)).ToList();
            var right = joists.Where(j => Math.Abs(j.V - joistV[k + 1]) < 1e-9).Select(j => (j.U0, j.U1)).ToList();

            foreach (var (g0, g1) in Minus(Intersect(Intersect(span, left), right), Cuts(w, v1)))
            {
                // Whole blocks laid from the run's start; the 1e-9 keeps an exact fit from losing
                // its last block.
                int full = (int)Math.Floor((g1 - g0) / spec.BlockLength + 1e-9);
                for (int t = 0; t < full; t++)
                    blocks.Add(new Block(g0 + t * spec.BlockLength, g0 + (t + 1) * spec.BlockLength, w, v1, true));
                double rest = g1 - (g0 + full * spec.BlockLength);
                // A rest of 2 cm or less is left unfilled rather than cut; a larger one becomes
                // one cut block reaching the run's end.
                if (rest > 0.02) blocks.Add(new Block(g0 + full * spec.BlockLength, g1, w, v1, false));
                // The row ends where the last block ends, so a rest of 2 cm or less stays outside
                // the row and is cast in concrete.
                double end = rest > 0.02 ? g1 : g0 + full * spec.BlockLength;
                if (end - g0 > 1e-6)
                    rows.Add((g0, end, w, v1));
            }
        }

        return new Result(joists, blocks, rows, warn, d);
    }

    /// <summary>One joist: its line across the floor and its run along it.</summary>
    public sealed record Joist(int Index, double V, double U0, double U1)
    {
        public double Length => U1 - U0;

        /// <summary>The length to order: padded up to the next step.</summary>
        public double Ordered => Math.Ceiling(Length / LengthStep - 1e-6) * LengthStep;
    }

    /// <summary>One infill block, whole or cut.</summary>
    public sealed record Block(double U0, double U1, double V0, double V1, bool Whole);

    /// <summary>The layout of one floor: the joists, the blocks, the block rows and the warnings.</summary>
    public sealed record Result(List<Joist> Joists, List<Block> Blocks, List<(double U0, double U1, double V0, double V1)> Rows, List<string> Warnings, Vec2 Along)
    {
        public Vec2 Across => Along.Perp;
        public int WholeBlocks => Blocks.Count(b => b.Whole);
        public int CutBlocks => Blocks.Count(b => !b.Whole);

        /// <summary>A point of the floor's frame in plan.</summary>
        public Vec2 W(double u, double v) => Along * u + Across * v;
    }

    /// <summary>The laid-out floor of one slab, with where it sits in the slab's layers.</summary>
    public sealed record Floor(Entity Slab, BeamBlockSpec Spec, Result Result, double Z0, int CoreIndex, double Area, double CoreThickness);

    /// <summary>The floor of a slab: its type's spec and its layers' core, so the floor's top lands
    /// on the core's top.</summary>
    public static Floor Of(IModelView m, Entity slab)
    {
        // Only slabs whose type carries a beam-and-block spec get a floor; anything else returns
        // null and is left as it is.
        var spec = slab.Class != "IfcSlab" ? null : BeamBlockSpec.Of(m.RelatingOf(slab.Id, "IfcRelDefinesByType"));
        if (spec == null) return null;
        var bands = LayerSets.BandsOf(m, slab.Id);
        if (bands == null || !bands.Any(b => b.Core)) return null; // an unlayered floor is not placed
        var core = bands.First(b => b.Core);
        var outline = Slabs.Contour(slab);
        if (outline.Count < 3) return null;
        var holes = Slabs.Holes(m, slab.Id).Select(h => h.Item2).ToList();
        var along = Direction(spec, outline, slab.NumOrNull(SpanKey));
        // The floor's underside: its depth down from the core's top.
        double z0 = Slabs.Top(m, slab) + core.To - spec.Depth;
        // Net area: the outline's area less the openings.
        double area = Math.Abs(Polygon2.SignedArea(outline))
            - holes.Sum(h => Math.Abs(Polygon2.SignedArea(h)));
        // The core's own thickness is kept so Apply can warn when it no longer matches the spec's
        // depth.
        return new Floor(slab, spec, Layout(spec, outline, holes, along), z0, core.Index, area, core.To - core.From);
    }

    /// <summary>A joist's solid: its section extruded along its length.</summary>
    static Solid JoistSolid(Result r, BeamBlockSpec spec, Joist j, double z0)
    {
        var section = spec.JoistSection();
        var ring = section.Select(p => r.W(j.U0, j.V + p.Item1).At(z0 + p.Item2)).ToList();
        var dir = r.Along * j.Length;
        return Prism.Extrude(ring, null, new Vec3(dir.X, dir.Y, 0), "joist");
    }

    /// <summary>A rectangular block, <c>u0..u1</c> along the joists at <c>v0..v1</c> across them, from the floor's bottom face up.</summary>
    static Solid Box(Result r, double u0, double u1, double v0, double v1, double z0, double h, string tag)
        => Prism.ExtrudeFootprint(
            [r.W(u0, v0), r.W(u1, v0), r.W(u1, v1), r.W(u0, v1)], z0, h, tag);

    /// <summary>
    /// Applies the floor to the slab's geometry: the core part gives way to the joists, the infill
    /// blocks (the whole ones as instances of one block) and the cast concrete, which is the core
    /// less the joists and the block rows; where that cannot be shaped, a plain topping stands in.
    /// The plan gets the joist lines and the span arrow.
    /// </summary>
    public static ElementGeometry Apply(Entity slab, ElementGeometry g, IModelView m, IServices services, Floor f)
    {
        // The part of the core to recut: the band whose index the floor recorded.
        var core = g.Parts.FirstOrDefault(p => p.Key == $"layer:{f.CoreIndex}");
        // The core part is dropped from the parts; the cast concrete or the topping takes its
        // place.
        var parts = g.Parts.Where(p => p != core).ToList();

        var spec = f.Spec;
        var r = f.Result;
        string MaterialId(string name) => Materials.Find(m, name)?.Id;
        string joistMaterial = MaterialId(spec.JoistMaterial);
        string blockMaterial = MaterialId(spec.BlockMaterial);
        string toppingMaterial = MaterialId(spec.ToppingMaterial);
        var warns = new List<string>(g.Diagnostics ?? Array.Empty<string>());
        warns.AddRange(r.Warnings);
        // The floor is placed by its own depth even when the core differs; the difference is only
        // reported.
        if (Math.Abs(f.CoreThickness - spec.Depth) > 1e-3)
            warns.Add($"The core is {Math.Round(f.CoreThickness * 1000)} mm thick and the beam-and-block floor {Math.Round(spec.Depth * 1000)} mm deep: save the type again to match them.");

        var cutters = new List<Solid>();
        foreach (var j in r.Joists)
        {
            var solid = JoistSolid(r, spec, j, f.Z0);
            if (solid is not null)
            {
                cutters.Add(solid);
                parts.Add(new GeometryPart("Joist " + spec.JoistLabel, joistMaterial != null ? Materials.ColorOf(m, joistMaterial) : "#c9a27a", solid, joistMaterial, $"bb-joist:{j.Index + 1}")
                {
                    PropertySet = "Zensaren_BeamBlock",
                    Properties = [("Role", "Joist"), ("Section", spec.JoistLabel), ("Length", Num(j.Length)), ("Ordered length", Num(j.Ordered))],
                });
            }
        }

        // The infill blocks: the whole ones as instances of one block, the cut ones as one part.
        var one = Prism.ExtrudeFootprint([new Vec2(0, 0), new Vec2(spec.BlockLength, 0), new Vec2(spec.BlockLength, spec.BlockWidth), new Vec2(0, spec.BlockWidth)], 0, spec.BlockHeight, "block");
        var wholeBlocks = r.Blocks.Where(b => b.Whole).ToList();
        string blockColor = blockMaterial != null ? Materials.ColorOf(m, blockMaterial) : "#c8643c";
        // Whole blocks are carried twice: as one combined solid and as instances of a single block
        // at each block's corner, each oriented by the floor's axes.
        if (wholeBlocks.Count > 0 && one != null)
        {
            var solids = wholeBlocks.Select(b => Box(r, b.U0, b.U1, b.V0, b.V1, f.Z0, spec.BlockHeight, "block")).OfType<Solid>().ToList();
            var alongDir = new Vec3(r.Along.X, r.Along.Y, 0);
            var acrossDir = new Vec3(r.Across.X, r.Across.Y, 0);
            var instances = wholeBlocks.Select(b => new PartInstance(r.W(b.U0, b.V0).At(f.Z0), alongDir, acrossDir, Vec3.UnitZ)).ToList();
            parts.Add(new GeometryPart("Infill blocks " + spec.BlockLabel, blockColor, LocalBuilder.Combine(solids, "blocks"), blockMaterial, "bb-blocks", one, instances));
        }
        var cutBlocks = r.Blocks.Where(b => !b.Whole).Select(b => Box(r, b.U0, b.U1, b.V0, b.V1, f.Z0, spec.BlockHeight, "block")).OfType<Solid>().ToList();
        if (cutBlocks.Count > 0)
            parts.Add(new GeometryPart("Cut infill blocks " + spec.BlockLabel, blockColor, LocalBuilder.Combine(cutBlocks, "cut-blocks"), blockMaterial, "bb-cut-blocks"));
        // Block rows join the joists as cutters, so the cast concrete fills only between rows and
        // above them.
        cutters.AddRange(r.Rows.Select(w => Box(r, w.U0, w.U1, w.V0, w.V1, f.Z0, spec.BlockHeight, "row")).OfType<Solid>());

        // The cast concrete: the core less the joists and the block rows. When that cannot be
        // shaped, the topping alone stands in, with a note.
        Solid cast = null;
        bool castIsTop = false;
        if (core != null && services?.Get<ISolidBooleans>() is { } geom)
        {
            // A failed boolean leaves cast null, so the topping below takes over; only
            // InvalidOperationException is caught.
            try { cast = geom.Difference(core.Solid, cutters, "concrete"); }
            catch (InvalidOperationException e) { warns.Add($"The cast concrete could not be shaped ({e.Message}): the topping only."); }
        }
        // Also reached when the core part is missing or no boolean service is available.
        if (cast == null)
        {
            castIsTop = true;
            var outer = Slabs.Contour(slab);
            var holesTop = Slabs.Holes(m, slab.Id).Select(h => (IReadOnlyList<Vec3>)h.Item2.Select(p => p.At(f.Z0 + spec.BlockHeight)).ToList()).ToList();
            // The topping starts on top of the blocks and is extruded upward by the topping
            // thickness, with the slab's openings cut through.
            cast = Prism.Extrude(outer.Select(p => p.At(f.Z0 + spec.BlockHeight)).ToList(), holesTop, new Vec3(0, 0, spec.Topping), "topping");
        }
        if (cast != null)
            parts.Add(new GeometryPart(castIsTop ? "Topping" : "Cast concrete", toppingMaterial != null ? Materials.ColorOf(m, toppingMaterial) : "#a8a8a8", cast, toppingMaterial, "bb-concrete")
            {
                PropertySet = "Zensaren_BeamBlock",
                Properties = [("Role", "Topping and ribs"), ("Topping", Num(spec.Topping)), ("Mesh", spec.Mesh)],
            });

        var plan = new List<PlanItem>(g.Plan ?? Array.Empty<PlanItem>());
        foreach (var j in r.Joists)
            plan.Add(new PlanItem("symbol", false, [r.W(j.U0, j.V), r.W(j.U1, j.V)], 2, 2));
        plan.AddRange(SpanArrow(Slabs.Contour(slab), r.Along));
        return g with { Parts = parts, Plan = plan, Diagnostics = warns.Count > 0 ? warns : null };
    }

    /// <summary>The span arrow of a floor: a double-headed arrow along the joists through the
    /// outline's middle, 60 % of the chord there (the chord taken at most 6 m).</summary>
    public static IEnumerable<PlanItem> SpanArrow(IReadOnlyList<Vec2> outline, Vec2 along)
    {
        var d = along.Normalized();
        var n = d.Perp;
        var c = new Vec2(outline.Average(p => p.X), outline.Average(p => p.Y));
        // For a concave outline whose vertex average falls outside, the midpoint of the first
        // vertex and the one halfway round stands in; it is not checked to be inside either.
        if (!Polygon2.Contains(outline, c)) c = outline[0] * 0.5 + outline[outline.Count / 2] * 0.5; // concave floors: a point between two corners
        var runs = RoofParts.Crossings(outline, c, d);
        // The chord through the point, else the first one.
        var chord = runs.FirstOrDefault(r => r.Item1 <= 0 && r.Item2 >= 0);
        // A chord containing the point has its ends on either side of zero; failing that the first
        // chord is used, and with no chords the default pair gives zero length and no arrow.
        if (chord == default) chord = runs.FirstOrDefault();
        // E.g. a 5 m chord gives a 3 m arrow; a 10 m chord is capped at 6 m, giving 3.6 m.
        double len = Math.Min(chord.Item2 - chord.Item1, 6.0) * 0.6;
        if (len < 0.3) yield break;
        var a = c + d * (-len / 2);
        var b = c + d * (len / 2);
        // Arrowheads are a fifth of the arrow, but no longer than 0.3 m.
        double head = Math.Min(0.3, len / 5);
        yield return new PlanItem("symbol", false, [a, b], 0, 2);
        yield return new PlanItem("symbol", true, [b, b - d * head + n * (head / 3), b - d * head - n * (head / 3)], 0, 2);
        yield return new PlanItem("symbol", true, [a, a + d * head - n * (head / 3), a + d * head + n * (head / 3)], 0, 2);
    }

    static string Num(double v) => Math.Round(v, 3).ToString(CultureInfo.InvariantCulture);

    /// <summary>The joists' volume in the bearings: the parts of each joist outside the outline,
    /// times the joist's section area.</summary>
    public static double BearingVolume(Floor f)
    {
        var outline = Slabs.Contour(f.Slab);
        if (outline.Count < 3) return 0;
        var r = f.Result;
        var d = r.Along; var n = r.Across;
        double gross = 0;
        foreach (var j in r.Joists)
        {
            // The joist's length inside the outline; the rest lies in the bearings.
            double inside = RoofParts.Crossings(outline, n * j.V, d)
                .Sum(c => Math.Max(0, Math.Min(j.U1, c.Item2) - Math.Max(j.U0, c.Item1)));
            // Only length beyond the outline counts, so openings crossed by a joist's bearing-free
            // run do not add to it.
            gross += Math.Max(0, j.Length - inside);
        }
        return gross * f.Spec.JoistArea;
    }

    /// <summary>The floor's quantities.</summary>
    public static IEnumerable<QuantitySet> Quantities(Floor f, ElementGeometry g, IModelView m, double grossVolume)
    {
        var r = f.Result;
        var bear = g.Parts.FirstOrDefault(p => p.Key == "bb-concrete");
        double concrete = bear is null ? 0 : Measure.Volume(bear.Solid);
        double jrs = g.Parts.Where(p => p.Key?.StartsWith("bb-joist:", StringComparison.Ordinal) == true).Sum(p => Measure.Volume(p.Solid));
        double blo = g.Parts.Where(p => p.Key is "bb-blocks" or "bb-cut-blocks").Sum(p => Measure.Volume(p.Solid));
        var floorQuantities = new List<Quantity>
        {
            new Quantity("JoistCount", r.Joists.Count, "COUNT", "Joists"),
            new Quantity("JoistLength", r.Joists.Sum(j => j.Length), "LENGTH", "Joists' length"),
            new Quantity("BlockCount", r.WholeBlocks, "COUNT", "Whole blocks"),
            new Quantity("CutBlockCount", r.CutBlocks, "COUNT", "Cut blocks"),
            new Quantity("ConcreteVolume", concrete, "VOLUME", "Cast concrete"),
            new Quantity("GrossVolume", grossVolume, "VOLUME", "Gross volume"),
            new Quantity("NetVolume", g.Parts.Sum(p => Measure.Volume(p.Solid)), "VOLUME", "Net volume"),
            new Quantity("Area", f.Area, "AREA", "Area"),
        };
        // Mesh area is reported only when a mesh is named, taken as the floor's net area.
        if (f.Spec.Mesh.Length > 0)
            floorQuantities.Add(new Quantity("MeshArea", f.Area, "AREA", "Mesh area"));
        yield return new QuantitySet("Zensaren_BeamBlockQuantities", floorQuantities);
        string MaterialId(string name) => Materials.Find(m, name)?.Id;
        yield return new QuantitySet("Zensaren_SlabLayerQuantities", [new Quantity("NetVolume", jrs, "VOLUME", "Net volume"), new Quantity("Count", r.Joists.Count, "COUNT", "Pieces")], "bb-joists", "Joists", MaterialId(f.Spec.JoistMaterial));
        yield return new QuantitySet("Zensaren_SlabLayerQuantities", [new Quantity("NetVolume", blo, "VOLUME", "Net volume"), new Quantity("Count", r.Blocks.Count, "COUNT", "Pieces")], "bb-blocks", "Infill blocks", MaterialId(f.Spec.BlockMaterial));
        yield return new QuantitySet("Zensaren_SlabLayerQuantities", [new Quantity("NetArea", f.Area, "AREA", "Net area"), new Quantity("NetVolume", concrete, "VOLUME", "Net volume")], "bb-concrete", "Cast concrete", MaterialId(f.Spec.ToppingMaterial));
    }

    /// <summary>Sets a slab type's beam-and-block spec (null clears it): its materials are made sure
    /// of, and the type's core layer takes the floor's depth.</summary>
    public static void Set(IEdit edit, Entity type, BeamBlockSpec spec)
    {
        var attrs = type.CloneAttrs();
        if (spec == null)
        {
            attrs.Remove("beamBlock");
            edit.Replace(type.With(null, attrs, null));
            return;
        }
        // A spec with a problem is refused before anything is written.
        if (spec.Problem() is { } problem) throw new CommandException(problem);
        Materials.Ensure(edit, spec.JoistMaterial, "#c9a27a");
        Materials.Ensure(edit, spec.BlockMaterial, "#c8643c");
        Materials.Ensure(edit, spec.ToppingMaterial, null);
        attrs["beamBlock"] = spec.ToJson();
        // The beam-and-block spec replaces any wood spec on the type.
        attrs.Remove("wood");
        edit.Replace(type.With(null, attrs, null));

        // The core layer (else the thickest one) takes the floor's depth.
        var layers = LayerSets.LayersOf(edit.Model, type.Id).Select(l => LayerSets.SpecOf(edit.Model, l)).ToList();
        int core = layers.FindIndex(l => l.Core);
        // With no core layer the thickest one becomes the core; a type with no layers gets no
        // depth change.
        if (core < 0 && layers.Count > 0) core = layers.IndexOf(layers.MaxBy(l => l.Thickness));
        if (core < 0) return;
        // Nothing is rewritten when the core already has the floor's depth.
        if (Math.Abs(layers[core].Thickness - spec.Depth) < 1e-9 && layers[core].Core) return;
        layers[core] = layers[core] with { Thickness = Math.Round(spec.Depth, 6), Core = true };
        Slabs.UpdateType(edit, edit.Model.Get(type.Id), null, layers);
    }

    static readonly string[] CsvColumns = ["Name", "Joist width (mm)", "Joist height (mm)", "Foot height (mm)", "Web width (mm)", "Spacing (mm)", "Block height (mm)", "Block length (mm)", "Topping (mm)", "Bearing (mm)", "Joist material", "Block material", "Topping material", "Mesh", "Top flange width (mm)", "Top flange height (mm)"];

    /// <summary>A CSV template: the header and one row with the default spec, lengths in mm.</summary>
    public static string CsvTemplate()
    {
        static string M(double v) => Math.Round(v * 1000, 1).ToString(CultureInfo.InvariantCulture);
        var s = BeamBlockSpec.Default;
        return string.Join(";", CsvColumns) + "\n"
            + string.Join(";", s.Preset, M(s.JoistWidth), M(s.JoistHeight), M(s.FlangeHeight), M(s.WebWidth), M(s.Spacing), M(s.BlockHeight), M(s.BlockLength), M(s.Topping), M(s.Bearing), s.JoistMaterial, s.BlockMaterial, s.ToppingMaterial, s.Mesh, M(s.TopFlangeWidth), M(s.TopFlangeHeight))
            + "\n";
    }

    /// <summary>Reads specs from CSV: a header, then one spec per row; lengths in mm, missing
    /// columns taken from the default spec.</summary>
    public static List<BeamBlockSpec> ParseCsv(string text)
    {
        var rows = CsvText.Read(text).Where(r => r.Any(c => c.Trim().Length > 0)).ToList();
        // Cells are trimmed; wholly empty rows were already dropped, so blank lines between specs
        // are skipped.
        static string[] Cells(List<string> l) => l.Select(c => c.Trim()).ToArray();
        if (rows.Count < 2) throw new CommandException("The file has no rows under its header.");
        // Header names are matched by letters only, lower-cased, so spaces, units in brackets and
        // case do not matter.
        var header = Cells(rows[0]).Select(Key).ToList();
        if (Column("Name") < 0) throw new CommandException("The header has no Name column.");
        var def = BeamBlockSpec.Default;
        var specs = new List<BeamBlockSpec>();
        for (int li = 1; li < rows.Count; li++)
        {
            var cells = Cells(rows[li]);
            // Error line numbers count only non-empty rows, from the header as line 1.
            string name = Text("Name") ?? throw new CommandException($"Line {li + 1}: no name.");
            var spec = new BeamBlockSpec(name,
                Number("Joist width (mm)", def.JoistWidth), Number("Joist height (mm)", def.JoistHeight),
                Number("Foot height (mm)", def.FlangeHeight), Number("Web width (mm)", def.WebWidth),
                Text("Joist material") ?? def.JoistMaterial,
                Number("Spacing (mm)", def.Spacing), Number("Block height (mm)", def.BlockHeight), Number("Block length (mm)", def.BlockLength),
                Text("Block material") ?? def.BlockMaterial,
                Number("Topping (mm)", def.Topping), Text("Topping material") ?? def.ToppingMaterial,
                "auto", 0, Number("Bearing (mm)", def.Bearing), Text("Mesh") ?? "",
                Number("Top flange width (mm)", 0), Number("Top flange height (mm)", 0));
            if (spec.Problem() is { } problem)
                throw new CommandException($"Line {li + 1} ({name}): {problem}");
            specs.Add(spec);

            string Text(string column)
            {
                int c = Column(column);
                return c < 0 || c >= cells.Length || cells[c].Length <= 0 ? null : cells[c];
            }

            double Number(string column, double fallback)
            {
                if (Text(column) is not { } t) return fallback;
                double value = Numbers.Parse(t, default) ?? throw new CommandException($"Line {li + 1}: „{t}” is not a number ({column}).");
                // Every number in the file is in millimetres and is stored in metres.
                return value / 1000;
            }
        }
        return specs;

        static string Key(string h) => new string(h.ToLowerInvariant().Where(char.IsLetter).ToArray());

        int Column(string column)
        {
            string k = Key(column);
            int i = header.IndexOf(k);
            // Failing an exact match, a header that starts with the column's key without "mm" is
            // taken, so a header lacking the unit still matches.
            return i >= 0 ? i : header.FindIndex(h => h.Length > 0 && h.StartsWith(k.Replace("mm", ""), StringComparison.Ordinal));
        }
    }

    /// <summary>Imports specs from CSV onto the slab types of the same name, creating the missing
    /// ones; returns the types' names.</summary>
    public static List<string> ImportCsv(IEdit edit, string text)
    {
        var names = new List<string>();
        foreach (var spec in ParseCsv(text))
        {
            // Names match case-insensitively; a new type gets a single core layer of the topping
            // material at the floor's depth, which Set then keeps.
            var type = edit.Model.OfClass("IfcSlabType").FirstOrDefault(t => string.Equals(t.Name, spec.Preset, StringComparison.OrdinalIgnoreCase))
                ?? Slabs.CreateType(edit, spec.Preset, [new LayerSpec(spec.ToppingMaterial, Math.Round(spec.Depth, 6), true)]);
            Set(edit, type, spec);
            names.Add(type.Name);
        }
        return names;
    }

    /// <summary>A preview of a spec: a sample floor with an opening laid out, and a section through
    /// three joists; or the spec's problem.</summary>
    public static JsonObject Preview(BeamBlockSpec spec)
    {
        if (spec.Problem() is { } problem)
            return new JsonObject { ["problem"] = problem };
        // A fixed 5 × 4.2 m sample with one opening near a corner, so the preview shows both cut
        // joists and cut blocks.
        Vec2[] outline = [new Vec2(0, 0), new Vec2(5, 0), new Vec2(5, 4.2), new Vec2(0, 4.2)];
        Vec2[] hole = [new Vec2(3.4, 2.6), new Vec2(4.4, 2.6), new Vec2(4.4, 3.8), new Vec2(3.4, 3.8)];
        var r = Layout(spec, outline, [hole], Direction(spec, outline));
        double half = spec.JoistWidth / 2;
        var joistSection = spec.JoistSection();
        var section = new JsonArray();
        for (int i = 0; i < 3; i++)
        {
            double v = i * spec.Spacing;
            section.Add(new JsonObject { ["role"] = "joist", ["pts"] = Flat(joistSection.Select(p => new Vec2(v + p.Item1, p.Item2))) });
            if (i < 2)
                section.Add(new JsonObject
                {
                    ["role"] = "block",
                    ["pts"] = Flat([new Vec2(v + half, 0), new Vec2(v + spec.Spacing - half, 0), new Vec2(v + spec.Spacing - half, spec.BlockHeight), new Vec2(v + half, spec.BlockHeight)]),
                });
        }
        // The concrete goes first so the joists and blocks draw over it; it spans half a spacing
        // beyond the outer joists at full depth.
        section.Insert(0, new JsonObject
        {
            ["role"] = "concrete",
            ["pts"] = Flat([new Vec2(-spec.Spacing / 2, 0), new Vec2(2.5 * spec.Spacing, 0), new Vec2(2.5 * spec.Spacing, spec.Depth), new Vec2(-spec.Spacing / 2, spec.Depth)]),
        });
        return new JsonObject
        {
            ["depth"] = Math.Round(spec.Depth, 6),
            ["outline"] = Flat(outline),
            ["hole"] = Flat(hole),
            ["joists"] = new JsonArray([.. r.Joists.Select(j => (JsonNode)Flat([r.W(j.U0, j.V - spec.JoistWidth / 2), r.W(j.U1, j.V - spec.JoistWidth / 2), r.W(j.U1, j.V + spec.JoistWidth / 2), r.W(j.U0, j.V + spec.JoistWidth / 2)]))]),
            ["blocks"] = new JsonArray([.. r.Blocks.Select(b => (JsonNode)new JsonObject
            {
                ["whole"] = b.Whole,
                ["pts"] = Flat([r.W(b.U0, b.V0), r.W(b.U1, b.V0), r.W(b.U1, b.V1), r.W(b.U0, b.V1)]),
            })]),
            ["section"] = section,
            ["counts"] = new JsonObject { ["joists"] = r.Joists.Count, ["blocks"] = r.WholeBlocks, ["cutBlocks"] = r.CutBlocks },
            ["warnings"] = new JsonArray([.. r.Warnings.Select(w => (JsonNode)w)]),
        };

        static JsonArray Flat(IEnumerable<Vec2> ps)
            => new JsonArray([.. ps.SelectMany(p => new JsonNode[] { Math.Round(p.X, 4), Math.Round(p.Y, 4) })]);
    }
}
