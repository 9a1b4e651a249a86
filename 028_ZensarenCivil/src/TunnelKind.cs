using System.Text.Json.Nodes;
using Zensaren.Alignments;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Civil;

/** The corridor-kind behaviour of tunnel linings, deriving the section from the lining's cross-section design. */
internal sealed class TunnelKind : ICorridorKind
{
    public string Kind => "tunnelLining";

    public bool Is(Entity e) => Tunnels.Is(e);

    /// <summary>
    /// The chain and its properties go unused; the section is read from the lining's own
    /// cross-section values at the given station.
    /// </summary>
    public (IReadOnlyList<SectionPart> Parts, double Left, double Right) Section(
        IModelView m, Entity e, Chain c, double station)
        => Tunnels.SectionAt(m, e, station);

    public string? MaterialOf(Entity e, string key) => key == "primary" ? e.Str("primaryMaterial") : e.Str("material");
}
