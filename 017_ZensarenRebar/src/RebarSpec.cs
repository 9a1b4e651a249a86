using Zensaren.Geometry;

namespace Zensaren.Rebar;

/// 철근 1본의 명세. 형상(경로)과 규격을 분리한 데이터 모델.
public sealed record RebarSpec(
    string Shape,                                 // 형상 이름
    IReadOnlyDictionary<string, double> Params,   // 형상별 치수(빈 값은 기본값으로 보충)
    IReadOnlyList<Vec2> Vertices,                 // 경로 정점
    double Diameter,                              // D
    Hook? Start = null,
    Hook? End = null,
    // 배치
    double Rotation = 0,
    bool MirrorX = false,
    bool MirrorY = false,
    // 선택: 굴곡부 반지름 오버라이드
    double? BendRadius = null)
{
    /// 파라미터 조회: 명시값 없으면 형상 정의의 기본값.
    public double this[string key] =>
        Params.TryGetValue(key, out var v) ? v :
        RebarShapes.Def(Shape).Params.FirstOrDefault(p => p.Key == key)?.Default ?? 0;
}
