/*
 * Builds a colour scheme from room functions, edits an entry, switches its basis and refills it.
 * It then attaches the scheme to a view with a legend and deletes it, checking that the view and
 * the legend lose their references.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Architecture;
using Zensaren.Platform;

namespace Zensaren.Tests.Architecture;

public class ColorSchemesTests
{
    [Fact]
    public void SchemeFlow()
    {
        // The legend is a drafting annotation, so the drafting module joins the session.
        var s = new Session(ModuleCatalog.Create([new ArchitectureModule(), new Zensaren.Drafting.DraftingModule()]), new ProductManifest("test", "Test", ["core", "architecture", "drafting"]));
        s.New();
        s.Run("addRoom", new() { ["points"] = ArchitectureSession.Pts([0, 0], [3, 0], [3, 3], [0, 3]), ["function"] = "Kitchen" });
        s.Run("addRoom", new() { ["points"] = ArchitectureSession.Pts([3, 0], [6, 0], [6, 3], [3, 3]), ["function"] = "Bedroom" });
        // Two rooms with different functions give one entry for each function value.
        string id = s.Run("createColorScheme", new() { ["by"] = "function" }).Id();
        Assert.Equal(2, ColorSchemes.Find(s.Model, id)!.Entries.Count);
        s.Run("setColorSchemeEntry", new() { ["id"] = id, ["value"] = "Kitchen", ["color"] = "#ff0000" });
        Assert.Equal("#ff0000", ColorSchemes.Find(s.Model, id)!.Entry("Kitchen")!.Color);
        // Switching the basis to name discards the entries; fillColorScheme then adds one per room
        // name, two here.
        s.Run("updateColorScheme", new() { ["id"] = id, ["by"] = "name" });
        Assert.Empty(ColorSchemes.Find(s.Model, id)!.Entries);
        Assert.Equal(2, (int)s.Run("fillColorScheme", new() { ["id"] = id })!["added"]!);

        // The first ZensarenView of the new model.
        string view = s.Model.OfClass("ZensarenView").First().Id;
        s.Run("viewColorScheme", new() { ["viewId"] = view, ["schemeId"] = id });
        Assert.Equal(id, s.Get(view).Str("colorScheme"));
        Assert.Equal(id, (string?)s.Ask("colorSchemes", new() { ["viewId"] = view })!["viewScheme"]);
        string legend = s.Run("addColorLegend", new() { ["viewId"] = view, ["schemeId"] = id, ["x"] = 1.0, ["y"] = 1.0 }).Id();
        // Deleting the scheme clears colorScheme on the view and scheme on the legend, leaving
        // both entities in place.
        s.Run("deleteColorScheme", new() { ["id"] = id });
        Assert.Null(s.Get(view).Str("colorScheme"));
        Assert.Null(s.Get(legend).Str("scheme"));
        // An unrecognised basis is refused.
        Assert.Throws<CommandException>(() => s.Run("createColorScheme", new() { ["by"] = "floor finish" }));
    }
}
