namespace Zensaren.Wood;

/// <summary>A header rule: its kind, cross-section and number of plies.</summary>
public sealed record HeaderRule(string Kind, string Section, int Plies);
