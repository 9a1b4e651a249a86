using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zensaren.Geometry;
using Zensaren.Platform.ProfileLibraries;

namespace Zensaren.Ifc;

public sealed partial class IfcModel
{
    private string Pattern(StepEntity font)
    {
        if (font == null) return null;
        // The font-and-scaling wrapper is followed to the font it scales, and that font is then
        // read in the usual way.
        if (font.Type == "IFCCURVESTYLEFONTANDSCALING") return Pattern(File.Get(font[1]));       /* IfcCurveStyleFont */
        var name = (Str(font[0]) ?? "").ToLowerInvariant();
        if (name.Contains("continuous") || name.Contains("solid")) return null;
        // The dash-and-dot test is evaluated first because && binds tighter than ||, so a name
        // containing both words counts as a centre line before the plain dot and dash tests are
        // reached.
        if (name.Contains("chain") || name.Contains("dash") && name.Contains("dot") || name.Contains("center") || name.Contains("centre")) return "center";
        if (name.Contains("hidden")) return "hidden";
        if (name.Contains("dot")) return "dotted";
        if (name.Contains("dash")) return "dashed";
        /* the basic pattern list: the standard ISO patterns have names a reader often does not recognise, but a list made of dashes, gaps and dots always means a broken line */
        if (font.Type == "IFCCURVESTYLEFONT" && font[1] is List<object> parts && parts.Count >= 2) return "dashed";
        return null;
    }

    /* ---- reading ---- */

    public IfcProfilesRead ReadProfiles(string material = "steel", string source = null)
    {
        var notes = new List<string>();
        var inMap = new HashSet<int>();
        // The pieces are collected before the main loop so that a profile used inside a composite
        // is never listed on its own as well.
        foreach (var composite in File.OfType("IFCCOMPOSITEPROFILEDEF")) foreach (var id in Refs(composite[2])) inMap.Add(id);    /* the pieces of a profile made of other profiles are carried by it */
        foreach (var derived in File.OfType("IFCDERIVEDPROFILEDEF")) if (derived[2] is StepRef p) inMap.Add(p.Id);                    /* and so is the one a derived profile is made of */
        var written = RawProfileValues();
        var details = ZensarenProfileValues();                                          /* what Zensaren last wrote: more than IFC can carry (families, classes, density, toe) */
        var materials = new Dictionary<int, (string name, string materialName)>();
        foreach (var mp in File.OfType("IFCMATERIALPROFILE"))                        /* a profile named by a material profile takes its name and the name of its material */
            if (mp[3] is StepRef p) materials.TryAdd(p.Id, (Str(mp[0]), Str(File.Get(mp[2])?[0])));
        Dictionary<int, string> owners = null;                                       /* the name a product carries, which is what a program names the shape by */
        var found = new List<(SectionProfile profile, Dictionary<string, RawValue> raw)>();
        int unreadable = 0, centreLines = 0;
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var type in ProfileTypes) foreach (var e in File.OfType(type))
        {
            if (inMap.Contains(e.Id)) continue;                        /* a named piece of a composite, the composite carries it */
            if ((e[0] as StepEnum)?.Value == "CURVE") { centreLines++; continue; }                  /* a line with no area sets out a path, it is not a shape */
            materials.TryGetValue(e.Id, out var mat);
            /* the profile's own name, then its material profile's, then the name of the part that uses it */
            string rawName = Str(e[1]);
            string nm;
            if (rawName is { Length: > 0 }) nm = rawName.Trim();
            else if (mat.name is { Length: > 0 }) nm = mat.name.Trim();
            else { owners ??= ProfileOwners(); nm = owners.GetValueOrDefault(e.Id); }
            string name = nm;
            var extra = details.GetValueOrDefault(e.Id);
            // A material profile's material is mapped to a library material, and when there is
            // none, or it is not recognised, the caller's material is used.
            var p = ProfileOf(e, name, extra, mat.materialName == null ? material : ProfileTables.MaterialOf(mat.materialName) ?? material, source);
            // Problem() being non-null covers shapes whose dimensions give no valid section.
            if (p == null || p.Problem() != null) { unreadable++; continue; }                       /* a shape that cannot be calculated is left out, and counted */
            string json = p.ToJson().ToJsonString();
            string key = p.Name;
            // Profiles are told apart by their whole JSON, so two entries with one name and one
            // shape count as one, while the same name with a different shape is kept under a
            // numbered name.
            if (names.TryGetValue(key, out string had))
            {
                // Comparing JSON means any difference in a written value, even a density or a
                // given section value, makes a second entry.
                if (had == json) continue;                                        /* the same profile met again (it is listed both with a part and at the project) */
                // Each taken name is tried in turn, "Name (2)", "Name (3)" and so on; the loop
                // stops at a free name or at one already holding this same profile, which the next
                // line then drops as a repeat.
                for (int more = 2; names.TryGetValue(key = $"{p.Name} ({more})", out had); more++) if (had == json) break;   /* a different profile under a name taken: a second name, not a replacement */
                if (had == json) continue;
                p = p with { Name = key };
            }
            names[key] = json; found.Add((p, written.GetValueOrDefault(e.Id) ?? new Dictionary<string, RawValue>()));
        }
        // Units are settled across all kept profiles together before any given values are
        // attached, so every profile is read against the same scales.
        var scales = SettleScales(found);
        var checks = new List<ProfileCheck>();
        var settled = new List<SectionProfile>();
        foreach (var (profile, raw) in found)
        {
            var given = GivenValues(profile, raw, scales);
            var used = profile with { Given = given };
            settled.Add(used);
            checks.AddRange(ProfileProps.Checks(used));
        }
        if (centreLines > 0) notes.Add($"{centreLines} centre-line or curve profile(s) left out: they have no area.");
        // These kinds are counted over the whole file, including any that sit inside a composite
        // or a derived profile.
        int unsupported = File.OfType("IFCCENTERLINEPROFILEDEF").Count() + File.OfType("IFCTRAPEZIUMPROFILEDEF").Count()
               + File.OfType("IFCOPENCROSSPROFILEDEF").Count();
        if (unsupported > 0) notes.Add($"{unsupported} profile(s) of a kind Zensaren does not read (centre-line, trapezium, open cross) left out.");
        return new IfcProfilesRead(settled, unreadable, notes, checks);
    }

    /* Turn one profile's data into a section. */
    SectionProfile ProfileOf(StepEntity e, string name, Dictionary<string, string> extra, string material, string source)   /* extra carries what Zensaren wrote and IFC cannot carry */
    {
        var info = new ProductInfo { Entity = e, Model = this, name = name, material = material, source = source, extra = extra };
        SectionProfile p = null;
        switch (e.Type)
        {
            case "IFCISHAPEPROFILEDEF":
                p = MakeSectionProfile("I", ScaledLength(4, ref info), ScaledLength(3, ref info), ScaledLength(5, ref info), ScaledLength(6, ref info), ref info);
                p = p with { R1 = ScaledLength(7, ref info), R2 = ScaledLength(8, ref info), Slope = ScaledTangent(9, ref info) };
                break;
            case "IFCASYMMETRICISHAPEPROFILEDEF":
                // When the top flange width or thickness (attributes 8 and 9) is missing, the
                // bottom one stands in for it, so the section is read as symmetric on that side.
                p = MakeSectionProfile("asymI", ScaledLength(4, ref info), e[8] == null ? ScaledLength(3, ref info) : ScaledLength(8, ref info), ScaledLength(5, ref info), e[9] == null ? ScaledLength(6, ref info) : ScaledLength(9, ref info), ref info);
                p = p with { B2 = ScaledLength(3, ref info), Tf2 = ScaledLength(6, ref info), R1 = ScaledLength(7, ref info) };  /* the same flange on both sides is kept as a plain I */
                if (Math.Abs(p.B2 - p.B) < 1e-9 && Math.Abs(p.Tf2 - p.Tf) < 1e-9) p = p with { Kind = "I", B2 = 0, Tf2 = 0 };
                break;
            case "IFCUSHAPEPROFILEDEF":
                p = MakeSectionProfile("U", ScaledLength(3, ref info), ScaledLength(4, ref info), ScaledLength(5, ref info), ScaledLength(6, ref info), ref info);
                p = p with { R1 = ScaledLength(7, ref info), R2 = ScaledLength(8, ref info), Slope = ScaledTangent(9, ref info) };
                break;
            case "IFCTSHAPEPROFILEDEF":
                p = MakeSectionProfile("T", ScaledLength(3, ref info), ScaledLength(4, ref info), ScaledLength(5, ref info), ScaledLength(6, ref info), ref info);
                p = p with { R1 = ScaledLength(7, ref info), R2 = ScaledLength(8, ref info) };
                break;
            case "IFCLSHAPEPROFILEDEF":
                // An L with no second leg given is equal-legged: the depth stands in for the
                // width.
                double web = e[4] == null ? ScaledLength(3, ref info) : ScaledLength(4, ref info);
                p = MakeSectionProfile("L", ScaledLength(3, ref info), web, ScaledLength(5, ref info), ScaledLength(5, ref info), ref info);
                p = p with { R1 = ScaledLength(6, ref info), R2 = ScaledLength(7, ref info) };
                break;
            case "IFCCSHAPEPROFILEDEF":
                p = MakeSectionProfile("C", ScaledLength(3, ref info), ScaledLength(4, ref info), ScaledLength(5, ref info), ScaledLength(5, ref info), ref info);
                p = p with { Lip = ScaledLength(6, ref info) };
                break;
            case "IFCZSHAPEPROFILEDEF":
                // A Z with unequal web and flange thickness does not fit the library's
                // one-thickness form, so p stays null and the shape is read from its outline
                // below.
                if (!(Math.Abs(ScaledLength(5, ref info) - ScaledLength(6, ref info)) < 1e-9)) break;
                // The depth is worked out as twice the flange width less the web: with a flange of
                // 50 and a web of 4, the value passed is 96.
                p = MakeSectionProfile("Z", ScaledLength(3, ref info), 2 * ScaledLength(4, ref info) - ScaledLength(5, ref info), ScaledLength(5, ref info), ScaledLength(5, ref info), ref info);
                break;
            case "IFCRECTANGLEHOLLOWPROFILEDEF":
                p = MakeSectionProfile("RHS", ScaledLength(4, ref info), ScaledLength(3, ref info), ScaledLength(5, ref info), ScaledLength(5, ref info), ref info);
                p = p with { R1 = ScaledLength(7, ref info), R2 = ScaledLength(6, ref info) };
                break;
            case "IFCCIRCLEHOLLOWPROFILEDEF":
                // The file gives a radius, and the section holds diameters in both directions: a
                // radius of 50 becomes 100 by 100.
                p = MakeSectionProfile("CHS", 2 * ScaledLength(3, ref info), 2 * ScaledLength(3, ref info), ScaledLength(4, ref info), ScaledLength(4, ref info), ref info);
                break;
            case "IFCROUNDEDRECTANGLEPROFILEDEF":
            case "IFCRECTANGLEPROFILEDEF":
                // A rounded rectangle is read as a plain rectangle; its corner radius is not
                // carried.
                p = MakeSectionProfile("rectangle", ScaledLength(4, ref info), ScaledLength(3, ref info), 0, 0, ref info);
                break;
            case "IFCCIRCLEPROFILEDEF":
                p = MakeSectionProfile("circle", 2 * ScaledLength(3, ref info), 2 * ScaledLength(3, ref info), 0, 0, ref info);
                break;
            case "IFCELLIPSEPROFILEDEF":
                // The semi-axes are doubled, with attribute 4 giving the depth and attribute 3 the
                // breadth.
                p = MakeSectionProfile("ellipse", 2 * ScaledLength(4, ref info), 2 * ScaledLength(3, ref info), 0, 0, ref info);
                break;
        }
        /* a shape IFC has no kind for, taken by the family and the dimensions Zensaren wrote for it */
        if (extra != null && p == null && extra.TryGetValue("Kind", out string kind) && SectionProfile.KindOf(kind) is string k and not "outline")
            p = MakeSectionProfile(k, ExtraDouble("Depth", ref info), ExtraDouble("Width", ref info), ExtraDouble("Web", ref info), ExtraDouble("Flange", ref info), ref info)
                with { Lip = ExtraDouble("Lip", ref info), R1 = ExtraDouble("Root", ref info), B2 = ExtraDouble("Width2", ref info), Tf2 = ExtraDouble("Flange2", ref info) };
        /* any other shape, and a standard one placed off its origin, is read from its outline */
        if (p == null || (p != null && e.Type is not ("IFCARBITRARYCLOSEDPROFILEDEF" or "IFCARBITRARYPROFILEDEFWITHVOIDS" or "IFCCOMPOSITEPROFILEDEF" or "IFCDERIVEDPROFILEDEF") && !IsIdentity(e[2])))
        {
            var faces = new List<List<Vec2>>();
            foreach (var (outer, holes) in Profile(e))
            {
                faces.Add(outer.Select(v => new Vec2(v.X, v.Y)).ToList());
                foreach (var hole in holes) faces.Add(hole.Select(v => new Vec2(v.X, v.Y)).ToList());
            }
            // At least one face needs three points and an area above 1e-12, otherwise the profile
            // is counted as unreadable by the caller.
            if (faces.Count == 0 || !faces.Any(f => f.Count >= 3 && Math.Abs(Polygon2.SignedArea(f)) > 1e-12)) return null;
            p = ProjectProfiles.FromOutlines(faces, name ?? "Outline", material, source);
            if (name == null) p = p with { Name = SectionProfile.LabelOf("outline", p.H, p.B, 0, 0) };   /* a shape that came with no name is labelled as an outline of its depth and breadth */
        }
        /* what Zensaren wrote for the profile goes over what was read */
        if (extra != null) p = p with
        {
            Family = ExtraString("Family", ref info) ?? p.Family,
            Standard = ExtraString("Standard", ref info) ?? p.Standard,
            Material = ExtraString("Material", ref info) ?? p.Material,
            Category = ExtraString("Category", ref info) ?? p.Category,
            Density = ExtraNullableDouble("Density", ref info) ?? p.Density, R2 = ExtraNullableDouble("ToeRadius", ref info) ?? p.R2
        };
        // This runs last so a family written by Zensaren or found on the outline is never
        // overwritten.
        p = p with { Family = p.Family ?? ProfileTables.FamilyOrKind(p.Name, p.Kind) };  /* a profile with no family takes it from its name or its kind */
        return p;
    }

    bool IsIdentity(object position)
    {
        if (position == null) return true;
        var p = Axis2(position);                         /* at the origin, with its X axis along X */
        return p.O.Length < 1e-6 && (p.X - new Vec3(1, 0, 0)).Length < 1e-6;
    }

    /* The name each profile takes from what uses it: many files give a profile no name of its own, but the solid that sweeps it, the shape that holds the solid
       and the product or type that holds the shape carry one. */
    Dictionary<int, string> ProfileOwners()
    {
        var owners = new Dictionary<int, string>();
        var profileOfSolid = new Dictionary<int, int>();                     /* the solid id → the id of the profile it sweeps */
        foreach (var type in new[] { "IFCEXTRUDEDAREASOLID", "IFCEXTRUDEDAREASOLIDTAPERED", "IFCREVOLVEDAREASOLID", "IFCFIXEDREFERENCESWEPTAREASOLID", "IFCSURFACECURVESWEPTAREASOLID" })
            foreach (var solid in File.OfType(type))
                if (solid[0] is StepRef r) profileOfSolid.TryAdd(solid.Id, r.Id);
        // With no swept solids, no profile can be named by an owner, so the later passes are
        // skipped.
        if (profileOfSolid.Count == 0) return owners;                        /* nothing to sweep, nothing to name */
        var shapes = new Dictionary<int, List<int>>();                       /* IfcShapeRepresentation id → the profiles of the solids in it */
        foreach (var s in File.OfType("IFCSHAPEREPRESENTATION"))
            foreach (var id in Refs(s[3])) if (profileOfSolid.TryGetValue(id, out int p))
                    (shapes.TryGetValue(s.Id, out var v) ? v : shapes[s.Id] = new()).Add(p);
        var shapeOfProduct = new Dictionary<int, List<int>>();               /* IfcProductDefinitionShape id → the profiles of the solids its shapes hold */
        foreach (var d in File.OfType("IFCPRODUCTDEFINITIONSHAPE"))
            foreach (var id in Refs(d[2])) if (shapes.TryGetValue(id, out var v))
                    (shapeOfProduct.TryGetValue(d.Id, out var into) ? into : shapeOfProduct[d.Id] = new()).AddRange(v);
        /* the shape a type carries by its representation maps */
        var shapeOfMap = new Dictionary<int, List<int>>();
        foreach (var m in File.OfType("IFCREPRESENTATIONMAP"))
            if (m[1] is StepRef sh && shapes.TryGetValue(sh.Id, out var v)) shapeOfMap[m.Id] = v;
        var occurrenceType = new Dictionary<int, string>();                  /* product id → the name of the type it is defined by */
        foreach (var r in File.OfType("IFCRELDEFINESBYTYPE"))
        {
            // Attribute 5 is the type object and its attribute 2 is its name; a type with no name
            // names nothing.
            string t = Str(File.Get(r[5])?[2]);
            if (t is { Length: > 0 }) foreach (var id in Refs(r[4])) occurrenceType.TryAdd(id, t);
        }
        foreach (var o in File.Rooted)
        {
            // Anything whose type name ends in TYPE is read as a type object, and only its
            // representation maps are used.
            if (o.Type.EndsWith("TYPE", StringComparison.Ordinal))       /* a type names the profiles of its maps */
            {
                string name = Str(o[2]);
                if (name is { Length: > 0 })
                    foreach (var id in Refs(o[6]))
                        if (shapeOfMap.TryGetValue(id, out var ss)) foreach (var p in ss) owners.TryAdd(p, name);
                continue;
            }
            if (o[6] is not StepRef dr || !shapeOfProduct.TryGetValue(dr.Id, out var profiles)) continue;
            // A product's defining type comes before its ObjectType, and ObjectType before its own
            // Name; an empty ObjectType falls through to the Name.
            string nm = occurrenceType.GetValueOrDefault(o.Id) ?? (Str(o[4]) is { Length: > 0 } n ? n : Str(o[2]));
            if (nm is not { Length: > 0 }) continue;
            // TryAdd keeps the first name a profile receives, so the order of File.Rooted decides
            // which of several users names a shared profile.
            foreach (var p in profiles) owners.TryAdd(p, nm.Trim());                     /* the first name wins: type first, then the ObjectType, then the name */
        }
        return owners;
    }

    /* what Zensaren wrote for each profile, as text, by the profile's id */
    Dictionary<int, Dictionary<string, string>> ZensarenProfileValues()
    {
        var values = new Dictionary<int, Dictionary<string, string>>();
        foreach (var props in File.OfType("IFCPROFILEPROPERTIES"))
        {
            // Only Zensaren's own property set is read here; RawProfileValues reads every other set.
            if (Str(props[0]) != "Zensaren_Profile" || props[3] is not StepRef profile) continue;
            var into = values.TryGetValue(profile.Id, out var had) ? had : values[profile.Id] = new();
            foreach (var prop in Items(props[2]))
            {
                string key = Str(prop[0]);
                if (key == null || prop[2] is not StepTyped typed) continue;
                // Numbers are kept as round-trip invariant text so they read back without loss;
                // any other value type is stored as an empty string.
                into[key] = typed.Value switch
                {
                    string s => s,
                    double d => d.ToString("R", CultureInfo.InvariantCulture),
                    long l => l.ToString(CultureInfo.InvariantCulture),
                    _ => ""
                };
            }
        }
        return values;
    }

    /* the section values the file gives for each profile, with their units where the file says them */
    Dictionary<int, Dictionary<string, RawValue>> RawProfileValues()
    {
        var values = new Dictionary<int, Dictionary<string, RawValue>>();
        Dictionary<string, RawValue> Of(int id) => values.TryGetValue(id, out var v) ? v : values[id] = new();
        void Add(Dictionary<string, RawValue> x, StepEntity y, int at, string key, string dim)
        {
            if (y[at] == null) return;
            double value = Num(y[at]);
            // A zero value is treated as not given and is not stored.
            if (value != 0) x[key] = new RawValue(value, dim, null);
        }
        foreach (var props in File.OfType("IFCPROFILEPROPERTIES"))
        {
            if (props[3] is not StepRef profile || Str(props[0]) == "Zensaren_Profile") continue;
            var into = Of(profile.Id);
            foreach (var prop in Items(props[2]))
            {
                if (prop.Type != "IFCPROPERTYSINGLEVALUE") continue;
                string name = Str(prop[0]);
                if (name == null || !PsetNames.TryGetValue(name, out var known) || prop[2] is not StepTyped typed) continue;
                var unit = File.Get(prop[3]);
                double? size = unit == null ? null : UnitSize(unit, 0);
                // The unit size is null when the property names no unit, so the settling step can
                // then fall back to an assigned or guessed unit.
                into[known.Item1] = new RawValue(Num(typed), known.Item2, size);
            }
        }
        foreach (var type in new[] { "IFCGENERALPROFILEPROPERTIES", "IFCSTRUCTURALPROFILEPROPERTIES", "IFCSTRUCTURALSTEELPROFILEPROPERTIES" })
            foreach (var props in File.OfType(type))
            {
                if (props[1] is not StepRef profile) continue;
                var into = Of(profile.Id);
                Add(into, props, 2, "mass", "mass");
                Add(into, props, 3, "perimeter", "length");
                Add(into, props, 6, "A", "area");
                // The general properties stop at mass, perimeter and area, the structural ones add
                // inertias and moduli, and only the steel ones add the plastic ratios.
                if (type == "IFCGENERALPROFILEPROPERTIES") continue;
                Add(into, props, 7, "It", "inertia");
                Add(into, props, 9, "IY", "inertia");
                Add(into, props, 10, "IZ", "inertia");
                Add(into, props, 11, "Iw", "warping");
                Add(into, props, 16, "WmaxY", "modulus");
                Add(into, props, 17, "WminY", "modulus");
                Add(into, props, 18, "WmaxZ", "modulus");
                Add(into, props, 19, "WminZ", "modulus");
                if (type == "IFCSTRUCTURALPROFILEPROPERTIES") continue;
                Add(into, props, 25, "psY", "ratio");
                Add(into, props, 26, "psZ", "ratio");
            }
        return values;
    }

    /* the size of a unit in the model's base units, following derived and converted units a few levels down */
    double UnitSize(StepEntity u, int depth)
    {
        // Past four levels of unit chains, a size of 1 is returned, so a looping chain still ends.
        if (depth > 4) return 1;
        switch (u.Type)
        {
            case "IFCSIUNIT":
                double factor = UnitFactor(File, u, 0);
                return (u[3] as StepEnum)?.Value switch
                {
                    "SQUARE_METRE" => factor * factor,
                    "CUBIC_METRE" => factor * factor * factor,
                    "GRAM" => factor * 0.001,
                    _ => factor
                };
            case "IFCDERIVEDUNIT":
                double size = 1;
                foreach (var element in Items(u[0]))
                {
                    var unit = File.Get(element[0]);
                    // Each element's exponent is applied, so a unit of mm to the fourth power
                    // gives 1e-3^4 = 1e-12.
                    if (unit != null) size *= Math.Pow(UnitSize(unit, depth + 1), Num(element[1]));
                }
                return size;
            case "IFCCONVERSIONBASEDUNIT":
            case "IFCCONVERSIONBASEDUNITWITHOFFSET":
                var measure = File.Get(u[3]);
                double value = measure == null ? 0 : Num(measure[0]);
                // A conversion with no positive factor falls back to the unit's own factor.
                if (value > 0)
                {
                    var unit = File.Get(measure[1]);
                    return value * (unit != null ? UnitSize(unit, depth + 1) : 1);
                }
                return UnitFactor(File, u, 0);
            default:
                return 1;
        }
    }

    /* the size of the unit the project assigns to a kind of value, if it assigns one */
    double? AssignedUnit(string dimension)
    {
        string unitType = dimension switch
        {
            "area" => "AREAUNIT",
            "inertia" => "MOMENTOFINERTIAUNIT",
            "modulus" => "SECTIONMODULUSUNIT",
            "warping" => "WARPINGCONSTANTUNIT",
            "mass" => "MASSPERLENGTHUNIT",
            "length" => "LENGTHUNIT",
            _ => null
        };
        if (unitType == null) return null;
        // A project library is used only when the file has no project.
        var project = File.OfType("IFCPROJECT").FirstOrDefault() ?? File.OfType("IFCPROJECTLIBRARY").FirstOrDefault();
        foreach (var unit in Items(File.Get(project?[8])?[0]))
            if ((unit[1] as StepEnum)?.Value == unitType) return UnitSize(unit, 0);
        return null;
    }
}
