/*
 * Builds a ScheduleTable from an entity's JSON attributes: Of reads rows, custom rows, cells, sort
 * and a lintel flag in one pass.
 */
using Zensaren.Model;

namespace Zensaren.Architecture.Schedules;

// 표의 필드 의미를 한 곳에 담는다(실행 기록의 "rows/cells/…" 문자열을 펼쳐 알아내는 대신).
public sealed record ScheduleTable(IReadOnlyList<string> Rows,
    IReadOnlyList<(string Id, string Label)> CustomRows,
    IReadOnlyDictionary<string, Dictionary<string, string>> Cells, string Sort,
    bool? Lintel = null) {
    public static ScheduleTable Of(Entity schedule) {
        // A missing or non-array rows attribute gives null, and null items are dropped.
        List<string>? rows = schedule.Attrs["rows"] is System.Text.Json.Nodes.JsonArray ra
            ? [.. ra.Select(x => (string?)x).OfType<string>()] : null;
        // Custom rows without an id are skipped, and a missing label becomes an empty string.
        List<(string, string)> cr = schedule.Attrs["customRows"] is System.Text.Json.Nodes.JsonArray ca
            ? [.. ca.OfType<System.Text.Json.Nodes.JsonObject>().Where(o => (string?)o["id"] != null)
                .Select(o => ((string)o["id"]!, (string?)o["label"] ?? ""))] : [];
        var cells = new Dictionary<string, Dictionary<string, string>>();
        // Only scalar values are kept, keyed by the outer then inner JSON key; nested objects and
        // arrays are ignored.
        if (schedule.Attrs["cells"] is System.Text.Json.Nodes.JsonObject co)
            foreach (var (eid, node) in co)
                if (node is System.Text.Json.Nodes.JsonObject cm)
                    cells[eid] = cm.Where(x => x.Value is System.Text.Json.Nodes.JsonValue)
                        .ToDictionary(x => x.Key, x => x.Value!.ToString());
        // Lintel is true only when kind is exactly "lintel", otherwise false, never null.
        return new ScheduleTable(rows!, cr, cells, schedule.Str("sort"), schedule.Str("kind") == "lintel");
    }
}
