/*
 * Helpers for the nested Writer that turns model data into STEP entities for IFC export. They
 * build hatch fill styles from named patterns, collect material values into named property sets,
 * format reals, build closed edge loops from point rings and map points into a local frame.
 * StepFile.Add returns a string that later entities take as an argument, so child entities are
 * always added before the entities that cite them.
 */
using System.Globalization;
using System.Linq;
using Zensaren.Alignments;
using Zensaren.Drawing.Hatch;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Ifc;

public static partial class IfcExport
{
    private sealed partial class Writer
    {
        string? AddHatchStyle(string? name, string curveName, double scale, double angleDeg,
            string? color, double weight, ref ColourBuffer a)
        {
            if (name is null) return null;
            var h = HatchLibrary.Find(name, a.patterns);
            // Unknown names and solid patterns get no hatching style, and the caller receives
            // null.
            if (h is null || h.Solid) return null;
            // Batt patterns are exported as the library's INSULATION pattern when one exists;
            // otherwise the batt pattern itself is used.
            if (Zensaren.Drawing.Hatch.BattHatch.Is(h))
            {
                var insulation = HatchLibrary.Find("INSULATION", null);
                if (insulation is not null) h = insulation;
            }
            // A line-family pattern takes its angle and spacing from its first family; a tiled
            // pattern takes the direction of its longest stroke and the smaller tile side.
            double patternAngle, separation;
            if (h.Families.Count > 0)
            {
                var family = h.Families[0];
                separation = family.DeltaY;
                patternAngle = family.AngleDeg;
            }
            else if (h.Tile is { } tile)
            {
                // Dot strokes have no direction, so they are skipped; a tile with only dots gets
                // angle 0.
                if (tile.Lines.Where(l => !l.Dot).OrderByDescending(l => (l.B - l.A).Length).Select(l => (Vec2?)(l.B - l.A)).FirstOrDefault() is { } direction)
                    patternAngle = Math.Atan2(direction.Y, direction.X) * 180.0 / Math.PI;
                else
                    patternAngle = 0;
                separation = Math.Min(tile.Width, tile.Height);
            }
            else return null;
            var curveStyle = StepFile.Add("IFCCURVESTYLE", new[]
            {
                Step.S(curveName),
                "$",
                Step.Typed("IFCPOSITIVELENGTHMEASURE", Step.R(weight / 1000.0)),
                AddColourFromHex(color ?? "#000000", ref a),
                ".F.",
            });
            // Pattern spacing is multiplied by scale and divided by 1000. For example, DeltaY 2.5
            // at scale 100 gives 0.25. The 1e-6 floor keeps the value a positive length measure
            // even for zero spacing.
            var spacing = Math.Max(1e-6, Math.Abs(separation) * scale / 1000.0);
            return StepFile.Add("IFCFILLAREASTYLEHATCHING", new[]
            {
                curveStyle,
                Step.Typed("IFCPOSITIVELENGTHMEASURE", Step.R(spacing)),
                "$",
                "$",
                Step.R((patternAngle + angleDeg) * Math.PI / 180.0),
            });
        }

        internal static void AddMaterialValue(string set, string name, Platform.Analysis.MaterialValue? v, ref AnalysisAccumulator a)
        {
            if (v is null) return;
            // Set names match case-insensitively but property names match exactly, and the first
            // value stored for a name wins.
            int k = a.sets.FindIndex(x => string.Equals(x.Item1, set, StringComparison.OrdinalIgnoreCase));
            if (k >= 0 && a.sets[k].Item2.Any(p => p.Item1 == name)) return;
            var lit = Step.Typed(StandardPsets.MaterialMeasures[name], Step.R(v.Value));
            if (k < 0) a.sets.Add((set, new List<(string, string)> { (name, lit) }));
            else a.sets[k].Item2.Add((name, lit));
            // An existing set keeps its stored spelling in the source key.
            a.sources[(k < 0 ? set : a.sets[k].Item1, name)] = "Zensaren: " + v.Source;
        }

        internal static string FormatReal(double v)
        {
            // Non-finite values are written as 0.
            if (!double.IsFinite(v)) v = 0;
            var s = v.ToString("G17", CultureInfo.InvariantCulture);
            var e = s.IndexOf('E');
            var mantissa = e < 0 ? s : s[..e];
            // STEP reals need a decimal point, so "1" becomes "1." and "1E+20" becomes "1.E+20".
            if (!mantissa.Contains('.')) mantissa += ".";
            return e < 0 ? mantissa : mantissa + s[e..];
        }

        string WrittenId(string x) => written[x];
        internal static string BooleanValue(bool b) => Step.Typed("IFCBOOLEAN", b ? ".T." : ".F.");
        string EdgeLoop(IReadOnlyList<Vec3> ring)
        {
            var vs = ring.Select(p => StepFile.Add("IFCVERTEXPOINT", new[] { CartesianPoint(p) })).ToList();
            return StepFile.Add("IFCEDGELOOP", new[]
            {
                Step.L(vs.Select((v, i) => StepFile.Add("IFCORIENTEDEDGE", new[] { "*", "*",
                    StepFile.Add("IFCEDGE", new[] { v, vs[(i + 1) % vs.Count] }), ".T." })))
            });
        }

        readonly record struct Frame(Vec3 Origin, double Heading)
        {
            public static Frame AtZ(double z0) => new(new(0, 0, z0), 0);
            public Vec3 Local(Vec3 p) => Turn(p - Origin);
            /// <summary>
            /// Rotates by minus Heading in radians, so the frame's heading direction becomes local
            /// x. With Heading π/2, (0,1,0) maps to (1,0,0).
            /// </summary>
            public Vec3 Turn(Vec3 v)
            {
                if (Heading == 0) return v;
                var c = Math.Cos(Heading); var s = Math.Sin(Heading);
                return new(v.X * c + v.Y * s, -v.X * s + v.Y * c, v.Z);
            }
        }
    }

}
