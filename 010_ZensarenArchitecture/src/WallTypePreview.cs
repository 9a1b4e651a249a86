/*
 * Makes the wall type preview inside a scratch model. It first runs the type's own JSON as a
 * create command, then copies the saved type's default top and height onto the new type. It then
 * adds a main wall and a branch of that type, and measures the main wall's layer bands to size the
 * cut.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// The wall type dialog's preview: a sample wall of the type and a branch at right angles from its middle, the saved type's default top and height copied over, and a cut across the main wall as wide as its layers plus a margin.
/// </summary>
internal sealed class WallTypePreview : ITypePreview
{
    public bool Handles(string typeClass) => typeClass == "IfcWallType";

    public TypePreviewSample Build(TypePreviewScratch s, JsonObject type, JsonObject sample)
    {
        // Works on a deep copy, so taking out the id leaves the caller's object as it was.
        var draft = (JsonObject)type.DeepClone();
        string savedId = (string)draft["id"];
        draft.Remove("id");
        var typeId = (string)s.Run("architecture.createWallType", draft)?["id"]
            ?? throw new CommandException("The type could not be made.");
        // The saved id is looked up in s.Source, not in the scratch model, so the preview picks up
        // the stored defaults.
        if (savedId is not null)
        {
            var saved = s.Source.Get(savedId);
            if (saved is not null && saved.Class == "IfcWallType")
                s.Edit(edit =>
                {
                    var t = edit.Model.Get(typeId);
                    var attrs = t.CloneAttrs();
                    foreach (var key in new[] { "defaultTop", "defaultTopOffset", "defaultHeight" })
                    {
                        var v = saved.Attrs[key];
                        if (v is not null) attrs[key] = v.DeepClone();
                    }
                    edit.Replace(t.With(attrs: attrs));
                });
        }

        // Length is clamped to 1–20 and defaults to 3; for example, 25 becomes 20. The branch is
        // clamped to 0.3–10 and defaults to 1.2.
        double L = Json.Number(sample["length"]) is { } lv ? Math.Clamp(lv, 1.0, 20.0) : 3.0;
        double mid = Json.Number(sample["branch"]) is { } bv ? Math.Clamp(bv, 0.3, 10.0) : 1.2;
        JsonObject at(double x1, double y1, double x2, double y2)
        {
            var n = new JsonObject
            {
                ["storeyId"] = s.Storey,
                ["typeId"] = typeId,
                ["x1"] = x1,
                ["y1"] = y1,
                ["x2"] = x2,
                ["y2"] = y2,
            };
            // Height is passed only when it is positive; otherwise the wall takes its height from
            // the type.
            if (Json.Number(sample["height"]) is { } h && h > 0) n["height"] = h;
            return n;
        }
        var wall = (string)s.Run("architecture.addWall", at(L, 0, 0, 0))?["id"]
            ?? throw new CommandException("The sample wall could not be made.");
        // The branch runs from the main wall's midpoint (L/2, 0) to (L/2, −mid). Its id may be
        // null, and then only the main wall is featured.
        string branch = (string)s.Run("architecture.addWall", at(L / 2, 0, L / 2, -mid))?["id"];
        var bands = LayerSets.BandsOf(s.Model, wall);
        // The span is the distance between the outermost band edges. Bands reaching −0.1 and 0.185
        // give 0.285; with no bands it falls back to 0.3.
        double span = bands is { Count: > 0 }
            ? bands.Max(b => Math.Max(b.From, b.To)) - bands.Min(b => Math.Min(b.From, b.To))
            : 0.3;
        // With L = 3 and span 0.285, the cut sits at x = 0.6, from y = −0.685 to 0.685, and the
        // last value is min(0.5, 0.75) = 0.5.
        double dx = L * 0.2, fss = span + 0.4;
        IReadOnlyList<string> featured = branch is not null ? new[] { wall, branch } : new[] { wall };
        return new TypePreviewSample(
            featured,
            new Vec2(dx, -fss),
            new Vec2(dx, fss),
            Math.Min(0.5, L * 0.25));
    }
}
