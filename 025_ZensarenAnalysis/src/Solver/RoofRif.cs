namespace Zensaren.Analysis.Solver;

/// <summary>The kinds of a framed roof's members, as the loads on a roof group them.</summary>
internal static class RoofRif
{
    /// <summary>A roof member's kind from its role: a secondary rafter is a rafter, a roof purlin a
    /// purlin; any other role is its own kind.</summary>
    public static string KindOfJst(string role) => role switch
    {
        "secondaryrafter" => "rafter",
        "roofpurlin" => "purlin",
        _ => role,
    };
}
