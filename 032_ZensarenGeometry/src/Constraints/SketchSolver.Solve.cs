/*
 * Solves a sketch's constraints by splitting them into independent groups, solving each group with
 * damped Gauss-Newton steps, and then classifying the outcome. Solve copies the start values into
 * q and applies any drag targets. A union-find (Find and Union) puts every item whose rows share
 * an unknown column into one cluster. Each cluster goes to SolveCluster, whose local Newton
 * function shares q, the step snapshots and the iteration count with the drag loop around it. Rank
 * then normalises the final Jacobian rows and factors their Gram matrix to find redundant rows and
 * free columns. JacobianError separately checks the analytic derivatives against central
 * differences.
 */
namespace Zensaren.Geometry.Constraints;

/// <summary>
/// Solves sketch constraints. Non-destructive: a sketch is a value, so this returns an answer
/// and leaves its argument untouched.
/// </summary>
public static class SketchSolver
{
    /// <summary>Rows whose pivot falls below the square of this count as dependent on the rows before them.</summary>
    private const double RankTolerance = 1.0e-07;

    /// <summary>Below this a coordinate is free.</summary>
    private const double FreeTolerance = 1.0e-08;

    /// <summary>Goal-seek rounds between drag targets.</summary>
    private const int DragRounds = 8;

    public static SolveResult Solve(Sketch sketch, SolverOptions? options = null)
    {
        options ??= SolverOptions.Default;
        var sys = new SketchSystem(sketch);
        var n = sys.ParamCount;
        // The spread makes q a new array, so the solve writes only into q and sys.Start keeps the
        // starting values; the result falls back to sys.Start when the solve fails.
        double[] q = [.. sys.Start];
        // Every parameter starts with weight 1. A NaN goal means the parameter has no drag target,
        // which is what SolveCluster tests for with IsNaN.
        var weight = new double[n];
        Array.Fill(weight, 1d);
        var goal = new double[n];
        Array.Fill(goal, double.NaN);

        var drag = options.DragGoals;
        foreach (var g in drag)
        {
            // The unsigned cast rejects negative indices and indices at or past PointCount in one
            // comparison; for example, -1 becomes 4294967295.
            if ((uint)g.Point >= (uint)sys.PointCount)
            {
                throw new System.ArgumentException($"Drag goal on point {g.Point}, which does not exist.");
            }
            // Point i owns q[2i] and q[2i+1]. Only coordinates that are unknown take the target,
            // which becomes both their starting value and their goal, with DragWeight in place of
            // weight 1.
            if (sys.Unknown[2 * g.Point]) { q[2 * g.Point] = goal[2 * g.Point] = g.X; weight[2 * g.Point] = options.DragWeight; }
            if (sys.Unknown[2 * g.Point + 1]) { q[2 * g.Point + 1] = goal[2 * g.Point + 1] = g.Y; weight[2 * g.Point + 1] = options.DragWeight; }
        }

        // Fold the variables that share a row.
        var parent = new int[n];
        for (var i = 0; i < n; i++) { parent[i] = i; }
        var touched = new List<int>[sys.Items];
        // Unknown parameters map to their own index and fixed ones map to -1, so a row's columns
        // are global parameter indices.
        var scratch = new RowWriter { ColOf = new int[n] };
        for (var j = 0; j < n; j++) { scratch.ColOf[j] = sys.Unknown[j] ? j : -1; }
        for (var c = 0; c < sys.Items; c++)
        {
            scratch.Clear();
            // Each item is evaluated once to learn which columns its rows touch. All of those
            // columns are joined to the smallest one, so items that share any unknown end up in
            // one set. For example, columns {4,7} and {7,9} give the set {4,7,9}.
            sys.Eval(c, q, scratch);
            var cols = scratch.Cols.Distinct().ToList();
            cols.Sort();
            touched[c] = cols;
            for (var k = 1; k < cols.Count; k++)
            {
                Union(parent, cols[0], cols[k]);
            }
        }

        // Clusters are numbered in the order their root is first seen. Items that touch no unknown
        // become orphans, because there is nothing to solve for them and they are only checked
        // afterwards.
        var comp_of_root = new Dictionary<int, int>();
        var clusters = new List<(List<int> Items, List<int> Cols)>();
        var orphans = new List<int>();
        for (var c = 0; c < sys.Items; c++)
        {
            if (touched[c].Count == 0)
            {
                orphans.Add(c);
                continue;
            }
            var root = Find(parent, touched[c][0]);
            if (!comp_of_root.TryGetValue(root, out var k))
            {
                k = clusters.Count;
                comp_of_root[root] = k;
                clusters.Add((new List<int>(), new List<int>()));
            }
            clusters[k].Items.Add(c);
        }

        var free = new bool[n];
        var dof = 0;
        for (var p = 0; p < n; p++)
        {
            // Radius slots of entities that are not circular are never solved. An unknown whose
            // set holds no item is unconstrained, so it is marked free and counts as one degree of
            // freedom.
            if (sys.Unknown[p] && !IsRadiusOfLine(sys, p))
            {
                if (comp_of_root.TryGetValue(Find(parent, p), out var k))
                {
                    clusters[k].Cols.Add(p);
                }
                else
                {
                    free[p] = true;
                    dof++;
                }
            }
        }

        var redundancy_at = new SortedSet<int>();
        var conflicts_at = new SortedSet<int>();
        var not_converged = false;
        var it = 0;
        var max_abs = 0d;
        foreach (var (cl_items, cl_ps) in clusters)
        {
            // Every cluster writes its solution into the shared q. Its Free list holds global
            // parameter indices, so it can index free directly.
            var outcome = SolveCluster(sys, cl_items, cl_ps, q, weight, goal, options);
            it += outcome.Iterations;
            max_abs = System.Math.Max(max_abs, outcome.MaxResidual);
            dof += outcome.Dof;
            foreach (var root in outcome.Free) { free[root] = true; }
            foreach (var ci in outcome.Redundant) { redundancy_at.Add(ci); }
            foreach (var ci in outcome.Conflicting) { conflicts_at.Add(ci); }
            not_converged |= outcome.NotConverged;
        }

        {
            var rw = new RowWriter { Derivatives = false };
            // An orphan item cannot move, so its residual at the final q decides its outcome:
            // above Tolerance it is a conflict, otherwise it is redundant. Items with no
            // constraint index (ConstraintOf below 0) are skipped.
            foreach (var c in orphans)
            {
                var ci = sys.ConstraintOf(c);
                if (ci < 0)
                {
                    continue;
                }
                rw.Clear();
                sys.Eval(c, q, rw);
                var rmax = rw.Residual.Max(System.Math.Abs);
                if (rmax > options.Tolerance)
                {
                    conflicts_at.Add(ci); max_abs = System.Math.Max(max_abs, rmax);
                }
                else
                {
                    redundancy_at.Add(ci);
                }
            }
        }

        // A constraint reported as conflicting is removed from the redundant set, so each index is
        // reported in at most one of the two.
        foreach (var cc in conflicts_at)
        {
            redundancy_at.Remove(cc);
        }

        // Statuses are chosen in a fixed order: Conflicting, then NotConverged, then Redundant,
        // then Underconstrained with degrees of freedom left, then Solved.
        var status = conflicts_at.Count > 0 ? SolveStatus.Conflicting
            : not_converged ? SolveStatus.NotConverged
            : redundancy_at.Count > 0 ? SolveStatus.Redundant
            : dof > 0 ? SolveStatus.Underconstrained
            : SolveStatus.Solved;

        // For Conflicting or NotConverged the points, radii and measurements come from the start
        // values, so a failed solve hands the sketch back as it came in.
        double[] x = (status is SolveStatus.Solved or SolveStatus.Underconstrained or SolveStatus.Redundant) ? q : sys.Start;
        var pts = new SketchPoint[sys.PointCount];
        for (var i = 0; i < pts.Length; i++)
        {
            pts[i] = sketch.Points[i] with { X = x[2 * i], Y = x[2 * i + 1] };
        }
        var radii = new double[sketch.Entities.Count];
        for (var e = 0; e < radii.Length; e++)
        {
            // Entities that are not circular get a NaN radius.
            radii[e] = sys.IsCircular(e) ? x[sys.R(e)] : double.NaN;
        }

        var unknowns = new List<SketchUnknown>();
        var point_unknown = new bool[sys.PointCount];
        for (var i = 0; i < sys.PointCount; i++)
        {
            // Unknowns are listed in point order, X before Y, followed by free radii in entity
            // order.
            if (free[2 * i]) { unknowns.Add(new SketchUnknown(SketchUnknownKind.PointX, i)); }
            if (free[2 * i + 1]) { unknowns.Add(new SketchUnknown(SketchUnknownKind.PointY, i)); }
            point_unknown[i] = free[2 * i] || free[2 * i + 1];
        }
        var entity_unknown = new bool[sketch.Entities.Count];
        for (var e = 0; e < sketch.Entities.Count; e++)
        {
            if (sys.IsCircular(e) && free[sys.R(e)])
            {
                unknowns.Add(new SketchUnknown(SketchUnknownKind.Radius, e));
                entity_unknown[e] = true;
            }
            // An entity counts as unknown if its radius or any of its points has a free
            // coordinate.
            foreach (var p in sys.PointsOf(e))
            {
                entity_unknown[e] |= point_unknown[p];
            }
        }
        var measured = new double[sketch.Constraints.Count];
        for (var ci = 0; ci < measured.Length; ci++)
        {
            measured[ci] = sys.Measure(ci, x);
        }
        return new SolveResult(status, pts, radii, dof, unknowns, point_unknown, entity_unknown, redundancy_at.ToArray(), conflicts_at.ToArray(), measured, it, max_abs);
    }

    private static bool IsRadiusOfLine(SketchSystem sys, int p)
    {
        // Parameters are laid out as two per point, then one radius slot per entity. With 3
        // points, p = 7 is the radius slot of entity 1, and it is skipped unless that entity is
        // circular.
        return p >= 2 * sys.PointCount && !sys.IsCircular(p - 2 * sys.PointCount);
    }

    private sealed record ClusterOutcome(int Iterations, double MaxResidual, int Dof, List<int> Free, List<int> Redundant, List<int> Conflicting, bool NotConverged);

    /// <summary>
    /// Solves one cluster in place in q. The items are item indices and ps lists the cluster's
    /// global parameters in ascending order. w.ColOf turns each global parameter into a local
    /// column 0..n-1 and every other parameter into -1. The outcome reports iterations, the largest
    /// residual, n minus rank as degrees of freedom, free parameters, redundant and conflicting
    /// constraints, and whether the cluster stopped without an explanation.
    /// </summary>
    private static ClusterOutcome SolveCluster(SketchSystem sys, List<int> items, List<int> ps, double[] q, double[] weight, double[] goal, SolverOptions options)
    {
        var w = new RowWriter { ColOf = new int[sys.ParamCount] };
        Array.Fill(w.ColOf, -1);
        for (var k = 0; k < ps.Count; k++)
        {
            w.ColOf[ps[k]] = k;
        }

        var n = ps.Count;
        var scale = new double[n];
        for (var j = 0; j < n; j++)
        {
            // Steps are taken in scaled coordinates, with q = saved + scale·z. A column with
            // weight 100 has scale 0.1, so in the minimum-norm step it moves about a tenth as far
            // as an unweighted column.
            scale[j] = 1.0 / System.Math.Sqrt(weight[ps[j]]);
        }

        var radii = new List<int>();
        var arcs = new List<SketchArc>();
        for (var e = 0; e < sys.Sketch.Entities.Count; e++)
        {
            // Radii of this cluster are collected for the positivity check. An arc joins the sweep
            // check unless neither its radius nor any of its points is a column here.
            if (sys.IsCircular(e) && w.ColOf[sys.R(e)] >= 0) { radii.Add(sys.R(e)); }
            if (sys.Sketch.Entities[e] is SketchArc arc)
            {
                if (w.ColOf[sys.R(e)] < 0 && !sys.PointsOf(e).Any(p => w.ColOf[2 * p] >= 0 || w.ColOf[2 * p + 1] >= 0))
                {
                    continue;
                }
                arcs.Add(arc);
            }
        }

        var drag_cols = new List<int>();
        // drag_cols holds local column indices whose parameter has a goal.
        for (var k = 0; k < n; k++)
        {
            if (!double.IsNaN(goal[ps[k]]))
            {
                drag_cols.Add(k);
            }
        }

        var saved = new double[n];
        var sweeps = new double[arcs.Count];
        var probe = new RowWriter { ColOf = w.ColOf, Derivatives = false };
        var it = 0;

        // The first solve starts from q, which already holds the drag targets. Each later pass
        // records the dragged values, stops once none moved more than Tolerance since the last
        // pass, and otherwise resets them to their goals and solves again. There are at most
        // DragRounds - 1 extra passes.
        var converged = Newton();
        var dset = new double[drag_cols.Count];
        for (var pass = 1; converged && pass < DragRounds && drag_cols.Count > 0; pass++)
        {
            var dmax = 0.0;
            for (var t = 0; t < drag_cols.Count; t++)
            {
                var col = ps[drag_cols[t]];
                if (pass > 1) { dmax = System.Math.Max(dmax, System.Math.Abs(q[col] - dset[t])); }
                dset[t] = q[col];
            }
            if (pass > 1 && dmax <= options.Tolerance) { break; }
            var keep = new double[n];
            for (var k = 0; k < n; k++) { keep[k] = q[ps[k]]; }
            foreach (var col in drag_cols) { q[ps[col]] = goal[ps[col]]; }
            if (!Newton())
            {
                // A failed re-solve restores the last converged values, so the result stays a
                // consistent solution.
                for (var k = 0; k < n; k++) { q[ps[k]] = keep[k]; }
                break;
            }
        }

        // The Jacobian is rebuilt at the final q, because the restore above may have changed q
        // after Newton's last evaluation.
        Evaluate(sys, items, q, w, derivatives: true);
        // Rank gives the count of independent rows, the rows dropped as dependent and the local
        // columns the kept rows do not fix.
        var (rank0, dropped, free_cols) = Rank(w, n);
        var free_roots = new List<int>();
        for (var k = 0; k < n; k++)
        {
            if (free_cols[k])
            {
                free_roots.Add(ps[k]);
            }
        }
        var max_abs = MaxAbs(w.Residual);
        var redundancy_at = new List<int>();
        var conflicts_at = new List<int>();
        var arrested = false;

        // When Newton stalls, this test looks for a least-squares minimum that is not zero. The
        // gradient Jᵀr is compared with the Frobenius norm of J times the residual norm, and a
        // gradient below 1e-6 of that product means no step can reduce the residual further.
        if (!converged)
        {
            double gs = 0, vs = 0, rs = 0;
            var pull = new double[n];
            for (var r = 0; r < w.Rows; r++)
            {
                rs += w.Residual[r] * w.Residual[r];
                for (var e = w.RowStart[r]; e < w.RowEnd(r); e++)
                {
                    pull[w.Cols[e]] += w.Vals[e] * w.Residual[r];
                    vs += w.Vals[e] * w.Vals[e];
                }
            }
            foreach (var p in pull) { gs += p * p; }
            if (System.Math.Sqrt(gs) <= 1e-6 * System.Math.Sqrt(vs * rs))
            {
                // Tied to `Tolerance`, because it decides whether a conflict is reported at all.
                var real = System.Math.Max(100 * options.Tolerance, 1e-4 * max_abs);
                for (var r = 0; r < w.Rows; r++)
                {
                    var ci = sys.ConstraintOf(w.RowItem[r]);
                    if (ci >= 0 && System.Math.Abs(w.Residual[r]) > real && !conflicts_at.Contains(ci))
                    {
                        conflicts_at.Add(ci);
                    }
                }
            }
            // A cluster that stopped but cannot name a conflict is reported as not converged.
            if (conflicts_at.Count == 0)
            {
                arrested = true;
            }
        }
        // Rows Rank dropped mark their constraint redundant unless it is already conflicting. The
        // Contains checks keep each constraint index once even when it owns several rows.
        for (var r = 0; r < w.Rows; r++)
        {
            var ci = sys.ConstraintOf(w.RowItem[r]);
            if (dropped[r] && ci >= 0 && !conflicts_at.Contains(ci) && !redundancy_at.Contains(ci))
            {
                redundancy_at.Add(ci);
            }
        }
        return new ClusterOutcome(it, max_abs, n - rank0, free_roots, redundancy_at, conflicts_at, arrested);

        // Levenberg-Marquardt iterations over the closed-over q, w, saved and sweeps. It returns
        // whether the largest residual is within Tolerance. Because it is shared with the drag
        // loop, it caps the cluster's total iterations at MaxIterations.
        bool Newton()
        {
            var cost = Evaluate(sys, items, q, w, derivatives: true);
            var m = w.Rows;
            var lambda = 0d;
            var stalls = 0;
            var done = MaxAbs(w.Residual) <= options.Tolerance;
            while (!done && it < options.MaxIterations)
            {
                it++;
                var res = w.Residual.ToArray();
                // The smaller normal system is solved. With 3 rows and 5 columns that is the 3×3
                // matrix J S² Jᵀ; with more rows than columns it is the n×n matrix S Jᵀ J S.
                var rowsForm = m <= n;
                var a = NormalMatrix(w, m, n, scale, rowsForm);
                var size = rowsForm ? m : n;
                // diag, the largest diagonal entry, scales every damping threshold. If it is 0 the
                // Jacobian is all zero and no step exists.
                var diag = 0d;
                for (var p = 0; p < size; p++)
                {
                    diag = System.Math.Max(diag, a[p * size + p]);
                }
                if (diag <= 0)
                {
                    break;
                }
                var rhs = new double[size];
                if (rowsForm)
                {
                    for (var r = 0; r < m; r++) { rhs[r] = -res[r]; }
                }
                else
                {
                    for (var r = 0; r < m; r++)
                    {
                        for (var e = w.RowStart[r]; e < w.RowEnd(r); e++)
                        {
                            // In the column form the right-hand side is -S Jᵀ r.
                            rhs[w.Cols[e]] -= w.Vals[e] * scale[w.Cols[e]] * res[r];
                        }
                    }
                }
                // q and the arc sweeps are saved before trying steps, so a rejected step can be
                // undone and compared against them.
                for (var k = 0; k < n; k++) { saved[k] = q[ps[k]]; }
                for (var v = 0; v < arcs.Count; v++) { sweeps[v] = Sweep(arcs[v], q); }

                var improved = false;
                var failed = false;
                while (true)
                {
                    // The small 1e-10·diag term is added even when lambda is 0.
                    var shift = lambda + 1e-10 * diag;
                    var y = Cholesky.Solve(a, size, rhs, shift);
                    if (y == null)
                    {
                        // A null result is treated as a failed factorisation. Damping is raised to
                        // at least FreeTolerance·diag, and the step gives up once it passes
                        // 1e10·diag.
                        lambda = System.Math.Max(lambda * 10, FreeTolerance * diag);
                        if (lambda > 1e10 * diag)
                        {
                            failed = true;
                            break;
                        }
                        continue;
                    }
                    var z = new double[n];
                    if (rowsForm)
                    {
                        for (var r = 0; r < m; r++)
                        {
                            for (var e = w.RowStart[r]; e < w.RowEnd(r); e++)
                            {
                                // In the row form, z = S Jᵀ y maps the row-space solution back to
                                // the columns, which gives the minimum-norm step.
                                z[w.Cols[e]] += w.Vals[e] * scale[w.Cols[e]] * y[r];
                            }
                        }
                    }
                    else
                    {
                        Array.Copy(y, z, n);
                    }
                    for (var k = 0; k < n; k++) { q[ps[k]] = saved[k] + scale[k] * z[k]; }

                    var valid = true;
                    // A step is rejected if any radius is not positive (the negated test also
                    // catches NaN) or any arc's sweep changes by more than π, which would flip the
                    // arc to its other side.
                    foreach (var rc in radii)
                    {
                        if (!(q[rc] > 0))
                        {
                            valid = false;
                            break;
                        }
                    }
                    for (var v = 0; valid && v < arcs.Count; v++)
                    {
                        if (System.Math.Abs(Sweep(arcs[v], q) - sweeps[v]) > System.Math.PI)
                        {
                            valid = false;
                        }
                    }
                    // The probe writer skips derivatives, since only the trial cost is needed. An
                    // invalid step costs infinity so it is never accepted.
                    var trial = valid ? Evaluate(sys, items, q, probe, derivatives: false) : double.PositiveInfinity;
                    if (trial < cost)
                    {
                        // An accepted step divides lambda by 10 and snaps it to 0 below
                        // FreeTolerance·diag. Three accepted steps in a row that each cut the cost
                        // by at most 1e-14 relative end the loop.
                        stalls = cost - trial <= 1e-14 * cost ? stalls + 1 : 0;
                        cost = trial;
                        lambda = lambda / 10 < FreeTolerance * diag ? 0 : lambda / 10;
                        improved = true;
                        break;
                    }
                    // A rejected step restores q and raises lambda at least to 1e-6·diag, then
                    // tries again.
                    for (var k = 0; k < n; k++) { q[ps[k]] = saved[k]; }
                    lambda = System.Math.Max(lambda * 10, 1e-6 * diag);
                    if (lambda > 1e10 * diag)
                    {
                        failed = true;
                        break;
                    }
                }

                // The Jacobian is refreshed at the accepted or restored q for the next iteration
                // and the convergence test.
                Evaluate(sys, items, q, w, derivatives: true);
                done = MaxAbs(w.Residual) <= options.Tolerance;
                if (failed || !improved || stalls >= 3)
                {
                    break;
                }
            }
            return done;
        }
    }

    /// <summary>
    /// Fills the writer with the rows of the listed items at q and returns the sum of squared
    /// residuals; for example, residuals 3 and 4 give 25.
    /// </summary>
    private static double Evaluate(SketchSystem sys, List<int> items, double[] q, RowWriter w, bool derivatives)
    {
        w.Clear();
        w.Derivatives = derivatives;
        foreach (var item in items)
        {
            sys.Eval(item, q, w);
        }
        var sum = 0d;
        foreach (var r in w.Residual)
        {
            sum += r * r;
        }
        return sum;
    }

    /// <summary>
    /// Returns the largest absolute value, or 0 for an empty list, so a cluster with no rows counts
    /// as converged.
    /// </summary>
    private static double MaxAbs(List<double> v)
    {
        var max = 0d;
        foreach (var x in v)
        {
            max = System.Math.Max(max, System.Math.Abs(x));
        }
        return max;
    }

    /// <summary>
    /// Builds the dense, row-major, scaled normal matrix. The row form groups entries by column and
    /// adds the product of every pair of rows that share that column, filling both triangles. The
    /// column form adds each row's outer product with itself.
    /// </summary>
    private static double[] NormalMatrix(RowWriter w, int m, int n, double[] scale, bool rowsForm)
    {
        if (rowsForm)
        {
            var byCol = new List<(int Row, double Val)>[n];
            for (var j = 0; j < n; j++)
            {
                byCol[j] = [];
            }
            for (var r = 0; r < m; r++)
            {
                for (var e = w.RowStart[r]; e < w.RowEnd(r); e++)
                {
                    byCol[w.Cols[e]].Add((r, w.Vals[e] * scale[w.Cols[e]]));
                }
            }
            var jjt = new double[m * m];
            foreach (var entries in byCol)
            {
                for (var a = 0; a < entries.Count; a++)
                {
                    for (var b = 0; b <= a; b++)
                    {
                        var (ra, va) = entries[a];
                        var (rb, vb) = entries[b];
                        jjt[ra * m + rb] += va * vb;
                        if (ra != rb)
                        {
                            jjt[rb * m + ra] += va * vb;
                        }
                    }
                }
            }
            return jjt;
        }

        var jtj = new double[n * n];
        for (var r = 0; r < m; r++)
        {
            var start = w.RowStart[r];
            var end = w.RowEnd(r);
            for (var a = start; a < end; a++)
            {
                for (var b = start; b < end; b++)
                {
                    jtj[w.Cols[a] * n + w.Cols[b]] += w.Vals[a] * scale[w.Cols[a]] * w.Vals[b] * scale[w.Cols[b]];
                }
            }
        }
        return jtj;
    }

    /// <summary>
    /// Each row is normalised to unit length so the tolerance does not depend on row scale, and
    /// zero rows stay zero. The Gram matrix gets only pairs with b ≤ a; rows enter each column list
    /// in increasing order, so only the lower triangle is filled. FactorDropping then uses the
    /// squared RankTolerance.
    /// </summary>
    private static (int Rank, bool[] Dropped, bool[] Free) Rank(RowWriter w, int n)
    {
        var m = w.Rows;
        var unit = new double[w.Vals.Count];
        var byCol = new List<(int Row, double Val)>[n];
        for (var j = 0; j < n; j++)
        {
            byCol[j] = [];
        }
        for (var r = 0; r < m; r++)
        {
            var norm = 0d;
            for (var e = w.RowStart[r]; e < w.RowEnd(r); e++)
            {
                norm += w.Vals[e] * w.Vals[e];
            }
            norm = System.Math.Sqrt(norm);
            for (var e = w.RowStart[r]; e < w.RowEnd(r); e++)
            {
                unit[e] = norm > 0 ? w.Vals[e] / norm : 0d;
                byCol[w.Cols[e]].Add((r, unit[e]));
            }
        }

        var gram = new double[m * m];
        foreach (var entries in byCol)
        {
            for (var a = 0; a < entries.Count; a++)
            {
                for (var b = 0; b <= a; b++)
                {
                    var (ra, va) = entries[a];
                    var (rb, vb) = entries[b];
                    gram[ra * m + rb] += va * vb;
                }
            }
        }

        var (factor, first, dropped) = Cholesky.FactorDropping(gram, m, RankTolerance * RankTolerance);
        var rank = 0;
        foreach (var d in dropped)
        {
            if (!d)
            {
                rank++;
            }
        }

        // Column j is free when its unit direction is not fully in the span of the kept normalised
        // rows. Forward substitution with the factor gives y = L⁻¹c for the column c, and covered
        // = |y|² is the squared length of that direction's projection. For a single row x − y = 0,
        // covered is 0.5 for x, so x is free.
        var free = new bool[n];
        var y = new double[m];
        for (var j = 0; j < n; j++)
        {
            var top = m;
            foreach (var (row, _) in byCol[j])
            {
                top = System.Math.Min(top, row);
            }
            // A column no row touches is free outright. Entries above top are zero, so
            // substitution starts there.
            if (top == m)
            {
                free[j] = true;
                continue;
            }
            Array.Clear(y, top, m - top);
            foreach (var (row, val) in byCol[j])
            {
                y[row] = val;
            }
            var covered = 0d;
            for (var r = top; r < m; r++)
            {
                if (dropped[r])
                {
                    y[r] = 0d;
                    continue;
                }
                var s = y[r];
                for (var c = System.Math.Max(first[r], top); c < r; c++)
                {
                    s -= factor[r * m + c] * y[c];
                }
                y[r] = s / factor[r * m + r];
                covered += y[r] * y[r];
            }
            free[j] = 1d - covered > FreeTolerance;
        }
        return (rank, dropped, free);
    }

    /// <summary>
    /// Returns the counter-clockwise angle from the start ray to the end ray about the center, in
    /// [0, 2π). Start (1,0) and end (0,1) relative to the center give π/2; swapping them gives
    /// 3π/2.
    /// </summary>
    private static double Sweep(SketchArc arc, double[] q)
    {
        var sx = q[2 * arc.Start] - q[2 * arc.Center];
        var sy = q[2 * arc.Start + 1] - q[2 * arc.Center + 1];
        var ex = q[2 * arc.End] - q[2 * arc.Center];
        var ey = q[2 * arc.End + 1] - q[2 * arc.Center + 1];
        var d = System.Math.Atan2(sx * ey - sy * ex, sx * ex + sy * ey);
        return d < 0 ? d + 2 * System.Math.PI : d;
    }

    /// <summary>
    /// Path halving points each visited node at its grandparent, which shortens later lookups.
    /// </summary>
    private static int Find(int[] parent, int i)
    {
        while (parent[i] != i)
        {
            parent[i] = parent[parent[i]];
            i = parent[i];
        }
        return i;
    }

    /// <summary>
    /// The larger root goes under the smaller, so every root is the smallest index in its set.
    /// </summary>
    private static void Union(int[] parent, int a, int b)
    {
        a = Find(parent, a);
        b = Find(parent, b);
        if (a == b)
        {
            return;
        }
        if (a < b)
        {
            parent[b] = a;
        }
        else
        {
            parent[a] = b;
        }
    }

    /// <summary>
    /// Returns the largest absolute gap, at the start values, between each analytic derivative and
    /// the central difference (f(q+h) − f(q−h)) / 2h, over every item, unknown parameter and row. A
    /// residual of 3x at x = 2 gives 3 both ways. A column the row does not list counts as an
    /// analytic derivative of 0.
    /// </summary>
    public static double JacobianError(Sketch sketch, double h = 1e-07)
    {
        var sys = new SketchSystem(sketch);
        double[] q = [.. sys.Start];
        var exact = new RowWriter { ColOf = new int[sys.ParamCount] };
        for (var j = 0; j < sys.ParamCount; j++)
        {
            exact.ColOf[j] = sys.Unknown[j] ? j : -1;
        }
        var plus = new RowWriter { ColOf = exact.ColOf, Derivatives = false };
        var minus = new RowWriter { ColOf = exact.ColOf, Derivatives = false };
        var worst = 0d;
        for (var item = 0; item < sys.Items; item++)
        {
            exact.Clear();
            sys.Eval(item, q, exact);
            for (var j = 0; j < sys.ParamCount; j++)
            {
                if (exact.ColOf[j] < 0)
                {
                    continue;
                }
                // q[j] is restored after each pair of probes, so every column is differenced at
                // the start values.
                var keep = q[j];
                q[j] = keep + h;
                plus.Clear();
                sys.Eval(item, q, plus);
                q[j] = keep - h;
                minus.Clear();
                sys.Eval(item, q, minus);
                q[j] = keep;
                for (var r = 0; r < exact.Rows; r++)
                {
                    var numeric = SketchSystem.Wrap(plus.Residual[r] - minus.Residual[r]) / (2 * h);
                    var analytic = 0d;
                    for (var e = exact.RowStart[r]; e < exact.RowEnd(r); e++)
                    {
                        if (exact.Cols[e] == j)
                        {
                            analytic = exact.Vals[e];
                        }
                    }
                    worst = System.Math.Max(worst, System.Math.Abs(numeric - analytic));
                }
            }
        }
        return worst;
    }
}
