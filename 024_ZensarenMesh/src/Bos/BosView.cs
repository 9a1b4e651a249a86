/*
 * Builds read-only lookup tables over a decoded BIM Open Schema model. The constructor maps each
 * entity's category to an IFC class, groups visible instances by entity, and assigns entities to
 * storeys in three passes: direct containment, parent chains, then level parameters. Parameter
 * indexing, typical storey heights and storey elevations are computed on first request and cached
 * in private fields. Elevations calls Typical, which uses MinZ, Transform and Vertex to find each
 * instance's lowest point.
 */
using System.Linq;
using Zensaren.Geometry;
using Zensaren.Ifc;

namespace Zensaren.Mesh.Bos;

/// <summary>Read-only decoration of a decoded <see cref="BosData"/>: category / class names per entity, storeys, instances
/// per entity, hierarchy, parameters per entity, per-storey elevations.</summary>
public sealed class BosView {
    /// <summary>
    /// Parameter indices grouped by entity, built on the first Params call and reused afterwards.
    /// </summary>
    private Dictionary<int, List<int>> paramsOf;
    /// <summary>
    /// Cache filled by the first Elevations call.
    /// </summary>
    private Dictionary<int, double> elevations;
    /// <summary>
    /// Cache filled by the first Typical call.
    /// </summary>
    private Dictionary<int, double> typical;

    public BosData Data { get; }
    /// <summary>
    /// Entity index to the indices of its instances, keeping only visible instances whose entity
    /// and mesh indices are in range.
    /// </summary>
    public Dictionary<int, List<int>> InstancesOf { get; } = new();
    // Entity -> storey, and the storeys themselves.
    public HashSet<int> Storeys { get; } = new();
    public Dictionary<int, int> StoreyOf { get; } = new();
    public string[] Category { get; }  // source category name per entity
    public string[] Class { get; }     // mapped class
    /// <summary>
    /// Number of instances skipped because flag bit 1 is set.
    /// </summary>
    public int Hidden { get; private set; }

    public BosView(BosData d) {
        Data = d;
        int n = d.Entities.Count;
        Category = new string[n]; Class = new string[n];
        for (int i = 0; i < n; i++) {
            int cat = d.Entities[i].Category;
            // The category is itself an entity index, and its text is that entity's name. An
            // out-of-range index gives null, which ClassOf maps to IfcBuildingElementProxy.
            Category[i] = cat >= 0 && cat < n ? Blank(d.Text(d.Entities[cat].Name)) : null;
            Class[i] = ClassOf(Category[i]);
            // Only storeys found by class so far; the parameter pass below can add more.
            if (Class[i] == "IfcBuildingStorey") Storeys.Add(i);
        }
        for (int k = 0; k < d.Instances.Count; k++) {
            var inst = d.Instances[k];
            if (inst.Entity < 0 || inst.Entity >= n || inst.Mesh < 0 || inst.Mesh >= d.Meshes.Count) continue;
            // Hidden instances are counted but never indexed, so they reach neither the survey
            // tallies nor the typical heights.
            if ((inst.Flags & 1) != 0) { Hidden++; continue; }
            if (!InstancesOf.TryGetValue(inst.Entity, out var l)) InstancesOf[inst.Entity] = l = new();
            l.Add(k);
        }
        var up = new Dictionary<int, int>();
        foreach (var (child, other, rel) in d.Relations) {
            if (child < 0 || child >= n || other < 0 || other >= n) continue;
            // TryAdd keeps the first relation seen for each child. ContainedIn pointing at a
            // storey is recorded directly; pointing elsewhere, it joins the parent map.
            if (rel == BosRelation.ContainedIn && Storeys.Contains(other)) StoreyOf.TryAdd(child, other);
            else if (rel is BosRelation.PartOf or BosRelation.ContainedIn or BosRelation.Voids or BosRelation.HostedBy)
                up.TryAdd(child, other);
        }
        // Who owns a storey's contents: contained first, then hosted through up to eight parent steps.
        foreach (int e in up.Keys) if (!StoreyOf.ContainsKey(e)) {
            // Walks the parent chain for at most eight steps, which also ends cycles. Example: a
            // door hosted by wall w, where w is contained in storey s. At step 0, up2 is w, which
            // is not a storey, but StoreyOf[w] is s, so the door gets s. Storeys assigned earlier
            // in this loop can serve later entities.
            int z = e; for (int step = 0; step < 8 && up.TryGetValue(z, out int up2); step++) {
                if (Storeys.Contains(up2)) { StoreyOf[e] = up2; break; }
                if (StoreyOf.TryGetValue(up2, out int via)) { StoreyOf[e] = via; break; }
                z = up2;
            }
        }
        // Level membership carried as a parameter.
        for (int k = 0; k < d.Parameters.Count; k++) {
            var (entity, descriptor, value) = d.Parameters[k];
            // Only entity-typed parameters count, and only for entities that still lack a storey.
            if (descriptor < 0 || descriptor >= d.Descriptors.Count
                || d.Descriptors[descriptor].Type != BosParameterType.Entity || StoreyOf.ContainsKey(entity)) continue;
            string key = d.Text(d.Descriptors[descriptor].Name);
            // The value is an entity index. Its target becomes a storey even if its class did not
            // map to IfcBuildingStorey.
            if ((key == "Rvt:Element:Level" || key == "Rvt:Element:Reference Level")
                && value >= 0 && value < n) { Storeys.Add(value); StoreyOf[entity] = value; }
        }
    }

    public string Name(int e) => Blank(Data.Text(Data.Entities[e].Name));
    /// <summary>
    /// Only a 22-character id is returned; any other length gives null.
    /// </summary>
    public string Guid(int e) { var s = Data.Text(Data.Entities[e].GlobalId); return s is { Length: 22 } ? s : null; }
    // The source token of an entity.
    public string SourceId(int e) => Blank(Data.Text(Data.Entities[e].GlobalId));
    /// <summary>The project-stable key of a storey: its GUID when the record carries one, else its source token.</summary>
    public string StoreyKey(int s) => Guid(s) ?? (SourceId(s) is { } u ? "uid:" + u : $"entity:{s}");
    private static string Blank(string s) => s is { Length: > 0 } ? s : null;

    public IEnumerable<(string Key, string Value, BosParameterType Type, int Object, string Unit)> Params(int e) {
        // Every parameter is indexed by its entity number, including numbers no entity has.
        if (paramsOf == null) {
            paramsOf = new();
            for (int k = 0; k < Data.Parameters.Count; k++) {
                if (!paramsOf.TryGetValue(Data.Parameters[k].Entity, out var l)) paramsOf[Data.Parameters[k].Entity] = l = new();
                l.Add(k);
            }
        }
        // An entity with no parameters yields nothing.
        foreach (int k in paramsOf.GetValueOrDefault(e) ?? new()) {
            var (_, d, value) = Data.Parameters[k];
            if (d < 0 || d >= Data.Descriptors.Count) continue;
            var (name, unit, group, type) = Data.Descriptors[d];
            string key = Data.Text(name);
            if (string.IsNullOrEmpty(key)) continue;
            // The second slot carries the descriptor's group text. Object carries the raw value,
            // which RawElevation reads as an index into Numbers.
            yield return (key, Data.Text(group), type, value, Data.Text(unit));
        }
    }

    /// <summary>The level elevation a record itself names, with its unit.</summary>
    public (double Value, string Unit)? RawElevation(int s) {
        // The first matching parameter wins. Its value indexes Numbers, and non-finite numbers are
        // skipped.
        foreach (var (key, _, type, obj, unit) in Params(s))
            if (type == BosParameterType.Number
                && (key == "Ifc:Elevation" || key == "Rvt:Level:Elevation" || key == "Elevation")
                && obj >= 0 && obj < Data.Numbers.Count && float.IsFinite(Data.Numbers[obj]))
                return (Data.Numbers[obj], unit);
        return null;
    }

    /// <summary>Level elevations for the file, in metres. Levels written in feet are converted directly; otherwise the
    /// scale is the one that makes the recorded values agree with the storeys' typical heights. Storeys without a
    /// recorded elevation take their typical height.</summary>
    public IReadOnlyDictionary<int, double> Elevations() {
        if (elevations != null) return elevations;
        // Typical heights are needed both for unit scaling and as the fallback below.
        var typical = Typical();
        var raw = Storeys.Select(s => (s, r: RawElevation(s)))
            .Where(x => x.r != null).Select(x => (x.s, x.r.Value.Value, x.r.Value.Unit)).ToList();
        elevations = new();
        // Storeys are grouped by source category, so each category gets its own scale.
        foreach (var storeys in raw.GroupBy(x => Data.Entities[x.s].Category)) {
            // If any storey in the group names a foot unit, the fixed factor 0.3048 applies; for
            // example, raw 10 becomes 3.048. Otherwise StoreyUnits.Scale receives pairs of raw
            // value and typical height, with null where a storey has no typical height.
            double scale = !storeys.Any(x => x.Unit is { } u
                && (u.Contains("ft", StringComparison.OrdinalIgnoreCase) || u.Contains("feet", StringComparison.OrdinalIgnoreCase)))
                ? StoreyUnits.Scale([.. storeys.Select(x => (x.Value, typical.TryGetValue(x.s, out double t) ? t : (double?)null))])
                : 0.3048;  // feet to metres
            // Scaled values are rounded to 4 decimals.
            foreach (var (s, value, _) in storeys) elevations[s] = Math.Round(value * scale, 4);
        }
        // A storey with no recorded elevation takes its typical height rounded to 2 decimals. A
        // storey with neither is left out, so Elevation returns null for it.
        foreach (int s in Storeys) if (!elevations.ContainsKey(s) && typical.TryGetValue(s, out double t)) elevations[s] = Math.Round(t, 2);
        return elevations;
    }

    public double? Elevation(int s) => Elevations().TryGetValue(s, out double z) ? z : null;

    /// <summary>Per storey, the median of the lowest heights of the instances of the entities it holds.</summary>
    public IReadOnlyDictionary<int, double> Typical() {
        if (typical != null) return typical;
        var minima = new Dictionary<int, List<double>>();
        // Only entities with a storey contribute, each adding the lowest MinZ among its instances.
        // Each storey's list is therefore non-empty, which the .Value on Median relies on.
        foreach (var (e, instances) in InstancesOf) if (StoreyOf.TryGetValue(e, out int s) && instances.Count > 0) {
            if (!minima.TryGetValue(s, out var l)) minima[s] = l = new();
            l.Add(instances.Min(MinZ));
        }
        return typical = minima.ToDictionary(kv => kv.Key, kv => StoreyUnits.Median(kv.Value).Value);
    }

    /// <summary>
    /// Samples at most about 64 vertices. The stride is (end - start) / 64, at least 1; for
    /// example, 1000 vertices give a stride of 15 and 67 samples. An empty mesh range returns
    /// double.MaxValue.
    /// </summary>
    public double MinZ(int k) {
        var inst = Data.Instances[k];
        var (start, end, _, _) = Data.MeshRange(inst.Mesh);
        var xf = Transform(inst.Transform);
        double min = double.MaxValue;
        for (int i = start; i < end; i += Math.Max(1, (end - start) / 64))
            min = Math.Min(min, xf(Vertex(i)).Z);
        return min;
    }

    // Fixed point, 1/10000 units.
    public Vec3 Vertex(int i) => new(Data.VertexX[i] / 10000.0, Data.VertexY[i] / 10000.0, Data.VertexZ[i] / 10000.0);

    /// <summary>offset + normalize(quaternion) * (p*scale).</summary>
    public Func<Vec3, Vec3> Transform(int t) {
        // An out-of-range transform index gives the identity.
        if (t < 0 || t >= Data.Transforms.Count) return p => p;
        var (ox, oy, oz, qx, qy, qz, qw, sx, sy, sz) = Data.Transforms[t];
        // The quaternion is normalized once, outside the returned closure. Scale is applied before
        // rotation, and offset after it.
        var (x, y, z, w) = Normalize(qx, qy, qz, qw);
        return p => {
            var v = new Vec3(p.X * sx, p.Y * sy, p.Z * sz);
            return Rotate((x, y, z, w), v) + new Vec3(ox, oy, oz);
        };
    }

    /// <summary>
    /// A near-zero quaternion becomes the identity rotation instead of producing a division by
    /// zero.
    /// </summary>
    private static (double, double, double, double) Normalize(double x, double y, double z, double w) {
        double m = Math.Sqrt(x * x + y * y + z * z + w * w);
        return m < 1e-12 ? (0, 0, 0, 1) : (x / m, y / m, z / m, w / m);
    }

    /// <summary>
    /// Computes v + 2w(u×v) + 2u×(u×v), which rotates v by a unit quaternion.
    /// </summary>
    private static Vec3 Rotate((double x, double y, double z, double w) q, Vec3 v) {
        var u = new Vec3(q.x, q.y, q.z);
        var t = 2 * Cross(u, v);
        return v + q.w * t + Cross(u, t);
    }

    private static Vec3 Cross(Vec3 a, Vec3 b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    /// <summary>Maps an exported category to an IFC class.</summary>
    public static string ClassOf(string category) {
        // A null or empty category falls back to IfcBuildingElementProxy.
        string c = category is { Length: > 0 } ? category : null;
        if (c == null) return "IfcBuildingElementProxy";
        // Spatial structure and material names arrive as IFC entity names, not Revit categories.
        if (c.StartsWith("IFC", StringComparison.OrdinalIgnoreCase) && c.Length > 3 && !c.Contains(' '))
            return SpatialClasses.TryGetValue(c.ToUpperInvariant(), out string sc) ? sc : IfcModel.ClassName(c.ToUpperInvariant());
        // "OST_Walls" is trimmed to "Walls", which maps to IfcWall; lookup ignores case, and
        // unknown categories become proxies.
        return RevitCategories.TryGetValue(c.StartsWith("OST_", StringComparison.Ordinal) ? c[4..] : c, out string r)
            ? r : "IfcBuildingElementProxy";
    }

    /// <summary>
    /// Keys are upper-case and compared exactly, which is why lookups use ToUpperInvariant.
    /// </summary>
    private static readonly Dictionary<string, string> SpatialClasses = new() {
        ["IFCBUILDINGSTOREY"] = "IfcBuildingStorey", ["IFCBUILDING"] = "IfcBuilding", ["IFCSITE"] = "IfcSite",
        ["IFCPROJECT"] = "IfcProject", ["IFCSPACE"] = "IfcSpace", ["IFCMATERIAL"] = "IfcMaterial",
    };

    /// <summary>
    /// Both spaced and unspaced spellings of a category are listed, so either form maps to the same
    /// class.
    /// </summary>
    private static readonly Dictionary<string, string> RevitCategories = new(StringComparer.OrdinalIgnoreCase) {
        ["Walls"] = "IfcWall", ["Floors"] = "IfcSlab", ["Roofs"] = "IfcRoof", ["Doors"] = "IfcDoor",
        ["Windows"] = "IfcWindow", ["Columns"] = "IfcColumn", ["Structural Columns"] = "IfcColumn",
        ["StructuralColumns"] = "IfcColumn", ["Structural Framing"] = "IfcBeam", ["StructuralFraming"] = "IfcBeam",
        ["Structural Foundations"] = "IfcFooting", ["StructuralFoundation"] = "IfcFooting", ["Stairs"] = "IfcStair",
        ["Railings"] = "IfcRailing", ["StairsRailing"] = "IfcRailing", ["Ramps"] = "IfcRamp", ["Ceilings"] = "IfcCovering",
        ["Furniture"] = "IfcFurniture", ["Furniture Systems"] = "IfcFurniture", ["Casework"] = "IfcFurniture",
        ["Rooms"] = "IfcSpace", ["Areas"] = "IfcSpace", ["Spaces"] = "IfcSpace", ["MEP Spaces"] = "IfcSpace",
        ["Curtain Panels"] = "IfcPlate", ["CurtainWallPanels"] = "IfcPlate", ["Curtain Wall Mullions"] = "IfcMember",
        ["CurtainWallMullions"] = "IfcMember", ["Generic Models"] = "IfcBuildingElementProxy",
        ["Plumbing Fixtures"] = "IfcSanitaryTerminal", ["Lighting Fixtures"] = "IfcLightFixture",
        ["Electrical Fixtures"] = "IfcOutlet", ["Electrical Equipment"] = "IfcElectricDistributionBoard",
        ["Mechanical Equipment"] = "IfcUnitaryEquipment", ["Ducts"] = "IfcDuctSegment", ["Duct Fittings"] = "IfcDuctFitting",
        ["Pipes"] = "IfcPipeSegment", ["Pipe Fittings"] = "IfcPipeFitting", ["Air Terminals"] = "IfcAirTerminal",
        ["Cable Trays"] = "IfcCableCarrierSegment", ["Conduits"] = "IfcCableCarrierSegment",
        ["Topography"] = "IfcGeographicElement", ["Toposolid"] = "IfcGeographicElement", ["Site"] = "IfcSite",
        ["Planting"] = "IfcGeographicElement", ["Entourage"] = "IfcBuildingElementProxy",
        ["Levels"] = "IfcBuildingStorey", ["Structural Rebar"] = "IfcReinforcingBar",
    };
}
