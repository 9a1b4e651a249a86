using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drawing.Documents;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Platform.Documents;

/// The document feature's editing pieces: „InputDefs" normalises a document's
/// declared inputs; „Register" makes two queries — „document.source" hands the
/// client a document's own content (name, language, page, blocks, declared
/// inputs, inputs), and „document.block" fills blocks of it against a scope.
public static class DocumentEditing
{
   /// A key is 1 to 64 letters, digits, „_", „-" or „.".
   private static bool IsKey(string k) =>
      k.Length is > 0 and <= 64 && k.All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_');

   /// Normalise a document's declared inputs: a list of „{key, label, multiline?,
   /// default?, group?}" — a key per input, a label (the key if left out),
   /// whether it's multi-line (true unless given as false), an optional default
   /// text, and an optional group (none if left out or blank).
   public static JsonArray InputDefs(JsonArray defs)
   {
      var keep = new JsonArray();
      var keys = new HashSet<string>(StringComparer.Ordinal);

      foreach (var node in defs)
      {
         if (node is not JsonObject o)
            throw new CommandException("An input definition is {key, label, multiline?, default?, group?}.");

         // A missing or null key becomes "", which fails IsKey. Surrounding spaces are dropped
         // before the check, so " a " and "a" count as the same key.
         var key = (string?)o["key"] is { } k ? k.Trim() : "";
         if (!IsKey(key))
            throw new CommandException($"„{key}” is not an input's key (letters, digits, _ - .).");
         // Keys are compared ordinally after trimming, so "A" and "a" are two different inputs.
         if (!keys.Add(key))
            throw new CommandException($"The input „{key}” is defined twice.");

         // The label's type is checked before the string cast, so a number or object label fails
         // here with a clear message. A null label counts as left out and falls back to the key.
         if (o["label"] is { } l && l.GetValueKind() != System.Text.Json.JsonValueKind.String)
            throw new CommandException($"The input „{key}”'s label is text.");
         var label = (string?)o["label"] is { } t ? t.Trim() : null;

         var group = (string?)o["group"] is { } g ? g.Trim() : null;

         // Only a JSON boolean false turns multi-line off; a missing value, null, the string
         // "false" or a number all leave it true.
         var multiline = o["multiline"] is not JsonValue mv || !mv.TryGetValue(out bool mb) || mb;

         keep.Add(new DocInput(key,
            label is { Length: > 0 } ? label : key, multiline,
            (string?)o["default"],
            group is { Length: > 0 } ? group : null).ToJson());
      }

      return keep;
   }

   public static void Register(IModuleRegistry r)
   {
      // A document's own content.
      r.Query("document.source", (q, a) =>
      {
         var doc = Documents.Require(q.Model, (string)a["id"]!);
         return new JsonObject
         {
            ["id"] = doc.Id,
            ["name"] = doc.Name,
            ["lang"] = doc.Str("lang"),
            ["page"] = doc.Attrs["page"]?.DeepClone() ?? new JsonObject(),
            ["blocks"] = doc.Attrs["blocks"]?.DeepClone() ?? new JsonArray(),
            ["inputDefs"] = doc.Attrs["inputDefs"]?.DeepClone() ?? new JsonArray(),
            ["inputs"] = doc.Attrs["inputs"]?.DeepClone() ?? new JsonObject()
         };
      });

      // Blocks of a document — „blocks", or a single „block" — filled against
      // the request's scope: the filled blocks, the missing inputs, the scope
      // they were filled in and the items.
      r.Query("document.block", (q, a) =>
      {
         var doc = Documents.Require(q.Model, (string)a["id"]!);
         // A "blocks" array wins over "block". If neither is given, the blocks are empty; a
         // "block" that isn't an object throws. The blocks are cloned so that checking and filling
         // never touch the request's nodes.
         var blocks = (a["blocks"] as JsonArray)?.DeepClone().AsArray()
                      ?? (a["block"] is JsonObject b
                         ? new JsonArray((JsonNode)b.DeepClone())
                         : a["block"] is null
                           ? new JsonArray()
                           : throw new CommandException("A block is a JSON object."));
         DocumentBlocks.Check(blocks);

         var (out_, missing, scope, items) = DocumentFill.FillPart(
            q, doc, blocks, DocScope.Chain(a["scope"]));

         return new JsonObject
         {
            ["blocks"] = new JsonArray([.. out_.Select(DocumentJson.Block)]),
            ["missing"] = new JsonArray([.. missing.Select(m => (JsonNode)m)]),
            ["scope"] = new JsonObject(scope.OrderBy(x => x.Key, StringComparer.Ordinal)
               .Select(x => new KeyValuePair<string, JsonNode?>(x.Key, x.Value))),
            ["items"] = new JsonArray([.. items.Select(c => (JsonNode)c)])
         };
      });
   }
}
