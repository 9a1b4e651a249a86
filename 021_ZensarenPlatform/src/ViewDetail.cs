using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Reads a view's detail level and upgrades older project files to carry one.</summary>
public static class ViewDetail {
    public const string RevKey = "detailRev";

    /// <summary>The view's own detail level, otherwise the one from its visibility graphics.</summary>
    public static int? Own(Entity view, VisibilityGraphics? vg = null)
    {
        // A detail value set on the view itself wins over the visibility graphics; only when it is
        // missing or unreadable does the graphics level count.
        if (PlanDetail.LodOf(view.Attrs["styleOverrides"]?["detail"]) is int own) return own;
        return vg?.DetailLevel;
    }

    public static int Of(IModelView m, Entity view, VisibilityGraphics? vg = null)
        => Own(view, vg ?? VisibilityGraphics.Of(m, view))
           ?? ViewStyles.StyleOf(m, view).Detail;

    /// <summary>Gives every view of a project without the revision key a detail level and
    /// stamps the revision on the project.</summary>
    public sealed class LevelUpgrade : IProjectUpgrade
    {
        public (IReadOnlyList<Entity> Entities, IReadOnlyList<Relation> Relations) Upgrade(
            IReadOnlyList<Entity> entities, IReadOnlyList<Relation> relations)
        {
            Entity? project = entities.FirstOrDefault(e => e.Class == "IfcProject");
            // Without a project entity nothing is changed, and a project already carrying the
            // revision key returns the input as is, so the upgrade runs once per file.
            if (project == null || project.Attrs[RevKey] != null) return (entities, relations);
            return (entities.Select(e =>
            {
                if (e.Class == "ZensarenView")
                {
                    // A view without a kind is treated as a plan; kinds outside plan, section,
                    // elevation and 3d are returned unchanged.
                    string kind = e.Str("kind") ?? "plan";
                    if (kind is "plan" or "section" or "elevation"
                        or "3d")
                        return Kept(e, kind == "3d"
                            ? 400
                            : FromScale(e.NumOrNull("scale") ?? 100));
                    return e;
                }
                if (e.Id != project.Id) return e;
                JsonObject a = e.CloneAttrs();
                a[RevKey] = 1;
                // The project's own 3D view settings get level 400 unless they already carry a
                // detail level.
                if (a["view3d"] is JsonObject bag)
                {
                    JsonObject? so = bag["styleOverrides"] as JsonObject;
                    if (so?["detail"] == null && bag["graphics"]?["detailLevel"] == null)
                    {
                        (so ?? (so = new JsonObject()))["detail"] = 400;
                        bag["styleOverrides"] = so;
                    }
                }
                else
                    a["view3d"] = new JsonObject
                        { ["styleOverrides"] = new JsonObject { ["detail"] = 400 } };
                return e.With(attrs: a);
            }).ToList(), relations);
        }

        /// <summary>The detail level a view saved at the given scale gets.</summary>
        public static int FromScale(double scale) => scale switch
        {
            <= 50.000000001 => 400,
            <= 100.000000001 => 200,
            _ => 100
        };

        /// <summary>Writes the given detail level into a view that carries none yet.</summary>
        private static Entity Kept(Entity view, int lod)
        {
            // An existing detail in either place is left untouched, so upgrading never overwrites
            // a level the view already has.
            if (view.Attrs["styleOverrides"]?["detail"] != null
                || view.Attrs["graphics"]?["detailLevel"] != null) return view;
            JsonObject a = view.CloneAttrs();
            JsonObject so = a["styleOverrides"] as JsonObject ?? new JsonObject();
            so["detail"] = lod;
            a["styleOverrides"] = so;
            return view.With(attrs: a);
        }
    }
}
