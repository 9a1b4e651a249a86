using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Roofs;

/// <summary>
/// Type objects of roof (IfcRoofType) and the copies between them and their roofs. A type
/// carries a roof's build-up under the {<see cref="BuildUpKey"/>} key, and the roof's shape
/// fields stay out of it.
/// </summary>
public static class RoofTypes
{
    public const string Class = "IfcRoofType";
    public const string BuildUpKey = "buildUp";

    private static readonly string[] Shape =
        ["shape", "pitch", "overhang", "gableOverhang", "ridgeDirection", "shedFlip", "upperPitch", "mansardInset"];

    /// <summary>The roof's own build-up — a type's, a copy.</summary>
    public static readonly string[] Fields = ProjectRoofStyles.Fields.Except(Shape).ToArray();

    /// <summary>The roof's type object, or null.</summary>
    public static Entity Of(IModelView m, string roofId) =>
        m.RelatingOf(roofId, "IfcRelDefinesByType") is { Class: Class } t ? t : null;

    /// <summary>The roof's build-up as a type carries it.</summary>
    public static JsonObject BuildUp(Entity roof)
    {
        var o = new JsonObject();
        foreach (var k in Fields)
            if (roof.Attrs[k] is { } v) o[k] = v.DeepClone();
        return o;
    }

    /// <summary>The roof with its type's build-up in place of its own. The roof's other attributes
    /// stay. Returns the roof itself when the type carries no build-up.</summary>
    public static Entity Apply(Entity roof, Entity type)
    {
        if (type.Attrs[BuildUpKey] is not JsonObject b) return roof;
        var a = roof.CloneAttrs();
        // Every build-up field is removed first, so a field that the type lacks is left unset on
        // the roof rather than kept.
        foreach (var k in Fields) a.Remove(k);
        foreach (var (k, v) in b)
            if (Fields.Contains(k)) a[k] = v?.DeepClone();
        return roof.With(null, attrs: a);
    }

    /// <summary>A type object, its build-up copied from <paramref name="from"/> — or none — and its
    /// parameter declarations. <paramref name="from"/>, when given, takes the type.</summary>
    public static Entity Create(ICommandContext ctx, string name, Entity from, JsonArray ps, Func<Entity, Entity> check)
    {
        var a = new JsonObject();
        if (from is not null) a[BuildUpKey] = BuildUp(from);
        if (ps is { Count: > 0 }) a["params"] = ps;
        var t = new Entity(ctx.NewId(), Class,
            string.IsNullOrWhiteSpace(name) ? $"Roof type {Numbering.Next(ctx.Model.OfClass(Class))}" : name.Trim(),
            a, predefinedType: "NOTDEFINED");
        ctx.Add(t);
        // The source roof gets the new type's own build-up back, so its values pass through the
        // check like any other assignment.
        if (from is not null) Assign(ctx, from, t, check);
        return t;
    }

    /// <summary>A roof takes this type — or none. With a type, its build-up is copied over the roof's
    /// own, which passes through the check, and the IfcRelDefinesByType edge is set. With none, the
    /// roof's edge is removed.</summary>
    public static void Assign(ICommandContext ctx, Entity roof, Entity type, Func<Entity, Entity> check)
    {
        if (type is null)
        {
            // The relation is only removed when the roof has a type of this class, so roofs
            // without one leave nothing to unrelate.
            if (Of(ctx.Model, roof.Id) is not null) ctx.Unrelate("IfcRelDefinesByType", roof.Id);
            return;
        }
        var o = Apply(roof, type);
        // Apply returns the same roof when the type has no build-up, so only a roof that actually
        // changed is checked and replaced.
        if (!ReferenceEquals(o, roof)) ctx.Replace(check(o));
        ctx.Relate("IfcRelDefinesByType", type.Id, roof.Id);
    }

    /// <summary>The type takes a new name, and the build-up of <paramref name="from"/>. A blank
    /// name keeps the old one. With no <paramref name="from"/>, the build-up stays. Every roof of
    /// the type is then rewritten from it.</summary>
    public static void Update(ICommandContext ctx, Entity type, string name, Entity from, Func<Entity, Entity> check)
    {
        var a = type.CloneAttrs();
        if (from is not null) a[BuildUpKey] = BuildUp(from);
        var o = type.With(string.IsNullOrWhiteSpace(name) ? type.Name : name.Trim(), attrs: a);
        // The type is replaced before the roofs are rewritten, and each roof is rewritten from o,
        // the updated type, never from the stale one.
        ctx.Replace(o);
        if (from is null) return;
        // The source roof takes the type too, then every roof of the type takes its build-up.
        if (Of(ctx.Model, from.Id)?.Id != type.Id) ctx.Relate("IfcRelDefinesByType", type.Id, from.Id);
        // ToList takes a snapshot first, because the Replace calls change the model while it is
        // being walked.
        foreach (var r in ctx.Model.RelatedOf(type.Id, "IfcRelDefinesByType").Where(e => e.Class == "IfcRoof").ToList())
        {
            var w = Apply(r, o);
            if (!ReferenceEquals(w, r)) ctx.Replace(check(w));
        }
    }
}
