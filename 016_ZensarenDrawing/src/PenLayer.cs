/*
 * Defines eight fixed upper-case layer names as string constants, one for each kind of line or
 * fill, for callers to reference by name.
 */
namespace Zensaren.Drawing;

public static class PenLayer
{
    public const string Fill = "FILL";
    public const string Hatch = "HATCH";
    public const string Beyond = "BEYOND";
    public const string Hidden = "HIDDEN";
    public const string Overhead = "OVERHEAD";
    public const string Seen = "SEEN";
    public const string Cut = "CUT";
    public const string Membrane = "MEMBRANE";
}
