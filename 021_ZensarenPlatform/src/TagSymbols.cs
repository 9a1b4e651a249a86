using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// A symbol's text, inside and out: the <c>{tag}</c> fields every symbol reads, and a <see cref="SymbolXf"/> laid
/// over the geometry the symbol actually draws, so a caller can place it and learn how big it came out.
/// </summary>
public static partial class TagSymbols
{
    /// <summary>{tag} in a symbol's text, drawn by the model's own query. A chip (<c>{=x|...}</c>) is the
    /// author's arithmetic and is left as written, and so are the tokens the book fills itself
    /// (<c>{attr.*}</c>, <c>{symbol.*}</c> and the like).</summary>
    public static Func<string, string> Fields(IModelView m, Entity? e, IReadOnlyDictionary<string, string>? extra, string units)
        => raw => Field().Replace(raw, x =>
        {
            var t = x.Groups[1].Value.Trim();
            // A chip starting with '=' and a token the book fills itself are returned with their
            // braces, so a later pass still sees them.
            return t.StartsWith('=') || OwnToken(t) ? x.Value : TagText.Value(m, e, t, extra, units);
        });

    /// <summary>The token callback a symbol's resolver reads: a token the book fills itself is left unresolved,
    /// any other is the tag's text.</summary>
    public static Func<string, (bool, string)> Tokens(IModelView m, Entity? e,
        IReadOnlyDictionary<string, string>? extra, string units)
        => key => OwnToken(key) ? (false, null) : (true, TagText.Value(m, e, key, extra, units));

    public static (SymbolDrawing Drawing, SymbolXf Xf)? Lay(ViewContext c, string symbolId, Vec2 at, double angle,
        Entity? e, IReadOnlyDictionary<string, string>? extra = null)
    {
        var sym = Symbols.DefOf(c.Model, symbolId);
        if (sym is null) return null;
        var modelUnit = sym.Scale == "model";
        var ex = modelUnit ? 0.001 : c.Mm;
        var units = c.Book.Units;
        var d = SymbolRender.Render(c.Model, sym, Symbols.Resolver(c.Model, sym, null, c.View, at, Tokens(c.Model, e, extra, units)), ex,
            fields: Fields(c.Model, e, extra, units));
        // The transform's scale factor turns model metres into view millimetres for a model
        // symbol, and is 1 for a paper one.
        return (d, new SymbolXf(at, angle, ex, modelUnit ? 0.001 / c.Mm : 1));
    }

    /// <summary>Draw one prepared symbol with a pick outline around it, and return its centre and half sizes, so a
    /// caller can leave the view beside it rather than through it.</summary>
    public static (Vec2 Center, double Hx, double Hy) Into(ViewContext c, ViewMark mk,
        (SymbolDrawing Drawing, SymbolXf Xf) laid, Vec2 at, double angle, string layer, string color)
    {
        SymbolRender.Into(mk, laid.Drawing, laid.Xf, layer, color, c.Mm, DraftingResources.Patterns(c.Model));
        var (lo, hi) = laid.Drawing.Bounds();
        var unit = laid.Xf.Unit;
        // The centre is the drawing's bounds midpoint, scaled by the unit and offset from at,
        // before rotation.
        var center = at + new Vec2((lo.X + hi.X) / 2, (lo.Y + hi.Y) / 2) * unit;
        // Half sizes never fall below one view millimetre, so an empty or flat symbol still gets a
        // pickable outline.
        var hx = Math.Max((hi.X - lo.X) / 2 * unit, c.Mm);
        var hy = Math.Max((hi.Y - lo.Y) / 2 * unit, c.Mm);
        mk.Polyline(new[] { new Vec2(center.X - hx, center.Y - hy), new Vec2(center.X + hx, center.Y - hy),
            new Vec2(center.X + hx, center.Y + hy), new Vec2(center.X - hx, center.Y + hy) }
            .Select(p => angle == 0 ? p : at + new Vec2((p - at).X * Math.Cos(angle) - (p - at).Y * Math.Sin(angle),
                                                        (p - at).X * Math.Sin(angle) + (p - at).Y * Math.Cos(angle)))
            .ToArray(), true, "PICK", 0, "#000000");
        return (center, hx, hy);
    }

    /// <summary>
    /// The field matches one brace pair with no brace inside, so nested braces match only their
    /// innermost pair.
    /// </summary>
    [GeneratedRegex(@"\{([^{}]+)\}")] private static partial Regex Field();

    private static readonly string[] Own = { "attr", "symbol", "point", "view", "level", "system", "sheet" };

    private static bool OwnToken(string key)
    {
        var i = key.IndexOf('.');
        // A key's prefix before the first dot, trimmed and case-insensitive, marks it as the
        // book's own; a key with no dot, or one starting with a dot, is not.
        return i > 0 && Own.Contains(key[..i].Trim(), StringComparer.OrdinalIgnoreCase);
    }
}
