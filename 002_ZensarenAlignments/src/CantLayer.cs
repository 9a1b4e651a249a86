/*
 * Pairs a rail head distance with a read-only list of cant segments.
 */
namespace Zensaren.Alignments;

public sealed record CantLayer(double RailHeadDistance, IReadOnlyList<CantSegment> Segments);
