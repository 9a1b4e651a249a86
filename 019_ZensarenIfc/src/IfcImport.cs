/*
 * Imports an IFC STEP file into a session's model and also reads facts about where the file sits
 * in the world. Run turns a path or bytes into a StepFile, then performs the whole import inside
 * one session edit. In that edit a Reader applies the file, recognises further elements from their
 * triangles and swaps in the file's storeys. After the edit it merges the two fidelity reports and
 * notes into one result. Link runs the same reader under a link entity and tags everything the
 * reader created with that link. Static helpers read georeferencing, latitude and longitude,
 * durations, times and a spatial seed that Open uses to start a new model.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Drawing;
using Zensaren.Platform;

namespace Zensaren.Ifc;

public static partial class IfcImport
{
    /// <summary>
    /// Only the file name, without its directory, is passed on as the import's name.
    /// </summary>
    public static IfcImportResult Run(Session session, string path, IfcImportOptions options, out Diff diff)
        => Run(session, File.ReadAllBytes(HostFiles.Check(path)), Path.GetFileName(path), options, out diff);

    public static IfcImportResult Run(Session session, byte[] bytes, string name, IfcImportOptions options, out Diff diff)
    {
        // Parsing happens here, before any edit starts, so progress is reported ahead of
        // StepFile.Read.
        session.Progress?.Invoke("Indexing the file", 0, 0);
        return Run(session, StepFile.Read(bytes), name, options, out diff);
    }

    public static IfcImportResult Run(Session session, StepFile file, string name, IfcImportOptions options, out Diff diff)
    {
        // A null options value falls back to "auto" with both other settings null.
        options ??= new IfcImportOptions("auto", null, null);
        var reader = new Reader(session, file, options)
        {
            FileName = name,
            ReplaceStoreys = true,
        };
        // These three are set by the edit callback and are read only after session.Edit has
        // returned.
        EditableReport? editable = null;
        MeshRecognitionReport? fromTriangles = null;
        var replaced = StoreyReplacement.None;
        // Everything happens inside one edit, so the import undoes as a single step.
        diff = session.Edit($"Import {name}", edit => { editable = reader.Apply(edit); fromTriangles = reader.FromTriangles(edit); replaced = ImportStoreys.Replace(edit, session.Catalog, reader.FileStoreys); });
        // Measuring runs after the edit has closed, so it sees the model with every change
        // applied.
        reader.Measure(session);
        var result = reader.Result() with { Editable = editable, Replaced = replaced };
        result = result with { Notes = [.. result.Notes, .. replaced.Notes()] };
        // The gate speaks once, when everything that changed is known.
        var gate = result.Fidelity;
        var fromMeshes = fromTriangles?.Fidelity;
        // The triangle pass's report is merged only when it carries checks. Otherwise the reader's
        // gate stands alone. When there is no gate, the triangle report becomes the whole
        // fidelity.
        if (fromMeshes?.Checks is { Count: > 0 })
        {
            var combined = gate?.Then(fromMeshes) ?? fromMeshes;
            // The gate's own note is removed and the combined note is added, so the result keeps a
            // single fidelity note.
            result = result with { Fidelity = combined,
                                   Notes = [.. result.Notes.Where(n => gate == null || n != gate.Note()), combined.Note()] };
        }
        if (fromTriangles != null && fromTriangles.Recognized > 0)
        {
            var recognised = fromTriangles;
            // Elements recognised from triangles were counted as references before, so they move
            // across. For example, References 10 and 4 recognised gives 6. The count is clamped at
            // zero when more are recognised than were counted.
            result = result with { Recognized = result.Recognized + recognised.Recognized,
                                   References = Math.Max(0, result.References - recognised.Recognized),
                                   Notes = [.. result.Notes, $"{recognised.Recognized} more recognised from their triangles "
                                       + $"({string.Join(", ", recognised.ByClass.Select(kv => $"{kv.Value} {kv.Key}"))})."] };
        }
        return result;
    }

    public static IfcImportResult Link(Session session, byte[] bytes, string name, string path,
        IfcImportOptions options, out Diff diff, string? existing = null)
    {
        session.Progress?.Invoke("Indexing the file", 0, 0);
        return Link(session, StepFile.Read(bytes), name, path, options, out diff, existing);
    }

    public static IfcImportResult Link(Session session, StepFile file, string name, string path,
        IfcImportOptions? options, out Diff diff, string? existing = null, string kind = "ifc",
        JsonObject? linkOptions = null)
    {
        // Links never read processes. The storey-replacement step belongs to Run and is not
        // performed here.
        var reader = new Reader(session, file, options ?? new IfcImportOptions("auto", null, null))
        { ReadProcesses = false };
        string? linkId = null;
        diff = session.Edit(existing == null ? $"Link {name}" : $"Reload {name}", edit =>
        {
            // Without an existing id a new link is created; otherwise the named link must already
            // be in the model.
            var link = existing == null
                ? Links.Create(edit, kind, name, path, linkOptions, null)
                : Links.Require(edit.Model, existing);
            if (existing != null)
            {
                // A reload first removes the link's previous elements. It then replaces the stored
                // options with a deep copy, so the caller's JsonObject is not shared with the
                // model.
                Links.RemoveElements(edit, link.Id);
                if (linkOptions != null)
                {
                    var attrs = link.CloneAttrs();
                    attrs["options"] = linkOptions.DeepClone();
                    edit.Replace(link.With(attrs: attrs));
                }
            }
            // Any entity id that is absent from this snapshot after Apply counts as created by the
            // import and is tagged with the link.
            var before = edit.Model.Entities.Select(e => e.Id).ToHashSet();
            reader.Apply(edit);
            Links.Tag(edit, link.Id, edit.Model.Entities.Select(e => e.Id)
                .Where(id => !before.Contains(id)).ToList());
            linkId = link.Id;
        });
        reader.Measure(session);
        var result = reader.Result();
        return result with { Notes = [.. result.Notes, $"Linked as {linkId}."],
                             LinkId = linkId };
    }

    // A product: a 22-character GlobalId, a placement or a representation, and neither a
    // relation, a type, a structural item nor one of the spatial and auxiliary classes.
    public static bool IsProductEntity(StepEntity e)
    {
        // Argument 0 must be a 22-character string. Argument 5 or argument 6 must be a reference.
        // The type name must not start with IFCREL or IFCSTRUCTURAL, nor end in TYPE. For example,
        // IFCWALLTYPE is rejected by its suffix even when its other arguments fit.
        bool product = e.Args.Count >= 7 && e[0] is string { Length: 22 }
            && !e.Type.StartsWith("IFCREL", StringComparison.Ordinal)
            && !e.Type.EndsWith("TYPE", StringComparison.Ordinal)
            && !e.Type.StartsWith("IFCSTRUCTURAL", StringComparison.Ordinal)
            && (e[5] is StepRef || e[6] is StepRef);
        return product && e.Type is not ("IFCPROJECT" or "IFCSITE" or "IFCBUILDING" or "IFCBUILDINGSTOREY"
            or "IFCOPENINGELEMENT" or "IFCANNOTATION" or "IFCSPACE" or "IFCDISTRIBUTIONPORT");
    }

    /// <summary>What the file knows of its own place in the world: an IfcMapConversion (the
    /// one on the model context first) with its projected CRS, else the ePSet_MapConversion
    /// and ePSet_ProjectedCRS property sets of the site or the project. Null when the file
    /// says nothing.</summary>
    public static FileTie? TieOf(StepFile f)
    {
        // The file's length unit scales offsets whenever no map unit can be found.
        var length = IfcModel.LengthUnit(f);
        var conversions = f.OfType("IFCMAPCONVERSION").ToList();
        // A conversion whose context is labelled "Model" wins; otherwise the first one found is
        // used.
        var currentEntity = conversions.FirstOrDefault(IsModelContext) ?? conversions.FirstOrDefault();
        if (currentEntity != null)
        {
            var crs = f.Get(currentEntity[1]);
            // The map unit is argument 6 of the CRS, and it is read only when the CRS really is an
            // IFCPROJECTEDCRS.
            var unit = crs != null && crs.Type == "IFCPROJECTEDCRS" ? f.Get(crs[6]) : null;
            var factor = unit != null ? IfcModel.UnitFactor(f, unit) : length;
            // Only the eastings, northings and height are scaled. The axis abscissa, ordinate and
            // scale are ratios and keep their defaults of 1, 0 and 1 when absent.
            return new FileTie(IfcModel.Str(crs?[0]), NumberOrDefault(2, 0) * factor, NumberOrDefault(3, 0) * factor,
                NumberOrDefault(4, 0) * factor, NumberOrDefault(5, 1), NumberOrDefault(6, 0), NumberOrDefault(7, 1));
        }
        // Sites are searched before the project, and the first holder with a map-conversion set
        // wins.
        var holders = f.OfType("IFCSITE").Concat(f.OfType("IFCPROJECT")).ToList();
        foreach (var holder in holders)
        {
            var conversion = SetOf(f, holder.Id, "ePSet_MapConversion");
            if (conversion.Count == 0) continue;
            var crsSet = SetOf(f, holder.Id, "ePSet_ProjectedCRS");
            // When the holder lacks a CRS set, the others are tried in the same order. If none has
            // one, crsSet ends up empty and the name comes out null.
            if (crsSet.Count == 0)
                foreach (var other in holders)
                    if ((crsSet = SetOf(f, other.Id, "ePSet_ProjectedCRS")).Count > 0) break;
            // The projected CRS's MapUnit: a unit entity, else a unit named in text, else the
            // file's own length unit.
            object? mapUnit = crsSet.GetValueOrDefault("MapUnit");
            double factor;
            if (mapUnit is StepEntity u && u.Type is "IFCSIUNIT" or "IFCCONVERSIONBASEDUNIT")
                factor = IfcModel.UnitFactor(f, u);
            else if (IfcModel.Str(mapUnit)?.ToUpperInvariant() is { } code)
                factor = code.Contains("MILLI") ? 1e-3 : code.Contains("CENTI") ? 1e-2
                    : code.Contains("FOOT") || code.Contains("FEET") ? 0.3048
                    : code.Contains("METRE") || code.Contains("METER") || code == "M" ? 1.0
                    : length;
            else
                factor = length;
            return new FileTie(IfcModel.Str(crsSet.GetValueOrDefault("Name")),
                ReadConversion("Eastings", 0) * factor, ReadConversion("Northings", 0) * factor,
                ReadConversion("OrthogonalHeight", 0) * factor, ReadConversion("XAxisAbscissa", 1),
                ReadConversion("XAxisOrdinate", 0), ReadConversion("Scale", 1));

            // Only numeric or typed values are read; a missing or textual property takes the
            // default.
            double ReadConversion(string name, double none) =>
                conversion.GetValueOrDefault(name) is double or long or StepTyped ? IfcModel.Num(conversion[name]) : none;
        }
        // Null is returned only when there is no IfcMapConversion and no site or project carries
        // ePSet_MapConversion.
        return null;

        bool IsModelContext(StepEntity m) => f.Get(m[0]) is { } context && IfcModel.Str(context[1]) == "Model";

        // Arguments 2 to 7 of the conversion are eastings, northings, height, abscissa, ordinate
        // and scale, in that order.
        double NumberOrDefault(int i, double none) =>
            currentEntity[i] is double or long or StepTyped ? IfcModel.Num(currentEntity[i]) : none;
    }

    /// <summary>What the file's site knows of its latitude and longitude: compound values of
    /// degrees, minutes, seconds and millionths of a second.</summary>
    public static (double Lat, double Lon)? PlaceOf(StepFile f)
    {
        // Only the first site is read. Its arguments 9 and 10 hold latitude and longitude.
        var s = f.OfType("IFCSITE").FirstOrDefault();
        // The negated comparisons also reject NaN, because any comparison with NaN is false.
        if (s == null || Compound(s[9]) is not double lat || Compound(s[10]) is not double lon
            || !(Math.Abs(lat) <= 90) || !(Math.Abs(lon) <= 180)) return null;
        return (lat, lon);
    }

    static double? Compound(object? v)
    {
        if (v is StepTyped t) v = t.Value;
        // Degrees, minutes and seconds are required, and millionths are optional. For example,
        // (51, 30, 26, 460000) gives 51 + 0.5 + 0.0072222 + 0.0001278 = 51.50735. The parts are
        // summed as written, so a negative angle comes out right only when each part carries the
        // minus sign.
        if (v is not List<object?> l || l.Count < 3) return null;
        double P(int i) => i < l.Count ? IfcModel.Num(l[i]) : 0;
        return P(0) + P(1) / 60 + P(2) / 3600 + P(3) / 3_600_000_000;
    }

    static Dictionary<string, object?> SetOf(StepFile f, int id, string setName)
    {
        var hit = new Dictionary<string, object?>();
        foreach (var r in f.OfType("IFCRELDEFINESBYPROPERTIES"))
        {
            // Argument 4 lists the related objects and argument 5 is the property definition.
            if (!IfcModel.Refs(r[4]).Contains(id)) continue;
            var set = f.Get(r[5]); if (set == null || set.Type != "IFCPROPERTYSET" || IfcModel.Str(set[2]) != setName) continue;
            foreach (var p in IfcModel.Refs(set[4]))
            {
                var ps = f.Get(new StepRef(p)); if (ps == null || ps.Type != "IFCPROPERTYSINGLEVALUE") continue;
                // A property's nominal value is taken, else its unit entity. A name repeated
                // across sets keeps the last value read.
                if (IfcModel.Str(ps[0]) is { } pn) hit[pn] = ps[2] ?? f.Get(ps[3]);
            }
        }
        return hit;
    }

    // IfcDuration text in ISO 8601 ("P344D", "PT720H"), in working days: a year is 250 days,
    // a month 20, a week 5. Days are days; hours convert at the working day.
    public static double? DurationDays(string? s, double hoursPerDay = 8)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // M before T means months and M after T means minutes. For example, "P1Y2M" gives 250 + 40
        // = 290 days, and "PT720H" at 8 hours a day gives 90. Anything that does not match gives
        // null.
        var m = Regex.Match(s.Trim(), @"^(-)?P(?:(\d+(?:\.\d+)?)Y)?(?:(\d+(?:\.\d+)?)M)?(?:(\d+(?:\.\d+)?)W)?(?:(\d+(?:\.\d+)?)D)?(?:T(?:(\d+(?:\.\d+)?)H)?(?:(\d+(?:\.\d+)?)M)?(?:(\d+(?:\.\d+)?)S)?)?$");
        double G(int i) => m.Groups[i].Success ? double.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture) : 0;
        if (!m.Success) return null;
        // A non-positive hoursPerDay falls back to 8 rather than dividing by zero or turning the
        // sign.
        double days = G(2) * 250 + G(3) * 20 + G(4) * 5 + G(5) + (G(6) + G(7) / 60 + G(8) / 3600) / (hoursPerDay > 0 ? hoursPerDay : 8);
        return m.Groups[1].Success ? -days : days;
    }

    /// <summary>An IFC dateTime as the clock time the file writes, its offset dropped.</summary>
    internal static DateTime? IfcWhen(object? v)
    {
        var s = IfcModel.Str(v);
        // AssumeUniversal matters only when the text has no offset. Either way the kind is reset,
        // so a time written with an offset keeps the clock time it shows.
        return s != null && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeUniversal, out var w) ? DateTime.SpecifyKind(w.DateTime, DateTimeKind.Unspecified) : null;
    }

    // An IfcTimeOfDay as a time of day.
    static TimeOnly? IfcClock(object? v)
    {
        var s = IfcModel.Str(v);
        return s != null && TimeOnly.TryParse(s, CultureInfo.InvariantCulture, out var t) ? t : null;
    }

    // Open: a new model seeded with the file's spatial structure, then the import, as one diff.
    public static IfcImportResult Open(Session session, StepFile file, string name, IfcImportOptions options, out Diff diff)
    {
        // The seed model is created first, and the import then runs against it. The two diffs are
        // chained so the caller gets them as one diff.
        var id = session.New(SeedOf(file));
        var result = Run(session, file, name, options, out var readTransition);
        diff = id.Then(readTransition);
        return result;
    }

    /// <summary>The spatial structure an IFC file declares: its project, site and building,
    /// and its storeys ordered by elevation, each under its own GlobalId where that is valid
    /// and not yet taken.</summary>
    public static SpatialSeed SeedOf(StepFile f)
    {
        var scale = IfcModel.ProjectUnits(f).Item1;
        var aggregates = f.OfType("IFCRELAGGREGATES").ToList();
        var project = f.OfType("IFCPROJECT").FirstOrDefault();
        var site = f.OfType("IFCSITE").FirstOrDefault();
        var building = f.OfType("IFCBUILDING").FirstOrDefault();
        var used = new HashSet<string>();
        // Elevation is argument 9, rounded to 9 decimals and then scaled to model units. Storeys
        // are then sorted ascending.
        var storeys = f.OfType("IFCBUILDINGSTOREY").Select(e =>
            (e, Math.Round(IfcModel.Num(e.Args.ElementAtOrDefault(9)), 9) * scale))
            .OrderBy(x => x.Item2).ToList();
        var levels = new List<SpatialSeed.Level>();
        for (int i = 0; i < storeys.Count; i++)
        {
            var (st, el) = storeys[i];
            // The height is the gap to the next storey up. For example, elevations 0, 3.2 and 6.4
            // give 3.2 and 3.2, and the last storey gets 3. A zero gap, such as between two
            // storeys at the same level, also falls back to 3.
            double height = i + 1 < storeys.Count ? storeys[i + 1].Item2 - el : 0;
            // Only an aggregate whose parent is a building is kept, and its GlobalId is stored
            // with the level.
            StepEntity? agg = aggregates.FirstOrDefault(r => IfcModel.Refs(r[5]).Contains(st.Id)
                && f.Get(r[4]) is { Type: "IFCBUILDING" });
            // The name is taken from argument 2, else argument 7, else "Level".
            levels.Add(new SpatialSeed.Level(ClaimUnusedId(ValidGlobalId(st)), ToText(st[2]) ?? ToText(st[7]) ?? "Level", el,
                height > 1e-6 ? Math.Round(height, 9) : 3, ValidGlobalId(agg)));
        }
        // The storeys have already claimed their ids in the loop above. So on a duplicate GlobalId
        // a storey keeps it, and the project, site or building falls back to null. An empty name
        // also becomes null.
        return new SpatialSeed(
                new SpatialSeed.Part(ClaimUnusedId(ValidGlobalId(project)), ToText(project?[2])?.Length > 0 ? ToText(project![2]) : null),
                new SpatialSeed.Part(ClaimUnusedId(ValidGlobalId(site)), ToText(site?[2])?.Length > 0 ? ToText(site![2]) : null, FindAggregateGlobalId(project, site)),
                new SpatialSeed.Part(ClaimUnusedId(ValidGlobalId(building)), ToText(building?[2])?.Length > 0 ? ToText(building![2]) : null, FindAggregateGlobalId(site, building)),
                levels);

        // Only the first claimant of a GlobalId gets it; every later claimant of the same text
        // gets null.
        string? ClaimUnusedId(string? id) => id != null && used.Add(id) ? id : null;

        // This finds the aggregate relating exactly this parent to this child, and it is null when
        // either side is missing.
        string? FindAggregateGlobalId(StepEntity? parent, StepEntity? child) =>
            parent == null || child == null ? null
            : ValidGlobalId(aggregates.FirstOrDefault(r => r[4] is StepRef x && x.Id == parent.Id
                && IfcModel.Refs(r[5]).Contains(child.Id)));
    }

    /// <summary>An IFC value as text, null when absent.</summary>
    internal static string? ToText(object? v) => IfcModel.Str(v);

    /// <summary>An element's GlobalId as this model carries it (the exact text, where one
    /// is present — the file's own identity, not a normalised uppercase); null when absent
    /// or not a valid GlobalId.</summary>
    internal static string? ValidGlobalId(StepEntity? e) => e != null && ToText(e[0]) is { } g && GlobalId.IsValid(g) ? g : null;

    private sealed partial class Reader
    {
        /// <summary>
        /// Holds the state of a single import or link, shared by the steps that Run and Link call
        /// on the reader in turn.
        /// </summary>
        Session session;
        StepFile stepFile;
        IfcImportOptions options;
        readonly IfcModel model;
        readonly List<string> notes;
        /// <summary>
        /// These public fields are set through the object initialisers: Run sets FileName and
        /// ReplaceStoreys, and Link turns ReadProcesses off.
        /// </summary>
        public string? FileName;
        public bool ReadProcesses;
        public bool ReplaceStoreys;
        int elements;
        int updated;
        int references;
        int storeys;
        readonly Dictionary<int, List<int>> definitions;
        readonly Dictionary<int, int> containedIn;
        readonly Dictionary<int, string> storeyOf;
        readonly Dictionary<int, string> typeIds;
        readonly Dictionary<int, string> layerSets;
        readonly Dictionary<int, string> materialIds;
        readonly HashSet<string> seen;
        /// <summary>
        /// This holds work that needs an edit, kept as actions so it can be run against an IEdit
        /// later.
        /// </summary>
        readonly List<Action<IEdit>> relations;
        readonly Dictionary<string, string> contained;
        readonly HashSet<int> sketched;
        RelIndexes rels;
        readonly List<(string, StepEntity)> provisions;
        Func<int, int>? storeyOfProduct;
        int with2d;
        int left2d;
        int without2d;
        readonly ConcurrentDictionary<int, Prepared> prepared;
        readonly ConcurrentDictionary<int, string> unreadable;
        int keptUncut;
        /// <summary>
        /// The carry index is built at most once, on first use of Value.
        /// </summary>
        readonly Lazy<IfcCarry.Index> carryIndex;
        string? seed;
        readonly HashSet<string> recordsPut;
        readonly Dictionary<string, int> bodiless;
        readonly Dictionary<int, int> partParents;
        readonly Dictionary<string, string> sharedBodies;
        bool locationFromIntent;
        RecognitionContext recognition;
        IReadOnlyList<IIfcRecognizer>? recognizers;
        int recognized;
        int madeSeen;
        readonly Dictionary<string, int> recognizedByClass;
        readonly Dictionary<string, int> referencesByClass;
        readonly HashSet<int> recognizedFills;
        Dictionary<int, StepEntity>? fillOf;
        Dictionary<string, int>? fillIdOf;
        Dictionary<int, List<StepEntity>>? openingsOf;
        Dictionary<int, StepEntity>? typeOf;
        Dictionary<int, StepEntity>? materialOf;
        Dictionary<int, List<StepEntity>>? partsOf;
        readonly List<Gated> gated;
        FidelityReport? fidelity;
        ConcurrentDictionary<int, List<MeshBuilder>>? gateBodies;
        Stopwatch? gateTime;
        readonly ConcurrentDictionary<int, ForeignElement> foreignReady;
        readonly ConcurrentDictionary<int, bool> foreignFailed;
        /// <summary>
        /// Wrapping each read in Lazy means a key's BodyRead is produced once, even when several
        /// callers ask for the same key.
        /// </summary>
        readonly ConcurrentDictionary<string, Lazy<BodyRead>> sharedReads;
        readonly Dictionary<string, string> seeThrough;
        readonly ConcurrentDictionary<string, int> hashUses;
        long trianglesRead;
        long trianglesKept;
        Vec3? middle;
        readonly Dictionary<string, int> dropped;
        readonly HashSet<string> placed;
        readonly Dictionary<string, (string, Vec3)> contentBodies;
        int instancesByContent;
        readonly Dictionary<string, string> containmentIds;
    }
}
