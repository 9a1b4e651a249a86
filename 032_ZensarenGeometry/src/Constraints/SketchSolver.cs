using System;
using System.Collections.Generic;
using System.Numerics;

namespace Zensaren.Geometry.Constraints;

/// <summary>An anchored mouse target: pull this point toward (X, Y).</summary>
public sealed record DragGoal(int Point, double X, double Y);

/// <summary>Solver controls. Lengths are model units (meters), like the rest of Zensaren.</summary>
public sealed record SolverOptions
{
    /// <summary>
    /// Convergence threshold in model units, so 1e-10 is far below any visible size.
    /// </summary>
    public double Tolerance { get; init; } = 1e-10;
    public int MaxIterations { get; init; } = 100;
    /// <summary>What the pointer is holding (see DragWeight).</summary>
    public IReadOnlyList<DragGoal> DragGoals { get; init; } = Array.Empty<DragGoal>();
    /// <summary>
    /// How strongly the grab point holds its place against the geometry,
    /// relative to the constraint weight. Loosen it for rubber banding
    /// ("the sketch pulls back on the cursor"), tighten it for a
    /// rigid-feeling drag.
    /// </summary>
    public double DragWeight { get; init; } = 1e3;

    /// <summary>
    /// Shared instance; safe to hand out because every property is init-only.
    /// </summary>
    public static SolverOptions Default { get; } = new();
}
