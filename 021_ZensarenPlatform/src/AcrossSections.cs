using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// Sections cut across one element.
///
/// <para>
/// A view is such a section when it is of kind <c>section</c> and names the element in <c>across</c>.
/// Across a path element (one with <c>start</c> and <c>end</c>) the section line stands square to the path
/// at its <c>station</c>. Across any other element the cut is taken at <c>station</c> up from its base.
/// Its <c>margin</c>, <c>marginA</c>/<c>marginB</c> and <c>depth</c> widen what it shows. The section line
/// it reads is kept on the view as <c>start</c>/<c>end</c>.
/// </para>
/// </summary>
public static class AcrossSections
{
    /// <summary>The attribute that names the cut element.</summary>
    public const string Key = "across";

    public const double DefaultMargin = 0.5;

    /// <summary>
    /// A view of kind <c>section</c> that names an element of its own is a section across that element.
    /// </summary>
    public static bool Is(Entity view)
        => view.Str("kind") == "section" && view.Str(Key) != null && view.Str(Key)!.Length > 0;

    static bool IsPath(Entity e)
        => e.Attrs["start"] is JsonArray && e.Attrs["end"] is JsonArray;

    /// <summary>
    /// The station along the cut element, in metres (walked from its start for a path element). It is
    /// clamped to the path's length, or otherwise to the element's height or its storey's.
    /// </summary>
    public static double Station(IModelView m, Entity e, Entity view)
    {
        double at = view.Num("station", 0);
        if (IsPath(e))
            return System.Math.Clamp(at, 0, PathCurve.Of(e).Length);
        // A storey without "height" counts as 3 m, and so does an element on no storey.
        double depth = Spatial.StoreyOf(m, e.Id)?.Num("height", 3) ?? 3;
        // An element's own "height" wins over its storey's. The station is clamped so it never
        // rises above the top.
        return System.Math.Clamp(at, 0, e.NumOrNull("height") ?? depth);
    }

    /// <summary>The margins either side of the cut, from <c>margin</c>/<c>marginA</c>/<c>marginB</c>.</summary>
    public static (double A, double B) Margins(Entity view)
    {
        double shared = view.NumOrNull("margin") ?? DefaultMargin;
        return (view.NumOrNull("marginA") ?? shared, view.NumOrNull("marginB") ?? shared);
    }

    /// <summary>
    /// The section line across a path element at its station. It runs square to the path over the
    /// element's frame, with the margins either side. The result is null when the view is no such section
    /// or the path has no length.
    /// </summary>
    public static List<Vec2>? Line(IModelView m, IServices? services, Entity view)
    {
        if (!Is(view) || !(m.Get(view.Str(Key)!) is { } e) || !IsPath(e)) return null;
        var path = PathCurve.Of(e);
        // A path shorter than 1e-9 m has no usable tangent, so no section line is given.
        if (path.Length < 1e-9) return null;
        double at = Station(m, e, view);
        Vec2 sightline = path.TangentAt(at);
        if (view.Bool("flip")) sightline = -sightline;
        var (marginA, marginB) = Margins(view);
        // This is the direction the section line runs, square to the sightline. Flipping the
        // sightline also reverses it.
        Vec2 leftwards = -sightline.Perp;
        double lo, hi;
        switch (services?.Get<IPathElements>()?.FrameOf(e, m))
        {
            case { } span:
                lo = span.YMin;
                hi = span.YMax;
                break;
            default:
                // no frame of its own: 0.15 m either side
                lo = -0.15;
                hi = 0.15;
                break;
        }
        (lo, hi) = view.Bool("flip") ? (lo, hi) : (-hi, -lo);
        var point = path.PointAt(at);
        // The line runs from the low offset less marginA to the high offset plus marginB. With the
        // default 0.15 frame and 0.5 margins that is 1.3 m long, centred on the path point.
        return [point + leftwards * (lo - marginA), point + leftwards * (hi + marginB)];
    }

    /// <summary>
    /// The drawing-space window a section is cut down to. It covers the spread of what the section reads,
    /// so a view placed on a sheet is the section and not the whole model around it. Its margins lie either
    /// side.
    /// </summary>
    public static (ViewSpec? Spec, string? Reason) Spec(IModelView m, Entity view, IReadOnlyList<DrawPart> parts,
        IServices? services, bool hidden)
    {
        if (!(m.Get(view.Str(Key) ?? "") is { } e))
            return (null, "The element the section cuts across is gone.");
        // The shared margin also pads the rise above and below. Only the sideways span uses
        // marginA/marginB.
        double margin = view.NumOrNull("margin") ?? DefaultMargin;
        var (x, _) = Margins(view);
        var (_, y) = Margins(view);
        // When no depth is set, the view's depth falls back to the shared margin.
        double depth = view.NumOrNull("depth") ?? margin;
        var touches = parts.Where(p => p.Element == e.Id).SelectMany(p => p.Solid.Vertices).ToList();
        if (IsPath(e))
        {
            var along = Line(m, services, view);
            if (along is not { Count: 2 }) return (null, "The element the section cuts across has no length.");
            var line = ViewSpec.Section(along[0], along[1], depth, hidden);
            // a section's width runs along its line and its rise up the model: taken from the pieces it
            // reads, or from the line and the element's storey when there are none.
            double minSlice, maxSlice, minRise, maxRise;
            if (touches.Count > 0)
            {
                // This maps each vertex into the section frame and keeps only its position along
                // the line.
                var slice = touches.Select(v => line.Frame.Map(v).X).ToList();
                minSlice = System.Math.Min(slice.Min(), x);
                // The margins widen the span on both sides. Here the slice is pulled out to cover
                // the line less marginB, and line 133 then adds marginB again beyond that.
                maxSlice = System.Math.Max(slice.Max(), (along[1] - along[0]).Length - y);
                minRise = touches.Min(v => v.Z);
                maxRise = touches.Max(v => v.Z);
            }
            else
            {
                minSlice = x;
                maxSlice = (along[1] - along[0]).Length - y;
                var storey = Spatial.StoreyOf(m, e.Id);
                minRise = storey?.Num("elevation", 0) ?? 0;
                // The ?? binds last, so this reads (minRise + storey?.Num(...)) ?? 3. With no
                // storey the rise top is 3, not minRise + 3. With a storey at 2 m and height 3 it
                // is 5.
                maxRise = minRise + storey?.Num("height", 3) ?? 3;
            }
            return (line with { Span = (minSlice - x, maxSlice + y), Rise = (minRise - margin, maxRise + margin) }, null);
        }
        // The cut plane sits at the element's base plus the station, looking straight down.
        double baseZ = Spatial.Base(m, e) + Station(m, e, view);
        double turn = e.Num("rotation", 0) * System.Math.PI / 180;
        double ex, ey;
        if (e.Attrs["at"] is JsonArray at && at.Count >= 2)
        {
            // an element given an explicit point
            ex = Zensaren.Model.Json.Number(at[0]) ?? 0;
            ey = Zensaren.Model.Json.Number(at[1]) ?? 0;
        }
        else
        {
            // otherwise the middle between the extremes of its own pieces
            ex = touches.Count > 0 ? (touches.Min(v => v.X) + touches.Max(v => v.X)) / 2 : 0;
            ey = touches.Count > 0 ? (touches.Min(v => v.Y) + touches.Max(v => v.Y)) / 2 : 0;
        }
        // "rotation" is in degrees. "across" and "up" are the element's own axes turned by it in
        // plan.
        var across = new Vec3(System.Math.Cos(turn), System.Math.Sin(turn), 0);
        var up = new Vec3(-System.Math.Sin(turn), System.Math.Cos(turn), 0);
        // the origin at the cut height over the element, turned with the element's own rotation
        var frame = new ViewFrame(new Vec3(ex, ey, baseZ), across, up, -Vec3.UnitZ);
        // With no pieces, a 0.3 m square around the origin stands in, so the min/max below are
        // never taken over an empty list.
        var others = touches.Count > 0 ? touches.Select(frame.Map).ToList() : [new Vec2(-0.15, -0.15), new Vec2(0.15, 0.15)];
        return (new ViewSpec("section", frame, true, depth, null, 0, hidden)
        {
            Span = (others.Min(p => p.X) - x, others.Max(p => p.X) + y),
            Rise = (others.Min(p => p.Y) - margin, others.Max(p => p.Y) + margin),
        }, null);
    }

    /// <summary>
    /// Applies changes to a section view's attributes: its element, station, flip, margins and depth, and
    /// the section line it reads. Returns the view's display <c>name</c>. This is the name given, or else
    /// one built from the cut element and the station.
    /// </summary>
    public static string Set(ICommandContext ctx, JsonObject attrs, JsonObject changes)
    {
        var m = ctx.Model;
        var elementId = (string?)changes[Key] ?? attrs.Str(Key)
            ?? throw new CommandException("A section across needs its element.");
        var element = m.Get(elementId) ?? throw new CommandException("There is no such element to cut across.");
        // This is checked before anything is written. An element with neither a path nor a storey
        // has nowhere to place a station.
        if (Spatial.StoreyOf(m, element.Id) == null && !IsPath(element))
            throw new CommandException($"„{element.Name}” cannot be cut across: it has no axis and stands on no storey.");
        attrs[Key] = element.Id;
        // how far a station can run: along a path its length, otherwise the element's height or its storey's
        double length = IsPath(element)
            ? PathCurve.Of(element).Length
            : element.NumOrNull("height") ?? (Spatial.StoreyOf(m, element.Id) is { } floor ? floor.Num("height", 3) : 3);
        if (changes.ContainsKey("station"))
        {
            // A station that is given but not a number falls to the middle. Any station is clamped
            // into [0, length] and rounded to 4 places.
            attrs["station"] = System.Math.Round(System.Math.Clamp(Zensaren.Model.Json.Number(changes["station"]) ?? length / 2, 0, length), 4);
        }
        else if (attrs["station"] == null)
        {
            // a section with no station yet sits in the middle of the element rather than on its end
            attrs["station"] = System.Math.Round(length / 2, 4);
        }
        if (changes.ContainsKey("flip"))
        {
            // Only a JSON true sets the flag. Any other value, null included, removes it, so
            // "flip" is either true or absent.
            if (changes["flip"] is JsonValue value && value.TryGetValue(out bool flip) && flip)
                attrs["flip"] = true;
            else attrs.Remove("flip");
        }
        if (changes.ContainsKey("margin"))
        {
            // A null margin resets to the default 0.5 m. The negated test also throws on NaN.
            var amount = Zensaren.Model.Json.Number(changes["margin"]) ?? DefaultMargin;
            if (!(amount >= 0 && amount <= 20)) throw new CommandException("The margin is between 0 and 20 m.");
            attrs["margin"] = amount;
        }
        foreach (var key in new[] { "marginA", "marginB" })
            if (changes.ContainsKey(key))
            {
                // A marginA/marginB that is null or not a number is removed, so the side falls
                // back to the shared margin.
                if (Zensaren.Model.Json.Number(changes[key]) is { } amount)
                {
                    if (!(amount >= 0 && amount <= 20)) throw new CommandException("The margin is between 0 and 20 m.");
                    attrs[key] = System.Math.Round(amount, 4);
                }
                else attrs.Remove(key);
            }
        if (changes.ContainsKey("depth"))
        {
            var depth = Zensaren.Model.Json.Number(changes["depth"]);
            // A depth of zero, below zero, or not a number removes the attribute, and the default
            // then applies.
            if (depth is > 0) attrs["depth"] = depth; else attrs.Remove("depth");
        }
        // the section line it reads, kept on the view itself
        var view = new Entity("", "ZensarenView", "", attrs);
        var span = Line(m, ctx.Services, view);
        // When there is no line (not a path, or no length), stale start/end/pts are cleared so
        // they never outlive the element.
        if (span is { Count: 2 })
        {
            attrs["start"] = new JsonArray(Math.Round(span[0].X, 6), Math.Round(span[0].Y, 6));
            attrs["end"] = new JsonArray(Math.Round(span[1].X, 6), Math.Round(span[1].Y, 6));
            attrs["pts"] = SectionPaths.PointsJson(span);
        }
        else
        {
            attrs.Remove("start");
            attrs.Remove("end");
            attrs.Remove("pts");
        }
        var name = (string?)changes["name"];
        if (name == null)
        {
            // The default name is the element name and the station to two decimals, written with
            // invariant digits, for example "Wall 3 · 1.25 m".
            name = $"{element.Name} · {Num(attrs, "station").ToString("0.00", CultureInfo.InvariantCulture)} m";
        }
        return name;
    }

    public static Entity Create(ICommandContext ctx, string elementId, double? station, double? margin = null,
        bool flip = false, string? discipline = null, double scale = 20)
    {
        var attrs = new JsonObject(default(JsonNodeOptions?)) { ["kind"] = "section", ["scale"] = scale };
        if (!string.IsNullOrEmpty(discipline)) attrs["discipline"] = discipline;
        var changes = new JsonObject(default(JsonNodeOptions?)) { [Key] = elementId };
        if (station is { } at) changes["station"] = at;
        if (margin is { } grip) changes["margin"] = grip;
        if (flip) changes["flip"] = true;
        // Set validates and fills attrs before the view gets an id, so a failure throws before
        // anything is added.
        var name = Set(ctx, attrs, changes);
        var view = new Entity(ctx.NewId(), "ZensarenView", name, attrs);
        ctx.Add(view);
        return view;
    }

    static string? Str(this JsonObject o, string k)
        => o[k] is JsonValue value && value.TryGetValue(out string? text) ? text : null;

    static double Num(this JsonObject o, string k)
        => Zensaren.Model.Json.Number(o[k]) ?? 0;
}
