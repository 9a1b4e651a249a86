/*
 * Adapts the module's callbacks to model data and JSON. A command handler tags doors and windows
 * on a plan view, and a roof callback turns a roof's layers into thermal-layer inputs. Small
 * delegates route door, window and opening geometry to Openings and quantities to FillQuantities.
 * Converters shape strings, joinery triples, region sizes and floor-spring models into JsonNode
 * values.
 */
using Zensaren.Architecture.Roofs;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Zensaren.Architecture;

public sealed partial class ArchitectureModule : IZensarenModule, IViewAnnotations
{
    /// <summary>
    /// A missing viewId is looked up as the empty string. The door and window types pass through as
    /// given, possibly null, to OpeningMarkers.TagAll, whose result is returned under "tagged".
    /// </summary>
    private JsonNode TagOpenings(Zensaren.Platform.ICommandContext ctx, JsonObject a)
    {
        var view = ctx.Model.Get((string?) a["viewId"] ?? "");
        // The view must exist, be of class ZensarenView and have kind "plan"; anything else throws
        // before any tagging.
        if (view is null || view.Class != "ZensarenView" || view.Str("kind") != "plan")
            throw new CommandException("Doors and windows are tagged on a plan view of their storey.");
        return new JsonObject
        {
            ["tagged"] = OpeningMarkers.TagAll(ctx, view, (string?) a["doorType"], (string?) a["windowType"]),
        };
    }

    /// <summary>
    /// Returns null when the roof has no layers. Otherwise it returns kind "roof", scope "element",
    /// one input per layer and notes. A framed roof adds the note about the uncounted rafter zone.
    /// </summary>
    private (string, IReadOnlyList<ThermalLayerInput>, string, IReadOnlyList<string>)? RoofThermalLayers(IModelView m, Entity roof)
    {
        var layers = Roof.LayersOf(roof);
        if (layers.Count == 0) return null;
        var notes = Roof.Resolve(roof, m)?.Framed == true ? new[]
        {
            "The rafter zone under the layers (timber and what fills it) is not counted.",
        } : Array.Empty<string>();
        // A layer with an empty material name, or one Materials.Find cannot resolve, gets a null
        // material id.
        return ("roof", layers.Select(l =>
            new ThermalLayerInput(l.DisplayName, l.Material.Length > 0 ? Materials.Find(m, l.Material)?.Id : null, l.Thickness)).ToList(), "element", notes);
    }

    /// <summary>
    /// Both fill callbacks yield identical geometry through Openings.FillGeometry.
    /// </summary>
    private ElementGeometry SoFillGeom(Entity fill, IModelView model, IServices a) => Openings.FillGeometry(fill, model);
    private ElementGeometry SoOpeningFillGeom(Entity fill, IModelView model, IServices a) => Openings.FillGeometry(fill, model);
    private ElementGeometry SoOpeningGeom(Entity opening, IModelView model, IServices services)
        => Openings.BareGeometry(opening, model, services);
    /// <summary>
    /// Door and window quantities differ only in the quantity-set name handed to FillQuantities.
    /// </summary>
    private IEnumerable<QuantitySet> QtoDoor(Entity fill, ElementGeometry a, IModelView model) =>
        ArchitectureModule.FillQuantities(fill, model, "Qto_DoorBaseQuantities");
    private IEnumerable<QuantitySet> QtoWindow(Entity fill, ElementGeometry a, IModelView model) =>
        ArchitectureModule.FillQuantities(fill, model, "Qto_WindowBaseQuantities");

    private JsonNode StringNode(string x) => x;

    /// <summary>
    /// Keeps the key and serializes the tuple's frame, sash and profile with ArchitectureJson's
    /// generated type metadata.
    /// </summary>
    private KeyValuePair<string, JsonNode?> JoineryEntry(KeyValuePair<string, (JoineryFrame, JoinerySash, JoineryProfile)> kv) =>
        new(kv.Key, new JsonObject
        {
            ["frame"] = JsonSerializer.SerializeToNode(kv.Value.Item1, ArchitectureJson.Default.JoineryFrame),
            ["sash"] = JsonSerializer.SerializeToNode(kv.Value.Item2, ArchitectureJson.Default.JoinerySash),
            ["profile"] = JsonSerializer.SerializeToNode(kv.Value.Item3, ArchitectureJson.Default.JoineryProfile),
        });

    /// <summary>
    /// The tuple is read in order as region, width, then height.
    /// </summary>
    private JsonNode RegionSizeNode((string, double, double) z) => new JsonObject
    {
        ["region"] = z.Item1,
        ["width"] = z.Item2,
        ["height"] = z.Item3,
    };

    private JsonNode FloorSpringNode(FloorSpringModel m) => new JsonObject
    {
        ["id"] = m.Id,
        ["maxMass"] = m.MaxMass,
        ["maxWidth"] = m.MaxWidth,
        ["strength"] = m.Strength,
        ["length"] = m.Length,
        ["width"] = m.Width,
        ["depth"] = m.Depth,
    };
}
