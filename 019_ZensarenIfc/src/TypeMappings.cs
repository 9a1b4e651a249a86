using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Ifc;

/// <summary>
/// The types a file brings, mapped onto the project's own (Manage → Map imported types). The
/// mappings are remembered on the project under <see cref="Key"/>, per file name: an imported
/// type's name to the id of the project's type it becomes.
/// </summary>
internal static class TypeMappings
{
    public const string Key = "typeMappings";

    /// <summary>Makes each type the file created the project's, as mapped for this file before; the number made so.</summary>
    public static int AfterImport(IEdit edit, IServices services, IReadOnlyCollection<string> created, string? fileName)
    {
        if (fileName is null || Spatial.Project(edit.Model)?.Attrs[Key]?[fileName] is not JsonObject map) return 0;
        int mapped = 0;
        foreach (var id in created.ToList())
        {
            if (edit.Model.Get(id) is not { } type || (string?)map[type.Name] is not { } target
                || edit.Model.Get(target) is not { } own || own.Class != type.Class) continue;
            // The instances move over to the project's type, and the imported one goes.
            foreach (var instance in edit.Model.RelatedOf(id, "IfcRelDefinesByType").ToList())
            {
                edit.Unrelate("IfcRelDefinesByType", instance.Id);
                edit.Relate("IfcRelDefinesByType", own.Id, instance.Id);
            }
            edit.Remove(id);
            mapped++;
        }
        return mapped;
    }

    /// <summary>How many of the created types have a type of the project's own of their class to be mapped onto.</summary>
    public static int Mappable(IModelView m, IReadOnlyCollection<string> created) =>
        created.Select(m.Get).OfType<Entity>().Count(t => m.OfClass(t.Class).Any(o => !created.Contains(o.Id)));
}
