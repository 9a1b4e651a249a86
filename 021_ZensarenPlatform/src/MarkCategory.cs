namespace Zensaren.Platform;

/// <summary>
/// A category of anchored marks: the IFC element classes whose own name refers to their drawings, plus
/// the label a family of that kind shows in the editor, plus whether the category is per type and whether
/// its names are numbered.
/// </summary>
public sealed record MarkCategory(string Id, string Label, string[] Classes, bool IsType = false, bool NumberedNames = false);
