using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Model;

namespace Zensaren.Platform.Analysis;

/// <summary>
/// A project material read as a structural one: its kind and class, and E, ν, fy, fck and ρ, each with
/// where it came from. The material's own data comes first; the class its name gives (C25/30, S355,
/// C24, GL24h) supplies what the data leaves out, after the standard of that class; masonry is read
/// by <see cref="Masonry"/>. Nothing else is made up.
/// </summary>
public static class StructuralMaterials
{
    /// <summary>A strength a material's data may give: the headings it is written under (squashed),
    /// the standard set's property in pascals, and the material's own parameter in megapascals.</summary>
    public sealed record Strength(HashSet<string> Names, string Pset, string Own);

    /// <summary>The headings Young's modulus is written under (squashed).</summary>
    public static readonly HashSet<string> ModulusNames =
        ["e", "youngsmodulus", "youngmodulus", "elasticmodulus", "modulusofelasticity", "moduldeelasticitate",
         "modululdeelasticitate", "emodul", "elastizitätsmodul", "elastizitatsmodul"];

    public static readonly Strength Compressive = new(
        ["fck", "fc", "compressivestrength", "rezistentalacompresiune", "rezistențalacompresiune", "druckfestigkeit"],
        "Pset_MaterialConcrete.CompressiveStrength", "Compressive strength");

    public static readonly Strength Yield = new(
        ["fy", "fyk", "yieldstrength", "yieldstress", "limitadecurgere", "rezistentadecurgere", "streckgrenze"],
        "Pset_MaterialSteel.YieldStress", "Yield strength");

    const string Modulus = "Young's modulus";

    /// <summary>A unit of stress in pascals; null for a unit of something else.</summary>
    public static double? PascalPer(string unit) =>
        unit.Trim().ToLowerInvariant().Replace(" ", "").Replace("²", "2") switch
        {
            "pa" or "n/m2" => 1, "kpa" or "kn/m2" => 1e3, "mpa" or "n/mm2" => 1e6, "gpa" or "kn/mm2" => 1e9,
            "psi" => 6894.757, "ksi" => 6894757, _ => null,
        };

    /// <summary>The material an analytical element names: the project's by id or by name, else one made
    /// from the name itself (a class such as "C24"), with the id the exchange gives such a material.</summary>
    public static Entity EntityOf(IModelView m, string id) =>
        m.Get(id) ?? Materials.Find(m, id)
        ?? new Entity("zensaren-material-" + new string(id.Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()), "IfcMaterial", id, new JsonObject(), null);

    /// <summary>Timber classes: E0,mean (MPa) and ρmean (kg/m³), EN 338:2016 Table 1 and EN 14080:2013 Table 5.</summary>
    static readonly Dictionary<string, (double E, double Rho)> Timber = new(StringComparer.OrdinalIgnoreCase)
    {
        ["C16"] = (8000, 370), ["C20"] = (9500, 400), ["C24"] = (11000, 420), ["C30"] = (12000, 460),
        ["GL24h"] = (11500, 420), ["GL28h"] = (12600, 460), ["GL30h"] = (13600, 480),
        ["GL24c"] = (11000, 400), ["GL28c"] = (12500, 420), ["GL30c"] = (13000, 430),
    };

    static readonly Regex ConcreteClass = new(@"\bC(\d{2,3})/(\d{2,3})\b", RegexOptions.IgnoreCase);
    static readonly Regex SteelGrade = new(@"\bS(235|275|355|420|450|460)(?![0-9])", RegexOptions.IgnoreCase);
    static readonly Regex TimberClass = new(@"\b(GL\d{2}[hc]|C\d{2})\b(?!/)", RegexOptions.IgnoreCase);

    /// <summary>The material as a structural one. A null material is one of no kind, with no value.</summary>
    public static StructuralMaterial Of(IModelView m, Entity? material)
    {
        if (material is null) return new("", "", "other", null, null, null, null, null, null, null, []);
        var fields = MaterialFields.Of(material);
        var notes = new List<string>();
        var text = material.Name + " " + fields.Category;
        var lower = text.ToLowerInvariant();
        string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        // The material's own value: a standard set's in pascals (or its own unit), else its own
        // parameter in the unit given; one that is there but unreadable or out of range is left out, said.
        MaterialValue? Own(string key, double per, double min, double max)
        {
            var p = fields.Param(key);
            if (p is null) return null;
            var n = Json.Number(p.Value) ?? (p.Value is JsonValue j && j.TryGetValue<string>(out var s)
                && double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null);
            if (n is { } v && double.IsFinite(v) && v * per >= min && v * per <= max)
                return new(v * per, $"project: material „{material.Name}”, {p.Key}");
            notes.Add($"{p.Key} is not a value from {F(min / per)} to {F(max / per)}: left out");
            return null;
        }
        var e = Own("Pset_MaterialMechanical.YoungModulus", 1, 1e8, 1e12) ?? Own(Modulus, 1e6, 1e8, 1e12);
        var nu = Own("Pset_MaterialMechanical.PoissonRatio", 1, 0, 0.5);
        var fy = Own(Yield.Pset, 1, 1e6, 2e9) ?? Own(Yield.Own, 1e6, 1e6, 2e9);
        var fc = Own(Compressive.Pset, 1, 1e6, 2e8) ?? Own(Compressive.Own, 1e6, 1e6, 2e8);
        var rho = MaterialMeasure.DensityOf(material) is { } density
            ? new MaterialValue(density, $"project: material „{material.Name}”, density") : null;

        var cc = ConcreteClass.Match(text);
        if (cc.Success) return ConcreteOf($"C{cc.Groups[1].Value}/{cc.Groups[2].Value}", double.Parse(cc.Groups[1].Value, CultureInfo.InvariantCulture));
        if (SteelGrade.Match(text) is { Success: true } sg)
        {
            var grade = "S" + sg.Groups[1].Value;
            var fyk = grade == "S450" ? 440 : double.Parse(sg.Groups[1].Value, CultureInfo.InvariantCulture);
            return Made("steel", e ?? Steel.E, nu ?? Steel.Poisson,
                fy ?? new MaterialValue(fyk * 1e6, $"EN 1993-1-1:2005 Table 3.1, {grade}: fy = {F(fyk)} MPa (t ≤ 40 mm)"),
                rho ?? Steel.Density, grade, "EN 1993-1-1");
        }
        if (TimberClass.Match(text) is { Success: true } tc && Timber.TryGetValue(tc.Value, out var t))
        {
            var grade = Timber.Keys.First(k => k.Equals(tc.Value, StringComparison.OrdinalIgnoreCase));
            var standard = grade.StartsWith("GL") ? "EN 14080:2013 Table 5" : "EN 338:2016 Table 1";
            return Made("timber", e ?? new MaterialValue(t.E * 1e6, $"{standard}, {grade}: E0,mean = {F(t.E)} MPa"), nu, null,
                rho ?? new MaterialValue(t.Rho, $"{standard}, {grade}: ρmean = {F(t.Rho)} kg/m³"), grade, standard.Split(':')[0]);
        }
        if (Masonry.GroupOf(lower) is { } group)
        {
            var v = Masonry.Of(fields, group, notes)!;
            return Made("masonry", e ?? v.E, nu ?? new MaterialValue(Masonry.Poisson, "EN 1996-1-1 (as CR 6-2013 takes it)"),
                v.Fk, rho ?? v.Density, v.Label, "EN 1996-1-1");
        }
        if (new[] { "beton", "concrete" }.Any(lower.Contains)) return ConcreteOf(null, 0);
        if (new[] { "steel", "oțel", "otel", "stahl", "acier" }.Any(lower.Contains))
            return Made("steel", e ?? Steel.E, nu ?? Steel.Poisson, fy, rho ?? Steel.Density, null, null);
        var kind = new[] { "timber", "wood", "lemn", "holz", "glulam" }.Any(lower.Contains) ? "timber" : "other";
        return Made(kind, e, nu, kind == "other" ? fy ?? fc : null, rho, null, null);

        // Concrete: fck its data gives or its class, Ecm from fck; with neither, bars take C25/30's Ecm, indicative.
        StructuralMaterial ConcreteOf(string? grade, double fck)
        {
            if (fc is null && grade is not null) fc = new(fck * 1e6, $"EN 1992-1-1:2004 Table 3.1, {grade}: fck = {F(fck)} MPa");
            var ecm = fc is null ? null : new MaterialValue(22e9 * Math.Pow((fc.Value / 1e6 + 8) / 10, 0.3),
                $"EN 1992-1-1:2004 Table 3.1: Ecm = 22·((fck + 8)/10)^0.3 = {F(22 * Math.Pow((fc.Value / 1e6 + 8) / 10, 0.3))} GPa");
            var made = Made("concrete", e ?? ecm, nu ?? Concrete.Poisson, fc, rho ?? Concrete.Density, grade, grade is null ? null : "EN 1992-1-1");
            return made.E is not null ? made : made with
            {
                BarDefault = (new MaterialValue(31e9, "indicative: Ecm of C25/30, EN 1992-1-1:2004 Table 3.1 (no class named)"), Concrete.Poisson),
            };
        }

        StructuralMaterial Made(string kind, MaterialValue? e1, MaterialValue? nu1, MaterialValue? strength, MaterialValue? rho1, string? grade, string? standard) =>
            new(material.Id, material.Name, kind, e1, nu1, kind == "steel" ? strength : null, kind is "concrete" or "masonry" ? strength : null,
                rho1, grade, standard, notes);
    }

    static class Steel
    {
        public static readonly MaterialValue E = new(210e9, "EN 1993-1-1:2005 §3.2.6: E = 210 GPa");
        public static readonly MaterialValue Poisson = new(0.3, "EN 1993-1-1:2005 §3.2.6: ν = 0.3");
        public static readonly MaterialValue Density = new(7850, "EN 1991-1-1:2002 Table A.4: steel, 77–78.5 kN/m³");
    }

    static class Concrete
    {
        public static readonly MaterialValue Poisson = new(0.2, "EN 1992-1-1:2004 §3.1.3(4): ν = 0.2 (uncracked)");
        public static readonly MaterialValue Density = new(2500, "EN 1991-1-1:2002 Table A.1: reinforced concrete, 25 kN/m³");
    }

    /// <summary>The shear modulus of a bar's material: E/16 for timber (EN 338's tables), E/(2(1 + ν))
    /// otherwise, ν = 0.3 assumed where the material gives none. <paramref name="by"/> says which.</summary>
    public static double ShearModulus(StructuralMaterial material, double e, ref string? by)
    {
        if (material.Kind == "timber") { by = "timber"; return e / 16; }
        by = material.Poisson is null ? "assumed" : "poisson";
        return e / (2 * (1 + (material.Poisson?.Value ?? 0.3)));
    }
}
