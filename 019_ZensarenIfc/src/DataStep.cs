namespace Zensaren.Ifc;

/// <summary>
/// An entity reference by number.
/// </summary>
public readonly record struct StepRef(int Id);

/// <summary>A keyword of the data section — <c>.ELEMENT.</c>.</summary>
public sealed record StepEnum(string Value);

/// <summary>A typed value — a length, a real, an integer inside a select slot.</summary>
public sealed record StepTyped(string Type, object Value);

/// <summary>One entity instance of the data section.</summary>
public sealed record StepEntity(int Id, string Type, List<object?> Args)
{
    /// <summary>The attribute at position <paramref name="i"/>, when the list is at least that long.</summary>
    public object? this[int i] => i < Args.Count ? Args[i] : null;
}
