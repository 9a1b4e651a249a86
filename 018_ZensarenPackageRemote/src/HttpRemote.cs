using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zensaren.Package.Remote;

/// <summary>
/// The server protocol, <i>zensaren-remote</i>: JSON over HTTPS with bearer tokens; projects, refs,
/// objects and commit history. Every URL is resolved against the server's own address or the API
/// base the server itself names.
/// </summary>
public sealed partial class HttpRemote : IRemote
{
    /// <summary>The client identifier the sign-in is asked with.</summary>
    public const string ClientId = "zensaren-desktop";

    // The feature a server names when it offers a browser sign-in session.
    public const string SessionFeature = "oauth.session";

    /// <summary>The path, below the server's address, a password is changed at.</summary>
    public const string PasswordPath = "atrium/1.0/account/password";

    private readonly HttpClient _http;
    private readonly Uri _root;
    private readonly string _base, _p; // the server's API base; this project's own base
    private readonly RemoteTokens _tokens;
    private RemoteCapabilities? _caps;

    public string Kind => "server";
    public string ProjectId { get; }
    public int MaxBatch => Caps.MaxBatch;
    public bool Viewers => Caps.Has("viewer");
    /// <summary>
    /// MaxBatch and Viewers read through this property, so both throw until ReadyAsync has run.
    /// </summary>
    private RemoteCapabilities Caps => _caps ?? throw new InvalidOperationException("The server's capabilities are read first (ReadyAsync).");

    /// <summary>Whether to use the upload protocol for an object, given its id and size. Defaults to
    /// everything above the server's chunk size. Test seam: lets a test force either path.</summary>
    public Func<string, long, bool>? UseUpload { get; init; }

    public int? FirstPatchLimit { get; init; }

    /// <summary>What the host said, in plain language.</summary>
    public List<string> Notes { get; } = new();

    public HttpRemote(HttpClient http, string root, string apiBase, string project, RemoteTokens tokens)
    {
        _http = http; _root = new Uri(root.TrimEnd('/') + "/");
        // The API base the server names, resolved against its root when it is not absolute.
        _base = Absolute(apiBase).TrimEnd('/');
        // Plain http is reached on this computer or at the server's own address only.
        var b = new Uri(_base + "/");
        // The http base is accepted when it is on loopback or has the same scheme, host and port
        // as the root, compared without regard to case.
        if (b.Scheme == "http" && !b.IsLoopback
            && !string.Equals(b.GetLeftPart(UriPartial.Authority), _root.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("A server other than this computer is reached over https only.");
        ProjectId = project;
        // The project id is escaped, so a "/" in it stays inside one path segment.
        _p = _base + "/projects/" + Uri.EscapeDataString(project);
        _tokens = tokens;
    }

    /// <summary>Discovery, then the server's capabilities are read once before the remote is
    /// handed out.</summary>
    public static async Task<HttpRemote> OpenAsync(HttpClient http, string root, string project, RemoteTokens tokens)
    {
        // The API base is discovered before construction, and the capabilities are read before the
        // remote is returned, so Caps never throws on a remote returned from here.
        var r = new HttpRemote(http, root, await DiscoverAsync(http, root), project, tokens);
        await r.ReadyAsync();
        return r;
    }

    /// <summary>OpenAsync, as an <see cref="IRemote"/>.</summary>
    public static async Task<IRemote> ConnectAsync(HttpClient http, string root, string project, RemoteTokens tokens)
        => await OpenAsync(http, root, project, tokens);

    /// <summary>An absolute http(s) URL stays as it is; anything else is resolved against the
    /// server's root.</summary>
    private string Absolute(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme is "http" or "https"
            ? u.ToString() : new Uri(_root, url.TrimStart('/')).ToString();

    /// <summary>The server's API base, as the server names it in foundation/versions: the first
    /// zensaren-remote 1.x entry that names one. No answer ⇒ a refusal that names the address.</summary>
    public static async Task<string> DiscoverAsync(HttpClient http, string root)
    {
        var o = CheckRoot(root);

        var j = await Json(await http.SendAsync(new HttpRequestMessage(HttpMethod.Get, new Uri(o, "foundation/versions"))));
        // Without a "versions" array there are no entries, which ends in the refusal below.
        var versions = j["versions"] as JsonArray ?? (JsonNode)j as JsonArray ?? new JsonArray();
        foreach (var e in from x in versions.OfType<JsonObject>()
                          where (string?)x["api_id"] == "zensaren-remote"
                          where (string?)x["version_id"] is { } v && v.StartsWith("1.", StringComparison.Ordinal)
                          select (string?)x["api_base_url"])
            if (e is not null)
                return e;
        // The refusal is reported as a 404 "not_found" that names the address asked.
        throw new RemoteException(404, "not_found", root + " does not serve zensaren-remote 1.0.", null);
    }

    /// <summary>A server address, with or without a trailing slash. Plain http is refused
    /// off-machine.</summary>
    public static Uri CheckRoot(string root)
    {
        if (!Uri.TryCreate(root.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var u)
            || u.Scheme is not ("http" or "https"))
            throw new InvalidDataException("Not a server address: " + root + ".");
        // Credentials belong in the body and a session in a token — never appended to the address,
        // where it would turn up in every message a refusal names.
        if (u.UserInfo.Length > 0 || u.Query.Length > 0 || u.Fragment.Length > 0)
            throw new InvalidDataException("A server address carries no user, query or fragment.");
        if (u.Scheme == "http" && !u.IsLoopback)
            throw new InvalidDataException("A server other than this computer is reached over https only.");
        return u;
    }

    /// <summary>The sign-in with a password, on the server's own terms: the flows it offers and the
    /// token address it names.</summary>
    public static async Task<RemoteTokens> SignInAsync(HttpClient http, string root, string username, string password, string clientId = ClientId)
    {
        var uri = CheckRoot(root);
        var j = await Json(await http.SendAsync(new HttpRequestMessage(HttpMethod.Get, new Uri(uri, "foundation/1.1/auth"))));
        var flows = (j["supported_oauth2_flows"] as JsonArray)?.Select(x => (string?)x).ToList() ?? [];
        if (!flows.Contains("resource_owner_password_credentials_grant"))
            throw new InvalidDataException("The server does not offer a sign-in with a password.");
        var tokenUrl = (string?)j["oauth2_token_url"] ?? throw new InvalidDataException("The server names no token address.");
        return await Token(http, new Uri(uri, tokenUrl),
            new() { new("grant_type", "password"), new("username", username), new("password", password), new("client_id", clientId) });
    }

    /// <summary>What Sign in with your browser needs, read off the server itself: the issuer, the
    /// sign-in page and the token address. Null when the server does not offer it.</summary>
    public static async Task<BrowserSignInServer?> BrowserSignInAsync(HttpClient http, string root)
    {
        var uri = CheckRoot(root);

        var j = await Json(await http.SendAsync(new HttpRequestMessage(HttpMethod.Get, new Uri(uri, "foundation/1.1/auth"))));
        var flows = (j["supported_oauth2_flows"] as JsonArray)?.Select(x => (string?)x).ToList() ?? [];
        // No authorization-code flow or no token address means null, not an error.
        if (!flows.Contains("authorization_code_grant") || (string?)j["oauth2_token_url"] is not { } tokenUrl)
            return null;

        JsonObject about;
        try { about = await Json(await http.SendAsync(new HttpRequestMessage(HttpMethod.Get, new Uri(uri, "atrium/1.0/")))); }
        catch (RemoteException) { return null; }
        if (!(about["features"] as JsonArray ?? []).Any(x => (string?)x == SessionFeature))
            return null;

        JsonObject meta;
        try { meta = await Json(await http.SendAsync(new HttpRequestMessage(HttpMethod.Get, new Uri(uri, ".well-known/oauth-authorization-server")))); }
        catch (RemoteException) { return null; }

        if ((string?)meta["authorization_endpoint"] is not { } authUrl || (string?)meta["issuer"] is not { } issuerUrl)
            return null;
        // The address to open in the browser must stay on this server.
        var authorization = new Uri(uri, authUrl);
        // Scheme and authority must both match the server address, with the authority compared
        // without regard to case.
        if (authorization.Scheme != uri.Scheme || !string.Equals(authorization.Authority, uri.Authority, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The server's sign-in page is not on the server's own address.");
        var token = new Uri(uri, tokenUrl);
        // True only for a JSON boolean true. A string "true" or a missing value gives false.
        var iss = meta["authorization_response_iss_parameter_supported"] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
        return new(issuerUrl, authorization, token, iss);
    }

    /// <summary>Step 2 of it, for the code that came back in the callback: the code, the PKCE
    /// verifier and the redirect address, run through the same Token() as every sign-in.</summary>
    public static Task<RemoteTokens> ExchangeCodeAsync(
        HttpClient http, Uri tokenUrl, string code, string verifier, string redirectUri, string clientId = ClientId)
        => Token(http, tokenUrl, new()
        {
            new("grant_type", "authorization_code"), new("code", code),
            new("code_verifier", verifier), new("redirect_uri", redirectUri), new("client_id", clientId),
        });

    /// <summary>Changes the account's password; the server answers with new tokens.</summary>
    public static async Task ChangePasswordAsync(HttpClient http, string root, RemoteTokens tokens, string current, string next)
    {
        var uri = CheckRoot(root);
        var api = await DiscoverAsync(http, uri.ToString());
        // This remote exists only to send through Call, with its single refresh and retry. Its
        // project segment is never requested here.
        var api2 = new HttpRemote(http, uri.ToString(), api, "-", tokens);
        // Call may send the request twice after a refresh. The factory builds a fresh body for
        // each attempt.
        var res = await api2.Call(() => new(HttpMethod.Post, new Uri(uri, PasswordPath))
            { Content = JsonBody(new JsonObject { ["currentPassword"] = current, ["newPassword"] = next }) }, anonymous: false);
        string text;
        JsonObject j;
        try
        {
            text = await res.Content.ReadAsStringAsync();
            try
            {
                // A body that is not JSON becomes an empty object, so the status alone still picks
                // the message.
                j = JsonNode.Parse(text) as JsonObject ?? [];
            }
            catch (JsonException)
            {
                j = [];
            }

            if (!res.IsSuccessStatusCode)
            {
                var status = (int)res.StatusCode;
                // Without a body code, a 404 or 405 becomes "not_supported" and any other status
                // becomes "error".
                var code = (string?)j["code"]
                    ?? (status == 404 || status == 405 ? "not_supported" : "error");
                var message = code switch
                {
                    // 404/405 without a code: this server does not serve the change at all.
                    "not_supported" => "This server does not let you change your password here: ask its administrator.",
                    "unauthorized" => "Sign in to the server again.",
                    "wrong_password" => "The current password is wrong.",
                    "too_many_attempts" => "Too many wrong passwords: try again later.",
                    _ => (string?)j["message"] ?? $"The server answered {status}.",
                };
                // Any 401 is reported with the code "unauthorized", whatever code the body named.
                throw new RemoteException(status,
                    status == 401 && code != "unauthorized" ? "unauthorized" : code, message, j);
            }

            // The caller's token object is updated in place. A missing refresh_token clears the
            // stored one, and Changed marks the tokens for saving.
            tokens.Access = (string?)j["access_token"] ?? throw new InvalidDataException("The server gave no new token.");
            tokens.Refresh = (string?)j["refresh_token"];
            tokens.Changed = true;
        }
        finally { res?.Dispose(); }
    }

    private static async Task<RemoteTokens> Token(HttpClient http, Uri url, List<KeyValuePair<string, string>> form)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(form) };
        using var res = await http.SendAsync(req);
        var text = await res.Content.ReadAsStringAsync();
        JsonObject j;
        try
        {
            // A body that is not JSON becomes an empty object, so a refusal still gets a default
            // code and message.
            j = JsonNode.Parse(text) as JsonObject ?? [];
        }
        catch (JsonException)
        {
            j = [];
        }

        // A refusal defaults to "invalid_grant". Its body is not attached to the exception.
        if (!res.IsSuccessStatusCode)
            throw new RemoteException((int)res.StatusCode, (string?)j["error"] ?? "invalid_grant",
                (string?)j["error_description"] ?? (string?)j["message"] ?? "The sign-in was refused.", null);
        // A success without an access_token still returns tokens, with Access null.
        return new RemoteTokens { Access = (string?)j["access_token"], Refresh = (string?)j["refresh_token"], Changed = true };
    }

    private async Task<bool> RefreshTokens()
    {
        var refresh = _tokens.Refresh;
        // With no refresh token, Call hands back the original 401 response.
        if (string.IsNullOrEmpty(refresh)) return false;
        try
        {
            // The token address is whatever the server's own foundation /auth answer names.
            var foundation = (await CapabilitiesAsync()).Foundation.TrimStart('/').TrimEnd('/');
            var answer = await Json(await _http.SendAsync(new HttpRequestMessage(HttpMethod.Get, new Uri(_root, foundation + "/auth"))));
            var tok = (string?)answer["oauth2_token_url"] ?? throw new InvalidDataException("The server names no token address.");
            var r = await Token(_http, new Uri(_root, tok),
                new() { new("grant_type", "refresh_token"), new("refresh_token", refresh), new("client_id", ClientId) });
            // The stored refresh token is replaced even when the answer carries none. In that case
            // a later 401 cannot refresh again.
            _tokens.Access = r.Access; _tokens.Refresh = r.Refresh; _tokens.Changed = true;
            return true;
        }
        catch (RemoteException)
        {
            // invalid_grant, or /auth itself failed: the refresh token is dead either way.
            // Don't retry with a known-dead refresh on every write.
            _tokens.Refresh = null;
            _tokens.Changed = true;
            return false;
        }
    }

    /// <summary>
    /// Takes a factory, not a request, because an HttpRequestMessage cannot be sent twice. A 401
    /// triggers at most one refresh and one resend. An anonymous call never refreshes.
    /// </summary>
    private async Task<HttpResponseMessage> Call(Func<HttpRequestMessage> make, bool anonymous = false)
    {
        var res = await Send(make, anonymous);
        if (res.StatusCode == HttpStatusCode.Unauthorized && !anonymous && await RefreshTokens())
        {
            res.Dispose();
            res = await Send(make, anonymous);
        }
        return res;
    }

    private async Task<HttpResponseMessage> Send(Func<HttpRequestMessage> make, bool anonymous)
    {
        var req = make();
        // An empty access token sends no Authorization header at all.
        if (!anonymous && _tokens.Access is { Length: > 0 } t)
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", t);
        return await _http.SendAsync(req);
    }

    private static async Task<RemoteException> Error(HttpResponseMessage res)
    {
        JsonObject body = [];
        try { body = JsonNode.Parse(await res.Content.ReadAsStringAsync()) as JsonObject ?? []; }
        catch (JsonException) { /* not all errors carry a body */ }
        var status = (int)res.StatusCode;
        // A "code" in the body wins over the code derived from the status.
        var id = (string?)body["code"] ?? status switch { 401 => "unauthorized", 403 => "forbidden", 404 => "not_found", 409 => "conflict", 413 => "too_large", _ => "error" };
        // 401 and 403 get fixed messages whatever the body says. A 404 whose body names another
        // code shows the body's message.
        var why = status switch
        {
            401 => "Sign in to the server again.",
            403 => "Your role in this project does not allow this.",
            404 when id == "not_found" => "The project does not exist on the server, or is not yours to see.",
            _ => (string?)body["message"] ?? $"The server answered {status}.",
        };
        return new RemoteException(status, id, why, body);
    }

    private static async Task<JsonObject> Json(HttpResponseMessage res)
    {
        // The response is disposed on every path, so callers must not touch it after this call.
        using (res)
        {
            if (!res.IsSuccessStatusCode) throw await Error(res);
            return JsonNode.Parse(await res.Content.ReadAsStringAsync()) as JsonObject
                ?? throw new InvalidDataException("The server's answer is not a JSON object.");
        }
    }

    private static async Task Ok(HttpResponseMessage res)
    {
        using (res) { if (!res.IsSuccessStatusCode) throw await Error(res); }
    }

    /// <summary>A JSON body, with its Content-Type named.</summary>
    private static StringContent JsonBody(JsonNode body) => new(body.ToJsonString(), Encoding.UTF8)
    { Headers = { ContentType = MediaTypeHeaderValue.Parse("application/json; charset=utf-8") } };

    /// <summary>Raw bytes, a slice of a buffer, with their own Content-Type.</summary>
    private static ByteArrayContent Octets(byte[] bytes, int offset, int count, string type = "application/octet-stream")
        => new(bytes, offset, count) { Headers = { ContentType = new MediaTypeHeaderValue(type) } };

    public async Task ReadyAsync() => await CapabilitiesAsync();

    public async Task<RemoteCapabilities> CapabilitiesAsync()
    {
        if (_caps is not null) return _caps; // read once, then served from the cache

        // Sent anonymously so the capabilities can be read before any sign-in. Anonymous calls
        // never refresh, so RefreshTokens, which calls this method, cannot start a second refresh
        // from here.
        var j = await Json(await Call(() => new(HttpMethod.Get, _base + "/capabilities"), anonymous: true));
        // "majors" must contain the integer 1. A string "1" does not count.
        if ((string?)j["protocol"] != "zensaren-remote"
            || (j["majors"] as JsonArray)?.Any(x => (int?)x == 1) != true)
            throw new InvalidDataException("The server does not speak zensaren-remote 1.");

        return _caps = RemoteCapabilities.From(j);
    }

    /// <summary>Every project the token can see, page by page while the server says there is
    /// more.</summary>
    public async Task<List<RemoteProject>> ProjectsAsync()
    {
        var got = new List<RemoteProject>();
        string? cursor = null;
        bool more;
        do
        {
            // The cursor is escaped, since it is opaque text from the server.
            var url = _base + "/projects" + (cursor is null ? "" : "?cursor=" + Uri.EscapeDataString(cursor));
            var j = await Json(await Call(() => new(HttpMethod.Get, url), anonymous: false));
            var page = j["projects"] as JsonArray ?? [];
            foreach (var p in page.OfType<JsonObject>())
                if ((string?)p["id"] is { } id)
                    got.Add(new(id, (string?)p["name"] ?? id,
                        "refs/heads/main", (string?)p["role"]));
            // Paging stops when "more" is absent, not a boolean, or false, or when no cursor comes
            // with it.
            cursor = (j["more"] as JsonValue)?.TryGetValue<bool>(out more) == true && more
                ? (string?)j["cursor"] : null;
        } while (cursor is not null);
        return got;
    }

    /// <summary>Creates a project. The capability is checked up front so an account on a server
    /// that does not allow it is refused before anything is sent.</summary>
    public static async Task<RemoteProject> CreateProjectAsync(HttpClient http, string root, string apiBase,
        RemoteTokens tokens, string name)
    {
        var r = new HttpRemote(http, root, apiBase, "-", tokens);
        if (!(await r.CapabilitiesAsync()).Has("projects.create"))
            throw new InvalidDataException("The server does not let projects be made from Zensaren: ask its administrator.");
        var j = await Json(await r.Call(() =>
            new(HttpMethod.Post, r._base + "/projects")
            { Content = JsonBody(new JsonObject { ["name"] = name }) }, anonymous: false));
        return new((string?)j["id"] ?? throw new InvalidDataException("The server gave the project no id."),
            (string?)j["name"] ?? name, (string?)j["defaultRef"] ?? "refs/heads/main",
            (string?)j["role"]);
    }

    /// <summary>The capabilities first, then the project itself — so a refusal here is about the
    /// project.</summary>
    public async Task<RemoteProject> ProjectAsync()
    {
        await ReadyAsync();
        var j = await Json(await Call(() => new(HttpMethod.Get, _p), anonymous: false));
        return new((string?)j["id"] ?? ProjectId, (string?)j["name"] ?? ProjectId,
            (string?)j["defaultRef"] ?? "refs/heads/main", (string?)j["role"]);
    }

    /// <summary>The refs of an answer; entries with an invalid name or target are skipped.</summary>
    private static List<RemoteRef> ReadRefs(JsonObject j)
    {
        var refs = j["refs"] as JsonArray ?? [];
        return refs.OfType<JsonObject>()
            .Where(r => RefNames.Valid((string?)r["name"]) && ObjectIds.Valid((string?)r["target"]))
            .Select(r => new RemoteRef((string)r["name"]!, (string)r["target"]!, (string?)r["updatedAt"], RemoteAuthor.From(r["updatedBy"])))
            .ToList();
    }

    public async Task<RefsResult> RefsAsync(string? etag)
    {
        var res = await Call(() =>
        {
            var r = new HttpRequestMessage(HttpMethod.Get, _p + "/refs");
            // The ETag is passed verbatim, so quoted and weak tags survive unvalidated.
            if (etag is not null) r.Headers.TryAddWithoutValidation("If-None-Match", etag);
            return r;
        }, anonymous: false);

        try
        {
            var tag = res.Headers.ETag?.ToString();
            // On a 304 the refs list is empty and the flag is true, so the caller keeps its own
            // refs. The tag falls back to the one sent.
            if (res.StatusCode == HttpStatusCode.NotModified)
                return new RefsResult(true, Array.Empty<RemoteRef>(), tag ?? etag);
            if (!res.IsSuccessStatusCode) throw await Error(res);

            // A body that is not a JSON object yields an empty ref list.
            var j = JsonNode.Parse(await res.Content.ReadAsStringAsync()) as JsonObject ?? [];
            return new RefsResult(false, ReadRefs(j), tag);
        }
        finally { res.Dispose(); }
    }

    public async Task<RefsResult> UpdateRefsAsync(IReadOnlyList<RefUpdate> updates)
    {
        // An array of updates, in the caller's order.
        var body = new JsonObject
        {
            ["updates"] = new JsonArray(updates.Select(u => (JsonNode)new JsonObject
            { ["name"] = u.Name, ["old"] = u.Old, ["new"] = u.New }).ToArray()),
        };

        // The body node is captured once. JsonBody serialises it anew for each attempt.
        var res = await Call(() => new(HttpMethod.Post, _p + "/refs/update") { Content = JsonBody(body) }, anonymous: false);

        try
        {
            // 409 carries the per-ref results through Error() → RemoteException.Body, so a
            // caller can rebase losses without a second round-trip.
            if (!res.IsSuccessStatusCode) throw await Error(res);
            var j = JsonNode.Parse(await res.Content.ReadAsStringAsync()) as JsonObject ?? [];
            return new RefsResult(false, ReadRefs(j), res.Headers.ETag?.ToString());
        }
        finally { res.Dispose(); }
    }

    public async Task<IReadOnlyList<string>> MissingAsync(IReadOnlyList<string> ids)
    {
        // An empty list sends no request.
        if (ids.Count == 0) return Array.Empty<string>();
        var body = new JsonObject { ["hashes"] = new JsonArray(ids.Select(i => (JsonNode)i).ToArray()) };
        var j = await Json(await Call(() => new(HttpMethod.Post, _p + "/objects/missing") { Content = JsonBody(body) }, anonymous: false));
        var missing = j["missing"] as JsonArray ?? [];
        // Filtered on shape, so nothing below has to normalise a hash.
        return missing.Select(x => (string?)x).Where(ObjectIds.Valid).Select(x => x!).ToList();
    }

    public async Task PutAsync(string id, byte[] bytes, ObjectKind kind)
    {
        var cap = await CapabilitiesAsync();
        // The limit is checked before anything is sent. The refusal uses the same 413 "too_large"
        // a server would return.
        if (bytes.Length > cap.MaxObject)
            throw new RemoteException(413, "too_large", $"An object of {bytes.Length} bytes is above the server's limit ({cap.MaxObject}).", null);

        var useUpload = UseUpload?.Invoke(id, bytes.Length) ?? bytes.Length > cap.Chunk;
        if (useUpload) { await Upload(id, bytes); return; }

        await Ok(await Call(() => new(HttpMethod.Put, _p + "/objects/" + id)
        {
            Content = Octets(bytes, 0, bytes.Length),
        }, anonymous: false));
    }

    /// <summary>The Upload-Offset header of an upload response, or null when the server sent none
    /// or one that is not a number.</summary>
    private static long? Offset(HttpResponseMessage res)
        => res.Headers.TryGetValues("Upload-Offset", out var v) && long.TryParse(v.FirstOrDefault(), NumberStyles.None, CultureInfo.InvariantCulture, out var o) ? o : null;

    private async Task<long> Where(string url)
    {
        var res = await Call(() => new(HttpMethod.Head, url), anonymous: false);
        try
        {
            if (!res.IsSuccessStatusCode) throw await Error(res);
            // An upload response without a usable Upload-Offset is an error, not an offset of 0.
            return Offset(res) ?? throw new InvalidDataException("The server did not say where the upload stands.");
        }
        finally { res.Dispose(); }
    }

    /// <summary>Re-hashes the object that arrived against the id it was asked for — a server
    /// that sends other bytes is refused, not trusted.</summary>
    public async Task<byte[]?> GetAsync(string id)
    {
        var res = await Call(() => new(HttpMethod.Get, _p + "/objects/" + id), anonymous: false);
        try
        {
            // A 404 means the object is absent and yields null. Any other failure throws.
            if (res.StatusCode == HttpStatusCode.NotFound) return null;
            if (!res.IsSuccessStatusCode) throw await Error(res);
            var bytes = await res.Content.ReadAsByteArrayAsync();
            // The comparison is ordinal, and the message takes the first 12 characters of id, so
            // an id shorter than that throws here.
            if (ObjectIds.Of(bytes) != id)
                throw new InvalidDataException("The server sent bytes that do not hash to " + id[..12] + "….");
            return bytes;
        }
        finally { res.Dispose(); }
    }

    /// <summary>One POST /objects/pack instead of one GET per object, where the server offers it;
    /// every zip entry still hashes to its own id before anything trusts it. Any id then missing
    /// falls through to GET below.</summary>
    public async Task<IReadOnlyDictionary<string, byte[]>> GetManyAsync(IReadOnlyList<string> ids)
    {
        var got = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        // Ids are deduplicated ordinally, so each object is requested and verified once.
        var distinct = ids.Distinct(StringComparer.Ordinal).ToList();
        if (distinct.Count == 0) return got;

        if ((await CapabilitiesAsync()).Has("pack"))
        {
            var body = new JsonObject { ["hashes"] = new JsonArray(distinct.Select(i => (JsonNode)i).ToArray()) };
            using (var res = await Call(() => new(HttpMethod.Post, _p + "/objects/pack") { Content = JsonBody(body) }, anonymous: false))
            {
                // A failed pack request throws and does not fall back to single GETs.
                if (!res.IsSuccessStatusCode) throw await Error(res);
                try
                {
                    using var ms = new MemoryStream(await res.Content.ReadAsByteArrayAsync());
                    using var zip = new ZipArchive(ms, ZipArchiveMode.Read);
                    foreach (var e in zip.Entries)
                    {
                        // Entries whose names are not valid ids are ignored. An entry whose bytes
                        // hash to something else is dropped and fetched again by GET below.
                        if (!ObjectIds.Valid(e.FullName)) continue;
                        using var s = e.Open();
                        using var ob = new MemoryStream();
                        s.CopyTo(ob);
                        var bytes = ob.ToArray();
                        if (ObjectIds.Of(bytes) == e.FullName) got[e.FullName] = bytes;
                    }
                }
                catch (InvalidDataException) { }
            }
        }

        foreach (var id in distinct.Where(i => !got.ContainsKey(i)))
            got[id] = await GetAsync(id) ?? throw new RemoteException(404, "object_missing", "The server lacks " + id[..12] + "….", null);
        return got;
    }

    /// <summary>Commit history from a commit down to the stop commits, page by page while the
    /// server says there is more. Every commit is canonicalised and must hash to its id.</summary>
    public async Task<IReadOnlyList<(string Id, byte[] Bytes)>> CommitsAsync(string from, IReadOnlyList<string> stop)
    {
        var caps = await CapabilitiesAsync();
        var got = new List<(string, byte[])>();
        string? cursor = null;
        bool more;
        // A page never asks for more than 100 commits, even when the server allows more.
        var limit = Math.Min(100, caps.MaxCommitsPage);
        do
        {
            var url = new StringBuilder(_p + "/commits?from=" + from);
            // Only the first 100 stop ids are sent.
            if (stop.Count > 0) url.Append("&stop=").Append(string.Join(',', stop.Take(100)));
            url.Append("&limit=").Append(limit.ToString(CultureInfo.InvariantCulture));
            if (cursor is not null) url.Append("&cursor=").Append(Uri.EscapeDataString(cursor));
            var page = url.ToString();
            var j = await Json(await Call(() => new(HttpMethod.Get, page), anonymous: false));
            var items = j["commits"] as JsonArray ?? [];
            foreach (var item in items.OfType<JsonObject>())
            {
                var id = ObjectIds.Require((string?)item["id"], "commit");
                // The bytes kept are the JCS canonical form of the commit, not the server's text.
                // The hash is checked on those canonical bytes.
                var canon = Jcs.Canonicalize(item["commit"]);
                if (ObjectIds.Of(canon) != id)
                    throw new InvalidDataException("The server's commit " + id[..12] + "… does not hash to its id.");
                got.Add((id, canon));
            }
            // Paging stops when "more" is absent, not a boolean, or false, or when no cursor comes
            // with it.
            cursor = (j["more"] as JsonValue)?.TryGetValue<bool>(out more) == true && more
                ? (string?)j["cursor"] : null;
        } while (cursor is not null);
        return got;
    }

    /// <summary>Tells the server which model file and schema a commit's viewer shows.</summary>
    public async Task PutViewerAsync(string commit, string ifc, long size, string schema)
    {
        var body = new JsonObject { ["ifc"] = ifc, ["schema"] = schema };
        await Ok(await Call(() => new(HttpMethod.Put, _p + "/commits/" + commit + "/viewer")
        { Content = JsonBody(body) }, anonymous: false));
    }

    /// <summary>A raw request to a path below the server's root, under this session's token: a JSON
    /// or raw body, an optional If-Match, and the answer as JSON or, on request, as bytes.</summary>
    public async Task<ApiAnswer> ApiAsync(HttpMethod method, string path, JsonNode? body = null,
        string? ifMatch = null, bool bytes = false, byte[]? raw = null, string? contentType = null)
    {
        // A leading slash is dropped so the path stays below the root's own path.
        var url = new Uri(_root, path.TrimStart('/'));
        var res = await Call(() =>
        {
            var req = new HttpRequestMessage(method, url);
            // Raw bytes take precedence over a JSON body when both are given.
            if (raw is not null)
            {
                // Raw bytes keep the type the caller names; octet-stream otherwise.
                req.Content = new ByteArrayContent(raw);
                req.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType ?? "application/octet-stream");
            }
            else if (body is not null) req.Content = JsonBody(body);
            if (ifMatch is not null) req.Headers.TryAddWithoutValidation("If-Match", ifMatch);
            return req;
        }, anonymous: false);
        try
        {
            var etag = res.Headers.TryGetValues("ETag", out var e) ? e.FirstOrDefault() : null;
            // Bytes are returned only on success. An error answer is still read as text and parsed
            // as JSON.
            if (bytes && res.IsSuccessStatusCode) return new((int)res.StatusCode, null, etag, await res.Content.ReadAsByteArrayAsync());
            var text = await res.Content.ReadAsStringAsync();
            JsonNode? j = null;
            // An empty or unparsable body yields a null JSON node next to the status code.
            if (text.Length > 0) try { j = JsonNode.Parse(text); } catch (JsonException) { } // an error or 204 body need not be JSON
            return new((int)res.StatusCode, j, etag, null);
        }
        finally { res.Dispose(); }
    }

    /// <summary>The server root every path above is resolved against.</summary>
    public Uri Root => _root;

    /// <summary>GET foundation/1.1/current-user: bearer optional. Null when the server refuses
    /// or answers with something other than a JSON object.</summary>
    public static async Task<JsonObject?> CurrentUserAsync(HttpClient http, string root, string? access)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, new Uri(CheckRoot(root), "foundation/1.1/current-user"));
        if (!string.IsNullOrEmpty(access)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
        using var res = await http.SendAsync(req);
        return res.IsSuccessStatusCode
            ? JsonNode.Parse(await res.Content.ReadAsStringAsync()) as JsonObject : null;
    }

    // A connection has no staging: nothing to recover, discard or roll back.
    public IReadOnlyList<DetachedEntry> Detached() => Array.Empty<DetachedEntry>();

    public void Dispose() { }
}
