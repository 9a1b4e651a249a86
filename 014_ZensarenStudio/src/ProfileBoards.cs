using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using CadClass = Zensaren.Drafting.Cad.Drafts;

namespace Zensaren.Studio;

public static class ProfileBoards
{
    /// <summary>The wall's id on a wall board, the curtain wall's on a curtain-wall one.</summary>
    public const string WallKey = "wallProfileOf";

    /// <summary>A cross-section profile's board.</summary>
    public const string ProfileKey = "profileOf";

    /// <summary>
    /// Tol is the snapping distance for ends meeting; Same is the much tighter distance under which
    /// two points count as unchanged or duplicated.
    /// </summary>
    const double Tol = 1e-5, Same = 1e-9;

    const string CurtainClass = "IfcCurtainWall", TopProfileKey = "topProfile";

    /// <summary>The instance of a contributed command, or an honest, plain need: a product's board straight.</summary>
    static CommandEntry Command(ICommandContext ctx, string name)
        => (ctx.Services as ModuleCatalog)?.Command(name)
            ?? throw new CommandException("This board needs " + name + ", not in this product.");

    static (Entity View, JsonObject Attrs) Board(IModelView m, JsonObject a, string key, string what)
    {
        var view = Views.Find(m, a["viewId"]?.GetValue<string>() ?? "") ?? throw new CommandException("There is no such view.");
        return view.Attrs[key] is JsonObject attrs ? (view, attrs) : throw new CommandException("That view is not " + what + ".");
    }

    /// <summary>The drawn things of a profile board: lines, rectangles, circles, arcs, in the authoring layer.</summary>
    static List<(Entity, Zensaren.Drafting.Cad.Shape shape)> Drawn(IModelView m, string viewId)
        => [.. CadClass.On(m, viewId)
            .Where(d => (d.Str("role") is null or "profile") && d.Str("layer") != "CONSTRUCTION")
            .Select(d => (d, CadClass.ShapeOf(d)))
            .Where(x => x.Item2 is not null)
            .Select(x => (x.d, x.Item2!))];

    static List<Vec2> ArcPoints(Zensaren.Drafting.Cad.Arc a)
    {
        double sw = a.Sweep; int n = Chords.Count(a.R, sw);
        return [.. Enumerable.Range(0, n + 1).Select(k => a.At(a.Start + sw * k / n))];
    }

    /// <summary>The board's shapes read as polylines: closed outlines among the closed, the rest as chains the
    /// rings are read back from.</summary>
    public static (List<List<Vec2>> closed, List<List<Vec2>> open) Paths(IEnumerable<Zensaren.Drafting.Cad.Shape> shapes)
    {
        var closed = new List<List<Vec2>>(); var open = new List<List<Vec2>>();
        foreach (var s in shapes) switch (s)
        {
            case Zensaren.Drafting.Cad.Line l when (l.B - l.A).Length > Tol: open.Add([l.A, l.B]); break;
            case Zensaren.Drafting.Cad.Polyline p when p.Closed && p.Pts.Count >= 3: closed.Add([.. p.Pts]); break;
            case Zensaren.Drafting.Cad.Polyline p when p.Pts.Count >= 2: open.Add([.. p.Pts]); break;
            case Zensaren.Drafting.Cad.Circle c: closed.Add(Chords.Ring(c.C, c.R)); break;
            case Zensaren.Drafting.Cad.Arc a: open.Add(ArcPoints(a)); break;
            // A whole ellipse's point list repeats its first point at the end; the duplicate is
            // dropped so the ring is not closed twice.
            case Zensaren.Drafting.Cad.Ellipse e when e.Whole: var pts = e.Points(); pts.RemoveAt(pts.Count - 1); closed.Add(pts); break;
            case Zensaren.Drafting.Cad.Ellipse e: open.Add(e.Points()); break;
        }
        // A junction is a point where one line's end meets another's start or end, never crossing: it chains
        // through; a branch is a point with three or more ends, an error.
        var ends = open.SelectMany(p => new[] { p[0], p[^1] }).ToList();
        // Each open piece contributes both its ends, so a count above two means three or more
        // pieces meet at one point; two meeting is an ordinary joint that chains through.
        if (ends.Any(p => ends.Count(q => Near(p, q)) > 2))
            throw new CommandException("The sketch branches: more than two lines meet at a point. Keep one line through it, trim the rest.");
        var loose = new List<List<Vec2>>(open);
        var chains = new List<List<Vec2>>();
        while (loose.Count > 0)
        {
            // Chaining starts from the first loose piece and keeps growing it at either end until
            // no remaining piece touches it; after every join the scan restarts, since the chain's
            // ends have moved.
            var c = new List<Vec2>(loose[0]); loose.RemoveAt(0); bool grew = true;
            while (grew) { grew = false; for (int i = 0; i < loose.Count; i++)
            {
                var o = loose[i];
                // The shared point is skipped on each join so it appears once in the chain; a
                // piece touching by its far end is reversed first so the chain keeps one
                // direction.
                if (Near(c[^1], o[0])) c.AddRange(o.Skip(1));
                else if (Near(c[^1], o[^1])) c.AddRange(Enumerable.Reverse(o).Skip(1));
                else if (Near(c[0], o[^1])) c.InsertRange(0, o.Take(o.Count - 1));
                else if (Near(c[0], o[0])) c.InsertRange(0, Enumerable.Reverse(o).Take(o.Count - 1));
                else continue;
                loose.RemoveAt(i); grew = true; break;
            } }
            // At least four points with matching ends means three distinct corners once the repeat
            // is removed; a two-segment back-and-forth stays an open chain rather than a
            // degenerate ring.
            if (c.Count >= 4 && Near(c[0], c[^1])) { c.RemoveAt(c.Count - 1); closed.Add(c); } else chains.Add(c);
        }
        // Whole circles, whole ellipses and closed polylines come back among the closed rings,
        // together with any chain that closed on itself; everything else comes back as chains.
        return (closed, chains);
    }

    static JsonArray Pts(IEnumerable<Vec2> pts) => new([.. pts.Select(p => (JsonNode)new JsonArray(p.X, p.Y))]);

    static List<Vec2> ReadPts(JsonNode? n) => [.. (n as JsonArray ?? new JsonArray()).OfType<JsonArray>()
        .Select(p => new Vec2(Json.Number(p.Count > 0 ? p[0] : null) ?? 0, Json.Number(p.Count > 1 ? p[1] : null) ?? 0))];

    static bool SamePts(IReadOnlyList<Vec2> a, IReadOnlyList<Vec2> b)
        => a.Count == b.Count && a.Zip(b).All(x => (x.First - x.Second).Length <= Same);

    /// <summary>The top of a wall from its board's shapes, left to right: one open line from the wall's start
    /// to its end, kept corner for corner.</summary>
    public static List<Vec2> WallTop(IReadOnlyList<Zensaren.Drafting.Cad.Shape> shapes, double length)
    {
        foreach (var s in shapes)
            if (s is Zensaren.Drafting.Cad.Circle or Zensaren.Drafting.Cad.Ellipse { Whole: true } or Zensaren.Drafting.Cad.Polyline { Closed: true })
                throw new CommandException("The top is one line from the wall's start to its end: a closed shape is not part of it. Erase it, or draw it open.");
        var (closed, chains) = Paths(shapes);
        if (closed.Count > 0) throw new CommandException("The top is one line from the wall's start to its end: it closes on itself here. Leave its ends open.");
        if (chains.Count == 0) throw new CommandException("Draw the wall's top: one line from its start to its end.");
        if (chains.Count > 1) throw new CommandException($"The top is in {chains.Count} pieces: join them end to end (Trim, Extend, Fillet).");
        var pts = chains[0];
        // The chain may have been drawn right to left; it is reversed so the top always runs from
        // the wall's start at x = 0 towards its end.
        if (pts[0].X > pts[^1].X) pts.Reverse();
        var top = new List<Vec2> { pts[0] };
        foreach (var p in pts.Skip(1))
        {
            var last = top[^1];
            if ((p - last).Length <= Same) continue;                          // a duplicated point
            // An x within 1e-6 of the previous one is snapped to it so a vertical step stays
            // exactly vertical and never reads as a tiny backwards move.
            var x = Math.Abs(p.X - last.X) < 1e-6 ? last.X : p.X;              // the drawn vertex: a step is vertical
            if (x < last.X) throw new CommandException("The top turns back along the wall: it runs from the start to the end, a step straight up or down.");
            top.Add(new Vec2(x, p.Y));
        }
        if (top.Count < 2) throw new CommandException("Draw the wall's top: one line from its start to its end.");
        // A millimetre of slack is allowed at each end before the top counts as overrunning; the
        // final clamp then pulls the ends back into 0..length.
        if (top[0].X < -1e-3 || top[^1].X > length + 1e-3)
            throw new CommandException($"The top runs past the wall's {(top[0].X < -1e-3 ? "start" : "end")}: the wall is {Math.Round(length * 1000)} mm long.");
        // Every top point must stay at least 0.05 above the base line; the 1e-9 lets a point drawn
        // at exactly 0.05 pass.
        if (top.Any(p => p.Y < 0.05 - 1e-9)) throw new CommandException("The top stays 50 mm over the wall's base at least.");
        return top.Select(p => new Vec2(Math.Clamp(p.X, 0, length), p.Y)).ToList();
    }

    /// <summary>The wall a profile's board serves, what is drawn on it has to be: a straight wall or a straight
    /// curtain wall, and a top drawn once at least (its default taken from the wall otherwise).</summary>
    static (Entity Wall, bool Curtain, PathCurve Curve, List<Vec2> Top) WallOf(ICommandContext ctx, string? id)
    {
        var wall = ctx.Model.Get(id ?? "") ?? throw new CommandException("The wall is not in the project.");
        var curtain = wall.Class == CurtainClass;
        if (wall.Class != "IfcWall" && !curtain) throw new CommandException("Only a wall or a curtain wall has its profile drawn.");
        var curve = PathCurve.Of(wall);
        if (curve.IsArc) throw new CommandException(curtain ? "A curved curtain wall's boundary is drawn in its dialog: the board stands on a straight wall." : "A curved wall keeps a flat top: its profile is for straight walls.");
        if (curve.Chord < 1e-6) throw new CommandException("The wall has no length.");
        var top = ReadPts(wall.Attrs[TopProfileKey]);
        // With no stored top, a flat top at the wall's height is used: for a plain wall the
        // architecture query's height when it answers, else the wall's own height, 3 by default.
        if (top.Count < 2)
        {
            var height = curtain ? wall.Num("height", 3)
                : Json.Number(((ctx.Services as ModuleCatalog)?.Query("architecture.wallTop")?.Invoke(ctx.Query, new JsonObject { ["id"] = wall.Id }) as JsonObject)?["height"]) ?? wall.Num("height", 3);
            top = [new Vec2(0, height), new Vec2(curve.Chord, height)];
        }
        return (wall, curtain, curve, top);
    }

    /// <summary>The board a wall's profile is drawn on, made if there is not one yet, never two: the straight wall
    /// seen from its long side, its top a polyline in the authoring layer, frames around nothing that is modelled.</summary>
    public static JsonNode EditWallProfile(ICommandContext ctx, JsonObject a)
    {
        var (wall, curtain, curve, top) = WallOf(ctx, (string?)a["id"]);
        // An open board for this wall is reused and its shapes returned, so one wall never gets
        // two boards.
        var existing = ctx.Model.OfClass("ZensarenView").FirstOrDefault(v => (string?)v.Attrs[WallKey]?["id"] == wall.Id);
        if (existing is not null) return new JsonObject { ["viewId"] = existing.Id, ["ids"] = new JsonArray([.. CadClass.On(ctx.Model, existing.Id).Select(d => (JsonNode)d.Id)]) };
        var length = curve.Chord;
        // The wall laid the right way round, the drawn section seen from outside: x along its sense, y its height,
        // y = 0 its base line.
        var x = (curve.End - curve.Start).Normalized();
        var origin = new Vec3(x.X, x.Y, 0);
        var attrs = new JsonObject { ["kind"] = "plane", ["scale"] = 50 };
        foreach (var (k, v) in RefPlanes.Attrs(new Vec3(curve.Start.X, curve.Start.Y, Spatial.Base(ctx.Model, wall)),
            Vec3.Cross(origin, new Vec3(0, 0, 1)), origin)) attrs[k] = v?.DeepClone();
        attrs[WallKey] = new JsonObject { ["id"] = wall.Id, ["curtain"] = curtain, ["length"] = length, ["top"] = Pts(top) };
        attrs["hiddenElements"] = new JsonArray(wall.Id);                     // the board is where the wall is designed
        var view = new Entity(ctx.NewId(), "ZensarenView", (curtain ? "Boundary" : "Profile") + ": " + wall.Name, attrs);
        ctx.Add(view);
        var shapes = new List<string> { CadClass.Add(ctx, view.Id, "0", new Zensaren.Drafting.Cad.Polyline(top, false), role: "profile").Id };
        // The side frame lines reach half a unit above the highest top point, and never below 1 in
        // all: a top at 3 gives frames 3.5 high.
        var height = Math.Max(top.Max(p => p.Y), 0.5) + 0.5;                  // a frame no profile stands outside of
        foreach (var s in new Zensaren.Drafting.Cad.Shape[]
        {
            new Zensaren.Drafting.Cad.Line(new Vec2(0, 0), new Vec2(length, 0)),        // the base line
            new Zensaren.Drafting.Cad.Line(new Vec2(0, 0), new Vec2(0, height)),        // the wall's start
            new Zensaren.Drafting.Cad.Line(new Vec2(length, 0), new Vec2(length, height)), // the wall's end
        }) shapes.Add(CadClass.Add(ctx, view.Id, "0", s, "draft").Id);
        return new JsonObject { ["viewId"] = view.Id, ["ids"] = new JsonArray([.. shapes.Select(x => (JsonNode)x)]) };
    }

    /// <summary>Back from the board to the model: the wall's own command sets its top, curtain wall included.
    /// Unchanged, nothing is sent. The board is dropped; the wall's id is returned.</summary>
    public static JsonNode FinishWallProfile(ICommandContext ctx, JsonObject a)
    {
        var (view, attrs) = Board(ctx.Model, a, WallKey, "a wall profile's board");
        var id = (string)attrs["id"]!;
        var (wall, curtain, curve, top) = WallOf(ctx, id);
        var command = curtain ? "architecture.setCurtainWallProfile" : "architecture.setWallProfile";
        // A "flat" request sends a null top, clearing the profile, without reading the drawn
        // shapes.
        if (a["flat"] is JsonValue v && v.TryGetValue<bool>(out var flat) && flat)
            Command(ctx, command).Handler(ctx, new JsonObject { ["id"] = wall.Id, ["ids"] = new JsonArray((JsonNode)wall.Id), ["top"] = null });
        else
        {
            var shapes = new List<Zensaren.Drafting.Cad.Shape>();
            shapes.AddRange(Drawn(ctx.Model, view.Id).Select(x => x.shape));
            var drawn = WallTop(shapes, curve.Chord);
            // The drawn top is compared with the one stored when the board opened; only a
            // difference sends the wall's command, so an untouched board leaves the model as it
            // was.
            if (!SamePts(drawn, ReadPts(attrs["top"])))
                Command(ctx, command).Handler(ctx, new JsonObject { ["id"] = wall.Id, ["ids"] = new JsonArray((JsonNode)wall.Id), ["top"] = Pts(drawn) });
        }
        // The board is dropped only after the command returns; any thrown error leaves the board
        // in place for the user to correct.
        Drop(ctx, view);
        return new JsonObject { ["id"] = wall.Id };
    }

    /// <summary>The outlines a board's shapes make: closed rings checked not to cross one another whatever the
    /// points, the messages worth reading, and none left open at any point.</summary>
    public static List<List<Vec2>> Rings(IReadOnlyList<Zensaren.Drafting.Cad.Shape> shapes)
    {
        var (closed, chains) = Paths(shapes);
        // A profile must consist of closed outlines only; any open chain left over is reported
        // with its count.
        if (chains.Count > 0) throw new CommandException($"The section is not closed: {chains.Count} open line{(chains.Count == 1 ? "" : "s")}. Join each outline end to end (Trim, Extend, Fillet).");
        if (closed.Count == 0) throw new CommandException("Draw the section's outline: a closed shape, and its chambers inside it.");
        Zensaren.Platform.ProfileLibraries.ProjectProfiles.CheckRings(closed);
        return closed;
    }

    /// <summary>A cross-section profile drawn on a board: the profile's own rings, redrawn in place, with its plane
    /// and name keyed so the model keeps the very piece, or the piece is new when there is none.</summary>
    public static JsonNode EditProfile(ICommandContext ctx, JsonObject a)
    {
        var onto = a["profile"] as JsonObject;
        // Rings with fewer than three points are discarded; when none remain, the rings come from
        // the given profile's outline if it can be read.
        var rings = (a["rings"] as JsonArray)?.Select(ReadPts).Where(r => r.Count >= 3).ToList();
        if (rings is null || rings.Count == 0)
        {
            if (onto is not null && Zensaren.Platform.ProfileLibraries.SectionProfile.From(onto) is { } sp)
                rings = sp.Outline().Select(r => r.ToList()).ToList();
        }
        rings ??= [];
        var name = (string?)a["name"] ?? (string?)onto?["name"] ?? "Drawn profile";
        var attrs = new JsonObject { ["kind"] = "plane", ["scale"] = 1, ["depth"] = 0.001 };
        // A plane facing up, far below the model, its x along the model's x.
        foreach (var (k, v) in RefPlanes.Attrs(new Vec3(0, 0, -1000), new Vec3(0, 0, 1), new Vec3(1, 0, 0))) attrs[k] = v?.DeepClone();
        var hold = new JsonObject
        {
            ["rings"] = new JsonArray([.. rings.Select(r => (JsonNode)Pts(r))]),
            ["name"] = name,
            ["material"] = (string?)a["material"] ?? (string?)onto?["material"] ?? "aluminium",
            ["library"] = (string?)a["library"] ?? "My profiles",
        };
        if (onto is not null) hold["profile"] = onto.DeepClone();
        attrs[ProfileKey] = hold;
        var view = new Entity(ctx.NewId(), "ZensarenView", "Profile: " + name, attrs);
        ctx.Add(view);
        var shapes = rings.Select(r => CadClass.Add(ctx, view.Id, "0", new Zensaren.Drafting.Cad.Polyline(r, true)).Id).ToList();
        // The axis lines reach 20% beyond the farthest coordinate in either direction; with no
        // rings they span 0.06 each way.
        var span = rings.SelectMany(r => r).Select(q => Math.Max(Math.Abs(q.X), Math.Abs(q.Y))).DefaultIfEmpty(0.05).Max() * 1.2;
        foreach (var s in new Zensaren.Drafting.Cad.Shape[]
        {
            new Zensaren.Drafting.Cad.Line(new Vec2(-span, 0), new Vec2(span, 0)),
            new Zensaren.Drafting.Cad.Line(new Vec2(0, -span), new Vec2(0, span)),
        }) shapes.Add(CadClass.Add(ctx, view.Id, "0", s, "draft").Id);
        return new JsonObject { ["viewId"] = view.Id, ["ids"] = new JsonArray([.. shapes.Select(x => (JsonNode)x)]) };
    }

    /// <summary>The profile drawn on a board: an untouched board returns the very piece it was made to draw, a
    /// changed one a new profile from its rings; the board is dropped.</summary>
    public static JsonNode FinishProfile(ICommandContext ctx, JsonObject a)
    {
        var (view, attrs) = Board(ctx.Model, a, ProfileKey, "a profile's board");
        var shapes = new List<Zensaren.Drafting.Cad.Shape>();
        shapes.AddRange(Drawn(ctx.Model, view.Id).Select(x => x.shape));
        var rings = Rings(shapes);
        var name = ((string?)a["name"] ?? (string?)attrs["name"])?.Trim(); name = name is { Length: > 0 } ? name : "Drawn profile";
        var material = (string?)a["material"] ?? (string?)attrs["material"] ?? "aluminium";
        var library = ((string?)a["library"] ?? (string?)attrs["library"])?.Trim(); library = library is { Length: > 0 } ? library : "My profiles";
        // The rings read back as drawn against the ones the board was made of (kept on it when it stood on a
        // piece): the same geometry returns the piece itself, a library's own record with its id and class,
        // not redrawn and retyped. Anything changed is a new profile, a new shape worth keeping.
        var prev = ((attrs["rings"] as JsonArray) ?? new JsonArray()).Select(ReadPts).ToList();
        // Unchanged means a source profile exists, the ring counts match and each stored ring has
        // a point-for-point equal among the drawn ones; rings are matched in any order, but each
        // ring's start point and direction must be the same.
        bool unchanged = attrs["profile"] is JsonObject && prev.Count == rings.Count
            && prev.All(o => rings.Any(r => SamePts(o, r)));
        JsonObject profile;
        if (unchanged)
        {
            // For an unchanged board the source record is returned with only name and material
            // updated, keeping its id and class.
            profile = (JsonObject)attrs["profile"]!.DeepClone();
            if ((string?)profile["name"] != name) profile["name"] = name;
            if ((string?)profile["material"] != material) profile["material"] = material;
        }
        else profile = Zensaren.Platform.ProfileLibraries.ProjectProfiles.WithSummary(Zensaren.Platform.ProfileLibraries.ProjectProfiles.FromOutlines(rings, name, material, "drawn"));
        Drop(ctx, view);
        return new JsonObject { ["profile"] = profile, ["library"] = library, ["changed"] = !unchanged };
    }

    /// <summary>A board stops, the model kept: drawing and constraints of the sketch go with the carrier, the
    /// carrier as well, and hiding the wall is only the board's own, undone with it.</summary>
    static void Drop(ICommandContext ctx, Entity view)
    {
        // The list is copied before removal so the model is not changed while it is enumerated.
        foreach (var d in CadClass.On(ctx.Model, view.Id).ToList()) ctx.Remove(d.Id);
        if (SketchConstraints.CarrierOf(ctx.Model, view.Id) is { } carrier) ctx.Remove(carrier.Id);
        ctx.Remove(view.Id);
    }

    static Entity AnyBoard(IModelView m, JsonObject a)
    {
        var view = Views.Find(m, a["viewId"]?.GetValue<string>() ?? "") ?? throw new CommandException("There is no such view.");
        if (view.Attrs[WallKey] is not JsonObject && view.Attrs[ProfileKey] is not JsonObject)
            throw new CommandException("That view is not a profile's board.");
        return view;
    }

    public static void Register(IModuleRegistry r)
    {
        r.Command("editWallProfile", "Edit wall profile", EditWallProfile);
        r.Command("finishWallProfile", "Finish wall profile", FinishWallProfile);
        r.Command("cancelWallProfile", "Cancel wall profile", (ctx, a) => { Drop(ctx, Board(ctx.Model, a, WallKey, "a wall profile's board").View); return null; });
        r.Command("editProfile", "Edit profile", EditProfile);
        r.Command("finishProfile", "Finish profile", FinishProfile);
        r.Command("cancelProfile", "Cancel profile", (ctx, a) => { Drop(ctx, Board(ctx.Model, a, ProfileKey, "a profile's board").View); return null; });
        // The drawn shapes and the sketch's carrier replaced, on either kind of board.
        r.Command("setBoardShapes", "Replace sketch", (ctx, a) =>
        {
            var view = AnyBoard(ctx.Model, a);
            var shapes = (a["shapes"] as JsonArray ?? new JsonArray()).Select(s => Zensaren.Drafting.Cad.Shape.From(s) ?? throw new CommandException("A shape is a line, a polyline, a circle, an arc or an ellipse.")).ToList();
            // Only the profile-role shapes outside the construction layer are replaced; frame
            // lines and construction geometry stay.
            foreach (var (d, _) in Drawn(ctx.Model, view.Id)) ctx.Remove(d.Id);
            // Replacing the shapes removes the sketch's carrier, since constraints on the previous
            // shapes no longer apply.
            if (SketchConstraints.CarrierOf(ctx.Model, view.Id) is { } carrier) ctx.Remove(carrier.Id);
            return new JsonObject { ["ids"] = new JsonArray([.. shapes.Select(s => (JsonNode)CadClass.Add(ctx, view.Id, "0", s).Id)]) };
        });
        r.Query("profileBoard", (q, a) =>
        {
            var view = AnyBoard(q.Model, a);
            var shapes = Drawn(q.Model, view.Id).Select(x => x.shape).ToList();
            if (view.Attrs[WallKey] is JsonObject hold)
            {
                var length = Json.Number(hold["length"]) ?? 0;
                var info = new JsonObject { ["kind"] = "wall", ["length"] = length, ["id"] = (string)hold["id"]!, ["curtain"] = (bool?)hold["curtain"] ?? false };
                // A top that fails validation is reported as a problem in the answer instead of
                // failing the query, so the board can show it while drawing.
                try { info["top"] = Pts(WallTop(shapes, length)); }
                catch (CommandException e) { info["problem"] = e.Message; }
                return info;
            }
            var q2 = new JsonObject { ["kind"] = "profile" };
            try
            {
                // Rings are ordered by area, largest first, so the outer outline comes before its
                // chambers.
                var rings = Rings(shapes).OrderByDescending(x => Math.Abs(Zensaren.Geometry.Polygon2.SignedArea(x))).ToList();
                q2["rings"] = new JsonArray([.. rings.Select(p => (JsonNode)Pts(p))]);
                var ps = rings.SelectMany(x => x).ToList();
                q2["width"] = ps.Max(x => x.X) - ps.Min(x => x.X);
                q2["depth"] = ps.Max(x => x.Y) - ps.Min(x => x.Y);
                var sorted = rings.OrderByDescending(x => Math.Abs(Zensaren.Geometry.Polygon2.SignedArea(x))).ToList();
                // A ring lying inside an odd number of larger rings is a hole and its area is
                // subtracted; one inside an even number is solid and added. An outer ring of 10
                // with a chamber of 3 gives 7.
                q2["area"] = sorted.Select((x, i) => Math.Abs(Zensaren.Geometry.Polygon2.SignedArea(x)) * (sorted.Take(i).Count(o => Zensaren.Geometry.Polygon2.Contains(o, x[0])) % 2 == 1 ? -1 : 1)).Sum();
            }
            catch (CommandException e) { q2["problem"] = e.Message; }
            return q2;
        });
    }

    internal static bool Near(Vec2 p, Vec2 q) => (p - q).Length <= Tol;
}
