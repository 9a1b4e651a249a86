namespace Zensaren.Ids;


using Zensaren.Ifc;

/// <summary>
/// A specification value the reader can point at but cannot yet
/// evaluate.
/// </summary>
public sealed class Unknown
{
    /// <summary>The one instance to use.</summary>
    public static readonly Unknown Value = new();

    /// <inheritdoc />
    public override string ToString() => "UNKNOWN";
}
