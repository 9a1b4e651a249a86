namespace Zensaren.Platform.Analysis;

/// <summary>A cross-section shape: its kind, its dimensions and, where recorded,
/// its designation.</summary>
public sealed record SectionShape(string Kind, double Width, double Depth,
    double Web = 0, double Flange = 0, double Lip = 0, string Designation = null)
{
    /// <summary>Root radius, when recorded.</summary>
    public double? Root { get; init; }

    /// <summary>Toe radius, when recorded.</summary>
    public double? Toe { get; init; }

    /// <summary>Flange slope.</summary>
    public double Slope { get; init; }

    /// <summary>Second (bottom) width.</summary>
    public double Width2 { get; init; }

    /// <summary>Second (bottom) flange thickness.</summary>
    public double Flange2 { get; init; }

    /// <summary>The section's outline as rings when the host carries the section as
    /// geometry instead of as dimensions; null elsewhere.</summary>
    public System.Collections.Generic.IReadOnlyList<
        System.Collections.Generic.IReadOnlyList<Zensaren.Geometry.Vec2>> Rings { get; init; }

    /// <summary>The shape standard the host records when it classifies the section;
    /// null when it does not record one.</summary>
    public string Standard { get; init; }

    /// <summary>The coarse section family the host records ("W" for a W-shape, ...);
    /// null when it does not record one.</summary>
    public string Family { get; init; }
}

/// <summary>A frame member's section, as the host names it and as its shape records
/// it.</summary>
public sealed record FrameSection(string Key, string Name, SectionShape Shape, string Source);

/// <summary>A support condition: six prescribed degrees of freedom, a named kind
/// and the record it came from.</summary>
public sealed record SupportSpec(bool[] Dofs, string Kind, string Source)
{
    /// <summary>All six degrees of freedom restrained: a fixed support.</summary>
    public static SupportSpec Fixed(string source) => new(
        [true, true, true, true, true, true], "fixed", source);

    /// <summary>Restrained against translation and free in rotation: a pin.</summary>
    public static SupportSpec Pinned(string source) => new(
        [true, true, true, false, false, false], "pinned", source);
}
