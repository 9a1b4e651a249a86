namespace Zensaren.Analysis.Solver;

/// <summary>One row of column lines across the direction: `Lines` lines in the row, `M` of them carrying at least half the row's mean axial force, and the resulting inclination `Phi`.</summary>
public sealed record ImperfectionRow(int Lines, int M, double Phi);
