using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Protocol;
using Zensaren.Tests.Protocol;

namespace Zensaren.Tests.Remote;

/// <summary>The remote jobs through the dispatcher as the start joins it: a folder remote, the
/// package server stand-in (stubs/PackageServer, started by .ci/run), and the refusals.</summary>
public class RemoteJobsTests
{
    static JsonObject O(params (string Key, JsonNode? Value)[] pairs) => new(pairs.Select(p => KeyValuePair.Create(p.Key, p.Value)));

    /// <summary>The stand-in's address and account, from the settings .ci/run exports.</summary>
    static (string Url, string User, string Password) Stub()
    {
        // The server tests fail early with instructions when the URL is unset; a missing user or
        // password falls back to "".
        var url = Environment.GetEnvironmentVariable("ZENSAREN_STUB_URL");
        Assert.False(string.IsNullOrEmpty(url), "ZENSAREN_STUB_URL is not set: start stubs/PackageServer and export " +
            "ZENSAREN_STUB_URL, ZENSAREN_STUB_USER and ZENSAREN_STUB_PASSWORD, as .ci/run does.");
        // The server must be on 127.0.0.1.
        Assert.Equal("127.0.0.1", new Uri(url!).Host);
        return (url!, Environment.GetEnvironmentVariable("ZENSAREN_STUB_USER") ?? "",
            Environment.GetEnvironmentVariable("ZENSAREN_STUB_PASSWORD") ?? "");
    }

    static string SignIn(ProtocolEngine e, (string Url, string User, string Password) s) =>
        (string)e.Ok("remote.signIn", O(("url", s.Url), ("username", s.User), ("password", s.Password)))!["accessToken"]!;

    /// <summary>Sets the project's number and commits it.</summary>
    static void Commit(ProtocolEngine e, string number)
    {
        e.Ok("doc.execute", O(("command", "project.setInfo"), ("args", O(("number", number)))));
        // The commit message is the number itself, so the log can be checked against the numbers.
        e.Ok("history.commit", O(("message", number)));
    }

    /// <summary>A file path in a new folder of its own.</summary>
    static string NewPath() => Path.Combine(Directory.CreateTempSubdirectory("zensaren-remote-").FullName, "p.zensaren");

    /// <summary>A new project saved to a file, where its history lives.</summary>
    static ProtocolEngine Saved()
    {
        var e = new ProtocolEngine();
        // Saving comes first, because history and remotes work on a saved project.
        e.Ok("project.save", O(("path", NewPath())));
        return e;
    }

    static string? Number(ProtocolEngine e) => (string?)e.Ok("doc.query", O(("name", "project.info")))!["number"];

    /// <summary>
    /// Stands in "no error" so that Contains checks fail with readable text.
    /// </summary>
    static string Error(Frame f) => (string?)f.Error ?? "no error";

    [Fact]
    public void TwoVersionsPassThroughAFolderRemote()
    {
        var folder = Directory.CreateTempSubdirectory("zensaren-remote-").FullName;
        var a = Saved();
        Commit(a, "V1");
        var added = a.Ok("remote.add", O(("kind", "folder"), ("url", folder), ("projectName", "Tower")))!;
        var project = (string)added["remotes"]![0]!["project"]!;
        // The remote's project id comes from remote.add, and the first push reports that it
        // pushed.
        Assert.True((bool)a.Ok("remote.push")!["pushed"]!);
        Assert.Contains(a.Ok("remote.projects", O(("kind", "folder"), ("url", folder)))!["projects"]!.AsArray(),
            x => (string?)x!["id"] == project);

        var b = new ProtocolEngine();
        // The clone gets a new file of its own, and its number shows it holds V1.
        b.Ok("remote.clone", O(("kind", "folder"), ("url", folder), ("project", project), ("path", NewPath())));
        Assert.Equal("V1", Number(b));

        Commit(a, "V2");
        // After the second commit, the local history is one version ahead of the remote.
        Assert.Equal(1, (int)a.Ok("history.status")!["remotes"]![0]!["ahead"]!);
        a.Ok("remote.push");
        // Fetch only updates status: b sees one version behind until it pulls.
        Assert.Equal(1, (int)b.Ok("remote.fetch")!["status"]!["remotes"]![0]!["behind"]!);
        Assert.Equal("fastForward", (string?)b.Ok("remote.pull")!["kind"]);
        Assert.Equal("V2", Number(b));
        var log = b.Ok("history.log")!.AsArray();
        // The log lists the newest first, and each commit is marked as pushed.
        Assert.Equal(["V2", "V1"], log.Select(c => (string?)c!["message"]));
        Assert.All(log, c => Assert.True((bool)c!["pushed"]!));
        Assert.False((bool)b.Ok("history.status")!["uncommitted"]!);
    }

    [Fact]
    public void AProjectPassesThroughTheServerWithItsIssuesReferencesAndInfo()
    {
        var s = Stub();
        var a = Saved();
        var token = SignIn(a, s);
        // T adds the token to the given pairs, so every server request carries it.
        JsonObject T(params (string, JsonNode?)[] more) => O([("token", token), .. more]);

        // A project with one version and one issue record, pushed to a new project on the server.
        a.Ok("doc.execute", O(("command", "cde.recordIssue"), ("args", O(("name", "Plans"), ("revision", "P01"),
            ("status", "S2"), ("container", "Shared"), ("files", new JsonArray(O(("name", "Plan_S2_P01.pdf"), ("kind", "pdf"))))))));
        Commit(a, "S1");
        // A fresh project name on each run keeps runs from meeting on the same server.
        var added = a.Ok("remote.add", T(("kind", "server"), ("url", s.Url), ("create", true), ("projectName", "Test " + Guid.NewGuid().ToString("N"))))!;
        var project = (string)added["remotes"]![0]!["project"]!;
        Assert.True((bool)a.Ok("remote.push", T())!["pushed"]!);
        Assert.Contains(a.Ok("remote.projects", T(("url", s.Url)))!["projects"]!.AsArray(), x => (string?)x!["id"] == project);
        // The issue recorded before the first commit is submitted after the push.
        Assert.True((bool)a.Ok("remote.submitIssue", T())!["ok"]!);

        // Another project clones the first version.
        var b = new ProtocolEngine();
        b.Ok("remote.clone", T(("kind", "server"), ("url", s.Url), ("project", project), ("path", NewPath())));
        Assert.Equal("S1", Number(b));

        // A remark, a reference document with a file and the project's information go up with a second version.
        a.Ok("doc.execute", O(("command", "remarks.create"), ("args", O(("title", "Door too narrow")))));
        // The remark created after the first push is the only one the sync knows.
        Assert.Single(a.Ok("remote.syncIssues", T())!["info"]!["known"]!.AsArray());
        var pdf = Encoding.UTF8.GetBytes("%PDF-1.4 reference");
        a.Ok("doc.execute", O(("command", "references.add"), ("args", O(("title", "Soil report"),
            ("files", new JsonArray(O(("name", "soil.pdf"), ("data", Convert.ToBase64String(pdf)))))))));
        // One reference file is uploaded, and the project information is offered to the server.
        Assert.Equal(1, (int)a.Ok("remote.syncReferences", T())!["report"]!["uploaded"]!);
        Assert.True((bool)a.Ok("remote.syncProjectInfo", T())!["report"]!["offered"]!);
        Commit(a, "S2");
        a.Ok("remote.push", T());

        // The second one pulls it, and syncs the remark and the reference document back.
        Assert.Equal("fastForward", (string?)b.Ok("remote.pull", T())!["kind"]);
        Assert.Equal("S2", Number(b));
        b.Ok("remote.syncIssues", T());
        // After the pull, syncing issues and references brings the remark and the reference into
        // b's model.
        Assert.Contains(b.Session.Model.OfClass("ZensarenRemark"), r => r.Name == "Door too narrow");
        b.Ok("remote.syncReferences", T());
        var reference = Assert.Single(b.Session.Model.OfClass("ZensarenReference"));
        // The reference file comes back byte for byte as it was uploaded.
        Assert.Equal(pdf, Convert.FromBase64String((string)b.Ok("remote.referenceFile", T(("id", reference.Id)))!["data"]!));
    }

    [Fact]
    public void AServerCloneOfAProjectWithARemarkIsNotUncommitted()
    {
        var s = Stub();
        var a = Saved();
        var token = SignIn(a, s);
        JsonObject T(params (string, JsonNode?)[] more) => O([("token", token), .. more]);
        JsonObject Issue(string revision) => O(("command", "cde.recordIssue"), ("args", O(("name", "Plans"), ("revision", revision),
            ("status", "S2"), ("container", "Shared"), ("files", new JsonArray(O(("name", $"Plan_S2_{revision}.pdf"), ("kind", "pdf")))))));
        var project = (string)a.Ok("remote.add", T(("kind", "server"), ("url", s.Url), ("create", true),
            ("projectName", "Test " + Guid.NewGuid().ToString("N"))))!["remotes"]![0]!["project"]!;
        // The remark, kept apart from commits, stands before the issue record in the model's order.
        a.Ok("doc.execute", O(("command", "remarks.create"), ("args", O(("title", "Door too narrow")))));
        a.Ok("doc.execute", Issue("P01"));
        a.Ok("history.commit", O(("message", "V1")));
        a.Ok("remote.push", T());

        var b = new ProtocolEngine();
        b.Ok("remote.clone", T(("kind", "server"), ("url", s.Url), ("project", project), ("path", NewPath())));
        // A fresh clone must show no uncommitted changes, and a pull right after it finds nothing
        // new.
        Assert.False((bool)b.Ok("history.status")!["uncommitted"]!);
        Assert.Equal("upToDate", (string?)b.Ok("remote.pull", T())!["kind"]);
        b.Ok("doc.execute", Issue("P02"));
        b.Ok("history.commit", O(("message", "V2")));
        b.Ok("remote.push", T());
        // b can record a new issue, commit, push and submit on the cloned project.
        Assert.True((bool)b.Ok("remote.submitIssue", T())!["ok"]!);
    }

    [Fact]
    public void ThePasswordChangesAndChangesBackAndBrowserSignInStartsAndCancels()
    {
        var s = Stub();
        // Restoring the password needs the original to be at least 8 characters, so the check
        // comes before any change.
        Assert.True(s.Password.Length >= 8, "ZENSAREN_STUB_PASSWORD needs 8 characters or more: a shorter one cannot be changed back.");
        var e = new ProtocolEngine();
        const string other = "changed-password-1";
        var changed = e.Ok("remote.changePassword", O(("url", s.Url), ("token", SignIn(e, s)),
            ("currentPassword", s.Password), ("newPassword", other)))!;
        Assert.True((bool)changed["changed"]!, changed.ToJsonString());
        // A sign-in with the new password proves the change; the finally block restores the
        // original even if this fails, so later runs still have a working password.
        try { SignIn(e, s with { Password = other }); }
        finally
        {
            Assert.True((bool)e.Ok("remote.changePassword", O(("url", s.Url), ("token", SignIn(e, s with { Password = other })),
                ("currentPassword", other), ("newPassword", s.Password)))!["changed"]!);
        }

        // The callback URL is set only if none is set yet.
        BrowserSignIn.CallbackUrl ??= "http://127.0.0.1:1/callback";
        // With open false, the start returns the authorize URL on the server without opening a
        // browser.
        var started = e.Ok("remote.browserSignInStart", O(("url", s.Url), ("open", false)))!;
        Assert.StartsWith(s.Url.TrimEnd('/'), (string)started["authorizeUrl"]!);
        Assert.Equal("waiting", (string?)e.Ok("remote.browserSignInResult", O(("id", started["id"]!.DeepClone())))!["status"]);
        e.Ok("remote.browserSignInCancel", O(("id", started["id"]!.DeepClone())));
        // A cancelled sign-in reads as gone, not waiting.
        Assert.Equal("gone", (string?)e.Ok("remote.browserSignInResult", O(("id", started["id"]!.DeepClone())))!["status"]);
    }

    [Fact]
    public void RemoteJobsAreRefusedWithoutARemoteAWrongPasswordOrAServer()
    {
        var e = Saved();
        Commit(e, "V1");
        // Push and pull without a remote are refused, and the issue sync asks for a server.
        Assert.Contains("no remote", Error(e.Send("remote.push")));
        Assert.Contains("no remote", Error(e.Send("remote.pull")));
        Assert.Contains("server", Error(e.Send("remote.syncIssues")));

        var s = Stub();
        Assert.Equal("The user name or password is wrong.", Error(e.Send("remote.signIn", O(("url", s.Url), ("username", s.User), ("password", s.Password + "-wrong")))));

        // A closed port on 127.0.0.1: nothing listens there.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closed = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        Assert.Contains("could not be reached", Error(e.Send("remote.signIn", O(("url", closed), ("username", s.User), ("password", s.Password)))));
        Assert.Contains("could not be reached", Error(e.Send("remote.add", O(("kind", "server"), ("url", closed), ("create", true)))));
        // The failed remote.add leaves the remote list empty.
        Assert.Empty(e.Ok("history.status")!["remotes"]!.AsArray());
    }
}
