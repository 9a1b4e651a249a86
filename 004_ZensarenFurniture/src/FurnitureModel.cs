using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Architecture;
using Zensaren.Model;

namespace Zensaren.Furniture;

/// <summary>
/// A parsed element model — its slots (slot → role), zones per horizontal axis,
/// size range per frame axis, mount Z and against flag.
/// </summary>
public sealed record FurnitureModel(
    string Id, string Name, string Group, string Predefined, string ObjectType,
    double[] Natural, double[] Size, double[] Min, double[] Max,
    (double a, double b)?[] Zones,
    IReadOnlyDictionary<string, string> Slots,
    double Mount, bool Against, bool Seats, string Licence, string Source)
{
    /// the distinct roles the model fills, in the canonical role order.
    public IReadOnlyList<string> Roles =>
        [.. from r in FurnitureKinds.RoleOrder where Slots.Values.Contains(r) select r];

    /// clamp one axis into the model's size range.
    public double Clamp(int axis, double v) => Math.Clamp(v, Min[axis], Max[axis]);
}
