using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// Buildings: walls and the openings in them.
/// </summary>
public sealed partial class ArchitectureModule : IZensarenModule, IViewAnnotations { }
