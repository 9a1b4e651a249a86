namespace Zensaren.Package.Remote;

/// <summary>The access and refresh tokens of a session with the remote.</summary>
public sealed class RemoteTokens
{
    /// <summary>The access token, presented with each request of the session.</summary>
    public string Access { get; set; }
    /// <summary>The refresh token, used to renew the session.</summary>
    public string Refresh { get; set; }
    /// <summary>True when the last exchange renewed the session.</summary>
    public bool Changed { get; set; }
}
