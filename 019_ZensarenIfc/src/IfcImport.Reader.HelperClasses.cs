/*
 * Supplies the shared state and small helper objects that the IFC reader's import passes use.
 * ControlsContext gathers cost items depth-first into a CostItemAccumulator. ProcessImportContext
 * builds a schedule: a TaskTreeWalker visits each top task's subtree, the visited ids are added to
 * `claimed`, and a calendar is then picked whose working hours turn durations into days.
 * FidelityMeasurer compares the meshes read from the file with the native geometry for one gated
 * element per call, and writes only that element's slot of `measured`. The remaining classes each
 * hold one captured value, used by a predicate or a selector.
 */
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
        /// <summary>
        /// Lookups for importing cost items; the fields must be filled before any method is called,
        /// since none of them checks for null.
        /// </summary>
        internal sealed class ControlsContext
        {
            public Dictionary<int, StepEntity> byId;

            /// <summary>
            /// Sort position for each child id; an id that is absent sorts as 0 through
            /// GetValueOrDefault.
            /// </summary>
            public Dictionary<int, int> childOrder;

            public IEdit edit;

            public Reader reader;

            /// <summary>
            /// Child id to parent id, used by IsTopLevel.
            /// </summary>
            public Dictionary<int, int> parentOf;

            /// <summary>
            /// Per cost item, the strings stored on its IfcCostItemData; an item with no entry gets
            /// an empty list.
            /// </summary>
            public Dictionary<int, List<string>> measured;

            /// <summary>
            /// Per cost item, passed through as is, so an item with no entry gets null rather than
            /// an empty list.
            /// </summary>
            public Dictionary<int, List<string>> tasksOf;

            /// <summary>
            /// Child cost item ids per parent, recursed into by CollectCostItems in list order.
            /// </summary>
            public Dictionary<int, List<int>> children;

            public Func<StepEntity, bool> rootFilter;

            /// <summary>
            /// Cached sort delegate, set to OrderOf on the first SortedChildIds call so later calls
            /// reuse the same delegate.
            /// </summary>
            public Func<int, int> orderKey;

            public Func<int, bool> idFilter;

            /// <summary>
            /// Reads attribute 4 of the relation as a reference and reports whether that id is
            /// among the entities of this pass.
            /// </summary>
            internal bool HasKnownParent(StepEntity r)
            {
                return byId.ContainsKey(Reader.Ref(r[4]));
            }

            /// <summary>
            /// The group pairs child ids with one parent and its keys are child ids; OrderBy is
            /// stable, so children with equal order keep their group order. Example: children 7
            /// (order 2), 5 (order 0) and 9 (no order) come out as 5, 9, 7.
            /// </summary>
            internal List<int> SortedChildIds(IGrouping<int, KeyValuePair<int, int>> g)
            {
                return g.Select(x => x.Key).OrderBy(orderKey ?? (orderKey = OrderOf)).ToList();
            }

            internal int OrderOf(int c)
            {
                return childOrder.GetValueOrDefault<int, int>(c);
            }

            /// <summary>
            /// Returns gid unchanged when the model already holds it. Otherwise it scans every
            /// reader.typeIds entry for a type entity whose attribute 0 equals gid and returns that
            /// entry's mapped id. It returns null when nothing matches, and each call scans the
            /// whole table again.
            /// </summary>
            internal string ResolveGlobalId(string gid)
            {
                if (edit.Model.Get(gid) != null)
                {
                    return gid;
                }
                foreach (KeyValuePair<int, string> typeIdEntry in reader.typeIds)
                {
                    int typeEntityId;
                    string mappedId;
                    typeIdEntry.Deconstruct(out typeEntityId, out mappedId);
                    StepEntity typeEntity = reader.stepFile.Get(new StepRef(typeEntityId));
                    if (typeEntity != null && Reader.Str(typeEntity[0]) == gid)
                    {
                        return mappedId;
                    }
                }
                return null;
            }

            /// <summary>
            /// True when the id has no parent, or when its parent is not among byId, so items
            /// nested under an entity outside this pass are treated as roots.
            /// </summary>
            internal bool IsTopLevel(int i)
            {
                return !parentOf.ContainsKey(i) || !byId.ContainsKey(parentOf[i]);
            }

            /// <summary>
            /// Depth-first walk that adds each item before its children. a.seen stops cycles and
            /// repeats, so an item reachable from two parents is emitted once, under whichever
            /// parent reaches it first.
            /// </summary>
            internal void CollectCostItems(int id, string parent, ref Reader.CostItemAccumulator a)
            {
                if (!a.seen.Add(id))
                {
                    return;
                }
                StepEntity costItem = byId[id];
                double? quantity = default;
                string quantityKind = null;
                // Only the first quantity in attribute 8 is used; if QuantityName gives no kind
                // for its type, quantity and kind both stay null.
                StepEntity firstQuantity = reader.Items(costItem[8]).FirstOrDefault<StepEntity>();
                if (firstQuantity != null)
                {
                    string kind = Reader.QuantityName(firstQuantity.Type);
                    if (kind != null)
                    {
                        quantity = new double?(Reader.Num(firstQuantity[3]));
                        quantityKind = kind;
                    }
                }
                List<IfcCostValueData> values = [];
                foreach (StepEntity costValue in reader.Items(costItem[7]))
                {
                    double unitValue = Reader.Num(costValue[2]);
                    // A cost value with no attribute 3 is divided by the quantity to give a unit
                    // value: 500 over a quantity of 20 gives 25. A quantity of zero or below
                    // leaves the value undivided, which avoids a division by zero.
                    if (costValue[3] == null && quantity != null)
                    {
                        double quantityValue = quantity.GetValueOrDefault();
                        if (quantityValue > 0.0)
                        {
                            unitValue /= quantityValue;
                        }
                    }
                    // Category comes from attribute 6 and defaults to "Material".
                    values.Add(new IfcCostValueData(Reader.Str(costValue[6]) ?? "Material", unitValue));
                }
                a.items.Add(new IfcCostItemData(Reader.CostItemId(costItem), Reader.Str(costItem[2]) ?? "Item", Reader.Str(costItem[5]), parent, quantity, quantityKind, values, measured.GetValueOrDefault<int, List<string>>(id) ?? [], "Zensaren_CostItem", reader.PropertiesOf(id, "Zensaren_CostItem"), tasksOf.GetValueOrDefault<int, List<string>>(id)));
                foreach (int childId in children.GetValueOrDefault<int, List<int>>(id) ?? [])
                {
                    // Children receive this item's CostItemId as their parent reference; the
                    // root's parent is whatever the caller passed in.
                    CollectCostItems(childId, Reader.CostItemId(costItem), ref a);
                }
            }
        }

        /// <summary>
        /// Holds a reader, an entity and a boolean engine so that PrepareGeometry can call
        /// reader.Prepare without arguments.
        /// </summary>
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

        /// <summary>
        /// State for building schedules. `claimed` grows with every BuildSchedule call, and
        /// IsUnclaimedRoot reads it to find tasks that no earlier schedule has taken.
        /// </summary>
        internal sealed class ProcessImportContext
        {
            public Dictionary<int, StepEntity> byId;

            public Reader reader;

            public Dictionary<int, int> parentOf;

            public Dictionary<int, int> childOrder;

            public HashSet<int> claimed;

            /// <summary>
            /// Candidate calendar entities, from which BuildSchedule picks at most one per
            /// schedule.
            /// </summary>
            public List<StepEntity> calendars;

            /// <summary>
            /// Relations checked by IsSequencedBy: attribute 6 names the related calendar and
            /// attribute 4 lists the related object ids.
            /// </summary>
            public List<StepEntity> controls;

            /// <summary>
            /// Selects the IFC2x3 attribute positions for tasks, skips task times, and reads lags
            /// as plain seconds.
            /// </summary>
            public bool ifc2x3;

            /// <summary>
            /// Per task id, passed to IfcTaskData as is, so a task with no entry gets null.
            /// </summary>
            public Dictionary<int, List<string>> outputs;

            public Dictionary<int, List<string>> inputs;

            /// <summary>
            /// Global id to model id; ResolveMappedId consults it before the model.
            /// </summary>
            public Dictionary<string, string> mapped;

            public IEdit edit;

            /// <summary>
            /// Cached delegate, set to OrderOfChild on first use by SortChildren.
            /// </summary>
            public Func<int, int> childOrderKey;

            public Func<int, StepEntity> entityLookup;

            public Func<StepEntity, bool> entityFilter;

            internal bool HasKnownParent(StepEntity r)
            {
                return byId.ContainsKey(Reader.Ref(r[4]));
            }

            /// <summary>
            /// A null calendar gives null. Working hours default to 08:00–16:00. Each working time
            /// (attribute 6) adds the weekday numbers in its recurrence pattern, truncated to int.
            /// The first time period of that pattern replaces the hours only when both its start
            /// and its end parse, so a later working time overwrites an earlier one.
            /// </summary>
            internal IfcCalendarData BuildCalendar(StepEntity c)
            {
                if (c == null)
                {
                    return null;
                }
                List<int> weekdays = [];
                TimeOnly dayStart = new TimeOnly(8, 0);
                TimeOnly dayEnd = new TimeOnly(16, 0);
                foreach (StepEntity workingTime in reader.Items(c[6]))
                {
                    StepEntity recurrence = reader.stepFile.Get(workingTime[3]);
                    if (recurrence != null)
                    {
                        List<object> weekdayComponent = recurrence[2] as List<object>;
                        if (weekdayComponent != null)
                        {
                            weekdays.AddRange(from d in weekdayComponent
                            select (int)Reader.Num(d));
                        }
                        StepEntity timePeriod = reader.Items(recurrence[7]).FirstOrDefault<StepEntity>();
                        if (timePeriod != null)
                        {
                            TimeOnly? clock = IfcImport.IfcClock(timePeriod[0]);
                            if (clock != null)
                            {
                                TimeOnly periodStart = clock.GetValueOrDefault();
                                clock = IfcImport.IfcClock(timePeriod[1]);
                                if (clock != null)
                                {
                                    TimeOnly periodEnd = clock.GetValueOrDefault();
                                    dayEnd = periodEnd;
                                    dayStart = periodStart;
                                }
                            }
                        }
                    }
                }
                // Exceptions come from attribute 7: the start from attribute 4, and the end from
                // attribute 5 or else the start date, giving a one-day exception. The name comes
                // from attribute 0, or "" when missing. Entries with no parsable start are
                // dropped.
                List<(DateOnly, DateOnly, string)> exceptions = [];
                foreach (StepEntity exceptionTime in reader.Items(c[7]))
                {
                    DateTime? when = IfcImport.IfcWhen(exceptionTime[4]);
                    if (when != null)
                    {
                        DateTime exceptionStart = when.GetValueOrDefault();
                        DateOnly fromDate = DateOnly.FromDateTime(exceptionStart);
                        when = IfcImport.IfcWhen(exceptionTime[5]);
                        exceptions.Add((fromDate, DateOnly.FromDateTime(when.GetValueOrDefault(exceptionStart)), Reader.Str(exceptionTime[0]) ?? ""));
                    }
                }
                string calendarId = Reader.Str(c[0]);
                // Without attribute 0, the id comes from Step.Guid over "calendar" and the entity
                // id. Weekdays are deduplicated here because several working times can repeat the
                // same day.
                return new IfcCalendarData(calendarId ?? Step.Guid("calendar", c.Id.ToString(CultureInfo.InvariantCulture)), Reader.Str(c[2]) ?? "Calendar", weekdays.Distinct<int>().ToList<int>(), dayStart, dayEnd, exceptions, "Zensaren_Calendar", reader.PropertiesOf(c.Id, "Zensaren_Calendar"));
            }

            /// <summary>
            /// The steps run in a fixed order: walk the tasks, claim them, choose the calendar
            /// (IsSequencedBy needs walker.seen), then convert durations with that calendar's hours
            /// per day.
            /// </summary>
            internal IfcScheduleData BuildSchedule(string id, string name, DateTime? start, string predefined, List<StepEntity> top)
            {
                Reader.TaskTreeWalker walker = new Reader.TaskTreeWalker();
                walker.schedule = this;
                walker.tasks = [];
                walker.seen = [];
                // Builds the parent-to-children lists from parentOf, each list sorted by
                // SortChildren.
                walker.children = parentOf.GroupBy(x => x.Value).ToDictionary(g => g.Key, SortChildren);
                foreach (StepEntity topTask in top)
                {
                    walker.VisitTree(topTask);
                }
                // Marks every visited task as claimed, so IsUnclaimedRoot excludes these tasks
                // from later schedules.
                claimed.UnionWith(walker.seen);
                // Picks the first calendar that a control relation ties to a visited task. Failing
                // that, it uses the only calendar when exactly one exists; otherwise there is
                // none.
                StepEntity calendar = calendars.FirstOrDefault(walker.IsSequencedBy) ?? ((calendars.Count == 1) ? calendars[0] : null);
                IfcCalendarData ifcCalendarData = BuildCalendar(calendar);
                // Working hours give hours per day, for example 07:30–17:00 gives 9.5. With no
                // calendar, or with start equal to end, it falls back to 8.
                double hoursPerDay = ((ifcCalendarData != null) ? (ifcCalendarData.DayEnd - ifcCalendarData.DayStart).TotalHours : 8.0);
                if (hoursPerDay <= 0.0)
                {
                    hoursPerDay = 8.0;
                }
                // All ids are computed before the loop, so parent and sequence lookups can resolve
                // to tasks that come later in walk order.
                Dictionary<int, string> taskIds = walker.tasks.ToDictionary(x => x.Id, x => IfcImport.IfcGlobalId(x));
                List<IfcTaskData> tasks = [];
                foreach (StepEntity task in walker.tasks)
                {
                    IfcTaskTimeData ifcTaskTimeData = null;
                    if (!ifc2x3)
                    {
                        // Task times are read only when attribute 11 refers to an IFCTASKTIME;
                        // otherwise Time stays null.
                        StepEntity taskTime = reader.stepFile.Get(task[11]);
                        if (taskTime != null && taskTime.Type == "IFCTASKTIME")
                        {
                            // Durations and floats become days through hoursPerDay. Start prefers
                            // attribute 5 and falls back to 7; finish prefers 6 and falls back to
                            // 8.
                            double? duration = IfcImport.DurationDays(Reader.Str(taskTime[4]), hoursPerDay);
                            DateTime? when = IfcImport.IfcWhen(taskTime[5]);
                            DateTime? scheduleStart = when ?? IfcImport.IfcWhen(taskTime[7]);
                            when = IfcImport.IfcWhen(taskTime[6]);
                            DateTime? scheduleFinish = when ?? IfcImport.IfcWhen(taskTime[8]);
                            DateTime? lateStart = IfcImport.IfcWhen(taskTime[9]);
                            DateTime? lateFinish = IfcImport.IfcWhen(taskTime[10]);
                            double? freeFloat = IfcImport.DurationDays(Reader.Str(taskTime[11]), hoursPerDay);
                            double? totalFloat = IfcImport.DurationDays(Reader.Str(taskTime[12]), hoursPerDay);
                            // Only an enum value of "T" marks a task critical; a missing or other
                            // value gives false, not null.
                            bool? isCritical = new bool?((taskTime[13] as StepEnum)?.Value == "T");
                            object completionValue = taskTime[19];
                            double? completion;
                            // Completion is kept only when attribute 19 holds a double; any other
                            // value gives null.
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
                    // A parent is linked only when it was visited in this walk; otherwise the task
                    // becomes a top task of the schedule.
                    string parentTaskId = (parentOf.TryGetValue(task.Id, out parentId) && walker.seen.Contains(parentId)) ? taskIds[parentId] : null;
                    // Milestone flag sits at attribute 8 in IFC2x3 and at 9 otherwise, and is true
                    // only for "T".
                    bool isMilestone = ((ifc2x3 ? task[8] : task[9]) as StepEnum)?.Value == "T";
                    string taskType;
                    if (ifc2x3)
                    {
                        taskType = null;
                    }
                    else
                    {
                        string predefinedType = (task[12] as StepEnum)?.Value;
                        // NOTDEFINED and USERDEFINED both give a null task type.
                        taskType = ((predefinedType != null && predefinedType != "NOTDEFINED" && predefinedType != "USERDEFINED") ? predefinedType : null);
                    }
                    tasks.Add(new IfcTaskData(taskId, taskName, description, identification, parentTaskId, isMilestone, taskType, ifcTaskTimeData, "Zensaren_Task", reader.PropertiesOf(task.Id, "Zensaren_Task"), outputs.GetValueOrDefault<int, List<string>>(task.Id), inputs.GetValueOrDefault<int, List<string>>(task.Id)));
                }
                List<IfcSequenceData> sequences = [];
                // Only sequences whose predecessor and successor were both visited are kept, which
                // also makes the taskIds lookups below succeed.
                foreach (StepEntity sequence in reader.stepFile.OfType("IFCRELSEQUENCE"))
                {
                    int predecessor = Reader.Ref(sequence[4]);
                    int successor = Reader.Ref(sequence[5]);
                    if (walker.seen.Contains(predecessor) && walker.seen.Contains(successor))
                    {
                        StepEntity lag = reader.stepFile.Get(sequence[6]);
                        // An IFCLAGTIME lag is read as a duration in days, or 0 if it does not
                        // parse. In IFC2x3 the value is in seconds: 172800 / 86400 gives 2 days.
                        // Otherwise the lag is 0.
                        double lagDays = ((lag != null && lag.Type == "IFCLAGTIME") ? IfcImport.DurationDays(Reader.Str(lag[3]), hoursPerDay).GetValueOrDefault() : (ifc2x3 ? (Reader.Num(sequence[6]) / 86400.0) : 0.0));
                        // Sequence type defaults to FINISH_START when attribute 7 is missing.
                        string sequenceType = (sequence[7] as StepEnum)?.Value ?? "FINISH_START";
                        string sequenceId = Reader.Str(sequence[0]) ?? Step.Guid("sequence", sequence.Id.ToString(CultureInfo.InvariantCulture));
                        sequences.Add(new IfcSequenceData(sequenceId, taskIds[predecessor], taskIds[successor], sequenceType, lagDays));
                    }
                }
                // Min over nullable values gives null when no task has a start, so the schedule
                // start falls back to today.
                DateTime? earliestTaskStart = (from d in tasks.Select(t => t.Time?.ScheduleStart)
                where d != null
                select d).Min<DateTime?>();
                DateTime resolvedStart;
                // A start passed in by the caller wins over the earliest task start.
                if (start == null)
                {
                    resolvedStart = ((earliestTaskStart != null) ? earliestTaskStart.GetValueOrDefault() : DateTime.Today);
                }
                else
                {
                    resolvedStart = start.GetValueOrDefault();
                }
                DateTime? finish = default(DateTime?);
                return new IfcScheduleData(id, name, resolvedStart, finish, predefined, ifcCalendarData, tasks, sequences);
            }

            /// <summary>
            /// Keys of the group are child ids; the stable sort keeps equal keys in their grouping
            /// order.
            /// </summary>
            internal List<int> SortChildren(IGrouping<int, KeyValuePair<int, int>> g)
            {
                return g.Select(x => x.Key).OrderBy(childOrderKey ?? (childOrderKey = OrderOfChild)).ToList<int>();
            }

            internal int OrderOfChild(int c)
            {
                return childOrder.GetValueOrDefault<int, int>(c);
            }

            /// <summary>
            /// The dictionary indexer throws KeyNotFoundException for an id not in byId.
            /// </summary>
            internal StepEntity GetEntity(int id)
            {
                return byId[id];
            }

            internal bool IsRootEntity(StepEntity t)
            {
                return !parentOf.ContainsKey(t.Id) || !byId.ContainsKey(parentOf[t.Id]);
            }

            /// <summary>
            /// True for a task that no schedule has claimed and whose parent is either missing or
            /// outside byId.
            /// </summary>
            internal bool IsUnclaimedRoot(StepEntity t)
            {
                int parentId;
                return !claimed.Contains(t.Id) && (!parentOf.TryGetValue(t.Id, out parentId) || !byId.ContainsKey(parentId));
            }

            /// <summary>
            /// Looks in the mapped table first, then in the model for gid itself; returns null when
            /// neither has it.
            /// </summary>
            internal string ResolveMappedId(string gid)
            {
                string mappedId;
                if (!mapped.TryGetValue(gid, out mappedId))
                {
                    if (edit.Model.Get(gid) == null)
                    {
                        return null;
                    }
                    return gid;
                }
                return mappedId;
            }
        }

        /// <summary>
        /// Collects the tasks of one schedule; `seen` is shared across every top task in that
        /// schedule.
        /// </summary>
        internal sealed class TaskTreeWalker
        {
            public HashSet<int> seen;

            public List<StepEntity> tasks;

            public Dictionary<int, List<int>> children;

            public Reader.ProcessImportContext schedule;

            /// <summary>
            /// Pre-order depth-first walk, so a parent always comes before its children in `tasks`.
            /// `seen` stops cycles and repeats, child ids missing from byId are skipped, and
            /// recursion depth equals nesting depth.
            /// </summary>
            internal void VisitTree(StepEntity t)
            {
                if (!this.seen.Add(t.Id))
                {
                    return;
                }
                this.tasks.Add(t);
                foreach (int childId in this.children.GetValueOrDefault<int, List<int>>(t.Id) ?? [])
                {
                    StepEntity child;
                    if (this.schedule.byId.TryGetValue(childId, out child))
                    {
                        this.VisitTree(child);
                    }
                }
            }

            /// <summary>
            /// True when any control relation names calendar c in attribute 6 and lists, in
            /// attribute 4, at least one task visited in this walk.
            /// </summary>
            internal bool IsSequencedBy(StepEntity c)
            {
                return this.schedule.controls.Any(r => Reader.Ref(r[6]) == c.Id && Reader.Refs(r[4]).Any(new Func<int, bool>(this.seen.Contains)));
            }
        }

        /// <summary>
        /// Measures one gated element per call. Results are written only to measured[i], and
        /// `bodies` is a concurrent dictionary keyed by step entity id.
        /// </summary>
        internal sealed class FidelityMeasurer
        {
            public Reader reader;

            public IModelView view;

            public FidelityCheck[] measured;

            public ConcurrentDictionary<int, List<MeshBuilder>> bodies;

            public Func<Entity, ElementGeometry> geometry;

            /// <summary>
            /// Gated entries by global id, used to find the elements that one element absorbed.
            /// </summary>
            public Dictionary<string, Reader.Gated> byGid;

            public ICutters cutters;

            public ISolidBooleans booleans;

            /// <summary>
            /// When the view no longer holds the element, it stores a fixed result noting that the
            /// element was absorbed into another, and returns.
            /// </summary>
            internal void MeasureGated(int i)
            {
                Reader.Gated gated = this.reader.gated[i];
                string name = Reader.Str(gated.E[2]);
                Entity entity = this.view.Get(gated.Id);
                if (entity == null)
                {
                    this.measured[i] = new FidelityCheck(gated.Id, gated.IfcClass, "", name, false, true, null, null, null, null, "absorbed into another element (a finish made a layer of its wall)", null, "ifc", false, null, null, null, false, false);
                    return;
                }
                // Starts from this element's own file meshes and appends the meshes of each
                // absorbed element found in byGid. Each merge builds a new list, so the lists held
                // in `bodies` stay unchanged; 2 own and 3 absorbed meshes give 5.
                List<MeshBuilder> fileBodies = this.bodies.GetValueOrDefault<int, List<MeshBuilder>>(gated.E.Id) ?? [];
                foreach (string absorbedId in Reader.Absorbed(entity))
                {
                    Reader.Gated absorbed;
                    if (byGid.TryGetValue(absorbedId, out absorbed))
                    {
                        List<MeshBuilder> absorbedBodies = this.bodies.GetValueOrDefault<int, List<MeshBuilder>>(absorbed.E.Id) ?? [];
                        int count = fileBodies.Count + absorbedBodies.Count;
                        List<MeshBuilder> merged = new List<MeshBuilder>(count);
                        // The count is set before AsSpan, so the span covers every slot and the
                        // two copies fill it at offsets 0 and fileBodies.Count.
                        CollectionsMarshal.SetCount<MeshBuilder>(merged, count);
                        Span<MeshBuilder> mergedSpan = CollectionsMarshal.AsSpan<MeshBuilder>(merged);
                        int offset = 0;
                        Span<MeshBuilder> fileSpan = CollectionsMarshal.AsSpan<MeshBuilder>(fileBodies);
                        fileSpan.CopyTo(mergedSpan.Slice(offset, fileSpan.Length));
                        offset += fileSpan.Length;
                        Span<MeshBuilder> absorbedSpan = CollectionsMarshal.AsSpan<MeshBuilder>(absorbedBodies);
                        absorbedSpan.CopyTo(mergedSpan.Slice(offset, absorbedSpan.Length));
                        offset += absorbedSpan.Length;
                        fileBodies = merged;
                    }
                }
                List<MeshBuilder> nativeBodies = RecognitionFidelity.Meshes(this.geometry(entity));
                List<string> joinedTo = RecognitionFidelity.JoinedTo(this.view, gated.Id);
                this.measured[i] = RecognitionFidelity.Check(gated.Id, gated.IfcClass, entity.Class, name, fileBodies, nativeBodies, this.reader.options.Gate, gated.Clipped, "ifc", joinedTo);
                // A failed but measured check is retried once with file meshes cut the way the
                // native element is cut, which needs both cutters and booleans. If CutAsNative
                // returns the same list, nothing was cut and the first result stands.
                if (!this.measured[i].Pass && this.measured[i].Measured && this.cutters != null && this.booleans != null)
                {
                    List<MeshBuilder> cutBodies = RecognitionFidelity.CutAsNative(entity, this.view, fileBodies, this.cutters, this.booleans);
                    if (!ReferenceEquals(cutBodies, fileBodies))
                    {
                        this.measured[i] = RecognitionFidelity.Check(gated.Id, gated.IfcClass, entity.Class, name, cutBodies, nativeBodies, this.reader.options.Gate, gated.Clipped, "ifc", joinedTo);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the segment that touches the current point while a chain of edges is walked.
        /// </summary>
        internal sealed class EdgeWalker
        {
            public Vec2 cur;

            public Predicate<ValueTuple<Vec2, Vec2>> matcher;

            /// <summary>
            /// True when either endpoint of segment x gives the same PointKey as `cur`, so points
            /// are compared by key rather than by exact coordinates.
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

            /// <summary>
            /// Returns a copy of panel x with its operation set from operations[i]; i must be a
            /// valid index into the array.
            /// </summary>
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

        /// <summary>
        /// One opening to be placed in host, with a box given by min and max, plus its size, its
        /// shape and an optional direction.
        /// </summary>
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

            /// <summary>
            /// Matches openings that cut and whose source id equals this candidate's source.
            /// </summary>
            internal bool IsCutBySource(ProvisionOpening x)
            {
                return x.Cuts && x.SourceId == this.source;
            }

            /// <summary>
            /// Only a double property is scaled by the model's Scale, so 1200 with a scale of 0.001
            /// gives 1.2. A missing or non-double value gives 0.
            /// </summary>
            internal double GetScaledNumber(string k)
            {
                object value = this.properties.GetValueOrDefault(k);
                if (value is double)
                {
                    double number = (double)value;
                    return number * this.context.reader.model.Scale;
                }
                return 0.0;
            }

            /// <summary>
            /// Places the opening at the centre of the box: min (0,0,0) and max (2,0,4) give
            /// (1,0,2).
            /// </summary>
            internal string MakeOpening(IOpeningMaker x)
            {
                return x.MakeAt(this.context.edit, this.host, (this.min + this.max) * 0.5, this.width, this.height, this.round, this.along);
            }
        }

        internal sealed class RelationGroupFilter
        {
            public IGrouping<string, string> group;

            /// <summary>
            /// Matches relations whose relating id equals the group key.
            /// </summary>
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

            /// <summary>
            /// Read at call time, so changing scope.pset changes what later calls match.
            /// </summary>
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
                // Ordinal comparison that ignores case, on the pair's value only, not its key.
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
            /// <summary>
            /// Must be set before CollectCostItems is called; an id is added before its item is
            /// built, which cuts cycles short.
            /// </summary>
            public HashSet<int> seen;

            /// <summary>
            /// Filled in visiting order, each parent before its children.
            /// </summary>
            public List<IfcCostItemData> items;
        }

        /// <summary>The entity whose unit slot ToUnitValue reads.</summary>
        internal struct EntityHolder
        {
            public StepEntity p;
        }
    }
}
