/*
 * Turns a laid-out roof into a material take-off. Of walks each face, cutting horizontal batten
 * lines at the support scheme's levels against the face ring and its holes (Levels, Intervals,
 * Minus) and summing membrane-lap strips. It then counts roof nodes from edge endpoints and
 * records the totals in a sorted stats map. Finally it turns those totals into purchase lines
 * through Put. The stats map must be filled before the accessory loop, which reads valleyClips
 * back from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;

/**
 * Panel roofing material take-off: the built roof → a concrete 'shopping list' — lapped membrane and tape,
 * support (battens / boards + counter-battens), batten and panel fixings, ridge/hip/edge flashings and sundries.
 * Edge lengths are rounded to 6 dp before any ceiling.
 */
namespace Zensaren.RoofPanels;

public static class Takeoff
{
    /// <summary>
    /// A length such as 4.0000000001 becomes 4, so ceil(4 / 0.25) stays 16 instead of jumping to
    /// 17.
    /// </summary>
    private static double Round6(double v) => System.Math.Round(v, 6);

    /// <summary>Evenly stepped values from start up to, but not including, stop.</summary>
    private static IEnumerable<double> Arange(double start, double stop, double step)
    {
        // Yields n = ceil((stop − start) / step) values: start 0.3, stop 1.0, step 0.3 gives 0.3,
        // 0.6, 0.9. When stop ≤ start, n is not positive and nothing is yielded.
        for (int n = (int)System.Math.Ceiling((stop - start) / step), k = 0; k < n; k++) yield return start + k * step;
    }

    /// <summary>Ring spans (u0, u1) where the ring crosses the horizontal line v (pairs of crossings, or one spanning the whole ring).</summary>
    private static List<(double, double)> Intervals(IReadOnlyList<Zensaren.Geometry.Vec2> poly, double v)
    {
        var xs = new List<double>();
        foreach (var (p, q) in Clip.Edges(poly))
        {
            // A horizontal edge lying on v contributes both of its ends, so a line running along a
            // flat edge still gets a span.
            if (System.Math.Abs(p.Y - q.Y) < 1e-6 && System.Math.Abs(v - p.Y) < 1e-5) { xs.Add(p.X); xs.Add(q.X); continue; }
            // The half-open test [min, max) stops a vertex that v passes straight through from
            // being counted by both of its edges.
            if (System.Math.Min(p.Y, q.Y) <= v && v < System.Math.Max(p.Y, q.Y)) xs.Add(p.X + (q.X - p.X) * (v - p.Y) / (q.Y - p.Y));
        }
        if (xs.Count < 2) return [];
        // Crossings are rounded to 8 dp and de-duplicated, so the same point reported by two edges
        // merges into one.
        var us = xs.Select(x => System.Math.Round(x, 8)).Distinct().Order().ToList();
        if (us.Count < 2) return [];
        // An odd count cannot be paired, so the whole extent from the leftmost to the rightmost
        // crossing becomes one span.
        if (us.Count % 2 == 1) return [(us[0], us[^1])];
        var outSpans = new List<(double, double)>();
        // Sorted crossings pair up as in/out: crossings at 0, 1, 3, 4 give spans (0,1) and (3,4).
        for (int i = 0; i + 1 < us.Count; i += 2) outSpans.Add((us[i], us[i + 1]));
        return outSpans;
    }

    private static List<(double, double)> Minus(List<(double, double)> spans, IEnumerable<List<(double, double)>> holes)
    {
        // Every span of every hole is subtracted in turn from the current span list.
        foreach (var (h0, h1) in holes.SelectMany(h => h))
        {
            var outSpans = new List<(double, double)>();
            foreach (var (s0, s1) in spans)
            {
                // A span that only touches or misses the hole is kept whole. An overlapping span
                // keeps the pieces outside the hole: (0,4) minus (1,2) gives (0,1) and (2,4). A
                // hole covering the span removes it.
                if (h1 <= s0 || h0 >= s1) { outSpans.Add((s0, s1)); continue; }
                if (h0 > s0) outSpans.Add((s0, h0));
                if (h1 < s1) outSpans.Add((h1, s1));
            }
            spans = outSpans;
        }
        return spans;
    }

    private static IEnumerable<double> Levels(SupportScheme s, RoofFace f, double h)
    {
        // A scheme with a fixed second level lists its first two levels (mm → m), then a regular
        // grid from second + spacing up to h. For example, First 50, Second 350, Spacing 350, h
        // 1.5 gives 0.05, 0.35, 0.70, 1.05, 1.40.
        if (s.Second is int second)
        {
            double first = s.First / 1000.0, second2 = second / 1000.0, sp = s.Spacing / 1000.0;
            var outList = new List<double> { first, second2 };
            outList.AddRange(Arange(second2 + sp, h, sp));
            return outList;
        }
        // Otherwise one grid runs from First, with a spacing the scheme derives from the face's
        // pitch.
        return Arange(s.First / 1000.0, h, s.SpacingAt(f.PitchDegrees));
    }

    public static Result Of(PanelProfile p, IReadOnlyList<RoofFace> faces, IReadOnlyList<RoofEdge> edges,
                            PanelLayout.Result layout, RoofData roof, Options options)
    {
        var lib = PanelProfiles.Shared;
        // Falls back to the profile's first scheme. Support stays null if the profile offers none,
        // and then no battens are measured.
        var support = p.Support.FirstOrDefault(s => s.Id == options.Support) ?? p.Support.FirstOrDefault();
        string ridge = p.Ridges.Contains(options.Ridge ?? "") ? options.Ridge! : p.Ridges.FirstOrDefault()!;
        // An unmatched id yields the default tuple, whose null first item sends the choice to the
        // library's first fixing.
        var sel = lib.WoodFixings.FirstOrDefault(w => w.Item1 == options.Fixing);
        var fixing = (sel.Item1 != null && sel.Item1.Length > 0) ? sel : lib.WoodFixings.FirstOrDefault();

        // Ordinal comparison keeps the keys in a culture-independent order. Add overwrites any
        // earlier value for a key.
        var stats = new SortedDictionary<string, double>(StringComparer.Ordinal);
        void Add(string key, double value) => stats[key] = value;
        double EdgeLen(string kind) => edges.Where(e => e.Kind == kind).Sum(e => Round6(e.Length));
        double UpperRun() => new[] { "ridge", "hip", "topEdge", "wallTop", "convexBreak", "concaveBreak", "valley" }.Sum(k => EdgeLen(k));

        var faceTakes = new List<FaceTake>();
        double battensTotal = 0, tapeTotal = 0;
        int valleyBattensTotal = 0, clipsTotal = 0;
        // stepU is the cover of one membrane strip (width less lap) and lapW is the lap, both in
        // metres. A 1500 mm strip with a 100 mm lap gives laps every 1.4 m, each 0.1 m wide.
        double stepU = (lib.MembraneWidth - lib.MembraneLap) / 1000.0, lapW = lib.MembraneLap / 1000.0;
        foreach (var f in faces)
        {
            // The face polygon's top v (Clip.MaxY) bounds both the batten levels and the lap
            // positions below.
            var area = Clip.MaxY(f.Poly);
            double battens = 0, tape = 0;
            int nRows = 0, nValleyBattens = 0;
            // Panels are matched to this face by reference, not by id.
            var fPanels = layout.Panels.Where(x => ReferenceEquals(x.Face, f)).ToList();
            // A valley belongs to the face listed first on the edge, and it keeps its v range in
            // this face's coordinates.
            var valleyIn = edges.Where(e => e.Kind == "valley" && e.Faces[0] == f.Id)
                .Select(e => (v0: System.Math.Min(f.Uv(e.A).Y, f.Uv(e.B).Y), v1: System.Math.Max(f.Uv(e.A).Y, f.Uv(e.B).Y))).ToList();
            if (support != null)
            {
                foreach (var v in Levels(support, f, area))
                {
                    // The batten line at v is the face's span with every hole's span at v cut out.
                    var spans = Minus(Intervals(f.Poly, v), f.Holes.Select(h => Intervals(h.Ring, v)));
                    if (spans.Count > 0)
                    {
                        battens += spans.Sum(s => s.Item2 - s.Item1);
                        nRows++;
                        // With seam clips, a panel gets one clip at this level if its X lies on a
                        // batten span (±3 mm) and its height covers v (±1 mm).
                        if (p.Fixings.Any(x => x.Rule == "seamClips")) clipsTotal += fPanels.Count(x => spans.Any(s => s.Item1 - 3e-3 <= x.X && x.X <= s.Item2 + 3e-3)
                            && Clip.MinY(x.Poly) - 1e-3 <= v && v <= Clip.MaxY(x.Poly) + 1e-3);
                    }
                    // A valley batten is counted at every level inside the valley's v range, even
                    // where that level has no span.
                    nValleyBattens += valleyIn.Count(e => e.v0 - 1e-5 <= v && v <= e.v1 + 1e-5);
                }
            }
            // Each lap is the face's area inside the band u..u+lapW, so tape holds lap area in m².
            // A 5 m high face with 1.4 m steps has laps at 1.4, 2.8 and 4.2.
            foreach (var u in Arange(stepU, area, stepU)) tape += Clip.Area(Clip.Strip(f.Poly, -100, 100, u, u + lapW));
            battensTotal += battens; tapeTotal += tape; valleyBattensTotal += nValleyBattens;
            // The face's net area is its polygon area less its holes.
            faceTakes.Add(new FaceTake(f.Id, Clip.Area(f.Poly) - f.Holes.Sum(h => h.Area), tape, battens, nRows, nValleyBattens));
        }
        double netArea = faceTakes.Sum(x => x.Area), netCover = layout.Panels.Sum(x => Clip.Area(x.Net));

        // Eave endpoints mark the perimeter, and ridge or hip ends lying on it are not treated as
        // gable tops.
        var perimeter = edges.Where(e => e.Kind == "eave").SelectMany(e => new[] { e.A, e.B }).ToList();
        var gableTops = new List<(Vec3, int)>();
        foreach (var e in edges.Where(e => e.Kind == "ridge" || e.Kind == "hip"))
            foreach (var q in (Vec3[])[e.A, e.B])
            {
                if (perimeter.Any(x => SameP(x, q))) continue;
                int idx = gableTops.FindIndex(j => SameP(j.Item1, q));
                // Each remaining end is counted once per meeting edge. Three or more meeting edges
                // make a three-way node. Exactly one edge, at a verge end, makes a gable cap.
                if (idx < 0) gableTops.Add((q, 1)); else gableTops[idx] = (gableTops[idx].Item1, gableTops[idx].Item2 + 1);
            }
        var gableNodes = edges.Where(e => e.Kind == "verge").SelectMany(e => new[] { e.A, e.B }).ToList();
        // A hip cap is a hip with either end on the eave. Edge screws are one per 0.25 m of each
        // eave plus one: a 4.1 m eave gives 17 + 1 = 18.
        int hipCaps = edges.Where(e => e.Kind == "hip").ToList().Count(e => perimeter.Any(x => SameP(x, e.A)) || perimeter.Any(x => SameP(x, e.B))),
            threeWay = gableTops.Count(j => j.Item2 >= 3), valleyHeads = edges.Count(e => e.Kind == "valley"), gableCaps = gableTops.Count(j => j.Item2 == 1 && gableNodes.Any(g => SameP(g, j.Item1))),
            upperPanels = layout.Panels.Count(x => x.Upper), edgeScrews = edges.Where(e => e.Kind == "eave").Sum(e => (int)System.Math.Ceiling(Round6(e.Length) / 0.25) + 1), shortScrews = 0;
        if (p.Fixings.Any(x => x.Rule == "stitches"))
            foreach (var f in faces)
            {
                // Distinct panel X positions on the face; skipping the first leaves the seams
                // between neighbouring panels.
                var vs = layout.Panels.Where(x => ReferenceEquals(x.Face, f)).Select(x => x.X).Distinct().Order().ToList();
                foreach (var u in vs.Skip(1))
                {
                    // A strip 2e-5 wide along the seam gives the seam's v extent. Two points or
                    // fewer means the seam misses the target area.
                    var strip = Clip.Strip(f.Target, u - 1e-5, u + 1e-5);
                    // Screws sit at 0.018 + k·Pitch, and this counts the k in range. For min 0,
                    // max 2.0, pitch 0.35: floor(5.66) − ceil(−0.05) + 1 = 6.
                    if (strip.Count > 2) shortScrews += System.Math.Max(0, (int)System.Math.Floor((Clip.MaxY(strip) - 0.018) / p.Pitch) - (int)System.Math.Ceiling((Clip.MinY(strip) - 0.018) / p.Pitch) + 1);
                }
            }

        // ---- rafter spacing and counter-batten run, then the statistics ----
        double rafterSpacing = roof.RafterLength is null ? 0.6 : roof.RafterSpacing;
        // Without a given run, the counter-batten length is net area over spacing: 48 m² at 0.6 m
        // gives 80 m. The spacing is 0.6 whenever RafterLength is null, whatever RafterSpacing
        // holds.
        double rafterLength = roof.RafterLength ?? (netArea / rafterSpacing);
        double snow = roof.Snow ?? 0;
        Add("roofArea", netArea);
        Add("netCover", netCover);
        Add("batten", battensTotal);
        Add("counterBatten", rafterLength);
        Add("rafterSpacing", rafterSpacing);
        Add("foilOverlap", tapeTotal);
        Add("valleyBatten", valleyBattensTotal);
        Add("hipCaps", hipCaps);
        Add("threeWay", threeWay);
        Add("valleyHeads", valleyHeads);
        Add("gableCaps", gableCaps);
        Add("snow", snow);
        Add("edgeScrews", edgeScrews);
        Add("shortScrews", shortScrews);
        Add("retroFasteners", clipsTotal);
        Add("transverseJoints", upperPanels);
        // Two clips per valley batten, on staggered profiles only.
        Add("valleyClips", p.Staggered ? 2 * valleyBattensTotal : 0);
        Add("windows", roof.Windows);

        var items = new List<Item>();
        void Put(string code, string name, string group, double qty, string unit, double? need, string? needUnit, string note, string? madeFrom = null)
        {
            // A quantity of zero or less never becomes a line, so a rule that yields 0 simply
            // drops its item.
            if (qty > 0) items.Add(new Item(code, name, group, qty, unit, need, needUnit, note, madeFrom));
        }

        // ---- membrane and lap tape ----
        double membrNeed = (netArea + tapeTotal) * lib.MembraneReserve;
        // Rolls must cover net area plus lap area, times the reserve. The note shows the reserve
        // as a percentage: 1.1 gives 10 %.
        Put(lib.MembraneCode, lib.MembraneName, "support", System.Math.Ceiling(membrNeed / lib.MembraneRoll), lib.MembraneUnit,
            membrNeed, "m²", $"Strips lapped {lib.MembraneLap} mm, {System.Math.Round((lib.MembraneReserve - 1) * 100)} % for cuts and abutments.");
        // Lap area divided by the lap width gives the laps' length in metres: 1.2 m² at 0.1 m
        // gives 12 m.
        int tapeM = (int)System.Math.Ceiling(tapeTotal / lapW);
        Put(lib.TapeCode, lib.TapeName, "support", Lceil(tapeM, lib.TapeRoll), lib.TapeUnit, tapeM, "m",
            "Along the membrane's laps across the slope.");

        // ---- support ----
        if (support != null)
        {
            // Metres with reserve are rounded up first, then into bars: 123.4 m × 1.1 gives 136 m,
            // which is 34 bars of 4000 mm.
            double battensN = System.Math.Ceiling(battensTotal * support.Reserve);
            Put(support.Code, support.Name, "support", Lceil(battensN, support.Bar / 1000.0),
                $"{(support.Kind == "boards" ? "board" : "bar")} {support.Bar / 1000.0:0.#} m", battensN, "m", support.Note);
        }
        var counter = lib.CounterBatten;
        Put(counter.Code, counter.Name, "support", Lceil(rafterLength * counter.Reserve, counter.Bar / 1000.0), $"bar {counter.Bar / 1000.0:0.#} m",
            rafterLength * counter.Reserve, "m", roof.RafterLength is null ? "The roof has no rafters: estimated at 600 mm spacing." : counter.Note);

        // ---- fixings for the battens and counter-battens ----
        int nFix = (int)System.Math.Ceiling((System.Math.Ceiling(battensTotal / rafterSpacing) + System.Math.Ceiling(rafterLength / (lib.CounterFixing / 1000.0))) * lib.FixingReserve);
        // nFix counts one fixing per batten per rafter crossing plus counter-batten fixings at
        // CounterFixing spacing, times the reserve. For example, 120 m / 0.6 gives 200 and 80 m /
        // 0.3 gives 267, so 467 × 1.1 gives 514. The pack size is the tuple's fifth item.
        Put(fixing.Item2, fixing.Item3, "fixings", Lceil(nFix, fixing.Item5), fixing.Item4, nFix, "pcs",
            "Battens to the rafters and the counter-battens, 10 % to spare.");

        // ---- panel fixings ----
        double ridgeLen = EdgeLen("ridge");
        double hipLen = EdgeLen("hip");

        foreach (var fix in p.Fixings)
        {
            double spacing = fix.EdgeSpacing / 1000.0;
            // An unknown rule gives 0, and Put drops it. The wave terms divide Width by Waves (at
            // least one) to place two fixings per wave along ridges, hips and the snow run.
            double n = fix.Rule switch
            {
                "stitches" => shortScrews,
                "tileFixings" => netCover * fix.PerM2 + edgeScrews
                    + System.Math.Ceiling(2.0 * (ridgeLen + hipLen) / (p.Width / System.Math.Max(1, p.Waves)))
                    + 2 * valleyBattensTotal
                    + System.Math.Ceiling(2.0 * snow / (p.Width / System.Math.Max(1, p.Waves)))
                    + System.Math.Ceiling(2.0 * new[] { "verge", "topEdge", "wallSide", "wallTop", "convexBreak", "concaveBreak" }.Sum(k => EdgeLen(k)) / spacing),
                "seamClips" => clipsTotal + edgeScrews + System.Math.Ceiling(2.0 * UpperRun() / spacing) + 3 * upperPanels,
                "seamFlashings" => 2.0 * UpperRun() / spacing + 2.0 * (EdgeLen("verge") + EdgeLen("wallSide")) / spacing + 2.0 * snow / 0.5,
                _ => 0,
            };
            // With RoundTo above one, the count rounds up to a multiple: 137 × 1.05 = 143.85,
            // which becomes 150 with RoundTo 50.
            double qty = fix.RoundTo > 1 ? System.Math.Ceiling(n * fix.Reserve / fix.RoundTo) * fix.RoundTo : System.Math.Ceiling(n * fix.Reserve);
            Put(fix.Code, fix.Name, "fixings", Lceil(qty, fix.Pack), fix.Unit, qty, "pcs", fix.Note);
        }

        // ---- ridge, hip and edge flashings from the profile's accessories ----
        var counts = new Dictionary<string, double>
        {
            ["hipCaps"] = hipCaps, ["gableCaps"] = gableCaps,
            ["ridgeNodes"] = threeWay + valleyHeads, ["valleyClips"] = stats["valleyClips"], ["windows"] = roof.Windows,
        };
        foreach (var acc in p.Accessories)
        {
            // An accessory tied to a ridge option applies only to the ridge chosen above.
            if (acc.Option != null && acc.Option != ridge) continue;
            if (acc.Snow > 0 && roof.Snow == null) continue; // cover for snow only where there is snow
            double len = acc.Length / 1000.0;
            if (acc.Rule == "edges")
            {
                double n2 = 0, ll = 0;
                foreach (var kv in acc.Edges!)
                foreach (var v in edges.Where(e => e.Kind == kv.Key))
                {
                    // Each matching edge is cut separately and weighted by its kind's multiplier.
                    // The lap is the accessory's own in mm, or else the profile's lap for that
                    // kind converted to mm and rounded.
                    n2 += kv.Value * RoofPanels.PieceCount(v.Length, len, (acc.Lap ?? (int)System.Math.Round(p.AccessoryLap(kv.Key) * 1000)) / 1000.0);
                    ll += kv.Value * Round6(v.Length);
                }
                // Joint bars: one per group of upper panels that a piece spans, with 5 mm added to
                // both widths. A length of 2300 and a useful width of 1100 give floor(2305 / 1105)
                // = 2 panels per bar.
                if (acc.JointBars) n2 += System.Math.Ceiling(upperPanels / System.Math.Max(1.0, System.Math.Floor((acc.Length + 5.0) / (p.UsefulWidth + 5.0))));
                Put(acc.Code, acc.Name, "flashings", n2, acc.Unit, ll, "m", acc.Note, acc.MadeFrom);
                continue;
            }
            if (acc.Rule == "count")
            {
                // A missing Of or an unknown key counts 0, so the line is dropped.
                Put(acc.Code, acc.Name, "flashings", counts.GetValueOrDefault(acc.Of ?? ""), acc.Unit, null, null, acc.Note, acc.MadeFrom);
                continue;
            }
            // Any other rule produces no line.
            if (acc.Rule != "run" && acc.Rule != "perLength") continue;
            // The run is the weighted edge lengths, plus joints across upper panels, plus the snow
            // term, times Factor. The "run" rule cuts it into lapped pieces; "perLength" only
            // divides it by the piece length.
            double lLen = acc.Edges!.Sum(kv => kv.Value * EdgeLen(kv.Key)) + acc.Joints * p.Width * upperPanels + acc.Snow * snow, rawN = lLen * acc.Factor,
                n = acc.Rule == "run" ? RoofPanels.PieceCount(rawN, len, acc.Lap.GetValueOrDefault() / 1000.0) : System.Math.Ceiling(rawN / len);
            Put(acc.Code, acc.Name, "flashings", n, acc.Unit, lLen, "m", acc.Note, acc.MadeFrom);
        }

        // The fixing is reported by the tuple's first item, the id it was selected by.
        return new Result(support, ridge, fixing.Item1, faceTakes, stats, items, roof.RafterLength is null);
    }

    /// <summary>
    /// Points closer than 1e-6 count as the same node.
    /// </summary>
    internal static bool SameP(Vec3 a, Vec3 b) => (a - b).Length < 1e-6;

    // How many whole pieces of `size` cover `n`, rounded up.
    internal static int Lceil(double n, double size) => (int)System.Math.Ceiling(n / size);

    /// <summary>The inputs the roof sheet comes from: neither <see cref="RoofFace"/> nor <see cref="RoofEdge"/> carries the snow load, the counter-batten run, or the window count, which are written beside the plan.</summary>
    public sealed record RoofData(double? Snow, double? RafterLength, double RafterSpacing, int Windows);

    /// <summary>The chosen support scheme, ridge and batten fixing by id; an unknown or missing one falls back to the first offered.</summary>
    public sealed record Options(string? Support, string? Ridge, string? Fixing, string? System = null, int? Downpipes = null, double? Rain = null);

    /// <summary>One line of the take-off.</summary>
    public sealed record Item(string Code, string Name, string Group, double Quantity, string Unit,
        /// <summary>The exact amount before rounding up (net of the waste, or the measured run), so the list says what went in and what to buy.</summary>
        double? Need, string? NeedUnit, string Note, string? MadeFrom = null);

    /// <summary>One face's lapped-sheet and grid take-off.</summary>
    public sealed record FaceTake(string Id, double Area, double MembraneLaps, double Battens,
        /// <summary>How many support levels a strip was laid along.</summary>
        int Rows, int ValleyBattens);

    /// <summary>A roof's whole take-off.</summary>
    public sealed record Result(SupportScheme? Support, string Ridge, string? Fixing, List<FaceTake> Faces,
        SortedDictionary<string, double> Stats, List<Item> Items,
        /// <summary>No rafter roof → the counter-batten run is estimated at 600 mm.</summary>
        bool RaftersEstimated);
}
