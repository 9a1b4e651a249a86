using System;
using System.Collections.Generic;
using Zensaren.Ifc;

namespace Zensaren.Ids;

/// <summary>
/// The bit of IFCUNITASSIGNMENT that the value tests need: which unit governs which measure, and
/// the chain of conversions that ends at SI.
/// </summary>
internal static class IfcUnits
{
    static readonly Dictionary<string, string> MeasureUnits = new()
    {
        ["IFCLENGTHMEASURE"] = "LENGTHUNIT", ["IFCPOSITIVELENGTHMEASURE"] = "LENGTHUNIT", ["IFCNONNEGATIVELENGTHMEASURE"] = "LENGTHUNIT",
        ["IFCAREAMEASURE"] = "AREAUNIT", ["IFCVOLUMEMEASURE"] = "VOLUMEUNIT", ["IFCMASSMEASURE"] = "MASSUNIT",
        ["IFCTIMEMEASURE"] = "TIMEUNIT", ["IFCPLANEANGLEMEASURE"] = "PLANEANGLEUNIT", ["IFCPOSITIVEPLANEANGLEMEASURE"] = "PLANEANGLEUNIT",
        ["IFCFORCEMEASURE"] = "FORCEUNIT", ["IFCPRESSUREMEASURE"] = "PRESSUREUNIT", ["IFCENERGYMEASURE"] = "ENERGYUNIT",
        ["IFCPOWERMEASURE"] = "POWERUNIT", ["IFCELECTRICCURRENTMEASURE"] = "ELECTRICCURRENTUNIT",
        ["IFCELECTRICVOLTAGEMEASURE"] = "ELECTRICVOLTAGEUNIT", ["IFCFREQUENCYMEASURE"] = "FREQUENCYUNIT",
        ["IFCTHERMODYNAMICTEMPERATUREMEASURE"] = "THERMODYNAMICTEMPERATUREUNIT", ["IFCLUMINOUSFLUXMEASURE"] = "LUMINOUSFLUXUNIT",
        ["IFCILLUMINANCEMEASURE"] = "ILLUMINANCEUNIT",
    };

    /// <summary>The UnitType a measurable IfcValue is measured in.</summary>
    public static string? UnitTypeOf(string measure) => MeasureUnits.GetValueOrDefault(measure);

    static double Prefix(string? p) => p switch
    {
        "EXA" => 1e18, "PETA" => 1e15, "TERA" => 1e12, "GIGA" => 1e9, "MEGA" => 1e6, "KILO" => 1e3,
        "HECTO" => 100, "DECA" => 10, "DECI" => 0.1, "CENTI" => 0.01, "MILLI" => 1e-3, "MICRO" => 1e-6,
        "NANO" => 1e-9, "PICO" => 1e-12, "FEMTO" => 1e-15, "ATTO" => 1e-18, _ => 1,
    };

    /// <summary>How many of this unit go in one SI unit. IFCMEASUREWITHUNIT is defined by multiplying
    /// the value with it; an entity's IfcNamedUnitDimension exponents take it to the SI dimension.
    /// Without it an "impostor" — 175 in mm against an IfcMeasureWithUnit of 0.175 m — passes every
    /// other cross-check, so this is the check, not decoration.</summary>
    public static double Factor(IfcFacts f, StepEntity u, int depth = 0)
    {
        if (u.Type == "IFCSIUNIT")
        {
            // A missing or unknown prefix yields 1, so the plain SI unit is the baseline.
            var bare = Prefix((u[2] as StepEnum)?.Value);
            // The prefix is squared or cubed for area and volume: MILLI SQUARE_METRE gives 1e-6.
            // GRAM is scaled by 1e-3 because the SI base is the kilogram, so KILO GRAM gives 1.
            return (u[3] as StepEnum)?.Value switch
            {
                "SQUARE_METRE" => bare * bare, "CUBIC_METRE" => bare * bare * bare, "GRAM" => bare * 1e-3, _ => bare,
            };
        }
        // Depth is capped at 4, which ends cycles and deep chains. A unit that reaches the cap, or
        // has no readable measure, counts as 1.
        if (u.Type.StartsWith("IFCCONVERSIONBASEDUNIT", StringComparison.Ordinal) && depth < 4 && f.Get(u[3]) is { } m)
        {
            // The factor may be stored as a real or an integer. Anything else becomes 0, which the
            // next check turns into a fallback of 1.
            var fac = IfcFacts.Plain(m[0]).Raw is double d ? d : IfcFacts.Plain(m[0]).Raw is long l ? l : 0;
            // The factor applies to the unit it is measured in, so the chain multiplies down to
            // SI. For example, 0.3048 in a unit of MILLI METRE gives 0.3048 * 1e-3.
            if (fac > 0 && f.Get(m[1]) is { } p) return fac * Factor(f, p, depth + 1);
        }
        return 1;
    }
}

/// <summary>
/// Translation of an XML Schema <b>pattern</b> into the .NET regex dialect, so the
/// values in an IDS are compared the way the IDS speaks rather than the way the host regex does.
/// .NET accepts most of the escapes, but not <c>\i</c> and <c>\c</c> as its names, and it accepts a
/// bare <c>]</c> where Schema does not. Inside a class the escapes
/// keep their meaning; outside it <c>.</c> does not cross a line break.
/// </summary>
public static class XsdPattern
{
    const string NameStart = @"\p{L}\p{Nl}_:";                                      // \i
    const string NameChar = @"\p{L}\p{Nl}\p{Mn}\p{Mc}\p{Nd}\p{Pc}·_:.\-";             // \c
    const string Word = @"\p{L}\p{M}\p{N}\p{S}";                                    // \w
    const string NotWord = @"\p{P}\p{Z}\p{C}";                                      // \W

    public static string Translate(string xsd)
    {
        // Schema patterns match the whole value. The pattern is wrapped in \A(?:...)\z so an
        // alternation such as a|b stays anchored on both ends.
        var sb = new System.Text.StringBuilder(@"\A(?:");
        var inClass = 0;
        for (var i = 0; i < xsd.Length; i++)
        {
            var c = xsd[i];
            if (c == '\\')
            {
                if (i + 1 >= xsd.Length) throw new FormatException("The pattern ends with a lone backslash.");
                var e = xsd[++i];
                switch (e)
                {
                    case '(' or ')' or '*' or '+' or '-' or '.' or '?' or '[' or '\\' or ']' or '^' or '{' or '|' or '}'
                        or 'n' or 'r' or 't':
                        sb.Append('\\').Append(e); break;
                    case 'd': sb.Append(@"\p{Nd}"); break;
                    // A negated escape cannot be spread as members inside a class, so it is
                    // rejected there rather than mistranslated.
                    case 'D': sb.Append(inClass > 0 ? throw new FormatException(@"\D inside a character class is not supported.") : @"\P{Nd}"); break;
                    // Inside a class only the members are appended, because the enclosing brackets
                    // already exist.
                    case 's': sb.Append(inClass > 0 ? " \\t\\n\\r" : @"[ \t\n\r]"); break;
                    case 'S': sb.Append(inClass > 0 ? throw new FormatException(@"\S inside a character class is not supported.") : @"[^ \t\n\r]"); break;
                    case 'w': sb.Append(inClass > 0 ? Word : @"[\p{L}\p{M}\p{N}\p{S}]"); break;
                    case 'W': sb.Append(inClass > 0 ? NotWord : @"[\p{P}\p{Z}\p{C}]"); break;
                    case 'i': sb.Append(inClass > 0 ? NameStart : @"[" + NameStart + "]"); break;
                    case 'I': sb.Append(inClass > 0 ? throw new FormatException(@"\I inside a character class is not supported.") : @"[^" + NameStart + "]"); break;
                    case 'c': sb.Append(inClass > 0 ? NameChar : @"[" + NameChar + "]"); break;
                    case 'C': sb.Append(inClass > 0 ? throw new FormatException(@"\C inside a character class is not supported.") : @"[^" + NameChar + "]"); break;
                    case 'P' or 'p':
                        var close = xsd.IndexOf('}', i);
                        if (i + 1 >= xsd.Length || xsd[i + 1] != '{' || close < 0)
                            throw new FormatException($@"\{e} needs a category in braces, as \{e}{{Lu}}.");
                        // This copies from '{' through '}' inclusive, which is close - i
                        // characters. For \p{Lu} it appends "{Lu}", then i jumps to the brace.
                        sb.Append('\\').Append(e).Append(xsd, i + 1, close - i); i = close; break;
                    default: throw new FormatException($@"\{e} is not an escape of XML Schema patterns.");
                }
                continue;
            }
            if (inClass > 0)
            {
                // A nested '[' is counted so that a class subtraction like [a-z-[aeiou]] closes at
                // the right ']'.
                if (c == '[') { inClass++; sb.Append(c); }
                else if (c == ']') { inClass--; sb.Append(c); }
                else sb.Append(c);
                continue;
            }
            switch (c)
            {
                case '[': inClass++; sb.Append(c); break;
                case ']': throw new FormatException("A ] without its [.");
                // Schema has no anchors, so ^ and $ are literal characters.
                case '^': sb.Append(@"\^"); break;
                case '$': sb.Append(@"\$"); break;
                // Outside a class, Schema '.' excludes only \n and \r.
                case '.': sb.Append(@"[^\n\r]"); break;                                       // in Schema `.' does not cross a line break
                // Schema groups only capture. (?...) is refused so no .NET group syntax slips
                // through.
                case '(': if (i + 1 < xsd.Length && xsd[i + 1] == '?') throw new FormatException("(? constructs are not part of XML Schema patterns."); sb.Append(c); break;
                case '*' or '+' or '?' or '}':
                    sb.Append(c);
                    // A quantifier followed by + or ? would be lazy or possessive in .NET. Schema
                    // has neither, so it is refused.
                    if (i + 1 < xsd.Length && xsd[i + 1] is '+' or '?') throw new FormatException("Lazy quantifiers are not part of XML Schema patterns.");
                    break;
                default: sb.Append(c); break;
            }
        }
        // If a class is still open at the end, the brackets are unbalanced.
        if (inClass > 0) throw new FormatException("A [ without its ].");
        return sb.Append(@")\z").ToString();
    }

    /// <summary>Compiles, so an unparseable restriction is an error on the document rather than a throw mid-run.</summary>
    public static System.Text.RegularExpressions.Regex Compile(string xsd)
    {
        var pattern = Translate(xsd);
        try
        {
            // CultureInvariant keeps case and category handling independent of the host culture.
            // The two-second timeout bounds runaway backtracking.
            return new System.Text.RegularExpressions.Regex(pattern,
                System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromSeconds(2));
        }
        catch (ArgumentException e) { throw new FormatException($"The pattern „{xsd}” does not read: {e.Message}"); }
    }

    /// <summary>Matches a value; a match that times out counts as no match.</summary>
    public static bool Matches(System.Text.RegularExpressions.Regex r, string value)
    {
        // A timeout is reported as a failed match, not an exception.
        try { return r.IsMatch(value); }
        catch (System.Text.RegularExpressions.RegexMatchTimeoutException) { return false; }
    }
}
