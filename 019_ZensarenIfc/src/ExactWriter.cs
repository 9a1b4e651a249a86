/*
 * Turns exact geometry into STEP entity records and returns each new record's reference string.
 * Surface, Curve and Brep dispatch to the lower-level writers, and every record ultimately rests
 * on Point and Direction. Those two cache their references so that coincident points and parallel
 * directions are written once per writer. Brep writes its records bottom-up: vertices, then edges
 * that refer to vertices by index, then faces built from loops of oriented edges, and finally one
 * closed shell. The ifc flag picks the entity names. In AP214 mode, simple entities gain an empty
 * leading name, and rational splines become complex instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;

namespace Zensaren.Ifc;

/// <summary>
/// Emits exact-geometry entities into a STEP file, either as IFC4 entities or in AP214
/// nomenclature. Analytic and spline curves and surfaces, including rational ones, and
/// closed boundary representations are written.
/// </summary>
public sealed class ExactWriter
{
    private readonly Step step;
    private readonly bool ifc;
    private readonly double scale;
    /// <summary>
    /// Keys are rounded coordinates, so points that round to the same key resolve to whichever
    /// entity was written first; entries refer to records in this writer's step.
    /// </summary>
    private readonly Dictionary<(long, long, long), string> _points = new();
    private readonly Dictionary<(long, long, long), string> _dirs = new();

    /// <param name="step">The STEP file being authored.</param>
    /// <param name="ifc">True to emit IFC4 entities rather than AP214 nomenclature.</param>
    /// <param name="scale">Length unit scale: world-space lengths are multiplied by this.</param>
    public ExactWriter(Step step, bool ifc, double scale = 1.0)
    {
        this.step = step;
        this.ifc = ifc;
        this.scale = scale;
    }

    // AP214 entities carry a leading name attribute that the IFC entities lack.
    private string Add(string ifcName, string stepName, params string[] args)
        => ifc ? step.Add(ifcName, args) : step.Add(stepName, [Step.EscapeString(""), .. args]);

    /// <summary>
    /// Rounds each component of p·q to the nearest long, e.g. X = 0.1234567891 with q = 1e9 gives
    /// 123456789.1, which rounds to 123456789.
    /// </summary>
    private static (long, long, long) Key(Vec3 p, double q)
        => ((long)Math.Round(p.X * q), (long)Math.Round(p.Y * q), (long)Math.Round(p.Z * q));

    private string Coords(Vec3 p, double s) => Step.FormatList(Step.FormatReal(p.X * s), Step.FormatReal(p.Y * s), Step.FormatReal(p.Z * s));

    /// <summary>An IFCCARTESIANPOINT, coincident points sharing one entity.</summary>
    public string Point(Vec3 p)
    {
        // The key uses unscaled world coordinates, while the coordinates written out are
        // multiplied by scale.
        var k = Key(p, 1e9);
        // On a miss, the assignment expression both stores the new reference and returns it.
        return _points.TryGetValue(k, out var id) ? id : _points[k] = Add("IFCCARTESIANPOINT", "CARTESIAN_POINT", Coords(p, scale));
    }

    /// <summary>An IFCDIRECTION, the passed vector normalised.</summary>
    public string Direction(Vec3 d)
    {
        // Normalising before keying lets (0,0,2) and (0,0,5) share one entity; the components are
        // written unscaled because a direction carries no length.
        var u = d.Normalized();
        var k = Key(u, 1e12);
        return _dirs.TryGetValue(k, out var id) ? id : _dirs[k] = Add("IFCDIRECTION", "DIRECTION", Step.FormatList(Step.FormatReal(u.X), Step.FormatReal(u.Y), Step.FormatReal(u.Z)));
    }

    /// <summary>An IFCAXIS2PLACEMENT3D for the frame.</summary>
    public string Placement(Frame3 f) => Add("IFCAXIS2PLACEMENT3D", "AXIS2_PLACEMENT_3D", Point(f.Origin), Direction(f.Z), Direction(f.X));

    /// <summary>
    /// Only lengths pass through Len; the cone's SemiAngle is an angle and is written without
    /// scaling.
    /// </summary>
    private string Len(double v) => Step.FormatReal(v * scale);

    /// <summary>An analytic or spline surface entity.</summary>
    public string Surface(ExactSurface s) => s switch
    {
        PlaneSurface p => Add("IFCPLANE", "PLANE", Placement(p.Frame)),
        CylinderSurface c => Add("IFCCYLINDRICALSURFACE", "CYLINDRICAL_SURFACE", Placement(c.Frame), Len(c.Radius)),
        ConeSurface c => Add("IFCCONICALSURFACE", "CONICAL_SURFACE", Placement(c.Frame), Len(c.Radius), Step.FormatReal(c.SemiAngle)),
        SphereSurface p => Add("IFCSPHERICALSURFACE", "SPHERICAL_SURFACE", Placement(p.Frame), Len(p.Radius)),
        TorusSurface t => Add("IFCTOROIDALSURFACE", "TOROIDAL_SURFACE", Placement(t.Frame), Len(t.Major), Len(t.Minor)),
        SplineSurface b => SplineSurface(b.Surface),
        _ => throw new ArgumentException("No surface entity for " + s.GetType().Name + ".")
    };

    /// <summary>An analytic or spline curve entity.</summary>
    public string Curve(ExactCurve c) => c switch
    {
        LineCurve l => Add("IFCLINE", "LINE", Point(l.Origin), Add("IFCVECTOR", "VECTOR", Direction(l.Direction), Len(1))),
        CircleCurve a => Add("IFCCIRCLE", "CIRCLE", Placement(a.Frame), Len(a.Radius)),
        SplineCurve b => SplineCurve(b.Curve),
        _ => throw new ArgumentException("No curve entity for " + c.GetType().Name + ".")
    };

    /// <summary>
    /// STEP wants distinct knot values and their multiplicities as two parallel lists, taken here
    /// from the two results of BSpline.Distinct with a 1e-12 tolerance.
    /// </summary>
    private static string Knots(IReadOnlyList<double> U, out string mults)
    {
        var (d, m) = BSpline.Distinct(U, 1e-12);
        mults = Step.FormatList(m.Select(Step.FormatInt));
        return Step.FormatList(d.Select(Step.FormatReal));
    }

    /// <summary>An IFCBSPLINECURVEWITHKNOTS, or IFCRATIONALBSPLINECURVEWITHKNOTS when rational.</summary>
    public string SplineCurve(BSplineCurve c)
    {
        // Control points go through Point, so they are scaled and shared with every other
        // coincident point.
        var points = Step.FormatList(c.Points.Select(Point));
        var knots = Knots(c.Knots, out var mults);
        var deg = Step.FormatInt(c.Degree);
        var spec = Step.FormatEnum("UNSPECIFIED");
        // The two logical attributes after the curve form are both written false.
        const string ends = ".F.", closed = ".F.";
        if (!c.Rational)
            return Add("IFCBSPLINECURVEWITHKNOTS", "B_SPLINE_CURVE_WITH_KNOTS", deg, points, spec, closed, ends, mults, knots, spec);
        var weights = Step.FormatList(c.Weights.Select(Step.FormatReal));
        // The IFC rational entity takes the same attributes followed by the weights; step.Add is
        // called directly because IFC entities have no name attribute.
        if (ifc)
            return step.Add("IFCRATIONALBSPLINECURVEWITHKNOTS", deg, points, spec, closed, ends, mults, knots, spec, weights);
        // AP214 has no single rational spline entity, so a complex instance lists each supertype
        // partition in alphabetical order with its own attributes; REPRESENTATION_ITEM carries the
        // empty name.
        return step.AddComplex(
            ("BOUNDED_CURVE", []),
            ("B_SPLINE_CURVE", [deg, points, spec, closed, ends]),
            ("B_SPLINE_CURVE_WITH_KNOTS", [mults, knots, spec]),
            ("CURVE", []),
            ("GEOMETRIC_REPRESENTATION_ITEM", []),
            ("RATIONAL_B_SPLINE_CURVE", [weights]),
            ("REPRESENTATION_ITEM", [Step.EscapeString("")]));
    }

    /// <summary>An IFCBSPLINESURFACEWITHKNOTS, or IFCRATIONALBSPLINESURFACEWITHKNOTS when rational.</summary>
    public string SplineSurface(BSplineSurface s)
    {
        // The outer list runs over the U index i and the inner list over V index j, matching
        // Points[i, j].
        var points = Step.FormatList(Enumerable.Range(0, s.CountU).Select(i => Step.FormatList(Enumerable.Range(0, s.CountV).Select(j => Point(s.Points[i, j])))));
        var knotU = Knots(s.KnotsU, out var multU);
        var knotV = Knots(s.KnotsV, out var multV);
        var degU = Step.FormatInt(s.DegreeU); var degV = Step.FormatInt(s.DegreeV);
        var spec = Step.FormatEnum("UNSPECIFIED");
        // Both closed flags and the self-intersect flag are written false.
        const string closeU = ".F.", closeV = ".F.", same = ".F.";
        if (!s.Rational)
            return Add("IFCBSPLINESURFACEWITHKNOTS", "B_SPLINE_SURFACE_WITH_KNOTS",
                degU, degV, points, spec, closeU, closeV, same, multU, multV, knotU, knotV, spec);
        // Weights use the same row and column shape as the control point grid.
        var weights = Step.FormatList(Enumerable.Range(0, s.CountU).Select(i => Step.FormatList(Enumerable.Range(0, s.CountV).Select(j => Step.FormatReal(s.Weight(i, j))))));
        if (ifc)
            return step.Add("IFCRATIONALBSPLINESURFACEWITHKNOTS",
                degU, degV, points, spec, closeU, closeV, same, multU, multV, knotU, knotV, spec, weights);
        // Partitions are again alphabetical, which is why SURFACE comes last.
        return step.AddComplex(
            ("BOUNDED_SURFACE", []),
            ("B_SPLINE_SURFACE", [degU, degV, points, spec, closeU, closeV, same]),
            ("B_SPLINE_SURFACE_WITH_KNOTS", [multU, multV, knotU, knotV, spec]),
            ("GEOMETRIC_REPRESENTATION_ITEM", []),
            ("RATIONAL_B_SPLINE_SURFACE", [weights]),
            ("REPRESENTATION_ITEM", [Step.EscapeString("")]),
            ("SURFACE", []));
    }

    /// <summary>A closed BREP as an IFCADVANCEDBREP, or a MANIFOLD_SOLID_BREP in AP214, topology held by faces.</summary>
    public string Brep(ExactBody b, string? name = null)
    {
        // Vertex records keep the body's vertex order, so the Start and End indices on edges
        // resolve directly into this array.
        var vertices = b.Vertices.Select(v => Add("IFCVERTEXPOINT", "VERTEX_POINT", Point(v))).ToArray();
        // A curve record is written for every edge, and each edge's sense is fixed to true.
        var edges = b.Edges.Select(e => Add("IFCEDGECURVE", "EDGE_CURVE",
            vertices[e.Start], vertices[e.End], Curve(e.Curve), ".T.")).ToArray();
        var faces = new List<string>();
        faces.AddRange(b.Faces.Select(f =>
        {
            var bounds = f.Loops.Select((l, k) =>
            {
                // Item1 indexes into edges and Item2 gives the traversal sense; the two "*" mark
                // attributes derived from the underlying edge.
                var oriented = Step.FormatList(l.Edges.Select(x => Add("IFCORIENTEDEDGE", "ORIENTED_EDGE", "*", "*", edges[x.Item1], x.Item2 ? ".T." : ".F.")));
                var wire = Add("IFCEDGELOOP", "EDGE_LOOP", oriented);
                // The first loop of each face becomes its outer bound and any later loops become
                // inner bounds, all with orientation true.
                return k == 0
                    ? Add("IFCFACEOUTERBOUND", "FACE_OUTER_BOUND", wire, ".T.")
                    : Add("IFCFACEBOUND", "FACE_BOUND", wire, ".T.");
            });
            // ToList forces the loop records to be written before the face record that refers to
            // them.
            return Add("IFCADVANCEDFACE", "ADVANCED_FACE", Step.FormatList(bounds.ToList()), Surface(f.Surface), f.SameSense ? ".T." : ".F.");
        }));
        var shell = Add("IFCCLOSEDSHELL", "CLOSED_SHELL", Step.FormatList(faces));
        // IFC has no name slot on the brep, while AP214 writes the given name or an empty string.
        return ifc
            ? step.Add("IFCADVANCEDBREP", shell)
            : step.Add("MANIFOLD_SOLID_BREP", Step.EscapeString(name ?? ""), shell);
    }
}
