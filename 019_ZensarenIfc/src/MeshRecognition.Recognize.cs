using System.Diagnostics;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Ifc;

public static partial class MeshRecognition
{
    /// <summary>
    /// Reads elements that arrived as meshes as the recognizers' own: each host whose body is a
    /// prism, with the holes in it and the doors and windows that fill them, is handed to the
    /// recognizers under its own id. What none claims stays as it was; what the fidelity gate
    /// (when enforcing) finds too far from its mesh is put back.
    /// </summary>
    public static MeshRecognitionReport Recognize(IEdit edit, IServices services, IReadOnlyList<string> ids, FidelityOptions? fidelity = null)
    {
        var recognizers = services.All<IIfcRecognizer>();
        if (recognizers.Count == 0 || ids.Count == 0) return MeshRecognitionReport.None;
        var gate = fidelity ?? FidelityOptions.Default;
        var watch = Stopwatch.StartNew();
        var m = edit.Model;
        var ctx = new RecognitionContext(services);
        var candidates = ids.Select(m.Get).OfType<Entity>().Where(StoredBodies.Has).ToList();
        var prepared = candidates.ToDictionary(e => e.Id, e => Prepare(e, m, services));
        var fillers = candidates.Where(e => Fillers.Contains(ClassOf(e)) && prepared[e.Id].Box is not null).ToList();
        var taken = new HashSet<string>();
        var byClass = new Dictionary<string, int>();
        var checks = new List<FidelityCheck>();
        int recognized = 0, reverted = 0;
        foreach (var e in candidates.Where(e => !Fillers.Contains(ClassOf(e))))
        {
            var p = prepared[e.Id];
            if (p.Geometry is null) continue;
            var shapes = p.Read.OfType<(ShapePrism Prism, List<Hole> Holes)>().ToList();
            if (shapes.Count == 0 || shapes.Count != p.Read.Count) { ctx.Skip("a mesh that is not a prism"); continue; }
            var prism = Join(shapes.Select(s => s.Prism).ToList());
            if (prism is null) { ctx.Skip("parts that make no one prism"); continue; }
            var fills = new List<Entity>();
            var openings = new List<ForeignOpening>();
            foreach (var h in JoinHoles(shapes.SelectMany(s => s.Holes).ToList()))
            {
                // A door or window whose box sits in the hole fills it.
                var fill = fillers.FirstOrDefault(f => !taken.Contains(f.Id) && Inside(prepared[f.Id].Box!.Value, h.Box));
                if (fill is not null) { taken.Add(fill.Id); fills.Add(fill); }
                openings.Add(new ForeignOpening(Step.Guid(e.Id, "opening:" + openings.Count), "Opening", [h.Prism],
                    fill is null ? null : new ForeignFill(fill.Id, ClassOf(fill), fill.Name, h.Width, h.Height, null, fill.Str(TypeNameKey), null, Properties(fill))));
            }
            var f = new ForeignElement(e.Id, ClassOf(e), e.PredefinedType, e.Name, e.Str("objectType"), Spatial.StoreyOf(m, e.Id)?.Id ?? "",
                [prism], null, openings, e.Str(TypeNameKey), null, null, null, Properties(e), Box: p.Box);
            // The mesh makes way for what is made in its place, under its id; its relations are kept to put it back.
            var mine = fills.Prepend(e).Select(x => (Entity: x, Relations: Related(m, x.Id))).ToList();
            var file = p.Geometry.Parts.Where(x => x.Solid is not null).Select(x => MeshBuilder.FromSolid(x.Solid)).ToList();
            foreach (var (x, _) in mine) edit.Remove(x.Id);
            int mark = ctx.Made.Count;
            string? made = null;
            foreach (var rz in recognizers.Where(r => r.Takes(f.IfcClass)))
            {
                try { made = rz.Recognize(edit, f, ctx); }
                catch (CommandException x) { ctx.Skip(x.Message); }
                if (made is not null) break;
            }
            var native = made is null ? null : m.Get(made);
            FidelityCheck? check = native is null || !gate.On ? null
                : RecognitionFidelity.Check(e.Id, f.IfcClass, native.Class, e.Name, file, RecognitionFidelity.Meshes(RecognitionFidelity.NativeGeometry(native, m, services)),
                    gate, false, "mesh", RecognitionFidelity.JoinedTo(m, native.Id));
            if (native is null || check is { Pass: false } && gate.Enforcing)
            {
                // Nothing claimed it, or what was made strays too far: the meshes come back as they were.
                foreach (var id in ctx.Made.Skip(mark).Append(made).OfType<string>().Distinct())
                    if (m.Get(id) is not null) edit.Remove(id);
                foreach (var (x, relations) in mine)
                {
                    edit.Add(x);
                    foreach (var (cls, relating) in relations) if (m.Get(relating) is not null) edit.Relate(cls, relating, x.Id);
                }
                foreach (var x in fills) taken.Remove(x.Id);
                if (native is not null) { reverted++; checks.Add(check! with { Reverted = true }); }
                continue;
            }
            if (check is not null) checks.Add(check);
            recognized++;
            byClass[native.Class] = byClass.GetValueOrDefault(native.Class) + 1;
        }
        foreach (var rz in recognizers) rz.Finish(edit, ctx);
        return new MeshRecognitionReport(recognized, byClass, ctx.Skipped,
            gate.On ? new FidelityReport(gate, checks, reverted, watch.Elapsed.TotalMilliseconds) : null);
    }
}
