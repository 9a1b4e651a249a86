using System.Text.Json.Nodes;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform.Coordination;

/// <summary>The clash marks of a view: a cloud with its number on every
/// open clash. A view shows them when <c>clashMarks</c> is set and prints
/// them only when <c>clashMarksPrint</c> is set too. Nothing here is stored.</summary>
public static class ClashMarks
{
    public const string Attr = "clashMarks", PrintAttr = "clashMarksPrint";
    public const string Layer = "CLASHES", Color = "#e03131";
    const double Radius = 6, TextHeight = 3.2;

    /// <summary>
    /// Printing needs both flags; on screen only the first counts.
    /// </summary>
    public static bool Shows(Entity view, bool print) =>
        view.Bool(Attr) && (!print || view.Bool(PrintAttr));

    /// <summary>The clash marks on this spec, in its frame. Plans keep the
    /// clashes whose storey the view displays; other views keep those within
    /// each piece's depth and span, shifted by the piece's offset.</summary>
    public static List<ViewMark> Marks(IQueryContext q, ViewContext c,
        ViewSpec spec, IReadOnlyList<(ViewSpec, double)> pieces)
    {
        var list = new List<ViewMark>();
        var model = q.Model;
        // Open items of the stored report, then the items of every source.
        var all = new List<Item>();
        var rep = ClashReports.Read(model);
        // Only items whose state is exactly "open" are drawn; a missing report gives no report
        // marks but sources still run.
        if (rep != null) foreach (var i in rep.Items.Where(i => i.State == "open"))
            all.Add(new Item(i.Centre, i.MepId ?? i.HostId, i.HostId,
                i.Number.ToString(System.Globalization.CultureInfo.InvariantCulture),
                new JsonObject { ["clash"] = i.Number, ["key"] = i.Key }));
        // A source that throws a CommandException is skipped so one failing source leaves the
        // others' marks in place.
        foreach (var s in q.Services.All<ISource>()) try
            { all.AddRange(s.Items(q)); }
            catch (CommandException) { }
        if (all.Count == 0) return list;
        var display = Views.StoreyDisplay.Of(c.View);
        var cutStorey = c.View.Str("storeyId");
        // With one piece or none, the whole spec is used with no offset.
        IReadOnlyList<(ViewSpec, double)> pcs = pieces.Count > 1
            ? pieces : new[] { (spec, 0d) };
        foreach (var it in all)
        {
            if (spec.Kind == "plan")
            {
                // An item with no storey element, or one not found in the model, is tested with a
                // null storey.
                string storey = it.StoreyOf != null && model.Get(it.StoreyOf) is Entity cs
                    ? Spatial.StoreyOf(model, cs.Id)?.Id : null;
                // A null answer means the view does not show that storey, so the item is dropped
                // from every piece.
                if (display.Shows(cutStorey, storey) == null) continue;
            }
            foreach (var (ps, x) in pcs)
            {
                var f = ps.Frame;
                var local = f.Map(it.Centre);
                if (spec.Kind != "plan")
                {
                    double d = f.Depth(it.Centre);
                    // Half a unit of slack on each side keeps items lying on the cut plane or the
                    // far limit.
                    if (d < -.5 || d > ps.Below + .5) continue;
                    if (ps.Span is var (lo, hi) && (local.X < lo || local.X > hi)) continue;
                }
                // The piece offset moves the mark along X only, so pieces laid side by side keep
                // their marks.
                list.Add(Cloud(c, it, local + new Vec2(x, 0)));
            }
        }
        return list;
    }

    static ViewMark Cloud(ViewContext c, Item item, Vec2 at)
    {
        var m = new ViewMark(item.SelectId) { Data = item.Data };
        // Radius is in paper millimetres and scaled to view units, so the cloud keeps its printed
        // size.
        double r = Radius * c.Mm;
        var poly = new List<Vec2>();
        // Ten half-elliptic lobes, one per tenth of the circle, each bulging
        // outward by 0.8 of its half-width.
        const int N = 10;
        for (int k = 0; k < N; ++k)
        {
            double a0 = 2 * Math.PI * k / N, a1 = 2 * Math.PI * (k + 1) / N;
            var p0 = at + new Vec2(Math.Cos(a0), Math.Sin(a0)) * r;
            var p1 = at + new Vec2(Math.Cos(a1), Math.Sin(a1)) * r;
            var centre = (p0 + p1) * .5;
            double w = (p1 - p0).Length;
            var outward = (centre - at).Normalized();
            // Seven points per lobe, from one end of the chord at 0 to the other at pi.
            for (int s = 0; s <= 6; ++s)
            {
                double g = Math.PI * s / 6;
                var radial = (p0 - centre).Normalized();
                poly.Add(centre + radial * (Math.Cos(g) * w / 2) + outward * (Math.Sin(g) * w / 2 * .8));
            }
        }
        m.Polyline(poly, true, Layer, .35, Color);
        // Dropping the baseline by half the text height centres the number on the cloud.
        m.Text(new PenText(at - new Vec2(0, TextHeight * c.Mm / 2), item.Label, TextHeight, 0, "middle", "bottom", true), Color);
        m.Snaps.Add(at);
        return m;
    }

    public sealed record Item(Vec3 Centre, string SelectId, string StoreyOf,
        string Label, JsonObject Data = null);

    /// <summary>A source of clash items, found among the query's services.</summary>
    public interface ISource { IEnumerable<Item> Items(IQueryContext q); }
}
