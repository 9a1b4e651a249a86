using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Structure;

namespace Zensaren.Steel;

/// <summary>The hall styles: the built-in catalogue and the project's own
/// styles. A style is a name with a complete set of hall field values. The
/// project's own styles live on the project entity, under its key, as one JSON
/// array; entries that are not objects are skipped. A style is applied by its
/// <em>id</em>, never by its label; an own style's id has <see cref="Prefix"/>
/// and every other id is a catalogue style's.</summary>
public static class HallStyles
{
   /// <summary>The catalogue's key, on the project entity.</summary>
   public const string Key = "hallStyles";

   /// <summary>The prefix that marks a style id as the project's own.</summary>
   public const string Prefix = "own:";

   /// <summary>A section of the built-in section catalogue, by its name.</summary>
   private static Section P(string name) => Section.Catalogue[name];

   /// <summary>The shipped styles: one row each, every hall field given, so a
   /// style reads as a designation.</summary>
   public static readonly IReadOnlyList<Style> Catalogue =
   [
      new Style("hall-20", "Hall 20 m", HallSpec.Default, "20 m span, 6 m bays, 6 m eaves, 10°"),
      new Style("hall-30", "Hall 30 m", HallSpec.Default with
      {
         Span = 30, Bays = [6, 6, 6, 6, 6, 6, 6, 6], Eaves = 8, Pitch = 8,
         Column = P("IPE 600"), Rafter = P("IPE 500"),
         EavesHaunch = new Haunch(3, 0.5, "plates", 0.012, 0.016, 0.2, false),
         ApexHaunch = new Haunch(1.5, 0.25, "plates", 0.012, 0.016, 0.2, false),
         Gable = "frame", Post = P("IPE 300"), GableRafter = P("IPE 300"),
         Base = "fixed", Bracing = [1, 8],
      }, "30 m span, 6 m bays, 8 m eaves, 8°"),
      new Style("lean-to", "Lean-to 10 m", HallSpec.Default with
      {
         Span = 10, Bays = [5, 5, 5, 5], Eaves = 4, Pitch = 5, Roof = "mono",
         Column = P("HEA 240"), Rafter = P("IPE 300"),
         EavesHaunch = new Haunch(1, 0.3, "cut", 0.010, 0.012, 0, false),
         ApexHaunch = null, Gable = "posts", PostSpacing = 5,
         Post = P("IPE 200"), GableRafter = P("IPE 200"),
         Bracing = [1],
      }, "Mono-pitch, 10 m span, 5 m bays, 4 m eaves, 5°"),
   ];

   /// <summary>A hall style – a name for a complete set of hall field values.</summary>
   public sealed record Style(string Id, string Label, HallSpec Spec, string? Description = null)
   {
      /// <summary>Its catalogue row, the description only when it has one.</summary>
      public JsonObject ToJson()
      {
         // The catalogue row carries fields without placement, so applying a style never moves a
         // hall.
         var o = new JsonObject { ["id"] = Id, ["label"] = Label, ["attrs"] = HallStyles.Fields(Spec) };
         if (Description is not null)
         {
            o["description"] = Description;
         }
         return o;
      }
   }

   /// <summary>A style's values in catalogue shape, placement left out.</summary>
   public static JsonObject Fields(HallSpec s)
   {
      var f = s.ToJson();
      // Placement keys are dropped, so a style holds only design values and laying it over a hall
      // keeps where the hall stands.
      foreach (var k in HallSpec.Placement)
      {
         f.Remove(k);
      }
      return f;
   }

   /// <summary>Whether an id is an own style's, by its prefix.</summary>
   public static bool IsOwn(string? id) => id?.StartsWith(Prefix, StringComparison.Ordinal) == true;

   /// <summary>The project's own styles, id, label and fields.</summary>
   public static List<JsonObject> Own(IModelView m) =>
      (Spatial.Project(m)?.Attrs[Key] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];

   /// <summary>The fields a style's id names – its catalogue row or the
   /// project's own entry; an unknown id is none.</summary>
   public static JsonObject? Of(IModelView m, string? id)
   {
      if (!IsOwn(id))
      {
         // Ids without the prefix are looked up only in the catalogue, so an own entry can never
         // shadow a catalogue style.
         return Catalogue.FirstOrDefault(s => s.Id == id) is { } c ? Fields(c.Spec) : null;
      }
      // An entry whose attrs are not an object reads as no style.
      return Own(m).FirstOrDefault(s => (string?)s["id"] == id)?["attrs"] as JsonObject;
   }

   /// <summary>Saves an own style and returns its id. With an id
   /// (<paramref name="id"/>) it overwrites that entry in place; with none, and
   /// a label already in use, it overwrites that entry instead, under its own id,
   /// so a project with two styles of one name is not reachable by a save. The
   /// halls that keep the style take its new values.</summary>
   public static string Save(ICommandContext ctx, HallSpec spec, string label, string? id)
   {
      // Names are compared after trimming, so padded copies of one name meet the same entry.
      label = label.Trim();
      if (label.Length == 0)
      {
         throw new CommandException("A hall style needs a name.");
      }
      var proj = Spatial.Project(ctx.Model)
         ?? throw new CommandException("The model has no project.");
      var own = Own(ctx.Model);
      var existing = own.FirstOrDefault(s =>
         id is not null ? (string?)s["id"] == id : string.Equals((string?)s["label"], label, StringComparison.OrdinalIgnoreCase));
      if (id is not null && existing is null)
      {
         // An explicit id never creates an entry; only a save without an id makes a new one.
         throw new CommandException("The project has no such hall style.");
      }
      // A new own id is the prefix plus a fresh model id, so IsOwn holds for it.
      var sid = (string?)existing?["id"] ?? HallStyles.Prefix + ctx.NewId();
      var style = new JsonObject { ["id"] = sid, ["label"] = label, ["attrs"] = HallStyles.Fields(spec) };
      // Entries are cloned, since a JSON node may belong to one parent only and these still hang
      // on the old project attrs.
      var next = own.Select(s => (JsonNode?)((string?)s["id"] == sid ? style : s.DeepClone())).ToList();
      if (existing is null)
      {
         next.Add(style);
      }
      var attrs = proj.CloneAttrs();
      attrs[HallStyles.Key] = new JsonArray(next.ToArray());
      ctx.Replace(proj.With(attrs: attrs));
      // ToList takes the halls before updating, so the replacements do not disturb the
      // enumeration.
      foreach (var h in ctx.Model.OfClass("ZensarenSteelHall").Where(h => h.Str("style") == sid).ToList())
      {
         // Each hall keeps its own placement: the style fields are laid over its current spec,
         // then checked.
         Halls.Update(ctx, h, HallSpec.From(Fields(spec), Halls.SpecOf(h)).Check(), sid);
      }
      return sid;
   }

   /// <summary>Renames an own style – its fields kept.</summary>
   public static void Rename(ICommandContext ctx, string id, string label)
   {
      label = label.Trim();
      if (label.Length == 0)
      {
         throw new CommandException("A hall style needs a name.");
      }
      var proj = Spatial.Project(ctx.Model)
         ?? throw new CommandException("The model has no project.");
      var own = Own(ctx.Model);
      // Only own entries can be renamed; a catalogue id is not in this list and is refused.
      if (own.All(s => (string?)s["id"] != id))
      {
         throw new CommandException("The project has no such hall style.");
      }
      var attrs = proj.CloneAttrs();
      attrs[HallStyles.Key] = new JsonArray(own.Select(s =>
      {
         var r = (JsonObject)s.DeepClone();
         // Ids stay fixed, so halls that name the style still find it after the rename.
         if ((string?)r["id"] == id) r["label"] = label;
         return (JsonNode)r;
      }).ToArray());
      ctx.Replace(proj.With(attrs: attrs));
   }

   /// <summary>Deletes an own style – the halls that kept it keep their values
   /// but no longer name a style.</summary>
   public static void Delete(ICommandContext ctx, string id)
   {
      var proj = Spatial.Project(ctx.Model)
         ?? throw new CommandException("The model has no project.");
      var own = Own(ctx.Model);
      if (own.All(s => (string?)s["id"] != id))
      {
         throw new CommandException("The project has no such hall style.");
      }
      var attrs = proj.CloneAttrs();
      var left = own.Where(s => (string?)s["id"] != id).Select(s => (JsonNode?)s.DeepClone()).ToArray();
      // The last style's removal drops the key rather than leaving an empty array.
      if (left.Length > 0)
      {
         attrs[HallStyles.Key] = new JsonArray(left);
      }
      else attrs.Remove(HallStyles.Key);
      ctx.Replace(proj.With(attrs: attrs));
      foreach (var h in ctx.Model.OfClass("ZensarenSteelHall").Where(h => h.Str("style") == id).ToList())
      {
         var hattrs = h.CloneAttrs();
         // Removing the name alone leaves the hall's values unchanged, so its geometry stays as it
         // was.
         hattrs.Remove("style");
         ctx.Replace(h.With(attrs: hattrs));
      }
   }
}
