namespace Zensaren.RoofPanels;

using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Model;

/// <summary>Lays the flat blanks of one panel section out on a sheet: takes
/// their sizes off the panel's rainwater system at each ridge width, and
/// nests them.</summary>
public static class FlatStock
{
    /// <summary>One side of a blank as a formula: a base plus multiples of
    /// the ridge width and of the gutter.</summary>
    public sealed record Size(int Base, int Ridge, int Gutter)
    {
        public int Of(int ridge, int gutter) => Base + (Ridge * ridge) + (Gutter * gutter);

        /// <summary>Tolerates a plain number (<c>"width": 760</c>) as the base
        /// alone.</summary>
        public static Size Read(JsonNode? n)
        {
            var o = n as JsonObject;
            return o is null
                ? new Size((int)(Json.Number(n) ?? 0), 0, 0)
                : new Size(
                    (int)(Json.Number(o["base"]) ?? 0),
                    (int)(Json.Number(o["ridge"]) ?? 0),
                    (int)(Json.Number(o["gutter"]) ?? 0));
        }
    }

    /// <summary>One kind of blank, as configured: its id, its name, its size as a
    /// formula of ridge and gutter, and how many pieces it becomes.</summary>
    public sealed record BlankDef(
        string Id, string Prefix, string Name, string Of, Size Width, Size Height, int Per, int Each);

    /// <summary>Everything the flat lab needs to cut: the sheet size, its
    /// margin and gap, and the blanks to take off it.</summary>
    public sealed record Data(
        int Width, int Height, int Margin, int Gap,
        IReadOnlyList<BlankDef> Blanks, string Note)
    {
        public static Data Read(JsonObject o)
        {
            return new Data(
                (int)(Json.Number(o["width"]) ?? 2000),
                (int)(Json.Number(o["height"]) ?? 1250),
                (int)(Json.Number(o["margin"]) ?? 10),
                (int)(Json.Number(o["gap"]) ?? 5),
                [.. (o["blanks"] as JsonArray ?? []).OfType<JsonObject>().Select(b => new BlankDef(
                    (string?)b["id"] ?? "", (string?)b["prefix"] ?? "",
                    (string?)b["name"] ?? "", (string?)b["of"] ?? "",
                    Size.Read(b["width"]), Size.Read(b["height"]),
                    (int)(Json.Number(b["per"]) ?? 0), (int)(Json.Number(b["each"]) ?? 0)))],
                (string?)o["note"] ?? "");
        }
    }

    /// <summary>One blank to be cut, sized.</summary>
    public sealed record Blank(string Id, string Label, int W, int H);

    /// <summary>One blank put on a sheet.</summary>
    public sealed record Placed(
        string Id, string Label, int Sheet, int X, int Y, int W, int H, int BlankW, int BlankH);

    /// <summary>The result of nesting one set of blanks.</summary>
    public sealed record Nesting(int Sheets, List<Placed> Pieces, List<Blank> TooBig);

    /// <summary>One ridge width and rainwater system, and how its blanks
    /// nest.</summary>
    public sealed record Combination(string Ridge, string System, Nesting Nesting);

    public sealed record Result(
        FlatSheet Sheet, Data Data, List<Combination> Combinations, Combination Current);

    /// <summary>The blanks one flat sheet calls for, each sized at the given
    /// ridge width and gutter.</summary>
    public static List<Blank> Blanks(
        FlatSheet sheet, Data d, int ridgeWidth, int gutter,
        IReadOnlyDictionary<string, double> stats, IReadOnlyList<double> angles)
    {
        var pieces = new List<Blank>();
        foreach (var id in sheet.Blanks)
        {
            // An id the sheet lists but the data does not define is skipped without error.
            var def = d.Blanks.FirstOrDefault(b => b.Id == id);
            if (def is null) continue;

            // Sizes are taken once per blank kind; a "per" blank below replaces this width with
            // its own count times Each.
            var w = def.Width.Of(ridgeWidth, gutter);
            var h = def.Height.Of(ridgeWidth, gutter);
            string Val(double? angle = null) =>
                def.Name.Replace("{g}", gutter.ToString(CultureInfo.InvariantCulture))
                    .Replace("{angle}", angle?.ToString("0.#", CultureInfo.InvariantCulture) ?? "");

            if (def.Of == "angles")
            {
                // One blank per angle, numbered from 01 in the order the angles are given; the
                // stats are not consulted.
                for (var i = 0; i < angles.Count; i++)
                {
                    pieces.Add(new Blank(
                        $"{def.Prefix}-{i + 1:00}",
                        Val(angles[i]),
                        w, h));
                }

                continue;
            }

            // The stat is rounded to a whole piece count; a stat missing from the dictionary gives
            // zero pieces, so the blank kind adds nothing.
            var n = (int)Math.Round(stats.GetValueOrDefault(def.Of));
            if (def.Per > 0)
            {
                // Several pieces share one blank, the last one left short.
                for (var j = 0; j * def.Per < n; j++)
                {
                    pieces.Add(new Blank(
                        $"{def.Prefix}-{j + 1:00}",
                        Val(),
                        Math.Min(def.Per, n - (j * def.Per)) * def.Each, h));
                }
            }
            else
            {
                for (var k = 0; k < n; k++)
                {
                    pieces.Add(new Blank($"{def.Prefix}-{k + 1:00}", Val(), w, h));
                }
            }
        }

        return pieces;
    }

    /// <summary>Lays <paramref name="blanks"/> out on <paramref name="d"/>'s
    /// sheet. The blanks are tried largest first by area, by longer side and
    /// by shorter side, and the order needing the fewest sheets is
    /// kept.</summary>
    public static Nesting Nest(IReadOnlyList<Blank> blanks, Data d)
    {
        var gap = d.Gap;
        var edge = d.Margin;
        Nesting? best = null;
        Func<Blank, long>[] orders =
        [
            b => (long)b.W * b.H,
            b => Math.Max(b.W, b.H),
            b => Math.Min(b.W, b.H),
        ];
        foreach (var order in orders)
        {
            var nesting = Place(blanks.OrderByDescending(order));
            // Strict comparison keeps the earliest order on a tie, so area-first wins unless
            // another order saves a whole sheet.
            if (best is null || nesting.Sheets < best.Sheets) best = nesting;
        }

        return best ?? new Nesting(0, [], []);

        Nesting Place(IEnumerable<Blank> ordered)
        {
            var used = new List<List<(int x, int y, int w, int h)>>();
            var pieces = new List<Placed>();
            var tooBig = new List<Blank>();

            foreach (var b in ordered)
            {
                (int Fit, long Waste, int Sheet, int Y, int X, int W, int H)? best = null;
                void Offer((int Fit, long Waste, int Sheet, int Y, int X, int W, int H) cand)
                {
                    // Tuples compare field by field: the smallest leftover short side wins first,
                    // then the least wasted area, then the lowest sheet, y and x, which makes the
                    // layout deterministic.
                    if (best is null || cand.CompareTo(best.Value) < 0) best = cand;
                }

                // Turned or not, wherever a free rectangle leaves room for it.
                var turns = b.W == b.H
                    ? new[] { (b.W, b.H) }
                    : [(b.W, b.H), (b.H, b.W)];
                for (var s = 0; s < used.Count; s++)
                {
                    foreach (var (x, y, w, h) in used[s])
                    {
                        foreach (var (tw, th) in turns)
                        {
                            // Every piece reserves its gap to the right and below, so a free
                            // rectangle must hold the piece plus one gap.
                            if (tw + gap <= w && th + gap <= h)
                                Offer((Math.Min(w - tw, h - th), ((long)w * h) - ((long)tw * th), s, y, x, tw, th));
                        }
                    }
                }

                // A new sheet is opened only when no free rectangle on any existing sheet can take
                // the blank.
                if (best is null)
                {
                    // And a new sheet, its margin off both sides.
                    var (usableW, usableH) = (d.Width - (2 * edge) + gap, d.Height - (2 * edge) + gap);
                    foreach (var (tw, th) in turns)
                    {
                        if (tw + gap <= usableW && th + gap <= usableH)
                            Offer((Math.Min(usableW - tw, usableH - th), ((long)usableW * usableH) - ((long)tw * th), used.Count, edge, edge, tw, th));
                    }

                    // A blank too large for an empty sheet is reported and no sheet is added for
                    // it, so Sheets counts only sheets that hold pieces.
                    if (best is null) { tooBig.Add(b); continue; }
                    // The new sheet starts as one free rectangle inside the margins; it is cut
                    // below like any other.
                    used.Add([(edge, edge, usableW, usableH)]);
                }

                var (_, _, sheet, py, px, pw, ph) = best.Value;
                // Right and bottom include the gap, so the strips kept around the piece already
                // leave the spacing for the next one.
                var right = px + pw + gap;
                var bottom = py + ph + gap;

                // Cut the piece and its gap out of each free rectangle it
                // overlaps, keep the strips around it, and drop any rectangle
                // that lies inside another.
                var free = new HashSet<(int x, int y, int w, int h)>();
                foreach (var (x, y, sw, sh) in used[sheet])
                {
                    var (ex, ey) = (x + sw, y + sh);
                    // Rectangles the piece and its gap do not touch are kept whole.
                    if (px >= ex || py >= ey || right <= x || bottom <= y)
                    {
                        free.Add((x, y, sw, sh));
                        continue;
                    }

                    (int x, int y, int w, int h)[] cut =
                    [
                        (x, y, px - x, sh),
                        (right, y, ex - right, sh),
                        (x, y, sw, py - y),
                        (x, bottom, sw, ey - bottom),
                    ];
                    // A strip with no width or height is dropped, which also covers a piece flush
                    // with the rectangle's edge.
                    foreach (var c in cut) if (Math.Min(c.w, c.h) > 0) free.Add(c);
                }

                // Removing rectangles contained in another keeps the list from growing with
                // redundant strips; identical ones were already merged by the set. Sorting makes
                // the later scan order, and so tie-breaks, repeatable.
                used[sheet] = free.Where(l => !free.Any(o =>
                        o != l && l.x >= o.x && l.y >= o.y
                        && l.x + l.w <= o.x + o.w
                        && l.y + l.h <= o.y + o.h))
                    .Order()
                    .ToList();

                // Sheet numbers in the result are 1-based, while the free lists are indexed from
                // 0.
                pieces.Add(new Placed(b.Id, b.Label, sheet + 1, px, py, pw, ph, b.W, b.H));
            }

            // With no blanks, or all of them too big, this is zero sheets.
            return new Nesting(used.Count, pieces, tooBig);
        }
    }

    /// <summary>Lays one panel section's flat out: nests its blanks for every
    /// ridge width and rainwater system, and picks the one asked for.</summary>
    public static Result? Of(
        PanelProfile p, Data d, Rainwater.Data rain, string? ridge, string system,
        IReadOnlyDictionary<string, double> stats, IReadOnlyList<double> angles)
    {
        // Profiles without a flat sheet have nothing to lay out.
        if (p.FlatSheet is not { } sheet) return null;

        // A profile without ridges is nested once, under a null ridge.
        var ridges = p.Ridges.Count > 0 ? p.Ridges.Select(r => r).ToList() : [(string?)null];
        var combinations = new List<Combination>();
        foreach (var ri in ridges)
        {
            foreach (var s in rain.Systems)
            {
                combinations.Add(new Combination(
                    ri, s.Id,
                    Nest(Blanks(sheet, d, sheet.RidgeWidthOf(ri), s.Gutter, stats, angles), d)));
            }
        }

        // The requested ridge defaults to the profile's first; an unmatched ridge or system falls
        // back to the first combination.
        var current = combinations.FirstOrDefault(c =>
                          c.Ridge == (p.Ridges.Count > 0 ? ridge ?? p.Ridges[0] : null)
                          && c.System == system)
                      ?? combinations[0];

        return new Result(sheet, d, combinations, current);
    }

    /// <summary>The JSON the page draws the things from.</summary>
    public static JsonObject ToJson(Result r) => new()
    {
        ["code"] = r.Sheet.Code,
        ["name"] = r.Sheet.Name,
        ["width"] = r.Data.Width,
        ["height"] = r.Data.Height,
        ["margin"] = r.Data.Margin,
        ["gap"] = r.Data.Gap,
        ["ridge"] = r.Current.Ridge,
        ["system"] = r.Current.System,
        ["sheets"] = r.Current.Nesting.Sheets,
        ["pieces"] = new JsonArray(r.Current.Nesting.Pieces.OrderBy(x => x.Sheet)
            .ThenBy(x => x.Id, StringComparer.Ordinal)
            .Select(x => (JsonNode)new JsonObject
            {
                ["id"] = x.Id, ["name"] = x.Label, ["sheet"] = x.Sheet,
                ["x"] = x.X, ["y"] = x.Y, ["width"] = x.W, ["height"] = x.H,
                ["blankWidth"] = x.BlankW, ["blankHeight"] = x.BlankH,
            }).ToArray()),
        ["tooBig"] = new JsonArray(r.Current.Nesting.TooBig.Select(b => (JsonNode)new JsonObject
        {
            ["id"] = b.Id, ["name"] = b.Label, ["width"] = b.W, ["height"] = b.H,
        }).ToArray()),
        ["combinations"] = new JsonArray(r.Combinations.Select(c => (JsonNode)new JsonObject
        {
            ["ridge"] = c.Ridge, ["system"] = c.System,
            ["sheets"] = c.Nesting.Sheets, ["pieces"] = c.Nesting.Pieces.Count,
        }).ToArray()),
    };
}
