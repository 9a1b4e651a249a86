namespace Zensaren.Architecture.Stairs
{
    /// <summary>One code rule, after measuring.</summary>
    public sealed record StairCheck(string Key, string Label, double Value, double? Min, double? Max, bool Ok);
}
