/*
 * Drives the transport module's jobs through a Session opened together with the architecture
 * module, which supplies the storeys and slabs an elevator's shaft passes through. Place puts an
 * elevator at (2, 2) on the ground floor, merging any extra arguments into the job, and the tests
 * follow it through the openings it cuts, its quantities and geometry parts, plan marks, previews,
 * user styles and storey checks. The last test calls the En81 calculations directly.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Architecture;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Tests.Architecture;
using Zensaren.Transport;

namespace Zensaren.Tests.Transport;

/// <summary>The transport jobs through Session, with the architecture module for the floors the shaft cuts.</summary>
public class TransportJobsTests
{
    static Session Open() => ArchitectureSession.Open(new TransportModule());

    static string StoreyNamed(Session s, string name) => Spatial.Storeys(s.Model).First(x => x.Name == name).Id;

    static JsonArray Square(double x0, double y0, double x1, double y1) =>
        ArchitectureSession.Pts([x0, y0], [x1, y0], [x1, y1], [x0, y1]);

    static string Place(Session s, JsonObject? extra = null)
    {
        var a = new JsonObject { ["x"] = 2, ["y"] = 2, ["storeyId"] = StoreyNamed(s, "Ground floor") };
        // Each value is deep-cloned, since a JsonNode can belong to only one parent and moving it
        // from extra into a would throw.
        foreach (var kv in extra ?? []) a[kv.Key] = kv.Value?.DeepClone();
        return s.Run("transport.place", a).Id();
    }

    [Fact]
    public void PlacedElevatorCutsTheFloorsItPassesAndFollowsAnUpdate()
    {
        var s = Open();
        // A 10 by 10 slab on the first floor that the shaft at (2, 2) must pass through.
        string slab = s.Run("addSlab", new() { ["storeyId"] = StoreyNamed(s, "First floor"), ["points"] = Square(0, 0, 10, 10) }).Id();
        string lift = Place(s);

        // The elevator makes exactly one opening, and that opening voids this slab.
        var openings = TransportModule.OpeningsOf(s.Model, lift).ToList();
        Assert.Single(openings);
        Assert.Equal(slab, s.Model.RelatingOf(openings[0].Id, "IfcRelVoidsElement")!.Id);
        Assert.Equal("Medium passenger 630 kg, 1100 × 1400", s.Get(lift).Name);
        var q = s.Quantities(lift).SelectMany(x => x.Quantities).ToDictionary(x => x.Name, x => x.Value);
        // Reaching from the ground floor to the default top storey, the first floor, gives two
        // stops and a travel height of 3.
        Assert.Equal(2, q["Stops"]);
        Assert.Equal(3, q["TravelHeight"], 6);
        Assert.Equal(["shaft", "car", "counterweight", "machineRoom"], s.Geometry(lift)!.Parts.Select(x => x.Key));

        // A wider car widens the shaft, so its opening follows; a syncOpenings keeps it as it is.
        var before = openings[0].Attrs["contour"]!.ToJsonString();
        // A wider car and a hydraulic drive; the test then expects the opening's contour to change
        // and the machine room to sit "beside".
        s.Run("transport.update", new() { ["id"] = lift, ["attrs"] = new JsonObject { ["cabinWidth"] = 1.6, ["drive"] = "hydraulic" } });
        var after = TransportModule.OpeningsOf(s.Model, lift).Single();
        Assert.NotEqual(before, after.Attrs["contour"]!.ToJsonString());
        Assert.Equal("beside", s.Get(lift).Str("machineRoom"));
        // Re-syncing openings after the update leaves the contour as the update left it.
        s.Run("transport.syncOpenings", new());
        Assert.Equal(after.Attrs["contour"]!.ToJsonString(), TransportModule.OpeningsOf(s.Model, lift).Single().Attrs["contour"]!.ToJsonString());

        // Unknown fields are refused, and nothing is written.
        Assert.Throws<CommandException>(() => s.Run("transport.update", new() { ["id"] = lift, ["attrs"] = new JsonObject { ["colour"] = "red" } }));
        // An update addressed to the slab, which is not a transport element, is refused as well.
        Assert.Throws<CommandException>(() => s.Run("transport.update", new() { ["id"] = slab }));
    }

    [Fact]
    public void AnElevatorShowsOnThePlanOfEveryStoreyItCrosses()
    {
        var s = Open();
        string lift = Place(s);
        // The lift stands on the ground floor, yet the first-floor plan must list it among its
        // marks.
        s.Execute("view.create", new JsonObject { ["kind"] = "plan", ["storeyId"] = StoreyNamed(s, "First floor") }, out var v);
        Assert.Contains(s.Query("view.drawing", new JsonObject { ["id"] = v.Id() })!["marks"]!.AsArray(), m => (string?)m!["id"] == lift);
    }

    [Fact]
    public void PreviewShowsTheShaftAndTheEn81ChecksWithoutWriting()
    {
        var s = Open();
        string lift = Place(s);
        var p = s.Ask("transport.preview", new() { ["id"] = lift, ["attrs"] = new JsonObject { ["cabinWidth"] = 1.6, ["load"] = 630 } })!;
        // 1.6 × 1.4 = 2.24 m² asks for more than 630 kg: between 900 kg (2.20 m²) and 975 kg (2.35 m²).
        Assert.StartsWith("EN 81-20: a car of 2.24 m² needs a rated load of at least 9", (string)p["checks"]![0]!);
        // The suggested load is exactly what LoadForArea gives for the 2.24 m² car.
        Assert.Equal(En81.LoadForArea(1.6 * 1.4), (double)p["suggested"]!["load"]!);
        Assert.Equal(2, p["section"]!["levels"]!.AsArray().Count);
        // The preview wrote nothing: the stored car width is still 1.1.
        Assert.Equal(1.1, s.Get(lift).Num("cabinWidth"));

        // A preview given only a style returns an indicative answer whose summary has the tube's
        // outside diameter as a label and value pair.
        var v = s.Ask("transport.preview", new() { ["id"] = lift, ["style"] = "vacuum-933" })!;
        Assert.True((bool)v["indicative"]!);
        Assert.Contains(v["summary"]!.AsArray(), r => (string)r![0]! == "Tube, outside" && (string)r[1]! == "Ø 933 mm");
    }

    [Fact]
    public void OwnStyleIsSavedRenamedAndDeleted()
    {
        var s = Open();
        string a = Place(s), b = Place(s, new() { ["style"] = "home" });
        // The saved style's id starts with OwnPrefix, and the source elevator is now labelled with
        // the style's name.
        string id = (string)s.Run("transport.saveStyle", new() { ["id"] = a, ["name"] = "Lobby lift", ["attrs"] = new JsonObject { ["load"] = 800 } })!["styleId"]!;
        Assert.StartsWith(TransportModule.OwnPrefix, id);
        Assert.Equal("Lobby lift", TransportModule.KindLabel(s.Model, s.Get(a)));

        // Another elevator given the style takes its values.
        s.Run("transport.update", new() { ["id"] = b, ["style"] = id });
        Assert.Equal(800, s.Get(b).Num("load"));

        s.Run("transport.renameStyle", new() { ["styleId"] = id, ["name"] = "Hall lift" });
        // Renaming the style renames elevators that use it; the name keeps the 800 kg load after
        // the style name.
        Assert.StartsWith("Hall lift 800 kg", s.Get(b).Name);

        s.Run("transport.deleteStyle", new() { ["styleId"] = id });
        Assert.Empty(TransportModule.OwnStyles(s.Model));
        // Deleting the style clears b's "style" reference but keeps the values it had taken.
        Assert.Null(s.Get(b).Str("style"));
        Assert.Equal(800, s.Get(b).Num("load"));

        // A blank name is refused, and rename and delete on the deleted style are refused too.
        Assert.Throws<CommandException>(() => s.Run("transport.saveStyle", new() { ["id"] = a, ["name"] = " " }));
        Assert.Throws<CommandException>(() => s.Run("transport.renameStyle", new() { ["styleId"] = id, ["name"] = "x" }));
        Assert.Throws<CommandException>(() => s.Run("transport.deleteStyle", new() { ["styleId"] = id }));
    }

    [Fact]
    public void AnElevatorThatReachesNoHigherStoreyIsNotStored()
    {
        var s = Open();
        string lift = Place(s);
        // A top storey below the bottom one is refused, and the stored top storey stays the first
        // floor.
        var ex = Assert.Throws<CommandException>(() => s.Run("transport.update", new() { ["id"] = lift, ["attrs"] = new JsonObject { ["topStoreyId"] = StoreyNamed(s, "Foundations") } }));
        Assert.Contains("top storey", ex.Message);
        Assert.Equal(StoreyNamed(s, "First floor"), s.Get(lift).Str("topStoreyId"));
    }

    [Fact]
    public void AnElevatorMovedUpToItsTopStoreyIsNotStored()
    {
        var s = Open();
        string lift = Place(s);
        // Moving the bottom up to the top storey is refused, and the elevator stays on the ground
        // floor.
        var ex = Assert.Throws<CommandException>(() => s.Run("transport.update", new() { ["id"] = lift, ["bottomStoreyId"] = StoreyNamed(s, "First floor") }));
        Assert.Contains("top storey", ex.Message);
        Assert.Equal(StoreyNamed(s, "Ground floor"), Spatial.StoreyOf(s.Model, lift)!.Id);
    }

    [Fact]
    public void En81RatesLoadAndPersonsFromTheCar()
    {
        Assert.Equal(415, En81.LoadForArea(1.20));
        Assert.Equal(2700, En81.LoadForArea(5.32));
        Assert.Equal(1.40, En81.AreaForLoad(500), 9);
        // Persons takes load and car area: the same 630 kg gives 8 persons in a 1.66 m² car but 3
        // in a 0.6 m² car, so a small car lowers the count.
        Assert.Equal(8, En81.Persons(630, 1.66));
        Assert.Equal(3, En81.Persons(630, 0.6));
    }
}
