using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>One leaf, panel, frame or a similarly thin repeated piece.</summary>
public sealed record IfcJoineryPanel(string Operation, string Position, double? Width = null);

/// <summary>The placement of one window or door: its origin, its X and Y axes and whether it is mirrored.</summary>
public sealed record IfcJoineryPlace(Vec3 Origin, Vec3 X, Vec3 Y, bool Mirrored);

/// <summary>The constituent names of a joinery frame and its parts.</summary>
public static class JoineryConstituents
{
    /// <summary>The constituent name a part's role becomes — "Frame", "Sash", "Glazing", "Panel", "Board",
    /// "Hardware" — or null for a role without one.</summary>
    public static string? Name(string role) => role switch
    {
        "frame" => "Frame",
        "sash" or "muntin" => "Sash",
        "glass" => "Glazing",
        "leaf" => "Panel",
        "board" => "Board",
        "handle" or "hardware" => "Hardware",
        _ => null,
    };

    /// <summary>The constituent role a part's name denotes, null for any other part's — met on the way back in.</summary>
    public static string? Part(string name, bool door) => (name ?? "").Trim().ToLowerInvariant() switch
    {
        "frame" or "lining" or "casing" => "frame",
        "sash" => "sash",
        "framing" => door ? "leaf" : "sash",
        "glass" or "pane" or "glazing" => "glass",
        "panel" or "leaf" or "door leaf" => "leaf",
        "board" or "sill" or "window board" => "board",
        "handle" or "hardware" or "fittings" => "hardware",
        _ => null,
    };
}

/// <summary>The lining of a window or door: its depth, thickness, mullion, transom and threshold sizes and the
/// offsets of its mullions and transoms.</summary>
public sealed record IfcJoineryLining(double Depth, double Thickness, double Mullion, double Transom,
    double Threshold, IReadOnlyList<double> MullionOffsets, IReadOnlyList<double> TransomOffsets);

/// <summary>A window or door type, expressed as the leaves or panes the reader sees rather than as one
/// rectangular opening after another.</summary>
public sealed record IfcJoineryType(bool Door,
    string Operation,
    string UserDefined,
    IReadOnlyList<IfcJoineryPanel> Panels,
    IfcJoineryLining Lining)
{
    /// <summary>
    /// Property set name, used as a fixed string; renaming it changes the set name other code looks
    /// up.
    /// </summary>
    public const string PropertySet = "Zensaren_Joinery";

    /// <summary>The operation name to write: IFC4X3 takes <see cref="Operation4X3"/> where there is one, and the
    /// user-defined name is only given along with "USERDEFINED".</summary>
    public (string Operation, string? UserDefined) In(bool ifc43)
    {
        // IFC4X3 falls back to the IFC4 word when no IFC4X3 spelling is set, so Operation4X3 is
        // needed only where the two schemas differ; IFC4 never reads Operation4X3.
        string operation = ifc43 ? Operation4X3 ?? Operation : Operation;
        // The test is on the operation after that choice and is an exact, case-sensitive match, so
        // a UserDefined name is dropped unless the written word is exactly "USERDEFINED".
        return (operation, operation == "USERDEFINED" ? UserDefined : null);
    }

    /// <summary>The operation as IFC4X3 spells it — only where its word differs from IFC4's.</summary>
    public string? Operation4X3 { get; init; }

    /// <summary>Further name and value pairs of the type.</summary>
    public IReadOnlyList<(string Name, string Value)>? Properties { get; init; }
}

/// <summary>Reads joinery types and placements out of a model.</summary>
public interface IJoineryIfc
{
    IfcJoineryType Type(IModelView m, Entity type, bool mirrored);
    IfcJoineryPlace Place(IModelView m, Entity element);

    /// <summary>The width and height an element's opening is drawn to, null where it is not known.</summary>
    (double Width, double Height)? Size(IModelView m, Entity element) => null;
}

/// <summary>Left and right handedness of operation names and schedule marks in a mirrored opening.</summary>
public static class IfcHands
{
    /// <summary>A right-hand or left-hand name mirrored in a mirrored opening.</summary>
    public static string Mirror(string value)
    {
        // LEFT is tested before RIGHT, and each Replace is ordinal and case-sensitive, so
        // lower-case "left" or "right" passes through unchanged, and a value with no LEFT or RIGHT
        // comes back as it went in.
        if (value.Contains("LEFT", StringComparison.Ordinal))
            return value.Replace("LEFT", "RIGHT", StringComparison.Ordinal);
        // Reached only when no LEFT is present, so for example "SINGLE_SWING_RIGHT" becomes
        // "SINGLE_SWING_LEFT".
        if (value.Contains("RIGHT", StringComparison.Ordinal))
            return value.Replace("RIGHT", "LEFT", StringComparison.Ordinal);
        // Names without a hand, such as "SLIDING", are returned unchanged, so calling this on
        // every name is harmless.
        return value;
    }

    /// <summary>The schedule mark's left/right code in a mirrored opening. The U+0001 step only stops a left from
    /// mirroring and then mirroring back within one replacement pass.</summary>
    public static string MirrorText(string text) => text
        .Replace("-left", "-\u0001", StringComparison.Ordinal)
        .Replace("-right", "-left", StringComparison.Ordinal)
        .Replace("-\u0001", "-right", StringComparison.Ordinal);
}
