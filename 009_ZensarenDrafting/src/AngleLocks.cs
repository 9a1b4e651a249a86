using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting;

/// <summary>
/// Angular dimensions held on two elements and locked: the angle the lock keeps is recorded with
/// the dimension (else the angle it reads when its elements start to move), and a move or turn of
/// the elements that would change it is refused.
/// </summary>
public static class AngleLocks
{
    /// <summary>The angle in degrees a locked dimension keeps.</summary>
    public const string Key = "lockedAngle";

    public static bool IsLocked(Entity dim) => dim.Bool("locked");

    /// <summary>Records <paramref name="value"/>° as the angle the dimension keeps.</summary>
    public static void Record(ICommandContext ctx, Entity? dim, double value)
    {
        if (dim == null) return;
        var attrs = dim.CloneAttrs();
        attrs[Key] = value;
        ctx.Replace(dim.With(attrs: attrs));
    }

    public static void Register(IModuleRegistry r) => r.Service<ITransformFollowers>(new Keeper());

    /// <summary>The angle between the two held elements as they stand, 0° to 180°; null when it reads none.</summary>
    static double? Angle(IModelView m, Entity dim)
    {
        if (DimensionKinds.Held(m, dim) is not var (c, a, b, _)) return null;
        var u = (a - c).Normalized(); var v = (b - c).Normalized();
        return Math.Abs(Math.Atan2(Vec2.Cross(u, v), Vec2.Dot(u, v))) * 180.0 / Math.PI;
    }

    sealed class Keeper : ITransformFollowers
    {
        public object? Before(ICommandContext ctx, IReadOnlySet<string> moving, IReadOnlySet<string> selected)
        {
            var kept = new Dictionary<string, double>();
            foreach (var dim in ctx.Model.OfClass("IfcAnnotation"))
            {
                if (dim.PredefinedType != "DIMENSION" || !IsLocked(dim) || dim.Attrs["holds"] is not JsonArray holds
                    || !holds.Any(h => (string?)h?["element"] is { } id && moving.Contains(id))) continue;
                if ((dim.NumOrNull(Key) ?? Angle(ctx.Model, dim)) is { } value) kept[dim.Id] = value;
            }
            return kept;
        }

        public void After(ICommandContext ctx, object? state, Placement2D? t, Placement2D? plan,
            IReadOnlySet<string> moving, IReadOnlySet<string> selected, IReadOnlyDictionary<string, string>? copies)
        {
            if (state is not Dictionary<string, double> kept) return;
            foreach (var (id, value) in kept)
                if (ctx.Model.Get(id) is { } dim && Angle(ctx.Model, dim) is { } now && Math.Abs(now - value) > 1e-6)
                    throw new CommandException($"The angle is locked at {Math.Round(value, 4)}°: unlock it to change it.");
        }
    }
}
