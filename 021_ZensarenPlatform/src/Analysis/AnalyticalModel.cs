namespace Zensaren.Platform.Analysis;

using Zensaren.Geometry;

/// <summary>
/// The disposable output of one analytical compile.
///
/// This is NOT Model and NOT SceneGraph: those remain Tier-1 (lossless
/// StepValue::Record). The analytical model is a separate,
/// tool-owned, disposable mesh abstraction consumed by an external structural
/// solver as HTTP JSON. It carries ZERO ifc-nav / gltf / Vulkan references —
/// only zaltanor-geometry, zaltanor-drawing, zaltanor-alignments, zaltanor-pointclouds,
/// zaltanor-booleans — and no binary/native dependency (one path: the
/// in-converter analytical command feeding an external solver).
///
/// Profile-truth is carried, not faked: a declared, unresolved
/// profile surfaces as Section = null + SectionKey = "UNRESOLVED", never a
/// fabricated 200 mm constant. The honest acceptor is Section presence, not the
/// key alone — parse NEVER throws. The consumer
/// DECIDES; the tool never proxies a P-sans-h by a verticality heuristic
/// (forbidden Kind-corruption). Faithful raw capture of section + storey +
/// floor-plane Z + category.
///
/// Story record: the analytical model now carries one typed
/// AnalyticalShell claiming every emitted wall/plate element, so the consumer
/// reads analytique.complet = 0 et le whole-building `.pte` is faithful
/// (content-driven classification in ModelToAnalytical). No restriction to the
/// consumer's resteLinéaire/sillage flag.
///
/// The consumer filters by Kind/Category/SectionKey within the
/// single-storey-scene envelope (single-scene; consolidation is
/// OUT of N=1).
/// </summary>
public sealed record AnalyticalFrame(
    string SourceId,
    string Name,
    string IfcClass,
    string Kind,                 // "Beam", "Column"
    string Category,             // "Column" | "HLoad" | "Diagonal" | "VLoad";
                                 // traveRandier ->
                                 // Category "HLoad" without Kind corruption;
                                 // bare IfcBeam keeps Category "Beam".
    IReadOnlyList<Vec3> Points,  // one centerline for a beam, two for a column
    Vec3 DepthDir,               // min corner -> 2nd Body corner
    FrameSection? Section,       // null iff UNRESOLVED
    string MaterialId,
    string? StoreyId,
    double Depth,
    double Width,
    string? Role = null,         // trimmed frame role; null = untagged
    bool Mirrored = false,       // z-mirrored flag
    string? Note = null);

/// <summary>
/// Only the positional parameters form the constructor and the generated Deconstruct. Gradient,
/// Holes, Openings, Top and Unsaid are init-only, so they can be set only in an object initializer
/// or a `with` expression, and deconstruction never returns them. A shell built from the
/// constructor alone keeps Gradient at its default value, Holes and Openings empty rather than
/// null, Top null and Unsaid false. Record equality compares each member with its default comparer,
/// so the list members (Outline, Line, Holes, Openings and Top) match only when they are the same
/// instances. Two shells holding equal points in separate lists are therefore unequal. A `with`
/// copy shares those list references with its source rather than duplicating the points. Outline
/// with Z and Line with Z0/Z1 are independent optional pairs with zero or null defaults, so an
/// elevation of 0 cannot tell a real zero apart from an unset value.
/// </summary>
public sealed record AnalyticalShell(
    string SourceId,
    string Name,
    string IfcClass,
    string Kind,                 // "Wall" | "Plate"
    string SectionKey,           // "ARP-001" / "ARP-002" / "ARP-005" / "UNRESOLVED"
    string? SectionName,         // null iff UNRESOLVED
    double Thickness,
    string MaterialId,
    string? StoreyId,
    bool LoadBearing,
    // Wall: 2D footprint (X-Z) OR centerline polyline for a partition; plate:
    // 2D outline. Null on a single-scene-collapse record that has no 2D truth
    // (honest record).
    IReadOnlyList<Vec2>? Outline = null,   // footprint polygon, X-Z, building frame
    double Z = 0d,                         // constant elevation (extant slab / flat wall)
    IReadOnlyList<Vec2>? Line = null,      // partition centerline polyline
    double Z0 = 0d,                        // min height over the line footprint
    double Z1 = 0d,                        // max height over the line footprint
    string? Note = null)
{
    // Elevation gradient. Horizontal direction (the <g2> slope
    // expressed on X-Z, slope-flattened to its horizontal projection by an
    // invertible part-LC-SF transform) perpendicular to which the TOP FACE lifts
    // linearly (/Z = ||P[a,0]-P[b,0]|| * ||g2||). Approximated BY a planar quad,
    // NOT an analytical ramped descriptor (a named approximation).
    // (0,0) = constant elevation.
    public Vec2 Gradient { get; init; }

    // Plan-profile holes. One closed CCW ring (building frame XZ) per
    // wall profile void, emitted by the compile staircase (per-PolyLine
    // dedup+classify, arrangement-disjoint fates, fill-bug region rule). The
    // consumer reconstructs the plan face as an EXACT POLYGON WITH HOLES — the
    // upgrade a faithful Z envelope cannot carry (a faithful Z proves existence
    // not footprint). Empty = no plan hole.
    public IReadOnlyList<IReadOnlyList<Vec2>> Holes { get; init; } = Array.Empty<IReadOnlyList<Vec2>>();

    // Posited faithful openings. Structural geometry ONLY (plan
    // ring in building frame + verbatim spec position/sill/height + which wall
    // face the host edge lies on); the IfcOpeningElement attribute carriers are
    // DROPPED (doors/windows/IfcSpace are respective categories). Consumer
    // subtracts them from the host face → face-with-hole. Empty = none; R15 OFF
    // (store absent / positeCount = 0 / event-driven) → the wall keeps its
    // Holes/solid envelope byte-stable.
    public IReadOnlyList<AnalyticalOpening> Openings { get; init; } = Array.Empty<AnalyticalOpening>();

    // <zenith-first> — wedge-AMONT host-TOP trace, building frame
    // (X, Z, Y=topZFt): the TRUE plan-truncated plane the host top seats against,
    // in the host-edge order of that opening's Bottom trace (each Top[i] is
    // vertically above Bottom[i]). Emitted ONLY for a <hostTop> window
    // (arrangement-dispatch="zenith-first") via the GroundTop ALREADY folded into
    // BottomFaceZ (the twin of traceCutBottomRing) — the consumer
    // grafts it onto the wall-amont host TOP as the RECESS ceiling.
    // Null = absent (open-amont, sliding-glass-door, every closed opening); a
    // CONSUMER decision — the tool emits structural truth only, never proxying a
    // geometric silence (closed-nothing-behind).
    public IReadOnlyList<Vec3>? Top { get; init; }

    // Unsaid / closed-nothing-behind iron (footprint-not-medium): a decided open
    // interval is NEVER filled silently — the consumer reads it as intentional
    // silence.
    public bool Unsaid { get; init; }
}
