/*
 * Decides which rebar entities one view hides. Of reads the per-view hidden ids and visibility
 * graphics, plus three hidden flags stored under the rebar category's "sub" entries. Hides checks
 * an id hidden in this view or the graphics' own rule first, then the flag for the entity's group
 * from SubOf.
 */
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Rebar;

/// How the rebars in one view show. All, hides the bars; then each set of parts
public sealed class RebarVisibility
{
    public const string Category = "rebar";
    public bool All { get; private init; }
    public bool Longitudinal { get; private init; }
    public bool Stirrups { get; private init; }
    public bool Sets { get; private init; }
    readonly VisibilityGraphics vg;
    readonly HashSet<string> hiddenHere;

    RebarVisibility(VisibilityGraphics vg, HashSet<string> hiddenHere) { this.vg = vg; this.hiddenHere = hiddenHere; }

    public static RebarVisibility Of(IModelView m, Entity view)
    {
        var vg = VisibilityGraphics.Of(m, view);
        JsonObject? subs = vg.Graphics?["categories"]?[Category]?["sub"] as JsonObject;
        // A flag counts only when it is a JSON boolean true; a missing or non-boolean value means
        // shown.
        bool Sub(string s) => (subs?[s]?["hidden"] as JsonValue)?.TryGetValue(out bool b) == true && b;

        return new RebarVisibility(vg, ViewHiding.Hidden(view))
        {
            All = vg.Hides(new Entity("", "ZensarenRebar", "Bar", [])),
            Longitudinal = Sub("longitudinal"), Stirrups = Sub("stirrups"), Sets = Sub("sets")
        };
    }

    /// <summary>
    /// Sets are matched first; a bar or run is a stirrup when its shape's layer is "Etrieri", and
    /// otherwise it is longitudinal.
    /// </summary>
    public static string? SubOf(Entity e) => e.Class switch
    {
        "ZensarenRebarSet" => "sets",
        "ZensarenRebar" or "ZensarenRebarRun" when RebarShapes.Def(Rebars.SpecOf(e).Shape).Layer == "Etrieri" => "stirrups",
        "ZensarenRebar" or "ZensarenRebarRun" => "longitudinal",
        _ => null
    };

    public bool Hides(Entity e)
    {
        if (hiddenHere.Contains(e.Id) || vg.Hides(e))
            return true;

        return SubOf(e) switch
        {
            "sets" => Sets,
            "stirrups" => Stirrups,
            "longitudinal" => Longitudinal,
            _ => false
        };
    }
}
