using System.Globalization;
using System.Text.RegularExpressions;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>"wall thickness": along a wall, the finishes keep their thickness and the CORE
/// takes what it needs. Setting a wall's whole thickness resizes its type's core, and the
/// wall moves to a type with the resized stack: an existing one with the same stack, or a
/// fresh one with its own name. Nothing edits in place. The old type stays, for whatever
/// else uses it.</summary>
public static partial class WallThickness
{
    /// <summary>Gives each of the walls the new thickness, within the given edit.</summary>
    public static void Set(IEdit edit, IEnumerable<string> ids, double thickness)
    {
        // NaN fails the positive test too, so NaN, zero, negatives and infinities are all refused
        // before any wall is touched.
        if (!(thickness > 0) || double.IsInfinity(thickness))
            throw new CommandException("A wall's thickness must be positive.");
        var made = new Dictionary<string, Entity>(); // type + new stack -> the type to use
        // Distinct keeps a wall listed twice from being resized twice within one edit.
        foreach (var id in ids.Distinct())
        {
            var wall = Spatial.Require(edit.Model, id, "IfcWall");
            var type = Walls.TypeOf(edit.Model, wall.Id);
            // `type is not null` must be asked first: `LayersOf` takes the id the test proves
            // exists, so the guard has to come before the call
            var layers = type is not null
                ? LayerSets.LayersOf(edit.Model, type.Id)
                : Array.Empty<MaterialLayer>();
            // a wall without a stack (a loaded one that had none): its own thickness is all
            if (type is null || layers.Count == 0)
            {
                // The wall's references are captured before the replace and restored after it, so
                // changing the thickness leaves them in place.
                var keep = WallReference.Before(edit.Model, wall);
                var a = wall.CloneAttrs();
                a["thickness"] = thickness;
                edit.Replace(wall.With(attrs: a));
                WallReference.Keep(edit, wall.Id, keep);
                continue;
            }
            var resized = Resized(layers, thickness);
            if (Same(layers, resized))
                continue;
            // Keyed by the old type as well as the stack, so walls of one type going to one width
            // share a single new type, made once.
            var key = type.Id + "|" + Key(resized);
            // An existing wall type with exactly this stack is reused before any new one is made;
            // only a miss calls Make.
            if (!made.TryGetValue(key, out var next))
                next = edit.Model.OfClass("IfcWallType").FirstOrDefault(
                           t => Key(LayerSets.LayersOf(edit.Model, t.Id)) == Key(resized))
                       ?? Make(edit, type, resized, thickness);
            made[key] = next;
            // The wall is fetched again from the model because an earlier replace in this edit may
            // have changed it.
            Walls.SetType(edit, edit.Model.Get(wall.Id), next);
        }
    }

    /// <summary>A stack's layers with the new width: the core resized, the finishes untouched.
    /// The core is the layer marked as core, or else the thickest one.</summary>
    public static List<MaterialLayer> Resized(IReadOnlyList<MaterialLayer> layers, double thickness)
    {
        // With no core-flagged layer the thickest takes the change; an empty list never reaches
        // here, since Set handles that first.
        var core = layers.FirstOrDefault(l => l.Core)
                   ?? layers.MaxBy(l => l.Thickness)!;
        var rest = layers.Where(l => !ReferenceEquals(l, core)).Sum(l => l.Thickness);
        // Rounded to a micrometre, so 0.3 minus finishes of 0.1 gives 0.2 exactly, and repeated
        // widths give equal keys.
        var size = Math.Round((thickness - rest) * 1000000.0) / 1000000.0;
        // a core of 0.1 mm or less is no core
        if (!(size > 0.0001))
            throw new CommandException("The finishes alone are " + LayerSets.Millimetres(rest)
                + " mm thick: the wall needs more than that for its core.");
        // Layers are matched by reference, so an equal finish layer is never mistaken for the
        // core.
        return layers.Select(l => ReferenceEquals(l, core)
            ? l with { Thickness = size }
            : l).ToList();
    }

    /// <summary>A stack's identity: each layer's material, thickness, core flag, range,
    /// parts and priority.</summary>
    public static string Key(IReadOnlyList<MaterialLayer> layers)
        => string.Join(";", layers.Select(l =>
            l.Material + "|" + Math.Round(l.Thickness * 100000.0).ToString(CultureInfo.InvariantCulture)
            + "|" + l.Core
            + "|" + l.From?.ToString("R", CultureInfo.InvariantCulture)
            + "|" + l.To?.ToString("R", CultureInfo.InvariantCulture)
            + "|" + (l.Parts is null ? "" : string.Join(",",
                  l.Parts.Select(p => p.Material + ":" + p.Height.ToString("R", CultureInfo.InvariantCulture))))
            + "|" + l.Priority));

    /// <summary>
    /// Same stack after resizing means the width is already right: the wall keeps its type and no
    /// type is made.
    /// </summary>
    private static bool Same(IReadOnlyList<MaterialLayer> a, IReadOnlyList<MaterialLayer> b)
        => Key(a) == Key(b);

    /// <summary>The stack's new wall type: the old type's name with the new width in place of
    /// its millimetres ("hinterlüftet 115mm"), or with the width appended; a free name, and
    /// the old type's attributes but its mark.</summary>
    private static Entity Make(IEdit edit, Entity from, IReadOnlyList<MaterialLayer> layers,
                               double thickness)
    {
        var mm = LayerSets.Millimetres(thickness);
        // Only the first millimetre figure is replaced, keeping the space before "mm", so
        // "hinterlüftet 115mm" at 0.24 becomes "hinterlüftet 240mm".
        var name = Lengths().IsMatch(from.Name)
            ? Lengths().Replace(from.Name, m => mm + m.Groups[2].Value + "mm", 1)
            : from.Name + " " + mm + "mm";
        // Names are compared without case, so "Wall 240mm" and "wall 240MM" count as taken by each
        // other.
        name = Names.Free(edit.Model.OfClass("IfcWallType").Select(t => t.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase).Contains, name);
        var specs = layers.Select(l => LayerSets.SpecOf(edit.Model, l)).ToList();
        var made = WallTypes.Create(edit, name, specs);
        var a = from.CloneAttrs();
        // The mark is dropped so that the new type does not share the old type's mark.
        a.Remove("mark");
        // The copied attributes replace those Create wrote, so the stack is read again from the
        // model rather than from `made`.
        edit.Replace(edit.Model.Get(made.Id).With(attrs: a));
        return edit.Model.Get(made.Id);
    }

    /// <summary>One number in millimetres, as a type's name carries its wall's width
    /// ("hinterlüftet 115mm")</summary>
    [GeneratedRegex(@"(\d+(?:[.,]\d+)?)(\s*)mm\b", RegexOptions.IgnoreCase)]
    private static partial Regex Lengths();
}
