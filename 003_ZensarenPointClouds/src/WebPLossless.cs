using Sdcb.SimdCodecs.Webp;

namespace Zensaren.PointClouds;

/// <summary>The WebP images of a SOG file, decoded to ARGB pixels (through Sdcb.SimdCodecs.Webp).</summary>
internal static class WebPLossless
{
    /// <summary>A decoded image: one <c>0xAARRGGBB</c> value a pixel, row by row.</summary>
    public sealed record Image(int Width, int Height, uint[] Argb);

    /// <summary>An image that cannot be decoded; its message says what it is instead.</summary>
    public sealed class WebPException(string message) : Exception(message);

    public static Image Decode(byte[] bytes)
    {
        WebpImage image;
        try { image = WebpDecoder.Decode(bytes, default); }
        catch (InvalidDataException e)
        {
            throw new WebPException("not a readable WebP image (" + e.Message.TrimEnd('.') + ")");
        }
        var rgba = image.Rgba;
        var argb = new uint[image.Width * image.Height];
        for (int i = 0; i < argb.Length; i++)
            argb[i] = (uint)rgba[4 * i + 3] << 24 | (uint)rgba[4 * i] << 16 | (uint)rgba[4 * i + 1] << 8 | rgba[4 * i + 2];
        return new Image(image.Width, image.Height, argb);
    }
}
