/*
 * Converts a profile library into an IFC4 STEP file measured in millimetres. Write sets up the
 * file's units and a project library entity, then turns each profile into either a parametric IFC
 * profile definition or, when its kind has none, polylines built from its rings. It then attaches
 * property sets to each definition it wrote. Parametric, Arbitrary and WriteProperties all add
 * entities to one shared Step writer and pass entity ids between them, so properties can only be
 * written once the definition they point to exists.
 */
using System.Globalization;
using Zensaren.Geometry;
using Zensaren.Platform.ProfileLibraries;

namespace Zensaren.Ifc;

public sealed record IfcProfilesRead(
    List<SectionProfile> Profiles, int Skipped,
    List<string> Notes,
    List<ProfileCheck> Checks);

/// <summary>Write a `ProfileLibrary` as a standard IFC4 `IfcProjectLibrary` of profiles.
/// </summary>
public static class ProfileIfc
{
    /// <summary>
    /// Name of the second property set from WriteProperties, which holds the family, standard,
    /// material, category, density and, for some kinds, raw dimensions.
    /// </summary>
    public const string ZensarenPset = "Zensaren_Profile";

    public static byte[] Write(ProfileLibrary library, string application = "Zensaren")
    {
        var f = new Step { Application = application };
        // Millimetre is the file's length unit, and the powers of it built by Power below supply
        // the inertia, modulus and warping units.
        var mm = f.Add("IFCSIUNIT", "*", Step.E("LENGTHUNIT"), Step.E("MILLI"), Step.E("METRE"));
        // Builds a derived unit from one element: millimetre raised to the given power, e.g. power
        // 4 gives mm⁴.
        string Power(string type, int power) => f.Add("IFCDERIVEDUNIT", Step.L(new[] {
            f.Add("IFCDERIVEDUNITELEMENT", mm, Step.I(power)) }),
            Step.E(type), "$");
        var m2 = f.Add("IFCSIUNIT", "*", Step.E("AREAUNIT"), Step.E("MILLI"), Step.E("SQUARE_METRE"));
        var rad = f.Add("IFCSIUNIT", "*", Step.E("PLANEANGLEUNIT"), "$", Step.E("RADIAN"));
        var kg = f.Add("IFCSIUNIT", "*", Step.E("MASSUNIT"), Step.E("KILO"), Step.E("GRAM"));
        // A plain metre is needed because mass per length is declared as kg·m⁻¹ rather than per
        // millimetre, which matches WriteProperties writing mass with a factor of 1.
        var mRaw = f.Add("IFCSIUNIT", "*", Step.E("LENGTHUNIT"), "$", Step.E("METRE"));
        var mm4 = Power("MOMENTOFINERTIAUNIT", 4);
        var mm3 = Power("SECTIONMODULUSUNIT", 3);
        var mm6 = Power("WARPINGCONSTANTUNIT", 6);
        var kgm = f.Add("IFCDERIVEDUNIT", Step.L(new[] {
            f.Add("IFCDERIVEDUNITELEMENT", kg, Step.I(+1)), f.Add("IFCDERIVEDUNITELEMENT", mRaw, Step.I(-1)) }),
            Step.E("MASSPERLENGTHUNIT"), "$");
        // Only these seven units are assigned; kg and mRaw appear solely as elements of kgm.
        var units = f.Add("IFCUNITASSIGNMENT", Step.L(new[] { mm, m2, rad, mm4, mm3, mm6, kgm }));
        f.Add("IFCPROJECTLIBRARY", Step.S(Step.Guid("zensaren-profiles", library.Name)),
            "$", Step.S(library.Name), Step.S(library.Description), "$", "$",
            "$", "$", units);
        foreach (var p in library.Profiles)
        {
            // Named standard sections are written as parameters; other shapes are
            // polygonised from their rings.
            string? id = Parametric(f, p, 1000.0) ?? Arbitrary(f, p);
            // A profile with neither a parametric form nor a solid ring returns null and gets no
            // entity and no properties. No SiUnits is passed, so its properties are scaled to
            // millimetre powers.
            if (id != null) WriteProperties(f, p, id);
        }
        using var stream = new MemoryStream();
        f.Write(stream, library.Name, "Zensaren profile library", "IFC4");
        return stream.ToArray();
    }

    /// <summary>The IFC profile definition for the recognised section kinds. `perMetre`
    /// scales metres to the file's length unit.
    /// Null means there is no parametric counterpart and the ring is written instead.</summary>
    public static string? Parametric(Step f, SectionProfile p, double perMetre, string? position = null)
    {
        string L(double m) => Step.R(m * perMetre);
        // Zero or negative values become "$", the STEP unset marker, instead of a zero-sized
        // fillet.
        string LOpt(double m) => m > 0 ? L(m) : "$";     // a fillet is often unstated
        // Slope is taken as a rise over run ratio and turned into an angle in radians, e.g. 0.14
        // gives atan(0.14) ≈ 0.1391.
        string Slope() => p.Slope > 0 ? Step.R(Math.Atan(p.Slope)) : "$";
        // An optional placement of the profile; none by default.
        string Pos = position ?? "$";
        return p.Kind switch
        {
            "I" => f.Add("IFCISHAPEPROFILEDEF", Step.E("AREA"), Step.S(p.Name), Pos,
                L(p.B), L(p.H), L(p.Tw), L(p.Tf), LOpt(p.R1), LOpt(p.R2), Slope()),
            "asymI" => f.Add("IFCASYMMETRICISHAPEPROFILEDEF", Step.E("AREA"), Step.S(p.Name), Pos,
                L(p.B2), L(p.H), L(p.Tw), L(p.Tf2), LOpt(p.R1), L(p.B), L(p.Tf), LOpt(p.R1), "$", "$", "$", "$"),
            "U" => f.Add("IFCUSHAPEPROFILEDEF", Step.E("AREA"), Step.S(p.Name), Pos,
                L(p.H), L(p.B), L(p.Tw), L(p.Tf), LOpt(p.R1), LOpt(p.R2), Slope()),
            "T" => f.Add("IFCTSHAPEPROFILEDEF", Step.E("AREA"), Step.S(p.Name), Pos,
                L(p.H), L(p.B), L(p.Tw), L(p.Tf), LOpt(p.R1), LOpt(p.R2), "$", "$", "$"),
            "L" => f.Add("IFCLSHAPEPROFILEDEF", Step.E("AREA"), Step.S(p.Name), Pos,
                L(p.H), L(p.B), L(p.Tw), LOpt(p.R1), LOpt(p.R2), "$"),
            "RHS" => f.Add("IFCRECTANGLEHOLLOWPROFILEDEF", Step.E("AREA"), Step.S(p.Name), Pos,
                L(p.B), L(p.H), L(p.Tw), LOpt(p.R2), LOpt(p.R1)),
            "CHS" => f.Add("IFCCIRCLEHOLLOWPROFILEDEF", Step.E("AREA"), Step.S(p.Name), Pos,
                L(p.B / 2), L(p.Tw)),
            // Lipped channel only.
            "C" when p.Lip > 0 => f.Add("IFCCSHAPEPROFILEDEF", Step.E("AREA"), Step.S(p.Name), Pos,
                L(p.H), L(p.B), L(p.Tw), L(p.Lip), "$"),
            // Plain Z only.
            "Z" when p.Lip <= 0 => f.Add("IFCZSHAPEPROFILEDEF", Step.E("AREA"), Step.S(p.Name), Pos,
                L(p.H), L((p.B + p.Tw) / 2), L(p.Tw), L(p.Tw), "$", "$"),
            "rectangle" => f.Add("IFCRECTANGLEPROFILEDEF", Step.E("AREA"), Step.S(p.Name), Pos,
                L(p.B), L(p.H)),
            "circle" => f.Add("IFCCIRCLEPROFILEDEF", Step.E("AREA"), Step.S(p.Name), Pos,
                L(p.B / 2)),
            "ellipse" => f.Add("IFCELLIPSEPROFILEDEF", Step.E("AREA"), Step.S(p.Name), Pos,
                L(p.B / 2), L(p.H / 2)),
            _ => null,
        };
    }

    static string? Arbitrary(Step f, SectionProfile p)
    {
        // An outline profile carries its own rings; any other shape gives its outline.
        var ringsIn = p.Kind == "outline" ? p.Rings ?? Array.Empty<IReadOnlyList<Vec2>>() : p.Outline();
        // Rings with positive signed area are solid and those with negative area are holes. Rings
        // with fewer than three points or zero area are dropped from both lists.
        var rings = ringsIn
            .Where(r => r.Count >= 3 && Polygon2.SignedArea(r) > 0).ToList();
        if (rings.Count == 0) return null;
        var holes = ringsIn.Where(r => r.Count >= 3 && Polygon2.SignedArea(r) < 0).ToList();
        string PolylineOf(IReadOnlyList<Vec2> r)
        {
            var pts = new List<string>();
            // Repeats the first vertex to close the polyline and scales by a fixed 1000 from
            // metres to millimetres, independent of any perMetre.
            foreach (var v in r.Concat(r.Take(1)))
                pts.Add(f.Add("IFCCARTESIANPOINT", Step.L(new[] { Step.R(v.X * 1000.0), Step.R(v.Y * 1000.0) })));
            return f.Add("IFCPOLYLINE", Step.L(pts));
        }
        string ArbitraryProfile(IReadOnlyList<Vec2> outside, string? name)
        {
            // A hole goes to an outline when its first vertex lies inside that outline. For
            // example, a square tube with one solid ring and one hole becomes an
            // IFCARBITRARYPROFILEDEFWITHVOIDS.
            var within = holes.Where(h => Polygon2.Contains(outside, h[0])).ToList();
            return within.Count == 0 ? f.Add("IFCARBITRARYCLOSEDPROFILEDEF", Step.E("AREA"), Step.S(name),
                PolylineOf(outside))
                : f.Add("IFCARBITRARYPROFILEDEFWITHVOIDS", Step.E("AREA"), Step.S(name),
                    PolylineOf(outside), Step.L(within.Select(PolylineOf)));
        }
        string ProfileFromOutline(IReadOnlyList<Vec2> o) => ArbitraryProfile(o, null);
        // More than one solid ring: each becomes its own profile, composed
        // under `IFCCOMPOSITEPROFILEDEF`.
        if (rings.Count == 1) return ArbitraryProfile(rings[0], p.Name);
        return f.Add("IFCCOMPOSITEPROFILEDEF", Step.E("AREA"), Step.S(p.Name),
            Step.L(rings.Select(ProfileFromOutline)), "$");
    }

    /// <summary>Attach the computed section properties of a profile to its converted
    /// definition, as a `Pset_ProfileMechanical` with the unit of each value where
    /// SI units are given.</summary>
    public static void WriteProperties(Step f, SectionProfile p, string id, SiUnits? si = null)
    {
        var Values = ProfileProps.Compute(p).Values;
        var props = new List<string>();
        // Values are in metres. Without SI units the file is millimetre-based, so each
        // measure scales by the power of 1000 of its dimension.
        double mm = si == null ? 1000 : 1, m2 = si == null ? 1e6 : 1, mm3 = si == null ? 1e9 : 1,
            mm4 = si == null ? 1e12 : 1, mm6 = si == null ? 1e18 : 1;
        // A value given on the profile takes precedence over the computed one; when neither exists
        // the result is null and Prop skips it.
        double? Dbl(string k) => p.Given.TryGetValue(k, out var v) ? v : Values.TryGetValue(k, out var w) ? w : null;
        // A value is written only when finite and positive, with its SI unit if any.
        void Prop(string name, string type, double? v, double mul)
        {
            // A null value stays null after multiplying and is skipped, as are NaN, infinities and
            // values of zero or below. For example, A = 0.00285 m² becomes 2850 mm².
            if (v * mul is not { } x || !double.IsFinite(x) || x <= 0) return;
            // Names that SiUnits does not map, such as the shape factors, get "$" as their unit.
            string? q = si?.UnitFor(name);
            props.Add(f.Add("IFCPROPERTYSINGLEVALUE", Step.S(name), "$",
                Step.Typed(type, Step.R(x)), q ?? "$"));
        }
        Prop("MassPerLength", "IFCMASSPERLENGTHMEASURE", Dbl("mass"), 1.0);
        Prop("CrossSectionArea", "IFCAREAMEASURE", Dbl("A"), m2);
        Prop("Perimeter", "IFCPOSITIVELENGTHMEASURE", Dbl("paint"), mm);
        Prop("MomentOfInertiaY", "IFCMOMENTOFINERTIAMEASURE", Dbl("Iy"), mm4);
        Prop("MomentOfInertiaZ", "IFCMOMENTOFINERTIAMEASURE", Dbl("Iz"), mm4);
        Prop("TorsionalConstantX", "IFCMOMENTOFINERTIAMEASURE", Dbl("It"), mm4);
        if (Dbl("Iw") is { } iw && iw > 0) Prop("WarpingConstant", "IFCWARPINGCONSTANTMEASURE", Dbl("Iw"), mm6);
        Prop("MinimumSectionModulusY", "IFCSECTIONMODULUSMEASURE", Dbl("Wely"), mm3);
        Prop("MinimumSectionModulusZ", "IFCSECTIONMODULUSMEASURE", Dbl("Welz"), mm3);
        // The plastic shape factor is the ratio Wpl/Wel. It has no dimension and is left unscaled,
        // e.g. 1.2e-4 / 1.0e-4 gives 1.2.
        if (Dbl("Wply") is { } wpy && Dbl("Wely") is { } vy && vy > 0)
            Prop("PlasticShapeFactorY", "IFCPOSITIVERATIOMEASURE", wpy / vy, 1.0);
        if (Dbl("Wplz") is { } wpz && Dbl("Welz") is { } vz && vz > 0)
            Prop("PlasticShapeFactorZ", "IFCPOSITIVERATIOMEASURE", wpz / vz, 1.0);
        // The mechanical set is emitted only when at least one value passed Prop's checks, and it
        // references the profile definition by id.
        if (props.Count > 0)
            f.Add("IFCPROFILEPROPERTIES", Step.S("Pset_ProfileMechanical"), "$", Step.L(props), id);

        var OwnedIds = new List<string>();
        void Str(string name, string? v)
        { if (!string.IsNullOrEmpty(v)) OwnedIds.Add(f.Add("IFCPROPERTYSINGLEVALUE", Step.S(name), "$", Step.Typed("IFCLABEL", Step.S(v)), "$")); }
        // Plain reals with no unit.
        void Lib(string name, double v)
        {
            if (v > 0)
            {
                // Round-trip formatting with the invariant culture keeps full precision and a dot
                // as decimal separator. A dot is appended when missing because STEP reals need
                // one, e.g. 7850 becomes "7850.".
                var r = v.ToString("R", CultureInfo.InvariantCulture);
                OwnedIds.Add(f.Add("IFCPROPERTYSINGLEVALUE", Step.S(name), "$",
                    Step.Typed("IFCREAL", r.Contains('.') ? r : r + "."), "$"));
            }
        }
        Str("Family", p.Family);
        Str("Standard", p.Standard);
        Str("Material", p.Material);
        Str("Category", p.Category);
        if (p.Density is { } den) Lib("Density", den);
        // Z, SIGMA and plain C sections also carry their dimensions.
        if (p.Kind is "Z" or "SIGMA" || p.Kind == "C" && p.Lip <= 0)
        {
            Str("Kind", p.Kind);
            Lib("Depth", p.H);
            Lib("Width", p.B);
            Lib("Web", p.Tw);
            Lib("Flange", p.Tf);
            Lib("Lip", p.Lip);
            Lib("Root", p.R1);
        }
        // The library set is also emitted only when non-empty, so a profile without labels,
        // density or listed dimensions gets no Zensaren_Profile set.
        if (OwnedIds.Count > 0)
            f.Add("IFCPROFILEPROPERTIES", Step.S(ZensarenPset), "$", Step.L(OwnedIds), id);
    }

    /// <summary>SI units for the section properties, each written on first use.</summary>
    public sealed class SiUnits(Step f)
    {
        /// <summary>
        /// Each slot stays null until its unit is first requested, then holds the entity id so
        /// later profiles reuse the same unit rather than adding duplicates.
        /// </summary>
        string? _metre, _kg, _area, _mass, _inertia, _modulus, _warping;
        string Metre => _metre ??= f.Add("IFCSIUNIT", "*", Step.E("LENGTHUNIT"), "$", Step.E("METRE"));
        /// <summary>
        /// The ref slot lets one helper fill and cache whichever field is passed.
        /// </summary>
        string Power(ref string? slot, string type, int power) => slot ??= f.Add("IFCDERIVEDUNIT", Step.L(new[] {
            f.Add("IFCDERIVEDUNITELEMENT", Metre, Step.I(power)) }), Step.E(type), "$");
        /// <summary>The unit a named value carries, or null.</summary>
        public string? UnitFor(string name) => name switch
        {
            "MassPerLength" => _mass ??= f.Add("IFCDERIVEDUNIT", Step.L(new[] {
                f.Add("IFCDERIVEDUNITELEMENT", _kg ??= f.Add("IFCSIUNIT", "*", Step.E("MASSUNIT"),
                    Step.E("KILO"), Step.E("GRAM")), Step.I(1)),
                f.Add("IFCDERIVEDUNITELEMENT", Metre, Step.I(-1)) }), Step.E("MASSPERLENGTHUNIT"), "$"),
            "CrossSectionArea" => _area ??= f.Add("IFCSIUNIT", "*", Step.E("AREAUNIT"), "$", Step.E("SQUARE_METRE")),
            "MomentOfInertiaY" or "MomentOfInertiaZ" or "TorsionalConstantX" =>
                Power(ref _inertia, "MOMENTOFINERTIAUNIT", 4),
            "WarpingConstant" => Power(ref _warping, "WARPINGCONSTANTUNIT", 6),
            "MinimumSectionModulusY" or "MinimumSectionModulusZ" =>
                Power(ref _modulus, "SECTIONMODULUSUNIT", 3),
            "Perimeter" => Metre,
            _ => null
        };
    }
}
