using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Drawing;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>An elevation view's MARKER: the line across the plan where the elevation looks
/// from, with its head symbol. The marker's slide along the wall and its depth are stored
/// on the view. The view's extent, when both ends are set, limits the wall it shows; it
/// stays ABSENT while the view shows the whole wall.</summary>
public static class ElevationMarkers
{
    /// <summary>The attribute keys: the extent's two ends along the wall, the retired
    /// shift pair (slide along, shift), the marker's depth and its slide along the wall.</summary>
    public const string MinKey = "extentMin", MaxKey = "extentMax";
    /// <summary>
    /// The shift pair is read only as a fallback. Placed(view, depth, along) drops it on every
    /// write, so a re-placed view carries only markerAlong and markerDepth.
    /// </summary>
    public const string ShiftKey = "markerShift", DepthKey = "markerDepth", AlongKey = "markerAlong";

    /// <summary>An elevation's extent: present only when both ends are set and the second
    /// lies beyond the first.</summary>
    public static (double Min, double Max)? Extent(Entity view)
    {
        // Both ends must be set and strictly ordered. Equal ends, a single end or a non-elevation
        // view all mean no extent, so the whole wall is shown.
        if (view.Str("kind") == "elevation"
            && view.NumOrNull(MinKey) is { } lo && view.NumOrNull(MaxKey) is { } hi
            && hi > lo) return (lo, hi);
        return null;
    }

    /// <summary>The marker a view carries: the slide along the wall (from the retired
    /// shift pair when not written), the depth when it has one, and the retired shift.</summary>
    public static (double Along, double? Depth, double Shift) Placed(Entity view)
    {
        // Only the first two items of the retired pair count. A shorter array, or a non-number
        // item, reads as a slide and shift of 0.
        var shift = view.Attrs[ShiftKey] as JsonArray;
        double along = 0, shiftMeters = 0;
        if (shift is not null && shift.Count >= 2)
        {
            along = Json.Number(shift[0]) ?? 0;
            shiftMeters = Json.Number(shift[1]) ?? 0;
        }
        // A written markerAlong wins over the slide in the retired pair, even when both are
        // present.
        return (view.NumOrNull(AlongKey) ?? along, view.NumOrNull(DepthKey), shiftMeters);
    }

    /// <summary>The default depth of a marker: 1.5 symbol sizes and a 25 unit margin on
    /// paper, scaled to the model, in front of the given front.</summary>
    public static double DefaultDepth(double front, double size, double mmPerPaper) =>
        front - (1.5 * size + 25) * mmPerPaper;

    /// <summary>The marker's depth when it lies beyond the given front; otherwise none.</summary>
    public static double? Clip(Entity view, double front) =>
        Placed(view).Depth is { } depth && depth > front + 1e-6 ? depth : null;

    /// <summary>The entity with its marker RE-PLACED: slide and depth written back into
    /// the attributes. Returns a clone — the model is never changed in place.</summary>
    public static Entity Placed(Entity view, double? depth, double? along)
    {
        var attrs = view.CloneAttrs();
        var (oldAlong, _, _) = Placed(view);
        // The retired pair is removed before the write. Its slide survives through oldAlong, so an
        // unspecified along keeps the marker where it was.
        attrs.Remove(ShiftKey);                                    // the retired markerShift
        // The slide is rounded to six places. A result within 1e-9 of zero leaves the key absent,
        // which reads back as 0 anyway.
        double a = Math.Round(along ?? oldAlong, 6);
        if (Math.Abs(a) < 1e-9) attrs.Remove(AlongKey);            // 0 is "no slide", unwritten
        else attrs[AlongKey] = a;

        // A null depth leaves any stored depth untouched; it never clears it.
        if (depth is { } d) attrs[DepthKey] = Math.Round(d, 6);

        return view.With(attrs: attrs);
    }

    /// <summary>A view's marker moved by a displacement on the plan: the part along the
    /// look direction moves the depth, the part across it moves the slide along the wall.</summary>
    public static Entity Moved(IQueryContext q, Entity view, Vec2 by)
    {
        var (look, right) = Axes(view);
        var (along, depthStored, shift) = Placed(view);
        // a marker stored without a depth is dealt a standard breadth in front of the
        // model's front, less the shift
        double depth = depthStored ?? DefaultDepth(Views.ModelFront(q, view) ?? 0,
            SectionMarkers.Sizes(DraftingResources.Book(q.Model), view, Standards.ResolveText(DraftingResources.Book(q.Model),
            new JsonObject())).Item1, (view.NumOrNull("scale") ?? 100) / 1000) - shift;
        // Moving by (0, -2) with look (0, -1) adds 2 to the depth. The right component of the move
        // goes to the slide.
        return Placed(view, depth + Vec2.Dot(by, look), along + Vec2.Dot(by, right));
    }

    /// <summary>The view's look direction (down the plan when it has none) and its right hand.</summary>
    private static (Vec2 Look, Vec2 Right) Axes(Entity view)
    {
        var look = Views.Look(view) ?? new Vec2(0, -1);
        // Right is the look turned a quarter clockwise. For example, look (0, -1) gives right (-1,
        // 0).
        return (look, new Vec2(look.Y, -look.X));
    }

    /// <summary>Whether a view sees a point: an elevation sees nothing behind its front
    /// and, with an extent, nothing outside it. Other views see every point.</summary>
    public static bool Sees(ViewContext c, Vec3 p)
    {
        if (c.Kind != "elevation") return true;
        // A negative frame depth is behind the elevation's front. The 1e-6 tolerance keeps points
        // lying on the front visible.
        if (c.Frame.Depth(p) < -1e-6) return false;
        if (Extent(c.View) is not ({ } lo, { } hi)) return true;
        // The extent is measured along right from the plan origin, while Map gives positions from
        // the frame origin. For example, with origin·right = 2, an extent of 3..7 accepts mapped X
        // from 1 to 5.
        double shift = Vec3.Dot(c.Frame.Origin, c.Frame.Right), t = c.Map(p).X;
        return t >= lo - shift - 1e-6 && t <= hi - shift + 1e-6;
    }

    /// <summary>The marks the PLAN carries for its elevations (details excepted): the
    /// line at the view's depth across the wall's reach, the head symbol, snaps at the
    /// line's ends and the placement data.</summary>
    public static IEnumerable<ViewMark> Marks(ViewContext c, TextStyle text)
    {
        if (c.Kind != "plan") yield break;
        var bounds = c.Drawing.Bounds;

        // Detail views are left out, so only full elevations get a plan marker.
        foreach (var view in c.Model.OfClass("ZensarenView")
            .Where(v => v.Str("kind") == "elevation" && !Callouts.IsDetail(v)))
        {
            var (d, right) = Axes(view);
            var (rail, depthBreadth) = SectionMarkers.Sizes(c.Book, view, text);
            double s = rail * c.Mm;

            // the drawing's four corners, none when it has no bounds
            Vec2[] sheet = !bounds.HasValue ? [] :
            [
                bounds.Value.Item1,
                new Vec2(bounds.Value.Item2.X, bounds.Value.Item1.Y),
                bounds.Value.Item2,
                new Vec2(bounds.Value.Item1.X, bounds.Value.Item2.Y),
            ];
            // a view with neither an extent nor a drawing to span gets no mark; the depth
            // is the stored one, else a standard breadth in front of the drawing's front
            if (Extent(view) is null && sheet.Length == 0) continue;
            var (along, planeDepth, shift) = Placed(view);
            // Without a stored depth, the front is the drawing corner least far along the look.
            // The marker then sits the standard breadth before it.
            double depth = planeDepth ?? DefaultDepth(sheet.Length > 0 ? sheet.Min(p => Vec2.Dot(p, d)) :
                view.Num("planeDepth", 0), rail, c.Mm) - shift;
            (double tMin, double tMax) = Extent(view) ??
                (sheet.Min(p => Vec2.Dot(p, right)) - 0.5 * s,
                 sheet.Max(p => Vec2.Dot(p, right)) + 0.5 * s);
            // the line across the wall's reach at the view's depth
            Vec2 a = right * tMin + d * depth, b = right * tMax + d * depth;

            var mark = new ViewMark(view.Id);
            mark.Line(a, b, "ELEVATION", Zensaren.Drawing.Views.Pens.Default.Item4, "#000000", LineStyles.DashOf("center"));

            double r = s / 2;
            // at the reach's centre plus the slide along, one radius back from the line
            Vec2 mc = right * ((tMin + tMax) / 2 + along) + d * depth
                      - d * r;
            // the symbol this view carries decides the head, falling back to the
            // built-in circle-cum-arrow
            string? symbol = SymbolSlots.SymbolFor(c.Model, "elevationHead", view);
            if (symbol is not null)
                SymbolSlots.Draw(c, mark, symbol, mc, d, false, rail / 10, "ELEVATION",
                    "#000000", SymbolSlots.MarkTokens(c.Model, view));
            else
            {
                mark.Polyline(ViewMark.Circle(mc, r), true, "ELEVATION", Zensaren.Drawing.Views.Pens.Default.Item2, "#000000");
                // The arrow's tip lies 1.6 radii ahead along the look, and its base is 1.6 radii
                // wide.
                var head = new[] { mc + d * (1.6 * r), mc + right * (0.8 * r), mc - right * (0.8 * r) };
                mark.Fills.Add(([head], "#000000"));
                mark.Polyline(head, true, "ELEVATION", Zensaren.Drawing.Views.Pens.Default.Item2, "#000000");
                Vec2 inward = d * -1;
                // The label sits 1.3 radii behind the centre. When it lies above or below the
                // head, it moves a further 0.6 text heights so the text clears the circle.
                double tb = r + 0.3 * r + (Math.Abs(inward.Y) > 0.5 ? 0.6 * depthBreadth * c.Mm : 0);
                // The anchor is chosen so the text grows away from the head when the label sits to
                // its left or right.
                string anchor = inward.X > 0.5 ? "start" : inward.X < -0.5 ? "end" : "middle";
                mark.Text(new Zensaren.Drawing.Views.PenText(mc + inward * tb,
                    SymbolSlots.MarkerText(view), depthBreadth, 0, anchor, "middle", false, text.Font),
                    "#000000");
            }
            // Only the line's two ends snap; the head gives no snap point.
            mark.Snaps.Add(a);
            mark.Snaps.Add(b);
            mark.Data = new JsonObject
            {
                ["ends"] = new JsonArray(
                    new JsonArray(Math.Round(a.X, 6), Math.Round(a.Y, 6)),
                    new JsonArray(Math.Round(b.X, 6), Math.Round(b.Y, 6))),
                ["right"] = new JsonArray(Math.Round(right.X, 9), Math.Round(right.Y, 9)),
                ["min"] = Math.Round(tMin, 6),
                ["max"] = Math.Round(tMax, 6),
                ["own"] = Extent(view) is not null,
                ["symbol"] = new JsonArray(Math.Round(mc.X, 6), Math.Round(mc.Y, 6)),
                ["depth"] = Math.Round(depth, 6),
                ["along"] = Math.Round(along, 6),
            };
            // a view with a depth also records where it sees from and how far it reaches
            if (view.NumOrNull("depth") is { } vdepth && vdepth > 0)
                if (c.Query is { } q && Views.ModelFront(q, view) is { } front)
                {
                    // A stored marker depth beyond the model's front becomes the seeing plane.
                    // Otherwise the front itself is used, and "far" lies the view's depth beyond
                    // it.
                    double seeFrom = Clip(view, front) ?? front;
                    mark.Data["seeFrom"] = Math.Round(seeFrom, 6);
                    mark.Data["far"] = Math.Round(seeFrom + vdepth, 6);
                }
            yield return mark;
        }
    }

    /// <summary>The commands that move an elevation's marker and set its extent.</summary>
    public static void Register(IModuleRegistry r)
    {
        r.Command("view.moveMarker", "Move elevation marker", (ctx, a) =>
        {
            // A missing id looks up the empty id. Any result that is not an elevation view is
            // refused.
            var view = ctx.Model.Get((string?)a["id"] ?? "");
            if (view?.Class != "ZensarenView" || view.Str("kind") != "elevation")
                throw new CommandException("Only an elevation's marker is moved this way.");
            Pins.Refuse([view]);
            // An absent key gives null and leaves that part as stored. A present key must be a
            // finite number or the command fails.
            double? Place(string key) =>
                a[key] is not null
                    ? Json.Number(a[key]) is { } m && double.IsFinite(m) ? (double?)m
                        : throw new CommandException("A marker's place is in metres.")
                    : null;
            ctx.Replace(Placed(view, depth: Place("depth"), along: Place("along")));
            return null;
        });

        // An elevation's LINE, stretched or shortened along its wall, where
        // view.moveMarker slides the whole marker. A given end is set, a null end is
        // cleared; without both ends the view shows the wall's whole reach.
        r.Command("view.setExtent", "Elevation extent", (ctx, a) =>
        {
            var view = ctx.Model.Get((string?)a["id"] ?? "");
            if (view?.Class != "ZensarenView" || view.Str("kind") != "elevation")
                throw new CommandException("Only an elevation's line is stretched or shortened.");
            // one end is no reach, and a reach must not fold back on itself
            var attrs = view.CloneAttrs();
            foreach (var (key, name) in new[] { ("min", MinKey), ("max", MaxKey) })
                if (a.ContainsKey(key))
                {
                    // A null end clears that end, and an absent key leaves it as it is. Clearing
                    // only one end is refused below.
                    if (a[key] is null) attrs.Remove(name);
                    else attrs[name] = Math.Round(
                        Json.Number(a[key]) is { } m && double.IsFinite(m) ? m
                            : throw new CommandException("An elevation's end is a length."), 6);
                }
            var (lo, hi) = (Json.Number(attrs[MinKey]), Json.Number(attrs[MaxKey]));
            if ((lo is null) != (hi is null))
                throw new CommandException("An elevation reaches between two ends: give both.");
            // The ends must lie at least 0.01 apart in order. This also refuses reversed ends,
            // which Extent would otherwise silently ignore.
            if (lo is { } l0 && hi is { } h0 && h0 - l0 < 0.01)
                throw new CommandException("An elevation's ends must lie apart, the first before the second.");
            ctx.Replace(view.With(attrs: attrs));
            return null;
        });
    }
}
