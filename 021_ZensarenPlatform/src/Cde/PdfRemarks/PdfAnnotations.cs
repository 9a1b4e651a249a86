/*
 * Reads the markup annotations of a PDF into records, along with each page's visible box and
 * rotation, and maps points on a page onto a sheet in millimetres. Read walks the pages in order
 * and clips each crop box to its media box. It turns each visible markup annotation into a
 * PdfAnnotation, and a failure on one page or annotation becomes a warning rather than ending the
 * read. PdfPageMap takes one page record and a paper size and converts user-space points to
 * top-left, y-down millimetres, swapping axes for quarter-turns and scaling each axis.
 */
using System;
using System.Linq;




namespace Zensaren.Platform.Cde.PdfRemarks;

/// <summary>Reads the comments on a PDF.</summary>
public static class PdfAnnotations {
  /// <summary>
  /// Subtypes kept as comments; an annotation with any other subtype is counted as skipped and not
  /// read.
  /// </summary>
  private static readonly System.Collections.Generic.HashSet<string> Markup = new() {
    "Text", "FreeText", "Highlight", "Underline", "Squiggly", "StrikeOut",
    "Ink", "Square", "Circle", "Line", "Polygon", "PolyLine", "Stamp", "Caret", "Redact",
    "FileAttachment"
  };

  /// <summary>Reads all the comments, page by page.</summary>
  public static PdfRead Read(byte[] pdf) {
    var doc = PdfDocument.Load(pdf);
    var geo = new System.Collections.Generic.List<PdfPageInfo>();
    var list = new System.Collections.Generic.List<PdfAnnotation>();
    // Counts annotations skipped for a non-markup subtype or a Hidden/NoView flag, and is returned
    // as the result's last field.
    var page = 0;
    System.Collections.Generic.List<PdfDocument.Page> pages;
    // If the pages cannot be listed, an empty list still lets the result carry the warning.
    try { pages = doc.Pages(); }
    catch (Exception error) {
      doc.Warnings.Add("The pages could not be read: " + error.Message);
      pages = [];
    }
    for (var at = 0; at < pages.Count; at++) {
      var item = pages[at];
      var box = item.MediaBox;
      var crop = item.CropBox;
      // Intersects the crop box with the media box, e.g. media [0,0,612,792] and crop
      // [10,10,700,800] give [10,10,612,792].
      if (crop != null)
        box = [
          Math.Max(box[0], crop[0]), Math.Max(box[1], crop[1]),
          Math.Min(box[2], crop[2]), Math.Min(box[3], crop[3])
        ];
      // An empty or inverted intersection falls back to the media box; the negated comparisons
      // also catch NaN.
      if (!(box[2] > box[0]) || !(box[3] > box[1]))
        box = item.MediaBox;
      // The page record is added before its annotations are read, so geometry exists even when
      // they fail.
      geo.Add(new PdfPageInfo(at, box[0], box[1], box[2], box[3], item.Rotate));
      PdfArray annotations;
      try { annotations = doc.Array(item.Dict["Annots"]); }
      catch (Exception error) {
        doc.Warnings.Add($"Page {at + 1}: its annotations could not be read ({error.Message}).");
        continue;
      }
      if (annotations == null) continue;
      for (var i = 0; i < annotations.Items.Count; i++) {
        try {
          var obj = annotations.Items[i];
          var a = doc.Dict(obj);
          // Entries that are not dictionaries are passed over without being counted as skipped.
          if (a == null) continue;
          var sub = doc.Name(a["Subtype"]) ?? "";
          if (!Markup.Contains(sub)) {
            page++;
            continue;
          }
          var flags = (int)(doc.Number(a["F"]) ?? 0);
          // In the PDF annotation flags, bit 2 is Hidden and bit 32 is NoView; either one skips
          // the annotation.
          if ((flags & 2) != 0 || (flags & 32) != 0) {
            page++;
            continue;
          }

          // Indirect annotations get a "num:gen" id; direct ones get page and index, e.g. "p3#5"
          // for the sixth on page 3.
          var id = obj is PdfRef reference ? reference.Num + ":" + reference.Gen : $"p{at + 1}#{i}";
          // Uses the same "num:gen" form as the id, so a reply's parent can match the id of the
          // annotation it answers.
          string parent = a["IRT"] is PdfRef r ? r.Num + ":" + r.Gen : null;
          // Strokes with fewer than two numbers are dropped, and an empty stroke list becomes
          // null.
          var ink = doc.Array(a["InkList"])?.Items
                      .Select(x => doc.Numbers(x))
                      .Where(x => x is { Length: >= 2 })
                      .Select(x => x)
                      .ToList();
          // Array fields pass through Finite with their group size, and State and StateModel
          // accept either a name or a string.
          list.Add(new(
            at, id, sub, doc.Text(a["NM"]),
            Finite(doc.Numbers(a["Rect"]), 4),
            Finite(doc.Numbers(a["QuadPoints"]), 8),
            ink is { Count: > 0 } ? ink : null,
            Finite(doc.Numbers(a["L"]), 4),
            Finite(doc.Numbers(a["Vertices"]), 2),
            doc.Text(a["Contents"]) ?? "",
            Blank(doc.Text(a["T"])), Blank(doc.Text(a["Subj"])),
            PdfText.Date(doc.Text(a["M"])), PdfText.Date(doc.Text(a["CreationDate"])),
            parent, doc.Name(a["RT"]),
            doc.Name(a["State"]) ?? Blank(doc.Text(a["State"])),
            doc.Name(a["StateModel"]) ?? Blank(doc.Text(a["StateModel"])),
            doc.Name(a["IT"]), Colour(doc.Numbers(a["C"]))));
        }
        catch (Exception error) {
          // One unreadable annotation is reported and the loop moves on to the next.
          doc.Warnings.Add($"Page {at + 1}: an annotation could not be read ({error.Message}).");
        }
      }
    }
    // The no-page warning is added only when no earlier warning already explains the empty result.
    if (pages.Count == 0 && doc.Warnings.Count == 0) doc.Warnings.Add("The file has no page.");
    // Distinct collapses repeated warnings.
    return new(geo, list, doc.Warnings.Distinct().ToList(), page);
  }

  /// <summary>
  /// Turns empty or whitespace-only text into null and trims the rest.
  /// </summary>
  private static string Blank(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

  /// <summary>
  /// Gives null unless the array is non-empty, its length is a multiple of group and every value is
  /// finite; e.g. a five-number Rect becomes null.
  /// </summary>
  private static double[] Finite(double[] a, int group) => a != null && a.Length > 0 &&
                                                           a.Length % group == 0 && a.All(double.IsFinite)
                                                              ? a
                                                              : null;

  /// <summary>A CMYK, RGB or grey colour, into a <c>#rrggbb</c>.</summary>
  public static string Colour(double[] c) {
    // Clamps a channel to 0..1 and scales it to a byte, e.g. 0.2 gives 51, written as "33".
    int B(double v) => (int)Math.Round(Math.Clamp(v, 0, 1) * 255);
    if (c == null) return null;
    double r, g, bb;
    switch (c.Length) {
      case 1: r = g = bb = c[0]; break;
      case 3: (r, g, bb) = (c[0], c[1], c[2]); break;
      // CMYK to RGB, e.g. [0,1,1,0] gives r=1, g=0, b=0, so "#ff0000".
      case 4: (r, g, bb) = ((1 - c[0]) * (1 - c[3]), (1 - c[1]) * (1 - c[3]), (1 - c[2]) * (1 - c[3])); break;
      // Any other length, including zero, gives null.
      default: return null;
    }

    return "#" + B(r).ToString("x2") + B(g).ToString("x2") + B(bb).ToString("x2");
  }
}

/// <summary>One page, routed to the sheet.</summary>
public sealed record PdfPageMap(PdfPageInfo Page, double PaperW, double PaperH) {
  /// <summary>PDF points per millimetre.</summary>
  public const double Pt = 72.0 / 25.4;

  /// <summary>The page's displayed size in points — the crop box clipped to the media box, swapped by
  /// a quarter-turn.</summary>
  public (double W, double H) Displayed {
    get {
      // Any rotation other than 90 or 270 keeps width and height unswapped.
      if (Page.Rotate is 90 or 270) return (Page.Height, Page.Width);
      return (Page.Width, Page.Height);
    }
  }

  /// <summary>The ratio of the paper's size to the page's displayed size in millimetres, per axis.</summary>
  public (double X, double Y) Scale {
    get {
      var (w, h) = Displayed;
      // For example, a 595.276 × 841.89 pt page is 210 × 297 mm, so paper 420 mm wide gives an X
      // scale of 2; a zero size gives 1.
      return (w > 0 ? PaperW / (w / Pt) : 1, h > 0 ? PaperH / (h / Pt) : 1);
    }
  }

  /// <summary>Whether the page's displayed size differs from the paper's by more than half a
  /// millimetre.</summary>
  public bool Scaled {
    get {
      var (w, h) = Displayed;
      // Compares sizes in millimetres with a 0.5 mm tolerance on each axis.
      return Math.Abs(w / Pt - PaperW) > 0.5 || Math.Abs(h / Pt - PaperH) > 0.5;
    }
  }

  /// <summary>A point on this page, in user space, as millimetres on the sheet from its top-left
  /// corner, y down, rounded to three decimals. Exact under a quarter-turn.</summary>
  public (double X, double Y) ToSheet(double ux, double uy) {
    double x, y;
    // Each case measures from the displayed top-left corner; rotations other than 90, 180 and 270
    // take the unrotated mapping.
    switch (Page.Rotate) {
      case 90:
        x = uy - Page.Y0;
        y = ux - Page.X0;
        break;
      case 180:
        x = Page.X1 - ux;
        y = uy - Page.Y0;
        break;
      case 270:
        x = Page.Y1 - uy;
        y = Page.X1 - ux;
        break;
      default:
        x = ux - Page.X0;
        y = Page.Y1 - uy;
        break;
    }

    var (sx, sy) = Scale;
    // Turns points into millimetres, applies the per-axis scale and rounds to three decimals.
    return (Math.Round(x / Pt * sx, 3), Math.Round(y / Pt * sy, 3));
  }
}
