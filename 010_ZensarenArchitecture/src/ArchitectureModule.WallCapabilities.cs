/*
 * Builds the wall commands and queries that the architecture module offers, each a ModelCapability
 * that pairs a name, a description, a query flag and a handler taking a context and JSON
 * arguments. Commands load walls with Spatial.Require, copy their attributes with CloneAttrs, edit
 * the copy and hand an entity built with With to ctx.Replace. Queries only read the model through
 * IQueryContext and return JSON. Problems reach the caller as CommandException messages. In
 * wall.add and wall.edit the steps are ordered: each step works on the wall left by the step
 * before it, and joins are handled after the wall's own shape is settled.
 */
using System.Text.Json.Nodes;
using Zensaren.Architecture;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

// The wall commands and queries.
public sealed partial class ArchitectureModule
{
  /// <summary>
  /// Expression-bodied, so each call builds a fresh list; the lambdas hold no state of their own
  /// and work only through the context and helpers they are given.
  /// </summary>
  private static IReadOnlyList<IModelCapability> Capabilities() =>
  [
    new ModelCapability("architecture.wall.add", "Lets you add a wall.", Query: false, (ctx, a) =>
    {
      // Without storeyId the wall goes on the first storey Spatial.Storeys yields, e.g. storeys
      // [S1, S2] give S1; with no storey at all the command fails before anything is created.
      string storey = (string?)a["storeyId"]
                      ?? (Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id)
                      ?? throw new CommandException("The project has no storey.");

      // A given typeId must name an IfcWallType, or Spatial.Require refuses it.
      Entity? type = (string?)a["typeId"] is string t ? Spatial.Require(ctx.Model, t, "IfcWallType") : null; // null → the project's default, below
      Vec2 start = P(a, "x1", "y1"), end = P(a, "x2", "y2");
      double rise = Zensaren.Platform.Args.Rise(a, start, end); // the curve's rise above a straight chord; 0 is straight
      // Only a JSON boolean false turns joining off; a missing key, true, or a non-boolean value
      // all leave it on.
      bool noJoin = a["join"] is JsonValue jv && jv.TryGetValue(out bool join) && !join; // joins are the default; "join": false is the opt-out

      // The top defaults come from the given type, or else from the default type that
      // WallTypes.EnsureDefault supplies; topGiven decides below whether a top that cannot be set
      // is an error.
      var (topType, topOffset, topHeight, topGiven) = WallTop.ForNew(a, type ?? WallTypes.EnsureDefault(ctx));
      // The wall is created unjoined and is joined only at the end, after arc, reference, flip,
      // lean and taper have all been applied.
      Entity wall = Walls.AddUnjoined(ctx, storey, start, end, topHeight, Json.Number(a["baseOffset"]) ?? 0, type);
      if (topType is not null)
      {
        var attrs = wall.CloneAttrs();
        // If the caller named no top and Set refuses it, a fresh clone throws away any half-made
        // changes; if the caller did name a top, the exception reaches the caller.
        try { WallTop.Set(ctx.Model, wall, attrs, topType, topOffset, null); }
        catch (CommandException) when (!topGiven) { attrs = wall.CloneAttrs(); } // a stale default neither type names: the wall simply follows its storey
        ctx.Replace(wall = wall.With(null, attrs));
      }
      // The arc is stored only when non-zero, so a straight wall carries no "arc" key.
      if (rise != 0)
      {
        var arcAttrs = wall.CloneAttrs();
        arcAttrs["arc"] = rise;
        ctx.Replace(wall = wall.With(null, arcAttrs));
      }
      if (a["reference"] is JsonNode reference)
      {
        WallReference.Line line = WallReference.Parse(reference);
        // The reference is remembered only for a JSON boolean true.
        bool remember = (a["rememberReference"] as JsonValue)?.TryGetValue(out bool b) == true && b;
        // Apply returns the changed wall, which the later steps then build on.
        if (!line.IsCoreCentre) wall = WallReference.Apply(ctx, wall, line, remember);
      }
      // Flip replaces the wall in the model, so it is read back; if Get returns null the earlier
      // entity is kept.
      if ((a["flip"] as JsonValue)?.TryGetValue(out bool flip) == true && flip) { Walls.Flip(ctx, wall, "y"); wall = ctx.Model.Get(wall.Id) ?? wall; } // a wall drawn the wrong way round gets flipped
      // Any boolean given is stored, so false is written explicitly rather than left absent.
      if ((a["loadBearing"] as JsonValue)?.TryGetValue(out bool load) == true) { var attrs = wall.CloneAttrs(); attrs["loadBearing"] = load; ctx.Replace(wall = wall.With(null, attrs)); } // load-bearing is yes or no on the wall itself
      if (WallLean.Given(a)) { var attrs = wall.CloneAttrs(); WallLean.Set(attrs, a); ctx.Replace(wall = wall.With(null, attrs)); }
      if (WallTaper.Given(a)) { var attrs = wall.CloneAttrs(); WallTaper.Set(attrs, a); ctx.Replace(wall = wall.With(null, attrs)); }
      // When joinStyle is missing or not understood, Style returns null and a mitre is used.
      if (!noJoin) Joins.Auto(ctx, Paths(ctx), wall.Id, Style(a["joinStyle"]) ?? JoinStyle.Mitre);
      return new JsonObject { ["id"] = wall.Id };
    }),

    // A run of walls along one line.
    new ModelCapability("architecture.wall.add_along", "Adds a run of walls along an invisible line.", Query: false, (ctx, a) =>
      WallsAlong.Add(ctx, a, Paths(ctx))),

    // Joins two walls in the plan; "priority" is "a" or "b", "style" is butt or mitre.
    new ModelCapability("architecture.wall.join", "Joins two walls.", Query: false, (ctx, a) =>
    {
      Entity p = Spatial.Require(ctx.Model, (string)a["a"]!, "IfcWall");
      Entity q = Spatial.Require(ctx.Model, (string)a["b"]!, "IfcWall");
      // A missing priority casts to null and falls to the default arm, as does any value other
      // than "a" or "b".
      char? priority = (string)a["priority"] switch { "a" => 'a', "b" => 'b', _ => null };
      var outcome = Joins.Join(ctx, Paths(ctx), p, q, Style(a["style"]), priority, false, a["extend"] is JsonValue e && e.TryGetValue(out bool x) && x);
      // Any style other than Mitre is reported as "butt".
      return new JsonObject { ["kind"] = outcome.Kind.ToString(), ["style"] = outcome.Style == JoinStyle.Mitre ? "mitre" : "butt" };
    }),

    new ModelCapability("architecture.wall.from_solids", "Makes walls from chosen lines: each wall onto the next along the way, or as dual, onto an existing wall of the same height as the line's size.", Query: false, (Func<ICommandContext, JsonObject, JsonNode?>)((ctx, a) => WallsFromSolids.Make(ctx, a, Paths(ctx)))),

    new ModelCapability("architecture.wall.from_solids.preview", "Plans walls that enclose points already in the model", Query: true, (Func<IQueryContext, JsonObject, JsonNode?>)((q, a) => WallsFromSolids.Preview(q.Model, q.Services, a))),

    new ModelCapability("architecture.wall.from_solids.show", "Rebuilds walls over existing walls, each run from line to line", Query: false, (Func<ICommandContext, JsonObject, JsonNode?>)((ctx, a) =>
      WallsFromSolids.Show(ctx, a))),

    // Rounds the corner two walls meet, or carries it to a line; trims a wall to a line, or lengthens it to the next wall.
    new ModelCapability("architecture.wall.fillet", "Rounds the corner two walls meet", Query: false, (Func<ICommandContext, JsonObject, JsonNode?>)((ctx, a) => WallFillets.Apply(ctx, a, Paths(ctx), false))),

    new ModelCapability("architecture.wall.chamfer", "Carries the corner two walls meet to a line", Query: false, (Func<ICommandContext, JsonObject, JsonNode?>)((ctx, a) => WallFillets.Apply(ctx, a, Paths(ctx), true))),

    new ModelCapability("architecture.wall.trim", "Cuts the wall to a line", Query: false, (Func<ICommandContext, JsonObject, JsonNode?>)((ctx, a) => WallFillets.Trim(ctx, a, Paths(ctx)))),

    new ModelCapability("architecture.wall.extend", "Lengthens the wall to the first wall by that line", Query: false, (Func<ICommandContext, JsonObject, JsonNode?>)((ctx, a) => WallFillets.Extend(ctx, a, Paths(ctx)))),

    // Chooses how corners are drawn — butt or mitre — or swaps them.
    new ModelCapability("architecture.wall.restyle_join", "Chooses the drawing of the corners between walls.", Query: false, (ctx, a) =>
    {
      bool swap = (a["swap"] as JsonValue)?.TryGetValue(out bool v) == true && v;
      var style = Style(a["style"]);
      // At least a style or a swap is required.
      if (style is null && !swap) throw new CommandException("Say how: a style (butt or mitre), or swap.");
      int corners = Joins.Restyle(ctx, Paths(ctx), Ids(a), style, swap);
      // A selection with no corners is an error rather than a result of zero.
      if (corners == 0) throw new CommandException("The selected walls have no corner to restyle.");
      return new JsonObject { ["corners"] = corners };
    }),

    // Lets walls rise to a roof, or to a body over them; without "roofIds" they rise to whatever roof is over them.
    new ModelCapability("architecture.wall.attach_to_roof", "Lets walls rise to a roof or a body over them.", Query: false, (ctx, a) =>
    {
      IReadOnlyList<string> ids = Zensaren.Platform.Args.Ids(a);
      // Entries in roofIds that are not strings are dropped; with no roofIds the list is empty,
      // and the walls rise to whatever roof is over them.
      List<string> roofIds = a["roofIds"] is JsonArray given ? given.Select(x => (string?)x).OfType<string>().ToList() : [];
      // Every roof is checked before any wall is touched, so one bad id leaves all the walls
      // unchanged. A body counts if it is an IfcRoof, has a stored body, or has a geometry
      // producer for its class.
      foreach (string roofId in roofIds)
      {
        Entity roof = ctx.Model.Get(roofId) ?? throw new CommandException("There is no element " + roofId + ".");
        if (roof.Class == "IfcWall") throw new CommandException("A wall rises to a roof or to a body over it, not to another wall.");
        if (roof.Class != "IfcRoof" && !StoredBodies.Has(roof) && ctx.Services.Get<IGeometryProducers>()?.Geometry(roof.Class) is null)
          throw new CommandException("„" + roof.Name + "” has no body a wall could rise to.");
      }
      foreach (string id in ids)
      {
        Entity wall = Spatial.Require(ctx.Model, id, "IfcWall");
        var attrs = wall.CloneAttrs();
        attrs["roofTop"] = "attach";
        // roofIds is written or removed, so a restriction from an earlier attach does not linger;
        // roofTopGone is always cleared.
        if (roofIds.Count > 0) attrs["roofIds"] = new JsonArray(roofIds.Select(x => (JsonNode?)x).ToArray());
        else attrs.Remove("roofIds");
        attrs.Remove("roofTopGone");
        ctx.Replace(wall.With(null, attrs));
      }
      return null;
    }),

    // Detaches walls from roofs: "none" ignores roofs, "auto" follows the storey's roof.
    new ModelCapability("architecture.wall.detach_from_roof", "Detaches walls from roofs.", Query: false, (ctx, a) =>
    {
      string mode = (string?)a["mode"] ?? "none";
      // The mode is checked before any wall changes.
      if (mode is not ("none" or "auto")) throw new CommandException("A detached wall either ignores roofs (none) or follows its storey's roof (auto).");
      foreach (string id in Zensaren.Platform.Args.Ids(a))
      {
        Entity wall = Spatial.Require(ctx.Model, id, "IfcWall");
        var attrs = wall.CloneAttrs();
        attrs["roofTop"] = mode;
        attrs.Remove("roofIds");
        attrs.Remove("roofTopGone");
        ctx.Replace(wall.With(null, attrs));
      }
      return null;
    }),

    // Changes a wall's line, height, thickness, base and shape, keeping its openings where they were and moving the walls joined to its ends.
    new ModelCapability("architecture.wall.edit", "Changes a wall's line, height, thickness and base.", Query: false, (ctx, a) =>
    {
      Entity wall = Spatial.Require(ctx.Model, (string)a["id"]!, "IfcWall");
      Vec2 start = Walls.Start(wall), end = Walls.End(wall);
      // Each coordinate overrides the current end on its own; giving only x2 = 8 on a wall from
      // (0,0) to (5,0) yields (0,0) to (8,0).
      if (Json.Number(a["x1"]) is double x1) start.X = x1;
      if (Json.Number(a["y1"]) is double y1) start.Y = y1;
      if (Json.Number(a["x2"]) is double x2) end.X = x2;
      if (Json.Number(a["y2"]) is double y2) end.Y = y2;
      // Ends closer than 0.001 count as one point.
      if ((end - start).Length < 0.001) throw new CommandException("A wall needs two different points: it would have no length.");
      double height = Json.Number(a["height"]) ?? WallTop.Stored(wall);
      // Written as a negation so that NaN is refused too.
      if (!(height > 0)) throw new CommandException("A wall's height must be positive.");
      // An explicit height drops top and topOffset, so the stored height governs from then on.
      if (Json.Number(a["height"]) is not null && WallTop.Of(wall) is not null)
      {
        var untopped = wall.CloneAttrs();
        untopped.Remove("top");
        untopped.Remove("topOffset");
        wall = wall.With(null, untopped); // a height given outright replaces the wall's top
      }
      double? thickness = Json.Number(a["thickness"]) ?? wall.NumOrNull("thickness");
      // thickness may be null; a null compared with 0 is false, so a wall without a thickness
      // passes this check.
      if (thickness <= 0) throw new CommandException("A wall's thickness must be positive.");
      double baseOffset = Json.Number(a["baseOffset"]) ?? wall.Num("baseOffset", 0);
      // The stored arc is kept unless "arc" or x3 is given, in which case the rise is recomputed
      // against the new ends.
      double rise = !a.ContainsKey("arc") && a["x3"] is null ? wall.NumOrNull("arc") ?? 0 : Zensaren.Platform.Args.Rise(a, start, end);
      JsonObject shape = Walls.Attrs(start, end, height, baseOffset, thickness);
      if (rise != 0) shape["arc"] = rise;
      // moved is a trial entity that is never put in the model; it is used only to test whether
      // the openings still fit.
      Entity moved = wall.With(null, shape);

      // Records where the openings on this wall and on the walls joined to it sit before anything
      // changes; KeepPlaces at the end puts them back.
      var places = Openings.PlacesOnRecognised(ctx.Model, Joins.Of(ctx.Model, wall.Id).Select(j => Joins.Other(j, wall.Id)).Prepend(wall.Id));
      Dictionary<string, Vec2> onThis = places.Where(p => p.Item2 == wall.Id).ToDictionary(p => p.Item1, p => p.Item3);
      foreach (Openings.Placed hole in Openings.PlacedOn(ctx.Model, wall.Id))
      {
        // An opening recorded on this wall gets its position along the wall recomputed on the
        // trial shape from its recorded point, so it stays put in plan; otherwise its current
        // position is used.
        double along = onThis.TryGetValue(hole.Opening.Id, out Vec2 at) ? Openings.AlongKept(moved, at) ?? hole.Along : hole.Along;
        // CheckFits runs before any Replace, so an opening that would not fit stops the edit with
        // the model unchanged.
        Openings.CheckFits(ctx.Model, moved, along, hole.Sill, hole.Width, hole.Height, hole.Opening.Id);
      }

      var attrs = wall.CloneAttrs();
      // The old ends are written here; the new ends are applied by Joins.MoveEnds below, which can
      // also move the joined walls.
      foreach (var (key, value) in Walls.Attrs(Walls.Start(wall), Walls.End(wall), height, baseOffset, thickness))
        attrs[key] = value?.DeepClone();
      // A zero rise removes the arc, which straightens the wall.
      if (rise != 0) attrs["arc"] = rise;
      else attrs.Remove("arc");
      bool floorGiven = a.ContainsKey("finishedFloor");
      if (floorGiven) OpeningSills.SetFinishedFloor(attrs, a["finishedFloor"]);
      if (a.ContainsKey("wrapEnds")) WallEndWraps.Set(attrs, a["wrapEnds"]);
      WallLean.Set(attrs, a);
      WallTaper.Set(attrs, a);
      ctx.Replace(wall.With(null, attrs));
      // The sill check reads the wall back, so it sees the replaced attributes.
      if (floorGiven) OpeningSills.CheckWall(ctx.Model, ctx.Model.Get(wall.Id));

      // Joined ends move unless moveJoinedEnds is a JSON boolean false.
      bool moveJoined = (a["moveJoinedEnds"] as JsonValue)?.TryGetValue(out bool move) != true || move;
      if ((start - Walls.Start(wall)).Length > 1e-12 || (end - Walls.End(wall)).Length > 1e-12)
        Joins.MoveEnds(ctx, Paths(ctx), ctx.Model.Get(wall.Id), start, end, moveJoined,
                       (a["detachJoinedEnds"] as JsonValue)?.TryGetValue(out bool detach) == true && detach);
      Openings.KeepPlaces(ctx, places);
      return null;
    }),

    // A wall's top: the level it runs up to ("top"; empty or "unconnected" for none) and the offset above it.
    // Refused where an opening in the wall would no longer fit.
    new ModelCapability("architecture.wall.set_top", "Changes where a wall tops off.", Query: false, (ctx, a) =>
    {
      List<string> ids = Ids(a).ToList();
      // An empty selection is refused.
      if (ids.Count == 0) throw new CommandException("Which wall?");
      foreach (string id in ids)
      {
        Entity wall = Spatial.Require(ctx.Model, id, "IfcWall");
        string? topUp = WallTop.Of(wall);
        // Without a "top" key the current top level stays; a non-empty name other than
        // "unconnected" becomes the new top.
        if (a.ContainsKey("top")) topUp = (string?)a["top"] is { Length: > 0 } v && v != "unconnected" ? v : null; // empty or "unconnected" leaves the wall without a top level
        // A topOffset that is present but not a number counts as 0; an absent one keeps the stored
        // offset.
        double offset = a.ContainsKey("topOffset") ? (Json.Number(a["topOffset"]) ?? 0) : wall.Num("topOffset", 0);
        var attrs = wall.CloneAttrs();
        WallTop.Set(ctx.Model, wall, attrs, topUp, offset, Json.Number(a["height"]));
        // Each wall is tried on a copy and replaced only after all its openings fit.
        Entity trial = wall.With(null, attrs);
        foreach (Openings.Placed hole in Openings.PlacedOn(ctx.Model, wall.Id))
          Openings.CheckFits(ctx.Model, trial, hole.Along, hole.Sill, hole.Width, hole.Height, hole.Opening.Id);
        ctx.Replace(trial);
      }
      return null;
    }),

    // A wall type's defaults for where its walls top off.
    new ModelCapability("architecture.wall.set_type_top", "Changes what walls take of a type's land, building height on.", Query: false, (ctx, a) =>
    {
      WallTop.SetTypeDefaults(ctx, a, Spatial.Require(ctx.Model, (string)a["id"]!, "IfcWallType"));
      return null;
    }),

    // A wall's top, base, height and the storey its top is read against, with any problem in it.
    new ModelCapability("architecture.wall.get_top", "Asks where a wall sits in the levels, and what it still fits.", Query: true, (Func<IQueryContext, JsonObject, JsonNode?>)((q, a) =>
    {
      Entity wall = Spatial.Require(q.Model, (string)a["id"]!, "IfcWall");
      double basis = WallTop.Base(q.Model, wall), height = WallTop.Height(q.Model, wall);
      // level is base plus height, so a base of 3.0 and a height of 2.75 give 5.75; all three are
      // rounded to six decimals.
      return new JsonObject { ["top"] = WallTop.Of(wall), ["topOffset"] = wall.Num("topOffset", 0),
                              ["height"] = Math.Round(height, 6), ["base"] = Math.Round(basis, 6), ["level"] = Math.Round(basis + height, 6),
                              ["storey"] = WallTop.TargetStorey(q.Model, wall)?.Id, ["problem"] = WallTop.Problem(q.Model, wall) };
    })),

    new ModelCapability("architecture.wall.set_compound", "Sets what a wall is made of.",
      Query: false, (ctx, a) =>
      {
        // The type is resolved once, before the loop, so an unknown typeId changes no wall.
        Entity type = Spatial.Require(ctx.Model, (string)a["typeId"]!, "IfcWallType");
        foreach (string id in Ids(a))
        {
          Walls.SetType(ctx, Spatial.Require(ctx.Model, id, "IfcWall"), type);
          // The wall is read back after SetType so the sill check sees the new type.
          OpeningSills.CheckWall(ctx.Model, ctx.Model.Get(id));
        }
        return null;
      }),

    new ModelCapability("architecture.wall.set_thickness", "Changes a wall's thickness.",
      Query: false, (ctx, a) => { WallThickness.Set(ctx, Ids(a), Json.Number(a["thickness"]) ?? throw new CommandException("Give the wall's thickness.")); return null; }),

    // A wall's reference line: which line the placement follows, and how far off it.
    new ModelCapability("architecture.wall.set_reference", "Sets what line a wall stands from.", Query: false, (ctx, a) =>
    {
      // The reference is taken either as a ready "reference" object or put together from the flat
      // kind, offset and layer fields. The nodes are deep-cloned because a System.Text.Json node
      // that already has a parent cannot be added to another.
      var line = WallReference.Parse(a["reference"]?.DeepClone() ?? new JsonObject { ["kind"] = a["kind"]?.DeepClone(), ["offset"] = a["offset"]?.DeepClone(), ["layer"] = a["layer"]?.DeepClone() });
      WallReference.Set(ctx, Ids(a), line);
      return null;
    }),

    // Flips walls about an axis, "y" unless another is given.
    new ModelCapability("architecture.wall.flip", "Turns walls round.", Query: false, (ctx, a) =>
    {
      // Each wall is flipped on its own about the same axis.
      string axis = (string?)a["axis"] ?? "y";
      foreach (string id in Ids(a)) Walls.Flip(ctx, Spatial.Require(ctx.Model, id, "IfcWall"), axis);
      return null;
    })
  ];
}
