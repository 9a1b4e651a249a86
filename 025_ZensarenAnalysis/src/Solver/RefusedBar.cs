using Zensaren.Platform.Analysis;

namespace Zensaren.Analysis.Solver;

/// <summary>A bar the extraction could not carry to the frame with its full section.</summary>
public sealed record RefusedBar(AFrame Frame, string Reason);
