namespace Zensaren.Drawing.Documents;

/// <summary>
/// A logo: the image data (PNG or JPEG), the width it is drawn at, and the end of the sheet it sits at.
/// </summary>
public sealed record DocLogo(byte[] Data, double W, string Position = "left")
{
    /// <summary>Pixel size, read from the file.</summary>
    public (int W, int H)? Pixels { get {
        // Pixels count only when the file reads as an image with positive width and height;
        // otherwise null, and DocLook then drops the logo.
        Export.Raster? r = Export.Raster.Read(Data);
        // Read runs on every access, so callers that need it twice may hold the result.
        return r != null && r.W > 0 && r.H > 0 ? (r.W, r.H) : null; } }

    /// <summary>Whether the data is a JPEG.</summary>
    public bool Jpeg => Data.Length > 3 && Data[0] == 0xFF && Data[1] == 0xD8;

    /// <summary>File extension without the dot.</summary>
    public string Extension => Jpeg ? "jpeg" : "png";

    /// <summary>MIME type.</summary>
    public string Mime => Jpeg ? "image/jpeg" : "image/png";

    /// <summary>The logo goes at the right end of the sheet.</summary>
    public bool Right => Position == "right";
}
