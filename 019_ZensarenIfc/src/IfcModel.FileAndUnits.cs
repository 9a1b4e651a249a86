/*
 * Indexes an IFC model read from a STEP file and builds its product list. The constructor works in
 * a fixed order. It reads the project's length and angle factors first, because every storey
 * elevation it records is multiplied by the length factor. Next it fills the containment, opening,
 * definition and colour maps from the relationship and style entities. Only then does it list
 * storeys and create products. Properties and QuantitiesSi read the definition map later, and
 * ProjectUnit caches unit sizes under a lock so callers on several threads share one result per
 * unit type.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Alignments;
using Zensaren.Model;

namespace Zensaren.Ifc;

/// <summary>
/// Reads a STEP file and turns its building elements into products: each element with a body
/// representation becomes a product with its containing storey and placement, storeys are listed
/// by elevation, and openings, property definitions and surface colours are indexed once.
/// </summary>
public sealed partial class IfcModel
{
    /// <summary>
    /// Built on first use and kept in knownByUpper. It maps each upper-case entity name from Known
    /// and Distribution back to its mixed-case spelling.
    /// </summary>
    static Dictionary<string, string> KnownByUpper => knownByUpper ??= (Known.Concat(Distribution)).Distinct().ToDictionary(n => n.ToUpperInvariant(), n => n);

    public StepFile File { get; }
    public List<Product> Products { get; } = [];
    public List<(string, double)> Storeys { get; } = [];
    public Dictionary<string, string> StyleNames { get; } = [];
    public string ProjectName { get; }

    /// <summary>
    /// The length factor from the project units, for example 0.001 when lengths are in millimetres,
    /// so that model lengths come out in metres.
    /// </summary>
    public double Scale => _len;

    readonly ConcurrentDictionary<int, List<Vec3>> _edges = new();
    /// <summary>
    /// Both default to 1 and are overwritten in the constructor by the values ProjectUnits finds.
    /// </summary>
    readonly double _len = 1, _angle = 1;
    readonly ConcurrentDictionary<int, Affine3> _placements = new();
    /// <summary>
    /// Element id to the name of its spatial container and that container's elevation, already
    /// scaled by the length factor.
    /// </summary>
    readonly Dictionary<int, (string, double)> _container = [];
    /// <summary>
    /// _openings maps a host element id to its opening element ids. _definitions maps an object id
    /// to its property definition ids.
    /// </summary>
    readonly Dictionary<int, List<int>> _openings = [], _definitions = [];
    /// <summary>
    /// Representation item id to the colour its styled item resolves to.
    /// </summary>
    readonly Dictionary<int, string> _colours = [];
    readonly Dictionary<string, double> _projectUnits = [];
    /* keyed by the representation entity and a flag; each entry holds the styled meshes and the
       void meshes of that representation */
    readonly ConcurrentDictionary<(int, bool), Lazy<(List<(MeshBuilder Mesh, string Style)>, List<MeshBuilder> Void)>> _shapes = new();

    public IfcModel(StepFile file)
    {
        File = file;
        // Uses the project's argument 2, then argument 5, and falls back to an empty name.
        ProjectName = (Str(file.OfType("IFCPROJECT").FirstOrDefault()?[2]) ?? Str(file.OfType("IFCPROJECT").FirstOrDefault()?[5])) ?? "";
        (_len, _angle) = ProjectUnits(file);

        // Plain assignment, so a later containment relation for the same element replaces an
        // earlier one. A missing structure gives (null, 0), and a structure that is not a storey
        // gives elevation 0.
        foreach (var rel in file.OfType("IFCRELCONTAINEDINSPATIALSTRUCTURE"))
        {
            var d = file.Get(rel[5]);
            var c = d == null ? ((string)null, 0.0) : (Str(d[2]), d.Type == "IFCBUILDINGSTOREY" ? Num(d[9]) * _len : 0.0);
            foreach (var m in Refs(rel[4])) _container[m] = c;
        }
        foreach (var rel in file.OfType("IFCRELAGGREGATES"))
        {
            var d = file.Get(rel[4]);
            // A part takes the storey directly, or else its parent's container if one is already
            // recorded. This is a single pass in file order, so a parent that only gets a
            // container from a later aggregate passes nothing on. TryAdd keeps any direct
            // containment recorded above.
            var c = d?.Type == "IFCBUILDINGSTOREY" ? (Str(d[2]), Num(d[9]) * _len) : _container.TryGetValue(Ref(rel[4]), out var p) ? p : (ValueTuple<string, double>?)null;
            if (c.HasValue) foreach (var m in Refs(rel[5])) _container.TryAdd(m, c.Value);
        }
        // Creates the host's list the first time it appears, then appends each opening id.
        foreach (var rel in file.OfType("IFCRELVOIDSELEMENT")) (_openings.TryGetValue(Ref(rel[4]), out var list) ? list : _openings[Ref(rel[4])] = []).Add(Ref(rel[5]));
        foreach (var rel in file.OfType("IFCRELDEFINESBYPROPERTIES"))
            foreach (var m in Refs(rel[4])) (_definitions.TryGetValue(m, out var list) ? list : _definitions[m] = []).Add(Ref(rel[5]));

        // Only styled items that point at an item and have a resolvable colour are kept. A later
        // one for the same item overwrites.
        foreach (var s in file.OfType("IFCSTYLEDITEM"))
            if (s[0] is StepRef r && Colour(s[1]) is { } c) _colours[r.Id] = c;

        // The name falls back from argument 2 to argument 7 to "Level". OrderBy is stable, so
        // storeys at the same elevation keep their file order.
        Storeys.AddRange(file.OfType("IFCBUILDINGSTOREY").Select(s => ((Str(s[2]) ?? Str(s[7])) ?? "Level", Num(s[9]) * _len)).OrderBy(s => s.Item2));

        foreach (var e in file.Rooted)
        {
            // Keeps only entities with at least 7 arguments whose first argument is a 22-character
            // string, the length of an IFC GlobalId.
            if (NotElements.Contains(e.Type) || e.Args.Count < 7 || e[0] is not string g || g.Length != 22) continue;
            // At least one representation must count as body. That means its identifier is missing
            // or not a string, or it is absent from NotBody after upper-casing.
            if (file.Get(e[6]) is not { Type: "IFCPRODUCTDEFINITIONSHAPE" } defn || !Items(defn[2]).Any(r => r[1] is not string n || !NotBody.Contains(n.ToUpperInvariant()))) continue;
            // Elements with no container get (null, 0).
            var (container, elev) = _container.GetValueOrDefault(e.Id);
            Products.Add(new(e.Id, ClassName(e.Type), g, Str(e[2]), Str(e[4]), e.Args.Count > 7 ? Str(e[7]) : null, container, elev,
                Placement(e[5]).O));
        }
    }

    public static string ClassName(string upper)
    {
        // For example, if "IFCWIDGET" maps to "IfcWidget", then "IFCWIDGETTYPE" yields
        // "IfcWidgetType" through the line after this. An unknown "IFCFOOBAR" gives "Ifc" + "F" +
        // "oobar" = "IfcFoobar".
        if (KnownByUpper.TryGetValue(upper, out var n)) return n;
        if (upper.EndsWith("TYPE", StringComparison.Ordinal) && KnownByUpper.TryGetValue(upper[..^4], out var b)) return b + "Type";
        return "Ifc" + upper.Substring(3, 1) + upper.Substring(4).ToLowerInvariant();
    }

    /// <summary>
    /// Str and Num unwrap typed values recursively. Str gives null and Num gives 0 for anything
    /// else.
    /// </summary>
    public static string Str(object v) => v switch { string s => s, StepTyped t => Str(t.Value), _ => null };
    public static double Num(object v) => v switch { double d => d, long l => l, StepTyped t => Num(t.Value), _ => 0 };
    internal static int Ref(object v) => v is StepRef r ? r.Id : -1;
    /// <summary>
    /// Yields nothing when the value is not a list, and ignores list members that are not
    /// references.
    /// </summary>
    internal static IEnumerable<int> Refs(object v) => (v as List<object>)?.OfType<StepRef>().Select(r => r.Id) ?? [];
    /// <summary>
    /// Resolves each reference and drops those that do not resolve to an entity.
    /// </summary>
    internal List<StepEntity> Items(object v) => (v as List<object>)?.Select(File.Get).OfType<StepEntity>().ToList() ?? [];

    public static double LengthUnit(StepFile f) => ProjectUnits(f).Length;

    /* Length and plane angle units from the project's unit assignment, or from every unit in the
       file when the project assigns none. */
    public static (double Length, double PlaneAngle) ProjectUnits(StepFile f)
    {
        double len = 1, angle = 1;
        var project = f.OfType("IFCPROJECT").FirstOrDefault() ?? f.OfType("IFCPROJECTLIBRARY").FirstOrDefault();
        // Argument 8 of the project is its unit assignment, whose argument 0 lists the units.
        // Without one, every SI and conversion-based unit in the file is considered.
        var units = f.Get(project?[8])?[0] is List<object> assigned ? assigned.Select(f.Get).OfType<StepEntity>()
            : f.OfType("IFCSIUNIT").Concat(f.OfType("IFCCONVERSIONBASEDUNIT"));
        // Later units of the same kind overwrite earlier ones, so the last length unit and the
        // last plane angle unit win.
        foreach (var u in units)
        {
            var r = u[1];
            switch (r is StepEnum en ? en.Value : null)
            {
                case "LENGTHUNIT": len = UnitFactor(f, u, 0); break;
                case "PLANEANGLEUNIT": angle = UnitFactor(f, u, 0); break;
            }
        }
        return (len, angle);
    }

    internal static double UnitFactor(StepFile f, StepEntity u, int depth = 0)
    {
        const double Dar = Math.PI / 180;
        if (u.Type == "IFCSIUNIT")
            return (u[2] as StepEnum)?.Value switch { "EXA" => 1e18, "PETA" => 1e15, "TERA" => 1e12, "GIGA" => 1e9, "MEGA" => 1e6, "KILO" => 1e3, "HECTO" => 100, "DECA" => 10, "DECI" => 0.1, "CENTI" => 0.01, "MILLI" => 0.001, "MICRO" => 1e-6, "NANO" => 1e-9, "PICO" => 1e-12, "FEMTO" => 1e-15, "ATTO" => 1e-18, _ => 1 };
        // StartsWith also admits conversion units with an offset. Any other unit type counts as 1.
        if (!u.Type.StartsWith("IFCCONVERSIONBASEDUNIT", StringComparison.Ordinal)) return 1;
        // Multiplies the stated factor by the size of the unit it is measured in, for at most four
        // nested levels. A foot given as 0.3048 of an unprefixed metre gives 0.3048 × 1.
        if (depth < 4 && f.Get(u[3]) is { } m)
        {
            var factor = Num(m[0]);
            if (factor > 0) return factor * (f.Get(m[1]) is { } u2 ? UnitFactor(f, u2, depth + 1) : 1);
        }
        // Used when there is no usable factor. Known unit names get fixed sizes, DEGREE becomes
        // π/180, and anything else becomes 1.
        return (Str(u[2]) ?? "").ToUpperInvariant() switch { "DEGREE" => Dar, "FOOT" => 0.3048, "INCH" => 0.0254, "YARD" => 0.9144, "MILE" => 1609.344, _ => 1 };
    }

    /* Surface style to the hex colour of that style, with an alpha suffix when the style has a
       transparency other than none. */
    string Colour(object styles, int depth = 0)
    {
        // Returns the first colour found in list order, descending into style assignments one
        // level deeper each time.
        foreach (var a in Items(styles))
            if (a.Type == "IFCPRESENTATIONSTYLEASSIGNMENT")
            {
                Deeper(depth, a);
                if (Colour(a[0], depth + 1) is { } c) return c;
            }
            else if (a.Type == "IFCSURFACESTYLE")
                foreach (var s in Items(a[2]))
                    if (File.Get(s[0]) is { Type: "IFCCOLOURRGB" } c)
                        {
                            var hex = HexColor.Of(Num(c[1]), Num(c[2]), Num(c[3]));
                            var shading = s.Type is "IFCSURFACESTYLESHADING" or "IFCSURFACESTYLERENDERING";
                            // Transparency comes only from shading or rendering styles and is
                            // clamped to 0..1. For example, 0.5 gives round(127.5) = 128 under
                            // banker's rounding, so "80" is appended to the hex.
                            var transparency = shading && s.Args.Count > 1 ? Math.Clamp(Num(s[1]), 0, 1) : 0;
                            var alpha = (int)Math.Round((1 - transparency) * 255);
                            if (alpha >= 255) return hex;
                            var tinted = $"{hex}{alpha:x2}";
                            // TryAdd keeps the first style name seen for each tinted colour.
                            if (Str(a[0]) is { Length: > 0 } name) StyleNames.TryAdd(tinted, name);
                            return tinted;
                        }
        return null;
    }

    /// <summary>The colour without its alpha and the opacity that alpha stands for.</summary>
    public static (string Rgb, double Opacity) Opacity(string colour) => HexColor.SplitAlpha(colour);

    /* Property sets and element quantities of a product, keyed by the name of each definition. */
    public Dictionary<string, Dictionary<string, string>> Properties(int product) => Properties(product, null, false);

    public Dictionary<string, Dictionary<string, string>> Properties(int product, Func<string, bool> keep, bool numbers)
    {
        var sets = new Dictionary<string, Dictionary<string, string>>();
        // Products with no definitions give an empty result. Ids that resolve to no entity are
        // skipped.
        foreach (var id in _definitions.GetValueOrDefault(product) ?? [])
        {
            if (File.Entities.GetValueOrDefault(id) is not { } definition) continue;
            // The filter sees the definition's name, or its entity type when the name is missing.
            if (keep != null && !keep(Str(definition[2]) ?? definition.Type)) continue;
            var values = new Dictionary<string, string>();
            if (definition.Type == "IFCPROPERTYSET")
            {
                // A repeated property name overwrites the earlier value. A bounded value prints
                // argument 3, the lower bound, before argument 2. Unhandled property kinds show
                // their type without the prefix, for example "tablevalue".
                foreach (var p in Items(definition[4]))
                    values[Str(p[0]) ?? "?"] = p.Type switch
                    {
                        "IFCPROPERTYSINGLEVALUE" when numbers && p[2] is StepTyped { Value: string tagged }
                            && IfcValueText.Parse(tagged) is (_, var stated) => stated,
                        "IFCPROPERTYSINGLEVALUE" => Text(p[2]),
                        "IFCPROPERTYENUMERATEDVALUE" or "IFCPROPERTYLISTVALUE" => p[2] is List<object> list ? string.Join(", ", list.Select(Text)) : "",
                        "IFCPROPERTYBOUNDEDVALUE" => Text(p[3]) + " – " + Text(p[2]),
                        _ => p.Type.Replace("IFCPROPERTY", "").ToLowerInvariant()
                    };
            }
            else if (definition.Type == "IFCELEMENTQUANTITY")
                foreach (var q in Items(definition[5])) values[Str(q[0]) ?? "?"] = Text(q[3]);
            else continue;
            // Two definitions with the same name leave only the later one.
            sets[Str(definition[2]) ?? definition.Type] = values;
        }
        return sets;
    }

    /* The quantities a definition gives an object, each scaled by the size of its unit: the unit the
       quantity names itself, else the project's unit of that kind. */
    const string QuantityOwn = "IFCELEMENTQUANTITY";

    public List<(string Set, string Key, string Unit, double SiValue)> QuantitiesSi(int product, Func<string, bool> keep = null)
    {
        static (string Measure, string Unit) Kind(string type) => type switch
        {
            "IFCQUANTITYLENGTH" => ("LENGTH", "LENGTHUNIT"),
            "IFCQUANTITYAREA" => ("AREA", "AREAUNIT"),
            "IFCQUANTITYVOLUME" => ("VOLUME", "VOLUMEUNIT"),
            "IFCQUANTITYWEIGHT" => ("WEIGHT", "MASSUNIT"),
            "IFCQUANTITYCOUNT" => ("COUNT", null),
            "IFCQUANTITYTIME" => ("TIME", "TIMEUNIT"),
            _ => (null, null)
        };
        var result = new List<(string, string, string, double)>();
        foreach (var id in _definitions.GetValueOrDefault(product) ?? [])
        {
            // Only element quantity sets count here. Property sets are skipped.
            if (File.Entities.GetValueOrDefault(id) is not { Type: QuantityOwn } set) continue;
            var name = Str(set[2]) ?? set.Type;
            if (keep != null && !keep(name)) continue;
            foreach (var q in Items(set[5]))
            {
                var (measure, own) = Kind(q.Type);
                if (measure == null || Str(q[0]) is not { Length: > 0 } key) continue;
                // The value in argument 3 must be a number or a typed value. Counts are left
                // unscaled.
                if (q.Args.Count < 4 || q[3] is not (double or long or StepTyped)) continue;
                // For example, an area of 12 whose unit size is 0.0001 is reported as 0.0012.
                var unit = own == null ? 1 : UnitOf(q[2], own);
                result.Add((name, key, measure, Num(q[3]) * unit));
            }
        }
        return result;
    }

    /* The unit a referenced measure with units is given in, or the project's of that kind when the file
       says nothing of its own about it. */
    internal double UnitOf(object own, string unitType) => File.Get(own) is { } unit ? UnitSize(unit, 0) : ProjectUnit(unitType);

    /// <summary>
    /// Unlike ProjectUnits, this looks only at the project's own assignment and takes the first
    /// unit of the requested kind. It caches 1 when the project or the unit is missing. The lock
    /// covers the lookup, so concurrent first calls compute the value once.
    /// </summary>
    internal double ProjectUnit(string unitType)
    {
        // the project's assignment is read once per unit type; callers may run on several threads
        lock (_projectUnits)
        {
            if (_projectUnits.TryGetValue(unitType, out var cached)) return cached;

        var project = File.OfType("IFCPROJECT").FirstOrDefault() ?? File.OfType("IFCPROJECTLIBRARY").FirstOrDefault();
        double value = 1;
        foreach (var unit in Items(File.Get(project?[8])?[0]))
            if ((unit[1] as StepEnum)?.Value is { } kind && kind == unitType) { value = UnitSize(unit, 0); break; }

        return _projectUnits[unitType] = value;
        }
    }

    /// <summary>
    /// Typed booleans become yes or no, and other typed enumerations are lower-cased. Plain
    /// enumerations keep their case. Small nonzero doubles keep 4 significant digits, for example
    /// 0.000123456 gives "0.0001235". Others are rounded to 4 decimals, for example 2.345678 gives
    /// "2.3457".
    /// </summary>
    static string Text(object v) => v switch
    {
        StepTyped t => t.Value is StepEnum e2 ? (e2.Value switch { "T" => "yes", "F" => "no", _ => e2.Value.ToLowerInvariant() }) : Text(t.Value),
        StepEnum e => e.Value,
        double d => d != 0 && Math.Abs(d) < 0.001 ? d.ToString("G4", CultureInfo.InvariantCulture) : Math.Round(d, 4).ToString(CultureInfo.InvariantCulture),
        long l => l.ToString(CultureInfo.InvariantCulture),
        string s => s,
        null => "",
        _ => v.ToString() ?? ""
    };

    /* Samples a B-spline surface, rational or not, on a regular parameter grid and triangulates it. */
    MeshBuilder SplineGrid(StepEntity s)
    {
        int uDegree = (int)Num(s[0]), vDegree = (int)Num(s[1]);
        var points = s[2] is List<object> rows ? rows.OfType<List<object>>().Select(r => r.OfType<StepRef>().Select(x => Point(x)).ToList()).ToList() : [];
        var mesh = new MeshBuilder();
        // A direction needs more control points than the degree. Otherwise an empty mesh is
        // returned.
        if (points.Count <= uDegree || points[0].Count <= vDegree) return mesh;
        int uCount = points.Count, vCount = points[0].Count;
        var uKnots = KnotVector(s[9], s[7]);
        var vKnots = KnotVector(s[10], s[8]);
        var weights = s.Type.StartsWith("IFCRATIONAL", StringComparison.Ordinal) && s[12] is List<object> w
            ? w.OfType<List<object>>().Select(r => r.Select(Num).ToList()).ToList() : null;
        // The knot vector must have count + degree + 1 entries. Otherwise the surface is skipped.
        if (uKnots.Length != uCount + uDegree + 1 || vKnots.Length != vCount + vDegree + 1) return mesh;
        // Four samples per control point, clamped to 8..48. For example, 5 points give 20 steps
        // and 21 samples, and 15 points give 48.
        int uSteps = Math.Clamp(uCount * 4, 8, 48), vSteps = Math.Clamp(vCount * 4, 8, 48);
        var index = new int[uSteps + 1, vSteps + 1];
        for (int i = 0; i <= uSteps; i++)
        {
            // Samples only the valid parameter domain, from knot[degree] to knot[count].
            var (uSpan, uBasis) = Basis(uKnots, uDegree, uCount, uKnots[uDegree] + (uKnots[uCount] - uKnots[uDegree]) * i / uSteps);
            for (int j = 0; j <= vSteps; j++)
            {
                var (vSpan, vBasis) = Basis(vKnots, vDegree, vCount, vKnots[vDegree] + (vKnots[vCount] - vKnots[vDegree]) * j / vSteps);
                var sum = Vec3.Zero;
                double total = 0;
                for (int a = 0; a <= uDegree; a++)
                    for (int b = 0; b <= vDegree; b++)
                    {
                        // Non-rational surfaces use weight 1 for every point. Rational ones weight
                        // each control point before the sum is divided by the total.
                        var weight = uBasis[a] * vBasis[b] * (weights?[uSpan + a][vSpan + b] ?? 1);
                        sum += points[uSpan + a][vSpan + b] * weight;
                        total += weight;
                    }
                index[i, j] = mesh.Add(total > 0 ? sum * (1 / total) : sum);
            }
        }
        for (int i = 0; i < uSteps; i++)
            for (int j = 0; j < vSteps; j++)
            {
                // Each grid cell is split into two triangles with the same winding.
                mesh.Triangles.Add((index[i, j], index[i + 1, j], index[i + 1, j + 1]));
                mesh.Triangles.Add((index[i, j], index[i + 1, j + 1], index[i, j + 1]));
            }
        return mesh;
    }

    /// <summary>
    /// Coordinates are scaled by the length factor. A missing z becomes 0, and an unresolved point
    /// becomes the origin.
    /// </summary>
    Vec3 Point(object r) => (File.Get(r)?[0] as List<object>) is { } c ? new(Num(c.ElementAtOrDefault(0)) * _len, Num(c.ElementAtOrDefault(1)) * _len, c.Count > 2 ? Num(c[2]) * _len : 0) : Vec3.Zero;
    /// <summary>
    /// Directions are not scaled. They are normalized, and null is returned when the point cannot
    /// be resolved or its length is below 1e-12.
    /// </summary>
    Vec3? Direction(object r) => (File.Get(r)?[0] as List<object>) is { } c ? new Vec3(Num(c.ElementAtOrDefault(0)), Num(c.ElementAtOrDefault(1)), c.Count > 2 ? Num(c[2]) : 0) is { Length: not < 1e-12 } d ? d.Normalized() : null : null;
}
