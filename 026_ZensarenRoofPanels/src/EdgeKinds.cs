/*
 * Defines the string tags that classify roof edges, plus tests for the window and break kinds and
 * an array of every tag. Matching is exact, case-sensitive string equality.
 */
namespace Zensaren.RoofPanels;

/// <summary>Shared roof edge classifications.</summary>
public static class EdgeKinds
{
    public const string Eave = "eave";
    public const string Verge = "verge";
    public const string Ridge = "ridge";
    public const string Hip = "hip";
    public const string Valley = "valley";
    public const string TopEdge = "topEdge";
    public const string ConcaveBreak = "concaveBreak";
    public const string ConvexBreak = "convexBreak";

    /// <summary>Edge kinds attached to surrounding walls and windows.</summary>
    public const string WallTop = "wallTop";
    public const string WallSide = "wallSide";
    public const string WindowTop = "windowTop";
    public const string WindowBottom = "windowBottom";
    public const string WindowSide = "windowSide";

    /// <summary>
    /// A null or unknown kind returns false rather than throwing, because == on strings compares by
    /// value.
    /// </summary>
    public static bool IsWindow(string k) => k == WindowTop || k == WindowBottom || k == WindowSide;
    public static bool IsBreak(string k) => k == ConcaveBreak || k == ConvexBreak;

    /// <summary>
    /// Lists all thirteen kinds: roof kinds first, then wall and window kinds.
    /// </summary>
    public static readonly string[] All =
    {
        Eave, Verge, Ridge, Hip, Valley, TopEdge, ConcaveBreak, ConvexBreak,
        WallTop, WallSide, WindowTop, WindowBottom, WindowSide
    };
}
