/*
 * Covers joinery, takeoff and field schedules, all built on one wall with a door and a window.
 * Each test creates a schedule with createSchedule and changes its rows, columns, cells, charts or
 * template through commands. The result is read back as semicolon-separated text through Csv, or
 * through the layout, template and spreadsheet queries.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Platform;
using static Zensaren.Tests.Architecture.ArchitectureSession;

namespace Zensaren.Tests.Architecture;

public class SchedulesTests
{
    /// <summary>
    /// Builds the model every test here starts from: an 8 m wall with a door at 2 m and a 1.2 × 1.4
    /// window at 5 m.
    /// </summary>
    static Session Joinery()
    {
        var s = Open();
        var w = s.Run("addWall", new JsonObject { ["storeyId"] = s.Storey(), ["x1"] = 0, ["y1"] = 0, ["x2"] = 8, ["y2"] = 0 }).Id();
        s.Run("addDoor", new JsonObject { ["wallId"] = w, ["along"] = 2 });
        s.Run("addWindow", new JsonObject { ["wallId"] = w, ["along"] = 5, ["sill"] = 0.9, ["width"] = 1.2, ["height"] = 1.4 });
        return s;
    }

    /// <summary>
    /// The trailing newline is trimmed before splitting, so the array holds no empty last entry.
    /// </summary>
    static string[] Csv(Session s, string id) => ((string)s.Ask("schedule.csv", new JsonObject { ["id"] = id })!).TrimEnd('\n').Split('\n');

    [Fact]
    public void AJoineryScheduleListsTheTypesAndTakesRowsColumnsAndCells()
    {
        var s = Joinery();
        // With no kind given, createSchedule makes a joinery schedule named "Joinery schedule",
        // whose header starts with Mark, Name and sizes in millimetres. The 1.2 × 1.4 window
        // therefore shows as 1200 and 1400.
        var sc = s.Run("createSchedule", new JsonObject()).Id();
        Assert.Equal("Joinery schedule", s.Get(sc).Name);
        var lines = Csv(s, sc);
        Assert.StartsWith("Mark;Name;Width (mm);Height (mm)", lines[0]);
        Assert.Contains(lines, l => l.StartsWith("W;") && l.Contains(";1200;1400;"));
        Assert.Contains(lines, l => l.StartsWith("D;"));
        // The layout has two entries, matching the D and W lines.
        Assert.Equal(2, s.Ask("schedule.layout", new JsonObject { ["id"] = sc })!["entries"]!.AsArray().Count);

        var row = (string)s.Run("addScheduleRow", new JsonObject { ["id"] = sc, ["label"] = "Supplier" })!["rowId"]!;
        var col = (string)s.Run("addScheduleColumn", new JsonObject { ["id"] = sc, ["label"] = "X1" })!["column"]!;
        // An added row shows up as a column in the CSV, since the header ends with Supplier, and
        // an added column shows up as a last line labelled X1. The cell where they cross holds
        // Acme.
        s.Run("scheduleCell", new JsonObject { ["id"] = sc, ["entry"] = col, ["row"] = row, ["text"] = "Acme" });
        lines = Csv(s, sc);
        Assert.EndsWith(";Supplier", lines[0]);
        Assert.Equal("X1", lines[^1].Split(';')[0]);
        Assert.Equal("Acme", lines[^1].Split(';')[^1]);
        s.Run("renameScheduleColumn", new JsonObject { ["id"] = sc, ["column"] = col, ["label"] = "X2" });
        Assert.StartsWith("X2;", Csv(s, sc)[^1]);
        s.Run("removeScheduleRow", new JsonObject { ["id"] = sc, ["rowId"] = row });
        s.Run("removeScheduleColumn", new JsonObject { ["id"] = sc, ["column"] = col });
        // Once both are removed, the CSV is back to the header plus the D and W lines, and the
        // cells attribute is gone.
        Assert.Equal(3, Csv(s, sc).Length);
        Assert.Null(s.Get(sc).Attrs["cells"]);

        s.Run("updateSchedule", new JsonObject { ["id"] = sc, ["name"] = "Doors and windows", ["scale"] = 100 });
        Assert.Equal("Doors and windows", s.Get(sc).Name);
        // Scale 0 is refused. A manual row on a joinery schedule and an unknown kind also throw.
        Assert.Throws<CommandException>(() => s.Run("updateSchedule", new JsonObject { ["id"] = sc, ["scale"] = 0 }));
        Assert.Throws<CommandException>(() => s.Run("addScheduleManualRow", new JsonObject { ["id"] = sc }));
        Assert.Throws<CommandException>(() => s.Run("createSchedule", new JsonObject { ["kind"] = "nonesuch" }));
        // A spreadsheet is a zip.
        Assert.Equal("PK", System.Text.Encoding.ASCII.GetString(Convert.FromBase64String((string)s.Ask("schedule.xlsx", new JsonObject { ["id"] = sc })!), 0, 2));
    }

    [Fact]
    public void ATakeoffCountsEachClassAndTakesManualRowsAndCharts()
    {
        var s = Joinery();
        Assert.Contains(s.Ask("schedule.kinds")!.AsArray(), k => (string)k!["kind"]! == "takeoff");
        // The takeoff offers three classes for this model.
        Assert.Equal(3, s.Ask("schedule.takeoffClasses")!.AsArray().Count);
        var tk = s.Run("createSchedule", new JsonObject { ["kind"] = "takeoff" }).Id();
        var lines = Csv(s, tk);
        // The total equals the wall row except in two places: the count is 3 against 1, and in the
        // fifth column 27.57 − 24.00 = 3.57 comes from the other rows.
        Assert.Equal("Total;;3;8.00;27.57;24.00;6.840;6.840", lines[^1]);
        Assert.Contains("Wall;Brick wall 285;1;8.00;24.00;24.00;6.840;6.840", lines);

        var m = (string)s.Run("addScheduleManualRow", new JsonObject { ["id"] = tk })!["row"]!;
        // Manual row ids carry an "m:" prefix, and removing the same row twice throws on the
        // second call.
        Assert.StartsWith("m:", m);
        s.Run("removeScheduleManualRow", new JsonObject { ["id"] = tk, ["row"] = m });
        Assert.Throws<CommandException>(() => s.Run("removeScheduleManualRow", new JsonObject { ["id"] = tk, ["row"] = m }));

        var chart = (string)s.Run("scheduleChart", new JsonObject { ["id"] = tk, ["chart"] = new JsonObject { ["kind"] = "pie", ["category"] = "Kind", ["aggregate"] = "count" } })!["chartId"]!;
        Assert.Single(s.Ask("schedule.layout", new JsonObject { ["id"] = tk })!["charts"]!.AsArray());
        // Two charts are refused: one with category Class and no kind, and one with no kind and no
        // aggregate.
        Assert.Throws<CommandException>(() => s.Run("scheduleChart", new JsonObject { ["id"] = tk, ["chart"] = new JsonObject { ["category"] = "Class", ["aggregate"] = "count" } }));
        Assert.Throws<CommandException>(() => s.Run("scheduleChart", new JsonObject { ["id"] = tk, ["chart"] = new JsonObject { ["category"] = "Kind" } }));
        s.Run("removeScheduleChart", new JsonObject { ["id"] = tk, ["chartId"] = chart });
        // Removing the only chart drops the charts attribute.
        Assert.Null(s.Get(tk).Attrs["charts"]);
    }

    [Fact]
    public void AFieldScheduleRoundTripsThroughItsTemplate()
    {
        var s = Joinery();
        // A fields schedule exports template text, and importSchedule turns that text into a copy
        // with equal fields and an equal CSV.
        var f = s.Run("createSchedule", new JsonObject { ["kind"] = "fields", ["name"] = "Everything" }).Id();
        var text = (string)s.Ask("schedule.exportTemplate", new JsonObject { ["id"] = f })!["text"]!;
        var copy = s.Run("importSchedule", new JsonObject { ["text"] = text, ["name"] = "Copy" })!;
        Assert.Equal("Copy", (string)copy["name"]!);
        Assert.Equal(s.Get(f).Attrs["fields"]!.ToJsonString(), s.Get(copy.Id()).Attrs["fields"]!.ToJsonString());
        Assert.Equal(Csv(s, f), Csv(s, copy.Id()));

        Assert.Equal("zensaren-schedule", (string)s.Ask("schedule.templatePreview", new JsonObject { ["text"] = text })!["format"]!);
        var shipped = s.Ask("schedule.shippedTemplates")!.AsArray();
        var id = (string)shipped[0]!["id"]!;
        // A builtin import takes the shipped template's label as its name. An unknown builtin id
        // throws, and a joinery schedule has no template to export.
        Assert.Equal((string)shipped[0]!["label"]!, (string)s.Run("importSchedule", new JsonObject { ["builtin"] = id })!["name"]!);
        Assert.Throws<CommandException>(() => s.Run("importSchedule", new JsonObject { ["builtin"] = "nonesuch" }));
        var sc = s.Run("createSchedule", new JsonObject()).Id();
        Assert.Throws<CommandException>(() => s.Ask("schedule.exportTemplate", new JsonObject { ["id"] = sc }));
    }
}
