namespace Zensaren.Architecture;

// A keystone on an opening: off by default, ~14cm wide × 24cm tall with a 3cm projection
// from the wall face, an optional material and a colour.
public record JoineryKeystone(
    bool On = false,
    double Width = 0.14,
    double Height = 0.24,
    double Projection = 0.03,
    string? Material = null,
    string Color = "#e6dfd0");

// Optional materials for the parts of a window or door: frame, glass, operable leaf, hardware,
// board and sash. Unset parts are left out of the JSON.
public record JoineryMaterials(
    string? Frame = null,
    string? Glass = null,
    string? Leaf = null,
    string? Hardware = null,
    string? Board = null,
    string? Sash = null);

// The meeting seam between a window's operable leaf and its fixed frame: the seam type, the side it
// sits on, its optional dimensions and whether the edge is rebated.
public record JoineryMeeting(
    string Type,
    string Side,
    double? PuziWidth = null,
    double? MarginPit = null,
    bool ReboundEdge = false);
