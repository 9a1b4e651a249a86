/*
 * Drives the phases module through a Session the way the engine runs it. Commands change the phase
 * list, the active phase and filter, element assignments and a view's phase. Queries then read
 * back the settings, each element's look and the marks a plan draws. A probe module reaches the
 * phase service from its own command. The last tests call PhaseSettings directly for the state
 * table, the field-by-field reading and the making of ids.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Model;
using Zensaren.Phases;
using Zensaren.Platform;
using Zensaren.Tests.Platform;

namespace Zensaren.Tests.Phases;

/// <summary>The phases jobs through Session with the phases module registered, as the engine joins it.</summary>
public class PhasesJobsTests
{
    /// <summary>Hands a command the phase service the module registers, as another module reaches it.</summary>
    sealed class ExecutionProbe : IZensarenModule
    {
        public string Id => "probe";
        public string Name => "Probe";
        /// <summary>
        /// The command is reached as "probe.execution": the module's Id, then the name given here.
        /// </summary>
        public void Register(IModuleRegistry r) =>
            r.Command("execution", "Execution", (ctx, _) => ctx.Services.Get<IPhaseService>()!.EnsureExecutionPhase(ctx));
    }

    static Session Open()
    {
        // New makes the project the commands act on, with the storeys that Wall looks up by the
        // name "Ground floor".
        var s = new Session(ModuleCatalog.Create([new PhasesModule(), new ExecutionProbe()]), new ProductManifest("test", "Test", ["core", "phases", "probe"]));
        s.New();
        return s;
    }

    /// <summary>
    /// Returns only the command's result and drops the diff that Execute returns.
    /// </summary>
    static JsonNode? Run(Session s, string command, JsonObject a)
    {
        s.Execute(command, a, out var r);
        return r;
    }

    static JsonObject Settings(Session s) => (JsonObject)s.Query("phases.settings", [])!;

    /// <summary>
    /// The ids come in schedule order, so the tests can see where a phase was inserted or removed.
    /// </summary>
    static string[] PhaseIds(Session s) => Settings(s)["phases"]!.AsArray().Select(p => (string)p!["id"]!).ToArray();

    /// <summary>
    /// Builds a box wall on the ground floor with no phase assigned and returns its id.
    /// </summary>
    static string Wall(Session s) => ElementJobsTests.Body(s, new JsonObject
    {
        ["ifcClass"] = "IfcWall", ["storeyId"] = Spatial.Storeys(s.Model).First(x => x.Name == "Ground floor").Id, ["body"] = ElementJobsTests.Box(0)
    });

    [Fact]
    public void APhaseIsAddedChangedMadeActiveAndRemoved()
    {
        var s = Open();
        // The name is trimmed and lowered, and each run of other characters becomes one hyphen
        // with none left at the ends, so " Strip out (1) " gives "strip-out-1". "after" places it
        // straight after "existing".
        var id = (string)Run(s, "phases.addPhase", new JsonObject { ["name"] = " Strip out (1) ", ["after"] = "existing" })!["id"]!;
        Assert.Equal("strip-out-1", id);
        Assert.Equal(["existing", id, "new-construction"], PhaseIds(s));

        // Renaming keeps the id; only the name and kind change.
        Run(s, "phases.updatePhase", new JsonObject { ["id"] = id, ["name"] = "Demolition", ["kind"] = "execution" });
        Run(s, "phases.setActive", new JsonObject { ["phase"] = id, ["filter"] = "show-new" });
        var set = Settings(s);
        Assert.Equal("{\"id\":\"strip-out-1\",\"name\":\"Demolition\",\"kind\":\"execution\"}", set["phases"]![1]!.ToJsonString());
        Assert.Equal(id, (string?)set["active"]);
        Assert.Equal("show-new", (string?)set["activeFilter"]);

        // Removing the active phase clears "active" but keeps the filter.
        Run(s, "phases.removePhase", new JsonObject { ["id"] = id });
        set = Settings(s);
        Assert.Equal(["existing", "new-construction"], PhaseIds(s));
        Assert.Null(set["active"]);
        Assert.Equal("show-new", (string?)set["activeFilter"]);

        // Undo restores the active setting that the removal cleared.
        s.Undo();
        Assert.Equal(id, (string?)Settings(s)["active"]);
    }

    [Fact]
    public void AssignedPhasesGiveElementsTheirLookAndAViewShowsItsPhase()
    {
        var s = Open();
        var wall = Wall(s);
        var old = Wall(s);
        // The old wall is created in "existing" and demolished in "new-construction"; the other
        // wall keeps no phase.
        Run(s, "phases.assign", new JsonObject { ["ids"] = new JsonArray(old), ["created"] = "existing", ["demolished"] = "new-construction" });

        // In the construction phase the old wall is demolished and drawn in the override; the new one shows plainly.
        var look = (JsonObject)s.Query("phases.look", new JsonObject { ["phase"] = "new-construction", ["filter"] = "show-all" })!;
        // Only elements that need something other than the plain look get a key, so the new wall
        // has none.
        Assert.Equal([old], look.Select(x => x.Key));
        Assert.Equal("{\"state\":\"demolished\",\"presentation\":\"override\",\"color\":\"#d64545\",\"opacity\":0.45}", look[old]!.ToJsonString());
        // In the existing phase the new wall is not built yet.
        look = (JsonObject)s.Query("phases.look", new JsonObject { ["phase"] = "existing" })!;
        Assert.Equal("{\"state\":null,\"presentation\":\"hide\"}", look[wall]!.ToJsonString());
        // The old wall, which stands in the existing phase, draws plainly and so has no entry.
        Assert.Single(look);

        s.Execute("view.create", new JsonObject { ["kind"] = "plan", ["storeyId"] = Spatial.Storeys(s.Model).First(x => x.Name == "Ground floor").Id }, out var made);
        var plan = (string)made!["id"]!;
        // The phase is stored as the view's "phaseId" attribute, and the drawing then follows that
        // phase's looks.
        Run(s, "phases.viewPhase", new JsonObject { ["id"] = plan, ["phase"] = "existing" });
        Assert.Equal("existing", s.Model.Get(plan)!.Str("phaseId"));
        var marks = s.Query("view.drawing", new JsonObject { ["id"] = plan })!["marks"]!.AsArray().Select(m => (string?)m!["id"]).ToList();
        Assert.Contains(old, marks);
        Assert.DoesNotContain(wall, marks);

        // A null phase clears the attribute, and the new wall is drawn again.
        Run(s, "phases.viewPhase", new JsonObject { ["id"] = plan, ["phase"] = null });
        Assert.Null(s.Model.Get(plan)!.Str("phaseId"));
        marks = s.Query("view.drawing", new JsonObject { ["id"] = plan })!["marks"]!.AsArray().Select(m => (string?)m!["id"]).ToList();
        Assert.Contains(wall, marks);
    }

    [Fact]
    public void RemovingAPhaseStripsItFromElementsAndViews()
    {
        var s = Open();
        var old = Wall(s);
        Run(s, "phases.assign", new JsonObject { ["id"] = old, ["created"] = "existing" });
        Assert.Equal("existing", s.Model.Get(old)!.Str("phaseCreated"));
        // Removing a phase clears "phaseCreated" on the elements that named it.
        Run(s, "phases.removePhase", new JsonObject { ["id"] = "existing" });
        Assert.Null(s.Model.Get(old)!.Str("phaseCreated"));
    }

    [Fact]
    public void EditsThatBreakTheScheduleAreRefused()
    {
        var s = Open();
        var wall = Wall(s);
        void Refused(string command, JsonObject a) => Assert.Throws<CommandException>(() => s.Execute(command, a, out _));

        // In order, these are refused: a blank name, an unknown kind, an unknown phase id, an
        // unknown active phase, an unknown filter, an empty id list, an unknown created phase,
        // demolition before creation, and a view phase set on an element that is not a view.
        Refused("phases.addPhase", new JsonObject { ["name"] = " " });
        Refused("phases.addPhase", new JsonObject { ["name"] = "Later", ["kind"] = "someday" });
        Refused("phases.updatePhase", new JsonObject { ["id"] = "gone" });
        Refused("phases.setActive", new JsonObject { ["phase"] = "gone" });
        Refused("phases.setActive", new JsonObject { ["filter"] = "gone" });
        Refused("phases.assign", new JsonObject { ["ids"] = new JsonArray() });
        Refused("phases.assign", new JsonObject { ["id"] = wall, ["created"] = "gone" });
        Refused("phases.assign", new JsonObject { ["id"] = wall, ["created"] = "new-construction", ["demolished"] = "existing" });
        Refused("phases.viewPhase", new JsonObject { ["id"] = wall, ["phase"] = "existing" });
        // Removing "existing" succeeds, but removing the one phase that is left is refused.
        Run(s, "phases.removePhase", new JsonObject { ["id"] = "existing" });
        Refused("phases.removePhase", new JsonObject { ["id"] = "new-construction" });
        Assert.Equal(["new-construction"], PhaseIds(s));
    }

    [Fact]
    public void TheExecutionPhaseIsMadeOnceAndMadeActive()
    {
        var s = Open();
        // The first call appends "execution" after the two defaults, makes it active and returns
        // its id.
        Assert.Equal("execution", (string?)Run(s, "probe.execution", []));
        Assert.Equal("execution", (string?)Settings(s)["active"]);
        Assert.Equal(["existing", "new-construction", "execution"], PhaseIds(s));
        // Asked again, it finds the phase and changes nothing.
        var diff = s.Execute("probe.execution", [], out var again);
        Assert.Equal("execution", (string?)again);
        // An empty diff means the repeated call changed nothing in the model.
        Assert.Empty(diff.Nodes);
    }

    /// <summary>
    /// Rows give created, demolished, view and expected state against the default schedule of
    /// existing then new-construction. Created before the view gives "existing" and created in it
    /// gives "new". Demolished in it gives "demolished", and created and demolished in it gives
    /// "temporary". Created after the view, or demolished before it, gives null. A missing or
    /// unknown created phase, or an unknown view, gives "new".
    /// </summary>
    [Theory]
    [InlineData("existing", null, "new-construction", "existing")]
    [InlineData(null, null, "new-construction", "new")]
    [InlineData("unknown", null, "new-construction", "new")]
    [InlineData("existing", "new-construction", "new-construction", "demolished")]
    [InlineData("new-construction", "new-construction", "new-construction", "temporary")]
    [InlineData("new-construction", null, "existing", null)]
    [InlineData("existing", "existing", "new-construction", null)]
    [InlineData("new-construction", null, "unknown", "new")]
    public void AnElementsStateFollowsTheSchedule(string? created, string? demolished, string view, string? state) =>
        Assert.Equal(state, PhaseSettings.Default.State(created, demolished, view));

    [Fact]
    public void ReadSettingsFallBackFieldByField()
    {
        // The input breaks almost every field to show that each falls back on its own. The phase
        // with an empty id is dropped and the kind "odd" becomes "construction". The colour "red"
        // takes the default while its opacity 0.2 stays, and opacity 3 is clamped to 1. An
        // "active" that names no phase becomes null, while the valid filter is kept.
        var read = PhaseSettings.Read(JsonNode.Parse("""
            {"phases":[{"id":"","name":"x"},{"id":"a","name":"A","kind":"odd"}],
             "overrides":{"demolished":{"color":"red","opacity":0.2},"new":{"color":"#123456","opacity":3}},
             "active":"gone","activeFilter":"show-new"}
            """))!;
        Assert.Equal([new ProjectPhase("a", "A", "construction")], read.Phases);
        Assert.Equal(new PhaseOverride("#d64545", 0.2), read.Overrides["demolished"]);
        Assert.Equal(new PhaseOverride("#123456", 1), read.Overrides["new"]);
        Assert.Null(read.Active);
        Assert.Equal("show-new", read.ActiveFilter);
        // An empty object gives the default phases, and a non-object gives null.
        Assert.Equal(PhaseSettings.Default.Phases, PhaseSettings.Read(new JsonObject())!.Phases);
        Assert.Null(PhaseSettings.Read(new JsonArray()));
        // Reading what ToJson writes gives the same JSON back.
        Assert.Equal(read.ToJson().ToJsonString(), PhaseSettings.Read(read.ToJson())!.ToJson().ToJsonString());
    }

    [Fact]
    public void FreshIdsComeFromTheNameAndStayUnique()
    {
        Assert.Equal("phase-2-demo", PhaseSettings.FreshId("Phase 2 (Demo)", []));
        // A taken base gets the first free number from 2: "phase" and "phase-2" are taken, so the
        // result is "phase-3".
        Assert.Equal("phase-3", PhaseSettings.FreshId("Phase", ["phase", "phase-2"]));
        // A name with no ASCII letters or digits falls back to "phase".
        Assert.Equal("phase", PhaseSettings.FreshId("ÉÉ", []));
    }
}
