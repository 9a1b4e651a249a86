namespace Zensaren.Architecture;

using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;

/// <summary>
/// One panel of a curtain wall node's panel list — pure data. A panel is one in-fill of the
/// wall's face grid, at its grid cell: <c>glass</c> (an in-fill of clear glass, the default),
/// <c>solid</c> (opaque panel), <c>framed</c> (a metal frame around a glass / solid
/// in-fill), or <c>empty</c>.
/// </summary>
/// <param name="Kind"><c>glass</c> | <c>solid</c> | <c>framed</c> | <c>empty</c> (a hole to the
/// void).</param>
/// <param name="Thickness">Total depth of the panel.</param>
/// <param name="Offset">The panel's depth offset, signed along the out-normal, from the
/// curtain wall's axis; 0 is the axis.</param>
/// <param name="FrameWidth"><c>framed</c> only — the metal frame's own width.</param>
/// <param name="FrameDepth"><c>framed</c> only — the frame's own depth.</param>
/// <param name="Inset"><c>framed</c> only — how deep the in-fill sits back from the frame's
/// outside.</param>
/// <param name="Infill"><c>framed</c> only — the in-fill, <c>glass</c> or <c>solid</c>.</param>
/// <param name="Material">The panel's render material; null when none is given.</param>
/// <param name="FrameMaterial"><c>framed</c> only — the frame's render material.</param>
public sealed record CurtainPanelSpec(
    string Kind = "glass", double Thickness = 0.024,
    double Offset = 0d, double FrameWidth = 0.05,
    double FrameDepth = 0.06, double Inset = 0.01,
    string Infill = "glass", string Material = null, string FrameMaterial = null)
{
    /// <summary>The curtain wall's panel kinds.</summary>
    public static readonly string[] Kinds = ["glass", "solid", "framed", "empty"];

    /// <summary>What an in-fill — a <c>glass</c> / <c>solid</c> panel, or a <c>framed</c>
    /// panel's — may be.</summary>
    public static readonly string[] Infills = ["glass", "solid"];

    /// <summary>The panel's sheet — its kind's word, or the <c>framed</c> in-fill's;
    /// <c>null</c> for an <c>"empty"</c> panel.</summary>
    public string Sheet => this.Kind is "empty" ? null : this.Kind is "framed" ? this.Infill : this.Kind;

    /// <summary>Parses a panel deck entry, falling back to <paramref name="fallback"/> for an
    /// absent field (and to the spec defaults with no fallback). An unknown kind
    /// falls to the fallback's.</summary>
    public static CurtainPanelSpec From(JsonNode n, CurtainPanelSpec fallback = null)
    {
        // With no fallback, every absent field takes the record defaults.
        CurtainPanelSpec have = fallback ?? new();
        if (n is not JsonObject o) { return have; }
        // A missing, non-string or unlisted kind keeps the fallback's kind rather than failing the
        // parse.
        string kind = o["kind"] is JsonValue kv && kv.TryGetValue(out string ks) && Kinds.Contains(ks) ? ks : have.Kind;
        return new(kind, Json.Number(o["thickness"]) ?? have.Thickness, Json.Number(o["offset"]) ?? have.Offset,
            Json.Number(o["frameWidth"]) ?? have.FrameWidth, Json.Number(o["frameDepth"]) ?? have.FrameDepth,
            Json.Number(o["inset"]) ?? have.Inset,
            o["infill"] is JsonValue fv && fv.TryGetValue(out string fs) && Infills.Contains(fs) ? fs : have.Infill,
            o.ContainsKey("material") ? Word(o["material"]) : have.Material,
            o.ContainsKey("frameMaterial") ? Word(o["frameMaterial"]) : have.FrameMaterial);
    }

    /// <summary>The panel entry — the kind, thickness and offset, the frame and in-fill only when
    /// framed, the material when given, and the frame material when given on a framed
    /// panel.</summary>
    public JsonObject ToJson()
    {
        JsonObject o = new() { ["kind"] = this.Kind, ["thickness"] = this.Thickness, ["offset"] = this.Offset };
        // Frame fields and in-fill are written only for framed panels, so other kinds read them
        // back from the fallback.
        if (this.Kind is "framed")
        {
            o["frameWidth"] = this.FrameWidth; o["frameDepth"] = this.FrameDepth; o["inset"] = this.Inset; o["infill"] = this.Infill;
        }
        if (this.Material is not null) { o["material"] = this.Material; }
        // A frame material on a non-framed panel is dropped on write.
        if (this.FrameMaterial is not null && this.Kind is "framed") { o["frameMaterial"] = this.FrameMaterial; }
        return o;
    }

    /// <summary>A problem message, or null when the panel is reviewable (an empty panel always
    /// is): a positive thickness up to half a meter and an offset within half a meter of the
    /// axis, and a framed panel's frame wide and deep within half a meter, its in-fill's inset
    /// and thickness sitting inside the frame's own depth.</summary>
    public string Problem()
    {
        static bool Ok(double v) => double.IsFinite(v);
        // An empty panel is a hole, so none of its sizes are checked.
        if (this.Kind is "empty") { return null; }
        // Written as !(x > 0) so that NaN fails here too; infinity fails the upper bound.
        if (!(this.Thickness > 0) || this.Thickness > 0.5) { return "A panel is more than nothing and at most 500 mm thick."; }
        // Offset is signed, so it is the magnitude that is capped; the finiteness check is needed
        // because Abs of NaN compares false against 0.5.
        if (!Ok(this.Offset) || System.Math.Abs(this.Offset) > 0.5) { return "A panel stands at most 500 mm out of the curtain wall's axis."; }
        if (this.Kind is "framed")
        {
            // The same negated form rejects NaN frame sizes, which would otherwise slip past both
            // comparisons.
            if (!(this.FrameWidth > 0) || this.FrameWidth > 0.5 || !(this.FrameDepth > 0) || this.FrameDepth > 0.5)
            {
                return "A panel's frame needs a width and a depth (at most 500 mm).";
            }
            // Inset plus in-fill thickness must fit inside the frame depth, with 1e-9 of slack so
            // values that meet exactly still pass after rounding; e.g. inset 0.01 and thickness
            // 0.024 sum to 0.034, within a frame depth of 0.06. The negated comparison also
            // rejects a NaN inset.
            if (!(this.Inset >= 0) || this.Inset + this.Thickness > this.FrameDepth + 1e-9) { return "The infill and its inset are deeper than the panel's frame."; }
        }
        return null;
    }

    // the trimmed word, or null for a non-string / blank value
    internal static string Word(JsonNode x) => x is JsonValue v && v.TryGetValue(out string s) && s.Trim().Length > 0 ? s.Trim() : null;
}
