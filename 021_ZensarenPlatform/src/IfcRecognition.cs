using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A connection between two imported elements, by their ids and the ends they meet at.</summary>
public sealed record ForeignConnection(string Relating, Connection RelatingAt, string Related, Connection RelatedAt);

/// <summary>Extents of an element along its axis, across it and in height.</summary>
public readonly record struct AxisExtents(double Along0, double Along1, double Across0, double Across1, double Z0, double Z1);

/// <summary>State shared by the recognisers during one import.</summary>
public sealed class RecognitionContext(IServices services)
{
    /// <summary>
    /// One instance is shared by every recogniser for a single import, so anything added here is
    /// seen by the later recognisers and by Finish.
    /// </summary>
    public IServices Services { get; } = services;
    public Dictionary<string, string> TypeIds { get; } = [];
    public List<string> Made { get; } = [];
    public HashSet<string> CreatedTypes { get; } = [];
    public List<string> Notes { get; } = [];
    public Dictionary<string, IReadOnlyList<Vec2>> Footprints { get; } = [];

    /// <summary>
    /// Filled during recognition and left for Finish to resolve, once every element exists.
    /// </summary>
    public List<ForeignConnection> Connections { get; } = [];
    public Dictionary<string, int> Skipped { get; } = [];
    /// <summary>
    /// Counts skips per reason; the first skip of a reason starts at zero, so repeated reasons add
    /// up rather than listing once each.
    /// </summary>
    public void Skip(string reason) => Skipped[reason] = Skipped.GetValueOrDefault(reason) + 1;

    public bool OutlineSections { get; init; }
}
