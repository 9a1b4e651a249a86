namespace Zensaren.Analysis;

using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

/// <summary>
/// The model's analysis options — the <c>analysisOptions</c> key of the project's attributes:
/// which shells to mesh, how fine the mesh, whether second-order and imperfections. The
/// mesh size is a length in metres.
/// </summary>
public sealed record AnalysisSettings(string Shells = "both", double MeshSize = AnalysisSettings.DefaultMesh,
    bool SecondOrder = false, bool Imperfections = false)
{
    /// <summary>The key the settings rest under, on the project.</summary>
    public const string Key = "analysisOptions";

    /// <summary>The mesh size when none is said.</summary>
    public const double DefaultMesh = 0.5;

    /// <summary>The finest the mesh is allowed.</summary>
    public const double MinMesh = 0.05;

    /// <summary>The coarsest the mesh is allowed.</summary>
    public const double MaxMesh = 5.0;

    /// <summary>The divisions per side, as the settings report them.</summary>
    public const int PerSide = 4;

    /// <summary>The shells that may be said.</summary>
    public static readonly string[] ShellChoices = { "both", "slabs", "walls", "none" };

    /// <summary>Whether the imperfections are said on the project, rather than defaulted.</summary>
    public bool ImperfectionsSaid { get; init; }

    /// <summary>The settings the model holds, or the defaults where it holds none.</summary>
    public static AnalysisSettings Of(IModelView m)
    {
        var o = Spatial.Project(m)?.Attrs[Key] as JsonObject;
        if (o == null) return new();
        // A missing or unknown shell choice reads as both, so meshing never sees a value outside
        // the four choices.
        var shells = (string?)o["shells"] is { } s && ShellChoices.Contains(s) ? s : "both";
        // A size that is missing, not finite or outside 0.05 to 5 metres falls back to 0.5, so a
        // stored 10 reads as 0.5.
        var mesh = Model.Json.Number(o["meshSize"]) is { } n && double.IsFinite(n) && n is >= MinMesh and <= MaxMesh ? n : DefaultMesh;
        var so = o["secondOrder"] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
        var imp = o["imperfections"] is JsonValue w && w.TryGetValue<bool>(out var c) && c;
        // This is true for any JSON value under the key, even one that is not a boolean and reads
        // as false.
        return new(shells, mesh, so, imp) { ImperfectionsSaid = o["imperfections"] is JsonValue };
    }

    /// <summary>Whether slab shells are meshed.</summary>
    public bool Slabs => Shells is "both" or "slabs";

    /// <summary>Whether wall shells are meshed.</summary>
    public bool Walls => Shells is "both" or "walls";

    /// <summary>The whole, as the command reports it: every field, the defaults beside.</summary>
    public JsonObject ToJson() => new()
    {
        ["shells"] = Shells, ["meshSize"] = MeshSize, ["perSide"] = PerSide,
        ["secondOrder"] = SecondOrder, ["imperfections"] = Imperfections,
        ["default"] = new JsonObject { ["shells"] = "both", ["meshSize"] = DefaultMesh, ["secondOrder"] = false, ["imperfections"] = false },
    };

    /// <summary>Writes the options the arguments say; a null removes one, the rest stay as they were.</summary>
    public static void Write(ICommandContext ctx, JsonObject a)
    {
        // At least one of the four options must be named; a null counts, since it clears that
        // option.
        if (!a.ContainsKey("shells") && !a.ContainsKey("meshSize") && !a.ContainsKey("secondOrder") && !a.ContainsKey("imperfections"))
            throw new CommandException("Say the shells, the mesh size, second order, the imperfections or some of them.");
        var p = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
        var attrs = p.CloneAttrs();
        // The stored object is deep-cloned so the edits touch a copy and the project changes only
        // through the replace below.
        var o = attrs[Key] as JsonObject is { } had ? (JsonObject)had.DeepClone() : new();
        if (a.ContainsKey("shells"))
        {
            // A null clears only this option, leaving the others as stored.
            if (a["shells"] is null) o.Remove("shells");
            else if ((string?)a["shells"] is { } s && ShellChoices.Contains(s)) o["shells"] = s;
            else throw new CommandException("The shells are one of " + string.Join(", ", ShellChoices) + ".");
        }
        if (a.ContainsKey("meshSize"))
        {
            if (a["meshSize"] is null) o.Remove("meshSize");
            else if (Model.Json.Number(a["meshSize"]) is { } n && double.IsFinite(n) && n is >= MinMesh and <= MaxMesh) o["meshSize"] = n;
            else throw new CommandException($"The mesh size is a length in metres from {MinMesh.ToString(CultureInfo.InvariantCulture)} to {MaxMesh.ToString(CultureInfo.InvariantCulture)}.");
        }
        if (a.ContainsKey("secondOrder"))
        {
            if (a["secondOrder"] is null) o.Remove("secondOrder");
            else if (a["secondOrder"] is JsonValue se && se.TryGetValue<bool>(out var b))
            {
                if (b)
                {
                    o["secondOrder"] = true;
                    // Second order turns the imperfections on too, unless they are said already.
                    if (!a.ContainsKey("imperfections") && !o.ContainsKey("imperfections")) o["imperfections"] = true;
                }
                else o.Remove("secondOrder");
            }
            else throw new CommandException("Second order is true or false.");
        }
        if (a.ContainsKey("imperfections"))
        {
            if (a["imperfections"] is null) o.Remove("imperfections");
            else if (a["imperfections"] is JsonValue i && i.TryGetValue<bool>(out var b)) o["imperfections"] = b;
            else throw new CommandException("The imperfections are true or false.");
        }
        // An options object left empty is dropped from the attributes, so a project with every
        // option cleared carries no key at all.
        attrs.Remove(Key);
        if (o.Count > 0) attrs[Key] = o;
        ctx.Replace(p.With(null, attrs, null));
    }
}
