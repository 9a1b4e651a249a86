/*
 * Writes each coordinated opening void as an IfcBuildingElementProxy of type PROVISIONFORVOID, and
 * picks the IFC class and predefined type for each triangulated part of a host element.
 * ProvisionVoids reads state that earlier writing must already have filled in: the map from model
 * ids to written STEP references, the per-storey reference, placement and elevation maps, and the
 * site reference and placement. It appends entities to StepFile, bumps the shared Elements count
 * and adds a summary line to Notes. PartKind splits a part key into a component tag and a
 * remainder, then checks the host class and that tag; for timber tags it passes the remainder to
 * TimberKind.
 */
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Ifc;

/// <summary>Exports a Zensaren model to IFC-SPF (STEP Part 21) text. Fully deterministic.</summary>
public static partial class IfcExport
{
    private sealed partial class Writer
    {
        /// <summary>Provision for void: each coordinated opening found by the
        /// coordination pass is written as an IfcBuildingElementProxy PROVISIONFORVOID
        /// on its storey (or on the site when it has none). It carries
        /// Pset_ProvisionForVoid, the coordination record as a second property set, and
        /// an IfcRelInterferesElements tying it to its host.</summary>
        private void ProvisionVoids()
        {
            // With voids switched off in the options nothing is computed or written, and Notes
            // gets no line.
            if (!options.Voids) return;
            // A null VoidKinds option means every kind listed in OpeningVoids.Kinds is searched;
            // the same offset goes both into the search and into the Offset property written
            // further down.
            var voids = Zensaren.Platform.Coordination.OpeningVoids.Of(modelView, session.Catalog,
                new Zensaren.Platform.Coordination.VoidOptions(
                    options.VoidKinds ?? Zensaren.Platform.Coordination.OpeningVoids.Kinds.ToHashSet(),
                    options.VoidOffset));
            // This local count is separate from the field this.written, which maps model ids to
            // STEP references; the count only feeds the closing note.
            int written = 0;
            foreach (Zensaren.Platform.Coordination.OpeningVoid v in voids)
            {
                // The interference relationship must hang off an element this file
                // actually wrote; hosts that were not written are skipped.
                if (!this.written.TryGetValue(v.HostId, out string hostStep)) continue;

                // A void with no storey id, or whose storey was never registered in storeyRef,
                // falls back to the site container with an elevation of 0.
                Entity storey = v.StoreyId is null ? null : modelView.Get(v.StoreyId);
                string cont, sPlace; double z;
                // The storey's containment reference, placement and Z are read together, so a
                // storey present in storeyRef must also be present in storeyPlace and storeyZ or
                // the indexers throw.
                if (storey is not null && this.storeyRef.TryGetValue(storey.Id, out cont))
                { sPlace = this.storeyPlace[storey.Id]; z = this.storeyZ[storey.Id]; }
                else { cont = this.siteRef; sPlace = this.sitePlace; z = 0; }
                // The void gets a placement built on its container's placement, and the storey
                // elevation goes to the body frame instead.
                string place = Place(sPlace, 0);

                // The shape has no name or description and holds one body built from the void's
                // solid, with a fixed colour and a frame at the container's Z.
                string body = StepFile.Add("IFCPRODUCTDEFINITIONSHAPE",
                    [Step.Dollar, Step.Dollar, Step.L(BodyOf([Brep(v.Solid, "#b05cff", Frame.AtZ(z))]))]);
                // The proxy's name adds the void's mark to a fixed prefix, so a mark "V12" gives
                // "Opening void V12"; the description is always "Opening void".
                string opening = StepFile.Add("IFCBUILDINGELEMENTPROXY", Product(new Kind("IfcBuildingElementProxy", "PROVISIONFORVOID"),
                    Step.S(v.GlobalId), "Opening void " + v.Mark, "Opening void", place, body, v.Key));
                // Containment has to come before the property sets so the proxy is already tied to
                // its storey or the site in the spatial structure.
                Contain(cont, opening);
                // Elements is the writer-wide element count, and written counts only the voids
                // from this pass.
                Elements++; written++;
                // Shape, Width and Height are always present; Depth is added after the optional
                // Diameter, which keeps the property order fixed from one run to the next.
                List<string> pset = [Single("Shape", Step.Typed("IFCLABEL", Step.S(v.Shape))),
                       Single("Width", Step.Typed("IFCPOSITIVELENGTHMEASURE", Step.R(v.Width))),
                       Single("Height", Step.Typed("IFCPOSITIVELENGTHMEASURE", Step.R(v.Height)))];
                // Diameter is written only where the void has one, so it never reads as zero.
                if (v.Diameter is double diameter)
                    pset.Add(Single("Diameter", Step.Typed("IFCPOSITIVELENGTHMEASURE", Step.R(diameter))));
                pset.Add(Single("Depth", Step.Typed("IFCPOSITIVELENGTHMEASURE", Step.R(v.Depth))));
                // Each Gid suffix ("void-pset", "void-pset-rel", "void-zensaren", and so on) gives
                // a separate id for each entity built from the same void key.
                string prop = StepFile.Add("IFCPROPERTYSET", [Gid(v.Key, "void-pset"), Step.Dollar,
                    Step.S("Pset_ProvisionForVoid"), Step.Dollar, Step.L(pset)]);
                // Define links the property set to the proxy through its own relationship id.
                Define(opening, prop, Gid(v.Key, "void-pset-rel"));
                // A second set, named by VoidSetName, keeps the coordination record: the host is
                // written as its GlobalId and not as a STEP reference.
                List<string> keep = [Single("Mark", Step.Typed("IFCLABEL", Step.S(v.Mark))),
                       Single("Kind", Step.Typed("IFCLABEL", Step.S(v.Kind))),
                       Single("Host", Step.Typed("IFCIDENTIFIER", Step.S(GlobalIdOf(v.HostId)))),
                       Single("Offset", Step.Typed("IFCLENGTHMEASURE", Step.R(options.VoidOffset)))];
                // Opening and Fill are added only when the void has those ids, so there are no
                // empty identifier values.
                if (v.OpeningId is not null)
                    keep.Add(Single("Opening", Step.Typed("IFCIDENTIFIER", Step.S(GlobalIdOf(v.OpeningId)))));
                if (v.FillId is not null)
                    keep.Add(Single("Fill", Step.Typed("IFCIDENTIFIER", Step.S(GlobalIdOf(v.FillId)))));
                Define(opening, StepFile.Add("IFCPROPERTYSET",
                    [Gid(v.Key, "void-zensaren"), Step.Dollar, Step.S(VoidSetName),
                     Step.Dollar, Step.L(keep)]), Gid(v.Key, "void-zensaren-rel"));
                // The attributes run GlobalId, owner history, name, description, relating element
                // (the host), related element (the proxy), interference geometry, interference
                // type and implied order, where ".U." is the STEP unknown logical.
                StepFile.Add("IFCRELINTERFERESELEMENTS", [Gid(v.Key, "void-interferes"), Step.Dollar,
                    Step.S("Opening void"), Step.Dollar, hostStep, opening, Step.Dollar,
                    Step.S("Provision for void"), ".U."]);
            }
            // The note uses a plural when needed: 1 gives "1 opening void written…", 3 gives "3
            // opening voids written…"; with nothing written no note is added.
            if (written > 0) Notes.Add($"{written} opening void{(written == 1 ? "" : "s")} written as IfcBuildingElementProxy PROVISIONFORVOID.");
        }

        /// <summary>Decides the IFC class and predefined type for one triangulated part.
        /// The host entity decides first; where a component carries a finer role the key
        /// says exactly what it is. Anything unrecognised is a plain
        /// IfcBuildingElementPart.</summary>
        private Kind PartKind(string host, string key, GeometryPart p, List<JsonObject> zones)
        {
            // Only the first colon splits the key, so the remainder can itself hold more
            // colon-separated parts.
            int colon = key.IndexOf(':');
            // The key "wood:3:rafter" gives comp "wood" and rest "3:rafter"; a key with no colon
            // becomes comp in full, with an empty rest.
            string comp = colon < 0 ? key : key[..colon], rest = colon < 0 ? "" : key[(colon + 1)..];
            // Assembly components that match here return before the host switch below; any other
            // assembly component falls through to it.
            if (host == "IfcElementAssembly") switch (comp)
            {
                case "leg": return new Kind("IfcWall", "RETAININGWALL");
                case "block": return new Kind("IfcBuildingElementProxy", "USERDEFINED", "Lining block");
                case "ring": return new Kind("IfcBuildingElementProxy", "USERDEFINED", "Lining ring");
                case "primary": return new Kind("IfcBuildingElementProxy", "USERDEFINED", "Outer shell");
                // With the IFC 4.3 option set, rail parts use the 4.3 rail and track classes;
                // without it they use older classes with a USERDEFINED type and a readable name.
                case "rail": return options.Ifc43 ? new Kind("IfcRail", "RAIL") : new Kind("IfcMember", "USERDEFINED", "Rail");
                case "sleeper": return options.Ifc43 ? new Kind("IfcTrackElement", "SLEEPER") : new Kind("IfcBuildingElementPart", "USERDEFINED", "Sleeper");
                case "bearer": return options.Ifc43 ? new Kind("IfcTrackElement", "SLEEPER") : new Kind("IfcBuildingElementPart", "USERDEFINED", "Bearer");
                case "ballast": return options.Ifc43 ? new Kind("IfcCourse", "BALLASTBED") : new Kind("IfcBuildingElementPart", "USERDEFINED", "Ballast bed");
                case "subballast": return options.Ifc43 ? new Kind("IfcCourse", "USERDEFINED", "Sub-ballast") : new Kind("IfcBuildingElementPart", "USERDEFINED", "Sub-ballast");
                case "frog": return options.Ifc43 ? new Kind("IfcTrackElement", "FROG") : new Kind("IfcBuildingElementPart", "USERDEFINED", "Frog");
                case "deck": return options.Ifc43 ? new Kind("IfcPavement", "RIGID") : new Kind("IfcSlab", "USERDEFINED", "Level crossing deck");
                case "barrier": return options.Ifc43 ? new Kind("IfcDoor", "BOOM_BARRIER") : new Kind("IfcBuildingElementPart", "USERDEFINED", "Barrier");
                case "signal": return options.Ifc43 ? new Kind("IfcSignal", "VISUAL") : new Kind("IfcBuildingElementPart", "USERDEFINED", "Signal");
            }
            // Cases are tried from the top and the first host-and-component match wins; parts that
            // match nothing reach the default at the end.
            switch (host)
            {
                case "IfcCableCarrierSegment" when comp == "fitting":
                    // The fitting's predefined type is the first segment of the remainder in upper
                    // case, so "fitting:bend:2" gives BEND; an empty remainder gives an empty
                    // type.
                    return new Kind("IfcCableCarrierFitting", rest.Split(':')[0].ToUpperInvariant());
                case "IfcWall" when comp == "lintel": return new Kind("IfcBeam", "LINTEL");
                case "IfcWall" when comp == "downstand": return new Kind("IfcBeam", "USERDEFINED", "Ring beam");
                // Here the remainder is a zone key: the first zone whose "key" matches is taken,
                // and only a "ringBeam" role makes a ring beam; any other zone drops through to
                // the later cases.
                case "IfcWall" when comp == "zone" && zones.FirstOrDefault(z => (string)z["key"] == rest) is JsonObject wz
                    && (string)wz["role"] == "ringBeam": return new Kind("IfcBeam", "USERDEFINED", "Ring beam");
                // Wall timber goes through TimberKind, which skips a leading numeric index before
                // reading the tag.
                case "IfcWall" when comp == "wood": return TimberKind(rest);
                // The guard applies to both hosts, so either a wall or a slab with this component
                // is written as insulation covering.
                case "IfcWall" or "IfcSlab" when comp == "wood-insulation": return new Kind("IfcCovering", "INSULATION");
                case "IfcWall" or "IfcRoof" or "IfcSlab" when comp == "clt": return new Kind("IfcBuildingElementPart", "USERDEFINED", "CLT panel");
                case "IfcWall" or "IfcSlab" when comp == "clt-spline": return new Kind("IfcPlate", "USERDEFINED", "Spline");
                // Slab timber reads only the first remainder segment with no index skipping, so
                // "joist:4" gives JOIST while "3:joist" falls to MEMBER.
                case "IfcSlab" when comp == "wood":
                    return rest.Split(':')[0] switch
                    {
                        "joist" or "tail" or "trimmer" => new Kind("IfcBeam", "JOIST"),
                        "rim" => new Kind("IfcBeam", "USERDEFINED", "Rim joist"),
                        "header" => new Kind("IfcBeam", "USERDEFINED", "Header"),
                        _ => new Kind("IfcMember", "MEMBER"),
                    };
                case "IfcSlab" when comp == "bb-joist": return new Kind("IfcBeam", "JOIST");
                case "IfcSlab" when comp is "bb-blocks" or "bb-cut-blocks": return new Kind("IfcBuildingElementPart", "USERDEFINED", "Infill block");
                case "IfcSlab" when comp == "bb-concrete": return new Kind("IfcBuildingElementPart", "USERDEFINED", "Cast concrete topping");
                // Roof coverings, decks and dormer roofs are written as roof slabs, not as
                // coverings.
                case "IfcRoof" when comp is "covering" or "deck" or "dormer-roofs": return new Kind("IfcSlab", "ROOF");
                case "IfcRoof" when comp == "roof-windows": return new Kind("IfcWindow", "SKYLIGHT");
                case "IfcRoof" when comp == "panel": return new Kind("IfcCovering", "ROOFING");
                case "IfcRoof" when comp == "glass": return new Kind("IfcPlate", "SHEET");
                case "IfcRoof" when comp == "dormer-walls": return new Kind("IfcWall", "NOTDEFINED");
                case "IfcRoof" when comp == "snow": return new Kind("IfcDiscreteAccessory", "USERDEFINED", "Snow guard");
                case "IfcRoof" when comp is "truss" or "timber": return TimberKind(rest);
                case "IfcRoof" when comp is "drainage" or "gutter": return new Kind("IfcPipeSegment", "GUTTER");
                case "IfcRoof" when comp == "downpipe": return new Kind("IfcPipeSegment", "RIGIDSEGMENT", "Downpipe");
                case "IfcElementAssembly" when comp is "standards" or "ledgers" or "transoms" or "guardrails": return new Kind("IfcMember", "MEMBER");
                case "IfcElementAssembly" when comp == "diagonals": return new Kind("IfcMember", "BRACE");
                case "IfcElementAssembly" when comp == "props": return new Kind("IfcMember", "STRUT");
                // These assembly members, and several of the cases below, take the part's own name
                // as the USERDEFINED label, so the label follows the model.
                case "IfcElementAssembly" when comp is "primary" or "secondary" or "chamfers" or "bearers": return new Kind("IfcMember", "USERDEFINED", p.Name);
                case "IfcElementAssembly" when comp is "plywood" or "decks" or "edges" or "sides" or "toe" or "net" or "bottom": return new Kind("IfcPlate", "USERDEFINED", p.Name);
                case "IfcElementAssembly" when comp is "anchors" or "jacks": return new Kind("IfcDiscreteAccessory", "USERDEFINED", p.Name);
                case "IfcElementAssembly" when comp is "steel-plate" or "nook-trim" or "nook-panel": return new Kind("IfcPlate", "USERDEFINED", p.Name);
                case "IfcElementAssembly" when comp == "nook-door": return new Kind("IfcDoor", "DOOR", p.Name);
                case "IfcElementAssembly" when comp == "steel-bolt": return new Kind("IfcMechanicalFastener", "BOLT");
                case "IfcElementAssembly" when comp == "steel-anchor": return new Kind("IfcMechanicalFastener", "ANCHORBOLT");
                case "IfcElementAssembly" when comp == "nook-desk": return new Kind("IfcFurniture", "DESK");
                case "IfcElementAssembly" when comp == "nook-bed": return new Kind("IfcFurniture", "BED", p.Name);
                case "IfcElementAssembly" when comp is "nook-shelves" or "nook-cubbies" or "nook-bookcase": return new Kind("IfcFurniture", "SHELF", p.Name);
                case "IfcElementAssembly" when comp is "nook-bench" or "nook-drawers" or "nook-cushion": return new Kind("IfcFurniture", "USERDEFINED", p.Name);
                case "IfcElementAssembly" when comp is "nook-hooks" or "nook-handles": return new Kind("IfcDiscreteAccessory", "USERDEFINED", p.Name);
                case "IfcElementAssembly" when comp == "nook-light": return new Kind("IfcLightFixture", "POINTSOURCE");
                case "IfcElementAssembly" when comp == "steel-anchorplate": return new Kind("IfcDiscreteAccessory", "ANCHORPLATE");
                case "IfcElementAssembly" when comp == "balcony-slab": return new Kind("IfcSlab", "FLOOR");
                case "IfcElementAssembly" when comp == "balcony-ceiling": return new Kind("IfcSlab", "USERDEFINED", "Loggia ceiling");
                case "IfcElementAssembly" when comp == "balcony-finish": return new Kind("IfcCovering", "FLOORING");
                case "IfcElementAssembly" when comp == "balcony-soffit": return new Kind("IfcCovering", "CEILING");
                case "IfcElementAssembly" when comp == "balcony-fascia": return new Kind("IfcCovering", "CLADDING");
                case "IfcElementAssembly" when comp is "balcony-railing" or "balcony-glass": return new Kind("IfcRailing", "GUARDRAIL");
                case "IfcElementAssembly" when comp == "balcony-parapet": return new Kind("IfcWall", "PARAPET");
                case "IfcElementAssembly" when comp == "balcony-cheeks": return new Kind("IfcWall", "NOTDEFINED");
                case "IfcElementAssembly" when comp == "balcony-posts": return new Kind("IfcColumn", "COLUMN");
                case "IfcElementAssembly" when comp == "balcony-brackets": return new Kind("IfcDiscreteAccessory", "BRACKET");
                case "IfcElementAssembly" when comp == "balcony-hangers": return new Kind("IfcMember", "USERDEFINED", "Tie rod");
                case "IfcElementAssembly" when comp == "balcony-break": return new Kind("IfcBuildingElementPart", "USERDEFINED", "Thermal break");
                case "IfcElementAssembly" when comp == "balcony-drip": return new Kind("IfcPlate", "USERDEFINED", "Drip");
                case "IfcCurtainWall" when comp == "mullion": return new Kind("IfcMember", "MULLION");
                case "IfcCurtainWall" when comp == "transom": return new Kind("IfcMember", "USERDEFINED", "TRANSOM");
                case "IfcCurtainWall" when comp == "panel": return new Kind("IfcPlate", "CURTAIN_PANEL");
                case "IfcCurtainWall" when comp == "frame": return new Kind("IfcMember", "USERDEFINED", "Panel frame");
                case "IfcStair" when comp == "flight": return new Kind("IfcStairFlight", "STRAIGHT");
                case "IfcStair" when comp == "winders": return new Kind("IfcStairFlight", "WINDER");
                case "IfcStair" when comp == "landing": return new Kind("IfcSlab", "LANDING");
                // The railing is a balustrade only when the part has a "Kind" property equal to
                // "balustrade"; with no properties, or no such entry, the lookup yields null and
                // the railing becomes HANDRAIL.
                case "IfcStair" when comp == "railing": return new Kind("IfcRailing", p.Properties?.FirstOrDefault(x => x.Item1 == "Kind").Item2 == "balustrade" ? "BALUSTRADE" : "HANDRAIL");
                case "IfcStair" when comp == "railing-glass": return new Kind("IfcPlate", "SHEET");
                case "IfcStair" when comp == "footing": return new Kind("IfcFooting", "STRIP_FOOTING");
                case "IfcStair" when comp == "finish": return new Kind("IfcCovering", "FLOORING");
                case "IfcRamp" when comp == "flight": return new Kind("IfcRampFlight", "STRAIGHT");
                case "IfcRamp" when comp == "landing": return new Kind("IfcSlab", "LANDING");
                case "IfcRamp" when comp == "railing": return new Kind("IfcRailing", "HANDRAIL");
                case "IfcRamp" when comp == "finish": return new Kind("IfcCovering", "FLOORING");
                case "IfcFooting" when comp == "footing": return new Kind("IfcFooting", "STRIP_FOOTING");
                case "IfcFooting" when comp == "step": return new Kind("IfcFooting", "PAD_FOOTING");
                // Every host and component pair not handled above becomes a generic part labelled
                // with the part's name.
                default:
                    return new Kind("IfcBuildingElementPart", "NOTDEFINED", p.Name);
            }
        }

        /// <summary>Timber member role by its key tag, read after an optional numeric
        /// index: rafters, purlins, collars, plates, chords and studs get their IfcMember
        /// constant, the other named pieces a USERDEFINED name. Unmarked parts stay
        /// IfcMember MEMBER.</summary>
        private static Kind TimberKind(string rest)
        {
            // The remainder can be a bare tag, such as "rafter", or an index followed by a tag,
            // such as "3:rafter".
            string[] parts = rest.Split(':');
            // "3:rafter" splits into ["3","rafter"], and since "3" parses as an integer the tag is
            // "rafter"; "left:stud" keeps "left", because it does not parse, and so falls to
            // MEMBER; an empty remainder gives an empty tag.
            string tag = parts.Length >= 2 && int.TryParse(parts[0], out _) ? parts[1] : parts[0];
            // Studs, kings, jacks, cripples, corners, backers and ends all share the STUD type,
            // while headers, sills, trimmers, ridges, hips and valleys are USERDEFINED with a
            // readable name.
            return tag switch
            {
                "rafter" => new Kind("IfcMember", "RAFTER"),
                "purlin" => new Kind("IfcMember", "PURLIN"),
                "collar" => new Kind("IfcMember", "COLLAR"),
                "plate" => new Kind("IfcMember", "PLATE"),
                "topChord" or "bottomChord" => new Kind("IfcMember", "CHORD"),
                "stud" or "king" or "jack" or "cripple" or "corner" or "backer" or "end" => new Kind("IfcMember", "STUD"),
                "header" => new Kind("IfcMember", "USERDEFINED", "Header"),
                "sill" => new Kind("IfcMember", "USERDEFINED", "Sill"),
                "trimmer" => new Kind("IfcMember", "USERDEFINED", "Trimmer"),
                "ridge" => new Kind("IfcMember", "USERDEFINED", "Ridge beam"),
                "hip" => new Kind("IfcMember", "USERDEFINED", "Hip rafter"),
                "valley" => new Kind("IfcMember", "USERDEFINED", "Valley rafter"),
                _ => new Kind("IfcMember", "MEMBER"),
            };
        }
    }
}
