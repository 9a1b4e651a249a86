using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting;

/// <summary>part dimensions of a placed element in its part view. The over-all width and height in
/// this view as chains; per *notch* its length and its depth; per *hole group* one chain of the holes' bounds along the
/// part, an **ordinate chain** of every hole from the outline's corner, the holes' rows across and a Ø tag; per *cut end*
/// the blade angle as a tag. Each dimension sits at its offset from the outline, shifted by the drawer's move stored per
/// key on the view. A part view only: no `dims`, `none` or an *isometric* view → no dimensions
/// </summary>
public static class PartDimensions
{
    public const double FirstOffset = 7; // staggered band rows above the max-Y edge
    public const double NextOffset = 7;

    /// <summary>per-owner drawer moves on the detail view (they persist with the markup)</summary>
    public const string MovesKey = "partDimMoves";

    public static string Owner(Entity view, string key) => $"{view.Id}:partdim:{key}";

    /// <summary>A part view's element placed in the view — its frame, its extent in the view, the view's `dims`
    /// setting and its body; none for an *isometric* view, no `dims` or `none`, a missing element or geometry, or no frame</summary>
    private sealed record Part(Entity Element, ElementFrame Frame, Vec2 Min, Vec2 Max, string Dims, IReadOnlyList<Solid> Body);

    private static Part Of(ViewContext c)
    {
        if (!ElementViews.Is(c.View) || ElementViews.RoleOf(c.View) == "iso") return null; // no isometric part dimensions
        var dims = (string)c.View.Attrs["of"]?["dims"];
        if (dims is null or "none") return null;
        // The element or its geometry may be missing: with no element id the lookup is on the
        // empty string, and a view with no geometry source gives nothing.
        if (c.Model.Get(ElementViews.ElementOf(c.View) ?? "") is not { } v || c.Geometry?.Invoke(v.Id) is not { } geo) return null;
        var body = geo.Parts.Select(p => p.Solid).ToList();
        if (ElementViews.FrameOf(c.Model, c.Services, c.View, v, body.SelectMany(s => s.Vertices).ToList()) is not { } f) return null;
        // local extent → the view frame
        var pts = new[] { f.Min.X, f.Max.X }.SelectMany(x => new[] { f.Min.Y, f.Max.Y }
            .SelectMany(y => new[] { f.Min.Z, f.Max.Z }.Select(z => c.Frame.Map(f.World(new Vec3(x, y, z)))))).ToList();
        // The eight corners of the local box are mapped into the view and their 2D bounds are
        // taken, so the extent holds for any rotation of the element.
        return new Part(v, f, new Vec2(pts.Min(p => p.X), pts.Min(p => p.Y)), new Vec2(pts.Max(p => p.X), pts.Max(p => p.Y)), dims, body);
    }

    private static Vec2 MoveOf(Entity view, string key) =>
        (view.Attrs[MovesKey]?[key] as JsonArray) is { Count: >= 2 } a && a[0].Number() is { } x && a[1].Number() is { } y
            ? new Vec2(x, y) : default;

    /// <summary>one part dimension as a rectilinear dimension band through the line-producer, its row through `at`,
    /// tagged with its key as `partDim`</summary>
    public static ViewMark String(ViewContext c, string owner, IReadOnlyList<Vec2> pts, Vec2 u, Vec2 at, IReadOnlyList<string> texts = null)
    {
        // A band needs two feet; with fewer no mark is made and callers skip the null.
        if (pts.Count < 2) return null;
        var n = u.Perp;
        // Each point's signed distance from the row through `at`, measured across the band; adding
        // it back moves every point onto that one row.
        var off = pts.Select(p => Vec2.Dot(at - p, n)).ToList();
        var layout = new Dimensions.Layout(u, n, pts.Select((p, i) => p + n * off[i]).ToList(), off);
        var openings = new List<WallOpening>();
        var mark = Dimensions.Draw(c, owner, pts, layout, new JsonObject(), texts, null, false, ref openings, null);
        // The key is the text after the last ":partdim:" (9 characters), so an owner from Owner
        // gives back exactly the key its moves are stored under.
        mark?.Data = (mark.Data ?? new JsonObject()).With("partDim", owner[(owner.LastIndexOf(":partdim:", StringComparison.Ordinal) + 9)..]);
        return mark;
    }

    private static string Mm(double m) => Numbers.Mm(m);

    /// <summary>An **ordinate chain** — absolute dimensions from a shared zero, on one line at `y`:
    /// one element's numbers increase without accumulating error.</summary>
    private static ViewMark Ordinate(ViewContext c, string owner, Vec2 zero, IReadOnlyList<Vec2> pts, double y)
    {
        var s = Standards.ResolveDim(c.Book, new JsonObject());
        var t = Standards.ResolveText(c.Book, new JsonObject());
        var mm = c.Mm;
        var color = s.Color ?? "#000000";
        var mark = new ViewMark(owner);
        // The zero is always included, so the dimension line runs from the lowest to the highest
        // of the zero and the feet.
        var xs = pts.Select(p => p.X).Prepend(zero.X).Distinct().OrderBy(x => x).ToList();
        // **measure** — the dimension line, the extension lines at the zero and each foot, and the numbers
        var dimColor = s.DimLineColor ?? color;
        mark.Line(new Vec2(xs[0], y), new Vec2(xs[^1], y), "DIMENSION",
            s.DimLineWeightOr(Pens.Default.Item4), dimColor, Standards.DashOf(c.Book, s.DimLineType));
        var tick = s.ArrowSize * mm;
        var ext = Standards.DashOf(c.Book, s.ExtLineType);
        // one extension line, tick and number per distinct foot
        foreach (var p in pts.Prepend(zero).GroupBy(p => Math.Round(p.X, 6)).Select(g => g.First()))
        {
            // The extension line runs from the foot toward the row, and the number is placed on
            // the same side.
            var o = y >= p.Y ? 1 : -1; // the side of the foot the line is on
            if (s.Extension(p, new Vec2(p.X, y), new Vec2(0, o), Math.Abs(y - p.Y), mm) is (var e0, var e1))
                mark.Line(e0, e1, "DIMENSION", s.ExtWeightOr(Pens.Default.Item4), s.ExtColor ?? color, ext);
            // Each tick is a short 45° stroke of the arrow size, centred where the extension line
            // meets the dimension line.
            var d = new Vec2(1, 1).Normalized() * (tick / 2);
            mark.Line(new Vec2(p.X, y) - d, new Vec2(p.X, y) + d, "DIMENSION",
                Pens.Default.Item2, dimColor, null);
            mark.Text(new PenText(new Vec2(p.X - s.TextGap * mm, y + o * (s.ExtOver + 1) * mm),
                Mm(p.X - zero.X), t.Height, 90, o > 0 ? "start" : "end", "bottom", t.Bold, t.Font, t.Italic),
                    Standards.DimTextColor(new JsonObject(), s, t) ?? color);
        }
        mark.Snaps.AddRange(xs.Select(x => new Vec2(x, y)));
        mark.Data = new JsonObject { ["partDim"] = owner[(owner.LastIndexOf(":partdim:", StringComparison.Ordinal) + 9)..] };
        return mark;
    }

    /// <summary>the part's dimensions in the detail view, each at its offset from its edge — the over-all, the notches,
    /// the holes, the cuts</summary>
    public static IEnumerable<ViewMark> Marks(ViewContext c)
    {
        if (Of(c) is not { } part) yield break;
        var min = part.Min;
        var max = part.Max;
        var v = c.View;
        var mm = c.Mm;

        // over-all — the extent in this view: the width below the outline, the height right of it
        if (max.X - min.X > 1e-6)
        {
            // The width band sits one offset below the min-Y edge; a stored drag is added to that
            // position.
            var m = String(c, Owner(v, "overall:x"), new[] { min, new Vec2(max.X, min.Y) }, new Vec2(1, 0), MoveOf(v, "overall:x") + new Vec2(0, min.Y - FirstOffset * mm));
            if (m is not null) yield return m;
        }
        if (max.Y - min.Y > 1e-6)
        {
            var m = String(c, Owner(v, "overall:y"), new[] { new Vec2(max.X, min.Y), max }, new Vec2(0, 1), MoveOf(v, "overall:y") + new Vec2(max.X + FirstOffset * mm, 0));
            if (m is not null) yield return m;
        }

        // the features' dimensions — the notches, the hole groups and the cut ends — only when this view asks for them ("features")
        if (part.Dims != "features") yield break;
        if (ElementFeatures.Of(c.Model, c.Services, part.Element, part.Frame, part.Body) is not { Count: > 0 } features) yield break;

        Vec3 Local(Vec3 world) => new(Vec3.Dot(world, part.Frame.X), Vec3.Dot(world, part.Frame.Y), Vec3.Dot(world, part.Frame.Z));
        Vec2 ToView(Vec3 local) => c.Frame.Map(part.Frame.World(local));

        // the view's axes in the element's frame: `Right` across, `Up` the height, `Dir` the line of sight
        var wx = Local(c.Frame.Right);
        var wy = Local(c.Frame.Up);
        var wz = Local(c.Frame.Dir);
        var text = Standards.ResolveText(c.Book, new JsonObject());
        var color = Standards.DimTextColor(new JsonObject(), Standards.ResolveDim(c.Book, new JsonObject()), text) ?? "#000000";
        // the rows above the part's max-Y edge stack one offset apart
        var above = max.Y + FirstOffset * mm;
        var below = min.X - FirstOffset * mm; // the across's row, left of the outline's edge

        // per *notch* the length (chain) and the depth (at the outline's edge)
        foreach (var nc in features.Where(x => x.Kind == "notch"))
        {
            var a = ToView(nc.At);
            var b = ToView(nc.At + nc.Size);
            // Both tests must hold: the element's local X has to lie along the view's right and
            // the local Z along its up, within about 8°, or the notch's length and depth would be
            // foreshortened.
            if (Math.Abs(Vec3.Dot(new Vec3(1, 0, 0), wx)) < 0.99 || Math.Abs(Vec3.Dot(Vec3.UnitZ, wy)) < 0.99) continue; // the view does not show the notch's length and depth in its plane
            // The `is var` patterns always match, so the pairs are just the notch's sorted view
            // extent across and up.
            var (el0, el1) = (Math.Min(a.X, b.X), Math.Max(a.X, b.X) is var lr ? lr : 0);
            var (ed0, ed1) = (Math.Min(a.Y, b.Y), Math.Max(a.Y, b.Y) is var hr ? hr : 0);
            // a notch that reaches the max-Y edge gets its length chain in the first row above the outline, any other
            // two rows below it
            var over = ed1 >= max.Y - 1e-6;
            var ln = String(c, Owner(v, "notch:" + nc.Key + ":length"), new[] { new Vec2(el0, over ? ed1 : ed0), new Vec2(el1, over ? ed1 : ed0) }, new Vec2(1, 0),
                MoveOf(v, "notch:" + nc.Key + ":length") + new Vec2(0, over ? above : min.Y - 2 * FirstOffset * mm));
            if (ln is not null) yield return ln;
            // A notch touching the left edge is dimensioned at its left side, two offsets out to
            // the left; otherwise at its right side, two offsets out to the right.
            var dn = el0 <= min.X + 1e-6;
            var dp = String(c, Owner(v, "notch:" + nc.Key + ":depth"), new[] { new Vec2(dn ? el0 : el1, ed0), new Vec2(dn ? el0 : el1, ed1) }, new Vec2(0, 1),
                MoveOf(v, "notch:" + nc.Key + ":depth") + new Vec2(dn ? min.X - 2 * FirstOffset * mm : max.X + 2 * FirstOffset * mm, 0));
            if (dp is not null) yield return dp;
        }
        // a notch chain in the first row above moves the next rows up one
        if (features.Any(x => x.Kind == "notch" && ToView(x.At + x.Size).Y >= max.Y - 1e-6)) above += FirstOffset * mm;

        // per *hole group* (`ElementFeatures.Groups`) a chain along the part, an ordinate chain, the rows across and a Ø tag
        if (ElementFeatures.Groups(features, wz, wx) is { Count: > 0 } groups)
        {
            // every hole's position in the view, one per x
            var xs = new SortedDictionary<double, Vec2>();
            foreach (var g in groups)
            {
                // Rounding to 6 places merges holes that share a position along the part, such as
                // the rows of one group, so the ordinate chain gets one foot per x; TryAdd keeps
                // the first one seen.
                foreach (var h in g.Holes) xs.TryAdd(Math.Round(ToView(h.At).X, 6), ToView(h.At));
            }
            // the chain's bounds — each group's first and last hole and the outline's edges; a gap spanned by a group of
            // two or more spaces carries its pitches ("3×25 = 75")
            var between = new SortedDictionary<double, string>();
            // Only groups with at least two spaces get a pitch text, e.g. 3 spaces at 25 give
            // "3×25 = 75".
            var spaced = groups.Where(g => g.Spaces >= 2).Select(g => (lo: Math.Round(ToView(g.First.At).X, 6), hi: Math.Round(ToView(g.Last.At).X, 6), g)).ToList();
            foreach (var g in groups) { between[Math.Round(ToView(g.First.At).X, 6)] = null; between[Math.Round(ToView(g.Last.At).X, 6)] = null; }
            // The outline's edges close the chain at both ends; a hole on an edge shares its key,
            // since the keys are rounded the same way.
            between[Math.Round(min.X, 6)] = null; between[Math.Round(max.X, 6)] = null;
            var zs = between.Keys.ToList();
            // Each gap between neighbouring keys takes the pitch text of a spaced group whose
            // first and last holes bound exactly that gap, in either order; any other gap keeps
            // null and is drawn as a plain length.
            for (var i = 0; i + 1 < zs.Count; i++) between[zs[i]] = spaced.FirstOrDefault(x => Math.Abs(Math.Min(x.lo, x.hi) - zs[i]) < 1e-6 && Math.Abs(Math.Max(x.lo, x.hi) - zs[i + 1]) < 1e-6).g is { } g ? $"{g.Spaces}×{Mm(g.Pitch)} = {Mm(g.Pitch * g.Spaces)}" : null;
            // one row of chains along the max-Y edge
            var chain = String(c, Owner(v, "holes:chain"), [.. between.Keys.Select(x => new Vec2(x, max.Y))], new Vec2(1, 0), MoveOf(v, "holes:chain") + new Vec2(0, above), [.. between.Keys.Zip(between.Keys.Skip(1)).Select(k => between[k.First])]);
            if (chain is not null) yield return chain;
            // the ordinate chain — its own row, its zero the outline's top-left corner
            above += NextOffset * mm;
            var move = MoveOf(v, "holes:ordinate");
            // The drag moves the zero with the chain: the feet take only its X and the row its Y,
            // so the feet stay at their hole heights and the numbers, measured from the moved
            // zero, do not change.
            var zero = new Vec2(min.X, max.Y) + move;
            yield return Ordinate(c, Owner(v, "holes:ordinate"), zero, [.. xs.Values.Select(p => p + new Vec2(move.X, 0))], above + move.Y);
            // the groups' rows across, left of the outline — one row further out when the element has a notch at its start
            var rows = groups.Select(g => Math.Round(ToView(g.First.At).Y, 6)).Distinct().OrderBy(y => y).ToList();
            var acrossPts = new List<Vec2> { new Vec2(min.X, min.Y) };
            acrossPts.AddRange(rows.Select(y => new Vec2(min.X, y)));
            acrossPts.Add(new Vec2(min.X, max.Y));
            var across = String(c, Owner(v, "holes:across"), acrossPts, new Vec2(0, 1),
                MoveOf(v, "holes:across") + new Vec2(below - (features.Any(x => x.Kind == "notch" && x.End == "start") ? 2 * FirstOffset * mm : 0), 0));
            if (across is not null) yield return across;
            // each group's Ø, a tag per group ("6× Ø3.5") beside its first hole
            var tags = new ViewMark(Owner(v, "holes:tags"));
            foreach (var g in groups)
            {
                var o = ToView(g.First.At);
                var some = (g.Holes.Count > 1 ? $"{g.Holes.Count}× " : "") + "Ø" + Mm(g.First.Diameter);
                // The tag sits just up and right of the first hole, clear of its circle by half
                // the diameter plus a small gap.
                tags.Text(new PenText(o + new Vec2(g.First.Diameter / 2 + 1.5 * mm, g.First.Diameter / 2 + 1 * mm), some, text.Height * 0.85, 0, "start", "bottom", false, text.Font, false), color);
            }
            if (tags.Texts.Count > 0) yield return tags;
        }

        // per *cut end* the blade angle as a tag beside that end, below the outline
        foreach (var cut in features.Where(x => x.Kind == "cut"))
        {
            // the side elevation shows the elevation angle, the plan the plan angle; other views none
            var angle = Math.Abs(Vec3.Dot(wz, new Vec3(0, 1, 0))) > 0.99 ? cut.ElevAngle : Math.Abs(Vec3.Dot(wz, Vec3.UnitZ)) > 0.99 ? cut.PlanAngle : 0;
            if (Math.Abs(angle) < 1e-9) continue;
            var start = cut.End == "start";
            var tag = new ViewMark(Owner(v, "cut:" + cut.End));
            tag.Text(new PenText(new Vec2(start ? min.X - 2 * mm : max.X + 2 * mm, min.Y - 2 * mm) + MoveOf(v, "cut:" + cut.End), $"{Math.Abs(angle).ToString("0.#", CultureInfo.InvariantCulture)}°", text.Height, 0, start ? "end" : "start", "top", false, text.Font, false), color);
            yield return tag;
        }
    }

}
