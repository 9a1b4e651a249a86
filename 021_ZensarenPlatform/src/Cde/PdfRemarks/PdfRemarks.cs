/*
 * Immutable records that hold the result of reading markup annotations from a PDF. PdfRead bundles
 * the page geometry, the decoded annotations, warning messages and a Skipped count. Each
 * PdfAnnotation carries an int Page, keeps its geometry as optional arrays and keeps its text
 * fields as nullable strings.
 */
namespace Zensaren.Platform.Cde.PdfRemarks;

// ---------------------------------------------------------------------------
// Result types
// ---------------------------------------------------------------------------

/// <summary>Geometry of one PDF page.</summary>
public sealed record PdfPageInfo(
   int    Index,
   double X0,
   double Y0,
   double X1,
   double Y1,
   int    Rotate)
{
   /// <summary>
   /// Width is the plain difference of the box's x corners, and Rotate is not applied, so a box
   /// from X0 0 to X1 612 gives Width 612 even when Rotate is 90.
   /// </summary>
   public double Width  => X1 - X0;
   /// <summary>
   /// Height likewise subtracts Y0 from Y1 with no rotation, so Y0 0 and Y1 792 give 792.
   /// </summary>
   public double Height => Y1 - Y0;
}

/// <summary>
/// One decoded PDF markup annotation.
/// </summary>
public sealed record PdfAnnotation(
   int              Page,
   string           Key,
   string           Subtype,
   string?          Name,
   double[]?        Rect,
   double[]?        QuadPoints,
   List<double[]>?  InkList,
   double[]?        Line,
   double[]?        Vertices,
   string?          Contents,
   string?          Author,
   string?          Subject,
   string?          Modified,
   string?          Created,
   string?          InReplyTo,
   string?          ReplyType,
   string?          State,
   string?          StateModel,
   string?          Intent,
   string?          Color);

/// <summary>Top-level result of reading the annotations of a PDF.</summary>
public sealed record PdfRead(
   List<PdfPageInfo>  Pages,
   List<PdfAnnotation> Annotations,
   List<string>        Warnings,
   int                 Skipped);
