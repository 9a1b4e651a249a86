using Zensaren.Drawing.Views;

namespace Zensaren.Architecture.Schedules;

// 표의 한 줄: 레지스트리 필드(FromModel)거나 사용자 정의 분류기준(CustomRows)의 줄.
public sealed record ScheduleRow(string Id, string Label, Func<ScheduleEntry, string> Value,
    bool FromModel, bool Strong = false, string? Param = null);
