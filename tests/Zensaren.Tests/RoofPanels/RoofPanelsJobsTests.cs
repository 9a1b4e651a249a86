/*
 * Exercises the roof panel module through a Session that also opens the architecture module, where
 * each test first adds a 10 by 8 m roof and reads its result back through the roofpanels.layout
 * query. Commands set a roof's profile and colour, change single planes, and make, copy, export
 * and import project profiles. Each test checks the effect in the next layout, in the roof's
 * stored attributes or in its drawn geometry. Two tests call PanelLayout directly on hand-built
 * flat faces to check slivers, laps and offcut reuse, and one adds the cost module to price the
 * panels.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Cost;
using Zensaren.Platform;
using Zensaren.RoofPanels;
using Zensaren.Tests.Architecture;

namespace Zensaren.Tests.RoofPanels;

/// <summary>The roof panel jobs through Session, with the architecture module for the roofs they cover.</summary>
public class RoofPanelsJobsTests
{
    /// <summary>
    /// Opens a session with the roof panel module first and any extra modules after it, then adds a
    /// rectangular roof with corners (0,0) and (10,8) on the storey s.Storey() returns. It returns
    /// the session and the new roof's id; the roof has no panel profile yet, so its first layout
    /// reports a problem.
    /// </summary>
    static (Session, string) Roof(params IZensarenModule[] more)
    {
        var s = ArchitectureSession.Open([new RoofPanelsModule(), .. more]);
        var r = s.Run("addRoof", new JsonObject { ["storeyId"] = s.Storey(), ["points"] = ArchitectureSession.Pts([0, 0], [10, 0], [10, 8], [0, 8]) }).Id();
        return (s, r);
    }

    static JsonObject Layout(Session s, string roof, JsonObject? more = null)
    {
        var a = new JsonObject { ["id"] = roof };
        // Each extra argument is deep-cloned because a JsonNode can have only one parent. The
        // extras are copied in after the id, so an "id" key among them would replace the roof's.
        foreach (var kv in more ?? []) a[kv.Key] = kv.Value?.DeepClone();
        // Every caller reads fields off the reply, so the reply is cast to JsonObject here once.
        return (JsonObject)s.Ask("roofpanels.layout", a)!;
    }

    [Fact]
    public void PanelsLaidOnARoofCoverItsPlanesInStockLengths()
    {
        var (s, r) = Roof();
        // Without a profile the layout still answers, with a problem text in place of panels.
        Assert.Equal("The roof names no panel profile.", (string?)Layout(s, r)["problem"]);
        s.Run("roofpanels.setRoofPanels", new() { ["id"] = r, ["profile"] = "tile-350", ["color"] = "7016" });

        var l = Layout(s, r);
        Assert.Null(l["problem"]);
        var panels = l["panels"]!.AsArray();
        Assert.NotEmpty(panels);
        var lengths = PanelProfiles.Find("tile-350")!.Lengths;
        // Lengths are compared as whole numbers, the millimetre values that the lapping test below
        // shows as 6000 and 3000.
        Assert.All(panels, p => Assert.Contains((int)p!["length"]!, lengths));
        // The panels cover the planes' targets, no more and no less.
        var target = l["faces"]!.AsArray().Sum(f => (double)f!["coverage"]!);
        // Compared to two decimal places, so rounding in each face's coverage doesn't fail the
        // total.
        Assert.Equal(target, (double)l["totals"]!["coverage"]!, 2);
        // The takeoff lists fixings as well as sheets, and the screw code must be among its items.
        Assert.Contains(l["takeoff"]!["items"]!.AsArray(), i => (string?)i!["code"] == "screw-4.8x35");
        // The roof's covering is drawn as the panels.
        var keys = s.Geometry(r)!.Parts.Select(x => x.Key).ToList();
        // Each panel becomes one geometry part whose key starts with panel:, and the roof's
        // covering part is left out rather than drawn beside them.
        Assert.Equal(panels.Count, keys.Count(k => k?.StartsWith("panel:") == true));
        Assert.DoesNotContain("covering", keys);

        // A colour the profile doesn't list and an unknown profile are both refused.
        Assert.Throws<CommandException>(() => s.Run("roofpanels.setRoofPanels", new() { ["id"] = r, ["profile"] = "tile-350", ["color"] = "9999" }));
        Assert.Throws<CommandException>(() => s.Run("roofpanels.setRoofPanels", new() { ["id"] = r, ["profile"] = "no-such" }));
    }

    [Fact]
    public void APlaneIsSkippedOrLaidFromAFixedPhase()
    {
        var (s, r) = Roof();
        // A plane can't be set before the roof has a profile.
        Assert.Throws<CommandException>(() => s.Run("roofpanels.setFacePanels", new() { ["id"] = r, ["face"] = "A01", ["skip"] = true }));
        s.Run("roofpanels.setRoofPanels", new() { ["id"] = r, ["profile"] = "tile-350" });
        // The panel count with every plane laid is the baseline that skipping A01 must lower.
        int all = Layout(s, r)["panels"]!.AsArray().Count;

        s.Run("roofpanels.setFacePanels", new() { ["id"] = r, ["face"] = "A01", ["skip"] = true });
        var l = Layout(s, r);
        // faces[0] is plane A01, whose skip flag the layout reports back.
        Assert.True((bool)l["faces"]![0]!["skip"]!);
        Assert.DoesNotContain(l["panels"]!.AsArray(), p => (string?)p!["face"] == "A01");
        Assert.True(l["panels"]!.AsArray().Count < all);

        // Turning skip off and giving a phase in one command lays A01 again from 300; the layout
        // reports the phase it used and the fixedPhase it was given.
        s.Run("roofpanels.setFacePanels", new() { ["id"] = r, ["face"] = "A01", ["skip"] = false, ["phase"] = 300 });
        var face = Layout(s, r)["faces"]![0]!;
        Assert.Equal(300, (double)face["phase"]!);
        Assert.Equal(300, (int)face["fixedPhase"]!);
        // B1 names no plane of this roof, so the command is refused.
        Assert.Throws<CommandException>(() => s.Run("roofpanels.setFacePanels", new() { ["id"] = r, ["face"] = "B1", ["skip"] = true }));
    }

    [Fact]
    public void AProjectProfileIsMadeChangedCopiedWrittenReadAndDeleted()
    {
        var (s, r) = Roof();
        // Raw gives a built-in profile's definition as editable JSON, which becomes the new
        // profile under its own id and name.
        var def = PanelProfiles.Raw("trapez-35")!;
        def["id"] = "my-sheet"; def["name"] = "My sheet";
        // A clone is passed so that later edits to def don't reach the node handed to the command.
        var made = s.Run("roofpanels.createProfile", new() { ["def"] = def.DeepClone() })!;
        string id = (string)made["id"]!;
        // The reply carries the entity id and the profile id apart: deleteProfile below takes the
        // entity id, duplicateProfile the profile id.
        Assert.Equal("my-sheet", (string?)made["profile"]);

        def["usefulWidth"] = 1000;
        s.Run("roofpanels.updateProfile", new() { ["id"] = id, ["def"] = def.DeepClone() });
        var copy = s.Run("roofpanels.duplicateProfile", new() { ["from"] = "my-sheet" })!;
        // A duplicate takes its source's profile id with -copy added.
        Assert.Equal("my-sheet-copy", (string?)copy["profile"]);

        var listed = s.Ask("roofpanels.projectProfiles")!;
        Assert.Equal(2, listed["builtin"]!.AsArray().Count);
        // The listed summary shows the usefulWidth of 1000 set by updateProfile, so the update
        // replaced the stored definition.
        Assert.Equal(1000, (int)listed["project"]!.AsArray().First(p => (string?)p!["profile"] == "my-sheet")!["summary"]!["usefulWidth"]!);

        // A roof on the project's profile keeps it from being deleted.
        s.Run("roofpanels.setRoofPanels", new() { ["id"] = r, ["profile"] = "my-sheet" });
        Assert.Null(Layout(s, r)["problem"]);
        Assert.Throws<CommandException>(() => s.Run("roofpanels.deleteProfile", new() { ["id"] = id }));

        // Only the copy is exported, so after the copy is deleted one project profile is left, and
        // importing the text brings the count back to two.
        var text = (string)s.Ask("roofpanels.exportProfiles", new() { ["ids"] = new JsonArray("my-sheet-copy") })!["text"]!;
        s.Run("roofpanels.deleteProfile", new() { ["id"] = (string)copy["id"]! });
        Assert.Single(s.Ask("roofpanels.projectProfiles")!["project"]!.AsArray());
        s.Run("roofpanels.importProfiles", new() { ["text"] = text });
        Assert.Equal(2, s.Ask("roofpanels.projectProfiles")!["project"]!.AsArray().Count);
    }

    [Fact]
    public void AnImportedChangeOfAProfileTakesFromItsRoofsTheColourItDropped()
    {
        var (s, r) = Roof();
        var def = PanelProfiles.Raw("tile-350")!;
        def["id"] = "my-tile";
        // whole keeps the full colour list before def loses the entry at index 1.
        var whole = def.DeepClone();
        s.Run("roofpanels.createProfile", new() { ["def"] = whole.DeepClone() });
        // The file holds the profile without 8017, the project the profile with it, on a roof in 8017.
        def["colors"]!.AsArray().RemoveAt(1);
        s.Run("roofpanels.updateProfile", new() { ["id"] = "my-tile", ["def"] = def.DeepClone() });
        var text = (string)s.Ask("roofpanels.exportProfiles")!["text"]!;
        s.Run("roofpanels.updateProfile", new() { ["id"] = "my-tile", ["def"] = whole });
        s.Run("roofpanels.setRoofPanels", new() { ["id"] = r, ["profile"] = "my-tile", ["color"] = "8017" });

        // With all set to update, the imported definition replaces the project's, which no longer
        // offers 8017; the roof's stored colour is cleared and its layout shows 7016.
        s.Run("roofpanels.importProfiles", new() { ["text"] = text, ["all"] = "update" });
        Assert.Null(s.Get(r).Attrs["panels"]!["color"]);
        Assert.Equal("7016", (string?)Layout(s, r)["color"]);
    }

    /// <summary>
    /// Builds a flat face whose local axes are the world X, Y and Z, with a w by h rectangle as its
    /// outline and the same rectangle as its target, so the whole face is to be covered.
    /// </summary>
    static RoofFace Face(string id, double w, double h)
    {
        var f = new RoofFace
        {
            Id = id, Plane = 0, Origin = new(0, 0, 0), X = new(1, 0, 0), Y = new(0, 1, 0), N = new(0, 0, 1), World = [],
            Poly = [new(0, 0), new(w, 0), new(w, h), new(0, h)],
        };
        // Target is filled after the initializer, which can't read Poly of the object it is
        // building; the spread copies the points into a new list.
        f.Target = [.. f.Poly];
        return f;
    }

    [Fact]
    public void PhasesThatLeaveASliverAreTold()
    {
        var p = PanelProfiles.Find("tile-350")!;
        // 5 m is four columns of 1.1 m and 0.6 m over: phase 0 leaves 0.6, phase 0.1 leaves 0.1 at the start.
        var face = Face("A01", 5, 3);
        Assert.False(PanelLayout.LeavesSliver(face, p, 0));
        Assert.True(PanelLayout.LeavesSliver(face, p, 0.1));
        Assert.True(PanelLayout.LeavesSliver(face, p, 0.5));
    }

    [Fact]
    public void ARunLongerThanTheLongestPanelIsLappedAndAShortOneIsCutFromAnOffcut()
    {
        var p = PanelProfiles.Find("trapez-35")!;
        var result = PanelLayout.Lay([Face("A01", 2.07, 8)], [], p);
        // Each column: a 6 m sheet, then 8 - 5.8 = 2.2 m more, bought as 3 m; a staggered second column starts
        // 0.5 m shorter, so its lap is at 5.5 - 0.2 m.
        var first = result.Panels.Where(x => x.Col == 1).OrderBy(x => x.Row).ToList();
        Assert.Equal([6000, 3000], first.Select(x => x.Length));
        Assert.Equal(5.8, first[1].Y, 9);
        Assert.True(first[1].Upper);
        Assert.Equal(5.3, result.Panels.Single(x => x.Col == 2 && x.Row == 2).Y, 9);
        // The panels' net areas add up to the face's 2.07 by 8 m, so the 0.2 m laps are not
        // counted twice.
        Assert.Equal(8 * 2.07, result.Panels.Sum(x => Clip.Area(x.Net)), 6);

        // 3.5 m is bought as 4 m; the 0.4 m panel of the next plane is cut from the 0.5 m left.
        var reused = PanelLayout.Lay([Face("A01", 1.035, 3.5), Face("A02", 1.035, 0.4)], [], p);
        // Reuse maps the cut panel's id to the panel it comes from and that panel's 3500 mm
        // length; the 4 m sheet bought for it leaves 0.5 m, enough for the 400 mm panel.
        Assert.Equal(("A01-01-1", 3500), reused.Reuse["A02-01-1"]);
        Assert.Equal(400, reused.Panels.Single(x => x.Id == "A02-01-1").Length);
    }

    [Fact]
    public void TheBilkaPriceListPricesARoofsPanelsFromItsRows()
    {
        // The cost module is opened as well, so the layout can price its lines against a price
        // list.
        var (s, r) = Roof(new CostModule());
        // The templates come back in this order: the zensaren template first, then the panel price
        // template.
        Assert.Equal(["zensaren", PanelCost.BilkaTemplate.TemplateId], s.Ask("cost.templates")!.AsArray().Select(t => (string)t!["id"]!));
        s.Run("cost.addPriceList", new() { ["template"] = PanelCost.BilkaTemplate.TemplateId });
        s.Run("roofpanels.setRoofPanels", new() { ["id"] = r, ["profile"] = "tile-350", ["color"] = "7016" });

        var cost = Layout(s, r)["cost"]!;
        Assert.Equal(0, (int)cost["toQuote"]!);
        // Panel lines are coded as profile/colour, here tile-350/7016.
        var panels = cost["lines"]!.AsArray().Where(x => (string?)x!["code"] == "tile-350/7016").ToList();
        Assert.NotEmpty(panels);
        // The list's 42.5 RON a m² of the chosen sheet, each line's amount rounded to the cent.
        Assert.All(panels, x => Assert.Equal((double)x!["quantity"]! * 42.5, (double)x["amount"]!, 0.01));
        // The subtotal is larger than the panel lines alone, so items other than sheets are priced
        // too.
        Assert.True((double)cost["subtotal"]!["RON"]! > panels.Sum(x => (double)x!["amount"]!));
    }
}
