using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>A 3D look at the joinery: one wall with the fill at its middle, built in a throwaway store with the project's materials and wall type, then drawn by the registered geometry producers and filters. Bad numbers read as a problem, never a model.</summary>
public static class JoineryPreview3D
{
    /// <summary>Metres of air round the opening.</summary>
    public const double Margin = 0.6;

    /// <summary>
    /// Builds the preview in its own store, so the project is only read, never edited. The result
    /// holds either "problem" alone or "parts" and "size".
    /// </summary>
    public static JsonObject Of(JoinerySpec spec, IModelView project, IServices services)
    {
        string? problem = Joinery.Problem(spec);
        if (problem != null) return new JsonObject { ["problem"] = problem };
        ModelStore scratch = new();
        History history = new(scratch);
        Entity? wall = null;
        Entity? fill = null;
        // A fill wants its host: plenty of wall either side, and the opening off the ends.
        double length = spec.Width + 1.2;
        // At least 2.7 m tall, and always 0.45 m above the head. A 1.2 m sill under a 1.5 m fill
        // gives 3.15.
        double height = Math.Max(2.7, spec.SillHeight + spec.Height + 0.45);
        try
        {
            history.Execute("Preview", edit =>
            {
                // Copies the project's materials first so the wall and fill layers can refer to
                // them in the scratch store.
                foreach (Entity m in project.OfClass("IfcMaterial")) edit.Add(m);
                Entity storey = Spatial.EnsureStorey(edit);
                // The wall takes the name and layers of the project's first wall type when it has one, the default layers otherwise.
                Entity? live = project.OfClass("IfcWallType").FirstOrDefault();
                List<LayerSpec>? liveLayers = live != null
                    ? LayerSets.LayersOf(project, live.Id).Select(l => LayerSets.SpecOf(project, l)).ToList() : null;
                wall = Walls.AddUnjoined(edit, storey.Id, new Vec2(-length / 2, 0), new Vec2(length / 2, 0), height, 0,
                    WallTypes.Create(edit, live?.Name,
                        liveLayers is { Count: > 0 } ? (IReadOnlyList<LayerSpec>)liveLayers : WallTypes.DefaultLayers));
                Entity type = Openings.CreateType(edit, spec);
                // Sets the fill at length / 2 along the wall, which runs from -length / 2 to
                // length / 2. For a 1.0 m fill in a 2.2 m wall that is 1.1 m, the wall's middle.
                fill = Openings.AddFill(edit, scratch.Get(wall.Id), type, length / 2, spec.SillHeight);
            }, "me");
        }
        catch (CommandException e)
        {
            // A command that fails inside the edit comes back as a problem message, in the same
            // shape as a spec that fails the check.
            return new JsonObject { ["problem"] = e.Message };
        }

        JsonArray parts = new();
        // The wall, then the fill, each through its registered producer and the filters.
        IGeometryProducers producers = services.Get<IGeometryProducers>();
        // Both entities are set once the edit has run without throwing, which is the only way to
        // reach here.
        foreach (Entity element in new[] { scratch.Get(wall!.Id), scratch.Get(fill!.Id) })
        {
            GeometryProducer? producer = producers?.Geometry(element.Class);
            if (producer == null) continue;
            ElementGeometry? geometry = producer(element, scratch, services);
            if (geometry == null) continue;
            // A filter that returns null leaves the geometry as it was, and each filter works on
            // the previous one's output.
            foreach (IGeometryFilter f in services.All<IGeometryFilter>()) geometry = f.Apply(element, geometry, scratch, services) ?? geometry;
            foreach (GeometryPart part in geometry.Parts)
            {
                TriMesh mesh = part.Tessellate();
                // Skips parts that tessellate to nothing, so no empty meshes reach the JSON.
                if (mesh.Positions.Length == 0) continue;
                parts.Add(new JsonObject
                {
                    ["element"] = element.Class == "IfcWall" ? "wall" : "fill",
                    ["name"] = part.Name,
                    ["color"] = part.Color,
                    ["material"] = part.Material,
                    ["positions"] = Floats(mesh.Positions),
                    ["indices"] = new JsonArray(mesh.Indices.Select(i => (JsonNode?)i).ToArray()),
                    ["edges"] = Floats(mesh.Edges)
                });
            }
        }
        // The wall's thickness from its section, for the overall size.
        IReadOnlyList<Walls.Band>? section = Walls.Section(scratch, scratch.Get(wall!.Id));
        // Thickness spans the outermost band faces. Bands 0 to 0.1 and 0.1 to 0.3 give 0.3. With
        // no section it falls back to 0.25.
        double thickness = section is { Count: > 0 } ? section.Max(b => b.To) - section.Min(b => b.From) : 0.25;
        return new JsonObject
        {
            ["parts"] = parts,
            ["size"] = new JsonArray((JsonNode?)length, thickness, (JsonNode?)height)
        };
    }

    /// <summary>
    /// Rounds to 4 places, which is 0.1 mm when the units are metres, and keeps the JSON short.
    /// </summary>
    private static JsonArray Floats(float[] v) => new(v.Select(x => (JsonNode?)Math.Round(x, 4)).ToArray());
}
