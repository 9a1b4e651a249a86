using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace Zensaren.Protocol;

/// <summary>
/// Signing in through the system browser. A sign-in is started here and waits for the
/// server's answer, which comes back to this process's listener with the state, the code
/// or the error in its query. How the address is put in front of the person is a hook
/// the host sets.
/// </summary>
public static class BrowserSignIn
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Start and Sweep both read this clock, so replacing it also moves expiry.
    /// </summary>
    public static Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

    /// <summary>The address this process's listener gives a signer's return to. Null before the listener is up.</summary>
    public static string? CallbackUrl { get; set; }

    /// <summary>How this process puts a sign-in's address in front of the person.</summary>
    public static Action<string>? OpenBrowser { get; set; }

    /// <summary>
    /// A state must match exactly, since the comparison is ordinal.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Pending> Waiting = new(StringComparer.Ordinal);

    public sealed class Pending
    {
        public required string State { get; init; }
        public required string Verifier { get; init; }
        public required string Server { get; init; }
        public required string Issuer { get; init; }
        public required string TokenUrl { get; init; }
        public required string RedirectUri { get; init; }
        public required string ClientId { get; init; }
        public required bool IssRequired { get; init; }
        public required DateTime Started { get; init; }
        public string? Code { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// 32 bytes give 44 base64 characters with one '=', so 43 once trimmed.
    /// </summary>
    public static string Random32() => Base64Url(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// The verifier from Random32 is base64url, so ASCII loses nothing. The 32-byte SHA-256 hash
    /// becomes 43 characters.
    /// </summary>
    public static string Challenge(string verifier) =>
        Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>
    /// This is the URL-safe alphabet without padding, so the value can go in a query unescaped.
    /// </summary>
    private static string Base64Url(byte[] bytes) => Convert.ToBase64String(bytes)
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static Pending Start(string server, string issuer, string tokenUrl, string clientId, bool issRequired)
    {
        // Expired sign-ins are removed only when Start or Get runs. Nothing sweeps on a timer.
        Sweep();
        // This throws before anything is stored, so a failed start leaves no entry behind.
        string callback = CallbackUrl ?? throw new InvalidOperationException("No callback address here.");
        Pending pending = new()
        {
            State = Random32(), Verifier = Random32(),
            Server = server, Issuer = issuer, TokenUrl = tokenUrl,
            RedirectUri = callback, ClientId = clientId, IssRequired = issRequired,
            Started = Now(),
        };
        Waiting[pending.State] = pending;
        return pending;
    }

    public static Pending? Get(string state)
    {
        Sweep();
        // Because Sweep ran first, an expired sign-in reads as unknown.
        return Waiting.TryGetValue(state, out Pending? pending) ? pending : null;
    }

    public static void Forget(string state) => Waiting.TryRemove(state, out _);

    private static void Sweep()
    {
        DateTime now = Now();
        // ConcurrentDictionary allows removal while it is being enumerated.
        foreach ((string state, Pending pending) in Waiting)
            if (now - pending.Started > Lifetime) Waiting.TryRemove(state, out _);
    }

    /// <summary>
    /// The answer arriving: it is recorded on the sign-in that waits for it, and the page
    /// for the browser is returned. What the caller does about the state is its own.
    /// </summary>
    public static (bool Connected, string Page) Arrive(string? state, string? code, string? error,
        string? errorDescription, string? iss)
    {
        // An answer is taken only once. After Code or Error is set, later answers are turned away
        // like unknown states.
        if (state is null || Get(state) is not { Code: null, Error: null } pending)
            return (false, Page("This sign-in is not one Zensaren is waiting for",
                "Start the sign-in again from Zensaren."));
        // The issuer is checked whenever it is sent, and always when the sign-in requires it. A
        // trailing slash on either side is ignored.
        if ((iss is not null || pending.IssRequired)
            && !string.Equals(iss?.TrimEnd('/'), pending.Issuer.TrimEnd('/'), StringComparison.Ordinal))
        {
            // Recording the error ends this sign-in, so no later answer can replace it.
            pending.Error = "The answer did not come from the server Zensaren asked: the sign-in was stopped.";
            return (false, Page("The sign-in was stopped",
                "The answer did not come from the server Zensaren asked. Start the sign-in again from Zensaren."));
        }
        if (error is not null)
        {
            pending.Error = error == "access_denied" ? "The sign-in was denied in the browser."
                : "The server refused the sign-in (" + error + (errorDescription is { Length: > 0 } d ? ": " + d : "") + ").";
            // The result is true although the sign-in failed. The refusal is carried in
            // pending.Error.
            return (true, Page("Zensaren was not signed in",
                error == "access_denied" ? "You denied the sign-in. You can close this tab."
                    : "The server refused the sign-in. You can close this tab and try again from Zensaren."));
        }
        // A missing code and an empty code are treated alike.
        if (code is not { Length: > 0 })
        {
            pending.Error = "The server's answer had no code.";
            return (false, Page("Zensaren was not signed in",
                "The server's answer had no code. Start the sign-in again from Zensaren."));
        }
        pending.Code = code;
        return (true, Page("Zensaren is signing in", "You can close this tab and go back to Zensaren."));
    }

    /// <summary>
    /// The title and text are inserted as they are. Every caller passes fixed wording, and the
    /// server's error goes only into pending.Error, never onto the page.
    /// </summary>
    private static string Page(string title, string text) =>
        "<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\">"
        + "<meta name=\"viewport\" content=\"width=device-width\">"
        + "<title>" + title + "</title><style>body{font:15px system-ui,sans-serif;margin:15vh auto;"
        + "max-width:28em;padding:0 16px;color:#222;background:#fff}@media(prefers-color-scheme:dark)"
        + "{body{color:#eee;background:#1d1d1f}}</style>"
        + "</head><body><h1 style=\"font-size:20px\">" + title + "</h1>"
        + "<p>" + text + "</p></body></html>";
}
