/*
 * Solves a frame problem. FrameSystem.Build assembles one system from the problem; if it returns
 * no system, its failure result is returned instead. Otherwise every case is solved against that
 * shared system, and the results are wrapped with the equation count, profile, spring count and
 * elapsed time. CaseResult holds one case's output, and FrameSolution is the overall report.
 */
using System.Diagnostics;
using Zensaren.Geometry;

namespace Zensaren.Analysis.Solver;

public sealed class CaseResult
{
    public required string Id { get; init; }

    public required double[] U { get; init; }

    public required Dictionary<int, double[]> Reactions{ get; init; }

    public required ElementResult[] Elements { get; init; }

    public Vec3 SumLoads{ get; init; }
    public Vec3 SumReactions{ get; init; }
    public double Balance { get; init; }

    public ShellResult[] Shells { get; init; } = Array.Empty<ShellResult>(); }

public sealed class FrameSolution
{
    public bool Ok { get; init; }
    public Mechanism? Mechanism { get; init; }
    public int Dofs { get; init; }
    public long Profile { get; init; }
    public double SolveMs { get; init; }
    public int Springs { get; init; }
    public string? Refused { get; init; }
    public List<CaseResult> Cases { get; init; } = new List<CaseResult>();
}

public static class FrameSolver
{
    public const long MaxProfile = 400_000_000;

    /// <summary>
    /// Equation count at or above which cases are solved in parallel through FemParallel.Map. Below
    /// it, they are solved one after another.
    /// </summary>
    public const int CasesApart = 2000;

    /// <summary>
    /// Maps a DOF index from 0 to 5 to its name; for example, 4 gives "ry". Any other index throws
    /// from the array lookup.
    /// </summary>
    public static string DofName(int d) => DofNames[d];

    public static FrameSolution Solve(FrameProblem p, FactorKind kind = FactorKind.Sparse)
    {
        var sw = Stopwatch.StartNew();
        // The stopwatch starts before the build, so SolveMs covers both the build and every case
        // solve.
        var (system, failure) = FrameSystem.Build(p, kind, sw);
        if (system is null) return failure!;
        var cases = system.Neq >= CasesApart
            ? FemParallel.Map(p.Cases, c => system.SolveCase(c))
            : p.Cases.Select(c => system.SolveCase(c)).ToArray();
        return new FrameSolution { Ok = true, Dofs = system.Neq, Profile = system.Profile,
            Springs = system.SpringNodes, Cases = [.. cases], SolveMs = sw.Elapsed.TotalMilliseconds };
    }

    private static readonly string[] DofNames = ["ux", "uy", "uz", "rx", "ry", "rz"];
}
