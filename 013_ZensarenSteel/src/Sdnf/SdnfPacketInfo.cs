namespace Zensaren.Steel.Sdnf;

/// <summary>One packet of an SDNF file: its number, the line of its header, the count of records
/// it announced and the count read.</summary>
public sealed record SdnfPacketInfo(string Id, int Line, int Announced, int Read);
