using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Rebar;

/// <summary>
/// ╔════════════════════════════════════════════════════════════════════╗
/// ║  HOOK — O GANCHO                                                   ║
/// ║                                                                     ║
/// ║  Gancho = um segmento na ponta da perna, com ângulo e comprimento. ║
/// ║  `Flip` leva o gancho ao outro lado do eixo da perna.              ║
/// ╚════════════════════════════════════════════════════════════════════╝
/// </summary>
public sealed record Hook(double Angle, double Length, bool Flip = false)
{
    /// <summary>
    /// Length is rounded to six decimals while Angle is written unrounded.
    /// </summary>
    public JsonObject ToJson()
    {
        var o = new JsonObject
        {
            ["angle"] = Angle,
            ["length"] = Math.Round(Length, 6),
        };
        // Flip is written only when true, so the default false leaves no key and From reads its
        // absence as false.
        if (Flip)
        {
            o["flip"] = true;
        }

        return o;
    }

    /// <summary>Ângulo NEGATIVO ou AUSENTE = sem gancho; `length` ausente = 0.</summary>
    public static Hook? From(JsonNode? n)
    {
        // The negated comparison also rejects NaN, so only a real, non-negative angle yields a
        // hook; a missing object or missing angle returns null as well.
        if (n is not JsonObject o
            || Json.Number(o["angle"]) is not { } angle
            || !(angle >= 0))
        {
            return null; // ausente OU negativo = sem gancho = reta
        }

        // A negative or missing length is clamped to 0, so a hook with angle 90 and length -3
        // reads back as length 0.
        var length = Math.Max(0, Json.Number(o["length"]) ?? 0);
        // Flip is true only for a JSON boolean true; any other value or type reads as false.
        return new Hook(angle, length,
            o["flip"] is JsonValue v && v.TryGetValue(out bool f) && f);
    }
}

/// <summary>
/// ╔════════════════════════════════════════════════════════════════════╗
/// ║  SHAPE — AS FORMAS                                                 ║
/// ║                                                                     ║
/// ║  Uma FORMA DE DETALHE = polilinha de pernas em coordenadas locais  ║
/// ║  + o que o editor mostra (grips) + ganchos padrão no nascer.       ║
/// ╚════════════════════════════════════════════════════════════════════╝
/// </summary>
public sealed record ShapeParam(string Key, string Label, double Default, double Min = 0.05);

public sealed record ShapeGrip(string Key, Vec2 At, string Param, char Axis);

public sealed record ShapeDef(string Code, string Label,
    IReadOnlyList<ShapeParam> Params, string Layer, double DefaultDiameter,
    Func<IReadOnlyDictionary<string, double>, IReadOnlyList<Vec2>> Vertices,
    Func<IReadOnlyDictionary<string, double>, IReadOnlyList<ShapeGrip>> Grips,
    Func<double, (Hook? Begin, Hook? End)>? BornHooks = null,
    bool FreeVertices = false);
