using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Drawing.Hatch;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// Hatch patterns as a project resource. The drafter draws a surface with
/// one of the <see cref="HatchLibrary">built-in patterns</see> or with one
/// he made himself. A pattern of his own is either a set of line families
/// (angle, origin, repeat and dash pattern, in AutoCAD's .pat convention)
/// or a tiled motif. A tiled motif is one tile of lines and arcs, laid
/// across the area at the tile's own width and height. Definitions live in
/// the project's <i>hatchPatterns</i> attribute. Editing a pattern changes
/// every surface that draws it, and changing its name re-points the
/// references to it.
/// </summary>
public static class HatchPatternCommands
{
    /// <summary>What a hatch's <i>pattern</i> falls back to when the pattern
    /// it named is deleted.</summary>
    public const string DraftedFallback = "LINES45";

    /// <summary>Line families in one pattern.</summary>
    private const int MaxFamilies = 64;

    /// <summary>Dashes in one family's cycle (an alternating on/off list).</summary>
    private const int MaxDashes = 24;

    /// <summary>Lines, dots and arcs in one tile: one pattern never outweighs a drawing.</summary>
    private const int MaxPieces = 2000;

    private static Entity Project(ICommandContext ctx)
        => Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");

    /// <summary>The name a pattern is kept (and looked up) by: one word, any case,
    /// normalised to upper case.</summary>
    public static string CheckName(string name)
    {
        string norm = name?.Trim().ToUpperInvariant() ?? "";
        // After upper-casing, the name is one to 48 characters long and starts with a letter or
        // digit. A null name becomes empty and so fails.
        if (!Regex.IsMatch(norm, @"^[A-Z0-9][A-Z0-9_-]{0,47}$"))
        {
            throw new CommandException(
                "A pattern's name is one word of letters, digits, _ and - (48 at most).");
        }
        return norm;
    }

    private static bool IsBuiltIn(string name) =>
        HatchLibrary.BuiltInPatterns.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>A metric value that must be a number; a missing one the fallback.</summary>
    private static double Num(JsonNode n, string what, double? fallback = null)
    {
        // NaN and infinities are refused, so every returned value is finite.
        if (Json.Number(n) is { } d && double.IsFinite(d))
        {
            return d;
        }
        // A value that is present but not a number always throws, even when a fallback exists;
        // only an absent value takes the fallback.
        if (n is null && fallback is { } f)  // present-but-not-a-number is still a mistake
        {
            return f;
        }
        throw new CommandException(what + " is a number.");
    }

    /// <summary>An [x, y] value, a missing one the fallback.</summary>
    private static Vec2 Point(JsonNode n, string what, Vec2? fallback = null)
    {
        if (n is not JsonArray a || a.Count != 2)
        {
            if (n is null && fallback is { } f) return f;
            throw new CommandException(what + " is [x, y].");
        }
        return new Vec2(Num(a[0], what), Num(a[1], what));
    }

    /// <summary>A pattern's JSON definition, checked: every line has a repeat and
    /// dashes that mean something, no family is runaway and no dash list lies.</summary>
    public static HatchPattern Definition(JsonObject a, string name, string description)
    {
        HatchUnits units;
        if (a["units"] is not null)
        {
            HatchUnits? u = HatchScale.Parse((string?)a["units"]);
            if (u is null)
            {
                throw new CommandException("A pattern's units are \"paper\" or \"model\".");
            }
            units = u.Value;
        }
        else
        {
            units = HatchUnits.Paper;
        }

        // A tiled pattern — one tile of lines and arcs, laid across the area:
        if (a["tile"] is JsonObject tj)
        {
            double w = Num(tj["width"], "A tile's width");
            double ht = Num(tj["height"], "A tile's height");
            const double MinTile = 0.01;
            // Each side must be over 0.01 and at most 100000; for example a width of exactly 0.01
            // is refused.
            if (w <= MinTile || ht <= MinTile || w > 100000 || ht > 100000)
            {
                throw new CommandException("A tile's width and height are over 0.01 mm.");
            }

            // Absent lines or arcs count as empty; the tile still needs at least one piece of
            // either kind.
            JsonArray lj = tj["lines"] as JsonArray ?? new JsonArray();
            var lines = lj.Select(x =>
            {
                if (x is not JsonArray l || l.Count != 4)
                {
                    throw new CommandException("A tile's line is [x1, y1, x2, y2].");
                }
                return new TileLine(
                    new Vec2(Num(l[0], "A tile's line"), Num(l[1], "A tile's line")),
                    new Vec2(Num(l[2], "A tile's line"), Num(l[3], "A tile's line")));
            }).ToList();

            JsonArray aj = tj["arcs"] as JsonArray ?? new JsonArray();
            var arcs = aj.Select(x =>
            {
                if (x is not JsonObject ao)
                {
                    throw new CommandException(
                        "A tile's arc is {c: [x, y], r, start, sweep}.");
                }
                return new TileArc(
                    Point(ao["c"], "An arc's centre"),
                    Num(ao["r"], "An arc's radius"),
                    Num(ao["start"], "An arc's start", 0),
                    Num(ao["sweep"], "An arc's sweep", 360));
            }).ToList();

            // !(R > 0) rejects a zero or negative radius. A sweep of 0 draws nothing, while an
            // absent sweep defaults to 360, a full circle.
            if (arcs.Any(x => !(x.R > 0) || x.Sweep == 0))
            {
                throw new CommandException("An arc has a radius over 0 and a sweep.");
            }
            if (lines.Count + arcs.Count == 0)
            {
                throw new CommandException("A tile has a line, a dot or an arc.");
            }
            if (lines.Count + arcs.Count > MaxPieces)
            {
                throw new CommandException($"A tile has at most {MaxPieces} pieces.");
            }

            // A tiled pattern carries no line families, so ToJson writes only its tile.
            return new HatchPattern(name, description, Array.Empty<HatchLineFamily>(), units)
            {
                Tile = new HatchTile(w, ht, lines, arcs),
            };
        }

        JsonArray fj = a["families"] as JsonArray;
        if (fj is null || fj.Count == 0)
        {
            throw new CommandException(
                "A pattern has line families (families: [{angle, origin, deltaX, deltaY, dashes}])"
                + " or a tile.");
        }
        if (fj.Count > MaxFamilies)
        {
            throw new CommandException($"A pattern has at most {MaxFamilies} line families.");
        }

        var families = new List<HatchLineFamily>();
        foreach (JsonNode fx in fj)
        {
            if (fx is not JsonObject f)
            {
                throw new CommandException("A line family is {angle, origin: [x, y], deltaX, deltaY, dashes}.");
            }
            double deltaY = Num(f["deltaY"], "A family's deltaY (the spacing between its lines)");
            // Written as a negated comparison so that NaN would also fail. A negative deltyY is
            // allowed; only its size must reach 0.01.
            if (!(Math.Abs(deltaY) >= 0.01))
            {
                throw new CommandException(
                    "A family's lines lie at least 0.01 mm apart (deltaY).");
            }

            JsonArray dj = f["dashes"] as JsonArray ?? new JsonArray();
            var dashes = dj.Select(d => Num(d, "A dash")).ToList();
            if (dashes.Count > MaxDashes)
            {
                throw new CommandException($"A family has at most {MaxDashes} dashes.");
            }
            // An empty dash list is allowed and is kept as given. A non-empty list must cover more
            // than 0.01 mm in total; for example [0.005, -0.005] sums to 0.01 in absolute terms
            // and is refused.
            if (dashes.Count > 0 && dashes.Sum(Math.Abs) <= 0.01)
            {
                throw new CommandException(
                    "A family's dashes and gaps add up to more than 0.01 mm.");
            }

            families.Add(new HatchLineFamily(
                Num(f["angle"], "A family's angle", 0),
                Point(f["origin"], "A family's origin", new Vec2(0, 0)),
                Num(f["deltaX"], "A family's deltaX", 0),
                deltaY,
                dashes));
        }

        return new HatchPattern(name, description, families, units);
    }

    /// <summary>One definition's JSON (an editor dialog reads this; metric).</summary>
    public static JsonObject ToJson(HatchPattern p, bool project)
    {
        var o = new JsonObject
        {
            ["name"] = p.Name,
            ["description"] = p.Description,
            ["units"] = HatchScale.Name(p.Units),
            ["project"] = project,
            ["kind"] = BattHatch.Is(p) ? "batt" : p.Tile is not null ? "tile" : p.Solid ? "solid" : "lines",
        };
        if (p.Families.Count > 0)
        {
            o["families"] = new JsonArray(
                p.Families.Select(f => (JsonNode)new JsonObject
                {
                    ["angle"] = f.AngleDeg,
                    ["origin"] = V(f.Origin),
                    ["deltaX"] = f.DeltaX,
                    ["deltaY"] = f.DeltaY,
                    ["dashes"] = new JsonArray(f.Dashes.Select(d => (JsonNode)d).ToArray()),
                }).ToArray());
        }
        if (p.Tile is { } tile)
        {
            o["tile"] = new JsonObject
            {
                ["width"] = tile.Width,
                ["height"] = tile.Height,
                ["lines"] = new JsonArray(tile.Lines.Select(l => (JsonNode)new JsonArray(
                    Math.Round(l.A.X, 6), Math.Round(l.A.Y, 6),
                    Math.Round(l.B.X, 6), Math.Round(l.B.Y, 6))).ToArray()),
                ["arcs"] = new JsonArray(tile.Arcs.Select(a => (JsonNode)new JsonObject
                {
                    ["c"] = V(a.C), ["r"] = a.R, ["start"] = a.Start, ["sweep"] = a.Sweep,
                }).ToArray()),
            };
        }
        return o;
    }

    /// <summary>Writes the list to the project (emptied when it is).</summary>
    public static void Save(ICommandContext ctx, IReadOnlyList<HatchPattern> patterns)
    {
        Entity prj = Project(ctx);
        JsonObject attrs = prj.CloneAttrs();
        if (patterns.Count > 0)
        {
            // An empty list removes the attribute rather than storing an empty array.
            attrs["hatchPatterns"] = Pat.Serialize(patterns, true);
        }
        else
        {
            attrs.Remove("hatchPatterns");
        }
        ctx.Replace(prj.With(attrs: attrs));
    }

    /// <summary>Makes a pattern, the project's own or one of the standards it
    /// <i>duplicates</i>. Built-ins and their names stay; a name two project
    /// patterns share would collide in the library, so that is refused.</summary>
    public static string Add(ICommandContext ctx, HatchPattern p)
    {
        if (IsBuiltIn(p.Name))
        {
            throw new CommandException("„" + p.Name + "” is a built-in pattern's name.");
        }

        var list = DraftingResources.Patterns(ctx.Model).ToList();
        if (list.Any(x => x.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase)))
        {
            throw new CommandException("There is a pattern „" + p.Name + "” already.");
        }

        list.Add(p);
        Save(ctx, list);
        return p.Name;
    }

    /// <summary>Gives every <i>attrs</i> naming a hatch the one that names
    /// another; returns how many. A null target clears the
    /// reference: <i>hatch</i> goes away, <i>pattern</i> falls back on
    /// <see cref="DraftedFallback"/>; a <i>cutHatch</i> or <i>surfaceHatch</i>
    /// becomes "none".</summary>
    private static int Repoint(ICommandContext ctx, string from, string? to)
    {
        int n = 0;
        // The entities are copied into a list because ctx.Replace changes the model during the
        // loop.
        foreach (Entity e in ctx.Model.Entities.ToList())
        {
            JsonObject attrs = e.CloneAttrs();
            int c = Walk(attrs, null, from, to, write: true);
            if (c > 0)
            {
                n += c;
                // The entity is fetched again by id rather than reusing e, so the replacement
                // builds on the model's current copy of it.
                ctx.Replace(ctx.Model.Get(e.Id).With(attrs: attrs));
            }
        }
        return n;
    }

    /// <summary>How many <i>attrs</i> name a hatch.</summary>
    public static int Usage(IModelView m, string name)
        => m.Entities.Sum(e => Walk(e.Attrs, null, name, null, write: false));

    /// <summary>Every <i>hatch</i>, <i>cutHatch</i> and <i>surfaceHatch</i>
    /// naming <paramref name="from"/>, and every <i>pattern</i> inside a
    /// <i>hatch</i> naming it; the number. <paramref name="to"/> null
    /// clears them.</summary>
    private static int Walk(JsonNode? node, string? parentKey, string from, string? to, bool write)
    {
        int n = 0;
        switch (node)
        {
            case JsonObject o:
                // The keys are copied first because matched keys are reassigned while the object
                // is being walked.
                foreach (string key in o.Select(kv => kv.Key).ToList())
                {
                    JsonNode? child = o[key];
                    // Only string values are compared; a "pattern" counts only when its parent key
                    // is "hatch", so a "pattern" elsewhere in the attrs is left alone.
                    if (child is JsonValue v && (key is "hatch" or "cutHatch" or "surfaceHatch"
                            || (key == "pattern" && parentKey == "hatch"))
                        && v.TryGetValue(out string? s)
                        && string.Equals(s, from, StringComparison.OrdinalIgnoreCase))
                    {
                        n++;
                        if (write)
                        {
                            // A match inside "hatch" itself is never reached by recursion, so the
                            // "pattern" fallback only applies to a nested pattern key; setting
                            // "hatch" to null keeps the key with a JSON null value rather than
                            // removing it.
                            o[key] = to ?? key switch
                            {
                                "hatch" => null,
                                "pattern" => DraftedFallback,
                                _ => "none",
                            };
                        }
                    }
                    else if (child is not null)
                    {
                        n += Walk(child, key, from, to, write);
                    }
                }
                break;
            case JsonArray arr:
                // Array items inherit the parent key, so a "pattern" inside an array under "hatch"
                // still counts as a hatch's pattern.
                foreach (JsonNode? x in arr)
                {
                    if (x is not null)
                    {
                        n += Walk(x, parentKey, from, to, write);
                    }
                }
                break;
        }
        return n;
    }

    public static void Register(IModuleRegistry r)
    {
        r.Query("hatch.get", (q, a) =>
        {
            string name = (string?)a["name"] ?? "";
            HatchPattern? own = DraftingResources.Patterns(q.Model)
                .FirstOrDefault(p => p.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
            HatchPattern hatch = own
                ?? HatchLibrary.Find(name)                  // a built-in: "duplicate to" one
                ?? throw new CommandException("There is no hatch pattern „" + name + "”.");
            JsonObject o = ToJson(hatch, own is not null);
            o["uses"] = Usage(q.Model, hatch.Name);
            return o;
        });

        r.Query("hatch.usage", (q, a) =>
            new JsonObject { ["count"] = Usage(q.Model, (string?)a["name"] ?? "") });

        r.Command("hatch.create", "New hatch pattern", (ctx, a) =>
        {
            string name = CheckName((string?)a["name"]);
            HatchPattern def = Definition(a, name, ((string?)a["description"])?.Trim() ?? "");
            return new JsonObject { ["name"] = Add(ctx, def) };
        });

        r.Command("hatch.update", "Change hatch pattern", (ctx, a) =>
        {
            string name = ((string?)a["name"])?.Trim() ?? "";
            var list = DraftingResources.Patterns(ctx.Model).ToList();
            int i = list.FindIndex(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (i < 0)
            {
                throw new CommandException(IsBuiltIn(name)
                    ? "„" + name + "” is a built-in pattern: duplicate it to change it."
                    : "There is no project pattern „" + name + "”.");
            }
            HatchPattern cur = list[i];
            string newName = a["newName"] is not null ? CheckName((string?)a["newName"]) : cur.Name;
            // Renaming to the same name in another case skips the collision checks, since the
            // match would be the pattern itself.
            if (!newName.Equals(cur.Name, StringComparison.OrdinalIgnoreCase))
            {
                if (IsBuiltIn(newName))
                {
                    throw new CommandException("„" + newName + "” is a built-in pattern's name.");
                }
                if (list.Any(p => p.Name.Equals(newName, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new CommandException("There is a pattern „" + newName + "” already.");
                }
            }
            string description = a["description"] is not null
                ? ((string?)a["description"])?.Trim() ?? "" : cur.Description;
            HatchPattern next;
            if (a["families"] is not null || a["tile"] is not null)
            {
                // A new shape: the sent half wins, the other is dropped.
                JsonObject def = a.DeepClone().AsObject();
                // A new shape sent without units keeps the current units rather than falling back
                // to Definition's paper default.
                if (def["units"] is null)
                {
                    def["units"] = HatchScale.Name(cur.Units);
                }
                next = Definition(def, newName, description);
            }
            else
            {
                next = cur with { Name = newName, Description = description, Units = a["units"] is not null
                    ? HatchScale.Parse((string?)a["units"])
                        ?? throw new CommandException("A pattern's units are \"paper\" or \"model\".")
                    : cur.Units };
                // Without a new shape the tile is carried over explicitly, so a tiled pattern
                // stays tiled through a rename or a units change.
                next = next with { Tile = cur.Tile };
            }
            list[i] = next;
            Save(ctx, list);
            // The rename is detected with a case-sensitive compare, so a change of case alone also
            // re-points references. This runs after Save, so the list already holds the new name
            // when references move.
            int repointed = next.Name != cur.Name ? Repoint(ctx, cur.Name, next.Name) : 0;
            return new JsonObject { ["name"] = next.Name, ["repointed"] = repointed };
        });

        r.Command("hatch.delete", "Delete hatch pattern", (ctx, a) =>
        {
            string name = ((string?)a["name"])?.Trim() ?? "";
            var list = DraftingResources.Patterns(ctx.Model).ToList();
            int i = list.FindIndex(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (i < 0)
            {
                throw new CommandException(IsBuiltIn(name)
                    ? "„" + name + "” is a built-in pattern: it cannot be deleted."
                    : "There is no project pattern „" + name + "”.");
            }
            HatchPattern cur = list[i];
            list.RemoveAt(i);
            // Usage is counted before Save, while the model still holds the old list. A project
            // pattern that shares a built-in's name has no uses counted, so it is deleted without
            // force and nothing is re-pointed.
            int uses = IsBuiltIn(cur.Name) ? 0 : Usage(ctx.Model, cur.Name);
            // Only a JSON true forces the delete; "true" as a string or 1 does not.
            bool force = a["force"] is JsonValue fv && fv.TryGetValue<bool>(out bool fb) && fb;
            if (uses > 0 && !force)
            {
                throw new CommandException(
                    $"„{cur.Name}” is used in {uses} place{(uses == 1 ? "" : "s")}: delete it with force to draw those without it.");
            }
            Save(ctx, list);
            // Re-pointing happens after Save, so cleared references fall back while the pattern is
            // already gone from the list.
            return new JsonObject { ["repointed"] = uses > 0 ? Repoint(ctx, cur.Name, null) : 0 };
        });

        r.Query("hatch.exportPat", (q, a) =>
        {
            JsonArray? names = a["names"] as JsonArray;
            // When no names are given, every project pattern is exported. Non-string entries are
            // dropped, and matching ignores case.
            HashSet<string>? chosen = names is null ? null
                : names.Select(x => (string?)x).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
            (string text, List<string> skipped) = Pat.External(
                DraftingResources.Patterns(q.Model).Where(p => chosen is null || chosen.Contains(p.Name)));
            return new JsonObject
            {
                ["text"] = text,
                ["skipped"] = new JsonArray(skipped.Select(x => (JsonNode)x).ToArray()),
            };
        });
    }

    /// <summary>
    /// Rounds to 6 decimals; for example 1.23456789 is written as 1.234568.
    /// </summary>
    internal static JsonArray V(Vec2 v) => new(Math.Round(v.X, 6), Math.Round(v.Y, 6));
}
