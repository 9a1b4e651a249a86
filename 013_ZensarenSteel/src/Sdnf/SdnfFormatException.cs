using System;

namespace Zensaren.Steel.Sdnf;

/// <summary>An SDNF file that cannot be read, with the line and the packet where reading stopped.</summary>
public sealed class SdnfFormatException(string message, int line, string? packet = null) : FormatException(message)
{
    public int Line { get; } = line;
    public string? Packet { get; } = packet;
}
