using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform.Lighting;

/// <summary>
/// What a lighting-fit family is: the typed parameters of a light fitting (its kind, output, colour, cone, emitting
/// size, photometric profile, whether it is on, where its reference sits and which way it aims).
///
/// UNITS ARE SI. length in m, lumens in lm, kelvin in K, angles in degrees.
/// </summary>
public sealed record LightSpec(
    string Kind,                      // point | spot | area
    double Lumens,
    double Kelvin,
    double Beam,                      // FULL cone angle, degrees (the NEMA beam angle)
    double Field,                     // field angle, degrees — where it has fallen to 10% of peak
    double? Width,                    // area only: the emitting rectangle, across
    double? Length,                   //            and along
    string? Profile,                  // photometric-web model (IES/LDT/SVM) or null for the cone & Lambertian defaults
    bool On,                          // a fitting can be set off without being deleted
    string At,                        // where the reference sits on it: bottom | centre | top — a downlight is plugged
                                      //   in above the ceiling (so "bottom"); an uplight down on the floor is "top"
    string Aim)                       // 'down' or 'up'
{
    /// <summary>
    /// Beam 60 and field 90 give a field wider than the beam, matching field being where output
    /// falls to 10% of peak.
    /// </summary>
    public static readonly LightSpec Default = new LightSpec("point", 1000, 3500, 60, 90, null, null, null, true, "bottom", "down");
    public static readonly string[] Kinds = { "point", "spot", "area" };
    public static readonly string[] Ats = { "bottom", "centre", "top" };
    public static readonly string[] Aims = { "down", "up" };

    /// <summary>
    /// Read a light type. Every supplied value is applied on top of the base type (the DEFAULT TYPE unless one is
    /// given), so an author overrides one parameter without restating the rest. A kind, reference or aim outside the
    /// allowed values, and a non-finite number, keep the base value.
    /// </summary>
    public static LightSpec Read(JsonObject? o, LightSpec? under = null)
    {
        // A null object and a null base both yield the base type unchanged, so Read(null) returns
        // Default itself.
        LightSpec b = under ?? Default;
        if (o == null) return b;
        string k = Kinds.Contains((string?)o["kind"]) ? (string)o["kind"]! : b.Kind;
        // Used for lumens, kelvin, beam and field: a missing, non-numeric, NaN or infinite value
        // keeps the base value, so these never become null.
        double N(string e, double v) => Json.Number(o[e]) is double d && double.IsFinite(d) ? d : v;
        // Width and length differ from the other numbers: a key that is present replaces the base
        // even when its value is not a number, so a present key can clear an inherited size to
        // null, while an absent key keeps it.
        double? M(string e2, double? v) => o.ContainsKey(e2) ? Json.Number(o[e2]) : v;
        string S(string e3, string[] allowed, string v) =>
            (string?)o[e3] is string s && allowed.Contains(s) ? s : v;
        return new LightSpec(
            k,
            N("lumens", b.Lumens), N("kelvin", b.Kelvin), N("beam", b.Beam), N("field", b.Field),
            M("width", b.Width), M("length", b.Length),
            o.ContainsKey("profile") ? (string?)o["profile"] : b.Profile,
            o["on"] is JsonValue jb && jb.TryGetValue<bool>(out bool bv) ? bv : b.On,
            S("at", Ats, b.At), S("aim", Aims, b.Aim));
    }

    /// <summary>
    /// WRITE form: the SAME typed parameters under the SAME wire names that Read takes.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["kind"] = Kind, ["lumens"] = Lumens, ["kelvin"] = Kelvin, ["beam"] = Beam, ["field"] = Field,
        ["width"] = Width, ["length"] = Length, ["profile"] = Profile, ["on"] = On, ["at"] = At, ["aim"] = Aim
    };
}

/// <summary>
/// One lighting FITTING: a LightSpec plus WHERE this one sits, because a model has many. This record only gathers;
/// it derives nothing.
/// </summary>
public sealed record LightSource(
    string ElementId,   // the input element the light sits on, or "" where unknown
    LightSpec Spec,     // the light's type — its web / Kelvin / cone
    Zensaren.Geometry.Vec3 Position,   // where it sits (the fit point)
    Zensaren.Geometry.Vec3 Aim, // unit, down a down-light
    Zensaren.Geometry.Vec3 Across, // the family-up → across direction
    double Width,       // area lights only: the emitting rectangle's SPAN (across,along)
    double Length,      //                  in the family directions
    string From);       // provenance for diagnostics — never rendered
