using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Ifc;

public static partial class IfcImport
{
  private sealed partial class Reader
  {
    public void KeepContainmentIds(IEdit edit)
    {
      foreach (var (storey, id) in containmentIds)
      {
        var rel = edit.Model.RelationsOf(storey, "IfcRelContainedInSpatialStructure").FirstOrDefault(r => r.Relating == storey);
        // An id already on the relation is left alone, so an id assigned earlier is never
        // overwritten.
        if (rel is not null && Spatial.FileGlobalIdOf(rel) is null)
        {
          // The attributes are cloned before the change, so the relation's own JSON is not changed
          // in place.
          var attrs = rel.Attrs?.DeepClone() as JsonObject ?? new JsonObject();
          attrs["globalId"] = id;
          edit.ReplaceRelation(rel with { Attrs = attrs });
        }
      }
    }

    /// <summary>A hash of a body's geometry: each part's name, its vertex and triangle counts, its vertices relative to <paramref name="lo"/> to a tenth of a millimetre, and its triangle indices.</summary>
    private static string Hash(List<(string File, string Body, IReadOnlyList<Vec3> Verts, IReadOnlyList<(int, int, int)> Tris)> parts, Vec3 lo)
    {
      // Two independent 64-bit hashes, one FNV-1a style and one multiply-add, are joined into a
      // 32-hex-digit key, so two bodies only merge when both halves collide.
      ulong a = 14695981039346656037UL, b = 34084860474541UL;
      void Mix(long v)
      {
        // Each value is fed as its eight bytes, lowest first, so an int and a long of the same
        // value give the same hash.
        for (int k = 0; k < 8; k++)
        {
          byte x = unchecked((byte)(v >> k * 8)); a = (a ^ x) * 1099511628211UL; b = (b ^ x) * 6700417UL + 11400714819323198485UL;
        }
      }
      foreach (var (file, body, verts, tris) in parts)
      {
        // The body name is hashed too, so parts with equal geometry under different names stay
        // distinct.
        foreach (var ch in body) Mix(ch);
        Mix(verts.Count); Mix(tris.Count);
        // Vertices are taken relative to lo and rounded to 1e-4, so a body moved elsewhere hashes
        // the same; for example x = 12.34567 with lo.X = 12 gives 3457.
        foreach (var v in verts) { Mix((long)Math.Round((v.X - lo.X) * 1e4)); Mix((long)Math.Round((v.Y - lo.Y) * 1e4)); Mix((long)Math.Round((v.Z - lo.Z) * 1e4)); }
        foreach (var (i, j, k) in tris) { Mix(i); Mix(j); Mix(k); }
      }
      return a.ToString("x16") + b.ToString("x16");
    }

    /// <summary>Whether every vertex lies within half a millimetre of the plane of the widest triangle.</summary>
    private static bool IsFlat(List<(string File, string Body, IReadOnlyList<Vec3> Verts, IReadOnlyList<(int, int, int)> Tris)> parts)
    {
      // The normal from the widest triangle: cross products of near-collinear vertices blow up as an edge shrinks.
      Vec3 n = default; Vec3 at = default;
      double best = 0;
      foreach (var (_, _, verts, tris) in parts)
        foreach (var (i, j, k) in tris)
        {
          var c = Vec3.Cross(verts[j] - verts[i], verts[k] - verts[i]);
          var l = c.Length;
          if (l > best) { best = l; n = c * (1 / l); at = verts[i]; }
        }
      // With no triangle wider than 1e-12, every triangle is degenerate, so the body counts as
      // flat; this includes a body with no triangles.
      if (best < 1e-12) return true;
      foreach (var (_, _, verts, _) in parts)
        foreach (var v in verts)
          if (Math.Abs(Vec3.Dot(n, v - at)) > 0.0005) return false;
      return true;
    }

    /// <summary>Ports, openings, virtual elements and annotations: by the entity's own names, or by a property that states its kind.</summary>
    private bool IsPseudo(StepEntity e)
    {
      // Both the name and the object type are checked, since either may hold the class.
      if (IsPseudoClass(Str(e[2])) || IsPseudoClass(Str(e[4]))) return true;
      foreach (var (_, props) in model.Properties(e.Id))
        foreach (var (name, value) in props)
          if (KindProperties.Contains(name) && IsPseudoClass(value)) return true;
      return false;
    }

    /// <summary>The middle of the model, each coordinate the median of the centres of the bodies; left unset with fewer than eight bodies.</summary>
    private void FindMiddle()
    {
      // Without a far-away distance the middle is never needed.
      if (options.FarAway is not { } r) return;
      var cs = prepared.Values.Where(p => p.Body.Parts.Count > 0).Select(p => p.Centre).ToList();
      // This takes the upper median: with four values the third smallest is used.
      double Med(Func<Vec3, double> f) { var xs = cs.Select(f).Order().ToList(); return xs[xs.Count / 2]; }
      // Below eight centres the median says too little about where the model lies, so middle stays
      // unset and nothing is left out for distance.
      if (cs.Count < 8) return;
      middle = new(Med(v => v.X), Med(v => v.Y), Med(v => v.Z));
    }

    /// <summary>The reason an element is left out, or null when it is kept.</summary>
    private string? LeftOutBy(Prepared p, bool has2d)
    {
      if (p.Pseudo) return "ports, openings and virtual elements written as objects";
      // Pseudo elements are left out even with no body; other bodiless elements are always kept.
      if (p.Body.Parts.Count == 0) return null;
      // A flat body is kept when the element has 2D plan items to go with it.
      if (options.Flat && p.Body.Flat && !has2d) return "flat bodies (texts, lines and hatches made of triangles)";
      if (options.FarAway is { } r && middle is { } m && (p.Centre - m).Length > r) return $"further than {r:0.#} m from the rest of the model";
      // The key joins the hash and the placement, so the same body in two places stays; placed.Add
      // returns false only for the second one in the same place.
      if (options.Duplicates && p.Body.Hash is { } h && !placed.Add(h + "|" + Where(p))) return "the same body in the same place as another";
      return null;
    }

    private static string Where(Prepared p)
    {
      // Rounding to a millimetre with invariant culture keeps the key the same on every machine,
      // whatever the locale's decimal sign.
      static string R(double v) => Math.Round(v, 3).ToString(System.Globalization.CultureInfo.InvariantCulture);
      static string V(Vec3 v) => $"{R(v.X)},{R(v.Y)},{R(v.Z)}";
      // A shared body is told apart by its three axes and its placed corner; otherwise by its
      // corner alone.
      return p.Shared is { } sh ? $"{V(sh.Xf.X)};{V(sh.Xf.Y)};{V(sh.Xf.Z)};{V(sh.Xf.Apply(p.Body.Lo))}" : V(p.Body.Lo);
    }

    private void Drop(string reason) => dropped[reason] = dropped.GetValueOrDefault(reason) + 1;

    /// <summary>The one stored body for a repeated geometry: the one already written if its hash has been seen, otherwise written now, moved to its own corner when asked.</summary>
    private (string Body, Vec3 Lo)? ContentBody(IEdit edit, StepEntity first, BodyRead body, bool fromCorner)
    {
      if (body.Hash is null || body.Parts.Count == 0) return null;
      // A stored null id marks a hash already judged not to be shared, and it returns null again.
      if (contentBodies.TryGetValue(body.Hash, out var known)) return known.Item1 is null ? null : (known.Item1, known.Item2);
      // Moving the vertices so that lo sits at the origin lets each placement carry the offset in
      // its transform.
      var parts = fromCorner ? body.Parts.Select(p => (p.File, p.Body, (IReadOnlyList<Vec3>)p.Verts.Select(v => v - body.Lo).ToList(), p.Tris)).ToList() : body.Parts;
      var lo = fromCorner ? Vec3.Zero : body.Lo;
      // The id comes from the seed and the hash, so one file imported twice gives the same body
      // id.
      var id = Step.Guid(Seed, $"shared-body\ncontent\n{body.Hash}");
      // Without a name the class name is used, dropping its first three letters.
      Put(edit, id, "ZensarenSharedBody", (Str(first[2]) ?? ClassName(first.Type)[3..]) + " (shared)",
        new() { ["body"] = Stored(edit, parts), ["source"] = $"content:{body.Hash}" }, null, false);
      // This has to be recorded after writing, so later repeats find the body and place it rather
      // than store it again.
      contentBodies[body.Hash] = (id, lo);
      return (id, lo);
    }

    /// <summary>A placement of a stored body.</summary>
    private static JsonObject Instance(string bodyId, Affine3 at) => new()
    {
      ["bodyOf"] = bodyId,
      ["xf"] = StoredBodies.WriteXf(new[] { at.X.X, at.X.Y, at.X.Z, at.Y.X, at.Y.Y, at.Y.Z, at.Z.X, at.Z.Y, at.Z.Z, at.O.X, at.O.Y, at.O.Z })
    };

    private void RuleNotes()
    {
      // The most common reason for leaving elements out is listed first.
      foreach (var (reason, n) in dropped.OrderByDescending(kv => kv.Value))
        notes.Add($"{n} element(s) left out, as chosen: {reason}.");
      if (instancesByContent > 0)
        notes.Add($"{instancesByContent} element(s) share {contentBodies.Count(kv => kv.Value.Item1 is not null)} bod(ies) the file repeats, each kept once.");
      if (options.Simplify > 0 && trianglesRead > 0)
        notes.Add($"Meshes simplified within {options.Simplify * 1000:0.##} mm: {trianglesRead:N0} → {trianglesKept:N0} triangles.");
    }

    /// <summary>Keeps the global id of the file's first spatial containment relation whose relating structure is this storey.</summary>
    private void KeepContainmentId(StepEntity fileStorey, string modelStorey)
    {
      // Only a file storey whose global id equals the model storey is taken up.
      if (IfcModel.Str(fileStorey[0]) != modelStorey) return;
      foreach (var r in stepFile.OfType("IFCRELCONTAINEDINSPATIALSTRUCTURE"))
        if (IfcModel.Ref(r[5]) == fileStorey.Id && IfcModel.Str(r[0]) is { } id && GlobalId.IsValid(id))
        { containmentIds[modelStorey] = id; return; }
    }

    private static readonly Dictionary<string, string> ProperNames = BuildNames();
    private static readonly Dictionary<string, string> MeasureUnits = new()
    {
      ["IFCVOLUMEMEASURE"] = "VOLUMEUNIT", ["IFCMASSMEASURE"] = "MASSUNIT",
      ["IFCMASSDENSITYMEASURE"] = "MASSDENSITYUNIT", ["IFCTHERMALCONDUCTIVITYMEASURE"] = "THERMALCONDUCTANCEUNIT",
      ["IFCSPECIFICHEATCAPACITYMEASURE"] = "SPECIFICHEATCAPACITYUNIT", ["IFCMODULUSOFELASTICITYMEASURE"] = "MODULUSOFELASTICITYUNIT",
      ["IFCPRESSUREMEASURE"] = "PRESSUREUNIT", ["IFCTHERMALEXPANSIONCOEFFICIENTMEASURE"] = "THERMALEXPANSIONCOEFFICIENTUNIT",
      ["IFCTHERMALTRANSMITTANCEMEASURE"] = "THERMALTRANSMITTANCEUNIT"
    };
    /// <summary>Classes that describe no built element: ports, openings, virtual elements and annotations.</summary>
    private static readonly string[] PseudoClasses = ["IfcDistributionPort", "IfcPort", "IfcOpeningElement", "IfcVirtualElement", "IfcAnnotation"];
    /// <summary>Property names that state what kind of thing an element is.</summary>
    private static readonly HashSet<string> KindProperties = new(StringComparer.OrdinalIgnoreCase) { "Tipo", "Type", "IfcClass", "IfcEntity", "Entity", "Category", "Categoría", "Class", "Clase" };

    internal static string? QuantityName(string type) => type switch
    {
      "IFCQUANTITYVOLUME" => "VOLUME",
      "IFCQUANTITYAREA" => "AREA",
      "IFCQUANTITYLENGTH" => "LENGTH",
      "IFCQUANTITYWEIGHT" => "WEIGHT",
      "IFCQUANTITYCOUNT" => "COUNT",
      _ => null
    };

    /// <summary>
    /// With no global id, the entity number gives an id that stays the same between runs.
    /// </summary>
    internal static string CostItemId(StepEntity e) => Str(e[0]) ?? Step.Guid("cost-item", e.Id.ToString(CultureInfo.InvariantCulture));

    /// <summary>A measure in the units the file assigns, rounded to nine decimals.</summary>
    private double ToUnitValue(StepTyped t, string unitType, ref EntityHolder holder) => Math.Round(Num(t.Value) * model.UnitOf(holder.p[3], unitType), 9);

    private IEnumerable<StepEntity> RepresentationItems(StepEntity r) => Items(r[3]);

    /// <summary>The style or styles one assignment gives a geometry: the assignment's own list, or the style itself.</summary>
    private IEnumerable<StepEntity> StylesOf(StepEntity x) => x.Type == "IFCPRESENTATIONSTYLEASSIGNMENT" ? Items(x[0]) : [x];

    internal static Connection? ParseConnection(string c) => c switch
    {
      "ATSTART" => Connection.AtStart,
      "ATEND" => Connection.AtEnd,
      "ATPATH" => Connection.AtPath,
      _ => null
    };

    internal static MeshBuilder BuildMesh(IReadOnlyList<Vec3> v, IReadOnlyList<(int, int, int)> t) { var m = new MeshBuilder(); m.Vertices.AddRange(v); m.Triangles.AddRange(t); return m; }

    /// <summary>
    /// Points are keyed to 1e-5, so points closer than that share a key.
    /// </summary>
    internal static (long, long) PointKey(Vec2 p) => ((long)Math.Round(p.X * 1e5), (long)Math.Round(p.Y * 1e5));
    /// <summary>
    /// A class name counts only when it stands whole or is followed by a space, hyphen, dot, colon
    /// or underscore, so "IfcPortal" is not "IfcPort"; case is ignored.
    /// </summary>
    internal static bool IsPseudoClass(string? s) => s is not null && PseudoClasses.Any(c => s.StartsWith(c, StringComparison.OrdinalIgnoreCase) && (s.Length == c.Length || " -.:_".Contains(s[c.Length])));

    /// <summary>Relationships of one kind, indexed by the ids of the elements they relate.</summary>
    private sealed class RelIndex
    {
      private readonly Dictionary<int, List<StepEntity>> _of = new();

      public RelIndex(IEnumerable<StepEntity> relationships, Func<StepEntity, IEnumerable<int>> keys)
      {
        foreach (var r in relationships)
          foreach (var id in keys(r).Distinct())
            (_of.TryGetValue(id, out var list) ? list : _of[id] = new()).Add(r);
      }

      /// <summary>The relationships with a given element, or none.</summary>
      public IReadOnlyList<StepEntity> this[int id] => _of.TryGetValue(id, out var list) ? list : [];
    }

    /// <summary>One file's relationship indexes, each built on first use.</summary>
    private sealed class RelIndexes(StepFile f)
    {
      /// <summary>
      /// Each index is built from the whole file only on first use, and is kept after that.
      /// </summary>
      public RelIndex TypeOf => _typeOf ??= new(f.OfType("IFCRELDEFINESBYTYPE"), r => Refs(r[4]));
      public RelIndex MaterialOf => _materialOf ??= new(f.OfType("IFCRELASSOCIATESMATERIAL"), r => Refs(r[4]));
      public RelIndex VoidsOf => _voidsOf ??= new(f.OfType("IFCRELVOIDSELEMENT"), r => [Ref(r[4])]);
      public RelIndex FillsOf => _fillsOf ??= new(f.OfType("IFCRELFILLSELEMENT"), r => [Ref(r[4])]);
      public RelIndex JoinsOf => _joinsOf ??= new(f.OfType("IFCRELCONNECTSPATHELEMENTS"), r => [Ref(r[5])]);
      public RelIndex ConnectedBy => _connectedBy ??= new(f.OfType("IFCRELCONNECTSELEMENTS"), r => [Ref(r[6])]);
      public RelIndex PartsOf => _partsOf ??= new(f.OfType("IFCRELAGGREGATES"), r => [Ref(r[4])]);
      public RelIndex PropertiesOf => _propertiesOf ??= new(f.OfType("IFCMATERIALPROPERTIES"), p => [Ref(p[3])]);
      public RelIndex RepresentationsOf => _repsOf ??= new(f.OfType("IFCMATERIALDEFINITIONREPRESENTATION"), r => [Ref(r[3])]);

      private RelIndex? _typeOf, _materialOf, _voidsOf, _fillsOf, _joinsOf, _connectedBy;
      private RelIndex? _partsOf, _propertiesOf, _repsOf;
    }

    private sealed partial record Prepared(
      (string Node, Affine3 Xf)? Shared,
      BodyRead Body,
      Vec3 Centre,
      bool Pseudo,
      List<Plan2dItem> Plan2d,
      int Sections2d,
      int Elevations2d,
      JsonNode Shape,
      JsonObject Properties,
      (JsonObject, List<IfcCarry.Shared> Edits) Carried,
      KeptOpenings? Openings = null);
  }
}
