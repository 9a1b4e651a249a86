namespace Zensaren.Platform;

using Geometry;
using Model;

/// Module-owned reads over the place graph.
public static class PlaceReads
{
}
