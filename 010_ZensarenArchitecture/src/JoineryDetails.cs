namespace Zensaren.Architecture;

/// Window/door window-narrow details that travel WITH the wall element (opt-in, all off by
/// default → a frame placed with no Joinery is bit-identical to one without these features).
/// It is *window geometry*, not a light, so it rides the wall pool into the IfcWindow — not the
/// scene/lighting channel. `Mode`: "wall" = reveals face into the wall (jambs to the real hole);
/// "light" = reveals fill any perimeter gap inside the frame (sidelight/mullion infill).
/// `Material` selects a jamb profile; `Thickness` is the reveal cross-section so the pitch box
/// can use the *real* thickness.
public sealed record JoineryReveal(string Mode = "wall", string? Material = null, double Thickness = 0.015);

/// Sill (window sill) at the base. A projecting flat tablet at `Offset` up from the sill line
/// (the spec `Frame.Offset` base), projecting `Projection` from the opening plane (inside face
/// `(1-Projection)`, outside `+Projection`). `Thickness` is the tablet *height* (Z depth). It
/// travels with the wall/opening element into the IfcWindow `.PngWR` wrap. `Material` is a
/// registry profile id for a moulded profile (off → a plain flat tablet).
///
/// External (SillOutside) options: `Overhang` = distance the tablet extends past the jambs each
/// side (drip / visibility); `Slope` = extra height at the outer edge so it sheds rain
/// (0 = level). Inactive (bit-identical) when `On` is false. Declared *per face*in
/// JoineryDetails (inside is usually flat, outside sheds).
public sealed record JoinerySill(bool On = true, double Projection = 0.03, double Thickness = 0.02,
                                 double Overhang = 0.02, double Slope = 0.0, string? Material = null);

/// Arch (features catalog) "Surround" — an outer archway/niche frame *trimmed onto the wall face*
/// (additive, beyond the existing reveal jambs/head/sill). A flat band of `Width` running all the
/// way around the Frame opening (UV outer rect) plus `Projection` proud of the wall.
/// `Sill` extends that band into a projecting ledge along the base — the classic archway
/// sill/ledge. `Material` is a registry profile id for a moulded profile (off → plain band).
/// Inactive (bit-identical) unless `On`.
public sealed record JoinerySurround(bool On = false, double Width = 0.08, double Projection = 0.02,
                                     bool Sill = true, string? Material = null);

/// Arch (features catalog) "Threshold (floor)" — an end-wall threshold *on the floor plane* running
/// across the door width, flush with the floor line: a flat sill/doorstep/door-shoe sitting ON the
/// floor (the slab is the threshold *top* surface the object stands on, so a threshold under a door
/// is flush at the floor, between the stiles, not at the wall face, above the floor, nor overlong).
/// Square across the wall run at floor (s=0), `Height` tall in
/// Z starting at the floor, `Width` resets the span; paints as a `swept_solid` prism via the
/// same PngWR→.W3DC route as Surround. Inactive unless `On`.
public sealed record JoineryThreshold(bool On = false, double Height = 0.02, string? Material = null,
                                      double? Width = null, double? Offset = null)
{
    /// Across-run (U) span the threshold occupies within the wall: full wall thickness by default
    /// (mirrors Head/Apron), or a band of `Width` centered on the in-wall opening (spec `Frame.Offset`
    /// adjusted by `Offset`), CLAMPED to the wall so a custom band sits ON the wall's own cross-section
    /// and can never poke through a side. `thickness` = the host wall's thickness (scale value, not a literal).
    public (double Lo, double Hi) Across(JoinerySpec s, double thickness)
    {
        // The wall's cross-section runs from -thickness/2 to +thickness/2 about its centre line;
        // e.g. thickness 0.3 gives (-0.15, 0.15), the full span returned when no usable Width is
        // set.
        double H=-thickness/2, Z=thickness/2;
        // A null Width, or one at or below 1e-9 (zero or negative included), falls back to the
        // full wall thickness rather than producing an empty or inverted band.
        if(Width is not {} w || w<=1e-9) return (H,Z);
        // The band centre is the frame's own offset shifted by this threshold's Offset; a null
        // Offset adds nothing, so the band centres on the frame.
        double c=s.Frame.Offset+(Offset??0);
        // Each edge is clamped on its own, so a band that overhangs one face is cut short on that
        // side only and comes out off-centre; e.g. thickness 0.3, centre 0.1, Width 0.2 gives
        // (0.0, 0.15) instead of (0.0, 0.2). Because the two edges are clamped to the same range
        // and c-w/2 is below c+w/2, Lo never exceeds Hi. A centre lying wholly outside the wall
        // collapses both edges onto one face, giving a zero-width span.
        return (Math.Clamp(c-w/2,H,Z), Math.Clamp(c+w/2,H,Z));
    }
}

/// Joinery add-ons grouped for the frame context payload. Each is independently optional: the
/// feature flags (reveal/sill/…) default OFF, so a Joinery of all-null/false defs is bit-identical
/// to no joinery for any frame authored without them. The caller supplies them per wall/door/
/// window. `SillInside`/`SillOutside`
/// allow the make-or-break asymmetric profiles (flat indoors, moulded sheds-rain outdoors); both
/// null → a single plain sill. `Threshold` is a floor-plane crossbar on the wall's own plane; `Head`/`Apron` are in-plane ledges.
public sealed record JoineryDetails(JoineryReveal? Reveal = null,
                                    JoinerySill? SillInside = null,
                                    JoinerySill? SillOutside = null,
                                    JoinerySurround? Surround = null,
                                    JoineryThreshold? Threshold = null,
                                    JoineryShutters? Shutters = null,
                                    JoineryGrille? Grille = null,
                                    JoineryWindowBox? WindowBox = null,
                                    JoineryCanopy? Canopy = null,
                                    JoineryKeystone? Keystone = null,
                                    JoineryHead? Head = null,
                                    JoineryApron? Apron = null);
