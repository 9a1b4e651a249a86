using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Ifc;

public static partial class IfcExport
{
    /// <summary>
    /// Legacy set names, kept beside PhaseSetName and ParamsSetName, which carry the current Zensaren_
    /// prefix.
    /// </summary>
    private const string PhaseKey = "Pset_Zensaren_Phase";
    private const string ParamsKey = "Pset_Zensaren_Parameters";

    /// <summary>The exporter's version stamp.</summary>
    public const string Version = "1";

    /// <summary>An ISO 8601 duration for a number of working days.</summary>
    internal static string IfcDuration(double days, double hoursPerDay = 8d) => Writer.IfcDuration(days, hoursPerDay);

    // The entity's kind: its class, predefined type and object type.
    private sealed record Kind(string Class, string Predefined, string ObjectType = null);

    private sealed partial class Writer
    {
        /// <summary>
        /// Set once when the writer is built; one writer serves one export.
        /// </summary>
        private Session session;
        private IfcExportOptions options;
        /// <summary>
        /// The STEP file being built; the callers serialise it only after Run returns.
        /// </summary>
        public readonly Step File = new();
        /// <summary>
        /// Counters reported on the summary; they hold their final values only once Run has
        /// finished.
        /// </summary>
        public int Elements, PartCount, StoreyCount;
        // Omitted-element notes and the like, surfaced on the summary the caller publishes.
        public readonly List<string> Notes = new();

        /// <summary>
        /// These settings are fixed for the writer's life.
        /// </summary>
        private readonly IModelView modelView;
        private readonly IReadOnlyList<IIfcExportFilter> filters;
        private readonly HashSet<string> privateKeys;
        /// <summary>
        /// Null until the project entity is written.
        /// </summary>
        private Entity? project;
        /// <summary>
        /// Context and unit references fill in as the header entities are written; empty means not
        /// yet written.
        /// </summary>
        private string model = "", body = "", axis = "", footprint = "", metre = "";
        /// <summary>
        /// "$" is STEP's unset value, so a missing site writes as an omitted attribute, not a
        /// dangling reference.
        /// </summary>
        private string siteRef = "$", sitePlace = "$";   // the site
        /// <summary>
        /// Storey references and placements, keyed by storey, filled as storeys are written.
        /// </summary>
        private readonly Dictionary<string, string> storeyRef = new(), storeyPlace = new();
        private readonly Dictionary<string, string> refIdOf = new();
        /// <summary>
        /// Each placement is kept with its height, so contained elements can be placed relative to
        /// it.
        /// </summary>
        private readonly Dictionary<string, (string Place, double Z)> placeOf = new();
        /// <summary>
        /// Only one building is kept; a second would overwrite this reference.
        /// </summary>
        private string buildingRef = "$";                 // the project's single building
        private string projectRef = "$";
        private readonly Dictionary<string, double> storeyZ = new();
        private readonly Dictionary<string, List<string>> contained = new();
        private readonly Dictionary<string, List<string>> spaces = new();
        private readonly Dictionary<string, string> styles = new();
        private readonly Dictionary<string, string> materials = new();
        private readonly Dictionary<string, string> layerSets = new();
        /// <summary>
        /// Written entities keyed by source id, so an element reached twice is written once.
        /// </summary>
        private readonly Dictionary<string, string> written = new();
        private readonly Dictionary<string, string> tasksWritten = new();
        /// <summary>
        /// Prefix for material keys, keeping them apart from other keys in shared dictionaries.
        /// </summary>
        private const string MaterialKey = "material:";
        private readonly Dictionary<string, (string Ifc, List<string> Ids)> types = new();
        private readonly Dictionary<string, List<string>> materialUses = new();
        private readonly Dictionary<string, (string Set, string Rel, List<string> Members)> constituentSets = new();
        private readonly HashSet<string> constituentTypes = new();
        /// <summary>
        /// Parts keyed by (type, part), so the same part under two types writes apart.
        /// </summary>
        private readonly Dictionary<(string, string), string> partRefs = new();
        /// <summary>
        /// Fills, kept fills and voids wait until both their ends have been written, then are
        /// emitted together.
        /// </summary>
        private readonly List<Relation> pendingFills = new();
        private readonly List<(string from, string to, string window)> pendingKeptFills = new();
        private readonly List<(Relation rel, string wall, string window)> pendingVoids = new();
        /// <summary>
        /// Null unless carrying is on for this export.
        /// </summary>
        private IfcCarry.Writer? carry;

        /// <summary>
        /// Past this many faces a solid is simplified.
        /// </summary>
        private const int SimplifyFrom = 24;

        /// <summary>
        /// Texture maps per material and per type.
        /// </summary>
        private readonly Dictionary<string, string> maps;
        private readonly Dictionary<string, string> typeMaps;

        /// <summary>The most rebars written.</summary>
        private const int MaxRebars = 100_000;

        // The simplification memo.
        private readonly System.Collections.Concurrent.ConcurrentDictionary<Solid, Solid?> simplified = new();
        /// <summary>
        /// Created only when exact bodies are needed.
        /// </summary>
        private ExactWriter? exactWriter;

        /// <summary>
        /// Bodies written exactly rather than tessellated.
        /// </summary>
        public int ExactBodies;
        private readonly Dictionary<string, string> profileDefs = new();
        private ProfileIfc.SiUnits profileUnits;
        /// <summary>
        /// "$" until the 2D plan context is written.
        /// </summary>
        private string plan2dContext = "$";

        /// <summary>The solid of each part, keyed by type and part.</summary>
        private readonly Dictionary<(string Type, string Part), Solid> partSolids = new();
        // The railway parts written.
        private readonly Dictionary<string, string> railwayParts = new();
        /// <summary>The railway's reference, written once.</summary>
        private string railwayRef = "$";

        /// <summary>The alignment curves written.</summary>
        private readonly Dictionary<string, (string Id, string Curve)> alignmentCurves = new();
        /// <summary>
        /// Written only when a force value needs it.
        /// </summary>
        private string newton = "$";                   // the SI force unit
        /// <summary>
        /// "$" until the bridge is written; the rails and railway parts sit apart from it.
        /// </summary>
        private string bridgeRef = "$";                // the bridge
    }
}
