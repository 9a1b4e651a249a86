/*
 * Yields plan-view text marks that label each modeled ramp's slope as a percentage, one label per
 * flight. Ramps hidden in the view, on another storey, or that RampBuilder.Resolve cannot resolve
 * are skipped.
 */
using System.Globalization;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Stairs;

/// <summary>Plan elevation marks of modeled ramps — a centred percentage at each flight.</summary>
public static class RampMarks
{
    public static IEnumerable<ViewMark> Marks(ViewContext c)
    {
        if (c.Kind != "plan")
            yield break;
        var m = c.Model;
        string storeyId = c.View.Str("storeyId");
        var hidden = ViewHiding.Hidden(c.View);
        var graphics = VisibilityGraphics.Of(m, c.View);
        var style = Standards.TextOf(c.Book, Standards.DefaultRoomTag.TextStyle);
        foreach (var ramp in m.OfClass("IfcRamp"))
        {
            if (hidden.Contains(ramp.Id) || graphics.Hides(ramp))
                continue;
            if (Spatial.StoreyOf(m, ramp.Id)?.Id != storeyId)
                continue;
            if (RampBuilder.Resolve(m, ramp) is not var (res, place, _))
                continue;
            var mark = new ViewMark(ramp.Id);
            string color = style.Color ?? "#000000";
            double size = Math.Max(1.8, style.Height * 0.8);
            // A slope of 0.0833 gives "8.3 %"; the invariant culture keeps the decimal point
            // regardless of locale.
            string text = (res.Slope * 100).ToString("0.#", CultureInfo.InvariantCulture) + " %";
            foreach (var fl in res.Flights)
            {
                // The label sits at the flight's midpoint, shifted toward its left side by a
                // quarter of the width, capped at 0.25; for example, a 0.8 width gives 0.2.
                var at = c.Map(place.World(fl.Start + fl.Dir * (fl.Length / 2) + fl.Left * Math.Min(0.25, fl.Width / 4)), place.Z0);
                var axis = c.Map(place.World(fl.End), place.Z0) - c.Map(place.World(fl.Start), place.Z0);
                double angle = Math.Atan2(axis.Y, axis.X) * 180 / Math.PI;
                // Folds the angle into [-90, 90] so the text never reads upside down; for example,
                // 135 becomes -45.
                while (angle > 90)
                    angle -= 180;
                while (angle < -90)
                    angle += 180;
                mark.Text(new PenText(at, text, size, angle, "middle", "middle",
                    false, style.Font, false), color);
            }
            // A ramp whose result has no flights yields no mark.
            if (mark.Texts.Count > 0)
                yield return mark;
        }
    }
}
