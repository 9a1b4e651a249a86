using System.Linq;
using Zensaren.Geometry;

namespace Zensaren.Architecture;

/// <summary>
/// Pitched roof over the gap between the posts (a canopy / wisteria arbor
/// top). Width is where the rafters land: along the gap direction by
/// default (spans the opening), or along the posts (<see cref="Along"/> >
/// 0) with roof-shaped run-off at the angled ends.
/// </summary>
public sealed record JoineryCanopy(
    bool On = false,
    // M (m): canopy plan depth from the plane
    double Projection = 0.6,
    // M (m): the solid's thickness
    double Thickness = 0.06,
    // M (m): roof run-off, per side
    double Overhang = 0.15,
    // M (m): low-side eave height above the springing; zero = flat roof
    double Rise = 0.15,
    // °: the roof pitch from the low eave to the high side; ignored when
    // Rise is zero
    double Slope = 5,
    // M (m): the opening the canopy spans; zero = the gap between the posts
    double Gap = 0,
    // M (m): the roof's plan width along the posts; zero = along the gap
    double Along = 0,
    // null = the default material
    string? Material = null,
    // RGB hex "#RRGGBB"; the colour the thing itself is made of
    string Color = "#6b6b6b");

/// <summary>
/// A keystone — the crowning block the two curves of the arch meet at.
/// </summary>
public sealed record JoineryKeystone(
    bool On = false,
    // M (m): face width along the arch; oversized keystones exaggerate the
    // characteristic crown
    double Width = 0.14,  // ~5.5 in
    // M (m): face height along the arch
    double Height = 0.24,
    // M (m): how far the block stands proud of the arch face
    double Projection = 0.03,
    // Material null = stone; Color = stone tone
    string? Material = null,
    string? Color = "#e6dfd0");

/// <summary>
/// A horizontal tie at the height of the crown joining the gate posts.
/// </summary>
public sealed record JoineryHead(
    bool On = false,
    // "cornice": profile boxes tying the posts on each side; "cross-tie": a
    // horizontal timber
    string? Style = "cornice",
    // M (m): per side
    double Overhang = 0.08,
    // M (m): cornice member depth; cross-tie lumber depth
    double Height = 0.1,
    // M (m): cornice profile depth; ignored for cross-tie (Height is its
    // depth)
    double Projection = 0.1,
    // M (m): height of the head above the springing
    double Rise = 0.25,
    // M (m): zero = the gap between the posts
    double Gap = 0,
    // null = the inherited (the opening's, within the building) material;
    // Color = its map colour
    string? Material = null,
    string? Color = "#e6dfd0");

/// <summary>
/// A horizontal bar hanging under the springing.
/// </summary>
public sealed record JoineryApron(
    bool On = false,
    // M (m)
    double Height = 0.2,
    // M (m)
    double Projection = 0.03,
    // consoles tying the apron to the posts
    bool Consoles = true,
    // null = the inherited (the opening's, within the building) material;
    // Color = its map colour
    string? Material = null,
    string? Color = "#e6dfd0");
