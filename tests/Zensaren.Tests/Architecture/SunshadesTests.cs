/*
 * Places sunshades on a window or along a line and checks projections, type changes, saved styles
 * and lengths. The canopy test sizes a shade for full shade at noon, then moves it to a new type
 * and a saved style. The louvres test redraws a line shade and shows that noon shade is refused
 * for it.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.Tests.Architecture.ArchitectureSession;

namespace Zensaren.Tests.Architecture;

public class SunshadesTests
{
    /// <summary>
    /// Builds an 8 m wall with a 1.2 × 1.4 window at 4 m and sill 0.9, and returns the window id.
    /// </summary>
    static (Session, string Window) Window()
    {
        var s = Open();
        var w = s.Run("addWall", new JsonObject { ["storeyId"] = s.Storey(), ["x1"] = 0, ["y1"] = 0, ["x2"] = 8, ["y2"] = 0 }).Id();
        var win = s.Run("addWindow", new JsonObject { ["wallId"] = w, ["along"] = 4, ["sill"] = 0.9, ["width"] = 1.2, ["height"] = 1.4 }).Id();
        return (s, win);
    }

    [Fact]
    public void ACanopyOverAWindowIsDeepenedForFullShadeAtNoon()
    {
        var (s, win) = Window();
        var t = s.Run("createSunshadeType", new JsonObject { ["kind"] = "canopy", ["name"] = "Canopy" }).Id();
        // A shade hosted on the window records the window as host and takes the type's name.
        var sh = s.Run("addSunshade", new JsonObject { ["typeId"] = t, ["hostId"] = win }).Id();
        Assert.Equal(win, s.Get(sh).Str("host"));
        Assert.Equal("Canopy", s.Get(sh).Name);

        var depth = (double)s.Ask("noonShade", new JsonObject { ["id"] = sh })!["depth"]!;
        Assert.True(depth > 0);
        var results = s.Run("shadeAtNoon", new JsonObject { ["ids"] = new JsonArray(sh) })!["results"]!.AsArray();
        Assert.Equal(sh, (string)results[0]!["id"]!);
        // shadeAtNoon sets the projection to the noon depth rounded up to the centimetre, with a
        // floor of 0.05. For a depth of 0.834, ceil(83.4 − 1e-9)/100 = 0.84. The 1e-9 stops an
        // exact 0.84 that floats to 84.000…01 from rounding up to 0.85.
        Assert.Equal(Math.Max(0.05, Math.Ceiling(depth * 100 - 1e-9) / 100), s.Get(sh).Num("projection"), 9);

        s.Run("updateSunshade", new JsonObject { ["id"] = sh, ["projection"] = 1.5 });
        Assert.Equal(1.5, s.Get(sh).Num("projection"));
        // A projection of 9 is refused.
        Assert.Throws<CommandException>(() => s.Run("updateSunshade", new JsonObject { ["id"] = sh, ["projection"] = 9 }));

        // A new type drops the shade's own projection and passes on its name.
        var d = s.Run("duplicateSunshadeType", new JsonObject { ["id"] = t, ["name"] = "Deep canopy" }).Id();
        s.Run("updateSunshadeType", new JsonObject { ["id"] = d, ["spec"] = new JsonObject { ["projection"] = 1.2 } });
        Assert.Equal(1.2, (double)s.Get(d).Attrs["spec"]!["projection"]!);
        s.Run("setSunshadeType", new JsonObject { ["typeId"] = d, ["ids"] = new JsonArray(sh) });
        Assert.Equal("Deep canopy", s.Get(sh).Name);
        Assert.Null(s.Get(sh).Attrs["projection"]);
        // A type id given as host throws.
        Assert.Throws<CommandException>(() => s.Run("addSunshade", new JsonObject { ["typeId"] = t, ["hostId"] = t }));

        var style = (string)s.Run("saveSunshadeStyle", new JsonObject { ["typeId"] = d })!["styleId"]!;
        // A shade added from the saved style along a line gets a type whose spec carries the
        // style's 1.2 projection.
        var fromStyle = s.Run("addSunshade", new JsonObject { ["style"] = style, ["x1"] = 20, ["y1"] = 0, ["x2"] = 22, ["y2"] = 0 }).Id();
        Assert.Equal(1.2, (double)s.Model.RelatingOf(fromStyle, "IfcRelDefinesByType")!.Attrs["spec"]!["projection"]!);
        s.Run("renameSunshadeStyle", new JsonObject { ["styleId"] = style, ["name"] = "Deeper" });
        s.Run("deleteSunshadeStyle", new JsonObject { ["styleId"] = style });
        // Once the style is deleted, renaming it throws.
        Assert.Throws<CommandException>(() => s.Run("renameSunshadeStyle", new JsonObject { ["styleId"] = style, ["name"] = "Gone" }));
    }

    [Fact]
    public void LouvresAlongALineHaveTheirLengthAndNoNoonShade()
    {
        var s = Open();
        var sh = s.Run("addSunshade", new JsonObject { ["kind"] = "louvres", ["x1"] = 40, ["y1"] = 0, ["x2"] = 43, ["y2"] = 0 }).Id();
        // The line from (40,0) to (43,0) gives length 3; moving the end to (44,0) gives 4.
        Assert.Equal(3, s.Quantities(sh).SelectMany(q => q.Quantities).First(q => q.Name == "Length").Value, 9);
        s.Run("updateSunshade", new JsonObject { ["id"] = sh, ["end"] = new JsonArray(44, 0) });
        Assert.Equal(4, s.Quantities(sh).SelectMany(q => q.Quantities).First(q => q.Name == "Length").Value, 9);
        Assert.Throws<CommandException>(() => s.Run("updateSunshade", new JsonObject { ["id"] = sh, ["end"] = new JsonArray(40.05, 0) }));
        Assert.Throws<CommandException>(() => s.Ask("noonShade", new JsonObject { ["id"] = sh }));
        Assert.Throws<CommandException>(() => s.Run("addSunshade", new JsonObject { ["kind"] = "louvres", ["x1"] = 0, ["y1"] = 0, ["x2"] = 0.05, ["y2"] = 0 }));
        Assert.NotNull(s.Ask("sunshadePreview", new JsonObject { ["kind"] = "louvres" }));
    }
}
