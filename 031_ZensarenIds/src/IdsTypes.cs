using System.Globalization;
using System.Text.RegularExpressions;

namespace Zensaren.Ids;

/// <summary>
/// The IDS simple types, what each of them may be restricted by, their lexical forms, and the
/// base type each IFC data type name is held as.
/// </summary>
public static class IdsTypes
{
    /// <summary>
    /// The base type names a restriction may name; decimal and float are checked as double.
    /// </summary>
    public static readonly string[] Bases =
    [
        "string", "boolean", "double", "decimal", "float", "integer",
        "date", "dateTime", "time", "duration",
    ];

    /// <summary>Whether a restriction facet may be used on a value of the given base type.</summary>
    public static bool Allows(string b, string facet)
    {
        // Checks run on the family, so Allows("float", "minInclusive") behaves like
        // Allows("double", "minInclusive") and is true.
        var f = Family(b);

        // Facets not named here, or misspelled, are never allowed. For example, enumeration is
        // refused on boolean, and length is refused on integer.
        return facet switch
        {
            "pattern"                                   => true,
            "enumeration"                               => f != "boolean",
            "minInclusive" or "minExclusive"
            or "maxInclusive" or "maxExclusive"         => f is not ("string" or "boolean"),
            "length" or "minLength" or "maxLength"      => f == "string",
            _                                           => false,
        };
    }

    /// <summary>Whether two base types belong to the same family.</summary>
    public static bool Compatible(string typeBase, string restriction)
        => Family(typeBase) == Family(restriction);

    /// <summary>
    /// Whether a text is in the lexical form of the given base type. Any text is a string; a number
    /// needs at least one digit, unless it is NaN or an infinity.
    /// </summary>
    public static bool Lexical(string b, string text)
    {
        var f = Family(b);
        if (f == "string") return true;

        // A family with no lexical form, such as an unknown name, never matches.
        if (!LexicalForms.TryGetValue(f, out var re) || !re.IsMatch(text)) return false;

        // The pattern also matches texts with no digit, such as "", "." or "-e". A digit is
        // required here, so "1e5" passes and "." fails.
        if (f == "double")
            return text is "NaN" or "+INF" or "-INF" || text.Any(char.IsAsciiDigit);

        return true;
    }

    /// <summary>
    /// Text shown to a user for the expected form; any family without a case, string included,
    /// reads as "text".
    /// </summary>
    public static string Describe(string b) => Family(b) switch
    {
        "boolean"  => "boolean (true or false, in lower case)",
        "double"   => "number (a dot for decimals, no thousands separator)",
        "integer"  => "whole number",
        "date"     => "date (YYYY-MM-DD)",
        "dateTime" => "date and time (YYYY-MM-DDThh:mm:ss)",
        "time"     => "time (hh:mm:ss)",
        "duration" => "duration (P1Y2M3DT4H5M6S)",
        _          => "text",
    };

    /// <summary>
    /// The family of a base type: <c>decimal</c> and <c>float</c> are treated as <c>double</c>.
    /// </summary>
    static string Family(string b) => b is "decimal" or "float" ? "double" : b;

    /// <summary>The anchored lexical form of each base type but string.</summary>
    static readonly Dictionary<string, Regex> LexicalForms = new()
    {
        ["boolean"]  = new(@"^(true|false|0|1)$",                        RegexOptions.CultureInvariant),

        ["date"]     = new(@"^\d{4}-\d{2}-\d{2}(Z|([+-]\d{2}:\d{2}))?$", RegexOptions.CultureInvariant),

        ["dateTime"] = new(@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(\.\d+)?(Z|([+-]\d{2}:\d{2}))?$",
                           RegexOptions.CultureInvariant),

        // No digits at all is the grammar's own empty match, and the reading of it below.
        ["double"]   = new(@"^([-+]?[0-9]*\.?[0-9]*([eE][-+]?[0-9]+)?|NaN|\+INF|-INF)$",
                           RegexOptions.CultureInvariant),

        ["duration"] = new(@"^[-+]?P(\d+Y)?(\d+M)?(\d+D)?(T(\d+H)?(\d+M)?(\d+S)?)?$",
                           RegexOptions.CultureInvariant),

        ["integer"]  = new(@"^[+-]?(\d+)$",                              RegexOptions.CultureInvariant),

        ["time"]     = new(@"^\d{2}:\d{2}:\d{2}(\.\d+)?(Z|([+-]\d{2}:\d{2}))?$",
                           RegexOptions.CultureInvariant),
    };

    /// <summary>
    /// The base type of an IFC data type name: the boolean and logical as booleans, the dates and
    /// times as such, the integer types as integers, the text types and enumerations as strings,
    /// the reals and measures as doubles, and any other name as a string.
    /// </summary>
    public static string BaseOf(string dataType)
    {
        // Known names are tried first, then the integer and string sets, then the name endings.
        // The order matters because IFCDESCRIPTIVEMEASURE and IFCCOUNTMEASURE end in MEASURE yet
        // are text and integer.
        switch (dataType)
        {
            case "IFCBOOLEAN" or "IFCLOGICAL": return "boolean";
            case "IFCDATE":                    return "date";
            case "IFCDATETIME":                return "dateTime";
            case "IFCTIME":                    return "time";
            case "IFCDURATION":                return "duration";

            // Ratio and parameter types are real numbers without the MEASURE ending rule covering
            // all of them.
            case "IFCREAL" or "IFCNUMERICMEASURE" or "IFCPARAMETERVALUE" or "IFCRATIOMEASURE"
              or "IFCPOSITIVERATIOMEASURE" or "IFCNORMALISEDRATIOMEASURE":
                return "double";
        }

        // Example: IFCCOUNTMEASURE is found here as "integer" before the MEASURE ending would make
        // it "double".
        if (Integers.Contains(dataType)) return "integer";
        if (Strings.Contains(dataType))  return "string";

        // An enumeration, which is a STRING with a qualifier.
        if (dataType.EndsWith("ENUM", StringComparison.Ordinal)) return "string";

        // The remaining measures are numbers; any other name is text.
        return dataType.EndsWith("MEASURE", StringComparison.Ordinal) ? "double" : "string";
    }

    static readonly HashSet<string> Integers =
    [
        "IFCINTEGER", "IFCPOSITIVEINTEGER", "IFCCOUNTMEASURE", "IFCDIMENSIONCOUNT",
        "IFCDAYINMONTHNUMBER", "IFCDAYINWEEKNUMBER", "IFCMONTHINYEARNUMBER", "IFCHOURINDAY",
        "IFCMINUTEINHOUR", "IFCCARDINALPOINTREFERENCE", "IFCTIMESTAMP", "IFCDAYLIGHTSAVINGHOUR",
        "IFCYEARNUMBER",
    ];

    static readonly HashSet<string> Strings =
    [
        "IFCLABEL", "IFCTEXT", "IFCIDENTIFIER", "IFCGLOBALLYUNIQUEID", "IFCURIREFERENCE",
        "IFCDESCRIPTIVEMEASURE", "IFCBOXALIGNMENT", "IFCFONTSTYLE", "IFCFONTVARIANT", "IFCFONTWEIGHT",
        "IFCPRESENTABLETEXT", "IFCTEXTALIGNMENT", "IFCTEXTDECORATION", "IFCTEXTFONTNAME",
        "IFCTEXTTRANSFORMATION", "IFCWELLKNOWNTEXTLITERAL", "IFCLANGUAGEID", "IFCSPECULAREXPONENT",
        "IFCSPECULARROUGHNESS",
    ];

    /// <summary>Reads a number in its lexical form: the infinities and NaN by name, anything else
    /// only if it matches the form and has at least one digit, parsed in the invariant
    /// culture.</summary>
    public static bool TryNumber(string text, out double v)
    {
        // Named values are taken before the pattern, so they parse without any digit.
        switch (text)
        {
            case "INF" or "+INF": v = double.PositiveInfinity; return true;
            case "-INF":          v = double.NegativeInfinity; return true;
            case "NaN":           v = double.NaN;              return true;
        }

        // The pattern alone would pass "" or "."; the digit test turns those down with v set to 0.
        if (!LexicalForms["double"].IsMatch(text) || !text.Any(char.IsAsciiDigit))
        {
            v = 0;
            return false;
        }

        // NumberStyles.Float allows the sign, the decimal point and the exponent that the pattern
        // already admits, and nothing else, such as thousands separators.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
    }

    public static bool TryInteger(string text, out long v)
    {
        v = 0;
        // The pattern limits the text to a sign and digits. A longer value that passes it, such as
        // twenty nines, still fails in long.TryParse, which leaves v at 0.
        return LexicalForms["integer"].IsMatch(text)
            && long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out v);
    }
}
