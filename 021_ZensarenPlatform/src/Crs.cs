namespace Zensaren.Platform;

/// <summary>A coordinate reference system: a projection on an ellipsoid on a datum.</summary>
public sealed record Crs(string Id, string Name, string Datum, string Projection, bool Geographic = false)
{
    public override string ToString() => Id + " " + Name;
}
