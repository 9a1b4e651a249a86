using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>Structural beams — types, spans, bodies and quantities. A beam runs from its start to its
/// end (along an arc where it has a rise), its section hanging below its top, centred on its axis.</summary>
public static class Beams
{
    /// <summary>A beam type with its section and material; named for the section when no name is given.</summary>
    public static Entity CreateType(IEdit edit, string? name = null, Section? section = null,
        string material = "Reinforced concrete")
    {
        section ??= Section.Rectangle(0.25, 0.4);
        JsonObject attrs = new() { ["section"] = section.ToJson(), ["material"] = Materials.Ensure(edit, material).Id };
        Entity type = new(edit.NewId(), "IfcBeamType",
            string.IsNullOrWhiteSpace(name) ? "Beam " + section.Label : name.Trim(), attrs, "BEAM");
        edit.Add(type);
        return type;
    }

    /// <summary>The seeded default — a rectangular 250×400 mm reinforced concrete beam.</summary>
    public static Entity DefaultType(IEdit edit) => CreateType(edit, null, Section.Rectangle(0.25, 0.4));

    /// <summary>The section and the material of the beam's type; a 250×400 mm rectangle without one.</summary>
    public static (Section Profile, string? Material) Spec(IModelView m, Entity beam)
    {
        Entity? type = Place.TypeOf(m, beam.Id);
        return (Section.From(type?.Attrs["section"]) ?? Section.Rectangle(0.25, 0.4), type?.Str("material"));
    }

    /// <summary>The level of the beam's top: the top of its storey, moved by its own top offset.</summary>
    public static double Top(IModelView m, Entity beam)
        => Place.Elevation(m, beam) + Place.StoreyHeight(m, beam) + beam.Num("topOffset", 0);

    /// <summary>The beam as a path element: its axis, the section's width across it; null without an axis.</summary>
    public static JoinWall? Frame(Entity beam, IModelView m)
    {
        Vec2 start = Joins.Start(beam), end = Joins.End(beam);
        if (beam.Attrs["start"] is null || (end - start).Length < 0.001) return null;
        double width = Spec(m, beam).Profile.Width;
        return new JoinWall(start, end, -width / 2, width / 2);
    }

    /// <summary>The beam's span: its ends trimmed back to the faces of the columns they stand in, and
    /// the columns its depth passes through left out. A beam that runs through its columns keeps its
    /// whole axis.</summary>
    public static BeamSpan SpanOf(IModelView m, Entity beam)
    {
        PathCurve curve = PathCurve.Of(beam);
        double length = curve.Length;
        if (beam.Bool("throughColumns") || length < 1e-9) return new BeamSpan(curve, 0, length, []);
        double top = Top(m, beam), bottom = top - Spec(m, beam).Profile.Depth;
        List<double> stations = curve.Stations(0, length);
        List<(double From, double To)> cover = [];
        foreach (Entity column in m.OfClass("IfcColumn"))
        {
            if (column.Attrs["at"] is null) continue;
            (Section section, _, double height) = Columns.Spec(m, column);
            double z0 = Place.Elevation(m, column) + column.Num("baseOffset", 0);
            // Only a column the beam's depth meets counts; one standing wholly above or below it does not.
            if (z0 >= top - 1e-6 || z0 + height <= bottom + 1e-6) continue;
            Vec2[] ring = Place.Placed(section.Outline(), Place.Point(column), column.Num("rotation"));
            for (int i = 0; i + 1 < stations.Count; i++)
            {
                double s0 = stations[i], s1 = stations[i + 1];
                List<(double, double)> inside = [];
                Polygon2.InsideIntervals([ring], curve.PointAt(s0), curve.PointAt(s1), 0, 1, inside);
                cover.AddRange(inside.Select(x => (s0 + (s1 - s0) * x.Item1, s0 + (s1 - s0) * x.Item2)));
            }
        }
        // Overlapping runs merge, so two columns side by side leave one gap.
        cover.Sort((a, b) => a.From.CompareTo(b.From));
        List<(double From, double To)> gaps = [];
        foreach (var run in cover)
        {
            if (gaps.Count > 0 && run.From <= gaps[^1].To + 1e-9) gaps[^1] = (gaps[^1].From, Math.Max(gaps[^1].To, run.To));
            else gaps.Add(run);
        }
        double start = 0, end = length;
        foreach (var (from, to) in gaps)
        {
            if (from <= 1e-6) start = Math.Max(start, to);
            if (to >= length - 1e-6) end = Math.Min(end, from);
        }
        return new BeamSpan(curve, start, end, gaps);
    }

    /// <summary>The section's outline as the sweep takes it: across the axis to its left, up from the
    /// beam's bottom; mirrored across its width when the beam is flipped.</summary>
    private static IReadOnlyList<Vec2> Profile(Section s, bool flipped)
        => Polygon2.EnsureCcw(s.Outline().Select(p => new Vec2(flipped ? -p.X : p.X, p.Y + s.Depth / 2)).ToList());

    /// <summary>Its volume — the section swept along the whole axis.</summary>
    public static Solid? Envelope(Entity beam, IModelView m)
    {
        if (Frame(beam, m) is null) return null;
        PathCurve curve = PathCurve.Of(beam);
        Section section = Spec(m, beam).Profile;
        return ProfileSweeps.Along(curve.Line(0, curve.Length, 0), Profile(section, beam.Bool("flipped")),
            Top(m, beam) - section.Depth, tag: "beam");
    }

    /// <summary>The body: one sweep of the section's outline per piece of the span, the ends its joins cut where
    /// the span reaches them, and the footprint of each piece in plan.</summary>
    public static ElementGeometry Geometry(Entity beam, IModelView m, IServices? services)
    {
        (Section section, string? material) = Spec(m, beam);
        BeamSpan span = SpanOf(m, beam);
        if (Frame(beam, m) is not { } frame || span.Empty)
            return new([], null, null, ["The beam has no length outside the columns."]);
        List<string> problems = [];
        (Vec2, EndCut)?[] ends = services?.Get<IPathElements>() is { } paths
            ? Joins.EndsOf(m, beam, paths, problems)
            : new (Vec2, EndCut)?[2];
        PathCurve curve = span.Curve;
        (Func<double, double> joinedStart, Func<double, double> joinedEnd) = curve.Ends(ends[0], ends[1], frame.YMin, frame.YMax);
        IReadOnlyList<Vec2> profile = Profile(section, beam.Bool("flipped"));
        double bottom = Top(m, beam) - section.Depth;
        List<GeometryPart> parts = [];
        List<PlanItem> plan = [];
        foreach (var (from, to) in span.Pieces)
        {
            // Only an end the span reaches untrimmed takes its join's cut; the others stop square.
            Func<double, double> s = from <= 1e-9 ? joinedStart : _ => from;
            Func<double, double> t = to >= curve.Length - 1e-9 ? joinedEnd : _ => to;
            Solid? body = ProfileSweeps.Along(curve.Line(from, to, 0), profile, bottom, null, null,
                y => from - s(y), y => t(y) - to, "beam");
            if (body is not null)
                parts.Add(new GeometryPart(beam.Name, Materials.ColorOf(m, material), body, material, "body"));
            plan.Add(new PlanItem("outline", true, curve.Band(s, t, frame.YMin, frame.YMax)));
        }
        parts = CutPriorities.Apply(beam, m, services, parts, problems);
        return new(parts, plan, curve.IsArc ? [span.Start, span.End, curve.PointAt(curve.Length / 2)] : [span.Start, span.End],
            problems.Count > 0 ? problems : null);
    }

    /// <summary>The base quantities — length between the trimmed ends, cross section, gross and net volume.</summary>
    public static IEnumerable<QuantitySet> Quantities(Entity beam, ElementGeometry g, IModelView m)
    {
        if (g is null || g.Parts.Count == 0) yield break;
        Section section = Spec(m, beam).Profile;
        BeamSpan span = SpanOf(m, beam);
        yield return new("Qto_BeamBaseQuantities",
        [
            new("Length", span.S1 - span.S0, "LENGTH"),
            new("CrossSectionArea", section.Area, "AREA", "Cross section"),
            new("GrossVolume", section.Area * (span.S1 - span.S0), "VOLUME", "Gross volume"),
            // The body sweeps the outline alone, so its volume is scaled to the section's real area,
            // holes and fillets counted.
            new("NetVolume", g.Parts.Sum(p => Measure.Volume(p.Solid)) * section.Area
                / Math.Max(1e-12, Math.Abs(Polygon2.SignedArea(section.Outline()))), "VOLUME", "Net volume"),
        ]);
    }
}
