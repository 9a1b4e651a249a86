using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Hatch;
using Zensaren.Drawing.Import;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting.Cad;

/// <summary>Bring a DXF — a drawing out of another program: a NanoCAD/AutoCAD architectural plan,
/// a survey — into a Zensaren view, as its own drawing (<see cref="Drafts"/>): the layers of the
/// other program become Zensaren layers; its polylines, circles, hatches and texts become the
/// figure's shapes, its blocks unfold into whatever they hold, and what a unit stands for in one
/// program is scaled in another. A command, not a wizard: one request.</summary>
public static class DxfImport
{
  /// <summary>The shape <c>dxfInfo</c> and <c>importDxf</c> take: the file's text as
  /// <c>data</c> (base64), its name, or its path on this machine. Returns the document read and
  /// the file's name.</summary>
  public static (DxfDocument Doc, string Name) Load(JsonObject a)
  {
    if ((string?)a["data"] is { Length: > 0 } raw)
      return (Read(Convert.FromBase64String(raw)), (string?)a["name"] ?? "drawing.dxf");
    var file = HostFiles.Check((string?)a["path"] ?? throw new CommandException("Which DXF file?"));
    if (!File.Exists(file)) throw new CommandException($"There is no file at {file}.");
    return (Read(File.ReadAllBytes(file)), Path.GetFileName(file));
  }

  private static DxfDocument Read(byte[] bytes)
  {
    DxfDocument doc;
    try { doc = DxfReader.Read(bytes); }
    catch (InvalidDataException bad) { throw new CommandException(bad.Message); }
    if (doc.Sections == 0 && !doc.Ended)
      throw new CommandException("This file is not a DXF Zensaren can read: it has no DXF sections (HEADER, ENTITIES…).");
    return doc;
  }

  /// <summary>Registers the <c>dxfInfo</c> query and the <c>importDxf</c> command.</summary>
  public static void Register(IModuleRegistry r)
  {
    r.Query("dxfInfo", (q, a) => Info(q.Model, Load(a).Doc, (string?)a["viewId"]));
    r.Command("importDxf", "Import DXF", (ctx, a) =>
    {
      var (doc, name) = Load(a);
      return Import(ctx, doc, Options(a), name);
    });
  }

  /// <summary>The import's options out of the request: the view, the unit, where the drawing
  /// lands, at what rotation and scale, whether to mirror it, which layers to bring and how.</summary>
  public static DxfImportOptions Options(JsonObject a)
  {
    var viewId = (string?)a["viewId"] ?? throw new CommandException("A DXF is imported into a view.");
    var unit = a["units"] is JsonValue u && u.TryGetValue<double>(out var number) && number > 0 ? (double?)number
      : a["units"] is JsonValue ut && ut.TryGetValue<string>(out var word) && word != "auto"
        ? DxfUnits.Factor(word) ?? throw new CommandException($"„{word}” is not a unit (mm, cm, m, in, ft).")
        : null;
    double? scaleArg = Json.Number(a["scale"]);
    var gross = scaleArg ?? 1;
    if (gross <= 0) throw new CommandException("The scale factor must be positive.");
    // The arguments the request gave, kept with the options as they were said.
    var said = new JsonObject();
    foreach (var key in new[] {
      "units", "at", "rotation", "flip", "scale", "layers", "layerPrefix", "texts", "hatches",
      "dimensions", "joinDimensions", "map", "blocks"
    }) if (a[key] is { } node) said[key] = node.DeepClone();
    return new DxfImportOptions(
      viewId,
      unit,
      Args.PointOf(a["at"]),
      Json.Number(a["rotation"]) ?? 0,
      a["flip"] is JsonValue f && f.TryGetValue<bool>(out var mirrored) ? mirrored : null,
      gross,
      a["layers"] is JsonArray ls
        ? ls.Select(x => (string?)x).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase) : null,
      ((string?)a["layerPrefix"])?.Trim() is { Length: > 0 } pre ? pre : null,
      Flag(a["texts"], true),
      Flag(a["hatches"], true),
      (string?)a["dimensions"] is ("native" or "geometry" or "skip") and var d ? d! : "native",
      Flag(a["link"], false) || (string?)a["linkId"] is not null,
      (string?)a["linkId"],
      (string?)a["path"],
      said,
      Flag(a["joinDimensions"], true),
      Flag(a["map"], false),
      (string?)a["blocks"] == "symbols");
  }

  /// <summary>A boolean argument, or <paramref name="d"/> when it is missing or not a boolean.</summary>
  internal static bool Flag(JsonNode? x, bool d)
    => x is JsonValue v && v.TryGetValue<bool>(out var b) ? b : d;

  /// <summary>Whether a drawing lands mirrored in the view: when the view looks along the
  /// negative side of its main axis. A view without a look direction is never mirrored.</summary>
  public static bool FlipFor(Entity view)
  {
    if (Views.Look(view) is not Vec2 look) return false;
    var along = Math.Abs(look.X) >= Math.Abs(look.Y) ? look.X : look.Y;
    return along < 0;
  }

  // How deep inserts may nest inside blocks.
  private const int MaxDepth = 32;

  // The most entities one file may bring into the view.
  public const int MaxPlaced = 2_000_000;

  /// <summary>One unfolded entity, with the frame its coordinates have to be mapped in (the
  /// drawing's frame with the blocks' ones on top) and the layer and colour it draws on — those
  /// of the insert for what is inside a block sitting on its layer (0) or colour (ByBlock).</summary>
  public readonly record struct Placed(DxfEntity Entity, Affine Frame, string Layer, string? Color);

  /// <summary>The entities a walk may still yield: one budget from the first chain of blocks to
  /// the last.</summary>
  private sealed class Budget { public int Left = MaxPlaced; }

  /// <summary>Every drawn entity of a drawing (and of the blocks inserted), placed by
  /// <paramref name="root"/>, the outermost frame — what <c>dxfInfo</c> and <c>importDxf</c>
  /// both walk, in the same order. An insert of a block already in its own chain is not
  /// followed. The walk is counted first (<c>Precount</c>) and refused over 2,000,000 entities;
  /// what it then yields spends one budget, so it stops there whatever order the entities and
  /// the inserts come in.</summary>
  public static IEnumerable<Placed> Walk(DxfDocument doc, Affine root)
    => Walk(doc, doc.Entities, root, null, null, new Stack<string>(), null);

  private static IEnumerable<Placed> Walk(
    DxfDocument doc, List<DxfEntity> entities, Affine frame,
    string? blockLayer, string? blockColor, Stack<string> stack, Budget? budget = null)
  {
    // Only the outermost call of a walk precounts and makes the budget; the nested calls share the
    // budget passed down.
    if (budget == null)
    {
      Precount(doc, entities, stack);
      budget = new Budget();
    }
    foreach (var e in entities)
    {
      // An entity on layer 0 inside a block takes the insert's layer; at the top level blockLayer
      // is null and layer 0 stays layer 0.
      var layer = e.Layer == "0" && blockLayer != null ? blockLayer : e.Layer;
      var color = e.ByBlock ? blockColor : e.Color;
      if (e is DxfInsert ins)
      {
        // The values an insert shows: one text entity each, in the frame the insert sits in.
        foreach (var attrib in ins.Attribs)
        {
          // Every attribute spends one entity of the budget, the same way the precount counts it,
          // so the two agree on where the ceiling falls.
          Spend(budget, stack, ins.Block);
          yield return new Placed(attrib, frame,
            attrib.Layer == "0" && blockLayer != null ? blockLayer : attrib.Layer,
            attrib.ByBlock ? color : attrib.Color);
        }
        // The depth check is on the stack before the push, so chains up to 33 blocks deep are
        // still followed.
        if (doc.Blocks.TryGetValue(ins.Block, out var block) && !stack.Contains(ins.Block) && stack.Count <= MaxDepth)
        {
          stack.Push(ins.Block);
          var turn = Affine.Rotate(ins.RotationDeg);
          for (var r = 0; r < ins.Rows; r++)
            for (var c = 0; c < ins.Cols; c++)
            {
              // Array cells are spaced along the insert's own rotated axes, then the whole cell is
              // placed from the block's base point: base moved to the origin, scaled, turned, then
              // moved to the cell's point.
              var at = ins.At + turn.Linear(new Vec2(c * ins.ColSpacing, r * ins.RowSpacing));
              var local = Affine.Translate(-block.Base).Then(Affine.Scale(ins.Sx, ins.Sy))
                .Then(turn).Then(Affine.Translate(at));
              // The block's local frame is applied first and the outer frame last, so nested
              // blocks compose from the inside out.
              var inner = local.Then(frame);
              foreach (var p in Walk(doc, block.Entities, inner, layer, color, stack, budget)) yield return p;
            }
          stack.Pop();
        }
      }
      else
      {
        Spend(budget, stack, null);
        yield return new Placed(e, frame, layer, color);
      }
    }
  }

  // Counts what the walk will yield — an insert as its attributes plus its block's content for
  // every cell of its array, a block inside its own chain as nothing — and refuses a drawing
  // over the ceiling before anything is walked. A block's count is kept and reused for every
  // insert of it.
  private static void Precount(DxfDocument doc, List<DxfEntity> entities, Stack<string> stack)
  {
    var memo = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
    // Seeded with the chain the walk starts inside, so a block that inserts its own caller counts
    // as nothing here, just as the walk does not follow it.
    var visiting = new HashSet<string>(stack, StringComparer.OrdinalIgnoreCase);
    long Of(List<DxfEntity> list)
    {
      long total = 0;
      foreach (var e in list)
      {
        // Every running total is clamped at one past the ceiling, so sums of large blocks stay in
        // range and a count over the ceiling reads as exactly 2,000,001.
        total = Math.Min(total + (e is DxfInsert ins ? Insert(ins) : 1), MaxPlaced + 1L);
        if (total > MaxPlaced) break;
      }
      return total;
    }
    long Insert(DxfInsert ins)
    {
      long self = ins.Attribs.Count;
      // A missing block or one already being counted adds only its attributes, the same rule the
      // walk applies when it does not follow such an insert.
      if (!doc.Blocks.TryGetValue(ins.Block, out var block) || visiting.Contains(ins.Block)) return self;
      if (!memo.TryGetValue(ins.Block, out var inside))
      {
        visiting.Add(ins.Block);
        inside = Of(block.Entities);
        visiting.Remove(ins.Block);
        memo[ins.Block] = inside;
      }
      long cells = (long)ins.Rows * ins.Cols;
      // A block that yields nothing costs only its attributes, and the division is skipped so it
      // never divides by zero. When cells × inside would pass the ceiling, the division test
      // catches it first, so the long product never overflows: with a ceiling of 2,000,001 and
      // 1,000 entities inside, more than 2,000 cells is already refused.
      return inside == 0 ? self : Math.Min(self + (cells > (MaxPlaced + 1L) / inside ? MaxPlaced + 1L : cells * inside), MaxPlaced + 1L);
    }
    long total = 0;
    foreach (var e in entities)
    {
      total = Math.Min(total + (e is DxfInsert i ? Insert(i) : 1), MaxPlaced + 1L);
      // The block named in the refusal is the insert that pushed the count over, else the
      // outermost block of the chain the walk started in (the bottom of the stack).
      if (total > MaxPlaced) Refuse(e is DxfInsert x ? x.Block : stack.Count > 0 ? stack.ToArray()[^1] : null);
    }
  }

  private static void Spend(Budget budget, Stack<string> stack, string? block)
  {
    // Budget.Left may drop to -1 here; the walk throws on the first entity past 2,000,000, not on
    // the last one allowed.
    if (--budget.Left >= 0) return;
    Refuse(block ?? (stack.Count > 0 ? stack.ToArray()[^1] : null));
  }

  private static void Refuse(string? name)
    => throw new CommandException(name != null
      ? $"The drawing unfolds into more than 2,000,000 entities through its block „{name}” (blocks inserted inside blocks, or an array insert), more than Zensaren brings in at once. Purge or explode what is not needed in the CAD program, then import it again."
      : "The drawing has more than 2,000,000 entities, more than Zensaren brings in at once. Split it, or purge what is not needed in the CAD program, then import it again.");

  /// <summary>The points an entity in its own coordinates reaches — the extents are taken from
  /// these (a circle by the corners of its bounding square, curves by their points).</summary>
  private static IEnumerable<Vec2> Reach(DxfEntity e) => e switch
  {
    DxfLine l => new[] { l.A, l.B },
    DxfPolyline p => DxfCurves.Polyline(p.Vertices, p.Closed),
    DxfCircle c => new[] { c.C - new Vec2(c.R, c.R), c.C + new Vec2(c.R, c.R) },
    DxfArc a => DxfCurves.Arc(a.C, a.R, a.StartDeg, a.EndDeg),
    DxfEllipse el => DxfCurves.Ellipse(el.C, el.Major, el.Ratio, el.Start, el.End),
    DxfSpline sp => DxfCurves.Spline(sp.Degree, sp.Knots, sp.Controls, sp.Weights, sp.Fits),
    DxfText t => new[] { t.At },
    DxfHatch h => h.Loops.SelectMany(l => l),
    DxfSolid s => s.Pts,
    DxfDimension d => new[] { d.P13, d.P14, d.DefPoint },
    DxfLeader l => l.Pts,
    _ => []
  };

  /// <summary>The extents of a drawing's drawn geometry in its own units, or none when nothing
  /// finite is drawn.</summary>
  public static (Vec2 Min, Vec2 Max)? Extents(DxfDocument doc)
  {
    var (x0, y0, x1, y1) = (double.PositiveInfinity, double.PositiveInfinity, double.NegativeInfinity, double.NegativeInfinity);
    foreach (var p in Walk(doc, Affine.Identity))
      foreach (var v in Reach(p.Entity))
      {
        var w = p.Frame.Apply(v);
        if (double.IsFinite(w.X) && double.IsFinite(w.Y))
        { x0 = Math.Min(x0, w.X); y0 = Math.Min(y0, w.Y); x1 = Math.Max(x1, w.X); y1 = Math.Max(y1, w.Y); }
      }
    return x0 <= x1 ? (new Vec2(x0, y0), new Vec2(x1, y1)) : null;
  }

  /// <summary>The unit the file's geometry is in, and whether that is a guess: the header's unit,
  /// unless the drawn size disputes it (the header's unit making it smaller than one metre while
  /// a guess out of the size does not); without a header unit, a guess out of the size.</summary>
  public static (double Factor, bool Guessed) Units(DxfDocument doc)
    => Units(doc, Extents(doc));

  private static (double Factor, bool Guessed) Units(DxfDocument doc, (Vec2 Min, Vec2 Max)? ext)
  {
    // An empty drawing has size 0, and the header's unit is then always kept.
    var size = ext is var (min, max) ? Math.Max(max.X - min.X, max.Y - min.Y) : 0;
    var guess = DxfUnits.Guess(size);
    if (doc.UnitFactor is not { } drawn) return (guess, true);
    // The header's unit is kept unless it makes the drawing smaller than one metre while the
    // guessed unit does not. For example, 5,000 drawn units with a header of metres is 5,000 m and
    // kept; with a header of millimetres it is 5 m and kept; a header saying 0.0001 would make it
    // 0.5 m, so a guess that gives at least 1 m wins.
    if (size <= 0 || size * drawn >= 1 || guess == drawn || size * guess < 1) return (drawn, false);
    return (guess, true);
  }

  // The largest extent, in metres, a drawing in map coordinates is taken for.
  private const double MapSize = 10000;

  /// <summary>The unit a file whose coordinates are the map's draws in — the header's unit when
  /// it reads as a map, else metres — or none when the drawing does not look like a map.</summary>
  public static double? MapUnits(DxfDocument doc) => MapUnits(doc, Extents(doc));

  private static double? MapUnits(DxfDocument doc, (Vec2 Min, Vec2 Max)? ext)
  {
    if (ext is not var (min, max)) return null;
    var size = Math.Max(max.X - min.X, max.Y - min.Y);
    // A drawing is taken for a map only when its whole span is at most 10,000 m and its lower-left
    // corner looks like map coordinates.
    bool Map(double f) => size * f <= MapSize
      && GeoRef.LooksLikeMap(new[] { (min.X * f, min.Y * f) });
    // The header's unit is tried first; metres are the fallback when the header is missing or does
    // not read as a map.
    if (doc.UnitFactor is { } drawn && Map(drawn)) return drawn;
    if (!Map(1)) return null;
    return 1;
  }

  /// <summary>What a drawing is before it lands in a view: its version, its unit and whether it
  /// was guessed, its extents, the entities it draws by kind and the ones not supported, the
  /// layers it carries (colour, visibility, lock, count, line type), its number of blocks, the
  /// view it would land in, and whether its coordinates look like a map's.</summary>
  public static JsonObject Info(IModelView m, DxfDocument doc, string? viewId)
  {
    var ext = Extents(doc);
    var (factor, guessed) = Units(doc, ext);
    var dropped = MapUnits(doc, ext);
    var counts = new Dictionary<string, int>();
    var other = new Dictionary<string, int>();
    // Layer names compare without case.
    var inUse = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    foreach (var p in Walk(doc, Affine.Identity))
    {
      if (p.Entity is DxfOther o) other[o.Type] = other.GetValueOrDefault(o.Type) + 1;
      else
      {
        counts[p.Entity switch
        {
          DxfLine => "lines",
          DxfPolyline => "polylines",
          DxfCircle => "circles",
          DxfArc => "arcs",
          DxfEllipse => "ellipses",
          DxfSpline => "splines",
          DxfText => "texts",
          DxfHatch => "hatches",
          DxfSolid => "solids",
          DxfDimension => "dimensions",
          DxfLeader => "leaders",
          _ => "other"
        }] = counts.GetValueOrDefault(p.Entity switch
        {
          DxfLine => "lines",
          DxfPolyline => "polylines",
          DxfCircle => "circles",
          DxfArc => "arcs",
          DxfEllipse => "ellipses",
          DxfSpline => "splines",
          DxfText => "texts",
          DxfHatch => "hatches",
          DxfSolid => "solids",
          DxfDimension => "dimensions",
          DxfLeader => "leaders",
          _ => "other"
        }) + 1;
        inUse[p.Layer] = inUse.GetValueOrDefault(p.Layer) + 1;
      }
    }
    var layers = new JsonArray();
    foreach (var name in inUse.Keys.Concat(doc.Layers.Keys).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
    {
      var l = doc.Layers.GetValueOrDefault(name);
      layers.Add(new JsonObject {
        ["name"] = name,
        ["color"] = l?.Color ?? "#18181b",
        ["visible"] = l?.Visible ?? true,
        ["locked"] = l?.Locked ?? false,
        ["count"] = inUse.GetValueOrDefault(name),
        ["lineType"] = DxfCurves.LineType(l?.LineType, l == null ? null : doc.LineTypes.GetValueOrDefault(l.LineType))
      });
    }
    var view = viewId != null ? Views.Find(m, viewId) : null;
    return new JsonObject
    {
      ["version"] = doc.Version,
      ["units"] = new JsonObject { ["factor"] = factor, ["name"] = DxfUnits.Name(factor), ["guessed"] = guessed },
      ["extents"] = ext is var (min, max) ? new JsonObject
      {
        ["min"] = new JsonArray((JsonNode?)min.X, min.Y), ["max"] = new JsonArray((JsonNode?)max.X, max.Y)
      } : null,
      ["counts"] = new JsonObject(counts.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value))),
      ["unsupported"] = new JsonObject(other.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value))),
      ["layers"] = layers,
      ["blocks"] = doc.Blocks.Count,
      ["view"] = view == null ? null : new JsonObject {
        ["kind"] = view.Str("kind") ?? "plan", ["scale"] = view.NumOrNull("scale") ?? 100, ["flip"] = FlipFor(view)
      },
      ["map"] = new JsonObject
      {
        ["likely"] = dropped != null,
        ["units"] = DxfUnits.Name(dropped ?? 1),
        ["georeferenced"] = GeoRef.Georeferenced(m),
        ["crs"] = Location.Crs(m)
      }
    };
  }

  /// <summary>The frame of a drawing whose coordinates are the map's (eastings and northings) in
  /// the unit <paramref name="factor"/> says: a model not georeferenced yet is first tied to the
  /// map at the drawing's lower-left corner; the drawing then lands by the model's own map-to-plan
  /// axes. Only a plan takes such a drawing; rotation and mirroring are not applied.</summary>
  private static Affine MapFrame(ICommandContext ctx, DxfDocument doc, Entity view, double factor)
  {
    if (view.Str("kind") is not (null or "plan"))
      throw new CommandException("A drawing in map coordinates goes into a plan.");
    if (!GeoRef.Georeferenced(ctx.Model))
    {
      static double R(double v) => Math.Round(v);
      var ext = Extents(doc) ?? throw new CommandException("The drawing is empty.");
      // The tie is made at the drawing's lower-left corner in metres, rounded to whole metres, so
      // the project's origin does not carry sub-metre noise.
      double x = ext.Min.X * factor, y = ext.Min.Y * factor;
      if (!GeoRef.LooksLikeMap([(x, y)]))
        throw new CommandException("The drawing's coordinates are not a map's (eastings and northings): place it by its origin instead, or tie the project to the map first (Manage → Location).");
      // The project's coordinate system, when it has one, is kept; otherwise one is guessed from
      // that corner.
      Location.Georeference(ctx, Location.Crs(ctx.Model) ?? GeoRef.Guess([(x, y)]), R(x), R(y));
    }
    // The plan frame: the model's map axes, times the drawing's unit.
    var at = GeoRef.ToPlan(ctx.Model, 0, 0);
    var east = GeoRef.ToPlan(ctx.Model, 1, 0) - at;
    var north = GeoRef.ToPlan(ctx.Model, 0, 1) - at;
    // The columns are the plan images of one metre east and one metre north, so any rotation or
    // mirror in the model's georeference carries into the frame.
    var frame = new Affine(east.X, north.X, east.Y, north.Y, at.X, at.Y);
    // The drawing's unit is applied before the map frame, since the map axes are in metres.
    return Affine.Scale(factor, factor).Then(frame);
  }

  /// <summary>Imports one DXF file into a view, laid out by <paramref name="o"/>: lines,
  /// polylines, arcs, circles, ellipses, splines, leaders, hatches, solids, texts and dimensions
  /// become the view's own drafting, each on a layer named after the file's (existing ones
  /// reused, missing ones added), blocks unfolded in place or, when asked, placed as symbols
  /// (<see cref="BlockSymbols"/>). Hatch patterns are taken by their known names, or registered
  /// from their line families. Entities it cannot bring are counted per type under
  /// <c>skipped</c>. Returns what was made, the new layers and patterns, and the unit used.</summary>
  public static JsonObject Import(ICommandContext ctx, DxfDocument doc, DxfImportOptions o, string fileName)
  {
    var view = Views.Find(ctx.Model, o.ViewId) ?? throw new CommandException("There is no such view.");
    if (view.Str("kind") == "3d") throw new CommandException("A DXF is imported into a plan, a section or an elevation.");
    var (factor, guessed) = o.UnitFactor is { } u ? (u, false)
      : o.Map ? MapUnits(doc) is { } m ? (m, false) : (1d, false) : Units(doc);
    // Map drawings are never mirrored, whatever the flip argument says.
    bool flip = !o.Map && (o.Flip ?? FlipFor(view));
    var frame = o.Map ? MapFrame(ctx, doc, view, factor)
      : Affine.Scale(flip ? -factor * o.Scale : factor * o.Scale, factor * o.Scale)
      .Then(Affine.Rotate(o.RotationDeg)).Then(Affine.Translate(o.At));

    // A link, when asked: a refresh first removes what the link brought before.
    Entity? link = null;
    if (o.Link)
    {
      if (o.LinkId != null)
      {
        link = Links.Require(ctx.Model, o.LinkId);
        // A refresh removes what the link brought earlier before drawing again, so a re-import
        // does not duplicate shapes.
        Links.RemoveElements(ctx, link.Id);
      }
      else link = Links.Create(ctx, "dxf", fileName, o.Path, o.Raw, view.Id);
    }
    // An import that is not a link is recorded as one, and what it makes carries its id.
    var importId = link == null ? Underlays3d.Record(ctx, fileName, view.Id) : null;
    var run = new Run(ctx, view, doc, o, factor, link?.Id, importId)
    {
      // Heights come in at the drawing's unit and scale.
      ZScale = factor * o.Scale
    };
    var scaleMm = (view.NumOrNull("scale") ?? 100) / 1000d;
    var total = 0;
    // Blocks placed as symbols, when asked.
    var inserts = o.BlocksAsSymbols && !o.Map ? BlockSymbols(ctx, doc, o, view, run, factor, flip, frame) : [];
    // Inserts placed as symbols are not drawn again; their attributes are.
    IEnumerable<Placed> rest = inserts.Count == 0 ? Walk(doc, frame)
      : Walk(doc, [.. doc.Entities.Where(e => !inserts.Contains(e)),
        .. doc.Entities.OfType<DxfInsert>().Where(inserts.Contains).SelectMany(i => i.Attribs)], frame, null, null, new Stack<string>());
    foreach (var p in rest)
    {
      // An entity passes the layer filter by its own layer or by the layer it draws on, so content
      // on layer 0 inside a block on a chosen layer is kept.
      if (o.Layers != null && !o.Layers.Contains(p.Entity.Layer) && !o.Layers.Contains(p.Layer)) continue;
      if (p.Entity is DxfOther other) { run.Skip(other.Type); continue; }
      // Unsupported types count as skipped, not in the total; zero-length lines and empty shapes
      // still count in the total.
      total++;
      var layer = run.Layer(p.Layer);
      var f = p.Frame;
      switch (p.Entity)
      {
        case DxfLine l when (l.B - l.A).Length > 1e-12:
          var segment = new Line(l.A, l.B);
          run.Add(Map(f, segment), layer, p.Color, run.Z(l, segment));
          break;
        case DxfLine:
          run.Skip("zero-length line");
          break;
        case DxfPolyline pl:
          foreach (var piece in PolylineShapes(pl)) run.Add(Map(f, piece), layer, p.Color, run.Z(pl, piece));
          break;
        case DxfCircle c:
          run.Add(Map(f, new Circle(c.C, c.R)), layer, p.Color);
          break;
        case DxfArc a:
          run.Add(Map(f, new Arc(a.C, a.R, a.StartDeg * Math.PI / 180, a.EndDeg * Math.PI / 180)), layer, p.Color);
          break;
        case DxfEllipse el:
          run.Add(Map(f, EllipseOf(el)), layer, p.Color);
          break;
        case DxfSpline sp:
        {
          var poly = DxfCurves.Spline(sp.Degree, sp.Knots, sp.Controls, sp.Weights, sp.Fits);
          if (poly.Count < 2) { run.Skip("empty spline"); break; }
          // A spline whose first and last points coincide counts as closed only when it has more
          // than three points, so a short degenerate curve is not turned into a polygon.
          var closed = sp.Closed || poly.Count > 3 && (poly[0] - poly[^1]).Length < 1e-9;
          // The repeated closing point is dropped because a closed Polyline closes itself.
          if (closed && (poly[0] - poly[^1]).Length < 1e-9) poly.RemoveAt(poly.Count - 1);
          run.Add(Map(f, new Polyline(poly, closed)), layer, p.Color);
          break;
        }
        case DxfText t:
          if (!o.Texts) run.Skip("text"); else Text(run, t, f, layer, p.Color, scaleMm);
          break;
        case DxfHatch h:
        {
          if (!o.Hatches) { run.Skip("hatch"); break; }
          var loops = h.Loops.Select(l => l.Select(f.Apply).ToList()).Where(l => l.Count >= 3).ToList();
          if (loops.Count == 0) { run.Skip("empty hatch"); break; }
          var (pattern, scale, angle) = run.Pattern(h, f);
          run.AddHatch(loops, pattern, scale, angle, layer, p.Color);
          break;
        }
        case DxfSolid s:
          if (!o.Hatches) run.Skip("solid");
          else run.AddHatch([s.Pts.Select(f.Apply).ToList()], "SOLID", 1, 0, layer, p.Color);
          break;
        case DxfLeader ld:
          run.Add(Map(f, new Polyline(ld.Pts, false)), layer, p.Color);
          break;
        case DxfDimension d:
          if (o.Dimensions == "skip") { run.Skip("dimension"); break; }
          // Native, where the file resolved it: a rotated (along its own direction) or an
          // aligned dimension between its two points, its line through the definition point.
          if (o.Dimensions == "native" && d.Kind is 0 or 1
            && (d.P14 - d.P13).Length > 1e-9)
            run.AddDimension(f.Apply(d.P13), f.Apply(d.P14), f.Apply(d.DefPoint),
              d.Kind == 0
                ? (Vec2?)f.Linear(new Vec2(Math.Cos(d.RotationDeg * Math.PI / 180), Math.Sin(d.RotationDeg * Math.PI / 180))).Normalized()
                : null,
              layer);
          // Otherwise the file's own drawing of it: its block unfolded on the dimension's own
          // layer, colour and frame.
          else if (d.Block is { } name && doc.Blocks.TryGetValue(name, out var anon))
          {
            // The dimension's block is walked with a new stack and without the outer budget, so
            // its content is not charged against the ceiling.
            foreach (var x in Walk(doc, anon.Entities, f, p.Layer, p.Color, new Stack<string>()))
            {
              var ln = run.Layer(x.Layer);
              switch (x.Entity)
              {
                case DxfLine l when (l.B - l.A).Length > 1e-12:
                  var stroke = new Line(l.A, l.B);
                  run.Add(Map(x.Frame, stroke), ln, x.Color, run.Z(l, stroke));
                  break;
                case DxfPolyline pl:
                  foreach (var piece in PolylineShapes(pl)) run.Add(Map(x.Frame, piece), ln, x.Color, run.Z(pl, piece));
                  break;
                case DxfArc a:
                  run.Add(Map(x.Frame, new Arc(a.C, a.R, a.StartDeg * Math.PI / 180, a.EndDeg * Math.PI / 180)), ln, x.Color);
                  break;
                case DxfCircle c:
                  run.Add(Map(x.Frame, new Circle(c.C, c.R)), ln, x.Color);
                  break;
                case DxfSolid s:
                  run.AddHatch([s.Pts.Select(x.Frame.Apply).ToList()], "SOLID", 1, 0, ln, x.Color);
                  break;
                case DxfText t:
                  if (o.Texts) Text(run, t, x.Frame, ln, x.Color, scaleMm);
                  break;
              }
            }
            // A dimension drawn from its block counts once, whatever its block held.
            run.Dimensions++;
          }
          else run.Skip($"dimension (kind {d.Kind})");
          break;
        default:
          run.Skip(p.Entity.GetType().Name);
          break;
      }
    }
    run.Finish();
    return new JsonObject
    {
      ["file"] = fileName,
      ["entities"] = total,
      ["shapes"] = run.Shapes,
      ["hatches"] = run.Hatches,
      ["texts"] = run.Texts,
      ["dimensions"] = run.Dimensions,
      ["dimensionStrings"] = run.DimensionStrings,
      ["layers"] = new JsonArray(run.NewLayers.Keys.Select(x => (JsonNode?)x).ToArray()),
      ["patterns"] = new JsonArray(run.NewPatterns.Select(x => (JsonNode?)x.Name).ToArray()),
      ["skipped"] = new JsonObject(run.Skipped.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value))),
      ["units"] = DxfUnits.Name(factor),
      ["unitsGuessed"] = guessed,
      ["flipped"] = flip,
      ["linkId"] = link?.Id,
      ["importId"] = importId,
      ["symbols"] = run.Symbols,
      ["instances"] = run.Instances
    };
  }

  /// <summary>Places the drawing's top-level inserts as symbol instances: each block's geometry
  /// (dimensions left out) is drawn once at the drawing's scale, captured into a symbol
  /// definition and removed again; a symbol of the same name and definition already in the
  /// project is reused, else one is created (counted in <c>run.Symbols</c>). Every insert — every
  /// cell of an array insert — becomes an instance at its point, angle, scale and mirror
  /// (counted in <c>run.Instances</c>). Inserts with a non-uniform or zero scale, on a layer not
  /// asked for, or of a block that captured nothing are left to be drawn as they are. Returns
  /// the inserts placed this way.</summary>
  private static HashSet<DxfEntity> BlockSymbols(ICommandContext ctx, DxfDocument doc, DxfImportOptions o, Entity view,
    Run run, double factor, bool flip, Affine root)
  {
    var handled = new HashSet<DxfEntity>();
    var names = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
    var gross = factor * o.Scale;
    foreach (var ins in doc.Entities.OfType<DxfInsert>())
    {
      // Only the insert's own layer is checked here; an insert not picked is left to the walk,
      // which may still draw its contents by their own layers.
      if (o.Layers != null && !o.Layers.Contains(ins.Layer)) continue;
      if (!doc.Blocks.TryGetValue(ins.Block, out var block)
        || Math.Abs(Math.Abs(ins.Sx) - Math.Abs(ins.Sy)) > 1e-9 * Math.Max(1, Math.Abs(ins.Sx))
        || Math.Abs(ins.Sx) < 1e-12) continue;
      // A block is captured once per import; later inserts reuse its id or its null, so a block
      // that captured nothing is never tried again.
      if (!names.TryGetValue(ins.Block, out var id))
      {
        // The block drawn and captured: what it makes becomes the symbol's parts. The counts
        // are put back, the capture is not part of the import's report.
        var mark = (run.Shapes, run.Hatches, run.Texts);
        run.Capture = [];
        // The capture is at the drawing's unit and scale, but without the view's rotation, mirror
        // and placement; the instance carries those.
        var localFrame = Affine.Translate(-block.Base).Then(Affine.Scale(gross, gross));
        foreach (var p in Walk(doc, block.Entities, localFrame, ins.Layer, ins.Color, new Stack<string>([ins.Block])))
          if (p.Entity is not DxfDimension) run.EmitBasic(p);
        var children = run.Capture.Select(x => ctx.Model.Get(x)).OfType<Entity>().ToList();
        run.Capture = null;
        (run.Shapes, run.Hatches, run.Texts) = mark;
        id = null;
        if (children.Count > 0)
        {
          var (parts, points) = SymbolInstances.ItemsOf(ctx.Model, view, children, default, 0, true);
          foreach (var x in children) ctx.Remove(x.Id);
          if (parts.Count > 0)
          {
            // The definition goes through its JSON form and back, so the comparison with an
            // existing symbol below is done on the same normalised form.
            var def = SymbolDef.Parse(new SymbolDef("model", "other", parts, points, $"Block {ins.Block} of a DXF", null).ToJson())!;
            var existing = ctx.Model.OfClass("ZensarenSymbol").FirstOrDefault(e =>
              e.Name.Equals(ins.Block, StringComparison.OrdinalIgnoreCase)
              && SymbolDef.From(e.Attrs["def"]) is { } found
              && JsonNode.DeepEquals(found.ToJson(), def.ToJson()));
            id = (existing ?? Symbols.Create(ctx, ins.Block, def)).Id;
            // Counted only when the definition is new.
            if (existing == null) run.Symbols++;
          }
        }
        names[ins.Block] = id;
      }
      if (id == null) continue;
      // The instance's mirror: the view's flip and the sign of each of the insert's scales;
      // mirrored on both axes it is a half turn instead.
      var along = (flip ? -1 : 1) * Math.Sign(ins.Sx);
      var across = Math.Sign(ins.Sy);
      // Under a view flip the insert's own rotation is negated, because mirroring on X reverses
      // the sense of angles.
      var angle = o.RotationDeg + (flip ? -ins.RotationDeg : ins.RotationDeg)
        + (along < 0 && across < 0 ? 180 : 0);
      var axis = Affine.Rotate(ins.RotationDeg);
      // An instance for every cell of an array insert, spaced along the insert's own axes.
      for (var r = 0; r < Math.Max(1, ins.Rows); r++)
        for (var c = 0; c < Math.Max(1, ins.Cols); c++)
        {
          // Only the insertion point passes through the root frame; the angle, scale and mirror
          // are set apart on the instance.
          var at = root.Apply(ins.At + axis.Linear(new Vec2(c * ins.ColSpacing, r * ins.RowSpacing)));
          var at_ = new JsonObject {
            ["symbolId"] = id, ["viewId"] = view.Id, ["at"] = new JsonArray(
              (JsonNode?)Math.Round(at.X, 9), Math.Round(at.Y, 9)),
            ["angle"] = Math.Round((angle % 360 + 360) % 360, 9), ["layer"] = run.Layer(ins.Layer), ["dxf"] = true
          };
          // The symbol is captured at the drawing's scale, so the instance's scale is only the
          // insert's own magnitude, written when it is not 1.
          if (Math.Abs(Math.Abs(ins.Sx) - 1) > 1e-9) at_["scale"] = Math.Abs(ins.Sx);
          if (along < 0 && across > 0) at_["flipX"] = true;
          if (along > 0 && across < 0) at_["flipY"] = true;
          if (ins.Color != null) at_["color"] = ins.Color;
          run.PutInstance(new Entity(ctx.NewId(), "IfcAnnotation", ins.Block, at_, "SYMBOL"));
        }
      handled.Add(ins);
    }
    return handled;
  }

  private static void Text(Run run, DxfText t, Affine f, string layer, string? color, double scaleMm)
  {
    var right = new Vec2(Math.Cos(t.RotationDeg * Math.PI / 180), Math.Sin(t.RotationDeg * Math.PI / 180));
    var up = right.Perp;
    var width = DxfImport.TextWidth(t.Value, t.Height);
    // Alignment point → lower-left corner of the text in the drawing's own coordinates.
    var corner = t.At - right * (t.HAlign == 1 ? width / 2 : t.HAlign == 2 ? width : 0)
      - up * (t.VAlign == 2 ? t.Height / 2 : t.VAlign == 3 ? t.Height : 0);
    // The text is placed by its middle because the middle maps cleanly under any frame; the corner
    // is then rebuilt below at the mapped height.
    var middle = f.Apply(corner + right * (width / 2) + up * (t.Height / 2));
    var axis = f.Linear(right);
    var angle = Math.Atan2(axis.Y, axis.X) * 180 / Math.PI;
    // The angle is kept in (-90°, 90°], so a mirrored or upside-down text is turned to read left
    // to right: for example 170° becomes -10°.
    if (angle > 90 + 1e-9 || angle <= -90 + 1e-9) angle += angle > 0 ? -180 : 180;
    var height = t.Height * f.Factor;
    var d = new Vec2(Math.Cos(angle * Math.PI / 180), Math.Sin(angle * Math.PI / 180));
    var start = middle - d * (DxfImport.TextWidth(t.Value, height) / 2) - d.Perp * (height / 2);
    // The text height is given on the sheet, in millimetres: for example a 0.25 m text at a 1:100
    // view is 250 mm.
    run.AddText(start, t.Value, height / scaleMm, angle, layer, color);
  }

  /// <summary>Approximate width of a text line of height <paramref name="h"/>, for placing it by
  /// its alignment point; an empty text measures as an "x".</summary>
  private static double TextWidth(string value, double h)
    => TextMeasure.Width(value.Length == 0 ? "x" : value, h, null);

  /// <summary>The shapes a DXF polyline becomes: without bulges one polyline (a line for two
  /// points), else its straight runs as lines and polylines and each bulged segment as an arc.
  /// Coincident vertices are dropped.</summary>
  public static List<Shape> PolylineShapes(DxfPolyline p)
  {
    var vertices = p.Vertices;
    var count = vertices.Count;
    var segments = p.Closed ? count : count - 1;
    // Without bulges the polyline stays one shape; a single bulge splits it into straight runs and
    // arcs.
    if (vertices.All(v => Math.Abs(v.Item2) < 1e-12))
    {
      var pts = Dedupe(vertices.Select(v => v.Item1).ToList(), p.Closed);
      if (pts.Count < 2) return [];
      if (pts.Count == 2 && !p.Closed) return [new Line(pts[0], pts[1])];
      return [new Polyline(pts, p.Closed && pts.Count >= 3)];
    }
    var shapes = new List<Shape>();
    var run = new List<Vec2> { vertices[0].Item1 };
    void Flush()
    {
      var q = Dedupe(run, false);
      if (q.Count == 2) shapes.Add(new Line(q[0], q[1]));
      else if (q.Count > 2) shapes.Add(new Polyline(q, false));
      run = [];
    }
    for (var i = 0; i < segments; i++)
    {
      var from = vertices[i];
      // The modulo closes a closed polyline back to its first vertex.
      var to = vertices[(i + 1) % count];
      // A segment between coincident vertices is dropped together with its bulge.
      if ((to.Item1 - from.Item1).Length < 1e-12) continue;
      if (Math.Abs(from.Item2) < 1e-12)
      {
        if (run.Count == 0) run.Add(from.Item1);
        run.Add(to.Item1);
      }
      else
      {
        Flush();
        var (centre, radius, startDeg, endDeg) = DxfCurves.BulgeArc(from.Item1, to.Item1, from.Item2);
        shapes.Add(new Arc(centre, radius, startDeg * Math.PI / 180, endDeg * Math.PI / 180));
        // The next straight run starts at the arc's end so it stays joined to it.
        run = [to.Item1];
      }
    }
    Flush();
    return shapes;
  }

  /// <summary>The heights of a polyline without bulges, following the vertices the dedup of
  /// <see cref="PolylineShapes"/> keeps; none when the heights do not match the vertices or the
  /// polyline has bulges.</summary>
  private static List<double>? DedupeHeights(DxfPolyline p)
  {
    var zs = p.Zs;
    if (zs == null || zs.Count != p.Vertices.Count || p.Vertices.Any(v => Math.Abs(v.Item2) >= 1e-12)) return null;
    var pts = new List<Vec2>();
    var heights = new List<double>();
    for (var i = 0; i < zs.Count; i++)
    {
      // The same coincident points as Dedupe in PolylineShapes are dropped here, so the heights
      // stay in step with the kept vertices.
      if (pts.Count != 0 && (pts[^1] - p.Vertices[i].Item1).Length <= 1e-12) continue;
      pts.Add(p.Vertices[i].Item1);
      heights.Add(zs[i]);
    }
    // A closed ring that repeats its first point drops the last height, as the vertices drop their
    // closing point.
    if (p.Closed && pts.Count > 2 && (pts[0] - pts[^1]).Length <= 1e-12) heights.RemoveAt(heights.Count - 1);
    return heights;
  }

  private static Ellipse EllipseOf(DxfEllipse el)
  {
    var sweep = el.End - el.Start;
    // A sweep of zero or of a full turn is taken as a whole ellipse, with start and end 0.
    var whole = Math.Abs(sweep) < 1e-9 || Math.Abs(Math.Abs(sweep) - 2 * Math.PI) < 1e-9;
    return new Ellipse(el.C, el.Major, el.Ratio, whole ? 0 : Geo.NormAngle(el.Start), whole ? 0 : Geo.NormAngle(el.End));
  }

  private static List<Vec2> Dedupe(List<Vec2> pts, bool closed) => Polyline2.Dedupe(pts, closed, 1e-12);

  /// <summary>A shape mapped by a frame: circles, arcs and ellipses stay what they are under a
  /// uniform frame (their sense turned when it mirrors), and become polylines under any
  /// other.</summary>
  public static Shape Map(Affine f, Shape s)
  {
    switch (s)
    {
      case Circle c when f.Uniform:
        return new Circle(f.Apply(c.C), c.R * f.Factor);
      case Arc a when f.Uniform:
        var centre = f.Apply(a.C);
        var first = f.Apply(a.At(a.Start));
        var last = f.Apply(a.At(a.End));
        var start = Math.Atan2(first.Y - centre.Y, first.X - centre.X);
        var end = Math.Atan2(last.Y - centre.Y, last.X - centre.X);
        // A mirror reverses the direction of the sweep, so start and end swap to keep the same
        // piece of the arc.
        return f.Flips
          ? new Arc(centre, a.R * f.Factor, Geo.NormAngle(end), Geo.NormAngle(start))
          : new Arc(centre, a.R * f.Factor, Geo.NormAngle(start), Geo.NormAngle(end));
      case Ellipse e when f.Uniform:
        var middle = f.Apply(e.C);
        var major = f.Apply(e.C + e.M) - middle;
        return f.Flips
          ? new Ellipse(middle, major * -1, e.Ratio, e.Whole ? 0 : Geo.NormAngle(Math.PI - e.End), e.Whole ? 0 : Geo.NormAngle(Math.PI - e.Start))
          : e with { C = middle, M = major };
      case Circle or Arc or Ellipse:
        // Under a non-uniform frame a curve becomes a polyline; the closing point repeated for
        // closed curves is dropped.
        var pts = Geo.Polylines(s, 0)[0].Select(f.Apply).ToList();
        var closed = s is Circle || s is Ellipse { Whole: true };
        if (closed) pts.RemoveAt(pts.Count - 1);
        return new Polyline(pts, closed);
      default:
        return Geo.Map(s, f.Apply);
    }
  }

  private static readonly Dictionary<string, string> KnownPatterns = new(StringComparer.OrdinalIgnoreCase)
  {
    ["SOLID"] = "SOLID",
    ["ANSI31"] = "LINES45", ["ANSI32"] = "STEEL", ["ANSI37"] = "CROSS",
    ["AR-CONC"] = "CONCRETE", ["AR-B816"] = "BRICK", ["AR-BRSTD"] = "BRICK", ["BRICK"] = "BRICK",
    ["INSUL"] = "BATT", ["EARTH"] = "EARTH", ["AR-SAND"] = "GRAVEL", ["GRAVEL"] = "GRAVEL", ["DOTS"] = "GRAVEL",
    ["AR-RROOF"] = "WOOD", ["WOOD"] = "WOOD", ["NET"] = "TILES", ["GRID"] = "TILES", ["LINE"] = "HORIZONTAL"
  };

  private sealed class Namer
  {
    private readonly HashSet<string> _taken;
    private readonly Dictionary<string, int> _next;
    public Namer(IModelView m, string viewId)
    {
      _taken = Drafts.On(m, viewId).Select(x => x.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
      _next = [];
    }
    public string Next(string word)
    {
      if (!_next.TryGetValue(word, out var n))
        n = 1 + _taken.Select(x => x.StartsWith(word + " ", StringComparison.OrdinalIgnoreCase)
          && int.TryParse(x[(word.Length + 1)..], out var k) ? k : 0).DefaultIfEmpty(0).Max();
      while (!_taken.Add($"{word} {n}")) n++;
      // The next number is kept per word, so later names come without scanning the view again.
      _next[word] = n + 1;
      return $"{word} {n}";
    }
  }

  /// <summary>One import's state: the view it draws into, the layers and hatch patterns it
  /// reuses or adds, the dimensions it sets down at the end, and the counts it reports.</summary>
  private sealed class Run(ICommandContext ctx, Entity view, DxfDocument doc, DxfImportOptions o, double factor, string? linkId = null, string? importId = null)
  {
    public Dictionary<string, CadLayer> NewLayers { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<HatchPattern> NewPatterns { get; } = [];
    public Dictionary<string, int> Skipped { get; } = [];
    public int Shapes;
    public int Hatches;
    public int Texts;
    public int Dimensions;
    public int Symbols;
    public int Instances;
    public int DimensionStrings;

    private readonly Namer _names = new(ctx.Model, view.Id);
    private readonly Dictionary<string, CadLayer> _layers =
      Drafts.Layers(ctx.Model).ToDictionary(l => l.Name, StringComparer.OrdinalIgnoreCase);
    private readonly List<HatchPattern> _patterns = [.. DraftingResources.Patterns(ctx.Model)];
    private readonly double _mm = (view.NumOrNull("scale") ?? 100) / 1000.0;

    /// <summary>The ids of what is added while a block is being captured.</summary>
    public List<string>? Capture { get; set; }

    /// <summary>Adds an entity to the model, noting it for a capture in progress and tagging it
    /// with the link or the import it came with.</summary>
    private void Put(Entity e)
    {
      Capture?.Add(e.Id);
      if (linkId != null)
      {
        var attrs = e.CloneAttrs();
        attrs["linkId"] = linkId;
        e = e.With(attrs: attrs);
      }
      else if (importId != null)
      {
        var attrs = e.CloneAttrs();
        attrs["dxfImport"] = importId;
        e = e.With(attrs: attrs);
      }
      ctx.Add(e);
    }

    /// <summary>Adds a symbol instance and counts it.</summary>
    public void PutInstance(Entity e)
    {
      Put(e);
      Instances++;
    }

    /// <summary>Draws one entity of a block being captured (<see cref="Capture"/>), without
    /// heights and without counting what it skips.</summary>
    public void EmitBasic(DxfImport.Placed p)
    {
      var layer = Layer(p.Layer);
      var f = p.Frame;
      switch (p.Entity)
      {
        case DxfLine l when (l.B - l.A).Length > 1e-12:
          Add(DxfImport.Map(f, new Line(l.A, l.B)), layer, p.Color); break;
        case DxfPolyline pl:
          foreach (var piece in DxfImport.PolylineShapes(pl)) Add(DxfImport.Map(f, piece), layer, p.Color); break;
        case DxfCircle c:
          Add(DxfImport.Map(f, new Circle(c.C, c.R)), layer, p.Color); break;
        case DxfArc a:
          Add(DxfImport.Map(f, new Arc(a.C, a.R, a.StartDeg * Math.PI / 180, a.EndDeg * Math.PI / 180)), layer, p.Color); break;
        case DxfEllipse el:
          Add(DxfImport.Map(f, DxfImport.EllipseOf(el)), layer, p.Color); break;
        case DxfSpline sp:
        {
          var poly = DxfCurves.Spline(sp.Degree, sp.Knots, sp.Controls, sp.Weights, sp.Fits);
          if (poly.Count >= 2) Add(DxfImport.Map(f, new Polyline(poly, sp.Closed)), layer, p.Color);
          break;
        }
        case DxfText t when o.Texts:
          DxfImport.Text(this, t, f, layer, p.Color, _mm); break;
        case DxfHatch h when o.Hatches:
        {
          var loops = h.Loops.Select(l => l.Select(f.Apply).ToList()).Where(l => l.Count >= 3).ToList();
          if (loops.Count == 0) break;
          var (pattern, scale, angle) = Pattern(h, f);
          AddHatch(loops, pattern, scale, angle, layer, p.Color);
          break;
        }
        case DxfSolid s when o.Hatches:
          AddHatch([s.Pts.Select(f.Apply).ToList()], "SOLID", 1, 0, layer, p.Color); break;
        case DxfLeader ld:
          Add(DxfImport.Map(f, new Polyline(ld.Pts, false)), layer, p.Color); break;
      }
    }

    public void Skip(string what) => Skipped[what] = Skipped.GetValueOrDefault(what) + 1;

    /// <summary>The model's layer for a DXF layer (with the requested prefix): one already in
    /// the model as it is, else a new one made from the file's layer — its colour, weight, line
    /// type, visibility and lock — or a default one when the file does not define it.</summary>
    public string Layer(string dxfLayer)
    {
      var name = o.LayerPrefix + dxfLayer;
      // An existing layer of the same name, compared without case, is reused as it is and not
      // overwritten with the file's settings.
      if (_layers.ContainsKey(name)) return _layers[name].Name;
      var l = doc.Layers.GetValueOrDefault(dxfLayer);
      var category = l == null ? new CadLayer(name, "#18181b", 0.25, "continuous", true, false)
        : new CadLayer(name, l.Color, Math.Clamp(l.Weight, 0.05, 2), DxfCurves.LineType(l.LineType, doc.LineTypes.GetValueOrDefault(l.LineType)), l.Visible, l.Locked);
      _layers[name] = category;
      NewLayers[name] = category;
      return name;
    }

    // The factor heights are brought to the view by.
    public double ZScale = 1;

    /// <summary>The heights of a line or a polyline for the shape about to be stored, scaled by
    /// <see cref="ZScale"/>; none when they are all zero or do not match the shape.</summary>
    public IReadOnlyList<double>? Z(DxfEntity entity, Shape shape)
    {
      var heights = Heights(entity, shape);
      // Heights that are all zero come back as none, so flat drawings store no height arrays.
      return heights is { } && heights.Any(v => Math.Abs(v) > 1e-9)
        ? [.. heights.Select(v => v * ZScale)] : null;
    }

    private static IReadOnlyList<double>? Heights(DxfEntity entity, Shape shape) => entity switch
    {
      DxfLine { ZA: var a, ZB: var b } when shape is Line && (a ?? b) != null =>
        new[] { a ?? b ?? 0, b ?? a ?? 0 },
      DxfPolyline { Zs: { } zs } when shape is Polyline pl && pl.Pts.Count == zs.Count => zs,
      DxfPolyline { Zs: { } } d when DxfImport.DedupeHeights(d) is { } dz && shape is Polyline { Pts: var pts }
        && pts.Count == dz.Count => dz,
      DxfPolyline { Zs: { } zs } when shape is Line && zs.Count == 2 => zs,
      DxfPolyline { Elevation: { } v } d when shape is Polyline { Pts.Count: var n } pl
        && pl.Pts.Count == d.Vertices.Count => Enumerable.Repeat(v, n).ToList(),
      DxfPolyline { Elevation: { } v } d when shape is Line && d.Vertices.Count == 2 =>
        new[] { v, v },
      _ => null
    };

    public void Add(Shape shape, string layer, string? color, IReadOnlyList<double>? z = null)
    {
      var geom = new JsonObject { ["viewId"] = view.Id, ["layer"] = layer, ["shape"] = shape.ToJson(), ["dxf"] = true };
      if (color != null) geom["color"] = color;
      if (z is { Count: >= 2 })
        geom["heights"] = new JsonArray(z.Select(v => (JsonNode?)Math.Round(v, 4)).ToArray());
      var type = shape switch { Line => "Line", Polyline { Closed: true } => "Polygon", Polyline => "Polyline", Circle => "Circle", Arc => "Arc", _ => "Shape" };
      Put(new Entity(ctx.NewId(), "IfcAnnotation", _names.Next(type), geom, "DRAFT"));
      Shapes++;
    }

    public void AddHatch(IReadOnlyList<IReadOnlyList<Vec2>> loops, string pattern, double scale, double angle, string layer, string? color)
    {
      var geom = new JsonObject { ["viewId"] = view.Id, ["layer"] = layer, ["hatch"] = new JsonObject
      {
        ["pattern"] = pattern, ["scale"] = Math.Round(scale, 6), ["angle"] = Math.Round(angle, 4),
        ["loops"] = new JsonArray(loops.Select(l => (JsonNode?)new JsonArray(l.Select(p => (JsonNode?)new JsonArray(Math.Round(p.X, 9), Math.Round(p.Y, 9))).ToArray())).ToArray())
      }, ["dxf"] = true };
      if (color != null) geom["color"] = color;
      Put(new Entity(ctx.NewId(), "IfcAnnotation", "Hatch " + pattern, geom, "DRAFT"));
      Hatches++;
    }

    public void AddText(Vec2 at, string text, double heightMm, double angleDeg, string layer, string? color)
    {
      var geom = new JsonObject
      {
        ["viewId"] = view.Id,
        ["at"] = new JsonArray(Math.Round(at.X, 9), Math.Round(at.Y, 9)),
        ["text"] = text, ["angle"] = Math.Round(angleDeg, 4), ["layer"] = layer,
        ["overrides"] = new JsonObject { ["height"] = Math.Round(heightMm, 3) }
      };
      if (color != null) geom["overrides"]!["color"] = color;
      Put(new Entity(ctx.NewId(), "IfcAnnotation", text.Length > 24 ? text[..24] + "…" : text, geom, "TEXT"));
      Texts++;
    }

    /// <summary>A dimension the file drew, kept to be set down at the end
    /// (<see cref="PutDimensions"/>): its two measured points, the point its line passes
    /// through and, for a rotated one, the direction it measures along.</summary>
    public void AddDimension(Vec2 a, Vec2 b, Vec2 at, Vec2? dir, string layer)
    {
      var p = new JsonObject { ["viewId"] = view.Id, ["at"] = new JsonArray(at.X, at.Y), ["layer"] = layer };
      Zensaren.Drafting.Dimensions.Write(p, new[] { (a, (DimEndRef?)null), (b, (DimEndRef?)null) }, null);
      if (dir is { } d) p["dir"] = new JsonArray(d.X, d.Y);
      _dims.Add(p);
      Dimensions++;
    }

    // The dimensions brought in, set down when the import is finished.
    private readonly List<JsonObject> _dims = [];
    private const double JoinTolerance = 1e-5;

    // Sets the dimensions down: when asked, pieces on the same layer whose ends touch and that
    // join into one string are set down as one dimension string.
    private void PutDimensions()
    {
      // These entities are only for joining and never stored; each string is stored below under a
      // new id.
      var figures = _dims.Select(x => new Entity("dxf", "IfcAnnotation", "Dimension", x, "DIMENSION")).ToList();
      List<List<Entity>> strings = [];
      if (o.JoinDimensions)
      {
        foreach (var d in figures)
        {
          var matches = strings.Where(g =>
            g[0].Str("layer") == d.Str("layer") && g.Any(x => Touch(x, d))
            && Zensaren.Drafting.DimensionStrings.Joined([.. g.Append(d).Select(Zensaren.Drafting.DimensionStrings.PieceOf)], JoinTolerance) != null).ToList();
          if (matches.Count == 0) strings.Add([d]);
          else
          {
            matches[0].Add(d);
            // A piece that matches several strings may merge them into the first, when the union
            // still joins.
            foreach (var rest in matches.Skip(1))
              if (Zensaren.Drafting.DimensionStrings.Joined([.. matches[0].Concat(rest).Select(Zensaren.Drafting.DimensionStrings.PieceOf)], JoinTolerance) is not null)
              {
                matches[0].AddRange(rest);
                strings.Remove(rest);
              }
          }
        }
      }
      else strings.AddRange(figures.Select(d => new List<Entity> { d }));
      foreach (var string_ in strings)
      {
        // A string of one piece is stored as its own attributes; longer strings store the joined
        // form.
        var attrs = string_.Count == 1 ? string_[0].Attrs
          : Zensaren.Drafting.DimensionStrings.Joined([.. string_.Select(Zensaren.Drafting.DimensionStrings.PieceOf)], JoinTolerance);
        Put(new Entity(ctx.NewId(), "IfcAnnotation", "Dimension", attrs!, "DIMENSION"));
      }
      DimensionStrings = strings.Count(g => g.Count > 1);
    }

    private static bool Touch(Entity x, Entity y)
    {
      var xs = Zensaren.Drafting.Dimensions.Stations(x);
      var ys = Zensaren.Drafting.Dimensions.Stations(y);
      return new[] { xs[0].Item1, xs[^1].Item1 }.Any(p => (p - ys[0].Item1).Length <= JoinTolerance
        || (p - ys[^1].Item1).Length <= JoinTolerance);
    }

    /// <summary>The pattern, scale and angle that reproduce a hatch: solid as solid; a pattern
    /// defined in the file as a pattern built from its line families and registered in the
    /// project; one known only by its name as the matching library or project pattern, else
    /// LINES45. The angle follows the frame, turned the other way when it mirrors.</summary>
    public (string Pattern, double Scale, double Angle) Pattern(DxfHatch h, Affine f)
    {
      if (h.Solid || h.Pattern.Equals("SOLID", StringComparison.OrdinalIgnoreCase))
        return ("SOLID", 1, 0);
      double angle = f.AngleDeg;
      if (h.Definition.Count == 0)
        // Known only by its name.
        return (KnownPatterns.GetValueOrDefault(h.Pattern)
          ?? HatchLibrary.Find(h.Pattern, _patterns)?.Name ?? "LINES45", 1, f.Flips ? angle - h.AngleDeg : angle + h.AngleDeg);
      var families = h.Definition.Select(l =>
      {
        // Each family relative to the hatch's own angle and scale, mirrored with the frame.
        double along = l.AngleDeg - h.AngleDeg;
        var c = Math.Cos(l.AngleDeg * Math.PI / 180);
        var s = Math.Sin(l.AngleDeg * Math.PI / 180);
        // Each family's offset is taken into the family's own direction and divided by the hatch
        // scale, so the pattern is stored at unit scale and scaled again by the hatch.
        var from = new Vec2((l.Offset.X * c + l.Offset.Y * s) / h.Scale, (-l.Offset.X * s + l.Offset.Y * c) / h.Scale);
        var ca = Math.Cos(-h.AngleDeg * Math.PI / 180);
        var sa = Math.Sin(-h.AngleDeg * Math.PI / 180);
        var at = new Vec2((l.Base.X * ca - l.Base.Y * sa) / h.Scale, (l.Base.X * sa + l.Base.Y * ca) / h.Scale);
        var dashes = l.Dashes.Select(d => R(d / h.Scale)).ToList();
        return f.Flips ? new HatchLineFamily(R(-along), new Vec2(R(-at.X), R(at.Y)), R(-from.X), R(from.Y), dashes)
                       : new HatchLineFamily(R(along), new Vec2(R(at.X), R(at.Y)), R(from.X), R(from.Y), dashes);
      }).ToList();
      // The scale is in sheet millimetres: the hatch's scale, times the scale of the frame it is
      // placed by, divided by the view scale in metres per millimetre.
      return (Register(h.Pattern, families), h.Scale * f.Factor / _mm, f.Flips ? angle - h.AngleDeg : angle + h.AngleDeg);
    }

    private static double R(double v) => Math.Round(v, 6);

    /// <summary>Registers a drawing's hatch pattern, built from its line families, under a name
    /// made of the file's (numbered when taken), and returns that name; a pattern of that name
    /// with the same families is reused.</summary>
    private string Register(string dxfName, List<HatchLineFamily> families)
    {
      // The name is uppercased and every character other than a letter, a digit, '-' or '_'
      // becomes '_'.
      var clean = new string(dxfName.Trim().ToUpperInvariant()
        .Select(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_' ? ch : '_').ToArray());
      var baseName = clean.Length > 0 ? clean : "DXF";
      for (var n = 1; ; n++)
      {
        var name = n == 1 ? baseName : $"{baseName}-{n}";
        var found = HatchLibrary.Find(name, _patterns);
        if (found is null)
        {
          var pattern = new HatchPattern(name, $"From DXF ({dxfName})", families);
          _patterns.Add(pattern);
          NewPatterns.Add(pattern);
          return name;
        }
        // A name taken by a tiled pattern or by other families moves on to the next number; the
        // same families reuse the existing name.
        if (found.Tile is null && found.Families.SequenceEqual(families)) return found.Name;
      }
    }

    /// <summary>Sets the dimensions down and writes the new layers and hatch patterns into the
    /// project.</summary>
    public void Finish()
    {
      // Dimensions are stored at the end so pieces from across the whole drawing can be joined
      // into strings.
      PutDimensions();
      // All layers, old and new, are written together.
      if (NewLayers.Count > 0) Drafts.WriteLayers(ctx, _layers.Values);
      if (NewPatterns.Count > 0)
      {
        var project = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
        var attrs = project.CloneAttrs();
        attrs["hatchPatterns"] = Pat.Serialize(_patterns, true);
        ctx.Replace(project.With(attrs: attrs));
      }
    }
  }
}
