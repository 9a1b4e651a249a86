/*
 * Adapts a LibraryFile.Spec and two supplied functions to ILibraryFormat: Spec returns the stored
 * spec, while Preview and Import hand their arguments unchanged to the preview and import
 * functions given at construction and return whatever those return.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Platform;

/// <summary>A library file format: its [LibraryFile.Spec] together with the
/// functions that preview and import a file of that kind.</summary>
public sealed class LibraryFormat : ILibraryFormat
{
    LibraryFile.Spec spec;
    System.Func<IQueryContext, string, System.Collections.Generic.IReadOnlyList<LibraryMerge.Row>> preview;
    System.Func<ICommandContext, string, System.Text.Json.Nodes.JsonObject, string, System.Text.Json.Nodes.JsonObject> import;
    /// <summary>
    /// The functions are stored as given and not checked, so a null one fails only when Preview or
    /// Import is called.
    /// </summary>
    public LibraryFormat(LibraryFile.Spec spec, System.Func<IQueryContext, string, System.Collections.Generic.IReadOnlyList<LibraryMerge.Row>> preview, System.Func<ICommandContext, string, System.Text.Json.Nodes.JsonObject, string, System.Text.Json.Nodes.JsonObject> import)
        => (this.spec, this.preview, this.import) = (spec, preview, import);
    public LibraryFile.Spec Spec => spec;
    public System.Collections.Generic.IReadOnlyList<LibraryMerge.Row> Preview(IQueryContext q, string text) => preview(q, text);
    /// <summary>
    /// The choices and all arguments pass straight through; how they are used is left to the import
    /// function.
    /// </summary>
    public System.Text.Json.Nodes.JsonObject Import(ICommandContext ctx, string text, System.Text.Json.Nodes.JsonObject choices, string all) => import(ctx, text, choices, all);
}
