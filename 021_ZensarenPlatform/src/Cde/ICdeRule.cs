/*
 * A named check rule with a label and a blocking flag, run against a check context to yield
 * findings.
 */
namespace Zensaren.Platform.Cde;

public interface ICdeRule
{
    string Id { get; }
    string Label { get; }
    bool Blocking { get; }
    IEnumerable<CdeFinding> Run(CdeCheckContext c);
}
