using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Civil;

/// A derived analysis of a terrain surface, shown as tinted bands.  It is computed entirely
/// from surfaces already designed — the slope analysis, the cut/fill map, the elevation
/// bands.  It does not measure the physical ground; it says what the *design* does.
///
///   slope      — crossfall + grade, by grade bands.  The safety case: where a vehicle path
///                must stay under a limit, a pad falls away from an access, ground is left
///                unstabilized.
///   cut / fill — proposed height above/below the existing ground.  The earthwork case: how
///                much material each side of the project ground stands, in depth bands.
///   elevation  — spot reading of one surface's height, for grading review.
///
/// The result is a list of cells (each a footprint, a value, and a band).  The same cells
/// drive three things without re-computing anything: a view reading (tinted polygons), a
/// schedule (total footprint per band), and a paint fill (a color on every band's rings).
public static class Analysis
{
    /// <summary>The kinds offered, in menu order.  "none" clears the analysis.</summary>
    public static readonly string[] Kinds = ["none", "slope", "cutfill", "elevation"];

    /// A band and its legend entry: upper bound (inclusive, in the analysis's own unit;
    /// <c>double.PositiveInfinity</c> for the open top band) and the label shown to the user.
    public sealed record Band(string Key, string Label, string Color, double UpTo);

    /// Slope bands, gentlest first — the ranges a civil engineer reads a slope analysis in.
    /// Percent grade, because that is what a swale gradient, a drive or a road limit is given
    /// in.
    public static readonly Band[] SlopeBands =
    [
        new("flat",      "0 – 5 %",   "#3a8f4e", 5),
        new("gentle",    "5 – 10 %",  "#9ccc3c", 10),
        new("medium",    "10 – 25 %", "#f2c53d", 25),
        new("steep",     "25 – 50 %", "#ea8a2f", 50),
        new("verySteep", "over 50 %", "#c0392b", double.PositiveInfinity),
    ];

    /// Cut/fill bands, deepest cut first — the engineer's "how much material" ranges.
    public static readonly Band[] CutFillBands =
    [
        new("cut2",  "cut over 1 m",     "#8b1a1a", -1.0),
        new("cut1",  "cut 0,5 – 1 m",    "#d9534f", -0.5),
        new("cut0",  "cut 0,1 – 0,5 m",  "#f4a582", -0.1),
        new("level", "within 0,1 m",     "#ededed",  0.1),
        new("fill0", "fill 0,1 – 0,5 m", "#92c5de",  0.5),
        new("fill1", "fill 0,5 – 1 m",   "#4393c3",  1.0),
        new("fill2", "fill over 1 m",    "#2166ac",  double.PositiveInfinity),
    ];

    /// Elevation: the surface's own height range, split into an even ramp.  The colors run
    /// dark-green (low) → sand → brown → white (high), the reading a contour print uses.
    static readonly string[] ElevationColors =
        ["#2b6f3e", "#4f9b4a", "#9bc45a", "#e3d26a", "#d9a856", "#c27c47", "#a4573a", "#f2f2f2"];

    /// The bands of a kind, against the surface's own range for the elevation ramp — and when
    /// a <see cref="Platform.LevelDatum"/> is in force, those bands are named in the
    /// project's levels (<c>EL 342,80 … EL 345,00</c>), because that is what a grading review
    /// is conventionally read in; analysis stays in designed height, and the legend is the
    /// level-labelled reading of it.
    public static IReadOnlyList<Band> Bands(string kind, Terrain t, Platform.LevelDatum? datum = null)
    {
        if (kind == "slope") return SlopeBands;
        if (kind == "cutfill") return CutFillBands;

        // The top is raised to at least 1 cm above the bottom so a flat surface still gets a
        // nonzero span and eight distinct, increasing bounds; with lo 340 and hi 348 each band is
        // 1 m wide.
        double lo = t.Bounds.Min.Z, hi = Math.Max(t.Bounds.Max.Z, t.Bounds.Min.Z + 0.01);
        int n = ElevationColors.Length;
        string Show(double z) => datum?.Text(z, null) ?? Platform.LevelDatum.Number(z, null);
        // The last band's bound is left open so a sample at or just above the surface's top never
        // falls past it; every band's label still shows its finite range.
        return Enumerable.Range(0, n)
            .Select(i => new Band($"e{i}", Show(lo + (hi - lo) * i / n) + " … " + Show(lo + (hi - lo) * (i + 1) / n),
                ElevationColors[i], i == n - 1 ? double.PositiveInfinity : lo + (hi - lo) * (i + 1) / n))
            .ToList();
    }

    /// The band a value falls in.
    public static Band BandOf(IReadOnlyList<Band> bands, double v)
        => bands.FirstOrDefault(b => v <= b.UpTo + 1e-9) ?? bands[^1];

    /// <summary>A designed-but-ungraded surface's height at a point — the terrain with its
    /// artifacts applied, without the tint.  <c>null</c> outside its extent.</summary>
    public static double? Proposed(Zensaren.Model.IModelView m, Zensaren.Model.Entity terrain, Terrain t, Vec2 p)
    {
        return new Designed(m, terrain, t).At(p);
    }

    /// <summary>The cell grid over a terrain's extent, each cell as its lower corner and its
    /// center — uses the surface's own bounds, so the analysis is comparable from one
    /// revision to the next.</summary>
    public static IEnumerable<(Vec2 Min, Vec2 Center)> Cells(Terrain t, double cell)
    {
        var (min, max) = t.Bounds;
        // Cells start at the lower corner and step while below the top, so the last row or column
        // can overhang the extent when the span is not a whole number of cells; its center may
        // then fall off the surface and be dropped.
        for (double x = min.X; x < max.X; x += cell)
            for (double y = min.Y; y < max.Y; y += cell)
                yield return (new Vec2(x, y), new Vec2(x + cell / 2, y + cell / 2));
    }

    /// <summary>Compute a terrain's analysis.  <paramref name="view"/> supplies the level
    /// datum named elevation bands and legend are read in; without it they are plain numbers.</summary>
    public static Result? Of(Zensaren.Model.IModelView m, Zensaren.Model.Entity terrain, string? kind,
                             Zensaren.Model.Entity? view = null)
    {
        // Anything not in Kinds, including null, yields no analysis; the null-forgiving operator
        // only quiets the compiler.
        if (!Kinds.Contains(kind!) || kind == "none") return null;
        var t = Terrains.Of(terrain);
        // A surface with no triangles has no height anywhere, so every cell would be dropped;
        // returning null spares the caller an empty legend.
        if (t.Tin.Triangles.Count == 0) return null;

        // Cut/fill needs the *existing* ground at the same points.
        Terrain? existing = kind == "cutfill" ? Terrains.Existing(terrain) : null;
        var design = new Designed(m, terrain, t);
        var bands = Bands(kind, t, Platform.LevelDatum.Of(m, view));

        var (min, max) = t.Bounds;
        // About sixty cells across the longer side, never finer than 0,25 m: a 300 × 120 m site
        // gets 5 m cells, and a 6 m site stops at 0,25 m rather than 0,1 m.
        double cell = Math.Max(Math.Max(max.X - min.X, max.Y - min.Y) / 60.0, 0.25);

        var result = new List<Cell>();
        foreach (var (lo, c) in Cells(t, cell))
        {
            // Sampled at the cell center on the proposed surface; cells with no ground
            // beneath them are dropped, so an L-shaped site does not read as one big slope.
            double? z = design.At(c);
            if (z is null) continue;

            double value = kind switch
            {
                "slope" => SlopeAt(design, c, z.Value, cell),
                "cutfill" => z.Value - (existing!.ElevationAt(c.X, c.Y) ?? z.Value),
                _ => z.Value,
            };
            // The stored Z is the designed height even for slope and cut/fill, so the overlay
            // tints sit on the designed surface whatever the value.
            result.Add(new Cell(lo, lo + new Vec2(cell, cell), value, z.Value, BandOf(bands, value)));
        }

        // CellArea is the full cell square, also for overhanging edge cells, so the legend's areas
        // are cell counts times this.
        return new Result(kind, bands, result, cell * cell);

        // Percent grade from the neighbors half a cell away along each axis.
        double SlopeAt(Designed d, Vec2 p, double z0, double r)
        {
            double h = r / 2.0;
            // Neighbors are read on the designed surface, not the raw TIN, so a pad's level face
            // reads as flat right up to its edge.
            double dEW = Fall(d.At(new Vec2(p.X + h, p.Y)), d.At(new Vec2(p.X - h, p.Y)));
            double dNS = Fall(d.At(new Vec2(p.X, p.Y + h)), d.At(new Vec2(p.X, p.Y - h)));
            return Math.Sqrt(dEW * dEW + dNS * dNS) * 100.0;

            // Both neighbors on the surface: a central difference.  Only one: the fall from
            // the cell's own height to it.  Neither: the point reads as level.
            double Fall(double? up, double? down) => (up, down) switch
            {
                ({ } u, { } w) => (u - w) / (2.0 * h),
                ({ } u, null) => (u - z0) / h,
                (null, { } w) => (z0 - w) / h,
                _ => 0.0,
            };
        }
    }

    /// <summary>The analysis as band parts — the shape the civil printers already speak,
    /// so the cells flow through every detail treatment and every output unchanged.  One
    /// colored part per band (carries <c>color</c>, no <c>paint</c> seed): the analysis *is* the
    /// tint, and a drawing over it should pick its ink deliberately, not by accident.</summary>
    public static IEnumerable<Platform.GeometryPart> Overlay(Result r)
    {
        foreach (var band in r.Bands)
        {
            var solids = new List<Solid>();
            foreach (var cell in r.Cells.Where(c => c.Band == band))
            {
                // A slab 2 cm thick, set 2 cm above the sampled height, so the tint shows over the
                // surface it reads.
                var s = Prism.ExtrudeFootprint(
                    [cell.Min, new(cell.Max.X, cell.Min.Y), cell.Max, new(cell.Min.X, cell.Max.Y)],
                    cell.Z + 0.02, 0.02, "analysis");
                if (s is not null) solids.Add(s);
            }
            // A band with no cells yields no part, so the overlay may hold fewer parts than the
            // legend has bands.
            if (solids.Count == 0) continue;
            yield return new Platform.GeometryPart(
                band.Label, band.Color, Paths.Combine(solids, "analysis"),
                null, $"analysis:{band.Key}", null, null);
        }
    }

    /// <summary>Each band as boundary rings, runs of adjacent cells in a row merged into one
    /// rectangle — a slope analysis is hundreds of cells, and four corners per cell is a file
    /// nobody wants.  Holes (a band that encircles another) are not produced: a band is one
    /// set of ground conditions, and a civil analysis reads as surfaces of condition, not as
    /// topology.</summary>
    public static IEnumerable<(IReadOnlyList<IReadOnlyList<Vec2>> Rings, string Color)> Fills(Result r)
    {
        foreach (var band in r.Bands)
        {
            var rings = new List<IReadOnlyList<Vec2>>();
            // Rows are keyed on a rounded Y so accumulated floating-point steps in the grid do not
            // split one row into several.
            foreach (var row in r.Cells.Where(c => c.Band == band).GroupBy(c => Math.Round(c.Min.Y, 6)))
            {
                var cs = row.OrderBy(c => c.Min.X).ToList();
                int i = 0;
                while (i < cs.Count)
                {
                    int j = i;
                    while (j + 1 < cs.Count && Math.Abs(cs[j + 1].Min.X - cs[j].Max.X) < 1e-6) j++;
                    // Each run is one rectangle, counter-clockwise from its lower-left corner;
                    // cells of one band in neighboring rows stay separate rings.
                    rings.Add([cs[i].Min, new(cs[j].Max.X, cs[i].Min.Y), cs[j].Max, new(cs[i].Min.X, cs[j].Max.Y)]);
                    i = j + 1;
                }
            }
            if (rings.Count > 0) yield return (rings, band.Color);
        }
    }

    /// The legend a view reading carries: one entry per band, in band order, with its area —
    /// so a report can state "x m² of verySteep ground" without re-deriving the cells.  The
    /// area is the sum of the band's footprints (cells times the cell area); the top-face
    /// area belongs to the drawing, which knows its scale.  Labels are the bands' own labels —
    /// already in level/datum terms when a datum is in force (see <see cref="Bands"/>), so
    /// the legend a report quotes is the reading the user was shown.
    public static System.Text.Json.Nodes.JsonObject Legend(Result r) => new()
    {
        ["kind"] = r.Kind,
        ["bands"] = new System.Text.Json.Nodes.JsonArray([.. r.Bands.Select(b => (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonObject
        {
            // Areas are rounded to two decimals per band and for the total, so the band areas may
            // not add up exactly to the total.
            ["key"] = b.Key, ["label"] = b.Label, ["color"] = b.Color,
            ["area"] = Math.Round(r.Cells.Count(c => c.Band == b) * r.CellArea, 2),
        })]),
        ["area"] = Math.Round(r.Cells.Count * r.CellArea, 2),
    };

    public sealed record Cell(Vec2 Min, Vec2 Max, double Value, double Z, Band Band);
    public sealed record Result(string Kind, IReadOnlyList<Band> Bands,
                                IReadOnlyList<Cell> Cells, double CellArea);

    /// <summary>
    /// The proposed surface, sampled — existing ground with the pads and the ditches folded
    /// in.  The pads and ditches are read once, when constructed, and applied when sampled.
    /// </summary>
    public sealed class Designed
    {
        readonly Terrain _t;
        readonly List<Terrains.PadShape> _pads;
        readonly List<(Zensaren.Model.Entity Ditch, Chain Chain, Func<double, double> Design)> _ditches;

        public Designed(Zensaren.Model.IModelView m, Zensaren.Model.Entity terrain, Terrain t)
        {
            _t = t;
            // Pads are read once here; a model change after construction is not seen by this
            // instance.
            _pads = Terrains.PadShapes(m, terrain, t, Terrains.BaseZ(terrain));
            // Each corridor's chain and design, once, so sampling does not re-read them.
            _ditches = [.. Terrains.DitchesOf(m, terrain.Id)
                .Select(d => (d, Corridors.ChainOf(d), Ditches.DesignOf(m, d, Corridors.ChainOf(d))))
                .Where(x => x.Item2.Segments > 0)];
        }

        public double? At(Vec2 p)
        {
            // Outside the terrain the point is off the surface even if a pad or ditch would cover
            // it.
            if (_t.ElevationAt(p.X, p.Y) is not { } z) return null;
            // A pad's level face governs its footprint, then a ditch's section; outside every
            // one of them the ground is left as it is.
            foreach (var pad in _pads)
                if (pad.DesignedAt(p, z) is { } h) return h;
            foreach (var (d, chain, design) in _ditches)
                if (Ditches.DesignedAt(d, chain, design, _t, p, z) is { } h) return h;
            return z;
        }

        /// Cut or fill at a point: designed height against the existing ground's height
        /// there.  Positive is fill (the design stands above what is there), negative a cut.
        /// <c>null</c> outside the project ground.
        public double? CutFill(Vec2 p, Terrain existing)
        {
            if (At(p) is not { } proposed) return null;
            // As in the cut/fill sampling of Of, a missing existing height reads as zero cut
            // rather than null.
            return proposed - (existing.ElevationAt(p.X, p.Y) ?? proposed);
        }
    }
}
