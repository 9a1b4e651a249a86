/*
 * Stores search sets and clash tests as model entities and exposes them to the viewer through
 * queries and commands: listing, set members, field values, results, report files, editing,
 * running, status changes and remarks. A run builds a Universe (the standing elements, their
 * cached bounding bodies and the elements each one is tied to), resolves a test's sets into member
 * ids and hands the bodies to ClashEngine. The engine is told to skip pairs that are meant to
 * touch, and its hits are merged into the clash list kept on the test entity, with a run record
 * appended. Every command that changes clashes clones the test's attributes, rewrites the
 * "clashes" array and replaces the entity. The results query and the report file group and order
 * rows with the same two helpers, so both show clashes in the same order.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Cde.Remarks;
using Zensaren.Platform.Coordination;

namespace Zensaren.Clash;

/// <summary>
/// Clash detection: search sets, the tests between them (hard,
/// clearance, openings), every clash kept with its notes and its
/// history. Set rules stay Zensaren's vocabulary; clash detection
/// is Zaltanor.Clash.
/// </summary>
public sealed class ClashModule : IZensarenModule
{
    /// <summary>
    /// The module's key; every query and command registered below is named with the "clash."
    /// prefix.
    /// </summary>
    public string Id => "clash";
    public string Name => "Clash detection";

    /// <summary>
    /// Registers the two entity classes, the marks source for the viewer, the read-only queries and
    /// the commands. Most handlers find their test or set by an "id" argument and throw a
    /// CommandException when the entity is missing or of another class.
    /// </summary>
    public void Register(IModuleRegistry r)
    {
        // Search sets keep their rule group as attributes. Tests keep their settings plus the
        // "clashes" and "runs" arrays written by the commands below.
        r.Class(new ClassDescriptor("ZensarenSearchSet", "Search set", [], "#c9ced6", "resource", null));
        r.Class(new ClassDescriptor("ZensarenClashTest", "Clash test", [], "#c9ced6", "resource", null));
        // One Marks instance serves every request; it keeps no state and reads the tests afresh
        // from the query context each time.
        r.Service<ClashMarks.ISource>(new Marks());

        r.Query("clash.list", (q, _) =>
        {
            // One Universe for the whole reply, so every set's member count shares one filtered
            // element list and one matcher.
            var u = new Universe(q);
            // The hash is computed once and passed to every TestJson, so each test's stale flag
            // compares against the same model state.
            string hash = ClashReports.ModelHash(q.Model);
            return new JsonObject
            {
                ["sets"] = new JsonArray(Sets(q.Model).Values
                    .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(s => (JsonNode)SetJson(s, u.Members(s).Count)).ToArray()),
                ["tests"] = new JsonArray(q.Model.OfClass("ZensarenClashTest")
                    .Select(ClashTests.Read)
                    .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(t => (JsonNode)TestJson(q.Model, t, hash)).ToArray()),
                // The fields and operators a rule can use.
                ["fields"] = new JsonArray(SearchSets.Fields.Select(f => (JsonNode)f).ToArray()),
                ["ops"] = new JsonArray(SearchSets.Ops.Select(o => (JsonNode)o).ToArray())
            };
        });

        // A set's members, for Find and for the marks.
        r.Query("clash.members", (q, a) =>
        {
            // An inline rule group under "set" wins over "id", so the picker can count an unsaved
            // rule. The inline set gets an empty id and name because only its rules are read.
            var set = a["set"] is JsonObject s
                ? new SearchSets.Set("", "", RuleGroup.From(s).MatchAll, RuleGroup.From(s).Rules, RuleGroup.From(s).Groups)
                : q.Model.Get((string?)a["id"] ?? "") is { Class: "ZensarenSearchSet" } e
                    ? SearchSets.Read(e) : throw new CommandException("Which search set?");
            // Ids come back in the order of Universe.Elements, not sorted.
            var ids = new Universe(q).Members(set);
            return new JsonObject { ["count"] = ids.Count,
                ["ids"] = new JsonArray(ids.Select(x => (JsonNode)x).ToArray()) };
        });

        // The values a field takes, for the picker and for group
        // by: every distinct value and how many elements have it.
        r.Query("clash.values", (q, a) =>
        {
            // With no field given, elements are counted by class.
            string field = (string?)a["field"] ?? "class";
            // Case-insensitive keys: "Wall" and "wall" share one entry, stored under whichever
            // spelling was seen first.
            var counts = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            var u = new Universe(q);
            foreach (var e in u.Elements)
            {
                // A class is one value per element. Other fields may give several texts, read with
                // the optional "parameter" argument.
                var values = field == "class"
                    ? [e.Class]
                    : SearchSets.Texts(u.Matcher.Context, field, (string?)a["parameter"], e).ToList();
                // An element with no link still gets counted, under the empty string, which the
                // label below shows as "This model".
                if (field == "link" && values.Count == 0) values = [""];
                // Distinct makes the count a number of elements, not of occurrences. For example,
                // an element whose texts are ["A","A","B"] adds 1 to A and 1 to B.
                foreach (string v in values.Distinct())
                    counts[v] = counts.GetValueOrDefault(v) + 1;
            }
            return new JsonArray(counts.OrderBy(x => x.Key, StringComparer.CurrentCultureIgnoreCase)
                .Select(x => (JsonNode)new JsonObject
                {
                    // For classes, the label is the described label, falling back to the raw class
                    // name; other fields show the value itself.
                    ["value"] = x.Key,
                    ["count"] = x.Value,
                    ["label"] = field == "class"
                        ? q.Describe(x.Key)?.Label ?? x.Key
                        : field == "link" && x.Key == "" ? "This model" : x.Key
                }).ToArray());
        });

        // Every clash with its facts - the table, the markup and
        // the report all read this one reply.
        r.Query("clash.results", (q, a) =>
        {
            // Only an entity of class ZensarenClashTest is accepted; a missing or wrong id throws.
            var t = q.Model.Get((string?)a["id"] ?? "") is { Class: "ZensarenClashTest" } e
                ? ClashTests.Read(e) : throw new CommandException("Which clash test?");
            // No status means every clash. Otherwise the match is exact, so "Resolved" would not
            // match "resolved".
            string? status = (string?)a["status"];
            var clashes = t.Clashes.Where(c => status == null || c.Status == status).ToList();
            // Groups are computed over the filtered clashes only, so a group with no matching
            // clash never appears.
            var group = Grouped(q, clashes, (string?)a["groupBy"]);
            return new JsonObject
            {
                ["test"] = TestJson(q.Model, t, ClashReports.ModelHash(q.Model)),
                // Grouped: the rows come back together, the table
                // showing a band per group.
                ["clashes"] = new JsonArray(Ordered(clashes, group)
                    .Select(c =>
                    {
                        // Each row is the stored record plus the names, classes, storeys and links
                        // of its two elements. "group" is added only when the clash has a group.
                        var j = ClashJson(q, c);
                        if (group.TryGetValue(c.Number, out string? g)) j["group"] = g;
                        return (JsonNode)j;
                    }).ToArray())
            };
        });

        // The whole report as one file, XML or PDF.
        r.Query("clash.reportFile", (q, a) =>
        {
            // Same lookup as the results query: a missing or wrong id throws.
            var t = q.Model.Get((string?)a["id"] ?? "") is { Class: "ZensarenClashTest" } e
                ? ClashTests.Read(e) : throw new CommandException("Which clash test?");
            // Resolved clashes are included only when "resolved" is a JSON boolean true; a missing
            // or other value leaves them out.
            bool resolved = (a["resolved"] as JsonValue)?.TryGetValue(out bool v) == true && v;
            var clashes = t.Clashes.Where(c => resolved || c.Status != "resolved").ToList();
            var groups = Grouped(q, clashes, (string?)a["groupBy"]);
            // The report receives clashes already ordered by group, so each group's clashes sit
            // together in the file.
            clashes = Ordered(clashes, groups);
            string format = (string?)a["format"] ?? "xml";
            // XML also receives all the search sets. The PDF is told instead whether the last run
            // is stale, meaning it exists and its hash differs from the current model's. Any other
            // format throws.
            byte[] bytes = format switch
            {
                "xml" => ClashReportFiles.Xml(q, t, clashes, groups, Sets(q.Model)),
                "pdf" => ClashReportFiles.Pdf(q, t, clashes, groups,
                    t.LastRun is not null && (string?)t.LastRun["hash"] != ClashReports.ModelHash(q.Model)),
                _ => throw new CommandException("A clash report is written as XML or PDF.")
            };
            // The file name is the test name plus the format; the bytes travel base64-encoded
            // inside the JSON reply.
            return new JsonObject { ["name"] = t.Name + "." + format,
                ["data"] = Convert.ToBase64String(bytes) };
        });

        // Seeds only when the model has neither a test nor a set. A second call, or a project that
        // already has its own sets, gets nothing added, and the reply is null either way.
        r.Command("clash.seed", "Clash tests", (ctx, _) =>
        {
            if (!ctx.Model.OfClass("ZensarenClashTest").Any()
                && !ctx.Model.OfClass("ZensarenSearchSet").Any())
                Seed(ctx);
            return null;
        });

        r.Command("clash.setSet", "Search set", (ctx, a) =>
        {
            // The whole rule group comes from the command arguments, the same shape SetJson writes
            // back.
            var rules = RuleGroup.From(a);
            // Each rule directly in the top group must use a known field and a known operator,
            // otherwise the command fails before anything is written.
            foreach (var rule in rules.Rules)
            {
                if (!SearchSets.Fields.Contains(rule.Field))
                    throw new CommandException($"A rule reads one of {string.Join(", ", SearchSets.Fields)}.");
                if (!SearchSets.Ops.Contains(rule.Op))
                    throw new CommandException($"A rule's operator is one of {string.Join(", ", SearchSets.Ops)}.");
            }
            // The new rules become the set's entire attribute object, so an edit replaces every
            // rule and keeps nothing of the old ones.
            var attrs = rules.ToJson();
            string? id = (string?)a["id"];
            // An id means edit in place and must name an existing search set; with no id a new set
            // is created.
            if (id is not null)
            {
                var was = ctx.Model.Get(id) is { Class: "ZensarenSearchSet" } s
                    ? s : throw new CommandException("There is no such search set.");
                // With no name given, the set keeps its old name, or "Set" if it had none.
                ctx.Replace(was.With(Text(a, "name", was.Name ?? "Set"), attrs));
                return new JsonObject { ["id"] = id };
            }
            var e = new Entity(ctx.NewId(), "ZensarenSearchSet",
                Text(a, "name", "Search set"), attrs);
            ctx.Add(e);
            return new JsonObject { ["id"] = e.Id };
        });

        r.Command("clash.deleteSet", "Delete search set", (ctx, a) =>
        {
            string id = (string?)a["id"] ?? "";
            if (ctx.Model.Get(id) is not { Class: "ZensarenSearchSet" })
                throw new CommandException("There is no such search set.");
            // A test that reads the set stops the delete.
            if (ctx.Model.OfClass("ZensarenClashTest").Select(ClashTests.Read)
                .FirstOrDefault(t => t.SetA == id || t.SetB == id) is { Name: var name })
                throw new CommandException($"The test {name} uses this set: change or delete it first.");
            // Reached only when no test refers to the id, so no test is left pointing at a removed
            // set.
            ctx.Remove(id);
            return null;
        });

        r.Command("clash.setTest", "Clash test", (ctx, a) =>
        {
            var model = ctx.Model;
            // A given id must name a clash test, or the command throws; with no id, was stays null
            // and a new test is created.
            var was = (string?)a["id"] is string wid
                ? model.Get(wid) is { Class: "ZensarenClashTest" } w
                    ? w : throw new CommandException("There is no such clash test.")
                : null;
            // prev supplies every value the call leaves out. A call carrying only "enabled", for
            // example, keeps the kind, sets, tolerance and name.
            var prev = was is null ? null : ClashTests.Read(was);
            // Kind comes from the argument, then the old kind, then "hard", and must be one of
            // ClashTests.Kinds.
            string kind = (string?)a["kind"] ?? prev?.Kind ?? "hard";
            if (!ClashTests.Kinds.Contains(kind))
                throw new CommandException("A clash test is hard, clearance or openings.");
            string setA = (string?)a["setA"] ?? prev?.SetA ?? "";
            // An openings test needs no set A, and a new one may keep the empty string. Every
            // other kind must name an existing search set.
            if (kind != "openings"
                && model.Get(setA) is not { Class: "ZensarenSearchSet" })
                throw new CommandException("Set A is one of the search sets.");
            // setB has three cases: key absent keeps the old value; key present with null or an
            // empty string means none, a self test of A against itself; otherwise it is an id that
            // must exist.
            string? setB = a.ContainsKey("setB")
                ? (string?)a["setB"] is { Length: > 0 } b ? b : null
                : prev?.SetB;
            if (setB is not null && model.Get(setB) is not { Class: "ZensarenSearchSet" })
                throw new CommandException("Set B is one of the search sets, or none to test set A against itself.");
            // A number or what it was: the other buttons of the
            // test must not lose their values.
            double tol = Json.Number(a["tolerance"])
                ?? (prev != null && prev.Kind == kind ? prev.Tolerance : ClashTests.DefaultTolerance(kind));
            // The tolerance is two metres at most.
            if (!(tol is >= 0 and <= 2))
                throw new CommandException($"The tolerance is 0 to {2000:0} mm.");
            // Only a JSON boolean changes "enabled"; otherwise the old value stays, and a new test
            // starts enabled.
            bool enabled = (a["enabled"] as JsonValue)?.TryGetValue(out bool v) == true
                ? v : prev?.Enabled ?? true;
            // Cloning keeps any other stored attributes, such as the clashes and the runs, across
            // a plain edit.
            var attrs = was?.CloneAttrs() ?? [];
            attrs["kind"] = kind;
            attrs["setA"] = setA;
            attrs["setB"] = setB;
            attrs["tolerance"] = tol;
            attrs["enabled"] = enabled;
            // Changing the tests changes what the results mean:
            // the old clashes stop being the report.
            if (prev != null && (prev.Kind != kind || prev.SetA != setA || prev.SetB != setB))
            {
                attrs.Remove("clashes");
                attrs.Remove("runs");
            }
            // The default name joins the two set names with "×", or says "itself" for a self test.
            // An openings test is named "Openings for MEP".
            string name = Text(a, "name", prev?.Name ?? (kind == "openings"
                ? "Openings for MEP"
                : model.Get(setA)?.Name + " × " + (setB != null ? model.Get(setB)?.Name : "itself")));
            if (was is not null)
            {
                // The entity keeps its id, so marks and remarks referring to the test still find
                // it.
                ctx.Replace(was.With(name, attrs));
                return new JsonObject { ["id"] = was.Id };
            }
            var e = new Entity(ctx.NewId(), "ZensarenClashTest", name, attrs);
            ctx.Add(e);
            return new JsonObject { ["id"] = e.Id };
        });

        r.Command("clash.deleteTest", "Delete clash test", (ctx, a) =>
        {
            // The test's clashes and run history go with it, since they are stored on the test
            // entity.
            var e = ctx.Model.Get((string?)a["id"] ?? "");
            if (e is not { Class: "ZensarenClashTest" })
                throw new CommandException("There is no such clash test.");
            ctx.Remove(e.Id);
            return null;
        });

        r.Command("clash.run", "Run clash tests", (ctx, a) =>
        {
            var model = ctx.Model;
            // With "ids", exactly those tests run, disabled ones included, and entries that are
            // not strings are dropped. Without it, every enabled test runs.
            var want = (a["ids"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToHashSet();
            var tests = model.OfClass("ZensarenClashTest")
                .Where(e => want?.Contains(e.Id) ?? ClashTests.Read(e).Enabled)
                .ToList();
            // The message says which selection came up empty: the named ids, or the enabled tests
            // for Run all.
            if (tests.Count == 0) throw new CommandException(
                want != null ? "There is no such clash test." : "No clash test is on for Run all.");
            // Sets, Universe, hash and timestamp are built once, so every test in the call sees
            // the same elements, shares one body and partner cache, and carries the same date.
            var sets = Sets(model);
            var u = new Universe(ctx.Query);
            string hash = ClashReports.ModelHash(model);
            string now = ClashTests.Now();
            var result = new JsonArray();
            foreach (var e in tests)
            {
                var t = ClashTests.Read(e);
                var (run, found) = RunTest(u, t, sets);
                // Merge takes the old clashes, the new hits, whether the run was not truncated,
                // and the shared timestamp. It returns the merged list and the numbers added,
                // reopened and resolved.
                var (clashes, added, reopened, resolved) = ClashTests.Merge(t.Clashes, found,
                    !run.Truncated, now);
                // The run record stores the model hash that TestJson and the PDF later compare to
                // decide staleness. Seconds are rounded to two decimals.
                var data = new JsonObject
                {
                    ["date"] = now, ["hash"] = hash,
                    ["found"] = found.Count, ["new"] = added,
                    ["reopened"] = reopened, ["resolved"] = resolved,
                    ["countA"] = run.CountA, ["countB"] = run.CountB,
                    ["pairs"] = run.Candidates, ["truncated"] = run.Truncated,
                    ["seconds"] = Math.Round(run.Seconds, 2)
                };
                var attrs = e.CloneAttrs();
                attrs["clashes"] = new JsonArray(clashes.Select(c => (JsonNode)c.ToJson()).ToArray());
                // History keeps the newest 200 runs. With 200 stored, the new one makes 201 and
                // TakeLast drops the oldest. Nodes are deep-cloned because a System.Text.Json node
                // can belong to only one parent.
                var ran = attrs["runs"] as JsonArray ?? [];
                attrs["runs"] = new JsonArray(ran
                    .Select(x => x?.DeepClone()).Append(data.DeepClone()).TakeLast(200).ToArray());
                // No new name is passed; only the attributes change.
                ctx.Replace(e.With(null, attrs));
                // id and name go on the reply only. The stored copy was cloned above, before they
                // were added.
                data["id"] = e.Id;
                data["name"] = t.Name;
                result.Add(data);
            }
            return result;
        });

        r.Command("clash.setStatus", "Clash status", (ctx, a) =>
        {
            var e = ctx.Model.Get((string?)a["id"] ?? "");
            if (e is not { Class: "ZensarenClashTest" })
                throw new CommandException("Which clash test?");
            var t = ClashTests.Read(e);
            // Numbers that are not numeric become 0, and fractions are truncated by the int cast,
            // so 3.7 selects clash 3.
            var numbers = ((a["numbers"] as JsonArray) ?? []).Select(n => (int)Json.Number(n).GetValueOrDefault()).ToHashSet();
            string? status = (string?)a["status"];
            // A null status leaves every status alone, so a call can change only the assignee or
            // the notes.
            if (status != null && !ClashTests.Statuses.Contains(status))
                throw new CommandException($"A clash is {string.Join(", ", ClashTests.Statuses)}.");
            // For assignedTo and notes: key absent keeps the old value; present but null or blank
            // after trimming clears it; otherwise the trimmed text is stored.
            string? String(string k, string? was)
                => a.ContainsKey(k) ? ((string?)a[k])?.Trim() is { Length: > 0 } v ? v : null : was;
            string now = ClashTests.Now();
            var clashes = t.Clashes.Select(c =>
            {
                if (!numbers.Contains(c.Number)) return c;
                // Resolved date: moving to "resolved" stamps now unless a date is already there.
                // Any other status clears it, and no status leaves it as it was. Clashes not
                // listed are returned unchanged.
                return c with
                {
                    Status = status ?? c.Status,
                    Resolved = status == "resolved" ? c.Resolved ?? now : status != null ? null : c.Resolved,
                    AssignedTo = String("assignedTo", c.AssignedTo),
                    Notes = String("notes", c.Notes)
                };
            }).ToList();
            var attrs = e.CloneAttrs();
            attrs["clashes"] = new JsonArray(clashes.Select(c => (JsonNode)c.ToJson()).ToArray());
            ctx.Replace(e.With(null, attrs));
            return null;
        });

        r.Command("clash.remarks", "Clashes as remarks", (ctx, a) =>
        {
            var e = ctx.Model.Get((string?)a["id"] ?? "");
            if (e is not { Class: "ZensarenClashTest" })
                throw new CommandException("Which clash test?");
            var t = ClashTests.Read(e);
            // Without "numbers", every clash except resolved and approved ones is sent. With it,
            // exactly the listed clashes are sent, whatever their status.
            var numbers = (a["numbers"] as JsonArray)?.Select(n => (int)Json.Number(n).GetValueOrDefault()).ToHashSet();
            string author = Text(a, "author", "Zensaren");
            int made = 0, updated = 0;
            string now = Bcf.Now();
            // Maps clash number to remark id, for both new and updated remarks, to be written back
            // onto the clashes afterwards.
            var made_ = new Dictionary<int, string>();
            string NameOf(string x) => ctx.Model.Get(x)?.Name ?? x;
            foreach (var c in t.Clashes.Where(c => numbers?.Contains(c.Number)
                ?? c.Status is not ("resolved" or "approved")))
            {
                // The remark's id is computed from the test id and the clash key, so a later call
                // for the same clash finds the remark it made, in the lookup below.
                var id = GlobalId.ToGuid(OpeningVoids.DerivedId(t.Id + "|" + c.Key, "clash"));
                string remarkId = Remarks.IdOf(id);
                string title = $"Clash {c.Number}: {NameOf(c.A)} / {NameOf(c.B)}";
                // The distance is stored in metres and shown in whole millimetres: 0.0234 becomes
                // "23 mm deep" for a crossing, "23 mm apart" otherwise. Any notes follow after a
                // full stop.
                string notes = t.Name + ": "
                    + (c.Crossing ? $"{Math.Round(c.Distance * 1000):0} mm deep" : $"{Math.Round(c.Distance * 1000):0} mm apart")
                    + (c.Notes is { } n ? ". " + n : "");
                made_[c.Number] = remarkId;
                var existing = ctx.Model.Get(remarkId);
                // Only title, description, modified date, author and assignee are refreshed on an
                // existing remark; its viewpoint, status and priority stay as they were.
                if (existing is { Class: "ZensarenRemark" })
                {
                    // A remark the clash made before is brought up
                    // to date.
                    ctx.Replace(Remarks.ToEntity(Remarks.Read(existing) with
                    {
                        Title = title, Description = notes, ModifiedDate = now,
                        ModifiedAuthor = author, AssignedTo = c.AssignedTo
                    }));
                    updated++;
                    continue;
                }
                // A viewpoint looking at the clash from beside and
                // above, the two elements selected.
                var at = c.At + new Vec3(-2.5, -2.5, 1.8);
                var dir = (c.At - at).Normalized();
                var up = Vec3.Cross(Vec3.Cross(dir, Vec3.UnitZ).Normalized(), dir).Normalized();
                var view = new BcfViewpoint(Guid.NewGuid(), new BcfCamera(true, Dto(at), Dto(dir), Dto(up), 60, 1),
                    [c.A, c.B], true, [], [], [], null);
                // Topic type "Clash", status "Open", labelled with the test name. Priority is
                // "High" only for a crossing deeper than 50 mm, otherwise "Normal".
                ctx.Add(Remarks.ToEntity(new BcfTopic(id, title, notes, "Clash", "Open",
                    c.Crossing && c.Distance > 0.05 ? "High" : "Normal", null,
                    now, author, null, null, c.AssignedTo, null, null,
                    [t.Name], [], [view], null)));
                made++;
            }
            // The test is rewritten only when at least one remark was made or updated, each such
            // clash getting its remark id.
            if (made_.Count > 0)
            {
                var attrs = e.CloneAttrs();
                attrs["clashes"] = new JsonArray(t.Clashes.Select(c =>
                    made_.TryGetValue(c.Number, out var rid) ? (JsonNode)(c with { Remark = rid }).ToJson() : c.ToJson()).ToArray());
                ctx.Replace(e.With(null, attrs));
            }
            // ids lists the remark ids of both new and updated remarks, in the order they were
            // handled.
            return new JsonObject { ["added"] = made, ["updated"] = updated,
                ["ids"] = new JsonArray(made_.Values.Select(x => (JsonNode)x).ToArray()) };
        });
    }

    // What is not a standing element.
    private static readonly HashSet<string> NotPhysical = new()
    {
        "IfcSpace", "IfcOpeningElement", "IfcAnnotation", "IfcGrid",
        "IfcVirtualElement", "IfcBuildingStorey", "IfcSite", "IfcBuilding",
        "IfcProject", "ZensarenEntourage"
    };

    // The relationships that are not physical contact. The
    // rest - nesting, voids, fills, connections - are.
    private static readonly HashSet<string> Unrelating = new()
    {
        "IfcRelContainedInSpatialStructure", "IfcRelDefinesByType", "IfcRelAssociatesMaterial",
        "IfcRelAssignsToGroup", "IfcRelServicesBuildings", "IfcRelDefinesByProperties"
    };

    /// <summary>
    /// An element is physical when its class is not in NotPhysical, Superseded still counts it, and
    /// its class is described as kind "element". An undescribed class also qualifies if its name
    /// starts "Ifc" without ending "Type" and the element sits on a storey or has a linkId. A
    /// described class of any other kind is excluded.
    /// </summary>
    public static bool IsElement(IQueryContext q, Entity e)
        => !NotPhysical.Contains(e.Class)
           && Superseded.Counts(q.Model, e)
           && (q.Describe(e.Class)?.Kind switch
           {
               "element" => true,
               null => e.Class.StartsWith("Ifc", StringComparison.Ordinal)
                    && !e.Class.EndsWith("Type", StringComparison.Ordinal)
                    && (Spatial.StoreyOf(q.Model, e.Id) != null || e.Attrs["linkId"] != null),
               _ => false
           });

    /// <summary>
    /// The Universe - every standing element and the bodies the
    /// detectors measure.
    /// </summary>
    public sealed class Universe
    {
        /// <summary>
        /// Each Universe caches bodies and partners for its own lifetime only. Queries and commands
        /// build a fresh one, so the caches never outlive the model state they were read from.
        /// </summary>
        public readonly IQueryContext Query;
        public readonly List<Entity> Elements;
        public readonly SearchSets.Matcher Matcher;
        /// <summary>
        /// Holds null for elements with no usable geometry, so a failed or empty lookup is not
        /// retried.
        /// </summary>
        readonly Dictionary<string, ClashBody?> _bodies = [];
        readonly Dictionary<string, HashSet<string>> _partners = [];

        public Universe(IQueryContext q)
        {
            Query = q;
            // Filtered once here; Members, the values query and the clash runs all reuse this
            // list.
            Elements = q.Model.Entities.Where(e => IsElement(q, e)).ToList();
            Matcher = new(q);
        }

        public List<string> Members(SearchSets.Set set)
        {
            // Members keeps model order and returns only standing elements, since it filters
            // Elements rather than all entities.
            var filter = SearchSets.ToFilter(set);
            return Elements.Where(e => Matcher.Matches(filter, e))
                .Select(e => e.Id).ToList();
        }

        public ClashBody? Body(string id)
        {
            // A cached null counts as a hit, so the body is returned as null without another
            // geometry call.
            if (_bodies.TryGetValue(id, out var hit)) return hit;
            ElementGeometry? g;
            // Geometry failures of these three exception types mean no body; any other exception
            // propagates to the caller.
            try { g = Query.Geometry(id); }
            catch (Exception ex) when (ex is ModelException or InvalidOperationException or ArgumentException)
            { g = null; }
            // Parts with neither a mesh nor any solid faces are dropped before bounds are taken.
            var parts = g?.Parts.Where(p => p.Mesh != null || p.Solid.Faces.Length > 0).ToList() ?? [];
            // Bounds start inverted, min at +MaxValue and max at −MaxValue, so the first point
            // sets both. If no point is ever added, min.X > max.X stays true and the body is null.
            var min = new Vec3(double.MaxValue, double.MaxValue, double.MaxValue);
            var max = -min;
            foreach (var p in parts)
            {
                if (p.Mesh is { } m)
                    for (int i = 0; i + 2 < m.V.Length; i += 3)
                    {
                        var v = new Vec3(m.V[i], m.V[i + 1], m.V[i + 2]);
                        min = Collisions.Min(min, v); max = Collisions.Max(max, v);
                    }
                else if (Measure.Bounds(p.Solid) is { } bounds)
                { min = Collisions.Min(min, bounds.Item1); max = Collisions.Max(max, bounds.Item2); }
            }
            var body = parts.Count == 0 || min.X > max.X ? null
                : new ClashBody(id, min, max, () => Triangles(parts));
            _bodies[id] = body;
            return body;
        }

        // The exact triangles of what the clash was computed from:
        // the authored geometry a Mesh part carries, or the model's
        // own tessellation of a solid part.
        static IReadOnlyList<Tri> Triangles(List<GeometryPart> parts)
        {
            var tris = new List<Tri>();
            foreach (var p in parts)
            {
                if (p.Mesh is { } m)
                {
                    // Index k selects the k-th vertex, that is floats 3k to 3k+2 of V.
                    Vec3 V(int k) => new(m.V[3 * k], m.V[3 * k + 1], m.V[3 * k + 2]);
                    for (int i = 0; i + 2 < m.I.Length; i += 3)
                        tris.Add(Tri.Make(V(m.I[i]), V(m.I[i + 1]), V(m.I[i + 2])));
                }
                else
                {
                    var mesh = Tessellator.Tessellate(p.Solid, 20);
                    Vec3 P(int k) => new(mesh.Positions[3 * k], mesh.Positions[3 * k + 1], mesh.Positions[3 * k + 2]);
                    for (int i = 0; i + 2 < mesh.Indices.Length; i += 3)
                        tris.Add(Tri.Make(P(mesh.Indices[i]), P(mesh.Indices[i + 1]), P(mesh.Indices[i + 2])));
                }
            }
            return tris;
        }

        // Everything an element is tied to: its relationships other
        // than the Unrelating ones, what fills a host's openings, the
        // host of a filling, and the references its attributes carry.
        public HashSet<string> Partners(string id)
        {
            // Partners are cached per element for the Universe's lifetime; Meant asks for both
            // sides of every candidate pair.
            if (_partners.TryGetValue(id, out var hit)) return hit;
            var p = new HashSet<string>();
            var m = Query.Model;
            foreach (var r in m.RelationsOf(id))
            {
                // For every other relationship, both its relating and related sides are added, the
                // element itself included; it is removed at the end.
                if (Unrelating.Contains(r.Class)) continue;
                p.Add(r.Relating);
                foreach (string o in r.Related) p.Add(o);
                // The host and what fills its openings
                if (r.Class == "IfcRelVoidsElement" && r.Relating == id)
                    foreach (string o in r.Related)
                        foreach (var f in m.RelationsOf(o, "IfcRelFillsElement"))
                            foreach (string x in f.Related) p.Add(x);
                // For a filling element, the host of the opening it fills counts as a partner.
                if (r.Class == "IfcRelFillsElement" && r.Related.Contains(id))
                    foreach (var v in m.RelationsOf(r.Relating, "IfcRelVoidsElement"))
                        p.Add(v.Relating);
            }
            // Any attribute string that is an existing entity id, other than the element's own,
            // counts as a reference at any depth.
            if (m.Get(id) is { } e)
                foreach (string rid in Ids(e.Attrs))
                    if (rid != id && m.Get(rid) != null) p.Add(rid);
            // The element was added as a side of its own relations above.
            p.Remove(id);
            _partners[id] = p;
            return p;
        }

        // Every string in a node that may be an element id, at any
        // depth.
        static IEnumerable<string> Ids(JsonNode? n)
        {
            if (n is JsonValue v)
            {
                // Only string values are candidates; numbers, booleans and nulls yield nothing.
                if (!v.TryGetValue<string>(out var s)) yield break;
                // A globalId only
                if (s.Length is >= 8 and <= 64) yield return s;
                yield break;
            }
            if (n is JsonArray a) { foreach (var x in a) foreach (string s in Ids(x)) yield return s; yield break; }
            if (n is JsonObject o) foreach (var kv in o) foreach (string s in Ids(kv.Value)) yield return s;
        }

        // Two elements were built to meet: they connect, one void
        // in the other, or one is written against the other.
        public bool Meant(string a, string b)
            => Partners(a).Contains(b) || Partners(b).Contains(a);
    }

    /// <summary>
    /// One run of a test over its two sets.
    /// </summary>
    public static (ClashRun run, List<(string A, string B, Vec3 At, double Dist, bool Crossing)> Found)
        RunTest(Universe u, ClashTests.Test t, IReadOnlyDictionary<string, SearchSets.Set> sets)
    {
        // The openings: what OpeningClashes already measures, as
        // a test's third kind, with no set to resolve.
        if (t.Kind == "openings")
        {
            // Openings tests ignore both sets and the tolerance; OpeningClashes reads the whole
            // model with options built from it.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // Only what is measured as a clash.
            var found = OpeningClashes.Run(u.Query, OpeningClashes.Options.From(u.Query.Model, null))
                .Where(c => c.IsClash && c.MepId != null).GroupBy(c => (c.HostId, c.MepId!))
                .Select(g => g.First()).Select(c => (c.HostId, c.MepId!, c.Centre,
                    Distance: Math.Max(c.By, 0.0), Crossing: true)).ToList();
            // The run record gets the number found, the distinct hosts and MEP elements counted in
            // place of set sizes, and the elapsed time; it is never truncated.
            int hosts = found.Select(f => f.Item1).Distinct().Count();
            return (new ClashRun([], Truncated: false, found.Count, hosts,
                found.Select(f => f.Item2).Distinct().Count(), clock.Elapsed.TotalSeconds), found);
        }
        // A missing set stops the command with a message naming the test.
        if (!sets.TryGetValue(t.SetA, out var a)) throw new CommandException(
            $"The test {t.Name} has no set A.");
        SearchSets.Set? b = null;
        // A self test has no set B and is checked for set A against itself.
        if (!t.IsSelf && !sets.TryGetValue(t.SetB!, out b)) throw new CommandException(
            $"The test {t.Name} has no set B.");
        var membersA = u.Members(a);
        var membersB = b == null ? null : u.Members(b);
        // One body per element, the element matching both sets
        // stored once (the run dedups the pair).
        var ids = membersA.Concat(membersB ?? []).Distinct().ToList();
        var bodies = new List<ClashBody>();
        var index = new Dictionary<string, int>();
        foreach (string id in ids)
            if (u.Body(id) is { } b2) { index[id] = bodies.Count; bodies.Add(b2); }
        // The tolerance is clamped to 0–2 again for stored values outside the range. At most
        // 10,000 clashes are asked for, and pairs that are meant to touch are skipped by body
        // index.
        var run = ClashEngine.Run(new ClashJob(
            Items: bodies,
            SetA: membersA.Where(index.ContainsKey).Select(x => index[x]).ToArray(),
            SetB: membersB == null ? null : membersB.Where(index.ContainsKey).Select(x => index[x]).ToArray(),
            Clearance: t.Kind == "clearance",
            Tolerance: Math.Clamp(t.Tolerance, 0, 2),
            MaxClashes: 10_000,
            Skip: (i, j) => u.Meant(bodies[i].Id, bodies[j].Id)));
        // Hits come back as body indices and are mapped back to element ids.
        var hits = run.Hits.Select(h => (bodies[h.A].Id, bodies[h.B].Id, h.Point, h.Distance, h.Crossing)).ToList();
        return (run, hits);
    }

    // --- the search sets --------------------------------------------------

    static Dictionary<string, SearchSets.Set> Sets(IModelView m)
        => m.OfClass("ZensarenSearchSet").Select(SearchSets.Read).ToDictionary(s => s.Id);

    /// <summary>
    /// count is written only when given, so a set's JSON without members is just its rules, id and
    /// name.
    /// </summary>
    static JsonObject SetJson(SearchSets.Set s, int? count = null)
    {
        var j = new RuleGroup(s.MatchAll, s.Rules, s.Groups).ToJson();
        j["id"] = s.Id; j["name"] = s.Name;
        if (count != null) j["count"] = count.Value;
        return j;
    }

    // --- the clash tests --------------------------------------------------

    static JsonObject TestJson(IModelView m, ClashTests.Test t, string hash)
    {
        // counts summarises the clashes by status; lastRun is a deep copy, since a JSON node can
        // have only one parent.
        var j = new JsonObject
        {
            ["id"] = t.Id, ["name"] = t.Name, ["kind"] = t.Kind, ["setA"] = t.SetA,
            ["setB"] = t.SetB, ["tolerance"] = t.Tolerance,
            ["enabled"] = t.Enabled, ["counts"] = ClashTests.Counts(t.Clashes),
            ["lastRun"] = t.LastRun?.DeepClone()
        };
        // Stale whatever the record says - a run that has not
        // seen the current model is not the current answer.
        if (t.LastRun != null) j["stale"] = (string?)t.LastRun["hash"] != hash;
        return j;
    }

    /// <summary>
    /// Null when the element has left the model, so the clash row shows nulls for its facts.
    /// </summary>
    static ClashFacts? FactsOf(IQueryContext q, string id)
    {
        var e = q.Model.Get(id);
        return e == null ? null : SearchSets.Facts(q, e);
    }

    // The element's name and class first: the report matches rows
    // by Number and reads the rest beside them.
    static JsonObject ClashJson(IQueryContext q, ClashRecord c)
    {
        // Four facts per side: "aName", "aClass", "aStorey", "aLink" and the same for "b".
        var j = c.ToJson();
        foreach (var (w, id) in new[] { ("a", c.A), ("b", c.B) })
        {
            var f = FactsOf(q, id);
            j[w + "Name"] = f?.Entity.Name;
            j[w + "Class"] = f?.ClassLabel;
            j[w + "Storey"] = f?.Storey;
            j[w + "Link"] = f?.Link;
        }
        return j;
    }

    /// <summary>
    /// How the clashes are grouped - one band in the table per
    /// group. The group of each clash, by number: "none", one of
    /// a test's two sets, or any of the elements' fields.
    /// </summary>
    static Dictionary<int, string> Grouped(IQueryContext q, IReadOnlyList<ClashRecord> clashes, string? mode)
    {
        // "none" or no mode means no grouping; an unknown mode throws and lists the valid ones.
        if (mode is null or "none") return [];
        if (!ClashGroups.Modes.Contains(mode))
            throw new CommandException("Clashes are grouped by " + string.Join(", ", ClashGroups.Modes) + ".");
        var cache = new Dictionary<string, ClashFacts?>();
        // One cache for the whole call, so an element shared by many clashes has its facts read
        // once. Nulls are cached too.
        return ClashGroups.Of(clashes, mode, id => cache.TryGetValue(id, out var f) ? f : cache[id] = FactsOf(q, id));
    }

    static List<ClashRecord> Ordered(List<ClashRecord> clashes, IReadOnlyDictionary<int, string> groups)
    {
        // With no groups, the list is returned as it is, unsorted.
        if (groups.Count == 0) return clashes;
        // Groups in the order their first clash appears, the
        // clashes in their own order within.
        var order = new Dictionary<string, int>();
        foreach (var c in clashes)
            if (groups.TryGetValue(c.Number, out string? g) && !order.ContainsKey(g)) order[g] = order.Count;
        return clashes.OrderBy(c => groups.TryGetValue(c.Number, out string? g) ? order[g] : int.MaxValue)
            .ThenBy(c => c.Number).ToList();
    }

    /// <summary>
    /// The first sets and tests, written out, when a project has
    /// none: structure, services and architecture, their hard
    /// tests and the openings test. The stock rules read IFC
    /// classes, which is how a file that never went through Zensaren
    /// still sorts.
    /// </summary>
    static void Seed(ICommandContext c)
    {
        // Three class-based sets come first, because the tests below need their ids.
        string structure = SetOf("Structure", SearchSets.StructureClasses, c);
        string services = SetOf("Services", SearchSets.ServicesClasses, c);
        string shell = SetOf("Architecture", SearchSets.ArchitectureClasses, c);
        Test("Structure × Services", structure, services);
        // Services has no set B, so it is tested against itself.
        Test("Services × Services", services, null);
        Test("Architecture × Services", shell, services);
        // The openings test needs no set.
        c.Add(new Entity(c.NewId(), "ZensarenClashTest", "Openings for MEP",
            new JsonObject { ["kind"] = "openings", ["setA"] = "",
                ["tolerance"] = 0, ["enabled"] = true }));

        string SetOf(string name, string[] classes, ICommandContext c)
        {
            var e = new Entity(c.NewId(), "ZensarenSearchSet", name, SearchSets.ClassSet(classes));
            c.Add(e);
            return e.Id;
        }

        // Every seeded set test is hard, enabled, at a tolerance of 0.005 m.
        void Test(string name, string setA, string? setB)
            => c.Add(new Entity(c.NewId(), "ZensarenClashTest", name, new JsonObject
            {
                // A hard test at 5 mm.
                ["kind"] = "hard", ["setA"] = setA, ["setB"] = setB,
                ["tolerance"] = 0.005, ["enabled"] = true
            }));
    }

    /// <summary>
    /// The value is trimmed; a missing, null or blank value gives the fallback.
    /// </summary>
    static string Text(JsonObject a, string key, string fallback)
    {
        string? v = ((string?)a[key])?.Trim();
        return v is { Length: > 0 } ? v : fallback;
    }

    /// <summary>
    /// Converts the geometry vector into the BCF point shape the viewpoint records.
    /// </summary>
    internal static BcfPoint Dto(Vec3 v) => new(v.X, v.Y, v.Z);

    /// <summary>
    /// The marks the viewer draws: every new or active clash of an
    /// enabled test, labelled by test and clash number.
    /// </summary>
    sealed class Marks : ClashMarks.ISource
    {
        /// <summary>
        /// Tests are sorted by name, and the label is the test's position plus one, then the clash
        /// number. Disabled tests still take a position, so turning one off does not renumber the
        /// others. Only "new" and "active" clashes of enabled tests are marked.
        /// </summary>
        public IEnumerable<ClashMarks.Item> Items(IQueryContext q)
        {
            var tests = q.Model.OfClass("ZensarenClashTest").Select(ClashTests.Read)
                .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            for (int ti = 0; ti < tests.Count; ti++)
                if (tests[ti].Enabled)
                    foreach (var c in tests[ti].Clashes.Where(c =>
                        c.Status is "new" or "active"))
                        yield return new ClashMarks.Item(c.At, c.B, c.A,
                            $"{ti + 1}.{c.Number}", new JsonObject { ["test"] = tests[ti].Id, ["clash"] = c.Number });
        }
    }
}
