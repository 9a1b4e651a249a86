using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Rebar;

/// <summary>
/// A label as it stands around a reinforcement set. <c>parts</c> are its ordered fields:
/// count, diameter, step, length, the bar's mark, its steel grade, its layer. A kind
/// fixes them until they are set otherwise. <c>direction</c> lays the text flat, along
/// the bars or at an angle (<c>angle:40</c>). <c>side</c> says where it stands and
/// <c>offset</c> how far off. <c>leader</c> draws none, one, or one to each bar.
/// <c>line</c> adds the dimension string of a distribution or none. <c>balloon</c> off
/// drops the mark's balloon. Client text is <c>text:</c> among the parts and is carried
/// verbatim.
/// </summary>
public sealed record LabelStyle
{
    /// <summary>The accepted spellings.</summary>
    public static readonly string[] Kinds = ["bars", "stirrups", "columnBars", "runs", "sets"];
    public static readonly string[] Tokens = ["count", "diameter", "step", "length", "mark", "steel", "layer"];
    public static readonly string[] Directions = ["horizontal", "along"];
    public static readonly string[] Sides = ["auto", "above", "below", "left", "right"];
    public static readonly string[] Leaders = ["none", "one", "each"];
    public static readonly string[] Lines = ["none", "string"];

    public const string Key = "label";

    public LabelStyle(IReadOnlyList<string> Parts, bool Balloon, string Direction,
        string Side, double Offset, string Leader, string Line)
    {
        this.Parts = Parts;
        this.Balloon = Balloon;
        this.Direction = Direction;
        this.Side = Side;
        this.Offset = Offset;
        this.Leader = Leader;
        this.Line = Line;
        // Kind is always "bars" unless an initializer sets it; Default and Apply both copy it
        // forward, since Apply needs it for the yes leader.
        Kind = "bars";
    }

    /// <summary>The fields of the label, in order.</summary>
    public IReadOnlyList<string> Parts { get; init; }
    public bool Balloon { get; init; }
    /// <summary><c>horizontal</c> reads flat, <c>along</c> with the bars, <c>angle:30</c> aside.</summary>
    public string Direction { get; init; }
    /// <summary><c>auto</c> where it fits, or above / below / left / right.</summary>
    public string Side { get; init; }
    /// <summary>The gap between what the text bounds and the text, in mm on paper.</summary>
    public double Offset { get; init; }
    /// <summary><c>none</c> draws no leader; <c>one</c> runs one to the bars;
    /// <c>each</c> one to each bar.</summary>
    public string Leader { get; init; }
    /// <summary><c>none</c> or <c>string</c>, a dimension string with the label.</summary>
    public string Line { get; init; }
    /// <summary>The kind of label this is, set by <see cref="Default"/>.</summary>
    public string Kind { get; init; }

    /// <summary>The built-in style of a label <em>kind</em>: stirrups and runs show
    /// their spacing along the bars with one leader and a dimension string, a column's
    /// bars get one leader each, sets show their layer.</summary>
    public static LabelStyle Default(string kind) => kind switch
    {
        "stirrups" or "runs" =>
            new LabelStyle(["count", "diameter", "step"], true, "along", "auto", 4, "one", "string") { Kind = kind },
        "columnBars" =>
            new LabelStyle(["count", "diameter"], true, "horizontal", "auto", 4, "each", "none") { Kind = kind },
        "sets" =>
            new LabelStyle(["count", "diameter", "step", "layer"], true, "along", "auto", 0, "one",
                "string") { Kind = kind },
        _ => new LabelStyle(["count", "diameter", "length"], true, "horizontal", "auto", 4, "each", "none")
        { Kind = kind }
    };

    /// <summary>Whatever stands set is filled in; the rest stands where it was —
    /// <c>null</c> leaves it. <c>leader</c> may be a yes/no: yes is the kind's
    /// built-in leader, no is <c>none</c>.</summary>
    public LabelStyle Apply(JsonObject? o)
    {
        if (o is null)
            return this;
        var list = o["parts"] is JsonArray a
            ? a.Select(x => (string?)x).OfType<string>().ToList() : null;
        var leader = o["leader"] is JsonValue jb && jb.TryGetValue<bool>(out var lb)
            ? (lb ? Default(Kind).Leader : "none")
            : (string?)o["leader"] is { } l && Leaders.Contains(l) ? l : Leader;
        // An empty parts list keeps the current parts, so a label never ends up with no fields
        // from Apply. Direction and side are taken as given here; only Patch checks them.
        return new LabelStyle(list is { Count: > 0 } ? list : Parts,
            o["balloon"] is JsonValue jv && jv.TryGetValue<bool>(out var b) ? b : Balloon,
            (string?)o["direction"] ?? Direction, (string?)o["side"] ?? Side,
            Json.Number(o["offset"]) ?? Offset, leader, (string?)o["line"] is { } line && Lines.Contains(line) ? line : Line)
        { Kind = Kind };
    }

    /// <summary>The effective style: the kind's built-in, the project, the type, the
    /// element — <see cref="Apply"/> each.</summary>
    public static LabelStyle Resolve(string kind, RebarSettings st,
        JsonObject? type = null, JsonObject? element = null)
        => Default(kind).Apply(st.Labels.GetValueOrDefault(kind)).Apply(type).Apply(element);

    /// <summary>
    /// Kind is not written out; it comes from the set, not from the stored style.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["parts"] = new JsonArray([.. Parts.Select(p => (JsonNode)p)]), ["balloon"] = Balloon,
        ["direction"] = Direction, ["side"] = Side, ["offset"] = Offset, ["leader"] = Leader,
        ["line"] = Line
    };

    /// <summary>The angle, when the text runs at one: <c>angle:30</c> lays it set at 30°.
    /// (Length of "angle:" = 6.)</summary>
    public static double? AngleOf(string direction)
        => direction.StartsWith("angle:", StringComparison.Ordinal)
           && double.TryParse(direction.AsSpan(6), NumberStyles.Float, CultureInfo.InvariantCulture, out var a)
            ? a
            : null;

    /// <summary>
    /// A patch on the style saved for one set. No patch gives no style; a <c>null</c>
    /// field removes it, and a style left empty gives <c>null</c> — the set answers to its
    /// kind's built-in from then on. <c>parts</c> are the fields in the order given, or a
    /// string of them split at spaces; <c>balloon</c> is yes/no; <c>direction</c> is
    /// <c>horizontal</c>, <c>along</c>, or <c>angle:30</c>; <c>side</c>; <c>offset</c> in mm
    /// on paper, 0 to 100; <c>leader</c> none / one / each, or yes/no for back to the
    /// built-in or <c>none</c>; <c>line</c> none or string.
    /// </summary>
    public static JsonObject? Patch(JsonObject? now, JsonNode? patch)
    {
        if (patch is null)
            return null;
        if (patch is not JsonObject o)
            throw new CommandException("A label style is an object: parts, balloon, direction, side, offset, leader, line.");
        // The stored style is cloned, so a throw partway through never leaves the caller's object
        // half patched.
        var s = (JsonObject?)now?.DeepClone() ?? new JsonObject();
        // A null value deletes the key, so the set falls back to whatever the type, project or
        // built-in gives for that field.
        foreach (var (k, v) in o)
            if (v is null)
                s.Remove(k);
            else
                switch (k)
                {
                    case "parts":
                        // Non-string array items are dropped silently; a plain string is split at
                        // spaces, so "count diameter step" gives three parts.
                        var kept = v is JsonArray ja ? [.. ja.Select(x => (string?)x).OfType<string>()]
                            : ((string?)v ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
                        foreach (var p in kept)
                            if (!Tokens.Contains(p) && !p.StartsWith("text:", StringComparison.Ordinal))
                                throw new CommandException($"„{p}” is not a part of a label ({string.Join(", ", Tokens)}, text:…).");
                        // A parts list left empty is removed rather than stored, matching Apply,
                        // which ignores an empty list.
                        if (kept.Count == 0)
                            s.Remove(k);
                        else
                            s[k] = new JsonArray([.. kept.Select(p => (JsonNode)p)]);
                        break;
                    case "balloon":
                        s[k] = v is JsonValue jb && jb.TryGetValue<bool>(out var flag) ? flag :
                            throw new CommandException("balloon is yes or no.");
                        break;
                    case "leader":
                        if (v is JsonValue jl && jl.TryGetValue<bool>(out var on))
                        {
                            // Leader yes is stored as true rather than a name, so Apply
                            // later resolves it to the kind's built-in leader.
                            if (on)
                                s[k] = true;
                            else
                                s[k] = "none";
                        }
                        else
                        {
                            var l = (string?)v ?? "";
                            if (!Leaders.Contains(l))
                                throw new CommandException("The leader is none, one, or one to each bar (each).");
                            s[k] = l;
                        }
                        break;
                    case "line":
                        var ln = (string?)v ?? "";
                        if (!Lines.Contains(ln))
                            throw new CommandException($"A distribution is marked with a dimension string (string) or without a line (none).");
                        s[k] = ln;
                        break;
                    case "direction":
                        var d = (string?)v ?? "";
                        // Anything starting "angle:" with an invariant-culture number passes, such
                        // as "angle:30" or "angle:-15.5"; the angle's range is not checked.
                        if (!Directions.Contains(d) && AngleOf(d) is null)
                            throw new CommandException($"The text runs horizontal, along the bars, or at an angle (angle:30).");
                        s[k] = d;
                        break;
                    case "side":
                        var sd = (string?)v ?? "";
                        if (!Sides.Contains(sd))
                            throw new CommandException("The label stands above, below, left or right of the bars, or where it fits (auto).");
                        s[k] = sd;
                        break;
                    case "offset":
                        if (Json.Number(v) is not { } of)
                            throw new CommandException("The offset is in mm on paper.");
                        // Written negated so a NaN offset fails as well; 0 and 100 are both
                        // allowed.
                        if (!(of >= 0 && of <= 100))
                            throw new CommandException("The offset is between 0 and 100 mm.");
                        s[k] = of;
                        break;
                    default:
                        throw new CommandException("„" + k + "” is not a field of a label style.");
                }
        // An object with no keys left becomes null, so a set stops carrying a style of its own.
        return s.Count == 0 ? null : s;
    }

    /// <summary>Whether this style would balloon the mark: only when the style says so
    /// and the mark is set (0 means none).</summary>
    public bool ShowsBalloon(int mark) => Balloon && mark > 0;

    /// <summary>The body of a label: the set's fields in the notation's forms, with the
    /// client's <c>text:</c> parts carried verbatim. Nothing is written that the set does
    /// not have.</summary>
    public string Text(LabelFacts f, Notation? n = null)
    {
        // With no notation given, the default notation is used.
        n ??= RebarNotation.Default;
        var sb = new StringBuilder();
        string? prev = null;
        foreach (var p in Parts)
        {
            var part = p switch
            {
                "count" => f.Count.Length > 0 ? n.Format("count", t => t == "count" ? f.Count : null) : null,
                "diameter" => RebarShapes.Dia(f.Diameter, n),
                "step" => f.Step is { } sp ? n.Format("step", t => t == "step" ? sp : null) : null,
                "length" => f.Length is { } l ? n.Format("length", t => t == "length" ? RebarShapes.Mm(l) : null) : null,
                "mark" => f.Mark.Length > 0 ? f.Mark : null,
                "layer" => f.Layer,
                "steel" => f.Steel.Length > 0 ? n.Format("steel", t => t == "steel" ? f.Steel : null) : null,
                _ when p.StartsWith("text:", StringComparison.Ordinal) => p[5..],
                _ => null
            };
            // Fields the set lacks give null or empty and are skipped, along with their separator.
            if (string.IsNullOrEmpty(part))
                continue;
            // A step, and a diameter right after the count, join without a space.
            if (!(sb.Length == 0
                  || p == "step"
                  || (p == "diameter" && prev == "count")))
                sb.Append(' ');
            sb.Append(part);
            // prev is only set by a part that was written, so a skipped count does not glue the
            // diameter to an earlier field.
            prev = p;
        }
        // Only a non-default notation is trimmed, since its formats may add edge spaces.
        return n.IsDefault ? sb.ToString() : sb.ToString().Trim();
    }

    public void Deconstruct(out IReadOnlyList<string> Parts, out bool Balloon, out string Direction,
        out string Side, out double Offset, out string Leader, out string Line)
    {
        Parts = this.Parts;
        Balloon = this.Balloon;
        Direction = this.Direction;
        Side = this.Side;
        Offset = this.Offset;
        Leader = this.Leader;
        Line = this.Line;
    }
}
