using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// The doors and windows a room carries on its outline. Each item names a side and a
/// point, and is placed as a fill in the straight wall that runs along that side.
/// The switch on the room places them or takes them down. Placed fills are tagged with
/// the room and the item's key.
/// </summary>
public static class RoomOpenings
{
    public const string Key = "roomOpenings";

    // A placed fill carries these: `FillTag` names the room, `KeyTag` the item.
    public const string FillTag = "roomOpening";
    public const string KeyTag = "roomOpeningKey";

    public static bool IsOn(Entity room) =>
        room.Attrs[Key] is JsonObject o && o["on"] is JsonValue on && on.TryGetValue<bool>(out var b) && b;

    private static IEnumerable<JsonObject> Items(Entity room) =>
        (room.Attrs[Key] as JsonObject)?["items"] is JsonArray a
            ? a.OfType<JsonObject>()
            : [];
    /// <summary>
    /// The sides of the room's outline, corner to corner. Points that are repeated or lie
    /// straight between their neighbours are not corners.
    /// </summary>
    public static List<Side> Sides(Entity room, IModelView m, IServices services)
    {
        if (Rooms.Live(room, m, services) is not { } geom)
            return [];
        var corners = new List<Vec2>();
        var n = geom.Outer.Count;
        for (var i = 0; i < n; i++)
        {
            var (prev, cur, next) = (geom.Outer[(i + n - 1) % n], geom.Outer[i], geom.Outer[(i + 1) % n]);
            var (i1, i2) = (cur - prev, next - cur);
            // A point only counts as a corner when both neighbouring edges have length and the
            // turn between them is not straight; a square with a middle point on one edge gives
            // four sides.
            if (i1.Length >= 1e-6 && i2.Length >= 1e-6 && Math.Abs(Vec2.Cross(i1.Normalized(), i2.Normalized())) > 1e-6)
                corners.Add(cur);
        }
        return [.. corners.Select((c, i) => new Side(i, c, corners[(i + 1) % corners.Count]))];
    }

    /// <summary>The wall a point on a side lands in: straight, on that side's line, on this storey.</summary>
    public static Entity? WallAt(IModelView m, Entity room, Side side, Vec2 p)
    {
        if (Spatial.StoreyOf(m, room.Id) is not { } storey)
            return null;
        Entity? best = null;
        var bestDist = double.MaxValue;
        foreach (var wall in m.OfClass("IfcWall"))
        {
            if (PathCurve.Of(wall).IsArc) continue;
            if (Spatial.StoreyOf(m, wall.Id)?.Id != storey.Id) continue;
            var (a, b) = (Walls.Start(wall), Walls.End(wall));
            var (line, length) = (b - a, (b - a).Length);
            // Walls within about 0.01 of parallel to the side count; sine 0.01 is about 0.57
            // degrees.
            if (length < 1e-6 || Math.Abs(Vec2.Cross(line.Normalized(), side.Dir)) > 0.01) continue;
            var along = Vec2.Dot(p - a, line.Normalized());
            if (along < -0.001 || along > length + 0.001) continue;
            var perp = Math.Abs(Vec2.Cross(line.Normalized(), p - a));
            var f = Openings.FrameOf(m, wall, 0);
            // The point has to lie within the wall's thickness, as given by its frame, plus 2 cm.
            if (perp > Math.Max(Math.Abs(f.YMin), Math.Abs(f.YMax)) + 0.02) continue; // not this wall
            if (perp < bestDist)
                (best, bestDist) = (wall, perp);
        }
        return best;
    }

    /// <summary>The nearest of the given sides to a point.</summary>
    private static Side? NearestSide(IReadOnlyList<Side> sides, Vec2 p)
    {
        Side? best = null;
        var bestDist = double.MaxValue;
        foreach (var s in sides)
        {
            var along = Math.Clamp(Vec2.Dot(p - s.A, s.Dir), 0, s.Length);
            var dist = (s.A + s.Dir * along - p).Length;
            if (dist < bestDist)
                (best, bestDist) = (s, dist);
        }
        return best;
    }

    /// <summary>The fill a room item is pinned to, if it is still tagged with that room.</summary>
    private static Entity? FillOf(IModelView m, Entity room, JsonObject item)
    {
        var id = (string?)item["fill"];
        if (id is null || m.Get(id) is not { } fill || fill.Str(FillTag) != room.Id)
            return null;
        return fill;
    }

    /// <summary>The point a fill stands at on its wall's line.</summary>
    private static Vec2? PointOf(IModelView m, Entity fill)
    {
        if (Openings.OpeningOf(m, fill.Id) is not { } opening || Openings.WallOf(m, opening.Id) is not { } host)
            return null;
        var (a, b) = (Walls.Start(host), Walls.End(host));
        return a + (b - a).Normalized() * Openings.Place(m, opening).Along;
    }

    /// <summary>Take a fill off its host together with its opening.</summary>
    private static void RemoveFill(ICommandContext ctx, Entity fill)
    {
        var opening = Openings.OpeningOf(ctx.Model, fill.Id);
        ctx.Remove(fill.Id);
        if (opening is not null)
            ctx.Remove(opening.Id);
    }

    /// <summary>Tag a fill with the room and the item's key; a fill already tagged so is left alone.</summary>
    private static Entity Tagged(ICommandContext ctx, Entity fill, Entity room, string key)
    {
        if (fill.Str(FillTag) == room.Id && fill.Str(KeyTag) == key)
            return fill;
        var attrs = fill.CloneAttrs();
        attrs[FillTag] = room.Id;
        attrs[KeyTag] = key;
        var tagged = fill.With(null, attrs);
        ctx.Replace(tagged);
        return tagged;
    }

    /// <summary>The doors and windows tagged with this room.</summary>
    private static List<Entity> Carried(IModelView m, Entity room) =>
        [.. m.OfClass("IfcDoor").Concat(m.OfClass("IfcWindow")).Where(f => f.Str(FillTag) == room.Id)];

    private static JsonArray J(Vec2 v) => [(double)v.X, (double)v.Y];

    /// <summary>
    /// Which way a fill runs along its wall and which way it faces, from the wall's
    /// direction and the fill's flips.
    /// </summary>
    private static (Vec2 Hand, Vec2 Face) Axes(Entity wall, Entity fill)
    {
        var hand = (Walls.End(wall) - Walls.Start(wall)).Normalized();
        return (fill.Bool("flipHand") ? -hand : hand, fill.Bool("flipSide") ? -hand.Perp : hand.Perp);
    }

    /// <summary>
    /// Set a fill's flips so that it runs along the given hand and faces the given face.
    /// Where it already does, nothing is written.
    /// </summary>
    private static Entity Turned(ICommandContext ctx, Entity wall, Entity fill, Vec2 hand, Vec2 face)
    {
        var along = (Walls.End(wall) - Walls.Start(wall)).Normalized();
        var (flipHand, flipSide) = (Vec2.Dot(hand, along) < 0, Vec2.Dot(face, along.Perp) < 0);
        if (fill.Bool("flipHand") == flipHand && fill.Bool("flipSide") == flipSide)
            return fill;
        var attrs = fill.CloneAttrs();
        attrs["flipHand"] = flipHand;
        attrs["flipSide"] = flipSide;
        var moved = fill.With(null, attrs);
        ctx.Replace(moved);
        return moved;
    }

    /// <summary>A point put onto a side's line, held between its ends.</summary>
    private static Vec2 OnSide(Side side, Vec2 p) =>
        side.A + side.Dir * Math.Clamp(Vec2.Dot(p - side.A, side.Dir), 0, side.Length);

    public static void Set(ICommandContext ctx, Entity room, bool on, JsonArray? given) =>
        Apply(ctx, room, on, given, settling: false);

    /// <summary>Rebuild what <see cref="Set"/> wrote last time, from today's wall lines.</summary>
    public static void Settle(ICommandContext ctx, Entity room)
    {
        if (room.Attrs[Key] is null) return;
        Apply(ctx, room, IsOn(room), null, settling: true);
    }

    /// <summary>
    /// Place or take down the room's openings. Switched on, each item is placed in the
    /// wall along its side and stored with its fill and turns. Switched off, each item
    /// keeps the point its fill stood at, without the fill. Fills not placed this time
    /// are removed. While settling, an item that cannot be placed is kept as stored.
    /// </summary>
    private static void Apply(ICommandContext ctx, Entity room, bool on, JsonArray? given, bool settling)
    {
        var m = ctx.Model;
        var sides = Sides(room, m, ctx.Services);
        var existing = Items(room).ToList();
        var items = (given is null ? existing : given.OfType<JsonObject>().ToList());
        // The fills an item points at, or, while settling, a fill tagged with the room
        // and the item's key.
        var carried = settling ? Carried(m, room) : [];
        var mine = (JsonObject i) => FillOf(m, room, i)
            ?? carried.FirstOrDefault(f => f.Str(KeyTag) == (string)i["key"]! && m.Get(f.Id) is not null);
        var keep = new List<JsonNode?>();
        var kept = new HashSet<string>();

        if (on)
        {
            foreach (var item in items)
            {
                var key = (string?)item["key"];
                // An item without a key gets eight hex characters from a new GUID; that key is
                // stored on the entry and tagged on the fill, so later passes find the same fill
                // again.
                var id = (key is not null && key.Length > 0 ? key : Guid.NewGuid().ToString("N")[..8])!;
                var kind = (string?)item["kind"] == "window" ? "window" : "door";
                // "typeId" is what Read reports and "type" is what is stored, so both a request
                // echoed back from Read and a stored item resolve to the same type.
                var originalType = (string?)item["typeId"] ?? (string?)item["type"];
                var type = originalType is not null
                    ? (m.Get(originalType) is { Class: "IfcDoorType" or "IfcWindowType" } owned
                        ? owned
                        : throw new CommandException("There is no such door or window type."))
                    : Openings.EnsureType(ctx, kind);

                // The stored item with this key is read from the room as it was before this pass,
                // so a request without its own frame falls back to the frame and fill stored for
                // the same key.
                var existing_ = Items(room).FirstOrDefault(b => (string?)b["key"] == id);
                Side? side;
                Vec2 at;
                if (Json.Number(item["side"]) is { } index)
                {
                    side = sides.FirstOrDefault(s => s.Index == (int)index)
                        ?? throw new CommandException($"The room has no side {(int)index + 1}.");
                    // A side index places the item at the side's midpoint moved along the side by
                    // "offset"; side 2 of length 4 with offset -1 puts it 1 unit before the
                    // middle. The offset is not clamped, unlike a given point.
                    at = side.Mid + side.Dir * Json.Number(item["offset"]).GetValueOrDefault();
                }
                else if (item["at"] is JsonArray { Count: >= 2 } flat)
                {
                    at = Args.PointOf(flat);
                    side = NearestSide(sides, at);
                    // While settling, a room with no outline yet leaves its item as stored instead
                    // of failing the edit, because no wall is looked up when there is no side.
                    if (side is null && !settling)
                        throw new CommandException($"„{room.Name}” has no outline yet.");
                    if (side is not null) at = OnSide(side, at);
                }
                else throw new CommandException("Say on which side of the room it goes.");

                // The entry is added to the kept list before placement is tried, so an item that
                // cannot be placed while settling is still written back, though without "fill".
                var entry = new JsonObject { ["key"] = id, ["kind"] = kind, ["type"] = type.Id, ["at"] = J(at) };
                if (Json.Number(item["sill"]) is { } sill0) entry["sill"] = sill0;
                foreach (var turn in new[] { "hand", "face" })
                {
                    // The request's frame first, the stored one otherwise.
                    var frame = item[turn] ?? existing_?[turn];
                    if (frame is JsonArray { Count: >= 2 } f)
                        entry[turn] = f.DeepClone();
                }
                keep.Add(entry);

                var wall = side is not null ? WallAt(m, room, side, at) : null;
                if (wall is null)
                {
                    if (!settling)
                        throw new CommandException($"Side {side!.Index + 1} of „{room.Name}” has no straight wall there to take it.");
                    continue; // the item stays as stored
                }

                try
                {
                    var placed = Place(ctx, room, wall, side!, type, id, at, Json.Number(item["sill"]),
                        mine(existing_ ?? item), entry, settling);
                    kept.Add(placed.Id);
                    var (hand, face) = Axes(wall, placed);
                    entry["hand"] = J(hand);
                    entry["face"] = J(face);
                    entry["fill"] = placed.Id;
                }
                catch (CommandException) when (settling)
                {
                    // while settling, an item its wall cannot take is kept as stored
                }
            }
        }
        else
        {
            // Each item keeps the point its fill stands at, without the fill.
            foreach (var item in items)
            {
                var written = (JsonObject)item.DeepClone();
                if (mine(item) is { } hit && PointOf(m, hit) is { } point)
                    written["at"] = J(point);
                written.Remove("fill");
                keep.Add(written);
            }
        }

        // Fills not placed this time go, with their openings.
        foreach (var item in existing)
            if (mine(item) is { } f && !kept.Contains(f.Id))
                RemoveFill(ctx, f);
        // Carried fills whose key matched no placed item are removed here too, so stray tagged
        // copies do not outlive a settle.
        foreach (var fill in carried)
            if (!kept.Contains(fill.Id) && m.Get(fill.Id) is not null)
                RemoveFill(ctx, fill);

        // The room is read again because Place and RemoveFill may have replaced entities; the
        // final write starts from the model's current room.
        var fresh = m.Get(room.Id)!;
        var attrs = fresh.CloneAttrs();
        attrs[Key] = new JsonObject { ["on"] = on, ["items"] = new JsonArray([.. keep]) };
        // Writing only on a real change keeps a settle that moves nothing from recording an edit,
        // and so from triggering another round of Edited.
        if (!JsonNode.DeepEquals(attrs, fresh.Attrs))
            ctx.Replace(fresh.With(null, attrs));
    }

    /// <summary>
    /// One fill on one wall at the given point. A fill standing in another wall is taken
    /// off; a fill of the right kind already at the point is reused. A new fill takes the
    /// stored frame or is turned to face into the room; a reused fill gets its type, point
    /// and sill set back, and while settling its stored frame. The fill is tagged with
    /// the room and the item's key.
    /// </summary>
    private static Entity Place(ICommandContext ctx, Entity room, Entity wall, Side side, Entity type,
        string key, Vec2 at, double? sill, Entity? fill, JsonObject entry, bool settling)
    {
        var m = ctx.Model;
        var along = Openings.AlongOf(wall, at);
        // A fill whose opening is in another wall is taken off.
        if (fill is not null && Openings.OpeningOf(m, fill.Id) is { } owned && Openings.WallOf(m, owned.Id)?.Id != wall.Id)
        {
            RemoveFill(ctx, fill);
            fill = null;
        }
        var want = type.Class == "IfcDoorType" ? "IfcDoor" : "IfcWindow";
        // An existing fill of the same class within 5 mm along the wall is reused rather than
        // stacking a second fill in the same place.
        fill ??= Openings.Of(m, wall.Id)
            .Where(o => Math.Abs(Openings.Place(m, o).Along - along) < 0.005)
            .Select(o => Openings.FillOf(m, o.Id))
            .FirstOrDefault(f => f?.Class == want);
        var hand = entry["hand"] is JsonArray { Count: >= 2 } h && entry["face"] is JsonArray { Count: >= 2 } fa
            ? (Args.PointOf(h), Args.PointOf(fa)) : ((Vec2, Vec2)?)null;
        if (fill is null)
        {
            fill = Openings.AddFill(ctx, wall, type, along, sill: sill);
            // A new fill takes the stored frame, or else is turned to face into the room.
            if (hand is (var ah, var af))
                fill = Turned(ctx, wall, fill, ah, af);
            else
            {
                // A point 0.1 to the left of the side's direction stands for the inside of the
                // room; when it falls on the right of the wall's run, the fill is flipped to face
                // it.
                var inward = side.Mid + new Vec2(-side.Dir.Y, side.Dir.X) * 0.1;
                // The sign of the cross product tells on which side of the wall's line the inside
                // point lies.
                if (Vec2.Cross(Walls.End(wall) - Walls.Start(wall), inward - Walls.Start(wall)) < 0)
                { Openings.Flip(ctx, fill, "y"); fill = m.Get(fill.Id)!; } // re-read after the flip
            }
        }
        else
        {
            if (m.RelatingOf(fill.Id, "IfcRelDefinesByType")?.Id != type.Id)
            { Openings.SetType(ctx, fill, type); fill = m.Get(fill.Id)!; } // re-read after the type change
            // The fill is moved only when its point or sill has shifted by more than 1e-6, so an
            // unchanged fill causes no edit.
            if (Openings.OpeningOf(m, fill.Id) is { } cur && (Math.Abs(Openings.Place(m, cur).Along - along) > 1e-6
                || sill is not null && Math.Abs(Openings.Place(m, cur).OwnSill - sill.Value) > 1e-6))
            { Openings.Move(ctx, fill, along: along, sill: sill); fill = m.Get(fill.Id)!; } // re-read after the move
            // While settling, a reused fill is turned back to the stored frame.
            if (settling && hand is (var ah, var af))
                fill = Turned(ctx, wall, fill, ah, af);
        }
        return Tagged(ctx, fill, room, key);
    }

    /// <summary>
    /// Follow edits of tagged fills: a deleted fill drops its item, a new fill whose room
    /// has no item for it loses its tags, and a changed fill, a moved opening or a newly
    /// typed fill writes its placement back onto its item.
    /// </summary>
    internal static void Edited(ICommandContext ctx, IEdit edit)
    {
        var m = ctx.Model;
        var changed = new List<Entity>();
        foreach (var c in edit.EntityChanges)
        {
            var kind = (c.After ?? c.Before)?.Class;
            if (kind is "IfcDoor" or "IfcWindow")
            {
                if (c.After is null)
                    Deleted(ctx, edit, c.Before!);
                else if (c.Before is null)
                    Copied(ctx, c.After);
                else
                    changed.Add(c.After);
                continue;
            }
            // A changed opening writes back its fill.
            if (kind == "IfcOpeningElement" && c.After is not null && c.Before is not null
                && Openings.FillOf(m, c.Id) is { } f)
                changed.Add(f);
        }
        // A fill newly listed under a type, and not newly made, writes back too.
        foreach (var r in edit.RelationChanges)
            if ((r.After ?? r.Before)?.Class == "IfcRelDefinesByType")
                foreach (var id in (r.After?.Related ?? []).Except(r.Before?.Related ?? []))
                    if (m.Get(id) is { Class: "IfcDoor" or "IfcWindow" } f && edit.EntityChanges.All(c => c.Id != id || c.Before is not null))
                        changed.Add(f);
        foreach (var fill in changed.DistinctBy(f => f.Id))
            WriteBack(ctx, fill);
    }

    /// <summary>The room item a fill is linked to, and its stored entry.</summary>
    private static (Entity Room, JsonObject Entry)? EntryOf(IModelView m, Entity fill) =>
        fill.Str(FillTag) is { } rid && m.Get(rid) is { Class: "IfcSpace" } room
            && Groups.Of(m, rid) is { } group && Components.Of(group) is not null
            && Items(room).FirstOrDefault(i => (string?)i["fill"] == fill.Id) is { } entry
            ? (room, entry) : null;

    /// <summary>A new fill carrying a room's tags that no item of the room points at loses the tags.</summary>
    private static void Copied(ICommandContext ctx, Entity fill)
    {
        // A copied fill keeps the room's tags, and a later settle would otherwise match it by key
        // and hand it the item.
        if (fill.Str(FillTag) is not { } rid || ctx.Model.Get(rid) is not { Class: "IfcSpace" } room
            || Items(room).Any(i => (string?)i["fill"] == fill.Id))
            return;
        var attrs = fill.CloneAttrs();
        attrs.Remove(FillTag);
        attrs.Remove(KeyTag);
        ctx.Replace(fill.With(null, attrs));
    }

    /// <summary>
    /// A deleted fill whose wall still stands drops its item, so it is not put back.
    /// The edit's own relation changes name the opening it filled and the wall that
    /// opening voided; when that wall is gone too, the item stays.
    /// </summary>
    private static void Deleted(ICommandContext ctx, IEdit edit, Entity fill)
    {
        if (EntryOf(ctx.Model, fill) is not (var room, _))
            return;
        // The fill is already deleted, so its opening and that opening's wall are found only
        // through the relations this same edit removed.
        var opening = edit.RelationChanges.FirstOrDefault(
            r => r.Before is { Class: "IfcRelFillsElement" } c && c.Related.Contains(fill.Id))?.Before.Relating;
        var wall = edit.RelationChanges.FirstOrDefault(
            r => r.Before is { Class: "IfcRelVoidsElement" } c && c.Related.Contains(opening ?? ""))?.Before.Relating;
        // When the wall went too, the whole wall was taken down; the item is kept so that a later
        // settle can place it again.
        if (wall is null || ctx.Model.Get(wall) is null)
            return; // no wall left — the item stays
        var attrs = room.CloneAttrs();
        var written = (JsonArray)attrs[Key]!["items"]!;
        written.Remove(written.OfType<JsonObject>().First(i => (string?)i["fill"] == fill.Id));
        ctx.Replace(room.With(null, attrs));
    }

    /// <summary>
    /// Write a fill's placement back onto the room's stored item: its point when it has
    /// moved along the wall, its turns, its type, and its sill above the wall's base.
    /// Nothing is written when the item does not change.
    /// </summary>
    private static void WriteBack(ICommandContext ctx, Entity fill)
    {
        var m = ctx.Model;
        if (EntryOf(m, fill) is not (var room, _) || Openings.OpeningOf(m, fill.Id) is not { } opening
            || Openings.WallOf(m, opening.Id) is not { } wall)
            return;
        var attrs = room.CloneAttrs();
        var written = (JsonObject)attrs[Key]!["items"]!.AsArray().OfType<JsonObject>().First(i => (string?)i["fill"] == fill.Id);
        var before = written.ToJsonString();
        var place = Openings.Place(m, opening);
        // The stored point is rewritten only when it has moved more than 1 mm along the wall, so a
        // point clamped onto the side stays as it was.
        if ((written["at"] is not JsonArray { Count: >= 2 } cur || Math.Abs(Openings.AlongOf(wall, Args.PointOf(cur)) - place.Along) > 1e-3)
            && PointOf(m, fill) is { } gone)
            written["at"] = J(gone);
        var (hand, face) = Axes(wall, fill);
        written["hand"] = J(hand);
        written["face"] = J(face);
        if (m.RelatingOf(fill.Id, "IfcRelDefinesByType") is { } t)
            written["type"] = t.Id;
        // The sill is stored above the wall's base, so a wall whose base is later raised carries
        // the fill up with it.
        var sill = place.FillSill - place.SillBase;
        // With no stored sill, the type's own sill height counts as known, so a fill left at its
        // default sill height gets no explicit sill.
        if ((Json.Number(written["sill"]) ?? Openings.SpecOf(m, fill.Id)?.SillHeight) is not { } known || Math.Abs(known - sill) > 1e-6)
            written["sill"] = sill;
        if (written.ToJsonString() != before)
            ctx.Replace(room.With(null, attrs));
    }

    public static JsonObject Read(Entity room, IModelView m, IServices services)
    {
        // Each item with the side and offset it stands at now and whether its fill has
        // gone; each side with the wall it would go against.
        var sides = Sides(room, m, services);
        var items = new JsonArray();
        foreach (var item in Items(room))
        {
            // A fill still tagged with the room gives the current point; a missing one falls back
            // to the stored "at".
            var fill = FillOf(m, room, item);
            var at = (fill is not null ? PointOf(m, fill) : null)
                ?? (item["at"] is JsonArray { Count: >= 2 } flat ? Args.PointOf(flat) : (Vec2?)null);
            var side = at is { } pos ? NearestSide(sides, pos) : null;
            // "gone" means the item did point at a fill that no longer exists or no longer carries
            // this room's tag.
            var carried = item["fill"] is not null;
            items.Add(new JsonObject
            {
                ["key"] = (string?)item["key"],
                ["kind"] = (string?)item["kind"],
                ["typeId"] = fill is not null ? m.RelatingOf(fill.Id, "IfcRelDefinesByType")?.Id : (string?)item["type"],
                ["side"] = side?.Index,
                ["offset"] = at is { } p && side is not null ? Vec2.Dot(p - side.Mid, side.Dir) : null,
                ["sill"] = Json.Number(item["sill"]),
                ["fill"] = fill?.Id,
                ["fillName"] = fill?.Name,
                ["gone"] = carried && fill is null,
                // switched on, yet never placed
                ["noWall"] = IsOn(room) && !carried,
            });
        }
        return new JsonObject
        {
            ["on"] = IsOn(room),
            ["sides"] = new JsonArray([.. sides.Select(s => (JsonNode)new JsonObject
            {
                ["index"] = s.Index,
                ["a"] = new JsonArray(s.A.X, s.A.Y),
                ["b"] = new JsonArray(s.B.X, s.B.Y),
                ["length"] = s.Length,
                ["wall"] = WallAt(m, room, s, s.Mid)?.Name,
            })]),
            ["items"] = items,
        };
    }

    public static void Register(IModuleRegistry r)
    {
        r.Command("setRoomOpenings", "Room's doors and windows", (ctx, a) =>
        {
            var room = Spatial.Require(ctx.Model, (string)a["id"]!, "IfcSpace");
            Set(ctx, room, a["on"] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : IsOn(room), a["items"] as JsonArray);
            return null;
        });
        r.Query(Key, (q, a) => Read(Spatial.Require(q.Model, (string)a["id"]!, "IfcSpace"), q.Model, q.Services));
    }

    /// <summary>A side of the room's outline, from corner A to corner B.</summary>
    public sealed record Side(int Index, Vec2 A, Vec2 B)
    {
        public Vec2 Dir => (B - A).Normalized();
        public Vec2 Mid => (A + B) * 0.5;
        public double Length => (B - A).Length;
    }
}
