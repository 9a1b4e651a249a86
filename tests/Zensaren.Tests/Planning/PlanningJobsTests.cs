/*
 * Drives the planning commands and queries through a real Session that has the phases and planning
 * modules loaded, the same way the engine loads them. Every call goes through the small helpers,
 * which add the "planning." prefix and unwrap the replies. Each test opens its own session, so no
 * state is shared between tests. The tests cover linking and timing, tree edits, XML and xlsx
 * export, the generator and its styles, progress and resources, the timeline, and tasks tied to
 * walls from an architecture session.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Model;
using Zensaren.Phases;
using Zensaren.Planning;
using Zensaren.Platform;
using Zensaren.Tests.Architecture;

namespace Zensaren.Tests.Planning;

/// <summary>The planning jobs through Session with the planning module registered, as the engine joins it.</summary>
public class PlanningJobsTests
{
    /// <summary>
    /// The session must get New() before it can take any command, because commands act on the
    /// current project; the manifest lists the same modules that the catalog is built from.
    /// </summary>
    static Session Open()
    {
        var s = new Session(ModuleCatalog.Create([new PhasesModule(), new PlanningModule()]), new ProductManifest("test", "Test", ["core", "phases", "planning"]));
        s.New();
        return s;
    }

    /// <summary>
    /// Execute hands back its reply through an out value, so this helper turns that into a return
    /// value; commands that send nothing back give null.
    /// </summary>
    static JsonNode? Run(Session s, string command, JsonObject a)
    {
        s.Execute("planning." + command, a, out var r);
        return r;
    }

    /// <summary>
    /// A missing argument object becomes an empty one, so queries that take no arguments can be
    /// called with just their name.
    /// </summary>
    static JsonNode? Ask(Session s, string query, JsonObject? a = null) => s.Query("planning." + query, a ?? []);

    /// <summary>
    /// Gives back the new task's id from the addTask reply; the duration is a whole number of days.
    /// </summary>
    static string Add(Session s, string name, int days) =>
        (string)Run(s, "addTask", new JsonObject { ["name"] = name, ["duration"] = days })!["id"]!;

    /// <summary>
    /// Single throws unless exactly one planned row has this task id, so a missing or duplicated
    /// entry makes the test fail here.
    /// </summary>
    static JsonObject Planned(Session s, string id) =>
        Ask(s, "schedule")!["planned"]!.AsArray().OfType<JsonObject>().Single(x => (string?)x["task"] == id);

    [Fact]
    public void TasksAreAddedLinkedAndTimedOnTheSchedule()
    {
        var s = Open();
        Run(s, "createSchedule", []);
        var a = Add(s, "Foundations", 5);
        var b = Add(s, "Walls", 3);
        Run(s, "link", new JsonObject { ["pred"] = a, ["succ"] = b });
        var pa = Planned(s, a);
        var pb = Planned(s, b);
        // The two dates are compared ordinally as text, so this check only holds while both values
        // share one format in which text order matches time order.
        Assert.True(string.CompareOrdinal((string)pb["plannedStart"]!, (string)pa["plannedFinish"]!) > 0);
        // Only tasks not yet linked to the one looked at are offered.
        Assert.Equal([a, b], Ask(s, "unlinked", new JsonObject { ["link"] = Add(s, "Roof", 2) })!["tasks"]!.AsArray().Select(x => (string)x!));

        // A link back would make a loop.
        Assert.Throws<CommandException>(() => Run(s, "link", new JsonObject { ["pred"] = b, ["succ"] = a }));

        // The refused reverse link left nothing behind, so exactly one sequence relation exists
        // and Single can pick it.
        var link = s.Model.Relations.Single(r => r.Class == "IfcRelSequence").Id;
        // The relation is given in lower case, and the next assert expects the stored type to be
        // "SS", which shows that the command normalises the case.
        Run(s, "updateLink", new JsonObject { ["link"] = link, ["relation"] = "ss", ["lag"] = 1 });
        Assert.Equal("SS", (string?)s.Model.GetRelation(link)!.Attrs!["type"]);
        // unlink finds the link by its predecessor and successor pair rather than by the relation
        // id used just above.
        Run(s, "unlink", new JsonObject { ["pred"] = a, ["succ"] = b });
        Assert.DoesNotContain(s.Model.Relations, r => r.Class == "IfcRelSequence");
    }

    [Fact]
    public void AChainLinksEveryTaskBetweenTheTwoAndPredecessorsAreSetFromText()
    {
        var s = Open();
        var ids = new[] { Add(s, "A", 1), Add(s, "B", 1), Add(s, "C", 1) };
        // Here pred and succ are row numbers, not ids, so rows 1 to 3 become the chain A→B and
        // B→C, which is two links, matching the expected count of 2.
        var made = Run(s, "linkChain", new JsonObject { ["pred"] = 1, ["succ"] = 3 });
        Assert.Equal(2, (int)made!["created"]!);
        // Setting predecessors from text replaces the ones the task already had: after this, C's
        // only incoming link is from row 1 (A), and the B→C link from the chain is gone.
        Run(s, "setPredecessors", new JsonObject { ["task"] = ids[2], ["text"] = "1FS+2" });
        var into = s.Model.Relations.Where(r => r.Class == "IfcRelSequence" && r.Related.Contains(ids[2])).ToList();
        Assert.Equal(ids[0], Assert.Single(into).Relating);
        // With only three rows, row 9 does not exist, so the text is refused.
        Assert.Throws<CommandException>(() => Run(s, "setPredecessors", new JsonObject { ["task"] = ids[2], ["text"] = "9" }));
    }

    [Fact]
    public void TasksAreMovedIndentedOutdentedAndDeleted()
    {
        var s = Open();
        var a = Add(s, "A", 1);
        var b = Add(s, "B", 1);
        // Indenting B makes the row above it, A, its parent.
        Run(s, "indent", new JsonObject { ["task"] = b });
        Assert.Equal(a, s.Model.Get(b)!.Str("parent"));
        // B is A's child, so putting A under B would make a loop in the tree, and the move is
        // refused.
        Assert.Throws<CommandException>(() => Run(s, "moveTask", new JsonObject { ["task"] = a, ["row"] = 1, ["parent"] = b }));
        Run(s, "outdent", new JsonObject { ["task"] = b });
        Assert.Null(s.Model.Get(b)!.Str("parent"));
        // Rows count from 1: moving B to row 1 puts it first, which gives the order B, A checked
        // below.
        Run(s, "moveTask", new JsonObject { ["task"] = b, ["row"] = 1 });
        Assert.Equal(["B", "A"], Ask(s, "schedule")!["planned"]!.AsArray().Select(x => (string)x!["name"]!));
        // Both tasks are removed in one call, leaving no IfcTask at all.
        Run(s, "deleteTasks", new JsonObject { ["tasks"] = new JsonArray(a, b) });
        Assert.Empty(s.Model.OfClass("IfcTask"));
    }

    [Fact]
    public void MsProjectXmlGoesOutAndComesBackIn()
    {
        var s = Open();
        var a = Add(s, "Excavation", 4);
        var b = Add(s, "Concrete", 2);
        Run(s, "link", new JsonObject { ["pred"] = a, ["succ"] = b });
        var xml = (string)Ask(s, "exportMsp")!["text"]!;
        Assert.Contains("http://schemas.microsoft.com/project", xml);
        Assert.Contains("<Name>Concrete</Name>", xml);

        // The import goes into a second, fresh session, so what comes in has to come from the XML
        // alone.
        var t = Open();
        Run(t, "importMsp", new JsonObject { ["xml"] = xml, ["mode"] = "new" });
        // The imported tasks are ordered by their "order" number, defaulting to 0, so the check
        // can compare the row order that came back.
        Assert.Equal(["Excavation", "Concrete"], t.Model.OfClass("IfcTask").OrderBy(e => e.Num("order", 0)).Select(e => e.Name));
        // The link from the first session comes back in as a single sequence relation.
        Assert.Single(t.Model.Relations, r => r.Class == "IfcRelSequence");

        // The workbook arrives as base64 text; an xlsx file is a zip archive, so its first byte is
        // 'P'.
        var xlsx = Convert.FromBase64String((string)Ask(s, "exportXlsx")!["xlsx"]!);
        Assert.Equal((byte)'P', xlsx[0]);
    }

    [Fact]
    public void AnImportedTaskWhosePartIsANumberComesInWithoutAPart()
    {
        // The task's extended attribute holds a part that is a JSON number, not text, and the test
        // expects it to be dropped on import.
        var xml = """
            <Project xmlns="http://schemas.microsoft.com/project"><Tasks><Task><UID>1</UID><ID>1</ID><Name>Walls</Name><Duration>PT24H0M0S</Duration>
            <ExtendedAttribute><FieldID>188743731</FieldID><Value>{"part":3}</Value></ExtendedAttribute></Task></Tasks></Project>
            """;
        var s = Open();
        Run(s, "importMsp", new JsonObject { ["xml"] = xml, ["mode"] = "new" });
        var task = Assert.Single(s.Model.OfClass("IfcTask"));
        Assert.Equal("Walls", task.Name);
        // The number is not turned into text, so the task comes in with no part.
        Assert.Null(task.Str("part"));
    }

    [Fact]
    public void TheGeneratorBuildsTheScheduleAndItsStylesAreKept()
    {
        var s = Open();
        Assert.NotNull(Ask(s, "generatorOptions")!["spec"]);
        Assert.NotNull(Ask(s, "preview")!["spec"]);
        // The reply counts the tasks that were generated, and the given start date becomes the
        // schedule's start.
        var made = Run(s, "generate", new JsonObject { ["start"] = "2027-03-01" })!;
        Assert.True((int)made["tasks"]! > 0);
        Assert.Equal("2027-03-01", (string?)Ask(s, "schedule")!["start"]);
        var style = (string)Run(s, "saveScheduleStyle", new JsonObject { ["name"] = "Mine" })!["styleId"]!;
        Run(s, "renameScheduleStyle", new JsonObject { ["styleId"] = style, ["name"] = "Ours" });
        Run(s, "deleteScheduleStyle", new JsonObject { ["styleId"] = style });
        // The first delete already removed the style, so deleting it again is refused.
        Assert.Throws<CommandException>(() => Run(s, "deleteScheduleStyle", new JsonObject { ["styleId"] = style }));
        // The test pins how many rows the indicative norms load.
        Assert.Equal(17, (int)Run(s, "useIndicativeNorms", [])!["rows"]!);
        Run(s, "clearNorms", []);
    }

    [Fact]
    public void ProgressBaselineAndResourcesAreKeptOnTheSchedule()
    {
        var s = Open();
        var a = Add(s, "Slab", 4);
        var b = Add(s, "Columns", 2);
        Run(s, "link", new JsonObject { ["pred"] = a, ["succ"] = b });
        // The baseline counts the two tasks that are on the schedule.
        Assert.Equal(2, (int)Run(s, "saveBaseline", [])!["tasks"]!);
        Run(s, "setProgress", new JsonObject { ["id"] = a, ["complete"] = 50 });
        // The progress table is sent as base64 of UTF-8 CSV in the data argument; its single data
        // row changes one task.
        var csv = "ID,% complete\n2,100\n";
        Assert.Equal(1, (int)Run(s, "importProgress", new JsonObject { ["data"] = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(csv)) })!["changed"]!);

        // The assignment is kept on the resource, where the resources query and levelling read it.
        var crew = (string)Run(s, "addResource", new JsonObject { ["kind"] = "labour", ["name"] = "Crew", ["capacity"] = 1 })!["id"]!;
        // Even though task names only A, the map gives B as well, and the resources query then
        // shows two assignments on the crew.
        Run(s, "assignResource", new JsonObject { ["resource"] = crew, ["task"] = a, ["map"] = new JsonObject { [a] = 1, [b] = 1 } });
        Assert.Equal(2, Ask(s, "resources")!["resources"]![0]!["assign"]!.AsArray().Count);
        // Levelling replies with a "moved" list; the test only checks that it is there.
        Assert.NotNull(Run(s, "level", [])!["moved"]);
        Run(s, "clearLevelling", []);
        // An unknown resource kind is refused.
        Assert.Throws<CommandException>(() => Run(s, "addResource", new JsonObject { ["kind"] = "robot" }));
    }

    [Fact]
    public void TheTimelineShowsTheStateAtADateAndTheGanttGoesOnASheet()
    {
        var s = Open();
        var a = Add(s, "Slab", 4);
        var timeline = Ask(s, "timeline")!;
        // Asking for the state on the timeline's first day already includes the only task.
        var at = Ask(s, "stateAt", new JsonObject { ["date"] = (string)timeline["start"]! })!;
        Assert.Contains(a, at["tasks"]!.AsArray().Select(x => (string)x!));
        Run(s, "setSimulation", new JsonObject { ["layers"] = true });
        // One Gantt sheet is made, so exactly one id comes back.
        Assert.Single(Run(s, "ganttSheet", [])!["ids"]!.AsArray());
        Assert.NotEmpty(Ask(s, "holidays")!["dates"]!.AsArray());
    }

    [Fact]
    public void WallsAssignedToATaskAreItsElements()
    {
        // An architecture session is used because addWall is needed; the phases and planning
        // modules are added to it.
        var s = ArchitectureSession.Open(new PhasesModule(), new PlanningModule());
        // Two parallel walls, each 6 long, at y = 0 and y = 4; the ids are kept in the order they
        // were made.
        var walls = new[] { 0.0, 4.0 }.Select(y => s.Run("addWall", new JsonObject { ["x1"] = 0, ["y1"] = y, ["x2"] = 6, ["y2"] = y }).Id()).ToArray();
        var task = Add(s, "Walls", 3);
        Run(s, "assign", new JsonObject { ["task"] = task, ["elements"] = new JsonArray(walls[0], walls[1]) });
        // Asking for the "class" field gives one summary per task; with two walls assigned, its
        // count is 2.
        var of = Ask(s, "tasksOf", new JsonObject { ["fields"] = new JsonArray("class") })!["tasks"]!.AsArray().Single()!;
        Assert.Equal(2, (int)of["fields"]!["class"]!["count"]!);
        // The elements come back in the same order in which they were assigned.
        Assert.Equal(walls, Ask(s, "scheduleOf")!["tasks"]!.AsArray().Single()!["elements"]!.AsArray().Select(x => (string)x!));
    }

    [Fact]
    public void ThePlannersFieldQueriesAnswerForTasksLinkedToWalls()
    {
        var s = ArchitectureSession.Open(new PhasesModule(), new PlanningModule());
        var walls = new[] { 0.0, 4.0 }.Select(y => s.Run("addWall", new JsonObject { ["x1"] = 0, ["y1"] = y, ["x2"] = 6, ["y2"] = y }).Id()).ToArray();
        // The "class" column is set on the Gantt first, so the rows from scheduleOf carry that
        // field, as the last assert needs.
        Run(s, "updateSchedule", new JsonObject { ["gantt"] = new JsonObject { ["columns"] = new JsonArray("class") } });
        var tasks = new[] { Add(s, "South wall", 3), Add(s, "North wall", 2) };
        // Task i gets wall i, so each task has exactly one wall.
        for (var i = 0; i < 2; i++) Run(s, "updateTask", new JsonObject { ["task"] = tasks[i], ["add"] = new JsonArray(walls[i]) });

        var values = Ask(s, "tasksOf", new JsonObject { ["fields"] = new JsonArray("task.name", "class") })!["tasks"]!.AsArray();
        Assert.Equal(["South wall", "North wall"], values.Select(t => (string)t!["fields"]!["task.name"]!["value"]!));
        Assert.All(values, t => Assert.Equal("Wall", (string?)t!["fields"]!["class"]!["value"]));
        // The Gantt's rows carry each task's walls and the values of its columns.
        var rows = Ask(s, "scheduleOf")!["tasks"]!.AsArray();
        // Each row's single element is its own wall, in task order.
        Assert.Equal(walls, rows.Select(t => (string)t!["elements"]!.AsArray().Single()!));
        Assert.All(rows, t => Assert.Equal("Wall", (string?)t!["fields"]!["class"]));
    }
}
