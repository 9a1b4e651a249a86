using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A structured failure from a platform write or query; it derives from
/// ModelException.</summary>
public sealed class CommandException(string message) : ModelException(message);
