namespace Zensaren.Platform;

/// <summary>
/// Where the sun is.
///
/// Azimuth is degrees clockwise from north; altitude is degrees above the
/// horizon.
/// </summary>
public sealed record SunPosition(double Azimuth, double Altitude)
{
  /// <summary>Whether the sun is above the horizon at all.</summary>
  public bool Up => Altitude > 0;
}
