/*
 * Lazily yields the annotation marks for one drawing view, so nothing is computed until the result
 * is enumerated. Plan views get a marker for each shown section, then the elevation markers, and
 * stop there. Other views need drawing bounds and a view kind other than "plane". They get a
 * derived section mark for section views, the section traces, and a level line with a head for
 * each storey when the frame's up axis is vertical. Each mark gathers its lines, fills, text and
 * snap points under the id of the entity it annotates.
 */
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Shared rules for standard drawing pages and their markers.</summary>
public static partial class Views
{
    /// <summary>Returns the section, elevation and level marks of a view.</summary>
    public static IEnumerable<ViewMark> Marks(ViewContext c)
    {
        StyleBook book = c.Book;
        TextStyle text = Standards.ResolveText(book, new JsonObject());
        // Offsets of level lines scale with the view scale: at a scale of 50 the factor is 0.5, so
        // lines reach 0.5 past the left edge and 0.75 past the right.
        double annotationScale = c.Scale / 100;

        if (c.Kind == "plan")
            // Every section whose marker the plan shows: details and sections hidden on it, by id or
            // by marker layer, are left out.
            foreach (var section in c.Model.OfClass(Class).Where(s => s.Str("kind") == "section" && SectionMarkers.Shows(c.View, s)))
            {
                // A section whose path cannot be resolved gets no mark rather than an empty one.
                List<Vec2>? path = SectionPaths.Resolve(c.Model, c.Services, section).Pts;
                if (path is null)
                    continue;
                List<SectionPaths.Piece> pieces = SectionPaths.Pieces(path);
                if (pieces.Count == 0)
                    continue;
                // The first and last pieces carry the two section heads, at first.A and last.B.
                SectionPaths.Piece first = pieces[0], last = pieces[^1];
                var mark = new ViewMark(section.Id);
                (double ballRadius, double labelSize) = SectionMarkers.Sizes(c.Book, section, text);
                // With ballDia 10 the arrow tip sits 7 from the head centre, each arrowhead stroke
                // is 2.5 long and 0.625 to either side, and the label sits 3.5 beyond the tip.
                double ballDia = ballRadius * c.Mm, reference = 0.7 * ballDia;
                double triangle = 0.25 * ballDia;

                mark.Polyline(path, false, "SECTION", Pens.Default.Item4, "#000000", LineStyles.DashOf("center"));
                // Unit directions of the end pieces, used both for the short end strokes and,
                // turned perpendicular, for the head arrows.
                Vec2 start = (first.B - first.A) * (1 / first.Length), end = (last.B - last.A) * (1 / last.Length);

                // Each end stroke is capped at a third of its piece, so with ballDia 10 a piece of
                // length 6 gets a stroke of 2 rather than 8.
                mark.Line(first.A, first.A + start * Math.Min(0.8 * ballDia, first.Length / 3), "SECTION", Pens.Default.Item1, "#000000")
                    .Line(last.B, last.B - end * Math.Min(0.8 * ballDia, last.Length / 3), "SECTION", Pens.Default.Item1, "#000000");
                var heads = new JsonArray();
                string? symbol = SymbolSlots.SymbolFor(c.Model, "sectionHead", section);
                // Head "a" points perpendicular to the first piece and head "b" perpendicular to
                // the last, and the symbol is drawn with the flag that is true only for "a".
                foreach ((string id, Vec2 point, Vec2 direction) in new[] {("a", first.A, start.Perp), ("b", last.B, end.Perp)})
                {
                    Vec2 offset = SectionHeads.Offset(section, id), center = point + offset;
                    // A leader from the path end to the moved head is drawn only when the head has
                    // a non-zero offset.
                    if (offset.Length > 1e-9)
                        mark.Line(point, center, "SECTION", Pens.Default.Item4, "#000000");
                    Vec2 tip = center + direction * reference;
                    if (symbol is not null)
                        SymbolSlots.Draw(c, mark, symbol, center, direction, id == "a", ballRadius / 10.0,
                            "SECTION", "#000000", SymbolSlots.MarkTokens(c.Model, section));
                    else
                        mark.Line(center, tip, "SECTION", Pens.Default.Item2, "#000000")
                            .Line(tip, tip - direction * triangle + direction.Perp * (triangle * 0.5), "SECTION", Pens.Default.Item2, "#000000")
                            .Line(tip, tip - direction * triangle - direction.Perp * (triangle * 0.5), "SECTION", Pens.Default.Item2, "#000000")
                            .Text(new PenText(tip + direction * (0.35 * ballDia),
                                SymbolSlots.MarkerText(section), labelSize, 0, "middle", "middle", false,
                                text.Font), "#000000");
                    // The tip and offset of each head are stored, rounded to six decimals, in the
                    // mark's data.
                    heads.Add(new JsonObject { ["end"] = id, ["at"] = new JsonArray(new JsonNode?[] { Math.Round(tip.X, 6), Math.Round(tip.Y, 6) }), ["offset"] = new JsonArray(new JsonNode?[] { Math.Round(offset.X, 6), Math.Round(offset.Y, 6) }) });
                }
                mark.Data = new JsonObject { ["heads"] = heads };
                // The whole section path is offered as snap points.
                mark.Snaps.AddRange(path);
                yield return mark;
            }
        // Plan views end here, after their elevation markers, so the code below serves only other
        // view kinds.
        if (c.Kind == "plan")
        {
            foreach (ViewMark mark in ElevationMarkers.Marks(c, text))
                yield return mark;
            yield break;
        }
        // Without drawing bounds there is no extent to place level lines against.
        if (c.Drawing.Bounds is not (var min, var max) || c.View.Str("kind") == "plane")
            yield break;
        if (c.Kind == "section" && SectionMarks(c, (min, max), annotationScale, text) is { } derivedSection)
            yield return derivedSection;
        foreach (ViewMark mark in SectionMarkers.Traces(c))
            yield return mark;
        double left = min.X - 1 * annotationScale, right = max.X + 1.5 * annotationScale;
        LevelDatum datum = LevelDatum.Of(c);
        // Level lines are drawn only when the frame's up axis is within about 0.999 of the global
        // Z axis.
        IEnumerable<Entity> storeys = Math.Abs(c.Frame.Up.Z) > 0.999 ? Spatial.Storeys(c.Model) : [];
        foreach (Entity storey in storeys)
        {
            double z = storey.Num("elevation");
            double ySection = c.Frame.Map(new Vec3(c.Frame.Origin.X, c.Frame.Origin.Y, z)).Y;
            // In views that match AcrossSections, a storey is skipped when the view direction is
            // steep in Z or its line falls more than one scale unit outside the drawing's vertical
            // extent.
            if (AcrossSections.Is(c.View) && (Math.Abs(c.Frame.Dir.Z) > 0.5 || ySection < min.Y - 1 * annotationScale || ySection > max.Y + 1 * annotationScale))
                continue;
            var mark = new ViewMark(storey.Id);
            mark.Line(new Vec2(left, ySection), new Vec2(right, ySection), "LEVEL", Pens.Default.Item3, "#555555", LineStyles.DashOf("center"));
            (string style, double size) = LevelMark(Spatial.Project(c.Model));
            // A depth of height/√3 makes the head an equilateral triangle pointing down onto the
            // level line, for example height 3 gives a half-width of about 1.73.
            double height = size * c.Mm, depth = height / Math.Sqrt(3);
            // Storeys with a 'levelHead' symbol fill its name and datum text slots.
            string? levelHead = SymbolSlots.SymbolFor(c.Model, "levelHead", storey);
            // A symbol head replaces the style-based triangle and the separate text, so the
            // storey's mark ends here.
            if (levelHead is not null)
            {
                string? levelText = null, levelName = storey.Name;
                levelText = datum.Text(z, c.Book);
                SymbolSlots.Draw(c, mark, levelHead, new Vec2(right, ySection), new Vec2(0, 1), false,
                    size / 5.0, "LEVEL", "#222222",
                    slot => slot == "datumText" ? (true, levelText)
                        : slot == "name" ? (true, levelName) : (false, null));
                yield return mark;
                continue;
            }
            // Unknown styles fall through to the plain outlined triangle.
            switch (style)
            {
                case "tick":
                    mark.Line(new Vec2(right, ySection), new Vec2(right, ySection + height), "LEVEL", Pens.Default.Item1, "#222222");
                    break;
                case "filled":
                    mark.Fills.Add(([new[] {new Vec2(right, ySection), new Vec2(right - depth, ySection + height), new Vec2(right + depth, ySection + height)}], "#222222"));
                    mark.Polyline([new Vec2(right, ySection), new Vec2(right - depth, ySection + height), new Vec2(right + depth, ySection + height)], true, "LEVEL", Pens.Default.Item2, "#222222");
                    break;
                case "half":
                    // The "half" style fills only the left half of the triangle, outlines the
                    // whole of it and divides it with a vertical line.
                    mark.Fills.Add(([new[] {new Vec2(right, ySection), new Vec2(right - depth, ySection + height), new Vec2(right, ySection + height)}], "#222222"));
                    mark.Polyline([new Vec2(right, ySection), new Vec2(right - depth, ySection + height), new Vec2(right + depth, ySection + height)], true, "LEVEL", Pens.Default.Item2, "#222222");
                    mark.Line(new Vec2(right, ySection), new Vec2(right, ySection + height), "LEVEL", Pens.Default.Item2, "#222222");
                    break;
                default:
                    mark.Polyline([new Vec2(right, ySection), new Vec2(right - depth, ySection + height), new Vec2(right + depth, ySection + height)], true, "LEVEL", Pens.Default.Item2, "#222222");
                    break;
            }
            // The storey name and datum text start 1 mm to the right of the triangle, a fifth of
            // its height above the line.
            mark.Text(new PenText(new Vec2(right + depth + 1 * c.Mm, ySection + height * 0.2), storey.Name + " " + datum.Text(z, c.Book, true), text.Height, 0, "start", "bottom", false,
                text.Font), "#555555");
            yield return mark;
        }
    }
}
