using Zensaren.Model;

namespace Zensaren.Platform;

/// A change to a kind of element made of a <b>driven list</b> rather than of its own — beams
/// following their spine. The command that asked for it names <b>what it is doing to what</b>,
/// which is what this is; the kind that drives the element <b>decomposes</b> it.
public sealed record DrivenEdit(
    string Command,
    IReadOnlyList<string> Ids,
    System.Text.Json.Nodes.JsonObject Args)
{
    /// <summary>
    /// Defaults to empty rather than null, so readers can enumerate it without a check.
    /// </summary>
    public IReadOnlyList<string> Storeys { get; init; } = [];

    /// The transformation the edit applies.
    public Placement2D? Transform { get; init; }

    /// How high the horizon the edit applies from sits. `0` puts it at the datum it is drawn with.
    public double Up { get; init; }

    /// <c>true</c> means <i>duplicate, leaving the <see cref="Ids"/> as they are</i>;
    /// <c>false</c> means the element with the id given is changed.
    public bool Copy { get; init; }
}

/// What came back from the driven elements asked about an edit. <see cref="Handled"/> is what they
/// answered for, so the core leaves those ids alone; <see cref="Made"/> is what they added.
public sealed class DrivenOutcome
{
    /// <summary>
    /// Ids that a service took over. Driven.Before skips them for every later service and
    /// Driven.Rest removes them from the core's list.
    /// </summary>
    public HashSet<string> Handled { get; } = [];
    /// <summary>
    /// Ids created by the services, in the order they were added.
    /// </summary>
    public List<string> Made { get; } = [];
}

/// <summary>
/// A feature that owns one kind of driven element (spine-driven timber — <c>IfcBeam</c>,
/// joists, roof trusses). Found through the context's services: the shell asks each one about
/// an edit and does not need to know the driven element's class — asking is the extension point.
/// The service, when it drives an element it was asked about, changes it and records in the
/// <see cref="DrivenOutcome"/> what it handled and what it made.
/// </summary>
public interface IDrivenElements
{
    /// Whether <paramref name="e"/> is made of a list of its own, and so takes its commands over
    /// from this service before they reach anything else.
    bool Drives(IModelView m, Entity e);

    /// Do what the command was asked, on the driven elements that answer for it, and record what
    /// was done.
    void Before(ICommandContext ctx, DrivenEdit edit, DrivenOutcome outcome);

    /// After the edit: found what only the committed edit shows (e.g. a nested driven list's
    /// <c>OnSupport</c> reference, where the engine id was only assigned at commit). Default
    /// none.
    public void After(ICommandContext ctx, IEdit edit, string command) { }
}

/// Finds the services and runs them. One place, so no command knows any driven element's kind
/// and no kind service is ever left out.
public static class Driven
{
    /// The empty outcome, for when there is no service or no id.
    static readonly DrivenOutcome Nothing = new();

    /// Let the services that drive elements answer a command before the core does. Each service is
    /// offered only the ids it drives and no earlier service handled; with no services this does nothing.
    public static DrivenOutcome Before(ICommandContext ctx, DrivenEdit edit)
    {
        // Services are asked in the order the context returns them. An earlier service that
        // handles an id keeps it from every later one.
        var all = ctx.Services.All<IDrivenElements>();
        // This returns the shared empty instance. Callers must not add to its sets, or the entries
        // would leak into every later empty result.
        if (all.Count == 0 || edit.Ids.Count == 0) return Nothing;
        // A fresh outcome is made per call, so handled ids from one edit never carry into another.
        var o = new DrivenOutcome();
        foreach (var s in all)
        {
            // Distinct: a repeated id would be asked (and handled) twice.
            var ours = edit.Ids.Distinct().Where(id => !o.Handled.Contains(id)
                && ctx.Model.Get(id) is { } e && s.Drives(ctx.Model, e)).ToList();
            // Each service gets a copy of the edit narrowed to its own ids, and the caller's edit
            // is left unchanged. The outcome is shared, so what one service records is seen while
            // filtering for the next. Ids that no longer resolve in the model are offered to no
            // service.
            if (ours.Count > 0) s.Before(ctx, edit with { Ids = ours }, o);
        }
        return o;
    }

    /// What the services did not handle, of what the user asked.
    public static List<string> Rest(IEnumerable<string> ids, DrivenOutcome outcome) =>
        outcome.Handled.Count == 0 ? [.. ids] : [.. ids.Where(x => !outcome.Handled.Contains(x))];

    /// Let the services see what committed (e.g. record an attribute a nested edit could only
    /// know after assigning an engine id).
    public static void After(ICommandContext ctx, IEdit edit, string command)
    {
        // Every service is called, whether or not its Before handled anything for this edit.
        foreach (var s in ctx.Services.All<IDrivenElements>()) s.After(ctx, edit, command);
    }
}
