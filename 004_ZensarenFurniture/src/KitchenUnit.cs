using System.Text.Json.Nodes;
namespace Zensaren.Furniture;
/// <summary>One unit row, as the catalog shows and reports it.</summary>
public sealed record KitchenUnitRow ( string Line, int Index, string Type, string Kind, double Width, double Height, string Detail, double At );
/// <summary>A control a unit offers: a number, a checkbox, or a pick-one, optionally shown only when another field holds one of the given values.</summary>
public sealed record UnitField (
    string Key, string Label, string Kind,
    double? Min = null, double? Max = null,
    string[]? Choices = null,
    (string Key, string[] Values)? When = null );
/// <summary>A kind of unit: its placement (Line), its range (Min..Max), its permitted sizes (Sizes), its controls (Fields), and its parameter defaults (Defaults).</summary>
public sealed record UnitType (
    string Key, string Label, string Line,
    double Min, double Max,
    double[] Sizes,
    UnitField[] Fields, JsonObject Defaults,
    bool Tall = false );
/// <summary>One board of a cuts list: length along the grain, then width, then thickness.</summary>
public sealed record BoardRow ( string Part, int Carcass, string Role, double Length, double Width, double Thickness, string Grain, bool Front );
