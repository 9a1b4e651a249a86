/*
 * Names one keyed polygon of a cross section.
 */
using System.Collections.Generic;
using Zensaren.Geometry;

namespace Zensaren.Civil;

public sealed record SectionPart(string Key, IReadOnlyList<Vec2> Polygon);
