namespace Zensaren.Drawing;

/// <summary>The well-known line types: a name and its on/off lengths.</summary>
public static class Dashes
{
    /// <summary>The dashes of a line type, preferring the drawing's own table.</summary>
    public static double[] Of(string name, IReadOnlyList<LineTypeDef> own)
    {
        // A null name or table skips the search; the match ignores case, so "Dashed" in the
        // drawing's table serves "dashed", and the first match wins.
        LineTypeDef? mine = name is null || own is null
            ? null
            : own.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
        // Falls back to the built-in patterns, which match case exactly and give an empty array, a
        // solid line, for anything unknown.
        return mine is not null ? mine.Dashes : Of(name);
    }

    /// <summary>A plain-language description, or null when the name is unknown.</summary>
    public static string? Description(string name) => name switch
    {
        "dashed"     => "Dashed: hidden edges, demolition",
        "hidden"     => "Hidden: short dashes",
        "center"     => "Centre: axes, centre lines",
        "dotted"     => "Dotted: overhead, outlines",
        "dashdot"    => "Dash dot: axes, symmetry",
        "dashdotdot" => "Dash dot dot: section lines, phantom lines",
        _ => null
    };

    /// <summary>The dash pattern of a name, or solid when it is unknown.
    /// Dashes alternate on and off, starting with a dash.</summary>
    public static double[] Of(string name) => name switch
    {
        "dashed"     => [3, 1.5],
        "hidden"     => [1.5, 1],
        "center"     => [6, 1.5, 1, 1.5],
        "dotted"     => [0.3, 1],
        "dashdot"    => [4, 1, 0.3, 1],
        "dashdotdot" => [6, 1, 0.3, 1, 0.3, 1],
        _ => []
    };
}
