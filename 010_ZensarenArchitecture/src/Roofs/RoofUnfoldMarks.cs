/*
 * Annotates an unfolded-covering view of a roof. It reads the roof reference from the view's
 * "roofUnfold" string, fetches that element, and asks RoofUnfold.Layout for its flattened sheets.
 * For each sheet it draws the outline, the holes with cross markers, edge-length labels, width and
 * slope-length dimensions, and a slope label. It then adds one total-area callout. Every mark goes
 * into a single ViewMark keyed by the roof id, and nothing is produced if the reference is
 * missing, the element is not an IfcRoof, or the layout is null.
 */
namespace Zensaren.Architecture.Roofs;

using Zensaren.Drawing;
using Zensaren.Model;
using Zensaren.Platform;

/// <summary>
/// Draws roof unfolding plans: one polyline per sheet, hole cut lines
/// shown indicatively, manufacturing dimensions, per-slope and total areas.
/// </summary>
internal sealed class RoofUnfoldMarks : IViewAnnotations
{
    /// <summary>Marks for the roof element the unfolded-covering view is bound to.</summary>
    public IEnumerable<ViewMark> Marks(ViewContext c)
    {
        string roofRef = c.View.Str("roofUnfold");
        if (roofRef is null) yield break;
        // The element must exist and have the class exactly "IfcRoof"; any other class ends the
        // sequence empty.
        if (c.Model.Get(roofRef) is not { } roof || roof.Class != "IfcRoof") yield break;

        RoofUnfold.UnfoldedLayout layout = RoofUnfold.Layout(c.Model, roof);
        if (layout is null) yield break;

        // Every offset below is a multiple of c.Mm, so gaps and tick sizes scale with that factor
        // and not with the sheet size.
        double mm = c.Mm;
        // The style is resolved against an empty settings object. Its height th sets every label
        // size: 0.85×th for edges, th for dimensions, 1.15×th for slope labels and 1.265×th for
        // the total.
        TextStyle ts = Standards.ResolveText(c.Book, new System.Text.Json.Nodes.JsonObject());
        double th = ts.Height;
        double lead = th * 1.15;

        var b = new ViewMark(roof.Id);

        foreach (RoofUnfold.Sheet sheet in layout.Sheets)
        {
            b.Polyline(sheet.Outer, closed: true, "ROOF-UNFOLD", 0.35);
            foreach (var hole in sheet.Holes)
            {
                // Holes as lighter cut lines (indicative x markers).
                b.Polyline(hole, closed: true, "ROOF-UNFOLD", 0.25, "#b5654a");
                // With four or more points, two chords are drawn: vertex 0 to vertex Count/2, and
                // vertex 1 to vertex 1+Count/2. A 4-point hole gives 0–2 and 1–3, an X. Since
                // Count/2 ≤ Count−2 here, both indices stay in range. Holes with fewer than three
                // points get only their outline.
                if (hole.Count >= 4)
                {
                    b.Line(hole[0], hole[hole.Count / 2], "ROOF-UNFOLD", 0.15,
                        "#b5654a");
                    b.Line(hole[1], hole[1 + hole.Count / 2], "ROOF-UNFOLD", 0.15,
                        "#b5654a");
                }
                else if (hole.Count == 3)
                {
                    // A triangle is marked by spokes from its vertex centroid to each corner.
                    var ctr = new Geometry.Vec2(
                        hole.Average(p => p.X), hole.Average(p => p.Y));
                    foreach (Geometry.Vec2 p in hole)
                        b.Line(ctr, p, "ROOF-UNFOLD", 0.15, "#b5654a");
                }
            }

            // Slope (edge) lengths inside each sheet.
            int m = sheet.Outer.Count;
            // The index wraps with % m, so the closing edge from the last vertex back to the first
            // is labelled too. Edges shorter than 0.15 get no label.
            for (int i = 0; i < m; i++)
            {
                Geometry.Vec2 A = sheet.Outer[i], Bv = sheet.Outer[(i + 1) % m];
                Geometry.Vec2 d = Bv - A;
                double len = d.Length;
                if (len < 0.15) continue;
                Geometry.Vec2 mid = (A + Bv) * 0.5;
                // (d.Y, −d.X) is the edge direction turned 90° clockwise. For d = (1, 0) it gives
                // (0, −1), so that label sits 2 mm to that side of the midpoint.
                Geometry.Vec2 n = new Geometry.Vec2(d.Y, -d.X).Normalized();
                double ang = Standards.ReadableDeg(
                    Math.Atan2(d.Y, d.X) * 180.0 / Math.PI);
                b.Text(new Drawing.Views.PenText(
                    mid + n * (2.0 * mm),
                    len.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " m",
                    th * 0.85, ang, "middle", "middle", false, ts.Font), "#1f4e8c");
            }

            // Manufacturing dimensions.
            double off = 4.0 * mm;          // offset of the dimension lines
            double side = 1.0 * mm;         // end-tick half length
            // The width dimension runs from Min.X to Max.X at a distance off below the sheet, with
            // vertical end ticks of ±side. Its text shows sheet.Width, not the drawn extent.
            double yW = sheet.Min.Y - off;
            b.Line(new Geometry.Vec2(sheet.Min.X, yW),
                   new Geometry.Vec2(sheet.Max.X, yW), "DIMENSION", 0.18, "#1f4e8c");
            b.Line(new Geometry.Vec2(sheet.Min.X, yW - side),
                   new Geometry.Vec2(sheet.Min.X, yW + side), "DIMENSION", 0.25,
                   "#1f4e8c");
            b.Line(new Geometry.Vec2(sheet.Max.X, yW - side),
                   new Geometry.Vec2(sheet.Max.X, yW + side), "DIMENSION", 0.25,
                   "#1f4e8c");
            b.Text(new Drawing.Views.PenText(
                new Geometry.Vec2((sheet.Min.X + sheet.Max.X) * 0.5,
                                  yW - 0.8 * mm),
                "W " + sheet.Width.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " m",
                th, 0.0, "middle", "top", false, ts.Font), "#1f4e8c");

            // The length dimension mirrors this on the left side, with text rotated 90° that shows
            // sheet.SlopeLength.
            double xL = sheet.Min.X - off;
            b.Line(new Geometry.Vec2(xL, sheet.Min.Y),
                   new Geometry.Vec2(xL, sheet.Max.Y), "DIMENSION", 0.18, "#1f4e8c");
            b.Line(new Geometry.Vec2(xL - side, sheet.Min.Y),
                   new Geometry.Vec2(xL + side, sheet.Min.Y), "DIMENSION", 0.25,
                   "#1f4e8c");
            b.Line(new Geometry.Vec2(xL - side, sheet.Max.Y),
                   new Geometry.Vec2(xL + side, sheet.Max.Y), "DIMENSION", 0.25,
                   "#1f4e8c");
            b.Text(new Drawing.Views.PenText(
                new Geometry.Vec2(xL - 0.8 * mm,
                                  (sheet.Min.Y + sheet.Max.Y) * 0.5),
                "L " + sheet.SlopeLength.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " m",
                th, 90.0, "middle", "bottom", false, ts.Font), "#1f4e8c");

            // Barrel sheets show only their net area. Other sheets show index, pitch and area;
            // with "0.#" a pitch of 30 prints "30" and 27.45 prints "27.5".
            string slopeLabel = sheet.Barrel
                ? "Barrel vault · " + sheet.NetArea.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " m²"
                : $"Slope {sheet.Index} · "
                  + sheet.Pitch.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
                  + "° · "
                  + sheet.NetArea.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                  + " m²";
            b.Text(new Drawing.Views.PenText(
                new Geometry.Vec2((sheet.Min.X + sheet.Max.X) * 0.5,
                                  sheet.Max.Y + 4.5 * mm),
                slopeLabel, lead, 0.0, "middle", "bottom", true, ts.Font), "#000000");
        }

        // Total callout past the whole layout, clear of every sheet.
        double maxY = layout.Sheets.Max(s => s.Max.Y) + 10.0 * mm;
        // Max and Min need at least one sheet. The callout goes 10 mm above the highest sheet top
        // and starts at the leftmost sheet edge.
        double minX = layout.Sheets.Min(s => s.Min.X);
        string totalText = "Total covering area: "
                           + layout.TotalNetArea.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                           + " m² (" + layout.Sheets.Count
                           + (layout.Sheets.Count == 1 ? " sheet" : " sheets") + ")";
        b.Text(new Drawing.Views.PenText(new Geometry.Vec2(minX, maxY), totalText,
            lead * 1.1, 0.0, "start", "bottom", true, ts.Font), "#000000");

        // The single ViewMark is yielded only after every sheet and the total have been added.
        yield return b;
    }
}
