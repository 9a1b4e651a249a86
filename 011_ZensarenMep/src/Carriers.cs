using System;
using Zensaren.Model;

namespace Zensaren.Mep;

/// <summary>A carrier family: its key, label, predefined type name, fill
/// limit and minimum bend radius. Only conduit is round.</summary>
public sealed record CarrierKind(string Key, string Label, string Predefined, double FillLimit, double BendRadius)
{
    /// <summary>
    /// Roundness depends only on the exact key "conduit", so any other key, including a different
    /// casing, is treated as rectangular and uses Width and Height.
    /// </summary>
    public bool Round => Key == "conduit";
}

/// <summary>One carrier run input. `Round` runs hold Diameter; the rest hold
/// Width × Height. Thickness is the cross-section wall or side-wall thickness,
/// the visible hollow in the section.</summary>
public sealed record CarrierSpec(CarrierKind Kind, double Width, double Height, double Diameter, double Thickness, double BendRadius, double FillLimit)
{
    /// <summary>The cross-section footprint — Width for rectangular runs,
    /// Diameter for round.</summary>
    public double Across => Kind.Round ? Diameter : Width;

    /// <summary>The cross-section vertical extent — Height for rectangular runs,
    /// Diameter for round.</summary>
    public double Up => Kind.Round ? Diameter : Height;

    /// <summary>Clear inner cross-section area. Round runs lose the wall all
    /// round; rectangular runs lose both side walls across and one wall in
    /// height, two for trunking.</summary>
    public double Usable => Kind.Round
        ? Math.PI * Math.Pow(Math.Max(0, Diameter / 2 - Thickness), 2)
        : Math.Max(0, Width - 2 * Thickness) * Math.Max(0, Height - (Kind.Key == "trunking" ? 2 : 1) * Thickness);

    /// <summary>
    /// Round runs label by diameter alone, so Width and Height never show for conduit. A 200 by 60
    /// tray reads as the two millimetre values joined by "×".
    /// </summary>
    public string SizeLabel => Kind.Round ? "Ø" + Mm(Diameter) : Mm(Width) + "×" + Mm(Height);

    /// <summary>Formats a length through Numbers.Mm.</summary>
    internal static string Mm(double v) => Numbers.Mm(v);
}

/// <summary>A named preset: one carrier kind and one size.</summary>
public sealed record CarrierPreset(string Key, string Name, string Kind, double Width, double Height, double Diameter = 0)
{
    /// <summary>
    /// The "indicative" flag is always written as true. Diameter is exported even for rectangular
    /// presets, where it defaults to 0.
    /// </summary>
    public System.Text.Json.Nodes.JsonObject ToJson() => new()
    {
        ["key"] = Key, ["name"] = Name, ["kind"] = Kind,
        ["width"] = Width, ["height"] = Height, ["diameter"] = Diameter, ["indicative"] = true
    };
}
