using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>What the viewer draws when it must decide what to leave out. An Attr on the Project,
/// so it travels with the file and is undone like any other; commands only.</summary>
public static class DisplayQuality
{
    /// <summary>The Attr on the Project.</summary>
    public const string Key = "displayQuality";

    /// <summary>The vocabulary.</summary>
    public static readonly string[] Values = ["fast", "balanced", "precise"];

    /// <summary>The quality a model asks, defaulted when it has none recorded or one mistyped.</summary>
    public static string Of(IModelView m)
    {
        string? quality = Spatial.Project(m)?.Str(Key);
        // Any recorded value outside Values, including a different letter case, reads as balanced,
        // so viewers never see an unknown quality.
        return quality is not null && Values.Contains(quality) ? quality : "balanced";
    }

    public static void Register(IModuleRegistry r)
    {
        r.Command("project.setDisplayQuality", "Display quality", static (ctx, a) =>
        {
            string? quality = (string?)a["quality"];
            // Validation is exact and case-sensitive, matching what Of accepts.
            if (quality is null || !Values.Contains(quality))
                throw new CommandException($"The display quality is one of {string.Join(", ", Values)}.");
            Entity project = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
            // The attributes are copied and the project replaced whole so the change goes through
            // the model's normal replace path and can be undone.
            JsonObject attrs = project.CloneAttrs();
            attrs[Key] = quality;
            ctx.Replace(project.With(attrs: attrs));
            // The command returns no payload.
            return null;
        });
    }
}
