using System.Text.Json.Nodes;
using Zensaren.Drawing.Views;
using System.Runtime.CompilerServices;
using Zensaren.Platform;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Civil;

/// <summary>
/// Hardscapes: outdoor paving. An IfcPavement with a real thickness, so that resources, counts and
/// installed areas can be taken off it; a paver drawn as a decoration would take none of those off
/// because it would have no thickness and no material.
/// </summary>
public static class Hardscapes
{
  /// <summary>The class of a hardscape element.</summary>
  public const string Class = "ZensarenHardscape";

  /// <summary>A type carries the build-up.</summary>
  public const string TypeClass = "ZensarenHardscapeType";

  public const string Color = "#b9b2a6";

  /// <summary>How close a point must be to a boundary to count as on it (metres).</summary>
  public const double Tolerance = 0.05;

  /// <summary>How far above its top the body that cuts the ground starts.</summary>
  public const double CutAbove = 0.005;

  /// <summary>How far apart the points are along the edge of a hardscape open to a terrain, so that its edge
  /// is as precise as the surface under it rather than only at its corners.</summary>
  public const double BreaklineStep = 1.0;

  public static bool Is(Entity e) => e.Class == Class;

  /// <summary>Creates the preset looks (hatches) of a layer's material that the model does not have yet.</summary>
  static void EnsureLooks(ICommandContext ctx, IEnumerable<LayerSpec> layers)
  {
    foreach (var l in layers)
    {
      if (!PresetLooks.TryGetValue(l.Material, out var extra)) continue;
      // Only materials that are missing are created, so a material the model already has keeps its
      // own look.
      if (Materials.Find(ctx.Model, l.Material) != null) continue;
      // The color comes from the layer first, then from a preset layer of the same name, then from
      // the material's default. FirstOrDefault on a tuple array returns a default tuple, so a name
      // with no preset gives a null Color and falls through to the default.
      var looks = new JsonObject { ["color"] = l.Color ?? Presets.SelectMany(p => p.Layers).FirstOrDefault(x => x.Name == l.Material).Color ?? Materials.DefaultColor(l.Material) };
      // Each preset look is deep-cloned, because a JsonNode can have only one parent and the
      // preset objects are shared.
      foreach (var (k, v) in extra) looks[k] = v.DeepClone();
      ctx.Add(new Entity(ctx.NewId(), "IfcMaterial", l.Material, looks));
    }
  }

  /// <summary>The packs the designer can pick from in the hardscape editor.</summary>
  public static JsonArray PresetsJson() => new(Presets.Select(p => (JsonNode)new JsonObject
  {
    ["key"] = p.Key, ["name"] = p.Name, ["pavement"] = p.Pavement, ["indicative"] = true,
    ["layers"] = new JsonArray(p.Layers.Select(l => (JsonNode)new JsonObject { ["material"] = l.Name, ["thickness"] = l.Thickness }).ToArray())
  }).ToArray());

  /// <summary>The corners, an arc folded between two of them as a bulge.</summary>
  public static List<Vec2> Corners(Entity e) => ArcOutline.CornersOf(e);
  public static double[] Rises(Entity e) => ArcOutline.RisesOf(e);

  /// <summary>The inclined surface (<see cref="TopSurface"/>), solved once per instance.</summary>
  static readonly ConditionalWeakTable<Entity, TopSurface.Solved> TopCache = new();
  /// <summary>
  /// Solved at most once per entity instance. An edit replaces the entity rather than changing it,
  /// so the new instance solves again and the old entry goes away with its key.
  /// </summary>
  public static TopSurface.Solved Top(Entity e) => TopCache.GetValue(e, x => { var c = Corners(x); return TopSurface.Solve(TopSurface.Read(x.Attrs, c.Count), c, Rises(x)); });

  /// <summary>The top ring at its corners, ready for a 3D polyline (the edge list and the breakline use it).</summary>
  public static List<Vec3> Edge(Entity e) => Top(e).Ring;

  /// <summary>The breakline of the hardscape: its top ring with extra points along every edge, at most
  /// <see cref="BreaklineStep"/> apart, so that a terrain meets it along the edge and not only at the corners.</summary>
  public static List<Vec3> Breakline(Entity e)
  {
    var ring = Edge(e);
    var outer = new List<Vec3>(ring.Count * 2);
    for (var i = 0; i < ring.Count; i++)
    {
      // The modulo wraps the last corner back to the first, so the closing edge is subdivided as
      // well. Each corner is added once, as the start of its edge.
      var a = ring[i]; var b = ring[(i + 1) % ring.Count];
      outer.Add(a);
      // Splits edges into n equal pieces, each no longer than BreaklineStep, in plan length. For
      // example, a 2.5 m edge gives n = 3 and adds points at 1/3 and 2/3, so the pieces are about
      // 0.83 m long.
      var n = (int)Math.Ceiling(new Vec2(b.X - a.X, b.Y - a.Y).Length / BreaklineStep);
      for (var k = 1; k < n; k++) outer.Add(a + (b - a) * ((double)k / n));
    }
    return outer;
  }

  /// <summary>The terrain a hardscape opens, found through the relation that voids the terrain; null if it opens none.</summary>
  public static Entity? TerrainOf(IModelView m, Entity e)
  {
    var t = m.RelatingOf(e.Id, "IfcRelVoidsElement");
    return t != null && Terrains.IsTerrain(t) ? t : null;
  }

  /// <summary>The hardscapes a terrain is open to.</summary>
  public static IEnumerable<Entity> Of(IModelView m, string terrainId) => m.RelatedOf(terrainId, "IfcRelVoidsElement").Where(Is);

  /// <summary>The layer set the type carries, in order (the first is the paving, the following its base), so the body is
  /// cut into one solid per layer rather than being one extrusion with the total thickness (a section needs the layers,
  /// and its hatch per material).</summary>
  public static Entity? TypeOf(IModelView m, Entity e) => Zensaren.Platform.Types.Of(m, e, TypeClass);

  public static IReadOnlyList<MaterialLayer> LayersOf(IModelView m, Entity e)
    => TypeOf(m, e) is { } t ? Zensaren.Platform.LayerSets.LayersOf(m, t.Id) : [];

  /// <summary>Its area in plan, arcs included.</summary>
  public static double Area(Entity e) => ArcOutline.AreaOf(e);

  /// <summary>The top points along one edge of a top from one corner to the next.</summary>
  public static List<int> EdgePoints(TopSurface.Solved top, int k)
  {
    var n = top.Points.Count;
    var a = top.CornerIndex[k]; var b = top.CornerIndex[(k + 1) % top.CornerIndex.Count];
    var list = new List<int>();
    // Walks the closed top ring from corner k to corner k+1, both ends included. The Count > 1
    // test lets the walk leave its first point when both corner indices are the same, and the n +
    // 1 cap stops it if b is never reached.
    for (var i = a; ; i = (i + 1) % n) { list.Add(i); if (i == b && list.Count > 1 || list.Count > n + 1) break; }
    return list;
  }

  /// <summary>A slab between a top lowered by one depth and the same top lowered by another (the whole build-up,
  /// or one layer of it).</summary>
  public static Solid? Slab(TopSurface.Solved top, double d0, double d1, string tag)
  {
    var n = top.Points.Count;
    // Three points are needed for a face. A slab with no thickness (d1 not above d0) is skipped,
    // so a zero or negative layer gives no body.
    if (n < 3 || d1 <= d0 + 1e-9) return null;
    var v = new List<Vec3>(n * 2);
    for (var i = 0; i < n; i++) v.Add(top.Points[i].At(top.Z[i] - d1));
    for (var i = 0; i < n; i++) v.Add(top.Points[i].At(top.Z[i] - d0));
    var faces = new List<(int, int, int)>();
    // The top triangles go at the upper ring (offset n) and the same triangles in reverse winding
    // close the bottom. Each edge of the ring then gets two side triangles that join the lower
    // point i to the upper point n + i.
    foreach (var (a, b, c) in top.Triangles) { faces.Add((n + a, n + b, n + c)); faces.Add((a, c, b)); }
    for (var i = 0; i < n; i++)
    {
      var j = (i + 1) % n;
      faces.Add((i, j, n + j)); faces.Add((i, n + j, n + i));
    }
    var s = SolidFromMesh.Build(v, faces, tag);
    // The winding depends on the order of the outline. A negative signed volume means the faces
    // point inward, so the solid is flipped, which keeps volumes and booleans from seeing an
    // inside-out body.
    return s == null ? null : (Measure.SignedVolume(s) < 0 ? SolidBuilder.Flip(s) : s);
  }

  /// <summary>One solid per layer, from the face down (one body per layer, tagged "layer:i", where a section cuts and
  /// hatches each run apart).</summary>
  public static List<(int index, MaterialLayer layer, Solid body)> Bodies(IModelView m, Entity e)
  {
    var top = Top(e);
    var list = new List<(int, MaterialLayer, Solid)>();
    var above = 0.0;
    var layers = LayersOf(m, e);
    for (var i = 0; i < layers.Count; i++)
    {
      var l = layers[i];
      if (l.Thickness > 0)
      {
        var s = Slab(top, above, above + l.Thickness, "layer:" + i);
        if (s != null) list.Add((i, l, s));
      }
      // A negative thickness counts as zero, so it never lifts the layers below back up into the
      // one above.
      above += Math.Max(0, l.Thickness);
    }
    return list;
  }

  /// <summary>What a hardscape takes out of the ground: its body from a little above the top down to the base, and
  /// the kerb hosted on its edge.</summary>
  public static List<Solid> GroundCutters(IModelView m, Entity e)
  {
    var depth = LayersOf(m, e).Sum(l => Math.Max(0, l.Thickness));
    var list = new List<Solid>();
    // The cutter starts CutAbove above the top (d0 is negative) so that the ground just at the
    // paving's top is cut too. Without it the top faces would coincide, and a boolean could leave
    // a sliver of terrain over the paving.
    if (depth > 0 && Slab(Top(e), -CutAbove, depth, "hardscape") is { } body) list.Add(body);
    if (Kerbs.Of(m, e.Id) is { } k) list.AddRange(Kerbs.Solids(m, k, e).Select(x => x.Geometry));
    return list;
  }

  public static ElementGeometry Geometry(Entity e, IModelView m, IServices services)
  {
    var corners = Corners(e);
    if (corners.Count < 3)
      return new(Array.Empty<GeometryPart>(), null, null, ["A hardscape needs an outline of three corners at least."]);
    var top = Top(e);
    var outline = top.Points; // the walked edge
    var parts = new List<GeometryPart>();
    var notes = new List<string>();
    // What cuts it: a channel over it and a kerb running through it take a wedge out of the paving.
    var cutters = Cutters(m, outline);
    var ops = cutters.Count > 0 ? services.Get<ISolidBooleans>() : null;
    if (cutters.Count > 0 && ops == null) notes.Add("A channel or a kerb through a hardscape needs the boolean library (manifold), missing here.");
    // One body per layer, so that a section runs each material down with its own hatch.
    foreach (var (i, l, body0) in Bodies(m, e))
    {
      var body = body0;
      if (ops != null)
        try { body = ops.Difference(body0, cutters, "layer:" + i) ?? body0; }
        catch (InvalidOperationException ex) { notes.Add($"A channel or a kerb could not be cut through its layer {i + 1} ({ex.Message})."); }
      parts.Add(new(l.Name ?? m.Get(l.Material)?.Name ?? $"Layer {i + 1}", Materials.ColorOf(m, l.Material), body, l.Material, $"layer:{i}"));
    }
    if (top.Note != null) notes.Add(top.Note);
    if (parts.Count == 0) notes.Add("The hardscape has no type with layers: give it one.");
    // The plan: the outline heavy.
    var plan = new List<PlanItem> { new("heavy", true, outline) };
    return new(parts, plan, corners, notes.Count > 0 ? notes : null);
  }

  /// <summary>The solids that channels over a hardscape and kerb lines running through it take out of the paving.</summary>
  static List<Solid> Cutters(IModelView m, IReadOnlyList<Vec2> outline)
  {
    var list = new List<Solid>();
    list.AddRange(Channels.Over(m, outline).SelectMany(ch => Channels.Cutters(m, ch, 0.3)));
    list.AddRange(KerbLines.Over(m, outline).SelectMany(k => KerbLines.Solids(m, k).Select(x => x.Solid)));
    return list;
  }

  public static IEnumerable<QuantitySet> Quantities(Entity e, ElementGeometry g, IModelView m)
  {
    if (g == null || Corners(e).Count < 3) yield break;
    var top = Top(e);
    var area = Area(e);
    // The top surface, triangle by triangle at its heights.
    var surface = 0.0;
    foreach (var (a, b, c) in top.Triangles)
    {
      var pa = top.Points[a].At(top.Z[a]); var pb = top.Points[b].At(top.Z[b]); var pc = top.Points[c].At(top.Z[c]);
      // Half the length of the cross product is the triangle's true area, so a sloped top measures
      // more than its plan area. A 2 by 1 m rectangle sloped at 100 % measures about 2.83 m²
      // against 2 m² in plan.
      surface += Vec3.Cross(pb - pa, pc - pa).Length / 2;
    }
    var layers = LayersOf(m, e);
    var depth = layers.Sum(l => Math.Max(0, l.Thickness));
    // Through what the channels and the kerbs take out, where the boolean library computed it over the bodies.
    var cut = Channels.Over(m, top.Points).Any() || KerbLines.Over(m, top.Points).Any();
    // The cut volume is read from the geometry part tagged "layer:i". That only matches because
    // Geometry and Bodies tag parts with the same index.
    double LayerVolume(int i, MaterialLayer l)
      => cut && g.Parts.FirstOrDefault(p => p.Key == "layer:" + i) is { } part
        ? Measure.Volume(part.Solid)
        : area * Math.Max(0, l.Thickness);
    // Without a channel or a kerb over it, the volume is plan area times depth. With one, it is
    // the sum of each layer's measured solid, falling back to area times thickness for any layer
    // the geometry has no part for.
    var volume = cut ? Enumerable.Range(0, layers.Count).Sum(i => LayerVolume(i, layers[i])) : area * depth;
    yield return new QuantitySet("Zensaren_HardscapeQuantities",
    [
      new Quantity("Area", area, "AREA", "Paved area"),
      new Quantity("SurfaceArea", surface, "AREA", "Top surface area"),
      new Quantity("Perimeter", ArcOutline.PerimeterOf(e), "LENGTH", "Perimeter"),
      new Quantity("Depth", depth, "LENGTH", "Build-up depth"),
      new Quantity("Volume", volume, "VOLUME", "Volume"),
      new Quantity("MinElevation", top.Min, "LENGTH", "Lowest top"),
      new Quantity("MaxElevation", top.Max, "LENGTH", "Highest top")
    ], null, null, null);
    // One line per build-up layer, its volume under what channels and kerbs leave of it.
    for (var i = 0; i < layers.Count; i++)
    {
      var l = layers[i];
      yield return new QuantitySet("Zensaren_HardscapeLayerQuantities",
        [new Quantity("Thickness", l.Thickness, "LENGTH", "Thickness"), new Quantity("Area", area, "AREA", "Area"), new Quantity("Volume", LayerVolume(i, l), "VOLUME", "Volume")],
        "layer:" + i, l.Name ?? m.Get(l.Material)?.Name ?? $"Layer {i + 1}", l.Material);
    }
  }

  /// <summary>
  /// Make a hardscape type: the layers top down, each with its thickness in metres and a material, and
  /// the pavement (rigid, or flexible for tarmac and gravel).
  /// </summary>
  public static Entity CreateType(ICommandContext ctx, string name, IReadOnlyList<LayerSpec> layers, string? pavement, string? preset = null)
  {
    LayerSets.Validate(layers, "A hardscape type");
    EnsureLooks(ctx, layers);
    var attrs = new JsonObject();
    if (preset != null) { attrs["preset"] = preset; attrs["indicative"] = true; }
    var t = new Entity(ctx.NewId(), TypeClass, string.IsNullOrWhiteSpace(name) ? "Hardscape" : name.Trim(), attrs, Pavement(pavement));
    ctx.Add(t);
    LayerSets.Attach(ctx, t, layers);
    return t;
  }

  static string Pavement(string? p) => p?.ToUpperInvariant() == "FLEXIBLE" ? "FLEXIBLE" : "RIGID";

  /// <summary>
  /// The designer picks a type from a ready-made pack (a paver with its sand and its crushed stone, an asphalt
  /// course over its base, pavers on grass): a type already made from this pack is returned again, else it is made.
  /// </summary>
  public static Entity EnsurePreset(ICommandContext ctx, string key)
  {
    var p = Presets.FirstOrDefault(x => x.Key == key)
      ?? throw new CommandException($"There is no ready-made hardscape „{key}” ({string.Join(", ", Presets.Select(x => x.Key))}).");
    // A type is reused by its "preset" attribute rather than by its name, so renaming the type
    // still finds it. updateHardscapeType removes only "indicative", so an edited type still
    // matches its preset key.
    var kept = ctx.Model.OfClass(TypeClass).FirstOrDefault(t => t.Str("preset") == key);
    if (kept != null) return kept;
    return CreateType(ctx, p.Name, [.. p.Layers.Select(l => new LayerSpec(l.Name, l.Thickness, false, l.Color))], p.Pavement, key);
  }

  /// <summary>The build-up an argument asks for: an id (a type the model already has), then a type of that name,
  /// then a preset of that key; with neither, the first type already in the model, else the pavers preset. Shared by
  /// adding a hardscape, changing it and turning a terrain's subregion into one, so that they ask alike.</summary>
  public static Entity TypeArg(ICommandContext ctx, JsonObject a)
  {
    var m = ctx.Model;
    // An explicit id must be a hardscape type, or Require refuses it. A name that matches no type
    // is tried as a preset key, which throws if no such preset exists.
    if (a["typeId"]?.GetValue<string>() is { Length: > 0 } id) return Spatial.Require(m, id, TypeClass);
    if (a["type"]?.GetValue<string>() is { Length: > 0 } name)
      return m.OfClass(TypeClass).FirstOrDefault(x => x.Name == name) ?? EnsurePreset(ctx, name);
    return m.OfClass(TypeClass).FirstOrDefault()
      ?? EnsurePreset(ctx, "pavers");
  }

  public static void SetType(ICommandContext ctx, Entity e, Entity type)
  {
    ctx.Relate("IfcRelDefinesByType", type.Id, e.Id);
    // the layer set follows the type (the element layers are its own)
    Zensaren.Platform.LayerSets.LayOut(ctx, e, type, "AXIS3", (_, _) => 0, true);
    // The type's pavement feeds the element's, so that every schedule reads it off the
    // element; changing the type updates also what was taken already.
    if (e.PredefinedType != type.PredefinedType)
      if (ctx.Model.Get(e.Id) is { } h) ctx.Replace(h.With(null, null, type.PredefinedType ?? "RIGID"));
  }

  static TopSurface.Spec TopArg(JsonObject a, TopSurface.Spec was, IReadOnlyList<Vec2> corners)
  {
    var s = was;
    if (a["topMode"]?.GetValue<string>() is { } mode)
    {
      if (!TopSurface.Modes.Contains(mode)) throw new CommandException("A top is level, a slope or by its corners' heights.");
      s = s with { Mode = mode };
    }
    if (Model.Json.Number(a["elevation"]) is { } z) s = s with { Elevation = z };
    if (a["grade"] is { } gne)
    {
      if (TopSurface.Grade(gne) is not { } g) throw new CommandException("A grade is a fraction (0.02), a percentage (2 %) or one in n (1:50).");
      if (Math.Abs(g) > 1) throw new CommandException("A hardscape's grade is at most 100 %.");
      s = s with { Grade = g };
      // A grade given without a mode switches the top to a slope, and cornerZ without a mode
      // switches it to corners. An explicit topMode always wins.
      if (a["topMode"] == null) s = s with { Mode = "slope" };
    }
    // Folds any angle into [0, 360). For example, -90 becomes 270 and 725 becomes 5.
    if (Model.Json.Number(a["direction"]) is { } d) s = s with { Direction = ((d % 360) + 360) % 360 };
    if (a["origin"] is JsonArray o && o.Count == 2 && Model.Json.Number(o[0]) is { } ox && Model.Json.Number(o[1]) is { } oy) s = s with { Origin = new(ox, oy) };
    if (a["cornerZ"] is JsonArray cz)
    {
      // A height is given for each current corner. Missing entries keep the earlier height, or
      // null, and extra entries beyond the corner count are dropped.
      s = s with { CornerZ = corners.Select((c, i) => i < cz.Count ? Model.Json.Number(cz[i]) : i < s.CornerZ.Count ? s.CornerZ[i] : (double?)null).ToList() };
      if (a["topMode"] == null) s = s with { Mode = "corners" };
    }
    // The way up by an arrow (from, to): a written grade, the heights at its ends, or the arrow alone.
    if (a["arrow"] is JsonObject arrow)
    {
      Vec2 P(string k) => arrow[k] is JsonArray a2 && a2.Count >= 2 && Model.Json.Number(a2[0]) is { } x && Model.Json.Number(a2[1]) is { } y ? new Vec2(x, y) : throw new CommandException("A slope arrow is {from: [x, y], to: [x, y]}.");
      s = TopSurface.Arrow(s, P("from"), P("to"), arrow["grade"] == null ? null : TopSurface.Grade(arrow["grade"]), Model.Json.Number(arrow["fromZ"]), Model.Json.Number(arrow["toZ"]));
    }
    // A slope with no origin pivots about the centroid of the outline, arcs included.
    if (s.Mode == "slope" && s.Origin == null) s = s with { Origin = Polygon2.Centroid(ArcOutline.Points(corners, null, null, null)) };
    // Keeps CornerZ the same length as the corner list after an outline edit, padding with nulls
    // or truncating.
    if (s.CornerZ.Count != corners.Count) s = s with { CornerZ = [.. corners.Select((_, i) => i < s.CornerZ.Count ? s.CornerZ[i] : (double?)null)] };
    return s;
  }

  public sealed record Preset(string Key, string Name, string Pavement, (string Name, double Thickness, string? Color)[] Layers);

  /// <summary>The ready-made types (the picker reads this list too): the build-up a paver rests on is the real one,
  /// sand for the levelling course and crushed stone for the sub-base.</summary>
  public static readonly Preset[] Presets =
  [
    new("pavers", "Concrete pavers", "RIGID", [("Concrete pavers", 0.06, "#b9b2a6"), ("Sand bedding", 0.04, "#d8c89c"), ("Crushed stone", 0.20, "#9d978c")]),
    new("asphalt", "Asphalt", "FLEXIBLE", [("Asphalt wearing course", 0.04, "#4d4d4f"), ("Asphalt binder course", 0.06, "#5d5a57"), ("Crushed stone", 0.25, "#9d978c")]),
    new("gravel", "Gravel", "FLEXIBLE", [("Gravel", 0.10, "#c4baa4"), ("Crushed stone", 0.15, "#9d978c")]),
    new("grassPavers", "Grass pavers", "RIGID", [("Grass pavers", 0.08, "#86a05f"), ("Sand bedding", 0.04, "#d8c89c"), ("Crushed stone", 0.20, "#9d978c")]),
    new("stoneSlabs", "Stone slabs", "RIGID", [("Stone slabs", 0.05, "#aaa49a"), ("Mortar bed", 0.04, "#cdc8bd"), ("Concrete base", 0.12, "#b9b9b1"), ("Crushed stone", 0.15, "#9d978c")]),
  ];

  /// <summary>The look of a preset material in elevation and in section: a hatch pattern.</summary>
  public static readonly IReadOnlyDictionary<string, JsonObject> PresetLooks = new Dictionary<string, JsonObject>
  {
    ["Concrete pavers"] = new() { ["elevation"] = new JsonObject { ["hatch"] = "PAVER_200X100" } },
    ["Asphalt wearing course"] = new() { ["elevation"] = new JsonObject { ["hatch"] = "ASPHALT" }, ["section"] = new JsonObject { ["hatch"] = "ASPHALT" } },
    ["Asphalt binder course"] = new() { ["elevation"] = new JsonObject { ["hatch"] = "ASPHALT" }, ["section"] = new JsonObject { ["hatch"] = "ASPHALT" } },
    ["Grass pavers"] = new() { ["elevation"] = new JsonObject { ["hatch"] = "GRASS_PAVER_600X400" } },
    ["Crushed stone"] = new() { ["elevation"] = new JsonObject { ["hatch"] = "GRAVEL" }, ["section"] = new JsonObject { ["hatch"] = "GRAVEL" } },
  };

  sealed class Props : INodeProps
  {
    public void Add(Entity e, IModelView m, JsonObject props)
    {
      if (!Is(e) || Corners(e).Count < 3) return;
      var top = Top(e);
      props["topZ"] = new JsonArray([.. top.CornerIndex.Select(i => (JsonNode)Math.Round(top.Z[i], 6))]);
      props["topPlanar"] = top.Planar;
      if (top.Note != null) props["topNote"] = top.Note;
      props["area"] = Math.Round(Area(e), 6);
      // The length of each edge, arcs included.
      var corners = Corners(e);
      var rises = Rises(e);
      props["edgeLengths"] = new JsonArray([.. corners.Select((_, k) => (JsonNode)Math.Round(Zensaren.Platform.ArcOutline.Edge(corners, rises, k).Length, 6))]);
      // Its type and the build-up it carries, one row per layer under the material's own name.
      if (TypeOf(m, e) is { } type)
      {
        props["typeId"] = type.Id; props["typeName"] = type.Name;
        props["layers"] = new JsonArray(LayersOf(m, e).Select(l => (JsonNode)new JsonObject { ["material"] = m.Get(l.Material)?.Name ?? l.Material, ["thickness"] = l.Thickness }).ToArray());
      }
      if (Kerbs.Of(m, e.Id) is { } kerb) props["kerbId"] = kerb.Id;
      if (TerrainOf(m, e) is { } t) props["terrainId"] = t.Id;
    }
  }

  /// <summary>Moved, turned or mirrored: the corners, the arcs and the top follow; a mirror runs the outline and its kerb back.</summary>
  sealed class Placement : IElementPlacement
  {
    public bool Handles(Entity e) => Is(e);
    public void Transform(ICommandContext ctx, Entity e, Placement2D t, IReadOnlySet<string> moving)
    {
      var was = Corners(e); var rises = Rises(e);
      var top = TopSurface.Read(e.Attrs, was.Count);
      var attrs = e.CloneAttrs();
      var c = was.Select(t.Point).ToList();
      var zs = top.CornerZ.ToList();
      if (t.Mirrored)
      {
        // A mirror reverses the winding, so the corners, their heights and the arc rises are
        // reversed together to keep the outline counter-clockwise. The kerb, which is indexed by
        // edge over the old corner count, runs back too.
        c.Reverse(); zs.Reverse();
        if (rises != null) rises = ArcOutline.RunBack(rises);
        if (Kerbs.Of(ctx.Model, e.Id) is { } k) Kerbs.RunBack(ctx, k, was.Count);
      }
      attrs["contour"] = Terrains.ContourJson(c);
      ArcOutline.Write(attrs, rises);
      // The origin and the downhill direction follow the outline; the grade and the elevation are the same surface.
      Vec2? origin = top.Origin is { } o ? t.Point(o) : null;
      // The downhill direction is turned and mirrored with the element and stored again as an
      // angle in degrees.
      var down = t.Dir(top.Down);
      TopSurface.Write(attrs, top with { Origin = origin, Direction = Math.Atan2(down.Y, down.X) * 180 / Math.PI, CornerZ = zs });
      ctx.Replace(e.With(attrs: attrs));
    }
  }

  /// <summary>Raised or lowered whole: the elevation and every corner height given follow.</summary>
  sealed class Rise : IElementRise
  {
    public bool Handles(Entity e) => Is(e);
    public bool Lift(ICommandContext ctx, Entity e, double dz)
    {
      var was = Corners(e);
      var top = TopSurface.Read(e.Attrs, was.Count);
      var attrs = e.CloneAttrs();
      // A corner with no height stays null, since it already follows the elevation.
      TopSurface.Write(attrs, top with { Elevation = top.Elevation + dz, CornerZ = top.CornerZ.Select(z => z is { } v ? v + dz : (double?)null).ToList() });
      ctx.Replace(e.With(attrs: attrs));
      return true;
    }
  }

  /// <summary>Moved or copied while it opens a terrain: a copy opens the same terrain and takes its kerb along.</summary>
  sealed class Hosted : IHostedPlacement
  {
    public bool Handles(IModelView m, Entity e) => Is(e) && TerrainOf(m, e) != null;

    public IReadOnlyList<string> Transform(ICommandContext ctx, IReadOnlyList<Entity> elements, Placement2D t, bool copy)
    {
      if (copy) return elements.Select(e => Copy(ctx, e, t)).OfType<string>().ToList();
      var moving = elements.Select(x => x.Id).ToHashSet();
      foreach (var e in elements) if (ctx.Model.Get(e.Id) is { } cur) Zensaren.Platform.Placement.Transform(ctx, cur, t, moving);
      return [];
    }

    /// <summary>
    /// A copy of a hardscape that opens a terrain: made in place, opening the same terrain, its kerb copied
    /// along, and then moved once.
    /// </summary>
    static string? Copy(ICommandContext ctx, Entity e, Placement2D t)
    {
      var m = ctx.Model;
      if (m.Get(e.Id) is not { } now || TerrainOf(m, now) is not { } terrain) return null;
      // A deep copy made in place by a zero move. The single Transform at the end then moves the
      // copy and its kerb together.
      var id = Zensaren.Platform.Placement.DeepCopy(ctx, now, Placement2D.Move(new Vec2(0, 0), 0));
      ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelVoidsElement", terrain.Id, [id]));
      var mem = new HashSet<string> { id };
      // Its kerb rides along (another kerb already pointing at the original is taken over instead).
      if (Kerbs.Of(m, now.Id) is { } kerb)
      {
        // A kerb that points at the original through its "hardscape" attribute, other than the one
        // Kerbs.Of returned, is retargeted to the copy instead of a new kerb being made.
        var at = ctx.Model.OfClass("ZensarenKerb").FirstOrDefault(k => k.Id != kerb.Id && k.Str("hardscape") == now.Id);
        var attrs = (at ?? kerb).CloneAttrs();
        attrs["hardscape"] = id;
        if (at != null)
          ctx.Replace(at.With(null, attrs));
        else
        {
          var o = new Entity(ctx.NewId(), "ZensarenKerb", kerb.Name, attrs, kerb.PredefinedType);
          ctx.Add(o);
          if (Spatial.StoreyOf(m, kerb.Id) is { } st) Spatial.Contain(ctx, st.Id, o.Id);
        }
      }
      Zensaren.Platform.Placement.Transform(ctx, ctx.Model.Get(id)!, t, mem);
      return id;
    }
  }

  /// <summary>Removing a hardscape removes the kerb hosted on it.</summary>
  sealed class Followers : IDeletionFollowers
  {
    public void Deleting(ICommandContext ctx, IReadOnlySet<string> deleting)
    {
      foreach (var k in ctx.Model.OfClass("ZensarenKerb").ToList())
        if (k.Str("hardscape") is { } h && deleting.Contains(h) && !deleting.Contains(k.Id)) ctx.Remove(k.Id);
    }
  }

  /// <summary>Removing a hardscape type checks the users: a type still used refuses, so that a layer is not gone with a hardscape that still had it.</summary>
  sealed class TypeDeletion : IDeletion
  {
    public void Check(IModelView m, Entity e, IReadOnlySet<string> deleting)
    {
      if (e.Class != TypeClass) return;
      // Users that are themselves being deleted in the same operation do not block the deletion.
      var users = m.RelatedOf(e.Id, "IfcRelDefinesByType").Where(x => !deleting.Contains(x.Id)).Count();
      if (users > 0) throw new CommandException($"„{e.Name}” is used by {users} hardscape(s) or path(s): give them another type first.");
    }

    public bool Delete(ICommandContext ctx, string id) => false;
  }

  /// <summary>Hardscapes as a table: area, build-up, the volume per material, the kerb length.</summary>
  sealed class Schedule : IScheduleSource
  {
    public string Kind => "hardscape";
    public string Label => "Hardscape schedule";

    public ScheduleGrid Grid(IQueryContext q)
    {
      var m = q.Model;
      var rows = new List<IReadOnlyList<string>>();
      foreach (var e in m.OfClass(Class))
      {
        if (Corners(e).Count < 3) continue;
        var area = Area(e);
        var layers = LayersOf(m, e);
        var kerb = Kerbs.Of(m, e.Id) is { } k ? Kerbs.Length(m, k, e) : 0;
        rows.Add([e.Name,
          TypeOf(m, e)?.Name ?? "",
          Format(area),
          Format(layers.Sum(l => l.Thickness) * 100, "0.#"),
          string.Join("; ", layers.Select(l => (m.Get(l.Material)?.Name ?? l.Material) + " " + Format(area * l.Thickness, "0.000") + " m³")),
          kerb > 0 ? Format(kerb) : ""]);
      }
      return new(Label, ["Name", "Type", "Area (m²)", "Build-up (cm)", "Layers", "Kerb (m)"], rows);
    }
    static string Format(double v, string f = "0.00") => v.ToString(f, System.Globalization.CultureInfo.InvariantCulture);
  }

  public static void Register(IModuleRegistry r)
  {
    r.Class(new ClassDescriptor(Class, "Hardscape", [
      new FieldDescriptor("elevation", "Elevation", "length"),
      new FieldDescriptor("topMode", "Top", "choice", Choices: TopSurface.Modes)], Color, Kind: "element"));
    r.Class(new ClassDescriptor(TypeClass, "Hardscape type", [], Color, Kind: "type"));
    r.Geometry(Class, Geometry);
    r.Quantities(Class, Quantities);
    r.Service<INodeProps>(new Props());
    r.Service<IElementPlacement>(new Placement());
    r.Service<IElementRise>(new Rise());
    r.Service<IDeletionFollowers>(new Followers());
    r.Service<IHostedPlacement>(new Hosted());
    r.Service<IDeletion>(new TypeDeletion());
    r.Service<IScheduleSource>(new Schedule());
    r.Catalog("hardscapeTypes", PresetsJson());
    Kerbs.Register(r);

    r.Command("addHardscape", "Hardscape", (ctx, a) => AddHardscape(ctx, a));

    r.Command("updateHardscape", "Change hardscape", (ctx, a) =>
    {
      var m = ctx.Model; var e = Spatial.Require(m, (string)a["id"]!, Class);
      var attrs = e.CloneAttrs();
      var was = Corners(e);
      // a new outline, optionally the rises of its folds
      if (a["points"] != null)
      {
        var (pts, arcs) = Terrains.OutlineArg(a, Zensaren.Platform.ArcOutline.RisesOf(e), "A hardscape");
        var old = was;
        var corners = (was = pts.ToList());
        attrs["contour"] = Terrains.ContourJson(corners);
        ArcOutline.Write(attrs, arcs);
        // the per-corner heights survive at the corners they stand at
        if (attrs["cornerZ"] is JsonArray cz0)
        {
          // Corners are matched by position to within 1e-6, so a height stays with a corner that
          // did not move. New or moved corners get null, and if none is left the key is removed.
          var by = corners.Select(p => { var i = old.FindIndex(q => (q - p).Length < 1e-6); return i >= 0 && i < cz0.Count ? Model.Json.Number(cz0[i]) : (double?)null; }).ToList();
          if (by.Any(z => z != null)) attrs["cornerZ"] = new JsonArray([.. by.Select(z => z is { } v ? (JsonNode)v : null)]);
          else attrs.Remove("cornerZ");
        }
      }
      else if (a["arcs"] != null)
      {
        // Only the arcs change. The current corners are sent back through OutlineArg so that the
        // new rises are checked against them.
        var (pts, arcs) = Terrains.OutlineArg(new JsonObject { ["points"] = Terrains.ContourJson(was), ["arcs"] = a["arcs"]!.DeepClone() }, null, "A hardscape");
        attrs["contour"] = Terrains.ContourJson(pts);
        ArcOutline.Write(attrs, arcs);
      }
      // The surface may be given in the same call.
      TopSurface.Write(attrs, TopArg(a, TopSurface.Read(attrs, was.Count), was));
      var clean = ((string?)a["name"])?.Trim();
      var name = clean is { Length: > 0 } ? clean : null;
      ctx.Replace(e.With(name, attrs));
      // A type replaced on a hardscape updates what the drawings show.
      if (a["typeId"] != null || a["type"] != null) SetType(ctx, ctx.Model.Get(e.Id)!, TypeArg(ctx, a));
      // Standalone drops the terrain it opens; a terrain id makes it open that one instead.
      if (a["standalone"] is JsonValue sa && sa.TryGetValue<bool>(out var standalone) && standalone) ctx.Unrelate("IfcRelVoidsElement", e.Id);
      else if (a["terrainId"]?.GetValue<string>() is { Length: > 0 } tid)
      {
        var t = Terrains.Require(m, tid);
        ctx.Unrelate("IfcRelVoidsElement", e.Id);
        ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelVoidsElement", t.Id, [e.Id]));
      }
      return null;
    });

    r.Command("addHardscapeType", "Hardscape type", (ctx, a) =>
    {
      // a ready-made pack: made once per model, then the same type again
      if (a["preset"]?.GetValue<string>() is { Length: > 0 } pr) return new JsonObject { ["id"] = EnsurePreset(ctx, pr).Id };
      var layers = LayerSets.Parse(a["layers"], "A hardscape type");
      // a build-up has no natural name of its own: the paving it starts with and its total depth
      var clean = ((string?)a["name"])?.Trim();
      // A name made from the first layer's material and the total depth. Parse is assumed to have
      // refused an empty layer list, since layers[0] would otherwise throw.
      var name = clean is { Length: > 0 } ? clean : $"{layers[0].Material} {LayerSets.Millimetres(layers.Sum(l => l.Thickness))}";
      return new JsonObject { ["id"] = CreateType(ctx, name, layers, (string?)a["pavement"]).Id };
    });

    r.Command("updateHardscapeType", "Change hardscape type", (ctx, a) =>
    {
      var t = Spatial.Require(ctx.Model, (string)a["id"]!, TypeClass);
      var attrs = t.CloneAttrs();
      string? name = null;
      if (a["name"]?.GetValue<string>() is { } n) { if (n.Trim().Length == 0) throw new CommandException("A type's name cannot be empty."); name = n.Trim(); }
      attrs.Remove("indicative"); // from here the type is edited, no longer the catalogue's
      ctx.Replace(t.With(name, attrs, a["pavement"]?.GetValue<string>() is { } pv ? Pavement(pv) : t.PredefinedType));
      // the layer set is rewritten
      if (a["layers"] != null) { var ls0 = LayerSets.Parse(a["layers"], "A hardscape type"); EnsureLooks(ctx, ls0); LayerSets.Rewrite(ctx, ctx.Model.Get(t.Id)!, ls0); }
      // Every hardscape of the type follows it.
      var users = ctx.Model.RelatedOf(t.Id, "IfcRelDefinesByType").Where(Is).ToList();
      // Each user is given the rewritten type read back from the model, so it lays out the new
      // layer set and pavement.
      if (users.Count > 0) foreach (var e in users) SetType(ctx, e, ctx.Model.Get(t.Id)!);
      // and so does every path of the type
      foreach (var p in ctx.Model.RelatedOf(t.Id, "IfcRelDefinesByType").Where(x => x.Class == "IfcPavement").ToList())
        PathTypes.Follow(ctx, p, ctx.Model.Get(t.Id)!);
      return null;
    });

    r.Command("subregionToHardscape", "Subregion to hardscape", (ctx, a) =>
    {
      var m = ctx.Model;
      var terrain = Terrains.Require(m, (string?)a["terrainId"]);
      var sid = (string?)a["subregionId"] ?? throw new CommandException("Which subregion?");
      var sub = Terrains.SubregionsOf(terrain).FirstOrDefault(x => x.Id == sid) ?? throw new CommandException("The terrain has no such subregion.");
      var ground = Terrains.Base(terrain);
      // Each corner at the height of the ground under it.
      var cornerZ = new JsonArray();
      foreach (var p in sub.Contour)
        cornerZ.Add(ground.ElevationAt(p.X, p.Y) is { } z ? (JsonNode)Math.Round(z, 6) : null);
      Entity type;
      if (a["typeId"] != null || a["type"] != null) type = TypeArg(ctx, a);
      else
      {
        // The subregion's material as the paving, over sand and crushed stone.
        var paving = m.Get(sub.Material)?.Name ?? "Concrete pavers";
        var typeName = paving + " paving";
        type = m.OfClass(TypeClass).FirstOrDefault(x => x.Name == typeName)
          ?? CreateType(ctx, typeName,
            [new LayerSpec(paving, 0.06, false, null), new LayerSpec("Sand bedding", 0.04, false, "#d8c89c"), new LayerSpec("Crushed stone", 0.2, false, "#9d978c")],
            "RIGID");
      }
      var args = new JsonObject
      {
        ["points"] = Terrains.ContourJson(sub.Contour), ["terrainId"] = terrain.Id, ["typeId"] = type.Id,
        ["topMode"] = "corners", ["cornerZ"] = cornerZ, ["name"] = (string?)a["name"] ?? sub.Name
      };
      if (sub.Arcs != null) args["arcs"] = ArcOutline.ToJson(sub.Arcs);
      if (Spatial.StoreyOf(m, terrain.Id) is { } storey) args["storeyId"] = storey.Id;
      if (cornerZ.Any(z => z == null))
      {
        var centre = Polygon2.Centroid(sub.Contour);
        // The fallback elevation is the ground at the centroid, or 0 if there is none there
        // either.
        args["elevation"] = ground.ElevationAt(centre.X, centre.Y).GetValueOrDefault();
      }
      var result = (JsonObject)AddHardscape(ctx, args);
      // The subregion is gone from the terrain: the hardscape replaces it.
      var kept = (terrain.Attrs["subregions"] as JsonArray)?.OfType<JsonObject>().Where(x => (string?)x["id"] != sid).Select(x => x.DeepClone()).ToList() ?? [];
      var tattrs = ctx.Model.Get(terrain.Id)!.CloneAttrs();
      if (kept.Count > 0) tattrs["subregions"] = new JsonArray([.. kept]);
      else tattrs.Remove("subregions");
      ctx.Replace(ctx.Model.Get(terrain.Id)!.With(null, tattrs));
      return result;
    });

    r.Query("hardscapeEdges", (q, a) =>
    {
      var e = Spatial.Require(q.Model, (string)a["id"]!, Class);
      var top = Top(e);
      return new JsonObject
      {
        ["closed"] = true,
        ["points"] = new JsonArray([.. top.Ring.Select(p => (JsonNode)new JsonArray((JsonNode)Math.Round(p.X, 6), Math.Round(p.Y, 6), Math.Round(p.Z, 6)))]),
        ["corners"] = new JsonArray([.. top.CornerIndex.Select(i => (JsonNode)i)])
      };
    });
  }

  /// <summary>Adds a hardscape: its outline with arcs, the terrain it opens (given, or the one under it), its top,
  /// its type, its storey and, if asked, its kerb.</summary>
  public static JsonNode AddHardscape(ICommandContext ctx, JsonObject a)
  {
    var m = ctx.Model;
    var (pts, arcsIn) = Terrains.OutlineArg(a, null, "A hardscape");
    var was = pts.ToList();
    var centre = Polygon2.Centroid(ArcOutline.Points(was, arcsIn, null, null));

    var standalone = a["standalone"] is JsonValue ssa && ssa.TryGetValue<bool>(out var ha) && ha;
    var t = standalone ? null
      : a["terrainId"]?.GetValue<string>() is { Length: > 0 } ti ? Terrains.Require(m, ti)
      : Terrains.Under(m, centre) ?? was.Select(c => Terrains.Under(m, c)).FirstOrDefault(x => x != null);
    var attrs = new JsonObject { ["contour"] = Terrains.ContourJson(was), ["exportAs"] = "IfcPavement" };
    ArcOutline.Write(attrs, arcsIn);
    // The default top is level with the ground at the centroid, rounded to the millimetre, or 0
    // with no terrain. TopArg may then override it.
    var was1 = new TopSurface.Spec("level", System.Math.Round(t is { } tt ? Terrains.Base(tt).ElevationAt(centre.X, centre.Y) ?? 0 : 0, 3),
      0, 0, null, was.Select(_ => (double?)null).ToList());
    TopSurface.Write(attrs, TopArg(a, was1, was));
    // The build-up the body is laid from: the named type's, else the first one already in the model.
    var type = TypeArg(ctx, a);
    // The number counts hardscapes before this one is added, so it can repeat a name left after a
    // deletion.
    var n = m.OfClass(Class).Count() + 1;
    // A blank name takes a numbered one.
    var cleanName = ((string?)a["name"])?.Trim();
    var e = new Entity(ctx.NewId(), Class, cleanName is { Length: > 0 } ? cleanName : $"Hardscape {n}", attrs, type.PredefinedType ?? "RIGID");
    ctx.Add(e);
    var sid = (string?)a["storeyId"] ?? (t != null ? Spatial.StoreyOf(m, t.Id)?.Id : null)
      ?? (Spatial.Storeys(m).FirstOrDefault()?.Id ?? throw new CommandException("The project has no storey."));
    Spatial.Contain(ctx, sid, e.Id);
    // SetType runs after Add and Contain, because it reads the element back from the model.
    SetType(ctx, e, type);
    // It opens the terrain it sits on.
    if (t != null) ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelVoidsElement", t.Id, [e.Id]));
    var r = new JsonObject { ["id"] = e.Id };
    if (a["kerb"] is JsonObject ka) r["kerbId"] = Kerbs.SetKerb(ctx, ctx.Model.Get(e.Id)!, ka);
    if (t != null) r["terrainId"] = t.Id;
    return r;
  }
}
