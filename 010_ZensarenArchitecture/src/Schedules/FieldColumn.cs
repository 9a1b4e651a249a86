namespace Zensaren.Architecture.Schedules;

using System.Text.Json.Nodes;
using Zensaren.Platform;

/// <summary>One column of a field table. A plain element attribute is that
/// attribute's name (<c>Field</c>); a value computed per row is a formula
/// (<c>Formula</c>). A column may also carry a heading, an aggregation, a
/// unit, a number of decimals, a format and a grouping level.</summary>
public sealed record FieldColumn(
    string Field,
    string? Formula = null,
    string? Heading = null,
    string? Aggregate = null,
    string? Unit = null,
    int? Decimals = null,
    string? Format = null,
    string? Level = null)
{
    /// <summary>The reference this column reads: a field name, or a formula
    /// as <c>=…</c>.</summary>
    public string Token => Formula is null ? Field ?? "" : "=" + Formula;

    /// <summary>The wire form, emitted directly and omitting what is absent.</summary>
    public JsonObject ToJson()
    {
        // Keys are added in a fixed order, so equal columns always write identical JSON.
        JsonObject flat = [];
        // Field is declared non-nullable, yet this check still drops a null one, so a column with
        // no field name and only a formula writes just its formula.
        if (Field is not null)
        {
            flat["field"] = Field;
        }
        // A column with a formula writes both its formula and its field name, so a reader must
        // give the formula precedence, as Token does.
        if (Formula is not null)
        {
            flat["formula"] = Formula;
        }
        if (Heading is not null)
        {
            flat["heading"] = Heading;
        }
        if (Aggregate is not null)
        {
            flat["aggregate"] = Aggregate;
        }
        if (Unit is not null)
        {
            flat["unit"] = Unit;
        }
        // Zero is a real setting and is written; only an unset count of decimals is left out.
        if (Decimals is { } d)
        {
            flat["decimals"] = d;
        }
        if (Format is not null)
        {
            flat["format"] = Format;
        }
        if (Level is not null)
        {
            flat["level"] = Level;
        }
        return flat;
    }

    /// <summary>Every grouping a column may be computed at: <c>project</c>
    /// followed by each <see cref="LevelDatum.Modes"/> member.</summary>
    public static readonly string[] Levels =
        ["project", .. Zensaren.Platform.LevelDatum.Modes];

    /// <summary>The aggregation verbs: reductions over every element a group
    /// holds, and <c>rows</c>, for row detail.</summary>
    public static readonly string[] Aggregates =
        ["sum", "avg", "min", "max", "count", "countDistinct", "first", "list", "rows"];
}
