/*
 * Helpers for quantities and phase data. QuantityScaler splits quantities by a share.
 * QuantityLookup finds stair-flight quantity sets for a part key and reads values by name. The two
 * structs each hold a list of JSON phase objects.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Platform;
using Zensaren.Platform.Analysis;

namespace Zensaren.Ifc;

public static partial class IfcExport
{
    sealed partial class Writer
    {
        sealed class QuantityScaler
        {
            public double share;
            /// <summary>
            /// Lengths and counts pass through unchanged, and every other kind is multiplied by
            /// share in a copy made with "with". Example: with share 0.25, an AREA of 10 becomes
            /// 2.5, while a LENGTH of 10 stays 10.
            /// </summary>
            internal Quantity ScaleQuantity(Quantity x)
                => x.Kind is "LENGTH" or "COUNT" ? x : x with { Value = x.Value * share };
        }
    }

    sealed partial class Writer
    {
        sealed class QuantityLookup
        {
            public string key;
            public QuantitySet @set;
            /// <summary>
            /// Both the set name and Part must match key.
            /// </summary>
            internal bool IsStairFlightQuantitySet(QuantitySet q) => q.Name == "Qto_StairFlightBaseQuantities" && q.Part == key;
            /// <summary>
            /// The first quantity with the name wins; null means none was found.
            /// </summary>
            internal double? FindQuantityValue(string n) => set.Quantities.FirstOrDefault(x => x.Name == n)?.Value;
        }

        internal struct JsonPhaseSet
        {
            public List<JsonObject> phases;
        }

        internal struct JsonPhaseList
        {
            public List<JsonObject> phases;
        }
    }
}
