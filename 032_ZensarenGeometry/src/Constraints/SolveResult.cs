using System.Collections.Generic;
using System.Linq;

#nullable enable

namespace Zensaren.Geometry.Constraints
{
    /// <summary>
    /// The outcome of <see cref="ConstraintSolver.Solve"/>.
    /// </summary>
    public sealed record SolveResult(
        SolveStatus Status,
        /// <summary>
        /// Every point in the sketch — dragged to where the solver put it if it moved, untouched if not.
        /// </summary>
        IReadOnlyList<SketchPoint> Points,
        /// <summary>
        /// The solved radius of every circle and arc, indexed by entity.
        /// </summary>
        IReadOnlyList<double> Radii,
        int DegreesOfFreedom,
        IReadOnlyList<SketchUnknown> FreeUnknowns,
        IReadOnlyList<bool> PointIsFree,
        IReadOnlyList<bool> EntityIsFree,
        /// <summary>
        /// With <see cref="SolveStatus.Redundant"/>: which constraints were implied by the others and
        /// have been dropped so the rest can be solved.
        /// </summary>
        IReadOnlyList<int> Redundant,
        /// <summary>
        /// With <see cref="SolveStatus.Conflicting"/>: which constraints could not all be satisfied.
        /// </summary>
        IReadOnlyList<int> Conflicting,
        /// <summary>The solved unknown vector, same layout as <see cref="SketchUnknowns"/>.</summary>
        IReadOnlyList<double> Values,
        int Iterations,
        double MaxResidual)
    {
        /// <summary>
        /// Redundant still counts as success because the implied constraints were dropped and the
        /// rest solved, and Underconstrained because every constraint holds with freedom left;
        /// Conflicting, and any status not listed here, do not.
        /// </summary>
        public bool Succeeded => Status is SolveStatus.Solved or SolveStatus.Redundant or SolveStatus.Underconstrained;

        /// <summary>
        /// The solved geometry laid back onto the sketch.
        /// </summary>
        public Sketch Apply(Sketch sketch)
        {
            SketchEntity[] entities = new SketchEntity[sketch.Entities.Count];
            for (int i = 0; i < entities.Length; i++)
            {
                // Radii is read at the entity's own index, so it must hold one slot per entity,
                // including lines and points whose slot is ignored. A shorter list throws here.
                entities[i] = sketch.Entities[i] switch
                {
                    SketchCircle circle => circle with { Radius = Radii[i] },
                    SketchArc arc => arc with { Radius = Radii[i] },
                    SketchEntity other => other
                };
            }

            // The original sketch is not changed; a copy carries the solved points and rebuilt
            // entities, and any other properties come across from the input as they were.
            return sketch with { Points = Points.ToArray(), Entities = entities };
        }
    }
}
