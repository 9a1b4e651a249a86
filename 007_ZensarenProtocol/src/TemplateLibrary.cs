using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Ifc;
using Zensaren.Model;
using Zensaren.Package;
using Zensaren.Platform;

namespace Zensaren.Protocol;

/// <summary>
/// The library of project templates: the files kept for re-use next to the
/// projects. What a template is and how one is picked up is Platform's
/// ProjectTemplates; this is the library's name on disk and its contents.
/// </summary>
public sealed class TemplateLibrary
{
    public TemplateLibrary(string folder) => Folder = folder;

    public string Folder { get; }

    /// <summary>
    /// A new project's model: the template's content, with the given furniture
    /// added to it when there is any.
    /// </summary>
    public static byte[] Make(Session session, JsonArray? furniture = null)
    {
        // Make adds furniture only when the array has items; an empty array gives the plain
        // template.
        var (entities, relations) = session.TemplateContent();
        if (furniture != null && furniture.Count > 0)
            (entities, relations) = WithFurniture(session, entities, relations, furniture);
        return Write(session, entities, relations, session.ModuleOf);
    }

    /// <summary>
    /// The template with furniture added to it: the template is loaded into a session,
    /// each library item is put by the furniture command, and the result is read out again.
    /// </summary>
    public static (List<Entity> Entities, List<Relation> Relations) WithFurniture(
        Session session, IEnumerable<Entity> entities, IEnumerable<Relation> relations,
        JsonArray furniture)
    {
        // Checked before any work so an edition without the command fails at once, not after
        // loading the template.
        if (session.Catalog.Command("furniture.insertFromLibrary") is null)
            throw new CommandException("This edition of Zensaren has no furniture.");
        // A separate session keeps the caller's project and history untouched while the items are
        // put.
        var work = new Session(session.Catalog, session.Product);
        work.Load(entities, relations, null);
        foreach (var item in furniture)
        {
            var library = item as JsonObject ?? throw new CommandException("A library item is an object.");
            // An item may wrap its entry in "type"; otherwise the item itself is the entry.
            var entry = library["type"] as JsonObject ?? library;
            // Each entry is cloned because it still belongs to the furniture array.
            work.Execute("furniture.insertFromLibrary", new JsonObject { ["item"] = entry.DeepClone() }, out _);
        }
        return work.TemplateContent();
    }

    /// <summary>
    /// Furniture brought to a project: the items put into the stripped project with
    /// the furniture command, and the project written out again.
    /// </summary>
    public static byte[] AddFurniture(Session session, byte[] bytes, JsonArray furniture)
    {
        var content = Read(bytes);
        var store = new ModelStore();
        new History(store).Load(content.Entities, content.Relations);
        // Strip needs a loaded store, so the read content goes through History first.
        var (entities, relations) = ProjectTemplates.Strip(store, session.Catalog);
        if (!entities.Any(e => e.Class == "IfcBuildingStorey"))
            throw new CommandException("The file has no storey: it is not a Zensaren project.");
        (entities, relations) = WithFurniture(session, entities, relations, furniture);
        return Write(session, entities, relations,
            cls => session.Catalog.OwnerOf(cls) ?? content.Classes.GetValueOrDefault(cls, "unknown"));
    }

    static byte[] Write(Session session, IEnumerable<Entity> entities,
        IEnumerable<Relation> relations, Func<string, string> moduleOf)
    {
        var store = new ModelStore();
        new History(store).Load(entities, relations);
        var packaged = ZensarenPackage.Build(store, moduleOf,
            id => Spatial.StoreyOf(store, id)?.Id,
            "Zensaren " + typeof(TemplateLibrary).Assembly.GetName().Version,
            session.Product.Id,
            session.Catalog.Modules.Select(m => new PackageModule(m.Id, m.SchemaVersion)).ToList());
        using var stream = new MemoryStream();
        ZensarenPackage.Write(stream, packaged);
        return stream.ToArray();
    }

    /// <summary>The contents of a .zensaren file that holds a model.</summary>
    public static PackageContent Read(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, false);
        // The old format is detected first so it gets its own message instead of a generic read
        // failure.
        if (LegacyPackage.Is(stream))
            throw new CommandException("This is an old Zensaren project: open it and save it, then use it as a template.");
        // Is may have moved the stream, so reading starts again from the beginning.
        stream.Position = 0;
        try
        {
            return ZensarenPackage.Read(stream);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or System.Text.Json.JsonException)
        {
            throw new CommandException("This is not a Zensaren project or template (" + ex.Message + ").");
        }
    }

    /// <summary>A new project from a .zensaren file.</summary>
    public static Diff NewProject(Session session, byte[] bytes)
    {
        var content = Read(bytes);
        return session.NewFromTemplate(content.Entities, content.Relations, content.Classes);
    }

    /// <summary>The identifier of a template: its name, cleaned for a file name.</summary>
    public static string IdOf(string name)
    {
        // Trimming leading dots keeps the file from being hidden or from naming "." or "..".
        var id = FileNames.Stem(name, "", "_").TrimStart('.');
        // Trimmed again after the cut so a space at position 80 does not end the name.
        if (id.Length > 80) id = id[..80].Trim();
        if (id.Length == 0) throw new CommandException("Give the template a name.");
        return id;
    }

    /// <summary>
    /// Every id passes through IdOf again, so a given id cannot reach outside Folder.
    /// </summary>
    string PathOf(string id) => Path.Combine(Folder, IdOf(id) + ".zensaren");

    /// <summary>
    /// The templates kept by the user, in order of their name, as the dialog needs them:
    /// by their identifier, their name, the time of their last change and their size.
    /// </summary>
    public JsonArray List()
    {
        var array = new JsonArray();
        if (!Directory.Exists(Folder)) return array;
        foreach (var path in Directory.GetFiles(Folder, "*.zensaren")
                     .OrderBy(p => p, StringComparer.CurrentCultureIgnoreCase))
        {
            var info = new FileInfo(path);
            var id = Path.GetFileNameWithoutExtension(path);
            array.Add(new JsonObject
            {
                ["id"] = id,
                ["name"] = id,
                ["at"] = info.LastWriteTimeUtc.ToString("o"),
                ["size"] = info.Length
            });
        }
        return array;
    }

    public bool Has(string id) => File.Exists(PathOf(id));

    /// <summary>A template's bytes.</summary>
    public byte[] Bytes(string id)
    {
        if (!File.Exists(PathOf(id))) throw new CommandException("There is no template „" + id + "”.");
        return File.ReadAllBytes(PathOf(id));
    }

    /// <summary>
    /// A template from file bytes, kept as they are.
    /// Returns null when a template of that name exists and overwriting was not asked for.
    /// </summary>
    public string? Keep(string name, byte[] bytes, bool overwrite)
    {
        var id = IdOf(name);
        var path = PathOf(id);
        // null tells the caller to ask before overwriting.
        if (File.Exists(path) && !overwrite) return null;
        Directory.CreateDirectory(Folder);
        // Written atomically so a failed write leaves the previous template whole.
        AtomicFile.Write(path, bytes);
        return id;
    }

    /// <summary>
    /// The project turned into a template on its way to the library: stripped the way
    /// project templates are, and refused when it has no storey.
    /// </summary>
    public static byte[] FromFile(Session session, byte[] bytes)
    {
        var content = Read(bytes);
        var store = new ModelStore();
        new History(store).Load(content.Entities, content.Relations);
        var (entities, relations) = ProjectTemplates.Strip(store, session.Catalog);
        if (!entities.Any(e => e.Class == "IfcBuildingStorey"))
            throw new CommandException("The file has no storey: it is not a Zensaren project.");
        return Write(session, entities, relations,
            cls => session.Catalog.OwnerOf(cls) ?? content.Classes.GetValueOrDefault(cls, "unknown"));
    }

    /// <summary>A file picked in the dialog brought into the library, as a template.</summary>
    public string? Import(Session session, string name, byte[] bytes, bool overwrite)
        => Keep(name, FromFile(session, bytes), overwrite);

    public void Delete(string id)
    {
        var path = PathOf(id);
        if (!File.Exists(path)) throw new CommandException("There is no template „" + id + "”.");
        File.Delete(path);
    }

    /// <summary>Renames a template and returns its new identifier.</summary>
    public string Rename(string id, string name)
    {
        var path = PathOf(id);
        if (!File.Exists(path)) throw new CommandException("There is no template „" + id + "”.");
        var newId = IdOf(name);
        // A rename to the same cleaned name is done without touching the file.
        if (newId == IdOf(id)) return newId;
        // Checked first because File.Move would otherwise fail on an existing target.
        if (File.Exists(PathOf(newId))) throw new CommandException("A template is already called „" + newId + "”.");
        File.Move(path, PathOf(newId));
        return newId;
    }
}
