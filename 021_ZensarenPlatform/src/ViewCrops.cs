namespace Zensaren.Platform;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using static Zensaren.Platform.Args;
using static Zensaren.Model.Json;

public static class ViewCrops {

  public const string Key = "crop", Layer = "CROP";

  public const double DefaultOffset = 10; // mm around the frame when annotation crops

  public const double Margin = 0.5;

  ///<summary>The view's crop as stored on it, none when it has no frame.</summary>
  public static Crop? Of (Entity view) {
    if (view.Attrs[Key] is not JsonObject c) return null;
    if (TryPoint(c["min"]) is not Vec2 a || TryPoint(c["max"]) is not Vec2 b)
      return null;
    // Offsets that are missing or invalid fall back to the default on all four sides rather than
    // failing the read.
    double[] off = Offsets(c["offset"]) ?? [DefaultOffset, DefaultOffset, DefaultOffset, DefaultOffset];
    bool on = c["on"] is JsonValue o && o.TryGetValue(out bool b1) && b1;
    // Visibility defaults to shown when the flag is missing or not a bool, while "on" and
    // "annotation" default to off.
    bool shows = c["visible"] is not JsonValue v || !v.TryGetValue(out bool b2) || b2;
    // Corners are reordered so Min is always the lower-left and Max the upper-right, whatever
    // order was stored.
    return new Crop(on, shows, new(System.Math.Min(a.X, b.X), System.Math.Min(a.Y, b.Y)), new(System.Math.Max(a.X, b.X), System.Math.Max(a.Y, b.Y)), c["annotation"] is JsonValue an && an.TryGetValue(out bool b3) && b3, off);
  }

  //the crop as an argument gives it, a number for every side or the four
  //for the left, the bottom, the right and the top in that order
  private static double[]? Offsets (JsonNode? n) {
    // A negative or non-finite single number rejects the whole offset, as does an array of any
    // length other than 4 or one with any bad entry.
    if (Number(n) is double d)
      return d >= 0 && double.IsFinite(d) ? [d, d, d, d] : null;
    if (n is JsonArray a && a.Count == 4) {
      var vs = a.Select(Number).ToList();
      if (vs.All(v => v is double x && x >= 0 && double.IsFinite(x)))
        return vs.Select(v => v!.Value).ToArray();
    }
    return null;
  }

  ///<summary>The crop in force for a view, none for a 3D view or one not
  ///cropped; the annotation room is the frame grown by its offsets, in mm
  ///on paper at the view's scale.</summary>
  public static Active? ActiveOf (IModelView m, Entity view, double scale) {
    // A 3D view never has a crop in force, even when one is stored on it.
    var crop = view.Str("kind") != "3d" ? Of(view) : null;
    if (crop is not { On: true }) return null;
    // Offsets are millimetres on paper, so scale / 1000 turns them into model units. At scale 100
    // a 10 mm offset widens the room by 10 * 0.1 = 1.0.
    double mm = scale / 1000;
    (Vec2, Vec2)? room = crop.Annotation ? (
      new(crop.Min.X - crop.Offset[0] * mm, crop.Min.Y - crop.Offset[1] * mm),
      new(crop.Max.X + crop.Offset[2] * mm, crop.Max.Y + crop.Offset[3] * mm)) : null;
    return new(crop, Views.Turn(m, view), (crop.Min, crop.Max), room);
  }

  ///<summary>view.setCrop: the crop region's corners (the view's own drawing
  ///with a margin when none are given), whether it crops, whether the frame
  ///shows, whether annotations are cropped too, and their room in mm on
  ///paper (one number for every side, or left, bottom, right, top).</summary>
  public static void Register (IModuleRegistry r) => r.Command("view.setCrop", "Crop view", (ctx, a) => {
    var view = Views.Find(ctx.Model, (string?)a["id"] ?? "") ?? throw new CommandException("There is no such view.");
    if (view.Str("kind") == "3d")
      throw new CommandException("A 3D view is cut by its section box, not cropped.");
    var was = Of(view);
    // Each argument left out keeps the view's current value, and only a view with no crop yet gets
    // the defaults.
    bool on = Flag(a["on"]) ?? was?.On ?? false;
    Vec2? min = a.ContainsKey("min") ? Point(a["min"], "crop region's corner") : was?.Min;
    Vec2? max = a.ContainsKey("max") ? Point(a["max"], "crop region's corner") : was?.Max;
    // When either corner is missing, both come from the view's drawn extent in its own turned
    // space.
    if (min == null || max == null) {
      var fit = Turning.Bounds(Views.Render(ctx.Query, view, true, true, true).Pens, Views.Turn(ctx.Model, view));
      if (fit == null)
        throw new CommandException("The view draws nothing yet: give the crop region's corners.");
      // The fitted box grows by Margin on every side, so with Margin 0.5 a drawing 4 by 3 across
      // gives a crop 5 by 4.
      min = fit.Value.Item1 - new Vec2(Margin, Margin);
      max = fit.Value.Item2 + new Vec2(Margin, Margin);
    }
    Vec2 at = new(System.Math.Min(min.Value.X, max.Value.X), System.Math.Min(min.Value.Y, max.Value.Y));
    Vec2 to = new(System.Math.Max(min.Value.X, max.Value.X), System.Math.Max(min.Value.Y, max.Value.Y));
    // 0.05 model units is the 5 cm the message names, and either side being narrower rejects the
    // crop.
    if (to.X - at.X < 0.05 || to.Y - at.Y < 0.05)
      throw new CommandException("A crop region is 5 cm across at least.");
    // An offset that is given but invalid throws, unlike reading a stored crop, which falls back
    // to the default.
    double[] room = !a.ContainsKey("offset") ? was?.Offset ?? [DefaultOffset, DefaultOffset, DefaultOffset, DefaultOffset] :
      Offsets(a["offset"]) ?? throw new CommandException(
        "The annotation crop's offset is millimetres on paper: one number, or four (left, bottom, right, top), none below 0.");
    bool filled = on, shows = Flag(a["visible"]) ?? was?.Visible ?? true;
    var c = new Crop(filled, shows, at, to, Flag(a["annotation"]) ?? was?.Annotation ?? false, room);
    string id = Views.OwnView(ctx, view, attrs => attrs[Key] = c.ToJson());
    return new JsonObject { ["id"] = id, [Key] = c.ToJson() };
  });

  internal static bool? Flag (JsonNode? n) => n is JsonValue v && v.TryGetValue(out bool b) ? b : null;

  public sealed record Crop (bool On, bool Visible, Vec2 Min, Vec2 Max, bool Annotation, double[] Offset) {
    /// <summary>
    /// Coordinates are rounded to 6 places and offsets to 3 before storing.
    /// </summary>
    public JsonObject ToJson () => new() { ["on"] = On, ["visible"] = Visible, ["min"] = new JsonArray((JsonNode)System.Math.Round(Min.X, 6), System.Math.Round(Min.Y, 6)), ["max"] = new JsonArray((JsonNode)System.Math.Round(Max.X, 6), System.Math.Round(Max.Y, 6)), ["annotation"] = Annotation, ["offset"] = new JsonArray(Offset.Select(o => (JsonNode)System.Math.Round(o, 3)).ToArray()) };
  }

  public sealed record Active (Crop Crop, double Turn, (Vec2 Min, Vec2 Max) Model, (Vec2, Vec2)? Annotations) {
    /// <summary>
    /// Local turns into the view's own space, and World turns by the negative angle to undo it.
    /// </summary>
    public Vec2 Local (Vec2 p) => Turn != 0 ? Turning.Turn(p, Turn) : p;

    public Vec2 World (Vec2 p) => Turn != 0 ? Turning.Turn(p, -Turn) : p;

    //the box's corners, taken round and back in world space
    public Vec2[] Corners ((Vec2, Vec2) b) => [World(b.Item1), World(new(b.Item2.X, b.Item1.Y)),
      World(b.Item2), World(new(b.Item1.X, b.Item2.Y))];

    public bool Inside (Vec2 p, (Vec2, Vec2) b) {
      var q = Local(p);
      // A 1e-9 tolerance keeps points lying on the frame's edge counted as inside.
      return q.X >= b.Item1.X - 1e-9 && q.X <= b.Item2.X + 1e-9 && q.Y >= b.Item1.Y - 1e-9 && q.Y <= b.Item2.Y + 1e-9;
    }

    /// <summary>The part of a segment within the box, false when none is
    /// left. The cut is made in the view's own space for a turned view.</summary>
    public bool Segment (ref Vec2 a, ref Vec2 b, (Vec2, Vec2) box) {
      var la = Local(a);
      var lb = Local(b);
      var (x, y) = (la, lb);
      if (!Sheets.ClipSegment(ref x, ref y, box.Item1.X, box.Item1.Y, box.Item2.X, box.Item2.Y)) return false;
      var (wa, wb) = (World(x), World(y));
      (a, b) = (wa, wb);
      // A cut that shrinks to a single point is kept only when that point lies within the box.
      return (b - a).Length > 1e-12 || Inside(a, box);
    }

    /// <summary>A loop cut to the box, in the view's own space for a turned
    /// view.</summary>
    public List<Vec2> Loop (IReadOnlyList<Vec2> loop, (Vec2, Vec2) box) {
      var local = loop.Select(Local).ToList();
      return Sheets.ClipLoop(local, box.Item1.X, box.Item1.Y, box.Item2.X, box.Item2.Y).Select(World).ToList();
    }
    /// <summary>The part of a pen within the box, or none of it: segments
    /// and loops are cut at the box, texts kept when they stand inside it.</summary>
    public Pen? Clip (Pen pen, (Vec2, Vec2) box) {
      var n = new Pen(pen.Layer, pen.Stroke, pen.Width, pen.Fill, pen.Dash) { Viewport = pen.Viewport, Block = pen.Block, Clip = pen.Clip };
      foreach (var (a, b) in pen.Segments) {
        var (a2, b2) = (a, b);
        if (Segment(ref a2, ref b2, box)) n.Segments.Add((a2, b2));
      }
      // A loop left with fewer than 3 points encloses nothing and is dropped.
      foreach (var l in pen.Loops) if (Loop(l, box) is { Count: >= 3 } r) n.Loops.Add(r);
      foreach (var t in pen.Texts) if (Inside(t.At, box)) n.Texts.Add(t);
      n.Images.AddRange(pen.Images);
      //images are kept whole, clipped to the box when the view is not turned
      if (n.Images.Count > 0 && Turn == 0)
        n.Clip ??= (box.Item1.X, box.Item1.Y, box.Item2.X, box.Item2.Y);
      //a pen left without a single line, loop, text or image is nothing
      return n.Segments.Count + n.Loops.Count + n.Texts.Count + n.Images.Count > 0 ? n : null;
    }

    ///<summary>The part of a mark within the box, false when none is left:
    ///lines, edges and fills are cut at the box, texts and snaps kept when
    ///they stand inside it, the hit kept when any of its points does.</summary>
    public bool Clip (ViewMark mk, (Vec2, Vec2) box) {
      var lines = new List<(Vec2, Vec2, string, double, string, double[])>();
      foreach (var (a, b, layer, w, stroke, dash) in mk.Lines) {
        var (a2, b2) = (a, b);
        if (Segment(ref a2, ref b2, box))
          lines.Add((a2, b2, layer, w, stroke, dash));
      }
      var edges = new List<(Vec2, Vec2)>();
      foreach (var (a, b) in mk.Edges) {
        var (a2, b2) = (a, b);
        if (Segment(ref a2, ref b2, box)) edges.Add((a2, b2));
      }
      // A fill stays only while at least one of its loops survives the cut.
      var fills = mk.Fills.Select(f => ((IReadOnlyList<IReadOnlyList<Vec2>>)f.Item1.Select(l => (IReadOnlyList<Vec2>)Loop(l, box)).Where(l => l.Count >= 3).ToList(), f.Item2)).Where(f => f.Item1.Count > 0).ToList();
      var texts = mk.Texts.Where(t => Inside(t.Item1.At, box)).ToList();
      var snaps = mk.Snaps.Where(p => Inside(p, box)).ToList();
      var hit = mk.Hit is { } h && h.Item1.Any(l => l.Any(p => Inside(p, box))) ? mk.Hit : null;
      mk.Lines.Clear(); mk.Lines.AddRange(lines);
      mk.Edges.Clear(); mk.Edges.AddRange(edges);
      mk.Fills.Clear(); mk.Fills.AddRange(fills);
      mk.Texts.Clear(); mk.Texts.AddRange(texts);
      mk.Snaps.Clear(); mk.Snaps.AddRange(snaps);
      mk.Hit = hit;
      // Images are never cut, so a mark holding any image always survives, as does one whose hit
      // was kept.
      return lines.Count + edges.Count + fills.Count + texts.Count + mk.Images.Count > 0 || hit != null;
    }

    ///<summary>A mark of the model: a pick, an underlay, or images without
    ///lines or texts.</summary>
    public static bool OfModel (ViewMark mk) =>
      mk.Pick || mk.Under || (mk.Images.Count > 0 && mk.Lines.Count == 0 && mk.Texts.Count == 0);

    ///<summary>The marks cut to the crop: the model's to the frame, the
    ///others to the annotation room when there is one; a mark left empty
    ///goes.</summary>
    public void Marks (List<ViewMark> marks) => marks.RemoveAll(mk => OfModel(mk)
        ? !Clip(mk, Model)
        : Annotations is { } room && !Clip(mk, room));

    ///<summary>The frame itself as a mark: its four sides on the crop layer
    ///and its corners to snap to.</summary>
    public ViewMark Frame (string viewId) {
      var m = new ViewMark(viewId) { Data = new JsonObject { [Key] = true } };
      var c = Corners(Model);
      for (int a = 0; a < 4; a++)
        m.Line(c[a], c[(a + 1) % 4], Layer, 0.25, "#000000", null);
      m.Snaps.AddRange(c);
      return m;
    }
  }
}
