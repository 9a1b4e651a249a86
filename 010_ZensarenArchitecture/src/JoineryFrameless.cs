/*
 * Two immutable data records: frameless joinery settings, every one defaulted so an empty
 * constructor works, and a floor spring model's limits and dimensions.
 */
namespace Zensaren.Architecture;
public sealed record JoineryFrameless(string Fixing="pivot", double Glass=.012, double Gap=.004, double Floor=.008, string Spring="auto", double Pivot=.055, string Bottom="patch", double HoldOpen=0);
public sealed record FloorSpringModel(string Id,double MaxMass,double MaxWidth,string Strength,double Length,double Width,double Depth);
