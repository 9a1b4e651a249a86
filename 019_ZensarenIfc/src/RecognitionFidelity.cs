using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Ifc;

/// <summary>
/// The fidelity gate's measure: a recognised element's native body against the body the file
/// gave it — their volumes and their bounding boxes, within the gate's tolerances.
/// </summary>
internal static class RecognitionFidelity
{
    static readonly string[] Sides = ["-x", "-y", "bottom", "+x", "+y", "top"];

    /// <summary>The element's geometry as its class makes it, or its stored body.</summary>
    public static ElementGeometry? NativeGeometry(Entity e, IModelView m, IServices services) =>
        (services as IGeometryProducers)?.Geometry(e.Class) is { } producer ? producer(e, m, services) : StoredBodies.Geometry(e, m, services);

    /// <summary>The geometry's solids as meshes; none for no geometry.</summary>
    public static List<MeshBuilder> Meshes(ElementGeometry? g) =>
        g?.Parts.Where(p => p.Solid is not null).Select(p => MeshBuilder.FromSolid(p.Solid)).ToList() ?? [];

    /// <summary>The elements the element is joined to, by path or element connections.</summary>
    public static List<string> JoinedTo(IModelView view, string id) =>
        view.RelationsOf(id).Where(r => r.Class is "IfcRelConnectsPathElements" or "IfcRelConnectsElements")
            .SelectMany(r => r.Related.Prepend(r.Relating)).Where(x => x != id).Distinct().ToList();

    /// <summary>The file's bodies cut as the native element is cut; the same list when nothing cuts it.</summary>
    public static List<MeshBuilder> CutAsNative(Entity entity, IModelView view, List<MeshBuilder> file, ICutters cutters, ISolidBooleans booleans)
    {
        if (Box(file) is not { } box) return file;
        var tools = cutters.For(entity, view, box);
        if (tools.Count == 0) return file;
        var cut = new List<MeshBuilder>();
        foreach (var m in file)
        {
            var w = m.Welded();
            var solid = SolidFromMesh.Build(w.Vertices, w.Triangles, null, 1e-06, 1e-07);
            cut.Add(solid is not null && booleans.Difference(solid, tools) is { } rest ? MeshBuilder.FromSolid(rest) : m);
        }
        return cut;
    }

    /// <summary>
    /// One element measured: it passes when its native volume is within the gate's share of the
    /// file's and every side of its box within the gate's millimetres. A difference that lies
    /// only in its volume, on an element joined to others, is the joins' when the gate allows.
    /// </summary>
    public static FidelityCheck Check(string id, string ifcClass, string cls, string? name, List<MeshBuilder> file, List<MeshBuilder> native,
        FidelityOptions gate, bool clipped, string source, List<string> joinedTo)
    {
        name ??= "";
        if (Box(file) is not { } fb)
            return new FidelityCheck(id, ifcClass, cls, name, false, true, null, null, null, null, "the file gives it no body", null, source);
        double fv = Volume(file);
        if (Box(native) is not { } nb)
            return new FidelityCheck(id, ifcClass, cls, name, true, false, null, null, null, null, null, "no native body", source, FileVolume: fv);
        double nv = Volume(native);
        double[] d = [Math.Abs(nb.Min.X - fb.Min.X), Math.Abs(nb.Min.Y - fb.Min.Y), Math.Abs(nb.Min.Z - fb.Min.Z),
            Math.Abs(nb.Max.X - fb.Max.X), Math.Abs(nb.Max.Y - fb.Max.Y), Math.Abs(nb.Max.Z - fb.Max.Z)];
        int worst = Array.IndexOf(d, d.Max());
        double boxMm = d[worst] * 1000, volume = Math.Abs(nv - fv) / Math.Max(fv, 1e-9);
        bool boxOk = boxMm <= gate.Mm, volumeOk = volume <= gate.Volume;
        bool byJoin = !volumeOk && boxOk && gate.Joins && joinedTo.Count > 0;
        bool pass = boxOk && volumeOk || byJoin;
        // A clipped body differs at its clipping plane, its top, first.
        string? cause = pass ? null : !boxOk ? (clipped && Sides[worst] == "top" ? "clipped by a plane" : $"its box differs at the {Sides[worst]}") : "its volume differs";
        return new FidelityCheck(id, ifcClass, cls, name, true, pass, volume, boxMm, boxOk ? null : Sides[worst], null, null, cause, source,
            FileVolume: fv, NativeVolume: nv, JoinedTo: joinedTo, ByJoin: byJoin);
    }

    /// <summary>The checks made, in the order met; an element that left the model leaves no check.</summary>
    public static List<FidelityCheck> Settle(FidelityCheck?[] measured, FidelityOptions gate) =>
        gate.On ? measured.OfType<FidelityCheck>().ToList() : [];

    /// <summary>The types recognition made that no element is of any longer, taken out again.</summary>
    public static void DropUnusedTypes(IEdit edit, RecognitionContext? recognition)
    {
        foreach (var id in recognition?.CreatedTypes.ToList() ?? [])
            if (edit.Model.Get(id) is not null && !edit.Model.RelatedOf(id, "IfcRelDefinesByType").Any())
            {
                edit.Remove(id);
                recognition!.CreatedTypes.Remove(id);
            }
    }

    static (Vec3 Min, Vec3 Max)? Box(List<MeshBuilder> meshes)
    {
        var all = meshes.Where(m => m.Triangles.Count > 0).SelectMany(m => m.Vertices).ToList();
        return all.Count == 0 ? null : (new Vec3(all.Min(p => p.X), all.Min(p => p.Y), all.Min(p => p.Z)),
            new Vec3(all.Max(p => p.X), all.Max(p => p.Y), all.Max(p => p.Z)));
    }

    /// <summary>The meshes' enclosed volume, each closed shell by the divergence theorem.</summary>
    static double Volume(List<MeshBuilder> meshes) => meshes.Sum(m => Math.Abs(m.Triangles.Sum(t =>
        Vec3.Dot(m.Vertices[t.Item1], Vec3.Cross(m.Vertices[t.Item2], m.Vertices[t.Item3]))) / 6));
}
