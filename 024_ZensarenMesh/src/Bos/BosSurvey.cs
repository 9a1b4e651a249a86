using System.Text.Json.Nodes;
using System.Linq;
using Zensaren.Ifc;

namespace Zensaren.Mesh.Bos;

/// <summary>Lowering of a BIM Open Schema model into the survey document: the entity tallies per kind and the
/// building storeys with their instance counts, in the shape produced through <see cref="IfcSurvey"/>.</summary>
public static class BosSurvey {
    /// <summary>The survey of a <see cref="BosView"/>: entities with instances tallied by kind, storeys listed with
    /// their counts and ordered by elevation.</summary>
    public static JsonObject Of(BosView v, string name, long size) {
        var counts = new Dictionary<string, int>();
        var per = new Dictionary<int, int>();
        int unassigned = 0;
        // Storey entities are not counted as elements even when they carry geometry.
        foreach (int e in v.InstancesOf.Keys) if (!v.Storeys.Contains(e)) {
            string kind = KindOf(v, e);
            counts[kind] = counts.GetValueOrDefault(kind) + 1;
            // Each entity counts once per storey, however many instances it has.
            if (v.StoreyOf.TryGetValue(e, out int s)) per[s] = per.GetValueOrDefault(s) + 1;
            else unassigned++;
        }
        // Storeys with no elevation sort as 0.0, and only storeys holding at least one counted
        // entity are listed.
        var storeys = per.Keys.Select(s => (v.StoreyKey(s), v.Name(s) ?? $"Storey {s}", v.Elevation(s) ?? 0.0, per[s]))
            .OrderBy(s => s.Item3);
        return IfcSurvey.Shape(name, size, "BIM Open Schema", v.Data.Generator, counts, storeys, unassigned);
    }

    /// <summary>The kind of a geometry entity, from its mapped class and its name.</summary>
    public static string KindOf(BosView v, int e) => IfcSurvey.KindOf(v.Class[e], v.Name(e));
}
