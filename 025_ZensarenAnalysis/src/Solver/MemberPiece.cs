namespace Zensaren.Analysis.Solver;

/// <summary>One element of a meshed member: its element index and its axial span from <c>X0</c> to
/// <c>X1</c>.</summary>
public sealed record MemberPiece(int Element, double X0, double X1);
