namespace Zensaren.Platform;

/// <summary>A single window beam — catalog data.</summary>
public sealed record BeamLintel(
    string TypeId, string Name, string Mark, string Code,   // Code = articlenummer (default)
    double Width, double Height,        // mm, section depth / respective height
    double[] Lengths,                   // mm, available cut lengths
    string[] Codes,                     // articlenummer per length, parallel to Lengths; may be empty
    string Manufacturer, double? Bearing, string Material)
{
    /// <summary>Articlenummer for a specific length, falling back to the catalog default.</summary>
    public string CodeOf(double length)
    {
        // An empty Codes array falls straight back to the default Code.
        if (Codes is { Length: > 0 })
            for (int i = 0; i < Lengths.Length && i < Codes.Length; i++)
                if (System.Math.Abs(Lengths[i] - length) < 1e-6 && Codes[i].Length > 0) return Codes[i];
        return Code;
    }
}
