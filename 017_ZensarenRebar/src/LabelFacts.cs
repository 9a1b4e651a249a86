namespace Zensaren.Rebar;

/// <summary>
/// The facts of a set that a label can show: the count, the bar's diameter, the
/// distribution's step, the length, the mark, the steel grade and the layer.
/// </summary>
public sealed record LabelFacts(string Count, double Diameter, string? Step, double? Length,
                                string Mark, string Steel, string? Layer = null);
