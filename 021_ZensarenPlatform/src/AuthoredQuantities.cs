using System.Linq;

namespace Zensaren.Platform;

/// <summary>
/// The quantity set a part's authored quantities are kept in, and how a
/// basis reads it: by the quantity's kind where the basis has one, else by
/// the quantity's name.
/// </summary>
public static class AuthoredQuantities
{
    public const string Set = "Zensaren_PartQuantities";

    /// <summary>Each measure and the quantity kind it reads.</summary>
    public static readonly (string Measure, string Kind)[] Measures =
    {
        ("length", "LENGTH"),
        ("count", "COUNT"),
        ("area", "AREA"),
        ("volume", "VOLUME"),
    };

    /// <summary>The quantity kind of a measure, null when it has none.</summary>
    public static string KindOf(string measure) =>
        Measures.FirstOrDefault(x => x.Measure == measure).Kind;

    /// <summary>Whether the set is the element's own authored set.</summary>
    public static bool Is(QuantitySet s) => s.Name == Set && s.Part == null;

    /// <summary>The quantity of the set a basis reads; weight is never
    /// authored.</summary>
    public static double? Pick(QuantitySet s, string basis)
    {
        // Gross bases read the same kind as net ones, because a kind does not tell gross from net.
        var kind = basis switch
        {
            "grossArea" => "AREA",
            "grossVolume" => "VOLUME",
            _ => KindOf(basis),
        };
        // The first quantity of that kind is taken; null when there is none.
        if (kind != null)
            return s.Quantities.FirstOrDefault(q => q.Kind == kind)?.Value;
        // A basis with no kind is found by name, except weight, which is always null.
        if (basis != "weight")
            return s.Quantities.FirstOrDefault(q => q.Name == basis)?.Value;
        return null;
    }
}
