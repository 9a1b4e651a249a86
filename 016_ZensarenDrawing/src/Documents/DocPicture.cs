namespace Zensaren.Drawing.Documents;

/// <summary>SVG markup plus a rasterised PNG.</summary>
public sealed record DocPicture(string Svg, byte[] Png);
