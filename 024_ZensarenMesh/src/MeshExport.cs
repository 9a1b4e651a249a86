using Zensaren.Geometry;
using Zensaren.Mesh.Bos;
using Zensaren.Mesh.Fragments;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Coordination;

namespace Zensaren.Mesh;

/// <summary>The outcome of a mesh export: what went out and with what omissions.</summary>
public sealed record MeshExportResult(
    string Format,
    int Elements,
    int Triangles,
    int Materials,
    IReadOnlyList<string> Notes)
{
    public System.Text.Json.Nodes.JsonObject ToJson() =>
        new()
        {
            ["format"]    = Format,
            ["elements"]  = Elements,
            ["triangles"] = Triangles,
            ["materials"] = Materials,
            ["notes"]     = new System.Text.Json.Nodes.JsonArray([.. Notes.Select(n => (System.Text.Json.Nodes.JsonNode?)n)])
        };
}

public static class MeshExport
{
    /// <summary>
    /// How many points go out across all clouds: a survey is hundreds of
    /// millions, and a glTF buffer holds what a phone's memory holds.
    /// </summary>
    public const int MaxCloudPoints = 5_000_000;

    /// <summary>Writes the export and returns the bytes with what it found.</summary>
    public static (byte[] Bytes, MeshExportResult Result) Write(Session session, MeshExportOptions o)
    {
        // Point clouds are added after the model scene is built so that they can use its Origin.
        var scene = MeshScene.Build(session, o);
        if (o.PointClouds)
        {
            scene = WithClouds(session, scene, o);
        }
        // With clouds only, an export still goes ahead even when no element is shown.
        if (scene.ElementCount == 0 && scene.Clouds.Count == 0)
        {
            throw new CommandException("There is nothing to export: no element is shown.");
        }

        var bytes = o.Format switch
        {
            "glb" => GltfWriter.Glb(scene),
            "gltf" => GltfWriter.Gltf(scene),
            "usdz" => UsdWriter.Usdz(scene),
            "usda" => UsdWriter.Usda(scene),
            "dae" => ColladaWriter.Dae(scene),
            "obj" => ObjWriter.Zip(scene),
            "frag" => FragWriter.Write(scene, false, null, FragContext.Of(session, scene, o)),
            "bos" => BosWriter.Write(
                scene,
                FragContext.Of(session, scene, o),
                OpeningVoids.Of(session.Model, session.Catalog, VoidOptions.All)),
            _ => throw new CommandException($"„{o.Format}” is not a 3D format.")
        };

        // This note goes in after writing, so it reaches the result and not the written file.
        if (o.Format is "usda" or "dae" or "frag" or "bos"
            && scene.Materials.Any(m => m.Texture != null))
        {
            // These carry a plain colour where the material has an image.
            scene.Notes.Add(o.Format.ToUpperInvariant()
                + " is one file without the materials' own images: their textures go out in GLB, glTF and USDZ.");
        }

        return (bytes, new MeshExportResult(o.Format, scene.ElementCount, scene.TriangleCount,
            scene.Materials.Count, scene.Notes));
    }

    /// <summary>
    /// The shown clouds, a sample of each, each cloud its own entry in the scene.
    /// </summary>
    private static MeshScene WithClouds(Session session, MeshScene scene, MeshExportOptions o)
    {
        var model = session.Model;
        // "3d" stands for the default 3D view; with no view id, graphics stays null and visibility
        // comes from LookIn with no view.
        var view = o.ViewId == null ? null : o.ViewId == "3d" ? GraphicsSets.As3dView(model) : model.Get(o.ViewId);
        var graphics = view == null ? null : GraphicsSets.Of(model, view);
        var shown = PointCloudLinks.All(model)
            .Select(l => (link: l, look: PointCloudLinks.LookIn(graphics, l)))
            .Where(x => x.look.Shown && PointCloudLinks.StoreOf(x.link) != null)
            .ToList();
        if (shown.Count == 0)
        {
            return scene;
        }

        var clouds = new List<MeshCloud>();
        foreach (var (link, look) in shown)
        {
            var (positions, colours) = PointCloudLinks.Sample(
                model, link, look, MaxCloudPoints / shown.Count);
            // Globally referenced survey coordinates: shifted to the model
            // origin so a large survey does not sit a million metres out.
            for (var i = 0; i + 2 < positions.Length; i += 3)
            {
                // The subtraction runs in float on single-precision coordinates, so survey values
                // already lose detail before the shift.
                positions[i + 0] -= (float)scene.Origin.E;
                positions[i + 1] -= (float)scene.Origin.N;
                positions[i + 2] -= (float)scene.Origin.H;
            }
            clouds.Add(new MeshCloud(link.Name, positions, colours));
        }

        if (o.Format is "glb" or "gltf")
        {
            scene.Notes.Add($"Point clouds: {clouds.Sum(c => c.Positions.Length / 3):N0} points of "
                + $"{clouds.Count} cloud(s), a sample of each of at most "
                + $"{MaxCloudPoints / shown.Count:N0}.");
        }
        else
        {
            // For the other formats the clouds still go into the scene, and only this note records
            // that they are left out.
            scene.Notes.Add("Point clouds go out in GLB and glTF only: this format leaves them out.");
        }
        // The clouds take the place of any the scene already held; the notes list is shared, so
        // the notes added above stay.
        return scene with { Clouds = clouds };
    }
}
