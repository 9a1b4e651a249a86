using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Architecture;
using Zensaren.Platform;
using Zensaren.Tests.Platform;

namespace Zensaren.Tests.Protocol;

/// <summary>The methods over files beside the project: the journal a crash leaves, templates, links, PDFs
/// that came back, another project's types and an IFC made lighter.</summary>
public class ProtocolFileJobsTests
{
    static JsonObject O(params (string Key, JsonNode? Value)[] pairs) => new(pairs.Select(p => KeyValuePair.Create(p.Key, p.Value)));

    static string Folder() => Directory.CreateTempSubdirectory("zensaren-files-").FullName;

    static JsonObject Info(string key, string value) => O(("command", "project.setInfo"), ("args", O((key, value))));

    [Fact]
    public void TheJournalOfARunThatEndedUnsavedIsListedRestoredAndDiscarded()
    {
        var user = Folder();
        var ended = new ProtocolEngine(user);
        ended.Ok("doc.execute", Info("number", "R-1"));
        ended.Ok("doc.execute", Info("name", "House"));
        ended.Recovery!.Dispose();

        var next = new ProtocolEngine(user);
        var work = Assert.Single(next.Ok("recovery.list")!.AsArray())!;
        Assert.Equal(2, (int)work["edits"]!);
        Assert.True(next.Send("recovery.restore", O(("file", work["file"]!.DeepClone()))).Diff!.Reset);
        var info = next.Ok("doc.query", O(("name", "project.info")))!;
        Assert.Equal(("R-1", "House"), ((string?)info["number"], (string?)info["name"]));
        next.Recovery!.Dispose();

        var third = new ProtocolEngine(user);
        third.Ok("recovery.discard", O(("file", work["file"]!.DeepClone())));
        Assert.Empty(third.Ok("recovery.list")!.AsArray());
    }

    [Fact]
    public void TheProjectIsKeptAsATemplateListedMadeNewFromRenamedAndDeleted()
    {
        var e = new ProtocolEngine(Folder());
        e.Ok("doc.execute", O(("command", "sheet.create"), ("args", O(("name", "Ground plan")))));
        Assert.Equal("Office", (string?)e.Ok("project.saveTemplate", O(("name", "Office")))!["id"]);
        Assert.Equal("Office", (string?)Assert.Single(e.Ok("project.templates")!.AsArray())!["id"]);

        e.Ok("project.new");
        e.Ok("project.new", O(("template", "Office")));
        Assert.Contains(e.Session.Model.OfClass("ZensarenSheet"), s => s.Name == "Ground plan");

        Assert.Equal("Office 2", (string?)e.Ok("project.renameTemplate", O(("id", "Office"), ("name", "Office 2")))!["id"]);
        e.Ok("project.deleteTemplate", O(("id", "Office 2")));
        Assert.Empty(e.Ok("project.templates")!.AsArray());
    }
}
