namespace Zensaren.Architecture.Stairs;

/// <summary>The values given for a stair. Any of them may be left blank.</summary>
/// <param name="Width">The stair width.</param>
/// <param name="Risers">The total number of risers.</param>
/// <param name="RiserHeight">The height of one riser.</param>
/// <param name="Tread">The tread depth.</param>
/// <param name="Landing">The landing length.</param>
/// <param name="Sweep">The sweep of a curved run.</param>
/// <param name="Winders">How many winders at the start of the turn.</param>
/// <param name="WindersEnd">How many winders at the end of the turn.</param>
/// <param name="Between">How many treads lie between the two winder corners of a U stair.</param>
/// <param name="LandingWidth">The width of the landing.</param>
/// <param name="LandingRiser">The number of risers on the landing.</param>
public sealed record StairInputs(
    double? Width = null,
    int? Risers = null,
    double? RiserHeight = null,
    double? Tread = null,
    double? Landing = null,
    double? Sweep = null,
    int? Winders = null,
    int? WindersEnd = null,
    int? Between = null,
    double? LandingWidth = null,
    int? LandingRiser = null);
