using System.Runtime.ExceptionServices;
namespace Zensaren.Analysis.Solver;

/// <summary>
/// Runs independent solves across the machine's cores. At a degree of one each job is the plain
/// loop; beyond it the outputs keep the caller's order and each job's failure is held and
/// rethrown in that order once all have run.
/// </summary>
public static class FemParallel
{
    private static readonly System.Threading.AsyncLocal<int?> Override = new();
    [System.ThreadStatic] private static bool _inWorker;

    /// <summary>The equation count from which <see cref="For"/> runs its jobs in parallel; below
    /// it they run one after another.</summary>
    public const int SolvesApart = 20_000;

    /// <summary>Is this a runtime that lets several threads carry work at once?</summary>
    public static bool Available => !OperatingSystem.IsBrowser() && !OperatingSystem.IsWasi();

    /// <summary>Are we inside a worker of our own?</summary>
    public static bool InWorker => _inWorker;

    /// <summary>The degree work may take: this call's limit, else the ZENSAREN_FEM_THREADS setting,
    /// else one core fewer than the machine has.</summary>
    public static int MaxDegree
    {
        get
        {
            if (Override.Value is int degree) return Math.Max(1, degree);
            // An unset, unreadable, zero or negative setting falls through to the core count.
            if (int.TryParse(Environment.GetEnvironmentVariable("ZENSAREN_FEM_THREADS"), out int n) && n > 0) return n;
            // One core is left free; a single-core machine still gets a degree of one.
            return Math.Max(1, Environment.ProcessorCount - 1);
        }
    }

    /// <summary>Sets the degree for this call's work until the returned lease is disposed, which
    /// restores the previous setting.</summary>
    public static System.IDisposable Limit(int degree)
    {
        int? had = Override.Value;
        // AsyncLocal confines the limit to this flow of work and the tasks it starts, not to other
        // callers.
        Override.Value = degree;
        return new Restore(had);
    }

    /// <summary>The share of memory a fleet must not outrun: a quarter of what is available, or
    /// 2 GiB where that is not known.</summary>
    private static long Budget()
    {
        long total = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        return total > 0 ? total / 4 : 2L * 1024 * 1024 * 1024;
    }

    /// <summary>An estimate of one job's memory: 24 bytes per stored entry of the factor and 64
    /// per equation.</summary>
    public static long BytesFor(long stored, int dofs) => 24L * Math.Max(stored, 1L) + 64L * Math.Max(dofs, 1);

    /// <summary>A fleet's degree, capped by the machine and the memory budget - and one for a
    /// single job, where threads are not available, or inside a worker.</summary>
    public static int Degree(int jobs, long bytesPerJob)
    {
        // Inside a worker the degree is one, so nested fleets never multiply the thread count.
        if (jobs <= 1 || !Available || _inWorker) return 1;
        int self = Math.Min(MaxDegree, jobs);
        if (bytesPerJob > 0)
            self = (int)Math.Min(self, Math.Max(1, Budget() / bytesPerJob));
        return Math.Max(1, self);
    }

    /// <summary>Applies <paramref name="f"/> to each item, across worker threads where
    /// <see cref="Degree"/> allows. The outputs keep the items' order; the failure of the
    /// lowest-indexed item that failed is rethrown once all have run.</summary>
    public static TOut[] Map<TIn, TOut>(IReadOnlyList<TIn> items, Func<TIn, TOut> f, long bytesPerJob = 0,
        System.Threading.CancellationToken cancel = default)
        => Map(items, () => 0, (item, _) => f(item), bytesPerJob, cancel);

    /// <summary>
    /// <see cref="Map{TIn,TOut}(IReadOnlyList{TIn},Func{TIn,TOut},long,System.Threading.CancellationToken)"/>
    /// with scratch carried per worker. At a degree of one the work is the plain loop, polling
    /// the cancellation before each item.
    /// </summary>
    public static TOut[] Map<TIn, TLocal, TOut>(IReadOnlyList<TIn> items, Func<TLocal> local, Func<TIn, TLocal, TOut> f,
        long bytesPerJob = 0, System.Threading.CancellationToken cancel = default)
    {
        TOut[] outs = new TOut[items.Count];
        int d = Degree(items.Count, bytesPerJob);
        if (d <= 1)
        {
            TLocal mine = local();
            for (int i = 0; i < items.Count; i++)
            {
                cancel.ThrowIfCancellationRequested();
                outs[i] = f(items[i], mine);
            }
            return outs;
        }
        ExceptionDispatchInfo?[] errors = new ExceptionDispatchInfo?[items.Count];
        var options = new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = d, CancellationToken = cancel };
        System.Threading.Tasks.Parallel.For(0, items.Count, options, local,
            (i, _, mine) =>
            {
                // The previous flag is restored rather than cleared, since a thread-pool thread
                // may run a worker job inline inside another.
                bool was = _inWorker; _inWorker = true;
                // Failures are caught per item so every item still runs; the rethrow comes after,
                // in item order.
                try { outs[i] = f(items[i], mine); } catch (Exception e) { errors[i] = ExceptionDispatchInfo.Capture(e); }
                finally { _inWorker = was; }
                return mine;
            }, _ => { });
        // The failures in the order of the items: the first one is rethrown.
        foreach (ExceptionDispatchInfo? e in errors) e?.Throw();
        return outs;
    }

    /// <summary>Runs <paramref name="solve"/> for each index below <paramref name="count"/>:
    /// across worker threads only when the model has at least <see cref="SolvesApart"/>
    /// equations and more than one degree is available, one after another otherwise.</summary>
    public static void For(int count, int equations, Action<int> solve)
    {
        // Below 20,000 equations the solves run serially: the thread cost outweighs the gain on a
        // small model.
        if (equations < SolvesApart || Degree(count, 0) <= 1)
        {
            for (int i = 0; i < count; i++) solve(i);
            return;
        }
        System.Threading.Tasks.Parallel.For(0, count,
            new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = Degree(count, 0) },
            j =>
            {
                bool was = _inWorker; _inWorker = true;
                try { solve(j); }
                finally { _inWorker = was; }
            });
    }

    private sealed class Restore(int? had) : System.IDisposable
    {
        public void Dispose() => Override.Value = had;
    }
}
