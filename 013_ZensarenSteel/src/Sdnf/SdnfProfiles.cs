using System;
using System.Globalization;
using System.Linq;
using Zensaren.Model;
using Zensaren.Platform.ProfileLibraries;
using Zensaren.Structure;

namespace Zensaren.Steel.Sdnf;

/// <summary>
/// Profile names between SDNF and Zensaren's sections: the project's profiles first, then the
/// built-in library, and a placeholder for a name neither knows.
/// </summary>
public static class SdnfProfiles
{
    /// <summary>The size of a placeholder section, a square.</summary>
    public const double PlaceholderSize = 0.1;

    /// <summary>The section a file's profile name stands for, or null when no library has it.</summary>
    public static Section? Resolve(IModelView m, string size)
    {
        if (string.IsNullOrWhiteSpace(size)) return null;
        var key = Key(size);
        foreach (var e in m.OfClass(ProjectProfiles.Class))
            if (ProjectProfiles.Read(e) is { } p && Key(p.Name) == key)
                return Section.From(p.SectionJson(e.Id));
        return Section.Named(size);
    }

    /// <summary>A square of <see cref="PlaceholderSize"/> named after a profile no library has.</summary>
    public static Section Placeholder(string name) => Section.Rectangle(PlaceholderSize, PlaceholderSize) with { Name = name };

    /// <summary>Whether the section is a placeholder: a named square no library knows.</summary>
    public static bool IsPlaceholder(Section s)
        => s.Kind == "rectangle" && s.Name != null && s.Width == PlaceholderSize && s.Depth == PlaceholderSize
            && Section.Named(s.Name) == null;

    /// <summary>The name a section goes out under: its own, else its kind and sizes in millimetres.</summary>
    public static string NameOf(Section s)
    {
        if (!string.IsNullOrWhiteSpace(s.Name)) return s.Name;
        static string Mm(double v) => (v * 1000).ToString("0.#", CultureInfo.InvariantCulture);
        return s.Kind switch
        {
            "rectangle" => $"PL {Mm(s.Width)}x{Mm(s.Depth)}",
            "circle" => $"RD {Mm(s.Width)}",
            "CHS" => $"CHS {Mm(s.Width)}x{Mm(s.Web)}",
            "RHS" => $"RHS {Mm(s.Depth)}x{Mm(s.Width)}x{Mm(s.Web)}",
            _ => $"{s.Kind} {Mm(s.Depth)}x{Mm(s.Width)}",
        };
    }

    static string Key(string? name)
        => new string([.. (name ?? "").Where(c => !char.IsWhiteSpace(c))]).ToUpperInvariant().Replace('X', '×');
}
