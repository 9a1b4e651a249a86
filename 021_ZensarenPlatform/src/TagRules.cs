using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Alignments;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.PointClouds;
using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>
/// Which of a family's tag types an element is placed by, read off the element
/// itself.
/// </summary>
public static class TagRules
{
    /// <summary>Prop „typeFixed” keeps a tag's own type over any rule.</summary>
    public const string FixedKey = "typeFixed";

    /// <summary>Measures a class offers by name beyond what its kind already holds;
    /// a rule's condition reads them before anything else. Left unset, nothing
    /// else changes.</summary>
    private static readonly ConcurrentDictionary<string, Func<IModelView, Entity, string, double?>>
        Measures = new(StringComparer.Ordinal);

    /// <summary>
    /// A later call for the same class replaces the earlier measure.
    /// </summary>
    public static void AddMeasure(string cls, Func<IModelView, Entity, string, double?> measure) => Measures[cls] = measure;

    /// <summary>A condition as a formula: „{=…}” and a leading „=” are dropped.</summary>
    public static string Formula(string when)
    {
        // „{= width > 1 }” and „=width > 1” both become „width > 1”; the inner text is trimmed
        // again.
        var f = when.Trim();
        if (f.StartsWith("{=", StringComparison.Ordinal) && f.EndsWith('}')) f = f[2..^1];
        else if (f.StartsWith('=')) f = f[1..];
        return f.Trim();
    }

    /// <summary>Whether <paramref name="e"/> meets a rule's condition. An empty
    /// condition, or one that does not evaluate, is false.</summary>
    public static bool Holds(IModelView m, Entity e, string when)
    {
        var cond = Formula(when);
        if (cond.Length == 0) return false;
        // The element's type is fetched once so type parameters can answer names the element
        // itself lacks.
        var type = m.RelatingOf(e.Id, "IfcRelDefinesByType");
        // A class that measures its extent says so here and answers a condition
        // with a number; for the rest the measures are never asked.
        Func<string, double?>? more = Measures.TryGetValue(e.Class, out var measure)
            ? n => measure(m, e, n) : null;
        // A name the class's measure answers with a number wins; otherwise it is read from the
        // element's parameters and type. Any result other than a true value counts as false.
        return Expr.TryEvalValue(cond, n => more?.Invoke(n) is { } x ? XValue.Of(x)
            : ParamFormulas.Read(m, e, type, more, n)).Item1 is { } v && v.Truth;
    }

    /// <summary>The type of the first rule for the element's class whose condition
    /// holds; a buildup type is never picked by a rule.</summary>
    public static TagType? RuleType(IModelView m, StyleBook b, Entity e)
    {
        // No rules, or an empty list, means no rule picks a type.
        if (b.TagRules is not { Count: > 0 } rules) return null;
        // Rules are tried in their listed order and the first that holds wins, so an earlier
        // broader rule hides later ones.
        foreach (var rule in rules)
        {
            if (!string.Equals(rule.Class, e.Class, StringComparison.Ordinal)) continue;
            // A rule naming an unknown or buildup type is skipped rather than stopping the search.
            if (Standards.TagTypeOf(b, rule.TagType) is not { } t || t.Shape == "buildup") continue;
            if (Holds(m, e, rule.When)) return t;
        }
        return null;
    }

    /// <summary>
    /// The type a tag draws: the one a rule picks for its element, unless the tag
    /// is pinned, has no element or draws a build-up; otherwise the type it names.
    /// </summary>
    public static TagType? TypeOf(IModelView m, StyleBook b, Entity tag, Entity? e)
    {
        var type = Standards.TagTypeOf(b, tag.Str("tagType"));
        // An unknown named type is returned as null without consulting rules.
        if (type is null || e is null || type.Shape == "buildup" || tag.Bool(FixedKey)) return type;
        // When no rule holds, the tag keeps the type it names.
        return RuleType(m, b, e) ?? type;
    }

    public const string OffKey = "off";

    /// <summary>Whether a tag is turned off.</summary>
    public static bool Off(Entity tag) => tag.Bool(OffKey);

    /// <summary>The colour a ghosted tag is drawn in.</summary>
    public const string GhostColor = "#a1a1aa";

    /// <summary>Ghosts a mark: its lines in the ghost colour, its texts as the sides
    /// of their boxes, fills and curves dropped, and the mark flagged off.</summary>
    public static ViewMark Ghost(ViewMark mk, double mm)
    {
        // Pick lines are kept as they are so the tag stays selectable.
        for (var j = 0; j < mk.Lines.Count; j++)
            if (mk.Lines[j].Item3 != "PICK")
            { var a = mk.Lines[j]; mk.Lines[j] = (a.Item1, a.Item2, "CONSTRUCTION", 0, GhostColor, a.Item6); }
        foreach (var (t, _) in mk.Texts)
            foreach (var (a, b) in LabelParts.Sides(LabelParts.BoxOf(t, mm)))
            {
                // Each side of a text's box stays as a faint line and a pick line,
                // so the ghosted tag can still be clicked.
                mk.Lines.Add((a, b, "CONSTRUCTION", 0, GhostColor, null));
                // Texts are replaced by these box sides before being cleared, so the side lines
                // must be added first.
                mk.Lines.Add((a, b, "PICK", 0, "none", null));
            }
        mk.Texts.Clear();
        mk.Fills.Clear();
        mk.Curves.Clear();
        (mk.Data ??= new JsonObject())[OffKey] = true;
        return mk;
    }

    /// <summary>A rule as „{ "class":"IfcWindow", "when":"width&gt;1.2", "tagType":"rysunek.10" }”.
    /// A rule without a class, with a condition that is empty, longer than 2000
    /// characters or does not parse, or naming no known tag type is refused.</summary>
    public static void Check(JsonObject rule, StyleBook b)
    {
        if ((string?)rule["class"] is not { } cls || cls.Trim().Length == 0)
            throw new CommandException("A tag rule is for a class (IfcDoor, IfcWindow…).");
        // A missing condition is treated as empty and refused with the same message.
        var when = Formula(((string?)rule["when"])?.Trim() ?? "");
        if (when.Length == 0) throw new CommandException("A tag rule's condition is a formula: width > 1.2, FireRating != \"\".");
        // The length limit is checked before parsing, so an overlong formula is never evaluated.
        if (when.Length > 2000) throw new CommandException($"A formula is at most {2000} characters.");
        // Every name answers 1 here, so only the formula's syntax is tested.
        if (Expr.TryEvalValue(when, _ => XValue.Of(1d)).Item2 is { } why) throw new CommandException(why);
        var target = (string?)rule["tagType"];
        // No fallback: a rule that names a type nothing declares would be a tag that falls through unnoticed
        if (target is not { Length: > 0 } || Standards.TagTypeOf(b, target) is null) throw new CommandException("There is no such tag type.");
    }
}
