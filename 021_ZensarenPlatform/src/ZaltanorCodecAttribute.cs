namespace Zensaren.Platform.Persistence.Json;

/// <summary>Marks a record whose JSON shape is its own: the note says why it stays out of the
/// generic codec catalogue.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
public sealed class ZaltanorCodecAttribute(string? note = null) : Attribute
{
    /// <summary>Why the type is kept apart.</summary>
    public string? Note { get; } = note;
}
