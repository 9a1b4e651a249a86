using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Platform;

/// <summary>
/// Load-bearing as a service.
///
/// <b>Three kinds of answer, keeping them apart.</b> What someone has said
/// on the element, what the element's LoadBearing parameter says, and what
/// the model holds in a file's Common property set. Said wins. The others
/// fill in: the parameter where someone has said nothing, the file where
/// neither has. Said disagreeing with the parameter (or, lacking one, the
/// file) is answered with what was said, and flagged. An occurrence with no
/// answer of its own answers with its type's.
///
/// <b>Views and analysis answer differently, and both can.</b> A wall that
/// nobody has answered bears in both unless it or its type is a partition;
/// the view gives its class as the reason, analysis the thickness rule.
/// Other classes bear in a view only where they bear unless said, and in
/// analysis unless they never bear.
/// </summary>
public static class StructuralUsage
{
  public const string Key = "loadBearing";
  public const string Field = "structural";

  // The classes whose occurrences may be asked whether they bear.
  public static readonly IReadOnlySet<string> Classes = new HashSet<string>
  {
    "IfcWall", "IfcWallStandardCase", "IfcCurtainWall", "IfcSlab", "IfcRoof",
    "IfcColumn",
    "IfcBeam", "IfcFooting", "IfcPile", "IfcMember", "IfcPlate",
    "IfcCovering",
    // finish zones
    "ZensarenRoomFinish", "ZensarenFinishZone",
  };

  // Asked about but never bearing: a covering or a finish zone carries
  // nothing, so it can be neither set nor counted as bearing.
  private static readonly HashSet<string> Never = new()
  {
    "IfcCovering", "ZensarenRoomFinish", "ZensarenFinishZone",
  };

  private static readonly HashSet<string> BearingUnlessSaid = new()
  {
    "IfcSlab", "IfcColumn", "IfcBeam", "IfcRoof", "IfcFooting", "IfcPile",
  };

  public static bool Applies(string cls)
  {
    // Type classes are judged as their occurrence class, so "IfcWallType" is checked as "IfcWall".
    // Only the trailing four characters "Type" are removed.
    var shape = cls.EndsWith("Type", StringComparison.Ordinal)
      ? cls[..^4]
      : cls;
    return Tickable(shape);
  }

  /// <summary>
  /// Whether a class may be asked and may be set - the shape an answer
  /// arrives at once the type suffix has been stripped, since a bearing
  /// wall said on its type arrives as IfcWallType. Never classes are
  /// coverings and finish zones: a set command must refuse them.
  /// </summary>
  private static bool Tickable(string cls)
    => Classes.Contains(cls) && !Never.Contains(cls);

  // One reading, not one per origin: a file answers as IfcBoolean text and
  // a client as JSON, and two readings drift apart while looking like one.
  private static bool? Bool(System.Text.Json.Nodes.JsonNode n)
  {
    // A property value may arrive wrapped as {"value": ...} or bare, and both forms are read the
    // same way.
    if (n is System.Text.Json.Nodes.JsonObject o && o["value"] is { } v)
      n = v;
    if (n is not System.Text.Json.Nodes.JsonValue val) return null;
    if (val.TryGetValue<bool>(out var b)) return b;
    // Surrounding dots are trimmed so IfcBoolean text such as ".T." or ".F." reads as "t" or "f".
    // Text outside the listed words gives null, not false.
    if (val.TryGetValue<string>(out var s))
      return s.Trim().Trim('.').ToLowerInvariant() switch
      {
        "true" or "yes" or "1" or "t" => true,
        "false" or "no" or "0" or "f" => false,
        _ => null,
      };
    return null;
  }

  /// <summary>
  /// An entity's answer: its own said, else its LoadBearing parameter, else
  /// its file's Common property set, each named by the source given. Its
  /// own said conflicts where the parameter, or lacking one the file, says
  /// otherwise.
  /// </summary>
  internal static (bool Said, string Source, bool Conflict)? Resolve(Entity x, string own, string pset, string file)
  {
    var explicitOn = Own(x);
    var typed = Typed(x);
    var disk = FromFile(x);
    // The conflict check compares what was said against the parameter, and against the file only
    // where no parameter answers. If the parameter says true and the file says false, said false
    // conflicts and said true does not.
    var imported = typed ?? disk;
    if (explicitOn is { } say)
    {
      // A conflict needs a second answer to disagree with. When neither the parameter nor the file
      // answers, what was said never conflicts.
      return (say, own, imported is { } different && different != say);
    }
    // When nothing was said, the parameter outranks the file, and disagreement between those two
    // is not flagged.
    if (typed is { } t) return (t, pset, false);
    if (disk is { } d) return (d, file, false);
    return null;
  }

  /// <summary>
  /// Only a JSON boolean counts as said. A string "true" stored under the key reads as not said.
  /// </summary>
  public static bool? Own(Entity x)
  {
    // "not asked" IS `null`, which is what the client needs to tell the
    // two apart.
    if (x.Attrs[Key] is not System.Text.Json.Nodes.JsonValue v
        || !v.TryGetValue<bool>(out var said))
      return null;
    return said;
  }

  /// <summary>
  /// The element's LoadBearing parameter, where the parameter names no
  /// property set or a Pset_ one. A value that does not read as true reads
  /// as false.
  /// </summary>
  public static bool? Typed(Entity x)
  {
    if (x.Attrs["params"] is not System.Text.Json.Nodes.JsonArray ps) return null;
    foreach (var o in ps.OfType<System.Text.Json.Nodes.JsonObject>())
      if (string.Equals((string?)o["name"], "LoadBearing",
            StringComparison.OrdinalIgnoreCase))
      {
        // Any Pset_ set, or none named at all.
        if (((string?)o["pset"])?.StartsWith("Pset_", StringComparison.Ordinal) == false)
          continue;
        // Read as Bool reads, but this never yields null for a present parameter. Any
        // unrecognised value reads as false.
        return o["value"] is System.Text.Json.Nodes.JsonValue v && Bool(v) == true;
      }
    return null;
  }

  /// <summary>
  /// What the file holds: LoadBearing in a Pset_...Common property set,
  /// read from the element's own properties first, then from those it was
  /// imported with.
  /// </summary>
  public static bool? FromFile(Entity x)
  {
    var sources = new[]
    {
      x.Attrs["properties"],
      x.Attrs["imported"]?["properties"],
    };
    // The first LoadBearing that reads as a boolean wins. The element's own properties come before
    // the imported ones, and an unreadable value lets the search go on.
    foreach (var node in sources)
      if (node is System.Text.Json.Nodes.JsonObject sets)
        foreach (var (set, vals) in sets)
          if (set.StartsWith("Pset_", StringComparison.Ordinal)
              && set.EndsWith("Common", StringComparison.Ordinal)
              && vals is System.Text.Json.Nodes.JsonObject p)
            foreach (var (name, inner) in p)
              if (string.Equals(name, "LoadBearing",
                    StringComparison.OrdinalIgnoreCase)
                  && Bool(inner) is { } b)
                return b;
    return null;
  }

  /// <summary>
  /// What an occurrence's said amounts to, with the name of its source.
  /// The type's is read only when the occurrence has no answer of its own.
  /// </summary>
  public static (bool Said, string Source, bool Conflict)? SaidOf(IModelView m, Entity e)
    => Resolve(e, "own", "ownPset", "file")
       ?? (m.RelatingOf(e.Id, "IfcRelDefinesByType") is { } t
           ? Resolve(t, "type", "typePset", "typeFile") : null);

  /// <summary>
  /// The value of the clause for this occurrence - its own, else its
  /// type's. Null is no answer in either place.
  /// </summary>
  public static bool? Said(IModelView m, Entity e)
    => SaidOf(m, e)?.Said;

  private static bool IsWall(string cls)
    => cls is "IfcWall" or "IfcWallStandardCase";

  private static bool Partition(IModelView m, Entity e)
    => e.PredefinedType == "PARTITIONING"
       || m.RelatingOf(e.Id, "IfcRelDefinesByType")?.PredefinedType == "PARTITIONING";

  /// <summary>
  /// The views' answer: what was said where anything was; otherwise a wall
  /// bears unless it is a partition, and other classes bear where they
  /// bear unless said. Classes never asked bear by class, and the never
  /// bearing ones do not.
  /// </summary>
  public static Usage ForViews(IModelView m, Entity e)
  {
    // Classes outside Classes are reported as bearing in views, though nothing can be said on
    // them. Type classes are judged as their occurrence class.
    var cls = e.Class.EndsWith("Type", StringComparison.Ordinal) ? e.Class[..^4] : e.Class;
    if (!Classes.Contains(cls))
      return new Usage(null, true, "rule:class");
    if (Never.Contains(cls))
      return new Usage(null, false, "rule:class");
    if (SaidOf(m, e) is { } said)
      return new Usage(said.Said, said.Said, said.Source, said.Conflict);
    if (IsWall(cls))
      // PredefinedType may live on the occurrence or its type.
      return Partition(m, e) ? new Usage(null, false, "rule:partition") : new Usage(null, true, "rule:class");
    // Classes that may be asked but are not in BearingUnlessSaid, such as IfcCurtainWall,
    // IfcMember and IfcPlate, do not bear by default in views.
    return new Usage(null, BearingUnlessSaid.Contains(cls), "rule:class");
  }

  /// <summary>
  /// The analysis answer: what was said where anything was, the same as
  /// the views'. What nobody has answered bears unless it is a partition
  /// or a class that never bears.
  /// </summary>
  public static Usage ForAnalysis(IModelView m, Entity e)
  {
    // Unlike ForViews, said is consulted before Never is checked, so analysis repeats whatever was
    // said, even on a covering.
    if (SaidOf(m, e) is { } said)
      return new Usage(said.Said, said.Said, said.Source, said.Conflict);
    if (IsWall(e.Class))
      // An unanswered wall is settled by the thickness rule; a partition
      // bears nothing.
      return Partition(m, e) ? new Usage(null, false, "rule:partition") : new Usage(null, true, "rule:thickness");
    // Analysis has no class list check here. Any class outside Never bears, including those views
    // reject, like IfcCurtainWall or an unlisted class.
    return new Usage(null, !Never.Contains(e.Class), "rule:class");
  }

  /// <summary>
  /// The value the client's grid shows: nothing for a class that is never
  /// asked, else yes or no as the views answer.
  /// </summary>
  public static string? FieldValue(IModelView m, Entity e)
  {
    if (!Classes.Contains(e.Class)) return null;
    return ForViews(m, e).Effective ? "yes" : "no";
  }

  private static int registered;

  /// <summary>
  /// Registers the structural field for every class that may be asked.
  /// Idempotent: a second call adds nothing.
  /// </summary>
  public static void RegisterFields()
  {
    // Exchange lets exactly one caller through, even under concurrent calls. That is why
    // registered is an int rather than a bool.
    if (Interlocked.Exchange(ref registered, 1) == 1) return;
    foreach (var cls in Classes)
      DerivedFields.Add(cls,
        new DerivedField(Field, "Structural (load-bearing)", FieldValue));
  }

  public static void Register(IModuleRegistry r)
  {
    RegisterFields();

    // What the views and the analysis answer for each id, and what the
    // type has said of itself.
    r.Query("element.structural", (q, args) =>
    {
      var m = q.Model;
      var ids = Args.Ids(args);
      var arr = new System.Text.Json.Nodes.JsonArray();

      foreach (var id in ids)
      {
        var e = m.Get(id);
        if (e is null) continue;
        var o = new System.Text.Json.Nodes.JsonObject
        {
          ["id"] = id,
          ["applies"] = Applies(e.Class),
        };

        // Because Applies strips "Type", type entities such as IfcWallType also get the full
        // answer here.
        if (Applies(e.Class))
        {
          // A JsonNode can have only one parent. Moving values out of the ToJson object without
          // cloning would throw.
          foreach (var p in ForViews(m, e).ToJson())
            o[p.Key] = p.Value?.DeepClone();

          o["analysis"] = ForAnalysis(m, e).ToJson();
          var typeRel = m.RelatingOf(e.Id, "IfcRelDefinesByType");
          if (typeRel is not null)
          {
            // null is "not said".
            if (Own(typeRel) is { } x) o["typeSaid"] = x;
          }
        }
        arr.Add(o);
      }
      return arr;
    });

    // Setting sets: true, false, or null to clear what was said.
    r.Command(
      "element.setStructural", "Structural", (ctx, a) =>
      {
        var ids0 = Args.Ids(a).ToList();
        // The empty check runs on the ids as given, before group expansion.
        if (ids0.Count == 0)
          throw new CommandException(
            "Select what is or is not structural.");

        if (!a.ContainsKey("value"))
          throw new CommandException("Say true, false or null.");

        // A JSON null value arrives as a null node and means clear. A string such as "true" is
        // refused.
        var value = a["value"] switch
        {
          null => (bool?)null,
          System.Text.Json.Nodes.JsonValue v when v.TryGetValue<bool>(out var b) => b,
          _ => throw new CommandException("Structural is true, false or null."),
        };
        // A type's answer is what its occurrences give, so with onType the
        // decision is written on the type rather than on each occurrence.
        var type = a["onType"] is System.Text.Json.Nodes.JsonValue tv
                   && tv.TryGetValue<bool>(out var ot) && ot;
        // Members of a group are settled together with the one asked of.
        var ids = Groups.Expand(ctx.Model, ids0).Members;

        var targets = new List<Entity?>();
        foreach (var id in ids)
          if (ctx.Model.Get(id) is { } e)
          {
            // With onType, an entity that is already a type is set itself. An occurrence without a
            // type relation is dropped.
            var target = type && !e.Class.EndsWith("Type", StringComparison.Ordinal)
              ? ctx.Model.RelatingOf(e.Id, "IfcRelDefinesByType")
              : e;
            // Each target once, and only one that may be set.
            if (target is not null
                && Applies(target.Class)
                && !targets.Any(t => t.Id == target.Id))
              targets.Add(target);
          }
        if (targets.Count == 0)
          throw new CommandException(type
            ? "None of these has a type that may bear load."
            : "None of these may bear load (walls, floors, roofs, columns, beams, members, plates, footings).");

        var changed = 0;
        foreach (var t in targets)
        {
          // Only what actually changes is written and counted.
          if (Own(t) == value) continue;

          // Null removes the clause outright.
          var attrs = t.CloneAttrs();
          if (value is { } say)
            attrs[Key] = say;
          else
            attrs.Remove(Key);
          ctx.Replace(t.With(null, attrs, null));
          changed++;
        }

        // changed can be lower than the number of targets when some already held the value, and
        // zero is a valid result.
        return new System.Text.Json.Nodes.JsonObject { ["changed"] = changed };
      });
  }

  /// <summary>
  /// One answer: what was said, if anything, what it amounts to, where it
  /// came from, and whether the sources disagree.
  /// </summary>
  public sealed record Usage(bool? Said, bool Effective, string Source, bool Conflict = false)
  {
    public System.Text.Json.Nodes.JsonObject ToJson() => new()
    {
      ["said"] = Said is { } s ? System.Text.Json.Nodes.JsonValue.Create(s) : null,
      ["effective"] = Effective,
      ["source"] = Source,
      ["conflict"] = Conflict,
    };
  }
}
