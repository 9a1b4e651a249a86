/*
 * Builds directed-edge incidence for a solid's face loops and checks the solid for defects. Build
 * walks each face's outer loop, then its holes, making one half-edge per consecutive vertex pair
 * with Next closing each loop, and groups half-edge ids under an undirected endpoint key. Only
 * groups of exactly two opposite edges get Twin links. Validate reports face-level problems, then
 * uses those groups to count open, non-manifold and same-direction edges, and checks the
 * signed-volume sign only when no edge is open or non-manifold.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zensaren.Geometry;

/// <summary>A directed edge of a closed face loop.</summary>
public sealed class HalfEdge
{
    public int From;
    public int To;
    public int Face;
    /// <summary>
    /// 0 is the outer loop; 1 and up are holes in face order.
    /// </summary>
    public int Loop;
    /// <summary>
    /// Index in HalfEdges of the following edge in the same loop.
    /// </summary>
    public int Next;
    /// <summary>
    /// Stays -1 unless Build finds exactly one opposite partner.
    /// </summary>
    public int Twin = -1;
}

/// <summary>Undirected-edge incidence over a <see cref="Solid"/>: every
/// directed edge of every loop, keyed by its undirected endpoint pair.</summary>
public sealed class Topology
{
    public List<HalfEdge> HalfEdges { get; } = new();
    /// <summary>
    /// Half-edge ids in creation order per undirected edge: one id means open, more than two means
    /// non-manifold.
    /// </summary>
    public Dictionary<(int, int), List<int>> ByEdge { get; } = new();

    private static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);

    public static Topology Build(Solid solid)
    {
        var t = new Topology();
        for (int f = 0; f < solid.Faces.Length; f++)
        {
            var face = solid.Faces[f];
            var loops = new[] { face.Outer }.Concat(face.Holes).ToArray();
            for (int l = 0; l < loops.Length; l++)
            {
                var L = loops[l];
                // Lets Next wrap around: a 4-vertex loop starting at id 10 gets Next values 11,
                // 12, 13, 10.
                int first = t.HalfEdges.Count;
                for (int k = 0; k < L.Length; k++)
                {
                    int a = L[k], b = L[(k + 1) % L.Length];
                    int id = t.HalfEdges.Count;
                    t.HalfEdges.Add(new HalfEdge
                    {
                        From = a,
                        To = b,
                        Face = f,
                        Loop = l,
                        Next = first + (k + 1) % L.Length,
                    });
                    var key = Key(a, b);
                    if (t.ByEdge.TryGetValue(key, out var list)) list.Add(id);
                    else t.ByEdge[key] = new List<int> { id };
                }
            }
        }

        // A 2-manifold pairs each directed edge with exactly one opposite
        // directed edge. A same-direction pair is a winding defect, not twin.
        foreach (var list in t.ByEdge.Values)
        {
            // Groups of one or of three or more stay unpaired.
            if (list.Count != 2) continue;
            var e0 = t.HalfEdges[list[0]]; var e1 = t.HalfEdges[list[1]];
            // A same-direction pair keeps Twin -1, which Validate counts as inconsistent winding.
            if (e0.From == e1.To && e0.To == e1.From) { e0.Twin = list[1]; e1.Twin = list[0]; }
        }

        return t;
    }

    /// <summary>Reports structural and planar defects without repairing them.</summary>
    public static List<BrepDiagnostic> Validate(Solid solid, double tolPlanar = 1e-5)
    {
        var diagnostics = new List<BrepDiagnostic>();
        // An empty solid returns this single diagnostic and skips every other check.
        if (solid.Faces.Length == 0) return new() { new BrepDiagnostic("empty", DiagnosticSeverity.Error, "Solid has no faces.") };

        for (int f = 0; f < solid.Faces.Length; f++)
        {
            var face = solid.Faces[f];
            if (face.Outer.Length < 3) diagnostics.Add(new("degenerate_face", DiagnosticSeverity.Error, $"Face {f} has {face.Outer.Length} vertices.", f));
            else
            {
                // Planarity is measured only for faces with at least three outer vertices.
                var dev = Measure.FacePlanarity(solid, f);
                if (dev > tolPlanar) diagnostics.Add(new("non_planar_face", DiagnosticSeverity.Error, $"Face {f} deviates {dev:0.######} m from its plane.", f));
            }
        }

        var topology = Build(solid);
        int boundary = 0, multiple = 0, inconsistent = 0;
        foreach (var edge in topology.ByEdge.Values)
        {
            // Each undirected edge falls into at most one of the three counts.
            if (edge.Count < 2) boundary++;
            else if (edge.Count > 2) multiple++;
            else if (topology.HalfEdges[edge[0]].Twin < 0 || topology.HalfEdges[edge[1]].Twin < 0) inconsistent++;
        }
        if (boundary > 0) diagnostics.Add(new("not_closed", DiagnosticSeverity.Error, $"{boundary} edge(s) belong to only one face: the shell is open."));
        if (multiple > 0) diagnostics.Add(new("non_manifold_edge", DiagnosticSeverity.Error, $"{multiple} edge(s) shared by more than two faces."));
        if (inconsistent > 0) diagnostics.Add(new("inconsistent_winding", DiagnosticSeverity.Error, $"{inconsistent} edge(s) traversed the same way by both faces."));
        // Volume sign is meaningful only for a closed shell without shared-by-three edges, so it
        // is tested only then.
        if (boundary == 0 && multiple == 0 && Measure.SignedVolume(solid) < 0)
            diagnostics.Add(new("inverted", DiagnosticSeverity.Error, "Signed volume is negative: normals point inward."));
        return diagnostics;
    }

    /// <summary>
    /// Any Error-severity diagnostic makes this false.
    /// </summary>
    public static bool IsManifold(Solid s) => Validate(s).All(d => d.Severity != DiagnosticSeverity.Error);
}
