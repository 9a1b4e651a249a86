using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Model;

namespace Zensaren.Platform.Analysis;

public static partial class FrameReleases
{
    /// <summary>The releases of every frame that comes out with any: the
    /// element's own where it has them, otherwise by its kind. A rod or tie,
    /// or a member a connection joins, is pinned; a roof's timber member is
    /// pinned about its strong axis; the rest are fixed. A member with a free
    /// end stays fixed, and a strong-axis pin is kept only at an end that
    /// bears. A source cut into several frames gets its releases at its
    /// outer ends.</summary>
    public static Dictionary<AFrame, EndReleases> Of(AnalyticalModel am, IModelView m)
    {
        // Ids of members that a connection joins; these get pinned ends by default.
        var linked = am.Links.Select(l => l.MemberId).ToHashSet();
        // Counts frames and shell corners meeting at each node; a count of 1 with no support means
        // a dangling end.
        var uses = new Dictionary<ANode, int>();
        foreach (var f in am.Frames)
        {
            uses[f.I] = uses.GetValueOrDefault(f.I) + 1;
            uses[f.J] = uses.GetValueOrDefault(f.J) + 1;
        }
        foreach (var sh in am.Shells)
            foreach (var n in sh.Nodes)
                uses[n] = uses.GetValueOrDefault(n) + 1;

        // Groups by reference to the same source object, so one element cut into several frames
        // forms one chain, assumed in order.
        var chains = am.Frames
            .GroupBy(f => (object)f.Source, ReferenceEqualityComparer.Instance)
            .Select(g => g.ToList())
            .ToList();
        // Inner joints of a chain count as bearing for a strong-axis pin.
        var through = new HashSet<ANode>();
        foreach (var chain in chains)
            for (int k = 0; k + 1 < chain.Count; k++)
                through.Add(chain[k].J);
        var onShell = am.Shells.SelectMany(sh => sh.Nodes).ToHashSet();

        // A node used once and unsupported is a free end, and pinning it would leave a mechanism.
        bool Free(ANode n) => uses.GetValueOrDefault(n) <= 1 && n.Restraints == null;
        bool Bears(ANode n) => n.Restraints != null || onShell.Contains(n) || through.Contains(n);

        var result = new Dictionary<AFrame, EndReleases>();
        foreach (var chain in chains)
        {
            var src = chain[0].Source;
            var (ownI, ownJ) = Own(m.Get(src.SourceId));
            bool axial = Axial(m, src);
            bool[] rule;
            string why;
            if (axial)
            {
                rule = Pinned;
                why = "pinned: a rod or tie, working axially";
            }
            else if (linked.Contains(src.SourceId))
            {
                rule = Pinned;
                why = "pinned: a connection joins it";
            }
            else if (src.Category == "roofs" && src.IfcClass == "IfcMember")
            {
                rule = PinnedStrong;
                why = "pinned about its strong axis: a roof's timber member";
            }
            else
            {
                rule = Fixed;
                why = "fixed";
            }
            // The reason text reports own releases, though a missing end still takes the rule.
            if (ownI != null || ownJ != null)
                why = "the element's own";

            var first = chain[0];
            var last = chain[chain.Count - 1];
            ANode ni = first.I, nj = last.J;
            bool strongOnly = rule.SequenceEqual(PinnedStrong);
            // Any free end at either extremity drops both ends to fixed; a strong-axis pin also
            // needs its own end to bear.
            bool[] ByRule(ANode end) =>
                !Free(ni) && !Free(nj) && (!strongOnly || Bears(end)) ? rule : Fixed;

            // Cloned so the adjustments below never write into the element's parsed arrays.
            var ri = (bool[])(ownI ?? ByRule(ni)).Clone();
            var rj = (bool[])(ownJ ?? ByRule(nj)).Clone();
            // With both bending rotations released at both ends, torsion is released at j so the
            // member cannot rotate freely about its axis only when i holds it.
            if (ri[4] && ri[5] && rj[4] && rj[5] && !ri[3]) rj[3] = true;
            // Torsion released at both ends would spin freely, so i keeps it held.
            if (ri[3] && rj[3]) ri[3] = false;
            if (!ri.Any(x => x) && !rj.Any(x => x)) continue;

            var unstable = Unstable(ri, rj);
            if (first == last)
            {
                result[first] = new EndReleases(ri, rj, why) { Axial = axial, Unstable = unstable };
            }
            else
            {
                // Releases sit at the chain's outer ends; the inner joints stay continuous.
                result[first] = new EndReleases(ri, Fixed, why) { Axial = axial, Unstable = unstable };
                result[last] = new EndReleases(Fixed, rj, why) { Axial = axial, Unstable = unstable };
            }
        }
        return result;
    }
}
