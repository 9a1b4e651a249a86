namespace Zensaren.Analysis.Solver;

/// <summary>
/// Whether a solve may keep and reuse what an earlier solve of the same model computed.
/// Today that is the model's numbering, see <see cref="FrameLayout"/>.
///
/// It is scoped rather than a plain switch, so that callers can nest it. Each scope
/// restores what it found when it closes.
/// </summary>
public static class FemReuse
{
    /// <summary>Whether reuse is switched off in the current flow of execution.</summary>
    static readonly AsyncLocal<bool> Disabled = new();

    /// <summary>Whether what an earlier solve computed must be forgotten and computed afresh.</summary>
    public static bool Off { get { return Disabled.Value; } }

    /// <summary>
    /// What an earlier solve computed is ignored for as long as the returned scope is open.
    /// Nested scopes restore what they found, so one may sit inside another.
    /// </summary>
    public static IDisposable Without()
    {
        // The earlier value is captured so Dispose puts it back. An outer Without scope therefore
        // stays off after an inner one closes.
        bool had = Disabled.Value;
        Disabled.Value = true;
        return new Restore(had);
    }

    sealed class Restore(bool had) : IDisposable
    {
        /// <summary>
        /// The AsyncLocal value is restored in the flow that disposes the scope. Disposing from
        /// another flow would restore it there.
        /// </summary>
        public void Dispose() { FemReuse.Disabled.Value = had; }
    }
}
