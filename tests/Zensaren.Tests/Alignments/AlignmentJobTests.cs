/*
 * Tests the alignment code end to end: building horizontal geometry from PIs, mapping points to
 * station and offset, vertical profiles and cant, sampling, station equations, JSON round trips,
 * IFC curve checks and profiles fitted to ground. Most tests share LineAndArc, a 100 m straight
 * plus a quarter-circle arc of radius 50 stationed from 1000. The expected values are
 * hand-derived, so changing that fixture's numbers means reworking the assertions that depend on
 * them.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Alignments;
using Zensaren.Geometry;

namespace Zensaren.Tests.Alignments;

public class AlignmentJobTests
{
    /// <summary>A straight of 100 m along X, then a 90° left arc of radius 50, stationed from 1000.</summary>
    static Alignment LineAndArc(IReadOnlyList<VerticalSegment>? vertical = null, CantLayer? cant = null) => new(
    [
        new(HorizontalType.Line, new Vec2(0, 0), 0, 0, 0, 100),
        new(HorizontalType.CircularArc, new Vec2(100, 0), 0, 50, 50, 25 * Math.PI),
    ], vertical, cant, 1000);

    [Fact]
    public void PisWithCurvesBuildATangentContinuousAlignment()
    {
        // The second PI takes radius 100 with spirals of 30 and 40; the third takes radius 80 and
        // no spirals.
        List<AlignmentPi> pis = [new(0, 0), new(200, 0, 100, 30, 40), new(300, 150, 80), new(500, 150)];
        var built = PiAlignment.Build(pis);
        var alignment = new Alignment(built.ToSegments());

        var end = alignment.Evaluate(alignment.Length);
        Assert.Equal(500, end.X, 6);
        Assert.Equal(150, end.Y, 6);
        // Spirals remove (in + out) / 2R of the deflection from the arc.
        var arc = built.Segments.First(s => s.Kind == PiSegmentKind.Arc);
        // The deflection at the second PI is atan2(150, 100), so the arc is 100·atan2(150, 100) −
        // (30 + 40)/2.
        Assert.Equal(100 * Math.Atan2(150, 100) - 35, arc.Length, 6);
        // Only curvature steps (no spirals at the second PI) remain: no gap, no kink.
        Assert.All(Continuity.Check(alignment), d => Assert.Equal(ContinuityKind.G2, d.Kind));
        // Heading runs along (100, 150) into the third PI and leaves along +X, a clockwise turn,
        // so Turn is −1.
        Assert.Equal(-1, built.Segments.Single(s => s.Pi == 2 && s.Kind == PiSegmentKind.Arc).Turn);
    }

    [Fact]
    public void StationOfPointGivesDistanceAlongAndLeftOffset()
    {
        var prepared = PreparedAlignment.Of(LineAndArc());

        // Offsets are positive to the left, so a point 3 m below the X-axis straight gets −3 and
        // station 1000 + 50.
        var onLine = prepared.StationOf(new Vec2(50, -3));
        Assert.Equal(50, onLine.S, 6);
        Assert.Equal(1050, onLine.Station, 6);
        Assert.Equal(-3, onLine.Offset, 6);

        // 40 m from the arc's centre (100, 50), an eighth of a turn in: 10 m left of the arc.
        var q = new Vec2(100 + 40 * Math.Sin(Math.PI / 4), 50 - 40 * Math.Cos(Math.PI / 4));
        var onArc = prepared.StationOf(q);
        // An eighth of a turn on radius 50 adds 50·π/4 = 12.5π to the 100 m straight.
        Assert.Equal(100 + 12.5 * Math.PI, onArc.S, 6);
        // The point lies 40 m from the centre, inside the left-turning arc, so it sits 50 − 40 =
        // 10 m to the left.
        Assert.Equal(10, onArc.Offset, 6);
        Assert.Equal(1, onArc.Segment);
    }

    [Fact]
    public void ProfileGivesElevationAtStation()
    {
        List<Pvi> pvis = [new(1000, 10), new(1100, 12, 40), new(1200, 9)];
        // At the PVI the parabola sits (g2 − g1)·L/8 off the grades.
        Assert.Equal(11.75, VerticalProfile.Build(pvis).ElevationAt(1100), 9);
        // The curve spans 1080 to 1120, so 1050 stays on the first grade: 10 + 0.02·50.
        Assert.Equal(11, VerticalProfile.Build(pvis).ElevationAt(1050), 9);

        var alignment = LineAndArc(PiAlignment.VerticalFromPvis(pvis, 1000));
        Assert.Equal(11.75, alignment.EvaluateAtStation(1100).Z!.Value, 9);
        // At the PVI of a parabola the gradient is the mean of the two grades, (0.02 − 0.03)/2.
        Assert.Equal(-0.005, alignment.EvaluateAtStation(1100).Gradient!.Value, 9);
        Assert.Equal(10.4, alignment.EvaluateAtStation(1020).Z!.Value, 9);
    }

    [Fact]
    public void CantGivesRailHeightsAndBankAngle()
    {
        var cant = new CantLayer(1.5, [new(CantType.LinearTransition, 0, 50, 0, 0, 0, 0.15), new(CantType.ConstantCant, 50, 100, 0, null, 0.15, null)]);
        // Halfway along the 0-to-0.15 linear transition the right rail sits at 0.075.
        var p = LineAndArc(cant: cant).Evaluate(25).Cant!.Value;
        Assert.Equal(0.075, p.CantRight, 12);
        Assert.Equal(0.075, p.Superelevation, 12);
        // The bank angle is asin(0.075 / 1.5) for the 1.5 gauge.
        Assert.Equal(Math.Asin(0.05), p.Angle, 12);
        // The constant segment starts at 50 and runs 100, so 120 is inside it at 0.15.
        Assert.Equal(0.15, LineAndArc(cant: cant).Evaluate(120).Superelevation!.Value, 12);
    }

    [Fact]
    public void SamplingHoldsTheChordInPlanAndProfileWithinTheRange()
    {
        var flat = LineAndArc().Prepared();
        var run = flat.SampleStations(new(ChordTol: 0.005, MaxStep: 20, AlongFrom: 50, AlongTo: 150));
        Assert.Equal(50, run[0], 9);
        Assert.Equal(150, run[^1], 9);
        // The start of the arc at 100 must be a sample, so the chord never straddles the change in
        // curvature.
        Assert.Contains(100, run);
        // On the arc the sagitta k·L²/8 of each step stays within the chord tolerance.
        Assert.All(run.Zip(run.Skip(1)).Where(x => x.First >= 100), x => Assert.True((x.Second - x.First) * (x.Second - x.First) / 50 / 8 <= 0.005 + 1e-9));

        // A sag curve on the straight: a tighter vertical tolerance samples it more finely.
        var sag = LineAndArc(PiAlignment.VerticalFromPvis([new(0, 10), new(50, 9, 80), new(100, 10)])).Prepared();
        int Count(double vertical) => sag.SampleStations(new(ChordTol: 0.005, AlongTo: 100, Vertical: vertical)).Count;
        Assert.True(Count(0.0001) > Count(0.01));
    }

    [Fact]
    public void EquationsRestartTheChainage()
    {
        var alignment = LineAndArc() with { Equations = [new StationEquation(60, 0, 1500)] };
        // Station 1110 is 110 along, 50 past the equation at 60, so the chainage restarts from
        // 1500 and reads 1550.
        Assert.Equal("1+550,000", alignment.Km(1110));
        // At 40 along, short of the equation, the original chainage from 1000 still applies.
        Assert.Equal("1+040,000", alignment.Km(1040));
        var rows = alignment.Stationing.Equations;
        Assert.Equal(1060, rows[0].Back, 9);
        Assert.Equal(110, alignment.Stationing.DistanceOf(1550)!.Value, 9);
    }

    [Fact]
    public void HorizontalJsonRoundTrips()
    {
        var segments = LineAndArc().Horizontal;
        var json = AlignmentJson.Horizontal(segments);
        // The type is written as an upper-case name string.
        Assert.Equal("CIRCULARARC", (string?)json[1]!["type"]);
        var back = AlignmentJson.ReadHorizontal(JsonNode.Parse(json.ToJsonString()));
        Assert.True(segments.SequenceEqual(back!));
    }

    [Fact]
    public void IfcCurvesFollowTheAlignment()
    {
        // Segments after the first carry default starts and zero direction, and
        // Chaining.Horizontal is given them in that form.
        List<HorizontalSegment> h =
        [
            new(HorizontalType.Line, new Vec2(0, 0), 0, 0, 0, 50),
            new(HorizontalType.Clothoid, default, 0, 0, 100, 40),
            new(HorizontalType.HelmertCurve, default, 0, 100, -200, 60),
            new(HorizontalType.SineCurve, default, 0, -200, 0, 60),
            new(HorizontalType.BlossCurve, default, 0, 0, 300, 60),
            new(HorizontalType.CircularArc, default, 0, 300, 300, 60),
        ];
        List<VerticalSegment> v =
        [
            new(VerticalType.ConstantGradient, 0, 100, 5, 0.01, 0.01),
            new(VerticalType.CircularArc, 100, 100, 0, 0.01, -0.02),
            new(VerticalType.ParabolicArc, 200, 100, 0, -0.02, 0.01),
            new(VerticalType.ConstantGradient, 300, 30, 0, 0.01, 0.01),
        ];
        var cant = new CantLayer(1.5, [new(CantType.ConstantCant, 0, 150, 0, null, 0, null), new(CantType.BlossCurve, 150, 60, 0, 0, 0, 0.1), new(CantType.CosineCurve, 210, 60, 0, 0, 0.1, 0),
            new(CantType.SineCurve, 270, 60, 0, 0.05, 0, -0.05)]);
        var alignment = new Alignment(Chaining.Horizontal(h), Chaining.Vertical(v), cant);

        var curves = IfcCurves.Of(alignment);
        var checks = IfcCurves.Check(alignment, curves, 20);
        Assert.Equal(new[] { "horizontal", "vertical", "cant" }, checks.Select(c => c.Layer));
        // Each layer must be sampled at least once, with its largest deviation below 1e-6.
        Assert.All(checks, c => Assert.True(c.Points > 0 && c.Max < 1e-6, $"{c.Layer}: {c.Max} at {c.DistanceAlong}"));
    }

    [Fact]
    public void ProfileFromGroundKeepsTheKinks()
    {
        // The ground rises at 0.02 to 12 at station 100, then falls at 0.01, so the only kink is
        // at 100.
        var pvis = VerticalProfile.FromGround(0, 200, s => s < 100 ? 10 + 0.02 * s : 12 - 0.01 * (s - 100), 0);
        Assert.Equal(new[] { 0.0, 100, 200 }, pvis.Select(p => p.Station));
        Assert.Equal(new[] { 10.0, 12, 11 }, pvis.Select(p => p.Elevation));
        // The fitted PVI at the kink carries a vertical curve length of 80.
        Assert.Equal(80, pvis[1].Length);
        Assert.Null(VerticalProfile.Problem(pvis));
        // Without two ground heights the profile is flat at the fallback.
        Assert.Equal(new[] { 7.0, 7 }, VerticalProfile.FromGround(0, 50, _ => null, 7).Select(p => p.Elevation));
    }
}
