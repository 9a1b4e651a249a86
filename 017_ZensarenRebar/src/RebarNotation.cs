/*
 * Defines the reinforcement notation as one static domain built from three parts. The first is a
 * list of keys, each with a label, a default spelling, the placeholders that spelling names and a
 * kind. The second is a set of presets that respell some of those keys by name. The third is a
 * table of sample values for the placeholders. Register hands that domain to the module registry
 * as a service, and Default builds a notation from the same instance.
 */
namespace Zensaren.Rebar;

using Zensaren.Platform;

/// <summary>
/// Rebar's notation: one domain carrying the signs a reinforcement mark is
/// written with, and the schedule's words. Each preset keeps the default
/// spelling under the same keys and renders with its country's: Ø6,
/// 12 Ø 10 c/c 200, 12 @200 — one schedule, one rebar, and the preset
/// decides the spelling.
/// </summary>
public static class RebarNotation
{
    /// <summary>
    /// The identifier passed as the domain's first constructor argument, shared with anything that
    /// looks the domain up by id.
    /// </summary>
    public const string Id = "rebar";

    /// <summary>
    /// Reading Domain here runs the class's static initialisers first, so the registry always
    /// receives the fully built domain.
    /// </summary>
    public static void Register(IModuleRegistry r) => r.Service(Domain);

    /// <summary>
    /// In each key, the fourth argument lists the placeholders its spelling names. "symbol" is a
    /// key of its own, so "diameter", "heading.diameter" and "schedule.differs" all name it. Every
    /// other placeholder draws from the sample table at the end. Each preset dictionary lists only
    /// the keys it respells, and "ro" lists none. The uk and us presets change "symbol" and also
    /// respell both keys whose default text has "{symbol}" as a word, "heading.diameter" and
    /// "schedule.differs". The th preset leaves "symbol" as Ø and changes "step" and the schedule's
    /// words.
    /// </summary>
    public static readonly NotationDomain Domain = new(Id, "Reinforcement",
        [
            // The signs and numbers a mark is written with; a preset swaps
            // the symbol, the diameter's layout, the spacing's join.
            new NotationKey("symbol", "Diameter symbol", "Ø", Array.Empty<string>(), "symbol"),
            new NotationKey("diameter", "Diameter", "{symbol}{d}", ["symbol", "d"], "template"),
            new NotationKey("count", "Count", "{count}", ["count"], "template"),
            new NotationKey("step", "Spacing", "/{step}", ["step"], "template"),
            new NotationKey("length", "Length", "L={length}", ["length"], "template"),
            new NotationKey("steel", "Steel grade", "{steel}", ["steel"], "template"),
            // The schedule's words: its title, its headings, and the note
            // set against a mark an element's bars differ from.
            new NotationKey("schedule.title", "Schedule title", "Bar bending schedule", Array.Empty<string>(), "template"),
            new NotationKey("heading.partition", "Heading: partition", "Partition", Array.Empty<string>(), "template"),
            new NotationKey("heading.mark", "Heading: mark", "Mark", Array.Empty<string>(), "template"),
            new NotationKey("heading.diameter", "Heading: diameter", "{symbol} (mm)", ["symbol"], "template"),
            new NotationKey("heading.shape", "Heading: shape", "Shape", Array.Empty<string>(), "template"),
            new NotationKey("heading.count", "Heading: number", "No.", Array.Empty<string>(), "template"),
            new NotationKey("heading.length", "Heading: length", "Length (m)", Array.Empty<string>(), "template"),
            new NotationKey("heading.total", "Heading: total length", "Total (m)", Array.Empty<string>(), "template"),
            new NotationKey("heading.mass", "Heading: mass", "Mass (kg)", Array.Empty<string>(), "template"),
            new NotationKey("heading.note", "Heading: note", "Note", Array.Empty<string>(), "template"),
            new NotationKey("schedule.total", "Total row", "Total", Array.Empty<string>(), "template"),
            new NotationKey("schedule.differs", "Note: a mark that differs", "{symbol} or length differs", ["symbol"], "template"),
            // The note when a deletion takes bars with their host.
            new NotationKey("log.followed", "Note: bars deleted with their host", "Bars were deleted with their host.", Array.Empty<string>(), "template"),
        ],
        [
            new NotationPreset("ro", "Romania, Eurocode (Zensaren's)", "SR EN 1992-1-1, Romanian practice",
                new Dictionary<string, string>()),
            new NotationPreset("uk", "United Kingdom", "BS 8666 (H for high-yield bars, the spacing after a dash)",
                new Dictionary<string, string>
                {
                    ["symbol"] = "H",
                    ["step"] = "-{step}",
                    ["heading.mark"] = "Bar mark",
                    ["heading.diameter"] = "Size (mm)",
                    ["heading.count"] = "No. of bars",
                    ["schedule.differs"] = "Size or length differs",
                }),
            new NotationPreset("us", "United States", "ACI 318, ASTM A615M metric bar sizes (#13 for 13 mm)",
                new Dictionary<string, string>
                {
                    ["symbol"] = "#",
                    ["diameter"] = " {symbol}{d}",
                    ["step"] = " @ {step}",
                    ["heading.diameter"] = "Bar size",
                    ["heading.count"] = "Qty",
                    ["heading.mass"] = "Weight (kg)",
                    ["schedule.differs"] = "Size or length differs",
                }),
            new NotationPreset("cc", "Spacing centre to centre", "12 Ø 10 c/c 200",
                new Dictionary<string, string> { ["diameter"] = " {symbol} {d}", ["step"] = " c/c {step}" }),
            new NotationPreset("th", "Thailand", "Thai practice: Ø or DB/RB before the size, the spacing after @",
                new Dictionary<string, string>
                {
                    ["step"] = "@{step}",
                    ["schedule.title"] = "ตารางถอดเหล็กเสริม",
                    ["heading.partition"] = "กลุ่ม",
                    ["heading.mark"] = "หมายเลข",
                    ["heading.diameter"] = "ขนาด (มม.)",
                    ["heading.shape"] = "รูปทรง",
                    ["heading.count"] = "จำนวน",
                    ["heading.length"] = "ความยาว (ม.)",
                    ["heading.total"] = "ยาวรวม (ม.)",
                    ["heading.mass"] = "น้ำหนัก (กก.)",
                    ["heading.note"] = "หมายเหตุ",
                    ["schedule.total"] = "รวม",
                    ["schedule.differs"] = "ขนาดหรือความยาวต่างกัน",
                }),
        ],
        new Dictionary<string, string>
        {
            ["d"] = "12",
            ["count"] = "4",
            ["step"] = "150",
            ["length"] = "2500",
            ["steel"] = "SD40",
        });

    /// <summary>
    /// Static field initialisers run in textual order, so this must stay below Domain. If it were
    /// placed above, it would read Domain while that field is still null.
    /// </summary>
    public static readonly Notation Default = Notation.Default(Domain);
}
