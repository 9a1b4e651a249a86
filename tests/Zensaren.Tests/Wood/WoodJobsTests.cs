/*
 * Tests wood jobs through a session. FramedWall builds a wall type with one timber layer,
 * optionally writes FrameSpec.Nordic onto that type, and adds a 6 m wall of that type. Frame reads
 * the computed frame back through WoodModule.Of, and Studs reduces it to stud centres. The tests
 * cover editing studs, dragging grips in a frame view, and refusing walls whose type has no frame.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Architecture;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Tests.Architecture;
using Zensaren.Wood;

namespace Zensaren.Tests.Wood;

public class WoodJobsTests
{
    /// <summary>A session with a 6 m wall whose type is framed with 45×145 studs at 600 mm.</summary>
    internal static (Session, string) FramedWall(bool framed = true)
    {
        var s = ArchitectureSession.Open(new WoodModule());
        string type = s.Run("createWallType", new() { ["name"] = "Timber frame", ["layers"] = new JsonArray(new JsonObject { ["material"] = "Timber", ["thickness"] = 0.145 }) }).Id();
        // The frame lives on the wall type, written under FrameSpec.Key; without it Of returns
        // null, as the last test checks.
        if (framed)
            s.Edit("frame", e =>
            {
                var t = e.Model.Get(type)!;
                var attrs = t.CloneAttrs();
                attrs[FrameSpec.Key] = FrameSpec.Nordic.ToJson();
                e.Replace(t.With(attrs: attrs));
            });
        // The wall runs from (0,0) to (6,0) with height 2.7 and an unconnected top.
        string wall = s.Run("addWall", new() { ["x1"] = 0.0, ["y1"] = 0.0, ["x2"] = 6.0, ["y2"] = 0.0, ["height"] = 2.7, ["top"] = "unconnected", ["typeId"] = type }).Id();
        return (s, wall);
    }

    static WoodModule.WallFrame Frame(Session s, string wall) =>
        WoodModule.Of(s.Model, s.Get(wall), s.Geometry(wall), s.Reader.Services)!;

    /// <summary>
    /// A stud's centre is the midpoint of U0 and U1, rounded to three places, so the 600 mm grid
    /// gives 0.6, 1.2 and so on.
    /// </summary>
    static IEnumerable<double> Studs(Session s, string wall) =>
        Frame(s, wall).Result.Members.Where(m => m.Role == "stud").Select(m => Math.Round((m.U0 + m.U1) / 2, 3));

    [Fact]
    public void EditStudsFlow()
    {
        var (s, wall) = FramedWall();
        Assert.Contains(1.2, Studs(s, wall));
        // Stud solids appear among the wall's geometry parts, under keys that begin with
        // "wood:0:stud:".
        Assert.Contains(s.Geometry(wall)!.Parts, p => p.Key?.StartsWith("wood:0:stud:") == true);

        // One call may both remove and add studs.
        s.Run("wood.editStuds", new() { ["id"] = wall, ["remove"] = new JsonArray(1.2), ["add"] = new JsonArray(0.9) });
        Assert.DoesNotContain(1.2, Studs(s, wall));
        Assert.Contains(0.9, Studs(s, wall));
        s.Run("wood.editStuds", new() { ["id"] = wall, ["move"] = new JsonObject { ["from"] = 2.4, ["to"] = 2.1 } });
        Assert.Contains(2.1, Studs(s, wall));
        Assert.DoesNotContain(2.4, Studs(s, wall));

        // A stud on another member is refused; a reset drops every edit.
        Assert.Throws<CommandException>(() => s.Run("wood.editStuds", new() { ["id"] = wall, ["add"] = new JsonArray(1.8) }));
        // A reset clears the stored StudEdits attribute entirely.
        s.Run("wood.editStuds", new() { ["id"] = wall, ["reset"] = true });
        Assert.Null(s.Get(wall).Attrs[Framing.StudEdits.Key]);
    }

    [Fact]
    public void FrameGripFlow()
    {
        var (s, wall) = FramedWall();
        s.Run("addWallOpening", new() { ["wallId"] = wall, ["along"] = 3.0, ["width"] = 1.0, ["height"] = 1.2, ["sill"] = 0.9 });
        string opening = s.Model.OfClass("IfcOpeningElement").Single().Id;
        string view = s.Run("elementView.create", new() { ["element"] = wall, ["role"] = "wood.frame" }).Id();
        // Asking again for the frame view of the same wall returns the same view id.
        Assert.Equal(view, s.Run("elementView.create", new() { ["element"] = wall, ["role"] = "wood.frame" }).Id());

        // The stud at 0.6 dragged to 0.9 along the wall.
        s.Run("wood.frameGrip", new() { ["id"] = wall, ["viewId"] = view, ["key"] = "stud:0.6", ["point"] = new JsonArray(0.9, 1.0) });
        Assert.Contains(0.9, Studs(s, wall));
        Assert.DoesNotContain(0.6, Studs(s, wall));

        // The right kings dragged 2.2 stud widths out of the jacks: three kings.
        var f = Frame(s, wall);
        // u1 is read from the opening's entry in the frame result, and rule.Jacks gives how many
        // jacks sit beside the opening.
        var (rule, _, u1, _, _) = f.Result.Openings[opening];
        double t = f.Spec.Stud.width;
        // The point lies past the jacks by 2.2 stud widths, and from that offset the grip sets the
        // opening's woodFraming kings value.
        s.Run("wood.frameGrip", new() { ["id"] = wall, ["viewId"] = view, ["key"] = $"king:{opening}:R", ["point"] = new JsonArray(u1 + rule.Jacks * t + 2.2 * t, 1.0) });
        Assert.Equal(3, (int)s.Get(opening).Attrs["woodFraming"]!["kings"]!);
        // Kings starting at or beyond u1 are the ones on the right of the opening.
        Assert.Equal(3, Frame(s, wall).Result.Members.Count(m => m.Role == "king" && m.U0 >= u1));

        // A grip key the frame does not know is refused.
        Assert.Throws<CommandException>(() => s.Run("wood.frameGrip", new() { ["id"] = wall, ["viewId"] = view, ["key"] = "rafter:1", ["point"] = new JsonArray(1.0, 1.0) }));
    }

    [Fact]
    public void UnframedWallIsRefused()
    {
        var (s, wall) = FramedWall(framed: false);
        // Without a frame on the type, both the stud edit and the frame view are refused.
        Assert.Null(WoodModule.Of(s.Model, s.Get(wall), s.Geometry(wall), s.Reader.Services));
        Assert.Throws<CommandException>(() => s.Run("wood.editStuds", new() { ["id"] = wall, ["add"] = new JsonArray(1.0) }));
        Assert.Throws<CommandException>(() => s.Run("elementView.create", new() { ["element"] = wall, ["role"] = "wood.frame" }));
    }
}
