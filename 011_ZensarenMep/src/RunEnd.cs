namespace Zensaren.Mep;

/// <summary>An end of a run: the node it meets, that node's port, the run and the station along it.</summary>
public sealed record RunEnd(string NodeId, string Port, string RunId, double Station);
