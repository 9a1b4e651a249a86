/*
 * Reads IFC alignments from STEP text and turns them into Alignment objects. For each IFCALIGNMENT
 * it follows IFCRELNESTS relations to reach its horizontal, vertical and cant layers. It follows
 * them again to reach each layer's IFCALIGNMENTSEGMENT entries, and each entry's last argument
 * points to the entity holding its parameters. Lengths are scaled by the project length unit and
 * horizontal directions by the angle unit. When a layer has more than one segment and the last one
 * has zero length, that last segment is dropped.
 */
namespace Zensaren.Alignments;

using Zensaren.Geometry;
using Zensaren.Ifc;

public static class IfcAlignmentReader
{
    public static List<IfcAlignmentRead> Read(string text)
    {
        return Read(StepFile.Parse(text));
    }
    public static List<IfcAlignmentRead> Read(StepFile f)
    {
        var (length, angle) = IfcModel.ProjectUnits(f);
        var resx = new List<IfcAlignmentRead>();
        foreach (var al in f.OfType("IFCALIGNMENT"))
        {
            // Horizontal starts empty so an alignment with no horizontal layer still yields an
            // Alignment, while vertical and cant stay null when absent.
            var hor = (IReadOnlyList<HorizontalSegment>)Array.Empty<HorizontalSegment>();
            List<VerticalSegment>? vert = null;
            CantLayer? cant = null;
            foreach (var g in Nested(f, al.Id))
            {
                // Each segment's last argument is resolved, and references that resolve to no
                // entity are discarded by OfType.
                var seg = Nested(f, g.Id).Where(s => s.Type == "IFCALIGNMENTSEGMENT")
                    .Select(s => f.Get(s[s.Args.Count - 1])).OfType<StepEntity>().ToList();
                switch (g.Type)
                {
                    case "IFCALIGNMENTHORIZONTAL":
                        hor = seg.Where(d => d.Type == "IFCALIGNMENTHORIZONTALSEGMENT").Select(d => Horizontal(f, d, length, angle)).ToList();
                        break;
                    case "IFCALIGNMENTVERTICAL":
                        vert = seg.Where(d => d.Type == "IFCALIGNMENTVERTICALSEGMENT").Select(d => Vertical(d, length)).ToList();
                        break;
                    case "IFCALIGNMENTCANT":
                        // The cant layer's own last argument, scaled by the length unit, becomes
                        // the CantLayer's first value.
                        cant = new CantLayer(Num(g[g.Args.Count - 1]) * length, seg.Where(d => d.Type == "IFCALIGNMENTCANTSEGMENT").Select(d => CantOf(d, length)).ToList());
                        break;
                }
            }
            // Three segments ending in length 0 become two, but a single zero-length segment is
            // kept.
            if (hor.Count > 1 && hor[hor.Count - 1].Length == 0)
            {
                hor = hor.Take(hor.Count -1).ToList();
            }
            if (vert != null && vert.Count > 1 && vert[vert.Count -1].HorizontalLength == 0)
            {
                vert.RemoveAt(vert.Count -1);
            }
            if (cant is not null && cant.Segments is { Count: > 1 } && cant.Segments[cant.Segments.Count - 1].HorizontalLength == 0)
            {
                // The record is copied with a shorter segment list rather than changed in place.
                cant = cant with{ Segments = cant.Segments.Take(cant.Segments.Count -1).ToList() };
            }
            resx.Add(new IfcAlignmentRead(al.Id, al[2] as string, new Alignment(hor, vert, cant)));
        }
        return resx;
    }
    /// <summary>
    /// Scans every IFCRELNESTS whose argument 4 references id and collects the resolved entries of
    /// its argument 5 list, in file order, skipping references that resolve to nothing.
    /// </summary>
    private static List<StepEntity> Nested(StepFile f, int id)
    {
        var list = new List<StepEntity>();
        foreach (var r in f.OfType("IFCRELNESTS"))
        {
            if (r[4] is StepRef ref1 && ref1.Id == id && r[5] is List<object> objs)
            {
                foreach (var del in objs)
                {
                    var o = f.Get(del);
                    if (o is not null) list.Add(o);
                }
            }
        }
        return list;
    }
    private static double Num(object v) =>  IfcModel.Num(v);
    /// <summary>
    /// A null argument (an unset optional) gives null instead of a number.
    /// </summary>
    private static double? OptNum(object v) => v is not null ? Num(v) : null;
    private static HorizontalSegment Horizontal(StepFile f, StepEntity e, double u, double angle)
    {
        var vec = f.Get(e[2]) as StepEntity;
        var a = vec?[0] as List<object>;
        // The start point comes from the first argument list of the entity referenced by argument
        // 2. Fewer than two coordinates give the origin.
        Vec2 pos = a is { Count: >= 2 } ? new(Num(a[0]) * u, Num(a[1]) * u) : new(0, 0);
        // An unrecognised or missing enum in argument 8 falls back to the default segment type.
        return new HorizontalSegment(
            SegmentTypes.Horizontal((e[8] as StepEnum)?.Value) ?? default,
            pos,
            Num(e[3]) * angle,
            Num(e[4]) * u,
            Num(e[5]) * u,
            Num(e[6]) * u,
            OptNum(e[7]) is { } r ? r * u : null
        );

    }

    /// <summary>
    /// Arguments 5 and 6 are left unscaled, while all the other numeric arguments are multiplied by
    /// the length unit.
    /// </summary>
    private static VerticalSegment Vertical(StepEntity e, double u)
    {
        return new VerticalSegment(
            SegmentTypes.Vertical((e[8] as StepEnum)?.Value) ?? default,
            Num(e[2]) * u,
            Num(e[3]) * u,
            Num(e[4]) * u,
            Num(e[5]),
            Num(e[6]),
            OptNum(e[7]) is { } r ? r * u : null
        );
    }
    /// <summary>
    /// Every numeric argument is scaled by the length unit, and optional arguments 5 and 7 stay
    /// null when unset.
    /// </summary>
    private static CantSegment CantOf(StepEntity e, double u) =>
        new(
            SegmentTypes.Cant((e[8] as StepEnum)?.Value) ?? default,
            Num(e[2]) * u,
            Num(e[3]) * u,
            Num(e[4]) * u,
            OptNum(e[5]) is { } a ? a * u : null,
            Num(e[6]) * u,
            OptNum(e[7]) is { } b ? b * u : null
        );
}
