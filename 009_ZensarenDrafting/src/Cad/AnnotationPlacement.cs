using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.Model.Json;

namespace Zensaren.Drafting.Cad;

/// <summary>
/// The IElementPlacement for annotations and grids. Each kind keeps its own copy of where it sits: a hatch
/// boundary's loops, a symbol's placement, a tag's point, elbow and leader end, a text's point and angle, a
/// dimension's stations. When the element moves, every one of those copies moves with it.
/// </summary>
public sealed class AnnotationPlacement : IElementPlacement
{
    /// <summary>
    /// A set that answers Contains with true for every id, so Carry treats every element as moving;
    /// it enumerates as empty and Count is int.MaxValue, so only membership tests give a meaningful
    /// answer.
    /// </summary>
    private sealed class Everything : IReadOnlySet<string>
    {
        public static readonly Everything Set = new();
        public int Count => int.MaxValue;
        public bool Contains(string item) => true;
        public bool IsProperSubsetOf(IEnumerable<string> other) => false;
        public bool IsProperSupersetOf(IEnumerable<string> other) => true;
        public bool IsSubsetOf(IEnumerable<string> other) => false;
        public bool IsSupersetOf(IEnumerable<string> other) => true;
        public bool Overlaps(IEnumerable<string> other) => other.Any();
        public bool SetEquals(IEnumerable<string> other) => false;
        public IEnumerator<string> GetEnumerator() => ((IEnumerable<string>)Array.Empty<string>()).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public bool Handles(Entity e) => e.Class is "IfcAnnotation" or "IfcGrid";

    /// A shape carried through a placement. A mirrored arc runs from the transformed end back to the
    /// transformed start, so it stays counter-clockwise; a mirrored ellipse flips its major axis and
    /// reflects its parameter range.
    public static Shape Map(Shape s, Placement2D t) => s switch
    {
        Line l => new Line(t.Point(l.A), t.Point(l.B)),
        Polyline p => new Polyline(p.Pts.Select(t.Point).ToList(), p.Closed),
        Circle c => c with { C = t.Point(c.C) },
        Arc a => t.Mirrored
            ? new Arc(t.Point(a.C), a.R, Geo.NormAngle(t.Angle(a.End)), Geo.NormAngle(t.Angle(a.Start)))
            : new Arc(t.Point(a.C), a.R, Geo.NormAngle(t.Angle(a.Start)), Geo.NormAngle(t.Angle(a.End))),
        Ellipse el => t.Mirrored
            ? new Ellipse(t.Point(el.C), t.Dir(el.M) * -1, el.Ratio,
                el.Whole ? 0 : Geo.NormAngle(Math.PI - el.End), el.Whole ? 0 : Geo.NormAngle(Math.PI - el.Start))
            : el with { C = t.Point(el.C), M = t.Dir(el.M) },
        _ => s,
    };

    /// <summary>The point an attribute holds.</summary>
    private static Vec2 P(JsonNode n) => Args.PointOf(n);

    /// <summary>The placement to carry an element's content by. Content that sits on a sheet is drawn in the
    /// sheet's paper frame, so the placement is taken into view space, applied there and brought back to
    /// paper with the sheet's height from Sheets.PaperOf. Content on no sheet is carried by the placement
    /// as given.</summary>
    public static Placement2D OnPaper(IModelView m, JsonObject attrs, Placement2D t)
    {
        // A sheet id that names no element, or an element that is not a sheet, leaves the
        // placement as given.
        if ((string?)attrs["sheetId"] is not { } sheet || m.Get(sheet)?.Class != "ZensarenSheet") return t;
        double height = Sheets.PaperOf(m.Get(sheet)!).Item2;
        // The turn and axis are negated because the paper frame's vertical axis runs the other way
        // from view space, so angles measured there flip sign.
        return new Placement2D(p => PaperViews.ToPaper(t.Point(PaperViews.ToView(p, height)), height),
            -t.Turn, t.Mirrored, -t.Axis, t.Rise);
    }

    private static JsonArray J(Vec2 p) => new(p.X, p.Y);

    /// <summary>The attributes of an element carried by a placement. A tag's leader end that is held on an
    /// element moves only when that element is moving too or no longer exists; a dimension's stations keep
    /// their bindings only to elements that are moving.</summary>
    public static JsonObject Carry(IModelView m, Entity e, Placement2D t, IReadOnlySet<string> moving)
    {
        JsonObject attrs = e.CloneAttrs();
        if (e.Class == "IfcGrid")
        {
            if (attrs["axes"] as JsonArray is { } axes)
                foreach (JsonObject ax in axes.OfType<JsonObject>())
                {
                    // Both ends of every grid axis are carried as plain points; axes that are not
                    // objects are left as they are.
                    ax["a"] = J(t.Point(P(ax["a"])));
                    ax["b"] = J(t.Point(P(ax["b"])));
                }
        }
        else switch (e.PredefinedType)
        {
            case "DRAFT":
                if (Drafts.ShapeOf(e) is { } dsh) attrs["shape"] = Map(dsh, t).ToJson();
                if (attrs["hatch"] is JsonObject hatch)
                    hatch["loops"] = new JsonArray(Drafts.HatchLoops(e)
                        .Select(l => (JsonNode?)new JsonArray(l.Select(q => (JsonNode?)J(t.Point(q))).ToArray())).ToArray());
                break;
            case "TAG":
            case "LEGEND":
                attrs["at"] = J(t.Point(P(attrs["at"])));
                if (attrs["elbow"] is JsonArray) attrs["elbow"] = J(t.Point(P(attrs["elbow"])));
                // A leader end held on an element stays put unless that element moves too; an end
                // with no host, or whose host no longer exists, always follows the tag.
                if (attrs["end"] is JsonArray && ((string?)attrs["element"] is not { } host ||
                    TagHold.Moves(m, host, moving) || m.Get(host) is null))
                    attrs["end"] = J(t.Point(P(attrs["end"])));
                break;
            case "SYMBOL":
                SymbolInstances.Carry(attrs, OnPaper(m, attrs, t));
                break;
            case "SHEETLEGEND":
            case "SCALEBAR":
            case "NORTHARROW":
                if (attrs["at"] is JsonArray) attrs["at"] = J(t.Point(P(attrs["at"])));
                break;
            case "TABLE":
            case "TEXT":
            case "TABLEPART":
                attrs["at"] = J(t.Point(P(attrs["at"])));
                double angle = Number(attrs["angle"]) ?? 0, turned = t.Angle(angle * Math.PI / 180) * 180 / Math.PI;
                // A mirrored text is turned back upright; its anchor or alignment moves to the other side.
                if (t.Mirrored && e.PredefinedType == "TEXT")
                {
                    // Brought into (-180, 180] first so one upright test covers any number of full
                    // turns; the small tolerances keep exactly 90 upright and exactly -90 flipped.
                    turned = Math.IEEERemainder(turned, 360);
                    if (turned is > 90.000000001 or <= -89.999999999)
                    {
                        // Turning by half a circle keeps the text on the same line but reads it
                        // left to right again, e.g. 150 becomes -30 and -120 becomes 60.
                        turned += turned > 0 ? -180 : 180;
                        Vec2 axis = new(Math.Cos(turned * Math.PI / 180), Math.Sin(turned * Math.PI / 180));
                        // With a known width the anchor slides back along the new reading
                        // direction by that width, so the text still covers the span it covered
                        // before; without a width the alignment swaps instead and center needs no
                        // change.
                        if (Number(attrs["width"]) is { } rw && rw > 0) attrs["at"] = J(P(attrs["at"]) - axis * rw);
                        else if ((string?)attrs["align"] != "center")
                            attrs["align"] = (string?)attrs["align"] == "right" ? "left" : "right";
                    }
                }
                attrs["angle"] = turned;
                break;
            case "DIMENSION":
                // A linear dimension held on standing elements while others move only shifts its line.
                if (Dimensions.IsLinear(e) && Held(e, t, moving) is { } held) { attrs["at"] = J(P(attrs["at"]) + held); break; }
                if (Dimensions.IsLinear(e))
                {
                    // Each station is carried; it keeps its binding only when the bound element is moving.
                    var stations = Dimensions.Stations(e).Select(s => (w: t.Point(s.P),
                        hold: s.R is { } r && moving.Contains(r.Element) ? r : null)).ToList();
                    Dimensions.Write(attrs, stations, null);
                    if (attrs["at"] is JsonArray) attrs["at"] = J(t.Point(P(attrs["at"])));
                    if (attrs["dir"] is JsonArray) attrs["dir"] = J(t.Dir(P(attrs["dir"])));
                    Dimensions.WriteOffsets(attrs,
                        Dimensions.OffsetsOf(attrs, stations.Count - 1).Select(o => o is { } v ? t.Dir(v) : (Vec2?)null).ToList());
                    break;
                }
                // Non-linear dimensions carry only whichever of their defining points are present.
                foreach (string k in new[] { "a", "b", "at" })
                    if (attrs[k] is JsonArray) attrs[k] = J(t.Point(P(attrs[k])));
                break;
        }
        return attrs;
    }

    /// <summary>The shift of a linear dimension's line under a plain move when some of its stations are held
    /// on elements that are not moving: the part of the move across the dimension's direction. Null when the
    /// placement turns or mirrors, nothing is moving, the dimension has no line point, fewer than two stations,
    /// no station held on a standing element, or no direction.</summary>
    private static Vec2? Held(Entity e, Placement2D t, IReadOnlySet<string> moving)
    {
        if (t.Turn != 0 || t.Mirrored || moving.Count == 0 || e.Attrs["at"] is not JsonArray) return null;
        var all = Dimensions.Stations(e);
        if (all.Count < 2 || !all.Any(s => s.R is { } r && !moving.Contains(r.Element))) return null;
        if (Dimensions.Along(e.Attrs, all[0].P, all[^1].P) is not { } along) return null;
        // The image of the origin under a placement with no turn or mirror is the pure shift of
        // the move.
        Vec2 lie = t.Point(default);
        Vec2 u = along.Perp;
        // Only the part of the shift across the dimension's direction is kept, e.g. a shift of (3,
        // 4) on a dimension along x gives (0, 4).
        return u * Vec2.Dot(lie, u);
    }

    /// The attributes carried as though every element were moving.
    public JsonObject Carried(IModelView m, Entity e, Placement2D t) => Carry(m, e, t, Everything.Set);

    public void Transform(ICommandContext ctx, Entity e, Placement2D t, IReadOnlySet<string> moving)
    {
        // Called before Replace so the draft entry is in place before its new attributes are
        // written.
        if (e.PredefinedType == "DRAFT") Drafts.Require(ctx.Model, e.Id, true);
        ctx.Replace(e.With(attrs: Carry(ctx.Model, e, t, moving)));
    }

    public string Copy(ICommandContext ctx, Entity e, Placement2D t)
    {
        // An empty moving set means no station of the copy keeps a binding, and a tag's leader end
        // follows the copy only when its host is gone or it has none.
        Entity copy = new(ctx.NewId(), e.Class, e.Name, Carry(ctx.Model, e, t, new HashSet<string>()), e.PredefinedType);
        ctx.Add(copy);
        return copy.Id;
    }
}
