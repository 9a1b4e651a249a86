// PackageServer — a stand-in for the package/CDE server that is not in this repository: the
// zensaren-remote 1.0 API (projects, refs, objects, commits, viewers), the Atrium API (account,
// rules, journal, topics, project information, reference documents, submissions), BCF 3.0 topics
// and the foundation sign-in (password, browser sign-in with PKCE, refresh, password change).
// It serves the requests that HttpRemote (018_ZensarenPackageRemote) and the engine's CDE calls
// (007_ZensarenProtocol: IssueSync, ReferenceSync, ProjectInfoSync, remote.submitIssue,
// remote.atrium) send, with the answers those callers read. One account, named on the command
// line; everything is kept in memory and lost when it stops. It listens on 127.0.0.1 only.
//
//   dotnet run --project stubs/PackageServer -- --port 5077 --user demo --password demo

using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

// Reads --name value pairs from the command line, builds one Server for the given account, maps
// its routes on a Kestrel host and runs until stopped. Every route goes through On, which reads
// the whole request body first and parses it as JSON when the content type mentions json. On then
// checks the bearer token and runs the handler under one lock, so handlers change the shared
// dictionaries one at a time. OnP and OnT add the project and topic lookups, answering 404 before
// the handler runs. Tag numbers the ETags of topics, documents, info and settings from one
// counter, while the refs' ETag is a hash of their names and targets.
var opt = new Dictionary<string, string>();
for (var i = 0; i + 1 < args.Length; i += 2) opt[args[i].TrimStart('-')] = args[i + 1];
var port = int.Parse(opt.GetValueOrDefault("port", "5077"));
var server = new PackageServer.Server(
    opt.GetValueOrDefault("user") ?? throw new ArgumentException("--user is missing"),
    opt.GetValueOrDefault("password") ?? throw new ArgumentException("--password is missing"));

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
var app = builder.Build();
server.Map(app);
Console.WriteLine($"PackageServer stand-in: http://127.0.0.1:{port}/ (user {server.User})");
app.Run();

namespace PackageServer
{
    /// <summary>One request, its body read, for a handler that runs under the server's lock.</summary>
    public sealed record Req(HttpContext C, JsonNode? Json, byte[] Body)
    {
        public string R(string key) => (string)C.Request.RouteValues[key]!;
        public string? Q(string key) => C.Request.Query[key].FirstOrDefault();
        public string? IfMatch => C.Request.Headers.IfMatch.FirstOrDefault();
        /// <summary>The server's own address, as the client reached it.</summary>
        public string Root => $"{C.Request.Scheme}://{C.Request.Host}/";
        public IDictionary<string, Microsoft.Extensions.Primitives.StringValues> Form
            => QueryHelpers.ParseQuery(Encoding.UTF8.GetString(Body));
    }

    /// <summary>An answer: a status with a JSON body, or bytes, or a page; an ETag and other headers.</summary>
    public sealed record Ans(int Status, JsonNode? Json = null, byte[]? Bytes = null, string? ETag = null,
        string Type = "application/octet-stream", Dictionary<string, string>? Headers = null);

    public sealed class Topic
    {
        public JsonObject Json = [];
        public List<JsonObject> Comments = [];
        public List<JsonObject> Viewpoints = [];
        public Dictionary<string, byte[]> Snapshots = new();
        public string ETag = "";
    }

    public sealed class Project(string id, string name)
    {
        public string Id = id, Name = name;
        public SortedDictionary<string, (string Target, string At)> Refs = new(StringComparer.Ordinal);
        public Dictionary<string, byte[]> Objects = new(StringComparer.Ordinal);
        public Dictionary<string, JsonObject> Viewers = new(StringComparer.Ordinal);
        public Dictionary<string, (string Id, long Size, MemoryStream Data)> Uploads = new();
        public List<JsonObject> Events = [], Submissions = [];
        public SortedDictionary<Guid, Topic> Topics = new();
        public SortedDictionary<string, JsonObject> References = new(StringComparer.Ordinal);
        public JsonObject Info = new() { ["fields"] = new JsonObject { ["name"] = name }, ["custom"] = new JsonObject() };
        public string InfoTag = "\"i-0\"";
        public JsonObject Settings = new()
        {
            ["folders"] = new JsonArray(), ["typeFolders"] = new JsonObject(), ["roleFolders"] = new JsonObject(),
            ["language"] = "en", ["types"] = new JsonArray(), ["checklist"] = new JsonArray(),
        };
        public bool SettingsCustom;
        public string SettingsTag = "\"s-0\"";
    }

    public sealed class Server(string user, string password)
    {
        public string User { get; } = user;
        private string _password = password;
        private readonly string _id = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(user))).ToString("D");
        private readonly object _gate = new();
        private readonly HashSet<string> _access = [], _refresh = [];
        private readonly Dictionary<string, (string Challenge, string Redirect, string Client, DateTime At)> _codes = new();
        private readonly Dictionary<string, Project> _projects = new(StringComparer.Ordinal);
        private long _tick;

        private const long MaxObject = 256L << 20, Chunk = 8L << 20;
        private const int MaxBatch = 1000, MaxCommitsPage = 500;
        private const string Api = "zensaren-remote/1.0/projects", Atrium = "atrium/1.0/projects/{p}",
            Bcf = "bcf/3.0/projects/{p}", Refs = "atrium/1.0/projects/{p}/references";

        private static readonly string[] TopicFields = ["title", "description", "topic_type", "topic_status",
            "priority", "assigned_to", "due_date", "stage", "labels", "reference_links"];
        private static readonly string[] ReferenceFields = ["title", "type", "issuer", "number", "discipline",
            "date", "validFrom", "validUntil", "phase", "folder", "status", "files", "requires", "relatesTo",
            "fields", "requestedAt", "requestedBy"];

        private static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
        private static string Random() => WebEncoders.Base64UrlEncode(RandomNumberGenerator.GetBytes(32));
        private static string Sha(byte[] b) => Convert.ToHexStringLower(SHA256.HashData(b));
        private static bool ValidId(string? id) => id is { Length: 64 } && id.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
        private string Tag(string kind) => $"\"{kind}-{++_tick}\"";
        private JsonObject Author() => new() { ["id"] = "atrium:" + _id, ["name"] = User };
        private string Email => User + "@example.invalid";

        private static Ans Ok(JsonNode json, string? etag = null, int status = 200) => new(status, json, ETag: etag);
        private static Ans Err(int status, string code, string message, JsonObject? more = null)
        {
            var o = more ?? [];
            o["code"] = code; o["message"] = message;
            return new(status, o);
        }
        private static Ans Gone(string what = "The project does not exist on the server, or is not yours to see.")
            => Err(404, "not_found", what);
        private static Ans Changed() => Err(412, "changed", "It changed on the server meanwhile: read it again.");
        /// <summary>
        /// If-Match is treated as one opaque string: only the first header value is compared,
        /// exactly. A comma-separated list that contains the current tag therefore still gets 412
        /// here, whereas HTTP's If-Match succeeds when any listed tag matches.
        /// </summary>
        private static bool Stale(Req r, string etag) => r.IfMatch is { } m && m != "*" && m != etag;

        // ---------------------------------------------------------------- plumbing

        private void On(WebApplication app, string method, string pattern, Func<Req, Ans> handler, bool anonymous = false)
            => app.MapMethods(pattern, [method], async (HttpContext c) =>
            {
                using var ms = new MemoryStream();
                await c.Request.Body.CopyToAsync(ms);
                var body = ms.ToArray();
                JsonNode? json = null;
                if (body.Length > 0 && c.Request.ContentType?.Contains("json") == true)
                    try { json = JsonNode.Parse(body); } catch (JsonException) { }
                Ans a;
                lock (_gate)
                {
                    var token = c.Request.Headers.Authorization.FirstOrDefault() is { } h && h.StartsWith("Bearer ") ? h[7..] : null;
                    // A missing or unknown token gets a 401 with a JSON body and no
                    // WWW-Authenticate header, though HTTP requires that header on every 401.
                    // Tokens are only looked up in _access, so they never lapse on their own (see
                    // Tokens).
                    a = anonymous || token is not null && _access.Contains(token)
                        ? handler(new Req(c, json, body))
                        : Err(401, "unauthorized", "Sign in to the server again.");
                }
                c.Response.StatusCode = a.Status;
                if (a.ETag is not null) c.Response.Headers.ETag = a.ETag;
                foreach (var (k, v) in a.Headers ?? []) c.Response.Headers[k] = v;
                if (HttpMethods.IsHead(method)) return;
                if (a.Bytes is not null) { c.Response.ContentType = a.Type; await c.Response.Body.WriteAsync(a.Bytes); }
                else if (a.Json is not null) { c.Response.ContentType = "application/json; charset=utf-8"; await c.Response.WriteAsync(a.Json.ToJsonString()); }
            });

        /// <summary>A route of one project: unknown projects are a 404.</summary>
        private void OnP(WebApplication app, string method, string pattern, Func<Req, Project, Ans> handler)
            => On(app, method, pattern, r => _projects.TryGetValue(r.R("p"), out var p) ? handler(r, p) : Gone());

        private void Event(Project p, JsonObject e)
        {
            e["seq"] = (long)p.Events.Count + 1;
            e["date"] = Now(); e["author"] = _id; e["authorName"] = User;
            p.Events.Add(e);
        }

        /// <summary>
        /// expires_in promises an hour, since OAuth 2.0 gives it in seconds. Nothing here removes
        /// an access token except a password change, so a token keeps working past that hour. A
        /// used refresh token is removed, but the access token issued alongside it stays valid.
        /// </summary>
        private JsonObject Tokens()
        {
            string a = Random(), r = Random();
            _access.Add(a); _refresh.Add(r);
            return new() { ["access_token"] = a, ["token_type"] = "Bearer", ["expires_in"] = 3600, ["refresh_token"] = r };
        }

        public void Map(WebApplication app)
        {
            MapSignIn(app);
            MapRemote(app);
            MapAtrium(app);
            MapReferences(app);
            MapBcf(app);
        }

        // ---------------------------------------------------------------- discovery and sign-in

        private void MapSignIn(WebApplication app)
        {
            // HttpRemote.DiscoverAsync
            On(app, "GET", "foundation/versions", r => Ok(new JsonObject
            {
                ["versions"] = new JsonArray(
                    new JsonObject { ["api_id"] = "foundation", ["version_id"] = "1.1", ["api_base_url"] = r.Root + "foundation/1.1" },
                    new JsonObject { ["api_id"] = "zensaren-remote", ["version_id"] = "1.0", ["api_base_url"] = r.Root + "zensaren-remote/1.0" }),
            }), anonymous: true);
            // HttpRemote.SignInAsync, BrowserSignInAsync and the token refresh
            On(app, "GET", "foundation/1.1/auth", r => Ok(new JsonObject
            {
                ["oauth2_auth_url"] = r.Root + "oauth/authorize", ["oauth2_token_url"] = r.Root + "oauth/token",
                ["supported_oauth2_flows"] = new JsonArray("resource_owner_password_credentials_grant", "authorization_code_grant"),
            }), anonymous: true);
            // HttpRemote.CurrentUserAsync: a valid bearer names the account, anything else is refused.
            On(app, "GET", "foundation/1.1/current-user", r =>
                r.C.Request.Headers.Authorization.FirstOrDefault() is { } h && h.StartsWith("Bearer ") && _access.Contains(h[7..])
                    ? Ok(new JsonObject { ["id"] = _id, ["name"] = User, ["email"] = Email })
                    : Err(401, "unauthorized", "No valid token."), anonymous: true);
            // HttpRemote.BrowserSignInAsync: the server's features, then its sign-in metadata.
            On(app, "GET", "atrium/1.0", r => Ok(new JsonObject
            {
                ["name"] = "PackageServer stand-in",
                ["features"] = new JsonArray("oauth.session", "project.info", "references", "issues"),
            }), anonymous: true);
            On(app, "GET", ".well-known/oauth-authorization-server", r => Ok(new JsonObject
            {
                ["issuer"] = r.Root.TrimEnd('/'), ["authorization_endpoint"] = r.Root + "oauth/authorize",
                ["token_endpoint"] = r.Root + "oauth/token", ["response_types_supported"] = new JsonArray("code"),
                ["code_challenge_methods_supported"] = new JsonArray("S256"),
                ["authorization_response_iss_parameter_supported"] = true,
            }), anonymous: true);

            // The browser's page (remote.browserSignInStart opens it): a form that posts the account
            // back with the request's own parameters.
            On(app, "GET", "oauth/authorize", r => Page(r.C.Request.Query.ToDictionary(kv => kv.Key, kv => kv.Value.ToString()), ""), anonymous: true);
            On(app, "POST", "oauth/authorize", r =>
            {
                var f = r.Form.ToDictionary(kv => kv.Key, kv => kv.Value.ToString());
                var redirect = f.GetValueOrDefault("redirect_uri", "");
                if (f.GetValueOrDefault("response_type") != "code" || f.GetValueOrDefault("code_challenge_method") != "S256"
                    || !Uri.TryCreate(redirect, UriKind.Absolute, out _) || f.GetValueOrDefault("code_challenge", "").Length == 0)
                    return new(400, Bytes: Encoding.UTF8.GetBytes("Not a sign-in request."), Type: "text/plain");
                var back = new Dictionary<string, string?> { ["state"] = f.GetValueOrDefault("state"), ["iss"] = r.Root.TrimEnd('/') };
                if (f.ContainsKey("deny")) back["error"] = "access_denied";
                else if (f.GetValueOrDefault("username") != User || f.GetValueOrDefault("password") != _password)
                    return Page(f, "The user name or password is wrong.");
                else
                {
                    var code = Random();
                    _codes[code] = (f["code_challenge"], redirect, f.GetValueOrDefault("client_id", ""), DateTime.UtcNow);
                    back["code"] = code;
                }
                return new(302, Headers: new() { ["Location"] = QueryHelpers.AddQueryString(redirect, back) });
            }, anonymous: true);

            // HttpRemote.Token: the password, the browser's code and the refresh, form-encoded.
            On(app, "POST", "oauth/token", r =>
            {
                var f = r.Form;
                string F(string k) => f.TryGetValue(k, out var v) ? v.ToString() : "";
                Ans Refused(string why) => new(400, new JsonObject { ["error"] = "invalid_grant", ["error_description"] = why });
                switch (F("grant_type"))
                {
                    case "password":
                        return F("username") == User && F("password") == _password ? Ok(Tokens()) : Refused("The user name or password is wrong.");
                    case "authorization_code":
                        if (!_codes.Remove(F("code"), out var c) || DateTime.UtcNow - c.At > TimeSpan.FromMinutes(5))
                            return Refused("The code is not known or has expired.");
                        var challenge = WebEncoders.Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(F("code_verifier"))));
                        return challenge == c.Challenge && F("redirect_uri") == c.Redirect && F("client_id") == c.Client
                            ? Ok(Tokens()) : Refused("The code was not issued for this request.");
                    case "refresh_token":
                        return _refresh.Remove(F("refresh_token")) ? Ok(Tokens()) : Refused("The refresh token is not valid.");
                    default:
                        return new(400, new JsonObject { ["error"] = "unsupported_grant_type" });
                }
            }, anonymous: true);

            // HttpRemote.ChangePasswordAsync: every earlier session ends; the answer carries new tokens.
            On(app, "POST", "atrium/1.0/account/password", r =>
            {
                if ((string?)r.Json?["currentPassword"] != _password) return Err(403, "wrong_password", "The current password is wrong.");
                if ((string?)r.Json?["newPassword"] is not { Length: >= 8 } next) return Err(400, "bad_request", "The new password needs at least 8 characters.");
                _password = next;
                _access.Clear(); _refresh.Clear();
                return Ok(Tokens());
            });
            // IssueSync and ReferenceSync: who this account is.
            On(app, "GET", "atrium/1.0/account", r => Ok(new JsonObject
                { ["id"] = _id, ["name"] = User, ["email"] = Email, ["isAdmin"] = true }));
        }

        private static Ans Page(Dictionary<string, string> query, string error)
        {
            var hidden = string.Concat(query.Where(kv => kv.Key is not ("username" or "password" or "deny"))
                .Select(kv => $"<input type=\"hidden\" name=\"{WebUtility.HtmlEncode(kv.Key)}\" value=\"{WebUtility.HtmlEncode(kv.Value)}\">"));
            var html = "<!doctype html><title>Sign in</title><h1>Sign in (PackageServer stand-in)</h1>"
                + (error.Length > 0 ? $"<p>{error}</p>" : "")
                + $"<form method=\"post\">{hidden}<input name=\"username\"> <input name=\"password\" type=\"password\"> "
                + "<button>Sign in</button> <button name=\"deny\" value=\"1\">Deny</button></form>";
            // A wrong password shows the form again with status 401 and, unlike what HTTP requires
            // of any 401, no WWW-Authenticate header.
            return new(error.Length > 0 ? 401 : 200, Bytes: Encoding.UTF8.GetBytes(html), Type: "text/html; charset=utf-8");
        }

        // ---------------------------------------------------------------- zensaren-remote 1.0 (HttpRemote)

        private JsonObject ProjectJson(Project p) => new()
            { ["id"] = p.Id, ["name"] = p.Name, ["defaultRef"] = "refs/heads/main", ["role"] = "owner" };

        private JsonObject RefsJson(Project p) => new()
        {
            ["refs"] = new JsonArray(p.Refs.Select(kv => (JsonNode)new JsonObject
                { ["name"] = kv.Key, ["target"] = kv.Value.Target, ["updatedAt"] = kv.Value.At, ["updatedBy"] = Author() }).ToArray()),
        };

        private static string RefsTag(Project p)
            => "\"r-" + Sha(Encoding.UTF8.GetBytes(string.Join('\n', p.Refs.Select(kv => kv.Key + " " + kv.Value.Target))))[..16] + "\"";

        private static string? Format(byte[] b)
        {
            if (b.Length == 0 || b[0] != '{') return null;
            try { return (string?)JsonNode.Parse(b)?["format"]; } catch (JsonException) { return null; }
        }

        private static IEnumerable<string> Parents(byte[] commit)
            => (JsonNode.Parse(commit)?["parents"] as JsonArray ?? []).Select(x => (string?)x).OfType<string>();

        private static bool IsCommit(Project p, string? id) => id is not null && p.Objects.TryGetValue(id, out var b) && Format(b) == "zensaren-commit";

        /// <summary>Whether <paramref name="old"/> is <paramref name="to"/> or one of its ancestors.</summary>
        private static bool Descends(Project p, string to, string old)
        {
            var seen = new HashSet<string>();
            var queue = new Queue<string>([to]);
            while (queue.TryDequeue(out var id))
            {
                if (id == old) return true;
                if (seen.Add(id) && IsCommit(p, id)) foreach (var x in Parents(p.Objects[id])) queue.Enqueue(x);
            }
            return false;
        }

        private Ans Store(Project p, string id, byte[] bytes)
        {
            if (!ValidId(id)) return Err(400, "bad_id", "Not an object id.");
            if (bytes.Length > MaxObject) return Err(413, "too_large", "The object is above the server's limit.");
            if (Sha(bytes) != id) return Err(422, "hash_mismatch", "The bytes do not hash to the id.");
            p.Objects[id] = bytes;
            return new(201);
        }

        private void MapRemote(WebApplication app)
        {
            On(app, "GET", "zensaren-remote/1.0/capabilities", r => Ok(new JsonObject
            {
                ["protocol"] = "zensaren-remote", ["majors"] = new JsonArray(1), ["version"] = "1.0",
                ["limits"] = new JsonObject
                {
                    ["maxObject"] = MaxObject, ["chunk"] = Chunk, ["maxBatch"] = MaxBatch,
                    ["maxPack"] = 1L << 30, ["maxCommitsPage"] = MaxCommitsPage,
                },
                ["features"] = new JsonArray("projects.create", "pack", "viewer", "upload"),
                ["auth"] = new JsonObject { ["foundation"] = "/foundation/1.1" },
            }), anonymous: true);

            On(app, "GET", Api, r => Ok(new JsonObject
                { ["projects"] = new JsonArray(_projects.Values.Select(p => (JsonNode)ProjectJson(p)).ToArray()), ["more"] = false }));
            On(app, "POST", Api, r =>
            {
                var name = ((string?)r.Json?["name"])?.Trim() is { Length: > 0 } n ? n : "Project";
                var p = new Project(Guid.NewGuid().ToString("D"), name);
                _projects[p.Id] = p;
                return Ok(ProjectJson(p), status: 201);
            });
            OnP(app, "GET", Api + "/{p}", (r, p) => Ok(ProjectJson(p)));

            OnP(app, "GET", Api + "/{p}/refs", (r, p) =>
            {
                var tag = RefsTag(p);
                // The If-None-Match value is compared as one exact string, so "*", a list of tags
                // or a weak W/ tag never yields 304 here. HTTP counts "*" and any weakly matching
                // listed tag as a match.
                return r.C.Request.Headers.IfNoneMatch.FirstOrDefault() == tag ? new(304, ETag: tag) : Ok(RefsJson(p), tag);
            });
            // All updates hold or none is made; a ref that moved meanwhile is a 409 naming where it stands.
            OnP(app, "POST", Api + "/{p}/refs/update", (r, p) =>
            {
                var updates = (r.Json?["updates"] as JsonArray ?? []).OfType<JsonObject>()
                    .Select(u => (Name: (string?)u["name"] ?? "", Old: (string?)u["old"], New: (string?)u["new"])).ToList();
                foreach (var u in updates)
                {
                    if (!System.Text.RegularExpressions.Regex.IsMatch(u.Name, "^refs/(heads|tags)/[A-Za-z0-9._/-]+$") || u.Name.Contains(".."))
                        return Err(400, "bad_ref_name", "Not a ref name: " + u.Name + ".", new() { ["name"] = u.Name });
                    if (u.New is not null && !p.Objects.ContainsKey(u.New))
                        return Err(422, "object_missing", "The server lacks " + u.New + ".", new() { ["name"] = u.Name });
                }
                var moved = updates.Where(u => (p.Refs.TryGetValue(u.Name, out var cur) ? cur.Target : null) != u.Old).ToList();
                if (moved.Count > 0)
                    return Err(409, "ref_moved", moved[0].Name + " has moved: fetch and pull first.", new()
                    {
                        ["refs"] = new JsonArray(moved.Select(u => (JsonNode)new JsonObject
                        {
                            ["name"] = u.Name, ["expected"] = u.Old, ["current"] = p.Refs.GetValueOrDefault(u.Name).Target,
                            ["updatedAt"] = p.Refs.GetValueOrDefault(u.Name).At, ["updatedBy"] = p.Refs.ContainsKey(u.Name) ? Author() : null,
                        }).ToArray()),
                    });
                foreach (var u in updates)
                {
                    if (u.Name == "refs/heads/main" && u.New is null)
                        return Err(422, "protected_ref", "The main branch is never deleted.", new() { ["name"] = u.Name });
                    if (u.Name.StartsWith("refs/tags/issue/") && u.Old is not null && u.New is not null)
                        return Err(422, "tag_immutable", "An issue tag cannot be moved.", new() { ["name"] = u.Name });
                    if (u.Name == "refs/heads/main" && u.Old is not null && u.New is not null && !Descends(p, u.New, u.Old))
                        return Err(422, "not_fast_forward", "The main branch only moves forward.", new() { ["name"] = u.Name });
                }
                foreach (var u in updates)
                    if (u.New is null) p.Refs.Remove(u.Name); else p.Refs[u.Name] = (u.New, Now());
                return Ok(RefsJson(p), RefsTag(p));
            });

            OnP(app, "POST", Api + "/{p}/objects/missing", (r, p) => Ok(new JsonObject
            {
                ["missing"] = new JsonArray((r.Json?["hashes"] as JsonArray ?? []).Select(x => (string?)x)
                    .Where(x => ValidId(x) && !p.Objects.ContainsKey(x!)).Distinct().Select(x => (JsonNode)x!).ToArray()),
            }));
            OnP(app, "PUT", Api + "/{p}/objects/{id}", (r, p) => Store(p, r.R("id"), r.Body));
            OnP(app, "GET", Api + "/{p}/objects/{id}", (r, p) =>
                p.Objects.TryGetValue(r.R("id"), out var b) ? new(200, Bytes: b) : Err(404, "object_missing", "The server lacks this object."));
            OnP(app, "POST", Api + "/{p}/objects/pack", (r, p) =>
            {
                using var ms = new MemoryStream();
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    foreach (var id in (r.Json?["hashes"] as JsonArray ?? []).Select(x => (string?)x).OfType<string>().Distinct())
                        if (p.Objects.TryGetValue(id, out var b))
                            using (var s = zip.CreateEntry(id, CompressionLevel.Fastest).Open()) s.Write(b);
                return new(200, Bytes: ms.ToArray(), Type: "application/zip");
            });

            // Uploads in chunks: made with the object's id and size, then PATCHed at the offset HEAD names.
            OnP(app, "POST", Api + "/{p}/uploads", (r, p) =>
            {
                if ((string?)r.Json?["id"] is not { } id || !ValidId(id)) return Err(400, "bad_id", "Not an object id.");
                var size = (long?)r.Json?["size"] ?? -1;
                if (size < 0 || size > MaxObject) return Err(413, "too_large", "The object is above the server's limit.");
                var u = Random();
                p.Uploads[u] = (id, size, new MemoryStream());
                var url = $"{r.Root}{Api}/{p.Id}/uploads/{u}";
                return new(201, new JsonObject { ["url"] = url }, Headers: new() { ["Location"] = url, ["Upload-Offset"] = "0" });
            });
            OnP(app, "HEAD", Api + "/{p}/uploads/{u}", (r, p) => p.Uploads.TryGetValue(r.R("u"), out var u)
                ? new(204, Headers: new() { ["Upload-Offset"] = u.Data.Length.ToString() }) : new(404));
            OnP(app, "PATCH", Api + "/{p}/uploads/{u}", (r, p) =>
            {
                if (!p.Uploads.TryGetValue(r.R("u"), out var u)) return Err(404, "not_found", "No such upload.");
                if (r.C.Request.Headers["Upload-Offset"].FirstOrDefault() != u.Data.Length.ToString())
                    return Err(409, "offset_mismatch", "The upload stands elsewhere.", new() { ["offset"] = u.Data.Length });
                if (u.Data.Length + r.Body.Length > u.Size) return Err(413, "too_large", "More bytes than the upload's size.");
                u.Data.Write(r.Body);
                var at = new Dictionary<string, string> { ["Upload-Offset"] = u.Data.Length.ToString() };
                if (u.Data.Length < u.Size) return new(204, Headers: at);
                p.Uploads.Remove(r.R("u"));
                var done = Store(p, u.Id, u.Data.ToArray());
                return done with { Headers = at };
            });

            // The commits from one back to the stop commits, a page at a time; the cursor is an offset.
            OnP(app, "GET", Api + "/{p}/commits", (r, p) =>
            {
                var from = r.Q("from");
                if (!IsCommit(p, from)) return Err(404, "object_missing", "The server has no commit " + from + ".");
                var stop = (r.Q("stop") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
                var list = new List<string>();
                var seen = new HashSet<string>();
                var queue = new Queue<string>([from!]);
                while (queue.TryDequeue(out var id))
                {
                    if (stop.Contains(id) || !seen.Add(id) || !IsCommit(p, id)) continue;
                    list.Add(id);
                    foreach (var x in Parents(p.Objects[id])) queue.Enqueue(x);
                }
                var start = int.TryParse(r.Q("cursor"), out var s) ? s : 0;
                var limit = Math.Clamp(int.TryParse(r.Q("limit"), out var l) ? l : 100, 1, MaxCommitsPage);
                return Ok(new JsonObject
                {
                    ["commits"] = new JsonArray(list.Skip(start).Take(limit).Select(id => (JsonNode)new JsonObject
                        { ["id"] = id, ["commit"] = JsonNode.Parse(p.Objects[id]) }).ToArray()),
                    ["more"] = start + limit < list.Count, ["cursor"] = (start + limit).ToString(),
                });
            });
            OnP(app, "PUT", Api + "/{p}/commits/{c}/viewer", (r, p) =>
            {
                if (!IsCommit(p, r.R("c"))) return Err(404, "object_missing", "The server has no such commit.");
                if ((string?)r.Json?["ifc"] is not { } ifc || !p.Objects.ContainsKey(ifc)) return Err(422, "object_missing", "The server lacks the viewer's file.");
                p.Viewers[r.R("c")] = new JsonObject { ["ifc"] = ifc, ["schema"] = (string?)r.Json?["schema"], ["at"] = Now() };
                return new(204);
            });
            // remote.atrium's download of a commit's viewer copy.
            OnP(app, "GET", Api + "/{p}/commits/{c}/viewer", (r, p) => p.Viewers.TryGetValue(r.R("c"), out var v)
                ? new(200, Bytes: p.Objects[(string)v["ifc"]!], Type: "application/x-step") : Err(404, "not_found", "This commit has no viewer copy."));
        }

        // ---------------------------------------------------------------- Atrium: rules, journal, topics, info, submissions

        private void MapAtrium(WebApplication app)
        {
            OnP(app, "GET", Atrium + "/rules", (r, p) => Ok(new JsonObject
            {
                ["role"] = "owner", ["comments"] = "viewer", ["close"] = "author", ["resolveNeedsComment"] = false,
                ["main"] = "editor", ["issueTags"] = "owner",
            }));
            OnP(app, "GET", Atrium + "/members", (r, p) => Ok(new JsonObject
                { ["members"] = new JsonArray(new JsonObject { ["email"] = Email, ["name"] = User, ["role"] = "owner" }) }));
            // The journal of topics and reference documents, after a sequence number.
            OnP(app, "GET", Atrium + "/events", (r, p) =>
            {
                var after = long.TryParse(r.Q("after"), out var a) ? a : 0;
                var limit = Math.Clamp(int.TryParse(r.Q("limit"), out var l) ? l : 1000, 1, 1000);
                var page = p.Events.Where(e => (long)e["seq"]! > after).Take(limit).ToList();
                return Ok(new JsonObject
                {
                    ["events"] = new JsonArray(page.Select(e => e.DeepClone()).ToArray()),
                    ["last"] = page.Count > 0 ? (long)page[^1]["seq"]! : after,
                    ["more"] = page.Count > 0 && (long)page[^1]["seq"]! < p.Events.Count,
                });
            });
            OnP(app, "GET", Atrium + "/topics", (r, p) => Ok(new JsonObject
            {
                ["topics"] = new JsonArray(p.Topics.Values.Select(t => (JsonNode)new JsonObject
                    { ["guid"] = (string?)t.Json["guid"], ["etag"] = t.ETag, ["title"] = (string?)t.Json["title"] }).ToArray()),
                ["last"] = p.Events.Count,
            }));
            // Field edits of a topic, under its ETag.
            OnP(app, "PATCH", Atrium + "/topics/{g}", (r, p) =>
            {
                if (!Guid.TryParse(r.R("g"), out var g) || !p.Topics.TryGetValue(g, out var t)) return Gone("No such topic.");
                if (Stale(r, t.ETag)) return Changed();
                foreach (var (k, v) in r.Json as JsonObject ?? [])
                {
                    if (!TopicFields.Contains(k)) continue;
                    var old = t.Json[k]?.ToJsonString();
                    t.Json[k] = v?.DeepClone();
                    Event(p, new JsonObject
                    {
                        ["type"] = k switch { "title" => "title_updated", "topic_status" => "status_updated", _ => k + "_updated" },
                        ["topicGuid"] = g.ToString("D"), ["title"] = (string?)t.Json["title"],
                        ["old"] = old, ["new"] = v is JsonValue sv && sv.TryGetValue<string>(out var s) ? s : v?.ToJsonString(),
                    });
                }
                Touch(t);
                return Ok(t.Json.DeepClone(), t.ETag);
            });

            // ProjectInfoSync: the record, and edits of its keys under its ETag (null takes a key away).
            OnP(app, "GET", Atrium + "/info", (r, p) => Ok(InfoJson(p), p.InfoTag));
            OnP(app, "PATCH", Atrium + "/info", (r, p) =>
            {
                if (Stale(r, p.InfoTag)) return Changed();
                foreach (var part in new[] { "fields", "custom" })
                    foreach (var (k, v) in r.Json?[part] as JsonObject ?? [])
                        if (v is null) ((JsonObject)p.Info[part]!).Remove(k); else p.Info[part]![k] = v.DeepClone();
                if ((string?)p.Info["fields"]!["name"] is { Length: > 0 } name) p.Name = name;
                p.InfoTag = Tag("i");
                return Ok(InfoJson(p), p.InfoTag);
            });

            // remote.submitIssue: a release of a commit and its files to Shared or Published.
            OnP(app, "POST", Atrium + "/submissions", (r, p) =>
            {
                if (r.Json is not JsonObject b) return Err(400, "bad_request", "The submission is not a JSON object.");
                if (!IsCommit(p, (string?)b["commit"])) return Err(422, "object_missing", "The server lacks the submitted commit.");
                if ((string?)b["purpose"] is not ("shared" or "published")) return Err(400, "bad_request", "A submission goes to shared or published.");
                foreach (var f in (b["files"] as JsonArray ?? []).OfType<JsonObject>())
                    if (!p.Objects.ContainsKey((string?)f["sha256"] ?? ""))
                        return Err(422, "object_missing", "The server lacks " + (string?)f["name"] + ".");
                var s = (JsonObject)b.DeepClone();
                s["id"] = Guid.NewGuid().ToString("D");
                s["issue"] ??= p.Submissions.Select(x => (int?)x["issue"] ?? 0).DefaultIfEmpty(0).Max() + 1;
                s["submittedAt"] = Now(); s["submittedBy"] = Author();
                p.Submissions.Add(s);
                return Ok(s.DeepClone(), status: 201);
            });
            OnP(app, "GET", Atrium + "/submissions", (r, p) =>
                Ok(new JsonObject { ["submissions"] = new JsonArray(p.Submissions.Select(s => s.DeepClone()).ToArray()) }));
        }

        private JsonObject InfoJson(Project p)
        {
            var o = (JsonObject)p.Info.DeepClone();
            o["etag"] = p.InfoTag; o["modifiedByName"] = User; o["openProposals"] = 0;
            return o;
        }

        private void Touch(Topic t)
        {
            t.ETag = Tag("t");
            t.Json["modified_date"] = Now(); t.Json["modified_author"] = Email;
        }

        // ---------------------------------------------------------------- Atrium: reference documents (ReferenceSync)

        private JsonObject Stamp(JsonObject rec)
        {
            rec["modifiedAt"] = Now(); rec["modifiedBy"] = User; rec["etag"] = Tag("d");
            return rec;
        }

        private static string? MissingFile(Project p, JsonNode? files)
            => (files as JsonArray ?? []).OfType<JsonObject>().FirstOrDefault(f => !p.Objects.ContainsKey((string?)f["sha256"] ?? "")) is { } m
                ? (string?)m["name"] ?? "a file" : null;

        private JsonObject FolderSettings(Project p) => new()
        {
            ["folders"] = p.Settings["folders"]!.DeepClone(), ["typeFolders"] = p.Settings["typeFolders"]!.DeepClone(),
            ["roleFolders"] = p.Settings["roleFolders"]!.DeepClone(), ["language"] = (string?)p.Settings["language"],
            ["custom"] = p.SettingsCustom, ["etag"] = p.SettingsTag,
        };

        private JsonObject TypeSettings(Project p) => new()
        {
            ["types"] = p.Settings["types"]!.DeepClone(), ["checklist"] = p.Settings["checklist"]!.DeepClone(),
            ["custom"] = p.SettingsCustom, ["etag"] = p.SettingsTag,
        };

        private void MapReferences(WebApplication app)
        {
            OnP(app, "GET", Refs, (r, p) => Ok(new JsonObject
                { ["references"] = new JsonArray(p.References.Values.Select(x => x.DeepClone()).ToArray()) }));
            OnP(app, "POST", Refs, (r, p) =>
            {
                if ((string?)r.Json?["id"] is not { Length: > 0 } id) return Err(400, "bad_request", "A reference document needs an id.");
                if (p.References.ContainsKey(id)) return Err(409, "exists", "The server has this document already.");
                if (MissingFile(p, r.Json!["files"]) is { } missing) return Err(422, "object_missing", "The server lacks " + missing + ".");
                var rec = new JsonObject { ["id"] = id };
                foreach (var k in ReferenceFields) if (r.Json![k] is { } v) rec[k] = v.DeepClone();
                if ((string?)rec["status"] is not ("requested" or "received")) return Err(400, "bad_request", "A new document is requested or received.");
                rec["addedAt"] = Now(); rec["addedBy"] = User;
                p.References[id] = Stamp(rec);
                Event(p, new JsonObject { ["type"] = "reference_added", ["referenceId"] = id, ["new"] = rec.DeepClone() });
                return Ok(rec.DeepClone(), (string?)rec["etag"], 201);
            });

            // The folder and type settings share one ETag: the types go up with the one the folders answered.
            OnP(app, "GET", Refs + "/folders", (r, p) => Ok(FolderSettings(p), p.SettingsTag));
            OnP(app, "GET", Refs + "/types", (r, p) => Ok(TypeSettings(p), p.SettingsTag));
            OnP(app, "PUT", Refs + "/folders", (r, p) => PutSettings(r, p, ["folders", "typeFolders", "roleFolders", "language"], FolderSettings));
            OnP(app, "PUT", Refs + "/types", (r, p) => PutSettings(r, p, ["types", "checklist"], TypeSettings));

            OnP(app, "GET", Refs + "/{id}", (r, p) => p.References.TryGetValue(r.R("id"), out var rec)
                ? Ok(rec.DeepClone(), (string?)rec["etag"]) : Gone("No such reference document."));
            OnP(app, "PATCH", Refs + "/{id}", (r, p) => Edit(r, p, "reference_updated", rec =>
            {
                if (MissingFile(p, r.Json?["files"]) is { } missing) return Err(422, "object_missing", "The server lacks " + missing + ".");
                if (r.Json?["status"] is { } st && (string?)st is not ("requested" or "received"))
                    return Err(400, "bad_request", "Superseding and withdrawing go through their own requests.");
                foreach (var (k, v) in r.Json as JsonObject ?? [])
                {
                    if (!ReferenceFields.Contains(k)) continue;
                    if (k == "fields" && v is JsonObject fs)
                    {
                        var into = rec["fields"] as JsonObject ?? [];
                        foreach (var (fk, fv) in fs) if (fv is null) into.Remove(fk); else into[fk] = fv.DeepClone();
                        rec["fields"] = into;
                    }
                    else if (v is null) rec.Remove(k);
                    else rec[k] = v.DeepClone();
                }
                return null;
            }));
            OnP(app, "POST", Refs + "/{id}/supersede", (r, p) => Edit(r, p, "reference_superseded", rec =>
            {
                if ((string?)r.Json?["by"] is not { } by || by == r.R("id") || !p.References.ContainsKey(by))
                    return Err(422, "unknown_document", "The superseding document is not on the server.");
                rec["status"] = "superseded"; rec["supersededBy"] = by;
                return null;
            }));
            OnP(app, "POST", Refs + "/{id}/withdraw", (r, p) => Edit(r, p, "reference_withdrawn", rec =>
            {
                rec["status"] = "withdrawn"; rec["reason"] = (string?)r.Json?["reason"]; rec["withdrawnAt"] = Now();
                return null;
            }));
            OnP(app, "DELETE", Refs + "/{id}", (r, p) =>
            {
                if (!p.References.TryGetValue(r.R("id"), out var rec)) return Gone("No such reference document.");
                if (Stale(r, (string)rec["etag"]!)) return Changed();
                p.References.Remove(r.R("id"));
                Event(p, new JsonObject { ["type"] = "reference_deleted", ["referenceId"] = r.R("id") });
                return new(204);
            });
            // remote.referenceFile's fallback: a document's file by its name.
            OnP(app, "GET", Refs + "/{id}/files/{name}", (r, p) =>
                p.References.TryGetValue(r.R("id"), out var rec)
                && (rec["files"] as JsonArray ?? []).OfType<JsonObject>().FirstOrDefault(f => (string?)f["name"] == r.R("name")) is { } f
                && p.Objects.TryGetValue((string?)f["sha256"] ?? "", out var b)
                    ? new(200, Bytes: b, Type: (string?)f["mime"] ?? "application/octet-stream") : Gone("No such file."));
        }

        /// <summary>A change of one reference document under its ETag, journalled.</summary>
        private Ans Edit(Req r, Project p, string type, Func<JsonObject, Ans?> change)
        {
            if (!p.References.TryGetValue(r.R("id"), out var held)) return Gone("No such reference document.");
            if (Stale(r, (string)held["etag"]!)) return Changed();
            var rec = (JsonObject)held.DeepClone();
            if (change(rec) is { } refused) return refused;
            p.References[r.R("id")] = Stamp(rec);
            Event(p, new JsonObject { ["type"] = type, ["referenceId"] = r.R("id") });
            return Ok(rec.DeepClone(), (string?)rec["etag"]);
        }

        private Ans PutSettings(Req r, Project p, string[] keys, Func<Project, JsonObject> answer)
        {
            if (Stale(r, p.SettingsTag)) return Changed();
            foreach (var k in keys)
            {
                if (r.Json?[k] is not { } v) continue;
                if (k is "typeFolders" or "roleFolders" && v is JsonObject m)
                {
                    var into = (JsonObject)p.Settings[k]!;
                    foreach (var (mk, mv) in m) if (mv is null) into.Remove(mk); else into[mk] = mv.DeepClone();
                }
                else p.Settings[k] = v.DeepClone();
            }
            p.SettingsCustom = true;
            p.SettingsTag = Tag("s");
            return Ok(answer(p), p.SettingsTag);
        }

        // ---------------------------------------------------------------- BCF 3.0 topics (IssueSync)

        private void MapBcf(WebApplication app)
        {
            OnP(app, "GET", Bcf + "/extensions", (r, p) => Ok(new JsonObject
            {
                ["topic_type"] = new JsonArray("Issue", "Request", "Clash"), ["topic_status"] = new JsonArray("Open", "Active", "Resolved", "Closed"),
                ["priority"] = new JsonArray("Low", "Normal", "High"), ["topic_label"] = new JsonArray(), ["stage"] = new JsonArray(),
                ["users"] = new JsonArray(Email),
            }));
            OnP(app, "POST", Bcf + "/topics", (r, p) =>
            {
                if (!Guid.TryParse((string?)r.Json?["guid"], out var g)) g = Guid.NewGuid();
                if (p.Topics.ContainsKey(g)) return Err(409, "exists", "The server has this topic already.");
                var t = new Topic();
                t.Json["guid"] = g.ToString("D");
                foreach (var k in TopicFields) if (r.Json?[k] is { } v) t.Json[k] = v.DeepClone();
                var n = p.Topics.Count == 0 ? 1 : p.Topics.Values.Max(x => (int)x.Json["index"]!) + 1;
                t.Json["index"] = n; t.Json["server_assigned_id"] = n.ToString();
                t.Json["creation_date"] = Now(); t.Json["creation_author"] = Email;
                Touch(t);
                p.Topics[g] = t;
                Event(p, new JsonObject { ["type"] = "topic_created", ["topicGuid"] = g.ToString("D"), ["title"] = (string?)t.Json["title"] });
                return Ok(t.Json.DeepClone(), t.ETag, 201);
            });
            OnT(app, "GET", "", (r, p, g, t) => Ok(t.Json.DeepClone(), t.ETag));
            OnT(app, "DELETE", "", (r, p, g, t) =>
            {
                p.Topics.Remove(g);
                Journal(p, g, t, "topic_deleted");
                return new(204);
            });
            OnT(app, "GET", "/comments", (r, p, g, t) => Ok(new JsonArray(t.Comments.Select(c => c.DeepClone()).ToArray())));
            OnT(app, "POST", "/comments", (r, p, g, t) =>
            {
                if (!Guid.TryParse((string?)r.Json?["guid"], out var c)) c = Guid.NewGuid();
                if (t.Comments.Any(x => (string?)x["guid"] == c.ToString("D"))) return Err(409, "exists", "The topic has this comment already.");
                var o = new JsonObject { ["guid"] = c.ToString("D"), ["date"] = Now(), ["author"] = Email, ["comment"] = (string?)r.Json?["comment"] ?? "" };
                if ((string?)r.Json?["viewpoint_guid"] is { } vg) o["viewpoint_guid"] = vg;
                t.Comments.Add(o);
                Journal(p, g, t, "comment_created");
                return Ok(o.DeepClone(), status: 201);
            });
            OnT(app, "DELETE", "/comments/{c}", (r, p, g, t) =>
                Drop(p, g, t, t.Comments, r.R("c"), "comment_deleted") ? new(204) : Gone("No such comment."));
            OnT(app, "GET", "/viewpoints", (r, p, g, t) => Ok(new JsonArray(t.Viewpoints.Select(v =>
            {
                var o = (JsonObject)v.DeepClone();
                o.Remove("components");
                return (JsonNode)o;
            }).ToArray())));
            OnT(app, "POST", "/viewpoints", (r, p, g, t) =>
            {
                if (r.Json is not JsonObject v) return Err(400, "bad_request", "The viewpoint is not a JSON object.");
                if (!Guid.TryParse((string?)v["guid"], out var vg)) vg = Guid.NewGuid();
                var id = vg.ToString("D");
                if (t.Viewpoints.Any(x => (string?)x["guid"] == id)) return Err(409, "exists", "The topic has this viewpoint already.");
                var o = (JsonObject)v.DeepClone();
                o["guid"] = id;
                if (o["snapshot"] is JsonObject s)
                {
                    t.Snapshots[id] = Convert.FromBase64String((string?)s["snapshot_data"] ?? "");
                    o["snapshot"] = new JsonObject { ["snapshot_type"] = (string?)s["snapshot_type"] ?? "png" };
                }
                t.Viewpoints.Add(o);
                Journal(p, g, t, "viewpoint_added");
                return Ok(o.DeepClone(), status: 201);
            });
            OnT(app, "DELETE", "/viewpoints/{v}", (r, p, g, t) =>
                Drop(p, g, t, t.Viewpoints, r.R("v"), "viewpoint_deleted") ? new(204) : Gone("No such viewpoint."));
            OnT(app, "GET", "/viewpoints/{v}/selection", (r, p, g, t) => Viewpoint(t, r.R("v")) is { } v
                ? Ok(new JsonObject { ["selection"] = v["components"]?["selection"]?.DeepClone() ?? new JsonArray() }) : Gone("No such viewpoint."));
            OnT(app, "GET", "/viewpoints/{v}/visibility", (r, p, g, t) => Viewpoint(t, r.R("v")) is { } v
                ? Ok(new JsonObject
                {
                    ["visibility"] = v["components"]?["visibility"]?.DeepClone()
                        ?? new JsonObject { ["default_visibility"] = true, ["exceptions"] = new JsonArray() },
                })
                : Gone("No such viewpoint."));
            OnT(app, "GET", "/viewpoints/{v}/snapshot", (r, p, g, t) => t.Snapshots.TryGetValue(r.R("v"), out var b)
                ? new(200, Bytes: b, Type: b is [0xFF, 0xD8, ..] ? "image/jpeg" : "image/png") : Gone("This viewpoint has no snapshot."));
        }

        /// <summary>A route below one topic: unknown topics are a 404.</summary>
        private void OnT(WebApplication app, string method, string below, Func<Req, Project, Guid, Topic, Ans> handler)
            => OnP(app, method, Bcf + "/topics/{g}" + below, (r, p) =>
                Guid.TryParse(r.R("g"), out var g) && p.Topics.TryGetValue(g, out var t) ? handler(r, p, g, t) : Gone("No such topic."));

        private static JsonObject? Viewpoint(Topic t, string id) => t.Viewpoints.FirstOrDefault(v => (string?)v["guid"] == id);

        private void Journal(Project p, Guid g, Topic t, string type)
        {
            Touch(t);
            Event(p, new JsonObject { ["type"] = type, ["topicGuid"] = g.ToString("D"), ["title"] = (string?)t.Json["title"] });
        }

        private bool Drop(Project p, Guid g, Topic t, List<JsonObject> list, string id, string type)
        {
            if (list.RemoveAll(x => (string?)x["guid"] == id) == 0) return false;
            t.Snapshots.Remove(id);
            Journal(p, g, t, type);
            return true;
        }
    }
}
