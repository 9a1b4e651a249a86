namespace Zensaren.Platform.Cde;

using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Model;

/// <summary>The seven-field ISO 19650-2 file-naming convention (ISO 19650-2 §10): project-originator-volume-level-type-role-number, upper-case letters and digits, separator configurable ("-"). The parts of one file and the companions of a transmittal share one naming — the same project code, the same originator, the same separator. The <see cref="Types"/> vocabulary is the type codes of the files; DR (drawing) and M3 (3D model) are the types Zensaren saves under, IE the information exchange.</summary>
public sealed record CdeNaming(string Project = "PRJ", string Originator = "ORG", string Volume = "ZZ", string Level = "ZZ", string Role = "A", string Separator = "-")
{
    /// <summary>The type codes of two letters (Zensaren uses DR, M3, IE; the rest are reserved).</summary>
    public static readonly (string Code, string Meaning)[] Types =
    [
        (Drawing, "Drawing"), (Model, "3D model"), ("SH", "Schedule"), ("SP", "Specification"),
        ("RP", "Report"), ("CA", "Calculations"), (Exchange, "Information exchange"),
    ];

    /// <summary>The discipline roles of ISO 19650-2 Table A.2.</summary>
    public static readonly (string Code, string Meaning)[] Roles =
    [
        ("A", "Architect"), ("B", "Building surveyor"), ("C", "Civil engineer"), ("D", "Drainage, highways engineer"),
        ("E", "Electrical engineer"), ("F", "Facilities manager"), ("G", "Geographical and land surveyor"), ("H", "Heating and ventilation designer"),
        ("I", "Interior designer"), ("K", "Client"), ("L", "Landscape architect"), ("M", "Mechanical engineer"),
        ("P", "Public health engineer"), ("Q", "Quantity surveyor"), ("S", "Structural engineer"), ("T", "Town and country planner"),
        ("W", "Contractor"), ("X", "Subcontractor"), ("Y", "Specialist designer"), ("Z", "General (non-disciplinary)"),
    ];

    /// <summary>The type codes a Zensaren file is saved under: a drawing, the 3D model, an information exchange of its own.</summary>
    public const string Drawing = "DR", Model = "M3", Exchange = "IE";

    /// <summary>
    /// ASCII only: lower-case letters, accented letters and an empty field all fail, so every field
    /// of a conforming name is non-empty.
    /// </summary>
    private static readonly Regex Field = new("^[A-Z0-9]+$", RegexOptions.Compiled);

    /// <summary>The role field of a discipline — the Table A.2 roles for the disciplines Zensaren names; another discipline keeps the configured role.</summary>
    public string RoleOf(string? discipline) => discipline?.Trim().ToLowerInvariant() switch
    {
        "architecture" or "architectural" => "A",
        "structure" or "structural" => "S",
        "mechanical" or "mep" => "M",
        "electrical" => "E",
        "civil" => "C",
        "landscape" => "L",
        _ => this.Role,
    };

    /// <summary>The level (storey number) of one storey: its rank relative to the first storey at or above the 0 m datum (below it: B1, B2, …; from it: 00, 01, …), two digits; ZZ when not a storey.</summary>
    public static string LevelOf(IModelView m, string storeyId)
    {
        // Ranks come from the position in this list, so the numbering follows the order
        // Spatial.Storeys returns.
        var storeys = Spatial.Storeys(m).ToList();
        var index = storeys.FindIndex(s => s.Id == storeyId);
        if (index < 0) return "ZZ";
        // The datum is the first storey whose elevation is not below zero. The -1e-6 tolerance
        // lets a storey stored a hair below 0 m still count as the datum.
        var datum = storeys.FindIndex(s => s.Num("elevation") >= -1e-6);
        // When every storey is below 0 m, the last one becomes the datum and is named 00. The
        // storeys before it are then B1, B2, and so on.
        if (datum < 0) datum = storeys.Count - 1;
        // Worked example: storeys at -6, -3, 0 and 3 m give datum index 2. Index 0 is then B2,
        // index 2 is 00 and index 3 is 01.
        var number = index - datum;
        return number < 0 ? $"B{-number}" : number.ToString("00");
    }

    /// <summary>The level that names a sheet-file: the storey of its placed plan views when they agree on one, ZZ otherwise.</summary>
    public static string LevelOfSheet(IModelView m, Entity sheet)
    {
        // The set collects distinct storey ids, so several plans of one storey still give one
        // level.
        var storeys = new HashSet<string>();
        var mixed = false;
        foreach (var view in Sheets.Viewports(sheet))
        {
            // A viewport whose view no longer resolves is skipped rather than forcing ZZ.
            var v = Views.Find(m, view.ViewId);
            if (v is null) continue;
            // A view without a kind is taken as a plan. Any other kind (section, 3D…) makes the
            // sheet mixed.
            if (v.Str("kind") is not ("plan" or null)) { mixed = true; continue; }
            if (v.Str("storeyId") is { } storey) storeys.Add(storey);
            else mixed = true;
        }
        // A sheet with no resolvable plan views has an empty set and is named ZZ.
        return storeys.Count == 1 && !mixed ? LevelOf(m, storeys.First()) : "ZZ";
    }

    /// <summary>The number field of a sheet number (A101 → 0101); null when the number carries no digits.</summary>
    public static string? NumberOf(string sheetNumber)
    {
        // Only the trailing digit run counts: "A101" gives "0101", while "A101B" gives null. A
        // null number is treated as empty. Runs longer than four digits are kept whole, not cut.
        var m = Regex.Match(sheetNumber ?? "", @"(\d+)\s*$");
        return m.Success ? m.Groups[1].Value.PadLeft(4, '0') : null;
    }

    /// <summary>
    /// Every field, including a level such as B1, is joined with the same configured separator.
    /// </summary>
    private string Join(params string[] fields) => string.Join(Separator, fields);

    /// <summary>The name of one sheet's file, without revision: project-originator-volume-level-DR-role-number, from the sheet and the project model.</summary>
    public string For(IModelView m, Entity sheet)
        => Join(Project, Originator, Volume, LevelOfSheet(m, sheet), Drawing, RoleOf(sheet.Str("discipline")), NumberOf(sheet.Str("number")) ?? "0000");

    /// <summary>The name of the shared model: project-originator-volume-level-M3-role-number.</summary>
    public string ForModel() => Join(Project, Originator, Volume, Level, Model, Role, "0001");

    /// <summary>The name of a sheet set of prints: project-originator-volume-level-DR-role-0000.</summary>
    public string ForSet() => Join(Project, Originator, Volume, Level, Drawing, Role, "0000");

    /// <summary>The name of a document (a schedule, report, specification, calculations): project-originator-volume-level-&lt;type&gt;-role-number.</summary>
    public string ForDocument(string type, int number) => Join(Project, Originator, Volume, Level, type, Role, number.ToString("0000"));

    /// <summary>The name of the nth transmittal: project-originator-volume-level-IE-role-number.</summary>
    public string ForTransmittal(int n) => Join(Project, Originator, Volume, Level, Exchange, Role, n.ToString("0000"));

    /// <summary>A file name with its status and revision segments: name_status_revision.ext (ISO 19650-2 §10: hyphen in names, underscore between segments).</summary>
    public static string WithRevision(string name, string status, string revision, string ext) => $"{name}_{status}_{revision}.{ext}";

    /// <summary>The problems of a shared file's name — its layout and every field against this convention's vocabulary; none = conforming.</summary>
    public List<string> Validate(string name)
    {
        var problems = new List<string>();
        // A field that contains the separator splits into extra fields, and then only the count is
        // reported.
        var fields = name.Split(Separator);
        if (fields.Length != 7)
            return [$"{fields.Length} fields instead of 7 (project, originator, volume, level, type, role, number)"];
        string[] names = ["project", "originator", "volume", "level", "type", "role", "number"];
        (int Min, int Max)[] lengths = [(2, 6), (3, 6), (2, 3), (2, 3), (2, 2), (1, 2), (4, 6)];
        for (var i = 0; i < 7; i++)
        {
            var field = fields[i];
            // The length check runs only for a field that passed the character check, so each
            // field reports at most one problem.
            if (!Field.IsMatch(field)) problems.Add($"the {names[i]} „{field}” is not upper-case letters and digits");
            else if (field.Length < lengths[i].Min || field.Length > lengths[i].Max) problems.Add($"the {names[i]} „{field}” is not {lengths[i].Min}–{lengths[i].Max} characters");
        }
        // The vocabulary check runs only on a two-character type, so a wrong length is not
        // reported twice.
        if (fields[4].Length == 2 && Types.All(t => t.Code != fields[4])) problems.Add($"the type „{fields[4]}” is not one of {string.Join(", ", Types.Select(t => t.Code))}");
        // The character regex admits letters, so the number needs its own digits-only check. A
        // number shorter than four is already reported by the length check.
        if (fields[6].Length >= 4 && !fields[6].All(char.IsAsciiDigit)) problems.Add($"the number „{fields[6]}” is not digits");
        return problems;
    }

    /// <summary>The convention's fields of a conforming file name, its file-name status and revision (null when the name does not conform).</summary>
    public (string Project, string Originator, string Volume, string Level, string Type, string Role, string Number, (string? Status, string? Revision))? Parse(string fileName)
    {
        // Only the last extension is stripped. The part before the first underscore is the name.
        // With three segments, the status is the second segment and the revision the last; with
        // two segments, there is a revision only.
        var segments = Path.GetFileNameWithoutExtension(fileName).Split('_');
        if (Validate(segments[0]).Count > 0) return null;
        var f = segments[0].Split(Separator);
        return (f[0], f[1], f[2], f[3], f[4], f[5], f[6], (segments.Length > 2 ? segments[1] : null, segments.Length > 1 ? segments[^1] : null));
    }

    /// <summary>A JSON naming section (settings.cde.naming): the codes and the separator — shown in the CDE settings, editable there. The seven fields' rule and the vocabulary stay the standard's.</summary>
    public JsonObject ToJson() => new()
    {
        ["project"] = Project,
        ["originator"] = Originator,
        ["volume"] = Volume,
        ["level"] = Level,
        ["role"] = Role,
        ["separator"] = Separator,
    };

    /// <summary>The model's naming (settings.cde.naming), the defaults beneath any absent field — the standard's seven fields (ISO 19650-2 §10), separator "-".</summary>
    public static CdeNaming Of(IModelView m)
    {
        var n = Cde.Settings(m)["naming"] as JsonObject;
        // An absent, null or empty setting falls back to the default, so no field is ever empty.
        string F(string k, string fallback) => (string?)n?[k] is { Length: > 0 } s ? s : fallback;
        var d = new CdeNaming();
        return new(F("project", d.Project), F("originator", d.Originator), F("volume", d.Volume), F("level", d.Level), F("role", d.Role), F("separator", d.Separator));
    }

    /// <summary>A naming with the given fields set: project (2–6), originator (3–6) and volume, level and role (2–3, 2–3, 1–2) keep upper-case letters and digits only — the codes the shared files are named with (PRJ, ORG, ZZ/ZZZ, ZZ/B1…/00…, A…ZZ) — a missing field stays and an invalid one is refused.</summary>
    public CdeNaming With(JsonObject a)
    {
        string? Clean(string key, string? current, int min, int max)
        {
            // An absent or null key keeps the current code. The separator is never changed here.
            if ((string?)a[key] is not { } value) return current;
            // Everything but A–Z and 0–9 is stripped after upper-casing: " zz-1 " becomes "ZZ1".
            var code = Regex.Replace(value.Trim().ToUpperInvariant(), "[^A-Z0-9]", "");
            // The whole update is refused on the first bad field, so no partial naming is
            // returned.
            if (code.Length < min || code.Length > max) throw new CommandException($"The {key} code is {min}–{max} upper-case letters and digits.");
            return code;
        }
        // Clean returns a non-null value here because every current code is non-null.
        return this with
        {
            Project = Clean("project", Project, 2, 6)!,
            Originator = Clean("originator", Originator, 3, 6)!,
            Volume = Clean("volume", Volume, 2, 3)!,
            Level = Clean("level", Level, 2, 3)!,
            Role = Clean("role", Role, 1, 2)!,
        };
    }
}
