/*
 * Drives the point-cloud commands through a session. Each test first links a LAZ sample, then
 * waits for its background index by polling the status query. It then checks the hierarchy, colour
 * sampling and crop settings. Linked returns the session and the new link's id once the index
 * reports ready or the wait runs out.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Tests.PointClouds;

namespace Zensaren.Tests.Platform;

public class PointCloudJobsTests
{
    static (Session S, string Id) Linked()
    {
        var s = CoreSessionTests.NewSession();
        s.New();
        // The link result carries the new entity id and the point count read from the file's
        // header.
        s.Execute("pointcloud.link", new JsonObject { ["data"] = LazSamples.Laz12, ["name"] = "scan.laz" }, out var r);
        var id = (string)r!["id"]!;
        Assert.Equal(LazSamples.Count, (long)r["points"]!);
        // The index is built in the background; the status says when it is there.
        for (var i = 0; i < 150 && (string?)s.Query("pointcloud.status", new JsonObject { ["id"] = id })!["state"] != "ready"; i++)
            Thread.Sleep(100);
        // After 150 polls of 100 ms, about 15 s, it returns even if the index is not ready, so a
        // slow index shows up as a failure in the caller's assertions rather than here.
        return (s, id);
    }

    [Fact]
    public void ALinkedCloudIsIndexedAndSampledWithItsColours()
    {
        var (s, id) = Linked();
        Assert.Equal(LazSamples.Count, (long)s.Query("pointcloud.hierarchy", new JsonObject { ["id"] = id })!["points"]!);

        var link = s.Model.Get(id)!;
        // A budget of 1000 points exceeds the sample's point count, so every point comes back as
        // flat arrays: three coordinates and three colour channels per point.
        var (points, colours) = PointCloudLinks.Sample(s.Model, link, PointCloudLinks.LookIn(null, link), 1000);
        Assert.Equal(3 * LazSamples.Count, points.Length);
        Assert.Equal(3 * LazSamples.Count, colours.Length);
        // The colours are the file's own, not the grey of a cloud without any.
        Assert.True(colours.Distinct().Count() > 2);
    }

    [Fact]
    public void ACropFitsTheIndexAndBadSettingsAreRefused()
    {
        var (s, id) = Linked();
        // fit sizes the crop box from the index; each extent must come out positive.
        s.Execute("pointcloud.crop", new JsonObject { ["id"] = id, ["fit"] = true }, out var crop);
        var size = crop!["size"]!.AsArray().Select(v => (double)v!).ToArray();
        Assert.All(size, v => Assert.True(v > 0));
        Assert.NotNull(s.Model.Get(id)!.Attrs["crop"]);

        // Setting crop to null clears the attribute instead of leaving an empty box.
        s.Execute("pointcloud.crop", new JsonObject { ["id"] = id, ["crop"] = null }, out _);
        Assert.Null(s.Model.Get(id)!.Attrs["crop"]);

        // An unknown colour mode and data that is not base64 are both refused with
        // CommandException.
        Assert.Throws<CommandException>(() => s.Execute("pointcloud.update", new JsonObject { ["id"] = id, ["colorMode"] = "bogus" }, out _));
        Assert.Throws<CommandException>(() => s.Execute("pointcloud.link", new JsonObject { ["data"] = "not base64!" }, out _));
    }
}
