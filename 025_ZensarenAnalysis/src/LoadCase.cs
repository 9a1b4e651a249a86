using System.Collections.Generic;
using System.Linq;

namespace Zensaren.Analysis;

/// <summary>One load case as far as combination building goes: identity, what it
/// derives into, exclusivity, and factors.</summary>
/// <param name="Category">ψ category, e.g. "snow" or "wind".</param>
/// <param name="OwnPsi">ψ override from the source; null means it is looked up further.</param>
public sealed record LoadCase(
    string Id, string Code, string Name,
    string ActionType, string ActionSource, bool SelfWeight,
    IReadOnlyList<string> Derives,
    string Category,
    Psi? OwnPsi)
{
    // Exclusive family of the case: snow or wind, otherwise none.

    public string? Exclusive =>
        Takes("snow") ? "snow" : Takes("wind") ? "wind" : null;

    // Action classification (Eurocode terms): ActionType=PERMANENT_G / VARIABLE_Q,
    // ActionSource=WIND_W for the wind family; Category mirrors it for sources that don't say.
    public bool Permanent => ActionType == "PERMANENT_G";
    /// <summary>
    /// An ActionType other than these two strings makes both Permanent and Variable false.
    /// </summary>
    public bool Variable => ActionType == "VARIABLE_Q";
    /// <summary>
    /// Either field alone marks wind, so a case can be Wind while Exclusive is null because it does
    /// not derive "wind".
    /// </summary>
    public bool Wind => ActionSource == "WIND_W" || Category == "wind";

    /// <summary>
    /// Exact, case-sensitive match against Derives.
    /// </summary>
    public bool Takes(string derived) => Derives.Contains(derived);

    public string? WindDirection { get; init; }
    public string? RoofCpe { get; init; }

    /// <summary>Precedence: source's own ψ, then the given ψ, then the set's ψ,
    /// then the table by category, then the fallback.</summary>
    public Psi GivenPsi { get; init; }
    public Psi SetPsi { get; init; }
    /// <summary>
    /// The first non-null value wins, so an own ψ always overrides given and set values, and
    /// Fallback applies only when the category has no table entry.
    /// </summary>
    public Psi Psi => OwnPsi ?? GivenPsi ?? SetPsi
        ?? Categories.TableOf(Category) ?? Categories.Fallback;
}
