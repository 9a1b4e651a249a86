using System;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Roofs
{
  /// <summary>
  /// A roof's opening cuts need, on the client, the frame of the roof face that hosts them — the plan
  /// direction, the plan normal and the slope factor, from the shape derived in RoofTop. For each opening
  /// this writes that frame under the opening's id, so the cut the viewer draws lands on its host face.
  /// Roofs without an opening, and openings without a host face, add nothing.
  /// </summary>
  public sealed class RoofOpeningFrames : INodeProps
  {
    public void Add(Entity e, IModelView m, JsonObject props)
    {
      // The class and opening-count check runs before RoofTop.ShapeOf, so roofs without openings
      // never derive a shape.
      if (e.Class != "IfcRoof" || e.Attrs["openings"] is not JsonArray { Count: > 0 }) return;

      var s = RoofTop.ShapeOf(e, m);
      if (s == null) return;

      var frames = new JsonObject();
      foreach (var o in RoofOpenings.Of(e))
      {
        var host = RoofOpenings.HostAt(s, o.At);
        // Openings without a host face are skipped. For the others, k is 1/√(1+tan²), so a tan of
        // 0.75 gives 0.8.
        if (host != null)
          frames[o.Id] = new JsonObject {
            ["d"] = new JsonArray((JsonNode)host.D.X, host.D.Y),
            ["n"] = new JsonArray((JsonNode)host.N.X, host.N.Y),
            // true run per drawn length on the host face — what puts a cut along the slope the stamped
            // feet describe instead of the flat plan span
            ["k"] = Math.Cos(Math.Atan(host.Tan)),
          };
      }
      // When no opening finds a host face, props gets no openingFrames key at all, rather than an
      // empty object.
      if (frames.Count > 0) props["openingFrames"] = frames;
    }
  }
}
