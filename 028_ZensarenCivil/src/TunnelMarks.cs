/*
 * On plan views only, yields one mark per tunnel lining. At each station of its alignment, the
 * mark draws a tick along the alignment's perpendicular, beyond the section's largest X, and
 * places the station label just past the tick's outer end.
 */
using System.Text.Json.Nodes;
using Zensaren.Alignments;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/** Stamps the alignment stations on a plan for the tunnels on it at the shown level. */
internal sealed class TunnelMarks : IViewAnnotations
{
    public IEnumerable<ViewMark> Marks(ViewContext c)
    {
        if (c.Kind != "plan") yield break;
        string storey = c.View.Str("storeyId");
        var text = Standards.ResolveText(c.Book, new JsonObject());
        foreach (var e in c.Model.OfClass("ZensarenTunnelLining"))
        {
            // Without a site plan, only linings on the view's storey are marked; a site plan marks
            // every lining.
            if (SitePlans.Of(c.View) is null && Spatial.StoreyOf(c.Model, e.Id)?.Id != storey) continue;
            var align = Corridors.ChainOf(e);
            // A lining whose alignment has no segments gets no mark at all.
            if (align.Segments == 0) continue;
            var spec = CorridorSpec.Of(e);
            var section = Tunnels.SectionOf(c.Model, Tunnels.ValuesOf(c.Model, e)).Outside.Box();
            var mark = new ViewMark(e.Id);
            foreach (double s in Corridors.Stations(align, spec))
            {
                var p = align.PointAt(s); var n = align.DirectionAt(s).Perp;
                // Along the normal, the tick starts 0.5 and ends 2.0 beyond the section outline's
                // maximum X.
                var a = p + n * (section.maxX + 0.5);
                var b = p + n * (section.maxX + 2.0);
                mark.Line(c.Map(a, 0), c.Map(b, 0), "STATIONS", Pens.Default.Item2, "#000000", null);
                double deg = -Zensaren.Drawing.Standards.ReadableDeg(-Math.Atan2(n.Y, n.X) * 180.0 / Math.PI);
                mark.Text(new PenText(c.Map(b + n * 0.3, 0), Chain.Label(s),
                    text.Height * 0.8, deg, "start", "middle",
                    false, text.Font, false), "#000000");
            }
            yield return mark;
        }
    }
}
