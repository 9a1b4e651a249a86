/*
 * Gathers the constants of the Fragments binary schema: field indices for each table, fixed sizes,
 * byte codes and a point limit. Each nested class lists one table's indices in order, starting
 * from 0. Its last member, Fields, equals the number of indices listed before it.
 */
namespace Zensaren.Mesh.Fragments;

/// <summary>
/// The binary Fragments schema: field indices and fixed sizes.
/// </summary>
public static class FragSchema
{
    /// <summary>Render face culling byte values.</summary>
    public const sbyte RenderedFacesOne = 0, RenderedFacesTwo = 1;
    /// <summary>A solid's shell type byte.</summary>
    public const sbyte ShellTypeNone = 0, ShellTypeBig = 1;
    /// <summary>
    /// Byte codes for stroke and representation kinds, alongside the face and shell codes above.
    /// </summary>
    public const sbyte StrokeDefault = 0, RepresentationShell = 1;

    public const int SizeFloatVector = 12;
    public const int SizeTransform = 48;
    public const int SizeMaterial = 6;
    public const int SizeRepresentation = 32;
    public const int SizeSample = 16;
    /// <summary>
    /// Equals the largest unsigned 16-bit value.
    /// </summary>
    public const int MaxSmallPoints = 65535;

    public static class Model
    {
        /// <summary>
        /// Model has fifteen indices, 0 to 14, so Fields is 15.
        /// </summary>
        public const int Metadata = 0, Guids = 1, GuidsItems = 2, MaxLocalId = 3, LocalIds = 4,
            Categories = 5, Meshes = 6, Attributes = 7, Relations = 8, RelationsItems = 9,
            Guid = 10, SpatialStructure = 11, UniqueAttributes = 12, RelationNames = 13,
            Indexes = 14, Fields = 15;
    }

    public static class Meshes
    {
        /// <summary>
        /// Meshes has fourteen indices, 0 to 13, so Fields is 14.
        /// </summary>
        public const int Coordinates = 0, MeshesItems = 1, Samples = 2, Representations = 3,
            Materials = 4, CircleExtrusions = 5, Shells = 6, LocalTransforms = 7,
            GlobalTransforms = 8, MaterialIds = 9, RepresentationIds = 10, SampleIds = 11,
            LocalTransformIds = 12, GlobalTransformIds = 13, Fields = 14;
    }

    public static class Attribute { public const int Data = 0, Fields = 1; }
    public static class Spatial { public const int LocalId = 0, Category = 1, Children = 2, Fields = 3; }
    public static class Relation { public const int Data = 0, Fields = 1; }
    public static class Shell
    {
        /// <summary>
        /// Shell keeps separate indices for the big profile and hole lists, next to the plain ones.
        /// </summary>
        public const int Profiles = 0, Holes = 1, Points = 2, BigProfiles = 3, BigHoles = 4,
            Type = 5, ProfilesFaceIds = 6, Fields = 7;
    }

    public static class ShellProfile { public const int Indices = 0, Fields = 1; }
    public static class ShellHole { public const int Indices = 0, ProfileId = 1, Fields = 2; }
}
