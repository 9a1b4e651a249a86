/*
 * Turns the bytes of a .bcfzip into a BcfFile holding a version string and a list of topics.
 * Non-folder archive entries are indexed by path in a Files lookup. Each "markup.bcf" entry, taken
 * in ordinal path order, becomes one topic carrying its labels, reference links, comments and
 * viewpoints. A viewpoint's visualization file and snapshot are resolved against that topic's
 * folder through the same lookup. XML that fails to parse yields null, so the affected topic is
 * skipped or the affected viewpoint falls back to defaults instead of aborting the read.
 */
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

namespace Zensaren.Platform.Cde.Remarks;

/// <summary>
/// Reading a .bcfzip: walk the archive, collect topics, comments and viewpoints.
/// Visualization files and snapshots are looked up in the archive relative to the topic's folder.
/// </summary>
public static class BcfReader
{
    /// <summary>Walking a .bcfzip archive.</summary>
    public static BcfFile Read(byte[] bytes)
    {
        using MemoryStream stream = new(bytes);
        // The archive is declared outside the try so that only its construction is guarded; the
        // using block below still disposes it.
        ZipArchive archive;
        // A byte array that is not a zip raises InvalidDataException here, which is reported to
        // the caller as a CommandException.
        try { archive = new(stream, ZipArchiveMode.Read); }
        catch (InvalidDataException) { throw new CommandException("This is not a BCF file (a zip with bcf.version and a folder per topic)."); }
        using (archive)
        {
            // Entries whose names end in '/' are folder entries, so they are dropped before
            // indexing.
            Files files = new(archive.Entries.Where(e => !e.FullName.EndsWith('/')));

            // The version stays "2.1" unless bcf.version parses and has a VersionId. Any tag
            // starting with '3' maps to "3.0" and every other tag maps to "2.1", so "3.0.1" gives
            // "3.0" and "2.0" gives "2.1".
            string version = "2.1";
            if (files.TryGetValue("bcf.version", out ZipArchiveEntry? versionEntry))
            {
                string? tag = Parse(versionEntry)?.Root?.Attribute("VersionId")?.Value?.Trim();
                if (tag != null) version = tag.StartsWith('3') ? "3.0" : "2.1";
            }

            List<BcfTopic> topics = [];
            // Sorting keys ordinally yields the topics in folder-name order, whatever order the
            // archive stores them in.
            foreach (var (path, entry) in files.Exact.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                // Every topic's markup is .../<guid>/markup.bcf.
                if (!path.EndsWith("/markup.bcf", StringComparison.OrdinalIgnoreCase)) continue;
                // This keeps the trailing slash, so "abc/markup.bcf" gives "abc/". The match above
                // ignores case, but the suffix length is the same either way.
                string folder = path[..^"markup.bcf".Length];        // "<guid>/"
                XDocument? markup = Parse(entry);
                // The first Topic element anywhere under the root is used. Markup that fails to
                // parse or has no Topic adds nothing.
                XElement? t = markup?.Root?.Descendants().FirstOrDefault(e => e.Name.LocalName == "Topic");
                if (markup?.Root != null && t != null) topics.Add(Topic(markup.Root, t, folder, files));
            }
            return new(version, topics);
        }
    }

    // Reading ------------------------------------------------------------------------------

    private static XDocument? Parse(ZipArchiveEntry entry)
    {
        // Only XmlException is turned into null; errors from opening the entry propagate.
        try
        {
            using Stream stream = entry.Open();
            return XDocument.Load(stream, LoadOptions.None);
        }
        catch (XmlException) { return null; }
    }

    /// <summary>
    /// Elements are matched by local name, so the lookup ignores any XML namespace.
    /// </summary>
    private static XElement? Child(XElement e, string name) => e.Elements().FirstOrDefault(x => x.Name.LocalName == name);
    private static IEnumerable<XElement> Children(XElement e, string name) => e.Elements().Where(x => x.Name.LocalName == name);

    /// <summary>
    /// The value is trimmed, and a missing or whitespace-only child gives null.
    /// </summary>
    private static string? Text(XElement e, string name) { var s = Child(e, name)?.Value; return s != null && s.Trim().Length > 0 ? s.Trim() : null; }
    /// <summary>
    /// Attributes are matched by local name, and a blank value gives null as in Text.
    /// </summary>
    static string? Attr(XElement e, string name) { var s = e.Attributes().FirstOrDefault(a => a.Name.LocalName == name)?.Value?.Trim(); return s != null && s.Length > 0 ? s : null; }

    /// <summary>"Labels" either wrap "Label" elements or hold the label text themselves.</summary>
    private static BcfTopic Topic(XElement markup, XElement t, string folder, Files files)
    {
        // A missing or unparsable Guid gets a fresh random one, so such topics get different ids
        // on every read.
        Guid guid = Bcf.ParseGuid(Attr(t, "Guid")) ?? Guid.NewGuid();

        List<string> labels = [];
        foreach (XElement group in Children(t, "Labels"))
        {
            // A Labels group with Label children contributes each non-blank child. Otherwise its
            // own trimmed text counts as a single label.
            List<XElement> labels21 = Children(group, "Label").ToList();
            if (labels21.Count > 0) labels.AddRange(labels21.Select(x => x.Value.Trim()).Where(x => x.Length > 0));
            else
            {
                string? label = group.Value.Trim();
                if (label != null && label.Length > 0) labels.Add(label);
            }
        }

        List<string> refs = [];

        // Direct ReferenceLink elements
        foreach (XElement link in Children(t, "ReferenceLink"))
        {
            string? url = link.Value.Trim();
            if (url != null && url.Length > 0) refs.Add(url);
        }

        // Grouped: ReferenceLinks (plural) > ReferenceLink
        foreach (XElement group in Children(t, "ReferenceLinks"))
        {
            // This follows the same pattern as Labels: nested ReferenceLink children if present,
            // else the group's own text.
            List<XElement> links = Children(group, "ReferenceLink").ToList();
            if (links.Count > 0) refs.AddRange(links.Select(x => x.Value.Trim()).Where(x => x.Length > 0));
            else
            {
                string? url = group.Value.Trim();
                if (url != null && url.Length > 0) refs.Add(url);
            }
        }

        // Comments sit directly in the markup or inside the topic's "Comments".
        IEnumerable<XElement> c = Children(markup, "Comment");
        XElement? comments = Child(t, "Comments");
        IEnumerable<XElement> comments2 = comments == null ? Array.Empty<XElement>() : Children(comments, "Comment");

        // Comments placed directly under the markup root come first, followed by those inside the
        // topic's Comments, each group in document order. A missing Date, Author or text becomes
        // "".
        List<BcfComment> comments_list = [.. c.Concat(comments2).Select(c =>
        {
            // The linked viewpoint is a <Viewpoint Guid="..."/> child.
            XElement? vp = Child(c, "Viewpoint");

            return new BcfComment(
                Bcf.ParseGuid(Attr(c, "Guid")) ?? Guid.NewGuid(),
                Text(c, "Date") ?? "", Text(c, "Author") ?? "", Text(c, "Comment") ?? "",
                vp == null ? null : Bcf.ParseGuid(Attr(vp, "Guid")),
                Text(c, "ModifiedDate"), Text(c, "ModifiedAuthor"));
        })];

        // Viewpoints are gathered from markup-root "Viewpoints" elements, then from the topic's
        // Viewpoints children: all "ViewPoint" elements before all "Viewpoint" ones.
        XElement? views = Child(t, "Viewpoints");
        IEnumerable<XElement> viewpoints = Children(markup, "Viewpoints").Concat(views == null ? [] : Children(views, "ViewPoint").Concat(Children(views, "Viewpoint")));
        List<BcfViewpoint> views_list = [];
        foreach (XElement v in viewpoints)
        {
            Guid? guidFromMarkup = Bcf.ParseGuid(Attr(v, "Guid"));
            string? name = Text(v, "Viewpoint");
            string? snapName = Text(v, "Snapshot");
            // A parsed index is truncated toward zero by the cast, so 2.7 becomes 2.
            int? index = Bcf.ParseNum(Text(v, "Index")) is double n ? (int)n : null;
            // Without a visualization file name, or when the name is not found, the viewpoint is
            // empty: no camera, no components, default visibility true.
            BcfViewpoint viewpoint = name != null && files.TryGetValue(Join(folder, name), out ZipArchiveEntry? viewpointEntry)
                ? Visualization(viewpointEntry, guidFromMarkup, index)
                : new(guidFromMarkup ?? Guid.NewGuid(), null, [], true, [], [], [], null, index);
            byte[]? png = null;
            // The snapshot is loaded fully into memory only when its named entry exists in the
            // archive.
            if (snapName != null && files.TryGetValue(Join(folder, snapName), out ZipArchiveEntry? pngEntry)) png = Bytes(pngEntry);
            // The with-expression copies the viewpoint and sets Snapshot, which is null when no
            // snapshot was found.
            views_list.Add(viewpoint with { Snapshot = png });
        }

        // A missing title becomes "Untitled" and a missing creation date becomes Bcf.Now().
        // TopicType and TopicStatus come from attributes; the other fields come from child
        // elements.
        return new(guid,
            Text(t, "Title") ?? "Untitled", Text(t, "Description"),
            Attr(t, "TopicType"), Attr(t, "TopicStatus"), Text(t, "Priority"),
            Bcf.ParseNum(Text(t, "Index")) is double topicIndex ? (int)topicIndex : null,
            Text(t, "CreationDate") ?? Bcf.Now(), Text(t, "CreationAuthor") ?? "", Text(t, "ModifiedDate"), Text(t, "ModifiedAuthor"),
            Text(t, "AssignedTo"), Text(t, "DueDate"), Text(t, "Stage"),
            labels, comments_list, views_list, refs);
    }

    /// <summary>Backslashes become forward slashes; a name without a folder is resolved in the topic's folder.</summary>
    private static string Join(string folder, string file) { string path = file.Replace('\\', '/').TrimStart('/'); return path.Contains('/') ? path : folder + path; }

    private static byte[] Bytes(ZipArchiveEntry entry)
    {
        using Stream stream = entry.Open();
        using MemoryStream memory = new();
        // Copying into a MemoryStream reads an entry stream whose length is not needed up front.
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>
    /// A point exists only if X, Y and Z all parse; any missing coordinate gives null.
    /// </summary>
    private static BcfPoint? Point(XElement? e) => e == null ? null
        : Bcf.ParseNum(Text(e, "X")) is double x && Bcf.ParseNum(Text(e, "Y")) is double y && Bcf.ParseNum(Text(e, "Z")) is double z ? new(x, y, z) : null;

    /// <summary>Components, cameras, clipping planes, lines. Perspective beats orthogonal if both are there.</summary>
    private static BcfViewpoint Visualization(ZipArchiveEntry entry, Guid? guidFromMarkup, int? index)
    {
        XElement? v = Parse(entry)?.Root;
        // The Guid is taken from the markup first, then from the visualization root, then
        // generated.
        Guid guid = guidFromMarkup ?? (v == null ? null : Bcf.ParseGuid(Attr(v, "Guid"))) ?? Guid.NewGuid();
        // Unparsable visualization XML yields the same empty viewpoint as a missing file, but with
        // the resolved Guid.
        if (v == null) return new(guid, null, [], true, [], [], [], null, index);

        List<string> selected = [], exceptions = [];
        bool visible = true;
        XElement? components = Child(v, "Components");
        if (components != null)
        {
            XElement? selection = Child(components, "Selection");
            // Components without an IfcGuid are dropped, because OfType<string> filters out the
            // nulls from Attr.
            if (selection != null) selected.AddRange(Children(selection, "Component").Select(c => Attr(c, "IfcGuid")).OfType<string>());
            XElement? visibility = Child(components, "Visibility");
            if (visibility != null)
            {
                // Visibility defaults to true; only a DefaultVisibility of "false" in any case
                // turns it off.
                visible = !string.Equals(Attr(visibility, "DefaultVisibility"), "false", StringComparison.OrdinalIgnoreCase);
                XElement? exceptions21 = Child(visibility, "Exceptions");
                if (exceptions21 != null) exceptions.AddRange(Children(exceptions21, "Component").Select(c => Attr(c, "IfcGuid")).OfType<string>());
            }
        }

        BcfCamera? camera = null;
        XElement? vp = Child(v, "PerspectiveCamera");
        // Perspective is used only when both eye and direction parse; otherwise the orthogonal
        // camera is tried. Missing values default to an up vector of (0,0,1), a field of view of
        // 60 and a scale of 0.
        if (vp != null && Point(Child(vp, "CameraViewPoint")) is { } eye && Point(Child(vp, "CameraDirection")) is { } dir)
            camera = new(true, eye, dir, Point(Child(vp, "CameraUpVector")) ?? new(0, 0, 1),
                Bcf.ParseNum(Text(vp, "FieldOfView")) ?? 60, 0, Bcf.ParseNum(Text(vp, "AspectRatio")));
        else
        {
            XElement? oc = Child(v, "OrthogonalCamera");
            // The orthogonal camera gets a field of view of 0 and a ViewToWorldScale defaulting to
            // 10.
            if (oc != null && Point(Child(oc, "CameraViewPoint")) is { } eye2 && Point(Child(oc, "CameraDirection")) is { } dir2)
                camera = new(false, eye2, dir2, Point(Child(oc, "CameraUpVector")) ?? new(0, 0, 1),
                    0, Bcf.ParseNum(Text(oc, "ViewToWorldScale")) ?? 10, Bcf.ParseNum(Text(oc, "AspectRatio")));
        }

        List<BcfClippingPlane> planes = [];
        XElement? clipping = Child(v, "ClippingPlanes");
        if (clipping != null)
            foreach (XElement p in Children(clipping, "ClippingPlane"))
                if (Point(Child(p, "Location")) is { } loc && Point(Child(p, "Direction")) is { } nor) planes.Add(new(loc, nor));

        List<BcfLine> lines = [];
        XElement? ls = Child(v, "Lines");
        if (ls != null)
            foreach (XElement l in Children(ls, "Line"))
                if (Point(Child(l, "StartPoint")) is { } a && Point(Child(l, "EndPoint")) is { } b) lines.Add(new(a, b));

        // Snapshot is left null here, and Topic fills it in.
        return new(guid, camera, selected, visible, exceptions, planes, lines, null, index);
    }

    /// <summary>
    /// Archive entries by path: looked up with the exact spelling first, then ignoring case.
    /// </summary>
    private sealed class Files
    {
        /// <summary>
        /// Exact is public so that Read can enumerate every indexed path.
        /// </summary>
        public readonly Dictionary<string, ZipArchiveEntry> Exact = new(StringComparer.Ordinal);
        private readonly Dictionary<string, ZipArchiveEntry> anyCase = new(StringComparer.OrdinalIgnoreCase);

        public Files(IEnumerable<ZipArchiveEntry> entries)
        {
            foreach (ZipArchiveEntry e in entries)
            {
                // Backslashes are normalised so that entries named with Windows separators match
                // the forward-slash paths built by Join.
                string name = e.FullName.Replace('\\', '/');
                // TryAdd keeps the first entry for a duplicate name. anyCase likewise keeps only
                // the first of several names that differ just in case.
                Exact.TryAdd(name, e);
                anyCase.TryAdd(name, e);
            }
        }

        /// <summary>
        /// An exact-spelling hit wins over a case-insensitive one, so of "A/x.png" and "a/x.png"
        /// each is found by its own spelling.
        /// </summary>
        public bool TryGetValue(string name, out ZipArchiveEntry entry) => Exact.TryGetValue(name, out entry!) || anyCase.TryGetValue(name, out entry!);
    }
}
