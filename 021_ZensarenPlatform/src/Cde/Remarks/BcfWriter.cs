/*
 * Packs a BcfFile into an in-memory zip archive as a BCF package, using the 3.0 layout or the 2.1
 * layout depending on its Version string. Write first adds the version entry. Then, for each
 * topic, it fills a folder named by the topic GUID with markup.bcf, one visualization file per
 * viewpoint and each non-empty snapshot. ViewpointFiles works out the file names once per topic,
 * so the references inside markup.bcf and the zip entry names come from the same pair. Each XML
 * document is rendered to bytes on its own by Xml, then stored by Put.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml;

namespace Zensaren.Platform.Cde.Remarks;

/// <summary>
/// Kirjoittaa BCF-paketin: bcf.version, kunkin aiheen markup.bcf sekä viewpointit ja kuvat.
/// Ensimmäinen viewpoint saa nimet viewpoint.bcfv ja snapshot.png, muut GUIDiin
/// perustuvat nimet.
/// </summary>
public static class BcfWriter
{
    public static byte[] Write(BcfFile file)
    {
        // Only the exact string "3.0" selects the 3.0 layout; any other value, such as "2.1" or
        // "3", gets the 2.1 layout.
        var v3 = file.Version == "3.0";
        using var stream = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the archive is disposed. Disposal at the
        // end of this block finishes the archive, so the ToArray call must stay after the block.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            Put(zip, "bcf.version", Xml(w =>
            {
                w.WriteStartElement("Version");
                w.WriteAttributeString("VersionId", file.Version);
                // In the 2.1 layout DetailedVersion repeats the same string given in VersionId.
                if (!v3)
                {
                    w.WriteElementString("DetailedVersion", file.Version);
                }
                w.WriteEndElement();
            }));
            foreach (var topic in file.Topics)
            {
                // The "D" format gives the hyphenated 36-character form without braces, which
                // serves as both the folder name and the Topic Guid attribute.
                var folder = topic.Guid.ToString("D");
                var names = ViewpointFiles(topic);
                Put(zip, $"{folder}/markup.bcf", Xml(w => Markup(w, topic, names, v3)));
                foreach (var vp in topic.Viewpoints)
                {
                    // This lookup relies on ViewpointFiles having built an entry from this same
                    // topic's viewpoint list.
                    var (vpFile, pngFile) = names[vp.Guid];
                    Put(zip, $"{folder}/{vpFile}", Xml(w => Visualization(w, vp, v3)));
                    // A null or empty snapshot is skipped. ViewpointRef applies the same test, so
                    // markup names a Snapshot only when the PNG entry is written.
                    if (vp.Snapshot is { Length: > 0 } png)
                    {
                        Put(zip, $"{folder}/{pngFile}", png);
                    }
                }
            }
        }
        return stream.ToArray();
    }

    /// <summary>
    /// The map is keyed by viewpoint GUID so that Write and Markup get the same name pair for each
    /// viewpoint.
    /// </summary>
    private static Dictionary<Guid, (string Viewpoint, string Snapshot)> ViewpointFiles(BcfTopic topic)
    {
        var names = new Dictionary<Guid, (string, string)>();
        for (var i = 0; i < topic.Viewpoints.Count; i++)
        {
            var guid = topic.Viewpoints[i].Guid;
            names[guid] = i == 0
                ? ("viewpoint.bcfv", "snapshot.png")
                : ($"{guid:D}.bcfv", $"{guid:D}.png");
        }
        return names;
    }

    /// <summary>
    /// In 3.0 the comments and viewpoint references are nested inside Topic. In 2.1 Topic is closed
    /// first and they follow as siblings under Markup.
    /// </summary>
    private static void Markup(XmlWriter w, BcfTopic t, Dictionary<Guid, (string, string)> names, bool v3)
    {
        w.WriteStartElement("Markup");
        w.WriteStartElement("Topic");
        w.WriteAttributeString("Guid", t.Guid.ToString("D"));
        // In 3.0 TopicType is always written, falling back to "Issue" when the type is empty. In
        // 2.1 it appears only when set.
        if (!string.IsNullOrEmpty(t.Type) || v3)
        {
            w.WriteAttributeString("TopicType", string.IsNullOrEmpty(t.Type) ? "Issue" : t.Type);
        }
        if (!string.IsNullOrEmpty(t.Status) || v3)
        {
            // 3.0:ssa TopicStatus kirjoitetaan aina, 2.1:ssä vain annettuna.
            w.WriteAttributeString("TopicStatus", string.IsNullOrEmpty(t.Status) ? "Open" : t.Status);
        }
        // In 3.0 the links are wrapped in ReferenceLinks; in 2.1 each ReferenceLink sits directly
        // under Topic.
        if (t.Links.Count > 0)
        {
            if (v3)
            {
                w.WriteStartElement("ReferenceLinks");
            }
            foreach (var link in t.Links)
            {
                w.WriteElementString("ReferenceLink", link);
            }
            if (v3)
            {
                w.WriteEndElement();
            }
        }
        w.WriteElementString("Title", t.Title);
        if (!string.IsNullOrEmpty(t.Priority))
        {
            w.WriteElementString("Priority", t.Priority);
        }
        // Index is optional and is written with invariant culture, so 1234 never gains a group
        // separator.
        if (t.Index is { } index)
        {
            w.WriteElementString("Index", index.ToString(CultureInfo.InvariantCulture));
        }
        if (t.Labels.Count > 0)
        {
            if (v3)
            {
                w.WriteStartElement("Labels");
            }
            foreach (var label in t.Labels)
            {
                // 2.1:ssä kukin tunniste omassa <Labels>-elementissään.
                w.WriteElementString(v3 ? "Label" : "Labels", label);
            }
            if (v3)
            {
                w.WriteEndElement();
            }
        }
        // CreationDate and CreationAuthor are written unconditionally, even when empty, unlike the
        // optional fields below.
        w.WriteElementString("CreationDate", t.CreationDate);
        w.WriteElementString("CreationAuthor", t.CreationAuthor);
        if (!string.IsNullOrEmpty(t.ModifiedDate))
        {
            w.WriteElementString("ModifiedDate", t.ModifiedDate);
        }
        if (!string.IsNullOrEmpty(t.ModifiedAuthor))
        {
            w.WriteElementString("ModifiedAuthor", t.ModifiedAuthor);
        }
        if (!string.IsNullOrEmpty(t.DueDate))
        {
            w.WriteElementString("DueDate", t.DueDate);
        }
        if (!string.IsNullOrEmpty(t.AssignedTo))
        {
            w.WriteElementString("AssignedTo", t.AssignedTo);
        }
        if (!string.IsNullOrEmpty(t.Stage))
        {
            w.WriteElementString("Stage", t.Stage);
        }
        if (!string.IsNullOrEmpty(t.Description))
        {
            w.WriteElementString("Description", t.Description);
        }
        if (v3)
        {
            if (t.Comments.Count > 0)
            {
                w.WriteStartElement("Comments");
                foreach (var c in t.Comments)
                {
                    Comment(w, c);
                }
                w.WriteEndElement();
            }
            if (t.Viewpoints.Count > 0)
            {
                w.WriteStartElement("Viewpoints");
                foreach (var vp in t.Viewpoints)
                {
                    ViewpointRef(w, vp, names[vp.Guid], "ViewPoint");
                }
                w.WriteEndElement();
            }
            // Closes Topic after Comments and Viewpoints in the 3.0 layout.
            w.WriteEndElement();
        }
        else
        {
            // Closes Topic early so the 2.1 comments and viewpoints land directly under Markup.
            w.WriteEndElement();
            foreach (var c in t.Comments)
            {
                Comment(w, c);
            }
            foreach (var vp in t.Viewpoints)
            {
                ViewpointRef(w, vp, names[vp.Guid], "Viewpoints");
            }
        }
        // Closes Markup in both layouts.
        w.WriteEndElement();
    }

    /// <summary>
    /// The outer Comment element carries the GUID, and the inner Comment element holds the text. A
    /// Viewpoint reference is added only when the comment points at one.
    /// </summary>
    private static void Comment(XmlWriter w, BcfComment c)
    {
        w.WriteStartElement("Comment");
        w.WriteAttributeString("Guid", c.Guid.ToString("D"));
        w.WriteElementString("Date", c.Date);
        w.WriteElementString("Author", c.Author);
        w.WriteElementString("Comment", c.Text);
        if (c.Viewpoint is { } vp)
        {
            w.WriteStartElement("Viewpoint");
            w.WriteAttributeString("Guid", vp.ToString("D"));
            w.WriteEndElement();
        }
        if (!string.IsNullOrEmpty(c.ModifiedDate))
        {
            w.WriteElementString("ModifiedDate", c.ModifiedDate);
        }
        if (!string.IsNullOrEmpty(c.ModifiedAuthor))
        {
            w.WriteElementString("ModifiedAuthor", c.ModifiedAuthor);
        }
        w.WriteEndElement();
    }

    /// <summary>
    /// The caller supplies the element name: "ViewPoint" in 3.0 and "Viewpoints" in 2.1. The
    /// Viewpoint and Snapshot children use the names from ViewpointFiles.
    /// </summary>
    private static void ViewpointRef(XmlWriter w, BcfViewpoint vp, (string Viewpoint, string Snapshot) files,
        string element)
    {
        w.WriteStartElement(element);
        w.WriteAttributeString("Guid", vp.Guid.ToString("D"));
        w.WriteElementString("Viewpoint", files.Viewpoint);
        if (vp.Snapshot is { Length: > 0 })
        {
            w.WriteElementString("Snapshot", files.Snapshot);
        }
        if (vp.Index is { } index)
        {
            w.WriteElementString("Index", index.ToString(CultureInfo.InvariantCulture));
        }
        w.WriteEndElement();
    }

    private static void Visualization(XmlWriter w, BcfViewpoint vp, bool v3)
    {
        w.WriteStartElement("VisualizationInfo");
        w.WriteAttributeString("Guid", vp.Guid.ToString("D"));
        w.WriteStartElement("Components");
        // The hints are always written with all three flags false. In 2.1 they come before
        // Selection; in 3.0 they go inside Visibility, written further down.
        if (!v3)
        {
            // 2.1:ssä ViewSetupHints kirjoitetaan suoraan Components-elementin alle.
            w.WriteStartElement("ViewSetupHints");
            w.WriteAttributeString("SpacesVisible", "false");
            w.WriteAttributeString("SpaceBoundariesVisible", "false");
            w.WriteAttributeString("OpeningsVisible", "false");
            w.WriteEndElement();
        }
        if (vp.Selection.Count > 0)
        {
            w.WriteStartElement("Selection");
            foreach (var guid in vp.Selection)
            {
                Component(w, guid);
            }
            w.WriteEndElement();
        }
        w.WriteStartElement("Visibility");
        // The literal lowercase strings give the XML boolean form regardless of culture.
        w.WriteAttributeString("DefaultVisibility", vp.DefaultVisibility ? "true" : "false");
        if (v3)
        {
            w.WriteStartElement("ViewSetupHints");
            w.WriteAttributeString("SpacesVisible", "false");
            w.WriteAttributeString("SpaceBoundariesVisible", "false");
            w.WriteAttributeString("OpeningsVisible", "false");
            w.WriteEndElement();
        }
        if (vp.Exceptions.Count > 0)
        {
            w.WriteStartElement("Exceptions");
            foreach (var guid in vp.Exceptions)
            {
                Component(w, guid);
            }
            w.WriteEndElement();
        }
        // Closes Visibility, and the next line closes Components.
        w.WriteEndElement();
        w.WriteEndElement();

        if (vp.Camera is { } camera)
        {
            // Perspective chooses both the element name and whether FieldOfView or
            // ViewToWorldScale follows.
            w.WriteStartElement(camera.Perspective ? "PerspectiveCamera" : "OrthogonalCamera");
            Point(w, "CameraViewPoint", camera.ViewPoint);
            Point(w, "CameraDirection", camera.Direction);
            Point(w, "CameraUpVector", camera.Up);
            if (camera.Perspective)
            {
                // 2.1:ssä FieldOfView rajataan välille 45–60, 3.0:ssa välille 1–179.
                var fov = v3 ? Math.Clamp(camera.FieldOfView, 1, 179) : Math.Clamp(camera.FieldOfView, 45, 60);
                // For example, a FieldOfView of 30 becomes 45 in 2.1 but stays 30 in 3.0, and 200
                // becomes 60 or 179.
                w.WriteElementString("FieldOfView", Bcf.Num(fov));
            }
            else
            {
                w.WriteElementString("ViewToWorldScale", Bcf.Num(camera.ViewToWorldScale));
            }
            if (v3)
            {
                // A null, zero or negative AspectRatio falls back to 16/9, which is about 1.778.
                w.WriteElementString("AspectRatio", Bcf.Num(camera.AspectRatio is > 0 ? (double)camera.AspectRatio : 16.0 / 9));
            }
            w.WriteEndElement();
        }
        // Lines and ClippingPlanes are written only when non-empty and follow the camera, outside
        // Components.
        if (vp.Lines.Count > 0)
        {
            w.WriteStartElement("Lines");
            foreach (var line in vp.Lines)
            {
                w.WriteStartElement("Line");
                Point(w, "StartPoint", line.Start);
                Point(w, "EndPoint", line.End);
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }
        if (vp.ClippingPlanes.Count > 0)
        {
            w.WriteStartElement("ClippingPlanes");
            foreach (var clippingPlane in vp.ClippingPlanes)
            {
                w.WriteStartElement("ClippingPlane");
                Point(w, "Location", clippingPlane.Location);
                Point(w, "Direction", clippingPlane.Direction);
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }
        w.WriteEndElement();
    }

    /// <summary>
    /// Each selected or exception component gets a fixed OriginatingSystem of "Zensaren" next to
    /// its IfcGuid.
    /// </summary>
    private static void Component(XmlWriter w, string ifcGuid)
    {
        w.WriteStartElement("Component");
        w.WriteAttributeString("IfcGuid", ifcGuid);
        w.WriteElementString("OriginatingSystem", "Zensaren");
        w.WriteEndElement();
    }

    private static void Point(XmlWriter w, string name, BcfPoint p)
    {
        w.WriteStartElement(name);
        w.WriteElementString("X", Bcf.Num(p.X));
        w.WriteElementString("Y", Bcf.Num(p.Y));
        w.WriteElementString("Z", Bcf.Num(p.Z));
        w.WriteEndElement();
    }

    /// <summary>
    /// Output is UTF-8 without a byte order mark and indented by two spaces. Disposing the writer
    /// flushes it, which must happen before ToArray.
    /// </summary>
    private static byte[] Xml(Action<XmlWriter> body)
    {
        using var stream = new MemoryStream();
        using (var w = XmlWriter.Create(stream, new XmlWriterSettings
        {
            Encoding = new System.Text.UTF8Encoding(false),
            Indent = true,
            IndentChars = "  ",
        }))
        {
            w.WriteStartDocument();
            body(w);
            w.WriteEndDocument();
        }
        return stream.ToArray();
    }

    /// <summary>
    /// PNG entries are stored uncompressed, with the extension compared case-insensitively. All
    /// other entries use Optimal compression.
    /// </summary>
    private static void Put(ZipArchive zip, string name, byte[] bytes)
    {
        using var stream = zip.CreateEntry(name,
            name.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                ? CompressionLevel.NoCompression
                : CompressionLevel.Optimal).Open();
        stream.Write(bytes);
    }
}
