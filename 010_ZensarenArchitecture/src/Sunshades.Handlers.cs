/*
 * Handlers for the sunshade commands and queries. Edit, FitToNoon and the style commands change
 * the model through the command context. Noon and PreviewSpec only read it through the query
 * context. Edit and FitToNoon both work on a clone of the entity's attributes and then hand a
 * replacement entity to ctx.Replace. The small scope types at the end hold values shared between
 * steps of a computation, such as the row and cell centres used for octagon points.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
namespace Zensaren.Architecture;
public static partial class Sunshades
{
    private sealed partial class Handlers
    {
        /// <summary>
        /// Only the keys given and parseable overwrite the cloned attributes. The checks then run
        /// on the merged result, so an edit that moves one end is still measured against the stored
        /// other end.
        /// </summary>
        internal JsonNode Edit(ICommandContext ctx, JsonObject a)
        {
            Entity e = ctx.Model.Get((string?)a["id"] ?? "");
            if (e == null || e.Class != Class) throw new CommandException("Pick a sunshade.");
            var attrs = e.CloneAttrs();
            foreach (string k in new[] { "start", "end" })
                if (Args.TryPoint(a[k]) is { } p)
                    attrs[k] = new JsonArray(Math.Round(p.X, 5), Math.Round(p.Y, 5));
            foreach (string k in new[] { "from", "to" })
                if (Json.Number(a[k]) is { } d)
                    attrs[k] = Math.Round(d, 4);
            // A projection key with a non-numeric value clears the stored projection. A number
            // outside 0.05 to 8, such as 0.04, is rejected before any change is made.
            if (a.ContainsKey("projection"))
            {
                if (Json.Number(a["projection"]) is { } v)
                {
                    if (v < 0.05 || v > 8) throw new CommandException("A projection runs from 50 mm to 8 m.");
                    attrs["projection"] = v;
                }
                else attrs.Remove("projection");
            }
            // For example, a start of (0,0) and an end of (0.05,0) give a length of 0.05, which is
            // below 0.1 and throws.
            if (Args.TryPoint(attrs["start"]) is { } s && Args.TryPoint(attrs["end"]) is { } t
                && (t - s).Length < 0.1)
                throw new CommandException("A sunshade is 100 mm long at least.");
            // A shade along a wall stays on it, and 100 mm long at least.
            if (attrs["wall"] is { } wn)
                if (ctx.Model.Get((string?)wn ?? "") is { } wall)
                {
                    // A missing from or to counts as 0, and the bounds allow 1e-6 of slack. On a 5
                    // m wall, from 1 to 1.05 spans only 0.05 and throws.
                    double len = PathCurve.Of(wall).Length;
                    double f0 = Json.Number(attrs["from"]) ?? 0, f1 = Json.Number(attrs["to"]) ?? 0;
                    if (f0 < -1e-6 || f1 > len + 1e-6 || Math.Abs(f1 - f0) < 0.1)
                        throw new CommandException("A sunshade along a wall stays on it, 100 mm long at least.");
                }
            ctx.Replace(e.With(null, attrs, null));
            return null!;
        }

        internal JsonNode Noon(IQueryContext q, JsonObject a)
        {
            IModelView m = q.Model;
            Entity e = q.Model.Get((string?)a["id"] ?? "");
            if (e == null || e.Class != Class) throw new CommandException("Pick a sunshade.");
            return NoonShade(m, e);
        }

        /// <summary>
        /// The projection is rounded up to the next centimetre, with 0.05 as the floor. A depth of
        /// 0.423 gives ceil(42.3) = 43, so 0.43. The 1e-9 keeps an exact 0.42 at 0.42 instead of
        /// 0.43. A depth of 0.02 becomes 0.05. A depth of 0 or less leaves the projection as it
        /// was, but the entity is still replaced.
        /// </summary>
        internal JsonNode FitToNoon(ICommandContext ctx, JsonObject a)
        {
            var results = new JsonArray();
            foreach (string one in Args.Ids(a))
            {
                Entity e = ctx.Model.Get(one);
                if (e == null || e.Class != Class) throw new CommandException("Pick a sunshade.");

                IModelView m = ctx.Model;
                var noon = NoonShade(m, e);
                double cut = Json.Number(noon["depth"]) ?? 0;

                var attrs = e.CloneAttrs();
                if (cut > 0) attrs["projection"] = Math.Max(0.05, Math.Ceiling(cut * 100 - 1e-9) / 100);
                ctx.Replace(e.With(null, attrs, null));
                noon["id"] = one;
                results.Add(noon);
            }
            return new JsonObject { ["results"] = results };
        }

        internal JsonNode SaveStyle(ICommandContext ctx, JsonObject a)
        {
            IModelView m = ctx.Model;
            Entity ty = RequireType(m, (string?)a["typeId"]);
            // The spec must be a JSON object to be saved as a style.
            if (ty.Attrs["spec"] is not JsonObject spec)
                throw new CommandException("The type has no spec.");
            return new JsonObject
            {
                ["styleId"] = ProjectStyles.Save(
                    ctx, StylesKey, (string?)a["name"] ?? ty.Name,
                    (string?)a["styleId"], spec, "sunshade"),
            };
        }

        internal JsonNode RenameStyle(ICommandContext ctx, JsonObject a)
        { ProjectStyles.Rename(ctx, StylesKey, (string?)a["styleId"] ?? "", (string?)a["name"] ?? "", "sunshade"); return null!; }

        internal JsonNode DeleteStyle(ICommandContext ctx, JsonObject a)
        { ProjectStyles.Delete(ctx, StylesKey, (string?)a["styleId"] ?? "", "sunshade"); return null!; }

        internal JsonNode PreviewSpec(IQueryContext q, JsonObject a)
        {
            JsonObject? given = a["spec"] as JsonObject;
            // The kind comes from the explicit argument, then from the spec's own kind. If Find
            // yields nothing, the first entry of Kinds is used.
            ShadeKind kind = Find((string?)a["kind"] ?? (string?)given?["kind"]) ?? Kinds[0];
            JsonObject? inherited = given?.DeepClone() as JsonObject;
            inherited?.Remove("kind");

            JsonObject spec = NewSpec(kind, null);
            // Only keys that are parameters of the chosen kind override its defaults, and all
            // other keys are dropped. Each value is deep-cloned because a JsonNode can belong to
            // only one parent.
            if (inherited is not null)
                foreach (var (k, v) in inherited)
                    if (kind.Params.Any(p => p.Key == k))
                        spec[k] = v?.DeepClone();

            return Preview(new ShadeSpec(spec), Json.Number(a["length"]), Json.Number(a["height"]));
        }
    }

    private sealed class RowScope
    {
        public double cz;
        public WidthScope width;
    }

    private sealed class WidthScope
    {
        public double hw;
    }

    private sealed class CellScope
    {
        public double cx;
        public RowScope row;

        /// <summary>
        /// Eight values of j, from 0 to 7, place the vertices every 45 degrees starting at 22.5
        /// degrees. They lie on a circle of radius hw/2 around (cx, row.cz). For example, j = 0
        /// gives the angle π/8.
        /// </summary>
        internal Vec2 OctagonPoint(int j)
        => new Vec2(cx + row.width.hw / 2 * Math.Cos(Math.PI * (j + .5) / 4),
                       row.cz + row.width.hw / 2 * Math.Sin(Math.PI * (j + .5) / 4));
    }

    private struct AngleScope
    {
        public double c;
        public double sn;
    }

    private struct CentreScope
    {
        public double cx;
        public double cy;
    }

    private struct TanScope
    {
        public double tan;
    }
}
