/*
 * Works out the riser count and height for a stair of a given floor height, picks a tread depth,
 * and lays the stair out in plan as flights, landings and winder cells, each placed at the height
 * it sits at. Resolve fixes the riser count, riser height and tread for every shape. It then hands
 * round stairs to ResolveRound and split stairs to ResolveSplit, and builds straight, L and U
 * layouts itself. Winder cells come from Fan, which cuts an outer polyline into equal lengths
 * through Along and AlongDist. Each route ends by adding rule checks, built inline or by Checks,
 * to the Resolved result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Zensaren.Geometry;

namespace Zensaren.Architecture.Stairs
{
    /// <summary>
    /// Counts risers against a floor height and solves tread/width/landing geometry per shape,
    /// appending validation checks. Every route flows through here.
    /// </summary>
    public static class StairSolver
    {
        /// <summary>
        /// Upper limit on the riser count, applied after every way of choosing it, including an
        /// explicit riser count.
        /// </summary>
        public const int MaxRisers = 400;

        public static Resolved Resolve(StairSpec spec, double height, StairInputs inputs = null,
            bool turnLeft = true)
        {
            // With no inputs every override is null, so all values come from the spec.
            inputs ??= new StairInputs(null, null, null, null, null, null, null, null, null, null, null);
            var r = spec.Rules;
            double b = inputs.Width ?? spec.Width;
            // The landing length falls back to the stair width when the spec gives none.
            double L = inputs.Landing ?? (spec.LandingLength > 0 ? spec.LandingLength : b);
            height = Math.Max(height, .05);
            int n = Math.Clamp(r.MinRisers, 1, 2);
            // An explicit riser count wins, then an explicit riser height; otherwise the count
            // comes from the rule target. For example, height 2.8 with target .175 gives 16
            // risers.
            int n0 = inputs.Risers is { } rq ? Math.Max(1, rq)
                : inputs.RiserHeight is { } rh and > .01 ? Math.Max(1, (int)Math.Round(height / rh))
                : Math.Max(n, (int)Math.Round(height / r.RiserTarget));
            // The count is only pulled into the riser limits when the caller fixed neither count
            // nor height. For example, height 2.8 over 14 risers gives .2; if RiserMax is .19 the
            // count becomes ceil(14.74) = 15, so h ≈ .187.
            if (inputs.Risers is null && inputs.RiserHeight is not > .01)
            {
                if (height / n0 > r.RiserMax + 1e-9) n0 = (int)Math.Ceiling(height / r.RiserMax);
                if (height / n0 < r.RiserMin - 1e-9) n0 = Math.Max(n, (int)Math.Floor(height / r.RiserMin));
            }
            n0 = Math.Min(n0, MaxRisers);
            double h = height / n0;
            // An explicit tread over 5 cm is used as given; otherwise the rule tread for h is
            // rounded to 5 mm steps and clamped to the tread limits.
            double bTarget = inputs.Tread is { } t2 && t2 > .05 ? t2
                : Math.Clamp(Math.Round(r.TreadFor(h) / .005) * .005, r.TreadMin, r.TreadMax);
            if (spec.Round) return ResolveRound(spec, height, n0, h, bTarget, b, inputs.Sweep ?? spec.Sweep, turnLeft);
            bool winders = spec.Turns_ && spec.Turn == "winders";
            int k1 = Math.Clamp(inputs.Winders ?? spec.Winders, 1, 6);
            // Only U stairs have a second fan; its size defaults to the first fan's.
            int k2 = spec.Shape == "u" ? Math.Clamp(inputs.WindersEnd ?? spec.WindersEnd ?? k1, 1, 6) : 0;
            int nBetween = winders && spec.Shape == "u" ? Math.Clamp(inputs.Between ?? spec.Between, 0, 12) : 0;
            // Limits the straight run between fans so that at least one riser is left for the
            // flights.
            if (nBetween > 0) nBetween = Math.Max(0, Math.Min(nBetween, n0 - k1 - k2 - 1));
            // Separate corner fans are only used when the two fans differ or a run lies between
            // them, and the second leg keeps at least two risers.
            bool corners = winders && spec.Shape == "u" && (nBetween > 0 || k1 != k2) && n0 - k1 - k2 - nBetween + 1 >= 2;
            var flights = new List<Flight>();
            var landings = new List<Landing>();
            var winds = new List<Winder>();
            double dir = turnLeft ? 1 : -1;
            var u = new Vec2(1, 0); var v = u.Perp * dir;
            var pivot = new Vec2(0, 0); double z = 0, wDir = b;
            // Number of winder cells in total. For one fan, the cap of n0 - 2 keeps risers for the
            // flights.
            int top = winders ? (corners ? k1 + k2 : Math.Min(k1 + k2, Math.Max(0, n0 - 2))) : 0;
            // The first winder cell sits at the level where the first flight ends, so one riser is
            // shared; hence the +1. With n0 = 16 and top = 3, rem is 14. The flights then go 7 + 7
            // and the cells sit at 7h, 8h and 9h, so 7 + 2 + 7 = 16.
            int rem = top == 0 ? n0 : corners ? n0 - k1 - k2 - nBetween + 1 : n0 - top + 1;
            int[] split;
            // The landing riser is clamped so that both flights get at least one riser; with no
            // landing riser, rem = 15 splits as 8 and 7.
            if (spec.Shape == "straight") split = new[] { rem };
            else if ((inputs.LandingRiser ?? spec.LandingRiser) is { } lr && rem > 1) { int cap = Math.Clamp(lr, 1, rem - 1); split = [cap, rem - cap]; }
            else split = [(int)Math.Ceiling(rem / 2.0), (int)Math.Floor(rem / 2.0)];
            // A split stair needs a second flight; a one-riser remainder falls through and is
            // built as one flight.
            if (spec.Shape == "split" && split.Length == 2 && split[1] > 0)
                return ResolveSplit(spec, height, n0, h, bTarget, b, L, split, turnLeft);
            if (split.Length == 2 && split[1] == 0) split = [rem];
            flights.Add(new Flight(split[0], pivot, u, z));
            // The pivot moves forward by split[0] - 1 treads along u.
            z += split[0] * h; pivot += u * ((split[0] - 1) * bTarget);
            if (split.Length == 2)
            {
                Vec2 p, heading;
                switch (spec.Shape)
                {
                    case "straight-landing":
                        // A landing as wide as the stair and L long, centred on the run, with the
                        // second flight carrying straight on past it.
                        landings.Add(new Landing([pivot - v * (wDir / 2), pivot + u * L - v * (wDir / 2),
                            pivot + u * L + v * (wDir / 2), pivot + v * (wDir / 2)], z));
                        p = pivot + u * L; heading = u; break;
                    case "l":
                        // A separate landing width lets the L landing reach sideways beyond the
                        // stair width.
                        double cw = inputs.LandingWidth ?? (spec.LandingWidth > 0 ? spec.LandingWidth : wDir);
                        if (top > 0)
                        {
                            // Fan pivot on the inner corner; the outer edge runs round the far
                            // side and outer side of the square corner.
                            winds.AddRange(Fan(pivot + v * (wDir / 2), [pivot - v * (wDir / 2), pivot + u * wDir - v * (wDir / 2),
                                pivot + u * wDir + v * (wDir / 2)], top, z, h, split[0]));
                            // The cells add top - 1 risers above the flight end, because the first
                            // cell shares its level with it.
                            z += (top - 1) * h;
                            // The second leg starts at the centre of the corner square, heading
                            // across.
                            p = pivot + u * (wDir / 2) + v * (wDir / 2);
                        }
                        else
                        {
                            landings.Add(new Landing([pivot - v * (wDir / 2), pivot + u * L - v * (wDir / 2),
                                pivot + u * L + v * (cw - wDir / 2), pivot + v * (cw - wDir / 2)], z));
                            p = pivot + u * (L - wDir / 2) + v * (cw - wDir / 2);
                        }
                        heading = v; break;
                    default:
                        // Plan distance across both legs and the gap between them.
                        double dist = 2 * wDir + spec.Gap;
                        if (corners)
                        {
                            // k1 winders, a straight run between, k2 winders, then the second leg back.
                            winds.AddRange(Fan(pivot + v * (wDir / 2), [pivot - v * (wDir / 2), pivot + u * wDir - v * (wDir / 2),
                                pivot + u * wDir + v * (wDir / 2)], k1, z, h, split[0]));
                            z += (k1 - 1) * h;
                            // The run between the fans starts at the corner centre, with one extra
                            // riser for the level it shares with the first fan.
                            flights.Add(new Flight(nBetween + 1, pivot + u * (wDir / 2) + v * (wDir / 2), v, z));
                            z += (nBetween + 1) * h;
                            // The second fan sits beyond the between run, nBetween treads further
                            // along v.
                            var secondFan = pivot + v * (wDir / 2 + nBetween * bTarget);
                            winds.AddRange(Fan(secondFan, [secondFan + u * wDir, secondFan + u * wDir + v * wDir, secondFan + v * wDir], k2, z, h, split[0] + k1 + nBetween));
                            z += (k2 - 1) * h;
                            p = pivot + v * (wDir + nBetween * bTarget);
                            heading = -u;
                        }
                        else if (top > 0)
                        {
                            // A single fan spans the whole U end, pivoting midway between the
                            // legs.
                            var mid = pivot + v * (wDir / 2 + spec.Gap / 2);
                            winds.AddRange(Fan(mid, [pivot - v * (wDir / 2), pivot + u * wDir - v * (wDir / 2),
                                pivot + u * wDir + v * (dist - wDir / 2), pivot + v * (dist - wDir / 2)], top, z, h, split[0]));
                            z += (top - 1) * h;
                            // The return leg's centreline is one width plus the gap across,
                            // heading back along -u.
                            p = pivot + v * (wDir + spec.Gap); heading = -u;
                        }
                        else
                        {
                            // A landing spanning both legs and the gap.
                            landings.Add(new Landing([pivot - v * (wDir / 2), pivot + u * L - v * (wDir / 2),
                                pivot + u * L + v * (dist - wDir / 2), pivot + v * (dist - wDir / 2)], z));
                            p = pivot + v * (wDir + spec.Gap); heading = -u;
                        }
                        break;
                }
                flights.Add(new Flight(split[1], p, heading, z));
                z += split[1] * h;
            }
            // With corner fans the run between them is left out of the flight-length check.
            List<Flight> counted = corners ? [flights[0], flights[^1]] : flights;
            var checks = new List<StairCheck>
            {
                new StairCheck("riser", "Riser", h, r.RiserMin, r.RiserMax, h >= r.RiserMin - 1e-6 && h <= r.RiserMax + 1e-6),
                new StairCheck("tread", "Tread", bTarget, r.TreadMin, r.TreadMax, bTarget >= r.TreadMin - 1e-6 && bTarget <= r.TreadMax + 1e-6),
                new StairCheck("step", "2h + b", 2 * h + bTarget, r.StepMin, r.StepMax, 2 * h + bTarget >= r.StepMin - 1e-6 && 2 * h + bTarget <= r.StepMax + 1e-6),
                new StairCheck("width", "Width", b, r.MinWidth, null, b >= r.MinWidth - 1e-6),
                new StairCheck("flight", "Risers in a flight", counted.Select(f => f.Risers).Max(),
                    r.MinRisers, r.MaxRisers, counted.All(f => f.Risers >= r.MinRisers && f.Risers <= r.MaxRisers)),
            };
            // Landing depth must be at least the stair width; this check is only made when a
            // landing was built.
            if (landings.Count > 0) checks.Add(new StairCheck("landing", "Landing", L, b, null, L >= b - 1e-6));
            // For U stairs the winder counts are reported as both fans, otherwise as the first fan
            // only; they are null when no winders were built.
            return new Resolved(spec, height, n0, h, bTarget, b, L, flights, landings, winds, checks,
                null, top > 0 ? (spec.Shape == "u" ? [k1, k2] : (IReadOnlyList<int>)[k1]) : null,
                corners ? nBetween : 0);
        }

        /// <summary>
        /// The five rule checks shared by the round and split routes. Each bound allows 1e-6 of
        /// tolerance, and the flight check tests every given flight count and reports the largest.
        /// </summary>
        static List<StairCheck> Checks(StairRules r, double h, double b, double width, IEnumerable<int> flights)
        {
            var fs = flights.ToList();
            return
            [
                new StairCheck("riser", "Riser", h, r.RiserMin, r.RiserMax, h >= r.RiserMin - 1e-6 && h <= r.RiserMax + 1e-6),
                new StairCheck("tread", "Tread", b, r.TreadMin, r.TreadMax, b >= r.TreadMin - 1e-6 && b <= r.TreadMax + 1e-6),
                new StairCheck("step", "2h + b", 2 * h + b, r.StepMin, r.StepMax, 2 * h + b >= r.StepMin - 1e-6 && 2 * h + b <= r.StepMax + 1e-6),
                new StairCheck("width", "Width", width, r.MinWidth, null, width >= r.MinWidth - 1e-6),
                new StairCheck("flight", "Risers in a flight", fs.Max(), r.MinRisers, r.MaxRisers,
                    fs.All(f => f >= r.MinRisers && f <= r.MaxRisers)),
            ];
        }

        static Resolved ResolveRound(StairSpec spec, double height, int n, double h, double b, double width,
            double? sweepDeg, bool turnLeft)
        {
            var r = spec.Rules;
            // The tread is measured on the walking line at mid width. With rIn .3 and width .9,
            // mid is .75.
            double rIn = Math.Max(.03, spec.InnerRadius), mid = rIn + width / 2;
            // n risers give n - 1 treads, with at least one.
            int landings = Math.Max(1, n - 1);
            // Explicit sweep overrides the tread target.
            if (sweepDeg is { } s && s > 0) b = mid * (s * Math.PI / 180) / landings;
            double dir = turnLeft ? 1 : -1;
            // The centre is placed so that the origin lies on the walking line; start is the angle
            // from the centre back to the origin.
            var c = new Vec2(0, dir * mid);
            double start = Math.Atan2(-c.Y, -c.X);
            var arc = new ArcRun(c, rIn, rIn + width, start, dir * b / mid, landings);
            var winds = new List<Winder>();
            for (int i = 0; i < landings; i++)
            {
                double t0 = arc.Angle(i), t1 = arc.Angle(i + 1);
                // k chord segments per tread; the outer edge goes forward and the inner edge back,
                // so the points form one closed ring.
                int k = Chords.Count(arc.Outer, t1 - t0, 2, 0.2617993877991494);
                var outer = Enumerable.Range(0, k + 1).Select(_ => arc.At(t0 + (t1 - t0) * _ / k, arc.Outer));
                var inner = Enumerable.Range(0, k + 1).Select(_ => arc.At(t1 - (t1 - t0) * _ / k, arc.Inner));
                // Tread i is placed at height (i + 1)h as riser i + 1.
                winds.Add(new Winder([.. outer, .. inner], (i + 1) * h, i + 1));
            }
            var checks = Checks(r, h, b, width, [n]);
            if (spec.Shape == "spiral")
            {
                // Risers per full turn; the rise over one turn less the construction depth
                // is the headroom once the stair passes under itself.
                double carry = 2 * Math.PI / Math.Abs(arc.Step);
                double bound = carry * h - spec.Construction.Waist - spec.Finish.TreadThickness;
                // Headroom is only checked once the stair turns more than a full circle.
                if (landings + 1 > carry) checks.Add(new StairCheck("headroom", "Headroom", bound,
                    r.Headroom, null, bound >= r.Headroom - 1e-6));
            }
            return new Resolved(spec, height, n, h, b, width, 0, [], [], winds, checks, arc, null, 0);
        }

        /// <summary> A split stair: a lower flight up to a central landing, then two side flights
        /// returning either side of it. </summary>
        static Resolved ResolveSplit(StairSpec spec, double height, int n, double h, double b, double width,
            double landing, int[] split, bool turnLeft)
        {
            var r = spec.Rules;
            // The side width defaults to 60% of the main width, rounded to 5 cm, and never falls
            // below the minimum width. A width of 1.2 gives .70.
            double minSide = r.MinWidth, w = Math.Max(minSide, spec.SideWidth ?? Math.Round(width * .6 / .05) * .05);
            double gap = Math.Max(0, spec.Gap);
            var u = new Vec2(1, 0); var perp = u.Perp;
            var lower = new Flight(split[0], new Vec2(0, 0), u, 0);
            double z = split[0] * h; var at = u * ((split[0] - 1) * b);
            // The platform spans the lower flight, both gaps and both side flights.
            double half = width / 2 + gap + w;
            var platform = new Landing([at - perp * half, at + u * landing - perp * half,
                at + u * landing + perp * half, at + perp * half], z);
            // Centreline offset of each side flight; both return along -u beside the lower flight,
            // each with split[1] risers.
            double c = width / 2 + gap + w / 2;
            var left = new Flight(split[1], at + perp * c, -u, z, w);
            var right = new Flight(split[1], at - perp * c, -u, z, w);
            // The narrower of the main and side widths is checked.
            var checks = Checks(r, h, b, Math.Min(width, w), split);
            // The landing depth must be at least the side width.
            checks.Add(new StairCheck("landing", "Landing", landing, w, null, landing >= w - 1e-6));
            return new Resolved(spec, height, n, h, b, width, landing,
                [lower, left, right], [platform], [], checks);
        }

        /// <summary> Plan point at parameter t (0..1) by distance along the outer polyline. </summary>
        static Vec2 Along(double t, in EdgeWalk a)
        {
            // For a distance past the end, the last segment clamps to its end point; a zero-length
            // segment yields its start point.
            double s = t * a.total, acc = 0;
            for (int k = 0; k < a.lengths.Count; k++)
            {
                if (s <= acc + a.lengths[k] + 1e-12 || k == a.lengths.Count - 1)
                    return a.outer[k] + (a.outer[k + 1] - a.outer[k]) * (a.lengths[k] < 1e-12 ? 0 : Math.Min(1, (s - acc) / a.lengths[k]));
                acc += a.lengths[k];
            }
            return a.outer[^1];
        }

        static List<Vec2> AlongDist(double t0, double t1, in EdgeWalk a)
        {
            // The result is the start point, every polyline vertex strictly inside (t0, t1), then
            // the end point, so cells bend round the corners.
            var o = new List<Vec2> { Along(t0, a) };
            double acc = 0;
            for (int k = 0; k + 1 < a.outer.Length; k++)
            {
                acc += a.lengths[k];
                double tk = acc / a.total;
                if (tk > t0 + 1e-9 && tk < t1 - 1e-9) o.Add(a.outer[k + 1]);
            }
            o.Add(Along(t1, a));
            return o;
        }

        /// <summary>
        /// lengths[k] is the length from outer[k] to outer[k + 1], and total is their sum.
        /// </summary>
        struct EdgeWalk
        {
            public double total;
            public List<double> lengths;
            public Vec2[] outer;
        }

        /// <summary> A winder fan as plan rings split by distance along the outer edge.
        /// `firstRiser` is the riser number of the first emitted cell. </summary>
        static IEnumerable<Winder> Fan(Vec2 pivot, Vec2[] outer, int count, double z, double h, int firstRiser)
        {
            var lengths = new List<double>();
            for (int k = 0; k + 1 < outer.Length; k++) lengths.Add((outer[k + 1] - outer[k]).Length);
            var a = new EdgeWalk { outer = outer, lengths = lengths, total = lengths.Sum() };
            // Cell i covers fraction i/count to (i + 1)/count of the outer length, closed back to
            // the pivot. It sits at z + i·h. The cells are yielded lazily and built as AddRange
            // enumerates them.
            for (int i = 0; i < count; i++)
            {
                var ring = new List<Vec2> { pivot };
                ring.AddRange(AlongDist((double)i / count, (double)(i + 1) / count, a));
                yield return new Winder(ring.ToArray(), z + i * h, firstRiser + i);
            }
        }
    }
}
