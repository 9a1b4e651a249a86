namespace Zensaren.Analysis.Design;

/// <summary>Per-face required steel for one member.</summary>
public sealed record Required(double Bottom, double Top, double Total, double Stirrups, double Side = 0);
