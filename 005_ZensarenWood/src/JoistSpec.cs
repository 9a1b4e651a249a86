/*
 * Holds one floor level's joist settings, writes them as a JSON record tagged "joists", and reads
 * such records back. Any missing or wrong-typed field falls back to Default. Of only parses a
 * type's "wood" record when its construction is "joists". Problem reports the first failed range
 * check, or null.
 */
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Wood;

/// <summary>One level's joist layout.</summary>
public sealed record JoistSpec(string Section, double Spacing, string Grade,
                               string Direction, bool Rim, int BlockingRows,
                               int Trimmers, int HeaderPlies, bool Fill)
{
   public static JoistSpec Default => new("45x220 mm", 0.6, "C24", "auto", true, 1, 2, 2, false);

   /// <summary>The record a drawn floor sends.</summary>
   public JsonObject ToJson() => new()
   {
      ["construction"] = "joists", ["section"] = Section, ["spacing"] = Spacing,
      ["grade"] = Grade, ["direction"] = Direction, ["rim"] = Rim,
      ["blockingRows"] = BlockingRows, ["trimmers"] = Trimmers,
      ["headerPlies"] = HeaderPlies, ["fill"] = Fill
   };

   public static JoistSpec From(JsonNode n)
   {
      var d = Default;
      // Any node that is not an object yields Default unchanged.
      if (n is not JsonObject o) return d;
      // A missing key or a non-bool value, such as the string "true", gives def.
      bool B(string k, bool def) => o[k] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : def;
      // A direction not listed in CltSpec.Directions becomes "auto". The int casts truncate, so
      // 2.7 trimmers becomes 2.
      return new JoistSpec(
         (string?)o["section"] ?? d.Section,
         Model.Json.Number(o["spacing"]) ?? d.Spacing,
         (string?)o["grade"] ?? d.Grade,
         CltSpec.Directions.Contains((string?)o["direction"] ?? "") ? (string)o["direction"]! : d.Direction,
         B("rim", d.Rim),
         (int)(Model.Json.Number(o["blockingRows"]) ?? d.BlockingRows),
         (int)(Model.Json.Number(o["trimmers"]) ?? d.Trimmers),
         (int)(Model.Json.Number(o["headerPlies"]) ?? d.HeaderPlies),
         B("fill", d.Fill));
   }

   /// <summary>The layout on an existing floor's type, or null.</summary>
   public static JoistSpec? Of(Entity? type)
      => type?.Attrs["wood"] is JsonObject o && (string?)o["construction"] == "joists"
         ? From(o) : null;

   public string? Problem()
   {
      // Spacing is in metres, so 0.6 means 600 mm. NaN also fails this pattern.
      if (Spacing is not (>= 0.2 and <= 1.2)) return "Joists are 200 to 1200 mm apart.";
      // A width of zero or less, as with the (0, 0) fallback passed in, means the section text
      // could not be read.
      if (FrameSpec.Size(Section, (0, 0)).width <= 0) return $"„{Section}” is not a section (write it as 45x220 mm).";
      if (BlockingRows is < 0 or > 5 || Trimmers is < 1 or > 4 || HeaderPlies is < 1 or > 4)
         return "A floor has 0 to 5 blocking rows, 1 to 4 trimmers and 1 to 4 header plies.";
      return null;
   }
}
