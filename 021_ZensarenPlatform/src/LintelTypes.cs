/*
 * Converts IfcBeamType entities into BeamLintel records and back. Read accepts only a rectangular
 * section with positive width and depth, and pairs each positive length with its code, sorted by
 * length. All reads every beam type, putting LINTEL types first and then ordering by name ignoring
 * case. ToJson serializes a record and leaves out null optional fields. Write normalizes lengths,
 * codes and optional fields into an attribute object, and Create uses it to build a new LINTEL
 * type whose material comes from Materials.Ensure.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Model;
namespace Zensaren.Platform {
    public static class LintelTypes {
        public const string Lintel = "LINTEL";
        public const string LengthsKey = "lengths";
        public const string CodesKey = "codes";
        public const string CodeKey = "code";
        public const string ManufacturerKey = "manufacturer";
        public const string BearingKey = "bearing";
        public const string MarkKey = "mark";
        /// <summary>
        /// Returns null for a null id, an unknown id, or an entity of any other class.
        /// </summary>
        public static BeamLintel Read(IModelView m, string id) {
            if (id is null) return null;
            Entity t = m.Get(id);
            return t is not null && t.Class == "IfcBeamType" ? Read(m, t) : null;
        }
        public static BeamLintel Read(IModelView m, Entity t) {
            JsonObject s = t.Attrs["section"] as JsonObject;
            if (s is null) return null;
            double? w, d; var rectW = Zensaren.Model.Json.Number(s["width"]);
            if (rectW == null) return null; var rectH = Zensaren.Model.Json.Number(s["depth"]);
            if (rectH == null) return null; w = rectW; d = rectH;
            // Written as negations so that a NaN dimension, which fails every comparison, is also
            // rejected.
            if (!(w > 0) || !(d > 0)) return null;
            var pts = new List<double>();
            var codes = new List<string>();
            if (t.Attrs[LengthsKey] is JsonArray arr) {
                // A length is dropped together with its code slot, so pts and codes stay
                // index-aligned; a code slot past the end of the codes array becomes an empty
                // string.
                for (int i = 0; i < arr.Count; i++) { double? n = Zensaren.Model.Json.Number(arr[i]); if (n is > 0) { pts.Add(n!.Value); codes.Add((t.Attrs[CodesKey] is JsonArray ca && i < ca.Count ? (string)ca[i] : null) ?? ""); } }
            }
            // Keeps each length's original index so codes can follow the sort; for lengths [1.2,
            // 0.9] with codes ["A", "B"] the result is [0.9, 1.2] and ["B", "A"].
            var order = pts.Select((l, i) => (l, i)).OrderBy(x => x.l).ToList();
            string id = t.Id;
            string name = t.Name;
            string mark = Blank(t.Str(MarkKey));
            string code = Blank(t.Str(CodeKey));
            double width = w!.Value;
            double height = d!.Value;
            var lengths = order.Select(x => x.l).ToArray();
            // Codes are reported as null rather than as an array of empty strings when no length
            // has a code.
            var codesOut = codes.Any(c => c.Length > 0) ? order.Select(x => codes[x.i]).ToArray() : null;
            string manufacturer = Blank(t.Str(ManufacturerKey));
            // The bearing is kept only when the stored value is a double of zero or more.
            object bearingObj = t.NumOrNull(BearingKey); double? bearing = null; if (bearingObj is double bearingVal && bearingVal >= 0) bearing = bearingVal;
            string matId = t.Str("material");
            // The material is resolved to its entity's name, giving null when there is no id or
            // the entity is missing.
            string material = matId is null ? null : m.Get(matId)?.Name;
            return new BeamLintel(id, name, mark, code, width, height, lengths, codesOut, manufacturer, bearing, material);
        }
        static string Blank(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        /// <summary>
        /// Types that Read rejects are dropped by OfType rather than returned as nulls.
        /// </summary>
        public static List<BeamLintel> All(IModelView m) => m.OfClass("IfcBeamType").OrderBy(t => t.PredefinedType == Lintel ? 0 : 1).ThenBy(t => t.Name, System.StringComparer.OrdinalIgnoreCase).Select(t => Read(m, t)).OfType<BeamLintel>().ToList();
        public static JsonObject ToJson(BeamLintel b) {
            var j = new JsonObject { ["id"] = b.TypeId, ["name"] = b.Name, ["width"] = b.Width, ["height"] = b.Height,
                [LengthsKey] = new JsonArray(b.Lengths.Select(l => (JsonNode)l).ToArray()) };
            if (b.Codes is not null) j[CodesKey] = new JsonArray(b.Codes.Select(c => (JsonNode)c).ToArray());
            if (b.Mark is not null) j[MarkKey] = b.Mark; if (b.Code is not null) j[CodeKey] = b.Code; if (b.Manufacturer is not null) j[ManufacturerKey] = b.Manufacturer; if (b.Bearing is not null) j[BearingKey] = b.Bearing; if (b.Material is not null) j["material"] = b.Material; return j;
        }
        public static void Write(JsonObject attrs, IReadOnlyList<double> lengths, IReadOnlyList<string> codes, string code, string manufacturer, double? bearing, string mark) {
            // Lengths that are equal after rounding to six decimals collapse to their first
            // occurrence, code included, and then the pairs are sorted; [1.5, 0.9, 1.5000000001]
            // with codes ["X", "Y", "Z"] gives (0.9, "Y") and (1.5, "X").
            var pairs = (lengths ?? System.Array.Empty<double>()).Select((l, i) => (l, code: (codes is not null && i < codes.Count) ? codes[i] ?? "" : "")).Where(p => p.l > 0).GroupBy(p => System.Math.Round(p.l, 6)).Select(g => g.First()).OrderBy(p => p.l).ToList();
            // A null value removes the key, so clearing a field leaves no stale value behind.
            void put(string key, JsonNode v) { if (v is null) attrs.Remove(key); else attrs[key] = v; }
            put(LengthsKey, pairs.Count > 0 ? new JsonArray(pairs.Select(p => (JsonNode)p.l).ToArray()) : null);
            put(CodesKey, pairs.Any(p => p.code.Length > 0) ? new JsonArray(pairs.Select(p => (JsonNode)p.code).ToArray()) : null);
            put(CodeKey, Blank(code)); put(ManufacturerKey, Blank(manufacturer));
            // A null or negative bearing removes the key.
            put(BearingKey, bearing is >= 0 ? (double)bearing : null);
            put(MarkKey, Blank(mark));
        }
        public static Entity Create(IEdit edit, string name, double width, double height, string material, IReadOnlyList<double> lengths, IReadOnlyList<string> codes, string code, string manufacturer, double? bearing, string mark) {
            var mat = Zensaren.Platform.Materials.Ensure(edit, material, null);
            // The section uses the width and depth keys that Read looks for.
            var attrs = new JsonObject { ["section"] = new JsonObject { ["kind"] = "rectangle", ["width"] = width, ["depth"] = height }, ["material"] = mat.Id };
            Write(attrs, lengths, codes, code, manufacturer, bearing, mark);
            // The LINTEL predefined type makes All list this type ahead of other beam types.
            var e = new Entity(edit.NewId(), "IfcBeamType", name.Trim(), attrs, Lintel);
            edit.Add(e); return e;
        }
    }
}
