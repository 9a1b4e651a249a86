/*
 * Holds ten compile-time string constants, each a lowercase status word, in a static class with no
 * other members.
 */
namespace Zensaren.Planning;

/// <summary>
/// Well-known string values for the Status component.
/// </summary>
public static class Status
{
    /// <summary>
    /// Because these are const, their values are copied into code that uses them at compile time,
    /// so changing one needs those callers rebuilt.
    /// </summary>
    public const string Planned = "planned";
    public const string Active = "active";
    public const string Done = "done";
    public const string Existing = "existing";
    public const string Demolishing = "demolishing";
    public const string Gone = "gone";
    public const string Temporary = "temporary";
    public const string Unlinked = "unlinked";
    public const string Late = "late";
    public const string Ahead = "ahead";
}
