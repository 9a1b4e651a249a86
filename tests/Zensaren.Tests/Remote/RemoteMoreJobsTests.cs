/*
 * Runs remote jobs through a ProtocolEngine: issue tags on a folder remote and removing that
 * remote, then the issue state, the server's own API and the handover report through a server that
 * must already be running. Each test starts from Issued, a saved project with one issue record and
 * one commit. Where a request should fail, the tests read the error text of the reply instead of
 * letting an exception end the test.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Tests.Protocol;

namespace Zensaren.Tests.Remote;

/// <summary>The remote jobs RemoteJobsTests leaves out: an issue tag and removing the remote (folder),
/// the issue state, the server's own API and the handover report (server stand-in), and their refusals.</summary>
public class RemoteMoreJobsTests
{
    static JsonObject O(params (string Key, JsonNode? Value)[] pairs) => new(pairs.Select(p => KeyValuePair.Create(p.Key, p.Value)));

    /// <summary>
    /// Gives "no error" when the frame has none, so a Contains check on an expected refusal fails
    /// with readable text.
    /// </summary>
    static string Error(Frame f) => (string?)f.Error ?? "no error";

    /// <summary>A saved project with one issue record (Shared, S2, P01) and one commit.</summary>
    static ProtocolEngine Issued()
    {
        // The project is saved into a new temporary folder first; the recorded issue and the
        // commit named V1 then go into that saved project.
        var e = new ProtocolEngine();
        e.Ok("project.save", O(("path", Path.Combine(Directory.CreateTempSubdirectory("zensaren-remote-").FullName, "p.zensaren"))));
        e.Ok("doc.execute", O(("command", "cde.recordIssue"), ("args", O(("name", "Plans"), ("revision", "P01"),
            ("status", "S2"), ("container", "Shared"),
            ("files", new JsonArray(O(("name", "Plan_S2_P01.pdf"), ("kind", "pdf"))))))));
        e.Ok("history.commit", O(("message", "V1")));
        return e;
    }

    [Fact]
    public void AnIssueTagGoesToAFolderRemoteOnceAndTheRemoteIsRemoved()
    {
        var e = Issued();
        e.Ok("remote.add", O(("kind", "folder"), ("url", Directory.CreateTempSubdirectory("zensaren-remote-").FullName)));
        // The tag is refused until the commit has been pushed to the remote.
        Assert.Contains("save to the server first", Error(e.Send("remote.issueTag")));
        e.Ok("remote.push");
        var tagged = e.Ok("remote.issueTag")!;
        Assert.True((bool)tagged["ok"]!, tagged.ToJsonString());
        // The tag name is made from the issue number and the revision: 1 and P01.
        Assert.Equal("refs/tags/issue/1-P01", (string?)tagged["tag"]);
        // Another record of the same issue (here with a note) is another object: the tag never moves.
        Assert.Contains("never changes", Error(e.Send("remote.issueTag", O(("note", "again")))));

        // Removing the only remote leaves an empty list, so a second remove and a tag request both
        // fail with "no remote".
        Assert.Empty(e.Ok("remote.remove")!["remotes"]!.AsArray());
        Assert.Contains("no remote", Error(e.Send("remote.remove")));
        Assert.Contains("no remote", Error(e.Send("remote.issueTag")));
    }

    [Fact]
    public void TheIssueStateTheServersApiAndTheHandoverReportComeFromTheLinkedServer()
    {
        var url = Environment.GetEnvironmentVariable("ZENSAREN_STUB_URL");
        // This test needs a running server whose address is given in this variable; without it,
        // the test fails here instead of later on a network error.
        Assert.False(string.IsNullOrEmpty(url), "ZENSAREN_STUB_URL is not set: start stubs/PackageServer as .ci/run does.");
        var e = Issued();
        // Before any server remote is added, the project is not linked to one, and atrium requests
        // ask which server to use.
        Assert.False((bool)e.Ok("remote.issueInfo")!["linked"]!);
        Assert.Contains("Which server?", Error(e.Send("remote.atrium", O(("path", "atrium/1.0/account")))));

        var token = (string)e.Ok("remote.signIn", O(("url", url), ("username", Environment.GetEnvironmentVariable("ZENSAREN_STUB_USER")),
            ("password", Environment.GetEnvironmentVariable("ZENSAREN_STUB_PASSWORD"))))!["accessToken"]!;
        // T puts the access token first in each set of arguments for the server calls.
        JsonObject T(params (string, JsonNode?)[] more) => O([("token", token), .. more]);
        // A fresh server project with a unique name is created, so separate runs never share
        // issues.
        var project = (string)e.Ok("remote.add", T(("kind", "server"), ("url", url), ("create", true),
            ("projectName", "Test " + Guid.NewGuid().ToString("N"))))!["remotes"]![0]!["project"]!;
        e.Ok("remote.push", T());
        e.Ok("doc.execute", O(("command", "remarks.create"), ("args", O(("title", "Door too narrow")))));
        e.Ok("remote.syncIssues", T());

        var info = e.Ok("remote.issueInfo")!;
        Assert.Equal(project, (string?)info["project"]);
        Assert.Single(info["known"]!.AsArray());
        // After the sync, the new remark is the one known issue and nothing is left pending.
        Assert.Equal(0, (int)info["pending"]!);

        var topics = e.Ok("remote.atrium", T(("path", $"atrium/1.0/projects/{project}/topics")))!;
        Assert.Equal(200, (int)topics["status"]!);
        Assert.Contains("Door too narrow", topics["body"]!.ToJsonString());
        // A path outside the server's own API is refused.
        Assert.Contains("own API", Error(e.Send("remote.atrium", T(("path", "foundation/1.1/auth")))));

        var report = e.Ok("remote.handoverReport", T())!;
        Assert.True((int)report["journal"]! >= 1);
        // The report arrives as base64, and its data starts with "PK", the opening bytes of a zip
        // archive.
        Assert.Equal("PK"u8.ToArray(), Convert.FromBase64String((string)report["data"]!)[..2]);
        // A token the server does not know: the server's refusal is the caller's error, not the engine's.
        Assert.Equal("Sign in to the server again.", Error(e.Send("remote.handoverReport", O(("token", "not-a-token")))));
    }
}
