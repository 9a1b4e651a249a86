/*
 * Helper objects hold the values that view-drawing predicates test against: a station bound for
 * section pieces, a view id for annotations, and an annotation id for relations. PartContext
 * gathers one view's filters, visibility graphics, structure cut and a per-entity material cache.
 * Its checks decide whether a geometry part is drawn and which material it draws with.
 */
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Geometry;
using Zensaren.Drawing.Plan;
using Zensaren.Drawing.Sections;

namespace Zensaren.Platform;

public static partial class Views
{
    /// <summary>
    /// Compares a section piece's station against x with a 1e-09 tolerance, so a piece at
    /// 5.0000000001 still counts as within a bound of 5.
    /// </summary>
    private sealed class StationLimit
    {
        public double x;

        internal bool Within(SectionPaths.Piece p) => p.Station <= x + 1e-09;
    }

    private sealed class ViewAnnotationFilter
    {
        public string id;
        public bool withDetailing;
        public Func<Entity, bool> predicate;

        /// <summary>
        /// Without detailing, only north arrows and scale bars of the view with this id match; with
        /// detailing, every entity whose viewId equals id does.
        /// </summary>
        internal bool Matches(Entity x) => x.Str("viewId") == id
                                           && (withDetailing || x.PredefinedType is "NORTHARROW" or "SCALEBAR");
    }

    private sealed class RelatedFilter
    {
        public Entity ann;
        public Func<Relation, bool> predicate;

        /// <summary>
        /// True when the relation lists the annotation's id among its related ids.
        /// </summary>
        internal bool Relates(Relation x) => x.Related.Contains(ann.Id);
    }

    private sealed partial class PartContext
    {
        public IReadOnlyList<IViewPartFilter> partFilters;
        public IQueryContext q;
        public Entity view;
        public VisibilityGraphics vg;
        public int building;
        public Dictionary<string, string?> coreMaterials;
        public IModelView m;
        public double? structureCut;
        public ViewFrame frame;

        /// <summary>
        /// An empty filter list hides nothing. A part shows only if no filter hides it and the
        /// visibility graphics does not hide it either; cut is passed through to that second test.
        /// </summary>
        internal bool ShowsPart(Entity e, string key, bool cut = true)
            => (partFilters.Count == 0 || !partFilters.Any(f => f.Hides(q, view, e, key)))
               && !vg.HidesPart(e, key, cut);

        internal string? MaterialOf(Entity e, GeometryPart p)
        {
            // Only when building is 100 or less and the part is a "layer:" part, the entity's core
            // material is looked up once and cached by entity id. A cached null is reused without
            // recomputing, and the part's own material stands in for it.
            return building <= 100 && p.Key is { } k && k.StartsWith("layer:", System.StringComparison.Ordinal)
                       ? (coreMaterials.TryGetValue(e.Id, out var stored)
                              ? stored
                              : coreMaterials[e.Id] = CoreMaterial(m, e)) ?? p.Material
                       : p.Material;
        }

        internal bool ShowsAtDetail(Entity e, GeometryPart p) => PlanDetail.Shows(e.Class, p.Key, building);

        /// <summary>
        ///     With a structure cut, a layer (or any part of a whole finish) shows only where it spans
        ///     the cut height; every other part shows as it is.
        /// </summary>
        internal bool SpansStructureCut(GeometryPart p, bool wholeFinish)
        {
            // Example: with a cut at 3.0, a layer whose solid spans Z 0 to 3.0 shows, and one
            // spanning 3.2 to 6 does not. If no bounds can be measured, the part shows.
            if (structureCut is { } cut && (wholeFinish || (p.Key is { } k && k.StartsWith("layer:", System.StringComparison.Ordinal)))
                                        && Measure.Bounds(p.Solid) is { } bounds)
                return bounds.Item1.Z <= cut + 1e-9 && bounds.Item2.Z >= cut - 1e-9;
            return true;
        }
    }
}
