/*
 * Support for writing profiles and property sets. The ProfileWriter part picks between a plain
 * closed profile and one with voids. PropertyContext holds the quantity set, the name of the
 * common set and the set of carried names, which the lambdas used while choosing, formatting and
 * writing standard properties depend on. AnalysisAccumulator pairs the set list with a map of
 * sources keyed by name pairs.
 */
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Ifc;

public static partial class IfcExport
{
    sealed partial class Writer
    {
        sealed partial class ProfileWriter
        {
            /// <summary>
            /// Picks the voided profile type only when Sweep2 has holes. Each hole goes through
            /// Polygon2.EnsureCcw and is then reversed, so it is written in the opposite winding to
            /// what EnsureCcw returns.
            /// </summary>
            internal string AddProfileDef(string? name)
            {
                return Sweep2.Holes.Count != 0
                    ? Owner.StepFile.Add("IFCARBITRARYPROFILEDEFWITHVOIDS", Step.E("AREA"), Step.S(name), ClosedLoop(outer),
                        Step.L(Sweep2.Holes.Select(h => ClosedLoop(Enumerable.Reverse(Polygon2.EnsureCcw(h)).ToList()))))
                    : Owner.StepFile.Add("IFCARBITRARYCLOSEDPROFILEDEF", Step.E("AREA"), Step.S(name), ClosedLoop(outer));
            }

            internal string WriteCcwPolyline(IReadOnlyList<Vec2> h) => ClosedLoop(Enumerable.Reverse(Polygon2.EnsureCcw(h)).ToList());
        }

        sealed class PropertyContext
        {
            public QuantitySet QuantitySet;
            public string commonName;
            public Writer Owner;
            public Entity Element2;
            public HashSet<string> carried;
            public Func<IfcStandardSet, bool> SetFilter;
            public Func<IfcStandardSet, bool> ExcludedSetFilter;
            public Func<IfcStandardProperty, string> PropertyNameSelector;

            /// <summary>
            /// Returns the value of the first quantity with that name, or null when none matches.
            /// </summary>
            internal double? FindQuantityValue(string n) => QuantitySet.Quantities.FirstOrDefault(x => x.Name == n)?.Value;
            internal bool HasStatusProperty(StandardPsets.Set x)
            {
                // True only for the common set, and only when it defines a "Status" property.
                return x.Name == commonName && x.Properties.ContainsKey("Status");
            }
            internal IEnumerable<IfcStandardSet> GetStandardSets(IIfcElementSets x)
            {
                return x.Sets(Owner.modelView, Element2);
            }
            internal bool IsCommonSet(IfcStandardSet x)
            {
                return x.Name == commonName;
            }
            /// <summary>
            /// Complement of IsCommonSet, so each set passes exactly one of the two filters.
            /// </summary>
            internal bool IsOtherSet(IfcStandardSet x)
            {
                return x.Name != commonName;
            }
            internal string FormatProperty(IfcStandardProperty p)
            {
                // Unlike FormatSingle, this passes the property's description through to
                // Owner.Single.
                return Owner.Single(p.Name, Owner.StandardValue(p), p.Description);
            }
            internal bool IsCarriedSet((string, List<(string, string)>) x)
            {
                // Tests an accumulated set by its name against the carried names.
                return carried.Contains(x.Item1);
            }
            internal string FormatSingle(string n, string v)
            {
                return Owner.Single(n, v, null);
            }
        }

        internal struct AnalysisAccumulator
        {
            /// <summary>
            /// Each entry is a set name with its list of name/value pairs.
            /// </summary>
            public List<(string, List<(string, string)>)> sets;
            public Dictionary<(string, string), string> sources;
        }
    }
}
