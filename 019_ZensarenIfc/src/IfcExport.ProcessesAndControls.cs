/*
 * Writes a project's work schedules, cost schedules, light data and structural force units as STEP
 * entities. Processes walks each provider's schedules and writes the schedule, its optional
 * calendar and its tasks, then the relations that hang tasks off the schedule, nest them, sequence
 * them and tie them to written elements. It records each task entity in tasksWritten, and Controls
 * links cost items only to tasks found there, so Processes has to run first for those links to
 * appear. Both methods look up exported elements in written, which must already be filled.
 * LightSet and LightRep turn an element's light into a property set and a shape representation,
 * and StructuralUnits sets the shared newton field.
 */
using System.Globalization;
using System.Numerics;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Ifc;

public static partial class IfcExport
{
    private sealed partial class Writer
    {
        /// <summary>One schedule: tasks as IfcTask, calendar as IfcWorkCalendar, sequences as IfcRelSequence.</summary>
        private void Processes()
        {
            // Every process provider is asked for its schedules through the session reader. Each
            // schedule gets its own taskRef, so relations never cross schedules here.
            foreach (var p in session.Catalog.All<IIfcProcesses>())
                foreach (var s in p.Schedules(session.Reader))
                {
                    // The containing entity: the work schedule, with its planned range and predefined type.
                    var schedule = StepFile.Add("IFCWORKSCHEDULE", Gid(s.Id), "$", Step.S(s.Name), "$", "$", "$", IfcDateTime(DateTime.UtcNow), "$", "$", "$", "$", IfcDateTime(s.Start),
                        s.Finish is { } sf ? IfcDateTime(sf) : "$", Step.E(s.Predefined));
                    // ingredients is what IFCRELDECLARES attaches to the project: always the
                    // schedule, plus the calendar when there is one.
                    var ingredients = new List<string> { schedule };
                    // workPlan stays null without a calendar, and that later skips the calendar's
                    // control relation.
                    string workPlan = null;
                    if (s.Calendar is { } cal)
                    {
                        // The daily working window becomes one time period, which the weekly
                        // recurrence below reuses.
                        var period = StepFile.Add("IFCTIMEPERIOD", IfcTime(cal.DayStart), IfcTime(cal.DayEnd));
                        // Weekdays are written as integers; an empty Weekdays gives an empty list,
                        // not "$".
                        var pattern = StepFile.Add("IFCRECURRENCEPATTERN", Step.E("WEEKLY"), "$",
                            Step.L(cal.Weekdays.Select(d => Step.I(d))), "$", "$", "$", "$", Step.L(period));
                        var work = StepFile.Add("IFCWORKTIME", Step.S("Working days"), "$", "$", pattern, "$", "$");
                        // Each exception becomes its own IfcWorkTime, named by its kind and
                        // carrying only its from/to dates, with no recurrence.
                        var exceptions = cal.Exceptions.Select(x => StepFile.Add("IFCWORKTIME", Step.S(x.Kind), "$", "$", "$", IfcDate(x.From), IfcDate(x.To))).ToList();
                        // The exception slot gets a list only when exceptions exist; otherwise it
                        // gets "$".
                        workPlan = StepFile.Add("IFCWORKCALENDAR", Gid(cal.Id), "$", Step.S(cal.Name), "$", "$", "$", Step.L(work), exceptions.Count > 0 ? Step.L(exceptions) : "$", Step.E(""));
                        ingredients.Add(workPlan);
                        // The calendar's property set is written only when it has properties, and
                        // every value goes out as an IfcLabel.
                        if (cal.Properties.Count > 0)
                            Define(workPlan, StepFile.Add("IFCPROPERTYSET", Gid(cal.Id, "pset"), "$", Step.S(cal.PropertySet), "$",
                                Step.L(cal.Properties.Select(x => Single(x.Key, Step.Typed("IFCLABEL", Step.S(x.Value)), null)).ToArray())),
                                Gid(cal.Id, "pset-rel"));
                    }
                    // This runs after the calendar block so that the declaration includes the
                    // calendar when it exists.
                    StepFile.Add("IFCRELDECLARES", Gid(s.Id, "declares"), "$", "$", "$", projectRef, Step.L(ingredients));
                    // The calendar's working hours give the length of a day; eight hours without one.
                    var taskRef = new Dictionary<string, string>();
                    // For example, a day from 08:00 to 16:30 gives 8.5 hours. A window whose end
                    // is at or before its start falls back to 8.
                    double hoursPerDay = s.Calendar is { } sc && (sc.DayEnd - sc.DayStart).TotalHours > 0 ? (sc.DayEnd - sc.DayStart).TotalHours : 8;
                    // Every task-time duration in this schedule converts days with the same
                    // hoursPerDay, and each call builds a fresh context.
                    string FormatDuration(double? d) => new ScheduleContext { hoursPerDay = hoursPerDay }.FormatDuration(d);
                    foreach (var t in s.Tasks)
                    {
                        // A task without time data writes "$" in its task-time slot.
                        string time = "$";
                        if (t.Time is { } tt)
                        {
                            // Scheduled start and finish fill both the early and the scheduled
                            // slots, and actual duration stays "$". A null IsCritical gives "$",
                            // and completion is written only when it is above zero.
                            time = StepFile.Add("IFCTASKTIME", "$", "$", "$", Step.E("WORKTIME"), FormatDuration(tt.DurationDays), Dt(tt.ScheduleStart), Dt(tt.ScheduleFinish),
                                Dt(tt.ScheduleStart), Dt(tt.ScheduleFinish), Dt(tt.LateStart), Dt(tt.LateFinish), FormatDuration(tt.FreeFloatDays), FormatDuration(tt.TotalFloatDays),
                                tt.IsCritical is { } c ? (c ? ".T." : ".F.") : "$", Dt(tt.StatusTime), "$", Dt(tt.ActualStart), Dt(tt.ActualFinish), FormatDuration(tt.RemainingDays),
                                tt.Completion is { } k && k > 0 ? Step.R(k) : "$");
                        }
                        // PredefinedType is mandatory; an unknown Predefined falls back to NOTDEFINED.
                        var predef = t.Predefined is { Length: > 0 } ? t.Predefined : "NOTDEFINED";
                        // PredefinedType falls back as the comment above says. Milestones go out
                        // as the STEP booleans .T. and .F.
                        var taskEntity = StepFile.Add("IFCTASK", Gid(t.Id), "$", Step.S(t.Name), Step.S(t.Description), "$", Step.S(t.Identification),
                            "$", "$", "$", t.IsMilestone ? ".T." : ".F.", "$", time, Step.E(predef));
                        // taskRef serves this schedule's relations, and tasksWritten outlives the
                        // loop for Controls. A repeated task id overwrites the earlier entry.
                        taskRef[t.Id] = taskEntity; tasksWritten[t.Id] = taskEntity;
                        if (t.Properties.Count > 0)
                            Define(taskEntity, StepFile.Add("IFCPROPERTYSET", Gid(t.Id, "pset"), "$", Step.S(t.PropertySet), "$",
                                Step.L(t.Properties.Select(x => Single(x.Key, Step.Typed("IFCLABEL", Step.S(x.Value)), null)).ToArray())), Gid(t.Id, "pset-rel"));
                    }
                    // relates the schedule to its root tasks
                    var rooted = s.Tasks.Where(t => t.Parent is null || !taskRef.ContainsKey(t.Parent)).Select(t => taskRef[t.Id]).ToList();
                    // A task is a root when it has no parent, or when its parent is not a task of
                    // this schedule. Only roots are assigned to the schedule, and the relation is
                    // skipped when there are none.
                    if (rooted.Count > 0) StepFile.Add("IFCRELASSIGNSTOCONTROL", Gid(s.Id, "controls"), "$", "$", "$", Step.L(rooted), "$", schedule);
                    // Each parent gets one IfcRelNests, with children in Tasks order. For example,
                    // B and C under A give a single relation from A to [B, C].
                    foreach (var grp in s.Tasks.Where(t => t.Parent is not null && taskRef.ContainsKey(t.Parent)).GroupBy(t => t.Parent))
                        StepFile.Add("IFCRELNESTS", Gid(grp.Key, "nests"), "$", "$", "$", taskRef[grp.Key], Step.L(grp.Select(t => taskRef[t.Id])));
                    // the schedule and all its tasks are controlled by the work calendar
                    if (workPlan is not null)
                        StepFile.Add("IFCRELASSIGNSTOCONTROL", Gid(s.Calendar.Id, "controls"), "$", "$", "$", Step.L(taskRef.Values.Prepend(schedule)), "$", workPlan);
                    // Sequences — after every task exists
                    foreach (var l in s.Sequences)
                        if (taskRef.TryGetValue(l.Relating, out var @from) && taskRef.TryGetValue(l.Related, out var to))
                        {
                            // A sequence whose relating or related task is missing from this
                            // schedule is skipped without notice. The lag uses the same
                            // hoursPerDay as the tasks.
                            var lag = StepFile.Add("IFCLAGTIME", "$", "$", "$", Step.Typed("IFCDURATION", IfcDuration(l.LagDays, hoursPerDay)), Step.E("WORKTIME"));
                            // The sequence type string goes out directly as the enumeration value.
                            StepFile.Add("IFCRELSEQUENCE", Gid(l.Id), "$", "$", "$", @from, to, lag, Step.E(l.Type), "$");
                        }
                    // Each written element is assigned to the tasks that output it.
                    var relate = new Dictionary<string, List<string>>();
                    // relate maps each written element to the tasks that list it as an output.
                    // Unwritten outputs are dropped, and a null Outputs counts as empty.
                    foreach (var t in s.Tasks)
                        foreach (var o in t.Outputs ?? [])
                            if (written.ContainsKey(o)) (relate.TryGetValue(o, out var q) ? q : relate[o] = []).Add(taskRef[t.Id]);
                    // There is one relation per element. The Gid includes the schedule id, so an
                    // element built in two schedules gets two distinct ids.
                    foreach (var (productId, tasks) in relate)
                        StepFile.Add("IFCRELASSIGNSTOPRODUCT", Gid(productId, s.Id + "/built-by"), "$", "$", "$", Step.L(tasks), "$", written[productId]);
                    // A task's written inputs are assigned to it as a process.
                    foreach (var t in s.Tasks)
                    {
                        // Inputs never written are dropped. A null Inputs leaves inputs null, and
                        // the relation is skipped.
                        var inputs = t.Inputs?.Where(written.ContainsKey).Select(id => written[id]).ToList();
                        if (inputs is { Count: > 0 }) StepFile.Add("IFCRELASSIGNSTOPROCESS", Gid(t.Id, "inputs"), "$", "$", "$", Step.L(inputs), "$", taskRef[t.Id], "$");
                    }
                }

            // This helper is shared by the task-time attributes: a missing date becomes "$".
            string Dt(DateTime? d) => d is { } dd ? IfcDateTime(dd) : "$";
        }

        /// <summary>The quantity entity per measure kind; any other kind is a count.</summary>
        private static string QuantityEntity(string kind) => kind switch
        {
            "VOLUME" => "IFCQUANTITYVOLUME",
            "AREA" => "IFCQUANTITYAREA",
            "LENGTH" => "IFCQUANTITYLENGTH",
            "WEIGHT" => "IFCQUANTITYWEIGHT",
            _ => "IFCQUANTITYCOUNT",
        };

        /// <summary>The measure type per measure kind; any other kind is a count.</summary>
        private static string MeasureOf(string kind) => kind switch
        {
            "VOLUME" => "IFCVOLUMEMEASURE",
            "AREA" => "IFCAREAMEASURE",
            "LENGTH" => "IFCLENGTHMEASURE",
            "WEIGHT" => "IFCMASSMEASURE",
            _ => "IFCCOUNTMEASURE",
        };

        /// <summary>One cost schedule: items as IfcCostItem, member/task assignments as IfcRelAssignsToControl.</summary>
        private void Controls()
        {
            // One units map is created for all cost schedules and handed to every cost value, so
            // whatever it gathers is shared across schedules.
            var units = new Dictionary<string, string>();
            // Each value goes through a new CostItemContext that carries the item, its quantity
            // kind and the shared units, with this writer as owner.
            string WriteCostValue(IfcCostValueData v, IfcCostItemData it, string kind, Dictionary<string, string> units)
                => new CostItemContext { CostItem = it, kind = kind, ItemRefs = new() { Units = new() { units = units, Owner = this } } }.WriteCostValue(v);
            foreach (var c in session.Catalog.All<IIfcControls>())
                foreach (var s in c.CostSchedules(session.Reader))
                {
                    // The current UTC time is stamped as the schedule's update date on every
                    // export.
                    var sched = StepFile.Add("IFCCOSTSCHEDULE", Gid(s.Id), "$", Step.S(s.Name), "$", "$", "$", Step.E(s.Predefined), "$", "$", IfcDateTime(DateTime.UtcNow));
                    // Unlike work schedules, a cost schedule is declared on the project alone,
                    // with no calendar.
                    StepFile.Add("IFCRELDECLARES", Gid(s.Id, "declares"), "$", "$", "$", projectRef, Step.L(sched));
                    if (s.Properties.Count > 0)
                        Define(sched, StepFile.Add("IFCPROPERTYSET", Gid(s.Id, "pset"), "$", Step.S(s.PropertySet), "$",
                            Step.L(s.Properties.Select(x => Single(x.Name, Step.Typed("IFCLABEL", Step.S(x.Value)), null)).ToArray())),
                            Gid(s.Id, "pset-rel"));
                    // itemRef is scoped to one cost schedule, the way taskRef is for tasks.
                    var itemRef = new Dictionary<string, string>();
                    foreach (var it in s.Items)
                    {
                        // An item with no quantity kind counts as COUNT, both for its values and
                        // for QuantityEntity.
                        var kind = it.QuantityKind ?? "COUNT";
                        // Values are written first so that the item can reference them.
                        var vals = it.Values.Select(x => WriteCostValue(x, it, kind, units)).ToList();
                        // A quantity becomes one entity named "Quantity" of the kind's type; for
                        // example, AREA gives IfcQuantityArea. No quantity gives "$".
                        var totals = it.Quantity is { } q ? Step.L(StepFile.Add(QuantityEntity(kind), Step.S("Quantity"), "$", "$", Step.R(q), "$")) : "$";
                        // The predefined type is always NOTDEFINED, and an empty value list
                        // becomes "$".
                        var itemId = StepFile.Add("IFCCOSTITEM", Gid(it.Id), "$", Step.S(it.Name), "$", "$", Step.S(it.Identification), Step.E("NOTDEFINED"),
                            vals.Count > 0 ? Step.L(vals) : "$", totals);
                        itemRef[it.Id] = itemId;
                        if (it.Properties.Count > 0)
                            Define(itemId, StepFile.Add("IFCPROPERTYSET", Gid(it.Id, "pset"), "$", Step.S(it.PropertySet), "$",
                                Step.L(it.Properties.Select(x => Single(x.Name, Step.Typed("IFCLABEL", Step.S(x.Value)), null)).ToArray())), Gid(it.Id, "pset-rel"));
                        // Unwritten element ids are dropped, and Distinct removes repeats of the
                        // same entity.
                        var elements = it.Elements.Where(written.ContainsKey).Select(id => written[id]).Distinct().ToList();
                        if (elements != null && elements.Count > 0)
                            StepFile.Add("IFCRELASSIGNSTOCONTROL", Gid(it.Id, "controls"), "$", "$", "$", Step.L(elements), "$", itemId);
                        // The item's written tasks are controlled by it as processes.
                        var tasks = (it.Tasks ?? []).Where(tasksWritten.ContainsKey).Select(id => tasksWritten[id]).Distinct().ToList();
                        // The tasks can come from any schedule written earlier. The relation is
                        // typed PROCESS to mark them as processes.
                        if (tasks.Count > 0) StepFile.Add("IFCRELASSIGNSTOCONTROL", Gid(it.Id, "controls-tasks"), "$", "$", "$", Step.L(tasks), Step.E("PROCESS"), itemId);
                    }
                    // Top-level items are those with no parent, or with a parent outside this
                    // schedule; only these are assigned to the schedule.
                    var top = s.Items.Where(i => i.Parent is null || !itemRef.ContainsKey(i.Parent)).Select(i => itemRef[i.Id]).ToList();
                    if (top.Count > 0) StepFile.Add("IFCRELASSIGNSTOCONTROL", Gid(s.Id, "controls"), "$", "$", "$", Step.L(top), "$", sched);
                    // Each parent item gets one nesting relation over its children.
                    foreach (var grp in s.Items.Where(i => i.Parent is not null && itemRef.ContainsKey(i.Parent)).GroupBy(i => i.Parent))
                        StepFile.Add("IFCRELNESTS", Gid(grp.Key, "nests"), "$", "$", "$", itemRef[grp.Key], Step.L(grp.Select(i => itemRef[i.Id])));
                }
        }

        /// <summary>The connection type named by <paramref name="value"/>; NOTDEFINED when it names none.</summary>
        private static string Connection(string value)
        {
            // Null counts as empty and the match ignores case. START, END and PATH are tested in
            // that order, so "StartEnd" gives ATSTART.
            var v = (value ?? "").ToUpperInvariant();
            if (v.Contains("START")) return "ATSTART";
            if (v.Contains("END")) return "ATEND";
            if (v.Contains("PATH")) return "ATPATH";
            return "NOTDEFINED";
        }

        /// <summary>The element's light property set, or null when it carries no light.</summary>
        private string LightSet(Entity e, string gid)
        {
            // Any light value that is not a JSON object means no light set.
            if (e.Attrs["light"] is not JsonObject raw) return null;
            // The spec read from the attribute is the fallback when no lamp resolves.
            var spec = Zensaren.Platform.Lighting.LightSpec.Read(raw);
            // A light on a material or a type reads as written; any other carrier consults its lamp first.
            if (e.Class is not "IfcMaterial" && !e.Class.EndsWith("Type", StringComparison.Ordinal))
                spec = Zensaren.Platform.Lighting.Lights.Of(modelView, e) ?? spec;
            // These four properties are written for every light.
            var ps = new List<string>
            {
                Single("Lumens", Step.Typed("IFCLUMINOUSFLUXMEASURE", Step.R(spec.Lumens)), null),
                Single("ColourTemperature", Step.Typed("IFCTHERMODYNAMICTEMPERATUREMEASURE", Step.R(spec.Kelvin)), null),
                Single("Kind", Step.Typed("IFCLABEL", Step.S(spec.Kind)), null),
                Single("On", Step.Typed("IFCBOOLEAN", spec.On ? ".T." : ".F."), null),
            };
            // Beam and field angles are added only for spots, and both are tagged "degrees".
            if (spec.Kind == "spot")
            {
                ps.Add(Single("BeamAngle", Step.Typed("IFCREAL", Step.R(spec.Beam)), "degrees"));
                ps.Add(Single("FieldAngle", Step.Typed("IFCREAL", Step.R(spec.Field)), "degrees"));
            }
            // Width and length are added only when set.
            if (spec.Width is { } w) ps.Add(Single("Width", Step.Typed("IFCPOSITIVELENGTHMEASURE", Step.R(w)), null));
            if (spec.Length is { } g) ps.Add(Single("Length", Step.Typed("IFCPOSITIVELENGTHMEASURE", Step.R(g)), null));
            // A profile travels by name; a reference the model no longer holds goes out as written.
            if (spec.Profile is { } profileRef)
                ps.Add(Single("Profile", Step.Typed("IFCLABEL", Step.S(Zensaren.Platform.Lighting.Lights.Profile(modelView, profileRef)?.Name ?? profileRef)), null));
            // The set always uses LightSetName, and the caller supplies its gid.
            return StepFile.Add("IFCPROPERTYSET", gid, "$", Step.S(LightSetName), "$", Step.L(ps));
        }

        /// <summary>The element's light source as a shape representation in its frame; null when it has no geometry or no placed light.</summary>
        private string LightRep(Entity e, ElementGeometry geo, Frame fr)
        {
            // An element with no geometry yields null before any lookup.
            if (geo is null) return null;
            // Unlike LightSet, this uses only the resolved lamp, with no fallback to the
            // attribute. It returns null when Of or Place gives nothing.
            var spec = Zensaren.Platform.Lighting.Lights.Of(modelView, e);
            var pos = spec is null ? null : Zensaren.Platform.Lighting.Lights.Place(e, spec, geo);
            if (pos is null) return null;
            // The emitter colour follows the lamp's colour temperature.
            var (r1, g1, b1) = Zensaren.Platform.Lighting.Kelvin.Rgb(spec.Kelvin);
            // The RGB components are rounded to four decimals.
            var colour = StepFile.Add("IFCCOLOURRGB", "$", Step.R(Math.Round(r1, 4)), Step.R(Math.Round(g1, 4)), Step.R(Math.Round(b1, 4)));
            var name = Step.S(e.Name);
            // Position and aim are moved into the element's frame, so the source sits in local
            // coordinates.
            var lp = fr.Local(pos.Position);
            var at = StepFile.Add("IFCCARTESIANPOINT", Step.L(Step.R(lp.X), Step.R(lp.Y), Step.R(lp.Z)));
            var aim = fr.Turn(pos.Aim);
            // Every source here uses an intensity ratio of 1.0.
            var ratio = Step.Typed("IFCNORMALISEDRATIOMEASURE", Step.R(1.0));
            // A measured or generated distribution becomes an IfcLightSourceGoniometric (type C: 16 planes of phi in 22.5° steps,
            // 32 theta angles each, candela per kilolumen); otherwise a spot or a positional source.
            Zensaren.Platform.Lighting.LightProfile gonio = Zensaren.Platform.Lighting.Lights.Profile(modelView, spec.Profile) ?? (spec.Kind == "area" ? Zensaren.Platform.Lighting.LightProfiles.Generated("gen:hemi") : null);
            // The source comes from a named profile if one resolves; otherwise area lights get a
            // generated hemisphere. A spot instead halves its field and beam angles into radians,
            // so a 60° field gives 0.523599. Anything else becomes a positional source.
            string source;
            if (gonio is not null)
            {
                // The placement's axis is the aim, and its reference direction is the across
                // vector.
                var axis = fr.Turn(pos.Across);
                var orient = StepFile.Add("IFCAXIS2PLACEMENT3D", at,
                    StepFile.Add("IFCDIRECTION", Step.L(Step.R(aim.X), Step.R(aim.Y), Step.R(aim.Z))),
                    StepFile.Add("IFCDIRECTION", Step.L(Step.R(axis.X), Step.R(axis.Y), Step.R(axis.Z))));
                // Every table value is multiplied by this fixed factor scaled by the profile's
                // Scale.
                var perKlm = 79.57747154594767 * gonio.Scale;
                var planes = new List<string> { };
                // The table is read as Table[i * 16 + j], one row per theta and one column per
                // plane, so it needs at least 512 entries. For example, plane 2 at theta index 3
                // reads Table[50].
                for (var j = 0; j < 16; j++)
                {
                    // The theta angles are in radians, rounded to six places, and every plane gets
                    // the same list.
                    var angles = Enumerable.Range(0, 32).Select(i => Step.R(Math.Round(i * (180.0 / 31) * Math.PI / 180, 6))).ToArray();
                    var intensity = Enumerable.Range(0, 32).Select(i => Step.R(Math.Round(gonio.Table[i * 16 + j] * perKlm, 3))).ToArray();
                    // The plane angle is j × 22.5° in radians; j = 4 gives 90°, written as
                    // 1.570796.
                    planes.Add(StepFile.Add("IFCLIGHTDISTRIBUTIONDATA", Step.R(Math.Round(j * 22.5 * Math.PI / 180, 6)), Step.L(angles), Step.L(intensity)));
                }
                var data = StepFile.Add("IFCLIGHTINTENSITYDISTRIBUTION", Step.E("TYPE_C"), Step.L(planes));
                // Colour temperature and luminous flux come from the spec, and the emission source
                // is always LED.
                source = StepFile.Add("IFCLIGHTSOURCEGONIOMETRIC", name, colour, "$", ratio, orient, "$", Step.R(spec.Kelvin), Step.R(spec.Lumens),
                    Step.E("LIGHTEMITTINGDIODE"), data);
            }
            else if (spec.Kind == "spot")
                source = StepFile.Add("IFCLIGHTSOURCESPOT", name, colour, "$", ratio, at, Step.R(10), Step.R(1), Step.R(0), Step.R(1),
                    StepFile.Add("IFCDIRECTION", Step.L(Step.R(aim.X), Step.R(aim.Y), Step.R(aim.Z))), "$",
                    Step.R(Math.Round(spec.Field / 2 * Math.PI / 180, 6)), Step.R(Math.Round(spec.Beam / 2 * Math.PI / 180, 6)));
            else source = StepFile.Add("IFCLIGHTSOURCEPOSITIONAL", name, colour, "$", ratio, at, Step.R(10), Step.R(1), Step.R(0), Step.R(1));
            // The source is wrapped in the body context, with identifier "Lighting" and type
            // "LightSource".
            return StepFile.Add("IFCSHAPEREPRESENTATION", body, Step.S("Lighting"), Step.S("LightSource"), Step.L(source));
        }

        /// <summary>The newton and the linear and planar force units derived from it and the metre.</summary>
        private IEnumerable<string> StructuralUnits()
        {
            // Per builds newton¹ × metre^metres, so -1 gives N/m and -2 gives N/m².
            string Per(string type, int metres)
            {
                var @elements = Step.L(StepFile.Add("IFCDERIVEDUNITELEMENT", newton, Step.I(1)),
                    StepFile.Add("IFCDERIVEDUNITELEMENT", metre, Step.I(metres)));
                // Any target other than IFC4.3 gets the three-attribute form.
                return options.Ifc43
                    ? StepFile.Add("IFCDERIVEDUNIT", @elements, Step.E(type), "$", "$") // V4.3 added UserDefinedType
                    : StepFile.Add("IFCDERIVEDUNIT", @elements, Step.E(type), "$");
            }
            // The newton field must be set before Per reads it, and metre must already exist.
            newton = StepFile.Add("IFCSIUNIT", "*", Step.E("FORCEUNIT"), "$", Step.E("NEWTON"));
            // The result holds three units in order: newton, linear force, planar force.
            return [newton, Per("LINEARFORCEUNIT", -1), Per("PLANARFORCEUNIT", -2)];
        }
    }
}
