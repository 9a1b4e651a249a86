namespace Zensaren.Alignments;

/// <summary>Decoded IFC alignment entity with its id and name.</summary>
public sealed record IfcAlignmentRead(int Id, string Name, Alignment Alignment);
