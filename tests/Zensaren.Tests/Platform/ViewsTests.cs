/*
 * Tests plan, section and elevation views through the session. Views are created and then drawn
 * with temporary hiding, other storeys, section markers and view tags. Their range is set, checked
 * and reset. Walls are built as raw meshes, so the expected cut lines follow directly from the box
 * coordinates. A drawing returns pens grouped by layer, marks for pickable items, bounds and
 * problems, and Pens filters the pens by layer name.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Tests.Platform;

/// <summary>The view jobs through the session: view.create, view.drawing, view.setRange and view.range.</summary>
public class ViewsTests
{
    static (Session S, Entity Ground) NewProject()
    {
        var s = CoreSessionTests.NewSession();
        s.New();
        // Relies on the new project holding a storey named Ground floor; First throws otherwise.
        return (s, Spatial.Storeys(s.Model).First(x => x.Name == "Ground floor"));
    }

    /// <summary>A box-shaped wall made through element.createBody: x 0–4, y 0–0.3, z from z0 to z1.</summary>
    static string Wall(Session s, Entity storey, double z0 = 0, double z1 = 3)
    {
        // Eight corners, the bottom four at z0 and the top four at z1, each as x, y, z; the 36
        // indices make the 12 triangles of the six faces.
        var body = new JsonObject
        {
            ["positions"] = new JsonArray(0, 0, z0, 4, 0, z0, 4, 0.3, z0, 0, 0.3, z0, 0, 0, z1, 4, 0, z1, 4, 0.3, z1, 0, 0.3, z1),
            ["indices"] = new JsonArray(0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7),
        };
        s.Execute("element.createBody", new JsonObject { ["ifcClass"] = "IfcWall", ["storeyId"] = storey.Id, ["body"] = body }, out var r);
        return (string)r!["id"]!;
    }

    static string Create(Session s, JsonObject a)
    {
        s.Execute("view.create", a, out var r);
        return (string)r!["id"]!;
    }

    static JsonObject Drawing(Session s, string id, JsonObject? more = null)
    {
        // A given object is changed in place by adding id and then used as the query arguments.
        var a = more ?? [];
        a["id"] = id;
        return (JsonObject)s.Query("view.drawing", a)!;
    }

    static IEnumerable<JsonObject> Pens(JsonObject d, string layer) =>
        d["pens"]!.AsArray().OfType<JsonObject>().Where(p => (string?)p["layer"] == layer);

    [Fact]
    public void APlanOfAStoreyCutsItsWallAndLeavesOutWhatItHides()
    {
        var (s, ground) = NewProject();
        var wall = Wall(s, ground);
        var plan = Create(s, new JsonObject { ["kind"] = "plan", ["storeyId"] = ground.Id, ["name"] = "GF" });
        Assert.Equal("GF", s.Model.Get(plan)!.Name);

        var d = Drawing(s, plan);
        Assert.Equal("plan", (string?)d["kind"]);
        // The wall is cut at 1.2 m: its four sides on the cut pen, and it is picked by its outline.
        Assert.Equal(16, Pens(d, "CUT").Single()["segments"]!.AsArray().Count);
        Assert.Contains(d["marks"]!.AsArray(), m => (string?)m!["id"] == wall && m["pick"] is not null);
        // Bounds are min x, min y, max x, max y of what is drawn, here the wall's footprint.
        Assert.Equal(new JsonArray(0, 0, 4, 0.3).ToJsonString(), d["bounds"]!.ToJsonString());

        // Hidden for the moment, the wall is not drawn at all.
        var hidden = Drawing(s, plan, new JsonObject { ["temp"] = new JsonObject { ["hide"] = new JsonArray(wall) } });
        Assert.Empty(Pens(hidden, "CUT"));
        Assert.DoesNotContain(hidden["marks"]!.AsArray(), m => (string?)m!["id"] == wall);
    }

    [Fact]
    public void APlanDrawsOtherStoreysOnlyWhenItShowsThem()
    {
        var (s, ground) = NewProject();
        var first = Spatial.Storeys(s.Model).First(x => x.Name == "First floor");
        // A wall of the first floor reaching down through the ground floor's cut.
        Wall(s, first, 0, 6);
        // By default a plan shows only its own storey, so the first floor's wall draws nothing
        // here.
        var plan = Create(s, new JsonObject { ["kind"] = "plan", ["storeyId"] = ground.Id });
        Assert.Empty(Pens(Drawing(s, plan), "CUT"));

        // With mode all, the other storey's wall is cut too and one CUT pen appears.
        s.Execute("view.setStoreys", new JsonObject { ["id"] = plan, ["mode"] = "all" }, out _);
        Assert.Single(Pens(Drawing(s, plan), "CUT"));
    }

    [Fact]
    public void ASectionCutsAcrossItsLineAndItsMarkerShowsOnThePlan()
    {
        var (s, ground) = NewProject();
        Wall(s, ground);
        var plan = Create(s, new JsonObject { ["kind"] = "plan", ["storeyId"] = ground.Id });
        // A section line along x = 2, from y = -2 to y = 2, crosses the wall's 0.3 m thickness.
        var section = Create(s, new JsonObject { ["kind"] = "section", ["start"] = new JsonArray(2, -2), ["end"] = new JsonArray(2, 2) });
        // An unnamed section gets a numbered default name.
        Assert.Equal("Section 1", s.Model.Get(section)!.Name);

        // Distances along the line are measured from its start: the wall's y 0 and 0.3 lie 2 and
        // 2.3 from (2, -2). Heights run from 0 to 3, so the four segments are the two verticals
        // and the bottom and top edges.
        var d = Drawing(s, section);
        Assert.Equal("section", (string?)d["kind"]);
        // Looking along -x from the line, the wall's 0.3 m thickness shows 2 m to 2.3 m along it, 3 m high.
        Assert.Equal(new JsonArray(2, 3, 2, 0, 2.3, 3, 2.3, 0, 2, 0, 2.3, 0, 2, 3, 2.3, 3).ToJsonString(),
            Pens(d, "CUT").Single()["segments"]!.ToJsonString());
        // Every storey gets its level line.
        Assert.Equal(3, Pens(d, "TEXT").Single()["texts"]!.AsArray().Count);

        var onPlan = Drawing(s, plan)["marks"]!.AsArray().OfType<JsonObject>().Single(m => (string?)m["id"] == section);
        // The section's marker on the plan carries two heads in its data.
        Assert.Equal(2, onPlan["data"]!["heads"]!.AsArray().Count);

        // Hidden by its marker layer, the section leaves the plan.
        s.Execute("view.showSectionLayer", new JsonObject { ["viewId"] = plan, ["layer"] = SectionMarkers.DefaultLayer, ["shown"] = false }, out _);
        // Turning the default marker layer off for this plan removes the section's mark
        // altogether.
        Assert.DoesNotContain(Drawing(s, plan)["marks"]!.AsArray(), m => (string?)m!["id"] == section);
    }

    [Fact]
    public void APlanThatReceivesViewTagsDrawsItsRoomTags()
    {
        var (s, ground) = NewProject();
        var plan = Create(s, new JsonObject { ["kind"] = "plan", ["storeyId"] = ground.Id });
        // A room number's strokes, in paper millimetres from its point.
        var tag = new JsonObject { ["owner"] = plan, ["on"] = "rooms", ["at"] = new JsonArray(2, 1), ["lines"] = new JsonArray(new JsonArray(0, 0, 10, 0)) };
        // The tag is owned by the plan and placed at (2, 1) for rooms; on its own it does not make
        // the plan draw tags.
        s.Edit("tag", e => e.Add(new Entity(e.NewId(), "IfcAnnotation", "101", tag)));
        Assert.DoesNotContain(Drawing(s, plan)["marks"]!.AsArray(), m => (string?)m!["id"] == plan);

        // A tags component on the plan with receives set to view turns tag drawing on, and a mark
        // with the plan's id appears.
        s.Edit("tags", e => e.Add(new Entity(e.NewId(), "IfcAnnotation", "Tags", new JsonObject { ["owner"] = plan, ["component"] = "tags", ["receives"] = "view" })));
        Assert.Contains(Drawing(s, plan)["marks"]!.AsArray(), m => (string?)m!["id"] == plan);
    }

    [Fact]
    public void ViewCreateRefusesWhatIsNoView()
    {
        var (s, _) = NewProject();
        // drawing is not a view kind.
        Assert.Throws<CommandException>(() => Create(s, new JsonObject { ["kind"] = "drawing" }));
        Assert.Throws<CommandException>(() => Create(s, new JsonObject { ["kind"] = "plan", ["storeyId"] = "nowhere" }));
        // An elevation needs a compass direction: up is refused, while east names the view East
        // elevation.
        Assert.Throws<CommandException>(() => Create(s, new JsonObject { ["kind"] = "elevation", ["direction"] = "up" }));
        Assert.Equal("East elevation", s.Model.Get(Create(s, new JsonObject { ["kind"] = "elevation", ["direction"] = "east" }))!.Name);
        Assert.Throws<CommandException>(() => s.Query("view.drawing", new JsonObject { ["id"] = "gone" }));
    }

    [Fact]
    public void SetRangeWritesTheRangeReportsItsProblemsAndResets()
    {
        var (s, ground) = NewProject();
        var plan = Create(s, new JsonObject { ["kind"] = "plan", ["storeyId"] = ground.Id });
        var range = (JsonObject)s.Query("view.range", new JsonObject { ["id"] = plan })!;
        // custom stays false while the plan uses the default range.
        Assert.False((bool)range["custom"]!);
        // The default: cut at 1.2 m, top at the level above (3 m), bottom on the plan's own level.
        Assert.Equal(3, (double)range["resolved"]!["top"]!);

        // A top one metre under its own level lies below the cut.
        s.Execute("view.setRange", new JsonObject { ["id"] = plan, ["top"] = new JsonObject { ["level"] = "self", ["offset"] = -1 } }, out var r);
        // Top resolves to ground level 0 plus offset -1, below the 1.2 m cut, so topBelowCut is
        // reported; the range is still written.
        Assert.Equal("topBelowCut", (string?)r!["problems"]!.AsArray().Single());
        range = (JsonObject)s.Query("view.range", new JsonObject { ["id"] = plan })!;
        Assert.True((bool)range["custom"]!);
        Assert.Equal(-1, (double)range["resolved"]!["top"]!);
        // The same problem is carried in the drawing result.
        Assert.Equal("topBelowCut", (string?)Drawing(s, plan)["problems"]!.AsArray().Single());

        // roof is not a level the range accepts.
        Assert.Throws<CommandException>(() => s.Execute("view.setRange", new JsonObject { ["id"] = plan, ["bottom"] = new JsonObject { ["level"] = "roof" } }, out _));
        // reset drops the custom range, so the default comes back with no problems.
        s.Execute("view.setRange", new JsonObject { ["id"] = plan, ["reset"] = true }, out r);
        Assert.Empty(r!["problems"]!.AsArray());
        Assert.False((bool)s.Query("view.range", new JsonObject { ["id"] = plan })!["custom"]!);

        var section = Create(s, new JsonObject { ["kind"] = "section", ["start"] = new JsonArray(0, 0), ["end"] = new JsonArray(1, 0) });
        // A section has no range to reset, so view.setRange is refused for it.
        Assert.Throws<CommandException>(() => s.Execute("view.setRange", new JsonObject { ["id"] = section, ["reset"] = true }, out _));
    }
}
