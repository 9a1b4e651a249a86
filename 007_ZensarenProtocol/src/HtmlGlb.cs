using Zensaren.Mesh;
using Zensaren.Platform;

namespace Zensaren.Protocol;

/// <summary>The project page's 3D model: a view's GLB as base64 text, with the elements it holds.</summary>
internal static class HtmlGlb
{
    /// <summary>The GLB of the view (the default 3D when null), or null when it shows no element.</summary>
    public static (string Text, IReadOnlyCollection<string> Ids)? Glb(Session session, string? viewId)
    {
        var scene = MeshScene.Build(session, new MeshExportOptions("glb", viewId));
        if (scene.ElementCount == 0) return null;
        var ids = scene.Groups.SelectMany(g => g.Elements).SelectMany(e => e.Flatten())
            .Select(e => e.GlobalId).OfType<string>().ToHashSet(StringComparer.Ordinal);
        return (Convert.ToBase64String(GltfWriter.Glb(scene)), ids);
    }

    /// <summary>The length of that text: what the model adds to the page.</summary>
    public static long GlbSize(Session session, string? viewId) => Glb(session, viewId)?.Text.Length ?? 0;
}
