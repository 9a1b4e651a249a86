using System.Collections.Generic;
using Zensaren.Geometry;
using Zensaren.Platform;

namespace Zensaren.SiteWorks;

/// <summary>Temporary formwork: the specs of slab, beam and column formwork and the props under them.</summary>
public static partial class Formwork
{
    /// <summary>A beam formwork's yoke: its <see cref="Depth"/> and the <see cref="Spacing"/>
    /// between yokes.</summary>
    public sealed partial record Yoke;

    /// <summary>A slab's formwork: <see cref="System"/> names the system, <see cref="Plywood"/>
    /// is the plywood, <see cref="SecondaryHeight"/> and <see cref="PrimaryHeight"/> are the
    /// heights of the secondary and primary beams, <see cref="BeamWidth"/> their width;
    /// <see cref="Lengths"/> are the prop lengths, <see cref="Rows"/> the rows, the bottom one
    /// <see cref="EdgeInset"/> from the slab edge, <see cref="Upstand"/> above it;
    /// <see cref="Props"/> are the prop sizes. Panels are <see cref="PanelLength"/> ×
    /// <see cref="PanelWidth"/> × <see cref="PanelThickness"/>; the parts may be used
    /// <see cref="Reuses"/> times.</summary>
    public sealed record SlabSpec(string System, double Plywood, double SecondaryHeight,
        double PrimaryHeight, double BeamWidth, double[] Lengths,
        IReadOnlyList<Row> Rows, double EdgeInset, double Upstand, IReadOnlyList<PropSize> Props,
        double PanelLength, double PanelWidth, double PanelThickness, int Reuses);

    /// <summary>A beam's formwork: <see cref="Plywood"/> is the plywood, <see cref="Bearers"/>
    /// bearers <see cref="BearerHeight"/> high and <see cref="BearerWidth"/> wide, props at
    /// <see cref="PropSpacing"/>, <see cref="Yokes"/> its yokes and <see cref="Chamfer"/> the
    /// chamfer. <see cref="Props"/> are the prop sizes; the parts may be used
    /// <see cref="Reuses"/> times.</summary>
    public sealed record BeamSpec(double Plywood, double BearerHeight, double BearerWidth,
        int Bearers, double PropSpacing, IReadOnlyList<Yoke> Yokes, double Chamfer,
        IReadOnlyList<PropSize> Props, int Reuses);

    /// <summary>A column's formwork: <see cref="PanelWidths"/> and <see cref="PanelHeights"/>
    /// are the panel widths and heights, <see cref="PanelThickness"/> their thickness;
    /// <see cref="TieAlong"/> and <see cref="TieUp"/> are the tie spacings along a face and up
    /// the height, <see cref="ClampSpacing"/> the clamp spacing, <see cref="BraceSpacing"/>
    /// the brace spacing; the parts may be used <see cref="Reuses"/> times.</summary>
    public sealed record UprightSpec(double[] PanelWidths, double[] PanelHeights, double PanelThickness,
        double TieAlong, double TieUp, double ClampSpacing, double BraceSpacing, int Reuses);

    /// <summary>A prop standing <see cref="At"/> a point, from <see cref="Bottom"/> to
    /// <see cref="Top"/>, of the catalogue size <see cref="Size"/>.</summary>
    public sealed partial record Prop(Vec2 At, double Bottom, double Top, PropSize Size);
}
