/*
 * Drives gate commands through one session and checks the results through quantities and
 * attributes. A gate placed from a type takes that type's area, swing and name, then follows edits
 * to the type, flips on two axes and moves to another type. Later checks cover duplicating a type,
 * a sliding preview and the errors raised for an unknown kind or style.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Platform;
using static Zensaren.Tests.Architecture.ArchitectureSession;

namespace Zensaren.Tests.Architecture;

public class GatesTests
{
    /// <summary>
    /// Q returns the first quantity with that name across all of the entity's quantity sets; First
    /// throws if no set has one.
    /// </summary>
    static double Q(Session s, string id, string name) =>
        s.Quantities(id).SelectMany(q => q.Quantities).First(q => q.Name == name).Value;

    [Fact]
    public void AGateTakesItsTypeFlipsAndFollowsTypeChanges()
    {
        var s = Open();
        var t = s.Run("createGateType", new JsonObject { ["kind"] = "swing", ["name"] = "Drive" }).Id();
        var g = s.Run("placeGate", new JsonObject { ["typeId"] = t, ["x"] = 30, ["y"] = 0 }).Id();
        // With no spec, the area is 2.5 × 1.6 = 4. Setting width 3 below gives 3 × 1.6 = 4.8,
        // which shows that 2.5 is the width.
        Assert.Equal(2.5 * 1.6, Q(s, g, "Area"), 9);
        Assert.Equal("in", s.Get(g).Str("swing"));

        s.Run("updateGateType", new JsonObject { ["id"] = t, ["spec"] = new JsonObject { ["width"] = 3 }, ["name"] = "Wide drive" });
        Assert.Equal(3 * 1.6, Q(s, g, "Area"), 9);
        Assert.Equal("Wide drive", s.Get(g).Name);

        // With no axis, flipGate reverses the swing from in to out; axis "hand" flips the hand
        // instead.
        s.Run("flipGate", new JsonObject { ["ids"] = new JsonArray(g) });
        Assert.Equal("out", s.Get(g).Str("swing"));
        s.Run("flipGate", new JsonObject { ["ids"] = new JsonArray(g), ["axis"] = "hand" });
        Assert.Equal("left", s.Get(g).Str("hand"));

        var d = s.Run("duplicateGateType", new JsonObject { ["id"] = t }).Id();
        Assert.Equal("Wide drive copy", s.Get(d).Name);
        var sliding = s.Run("createGateType", new JsonObject { ["kind"] = "sliding" }).Id();
        // Retyping to the sliding type replaces both the gate's kind and its name with the new
        // type's.
        s.Run("setGateType", new JsonObject { ["typeId"] = sliding, ["ids"] = new JsonArray(g) });
        Assert.Equal("sliding", s.Get(g).Str("gateKind"));
        Assert.Equal(s.Get(sliding).Name, s.Get(g).Name);

        Assert.NotEmpty(s.Ask("gatePreview", new JsonObject { ["kind"] = "sliding" })!["plan"]!.AsArray());
        Assert.Throws<CommandException>(() => s.Run("createGateType", new JsonObject { ["kind"] = "portcullis" }));
        Assert.Throws<CommandException>(() => s.Run("createGateType", new JsonObject { ["style"] = "nonesuch" }));
    }
}
