/* The public model for constructed fenestration.
 *
 *   Construction describes structure; it does not style it.
 */
namespace Zensaren.Architecture;

public sealed record JoineryPanel(int Col, int Row, string Operation = "", int ColSpan = 1, int RowSpan = 1, bool Glazed = false, string? Infill = null);

public sealed record JoineryProfile(string System = "custom", double Rebate = 0.015, double Overlap = 0.008, double Bead = 0.018, bool Drip = true);

public sealed record JoineryFrame(double Depth, double Width, double Mullion, double Transom, double Offset = 0);

/* A meeting joint between two leaves of one opening. */
public sealed record JoineryMeeting(string Kind = "rebated", string Active = "right", double? Width = null, double? Thickness = null, bool Bolts = true)
{
    public static readonly string[] Kinds = ["butt", "rebated", "astragal"];
    public static readonly string[] Sides = ["left", "right"];
    public const double DefaultRebate = 0.014;
    public const double DefaultAstragalWidth = 0.045;
    public const double DefaultAstragalThickness = 0.012;

    /// <summary>
    /// An explicit Width wins; otherwise an "astragal" meeting falls back to 0.045 and every other
    /// Kind, including one not listed in Kinds, falls back to 0.014.
    /// </summary>
    public double WidthOf => Width ?? (Kind == "astragal" ? DefaultAstragalWidth : DefaultRebate);
    /// <summary>
    /// An explicit Thickness wins; otherwise this falls back to the astragal default whatever the
    /// Kind.
    /// </summary>
    public double ThicknessOf => Thickness ?? DefaultAstragalThickness;

    /// <summary>
    /// Only "left" becomes "right"; "right" and any other Active value become "left". The `with`
    /// expression keeps every other field unchanged.
    /// </summary>
    public JoineryMeeting Mirrored() => this with { Active = Active == "left" ? "right" : "left" };
}

public sealed record JoineryPair(int Boundary, JoineryPanel Left, JoineryPanel Right, JoineryPanel Active, JoineryPanel Passive, string Kind);
