/*
 * Tests sheets built through the session: a plan of the ground floor is made and placed on an A3
 * sheet. The tests then check the drawn page, the title-block fields, placement at a second scale
 * and the refusals. Run is shared with the standards, symbols and title-block tests. It turns a
 * missing or non-object result into an empty object so callers can index it without null checks.
 * SheetWithPlan relies on the new project holding a storey named Ground floor.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Tests.Platform;

public class SheetsTests
{
    /// <summary>
    /// Exceptions from Execute pass straight through, which the refusal tests rely on.
    /// </summary>
    internal static JsonObject Run(Session s, string command, JsonObject args)
    {
        s.Execute(command, args, out var result);
        return result as JsonObject ?? [];
    }

    static (Session S, string View, string Sheet) SheetWithPlan()
    {
        var s = CoreSessionTests.NewSession();
        s.New();
        var ground = Spatial.Storeys(s.Model).First(x => x.Name == "Ground floor");
        var view = (string)Run(s, "view.create", new() { ["kind"] = "plan", ["storeyId"] = ground.Id, ["name"] = "GF" })["id"]!;
        // Giving viewId at creation places the view on the new sheet as its first viewport.
        var sheet = (string)Run(s, "sheet.create", new() { ["name"] = "Plans", ["paper"] = "A3", ["viewId"] = view })["id"]!;
        return (s, view, sheet);
    }

    [Fact]
    public void ASheetTakesAViewAndDrawsItsPageInsideTheFrame()
    {
        var (s, view, sheet) = SheetWithPlan();
        Run(s, "sheet.titleBlock", new() { ["id"] = sheet, ["fields"] = new JsonObject { ["drawnBy"] = "A. B." } });

        var page = s.Query("sheet.drawing", new() { ["id"] = sheet })!;
        // A3 landscape is 420 mm wide.
        Assert.Equal(420, (double)page["w"]!);
        // Left, bottom, right, top: the standard block sits in the frame's corner.
        Assert.Equal([10, 10, 410, 287], page["frame"]!.AsArray().Select(n => (double)n!));
        // The standard block is 180 by 50 and ends at the frame's 410 and 287 edges; 287 is the
        // 297 mm paper height less the 10 mm margin.
        Assert.Equal([230, 237, 410, 287], page["titleBlock"]!.AsArray().Select(n => (double)n!));
        var vp = (string)page["viewports"]![0]!["id"]!;
        // Pens drawn for the placed view carry the viewport's id, which ties those lines to it.
        Assert.Contains(page["pens"]!.AsArray(), p => (string?)p!["viewport"] == vp);
        var fields = s.Query("sheet.titleBlockFields", new() { ["id"] = sheet })!["fields"]!.AsArray();
        Assert.Equal("A. B.", (string?)fields.First(f => (string)f!["key"]! == "drawnBy")!["value"]);
    }

    [Fact]
    public void PlacingAtAnotherScaleCopiesTheViewOntoTheSameSheet()
    {
        var (s, view, sheet) = SheetWithPlan();
        // No sheet id is given; the copy goes onto the sheet that already holds the original view.
        Run(s, "sheet.placeAtScale", new() { ["viewId"] = view, ["scale"] = 50 });

        // The copy is named from the original's name and the scale, GF 1:50.
        var copy = s.Model.OfClass(Views.Class).Single(v => v.Name == "GF 1:50");
        Assert.Equal(50, copy.Num("scale"));
        Assert.Equal(2, s.Query("sheet.drawing", new() { ["id"] = sheet })!["viewports"]!.AsArray().Count);
    }

    [Fact]
    public void AViewStandsOnOneSheetAndPapersAreChecked()
    {
        var (s, view, sheet) = SheetWithPlan();
        var other = (string)Run(s, "sheet.create", new() { ["name"] = "More" })["id"]!;
        // A view already on one sheet can't be added to another, with or without a page index.
        Assert.Contains("already", Assert.Throws<CommandException>(() => Run(s, "sheet.addViewport", new() { ["id"] = other, ["viewId"] = view })).Message);
        Assert.Contains("already", Assert.Throws<CommandException>(() => Run(s, "sheet.addViewport", new() { ["id"] = other, ["viewId"] = view, ["page"] = 0 })).Message);
        // B7 is not among the accepted paper names.
        Assert.Throws<CommandException>(() => Run(s, "sheet.create", new() { ["paper"] = "B7" }));
        Assert.Throws<CommandException>(() => Run(s, "sheet.removeViewport", new() { ["id"] = sheet, ["viewportId"] = "none" }));
        // A scale of 20000 is refused.
        Assert.Throws<CommandException>(() => Run(s, "sheet.placeAtScale", new() { ["viewId"] = view, ["scale"] = 20000 }));
    }
}
