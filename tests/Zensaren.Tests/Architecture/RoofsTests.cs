/*
 * Exercises the roof commands of a session opened through ArchitectureSession. Every test starts
 * from Roof(), a 10 by 8 roof, runs commands on it through Run or Ask, and checks attributes, type
 * relations and base quantities. Q pulls one named quantity out of a named quantity set, and Gross
 * and Net narrow it to the roof's base areas, so assertions can compare computed areas with
 * figures worked out by hand. Several tests also check that Undo restores the state before the
 * last command, and that refused input raises CommandException.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.Tests.Architecture.ArchitectureSession;

namespace Zensaren.Tests.Architecture;

public class RoofsTests
{
    /// <summary>
    /// Filters the element's quantity sets by set name, flattens their quantities and takes the
    /// first with the given name. First throws when nothing matches, so a missing quantity fails
    /// the test instead of reading as zero.
    /// </summary>
    static double Q(Session s, string id, string set, string name) =>
        s.Quantities(id).Where(q => q.Name == set).SelectMany(q => q.Quantities).First(q => q.Name == name).Value;
    static double Gross(Session s, string id) => Q(s, id, "Qto_RoofBaseQuantities", "GrossArea");
    static double Net(Session s, string id) => Q(s, id, "Qto_RoofBaseQuantities", "NetArea");

    /// <summary>
    /// Opens a fresh session and adds a roof on the current storey over a 10 by 8 rectangle, so
    /// every test starts from the same outline.
    /// </summary>
    static (Session, string) Roof()
    {
        var s = Open();
        var r = s.Run("addRoof", new JsonObject { ["storeyId"] = s.Storey(), ["points"] = Pts([0, 0], [10, 0], [10, 8], [0, 8]) }).Id();
        return (s, r);
    }

    [Fact]
    public void ARoofIsPitchedTypedRestyledAndUndone()
    {
        var (s, r) = Roof();
        // The default hip roof: 0.6 overhang all round, 28° slopes.
        var plan = 11.2 * 9.2;
        Assert.Equal(plan, Q(s, r, "Qto_RoofBaseQuantities", "ProjectedArea"), 6);
        // The gross area is the plan area divided by the cosine of the pitch: 103.04 / cos 28° ≈
        // 103.04 / 0.883 ≈ 116.7.
        Assert.Equal(plan / Math.Cos(28 * Math.PI / 180), Gross(s, r), 6);

        s.Run("updateRoof", new JsonObject { ["id"] = r, ["attrs"] = new JsonObject { ["pitch"] = 45 } });
        // At 45° the divisor becomes cos 45° ≈ 0.707, so the gross area rises to about 145.7.
        Assert.Equal(plan / Math.Cos(Math.PI / 4), Gross(s, r), 6);
        // A preview shows another pitch without storing it.
        Assert.Equal(30, (double)s.Ask("roofPreview", new JsonObject { ["id"] = r, ["attrs"] = new JsonObject { ["pitch"] = 30 } })!["attrs"]!["pitch"]!);
        // The stored pitch is still the 45 set by updateRoof, so the preview's 30 never reached
        // the model.
        Assert.Equal(45, s.Get(r).Num("pitch"));

        var t = s.Run("createRoofType", new JsonObject { ["name"] = "Tiled", ["roofId"] = r }).Id();
        s.Run("setRoofType", new JsonObject { ["typeId"] = t, ["ids"] = new JsonArray(r) });
        // setRoofType binds the roof to the type through an IfcRelDefinesByType relation, which
        // RelatingOf reads back.
        Assert.Equal(t, s.Model.RelatingOf(r, "IfcRelDefinesByType")?.Id);
        // The type takes another roof's build-up and hands it on to its roofs.
        var r2 = s.Run("addRoof", new JsonObject { ["points"] = Pts([20, 0], [26, 0], [26, 5], [20, 5]) }).Id();
        s.Run("updateRoof", new JsonObject { ["id"] = r2, ["attrs"] = new JsonObject { ["rafterSpacing"] = 0.6 } });
        // Passing roofId makes the type take r2's settings. The first roof, already of this type,
        // then reads r2's 0.6 rafter spacing, and r2 is bound to the type as well.
        s.Run("updateRoofType", new JsonObject { ["id"] = t, ["roofId"] = r2, ["name"] = "Tiled 60" });
        Assert.Equal(0.6, s.Get(r).Num("rafterSpacing"));
        Assert.Equal(t, s.Model.RelatingOf(r2, "IfcRelDefinesByType")?.Id);
        Assert.Equal("Tiled 60", s.Get(t).Name);

        s.Run("roofStyle", new JsonObject { ["id"] = r, ["style"] = "classic_mansard" });
        Assert.Equal("mansard", s.Get(r).Str("shape"));
        // An unknown style name is refused. The Undo below reverts the successful mansard restyle
        // and brings the roof back to hip.
        Assert.Throws<CommandException>(() => s.Run("roofStyle", new JsonObject { ["id"] = r, ["style"] = "nonesuch" }));
        s.Undo();
        Assert.Equal("hip", s.Get(r).Str("shape"));
    }

    [Fact]
    public void ARoofWindowCutsTheSlopeUntilRemoved()
    {
        var (s, r) = Roof();
        // A 1 by 1.2 window is placed at (5, 2). The reply names its roof and carries the id used
        // further down.
        var o = s.Run("addRoofOpening", new JsonObject { ["roofId"] = r, ["x"] = 5, ["y"] = 2, ["width"] = 1, ["length"] = 1.2 })!;
        Assert.Equal(r, (string)o["roofId"]!);
        var id = (string)o["id"]!;
        // The cut takes more than 1 m² off the net area. The opening is 1.2 m² before any stretch
        // over the slope.
        Assert.True(Net(s, r) < Gross(s, r) - 1);
        Assert.Equal("Roof window 1", (string)s.Get(r).Attrs["openings"]![0]!["name"]!);
        // Shrinking the window to 0.1 m wide is refused.
        Assert.Throws<CommandException>(() => s.Run("updateRoofOpening", new JsonObject { ["roofId"] = r, ["id"] = id, ["width"] = 0.1 }));
        // A window past the slope's edge is refused.
        Assert.Throws<CommandException>(() => s.Run("addRoofOpening", new JsonObject { ["roofId"] = r, ["x"] = 0.2, ["y"] = 0.2, ["width"] = 1, ["length"] = 1.2 }));
        s.Run("removeRoofOpening", new JsonObject { ["roofId"] = r, ["id"] = id });
        // Removing the last opening drops the openings attribute altogether rather than leaving an
        // empty array.
        Assert.Null(s.Get(r).Attrs["openings"]);
        // With no opening left, net and gross agree to nine places.
        Assert.Equal(Gross(s, r), Net(s, r), 9);
    }

    [Fact]
    public void AShedDormersRoofRunsFromItsFrontTopToTheSlope()
    {
        var (s, r) = Roof();
        s.Run("addRoofOpening", new JsonObject { ["roofId"] = r, ["x"] = 5, ["y"] = 1.5, ["kind"] = "dormer", ["dormerShape"] = "shed", ["wallHeight"] = 0.6, ["pitch"] = 10 });
        // The default 0.2 overhang carries the roof on below the front top; upslope it meets the
        // 28° slope where a 10° roof rising from 0.6 above the opening does.
        double tan = Math.Tan(10 * Math.PI / 180), run = 0.6 / (Math.Tan(28 * Math.PI / 180) - tan);
        // The factor 1.6 + 0.4 = 2.0 times the run plus the 0.2 overhang (about 1.89) gives about
        // 3.78. Scaling by sqrt(1 + tan² 10°) = 1 / cos 10° ≈ 1.015 turns that plan area into a
        // sloped area of about 3.83.
        Assert.Equal((1.6 + 0.4) * (run + 0.2) * Math.Sqrt(1 + tan * tan), Q(s, r, "Zensaren_RoofQuantities", "DormerRoofArea"), 6);
    }

    [Fact]
    public void ACoveringUnfoldsIntoOneViewAndExplodingNeedsStudio()
    {
        var (s, r) = Roof();
        var v = s.Run("unfoldRoofCovering", new JsonObject { ["id"] = r }).Id();
        // The new view records the roof it unfolds under roofUnfold.
        Assert.Equal(r, s.Get(v).Str("roofUnfold"));
        // Unfolding the same roof again returns the existing view's id rather than making a second
        // view.
        Assert.Equal(v, s.Run("unfoldRoofCovering", new JsonObject { ["id"] = r }).Id());
        // explodeRoof is refused in this session, and the roof is still in the model afterwards.
        Assert.Throws<CommandException>(() => s.Run("explodeRoof", new JsonObject { ["id"] = r }));
        Assert.NotNull(s.Model.Get(r));
    }

    [Fact]
    public void ASavedRoofStyleShapesNewRoofsUntilDeleted()
    {
        var (s, r) = Roof();
        // saveRoofStyle applies the given attrs to the source roof and also stores them under a
        // new style id.
        var style = (string)s.Run("saveRoofStyle", new JsonObject { ["id"] = r, ["name"] = "Steep", ["attrs"] = new JsonObject { ["pitch"] = 50 } })!["styleId"]!;
        Assert.Equal(50, s.Get(r).Num("pitch"));
        // A roof added with that style id takes the saved pitch of 50.
        var other = s.Run("addRoof", new JsonObject { ["style"] = style, ["points"] = Pts([20, 0], [26, 0], [26, 5], [20, 5]) }).Id();
        Assert.Equal(50, s.Get(other).Num("pitch"));
        s.Run("renameRoofStyle", new JsonObject { ["styleId"] = style, ["name"] = "Very steep" });
        // A blank style name is refused.
        Assert.Throws<CommandException>(() => s.Run("saveRoofStyle", new JsonObject { ["id"] = r, ["name"] = " " }));
        s.Run("deleteRoofStyle", new JsonObject { ["styleId"] = style });
        // Deleting the style a second time is refused, and so is adding a roof that names it.
        Assert.Throws<CommandException>(() => s.Run("deleteRoofStyle", new JsonObject { ["styleId"] = style }));
        Assert.Throws<CommandException>(() => s.Run("addRoof", new JsonObject { ["style"] = style, ["points"] = Pts([20, 0], [26, 0], [26, 5]) }));
    }

    [Fact]
    public void DownpipesBecomeElementsOnTheRoofsGutters()
    {
        var (s, r) = Roof();
        // makeDownpipes returns the ids of the pipes it generates for the roof.
        var auto = s.Run("makeDownpipes", new JsonObject { ["id"] = r })!["ids"]!.AsArray();
        Assert.NotEmpty(auto);
        s.Undo();
        var p = s.Run("addDownpipe", new JsonObject { ["roofId"] = r }).Id();
        // The undo took the generated pipes away, yet after a single addDownpipe the model holds
        // auto.Count + 1 downpipes, and the roof's downpipes setting reads elements.
        Assert.Equal(auto.Count + 1, s.Model.OfClass("ZensarenDownpipe").Count());
        Assert.Equal("ZensarenDownpipe", s.Get(p).Class);
        Assert.Equal("elements", s.Get(r).Str("downpipes"));
        // Once the roof's pipes are elements, makeDownpipes is refused.
        Assert.Throws<CommandException>(() => s.Run("makeDownpipes", new JsonObject { ["id"] = r }));
        s.Run("updateDownpipe", new JsonObject { ["id"] = p, ["diameter"] = 0.1 });
        Assert.Equal(0.1, s.Get(p).Num("diameter"));
        // A 0.1 diameter is accepted, but 0.5 is refused.
        Assert.Throws<CommandException>(() => s.Run("updateDownpipe", new JsonObject { ["id"] = p, ["diameter"] = 0.5 }));
        // A wider outline carries the pipe over to the matching gutter.
        var edge = s.Get(p).Num("edge");
        s.Run("updateRoof", new JsonObject { ["id"] = r, ["points"] = Pts([0, 0], [12, 0], [12, 8], [0, 8]) });
        // After the outline widens from 10 to 12 m, the pipe keeps the same edge number and stays
        // in the model.
        Assert.Equal(edge, s.Get(p).Num("edge"));
        Assert.NotNull(s.Model.Get(p));
        // A click far from every gutter is refused.
        Assert.Throws<CommandException>(() => s.Run("addDownpipe", new JsonObject { ["x"] = 5, ["y"] = 4 }));
    }
}
