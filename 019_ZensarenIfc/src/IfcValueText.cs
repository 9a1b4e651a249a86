using System.Globalization;
using System.Text.RegularExpressions;

namespace Zensaren.Ifc;

/// <summary>Parses the Revit-style typed value text an ELEMENT-PARAMETER write carries ("Double:300.0",
/// "Integer:2", "DoubleLength:3.5") into the IFC typed-literal source text a model
/// property wants ("IFCREAL(300.)", "IFCINTEGER(2)", "IFCLENGTHMEASURE(3.5)"), plus its straight
/// value as text.</summary>
public static partial class IfcValueText
{
    /// <summary>Returns the typed literal source text ("PROPERTYTYPE(value)") and the value's straight
    /// text, or null when the text carries no recognisable value. A measurement kind gets its measure
    /// type (IFCLENGTHMEASURE, IFCAREAMEASURE, IFCVOLUMEMEASURE, IFCPLANEANGLEMEASURE), an Int prefix
    /// gets IFCINTEGER; every other prefixed number gets IFCREAL.</summary>
    public static (string Type, string Show)? Parse(string? text)
    {
        // Null, empty or whitespace-only text yields null rather than an empty literal.
        if (string.IsNullOrWhiteSpace(text)) return null;
        string value = text.Trim();

        // The Revit prefix form: a known storage prefix, an optional measurement KIND (Length, Area,
        // Volume, Angle), then one number. A KIND keeps the number as written and labels it the IFC
        // measure; without one, an Int prefix reads as IFCINTEGER and any other as IFCREAL.
        // A number that will not parse leaves the text unparsed.
        Match prefixed = Prefixed().Match(value);
        if (prefixed.Success)
        {
            string number = prefixed.Groups["n"].Value.Trim();
            // The comma counts as the decimal mark only when no point is present. "4,5" becomes
            // "4.5", while the regex lets only one separator through.
            if (!number.Contains('.')) number = number.Replace(',', '.'); // a loose-pasted "4,5" reads "4.5"
            if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out double magnitude))
                return null;
            // A measure kind takes precedence over the base, so "IntLength:3" gives
            // IFCLENGTHMEASURE(3.) rather than IFCINTEGER.
            string type = prefixed.Groups["kind"].Value switch
            {
                "Length" => "IFCLENGTHMEASURE",
                "Area" => "IFCAREAMEASURE",
                "Volume" => "IFCVOLUMEMEASURE",
                "Angle" => "IFCPLANEANGLEMEASURE",
                _ => prefixed.Groups["base"].Value.StartsWith("Int", StringComparison.Ordinal) ? "IFCINTEGER" : "IFCREAL",
            };
            // IFCINTEGER is written only for a whole magnitude. "Integer:2" gives IFCINTEGER(2)
            // and shows "2", while "Int:2.5" keeps the type but writes the real 2.5.
            return type == "IFCINTEGER" && Math.Abs(magnitude - Math.Round(magnitude)) < 1e-9
                ? (Typed(type, ((long)Math.Round(magnitude)).ToString(CultureInfo.InvariantCulture)), Show(magnitude))
                : (Typed(type, Real(magnitude)), Show(magnitude));
        }

        // A loose unit-suffixed number ("2500.0 mm", "3 m2") with no storage prefix names that unit by
        // hand and takes the IFC nature: length/mm → IFCLENGTHMEASURE, m2 → IFCAREAMEASURE, m3 →
        // IFCVOLUMEMEASURE, kg → IFCMASSMEASURE — every measure straight SI. Head symbols "μ"/"u" are
        // left out, so μm-annotated text stays unparsed.
        Match unit = WithUnit().Match(value);
        // The unit form accepts only a point as decimal mark; "2,5 m" matches neither form and
        // yields null.
        if (unit.Success && double.TryParse(unit.Groups["n"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double scalar))
        {
            (string type, double scale) = unit.Groups["u"].Value switch
            {
                "kg" => ("IFCMASSMEASURE", 1.0),
                "g" => ("IFCMASSMEASURE", 0.001),
                "t" => ("IFCMASSMEASURE", 1000.0),
                "m" => ("IFCLENGTHMEASURE", 1.0),
                "mm" => ("IFCLENGTHMEASURE", 0.001),
                "cm" => ("IFCLENGTHMEASURE", 0.01),
                "m2" or "m²" => ("IFCAREAMEASURE", 1.0),
                "m3" or "m³" => ("IFCVOLUMEMEASURE", 1.0),
                _ => ("", 0.0),
            };
            // Show keeps the original text, unit included. "2500.0 mm" gives
            // IFCLENGTHMEASURE(0.001 × 2500 = 2.5) and shows "2500.0 mm".
            return type.Length == 0 ? null : (Typed(type, Real(scalar * scale)), value);
        }

        // A bare signed or decimal numeral reads as a real: "2.5" → IFCREAL(2.5).
        return Plain().IsMatch(value) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double plain)
            ? (Typed("IFCREAL", Real(plain)), Show(plain))
            : null;
    }

    private static string Typed(string type, string value) => type + "(" + value + ")";
    /// <summary>An IFC real literal — always with a decimal point, so the entity reads back as IFCREAL
    /// and not IFCINTEGER.</summary>
    private static string Real(double v)
    {
        string text = v.ToString("R", CultureInfo.InvariantCulture); // round-trip shortest
        // The round-trip "R" form can spell tiny reals as "1E-05"; the point goes before the exponent,
        // so it reads "1.E-05".
        if (text.Contains('.')) return text;
        int e = text.IndexOfAny(['E', 'e']);
        // "3" becomes "3." and "1E-05" becomes "1.E-05".
        return e < 0 ? text + "." : text[..e] + "." + text[e..];
    }
    /// <summary>
    /// Display text is rounded to six places, so 0.1234567 shows "0.123457".
    /// </summary>
    private static string Show(double v) => Math.Round(v, 6).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The kind must follow the base with no gap, and whitespace is allowed only around the number
    /// after the colon.
    /// </summary>
    [GeneratedRegex(@"^(?<base>Double|Single|Float|Int16|Int32|Int64|Int|Integer|Number)(?<kind>Length|Area|Volume|Angle)?:(?<n>\s*[-+]?[0-9]+(?:[.,][0-9]+)?(?:[eE][-+]?[0-9]+)?\s*)$")]
    private static partial Regex Prefixed();
    /// <summary>
    /// Because of the closing anchor, "m" backtracks to "m2" or "m3" when the text goes on, so "3
    /// m2" reads as area.
    /// </summary>
    [GeneratedRegex(@"^(?<n>[-+]?[0-9]+(?:\.[0-9]+)?(?:[eE][-+]?[0-9]+)?)\s*(?<u>kg|g|t|mm|cm|m|m2|m²|m3|m³)$")]
    private static partial Regex WithUnit();
    /// <summary>
    /// A bare numeral needs a sign or a decimal point. "2500" alone yields null, while "+3" and
    /// "2.5" pass.
    /// </summary>
    [GeneratedRegex(@"^(?:[-+][0-9]+(?:\.[0-9]+)?|[0-9]+\.[0-9]+)(?:[eE][-+]?[0-9]+)?$")]
    private static partial Regex Plain();
}
