/*
 * Turns the material and type records of a parsed IFC STEP file into model entities during import.
 * Most helpers start from a material's representation assignments and walk down through styled
 * items to surface or fill-area styles to recover texture images, colour, per-mode fill and hatch
 * graphics, and transparency. ForeignData merges descriptive properties into an existing
 * material's attributes, and Types writes each editor-made type object together with its layer
 * set. Results are memoised per file entity in materialIds, layerSets and typeIds, and material
 * associations are queued in relations to be created later.
 */
using Zensaren.Alignments;
using Zensaren.Drawing;
using Zensaren.Drawing.Hatch;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using System.Text.Json.Nodes;

namespace Zensaren.Ifc;

public static partial class IfcImport
{
   private sealed partial class Reader
   {
      /// <summary>
      /// Rewrites the map references in attrs in place: each map is kept if its image is already in
      /// the model, recreated from an embedded blob texture, or otherwise removed.
      /// </summary>
      private void MaterialMaps(IEdit edit, int material, JsonObject attrs)
      {
         // Built at most once per call, and only when some map is not already in the model.
         Dictionary<string, StepEntity>? blobs = null;
         foreach ((string mode, string attr) in Images.MapKeys)
         {
            // A missing or non-value node counts as an empty reference.
            string? id = attrs[attr] is JsonValue { } ref_ ? (string)ref_ : null;
            if (id is not { Length: > 0 }) continue;
            // Recording the id in seen and skipping the blob lookup leaves the existing image
            // entity as it is.
            if (edit.Model.Get(id) is { Class: "ZensarenImage" }) { seen.Add(id); continue; } // round-tripped file
            blobs ??= Blobs(material);
            // The blob is matched by the export-side texture mode name; its sixth argument is the
            // format and its seventh the hex payload, which needs more than one character because
            // the first is skipped.
            if (blobs.TryGetValue(IfcExport.TextureModes[mode], out StepEntity? blob)
               && Str(blob[5]) is { } format && blob[6] is string hex && hex.Length > 1)
            {
               // The leading character is dropped before decoding; an odd-length or non-hex
               // remainder throws FormatException, and the map is then removed below.
               try { byte[] bytes = Convert.FromHexString(hex[1..]);
                  // The content is sniffed first; if that fails, a format of "PNG" in any case
                  // gives image/png and anything else gives image/jpeg.
                  string mime = Images.Sniff(bytes) ?? (format.Equals("PNG", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg");
                  Put(edit, id, "ZensarenImage", mode + "." + (mime == "image/png" ? "png" : "jpg"),
                     new JsonObject { ["mime"] = mime, ["data"] = Convert.ToBase64String(bytes) });
                  continue; }
               catch (FormatException) { }
            }
            attrs.Remove(attr); // a map we cannot reimport would dangle in the model
         }
      }

      /// <summary>
      /// Collects every blob texture reachable from the material's styles, keyed by title
      /// case-insensitively; TryAdd keeps the first blob when titles repeat, and untitled blobs are
      /// ignored.
      /// </summary>
      private System.Collections.Generic.Dictionary<string, StepEntity> Blobs(int material)
      {
         var blobs = new System.Collections.Generic.Dictionary<string, StepEntity>(System.StringComparer.OrdinalIgnoreCase);
         foreach (StepEntity assignment in Rels.RepresentationsOf[material])
            foreach (StepEntity item in Items(assignment[2]).SelectMany(r => Items(r[3])).Where(i => i.Type == "IFCSTYLEDITEM"))
               foreach (StepEntity style in Items(item[1]).Where(x => x.Type == "IFCSURFACESTYLE"))
                  foreach (StepEntity textures in Items(style[2]).Where(x => x.Type == "IFCSURFACESTYLEWITHTEXTURES"))
                     foreach (StepEntity blob in Items(textures[0]).Where(x => x.Type == "IFCBLOBTEXTURE"))
                        if (Str(blob[2]) is { Length: > 0 } title) blobs.TryAdd(title, blob);
         return blobs;
      }

      /// <summary>
      /// Fills description and category from the IFC material only where the model's value is
      /// empty, and appends the file's single-value properties to params; returns null when nothing
      /// was added, so an unchanged material needs no update.
      /// </summary>
      private Entity? ForeignData(Entity material, StepEntity mat)
      {
         JsonObject attrs = material.CloneAttrs();
         bool added = false;
         if (material.Str("description") is not { Length: > 0 } && mat.Args.Count > 1 &&
            Str(mat[1]) is { Length: > 0 } d) { attrs["description"] = d; added = true; }
         if (material.Str("ifcCategory") is not { Length: > 0 } && mat.Args.Count > 2 &&
            Str(mat[2])?.Trim() is { Length: > 0 } cat) { attrs["ifcCategory"] = cat; added = true; }
         // Any existing params are reused so new entries append to them, and the duplicate check
         // also sees entries added earlier in this loop.
         if (attrs["params"] as JsonArray is not { } parms) parms = [];
         foreach (StepEntity rel in Rels.PropertiesOf[mat.Id])
         {
            // Unnamed sets, intent sets and the light set are not treated as material data.
            if (Str(rel[0]) is not { Length: > 0 } pset || IfcExport.IsIntentSet(pset) || pset == "Zensaren_Light") continue;
            // Properties from the editor's own two sets are stored without a set name; any other
            // set keeps its name.
            string? setName = pset is "Zensaren_Material" or "Zensaren_Parameters" ? null : pset;
            // Lengths, areas and numbers with a known measure unit are scaled to SI by Si (value
            // times the unit factor from the fourth argument, rounded to 9 places, e.g. 2500 with
            // factor 0.001 gives 2.5); booleans are true only for T, strings become text, and
            // anything else yields an empty kind.
            foreach (StepEntity pr in Items(rel[2]))
            {
               if (pr.Type != "IFCPROPERTYSINGLEVALUE" || Str(pr[0]) is not { Length: > 0 } pname ||
                  parms.OfType<JsonObject>().Any(x => Params.Same(x, setName, pname))) continue;
               (string kind, JsonNode? value) = pr[2] is StepTyped t ? t.Type switch
               {
                  "IFCLENGTHMEASURE" or "IFCPOSITIVELENGTHMEASURE"
                     => ("length", (JsonNode?)Si(t, "LENGTHUNIT")),
                  "IFCAREAMEASURE" => ("area", Si(t, "AREAUNIT")),
                  "IFCBOOLEAN" or "IFCLOGICAL" when t.Value is StepEnum b => ("bool", b.Value == "T"),
                  _ when t.Value is double or long => MeasureUnits.TryGetValue(t.Type, out string? unit)
                     ? ("number", Si(t, unit)) : ("number", Num(t.Value)),
                  _ when t.Value is string s => ("text", s),
                  _ => ("", null)
               } : ((string, JsonNode?))("", null);
               if (kind == "" || value is null) continue; // a Kind the editor does not maintain
               string? pset2 = setName;
               try
               {
                  (string? std, string? stdKind) = StandardPsets.Check("IfcMaterial", pset2, pname);
                  // Params.Check can throw CommandException, which skips just this property.
                  var written = new JsonObject { ["name"] = pname, ["kind"] = stdKind ?? kind, ["value"] = Params.Check(stdKind ?? kind, value, null) };
                  if (std is not null) written["pset"] = std;
                  parms.Add(written); added = true;
               }
               catch (CommandException) { /* a host-only name: the material keeps what it already has */ }
               // Extra UoM context: present the stored numeric value in SI so this stays lossless
               double Si(StepTyped t, string unitType) => Math.Round(Num(t.Value) * model.UnitOf(pr[3], unitType), 9);
            }
         }
         if (!added) return null;
         if (parms.Count > 0) attrs["params"] = parms;
         return material.With(attrs: attrs);
      }

      private string? Colour(int material)
      {
         foreach (StepEntity assignment in Rels.RepresentationsOf[material])
            foreach (StepEntity item in Items(assignment[2]).SelectMany(r => Items(r[3])).Where(i => i.Type == "IFCSTYLEDITEM"))
               foreach (StepEntity style in Items(item[1]).Where(x => x.Type == "IFCSURFACESTYLE"))
                  foreach (StepEntity surfaceItem in Items(style[2]))
                     if (stepFile.Get(surfaceItem[0]) is { Type: "IFCCOLOURRGB" } c)
                        return HexColor.Of(Num(c[1]), Num(c[2]), Num(c[3]));
         return null;
      }

      private JsonObject? FillGraphics(int material, IReadOnlyList<HatchPattern> patterns)
      {
         JsonObject? modes = null;
         foreach (StepEntity assignment in Rels.RepresentationsOf[material])
            foreach (StepEntity item in Items(assignment[2]).SelectMany(r => Items(r[3])).Where(i => i.Type == "IFCSTYLEDITEM"))
               foreach (StepEntity style in Items(item[1]).SelectMany(x => x.Type == "IFCPRESENTATIONSTYLEASSIGNMENT" ? Items(x[0]) : [x])
                  .Where(x => x.Type == "IFCFILLAREASTYLE"))
               {
                  // the mode is the style's name, written by the same mapping; names another application
                  // chose are classified by the word they share
                  string name = Str(style[0]) ?? "";
                  // An exact case-insensitive match against the export's style names gives the
                  // mode; otherwise "elevation" is tested before "plan", so "Plan Elevation" gives
                  // elevation and an unrecognised name falls back to section.
                  string? mode = IfcExport.FillAreaStyleNames.FirstOrDefault(kv => string.Equals(kv.Value, name,
                     StringComparison.OrdinalIgnoreCase)).Key ?? (name.Contains("elevation", StringComparison.OrdinalIgnoreCase) ? "elevation"
                     : name.Contains("plan", StringComparison.OrdinalIgnoreCase) ? "plan" : "section");
                  // The first style found for a mode wins.
                  if (modes?.ContainsKey(mode) == true) continue; // one fill per mode
                  var g = new JsonObject();
                  foreach (StepEntity f in Items(style[1]))
                     if (f.Type == "IFCCOLOURRGB") g["fill"] = HexColor.Of(Num(f[1]), Num(f[2]), Num(f[3]));
                     else if (f.Type == "IFCFILLAREASTYLEHATCHING")
                     {
                        // The hatching's first argument refers to an entity whose first argument
                        // holds the pattern name, third the pen width and fourth the colour.
                        StepEntity? scaleOrigin = stepFile.Get(f[0]);
                        string raw = Str(scaleOrigin?[0]) ?? "";
                        // For example "Background Brick" gives a background hatch named "Brick".
                        bool background = raw.StartsWith("Background ", StringComparison.OrdinalIgnoreCase);
                        string patName = background ? raw["Background ".Length..].Trim() : raw.Trim();
                        // Radians to degrees, e.g. π/4 gives 45.
                        double angle = Num(f[4]) * 180 / Math.PI;
                        double spacing = Num(f[1]);
                        ViewGraphics? graphics = patName.Length == 0 ? null
                           : MaterialGraphics.FromIfcHatch(patName, null, null, null, patterns);
                        var h = new JsonObject();
                        // A pattern known to the library has its scale and angle stored relative
                        // to its first family; an unknown name, or a pattern with no families,
                        // falls back to a hatch chosen from the angle alone.
                        if (graphics?.Hatch is { Length: > 0 } pattern)
                        {
                           HatchPattern? selected = HatchLibrary.Find(pattern, patterns);
                           if (selected?.Families is [{ } family, ..])
                           {
                              h["hatch"] = pattern;
                              if (Math.Abs(family.DeltaY) > 1e-9 && spacing > 0)
                              {
                                 // Spacing gets the same metre-to-millimetre factor as the pen
                                 // width below, e.g. 0.006 against a family DeltaY of 3 gives
                                 // scale 2.
                                 double scale = Math.Round(spacing * 1000 / Math.Abs(family.DeltaY), 3);
                                 // A scale of 1 is left out.
                                 if (Math.Abs(scale - 1) > 1e-6) h["hatchScale"] = scale;
                              }
                              // For example a file angle of 45 on a family drawn at 45 gives 0,
                              // which is left out.
                              double relativeAngle = Math.Round(angle - family.AngleDeg, 3);
                              if (Math.Abs(relativeAngle) > 1e-6) h["hatchAngle"] = relativeAngle;
                           }
                           else h["hatch"] = MaterialGraphics.FromIfcHatch(null, null, angle, null, null).Hatch;
                        }
                        else h["hatch"] = MaterialGraphics.FromIfcHatch(null, null, angle, null, null).Hatch;
                        if (scaleOrigin is not null && stepFile.Get(scaleOrigin[3]) is StepEntity { Type: "IFCCOLOURRGB" } c)
                        {
                           string colour = HexColor.Of(Num(c[1]), Num(c[2]), Num(c[3]));
                           // A black hatch colour is not stored.
                           if (colour != "#000000") h["hatchColor"] = colour;
                        }
                        if (scaleOrigin is not null && scaleOrigin[2] is { } penLength)
                        {
                           double thinMm = Num(penLength) * 1000; // metres → millimetres
                           // Written only when positive and different from the default thin pen.
                           if (thinMm > 0 && Math.Abs(thinMm - Pens.Default.Item4) > 1e-6)
                              h["hatchWeight"] = Math.Round(thinMm, 3);
                        }
                        // A background hatch is nested under its own key; otherwise its keys are
                        // merged into g, and DeepClone is needed because a JsonNode can have only
                        // one parent.
                        if (background) g["backgroundHatch"] = h;
                        else foreach ((string key, JsonNode? value) in h) g[key] = value!.DeepClone();
                     }
                  // A style that yields nothing adds no mode, so a later style can still supply
                  // that mode.
                  if (g.Count > 0) (modes ??= new())[mode] = g;
               }
         return modes;
      }

      /// <summary>
      /// Returns the transparency of the first shading or rendering style that has a second
      /// argument, clamped to 0..1; values of 0.001 or less end the search as opaque and give null.
      /// </summary>
      private double? Transparency(int material)
      {
         foreach (StepEntity assignment in Rels.RepresentationsOf[material])
            foreach (StepEntity item in Items(assignment[2]).SelectMany(r => Items(r[3])).Where(i => i.Type == "IFCSTYLEDITEM"))
               foreach (StepEntity style in Items(item[1]).SelectMany(x => x.Type == "IFCPRESENTATIONSTYLEASSIGNMENT" ? Items(x[0]) : [x])
                  .Where(x => x.Type == "IFCSURFACESTYLE"))
                  foreach (StepEntity sub in Items(style[2]))
                     if (sub.Type is "IFCSURFACESTYLESHADING" or "IFCSURFACESTYLERENDERING" && sub.Args.Count > 1 && sub[1] is not null)
                     {
                        double t = Math.Clamp(Num(sub[1]), 0, 1);
                        return t > 0.001 ? t : null;
                     }
         return null;
      }

      /// <summary>
      /// Memoised per file material; the material entity is ensured by its name, or by "Material"
      /// when the entity or its name is missing.
      /// </summary>
      private string? MaterialId(IEdit edit, int fileMaterial) =>
         materialIds.TryGetValue(fileMaterial, out string? id) ? id
         : materialIds[fileMaterial] = Platform.Materials.Ensure(edit, Str(stepFile.Entities.GetValueOrDefault(fileMaterial)?[0]) ?? "Material").Id;

      /// <summary>
      /// Gives true only for a T enum in the editor's layer-join set, and null otherwise, never
      /// false.
      /// </summary>
      private bool? LayerJoin(int layer, string property)
      {
         foreach (StepEntity rel in Rels.PropertiesOf[layer])
            if (Str(rel[0]) == "Zensaren_LayerJoins")
               foreach (StepEntity pr in Items(rel[2]))
                  if (pr.Type == "IFCPROPERTYSINGLEVALUE" && Str(pr[0]) == property &&
                     pr[2] is StepTyped t && t.Value is StepEnum { Value: "T" })
                     return true;
         return null;
      }

      /// <summary>
      /// Cached per file set, so a set shared by several types is written once under the first
      /// owner's id.
      /// </summary>
      private string LayerSet(IEdit edit, int fileSet, string ownerId)
      {
         if (layerSets.TryGetValue(fileSet, out string? guid)) return guid;
         StepEntity set = stepFile.Entities[fileSet];
         // The sixth layer argument both sets the core flag when it equals "Core" and is matched
         // case-insensitively against the known categories; a numeric seventh argument is rounded
         // and clamped, so 72.6 gives 73 and 150 gives 100.
         var layers = Items(set[0]).Select(l => new MaterialLayer(
            MaterialId(edit, Ref(l[0])), Length(l[1]), Str(l[5]) == "Core", Str(l[3]), null, null, null,
            l.Args.Count > 6 && l[6] is long or double or StepTyped ? (int?)Math.Clamp(Math.Round(Num(l[6])), 0, 100) : null,
            l.Args.Count > 4 && Str(l[4]) is { Length: > 0 } description ? description : null,
            Str(l[5]) is { } cat ? Platform.Materials.Categories.FirstOrDefault(c =>
               string.Equals(c, cat, StringComparison.OrdinalIgnoreCase)) : null,
            LayerJoin(l.Id, "ExtendToFloorBelow"),
            LayerJoin(l.Id, "ExtendToFloorAbove"), null)).ToList();
         guid = Step.Guid(ownerId, "layerset");
         Put(edit, guid, "IfcMaterialLayerSet", Str(set[1]) ?? "Layers",
            Layers.Write(layers, null));
         return layerSets[fileSet] = guid;
      }

      /// <summary>
      /// Only rooted entities whose type name ends in TYPE and whose first argument is a
      /// 22-character string are considered.
      /// </summary>
      private void Types(IEdit edit) { foreach (StepEntity entity in stepFile.Rooted.Where(e =>
            e.Type.EndsWith("TYPE", StringComparison.Ordinal) && e.Args.Count >= 9 && e[0] is string { Length: 22 }))
      {
         // A null intent means the editor did not write this type, so it is not imported.
         Intent? intent = IntentOf(entity.Id, entity[5]);
         if (intent is null) continue; // a type some other application defined
         // A mirror reference replaces the file GlobalId as the model id; the attribute is then
         // removed so it is not stored on the type.
         string gid = intent.Attrs["ZensarenMirrorOf"] is JsonValue v2 && v2.TryGetValue(out string? mirrored) && mirrored.Length > 0
            ? mirrored : Str(entity[0])!;
         intent.Attrs.Remove("ZensarenMirrorOf");
         // Without a file name, the name is the class name minus its first three characters.
         string cls = intent.Class ?? ClassName(entity.Type), name = Str(entity[2]) ?? cls[3..];
         // A mirrored type loses its suffix, so "Door (mirrored)" becomes "Door".
         if (gid != Str(entity[0])! && name.EndsWith(" (mirrored)", StringComparison.Ordinal)) name = name[..^" (mirrored)".Length];
         Put(edit, gid, cls, name, intent.Attrs, intent.Predefined ?? Enum(entity[9]));
         // Maps the file entity to its model id for later lookups.
         typeIds[entity.Id] = gid;
         // Only layer-set associations are imported here.
         foreach (StepEntity relation in Rels.MaterialOf[entity.Id])
            if (stepFile.Get(relation[5]) is { Type: "IFCMATERIALLAYERSET" } set)
            {
               string setId = LayerSet(edit, set.Id, gid);
               string relId = Str(relation[0])!;
               // The relation is queued rather than created now, capturing its id and the set and
               // type ids.
               relations.Add(e => Relate(e, relId, "IfcRelAssociatesMaterial", setId, gid));
            }
      } }
   }
}
