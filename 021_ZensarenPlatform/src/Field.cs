/*
 * Describes entity classes and their fields, and decides from ShowIf conditions whether a field is
 * shown. Shown reads values through a lookup function, or first turns an entity's attributes into
 * strings; When builds a one-key condition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
namespace Zensaren.Platform
{
    using Zensaren.Model;
    public sealed record FieldDescriptor(string Key, string Label, string Kind = "number", double? Min = null, double? Max = null, string[] Choices = null, bool ReadOnly = false, IReadOnlyList<FieldDescriptor> Columns = null, IReadOnlyList<IReadOnlyDictionary<string, string[]>> ShowIf = null)
    {
        /// <summary>A field every entity of the class carries.</summary>
        public bool Required { get; init; }
        public FieldDescriptor(string Key, string Label, string Kind, bool required) : this(Key, Label, Kind) => Required = required;
        /// <summary>
        /// The field is shown when ShowIf is null or empty, or when any dictionary has every key's
        /// value matching. A missing value counts as "".
        /// </summary>
        public bool Shown(Func<string, string> value) => (ShowIf == null || ShowIf.Count <= 0) ? true : ShowIf.Any(all => all.All(c => Holds(c.Value, value(c.Key) ?? "")));
        /// <summary>
        /// Strings pass as they are, booleans become "true" or "false", and other values become
        /// their JSON text.
        /// </summary>
        public bool Shown(Zensaren.Model.Entity e) => Shown(k => (e.Attrs[k] is JsonValue v) ? (v.TryGetValue<string>(out var s) ? s : (v.TryGetValue<bool>(out var b) ? (b ? "true" : "false") : v.ToJsonString())) : null);
        static bool Holds(string[] values, string v)
        {
            var any = values.Where(x => !x.StartsWith('!')).ToList();
            // Plain entries allow a value and "!" entries forbid one. So ["a","!b"] accepts only
            // "a", while ["!b"] accepts anything except "b".
            return (any.Count == 0 || any.Contains(v)) && !values.Any(x => x.StartsWith('!') && x.Substring(1) == v);
        }
        public static IReadOnlyList<IReadOnlyDictionary<string, string[]>> When(string key, params string[] values)
        {
            return [new Dictionary<string, string[]> { [key] = values }];
        }
    }
    public sealed record ClassDescriptor(string Class, string Label, IReadOnlyList<FieldDescriptor> Fields, string Color = "#c9ced6", string Kind = "element", bool? Template = null);
}
