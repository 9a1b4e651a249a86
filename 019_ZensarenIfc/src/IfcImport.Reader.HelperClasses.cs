using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Coordination;
using static Zensaren.Ifc.Step;

namespace Zensaren.Ifc;

public static partial class IfcImport
{
    private sealed partial class Reader
    {
        internal sealed class ControlsContext
        {
            public Dictionary<int, StepEntity> byId;

            public Dictionary<int, int> childOrder;

            public IEdit edit;

            public Reader reader;

            public Dictionary<int, int> parentOf;

            public Dictionary<int, List<string>> measured;

            public Dictionary<int, List<string>> tasksOf;

            public Dictionary<int, List<int>> children;

            public Func<StepEntity, bool> rootFilter;

            public Func<int, int> orderKey;

            public Func<int, bool> idFilter;

            internal bool HasKnownParent(StepEntity r)
            {
                return byId.ContainsKey(Reader.Ref(r[4]));
            }

            internal List<int> SortedChildIds(IGrouping<int, KeyValuePair<int, int>> g)
            {
                // Children without a recorded position sort as 0 and so come first; OrderBy is
                // stable, so ties keep their grouping order.
                return g.Select(x => x.Key).OrderBy(orderKey ?? (orderKey = OrderOf)).ToList();
            }

            internal int OrderOf(int c)
            {
                return childOrder.GetValueOrDefault<int, int>(c);
            }

            /// <summary>
            /// A global id already in the model is returned as is; otherwise it is looked up among
            /// type entities and their mapped id is returned, or null when none matches.
            /// </summary>
            internal string ResolveGlobalId(string gid)
            {
                if (edit.Model.Get(gid) != null)
                {
                    return gid;
                }
                foreach (KeyValuePair<int, string> keyValuePair in reader.typeIds)
                {
                    int item;
                    string item2;
                    keyValuePair.Deconstruct(out item, out item2);
                    int i = item;
                    string text = item2;
                    StepEntity orNull = reader.stepFile.Get(new StepRef(i));
                    if (orNull != null && Reader.Str(orNull[0]) == gid)
                    {
                        return text;
                    }
                }
                return null;
            }

            internal bool IsTopLevel(int i)
            {
                // An entity is top-level when it has no parent, or its parent is not among the
                // entities being read.
                return !parentOf.ContainsKey(i) || !byId.ContainsKey(parentOf[i]);
            }

            internal void CollectCostItems(int id, string parent, ref Reader.CostItemAccumulator a)
            {
                // Each cost item is emitted once even when reached through more than one parent,
                // and this guard also stops a cycle in the parent links from recursing forever.
                if (!a.seen.Add(id))
                {
                    return;
                }
                StepEntity stepEntity = byId[id];
                double? num = default;
                string text = null;
                // Only the first quantity counts, and only when its type has a known quantity
                // name; otherwise quantity and unit both stay null.
                StepEntity stepEntity2 = reader.Items(stepEntity[8]).FirstOrDefault<StepEntity>();
                if (stepEntity2 != null)
                {
                    string text2 = Reader.QuantityName(stepEntity2.Type);
                    if (text2 != null)
                    {
                        num = new double?(Reader.Num(stepEntity2[3]));
                        text = text2;
                    }
                }
                List<IfcCostValueData> list = [];
                foreach (StepEntity stepEntity3 in reader.Items(stepEntity[7]))
                {
                    double num2 = Reader.Num(stepEntity3[2]);
                    if (stepEntity3[3] == null && num != null)
                    {
                        double valueOrDefault = num.GetValueOrDefault();
                        if (valueOrDefault > 0.0)
                        {
                            // A cost value with no unit basis in slot 3 is treated as a total and
                            // spread over the item quantity, e.g. 500 over a quantity of 20 gives
                            // 25 per unit; a zero or negative quantity leaves the value as it
                            // stands.
                            num2 /= valueOrDefault;
                        }
                    }
                    list.Add(new IfcCostValueData(Reader.Str(stepEntity3[6]) ?? "Material", num2));
                }
                a.list.Add(new IfcCostItemData(Reader.CostItemId(stepEntity), Reader.Str(stepEntity[2]) ?? "Item", Reader.Str(stepEntity[5]), parent, num, text, list, measured.GetValueOrDefault<int, List<string>>(id) ?? [], "Zensaren_CostItem", reader.PropertiesOf(id, "Zensaren_CostItem"), tasksOf.GetValueOrDefault<int, List<string>>(id)));
                foreach (int item in children.GetValueOrDefault<int, List<int>>(id) ?? [])
                {
                    // Children name this item's cost-item id as their parent, so the tree can be
                    // rebuilt from the flat list; the parent is always added before its children.
                    CollectCostItems(item, Reader.CostItemId(stepEntity), ref a);
                }
            }
        }

        internal sealed class GeometryContext
        {
            public Reader reader;

            public StepEntity e;

            public ISolidBooleans booleans;

            private Reader.Prepared PrepareGeometry()
            {
                return reader.Prepare(e, booleans);
            }
        }

        internal sealed class ProcessImportContext
        {
            public Dictionary<int, StepEntity> byId;

            public Reader reader;

            public Dictionary<int, int> parentOf;

            public Dictionary<int, int> childOrder;

            public HashSet<int> claimed;

            public List<StepEntity> calendars;

            public List<StepEntity> controls;

            public bool ifc2x3;

            public Dictionary<int, List<string>> outputs;

            public Dictionary<int, List<string>> inputs;

            public Dictionary<string, string> mapped;

            public IEdit edit;

            public Func<int, int> childOrderKey;

            public Func<int, StepEntity> entityLookup;

            public Func<StepEntity, bool> entityFilter;

            internal bool HasKnownParent(StepEntity r)
            {
                return byId.ContainsKey(Reader.Ref(r[4]));
            }

            internal IfcCalendarData BuildCalendar(StepEntity c)
            {
                if (c == null)
                {
                    return null;
                }
                List<int> list = [];
                // Working hours default to 08:00 to 16:00; a later work time with both clock
                // values overrides earlier ones, so the last complete one wins.
                TimeOnly timeOnly = new TimeOnly(8, 0);
                TimeOnly timeOnly2 = new TimeOnly(16, 0);
                foreach (StepEntity stepEntity in reader.Items(c[6]))
                {
                    StepEntity orNull = reader.stepFile.Get(stepEntity[3]);
                    if (orNull != null)
                    {
                        List<object> list2 = orNull[2] as List<object>;
                        if (list2 != null)
                        {
                            // Weekday numbers may repeat across work times and are de-duplicated
                            // when the calendar is built.
                            list.AddRange(from d in list2
                            select (int)Reader.Num(d));
                        }
                        StepEntity stepEntity2 = reader.Items(orNull[7]).FirstOrDefault<StepEntity>();
                        if (stepEntity2 != null)
                        {
                            TimeOnly? timeOnly3 = IfcImport.IfcClock(stepEntity2[0]);
                            if (timeOnly3 != null)
                            {
                                TimeOnly valueOrDefault = timeOnly3.GetValueOrDefault();
                                timeOnly3 = IfcImport.IfcClock(stepEntity2[1]);
                                if (timeOnly3 != null)
                                {
                                    TimeOnly valueOrDefault2 = timeOnly3.GetValueOrDefault();
                                    TimeOnly timeOnly4 = valueOrDefault;
                                    timeOnly2 = valueOrDefault2;
                                    timeOnly = timeOnly4;
                                }
                            }
                        }
                    }
                }
                List<(DateOnly, DateOnly, string)> list3 = [];
                foreach (StepEntity stepEntity3 in reader.Items(c[7]))
                {
                    DateTime? dateTime = IfcImport.IfcWhen(stepEntity3[4]);
                    if (dateTime != null)
                    {
                        DateTime valueOrDefault3 = dateTime.GetValueOrDefault();
                        DateOnly fromDate = DateOnly.FromDateTime(valueOrDefault3);
                        dateTime = IfcImport.IfcWhen(stepEntity3[5]);
                        // An exception period with no end date covers just its start day.
                        list3.Add((fromDate, DateOnly.FromDateTime(dateTime.GetValueOrDefault(valueOrDefault3)), Reader.Str(stepEntity3[0]) ?? ""));
                    }
                }
                string text = Reader.Str(c[0]);
                // A calendar without a global id gets one derived from its entity id, so
                // re-importing the same file gives the same id.
                return new IfcCalendarData(text ?? Step.Guid("calendar", c.Id.ToString(CultureInfo.InvariantCulture)), Reader.Str(c[2]) ?? "Calendar", list.Distinct<int>().ToList<int>(), timeOnly, timeOnly2, list3, "Zensaren_Calendar", reader.PropertiesOf(c.Id, "Zensaren_Calendar"));
            }

            internal IfcScheduleData BuildSchedule(string id, string name, DateTime? start, string predefined, List<StepEntity> top)
            {
                Reader.TaskTreeWalker walker = new Reader.TaskTreeWalker();
                walker.schedule = this;
                walker.list = [];
                walker.seen = [];
                walker.children = parentOf.GroupBy(x => x.Value).ToDictionary(g => g.Key, SortChildren);
                foreach (StepEntity stepEntity in top)
                {
                    walker.VisitTree(stepEntity);
                }
                // Tasks taken by this schedule are marked claimed, so IsUnclaimedRoot leaves them
                // out of any later catch-all schedule.
                claimed.UnionWith(walker.seen);
                // A calendar sequenced from any task in this schedule wins; failing that, a lone
                // calendar in the file is assumed to apply, and with two or more unmatched ones
                // the schedule gets none.
                StepEntity stepEntity2 = calendars.FirstOrDefault(walker.IsSequencedBy) ?? ((calendars.Count == 1) ? calendars[0] : null);
                IfcCalendarData ifcCalendarData = BuildCalendar(stepEntity2);
                // Hours per working day turn duration strings into days, e.g. a 08:00 to 16:00 day
                // gives 8 hours, so 16 hours of work is 2 days. An inverted or empty day falls
                // back to 8 so the division stays meaningful.
                double hoursPerDay = ((ifcCalendarData != null) ? (ifcCalendarData.DayEnd - ifcCalendarData.DayStart).TotalHours : 8.0);
                if (hoursPerDay <= 0.0)
                {
                    hoursPerDay = 8.0;
                }
                Dictionary<int, string> taskIds = walker.list.ToDictionary(x => x.Id, x => IfcImport.IfcGlobalId(x));
                List<IfcTaskData> tasks = [];
                foreach (StepEntity task in walker.list)
                {
                    IfcTaskTimeData ifcTaskTimeData = null;
                    // The older schema has no task time entity, so its tasks carry no timing.
                    if (!ifc2x3)
                    {
                        StepEntity taskTime = reader.stepFile.Get(task[11]);
                        if (taskTime != null && taskTime.Type == "IFCTASKTIME")
                        {
                            double? duration = IfcImport.DurationDays(Reader.Str(taskTime[4]), hoursPerDay);
                            DateTime? dateTime = IfcImport.IfcWhen(taskTime[5]);
                            DateTime? scheduleStart = dateTime ?? IfcImport.IfcWhen(taskTime[7]);
                            dateTime = IfcImport.IfcWhen(taskTime[6]);
                            DateTime? scheduleFinish = dateTime ?? IfcImport.IfcWhen(taskTime[8]);
                            DateTime? lateStart = IfcImport.IfcWhen(taskTime[9]);
                            DateTime? lateFinish = IfcImport.IfcWhen(taskTime[10]);
                            double? freeFloat = IfcImport.DurationDays(Reader.Str(taskTime[11]), hoursPerDay);
                            double? totalFloat = IfcImport.DurationDays(Reader.Str(taskTime[12]), hoursPerDay);
                            // Only an explicit true marks the task critical; unknown or missing
                            // reads as false.
                            bool? isCritical = new bool?((taskTime[13] as StepEnum)?.Value == "T");
                            object completionValue = taskTime[19];
                            double? completion;
                            if (completionValue is double)
                            {
                                double completionNumber = (double)completionValue;
                                completion = new double?(completionNumber);
                            }
                            else
                            {
                                completion = default(double?);
                            }
                            ifcTaskTimeData = new IfcTaskTimeData(duration, scheduleStart, scheduleFinish, lateStart, lateFinish, freeFloat, totalFloat, isCritical, completion, IfcImport.IfcWhen(taskTime[14]), IfcImport.IfcWhen(taskTime[16]), IfcImport.IfcWhen(taskTime[17]), IfcImport.DurationDays(Reader.Str(taskTime[18]), hoursPerDay));
                        }
                    }
                    int parentId;
                    string taskId = taskIds[task.Id];
                    string taskName = Reader.Str(task[2]) ?? "Task";
                    string description = Reader.Str(task[3]);
                    string identification = Reader.Str(ifc2x3 ? task[5] : task[5]);
                    // A parent is linked only when it was walked into this same schedule; a task
                    // whose parent lies elsewhere becomes a top-level task here.
                    string parentTaskId = (parentOf.TryGetValue(task.Id, out parentId) && walker.seen.Contains(parentId)) ? taskIds[parentId] : null;
                    bool isMilestone = ((ifc2x3 ? task[8] : task[9]) as StepEnum)?.Value == "T";
                    string taskType;
                    if (ifc2x3)
                    {
                        taskType = null;
                    }
                    else
                    {
                        string value = (task[12] as StepEnum)?.Value;
                        // NOTDEFINED and USERDEFINED carry no real task type and are stored as
                        // null.
                        taskType = ((value != null && value != "NOTDEFINED" && value != "USERDEFINED") ? value : null);
                    }
                    tasks.Add(new IfcTaskData(taskId, taskName, description, identification, parentTaskId, isMilestone, taskType, ifcTaskTimeData, "Zensaren_Task", reader.PropertiesOf(task.Id, "Zensaren_Task"), outputs.GetValueOrDefault<int, List<string>>(task.Id), inputs.GetValueOrDefault<int, List<string>>(task.Id)));
                }
                List<IfcSequenceData> sequences = [];
                foreach (StepEntity sequence in reader.stepFile.OfType("IFCRELSEQUENCE"))
                {
                    int predecessor = Reader.Ref(sequence[4]);
                    int successor = Reader.Ref(sequence[5]);
                    // A sequence is kept only when both ends belong to this schedule, which also
                    // ensures both ids are in the lookup below.
                    if (walker.seen.Contains(predecessor) && walker.seen.Contains(successor))
                    {
                        StepEntity lag = reader.stepFile.Get(sequence[6]);
                        // A lag entity is converted through the working-day length; for the older
                        // schema a bare number in this slot is read as seconds, e.g. 172800 gives
                        // 2 days. Anything else is no lag.
                        double lagDays = ((lag != null && lag.Type == "IFCLAGTIME") ? IfcImport.DurationDays(Reader.Str(lag[3]), hoursPerDay).GetValueOrDefault() : (ifc2x3 ? (Reader.Num(sequence[6]) / 86400.0) : 0.0));
                        // A missing sequence type defaults to finish-to-start.
                        string sequenceType = (sequence[7] as StepEnum)?.Value ?? "FINISH_START";
                        string sequenceId = Reader.Str(sequence[0]) ?? Step.Guid("sequence", sequence.Id.ToString(CultureInfo.InvariantCulture));
                        sequences.Add(new IfcSequenceData(sequenceId, taskIds[predecessor], taskIds[successor], sequenceType, lagDays));
                    }
                }
                DateTime? earliestTaskStart = (from d in tasks.Select(t => t.Time?.ScheduleStart)
                where d != null
                select d).Min<DateTime?>();
                DateTime? dateTime7 = start;
                DateTime dateTime8;
                if (dateTime7 == null)
                {
                    DateTime? ifcScheduleStart = earliestTaskStart;
                    // With no explicit start, the earliest task start is used, and today only when
                    // no task has one.
                    dateTime8 = ((ifcScheduleStart != null) ? ifcScheduleStart.GetValueOrDefault() : DateTime.Today);
                }
                else
                {
                    dateTime8 = dateTime7.GetValueOrDefault();
                }
                dateTime7 = default(DateTime?);
                return new IfcScheduleData(id, name, dateTime8, dateTime7, predefined, ifcCalendarData, tasks, sequences);
            }

            internal List<int> SortChildren(IGrouping<int, KeyValuePair<int, int>> g)
            {
                return g.Select(x => x.Key).OrderBy(childOrderKey ?? (childOrderKey = OrderOfChild)).ToList<int>();
            }

            internal int OrderOfChild(int c)
            {
                return childOrder.GetValueOrDefault<int, int>(c);
            }

            internal StepEntity GetEntity(int id)
            {
                return byId[id];
            }

            internal bool IsRootEntity(StepEntity t)
            {
                return !parentOf.ContainsKey(t.Id) || !byId.ContainsKey(parentOf[t.Id]);
            }

            internal bool IsUnclaimedRoot(StepEntity t)
            {
                int num;
                return !claimed.Contains(t.Id) && (!parentOf.TryGetValue(t.Id, out num) || !byId.ContainsKey(num));
            }

            /// <summary>
            /// The mapping table is tried first; an unmapped id is kept only when the model already
            /// holds it.
            /// </summary>
            internal string ResolveMappedId(string gid)
            {
                string text;
                if (!mapped.TryGetValue(gid, out text))
                {
                    if (edit.Model.Get(gid) == null)
                    {
                        return null;
                    }
                    return gid;
                }
                return text;
            }
        }

        internal sealed class TaskTreeWalker
        {
            public HashSet<int> seen;

            public List<StepEntity> list;

            public Dictionary<int, List<int>> children;

            public Reader.ProcessImportContext schedule;

            internal void VisitTree(StepEntity t)
            {
                // The seen set keeps a task shared by two parents, or caught in a cycle, from
                // being listed twice.
                if (!this.seen.Add(t.Id))
                {
                    return;
                }
                this.list.Add(t);
                foreach (int num in this.children.GetValueOrDefault<int, List<int>>(t.Id) ?? [])
                {
                    StepEntity stepEntity;
                    // Child ids not in the task lookup are skipped, so only known tasks are
                    // walked.
                    if (this.schedule.byId.TryGetValue(num, out stepEntity))
                    {
                        this.VisitTree(stepEntity);
                    }
                }
            }

            internal bool IsSequencedBy(StepEntity c)
            {
                // A calendar matches when a control relation points at it and names at least one
                // task already walked.
                return this.schedule.controls.Any(r => Reader.Ref(r[6]) == c.Id && Reader.Refs(r[4]).Any(new Func<int, bool>(this.seen.Contains)));
            }
        }

        internal sealed class FidelityMeasurer
        {
            public Reader reader;

            public IModelView view;

            public FidelityCheck[] measured;

            public ConcurrentDictionary<int, List<MeshBuilder>> bodies;

            public Func<Entity, ElementGeometry> geometry;

            public Dictionary<string, Reader.Gated> byGid;

            public ICutters cutters;

            public ISolidBooleans booleans;

            internal void MeasureGated(int i)
            {
                Reader.Gated gated = this.reader.gated[i];
                string text = Reader.Str(gated.E[2]);
                Entity entity = this.view.Get(gated.Id);
                if (entity == null)
                {
                    // A gated element missing from the view was merged into another one, so it is
                    // recorded without a geometry comparison.
                    this.measured[i] = new FidelityCheck(gated.Id, gated.IfcClass, "", text, false, true, null, null, null, null, "absorbed into another element (a finish made a layer of its wall)", null, "ifc", false, null, null, null, false, false);
                    return;
                }
                List<MeshBuilder> list = this.bodies.GetValueOrDefault<int, List<MeshBuilder>>(gated.E.Id) ?? [];
                // Source bodies of elements absorbed into this one are appended, so the comparison
                // covers the merged geometry.
                foreach (string text2 in Reader.Absorbed(entity))
                {
                    Reader.Gated gated2;
                    if (byGid.TryGetValue(text2, out gated2))
                    {
                        List<MeshBuilder> list2 = list;
                        List<MeshBuilder> list3 = this.bodies.GetValueOrDefault<int, List<MeshBuilder>>(gated2.E.Id) ?? [];
                        int num = list2.Count + list3.Count;
                        List<MeshBuilder> list4 = new List<MeshBuilder>(num);
                        CollectionsMarshal.SetCount<MeshBuilder>(list4, num);
                        Span<MeshBuilder> span = CollectionsMarshal.AsSpan<MeshBuilder>(list4);
                        int num2 = 0;
                        Span<MeshBuilder> span2 = CollectionsMarshal.AsSpan<MeshBuilder>(list2);
                        span2.CopyTo(span.Slice(num2, span2.Length));
                        num2 += span2.Length;
                        Span<MeshBuilder> span3 = CollectionsMarshal.AsSpan<MeshBuilder>(list3);
                        span3.CopyTo(span.Slice(num2, span3.Length));
                        num2 += span3.Length;
                        list = list4;
                    }
                }
                List<MeshBuilder> list5 = RecognitionFidelity.Meshes(this.geometry(entity));
                List<string> list6 = RecognitionFidelity.JoinedTo(this.view, gated.Id);
                this.measured[i] = RecognitionFidelity.Check(gated.Id, gated.IfcClass, entity.Class, text, list, list5, this.reader.options.Gate, gated.Clipped, "ifc", list6);
                // A failed but measured check gets one retry with the source bodies cut the way
                // native elements are cut; the second result replaces the first only when cutting
                // produced a new list.
                if (!this.measured[i].Pass && this.measured[i].Measured && this.cutters != null && this.booleans != null)
                {
                    List<MeshBuilder> list7 = RecognitionFidelity.CutAsNative(entity, this.view, list, this.cutters, this.booleans);
                    // Cutting hands back the same list when nothing was cut, and rechecking it
                    // would repeat the first result.
                    if (!ReferenceEquals(list7, list))
                    {
                        this.measured[i] = RecognitionFidelity.Check(gated.Id, gated.IfcClass, entity.Class, text, list7, list5, this.reader.options.Gate, gated.Clipped, "ifc", list6);
                    }
                }
            }
        }

        internal sealed class EdgeWalker
        {
            public Vec2 cur;

            public Predicate<ValueTuple<Vec2, Vec2>> matcher;

            /// <summary>
            /// Points are compared through their rounded keys, so an edge matches when either end
            /// lies on the current point within that rounding.
            /// </summary>
            internal bool MatchesCurrent(ValueTuple<Vec2, Vec2> x)
            {
                ValueTuple<long, long> valueTuple = Reader.PointKey(x.Item1);
                ValueTuple<long, long> valueTuple2 = Reader.PointKey(this.cur);
                if (valueTuple.Item1 != valueTuple2.Item1 || valueTuple.Item2 != valueTuple2.Item2)
                {
                    valueTuple2 = Reader.PointKey(x.Item2);
                    valueTuple = Reader.PointKey(this.cur);
                    return valueTuple2.Item1 == valueTuple.Item1 && valueTuple2.Item2 == valueTuple.Item2;
                }
                return true;
            }
        }

        internal sealed class OperationAssigner
        {
            public string[] operations;

            internal IfcJoineryPanel WithOperation(IfcJoineryPanel x, int i)
            {
                return x with
                {
                    Operation = this.operations[i]
                };
            }
        }

        internal sealed class ModelContext
        {
            public Model.IEdit edit;

            public Reader reader;
        }

        internal sealed class OpeningCandidate
        {
            public string source;

            public Dictionary<string, object> properties;

            public Entity host;

            public Vec3 min;

            public Vec3 max;

            public double width;

            public double height;

            public bool round;

            public Vec2? along;

            public Reader.ModelContext context;

            internal bool IsCutBySource(ProvisionOpening x)
            {
                return x.Cuts && x.SourceId == this.source;
            }

            internal double GetScaledNumber(string k)
            {
                object obj = this.properties.GetValueOrDefault(k);
                if (obj is double)
                {
                    double num = (double)obj;
                    // Numeric properties are scaled into model units; a missing or non-numeric
                    // value gives 0.
                    return num * this.context.reader.model.Scale;
                }
                return 0.0;
            }

            internal string MakeOpening(IOpeningMaker x)
            {
                return x.MakeAt(this.context.edit, this.host, (this.min + this.max) * 0.5, this.width, this.height, this.round, this.along);
            }
        }

        internal sealed class RelationGroupFilter
        {
            public IGrouping<string, string> group;

            internal bool RelatesToGroup(Relation r)
            {
                return r.Relating == this.group.Key;
            }
        }

        internal sealed class PropertySetScope
        {
            public string pset;
        }

        internal sealed class PropertyMatcher
        {
            public string pname;

            public Reader.PropertySetScope scope;

            internal bool MatchesProperty(System.Text.Json.Nodes.JsonObject x)
            {
                return Params.Same(x, this.scope.pset, this.pname);
            }
        }

        internal sealed class NameMatcher
        {
            public string name;

            internal bool MatchesValue(KeyValuePair<string, string> kv)
            {
                // Names match without regard to case.
                return string.Equals(kv.Value, this.name, StringComparison.OrdinalIgnoreCase);
            }
        }

        internal sealed partial class ElementClassification
        {
            public HashSet<int> taken;

            public Reader reader;

            public Dictionary<int, int> parentOf;

            public HashSet<int> fills;

            public HashSet<int> wholes;

            public HashSet<int> native;
        }

        /// <summary>Cost items gathered by CollectCostItems, and the ids already visited.</summary>
        internal struct CostItemAccumulator
        {
            public HashSet<int> seen;

            public List<IfcCostItemData> list;
        }

        /// <summary>The entity whose unit slot ToUnitValue reads.</summary>
        internal struct EntityHolder
        {
            public StepEntity p;
        }
    }
}
