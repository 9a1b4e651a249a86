using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Architecture;

/// <summary>The opening's shape: its kind, the round-window settings (rise, bars, spokes, transom) and, for a bay, its outline.</summary>
public sealed record JoineryShape(
    string Kind = "rect",
    // For a round window: its rise, the bars and their spokes, and whether a transom crosses it.
    double? Rise = null,
    string Bars = "none",
    int Spokes = 5,
    bool? Transom = null,
    // A bay's outline as a loop of points, written as [x, y] pairs.
    [property: JsonConverter(typeof(UnitLoopJson))]
    IReadOnlyList<Vec2>? Profile = null);

/// <summary>A loop of [x, y] pairs as a Vec2 loop; anything but an array is null, and pairs that aren't two finite numbers are skipped.</summary>
public sealed class UnitLoopJson : JsonConverter<IReadOnlyList<Vec2>?>
{
    public override IReadOnlyList<Vec2>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null reads as no profile.
        if (reader.TokenType == JsonTokenType.Null) return null;
        List<Vec2> points = new();
        // Reads the whole value, so the reader moves past it even when it isn't an array and null
        // comes back.
        if (JsonNode.Parse(ref reader) is not JsonArray loop) return null;
        foreach (JsonNode? item in loop)
        {
            // Entries past the first two in a pair are ignored.
            if (item is not JsonArray pair || pair.Count < 2) continue;
            double? x = Json.Number(pair[0]), y = Json.Number(pair[1]);
            // NaN and infinities are dropped along with non-numbers, so a loop can come back
            // shorter than written, or empty.
            if (x is { } a && y is { } b && double.IsFinite(a) && double.IsFinite(b)) points.Add(new Vec2(a, b));
        }
        return points;
    }

    public override void Write(Utf8JsonWriter writer, IReadOnlyList<Vec2>? value, JsonSerializerOptions options)
    {
        if (value == null) { writer.WriteNullValue(); return; }
        writer.WriteStartArray();
        // Rounds to 9 places so tiny float noise doesn't go into the written file.
        foreach (Vec2 p in value) { writer.WriteStartArray(); writer.WriteNumberValue(Math.Round(p.X, 9)); writer.WriteNumberValue(Math.Round(p.Y, 9)); writer.WriteEndArray(); }
        writer.WriteEndArray();
    }
}

/// <summary>The sheet's glazing bars: a pattern, the counts across and up, the bar width and the margin.</summary>
public sealed record JoineryMuntins(string Pattern = "none", int Across = 2, int Up = 3, double Width = 0.022, double Margin = 0.1);
