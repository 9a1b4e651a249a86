/*
 * Turns each row of an imported table into one command step that creates a column or beam type.
 * `Types` describes the columns and points at `Steps`, and `Register` offers that description as a
 * service. `Steps` checks the kind, gathers the row's values into command arguments and returns a
 * single step with a readable label.
 */
using System.Text.Json.Nodes;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>The structure's type table: a column or a beam type per row, each made by the module's own
/// command from a catalogue section or a rectangle's width and depth.</summary>
public static class TypeTables
{
    public const string Id = "structure.types";

    /// <summary>
    /// Only "kind" is required, with the choices column or beam. The example rows show a
    /// rectangular column given by width and depth, and a beam given by a catalogue section.
    /// </summary>
    public static readonly TableTarget Types = new(
        Id, "Column and beam types", "structure",
        [
            new("kind", "Kind", "choice", true, ["Type", "Member", "Element"], ["column", "beam"]),
            new("name", "Name", "text", false, ["Type name", "Mark"]),
            new("section", "Section", "text", false, ["Profile", "Size"], null,
                "A catalogue name (IPE 300, HEA 240); none: a rectangle of the width and depth given."),
            new("width", "Width", "length", false, ["b"]),
            new("depth", "Depth", "length", false, ["h", "Height of section"]),
            new("material", "Material", "text", false),
            new("height", "Column height", "length", false, null, null, "A column type's own height; none: its storey's."),
        ],
        Steps,
        Description: "Makes a column or beam type per row, of a catalogue section or a rectangle.",
        Example: [["column", "", "", "0.3", "0.3", "Reinforced concrete", ""], ["beam", "", "IPE 300", "", "", "Steel", ""]]);

    /// <summary>Offers the table to the registry.</summary>
    public static void Register(IModuleRegistry r) => r.Service<TableTarget>(Types);

    private static IReadOnlyList<TableStep> Steps(IQueryContext q, TableRow row)
    {
        // Lower-cased, so "Beam" passes the check below and picks the same command at the return.
        var kind = row.Need("kind", "Kind").ToLowerInvariant();
        if (kind is not ("column" or "beam")) throw new CommandException("A type is a column or a beam.");
        JsonObject args = new();
        // A section name takes precedence over width and depth. Without a name, both width and
        // depth must be given, or the row fails with a CommandException.
        if (row.Text("section") is { } named) args["section"] = named;
        else args["section"] = new JsonObject
        {
            ["kind"] = "rectangle",
            ["width"] = row.Num("width", "length") ?? throw new CommandException("Give the section, or its width and depth."),
            ["depth"] = row.Num("depth", "length") ?? throw new CommandException("Give the section, or its width and depth."),
        };
        if (row.Text("name") is { } name) args["name"] = name;
        if (row.Text("material") is { } material) args["material"] = material;
        // Height is passed for columns only; a beam row's height is ignored.
        if (kind == "column" && row.Num("height", "length") is { } height) args["height"] = height;
        // The label uses the name, else the section text, else "of a rectangle". For example, an
        // unnamed beam row with IPE 300 reads "A beam type IPE 300".
        return [new TableStep(kind == "column" ? "structure.createColumnType" : "structure.createBeamType", args,
            $"A {kind} type {(string?)args["name"] ?? row.Text("section") ?? "of a rectangle"}")];
    }
}
