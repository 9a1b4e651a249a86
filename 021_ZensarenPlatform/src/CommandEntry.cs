namespace Zensaren.Platform;

using System.Runtime.CompilerServices;
using Zensaren;
using Zensaren.Geometry;

/// <summary>A registered command the shell dispatches by name.</summary>
public sealed record CommandEntry(
    string Name,
    string Label,
    string Module,
    CommandHandler Handler);
