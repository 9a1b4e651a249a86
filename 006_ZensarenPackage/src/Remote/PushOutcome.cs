namespace Zensaren.Package.Remote;

/// <summary>What a push came to.</summary>
/// <param name="Pushed">True when the refs moved.</param>
/// <param name="Uploaded">The ids the server took in this push.</param>
/// <param name="Asked">The ids it named as wanted.</param>
/// <param name="Moved">The name the refusal is about — the branch or the version; null when it is not
/// about one.</param>
/// <param name="Current">Where that ref stands on the remote.</param>
/// <param name="MovedBy">Who moved it there.</param>
/// <param name="MovedAt">When it was moved there.</param>
/// <param name="Behind">True when a line tried was behind its own remote.</param>
public sealed record PushOutcome(
    bool Pushed,
    IReadOnlyList<string> Uploaded,
    IReadOnlyList<string> Asked,
    string? Moved = null, string? Current = null, RemoteAuthor? MovedBy = null, string? MovedAt = null,
    bool Behind = false)
{
    /// <summary>What a reader should see after the result.</summary>
    public List<string> Notes { get; init; } = [];
}
