using System.Text.Json.Serialization;

namespace Zensaren.Drawing;

/// One tag type. `Shape` defaults to "box"; a "buildup" form writes its
/// template alone, and an "opening" may be laid out with a bubble.
public sealed record TagType(
    string Id, string Name, string Template, IReadOnlyList<string> Classes,
    string Shape = "box", string Inner = "", string Unit = "cm",
    double Reach = 6.0,
    string TextStyle = "standard", string TextOrientation = "across",
    string? Header = null, string? Footer = null, string? Order = null, bool? ZeroLayers = null,
    string? Leaders = null, string? Bullet = null, double? Width = null, string? LeaderShape = null,
    string? Underline = null, double? Extension = null,
    string? Symbol = null, string? Prefix = null, string? Suffix = null,
    string? Layout = null, string? Above = null, string? Below = null, string? Centre = null,
    double? LineLength = null, double? LineOffset = null, double? LineInside = null,
    double? BubbleSize = null, double? CentreOffset = null, double? InnerOffset = null)
{
    /// The template with its prefix and suffix; a built-up form gives the
    /// template alone.
    [JsonIgnore]
    public string Written => Shape == "buildup" ? Template : Prefix + Template + Suffix;
    /// <summary>
    /// True only for the exact order "in-out"; null or any other value keeps the default order.
    /// </summary>
    [JsonIgnore]
    public bool Reversed => Order == "in-out";
    [JsonIgnore]
    public bool ShowsZeroLayers => ZeroLayers != false;
    /// Whether the leader is drawn per layer rather than one shared leader.
    [JsonIgnore]
    public bool LeaderPerLayer => Leaders == "per-layer";
    /// <summary>
    /// Null falls back to "bullet".
    /// </summary>
    [JsonIgnore]
    public string BulletOrDefault => Bullet ?? "bullet";
    [JsonIgnore]
    public double WidthOrDefault => Width is > 0 ? Width.Value : 80.0;
    /// <summary>
    /// Null falls back to "elbow".
    /// </summary>
    [JsonIgnore]
    public string LeaderShapeOrDefault => LeaderShape ?? "elbow";
    /// <summary>
    /// Null falls back to "first".
    /// </summary>
    [JsonIgnore]
    public string UnderlineOrDefault => Underline ?? "first";
    [JsonIgnore]
    public double ExtensionOrDefault => Extension is > 0 ? Extension.Value : 0;
    /// Whether an opening is laid out with a bubble.
    [JsonIgnore]
    public bool Bubbled => Shape == "opening" && Layout == "bubble";
    [JsonIgnore]
    public double LineLengthOrDefault => LineLength is > 0 ? LineLength.Value : 0.6;
    [JsonIgnore]
    public double BubbleSizeOrDefault => BubbleSize is >= 0 ? BubbleSize.Value : 0.3;

    /// <summary>
    /// Compares Classes by element sequence, not by list reference, so two types built from
    /// separate lists with equal items compare equal.
    /// </summary>
    public bool Equals(TagType? o) =>
        o is not null && Id == o.Id && Name == o.Name && Template == o.Template
        && Classes.SequenceEqual(o.Classes) && Shape == o.Shape && Inner == o.Inner
        && Unit == o.Unit && Reach == o.Reach && TextStyle == o.TextStyle
        && TextOrientation == o.TextOrientation && Header == o.Header && Footer == o.Footer
        && Order == o.Order && ZeroLayers == o.ZeroLayers && Leaders == o.Leaders
        && Bullet == o.Bullet && Width == o.Width && LeaderShape == o.LeaderShape
        && Underline == o.Underline && Extension == o.Extension && Symbol == o.Symbol
        && Prefix == o.Prefix && Suffix == o.Suffix && Layout == o.Layout
        && Above == o.Above && Below == o.Below && Centre == o.Centre
        && LineLength == o.LineLength && LineOffset == o.LineOffset
        && LineInside == o.LineInside && BubbleSize == o.BubbleSize
        && CentreOffset == o.CentreOffset && InnerOffset == o.InnerOffset;

    /// <summary>
    /// Hashes only a subset of the fields Equals compares; equal values still hash alike, and
    /// unequal ones may collide.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Id, Name, Template, Shape, Inner, Header, Footer, Order);
}

/// One override: the tag type used for items whose class matches `Class`.
public sealed record TagRule(string Id, string Class, string? When, string TagType);
