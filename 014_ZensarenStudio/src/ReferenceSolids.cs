using Zensaren.Model;
using Zensaren.Platform;
using System.Linq;
using System.Text.Json.Nodes;

namespace Zensaren.Studio;

// Make a referenced model's element editable. What becomes editable is its stored body - its triangles -
// as a solid the editor computes on.
internal sealed class ReferenceSolids : IReferenceEditor
{
    /// <summary>
    /// Returns null when the element is made editable, or the reason it is not. A body of more triangles than
    /// the budget says so rather than building the solid.
    /// </summary>
    public string? MakeEditable(IEdit edit, IServices services, Entity e, int maxTriangles)
    {
        if (Spatial.StoreyOf(edit.Model, e.Id) == null) return "on no storey";

        int triangles = TrianglesOf(edit.Model, e);
        if (triangles == 0) return "no body (only its 2D)";
        // Checked before the solid is built, so an oversized body costs only an index count.
        if (triangles > maxTriangles) return $"more than {maxTriangles:N0} triangles";

        var body = StoredBodies.Geometry(e, edit.Model, services);
        // Counting can find triangles while the built geometry still has no parts, so this is
        // checked again.
        if (body?.Parts is not { Count: > 0 }) return "no body (only its 2D)";

        StudioModule.MakeSolid(edit, e, body.Parts, false);
        return null;
    }

    private static int TrianglesOf(IModelView m, Entity e)
    {
        // An instance counts the triangles of its source's stored body, not its own attributes; a
        // missing source or body gives 0.
        JsonObject? body = StoredBodies.InstanceOf(e) is (var source, _) ? m.Get(source)?.Attrs["body"] as JsonObject : e.Attrs["body"] as JsonObject;
        // Three indices make one triangle.
        return body?["parts"] is JsonArray parts
            ? parts.OfType<JsonObject>().Sum(p => StoredBodies.ReadPart(p).T.Length / 3) : 0;
    }
}
