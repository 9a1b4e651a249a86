/*
 * Redraws a terrain's contours in a plan view only when the view's absolute datum altitude shifts
 * the minor or major contour spacing, and otherwise passes the incoming items through unchanged.
 * It also reports the one datum name a terrain carries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

internal sealed class TerrainContoursInView : Zensaren.Platform.IPlanInView
{
    public bool Handles(Entity e) => Terrains.IsTerrain(e);

    public IReadOnlyList<PlanItem> PlanIn(IModelView m, Entity view, Entity e, IReadOnlyList<PlanItem> items)
    {
        var datum = LevelDatum.Of(m, view, null);
        // Only an absolute datum with a non-zero altitude can move the contours drawn in the model.
        if (datum.Mode != "absolute" || datum.Altitude == 0) return items;
        var t = Terrains.Of(e);
        double step = Terrains.DrawnInterval(e, t);
        // Rounded and held at least 1, so a zero or negative setting still gives a valid major
        // step.
        int every = Math.Max(1, (int)Math.Round(e.NumOrNull("majorEvery") ?? Terrains.Defaults.MajorEvery));
        // The major step is step times every, e.g. 0.5 with every 5 gives 2.5.
        bool boldShifts = Terrains.ContourShift(datum.Altitude, step) != 0
                       || Terrains.ContourShift(datum.Altitude, step * every) != 0;
        if (!boldShifts) return items;                  // ordinary vertical move: baked is right
        // The terrain's own areas are pad outlines with their holes, dropping outlines under three
        // points, plus the areas covering feature lines.
        var own = Terrains.Pads(m, e.Id)
            .Select(p => ((IReadOnlyList<Vec2>)ArcOutline.BuiltOf(p, "contour", "arcs"), (IReadOnlyList<IReadOnlyList<Vec2>>)OutlineHoles.Built(p))).Where(p => p.Item1.Count >= 3)
            .Concat(FeatureLines.CoveringAreas(e).Select(a => ((IReadOnlyList<Vec2>)a, (IReadOnlyList<IReadOnlyList<Vec2>>)[])))
            .ToList();
        // Existing minor and major contours are removed first so the regenerated ones don't appear
        // twice.
        var items2 = new List<PlanItem>(items.Where(i => i.Kind is not ("contour" or "contourMajor")));
        items2.AddRange(Terrains.ContourItems(e, t, own, datum.Altitude));
        return items2;
    }
}

internal sealed class TerrainDatum : Zensaren.Platform.IStoreyDatum
{
    /// <summary>
    /// Any entity that is not a terrain reports no datums.
    /// </summary>
    public IEnumerable<string> DatumsOf(Entity e) =>
        Terrains.IsTerrain(e) ? ["datum"] : [];
}
