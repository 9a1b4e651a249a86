using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Zensaren.Platform.ProfileLibraries;

/// <summary>Section standards, the coarse kind. Profiles carry specific
/// ones; a classifier groups them by designation prefix. A value it
/// doesn't recognize gets no coarser level.</summary>
public static class ProfileStandards
{
    /// <summary>Project attribute under which the chosen standards are kept.</summary>
    public const string Key = "profileStandards";

    public const string En   = "EN";
    public const string Aisc = "AISC / ASTM";

    static readonly (string Prefix, string Group)[] Known =
    [
        ("AS/NZS", "AS/NZS"),
        ("AS", "AS/NZS"),
        ("BS", "BS"),
        ("DIN", "DIN"),
        ("JIS", "JIS"),
        ("GB", "GB"),
        ("CSA", "CSA"),
        ("IS", "IS"),
        ("GOST", "GOST"),
    ];

    /// <summary>The coarse group of a specific standard, or null when it
    /// isn't recognized — no recognition, no coarser level, no EN
    /// fallback.</summary>
    public static string? Group(string? standard)
    {
        if (string.IsNullOrWhiteSpace(standard))
        {
            return null;
        }
        var s = standard.Trim().ToUpperInvariant();

        // Euronorm: bare ("EN 10058") or as a modifier of a prefixed code
        // ("UNI EN 1993").
        if (s.StartsWith(En) && (s.Length == 2 || !char.IsLetter(s[2])))
        {
            return En;
        }
        // Matches a two-to-four letter national prefix followed by EN, as in "UNI EN 1993" or
        // "BS-EN10025"; it must come before the prefix table, or "BS EN" would fall into BS.
        if (Regex.IsMatch(s, @"^[A-Z]{2,4}[\s\-]?EN[\s\-\d]"))
        {
            return En;
        }

        if (s.StartsWith("ASTM") || s.StartsWith("AISC"))
        {
            return Aisc;
        }

        // "AS/NZS" is listed before "AS" so the longer prefix wins; the letter test stops
        // "ASTM"-like words or "ISO" from matching "AS" or "IS".
        foreach ((string prefix, string group) in Known)
        {
            if (s.StartsWith(prefix) && (s.Length == prefix.Length || !char.IsLetter(s[prefix.Length])))
            {
                return group;
            }
        }
        return null;
    }

    /// <summary>A profile's standard: the library's own, else the profile's
    /// group, else the library's name.</summary>
    public static string? Of(ProfileLibrary library, SectionProfile p) =>
        Clean(library.Standard) ?? Group(p.Standard) ?? library.Name;

    /// <summary>Distinct standards across a library's profiles, first-occurrence
    /// order.</summary>
    public static List<string?> Of(ProfileLibrary library)
    {
        return
        [
            .. library.Profiles.Select(p => Of(library, p)).Distinct()
        ];
    }

    static string? Clean(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>The project's persisted standards, or null when never saved
    /// (callers derive instead).</summary>
    public static List<string>? OfProject(Zensaren.Model.IModelView m)
    {
        if (Spatial.Project(m)?.Attrs[Key] is not JsonArray a)
        {
            return null;
        }
        // Entries that are blank or not strings are dropped; duplicates are removed
        // case-sensitively here, unlike Read.
        return a.Select(x => Clean((string?)x)).OfType<string>().Distinct().ToList();
    }

    /// <summary>Standards from a command argument: string entries only,
    /// trimmed, case-insensitively distinct; null when not an array.</summary>
    public static List<string>? Read(JsonNode? n)
    {
        if (n is not JsonArray a)
        {
            return null;
        }
        return a.Select(x => x is JsonValue v && v.TryGetValue<string>(out string? s) ? Clean(s) : null)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static void Write(JsonObject projectAttrs, IReadOnlyList<string>? standards)
    {
        // A null list removes the attribute, so the project returns to deriving its standards.
        if (standards is null)
        {
            projectAttrs.Remove(Key);
            return;
        }
        projectAttrs[Key] = new JsonArray(standards.Select(s => (JsonNode?)s).ToArray());
    }

    public static void Register(IModuleRegistry r)
    {
        r.Command("profiles.setStandards", "Profile standards", new CommandHandler((ICommandContext ctx, JsonObject a) =>
        {
            Zensaren.Model.Entity project = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
            // The attributes are cloned and the whole entity replaced, so the current entity is
            // not changed in place.
            JsonObject attrs = project.CloneAttrs();
            // An argument that is not an array reads as null and so clears the saved standards.
            Write(attrs, Read(a["standards"]));
            ctx.Replace(project.With((string?)null, attrs, (string?)null));
            return null;
        }));
    }
}
