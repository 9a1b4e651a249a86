namespace Zensaren.Ids;

/// <summary>
/// A property or quantity read off a model, along with which kind
/// of property set it came from, so a requirement naming just a
/// property set can reject a quantity of the same name and vice
/// versa.
/// </summary>
/// <param name="Set">The property set's name.</param>
/// <param name="Name">The property's name within the set.</param>
/// <param name="Kind">One of the constants on <see cref="IfcProp"/>,
/// naming what sort of value this is.</param>
/// <param name="Values">The value, or the candidate values - one for
/// most kinds, several for an enumeration or a list.</param>
public sealed class IfcProp(
    string Set,
    string Name,
    string Kind,
    IReadOnlyList<IfcVal> Values,
    IfcVal? Lower = null,
    IfcVal? Upper = null)
{
    /// <summary>One value of a <c>IfcPropertySingleValue</c>.</summary>
    public const string Single = "single";

    /// <summary>
    /// <c>IfcPropertyEnumeratedValue</c> - a set of allowed values.
    /// </summary>
    public const string Enumerated = "enumerated";

    /// <summary>
    /// <c>IfcPropertyListValue</c> - an ordered list of values.
    /// </summary>
    public const string List = "list";

    /// <summary>
    /// <c>IfcPropertyBoundedValue</c> - a value with a lower and upper bound.
    /// </summary>
    public const string Bounded = "bounded";

    /// <summary>
    /// <c>IfcPropertyTableValue</c> - defined-value/expression pairs.
    /// </summary>
    public const string Table = "table";

    /// <summary>An IFC quantity - length, area, volume, count, weight,
    /// or time.</summary>
    public const string Quantity = "quantity";

    /// <summary>
    /// A property value kind that is not supported.
    /// </summary>
    public const string Unsupported = "unsupported";

    /// <summary>The property set's name.</summary>
    public string Set { get; } = Set;

    /// <summary>The property's name within the set.</summary>
    public string Name { get; } = Name;

    /// <summary>What sort of value this is.</summary>
    public string Kind { get; } = Kind;

    /// <summary>The value, or the candidate values - one for most kinds,
    /// several for an enumeration or a list.</summary>
    public IReadOnlyList<IfcVal> Values { get; } = Values;

    /// <summary>For a bounded value, the lower bound.</summary>
    public IfcVal? Lower { get; } = Lower;

    /// <summary>For a bounded value, the upper bound.</summary>
    public IfcVal? Upper { get; } = Upper;
}
