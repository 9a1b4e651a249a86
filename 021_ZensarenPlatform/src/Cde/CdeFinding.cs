/*
 * Models conformity findings that serialize to JSON and the context that checks run over, which
 * caches a drawing hash per sheet id and reads trimmed title-block fields from sheets.
 */
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform.Cde;

/// <summary>
/// A single conformity result. <c>Block</c> marks a blocking finding; <c>Warn</c> a warning.
/// </summary>
public sealed record CdeFinding(
  string Rule, string Severity, string Message,
  string? EntityId = null, string? SheetId = null, string? ViewId = null)
{
  public const string Block = "block", Warn = "warn";

  public JsonObject ToJson()
  {
    var o = new JsonObject { ["rule"] = Rule, ["severity"] = Severity, ["message"] = Message };
    // Optional ids left null are omitted from the JSON rather than written as null.
    if (EntityId is not null) o["entityId"] = EntityId;
    if (SheetId is not null) o["sheetId"] = SheetId;
    if (ViewId is not null) o["viewId"] = ViewId;
    return o;
  }

  /// <summary>
  /// Exact, case-sensitive match: "warn" or any other severity counts as non-blocking.
  /// </summary>
  public bool Blocking => Severity == Block;
}

/// <summary>What a check runs over.</summary>
public sealed record CdeCheckContext(
  IQueryContext Query, IReadOnlyList<Entity> Sheets, string Revision, CdeNaming Naming)
{
  readonly Dictionary<string, string> _hashes = [];

  public IModelView Model => Query.Model;

  /// <summary>
  /// Computed on first request per sheet id, then reused for this context's lifetime.
  /// </summary>
  public string DrawingHash(Entity sheet) =>
    _hashes.TryGetValue(sheet.Id, out var h) ? h : _hashes[sheet.Id] = Zensaren.Platform.Sheets.DrawingHash(Query, sheet);

  /// <summary>
  /// Null when titleBlock isn't an object, the value isn't a string, or it is blank; "  A1 " yields
  /// "A1".
  /// </summary>
  public static string? Field(Entity sheet, string key) =>
    (sheet.Attrs["titleBlock"] as JsonObject)?[key] is JsonValue v && v.TryGetValue<string>(out var s)
      && s.Trim().Length > 0 ? s.Trim() : null;
}
