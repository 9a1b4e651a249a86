using Zensaren.Geometry;

namespace Zensaren.Analysis.Solver;

/// <summary>A <see cref="CaseLoads"/> assembled from member loads, plus the accounting of what the frame could not receive.</summary>
public sealed class MappedCase(CaseLoads loads)
{
    public CaseLoads Loads { get; } = loads;

    /// <summary>The vertical force (downward, N) that could not be converted into a nodal force, and how many loads that lost.</summary>
    public double Unmapped { get; set; }

    /// <summary>
    /// Count of the member loads that Unmapped stands for.
    /// </summary>
    public int UnmappedLoads { get; set; }

    /// <summary>Which member loads those were, by `Source`.</summary>
    public HashSet<string> UnmappedSources { get; } = [];

    /// <summary>The wall self-weight that could not be placed on the frame.</summary>
    public double WallsOwn { get; set; }

    /// <summary>
    /// Set once at construction, unlike the counters, which accumulate while mapping.
    /// </summary>
    public bool Snow { get; init; }

    /// <summary>The gravity the mapped loads deliver downward.</summary>
    public Vec3 ToGround { get; set; }

    /// <summary>
    /// A counter of mapped loads, incremented during assembly alongside OnCorners, OnFacades and
    /// OnRoofs.
    /// </summary>
    public int Spread { get; set; }

    /// <summary>Segment rectangles posted at their own corners.</summary>
    public int OnCorners { get; set; }

    public int OnFacades { get; set; }

    /// <summary>Roof loads placed on the roof; RoofsExpected and RoofsPlaced give the load the rectangles' areas call for and the load delivered.</summary>
    public int OnRoofs { get; set; }

    /// <summary>
    /// Compared with RoofsPlaced to show how much roof load reached the frame.
    /// </summary>
    public double RoofsExpected { get; set; }

    public double RoofsPlaced { get; set; }
}
