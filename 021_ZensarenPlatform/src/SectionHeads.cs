using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// A section's two heads can be moved off the section's ends; their offsets are kept on the section
/// entity.
/// </summary>
public static class SectionHeads
{
    /// <summary>
    /// The attribute a head's offset is kept under — <c>headA</c> is the head at the section's start,
    /// <c>headB</c> the one at its end.
    /// </summary>
    public static string Key(string end) => end == "a" ? "headA" : "headB";

    /// <summary>The offset of a section's head from the point it starts (<c>a</c>) or ends (<c>b</c>) at.</summary>
    public static Zensaren.Geometry.Vec2 Offset(Zensaren.Model.Entity section, string end) =>
        Args.PointOf(section.Attrs[Key(end)]);

    public static void Register(IModuleRegistry r)
    {
        // moves one of a section's heads by an offset from its end; no offset, or a zero one, puts it back
        r.Command("view.moveHead", "Move section head", (ctx, a) =>
        {
            var section = ctx.Model.Get((string?)a["id"] ?? "");
            if (section is null || section.Class != "ZensarenView" || section.Str("kind") != "section")
                throw new CommandException("Only a section has heads to move.");
            // A missing end and an end other than a or b get the same message.
            var end = (string?)a["end"] ?? throw new CommandException("A section's head is at its start (a) or its end (b).");
            if (end is not ("a" or "b")) throw new CommandException("A section's head is at its start (a) or its end (b).");
            // Pins.Refuse is called before any change, so a section it refuses is left as it was.
            Pins.Refuse([section]);
            var attrs = section.CloneAttrs();
            // An offset needs at least two numbers and must be more than 1e-9 on some axis; it is
            // stored rounded to six decimals.
            if (a["offset"] is JsonArray { Count: >= 2 } o && Json.Number(o[0]) is { } dx && Json.Number(o[1]) is { } dy
                && (Math.Abs(dx) > 1e-9 || Math.Abs(dy) > 1e-9))
                attrs[Key(end)] = new JsonArray { (JsonNode)Math.Round(dx, 6), (JsonNode)Math.Round(dy, 6) };
            else if (a["offset"] is null || a["offset"] is JsonArray)
                attrs.Remove(Key(end)); // back to where it stood
            else
                throw new CommandException("A head's offset is [dx, dy].");
            ctx.Replace(section.With(null, attrs, null));
            return null;
        });
    }
}
