/*
 * Nested holder classes that carry state for writing controls: a cache of unit entities, the
 * written-reference maps for schedule tasks and cost items, and the context for writing one cost
 * value. Their methods are small lookups meant to be passed as delegates or called from one.
 * CostItemContext reaches the unit cache and the STEP file through ItemRefs.Units.Owner, so that
 * chain has to be filled in before WriteCostValue runs. Lookups by id index dictionaries directly,
 * so the referenced entities must have been written and recorded first.
 */
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Ifc;

public static partial class IfcExport
{
    sealed partial class Writer
    {
        sealed class ControlsContext
        {
            public Dictionary<string, string> units;
            public Writer Owner;
            public Func<(string, string), string> PairLabelSelector;
            public Func<(string, string), string> PairNameSelector;
            public Func<string, string> IdSelector;
            public Func<string, string> ValueSelector;

            /// <summary>
            /// Returns the cached unit reference for a kind, or writes one and caches it, so each
            /// kind gets at most one entity per units dictionary. "LENGTH" reuses Owner.metre
            /// instead of adding a new unit. Every kind not listed, such as "COUNT", falls to a
            /// context-dependent "pcs" unit, keyed by that kind. Example: the first "AREA" call
            /// writes an IFCSIUNIT for square metres, and a second "AREA" call returns the same
            /// reference.
            /// </summary>
            internal string GetOrCreateUnit(string kind)
            {
                if (units.TryGetValue(kind, out string? unit)) return unit;
                // The assignment expression stores the new reference and returns it in one step.
                return units[kind] = kind switch
                {
                    "VOLUME" => Owner.StepFile.Add("IFCSIUNIT", "*", Step.E("VOLUMEUNIT"), "$", Step.E("CUBIC_METRE")),
                    "AREA" => Owner.StepFile.Add("IFCSIUNIT", "*", Step.E("AREAUNIT"), "$", Step.E("SQUARE_METRE")),
                    "LENGTH" => Owner.metre,
                    "WEIGHT" => Owner.StepFile.Add("IFCSIUNIT", "*", Step.E("MASSUNIT"), Step.E("KILO"), Step.E("GRAM")),
                    _ => Owner.StepFile.Add("IFCCONTEXTDEPENDENTUNIT", "*", Step.E("USERDEFINED"), Step.S("pcs")),
                };
            }
            /// <summary>
            /// Writes a single-value property named Item1, with Item2 as an IFCLABEL and no
            /// description.
            /// </summary>
            internal string WriteLabel((string, string) x) => Owner.Single(x.Item1, Step.Typed("IFCLABEL", Step.S(x.Item2)), null);
            internal string WriteName((string, string) x) => Owner.Single(x.Item1, Step.Typed("IFCLABEL", Step.S(x.Item2)), null);
            /// <summary>
            /// The indexer throws KeyNotFoundException when the id was never recorded in
            /// Owner.written.
            /// </summary>
            internal string GetWrittenId(string id) => Owner.written[id];
            internal string GetTaskWrittenId(string id) => Owner.tasksWritten[id];
        }

        sealed class ScheduleContext
        {
            public double hoursPerDay;
            public Dictionary<string, string> taskRef;
            public Func<IfcTaskData, bool> TopLevelFilter;
            public Func<IfcTaskData, string> TaskKeySelector;
            /// <summary>
            /// A null duration becomes "$", the STEP unset marker. Otherwise the value goes to
            /// IfcDuration together with hoursPerDay.
            /// </summary>
            internal string FormatDuration(double? d) => d is { } ? IfcDuration(d.Value, hoursPerDay) : "$";
            /// <summary>
            /// A task is top-level when it has no parent or its parent has no entry in taskRef.
            /// HasKnownParent is the exact opposite test, so every task falls into exactly one of
            /// the two groups.
            /// </summary>
            internal bool IsTopLevelTask(IfcTaskData t) => t.Parent == null || !taskRef.ContainsKey(t.Parent);
            /// <summary>
            /// Throws when t.Id is not in taskRef, so the task must be registered before it is
            /// looked up.
            /// </summary>
            internal string GetTaskRef(IfcTaskData t) => taskRef[t.Id];
            internal bool HasKnownParent(IfcTaskData t) => t.Parent != null && taskRef.ContainsKey(t.Parent);
            internal string ResolveTaskRef(IfcTaskData t) => taskRef[t.Id];
        }

        sealed class CostItemReferences
        {
            public Dictionary<string, string> itemRef;
            public ControlsContext Units;
            public Func<IfcCostItemData, bool> TopLevelFilter;
            public Func<IfcCostItemData, string> ItemKeySelector;
            /// <summary>
            /// Same split as for tasks: a root item is one whose parent is null or missing from
            /// itemRef, and HasKnownParentItem is its complement.
            /// </summary>
            internal bool IsRootItem(IfcCostItemData i) => i.Parent==null || !itemRef.ContainsKey(i.Parent);
            internal string GetItemRef(IfcCostItemData i) => itemRef[i.Id];
            internal bool HasKnownParentItem(IfcCostItemData i) => i.Parent!=null && itemRef.ContainsKey(i.Parent);
            internal string ResolveItemRef(IfcCostItemData i) => itemRef[i.Id];
        }

        sealed class CostItemContext
        {
            public IfcCostItemData CostItem;
            public string kind;
            public CostItemReferences ItemRefs;
            /// <summary>
            /// Writes an IFCCOSTVALUE with the unit value as a monetary measure and the category as
            /// a string. When the cost item has a Quantity, it also writes a measure-with-unit of
            /// 1, typed by MeasureOf(kind) and tied to the unit GetOrCreateUnit gives for kind.
            /// Without a Quantity that slot is "$".
            /// </summary>
            internal string WriteCostValue(IfcCostValueData v) => ItemRefs.Units.Owner.StepFile.Add("IFCCOSTVALUE",
                "$", "$", Step.Typed("IFCMONETARYMEASURE", Step.R(v.UnitValue)),
                CostItem.Quantity is not null ? ItemRefs.Units.Owner.StepFile.Add("IFCMEASUREWITHUNIT", Step.Typed(MeasureOf(kind), Step.R(1)),
                    ItemRefs.Units.GetOrCreateUnit(kind)) : "$",
                "$", "$", Step.S(v.Category), "$", "$", "$");
        }
    }
}
