using Zensaren.Geometry;

namespace Zensaren.Steel.Sdnf;

/// <summary>A numbered set of labelled grid lines.</summary>
public sealed record SdnfGridSet(
    int Number,
    string Description,
    IReadOnlyList<(string Label, Vec3 From, Vec3 To)> Lines
);
