using Zensaren.Package;
using Zensaren.Platform;

namespace Zensaren.Protocol;

/// <summary>Packages the loaded project — the native .zensaren save, and writing it to disk. The model
/// goes out EXACTLY as it is: nothing added, corrected, reshaped, defaulted. All that work is
/// import's, on the way in.</summary>
public static class ProjectPackage
{
    /// <summary>Package what is loaded, exactly as it stands.</summary>
    public static PackageBuild Build(Session session) => Build(session, session.Model);

    /// <summary>Package ANOTHER model than the loaded one, with the session's modules and texts.</summary>
    public static PackageBuild Build(Session session, Zensaren.Model.IModelView model)
        => ZensarenPackage.Build(
            model,
            moduleOf: session.ModuleOf,
            storeyOf: id => Spatial.StoreyOf(model, id)?.Id,
            app: $"Zensaren {typeof(ProjectPackage).Assembly.GetName().Version}",
            product: session.Product.Id,
            modules: session.Catalog.Modules.Select(m => new PackageModule(m.Id, m.SchemaVersion)).ToList(),
            document: null,
            texts: session.Catalog.All<IPackageTexts>().SelectMany(s =>
                s.Texts(session.Model).Select(t => new ModuleText(t.Path, t.Text, s.Module))));

    /// <summary>Write the project as a .zensaren package, EXACTLY as it stands — nothing added,
    /// corrected, reshaped, or defaulted. The packager moves the model as loaded; it does not make it
    /// better on the way out. The version and host traceability are supplied by the caller.</summary>
    public static PackageWriteReport Write(Session session, Stream output, PackageVersions? versions = null,
        IssueFiles? issues = null, PackageForeign? foreign = null)
        => ZensarenPackage.Write(output, Build(session), versions, issues, foreign);

    /// <summary>Write a .zensaren package to a PATH, adding the product's own extension when it is missing.</summary>
    public static PackageWriteReport Write(Session session, string path, PackageVersions? versions = null,
        IssueFiles? issues = null, PackageForeign? foreign = null)
    {
        // The extension is appended only when the name ends in neither accepted extension; the
        // Thai locale also accepts and defaults to .kavibim. A path like "plan.ZENSAREN" is left
        // alone, since the check ignores case, while "plan.txt" becomes "plan.txt.zensaren".
        if (!path.EndsWith(".zensaren", StringComparison.OrdinalIgnoreCase)
            && !(ZaltanorLocale.Thai && path.EndsWith(".kavibim", StringComparison.OrdinalIgnoreCase)))
            path += ZaltanorLocale.Thai ? ".kavibim" : ".zensaren"; // the product's own file
        // The path overload packages the loaded model, exactly as the stream overload does; only
        // the destination differs.
        return ZensarenPackage.Write(path, Build(session), versions, issues, foreign);
    }
}
