namespace Zensaren.RoofPanels;

/// <summary>
/// A fixing / accessory type (e.g. screw, sealant, closure strip).
/// </summary>
public sealed record FixingItem(
    string Code,            // e.g. "сheeks_selfdrill_10.5"
    string Name,            // human-readable, e.g. "Саморез 4.8×35 с шестигранной шапкой с 6-ребр. сверлом"
    string Unit,            // "шт" | "м" | "туба"
    string Rule,            // human-readable rule, e.g. "панели настила × 6"
    int Pack,               // items per package
    int RoundTo,            // round-up block size
    double PerM2,           // quantity per m² of panel area
    int EdgeSpacing,        // spacing for linear items
    double Reserve,         // reserve share
    string Note
);
