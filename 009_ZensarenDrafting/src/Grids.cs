using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting;

/// <summary>The structural grid: tagged axes read off an IfcGrid, the tags they take and
/// how they are renumbered, and the marks a view draws for them.</summary>
public static class Grids
{
    /// <summary>The axes an IfcGrid stands for, in the order stored. Each element of its
    /// "axes" attribute gives a tag ("?" when it has none), the ends "a" and "b" and,
    /// optionally, which ends carry a bubble: "both", "start", "end" or "none" — anything
    /// else is read as nothing said.</summary>
    public static List<Axis> Axes(Entity grid)
    {
        if (grid.Attrs["axes"] is not JsonArray axes) return new List<Axis>();
        return axes.OfType<JsonObject>()
            .Select(o =>
            {
                string tag = (string)o["tag"] ?? "?";
                Vec2 a = P(o["a"]);
                Vec2 b = P(o["b"]);
                string ends = (string)o["ends"];
                return new Axis(tag, a, b, ends is "both" or "start" or "end" or "none" ? (string)o["ends"] : null);
            })
            .ToList();
    }

    private static Vec2 P(JsonNode n) => Args.PointOf(n);

    /// <summary>An axis's id: its grid's id and its tag, joined by '#'.</summary>
    public static string AxisId(string gridId, string tag) => gridId + "#" + tag;

    /// <summary>The axis id's two sides, or null when this is not one.</summary>
    public static (string grid, string tag)? ParseAxisId(string id)
    {
        int i = id.IndexOf('#');
        return i <= 0 ? null : (id[..i], id[(i + 1)..]);
    }

    /// <summary>The model's own grid: the first IfcGrid that no driven element stands for,
    /// else a new, empty one added to the model.</summary>
    public static Entity Ensure(ICommandContext ctx)
    {
        var driven = ctx.Services.All<IDrivenElements>();
        if (ctx.Model.OfClass("IfcGrid").FirstOrDefault(g => !driven.Any(d => d.Drives(ctx.Model, g))) is { } existing)
            return existing;
        var grid = new Entity(ctx.NewId(), "IfcGrid", "Grid", new JsonObject
        {
            ["axes"] = new JsonArray(),
        });
        ctx.Add(grid);
        return grid;
    }

    // ------------------------------------------------------------------
    // Tags.
    //
    // A tag increments: 1, 2, 3 — or A, B, C, running on past Z to AA.
    // A trailing number counts on; trailing letters step like digits.
    // ------------------------------------------------------------------

    /// <summary>The tag after this one. A trailing number gets one higher; trailing letters
    /// advance like digits (A .. Z, then AA, and AZ on to BA). A tag ending in anything else
    /// has a 1 appended.</summary>
    public static string Next(string tag)
    {
        var n = Regex.Match(tag, @"^(.*?)(\d+)$");
        if (n.Success)
            return n.Groups[1].Value
                + (long.Parse(n.Groups[2].Value, CultureInfo.InvariantCulture) + 1).ToString(CultureInfo.InvariantCulture);
        // With no characters there is nothing to step, so an empty tag counts from 1.
        if (tag.Length == 0) return "1";
        var chars = tag.ToCharArray();
        for (int i = chars.Length - 1; i >= 0; i--)
        {
            char c = chars[i];
            if (c is >= 'A' and < 'Z' or >= 'a' and < 'z')
            {
                chars[i]++;
                return new string(chars);
            }
            // A Z becomes A and the carry moves one place left; any character that is neither a
            // letter nor a digit ends the carry and the tag gets a 1 appended instead.
            if (c is 'Z' or 'z') chars[i] = c == 'Z' ? 'A' : 'a';
            else return tag + "1";
        }
        // Every letter rolled over from Z to A, so one more place is added in front, in the case
        // of the first letter: ZZ gives AAA, zz gives aaa.
        return (char.IsUpper(tag[0]) ? "A" : "a") + new string(chars);
    }

    /// <summary>The tag before this one, or null when there is none: nothing below "A" or
    /// below 0. The inverse of <see cref="Next"/> for letters and numbers — C down to B,
    /// AA down to Z, B10 down to B9 — for the tags laid by <see cref="Series"/> counting
    /// down.</summary>
    public static string Prev(string tag)
    {
        var n = Regex.Match(tag, @"^(.*?)(\d+)$");
        if (n.Success)
        {
            long v = long.Parse(n.Groups[2].Value, CultureInfo.InvariantCulture);
            // Nothing comes below 0, so a series counting down stops here rather than reaching -1.
            if (v == 0) return null;
            string width = n.Groups[2].Value;
            string number = (v - 1).ToString(CultureInfo.InvariantCulture);
            // 002 descends to 001, not 1; a zero-padded figure keeps its width.
            return n.Groups[1].Value + (width.Length > 1 && width[0] == '0' ? number.PadLeft(width.Length, '0') : number);
        }
        if (tag.Length == 0 || !char.IsAsciiLetter(tag[^1])) return null;
        var chars = tag.ToCharArray();
        int i = chars.Length - 1;
        while (i >= 0 && char.IsAsciiLetter(chars[i]))
        {
            // A letter above A steps down and the tag is done; an A rolls round to Z and the next
            // place to the left is tried, so BA gives AZ.
            if (chars[i] is not ('A' or 'a')) { chars[i]--; return new string(chars); }
            chars[i] = chars[i] == 'A' ? 'Z' : 'z';
            i--;
        }
        int start = i + 1;
        // A single "A" has nothing before it.
        return chars.Length - start == 1 ? null : new string(chars, 0, start) + new string(chars, start + 1, chars.Length - start - 1);
    }

    /// <summary>count tags from a start: itself, then each successor — or predecessor, when
    /// counting down — by the rules above. Counting down past the lowest tag there is stops
    /// with a message that says to start from a higher one. A grid's own axes are answered
    /// by <see cref="Renumber"/>, which arranges them by their geometry rather than in the
    /// order they happen to be read.</summary>
    public static List<string> Series(string first, int count, bool descending = false)
    {
        var list = new List<string>(count);
        string t = first;
        for (int i = 0; i < count; i++)
        {
            // Only counting down can run out, since Next never returns null; list[^1] is safe here
            // because the start itself is always added first, unless count is zero and the loop
            // never runs.
            if (t == null)
                throw new CommandException(
                    $"Counting down from {first}, the labels run out after {list[^1]}: start from a higher one.");
            list.Add(t);
            t = descending ? Prev(t) : Next(t);
        }
        return list;
    }

    /// <summary>Where a new axis's tag comes from: the one after the last axis its grid has
    /// along the new line's direction, within about a degree either way; else
    /// <paramref name="first"/> when no axis has it yet; else the other scheme's start
    /// ("A" when the first is a number, "1" when it is a letter).</summary>
    public static string NextTag(IReadOnlyList<Axis> axes, Vec2 dir, string first)
    {
        // A cross product below 0.02 between unit directions is about 1.15 degrees, so axes drawn
        // either way along one line count as one direction; the last of them in stored order gives
        // the new tag.
        var along = axes.Where(x => Math.Abs(Vec2.Cross(x.Dir, dir)) < 0.02).ToList();
        if (along.Count > 0) return Next(along[^1].Tag);
        var taken = axes.Select(x => x.Tag).ToHashSet();
        if (axes.Count == 0 || !taken.Contains(first)) return first;
        // The start is taken, but by an axis running another way, so the new direction counts
        // under the other scheme.
        return char.IsDigit(first[0]) ? "A" : "1";
    }

    /// <summary>
    /// Lines the given axes' ends up: each run of parallel axes (within about a degree) is
    /// stretched or trimmed to one extent along its direction, keeping its place across it
    /// and the way it is drawn. <paramref name="to"/> is the axis taken as the reference —
    /// its extent is used and only axes parallel to it are touched; an error where the grid
    /// has no such axis. Without it, a run spans the outermost ends of its members.
    /// <paramref name="only"/> limits the axes moved to those tags; <paramref name="aligned"/>
    /// counts the axes moved.
    /// </summary>
    public static List<Axis> Align(IReadOnlyList<Axis> axes, IReadOnlySet<string> only, out int aligned, string to = null)
    {
        var result = axes.ToList();
        aligned = 0;
        // The reference is matched by tag, so where two axes share a tag only the first is used.
        int reference = to == null ? -1 : axes.ToList().FindIndex(x => x.Tag == to);
        if (to != null && reference < 0)
            throw new CommandException($"The grid has no axis {to}.");
        var independent = Enumerable.Range(0, axes.Count)
            .Where(i => only == null || only.Contains(axes[i].Tag) || i == reference).ToList();
        // When there is a reference, only axes parallel to it are kept, and it is put first so the
        // first run gathered is its own.
        if (reference >= 0) independent = independent
            .Where(i => Math.Abs(Vec2.Cross(axes[i].Dir, axes[reference].Dir)) < 0.02)
            .Prepend(reference).Distinct().ToList();
        while (independent.Count > 0)
        {
            Vec2 d = axes[independent[0]].Dir;
            double Along(Vec2 p) => Vec2.Dot(p, d);
            var group = independent.Where(i => Math.Abs(Vec2.Cross(axes[i].Dir, d)) < 0.02).ToList();
            // Each axis is taken out once grouped, so every pass removes at least its first member
            // and the loop always ends.
            independent.RemoveAll(group.Contains);
            // A run of one is left alone, and it is not counted.
            if (group.Count >= 2)
            {
                var refs = reference < 0 ? group : new List<int> { reference };
                double lo = refs.Min(i => Math.Min(Along(axes[i].A), Along(axes[i].B)));
                double hi = refs.Max(i => Math.Max(Along(axes[i].A), Along(axes[i].B)));
                foreach (int i in group)
                {
                    if (i == reference) continue;
                    var x = axes[i];
                    // The axis's foot on the line through the origin at right angles to d; adding
                    // d*lo and d*hi puts both ends on the shared extent while keeping the axis's
                    // place across it.
                    Vec2 point = x.A - d * Along(x.A);
                    Vec2 a = point + d * lo;
                    Vec2 b = point + d * hi;
                    // Keeps the direction the axis is drawn in.
                    result[i] = Vec2.Dot(x.Dir, d) >= 0
                        ? x with { A = a, B = b }
                        : x with { A = b, B = a };
                    aligned++;
                }
            }
        }
        return result;
    }

    // ------------------------------------------------------------------
    // Renumbering.
    //
    // A grid's axes run in the order they were typed, which is not their order
    // on the plan: a pattern worked out and laid wholesale comes out as the
    // generator steps, B here and A there. The convention numbers one direction
    // of axes from left to right and the other from bottom to top, so the axes
    // are put in that order and the labels put on them.
    // ------------------------------------------------------------------

    /// <summary>The direction at right angles to a grid direction, pointing to the right —
    /// or up, for a direction with no part across the plan.</summary>
    public static Vec2 Across(Vec2 dir)
    {
        var a = new Vec2(-dir.Y, dir.X);
        // The turned vector is flipped so it points to positive x, or to positive y when it has no
        // x part; the 1e-9 margin keeps a direction that is nearly vertical from flipping back and
        // forth.
        return a.X < -1e-9 || (Math.Abs(a.X) <= 1e-9 && a.Y < 0) ? new Vec2(-a.X, -a.Y) : a;
    }

    /// <summary>An axis of the series numbered along x, whichever way it is drawn: it runs at
    /// least as far up the plan as across it.</summary>
    public static bool AlongX(Axis x) => Math.Abs(x.B.Y - x.A.Y) >= Math.Abs(x.B.X - x.A.X);

    private static bool HasIO(string label) => label.Any(ch => ch is 'I' or 'O' or 'i' or 'o');

    /// <summary>
    /// Labels for this many axes from a start: counting under a scheme it names — numbers, or
    /// letters, which go on past Z to AA, AB — skipping the I and the O, never in a number. A
    /// start is a number for numbers and, for letters, a letter, or several. Where there is no
    /// start: the scheme's own, and counting down then counts up and reverses the list.
    /// </summary>
    public static List<string> Labels(int count, string scheme, string start, string prefix = "", bool skipIO = true, bool descending = false)
    {
        if (descending && string.IsNullOrWhiteSpace(start))
        {
            // Counting up from the scheme's start, then reversed: N, N-1, ..., first.
            var up = Labels(count, scheme, null, prefix, skipIO);
            up.Reverse();
            return up;
        }
        List<string> labels = new(count);
        if (scheme == "numbers")
        {
            string first = start?.Trim();
            if (string.IsNullOrEmpty(first)) first = "1";
            // NumberStyles.None takes digits only, so signs, spaces inside and separators are
            // refused.
            if (!long.TryParse(first, NumberStyles.None, CultureInfo.InvariantCulture, out long n))
                throw new CommandException("Numbers start from a whole number: 1, 0, 101.");
            // The lowest label is n-(count-1); starting at 2 with 4 axes would reach -1.
            if (descending && n - (count - 1) < 0)
                throw new CommandException($"Counting down from {first}, {count} axes need a start of {count - 1} or more.");
            // Counting up, or down from a zero-padded start, the labels are padded to the
            // start's width: 001, 002.
            int wide = !descending || (first.Length > 1 && first[0] == '0') ? first.Length : 1;
            for (int i = 0; i < count; i++)
                labels.Add(prefix + (descending ? n - i : n + i).ToString(CultureInfo.InvariantCulture).PadLeft(wide, '0'));
            return labels;
        }
        if (scheme != "letters") throw new CommandException("Axes are renumbered with numbers or letters.");
        string s0 = start?.Trim();
        string letter = !string.IsNullOrEmpty(s0) ? s0 : "A";
        if (!letter.All(char.IsAsciiLetter))
            throw new CommandException("Letters start from a letter: A, a, AA.");
        if (skipIO)
            while (letter != null && HasIO(letter)) letter = Advance(letter);
        for (int i = 0; i < count; i++)
        {
            // Only counting down can run out, through Prev returning null below A.
            if (letter == null)
                throw new CommandException(
                    $"Counting down from {start.Trim()}, the letters run out before {count} axes: start from a later one.");
            labels.Add(prefix + letter);
            letter = Advance(letter);
            if (skipIO) while (letter != null && HasIO(letter)) letter = Advance(letter);
        }
        return labels;

        // The next letter after this one, going down when counting down.
        string Advance(string l) => descending ? Prev(l) : Next(l);
    }

    /// <summary>
    /// Where each axis's new tag comes from: the axes of one direction, in the order they lie
    /// across it, labelled by <see cref="Labels"/>; the others are left as they are. The axes
    /// are those of <paramref name="direction"/> ("x" or "y"), or only the given tags, which
    /// must all run one way. <paramref name="reverse"/> reads them the other way through: axes
    /// along x numbered from the right, axes along y from the top. A new label that is the tag
    /// of an axis left as it is is an error.
    /// </summary>
    public static Dictionary<string, string> Renumber(
        IReadOnlyList<Axis> axes, IReadOnlyCollection<string> tags, string direction,
        string scheme, string start, string prefix = "", bool skipIO = true, bool reverse = false, bool descending = false)
    {
        List<Axis> chosen;
        if (tags != null && tags.Count > 0)
        {
            chosen = axes.Where(x => tags.Contains(x.Tag)).ToList();
            // Tags not found in the grid are ignored; only when none is found is this an error.
            if (chosen.Count == 0) throw new CommandException("The grid has none of those axes.");
            var d0 = chosen[0].Dir;
            // The same angle limit of about a degree as in NextTag and Align, so a set drawn
            // either way along one line counts as one direction.
            if (chosen.Any(x => Math.Abs(Vec2.Cross(x.Dir, d0)) >= 0.02))
                throw new CommandException("Renumber the axes of one direction at a time.");
        }
        else
        {
            bool alongX = direction switch
            {
                "x" => true,
                "y" => false,
                _ => throw new CommandException("Which axes: x (numbered left to right) or y (bottom to top)?"),
            };
            chosen = axes.Where(a => AlongX(a) == alongX).ToList();
            if (chosen.Count == 0)
                throw new CommandException(alongX
                    ? "The grid has no axis running up the plan."
                    : "The grid has no axis running across the plan.");
        }
        // Each axis's distance across the plan, signed so greater reads further along the
        // reading order; ties keep the order the axes are read in.
        var across = Across(chosen[0].Dir);
        int sign = reverse ? -1 : 1;
        var inOrder = chosen.Select((a, i) => (a, i))
            .OrderBy(p => sign * Math.Round(Vec2.Dot(p.a.A, across), 6))
            .ThenBy(p => p.i)
            .Select(p => p.a)
            .ToList();
        var labels = Labels(inOrder.Count, scheme, start, prefix ?? "", skipIO, descending);
        var map = new Dictionary<string, string>();
        // Where two chosen axes share a tag, the later one's label replaces the earlier one's.
        for (int i = 0; i < inOrder.Count; i++) map[inOrder[i].Tag] = labels[i];
        // A new label that is the tag of an axis left as it is would give two axes one tag.
        var kept = axes.Where(a => !map.ContainsKey(a.Tag)).Select(a => a.Tag).ToHashSet();
        var clash = map.Values.FirstOrDefault(kept.Contains);
        if (clash != null)
            throw new CommandException(
                "The grid has an axis " + clash + " already: start the labels after it, or give them a prefix.");
        return map;
    }

    /// <summary>
    /// Retags every element that refers to an axis of this grid, so a retag cannot leave one
    /// reading an axis by a tag the grid no longer has: any string in its attributes that is
    /// the id of a moved axis (see <see cref="AxisId"/>), and the "tag" of an object of kind
    /// "grid" or "axis" set against this grid. Returns the number of elements it patched.
    /// </summary>
    public static int Retag(ICommandContext ctx, string gridId, IReadOnlyDictionary<string, string> map)
    {
        // Axes keeping their tag are dropped, so a map that moves nothing patches no element.
        var moved = map.Where(p => p.Key != p.Value).ToDictionary(p => p.Key, p => p.Value);
        if (moved.Count == 0) return 0;
        string hash = gridId + "#";
        // A value that is the id of a moved axis of this grid: its new id, else null.
        string? Axis(JsonNode v) =>
            v is JsonValue t && t.TryGetValue<string>(out var s) && s.StartsWith(hash, StringComparison.Ordinal)
                && moved.TryGetValue(s[hash.Length..], out var to) ? hash + to : null;
        // With apply false the search stops at the first hit and changes nothing, so elements with
        // nothing to patch are never cloned or replaced.
        bool Carry(JsonNode n, bool apply)
        {
            bool hit = false;
            string key;
            JsonNode at;
            if (n is JsonObject o)
            {
                // An object of kind "grid" (or a pin's "axis") names its axis by the bare tag under
                // "tag", with its grid under "grid" ("gridId"): that tag is rewritten here, and not
                // again below.
                if ((string)(o["kind"] as JsonValue) is "grid" or "axis"
                    && o[(string)o["kind"] == "grid" ? "grid" : "gridId"] is JsonValue gv && gv.TryGetValue<string>(out var g) && g == gridId
                    && o["tag"] is JsonValue tv && tv.TryGetValue<string>(out var tag) && moved.TryGetValue(tag, out var to))
                {
                    if (!apply) return true;
                    o["tag"] = to;
                    hit = true;
                }
                // A copy of the pairs is walked, because setting o[key] while enumerating the live
                // object would change the collection being walked.
                foreach (var (key0, at0) in o.ToList())
                {
                    key = key0;
                    at = at0;
                    // The tag just rewritten through the grid kind is skipped, so it cannot be
                    // rewritten a second time.
                    if (key == "tag" && hit) continue;
                    if (Axis(at) is { } h)
                    {
                        if (!apply) return true;
                        o[key] = h;
                        hit = true;
                    }
                    else if (at is JsonObject or JsonArray && Carry(at, apply))
                    {
                        if (!apply) return true;
                        hit = true;
                    }
                }
                return hit;
            }
            if (n is not JsonArray a) return hit;
            for (int i = 0; i < a.Count; i++)
            {
                if (Axis(a[i]) is { } h)
                {
                    if (!apply) return true;
                    a[i] = h;
                    hit = true;
                }
                else if (a[i] is JsonObject or JsonArray && Carry(a[i], apply))
                {
                    if (!apply) return true;
                    hit = true;
                }
            }
            return hit;
        }
        int patched = 0;
        // The grid itself is skipped, so the tags of its own axes are not rewritten here.
        bool Hits(Entity e) => e.Id != gridId && Carry(e.Attrs, false);
        // The hits are collected first, because replacing entities while enumerating the model's
        // entities would change what is being enumerated.
        foreach (var e in ctx.Model.Entities.Where(Hits).ToList())
        {
            // The change is applied to a clone and written back with Replace, so the entity is
            // never changed in place.
            var attrs = e.CloneAttrs();
            Carry(attrs, true);
            ctx.Replace(e.With(null, attrs));
            patched++;
        }
        return patched;
    }

    // ------------------------------------------------------------------
    // Parameters.
    //
    // An axis is drawn by a standard — its weight, its head, its dash — or
    // by the grid's own adjustments: the standard named on it, and anything
    // from the book there that it answers differently. The grid is read
    // through the same stack as every other element; nothing here repeats
    // "the book's axis has 10% spaces", because that is the standard's,
    // resolved once, in one place.
    // ------------------------------------------------------------------

    /// <summary>The grid's parameters: its axis standard, then its own adjustments.</summary>
    public static JsonObject ParamsOf(StyleBook book, Entity grid)
    {
        var p = new JsonObject();
        // An empty or missing axisStyle falls back to the book's default.
        p["axisStyle"] = grid.Str("axisStyle") is { Length: > 0 } s ? s : book.DefaultAxisStyle;
        var o = grid.Attrs["overrides"] as JsonObject;
        // Each adjustment is kept under an "o." prefix, so it cannot clash with axisStyle; the
        // deep clone keeps the grid's own attributes apart from the parameter object.
        if (o != null) foreach (var (k, v) in o) p["o." + k] = v?.DeepClone();
        return p;
    }

    public static AxisStyle StyleOf(StyleBook book, Entity grid) =>
        Standards.ResolveAxis(book, ParamsOf(book, grid));

    // ------------------------------------------------------------------
    // Drawing.
    //
    // On a plan an axis is drawn as it lies. In a section or an elevation it
    // is a vertical line where it meets the view, from a little below the
    // drawing's (or the storeys') lowest point to a little above its highest.
    // Each end may carry a bubble with the axis's tag; both ends are snaps.
    // ------------------------------------------------------------------

    public static IEnumerable<ViewMark> Marks(ViewContext c)
    {
        var storeys = Spatial.Storeys(c.Model).ToList();
        (double bLo, double bHi) = c.Drawing.Bounds is { } bounds
            ? (bounds.Item1.Y, bounds.Item2.Y)
            : storeys.Count > 0 ? (storeys.Min(x => x.Num("elevation", 0)), storeys.Max(x => x.Num("elevation", 0) + x.Num("height", 3)))
                                : (0, 3);
        foreach (var grid in c.Model.OfClass("IfcGrid"))
        {
            var p = ParamsOf(c.Book, grid);
            var axis = Standards.ResolveAxis(c.Book, p);
            var txt = Standards.ResolveText(c.Book, p);
            string color = axis.Color ?? "#000000";
            var dash = Standards.DashOf(c.Book, axis.LineType);
            double bubbleR = axis.Size * c.Mm / 2;
            foreach (var x in Axes(grid))
            {
                Vec2 A, B;
                if (c.Kind == "plan") (A, B) = (x.A, x.B);
                else
                {
                    // At 1:100 the line reaches 0.5 below the lowest point and 1.0 above the
                    // highest, and this grows in step with the scale.
                    double scale = c.Scale / 100.0;
                    double at;
                    if (c.Kind == "section")
                    {
                        // A section draws only the axes its cut line crosses.
                        if (Views.CrossingX(c, x.A, x.B) is not double cx) continue;
                        at = cx;
                    }
                    else
                    {
                        // An elevation shows only the axes running roughly along its view
                        // direction, each as a vertical line where the view maps it.
                        if (Math.Abs(Vec2.Dot(x.Dir, new Vec2(c.Frame.Dir.X, c.Frame.Dir.Y))) < 0.7) continue;
                        at = c.Map(x.A, 0).X;
                    }
                    (A, B) = (new Vec2(at, bLo - 0.5 * scale), new Vec2(at, bHi + 1.0 * scale));
                }
                // The mark's id is the axis id, the same form that Retag matches in other
                // elements.
                var m = new ViewMark(AxisId(grid.Id, x.Tag));
                m.Line(A, B, "GRID", Pens.Default.Beyond, color, dash);
                Vec2 t = (B - A).Normalized();
                // On a plan an end's bubble is the axis's own "ends", else the standard's;
                // a section or an elevation shows it at the top end.
                string ends = c.Kind == "plan" ? x.Ends ?? axis.Ends : "end";
                foreach ((Vec2 o, Vec2 d, bool end) in new[]
                {
                    (A, -t, ends is "both" or "start"),
                    (B, t, ends is "both" or "end"),
                })
                {
                    if (!end) continue;
                    // A symbol set for the grid's bubble is drawn in its place; else a circle,
                    // or a square, centred one radius out beyond the axis end.
                    if (SymbolSlots.SymbolFor(c.Model, "gridBubble", grid) is { } defn)
                    {
                        // The symbol is scaled to the axis size against the default, and its label
                        // slots take the axis's tag.
                        SymbolSlots.Draw(c, m, defn, o, d, false, axis.Size / Standards.DefaultAxis.Size, "GRID", color,
                            key => key switch
                            {
                                "grid.label" or "attr.label" => (true, x.Tag),
                                _ => (false, null),
                            });
                        continue;
                    }
                    // The bubble is set one radius beyond the end along the axis, so its rim
                    // touches the line's end.
                    var ctr = o + d * bubbleR;
                    Vec2[] pts = axis.Bubble == "square"
                        ? [ctr + new Vec2(-bubbleR, -bubbleR), ctr + new Vec2(bubbleR, -bubbleR),
                           ctr + new Vec2(bubbleR, bubbleR), ctr + new Vec2(-bubbleR, bubbleR)]
                        : ViewMark.Circle(ctr, bubbleR);
                    m.Polyline(pts, true, "GRID", Pens.Default.Seen, color);
                    // The text height is capped at 0.55 of the bubble size, so the tag fits inside
                    // the bubble.
                    m.Text(new PenText(ctr, x.Tag, Math.Min(txt.Height, axis.Size * 0.55), 0, "middle", "middle", txt.Bold, txt.Font, txt.Italic), color);
                }
                m.Snaps.AddRange([A, B]);
                yield return m;
            }
        }
    }
}
