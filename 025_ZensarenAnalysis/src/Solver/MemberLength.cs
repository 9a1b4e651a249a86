namespace Zensaren.Analysis.Solver;

/// <summary>A member's critical length about one axis of its section, with the factor it is
/// read at, the mode it comes from and the member's share in that mode.</summary>
public sealed record AxisLength(double Lcr, double Alpha, int Mode, double Participation);

/// <summary>The buckling read for one member: its axial force and its reads about either axis,
/// with Why naming the reason where a read is not there.</summary>
public sealed record MemberLength(double N, AxisLength? Y, AxisLength? Z, string? Why = null);
