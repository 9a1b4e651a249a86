using Xunit;
using Zensaren.Platform;

namespace Zensaren.Tests.Platform;

/// <summary>How authored texts read as numbers, and how an import row's choice is settled.</summary>
public class FieldRulesTests
{
    [Fact]
    public void TextsReadAsTheNumbersTheyHold()
    {
        // An order operator reads the first number wherever it stands; equality wants the whole text.
        Assert.True(new FieldCondition("@h", "≥", "120").HoldsAny(["about 150 mm"]));
        Assert.True(new FieldCondition("@h", "between", null, ["100", "200"]).HoldsAny(["h = 150"]));
        Assert.True(new FieldCondition("@h", "=", ".18").HoldsAny([".180"]));
        Assert.False(new FieldCondition("@h", "=", "180").HoldsAny(["180 mm"]));
        // A table cell folds thousand groups; a field's value opens on its number.
        Assert.Equal(1234.5, TableUnits.Parse("1 234,5"));
        Assert.Null(TableUnits.Parse("12 kN"));
        Assert.Equal(-30, XValue.Read("-30 mm").Number);
    }

    [Fact]
    public void AConflictTakesItsChoiceElseTheDefaultOfItsMatch()
    {
        LibraryMerge.Row Row(LibraryMerge.Match m, string[]? allowed = null) => new("k", "kind", "Name", m, null, allowed);
        Assert.Equal("add", LibraryMerge.Decide(Row(LibraryMerge.Match.New), null, "skip"));
        Assert.Equal("same", LibraryMerge.Decide(Row(LibraryMerge.Match.Same), null, "update"));
        // Another thing under a taken name comes in beside it; the same thing changed replaces it.
        Assert.Equal("both", LibraryMerge.Decide(Row(LibraryMerge.Match.Name), null, null));
        Assert.Equal("update", LibraryMerge.Decide(Row(LibraryMerge.Match.Id, ["update", "skip"]), null, null));
        Assert.Equal("update", LibraryMerge.Decide(Row(LibraryMerge.Match.Name), new() { ["k"] = "replace" }, "skip"));
        // A choice for all that the row does not allow passes over quietly; a named one is refused.
        Assert.Equal("update", LibraryMerge.Decide(Row(LibraryMerge.Match.Id, ["update", "skip"]), null, "both"));
        Assert.Throws<CommandException>(() => LibraryMerge.Decide(Row(LibraryMerge.Match.Id, ["update", "skip"]), new() { ["k"] = "both" }, null));
    }
}
