namespace Zensaren.Ids;

using System.Globalization;

using Zensaren.Ifc;

/// <summary>A value read off a model, with just enough around
/// it to decide the facets that test it.</summary>
public readonly struct IfcVal
{
    /// <param name="Raw">The instance value - a bool, int, long,
    /// double or string, or a list of those for a list parameter.
    /// Null when the attribute is unset.</param>
    /// <param name="Type">The IFC type the value is declared as, or
    /// null for a plain value with no type to check against.</param>
    /// <param name="Si">For a length given in project units, the same
    /// number in metres. Null when the value is not a length.</param>
    public IfcVal(object? Raw, string? Type = null, double? Si = null)
    {
        // Raw is stored as given: a number that came in as an int stays an int, and ToString then
        // formats it through the fallback branch rather than the long or double branch.
        this.Raw = Raw;
        this.Type = Type;
        // Si is kept beside Raw, not in place of it. ToString prints Si in place of a double Raw,
        // so a length of 2500 in millimetres with Si 2.5 prints as "2.5".
        this.Si = Si;
    }

    /// <summary>The raw value.</summary>
    public object? Raw { get; init; }

    /// <summary>The IFC type the value is stored as, when known.</summary>
    public string? Type { get; init; }

    /// <summary>The value in SI units, when it is a length.</summary>
    public double? Si { get; init; }

    /// <summary>True when there is no value at all.</summary>
    public bool IsNull => Raw is null;

    /// <summary>True when there is nothing to compare - no value, an
    /// empty string, an unknown value or an empty list.</summary>
    public bool IsEmpty => Raw is null
        || Raw is string Str && Str.Length == 0
        || Raw is Unknown
        || Raw is List<object?> List && List.Count == 0;

    /// <inheritdoc />
    public override string ToString() => Raw switch
    {
        null => "(none)",
        bool B => B ? "true" : "false",
        double D => (Si ?? D).ToString("0.######", CultureInfo.InvariantCulture),
        long I => I.ToString(CultureInfo.InvariantCulture),
        StepRef => "(an object)",
        List<object?> List => $"(a list of {List.Count})",
        _ => Raw.ToString() ?? "",
    };
}
