using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Structure;

namespace Zensaren.Steel;

/// <summary>The portal frame hall – the editor of the <c>hallPreview</c> query.
/// The form keeps a <em>draft</em>: every field the user typed since the last
/// fetch, as the field itself. The query merges the draft over the hall being
/// edited, so a structure refused by the check travels back as the
/// <c>problem</c> of an<em> answer</em>, and the form keeps the text across the
/// round trip instead of losing it to an error. The answer also carries
/// <c>attrs</c>, the draft made whole.</summary>
public static class HallCommands
{
   /// <summary>Registers the resource class, the styles catalogue, the hall
   /// commands and the preview query.</summary>
   public static void Register(IModuleRegistry r)
   {
      // The class carries no field descriptors of its own; a hall's fields come through the
      // commands and the preview query.
      r.Class(new ClassDescriptor("ZensarenSteelHall", "Portal frame hall", Array.Empty<FieldDescriptor>(),
         "#8a96a3", "resource"));
      r.Catalog(HallStyles.Key, new JsonArray(HallStyles.Catalogue.Select(x => x.ToJson()).ToArray()));
      r.Command("addHall", "Portal frame hall", (ctx, a) =>
      {
          var q = ctx.Model;
          var level = Spatial.Require(q, (string?)a["storeyId"] ?? Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id,
             "IfcBuildingStorey");
         var (s, style) = Draft(ctx.Model, null, a);
         return (JsonNode?)new JsonObject { ["id"] = Halls.Add(ctx, level, s.Check(), style).Id };
      });
      r.Command("updateHall", "Change hall", (ctx, a) =>
      {
          var h = Spatial.Require(ctx.Model, (string?)a["id"], "ZensarenSteelHall");
         var (s, style) = Draft(ctx.Model, h, a);
         Halls.Update(ctx, h, s.Check(), style);
         return null;
      });
      r.Query("hallPreview", (q, a) =>
      {
          // With no id the preview draws a new hall from the default; with one, an unknown id
          // fails here rather than being reported as a problem.
          var h = (string?)a["id"] is string id ? Spatial.Require(q.Model, id, "ZensarenSteelHall") : null;
         var s = Draft(q.Model, h, a).Spec;
         // Only the check's refusal becomes an answer, so the form keeps the typed text; any other
         // failure still propagates.
         try { s.Check(); }
         catch (CommandException e)
         {
            // The merged draft goes back even when refused, so the form can show every field
            // beside the problem.
            return new JsonObject { ["problem"] = e.Message, ["attrs"] = s.ToJson() };
         }
         var preview = Halls.Preview(s);
         preview["attrs"] = s.ToJson();
         return preview;
      });
      r.Command("setHaunch", "Haunch", (ctx, a) =>
      {
          // A missing id is looked up as the empty string, so it takes the same refusal as an id
          // of another class.
          if (ctx.Model.Get((string?)a["id"] ?? "") is not { Class: "ZensarenSteelMember" } m)
         {
            throw new CommandException("Only a member takes a haunch.");
         }
         if ((string?)a["end"] is not ("start" or "end"))
         {
            throw new CommandException("A haunch is at the member's start or its end.");
         }
         var h = Haunch.Parse(a["haunch"]);
         var (st, en) = Haunch.Of(m);
         if ((string?)a["end"] == "start")
         {
            // A haunch set here is marked as the member's own; a null haunch clears that end.
            st = h is null ? null : h with { Own = true };
         }
         else en = h is null ? null : h with { Own = true };
         var attrs = m.CloneAttrs();
         // With neither end left, the attribute is removed rather than stored empty.
         if (Haunch.Json2(st, en) is { } hj)
         {
            attrs["haunches"] = hj;
         }
         else attrs.Remove("haunches");
         var edited = m.With(null, attrs);
         // Only a haunch being set is checked against the member's body, and only when the member
         // has an axis; clearing never fails.
         if (h is not null && MemberAxes.Of(ctx.Model, edited) is { } axis)
         {
            var (first, last) = SteelEnd.Of(edited);
            var issues = new List<string>();
            Haunches.Of(edited, axis, SteelBody.Build(ctx.Model, axis, first, last, null, "member"), issues);
            // Only the first issue is reported, and the member is left unchanged.
            if (issues.Count > 0) throw new CommandException(issues[0]);
         }
         ctx.Replace(edited);
         return null;
      });
      r.Command("saveHallStyle", "Save hall style", (ctx, a) =>
      {
          var h = (string?)a["id"] is string id ? Spatial.Require(ctx.Model, id, "ZensarenSteelHall") : null;
         var (s, _) = Draft(ctx.Model, h, a);
         // The spec is checked before the style is saved, so a refused draft never becomes a
         // style.
         var style = HallStyles.Save(ctx, s.Check(), (string?)a["name"] ?? "", (string?)a["styleId"]);
         if (h is not null)
         {
            // The hall is fetched again because the save may already have updated halls that keep
            // this style.
            Halls.Update(ctx, ctx.Model.Get(h.Id)!, s, style);
         }
         return new JsonObject { ["styleId"] = style };
      });
      r.Command("renameHallStyle", "Rename hall style", (ctx, a) =>
      {
          HallStyles.Rename(ctx, (string?)a["styleId"] ?? "", (string?)a["name"] ?? ""); return null;
      });
      r.Command("deleteHallStyle", "Delete hall style", (ctx, a) =>
      {
          HallStyles.Delete(ctx, (string?)a["styleId"] ?? ""); return null;
      });
   }

   /// <summary>The hall the form draws, and the style the draft names. The start
   /// is the hall being edited, else the default one. A named style is laid over
   /// the start, then the written fields over that. The style returned is the
   /// named one; with none named and no field written, the hall's remembered
   /// style; else none.</summary>
   public static (HallSpec Spec, string? Style) Draft(IModelView m, Entity? hall, JsonObject a)
   {
      // The draft always has a full start: the edited hall's spec or the default.
      var start = hall is null ? HallSpec.Default : Halls.SpecOf(hall);
      var given = a["attrs"] as JsonObject ?? new JsonObject();
      var style = (string?)a["style"];
      var basis = style is not null
         ? HallSpec.From(HallStyles.Of(m, style) ?? throw new CommandException($"There is no hall style „{style}”."), start)
         : start;
      var spec = HallSpec.From(given, basis);
      // Any written field detaches the hall from its remembered style, since its values no longer
      // match that style's.
      return (spec, style ?? (given.Count == 0 ? (string?)hall?.Str("style") : null));
   }
}
