/*
 * Decides whether a value read from an IFC model satisfies a value asked for by an IDS rule, and
 * holds the parsed rule document with its JSON form. Accepts is the entry point: it turns away
 * empty, reference and list values, then compares what is left either against one plain value
 * through Simple or against each constraint of a restriction in turn (enumeration, pattern,
 * bounds, length), failing on the first that does not hold. Numbers compare by their SI reading
 * where there is one, with a combined relative and absolute tolerance. The document types below
 * only hold what they are given, and each ToJson or Describe builds a fresh JSON tree from them,
 * with specifications numbered by position.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Ifc;

namespace Zensaren.Ids;

/// <summary>How two values are compared. Numbers are read in their SI form where the model gives one, and
/// typed whole numbers are matched as whole numbers by their declared type.</summary>
public static class IdsMatch
{
    /// <summary>Relative and absolute tolerance for comparing two readings of the same quantity. Some exporters
    /// store a value in millimetres, others in feet, and the same length comes back a tick apart.</summary>
    public const double Tolerance = 1e-6;

    /// <summary>
    /// The band is open on both sides and widens with the size of v: for v = 1000 it is 1000 ±
    /// 0.001001, so 1000.0005 is equal and 1000.002 is not; for v = 0 only the absolute 1e-6
    /// remains.
    /// </summary>
    public static bool Equal(double x, double v) => x > v - System.Math.Abs(v) * Tolerance - Tolerance
        && x < v + System.Math.Abs(v) * Tolerance + Tolerance;

    /// <summary>
    /// Declared types whose whole-number values are compared exactly rather than with the
    /// tolerance; the default string comparer makes the lookup case-sensitive, so names must be
    /// upper case as listed.
    /// </summary>
    private static readonly HashSet<string> IntegerTypes = new()
    {
        "IFCINTEGER", "IFCPOSITIVEINTEGER", "IFCCOUNTMEASURE", "IFCDIMENSIONCOUNT",
        "IFCDAYINMONTHNUMBER", "IFCDAYINWEEKNUMBER", "IFCMONTHINYEARNUMBER", "IFCTIMESTAMP",
        "IFCCARDINALPOINTREFERENCE",
    };

    /// <summary>A whole number that is untyped or of a whole-number type compares as a whole number.</summary>
    private static bool IsInteger(IfcVal x) => x.Raw is long && (x.Type is null || IntegerTypes.Contains(x.Type));

    /// <summary>
    /// A null string is refused before any value is built; any other string is wrapped and checked
    /// by Accepts like a value from the model.
    /// </summary>
    public static bool AcceptsText(IdsValue v, string? s) => s is not null && Accepts(v, new IfcVal(s, null, null));
    /// <summary>Whether the value accepts what the model said.</summary>
    public static bool Accepts(IdsValue v, IfcVal x)
    {
        // An empty model value satisfies nothing, not even a restriction with no constraints set.
        if (x.IsEmpty) return false;
        // References to other instances and lists are never compared, whatever the facet asks for.
        if (x.Raw is StepRef or List<object?>) return false;
        // A plain value takes precedence: when Simple is set, the restriction is not looked at.
        if (v.Simple is { } simple) return Simple(simple, x);
        // With no plain value the restriction is expected to be present; the checks below must all
        // pass, and a restriction with nothing set accepts every value that got this far.
        var r = v.Restriction!;
        // The enumeration lists alternatives; each entry is compared like a plain value, and any
        // one match is enough.
        if (r.Enumeration.Count > 0 && !r.Enumeration.Any(e => Simple(e, x))) return false;
        if (r.Patterns.Count > 0)
        {
            // Patterns apply only to text; a number or a boolean fails outright rather than being
            // matched against a printed form.
            if (x.Raw is not string s) return false;
            // The precompiled expressions are tried here, not the pattern strings, and one match
            // among them suffices.
            if (!r.Compiled.Any(p => XsdPattern.Matches(p, s))) return false;
        }
        // Bounds are checked only when at least one of the four is set.
        if ((r.MinInclusive ?? r.MinExclusive ?? r.MaxInclusive ?? r.MaxExclusive) is not null && !Bounds(r, x)) return false;
        if (r.Length is not null || r.MinLength is not null || r.MaxLength is not null)
        {
            // Length limits likewise apply only to text.
            if (x.Raw is not string s) return false;
            // Counted in Unicode scalar values, so a character stored as two UTF-16 units counts
            // once: a letter followed by one emoji has length 2, not 3.
            int n = s.EnumerateRunes().Count();
            if (r.Length is { } l && n != l) return false;
            if (r.MinLength is { } a && n < a) return false;
            if (r.MaxLength is { } b && n > b) return false;
        }
        return true;
    }

    /// <summary>
    /// Compares one plain facet value, given as text, against a model value; the case is picked by
    /// the runtime type of the raw value, and the case order matters because a long can reach
    /// either of the two numeric cases.
    /// </summary>
    private static bool Simple(string text, IfcVal x)
    {
        switch (x.Raw)
        {
            // Strings compare exactly and case-sensitively, with no trimming.
            case string s: return string.Equals(s, text, System.StringComparison.Ordinal);
            // Only four spellings are understood: "true" or "1" matches true, "false" or "0"
            // matches false, and any other text, "TRUE" included, matches neither.
            case bool b: return text is "true" or "1" ? b : text is "false" or "0" && !b;
            // An untyped or counting whole number with no SI reading is compared exactly, without
            // the tolerance; a long of any other declared type, such as a measure, falls through
            // to the tolerant case below.
            case long whole when IsInteger(x) && !x.Si.HasValue: return IdsTypes.TryInteger(text, out var i) && i == whole;
            case long or double:
                // The SI reading is preferred over the raw number, so a length stored as 2500
                // whose SI form is 2.5 is compared as 2.5.
                double number = x.Si ?? (x.Raw is double d ? d : (long)x.Raw!);
                // A NaN only equals NaN and an infinity only itself; finite values take the tolerance.
                return IdsTypes.TryNumber(text, out var v)
                    ? (double.IsNaN(number) ? double.IsNaN(v) : double.IsInfinity(v) ? number == v : Equal(number, v))
                    : false;
            default:
                return false;
        }
    }

    // A bound orders a number, or a date, a time or a duration given as text.
    private static bool Bounds(IdsRestriction r, IfcVal x)
    {
        // Text is ordered only when the restriction's base names a date, date-time, time or
        // duration; any other text against a bound fails.
        if (x.Raw is string s)
            return r.Base is "date" or "dateTime" or "time"
                ? OrderedText(r, s, Instant)
                : r.Base == "duration" ? OrderedText(r, s, Duration) : false;
        // Booleans and the remaining raw kinds cannot be ordered.
        if (x.Raw is not (double or long)) return false;
        double n = x.Si ?? (x.Raw is double d ? d : (long)x.Raw!);
        // Each bound is written as a negated comparison so that a NaN value fails every bound that
        // is set; a bound that is null or does not read as a number is skipped here, whereas on
        // the text path it fails the value. With MinInclusive "0" and MaxExclusive "10", 0 passes
        // and 10 fails.
        return !(TryBound(r.MinInclusive, out var lo) && !(n >= lo))
            && !(TryBound(r.MinExclusive, out var xo) && !(n > xo))
            && !(TryBound(r.MaxInclusive, out var hi) && !(n <= hi))
            && !(TryBound(r.MaxExclusive, out var no) && !(n < no));
    }

    /// <summary>
    /// Leaves v at 0 when the text is null or unreadable; callers act on the returned flag, not on
    /// v.
    /// </summary>
    internal static bool TryBound(string? t, out double v) { v = 0; return t is not null && IdsTypes.TryNumber(t, out v); }

    // A date, a date-time or a time as UTC ticks; a value without an offset is taken as UTC.
    private static double? Instant(string s)
    {
        // The formats are tried in turn under the invariant culture; the F digits are optional
        // fractional seconds, up to seven, and K takes an offset such as Z or +02:00.
        var formats = new[] {
            "yyyy-MM-dd", "yyyy-MM-ddK", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ssK",
            "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK", "HH:mm:ss", "HH:mm:ssK", "HH:mm:ss.FFFFFFF", };
        // AssumeUniversal gives offset-less text a zero offset, and UtcTicks puts every reading on
        // one scale, so the same instant written with different offsets reads the same.
        return System.DateTimeOffset.TryParseExact(s, formats, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? (double)d.UtcTicks : null;
    }

    // An xs:duration as ticks, read by XmlConvert; an unreadable one gives null.
    private static double? Duration(string s)
    {
        // Reads the xs:duration form, such as P1DT2H; text it cannot read, or a duration too long
        // for a TimeSpan, gives null instead of an exception.
        try { return System.Xml.XmlConvert.ToTimeSpan(s).Ticks; }
        catch (System.FormatException) { return null; } catch (System.OverflowException) { return null; }
    }

    // The bounds are read the same way as the value; a bound that cannot be read fails the value.
    private static bool OrderedText(IdsRestriction r, string s, System.Func<string, double?> read)
    {
        // An unreadable value fails before any bound is looked at.
        if (read(s) is not { } n) return false;
        // All four bounds must hold: an absent bound holds, and a present one must read with the
        // same reader as the value and then compare correctly.
        return Holds(r.MinInclusive, (a, b) => a >= b) && Holds(r.MinExclusive, (a, b) => a > b)
            && Holds(r.MaxInclusive, (a, b) => a <= b) && Holds(r.MaxExclusive, (a, b) => a < b);
        // A local function capturing n, so although declared after the return it compares against
        // the value already read.
        bool Holds(string? t, System.Func<double, double, bool> ok) => t is null || (read(t) is { } bound && ok(n, bound));
    }
}

/// <summary>
/// Holds a parsed document: its information part and its specifications.
/// </summary>
public sealed class IdsDocument(IdsInfo Info, IReadOnlyList<IdsSpecification> Specifications)
{
    /// <summary>The information part.</summary>
    public IdsInfo Info { get; } = Info;
    /// <summary>The rules, in document order.</summary>
    public IReadOnlyList<IdsSpecification> Specifications { get; } = Specifications;

    /// <summary>
    /// Numbers each specification by its zero-based position in the list, which becomes its index
    /// field.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["info"] = Info.ToJson(),
        ["specifications"] = new JsonArray(System.Linq.Enumerable.Select(Specifications, (s, i) => s.ToJson(i)).ToArray()),
    };
}

public sealed class IdsInfo(string Title, string? Copyright, string? Version, string? Description,
    string? Author, string? Date, string? Purpose, string? Milestone)
{
    public string Title { get; } = Title;
    public string? Copyright { get; } = Copyright;
    public string? Version { get; } = Version;
    public string? Description { get; } = Description;
    public string? Author { get; } = Author;
    public string? Date { get; } = Date;
    public string? Purpose { get; } = Purpose;
    public string? Milestone { get; } = Milestone;

    public JsonObject ToJson()
    {
        // Title is always written, even when empty; every other field is left out when null or
        // empty.
        var o = new JsonObject { ["title"] = Title };
        void Add(string k, string? v) { if (!string.IsNullOrEmpty(v)) o[k] = v; }
        Add("copyright", Copyright); Add("version", Version); Add("description", Description);
        Add("author", Author); Add("date", Date); Add("purpose", Purpose); Add("milestone", Milestone);
        return o;
    }
}

/// <summary>
/// One rule: the facets that pick the objects it applies to, the facets those objects must satisfy,
/// and occurrence limits that decide how many objects may match.
/// </summary>
public sealed class IdsSpecification(string Name, IReadOnlyList<string> IfcVersions,
    string? Identifier, string? Description, string? Instructions,
    int MinOccurs, int? MaxOccurs,
    IReadOnlyList<IdsFacet> Applicability, IReadOnlyList<IdsFacet> Requirements, string RequirementsDescription)
{
    public string Name { get; } = Name;
    /// <summary>The schemas it was written for, in order of appearance.</summary>
    public IReadOnlyList<string> IfcVersions { get; } = IfcVersions;
    public string? Identifier { get; } = Identifier;
    public string? Description { get; } = Description;
    public string? Instructions { get; } = Instructions;
    public int MinOccurs { get; } = MinOccurs;
    /// <summary>Null means unbounded.</summary>
    public int? MaxOccurs { get; } = MaxOccurs;
    public IReadOnlyList<IdsFacet> Applicability { get; } = Applicability;
    public IReadOnlyList<IdsFacet> Requirements { get; } = Requirements;
    public string RequirementsDescription { get; } = RequirementsDescription;

    /// <summary>
    /// MaxOccurs 0 is tested first, so it means prohibited whatever MinOccurs is; otherwise
    /// MinOccurs 0 gives optional and 1 or more gives required. For example 0..unbounded is
    /// optional, 1..unbounded required, 0..0 prohibited.
    /// </summary>
    public IdsUsage Usage => MaxOccurs == 0 ? IdsUsage.Prohibited : MinOccurs < 1 ? IdsUsage.Optional : IdsUsage.Required;

    public JsonObject ToJson(int index)
    {
        // Facets are written through Describe, so the JSON carries their kind, readable text and
        // cardinality rather than their values; usage is the lower-case enum name.
        var o = new JsonObject
        {
            ["index"] = index, ["name"] = Name,
            ["ifcVersion"] = new JsonArray(IfcVersions.Select(v => (JsonNode)v).ToArray()),
            ["usage"] = Usage.ToString().ToLowerInvariant(),
            ["applicability"] = new JsonArray(Applicability.Select(f => f.Describe()).ToArray()),
            ["requirements"] = new JsonArray(Requirements.Select(f => f.Describe()).ToArray()),
        };
        // Optional texts are written only when they have content.
        if (!string.IsNullOrEmpty(Identifier)) o["identifier"] = Identifier;
        if (!string.IsNullOrEmpty(Description)) o["description"] = Description;
        if (!string.IsNullOrEmpty(Instructions)) o["instructions"] = Instructions;
        return o;
    }
}

/// <summary>A value a facet asks for: a plain value (<see cref="Simple"/>) that must match exactly, or a
/// restriction (<see cref="Restriction"/>) on what the value may be.</summary>
public sealed class IdsValue(string? Simple, IdsRestriction? Restriction)
{
    public string? Simple { get; } = Simple;
    public IdsRestriction? Restriction { get; } = Restriction;
    /// <summary>A plain facet-value that must match exactly.</summary>
    public static IdsValue Of(string simple) => new(simple, null);
    /// <summary>
    /// A plain value prints as itself, a restriction as its readable summary, and a value with
    /// neither as empty text.
    /// </summary>
    public override string ToString() => Simple ?? (Restriction?.ToString() ?? "");
}

public sealed class IdsRestriction(string? Base, IReadOnlyList<string> Enumeration,
    IReadOnlyList<string> Patterns, string? MinInclusive, string? MinExclusive,
    string? MaxInclusive, string? MaxExclusive, int? Length, int? MinLength, int? MaxLength)
{
    public string? Base { get; } = Base;
    public IReadOnlyList<string> Enumeration { get; } = Enumeration;

    /// <summary>XML Schema regular expressions, not .NET ones.</summary>
    public IReadOnlyList<string> Patterns { get; } = Patterns;
    /// <summary>
    /// Starts empty and is set through an object initializer by whoever builds the restriction;
    /// Accepts matches patterns against this list only, never against Patterns.
    /// </summary>
    internal IReadOnlyList<System.Text.RegularExpressions.Regex> Compiled { get; init; } = System.Array.Empty<System.Text.RegularExpressions.Regex>();

    public string? MinInclusive { get; } = MinInclusive;
    public string? MinExclusive { get; } = MinExclusive;
    public string? MaxInclusive { get; } = MaxInclusive;
    public string? MaxExclusive { get; } = MaxExclusive;
    public int? Length { get; } = Length;
    public int? MinLength { get; } = MinLength;
    public int? MaxLength { get; } = MaxLength;

    public override string ToString()
    {
        // Joins the set constraints in a fixed order with commas: an enumeration of A and B with
        // MaxLength 5 gives one of „A”, „B”, at most 5 characters, and a restriction with nothing
        // set gives empty text.
        var parts = new List<string>();
        if (Enumeration.Count > 0) parts.Add("one of " + string.Join(", ", Enumeration.Select(e => "„" + e + "”")));
        if (Patterns.Count > 0) parts.Add("matching " + string.Join(" or ", Patterns.Select(p => "/" + p + "/")));
        if (MinInclusive is not null) parts.Add("≥ " + MinInclusive);
        if (MinExclusive is not null) parts.Add("> " + MinExclusive);
        if (MaxInclusive is not null) parts.Add("≤ " + MaxInclusive);
        if (MaxExclusive is not null) parts.Add("< " + MaxExclusive);
        if (Length is { } l) parts.Add($"{l} characters");
        if (MinLength is { } a) parts.Add($"at least {a} characters");
        if (MaxLength is { } b) parts.Add($"at most {b} characters");
        return string.Join(", ", parts);
    }
}

/// <summary>One condition in an applicability or a requirement.</summary>
public abstract class IdsFacet
{
    protected IdsFacet(IdsCardinality Cardinality, string? Instructions)
    {
        this.Cardinality = Cardinality;
        this.Instructions = Instructions;
    }

    public abstract string Kind { get; }       // entity | attribute | property | material | classification | partOf
    public abstract string Text { get; }       // a readable description of the condition
    public IdsCardinality Cardinality { get; }
    public string? Instructions { get; }

    /// <summary>
    /// The common JSON form of every facet: kind, readable text and the cardinality as its
    /// lower-case enum name, with instructions only when present.
    /// </summary>
    public JsonObject Describe()
    {
        var o = new JsonObject { ["kind"] = Kind, ["text"] = Text, ["cardinality"] = Cardinality.ToString().ToLowerInvariant() };
        if (!string.IsNullOrEmpty(Instructions)) o["instructions"] = Instructions;
        return o;
    }
}

/// <summary>
/// Takes no cardinality: an entity facet is always required.
/// </summary>
public sealed class IdsEntityFacet(IdsValue Name, IdsValue? PredefinedType, string? Instructions = null)
    : IdsFacet(IdsCardinality.Required, Instructions)
{
    public IdsValue Name { get; } = Name;
    public IdsValue? PredefinedType { get; } = PredefinedType;
    public override string Kind => "entity";
    public override string Text => PredefinedType is null ? $"Entity {Name}" : $"Entity {Name} of type {PredefinedType}";
}

public sealed class IdsAttributeFacet(IdsValue Name, IdsValue? Value, IdsCardinality Cardinality = IdsCardinality.Required, string? Instructions = null)
    : IdsFacet(Cardinality, Instructions)
{
    public IdsValue Name { get; } = Name;
    public IdsValue? Value { get; } = Value;
    public override string Kind => "attribute";
    public override string Text => Value is null ? $"Attribute {Name}" : $"Attribute {Name} = {Value}";
}

public sealed class IdsClassificationFacet(IdsValue? Value, IdsValue? System, string? Uri = null,
    IdsCardinality Cardinality = IdsCardinality.Required, string? Instructions = null)
    : IdsFacet(Cardinality, Instructions)
{
    public IdsValue? Value { get; } = Value;
    public IdsValue? System { get; } = System;
    public string? Uri { get; } = Uri;
    public override string Kind => "classification";
    /// <summary>
    /// With Value null the text names only the system; a null System prints as empty.
    /// </summary>
    public override string Text => Value is null ? $"Classified in {System}" : $"Classified in {System} as {Value}";
}

public sealed class IdsPropertyFacet(IdsValue? PropertySet, IdsValue? BaseName, string? DataType, IdsValue? Value,
    string? Uri = null, IdsCardinality Cardinality = IdsCardinality.Required, string? Instructions = null)
    : IdsFacet(Cardinality, Instructions)
{
    public IdsValue? PropertySet { get; } = PropertySet;
    public IdsValue? BaseName { get; } = BaseName;
    public string? DataType { get; } = DataType;
    public IdsValue? Value { get; } = Value;
    public string? Uri { get; } = Uri;
    public override string Kind => "property";
    /// <summary>
    /// Absent parts print as empty, so a facet with only a base name FireRating reads "Property
    /// .FireRating".
    /// </summary>
    public override string Text => $"Property {PropertySet}.{BaseName}" +
        (DataType is null ? "" : $" ({DataType})") + (Value is null ? "" : $" = {Value}");
}

public sealed class IdsMaterialFacet(IdsValue? Value, string? Uri = null,
    IdsCardinality Cardinality = IdsCardinality.Required, string? Instructions = null)
    : IdsFacet(Cardinality, Instructions)
{
    public IdsValue? Value { get; } = Value;
    public string? Uri { get; } = Uri;
    public override string Kind => "material";
    public override string Text => Value is null ? "A material" : $"Material {Value}";
}

public sealed class IdsPartOfFacet(IdsEntityFacet Entity, string? Relation, IdsCardinality Cardinality = IdsCardinality.Required, string? Instructions = null)
    : IdsFacet(Cardinality, Instructions)
{
    public IdsEntityFacet Entity { get; } = Entity;
    public string? Relation { get; } = Relation;
    public override string Kind => "partOf";
    /// <summary>
    /// Reuses the entity's text with every occurrence of "Entity " removed, so an entity IFCWALL
    /// with relation IFCRELAGGREGATES reads "Part of IFCWALL by IFCRELAGGREGATES".
    /// </summary>
    public override string Text => "Part of " + Entity.Text.Replace("Entity ", "") + (Relation is null ? "" : " by " + Relation);
}

/// <summary>
/// The list constructor first runs this one with the joined text, which sets Problems to that
/// single string, then replaces it with the list; an empty list gives an empty message and no
/// problems.
/// </summary>
public sealed class IdsFormatException(string message) : System.FormatException(message)
{
    /// <summary>Every problem found, the message joining them.</summary>
    public IdsFormatException(IReadOnlyList<string> problems) : this(string.Join(" ", problems)) => Problems = problems;

    /// <summary>
    /// Made from a message alone, Problems holds exactly one entry, the message itself.
    /// </summary>
    public IReadOnlyList<string> Problems { get; } = new[] { message };
}
