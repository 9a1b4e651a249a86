/*
 * Finds or creates the IFC spatial containers that railway and bridge elements are placed in, and
 * returns their STEP references. Railway parts are looked up only when options.Ifc43 is set, and
 * each part name is written once, then served from railwayParts. The shared railway and bridge
 * objects are written lazily on first need. Each is aggregated under siteRef, placed at sitePlace,
 * and its reference is kept in railwayRef or bridgeRef. Bridge parts come from the entity's
 * ifcBridgePart string, and a new part is written for every entity that carries one.
 */
using Zensaren.Platform;
using Zensaren.Model;
using static Zensaren.Ifc.Step;


namespace Zensaren.Ifc;

public static partial class IfcExport
{
    private sealed partial class Writer
    {
        // the first pack that knows the entity's railway part answers
        string? RailwayPart(Zensaren.Model.Entity e)
        {
            if (!options.Ifc43) return null;
            foreach (var p in session.Catalog.All<IIfcAlignments>())
            {
                var part = p.RailwayPartOf(modelView, e);
                if (part is not null)
                {
                    // Caching by part name means all entities that share a part reference one
                    // IFCRAILWAYPART.
                    if (!railwayParts.TryGetValue(part, out var r))
                        railwayParts[part] = r = RailwayPartRef(part);
                    return r;
                }
            }
            return null;
        }
        string RailwayPartRef(string part)
        {
            // An empty railwayRef marks that the IFCRAILWAY parent has not been written yet, and
            // it must exist before any part is aggregated under it below.
            if (railwayRef.Length == 0)
            {
                railwayRef = StepFile.Add("IFCRAILWAY", Gid(project.Id, "railway"), "$", S("Railway"), "$", "$",
                                 Place(sitePlace), "$", "$", E("ELEMENT"), E("NOTDEFINED"));
                refIdOf[railwayRef] = project.Id;
                StepFile.Add("IFCRELAGGREGATES", Gid(project.Id, "aggregates/railway"), "$", "$", "$", siteRef, L([railwayRef]));
            }
            // The ADD schemas name the part types differently. The parts not
            // named here are USERDEFINED.
            var add2 = options.Schema.Contains("ADD", StringComparison.OrdinalIgnoreCase);
            // For example, "TURNOUTTRACK" maps to TURNOUTSUPERSTRUCTURE named "Turnouts" unless
            // the schema name contains ADD. An unknown part "FOO" gives USERDEFINED with the name
            // "FOO".
            var (type, name) = part switch
            {
                "TRACK" => (add2 ? "TRACK" : "TRACKSTRUCTURE", "Track"),
                "TURNOUTTRACK" => (add2 ? "TURNOUTTRACK" : "TURNOUTSUPERSTRUCTURE", "Turnouts"),
                "LINESIDE" => (add2 ? "LINESIDE" : "LINESIDESTRUCTURE", "Lineside"),
                _ => ("USERDEFINED", part)
            };
            // The object type is filled in only for USERDEFINED parts, where it holds the raw part
            // name.
            string p = StepFile.Add("IFCRAILWAYPART", Gid(project.Id, "railway/" + part), "$", S(name), "$",
                           type == "USERDEFINED" ? S(part) : "$",
                           Place(sitePlace), "$", "$", E("ELEMENT"), E("LONGITUDINAL"), E(type));
            refIdOf[p] = project.Id + "/" + part;
            StepFile.Add("IFCRELAGGREGATES", Gid(project.Id, "railway/" + part + "/aggregates"), "$", "$", "$", railwayRef, L([p]));
            if (part == "TRACK")
            {   // a track part is marked as ballasted
                var ballast = StepFile.Add("IFCPROPERTYSET", Gid(project.Id, "railway/" + part + "/pset"), "$",
                                  S("Pset_RailwayTrackStructurePart"), "$",
                                  L([Single("HasBallastTrack", Typed("IFCBOOLEAN", ".T."))]));
                Define(p, ballast, Gid(project.Id, "railway/" + part + "/pset-rel"));
            }
            return p;
        }
        string? BridgePart(Zensaren.Model.Entity e)
        {
            var part = e.Str("ifcBridgePart");
            // A null or empty value means the entity is not placed in a bridge part.
            if (part is null || part.Length == 0) { return null; }
            if (bridgeRef.Length == 0)
            {
                bridgeRef = StepFile.Add("IFCBRIDGE", Gid(project.Id, "bridge"), "$", S("Bridge"), "$", "$",
                                Place(sitePlace), "$", "$", E("ELEMENT"), E("NOTDEFINED"));
                refIdOf[bridgeRef] = project.Id;
                StepFile.Add("IFCRELAGGREGATES", Gid(project.Id, "aggregates/bridge"), "$", "$", "$", siteRef, L([bridgeRef]));
            }
            string type;
            var std = part.ToUpperInvariant();
            // Matching uses the upper-cased copy, so "pier" becomes PIER if BridgePartTypes lists
            // it. Otherwise USERDEFINED keeps the original spelling "pier" as the object type.
            type = BridgePartTypes.Contains(std) ? std : "USERDEFINED";
            string p = StepFile.Add("IFCBRIDGEPART", Gid(e.Id, "bridge-part"), "$", S(e.Name), "$",
                           type == "USERDEFINED" ? S(part) : "$", Place(sitePlace), "$", "$",
                           E("ELEMENT"), E("NOTDEFINED"), E(type));
            // refIdOf links each STEP reference back to a model id, here the entity id with a
            // suffix.
            refIdOf[p] = e.Id + "/bridge-part";
            StepFile.Add("IFCRELAGGREGATES", Gid(e.Id, "bridge-part/aggregates"), "$", "$", "$", bridgeRef, L([p]));
            return p;
        }

        void Railway()
        {
        }
    }
}
