namespace Zensaren.Platform.Analysis;

/// <summary>
/// A single resolved material value with origin tracking.
/// </summary>
public sealed record MaterialValue(double Value, string Source);
