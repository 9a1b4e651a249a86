namespace Zensaren.Platform;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

/// <summary>Site and location plans: plan views with a site purpose of their own. They show the
/// project's footprints, highlighted against the ground, and a grid in map coordinates when the
/// project is georeferenced. A <i>location plan</i> is the site plan zoomed out, not different in kind.</summary>
public static class SitePlans
{
    /// <summary>A site plan.</summary>
    public const string Situation = "situation";
    /// <summary>A location plan: the site plan zoomed out, not different in kind — the buildings around
    /// the project too, the project highlighted against them, a grid.</summary>
    public const string LocationPlan = "location";

    /// <summary>The site purposes a view may have.</summary>
    public static readonly string[] Purposes = [Situation, LocationPlan];

    /// <summary>Classes that belong to the site rather than to the project's footprint.</summary>
    public static readonly HashSet<string> SiteClasses =
        ["IfcGeographicElement", "IfcPavement", "ZensarenPlanting", "ZensarenSiteFeature", "ZensarenEntourage", "ZensarenFeatureLine"];

    /// <summary>The height at or below which a part counts as underground and casts no footprint.</summary>
    public const double Underground = -0.01;
    /// <summary>
    /// Marks a site plan whose north arrow and scale bar already live on drawing keys; the upgrade
    /// skips any view that has it.
    /// </summary>
    public const string KeysKey = "siteKeys";

    /// The project's own footprint colour.
    public const string ProjectColor = "#c62828";
    /// The grid's own layer.
    private const string Layer = "SITE";
    /// The black ink every grid line and label is drawn in.
    private const string Ink = "#000000";

    /// <summary>A site plan's own purpose, or `null` for anything that isn't one: a plan view (or one
    /// with no kind) whose site value is one of the known purposes.</summary>
    public static string? Of(Entity? view) => view is { } v && v.Str("kind") is "plan" or null
        ? v.Str("site") is {} s && Purposes.Contains(s) ? s : null
        : null;

    /// A site view's default scale and name, when it doesn't give its own.
    public static double DefaultScale(string purpose) => purpose == LocationPlan ? 2000 : 500;
    public static string DefaultName(string purpose) => purpose == LocationPlan ? "Location plan" : "Site plan";

    /// <summary>The storey a site plan shows: the storey of the first geographic element that has one,
    /// else the storey whose elevation is closest to zero, else none.</summary>
    public static Entity? Host(IModelView m) =>
        m.OfClass("IfcGeographicElement") is { } ground &&
        ground.Select(s => Spatial.StoreyOf(m, s.Id)).FirstOrDefault(s => s is { Class: "IfcBuildingStorey" }) is { } host
            ? host
            : Spatial.Storeys(m).OrderBy(s => Math.Abs(s.Num("elevation", 0))).ThenBy(s => s.Num("elevation", 0)).FirstOrDefault();

    /// <summary>
    /// A missing or non-boolean flag counts as on, so an older view with no flag gets both keys on
    /// upgrade.
    /// </summary>
    private static bool Flag(Entity view, string key) => view.Attrs[key] is JsonValue v && v.TryGetValue<bool>(out var f) ? f : true;

    /// Whether the view has a north arrow drawing key.
    public static bool NorthArrow(IModelView m, Entity view) => DrawingKeys.On(m, view.Id, "NORTHARROW").Any();
    /// Whether the view has a scale bar drawing key.
    public static bool ScaleBar(IModelView m, Entity view) => DrawingKeys.On(m, view.Id, "SCALEBAR").Any();
    /// Whether the view highlights the project's footprints; by default only a location plan does.
    public static bool Highlight(Entity view) => view.Attrs["highlight"] is JsonValue v && v.TryGetValue<bool>(out var h)
        ? h
        : Of(view) == LocationPlan;

    /// <summary>The grid's own step — 0 for no grid — defaulting to a tenth of the view's scale when the
    /// view doesn't give a step.</summary>
    public static double GridStep(Entity view) => view.NumOrNull("gridStep") ?? (view.NumOrNull("scale") ?? 500) / 10.0;

    /// <summary>
    /// A new site plan starts with a cut height of 1.2 and the keys mark set, so the upgrade never
    /// touches it; scale and name fall back to the purpose's defaults.
    /// </summary>
    public static (JsonObject Attrs, string Name) New(string purpose, string storeyId, double? scale, string? name) =>
        (new JsonObject { ["kind"] = "plan", ["site"] = purpose, ["storeyId"] = storeyId, ["scale"] = scale ?? DefaultScale(purpose), ["cutHeight"] = 1.2, [KeysKey] = true }, name ?? DefaultName(purpose));

    /// <summary>Updates a site plan's view-level properties.</summary>
    public static void Set(ICommandContext ctx, JsonObject a)
    {
        // A missing id is looked up as the empty string and fails like any id that isn't a site
        // plan.
        var view = (ctx.Model.Get(a["id"]?.GetValue<string>() ?? "") is { Class: "ZensarenView" } v && Of(v) is not null)
            ? v : throw new CommandException("Not a site plan.");
        var attrs = view.CloneAttrs();
        // A site value that isn't a string throws on GetValue rather than being ignored.
        if (a["site"]?.GetValue<string>() is { } site)
            attrs["site"] = Purposes.Contains(site) ? site : throw new CommandException("A site view is a site plan (situation) or a location plan (location).");
        // A gridStep given as null or a non-number removes the view's own step, so the
        // tenth-of-scale default applies again.
        if (a.ContainsKey("gridStep"))
            if (Json.Number(a["gridStep"]) is { } step) attrs["gridStep"] = step >= 0 && double.IsFinite(step)
                ? step : throw new CommandException("The grid's step is 0 (none) or more.");
            else attrs.Remove("gridStep");
        // Likewise a non-boolean highlight drops back to the purpose's default.
        if (a.ContainsKey("highlight"))
            if (a["highlight"] is JsonValue hi && hi.TryGetValue<bool>(out var h)) attrs["highlight"] = h;
            else attrs.Remove("highlight");
        // The view is replaced before the keys are touched; adding or removing keys works from the
        // view's id only.
        ctx.Replace(view.With(attrs: attrs));
        foreach (var (flag, key) in new[]{("northArrow","NORTHARROW"), ("scaleBar","SCALEBAR")})
            if (a[flag] is JsonValue f && f.TryGetValue<bool>(out var on))
            {
                var existing = DrawingKeys.On(ctx.Model, view.Id, key).ToList();
                // Keys are added only when none exist, so repeating the command never duplicates
                // them, and only when the model knows annotations.
                if (on && existing.Count == 0 && ctx.Describe("IfcAnnotation") is not null)
                    foreach (var e in DrawingKeys.SiteKeys(ctx.NewId, view.Id, key == "NORTHARROW", key == "SCALEBAR")) ctx.Add(e);
                if (!on) foreach (var e in existing) ctx.Remove(e.Id);
            }
    }

    /// <summary>A nice round number no more than <paramref name="x"/> — 1, 2 or 5 times a power of ten.</summary>
    public static double Nice(double x) =>
        !(x > 0) ? 1 : Math.Pow(10, Math.Floor(Math.Log10(x))) is var p && x / p is var r ? (r >= 5 ? 5 : r >= 2 ? 2 : 1) * p : 1;

    /// <summary>
    /// Rounds to whole units and groups thousands with spaces, e.g. 2512345.6 gives "2 512 346".
    /// </summary>
    private static string Grouped(double v) => Math.Round(v).ToString("#,0", CultureInfo.InvariantCulture).Replace(",", " ");

    /// <summary>A site plan's overlays: the project's footprints when the view highlights them, and the
    /// eastings/northings grid when the project is georeferenced and the view has a grid step.</summary>
    public static IEnumerable<ViewMark> Marks(ViewContext c)
    {
        // Bounds widen by 8 mm on paper on every side, so crosses just outside the drawing still
        // appear.
        if (c.Kind != "plan" || Of(c.View) is null) yield break;
        if (c.Drawing.Bounds is not (var lo0, var hi0)) yield break;
        var text = Standards.ResolveText(c.Book, new JsonObject());
        double m = c.Mm;
        var lo = lo0 - new Vec2(8 * m, 8 * m); var hi = hi0 + new Vec2(8 * m, 8 * m);
        // Footprints come first and draw under the rest of the view.
        if (Highlight(c.View) && Footprints(c) is { } footprints) yield return footprints;

        // The grid — only when the project is actually georeferenced.
        double step = GridStep(c.View);
        if (step > 0 && GeoRef.Georeferenced(c.Model) && Grid(c, lo, hi, step, text) is { } g) yield return g;
    }

    /// <summary>The project's footprints as filled regions: every upward-facing face of each
    /// storey-hosted element that isn't a site element, an opening or a space, skipping parts that lie
    /// wholly underground.</summary>
    private static ViewMark? Footprints(ViewContext c)
    {
        if (c.Geometry is not { } geo) return null;
        // Under places the fills beneath the plan's own linework.
        var mark = new ViewMark { Under = true };
        foreach (var e in c.Model.Entities)
        {
            if (e.Class is "IfcOpeningElement" or "IfcSpace" || SiteClasses.Contains(e.Class) ||
                Spatial.StoreyOf(c.Model, e.Id) is null || geo(e.Id) is not { } g)
                continue;

            foreach (var part in g.Parts)
            {
                var s = part.Solid;
                // A part whose top is at or below -0.01 lies wholly underground; parts that rise
                // above it still fill all their upward faces.
                if (Measure.Bounds(s) is not { } b || b.Item2.Z <= Underground) continue;
                foreach (var f in s.Faces)
                {
                    // Only faces tilted less than about 87° from level (normal Z of 0.05 or more)
                    // count; fewer than three corners make no region.
                    if (f.Normal.Z < 0.05 || f.Outer.Length < 3) continue;
                    // Outer ring first, then each hole, so the fill leaves the holes open.
                    var region = new List<IReadOnlyList<Vec2>>(1 + f.Holes.Length);
                    region.Add([.. f.Outer.Select(i => s.Vertices[i].Xy)]);
                    foreach (var hole in f.Holes)
                        region.Add([.. hole.Select(i => s.Vertices[i].Xy)]);
                    mark.Fills.Add((region, ProjectColor));
                }
            }
        }
        return mark.Fills.Count > 0 ? mark : null;
    }

    /// <summary>A northings/eastings grid over a georeferenced site plan: a cross at every step of map
    /// coordinates inside the drawing's bounds, each easting labelled at its lowest cross and each
    /// northing at its leftmost. None when the grid would be too dense.</summary>
    private static ViewMark? Grid(ViewContext c, Vec2 lo, Vec2 hi, double step, TextStyle text)
    {
        var m = c.Model;
        // All four corners are mapped, since a rotated map grid's extremes need not fall at lo and
        // hi.
        var xs = (new[] { lo, new Vec2(hi.X, lo.Y), hi, new Vec2(lo.X, hi.Y) })
            .Select(p => GeoRef.ToMap(m, p)).ToList();
        // The first line sits on the next whole step, e.g. step 50 and minimum 1234 give 1250.
        double n1 = Math.Ceiling(xs.Min(p => p.E) / step) * step, n2 = xs.Max(p => p.E),
               e1 = Math.Ceiling(xs.Min(p => p.N) / step) * step, e2 = xs.Max(p => p.N);
        // More than 60 steps along either direction means the grid is too dense to draw at all.
        if ((n2 - n1) / step > 60 || (e2 - e1) / step > 60) return null;
        // n is one map unit east in plan coordinates and e is n turned a quarter turn, so each
        // cross lines up with the map axes.
        var n = GeoRef.ToPlan(m, 1, 0) - GeoRef.ToPlan(m, 0, 0); var e = new Vec2(-n.Y, n.X);   // unit steps along the two sets of lines
        double a = 2.5 * c.Mm; var mark = new ViewMark();
        var hits = new List<(Vec2 P, double E, double N)>();
        // The 1e-9 allowance keeps the last line when step sums drift just past the maximum.
        for (double E = n1; E <= n2 + 1e-9; E += step)
            for (double N = e1; N <= e2 + 1e-9; N += step)
            {
                var p = GeoRef.ToPlan(m, E, N);
                // Crosses are clipped to the widened bounds in plan space, not map space.
                if (p.X < lo.X || p.Y < lo.Y || p.X > hi.X || p.Y > hi.Y) continue;
                mark.Line(p - n * a, p + n * a, Layer, Pens.Default.Item4, Ink);
                mark.Line(p - e * a, p + e * a, Layer, Pens.Default.Item4, Ink);
                hits.Add((p, E, N));
            }

        // A grid with no cross inside the bounds yields nothing rather than an empty mark.
        if (hits.Count == 0) return null;
        double size = text.Height * 0.7, off = 1.2 * c.Mm;
        foreach (var g in hits.GroupBy(h => h.E))
        {
            // Each easting's label sits at its lowest cross, offset 1.2 mm right and below.
            var h = g.MinBy(h => h.P.Y);
            mark.Text(new PenText(h.P + new Vec2(off, -off), $"E {Grouped(g.Key)}", size, 0, "start", "top", false, text.Font), Ink);
        }
        foreach (var g in hits.GroupBy(h => h.N))
        {
            // Each northing's label sits at its leftmost cross, offset 1.2 mm right and above.
            var h = g.MinBy(h => h.P.X);
            mark.Text(new PenText(h.P + new Vec2(off, off), $"N {Grouped(g.Key)}", size, 0, "start", "bottom", false, text.Font), Ink);
        }
        return mark;
    }

    /// <summary>Moves older site plans' north arrow and scale bar flags onto drawing keys of their own.</summary>
    public sealed class KeysUpgrade : IProjectUpgrade
    {
        public (IReadOnlyList<Entity>, IReadOnlyList<Relation>) Upgrade(IReadOnlyList<Entity> entities, IReadOnlyList<Relation> relations)
        {
            // Returns the inputs untouched when no site plan lacks the keys mark, so a run on an
            // upgraded project changes nothing.
            if (!entities.Any(e => Of(e) is not null && e.Attrs[KeysKey] is null)) return (entities, relations);
            var result = new List<Entity>(entities.Count + 4);
            var keys = new List<Entity>();
            foreach (var e in entities)
            {
                if (Of(e) is null || e.Attrs[KeysKey] is not null)
                {
                    result.Add(e);
                    continue;
                }
                var attrs = e.CloneAttrs();
                // Flags are read before removal; a missing flag counts as on.
                bool north = Flag(e, "northArrow"), bar = Flag(e, "scaleBar");
                attrs.Remove("northArrow");
                attrs.Remove("scaleBar");
                attrs[KeysKey] = true;
                result.Add(e.With(attrs: attrs));
                keys.AddRange(DrawingKeys.SiteKeys(GlobalId.New, e.Id, north, bar));
            }
            // New keys go after every original entity, keeping the originals in their order.
            result.AddRange(keys);
            return (result, relations);
        }
    }
}
