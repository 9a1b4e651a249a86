using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Roofs;

/// <summary>
/// The saved roof styles, kept in the project entity's <c>roofStyles</c> attribute:
/// each one a named snapshot of a roof's character (pitch, covering, gutters,
/// structure, layup), reusable on any roof render.
/// </summary>
public static class ProjectRoofStyles {

  public const string Key = "roofStyles";
  public const string Prefix = "own:";

  /// <summary>
  /// A null id counts as not own.
  /// </summary>
  public static bool IsOwn(string id) => id?.StartsWith(Prefix, StringComparison.Ordinal) ?? false;

  /// <summary>The style snapshots, in order; empty when there are none.</summary>
  public static List<JsonObject> All(IModelView m) =>
    (Spatial.Project(m)?.Attrs[Key] as JsonArray)?.OfType<JsonObject>().ToList() ?? new List<JsonObject>();

  /// <summary>The style snapshot of <paramref name="id"/>, or null when there is none.</summary>
  public static JsonObject Of(IModelView m, string id) => IsOwn(id) ? All(m).FirstOrDefault(s => (string)s["id"] == id) : null;

  // -- save / apply / maintain ---------------------------------------------

  public static readonly string[] Fields = [
    "shape", "pitch", "overhang", "gableOverhang", "ridgeDirection",
    "shedFlip", "upperPitch", "mansardInset",
    "covering", "coveringMaterial", "deckMaterial", "deckThickness", "layers",
    "gutterProfile", "gutterMaterial", "gutterColor", "snowGuards",
    "structure", "rafterSection", "rafterSpacing", "purlins", "purlinSection",
    "ridgeSection", "plateSection", "collarSection", "plateFlat", "ridgeFlat",
    "purlinFlat", "collarFlat", "webSection", "timberGrade",
    "collarHeight", "rafterTail", "rafterSeat",
  ];

  /// <summary>
  /// A style snapshot of <paramref name="roof"/>: its stored fields and, for a
  /// barrel, the arch rise as a share of the span, so the style carries the
  /// barrel's character to a roof of any span.
  /// </summary>
  public static JsonObject Snapshot(Entity roof, string id, string label) {
    var attrs = new JsonObject();
    foreach (var field in Fields) {
      var node = roof.Attrs[field];
      if (node != null) attrs[field] = node.DeepClone();
    }
    if (roof.Str("shape") == "barrel") {
      double? rise = roof.NumOrNull("rise");
      // The span is measured only when a rise is stored; without one no riseShare is saved.
      double? span = rise == null ? null : Roof.BarrelSpan(Roof.Contour(roof).ToList());
      // A near-zero span would make the share blow up, so the ratio is skipped. Example: rise 1.5
      // over span 6 stores 0.25.
      if (span is double s && s > 1e-6)
        attrs["riseShare"] = Math.Round((double)rise! / s, 4);
    }
    return new JsonObject { ["id"] = id, ["label"] = label, ["shape"] = roof.Str("shape") ?? "hip",
      ["pitch"] = roof.NumOrNull("pitch") ?? 30.0, ["structure"] = roof.Str("structure") ?? "rafters",
      ["attrs"] = attrs };
  }

  /// <summary>
  /// Replaces a roof's character with a style's: every style field is cleared
  /// and the style's attributes copied in. A barrel's arch returns as the
  /// style's share of this contour's span.
  /// </summary>
  public static void Apply(JsonObject attrs, JsonObject style, IReadOnlyList<Vec2> contour) {
    // Stale edges are dropped, and a barrel's arch comes back as the style's
    // share of the span.
    attrs.Remove("edges");
    foreach (var field in Fields) attrs.Remove(field);
    // Any stored rise is dropped here, so the arch comes back only through the style's riseShare.
    attrs.Remove("rise");   // a custom shape's arch is restyled by riseShare alone
    var applied = style["attrs"] as JsonObject ?? new JsonObject();
    foreach (var (key, value) in applied) {
      // riseShare is a ratio, not a roof attribute; it is turned back into a rise below.
      if (key == "riseShare") continue;
      attrs[key] = value?.DeepClone();
    }
    // Example: share 0.25 on a contour spanning 8 gives rise 2.0, rounded to 3 decimals.
    if ((string)attrs["shape"] == "barrel")
      if (Json.Number(style["attrs"]?["riseShare"]) is double share
          && Roof.BarrelSpan(contour.ToList()) is double span)
        attrs["rise"] = Math.Round(span * share, 3);
    attrs["style"] = (string)style["id"];
  }

  /// <summary>
  /// Saves <paramref name="roof"/>'s current character as the named style —
  /// overwriting the style <paramref name="id"/> when given, else the style
  /// with that label, else a new one — and re-styles the roof and every roof
  /// wearing that style. Returns the style's id.
  /// </summary>
  public static string Save(ICommandContext ctx, Entity roof, string label, string id, Func<Entity, Entity> check) {
    label = label.Trim();
    if (label.Length == 0) throw new CommandException("A roof style needs a name.");
    var project = Spatial.Project(ctx.Model) ??
      throw new CommandException("The model has no project.");
    var all = All(ctx.Model);
    // With an id given the match is by id only; otherwise by label, ignoring case, so saving under
    // an existing name overwrites that style.
    var clash = all.FirstOrDefault(s => id != null ? (string)s["id"] == id
      : string.Equals((string)s["label"], label, StringComparison.OrdinalIgnoreCase));
    // An explicit id must name a stored style; it never creates one.
    if (id != null && clash == null) throw new CommandException("The project has no such roof style.");
    // New ids carry the prefix so IsOwn and Of recognise them.
    var sid = (string)clash?["id"] ?? Prefix + ctx.NewId();
    var style = Snapshot(roof, sid, label);
    // The saved style replaces its old entry in place, so the list keeps its order; every other
    // style is deep-cloned because a JsonNode can belong to only one parent array.
    var rebuilt = all.Select(s => (JsonNode)((string)s["id"] == sid ? style : s.DeepClone())).ToList();
    if (clash == null) rebuilt.Add(style);
    var attrs = project.CloneAttrs();
    attrs[Key] = new JsonArray(rebuilt.ToArray());
    ctx.Replace(project.With(attrs: attrs));
    // The list is materialised before any Replace so the loop does not read a model it is
    // changing.
    foreach (var r in ctx.Model.OfClass("IfcRoof").Where(r => r.Id == roof.Id || r.Str("style") == sid).ToList()) {
      // The roof being saved uses the passed entity, which may carry changes not yet in the model;
      // the others use their stored state.
      var src = r.Id == roof.Id ? roof : r;
      var a = src.CloneAttrs();
      // Each roof's own contour is passed so a barrel's rise fits that roof's span.
      Apply(a, style, Roof.Contour(src));
      ctx.Replace(check(src.With(attrs: a)));
    }
    return sid;
  }

  /// <summary>Renames the stored style <paramref name="id"/>; duplicate names are fine.</summary>
  public static void Rename(ICommandContext ctx, string id, string label) {
    label = label.Trim();
    if (label.Length == 0) throw new CommandException("A roof style needs a name.");
    var project = Spatial.Project(ctx.Model) ??
      throw new CommandException("The model has no project.");
    var all = All(ctx.Model);
    if (all.All(s => (string)s["id"] != id)) throw new CommandException("The project has no such roof style.");
    var attrs = project.CloneAttrs();
    attrs[Key] = new JsonArray(all.Select(s => {
      var c = (JsonObject)s.DeepClone();
      if ((string)c["id"] == id) c["label"] = label;
      return (JsonNode)c;
    }).ToArray());
    ctx.Replace(project.With(attrs: attrs));
  }

  /// <summary>
  /// Deletes the stored style <paramref name="id"/>; the roofs wearing it keep
  /// their attributes and lose the link.
  /// </summary>
  public static void Delete(ICommandContext ctx, string id) {
    var project = Spatial.Project(ctx.Model) ??
      throw new CommandException("The model has no project.");
    var all = All(ctx.Model);
    if (all.All(s => (string)s["id"] != id)) throw new CommandException("The project has no such roof style.");
    var attrs = project.CloneAttrs();
    var left = all.Where(s => (string)s["id"] != id).Select(s => (JsonNode)s.DeepClone()).ToArray();
    // An empty list removes the attribute rather than leaving an empty array.
    if (left.Length > 0) attrs[Key] = new JsonArray(left); else attrs.Remove(Key);
    ctx.Replace(project.With(attrs: attrs));
    // Roofs keep their copied attributes; only the link to the deleted style goes.
    foreach (var r in ctx.Model.OfClass("IfcRoof").Where(r => r.Str("style") == id).ToList()) {
      var a = r.CloneAttrs();
      a.Remove("style");
      ctx.Replace(r.With(attrs: a));
    }
  }
}
