using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Alignments;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/** A tunnel's cross-section, lined out on a straight lining, for the type browser. */
internal sealed class TunnelPreview : ITypePreview
{
    public bool Handles(string typeClass) => typeClass == "ZensarenTunnel";

    public TypePreviewSample Build(TypePreviewScratch s, JsonObject type, JsonObject sample)
    {
        var spec = (JsonObject)type.DeepClone();
        // A missing length falls back to 30; any length is held between 5 and 200.
        double length = Math.Clamp(Json.Number(sample["length"]) ?? 30.0, 5.0, 200.0);
        // The lining runs along the Y axis, centred on the origin, so the section lies across X.
        string tunnel = (string?)s.Run("civil.addTunnelLining",
            new JsonObject
            {
                ["spec"] = spec,
                ["storeyId"] = s.Storey,
                ["points"] = new JsonArray { new JsonArray(0, -length / 2), new JsonArray(0, length / 2) },
            })
            ?["id"]
            ?? throw new CommandException("The lining could not be built.");

        // The lining is straight; the camera frames the wider half of its outline.
        var outline = Tunnels.SectionOf(s.Model, Tunnels.ValuesOf(s.Model, s.Model.Get(tunnel))).Outside.Box();
        // Adding 1.5 leaves a margin; for an outline from -4 to 5 the camera spans -6.5 to 6.5.
        double half = Math.Max(Math.Abs(outline.minX), Math.Abs(outline.maxX)) + 1.5;
        return new TypePreviewSample([tunnel], new Vec2(half, 0), new Vec2(-half, 0), 1.0);
    }
}
