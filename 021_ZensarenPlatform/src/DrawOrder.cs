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
    /// those ranked above zero, each by rank, then the unranked working marks by kind. Ties keep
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
        // The ranked-above group is placed before the working group, so unranked notes are drawn
        // last, after every positively ranked note.
        List<Entity> on_top = [..g.Where(x => Of(x.e) > 0).OrderBy(x => Of(x.e)).ThenBy(x => x.i).Select(x => x.e)];
        // The working marks are ordered by kind first and then by original position. For example,
        // a TAG at index 0 and a DRAFT at index 3 come out as DRAFT then TAG.
        List<Entity> working = [..g.Where(x => Of(x.e) == 0).OrderBy(x => KindRank(x.e)).ThenBy(x => x.i).Select(x => x.e)];

        // BelowFrom is the count of the first group, which is also the index where the positively
        // ranked notes start. With no negative ranks it is 0.
        return ([..below, ..on_top, ..working], below.Count);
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
    /// These are the move names a caller may use. Nothing in this class acts on them.
    /// </summary>
    public static readonly string[] Moves = ["front", "forward", "backward", "back", "behind", "above", "under"];
}
