using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>Structural columns — types, bodies and quantities.</summary>
public static class Columns {
    /// <summary>
    /// A column type with its section and material.
    /// <paramref name="height"/> set means the type fixes its own height.
    /// </summary>
    public static Entity CreateType(IEdit edit, string? name, Section section, double? height, string material = "Reinforced concrete") {
        // The section's label names the type when no name is given, for example "Column " followed
        // by the label.
        string code = section.Label;
        JsonObject attrs = new() { ["section"] = section.ToJson(),
            ["material"] = Materials.Ensure(edit, material)!.Id };
        // Height is written only when given. Leaving it out makes every column of this type take
        // its storey's height, as Spec resolves it.
        if (height.HasValue) {
            attrs["height"] = height;
        }
        // A null or whitespace-only name falls back to the label-based name. Any other name is
        // trimmed.
        Entity type = new(edit.NewId(), "IfcColumnType", string.IsNullOrWhiteSpace(name) ? "Column " + code : name.Trim(), attrs, "COLUMN");
        edit.Add(type);
        return type;
    }

    /// <summary>The seeded default — a rectangular 300×300 mm reinforced concrete column, its height from the storey.</summary>
    public static Entity DefaultType(IEdit edit) => CreateType(edit, null, Section.Rectangle(0.3, 0.3), null);

    /// <summary>The section and the height. The height is the column's own, else the type's, else the
    /// storey height the column stands in.</summary>
    public static (Section Section, string? Material, double Height) Spec(IModelView m, Entity column) {
        Entity? type = Place.TypeOf(m, column.Id);
        // A type with no readable section still builds as a 300×300 mm rectangle.
        Section section = Section.From(type?.Attrs["section"]) ?? Section.Rectangle(0.3, 0.3);
        // The order is the column's own height, then the type's, then the storey's. Changing it
        // changes which height wins.
        double height = column.NumOrNull("height") ?? type?.NumOrNull("height") ?? Place.StoreyHeight(m, column);
        return (section, type?.Str("material"), height);
    }

    /// <summary>The column with its ends resolved.</summary>
    public static BuiltColumn Built(IModelView m, Entity column, IServices? services)
        => ColumnEnds.Of(m, column, services);

    /// <summary>Its volume — the outer footprint extruded to the height, placed by the column.</summary>
    public static Solid? Envelope(Entity column, IModelView m) => Envelope(column, m, withLayers: true);

    private static Solid? Envelope(Entity column, IModelView m, bool withLayers) {
        (Section section, string _, double height) = Spec(m, column);
        // The base sits at the storey elevation plus the column's base offset, which defaults to
        // 0.
        double z = Place.Elevation(m, column) + column.Num("baseOffset", 0);
        IReadOnlyList<WrapLayer>? layers = withLayers ? Layers(m, column) : null;
        // The outer face of the wraps — the section footprint only when there are none.
        IReadOnlyList<Vec2> footprint = layers is { Count: > 0 } ? ColumnWraps.Shapes(section, layers).Outer : section.Outline();
        return Prism.ExtrudeFootprint(Place.Placed(footprint, Place.Point(column), column.Num("rotation")), z, height, "column");
    }

    /// <summary>The wrap layers of the column's type — none for an unplaced column or one with a stored body.</summary>
    public static IReadOnlyList<WrapLayer> Layers(IModelView m, Entity column)
        => column.Attrs["at"] is not null && !StoredBodies.Has(column) ? ColumnLayers.Read(Place.TypeOf(m, column.Id)) : [];

    public static ElementGeometry Geometry(Entity column, IModelView m, IServices? services) {
        (Section section, string? material, _) = Spec(m, column);
        BuiltColumn built = Built(m, column, services);
        // A column shaped at its ends builds its own body.
        if (built.Shaped) {
            return Attached(column, m, services, built);
        }
        // This is the bare body without wraps. Finish adds the wrap layers as separate parts, so
        // including them here would count their volume twice.
        Solid? solid = Envelope(column, m, withLayers: false);
        if (solid is null) {
            return new([], null, null, ["The column has no height."]);
        }
        IReadOnlyList<Vec2> stem;
        IReadOnlyList<IReadOnlyList<Vec2>> holes;
        // Fine output uses the section's real shape with its own holes. Otherwise the outline and
        // holes of the plain section are used.
        if (services?.Get<GeometryOptions>()?.Fine ?? false) {
            (stem, holes) = section.Real();
        } else {
            stem = section.Outline();
            holes = section.Holes();
        }
        // A fine section without holes is extruded from its counter-clockwise ring.
        if (services?.Get<GeometryOptions>()?.Fine == true && holes.Count == 0) {
            // If this extrusion yields nothing, the envelope built above is kept.
            double z0 = Place.Elevation(m, column) + column.Num("baseOffset", 0);
            double height = Spec(m, column).Height;
            solid = Prism.ExtrudeFootprint(Polygon2.EnsureCcw(Place.Placed(stem, Place.Point(column), column.Num("rotation")).ToList()),
                z0, height, "column") ?? solid;
        }
        if (holes.Count > 0) {
            double z = Place.Elevation(m, column) + column.Num("baseOffset", 0);
            System.Func<IEnumerable<Vec2>, IReadOnlyList<Vec3>> xt = ring
                => Place.Placed(ring, Place.Point(column), column.Num("rotation"))
                    .Select(p => p.At(z)).ToList();
            // The outer ring and the holes are placed at the base and extruded straight up by the
            // height. The envelope remains if extrusion fails.
            solid = Prism.Extrude(xt(stem), holes.Select(xt).ToList(), new Vec3(0, 0, Spec(m, column).Height), "column") ?? solid;
        }
        List<string> problems = new(built.Problems);
        return Finish(column, m, services, section, material, solid, problems);
    }

    private static ElementGeometry Finish(Entity column, IModelView m, IServices? services, Section section,
                                          string? material, Solid solid, List<string> problems) {
        List<GeometryPart> parts = [new GeometryPart(column.Name, Materials.ColorOf(m, material), solid, material, "body")];
        parts.AddRange(LayerParts(column, m, services, section, problems));
        // Cut by priority against what the column meets, then the layers to their extent.
        List<GeometryPart> cut = CutPriorities.Apply(column, m, services, parts, problems);
        cut = LayerExtentCuts.Apply(column, m, services, cut, problems);
        // The plan cut shows the bare section outline, not the outer face of the wraps.
        Vec2[] footprint = Place.Placed(section.Outline(), Place.Point(column), column.Num("rotation"));
        return new(cut, [new PlanItem("cut", true, footprint)], [Place.Point(column)], problems.Count > 0 ? problems : null) { FineShape = section.HasRealShape };
    }

    /// <summary>Wrap layer bodies — one per wrap surface, shaped at the ends like the column.</summary>
    private static IEnumerable<GeometryPart> LayerParts(Entity column, IModelView m, IServices? services,
                                                         Section section, List<string> problems) {
        IReadOnlyList<WrapLayer> layers = Layers(m, column);
        if (layers.Count == 0) {
            yield break;
        }
        BuiltColumn built = Built(m, column, services);
        // There is one entry per layer, each a list of surfaces, each a list of rings.
        List<List<IReadOnlyList<IReadOnlyList<Vec2>>>> shapes = ColumnWraps.Shapes(section, layers).Item1;
        // Entry k of the shapes is read against layers[k], so both lists are taken in the same
        // layer order.
        for (int k = 0; k < shapes.Count; k++) {
            WrapLayer layer = layers[k];
            // The name falls back from the layer's name to its material's name to "Layer k",
            // counted from 1.
            string name = layer.Name ?? m.Get(layer.Material)?.Name ?? "Layer " + (k + 1);
            foreach (IReadOnlyList<IReadOnlyList<Vec2>> surface in shapes[k]) {
                // Outer ring first, then the holes, placed with the column.
                List<IReadOnlyList<Vec2>> rings = surface.Select(r => ColumnWraps.Placed(column, r)).ToList();
                // The first ring is the outer boundary and the rest are holes. The wrap is shaped
                // at its ends by the same resolved column.
                Solid? wrap = ColumnEnds.Body(built, rings[0], rings.Skip(1).ToList(), services, problems);
                if (wrap is not null) {
                    yield return new GeometryPart(name, Materials.ColorOf(m, layer.Material), wrap,
                        layer.Material, ColumnLayers.PartKey(k));
                }
            }
        }
    }

    /// <summary>A column shaped at its ends — its section rings given a body by the resolved ends.</summary>
    private static ElementGeometry Attached(Entity column, IModelView m, IServices? services, BuiltColumn built) {
        List<string> problems = new(built.Problems);
        (IReadOnlyList<Vec2> ring, IReadOnlyList<IReadOnlyList<Vec2>> holes) = ColumnEnds.Rings(column, built.Section,
            services?.Get<GeometryOptions>()?.Fine ?? false);
        Solid? solid = ColumnEnds.Body(built, ring, holes, services, problems);
        if (solid is null) {
            return new([], null, null, [.. problems, "The column has no height."]);
        }
        return Finish(column, m, services, built.Section, built.Material, solid, problems);
    }

    /// <summary>
    /// The base quantities — length, cross section, gross and net volume — and one set per wrap layer.
    /// </summary>
    public static IEnumerable<QuantitySet> Quantities(Entity column, ElementGeometry g, IModelView m) {
        // Geometry with no parts yields no quantity sets at all.
        if (g is null || g.Parts.Count == 0) {
            yield break;
        }
        // Length and section come from the last resolved ends, not from the geometry passed in.
        BuiltColumn last = ColumnEnds.LastOf(m, column);
        Section section = last.Section;
        double height = last.Height;
        // Net volume counts only non-layer parts, scaled by the section's real ratio. Gross is the
        // section area times the height: 0.3×0.3 m over 3 m gives 0.27 m³.
        double net = g.Parts.Where(p => !IsLayer(p.Key)).Sum(p => Measure.Volume(p.Solid)) * section.RealRatio;
        yield return new("Qto_ColumnBaseQuantities",
        [
            new("Length", height, "LENGTH"),
            new("CrossSectionArea", section.Area, "AREA", "Cross section"),
            new("GrossVolume", section.Area * height, "VOLUME", "Gross volume"),
            new("NetVolume", net, "VOLUME", "Net volume"),
        ]);
        // One set per wrap layer.
        IReadOnlyList<WrapLayer> layers = Layers(m, column);
        for (int k = 0; k < layers.Count; k++) {
            string key = ColumnLayers.PartKey(k);
            List<GeometryPart> part = g.Parts.Where(p => p.Key == key).ToList();
            // A layer that produced no bodies gets no quantity set.
            if (part.Count == 0) {
                continue;
            }
            // Side area is volume over thickness. For example, 0.02 m³ of a 0.01 m layer gives 2
            // m².
            double netSide = part.Sum(p => Measure.Volume(p.Solid));
            double width = layers[k].Thickness;
            yield return new("Zensaren_ColumnLayerQuantities",
            [
                new("Width", width, "LENGTH"),
                new("NetSideArea", netSide / width, "AREA", "Net side area"),
                new("NetVolume", netSide, "VOLUME", "Net volume"),
            ], key, part[0].Name, layers[k].Material);
        }
    }

    /// <summary>
    /// Parts whose key starts with "layer:" count as wrap layers. The comparison is ordinal, so
    /// case matters.
    /// </summary>
    private static bool IsLayer(string? key) => key is not null && key.StartsWith("layer:", System.StringComparison.Ordinal);
}
