namespace Zensaren.PointClouds;

/// <summary>A point cloud that cannot be read, with a message fit for the user.</summary>
public sealed class PointCloudException(string message) : Exception(message);
