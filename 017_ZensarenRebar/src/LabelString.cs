using Zensaren.Platform;

namespace Zensaren.Rebar;

/// <summary>One bar's string of labels: the path it follows, the stations along it and the span
/// those stations lie within.</summary>
public sealed record LabelString(
    PathCurve Path,
    IReadOnlyList<double> Stations,
    double Lo,
    double Hi);
