/*
 * Exercises the mep.* commands and queries in a session over drafting and MEP on the architecture
 * base: heating, electrical and gas systems, their nodes and runs, cable carriers, fan types,
 * symbol sets and plan tags. Each test opens its own session, and ids taken from one reply feed
 * the next call. Most steps check a resulting structure or that the command refuses invalid input
 * with a CommandException.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Drafting;
using Zensaren.Mep;
using Zensaren.Platform;
using Zensaren.Tests.Architecture;

namespace Zensaren.Tests.Mep;

public class MepJobsTests
{
    static Session Open() => ArchitectureSession.Open(new DraftingModule(), new MepModule());
    /// <summary>
    /// Run executes a command and Ask a query. Both add the "mep." prefix, so tests pass bare
    /// names.
    /// </summary>
    static JsonNode? Run(Session s, string c, JsonObject a) => s.Run("mep." + c, a);
    static JsonNode? Ask(Session s, string q, JsonObject a) => s.Ask("mep." + q, a);
    /// <summary>
    /// A point is a two-element JSON array [x, y].
    /// </summary>
    static JsonArray P(double x, double y) => new(x, y);

    [Fact]
    public void PlacedSystemIsANetworkWithItsRunTiedAtBothEnds()
    {
        var s = Open();
        // One call creates the system, a source node at (0,0), an endpoint toward (4,3) and the
        // run between them. The reply carries all their ids.
        var r = Run(s, "placeSystem", new() { ["service"] = "heating", ["x"] = 0.0, ["y"] = 0.0, ["to"] = P(4, 3) })!;
        var sys = (string)r["id"]!;
        var run = (string)r["runId"]!;
        var net = Ask(s, "network", new() { ["systemId"] = sys })!.AsArray()[0]!;
        // The network has two nodes and one run, starting at the source and ending at the
        // endpoint.
        Assert.Equal(2, net["nodes"]!.AsArray().Count);
        var line = net["runs"]!.AsArray().Single()!;
        Assert.Equal((string)r["endpointId"]!, (string)line["end"]!["nodeId"]!);
        Assert.Equal((string)r["sourceId"]!, (string)line["start"]!["nodeId"]!);
        // One bend, counted twice on a two-pipe run.
        Assert.Equal(2, (int)Ask(s, "fittings", new() { ["systemId"] = sys })!["bends"]!);

        // The handle at (2,0) adds one point to the run, giving four.
        Run(s, "addHandle", new() { ["runId"] = run, ["x"] = 2.0, ["y"] = 0.0 });
        Assert.Equal(4, Runs.Points(s.Get(run)).Count);
        var systems = Ask(s, "systems", new())!.AsArray();
        // The system still counts one run, so adding a handle does not split it.
        Assert.Equal(1, (int)systems[0]!["runs"]!);
        // No open port is a run end, so both ends of the run stay tied.
        Assert.DoesNotContain(Ask(s, "openPorts", new() { ["systemId"] = sys })!.AsArray(),
            p => (string)p!["kind"]! == "run");
    }

    [Fact]
    public void SystemIsCreatedChangedAndANodeJoinsAndConnects()
    {
        var s = Open();
        // The system's default size of 0.025 is what the connected run takes on below.
        var sys = Run(s, "createSystem", new() { ["service"] = "heating", ["defaults"] = new JsonObject { ["size"] = 0.025 } }).Id();
        Run(s, "updateSystem", new() { ["id"] = sys, ["name"] = "CV", ["coverage"] = "all" });
        Assert.Equal("CV", s.Get(sys).Name);
        // "all" is accepted as coverage, while "some" is refused.
        Assert.Throws<CommandException>(() => Run(s, "updateSystem", new() { ["id"] = sys, ["coverage"] = "some" }));

        Run(s, "placeNode", new() { ["systemId"] = sys, ["role"] = "boiler", ["x"] = 0.0, ["y"] = 0.0 });
        // connect makes the command lay a run to the new radiator and return its id.
        var rad = Run(s, "placeNode", new() { ["systemId"] = sys, ["role"] = "radiator", ["x"] = 5.0, ["y"] = 2.0, ["connect"] = true })!;
        Assert.NotNull(rad["runId"]);
        Assert.Equal(0.025, Runs.SettingOf(s.Model, s.Get((string)rad["runId"]!)).Size);

        var other = Run(s, "createSystem", new() { ["service"] = "coldWater" }).Id();
        // The test expects closeLoop to refuse a fresh cold-water system.
        Assert.Throws<CommandException>(() => Run(s, "closeLoop", new() { ["systemId"] = other }));
    }

    [Fact]
    public void AValveDroppedOnARunLeavesItsBranchOnThePieceItNames()
    {
        var s = Open();
        // The trunk runs straight from (0,0) to (6,0).
        var r = Run(s, "placeSystem", new() { ["service"] = "heating", ["x"] = 0.0, ["y"] = 0.0, ["to"] = P(6, 0) })!;
        var (sys, trunk) = ((string)r["id"]!, (string)r["runId"]!);
        // The radiator at (4.1,3) is connected, and the test then reads the branch's start as an
        // end on the trunk.
        var branch = (string)Run(s, "placeNode", new() { ["systemId"] = sys, ["role"] = "radiator", ["x"] = 4.1, ["y"] = 3.0, ["connect"] = true })!["runId"]!;
        // The valve's inlet stops the first piece short of the branch.
        Run(s, "placeNode", new() { ["systemId"] = sys, ["role"] = "valve", ["x"] = 4.091, ["y"] = -0.175, ["onRunId"] = trunk });
        // The branch's start must name a piece whose length covers its station, within 1e-6.
        var on = Runs.EndOf(s.Model, s.Get(branch), "start")!;
        Assert.InRange(on.Station, 0, Pipes.Length(Runs.Points(s.Get(on.RunId!))) + 1e-6);
        var pts = Runs.Points(s.Get(branch));
        // Consecutive branch points are more than 1e-6 apart, so the valve left no zero-length
        // segment.
        Assert.All(pts.Zip(pts.Skip(1)), q => Assert.True((q.First - q.Second).Length > 1e-6));
    }

    [Fact]
    public void CarriersAreTypedDrawnJoinedAndFilled()
    {
        var s = Open();
        var type = Run(s, "createCarrierType", new() { ["kind"] = "ladder", ["name"] = "Ladder 200" }).Id();
        Run(s, "updateCarrierType", new() { ["id"] = type, ["spec"] = new JsonObject { ["width"] = 0.3 } });
        var trunk = Run(s, "drawCarrier", new() { ["typeId"] = type, ["points"] = new JsonArray(P(0, 0), P(6, 0)) }).Id();
        var leg = Run(s, "drawCarrier", new() { ["typeId"] = type, ["points"] = new JsonArray(P(3, 0.1), P(3, 4)) }).Id();
        // The leg starts at (3,0.1), just off the trunk, and connecting it records the trunk as
        // its start's carrier.
        Run(s, "connectCarrier", new() { ["id"] = leg, ["end"] = "start", ["carrierId"] = trunk });
        Assert.Equal(trunk, CableCarriers.EndOf(s.Model, s.Get(leg), "start")!.CarrierId);
        // The reverse join, the trunk's end onto the leg, is refused.
        Assert.Throws<CommandException>(() => Run(s, "connectCarrier", new() { ["id"] = trunk, ["end"] = "end", ["carrierId"] = leg }));
        Run(s, "disconnectCarrier", new() { ["id"] = leg, ["end"] = "start" });
        Assert.Null(CableCarriers.EndOf(s.Model, s.Get(leg), "start"));

        Run(s, "setCarrierLevels", new() { ["id"] = trunk, ["levels"] = new JsonArray(2.4, 3.0) });
        // Setting three points on a trunk that had two levels leaves three levels, so the levels
        // follow the point count.
        Run(s, "setCarrierPoints", new() { ["id"] = trunk, ["points"] = new JsonArray(P(0, 0), P(6, 0), P(6, 2)) });
        Assert.Equal(3, s.Get(trunk).Attrs["levels"]!.AsArray().Count);

        var sys = Run(s, "placeSystem", new() { ["service"] = "electrical", ["x"] = 0.0, ["y"] = 1.0, ["to"] = P(5, 1) })!;
        var cable = (string)sys["runId"]!;
        // The electrical run is put on the trunk, and carrierFill then counts one cable.
        Run(s, "setCableCarrier", new() { ["carrierId"] = trunk, ["ids"] = new JsonArray(cable) });
        var fill = Ask(s, "carrierFill", new() { ["id"] = trunk })!;
        Assert.Equal(1, (int)fill["count"]!);
        var other = Run(s, "createCarrierType", new() { ["kind"] = "perforated" }).Id();
        // An existing carrier can be retyped to a carrier type of another kind.
        Run(s, "setCarrierType", new() { ["typeId"] = other, ["ids"] = new JsonArray(leg) });
        Assert.Equal(other, CableCarriers.TypeOf(s.Model, s.Get(leg))!.Id);

        // A two-point link joined to trunks at two levels keeps each end on its own trunk.
        var low = Run(s, "drawCarrier", new() { ["typeId"] = type, ["points"] = new JsonArray(P(0, 10), P(6, 10)) }).Id();
        var high = Run(s, "drawCarrier", new() { ["typeId"] = type, ["points"] = new JsonArray(P(0, 14), P(6, 14)) }).Id();
        Run(s, "setCarrierLevels", new() { ["id"] = high, ["levels"] = new JsonArray(3.0, 3.0) });
        var link = Run(s, "drawCarrier", new() { ["typeId"] = type, ["points"] = new JsonArray(P(3, 10.1), P(3, 13.9)) }).Id();
        Run(s, "connectCarrier", new() { ["id"] = link, ["end"] = "start", ["carrierId"] = low });
        Run(s, "connectCarrier", new() { ["id"] = link, ["end"] = "end", ["carrierId"] = high });
        Assert.Equal([CableCarriers.Levels(s.Get(low))[0], 3.0], CableCarriers.Followed(s.Model, s.Get(link)).Levels);
    }

    [Fact]
    public void FanTypeIsMadePlacedAndDucted()
    {
        var s = Open();
        Assert.NotNull(Ask(s, "fanPreview", new() { ["kind"] = "ceilingDuct" }));
        // fanPreview already answers for a kind before any fan type exists.
        var type = Run(s, "createFanType", new() { ["kind"] = "ceilingDuct", ["name"] = "Bathroom fan" }).Id();
        Run(s, "updateFanType", new() { ["id"] = type, ["name"] = "Bath fan" });
        var copy = Run(s, "duplicateFanType", new() { ["id"] = type }).Id();
        // A duplicate takes the source's current name with " copy" appended.
        Assert.Equal("Bath fan copy", s.Get(copy).Name);
        var fan = Run(s, "placeFan", new() { ["typeId"] = type, ["x"] = 2.0, ["y"] = 2.0 }).Id();
        // A placed ceilingDuct fan can switch to the copy, which is also ceilingDuct.
        Run(s, "setFanType", new() { ["typeId"] = copy, ["ids"] = new JsonArray(fan) });
        var duct = Run(s, "fanDuct", new() { ["id"] = fan, ["x"] = 6.0, ["y"] = 2.0 })!;
        // The duct fanDuct returns is an ordinary MEP run.
        Assert.True(Runs.IsRun(s.Get((string)duct["ductId"]!)));
        var wall = Run(s, "createFanType", new() { ["kind"] = "wallAxial" }).Id();
        // Switching the same fan to a wallAxial type is refused.
        Assert.Throws<CommandException>(() => Run(s, "setFanType", new() { ["typeId"] = wall, ["ids"] = new JsonArray(fan) }));
    }

    [Fact]
    public void SymbolSetIsMadeChangedChosenAndDeleted()
    {
        var s = Open();
        var set = Run(s, "createSymbolSet", new() { ["name"] = "Office" }).Id();
        Run(s, "updateSymbolSet", new() { ["id"] = set, ["name"] = "Office 2" });
        Run(s, "setSymbolSet", new() { ["id"] = set });
        // setRoleSymbol is given only a set and a role.
        Run(s, "setRoleSymbol", new() { ["setId"] = set, ["role"] = "radiator" });
        var sets = Ask(s, "symbolSets", new() { ["previews"] = false })!;
        Assert.Contains("Office 2", sets.ToJsonString());
        // A set that draws nothing of its own has nothing to export.
        Assert.Throws<CommandException>(() => Ask(s, "exportSymbolSet", new() { ["id"] = set }));
        Run(s, "deleteSymbolSet", new() { ["id"] = set });
        // The deleted set's id no longer appears quoted anywhere in the listing.
        Assert.DoesNotContain("\"" + set + "\"", Ask(s, "symbolSets", new() { ["previews"] = false })!.ToJsonString());
    }

    [Fact]
    public void GasMainIsLaidAndAMeterBoxTakesItsServiceConnection()
    {
        var s = Open();
        // Laying a main also creates its system, whose id comes back as systemId.
        var main = Run(s, "mainAlong", new() { ["points"] = new JsonArray(P(0, -5), P(20, -5)) })!;
        var sys = (string)main["systemId"]!;
        var box = Run(s, "placeNode", new() { ["systemId"] = sys, ["role"] = "meterBox", ["x"] = 8.0, ["y"] = 0.0 }).Id();
        var conn = Run(s, "serviceConnection", new() { ["mainId"] = (string)main["id"]!, ["toNodeId"] = box })!;
        var pipe = s.Get((string)conn["id"]!);
        // The service connection starts at the tee it returns and ends at the meter box.
        Assert.Equal((string)conn["teeId"]!, Runs.EndOf(s.Model, pipe, "start")!.NodeId);
        Assert.Equal(box, Runs.EndOf(s.Model, pipe, "end")!.NodeId);
        // Two runs of the system remain besides the service connection.
        Assert.Equal(2, Runs.Of(s.Model, sys).Count(r => r.Str("objectType") != "Service connection") );

        var heating = Run(s, "createSystem", new() { ["service"] = "heating" }).Id();
        // A node already in the gas system cannot join a heating system.
        Assert.Throws<CommandException>(() => Run(s, "joinSystem", new() { ["systemId"] = heating, ["nodeId"] = box }));
    }

    [Fact]
    public void PlanTakesTagsAndCoverage()
    {
        var s = Open();
        // The system is placed on the storey that the plan view below shows.
        Run(s, "placeSystem", new() { ["service"] = "heating", ["storeyId"] = s.Storey(), ["x"] = 0.0, ["y"] = 0.0, ["to"] = P(4, 3) });
        var view = s.Run("view.create", new() { ["kind"] = "plan", ["storeyId"] = s.Storey(), ["name"] = "GF" }).Id();
        // Tagging reports how many items it tagged, and the test needs at least one.
        Assert.True((int)Run(s, "tagSystem", new() { ["viewId"] = view })!["tagged"]! > 0);
        // setCoverage returns the id of the element that now holds mepCoverage.
        var id = Run(s, "setCoverage", new() { ["viewId"] = view, ["mode"] = "none" }).Id();
        Assert.Equal("none", s.Get(id).Str("mepCoverage"));
        // "none" is accepted as a mode, while "half" is refused.
        Assert.Throws<CommandException>(() => Run(s, "setCoverage", new() { ["viewId"] = view, ["mode"] = "half" }));
    }
}
