/*
 * Checks the alignment rules that turn input into geometry: which problem a PI list reports, how a
 * curve radius is fitted to its two sides, and how PVI profiles are validated and converted to
 * vertical segments. It also covers how cant is evaluated inside its layer, how station text and
 * station equations behave, which exchange names segment types use, and how evaluation clamps at
 * the ends. Most cases call either a Problem method, which returns a message or null, or a Build
 * method, which throws instead.
 */
using Xunit;
using Zensaren.Alignments;
using Zensaren.Geometry;

namespace Zensaren.Tests.Alignments;

public class AlignmentRulesTests
{
    /// <summary>
    /// Turns the success or failure of PiAlignment.Build into a value, so each rule can be asserted
    /// in one line: null when it builds, otherwise the PiProblem carried by the
    /// PiAlignmentException.
    /// </summary>
    static PiProblem? ProblemOf(params AlignmentPi[] pis)
    {
        try { PiAlignment.Build(pis); return null; }
        catch (PiAlignmentException e) { return e.Problem; }
    }

    [Fact]
    public void PiAlignmentNamesWhatIsWrong()
    {
        Assert.Equal(PiProblem.TooFewPoints, ProblemOf(new AlignmentPi(0, 0)));
        Assert.Equal(PiProblem.Coincident, ProblemOf(new(0, 0), new(0, 0)));
        // A 90° turn at (100, 0) with no third value on that PI is reported as NoRadius.
        Assert.Equal(PiProblem.NoRadius, ProblemOf(new(0, 0), new(100, 0), new(100, 100)));
        Assert.Equal(PiProblem.SpiralsTooLong, ProblemOf(new(0, 0), new(100, 0, 50, 100, 100), new(100, 300)));
        // Taking the third value as the radius, each 90° turn needs 80 of tangent on either side.
        // 80 + 80 exceeds the 100-long side between the two turns, so the second curve overlaps
        // the first.
        Assert.Equal(PiProblem.OverlapsPrevious, ProblemOf(new(0, 0), new(100, 0, 80), new(100, 100, 80), new(200, 100)));
        // A 90° turn with radius 200 needs 200 of tangent after the PI, but the next side is only
        // 50 long.
        Assert.Equal(PiProblem.RunsPastNext, ProblemOf(new(0, 0), new(500, 0, 200), new(500, 50)));
        // A straight run through a point needs no radius.
        Assert.Null(PiAlignment.Problem([new(0, 0), new(50, 0), new(100, 0)]));
        // PIs are numbered from 1 in the message, and the turn angle is printed with one decimal.
        Assert.Equal("PI 2 turns by 90.0° but has no radius.", PiAlignment.Problem([new(0, 0), new(100, 0), new(100, 100)]));
    }

    [Fact]
    public void FitRadiusKeepsTheCurveOnItsSides()
    {
        // Sides of 100 and 80 with a 90° turn: tangent 0.95 · 40.
        Assert.Equal(38, PiAlignment.FitRadius(new(0, 0), new(100, 0), new(100, 80), 1000), 9);
        // A requested radius of 20 fits within both sides and comes back unchanged.
        Assert.Equal(20, PiAlignment.FitRadius(new(0, 0), new(100, 0), new(100, 80), 20), 9);
        // Collinear points make no turn, so the result is 0 whatever radius is requested.
        Assert.Equal(0, PiAlignment.FitRadius(new(0, 0), new(100, 0), new(200, 0), 20));
    }

    [Fact]
    public void ProfileProblemsAreReported()
    {
        Assert.Equal("A profile needs two points (PVIs) at least.", VerticalProfile.Problem([new(0, 0)]));
        // PVIs are numbered from 1, and two at the same station are rejected.
        Assert.Equal("PVIs 1 and 2 are at the same station.", VerticalProfile.Problem([new(0, 0), new(0, 1)]));
        // Curves of 60 at PVIs only 50 apart run into each other, and the message names both PVIs.
        Assert.Equal("The vertical curves at PVIs 2 and 3 overlap: shorten them.",
            VerticalProfile.Problem([new(0, 0), new(50, 1, 60), new(100, 0, 60), new(200, 0)]));
        // Build throws InvalidOperationException for input that Problem reports.
        Assert.Throws<InvalidOperationException>(() => VerticalProfile.Build([new(0, 0)]));
        // PVIs given out of order are sorted first.
        Assert.Null(VerticalProfile.Problem([new(100, 0), new(0, 0)]));
    }

    [Fact]
    public void PvisAndVerticalSegmentsConvertBothWays()
    {
        List<Pvi> pvis = [new(10, 10), new(110, 12, 40), new(210, 9, 60), new(330, 9)];
        // Four PVIs, two of them carrying curves, give five segments: the two curves plus a
        // gradient before, between and after them. Converting back yields the same PVI list.
        var segments = PiAlignment.VerticalFromPvis(pvis, 10);
        Assert.Equal(5, segments.Count);
        Assert.Equal(pvis, PiAlignment.PvisFromVertical(segments, 10));
        // A vertical arc has no PVI form.
        Assert.Null(PiAlignment.PvisFromVertical([new(VerticalType.ConstantGradient, 0, 10, 0, 0, 0), new(VerticalType.CircularArc, 10, 10, 0, 0, 0.1), new(VerticalType.ConstantGradient, 20, 10, 0.5, 0.1, 0.1)]));
    }

    [Fact]
    public void CantIsNullOutsideItsLayerAndFollowsTheShape()
    {
        var layer = new CantLayer(1.5, [new(CantType.HelmertCurve, 10, 40, 0, 0, 0, 0.1)]);
        // The segment starts at 10 and spans 40, so stations 5 and 51 fall outside it and give
        // null rather than zero.
        Assert.Null(Cant.Evaluate(layer, 5));
        Assert.Null(Cant.Evaluate(layer, 51));
        // Helmert: 2ξ² for the first half.
        Assert.Equal(0.0125, Cant.Evaluate(layer, 20)!.Value.CantRight, 12);
        Assert.Equal(0.1, Cant.Evaluate(layer, 50)!.Value.CantRight, 12);
        // The expected value is the end cant of 0.1 divided by the 1.5 given to the layer.
        Assert.Equal(0.1 / 1.5, Cant.AngleChangeAt(layer, 10), 12);
        // With RailHeadDistance at 0 the result is 0 instead of a division by zero.
        Assert.Equal(0, Cant.AngleChangeAt(layer with { RailHeadDistance = 0 }, 10));
    }

    [Fact]
    public void StationTextParsesAndFormats()
    {
        // ParseKm accepts an optional "km" prefix, a comma or dot decimal, spaces around the plus
        // and a leading sign. Text without a plus is read as metres.
        Assert.Equal(1432.5, Stationing.ParseKm("km 1+432,5"));
        Assert.Equal(-1432.5, Stationing.ParseKm("-1 + 432.5"));
        Assert.Equal(12.5, Stationing.ParseKm("12,5"));
        // The metres part must stay below 1000, and text that is not a station gives null.
        Assert.Null(Stationing.ParseKm("1+1000"));
        Assert.Null(Stationing.ParseKm("abc"));
        // Rounding to three decimals can carry: 999.9996 becomes 1000.000 and prints as 1+000,000,
        // while -0.0001 rounds to zero and loses its sign.
        Assert.Equal("1+000,000", Stationing.FormatKm(999.9996));
        Assert.Equal("0+000,000", Stationing.FormatKm(-0.0001));
        // The second argument sets the number of decimals, and a negative station keeps its sign
        // in front.
        Assert.Equal("-0+012,50", Stationing.FormatKm(-12.5, 2));
        // Whole kilometres are named "km n"; other referents use the k+mmm form without decimals.
        Assert.Equal("km 2", Stationing.ReferentName(2000));
        Assert.Equal("1+432", Stationing.ReferentName(1432));
    }

    [Fact]
    public void OverlappingEquationsGiveAStationTwice()
    {
        // Back at 200 is 1200; ahead goes back to 1150, so 1150..1200 occurs in both regions.
        var stationing = new Stationing(1000, 400, [new StationEquation(200, 0, 1150), new StationEquation(-5, 0, 0), new StationEquation(400, 0, 0)]);
        // Only the equation at 200 lies inside the 400-long stretch; those at -5 and 400 are
        // dropped.
        Assert.Single(stationing.Equations);
        // 1170 occurs at distance 170 in region 0 (1000 + 170) and at distance 220 in region 1
        // (1150 + 20 after the equation).
        Assert.Equal(new[] { (170.0, 0), (220.0, 1) }, stationing.Occurrences(1170));
        Assert.Equal(170, stationing.DistanceOf(1170));
        // The second argument chooses the region. Without it the first occurrence is returned, and
        // a station that never occurs gives null.
        Assert.Equal(220, stationing.DistanceOf(1170, 1));
        Assert.Null(stationing.DistanceOf(1500));
        var refs = stationing.Generate(100);
        // Referents fall every 100 of station: 1000 to 1200 before the equation, then 1200 at
        // distance 250 and 1300 at 350. 1400 would lie at 450, past the end. Only the station that
        // occurs twice gets a region.
        Assert.Equal(new[] { 1000.0, 1100, 1200, 1200, 1300 }, refs.Select(r => r.Station));
        Assert.Equal(new int?[] { null, null, 0, 1, null }, refs.Select(r => r.Region));
        Assert.Empty(stationing.Generate(0));
    }

    [Fact]
    public void SegmentTypesUseTheExchangeNames()
    {
        // Types map to upper-case exchange names; parsing ignores case and gives null for an
        // unknown name.
        Assert.Equal("VIENNESEBEND", SegmentTypes.Ifc(HorizontalType.VienneseBend));
        Assert.Equal(HorizontalType.CircularArc, SegmentTypes.Horizontal("circulararc"));
        Assert.Equal(VerticalType.ParabolicArc, SegmentTypes.Vertical("PARABOLICARC"));
        Assert.Equal(CantType.LinearTransition, SegmentTypes.Cant("LINEARTRANSITION"));
        Assert.Null(SegmentTypes.Horizontal("SPIRAL"));
        Assert.False(SegmentTypes.IsTransition(HorizontalType.CircularArc));
        Assert.True(SegmentTypes.IsTransition(HorizontalType.Cubic));
    }

    [Fact]
    public void EvaluationClampsAtTheEnds()
    {
        // A line from the origin heading along +Y, and a profile over stations 0 to 5 that starts
        // at 1 and rises 0.1 per unit.
        var alignment = new Alignment([new HorizontalSegment(HorizontalType.Line, new Vec2(0, 0), Math.PI / 2, 0, 0, 10)],
            [new VerticalSegment(VerticalType.ConstantGradient, 0, 5, 1, 0.1, 0.1)]);
        var past = alignment.Evaluate(12);
        // Station 12 lies past the line's end, so the position is clamped to Y = 10.
        Assert.Equal(10, past.Y, 12);
        // The profile covers only 0..5: beyond it there is no height.
        Assert.Null(past.Z);
        Assert.Equal(1.5, alignment.Evaluate(5).Z!.Value, 12);
        // A point 15 along +Y projects past the end: the station clamps to 10 and the distance, 5,
        // is measured from the end point.
        var beyond = alignment.StationOf(0, 15);
        Assert.Equal(10, beyond.S, 9);
        Assert.Equal(5, beyond.Distance, 9);
    }
}
