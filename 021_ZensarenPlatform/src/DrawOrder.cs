using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// What is on top, per diagram. Two notes below each other draw one in front of the other by the
/// way they were typed, which has nothing to do with what you meant — <i>order</i> says
/// which. A note may have a <b>rank</b>: the smaller number drawn first. It is written
/// straight onto the note as <c>drawOrder</c>, so it travels with the model like any other
/// of its properties.
/// </summary>
/// <remarks>
/// <para>
/// There is no rank at all until someone changes one, and then only on that note — so a model
/// that never arranges the order says so nowhere, and everything stands exactly as it was.
/// </para>
/// <para>
/// A note with no rank, or a rank of <c>0</c>, is the drawing's working: drafting, dimensions,
/// text and tags keep their usual order among themselves.
/// </para>
/// </remarks>
public static class DrawOrder
{
    /// <summary>The attribute that holds a note's rank.</summary>
    public const string Key = "drawOrder";

    /// <summary>Whether this annotation is drawn on the view.</summary>
    public static bool OnView(Entity e, string viewId) => e.Class == "IfcAnnotation" && e.Str("viewId") == viewId;

    /// <summary>Its rank on the page it is drawn on; a note never ranked has none, and counts as <c>0</c>.</summary>
    public static double Of(Entity e) => e.NumOrNull(Key) is { } n && double.IsFinite(n) ? n : 0;

    /// <summary>
    /// The notes of a diagram, in the order they are drawn: first those ranked below zero, then
    /// the unranked working marks by kind, then those ranked above zero, each by rank. Ties keep
    /// the order the model holds them in. <c>BelowFrom</c> is the number of notes ranked below zero.
    /// </summary>
    public static (List<Entity> Notes, int BelowFrom) Stack(IModelView m, string viewId)
    {
        // The index is captured before any sorting so that ties within each group fall back to the
        // order the model returned the notes in.
        var g = m.OfClass("IfcAnnotation").Where(e => OnView(e, viewId)).Select((e, i) => (e, i)).ToList();

        // A non-finite or absent rank counts as 0 through Of, so such notes land in the working
        // group, never here.
        List<Entity> below = [..g.Where(x => Of(x.e) < 0).OrderBy(x => Of(x.e)).ThenBy(x => x.i).Select(x => x.e)];
        // The ranked-above group is placed after the working group, so positively ranked notes are
        // drawn last, in front of every unranked note.
        List<Entity> on_top = [..g.Where(x => Of(x.e) > 0).OrderBy(x => Of(x.e)).ThenBy(x => x.i).Select(x => x.e)];
        // The working marks are ordered by kind first and then by original position. For example,
        // a TAG at index 0 and a DRAFT at index 3 come out as DRAFT then TAG.
        List<Entity> working = [..g.Where(x => Of(x.e) == 0).OrderBy(x => KindRank(x.e)).ThenBy(x => x.i).Select(x => x.e)];

        // BelowFrom is the count of the first group, which is also the index where the working
        // marks start. With no negative ranks it is 0.
        return ([..below, ..working, ..on_top], below.Count);
    }

    /// <summary>
    /// Any other or missing predefined type sorts after TAG, at 4.
    /// </summary>
    static int KindRank(Entity e) => e.PredefinedType switch
    {
        "DRAFT" => 0,
        "DIMENSION" => 1,
        "TEXT" => 2,
        "TAG" => 3,
        _ => 4,
    };

    /// <summary>
    /// These are the move names a caller may use; <see cref="Apply"/> acts on them.
    /// </summary>
    public static readonly string[] Moves = ["front", "forward", "backward", "back", "behind", "above", "under"];

    /// <summary>
    /// Ranks the notes <paramref name="ids"/> of one diagram anew and returns how many changed:
    /// <c>front</c> over every other note, <c>back</c> over the drawing but under every ranked note,
    /// <c>behind</c> behind the drawing itself, <c>above</c> and <c>under</c> just past the notes of
    /// <paramref name="refs"/>, <c>forward</c> and <c>backward</c> just past the nearest note that
    /// overlaps them by <paramref name="boxes"/> (no such note: nothing moves). The notes keep their
    /// order among themselves.
    /// </summary>
    public static int Apply(ICommandContext ctx, string viewId, IReadOnlyList<string> ids, string move,
        IReadOnlyList<string>? refs, IReadOnlyDictionary<string, (Vec2 Min, Vec2 Max)>? boxes)
    {
        var (notes, _) = Stack(ctx.Model, viewId);
        var moving = notes.Where(e => ids.Contains(e.Id)).ToList();
        var others = notes.Where(e => !ids.Contains(e.Id)).ToList();
        if (moving.Count == 0) return 0;
        int n = moving.Count;
        double lo = moving.Min(Of), hi = moving.Max(Of);
        bool Overlaps(Entity o) => boxes != null && boxes.TryGetValue(o.Id, out var b) && moving.Any(e =>
            boxes.TryGetValue(e.Id, out var a) && a.Min.X <= b.Max.X && b.Min.X <= a.Max.X && a.Min.Y <= b.Max.Y && b.Min.Y <= a.Max.Y);
        // Ranks strictly between two others, or stepping on by one past the last.
        Func<int, double> Between(double from, double? to, bool up) => i => to is { } t
            ? from + (t - from) * (i + 1) / (n + 1)
            : up ? from + i + 1 : from - (n - i);
        Func<int, double>? rank;
        switch (move)
        {
            case "front":
                rank = Between(Math.Max(0, others.Select(Of).DefaultIfEmpty(0).Max()), null, true);
                break;
            case "back":
                rank = Between(0, others.Select(Of).Where(r => r > 0).DefaultIfEmpty(n + 1).Min(), true);
                break;
            case "behind":
                rank = Between(Math.Min(0, others.Select(Of).DefaultIfEmpty(0).Min()), null, false);
                break;
            case "above" or "under" or "forward" or "backward":
            {
                bool up = move is "above" or "forward";
                List<double> pivots = move is "above" or "under"
                    ? others.Where(e => refs?.Contains(e.Id) == true).Select(Of).ToList()
                    : others.Where(e => Overlaps(e) && (up ? Of(e) > hi : Of(e) < lo)).Select(Of).ToList();
                if (pivots.Count == 0)
                {
                    if (move is "above" or "under") throw new CommandException("Above or under which notes? Name them in refs.");
                    return 0;
                }
                // Forward passes the nearest note above, backward the nearest below.
                double pivot = move switch { "above" => pivots.Max(), "under" => pivots.Min(), "forward" => pivots.Min(), _ => pivots.Max() };
                double? next = up
                    ? others.Select(Of).Where(r => r > pivot).DefaultIfEmpty(double.NaN).Min()
                    : others.Select(Of).Where(r => r < pivot).DefaultIfEmpty(double.NaN).Max();
                rank = Between(pivot, next is double x && !double.IsNaN(x) ? x : null, up);
                break;
            }
            default:
                throw new CommandException($"An order is one of {string.Join(", ", Moves)}.");
        }
        int changed = 0;
        for (int i = 0; i < n; i++)
        {
            var e = moving[i];
            double r = rank(i);
            if (r == Of(e)) continue;
            var attrs = e.CloneAttrs();
            attrs[Key] = r;
            ctx.Replace(e.With(attrs: attrs));
            changed++;
        }
        return changed;
    }
}
