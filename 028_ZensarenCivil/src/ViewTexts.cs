using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>The text the civil marks are written in.</summary>
internal static class ViewTexts
{
    /// <summary>The view's style book's notation text: its default text style.</summary>
    public static TextStyle Notation(ViewContext c) => Standards.ResolveText(c.Book, new JsonObject());
}
