using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Zensaren.Drafting;
using Zensaren.Drafting.Cad;
using Zensaren.Geometry;
using Zensaren.Geometry.Constraints;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Studio;

/// <summary>
/// The constraint surface of the 2-D sketch editor: the relations and dimensions between sketch
/// points and entities, solved with the geometry library's constraint solver.
/// </summary>
public static partial class SketchConstraints
{
    /// <summary>What a cursor grip is *for*.</summary>
    internal enum Mode { Geometric, Reshape, Transform }

    /// <summary>What a stored relation reference points at.</summary>
    public enum RefKind
    {
        /// <summary>A named sketch handle.</summary>
        Point,
        /// <summary>A named curve's own endpoint pair.</summary>
        Line,
        /// <summary>An arc's three points, or exactly one selected endpoint.</summary>
        Curve,
        /// <summary>A named shape's <c>(role, pocket)</c>, or a composite's ink.</summary>
        Shape,
    }

    /// <summary>The solver's picture of a sketch, with the bookkeeping that maps it back to the drawn shapes.</summary>
    internal sealed partial class SolverSketch
    {
        /// <summary>
        /// The list fields are readonly, so each reference is fixed for the sketch's lifetime;
        /// reset them by clearing their contents rather than assigning new lists.
        /// </summary>
        public readonly List<SketchPoint> Points = new();
        public readonly List<SketchEntity> Entities = new();
        public readonly List<SketchConstraint> Constraints = new();
        public readonly List<int> Owner = new();
        public readonly List<JsonObject> Stored = new();
        /// <summary>
        /// Pairs share the (string, string) key shape of the private point map, so a stored pair
        /// can be used to look up that map.
        /// </summary>
        public readonly List<(string Shape, string Part)> PointParts = new();
        /// <summary>
        /// Same key shape as the private entity map.
        /// </summary>
        public readonly List<(string Shape, string Part)> EntityParts = new();
        public readonly List<string> Order = new();
        public readonly Dictionary<string, Shape> Now = new();
        public readonly Dictionary<string, string> Names = new();
        /// <summary>
        /// Three integers per name; all three must be supplied together whenever an entry is added.
        /// </summary>
        public readonly Dictionary<string, (int, int, int)> Span = new();
        /// <summary>
        /// Private, so entries change only through members of this class.
        /// </summary>
        private readonly Dictionary<(string, string), int> point = new();
        private readonly Dictionary<(string, string), int> entity = new();
    }
}
