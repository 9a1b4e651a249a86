/*
 * Tests the Framing routines on FrameSpec.Nordic directly: an opening's layout, a long wall cut
 * into panels, and stud edits carried through a wall split in a session built by WoodJobsTests.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Model;
using Zensaren.Tests.Architecture;
using Zensaren.Wood;

namespace Zensaren.Tests.Wood;

public class FramingTests
{
    [Fact]
    public void OpeningTakesKingsJacksHeaderAndCripplesInsteadOfGridStuds()
    {
        // A 1.0 m window (1.02 with its gaps) takes the bearing rule up to 1.8 m: two kings, two
        // jacks, a doubled 45x245 header and a doubled sill.
        var r = Framing.Layout(FrameSpec.Nordic, 0, 6, _ => 2.7, [], -0.0725, 0.0725,
            [new Framing.Hole("w", 3.0, 0.9, 1.0, 1.2, false)], 0, null,
            new Framing.StudEdits([3.0], []));
        Assert.Equal(4, r.Members.Count(m => m.Role == "king"));
        Assert.Equal(4, r.Members.Count(m => m.Role == "jack"));
        Assert.Equal(2, r.Members.Count(m => m.Role == "header"));
        Assert.Equal(2, r.Members.Count(m => m.Role == "sill"));
        Assert.Equal(2, r.Members.Count(m => m.Role == "cripple"));
        // No grid stud may overlap the band from 2.26 to 3.74, which is 0.74 either side of the
        // hole at 3.0.
        Assert.DoesNotContain(r.Members, m => m.Role == "stud" && m.U1 > 2.26 && m.U0 < 3.74);
        // A stud added by hand where the opening now stands is left out with a warning.
        Assert.Contains(r.Warnings, w => w.Contains("left out"));
    }

    [Fact]
    public void LongWallIsCutIntoPanelsOnTheStudGrid()
    {
        // With panels at most 2.4, a 6 m wall splits as 2.4, 2.4 and a remaining 1.2.
        var spec = FrameSpec.Nordic with { PanelMax = 2.4 };
        var r = Framing.Panelize(spec, 0, 6, _ => 2.7, [], -0.0725, 0.0725, [], 0);
        // Rounding to six places absorbs floating error in the panel edges.
        Assert.Equal([(0.0, 2.4), (2.4, 4.8), (4.8, 6.0)], r.Panels!.Select(p => (Math.Round(p.U0, 6), Math.Round(p.U1, 6))));
        Assert.Equal(12, r.Members.Count(m => m.Role == "end"));
        // Every member carries the number of one of the three panels.
        Assert.All(r.Members, m => Assert.InRange(m.Panel, 1, 3));
    }

    [Fact]
    public void SplitWallKeepsEachPiecesStudEdits()
    {
        var (s, wall) = WoodJobsTests.FramedWall();
        // The removal at 1.2 lies before the split point and the addition at 4.5 lies after it.
        s.Run("wood.editStuds", new() { ["id"] = wall, ["remove"] = new JsonArray(1.2), ["add"] = new JsonArray(4.5) });
        s.Run("element.split", new() { ["id"] = wall, ["at"] = new JsonArray(3.0, 0.0) });

        var first = Framing.StudEdits.Of(s.Get(wall))!;
        Assert.Equal([1.2], first.Remove);
        Assert.Empty(first.Add);
        var second = Framing.StudEdits.Of(s.Model.OfClass("IfcWall").Single(w => w.Id != wall))!;
        // The second piece starts at 3.0, so the stud added at 4.5 is now stored at 4.5 − 3.0 =
        // 1.5.
        Assert.Equal([1.5], second.Add.Select(u => Math.Round(u, 4)));
        Assert.Empty(second.Remove);
    }
}
