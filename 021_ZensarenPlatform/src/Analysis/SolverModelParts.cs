using Zensaren.Model;
using Zensaren.Geometry;

namespace Zensaren.Platform.Analysis;

/// <summary>A node of the solver's model. Shared, so a joint is one record however many members meet there.</summary>
public sealed class ANode(int index, Vec3 at)
{
    public int Index { get; } = index;
    public Vec3 At { get; set; } = at;
    /// <summary>
    /// Empty until an id is given.
    /// </summary>
    public string Id { get; set; } = "";
    public string? StoreyId { get; set; }

    /// <summary>How it is held, per degree of freedom X Y Z RX RY RZ; null where it is free.</summary>
    public bool[]? Restraints { get; set; }
    /// <summary>
    /// Null together with Restraints where nothing holds the node.
    /// </summary>
    public string? RestraintSource { get; set; }
    public string? RestraintKind { get; set; }
    public AnalyticalSupport? Support { get; set; }
}

/// <summary>
/// A line of the solver's model — one piece of an <see cref="AnalyticalFrame"/>. A frame may be
/// several of these laid end to end, so <c>Source</c> points back to the model, and
/// <c>Piece</c>/<c>Pieces</c> say how it was broken.
/// </summary>
public sealed record AFrame(
    string Id,
    AnalyticalFrame Source,
    int Piece,
    int Pieces,
    ANode I,
    ANode J,
    double RotationDeg,
    double OffsetZ)
{
    /// <summary>The end-offset vectors in global coordinates, for an eccentric rigid link; zero otherwise.</summary>
    public Vec3 OffI { get; init; }
    public Vec3 OffJ { get; init; }
    /// <summary>
    /// Eccentric when either end offset is longer than 1e-9 in length, so rounding noise in a
    /// stored offset does not count as a rigid link.
    /// </summary>
    public bool Eccentric => OffI.Length > 1e-9 || OffJ.Length > 1e-9;

    /// <summary>How the frame is connected; null where nothing was given.</summary>
    public string? Connection { get; init; }
}

/// <summary>
/// A surface of the solver's model, one piece of an AnalyticalShell; its corner nodes are the
/// shared ANode records.
/// </summary>
public sealed record AShell(string Id, AnalyticalShell Source, int Piece, int Pieces, IReadOnlyList<ANode> Nodes);

/// <summary>
/// A frame end that another member may not reach, with the node it stops at.
/// </summary>
public sealed record FreeEnd(AFrame Frame, ANode Node, bool Cantilever, string Near);
