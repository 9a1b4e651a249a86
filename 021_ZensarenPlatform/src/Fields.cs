/*
 * Checks one inspector field value against its FieldDescriptor and converts it to the value a
 * command receives. It chooses a rule by the descriptor's Kind string and throws CommandException,
 * with a message built from the field's Label, when the value does not fit. Material references
 * may use the model, through Materials.Find, to turn a name into an entity id.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// The value side of a declared field: the contract a command's inspector input turns into a command arg.
/// </summary>
public static class Fields
{
    /// <summary>Turns one field's value into the command's argument shape, or says why not — before anything reaches the host.</summary>
    public static JsonNode? Check(FieldDescriptor f, JsonNode? value, IModelView? model = null)
    {
        switch (f.Kind)
        {
            // With no model, any non-empty string passes through unchanged. With a model, a string
            // that is already an IfcMaterial id is kept; otherwise it is looked up by name,
            // ignoring case, and that material's Id is returned.
            case "materialRef":
                if (value is not JsonValue { } mv || !mv.TryGetValue<string>(out var name) || name.Length == 0)
                    throw new CommandException($"{f.Label} is a material of the project.");
                if (model is null || model.Get(name) is { Class: "IfcMaterial" })
                    return name;
                var found = Materials.Find(model, name);
                if (found is null) throw new CommandException($"The project has no material „{name}”.");
                return found.Id;
            case "number" or "length" or "angle":
                var n = Json.Number(value);
                // The finite check rejects NaN and infinities before the bounds are compared.
                if (n is null || !double.IsFinite((double)n))
                    throw new CommandException($"{f.Label} must be a number.");
                // Min and Max are inclusive: with Min 0, a value of 0 passes and -1 throws "must
                // be at least 0".
                if (f.Min is { } lo && n < lo) throw new CommandException($"{f.Label} must be at least {lo}.");
                if (f.Max is { } hi && n > hi) throw new CommandException($"{f.Label} must be at most {hi}.");
                return (double)n;
            case "bool":
                return value is JsonValue { } bv && bv.TryGetValue<bool>(out var b)
                    ? b : throw new CommandException($"{f.Label} is yes or no.");
            case "choice":
                // When Choices is null an empty list is used, so every value is rejected.
                return (string?)value is { } choice && (f.Choices ?? []).Contains(choice)
                    ? choice
                    : throw new CommandException($"{f.Label} must be one of {string.Join(", ", f.Choices ?? [])}.");
            case "color":
                return (string?)value is { } colour && HexColor.IsColour(colour)
                    ? colour
                    : throw new CommandException($"{f.Label} is a colour like #a8a8a8.");
            // This kind throws for any value, including null.
            case "removeOnly":
                throw new CommandException($"{f.Label} is drawn with its tool and moved by its grips; here it can only be taken off.");
            default:
                // Kinds not named above are treated as text, and a null value throws.
                return (string?)value ?? throw new CommandException($"{f.Label} must be text.");
        }
    }
}
