/*
 * Command and query handlers read and edit views and the project's line settings. Each command
 * finds its entity, checks its arguments, and throws CommandException before anything changes if a
 * check fails. It then edits a cloned attribute object and swaps in the changed entity through
 * ctx.Replace. Queries build JSON from stored attributes, falling back to defaults where nothing
 * is stored. SetOrientation may also add a new view entity when the view it is given is not
 * stored.
 */
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

public static partial class Views
{
    private sealed partial class CommandHandlers
    {
        internal JsonNode? SetVolumeDepth(ICommandContext ctx, JsonObject a)
        {
            var id     = (string?)a["id"] ?? "";
            // Only a stored entity of this class whose kind is section or elevation is accepted;
            // anything else throws.
            var view   = ctx.Model.Get(id) is { Class: var cls } v2 && cls == Class && v2.Str("kind") is "section" or "elevation"
                             ? v2
                             : throw new CommandException("Only a section or an elevation has a depth.");
            var node = view.CloneAttrs();
            // A null depth removes the stored depth. A positive finite number is rounded to 6
            // decimals, so 2.12345678 becomes 2.123457. Zero, a negative value, NaN, infinity or a
            // non-number throw.
            if (a["depth"] is null) node.Remove("depth");
            else node["depth"] = Math.Round(Zensaren.Model.Json.Number(a["depth"]) is { } d && d > 0
                                            && !double.IsInfinity(d) && !double.IsNaN(d) ? d : throw new CommandException(
                                            "A view's depth is a length over 0."), 6);
            ctx.Replace(view.With(attrs: node));
            return null;
        }

        internal JsonNode? ViewRangeDefinition(IQueryContext q, JsonObject a)
        {
            var view  = Find(q.Model, (string?)a["id"] ?? "");
            // Returns null rather than throwing when the view is missing or is not a plan.
            if (view is null || view.Str("kind") != "plan") return null;
            var cut   = view.NumOrNull("cutHeight") ?? DefaultCut;
            // The stored range is used when it parses; otherwise the default range is built from
            // the cut height. "custom" below is true whenever a viewRange attribute is stored.
            var range = ViewRange.From(view.Attrs["viewRange"]) ?? ViewRanges.Default(cut);
            var r     = Range(q.Model, view);

            return new JsonObject
            {
                ["cutHeight"] = cut,
                ["range"]     = range.ToJson(),
                ["custom"]    = view.Attrs["viewRange"] is not null,
                ["resolved"]  = new JsonObject
                    { ["cut"] = r.Cut, ["top"] = r.Top, ["bottom"] = r.Bottom, ["depth"] = r.Depth },
                ["problems"]  = new JsonArray(ViewRanges.Problems(r).Select(p => (JsonNode)p).ToArray()),
            };
        }

        internal JsonNode? SetStoreys(ICommandContext ctx, JsonObject a)
        {
            var id = (string?)a["id"] ?? "";
            // The literal id "3d" and any stored view of kind 3d take the 3D path, which targets
            // its view through GraphicsSets.
            if (id == "3d" || (ctx.Model.Get(id) is { Class: var cls } found && cls == Class && found.Str("kind") == "3d"))
            {
                var (view, apply) = GraphicsSets.Target(ctx, id);
                SetStoreys3d(ctx, a, view, apply);
                return null;
            }

            var model = ctx.Model;
            var v = model.Get(id) is { Class: var planCls } plan && planCls == Class && plan.Str("kind") == "plan"
                        ? plan
                        : throw new CommandException("Not a plan or a 3D view.");
            if (SitePlans.Of(v) is not null) throw new CommandException("A site plan shows every storey.");

            var display = StoreyDisplay.Of(v);
            // Each argument left out keeps the plan's current value: mode, storey ids and
            // halftone.
            var mode    = (string?)a["mode"] ?? display.Mode;
            if (!StoreyDisplay.Modes.Contains(mode))
                throw new CommandException("„" + mode + "” is not home, some or all.");

            var ids = a["ids"] is JsonArray iv
                          ? iv.Select(n => (string?)n).OfType<string>().ToHashSet()
                          : display.Storeys.ToHashSet();
            // Every id is passed to Spatial.Require as a building storey before the plan is
            // changed.
            foreach (var s in ids) Spatial.Require(model, s, "IfcBuildingStorey");
            // The plan's own storey is dropped from the set, so listing it has no effect.
            ids.Remove(v.Str("storeyId") ?? "");

            var halftone = (a["halftone"] as JsonValue) is { } t && t.TryGetValue(out bool hv) ? hv : display.Halftone;
            var node = v.CloneAttrs();
            var set  = new StoreyDisplay(mode, ids, halftone);
            // The plain state (home, no storeys, no halftone) is stored as no attribute at all.
            if (set.Mode == "home" && set.Storeys.Count == 0 && !set.Halftone) node.Remove("storeys");
            else node["storeys"] = set.ToJson();
            ctx.Replace(v.With(attrs: node));
            return null;
        }

        internal JsonNode? SetUnderlay(ICommandContext ctx, JsonObject a)
        {
            var v = ctx.Model.Get((string?)a["id"] ?? "") is { Class: var cls } plan && cls == Class
                                                              && plan.Str("kind") == "plan"
                        ? plan
                        : throw new CommandException("Not a plan view.");
            var node      = v.CloneAttrs();
            var storeyId = (string?)a["storeyId"];
            // A non-empty storeyId sets the underlay; a null or empty one clears it.
            if (storeyId is { Length: > 0 })
            {
                if (storeyId == v.Str("storeyId")) throw new CommandException("A plan cannot reference its own level.");
                var s = Spatial.Require(ctx.Model, storeyId, "IfcBuildingStorey");
                node["underlay"] = s.Id;
            }
            else node.Remove("underlay");
            ctx.Replace(v.With(attrs: node));
            return null;
        }

        /// <summary>
        ///     Gives one view its own north. Only a plan can hold its own: a section or an elevation
        ///     looks where its line or side says.
        /// </summary>
        internal JsonNode? SetOrientation(ICommandContext ctx, JsonObject a)
        {
            var id   = (string?)a["id"] ?? "";
            // A null spin means the orientation is being cleared.
            var spin = OrientationArg(a["angle"], a[FollowUcs]);
            if (ctx.Model.Get(id) is { Class: var cls } stored && cls == Class)
            {
                // A stored view keeps its id and has its orientation set or removed in place.
                if (!Orientable(stored))
                    throw new CommandException("Only a plan is rotated: a section or an elevation looks where its line or side says.");
                var node = stored.CloneAttrs();
                if (spin is null) node.Remove("orientation");
                else node["orientation"] = spin;
                ctx.Replace(stored.With(attrs: node));
                return new JsonObject { ["id"] = stored.Id };
            }

            // A view that is not stored is found only through an id starting with "plan:".
            var v = id.StartsWith("plan:", System.StringComparison.Ordinal) ? Find(ctx.Model, id) : null;
            if (v is null) throw new CommandException("There is no such view.");

            // The override goes on a duplicate of the level's view; clearing it makes none.
            if (spin is null) return new JsonObject { ["id"] = id };

            var storeyId = v.Str("storeyId");
            var alreadyHas    = StoreyPlans.Of(ctx.Model, storeyId) is not null;
            var attrs         = v.CloneAttrs();
            attrs["orientation"] = spin;
            // The duplicate keeps the source view's name and attributes, plus the new orientation,
            // under a fresh id. If the storey had no stored plan, StoreyPlans.Rehome is given the
            // duplicate's id.
            var dup           = new Entity(ctx.NewId(), Class, v.Name, attrs);
            ctx.Add(dup);
            if (!alreadyHas) StoreyPlans.Rehome(ctx, storeyId, dup.Id);
            return new JsonObject { ["id"] = dup.Id };
        }

        /// <summary>Edits how far a plan looks: the two faces of its band, and where the cut falls between.</summary>
        internal JsonNode? SetViewRange(ICommandContext ctx, JsonObject a)
        {
            var v = ctx.Model.Get((string?)a["id"] ?? "") is { Class: var cls } plan && cls == Class
                                                              && plan.Str("kind") == "plan"
                        ? plan
                        : throw new CommandException("Not a plan.");
            // The site plan sees the whole model: it has no range to set.
            if (SitePlans.Of(v) is not null)
                throw new CommandException("A site plan sees the whole model from above: it has no view range.");
            var node = v.CloneAttrs();

            // Reset takes the plan's own view range away: the plan reads the default again.
            if ((a["reset"] as JsonValue) is { } r && r.TryGetValue(out bool reset) && reset)
                node.Remove("viewRange");
            else
            {
                // With no stored range, the current edges default to top "above" 0, and bottom and
                // depth "self" 0. Each edge is parsed from its argument, and the current edge is
                // passed in as the fallback.
                var range = ViewRange.From(node["viewRange"])
                            ?? new ViewRange(new RangeEdge("above", 0d), new RangeEdge("self", 0d),
                                             new RangeEdge("self", 0d));
                node["viewRange"] = new ViewRange(ParseRangeEdge(a["top"], range.Top), ParseRangeEdge(a["bottom"], range.Bottom),
                                                  ParseRangeEdge(a["depth"], range.Depth)).ToJson();
            }

            // The cut height is stored as given, without a range check; conflicts show up only in
            // the problems returned below.
            if (Zensaren.Model.Json.Number(a["cutHeight"]) is { } cutAbove) node["cutHeight"] = cutAbove;

            // A plan is seen from above by default: only looking up is kept.
            if ((string?)((JsonObject)a)["look"] is { } look)
            {
                // Only "up" is stored; "down" removes the attribute, since looking down is the
                // default.
                if (look is not ("up" or "down"))
                    throw new CommandException("A plan is seen from above (down) or from below (up).");
                if (look == "up") node["look"] = "up";
                else node.Remove("look");
            }

            // v is rebuilt before Range is computed, so the problems describe the edited plan.
            v = v.With(attrs: node);
            ctx.Replace(v);
            return new JsonObject { ["problems"] = new JsonArray(ViewRanges.Problems(Range(ctx.Model, v)).Select(p => (JsonNode)p).ToArray()) };
        }

        /// <summary>Edits the building's pen table: the width a pen prints at, by scale.</summary>
        internal JsonNode? SetPenTable(ICommandContext ctx, JsonObject a)
        {
            var project = Spatial.Project(ctx.Model)
                          ?? throw new CommandException("The model has no project.");
            var node     = project.CloneAttrs();
            if ((a["reset"] as JsonValue) is { } r && r.TryGetValue(out bool reset) && reset)
                node.Remove("penTable");
            else
            {
                // The stored table is used, else the default table. Example: with scales 50, 100
                // and 200, a scale of 100 gives column 1, and pen 3 writes rows[2][1].
                var scales = LineStyles.ReadTable(node["penTable"]) ?? LineStyles.DefaultPenTable();
                var pen    = (int?)Zensaren.Model.Json.Number(a["pen"]) ?? 0;
                // A missing pen reads as 0 and throws. A missing scale reads as 0, and IndexOf
                // then finds no column unless the table has a scale 0.
                var scale  = scales.Scales.ToList().IndexOf((int?)Zensaren.Model.Json.Number(a["scale"]) ?? 0);
                var width  = Zensaren.Model.Json.Number(a["width"]) ?? 0d;
                if (pen is < 1 or > 16) throw new CommandException("A pen is 1 to 16.");
                if (scale < 0) throw new CommandException("The pen table has scales " + string.Join(", ", scales.Scales.Select(x => "1:" + x)) + ".");
                // Written as a negation so that a NaN width also fails.
                if (!(width > 0 && width <= 10)) throw new CommandException("A pen's width is more than 0 and at most 10 mm.");
                // The rows are copied into lists so that one cell can be replaced before the table
                // is written back.
                var rows = scales.Widths.Select(r => r.ToList()).ToList();
                rows[pen - 1][scale] = width;
                node["penTable"] = LineStyles.ToJson(new LineStyles.PenTable(scales.Scales, rows.Select(r => (IReadOnlyList<double>)r).ToList()));
            }
            ctx.Replace(project.With(attrs: node));
            return null;
        }

        internal JsonNode? LineStyleSettings(IQueryContext q, JsonObject a)
        {
            var project = Spatial.Project(q.Model);
            // Each entry is the project's stored value or an empty or default one, so the reply is
            // complete even without a project.
            var node    = new JsonObject
            {
                ["objectStyles"] = (JsonNode?)project?.Attrs["objectStyles"]?.DeepClone() ?? new JsonObject(),
                // The building's own table, else the app's own.
                ["penTable"] = LineStyles.ToJson(LineStyles.ReadTable(project?.Attrs["penTable"])
                                                 ?? LineStyles.DefaultPenTable()),
                ["customTable"] = project?.Attrs["penTable"] is not null,
                // The hidden-line mode each kind of view defaults to.
                ["hiddenLines"] = (JsonNode?)project?.Attrs["viewDefaults"]?["hiddenLines"]?.DeepClone() ?? new JsonObject(),
                ["levelMark"] = new JsonObject { ["style"] = LevelMark(project).Style, ["size"] = LevelMark(project).Size },
                ["categories"] = new JsonArray(LineStyles.Categories.Select(c => (JsonNode)c).ToArray()),
                ["roles"]      = new JsonArray(LineStyles.Roles.Select(c => (JsonNode)c).ToArray()),
                ["patterns"] = new JsonArray(LineStyles.Patterns
                                                       .Concat((DraftingResources.Book(q.Model).LineTypes ?? Array.Empty<LineTypeDef>()).Select(l => l.Name))
                                                       .Select(c => (JsonNode)c).ToArray())
            };
            return node;
        }

        /// <summary>
        ///     The drawing's line appearance, kept on the project: the style of each category's roles,
        ///     the level mark, and the hidden-line default of each kind of view.
        /// </summary>
        internal JsonNode? SetLineStyles(ICommandContext ctx, JsonObject a)
        {
            var project = Spatial.Project(ctx.Model)
                          ?? throw new CommandException("The model has no project.");
            // Category styles, the level mark and hidden-line defaults are edited independently,
            // each only when its argument is present. All of them go into one Replace.
            var node = project.CloneAttrs();
            if ((string?)a["category"] is { } cat)
            {
                var role = (string?)a["role"] ?? "";
                if (!LineStyles.Categories.Contains(cat) || !LineStyles.Roles.Contains(role))
                    throw new CommandException("An object style is a category and a role (cut, separation: the lines between layers, projection, hidden, overhead, beyond).");
                // Missing containers are created, and emptied ones are removed below, so no empty
                // object stays stored.
                var objectStyles = (node["objectStyles"] as JsonObject) ?? new JsonObject();
                var byRole = (objectStyles[cat] as JsonObject) ?? new JsonObject();
                if ((a["spec"] as JsonObject) is { } spec)
                {
                    // A pattern is a built-in one or a line type of the model's own. A pen is 1 to 16.
                    if ((string?)spec["pattern"] is { } pat
                        && !LineStyles.Patterns.Contains(pat)
                        && !Standards.LineTypeNames(DraftingResources.Book(ctx.Model)).Contains(pat, StringComparer.OrdinalIgnoreCase))
                        throw new CommandException("„" + pat + "” is not a line pattern.");
                    if (Zensaren.Model.Json.Number(spec["pen"]) is { } pen && pen is < 1 or > 16)
                        throw new CommandException("A pen is 1 to 16.");
                    // Only pattern and pen are checked; the spec is stored as a deep copy with all
                    // its keys.
                    byRole[role] = spec.DeepClone();
                }
                else byRole.Remove(role);
                if (byRole.Count > 0) objectStyles[cat] = byRole;
                else objectStyles.Remove(cat);
                if (objectStyles.Count > 0) node["objectStyles"] = objectStyles;
                else node.Remove("objectStyles");
            }
            // The level's mark: its style, and its size on paper in mm.
            if ((a["levelMark"] as JsonObject) is { } mark)
            {
                // A missing style or size keeps the current level mark's value. The comparison
                // below rejects NaN as well as sizes outside 1 to 20 mm.
                var markerStyle = (string?)mark["style"] ?? LevelMark(project).Style;
                if (!LevelMarkStyles.Contains(markerStyle))
                    throw new CommandException("A level marker is an open, half or filled triangle, or a tick.");
                var sym  = Zensaren.Model.Json.Number(mark["size"]);
                var size = sym != null ? sym.Value : LevelMark(project).Size;
                if (!(size >= 1 && size <= 20))
                    throw new CommandException("A level marker is 1 to 20 mm on paper.");
                var defaults = (node["viewDefaults"] as JsonObject) ?? new JsonObject();
                defaults["levelMark"] = new JsonObject { ["style"] = markerStyle, ["size"] = size };
                node["viewDefaults"] = defaults;
            }
            if ((string?)a["kind"] is { } kind)
            {
                var hidden = (string?)a["hiddenLines"];
                var from   = (node["viewDefaults"] as JsonObject) ?? new JsonObject();
                var defs   = (from["hiddenLines"] as JsonObject) ?? new JsonObject();
                // The kind is stored unchecked. "show" or "hide" sets its default; any other
                // value, including none, removes it.
                if (hidden is "show" or "hide") defs[kind] = hidden;
                else defs.Remove(kind);
                from["hiddenLines"] = defs;
                node["viewDefaults"] = from;
            }
            ctx.Replace(project.With(attrs: node));
            return null;
        }

        /// <summary>A view's drawing with what is hidden in it for the moment.</summary>
        internal JsonNode? TemporaryDrawing(IQueryContext q, JsonObject a)
        {
            var id = (string?)a["id"];
            // An explicit id wins; otherwise a storeyId gives "plan:" plus that id. With neither,
            // an empty id is looked up.
            var viewId = id ?? (((string?)a["storeyId"]) is { } sid ? "plan:" + sid : "");
            var v = Find(q.Model, viewId) ?? throw new CommandException("There is no such view.");
            return Drawing(q, ViewHiding.Temporary(q.Model, v, a));
        }
    }
}
