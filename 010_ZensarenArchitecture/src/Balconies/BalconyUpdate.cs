namespace Zensaren.Architecture.Balconies;

using Zensaren.Model;
using Zensaren.Platform;

/// <summary>
/// Editing a balcony in the inspector re-settles what it governs. Changing the kind without
/// touching the support resets the support to that kind's default.
/// </summary>
internal sealed class BalconyUpdate : IElementUpdate
{
    public void Updated(ICommandContext ctx, Entity before, Entity after)
    {
        if (after.Class != BalconyModule.Class) return;

        Entity e = after;
        // A kind change resets support only when the same edit left support untouched, so an
        // explicit support choice wins.
        if (before.Str("kind") != after.Str("kind") && before.Str("support") == after.Str("support"))
        {
            var attrs = after.CloneAttrs();
            // A missing kind is looked up as the empty string.
            attrs["support"] = BalconySpec.SupportOf(after.Str("kind") ?? "");
            e = after.With(attrs: attrs);
        }
        // Settle always runs, whether or not the support was reset.
        BalconyModule.Settle(ctx, e);
    }
}
