/*
 * Reads and checks the style object kept under a page's "style" key. Parse is lenient: it keeps
 * each field that passes its range or format test, drops the rest, and returns null when none
 * survives. Check is strict: any present field that would fail raises a CommandException with a
 * message for the user.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Drawing.Documents;
using Zensaren.Model;

namespace Zensaren.Platform.Documents;

/// <summary>The look of a document (or a template): body font, body size, the headings' colour, a logo and the font of its PDF. It lives in the document's page, so it is
/// saved with the document and with a template.</summary>
public static class DocumentStyles
{
	public static readonly string[] Fonts      = ["Arial", "Calibri", "Times New Roman", "Georgia", "Verdana", "Liberation Sans"];
	public static readonly string[] PdfFonts   = ["helvetica", "times"];
	public const           double   MinSize    = 6,   // points
	                                MaxSize    = 24;
	public const           double   MaxLogoWidth = 120; // mm
	public const           int      MaxLogoBytes = 1024 * 1024;
	private static readonly Regex   Hex   = new(@"^#[0-9a-fA-F]{6}$", RegexOptions.Compiled);
	/// <summary>
	/// Decodes base64 logo data, cutting everything up to the first comma so a data-URL prefix is
	/// tolerated; blank or malformed input gives null instead of throwing.
	/// </summary>
	private static byte[]? Bytes(string? b64)
	{
		if (string.IsNullOrWhiteSpace(b64)) return null;
		try { return Convert.FromBase64String(b64.Contains(',') ? b64[(b64.IndexOf(',') + 1)..] : b64); }
		catch (FormatException) { return null; }
	}
	/// <summary>The part of a page that is a style.</summary>
	public static DocStyle? Parse(JsonNode? node)
	{
		if (node is not JsonObject o || o.Count == 0) return null;
		string?  font   = ((string?)o["font"])?.Trim() is { Length: > 0 and <= 64 } f ? f : null;
		// A size outside 6 to 24 points, or not a number, is dropped: 5 gives null, 12 stays 12.
		double?  size   = Json.Number(o["size"]) is { } s && s is >= MinSize and <= MaxSize ? s : null;
		string?  head   = (string?)o["headingColor"] is { } c && Hex.IsMatch(c) ? c.ToLowerInvariant() : null;
		string?  pdf    = ((string?)o["pdfFont"])?.Trim().ToLowerInvariant() is { } p && PdfFonts.Contains(p) ? p : null;
		DocLogo? logo   = null;
		if (o["logo"] is JsonObject l && Bytes((string?)l["data"]) is { Length: > 0 and <= MaxLogoBytes } data)
		{
			// A missing or non-positive width falls back to 30 mm, and a larger one is clamped:
			// 200 becomes 120.
			double w = Json.Number(l["w"]) is { } lw and > 0 ? Math.Min(lw, MaxLogoWidth) : 30;
			var raw = new DocLogo(data, w, (string?)l["position"] == "right" ? "right" : "left");
			// The logo is kept only when DocLogo yields pixels from the bytes; otherwise it is
			// dropped without an error.
			if (raw.Pixels is not null) logo = raw;
		}
		// A style in which no field survives reads as no style at all.
		return font is null && size is null && head is null && pdf is null && logo is null ? null : new(font, size, head, pdf, logo);
	}
	/// <summary>Refuses a style that does not read back, with a word to the user.</summary>
	public static void Check(JsonObject? page)
	{
		if (page?["style"] is not { } node) return;
		if (node is not JsonObject o) throw new CommandException("A style is a JSON object.");
		if (o["font"] is { } f && (((string?)f)?.Trim() is not { Length: > 0 and <= 64 } )) throw new CommandException("A style's font is a family name.");
		// A size that is not a number fails this pattern too, so here it is refused rather than
		// dropped as in Parse.
		if (o["size"] is { } s && Json.Number(s) is not (>= MinSize and <= MaxSize))
			throw new CommandException($"A style's text size is between {MinSize} and {MaxSize} pt.");
		if (o["headingColor"] is { } c && ((string?)c is not { } hx || !Hex.IsMatch(hx)))
			throw new CommandException("A style's heading colour is written #rrggbb.");
		if (o["pdfFont"] is { } pd && (((string?)pd) is not { } pn || !PdfFonts.Contains(pn.Trim().ToLowerInvariant())))
			throw new CommandException("The PDF's font is helvetica or times.");
		if (o["logo"] is { } lg)
		{
			if (lg is not JsonObject lo) throw new CommandException("A style's logo is a JSON object.");
			if (Bytes((string?)lo["data"]) is not { } data) throw new CommandException("The logo's picture is base64.");
			if (data.Length > MaxLogoBytes) throw new CommandException($"The logo's file is over {MaxLogoBytes / 1024} KB: make it smaller.");
			// The width and position here are placeholders; the call only tests whether the bytes
			// yield pixels.
			if (new DocLogo(data, 30, "left").Pixels is null) throw new CommandException("The logo is a PNG or JPEG picture.");
			if (lo["w"] is { } w && (Json.Number(w) is not (> 0 and <= MaxLogoWidth)))
				throw new CommandException($"The logo's width is up to {MaxLogoWidth} mm.");
		}
	}
}
