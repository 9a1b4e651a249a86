/*
 * Checks a Session over a catalog with no added modules, so only the core's commands and queries
 * answer. New seeds three storeys, Execute returns a diff and leaves an undo step, and Undo and
 * Redo restore the model. It also checks that the core owns the platform's classes and that a
 * module claiming one of them is refused.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Tests.Platform;

public class CoreSessionTests
{
    /// <summary>
    /// A bare core session that other test classes share; callers call New themselves when they
    /// need a project.
    /// </summary>
    internal static Session NewSession() =>
        new(ModuleCatalog.Create([]), new ProductManifest("test", "Test", ["core"]));

    /// <summary>
    /// The number is null both before any project.setInfo and after that step is undone.
    /// </summary>
    static string? Number(Session s) => (string?)s.Query("project.info", [])!["number"];

    [Fact]
    public void ANewProjectTakesACoreCommandAndQueryAndUndoesAndRedoesIt()
    {
        var s = NewSession();
        s.New();
        Assert.Equal(["Foundations", "Ground floor", "First floor"], Spatial.Storeys(s.Model).Select(x => x.Name));

        // The diff is expected not to be a reset and to list the IfcProject node among its changed
        // nodes.
        var diff = s.Execute("project.setInfo", new JsonObject { ["number"] = "P-17" }, out _);
        Assert.False(diff.Reset);
        Assert.Contains(diff.Nodes, n => n.Type == "IfcProject");
        Assert.True(diff.State.CanUndo);
        Assert.Equal("P-17", Number(s));

        s.Undo();
        Assert.Null(Number(s));
        s.Redo();
        Assert.Equal("P-17", Number(s));
    }

    [Fact]
    public void ElementDeleteRemovesAStoreyAndUndoBringsItBack()
    {
        var s = NewSession();
        s.New();
        var top = Spatial.Storeys(s.Model).Last();

        // "ids" is an array even for a single element.
        var diff = s.Execute("element.delete", new JsonObject { ["ids"] = new JsonArray(top.Id) }, out _);
        Assert.Contains(top.Id, diff.RemovedNodes);
        Assert.Equal(2, Spatial.Storeys(s.Model).Count());

        // Undo also returns a diff, and that diff lists the restored storey among its nodes.
        diff = s.Undo();
        Assert.Contains(diff.Nodes, n => n.Id == top.Id);
        Assert.Equal(3, Spatial.Storeys(s.Model).Count());
    }

    [Fact]
    public void UnknownNamesAndEmptyDeletesAreRefusedWithoutAStep()
    {
        var s = NewSession();
        s.New();
        Assert.Throws<CommandException>(() => s.Execute("nothing.here", [], out _));
        Assert.Throws<CommandException>(() => s.Query("nothing.here", []));
        // Deleting an id that does not exist is refused just like an unknown name. The null
        // UndoLabel afterwards shows that none of the three refused calls left a step.
        Assert.Throws<CommandException>(() => s.Execute("element.delete", new JsonObject { ["ids"] = new JsonArray("gone") }, out _));
        Assert.Null(s.History.UndoLabel);
    }

    [Fact]
    public void OnlyTheCoreOwnsThePlatformsClasses()
    {
        var catalog = ModuleCatalog.Create([]);
        Assert.Equal("core", catalog.OwnerOf("IfcBuildingStorey"));
        Assert.Equal("core", catalog.OwnerOf(Views.Class));
        Assert.Null(catalog.OwnerOf("IfcWall"));
        // A module that registers IfcBuildingStorey fails catalog creation, while IfcWall, which
        // no one owns yet, goes to the probe module.
        var e = Assert.Throws<InvalidOperationException>(() => ModuleCatalog.Create([new ClassModule("IfcBuildingStorey")]));
        Assert.Contains("belongs to the platform", e.Message);
        Assert.Equal("probe", ModuleCatalog.Create([new ClassModule("IfcWall")]).OwnerOf("IfcWall"));
    }

    /// <summary>
    /// A test module with the id "probe" that registers one class, chosen by its constructor
    /// argument.
    /// </summary>
    sealed class ClassModule(string cls) : IZensarenModule
    {
        public string Id => "probe";
        public string Name => "Probe";
        public void Register(IModuleRegistry r) => r.Class(new ClassDescriptor(cls, cls, []));
    }
}
