/*
 * Turns an IDS XML document into an IdsDocument model and checks its structure and values along
 * the way. The byte and string overloads feed the stream overload. That overload loads the XML
 * with line numbers and hands the tree to a new Parse instance. Parse walks the tree from the top:
 * Document, then Info and Specification, then Facet with Entity and Material, and finally Value
 * and Restriction. Each step adds messages to the shared Problems list through Fail, and returns
 * null for parts it cannot build, so the walk goes on past errors. At the end, any recorded
 * problem makes Read throw IdsFormatException carrying every collected message.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Zensaren.Ids;

/// <summary>
/// Reads an IDS 1.0 document and checks it while it is read, beyond what an IDS' own schema
/// can do: that the minimum does not pass the maximum, a pattern compiles in .NET, a number
/// and a restriction keep to their type. It reports a collection of problems, not just the
/// first one it met: one stray element is reported, not the file.
/// </summary>
public static class IdsReader
{
    /// <summary>
    /// The bytes are wrapped in a read-only MemoryStream that is disposed once the stream overload
    /// returns or throws; the XML reader works out the encoding from the bytes themselves.
    /// </summary>
    public static IdsDocument Read(byte[] bytes)
    {
        using (var memory = new MemoryStream(bytes, false))
        {
            return Read(memory);
        }
    }

    public static IdsDocument Read(string text)
    {
        // The text is encoded as UTF-8 and then takes the same path as a byte array, so the stream
        // reader decodes it again.
        return Read(System.Text.Encoding.UTF8.GetBytes(text));
    }

    /// <summary>
    /// Reading happens in two stages: XML that is not well-formed stops at once with a single
    /// message, while IDS problems are all collected first and then thrown together.
    /// </summary>
    public static IdsDocument Read(Stream stream)
    {
        XDocument document;
        try
        {
            // No DTD and no external resolver: no entity is expanded and nothing outside
            // the document is read. The document's size is limited to MaxCharacters.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaxCharacters,
                IgnoreComments = true,
            };
            // The XmlReader is disposed as soon as the tree is loaded; the caller's stream is left
            // open for the caller to close.
            using (var reader = XmlReader.Create(stream, settings))
            {
                // SetLineInfo keeps line numbers on every node, which At turns into the "Line n: "
                // prefix of each problem.
                document = XDocument.Load(reader, LoadOptions.SetLineInfo);
            }
        }
        catch (XmlException e)
        {
            // Any XmlException ends the read here with one message and no partial model. That
            // includes a prohibited DTD and a document longer than MaxCharacters.
            throw new IdsFormatException(new List<string>() { "Not well-formed XML: " + e.Message });
        }

        // A fresh Parse is made for each read, so problems never carry over from one document to
        // the next.
        var parse = new Parse();
        var value = parse.Document(document);
        // Specific problems take precedence over the generic message, so the caller sees the
        // actual reasons whenever any were recorded.
        if (parse.Problems.Count > 0 || value == null)
        {
            throw new IdsFormatException(
                parse.Problems.Count > 0 ? parse.Problems : new List<string>() { "The file is not an IDS." });
        }

        // Reached only when the walk recorded no problem at all.
        return value;
    }

    /// <summary>The largest document read, in characters.</summary>
    public const int MaxCharacters = 16000000;

    /// <summary>
    /// The IDS schema's namespace (http://standards.buildingsmart.org/IDS/1.0/ids.xsd); a
    /// document in another namespace has no right to the elements of this one.
    /// </summary>
    public const string Ns = "http://standards.buildingsmart.org/IDS";

    /// <summary>http://www.w3.org/2001/XMLSchema.</summary>
    public const string XsNs = "http://www.w3.org/2001/XMLSchema";

    /// <summary>The IFC versions a specification may name.</summary>
    public static readonly string[] IfcVersions = new string[] { "IFC2X3", "IFC4", "IFC4X3_ADD2" };

    /// <summary>The relations a <c>partOf</c> may name.</summary>
    public static readonly string[] Relations = new string[]
    {
        "IFCRELAGGREGATES",
        "IFCRELASSIGNSTOGROUP",
        "IFCRELCONTAINEDINSPATIALSTRUCTURE",
        "IFCRELNESTS",
        "IFCRELVOIDSELEMENT IFCRELFILLSELEMENT",
    };

    /// <summary>
    /// XNamespace forms of the two namespaces, so that I + "ids" builds a fully qualified name for
    /// comparing elements.
    /// </summary>
    private static readonly XNamespace I = Ns;
    private static readonly XNamespace X = XsNs;

    /// <summary>
    /// Holds the state of one walk over one document; its methods call each other from the root
    /// down and all report into Problems.
    /// </summary>
    private sealed class Parse
    {
        /// <summary>
        /// Shared by every check in the walk; Fail stops adding to it after 50 entries.
        /// </summary>
        public readonly List<string> Problems = new List<string>();

        // An e-mail address: text, one @, a dot after it; a date as YYYY-MM-DD with an
        // optional time zone.
        private static readonly Regex Email = new Regex(@"^[^@]+@[^\.]+\..+$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches four digits, two digits and two digits with an optional Z or ±hh:mm offset.
        /// Because it only checks digit counts, Info also parses the first ten characters to
        /// reject, for example, a month 13.
        /// </summary>
        private static readonly Regex
            Date = new Regex(@"^\d{4}-\d{2}-\d{2}(Z|[+-]\d{2}:\d{2})?$", RegexOptions.CultureInvariant);

        /// <summary>Where the reader is, as the file has it.</summary>
        private static string At(XObject x)
        {
            // The line number exists only because Read loaded the document with SetLineInfo;
            // without it the prefix is empty.
            var info = (IXmlLineInfo)x;
            return info == null || !info.HasLineInfo() ? "" : "Line " + info.LineNumber + ": ";
        }

        private void Fail(XObject x, string message)
        {
            // Beyond 50 problems, further messages are dropped, but the walk continues; this keeps
            // the exception message bounded for a file full of errors.
            if (Problems.Count < 50)
            {
                Problems.Add(At(x) + message);
            }
        }

        /// <summary>The child elements of an IDS element, with a problem for any that is not allowed.</summary>
        private List<XElement> Children(XElement e, params string[] allowed)
        {
            var kids = new List<XElement>();
            foreach (var child in e.Elements())
            {
                // A child in any other namespace is refused even when its local name is allowed.
                // Refused children are left out of the returned list, so callers never build
                // anything from them.
                if (child.Name.Namespace != I || !allowed.Contains(child.Name.LocalName))
                {
                    var at = child;
                    // The message lists the allowed names, for example "(only <info>,
                    // <specifications>)".
                    Fail(at, "<" + child.Name.LocalName + "> is not allowed in <" + e.Name.LocalName + ">" +
                        (allowed.Length == 0 ? "" : " (only " + string.Join(", ", allowed.Select(a => "<" + a + ">")) + ")") + ".");
                    continue;
                }

                kids.Add(child);
            }

            return kids;
        }

        /// <summary>The sequence of child elements is the schema's, not a suggestion of it.</summary>
        private void InOrder(XElement e, List<XElement> children, string[] order)
        {
            int last = -1;
            foreach (var child in children)
            {
                int at = Array.IndexOf(order, child.Name.LocalName);
                if (at < last)
                {
                    Fail(child, "<" + child.Name.LocalName + "> comes before <" + order[last] + "> in <" + e.Name.LocalName + ">.");
                }
                else
                {
                    last = at;
                }
            }
        }

        /// <summary>An attribute that is not allowed on the element is a problem at its line.</summary>
        private void OnlyAttributes(XElement e, params string[] allowed)
        {
            foreach (var a in e.Attributes())
            {
                // Namespace declarations and xsi attributes such as schemaLocation are accepted on
                // every element.
                if (a.IsNamespaceDeclaration || a.Name.Namespace == XNamespace.Xmlns
                    || a.Name.NamespaceName == "http://www.w3.org/2001/XMLSchema-instance")
                {
                    continue;
                }

                // An attribute in any namespace is refused even if its local name is in the
                // allowed list; only unqualified attributes can pass.
                if (a.Name.Namespace != XNamespace.None || !allowed.Contains(a.Name.LocalName))
                {
                    Fail(a, "The attribute " + a.Name.LocalName + " is not allowed on <" + e.Name.LocalName + ">.");
                }
            }
        }

        /// <summary>
        /// Checks the root, then info and specifications, and builds the document from whatever
        /// parts could be read; it returns null only when the root is wrong.
        /// </summary>
        public IdsDocument Document(XDocument doc)
        {
            var root = doc.Root;
            // Both the local name and the namespace must match, so an <ids> in another namespace
            // is refused.
            if (root == null || root.Name != I + "ids")
            {
                Fail(root == null ? (XObject)doc : root,
                    root == null
                        ? "The file is empty."
                        : "The root is <" + root.Name.LocalName + ">" + (root.Name.LocalName == "ids"
                            ? " in the namespace „" + root.Name.NamespaceName + "”"
                            : "") + ", not <ids> in " + Ns + ".");
                // Nothing under a wrong root is checked; Read turns the null into an exception.
                return null;
            }

            OnlyAttributes(root);
            var kids = Children(root, "info", "specifications");
            InOrder(root, kids, new[] { "info", "specifications" });
            // When there are duplicates, the first of each is used and the rest are only reported.
            var info = kids.FirstOrDefault(k => k.Name.LocalName == "info");
            var specs = kids.FirstOrDefault(k => k.Name.LocalName == "specifications");
            if (kids.Count(k => k.Name.LocalName == "info") > 1)
            {
                Fail(root, "There is more than one <info>.");
            }

            if (kids.Count(k => k.Name.LocalName == "specifications") > 1)
            {
                Fail(root, "There is more than one <specifications>.");
            }

            if (info == null)
            {
                Fail(root, "<ids> has no <info> (its title is required).");
            }

            if (specs == null)
            {
                Fail(root, "<ids> has no <specifications>.");
            }

            // A missing info gets an empty-title placeholder so the specifications are still
            // checked. The problem already recorded means Read will throw anyway.
            var meta = info == null ? new IdsInfo("", null, null, null, null, null, null, null) : Info(info);
            var list = new List<IdsSpecification>();
            if (specs != null)
            {
                OnlyAttributes(specs);
                // A specification that could not be built is left out of the list; its problems
                // stay recorded.
                foreach (var e in Children(specs, "specification"))
                {
                    var spec = Specification(e);
                    if (spec != null)
                    {
                        list.Add(spec);
                    }
                }

                // This tests the raw children, not the filtered ones, so a <specifications>
                // holding only refused elements gets the refused-element problems but not this
                // one.
                if (!specs.Elements().Any())
                {
                    Fail(specs, "<specifications> holds no <specification>.");
                }
            }

            return new IdsDocument(meta, list);
        }

        /// <summary>The text of the one child of this name, or null.</summary>
        private static string Text(List<XElement> kids, string name)
        {
            // Value joins all descendant text, and the result is trimmed. An empty <title/>
            // therefore gives "" rather than null, and only a missing child counts as absent.
            return kids.FirstOrDefault(k => k.Name.LocalName == name)?.Value.Trim();
        }

        /// <summary>
        /// Reads the info block: it checks the order and repeats of its children, requires a title,
        /// and checks the form of author and date.
        /// </summary>
        private IdsInfo Info(XElement e)
        {
            OnlyAttributes(e);
            var kids = Children(e, "title", "copyright", "version", "description", "author", "date", "purpose", "milestone");
            InOrder(e, kids, new[] { "title", "copyright", "version", "description", "author", "date", "purpose", "milestone" });
            // Each repeated name is reported once, at its second occurrence; Text still reads the
            // first one.
            foreach (var n in kids.GroupBy(k => k.Name.LocalName).Where(g => g.Count() > 1))
            {
                Fail(n.Skip(1).First(), "<" + n.Key + "> is there more than once.");
            }

            string title = Text(kids, "title");
            if (title == null)
            {
                Fail(e, "<info> has no <title>.");
            }

            string author = Text(kids, "author");
            // The pattern requires one or more non-@ characters, an @, at least one non-dot
            // character, then a dot with something after it.
            if (author != null && !Email.IsMatch(author))
            {
                Fail(kids.First(k => k.Name.LocalName == "author"),
                    "The author „" + author + "” is not an e-mail address.");
            }

            string date = Text(kids, "date");
            if (date != null)
            {
                DateTime _;
                // The regex runs first and the || short-circuits, so Substring(0, 10) only ever
                // sees a string of at least ten characters.
                if (!Date.IsMatch(date) ||
                    !DateTime.TryParseExact(
                        date.Substring(0, 10),
                        "yyyy-MM-dd",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out _))
                {
                    Fail(kids.First(k => k.Name.LocalName == "date"),
                        "The date „" + date + "” is not a date (YYYY-MM-DD).");
                }
            }

            // Author and date are kept even when they failed their checks; the recorded problem
            // alone makes Read throw.
            return new IdsInfo(
                title ?? "",
                Text(kids, "copyright"),
                Text(kids, "version"),
                Text(kids, "description"),
                Text(kids, "author"),
                Text(kids, "date"),
                Text(kids, "purpose"),
                Text(kids, "milestone"));
        }

        /// <summary>
        /// Reads one specification: its attributes and IFC versions, the occurrence bounds on
        /// applicability, and then the facets of applicability and requirements. It returns null
        /// only when applicability is missing.
        /// </summary>
        private IdsSpecification Specification(XElement e)
        {
            OnlyAttributes(e, "name", "ifcVersion", "identifier", "description", "instructions");
            // Casting an XAttribute to string gives null when the attribute is absent, which is
            // what the null checks rely on.
            var name = (string)e.Attribute("name");
            if (name == null)
            {
                Fail(e, "A <specification> needs its name.");
            }

            var versions = new List<string>();
            var ifcVersion = (string)e.Attribute("ifcVersion");
            if (ifcVersion == null)
            {
                Fail(e, "Specification „" + name + "” needs its ifcVersion (" +
                    string.Join(", ", IfcVersions) + ").");
            }
            else
            {
                // Splitting on a null separator array splits on any whitespace. "IFC4 IFC4 IFC2X3"
                // gives IFC4 and IFC2X3, with the repeat kept once.
                foreach (var v in ifcVersion.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (IfcVersions.Contains(v))
                    {
                        if (!versions.Contains(v))
                        {
                            versions.Add(v);
                        }
                    }
                    else
                    {
                        Fail(e, "Specification „" + name + "”: „" + v + "” is not an IFC version of IDS 1.0 (" +
                            string.Join(", ", IfcVersions) + ").");
                    }
                }

                if (versions.Count == 0 && Problems.Count == 0)
                {
                    Fail(e, "Specification „" + name + "” names no IFC version.");
                }
            }

            var kids = Children(e, "applicability", "requirements");
            InOrder(e, kids, new[] { "applicability", "requirements" });
            var first = kids.FirstOrDefault(k => k.Name.LocalName == "applicability");
            var requirements = kids.FirstOrDefault(k => k.Name.LocalName == "requirements");
            if (kids.Count(k => k.Name.LocalName == "applicability") > 1
                || kids.Count(k => k.Name.LocalName == "requirements") > 1)
            {
                Fail(e, "Specification „" + name + "” has more than one <applicability> or <requirements>.");
            }

            // Without an applicability the specification is dropped before its requirements are
            // read, so problems inside them are not reported.
            if (first == null)
            {
                Fail(e, "Specification „" + name + "” has no <applicability>.");
                return null;
            }

            OnlyAttributes(first, "minOccurs", "maxOccurs");
            // minOccurs and maxOccurs default to 1.
            int min = 1;
            // A null max stands for unbounded.
            int? max = 1;
            string lo = (string)first.Attribute("minOccurs");
            // NumberStyles.None accepts digits only, so "-1", "+1" and " 1" fail. On failure
            // TryParse leaves min at 0, and the max check below then compares against 0.
            if (lo != null && !int.TryParse(lo, NumberStyles.None, CultureInfo.InvariantCulture, out min))
            {
                Fail(first, "minOccurs „" + lo + "” is not a whole number.");
            }

            string hi = (string)first.Attribute("maxOccurs");
            if (hi != null)
            {
                if (hi == "unbounded")
                {
                    max = null;
                }
                else if (int.TryParse(hi, NumberStyles.None, CultureInfo.InvariantCulture, out int h))
                {
                    max = h;
                }
                else
                {
                    Fail(first, "maxOccurs „" + hi + "” is neither a whole number nor unbounded.");
                }
            }

            // For example, minOccurs 2 with maxOccurs 1 is reported; an unbounded max is never
            // compared.
            if (max is int m && m < min)
            {
                Fail(first, "maxOccurs " + m + " is below minOccurs " + min + ".");
            }

            // In applicability, facets must follow the schema order and may hold at most one
            // entity.
            var facets = Children(first, "entity", "partOf", "classification", "attribute", "property", "material");
            InOrder(first, facets, new[] { "entity", "partOf", "classification", "attribute", "property", "material" });
            if (facets.Count(k => k.Name.LocalName == "entity") > 1)
            {
                Fail(first, "The applicability has more than one <entity>.");
            }

            // Facet returns null for a facet it could not build; OfType drops those while their
            // problems remain recorded.
            var applicability = facets.Select(k => Facet(k, true)).OfType<IdsFacet>().ToList();

            var requires = new List<IdsFacet>();
            string description = null;
            if (requirements != null)
            {
                // Requirement facets are read without the order or single-entity checks applied to
                // applicability.
                OnlyAttributes(requirements, "description");
                description = (string)requirements.Attribute("description");
                var reqs = Children(requirements, "entity", "partOf", "classification", "attribute", "property", "material");
                requires = reqs.Select(k => Facet(k, false)).OfType<IdsFacet>().ToList();
                if (max == 0 && reqs.Count > 0)
                {
                    // maxOccurs 0 prohibits what it applies to, and its requirements would
                    // then never be checked by anything.
                    Fail(requirements,
                        "Specification „" + name + "” is prohibited (maxOccurs 0): its requirements would " +
                        "never be checked, so it may have none.");
                }
            }

            return new IdsSpecification(
                name ?? "",
                versions,
                (string)e.Attribute("identifier"),
                (string)e.Attribute("description"),
                (string)e.Attribute("instructions"),
                min,
                max == 0 ? 0 : max,
                applicability,
                requires,
                description);
        }

        /// <summary>The cardinality of a facet: required (the default), or where a schema allows, optional or prohibited.</summary>
        private IdsCardinality Cardinality(XElement e, bool applicability, bool simpleOnly)
        {
            // Returns Required when the attribute is missing. Inside applicability any cardinality
            // is reported and treated as required. simpleOnly limits the choice to required and
            // prohibited, which is how partOf uses it.
            var c = (string)e.Attribute("cardinality");
            if (c == null)
            {
                return IdsCardinality.Required;
            }

            if (applicability)
            {
                Fail(e, "An applicability's <" + e.Name.LocalName + "> has no cardinality.");
                return IdsCardinality.Required;
            }

            switch (c)
            {
                case "required": return IdsCardinality.Required;
                case "prohibited": return IdsCardinality.Prohibited;
                case "optional":
                    if (!simpleOnly)
                    {
                        return IdsCardinality.Optional;
                    }

                    // An "optional" under simpleOnly falls through to the same message as an
                    // unknown word.
                    break;
            }

            // Every unaccepted value ends here and is treated as Required, so the facet is still
            // built.
            var at = e;
            Fail(at, "The cardinality „" + c + "” is not one of " + (simpleOnly
                ? "required, prohibited"
                : "required, optional, prohibited") + ".");
            return IdsCardinality.Required;
        }

        /// <summary>
        /// Dispatches on the facet's name and checks its attributes. Applicability facets get no
        /// cardinality or instructions; requirement facets may add them. It returns null when a
        /// required child is missing.
        /// </summary>
        private IdsFacet Facet(XElement e, bool applicability)
        {
            // The cast picks the array type for the conditional expression, so the extra
            // attributes can be concatenated with each facet's own.
            var extra = applicability ? Empty : (string[])LooseFacet;
            var instructions = applicability ? null : (string)e.Attribute("instructions");
            switch (e.Name.LocalName)
            {
                case "entity":
                    // Inside requirements an entity may carry instructions but not cardinality.
                    OnlyAttributes(e, applicability ? Empty : (string[])EntityToo);
                    return Entity(e, instructions);
                case "partOf":
                {
                    OnlyAttributes(e, extra.Concat(new[] { "relation" }).ToArray());
                    var card = Cardinality(e, applicability, true);
                    var relation = (string)e.Attribute("relation");
                    if (relation != null && !Relations.Contains(relation))
                    {
                        Fail(e, "The relation „" + relation + "” is not one of " +
                            string.Join(", ", Relations) + ".");
                    }

                    // The inner entity may carry no attributes and gets no instructions; a partOf
                    // without exactly one entity yields no facet.
                    var entities = Children(e, "entity");
                    if (entities.Count != 1)
                    {
                        Fail(e, "A <partOf> holds exactly one <entity>.");
                        return null;
                    }

                    OnlyAttributes(entities[0]);
                    var entity = Entity(entities[0], null);
                    return entity == null
                        ? null
                        : new IdsPartOfFacet(entity, relation, card, instructions);
                }

                case "classification":
                {
                    OnlyAttributes(e, extra.Concat(applicability ? Empty : (string[])Uri).ToArray());
                    var card = Cardinality(e, applicability, false);
                    var kids = Children(e, "value", "system");
                    InOrder(e, kids, new[] { "value", "system" });
                    // system is required and value is optional; without a built system no facet is
                    // returned.
                    var system = One(e, kids, "system", true);
                    var value = One(e, kids, "value", false);
                    if (card == IdsCardinality.Optional && value == null)
                    {
                        Fail(e, "An optional <classification> needs a value: without one there is nothing to check.");
                    }

                    var s = system == null ? null : Value(system, null);
                    // The value is read only in the branch where the system was built, so with no
                    // system the value's own problems go unreported.
                    return s == null
                        ? null
                        : new IdsClassificationFacet(
                            value == null ? null : Value(value, null),
                            s,
                            (string)e.Attribute("uri"),
                            card,
                            instructions);
                }

                case "attribute":
                {
                    OnlyAttributes(e, extra);
                    var card = Cardinality(e, applicability, false);
                    var kids = Children(e, "name", "value");
                    InOrder(e, kids, new[] { "name", "value" });
                    var name = One(e, kids, "name", true);
                    var value = One(e, kids, "value", false);
                    if (card == IdsCardinality.Optional && value == null)
                    {
                        Fail(e, "An optional <attribute> needs a value: without one there is nothing to check.");
                    }

                    // The facet needs its name; a missing or unreadable name drops it.
                    var n = name == null ? null : Value(name, null);
                    return n == null
                        ? null
                        : new IdsAttributeFacet(
                            n,
                            value == null ? null : Value(value, null),
                            card,
                            instructions);
                }

                case "property":
                {
                    OnlyAttributes(e, extra
                        .Concat(new[] { "dataType" })
                        .Concat(applicability ? Empty : (string[])Uri).ToArray());
                    var card = Cardinality(e, applicability, false);
                    var dataType = (string)e.Attribute("dataType");
                    // Only upper-case letters pass: IFCLABEL passes, while IfcLabel or IFC_LABEL
                    // fail.
                    if (dataType != null && !Regex.IsMatch(dataType, "^[A-Z]+$"))
                    {
                        Fail(e, "The dataType „" + dataType + "” is not an IFC defined type in upper case (IFCLABEL, IFCLENGTHMEASURE…).");
                    }

                    var kids = Children(e, "propertySet", "baseName", "value");
                    InOrder(e, kids, new[] { "propertySet", "baseName", "value" });
                    var set = One(e, kids, "propertySet", true);
                    var name = One(e, kids, "baseName", true);
                    var value = One(e, kids, "value", false);
                    if (value != null && dataType == null)
                    {
                        Fail(e, "A <property> with a value needs its dataType (the value is read as that type).");
                    }

                    if (card == IdsCardinality.Optional && dataType == null && value == null)
                    {
                        Fail(e, "An optional <property> needs a dataType or a value: without one there is nothing to check.");
                    }

                    if (card == IdsCardinality.Prohibited && (dataType != null || value != null))
                    {
                        // A prohibited property names only its set and name.
                        Fail(e, "A prohibited <property> names only its set and name: prohibit the whole property, or ask for its values as required or optional.");
                    }

                    var set_ = set == null ? null : Value(set, null);
                    var name_ = name == null ? null : Value(name, null);
                    // Only the value is checked against the dataType; the set and the name are
                    // read as plain values.
                    var value_ = value == null ? null : Value(value, dataType);
                    return set_ == null || name_ == null
                        ? null
                        : new IdsPropertyFacet(set_, name_, dataType, value_, (string)e.Attribute("uri"), card, instructions);
                }

                case "material":
                    OnlyAttributes(e, extra.Concat(applicability ? Empty : (string[])Uri).ToArray());
                    return Material(e, applicability, instructions);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Reads an entity's required name and optional predefinedType; the caller has already
        /// checked the entity's attributes.
        /// </summary>
        private IdsEntityFacet Entity(XElement e, string instructions)
        {
            var kids = Children(e, "name", "predefinedType");
            InOrder(e, kids, new[] { "name", "predefinedType" });
            var name = One(e, kids, "name", true);
            var predefined = One(e, kids, "predefinedType", false);
            var n = name == null ? null : Value(name, null);
            return n == null
                ? null
                : new IdsEntityFacet(
                    n,
                    predefined == null ? null : Value(predefined, null),
                    instructions);
        }

        /// <summary>
        /// Material has no required child, so it always yields a facet, even with no value.
        /// </summary>
        private IdsMaterialFacet Material(XElement e, bool applicability, string instructions)
        {
            var card = Cardinality(e, applicability, false);
            var kids = Children(e, "value");
            var value = One(e, kids, "value", false);
            if (card == IdsCardinality.Optional && value == null)
            {
                Fail(e, "An optional <material> needs a value: without one there is nothing to check.");
            }

            return new IdsMaterialFacet(
                value == null ? null : Value(value, null),
                (string)e.Attribute("uri"),
                card,
                instructions);
        }

        /// <summary>The single child of this name; required, an error; once too many, an error too.</summary>
        private XElement One(XElement parent, List<XElement> kids, string name, bool required)
        {
            // With repeats, only the second occurrence is reported, and the first is returned.
            var units = (from k in kids where k.Name.LocalName == name select k).ToList();
            if (units.Count > 1)
            {
                Fail(units[1], "<" + name + "> is there more than once in <" + parent.Name.LocalName + ">.");
            }

            if (units.Count == 0 && required)
            {
                Fail(parent, "<" + parent.Name.LocalName + "> has no <" + name + ">.");
            }

            return units.FirstOrDefault();
        }

        /// <summary>A <c>simpleValue</c> alone, or the one <c>xs:restriction</c> an element may hold instead of it.</summary>
        private IdsValue Value(XElement e, string dataType)
        {
            OnlyAttributes(e);
            // Only child elements count, so text-only content such as <name>IFCWALL</name> has
            // zero children and is reported.
            var kids = e.Elements().ToList();
            if (kids.Count != 1)
            {
                Fail(e, "<" + e.Name.LocalName + "> holds one <simpleValue> or one <xs:restriction>.");
                return null;
            }

            var child = kids[0];
            // A value of a given dataType is checked against the XML Schema type it is based on.
            string typeBase = dataType == null ? null : IdsTypes.BaseOf(dataType);
            if (child.Name == I + "simpleValue")
            {
                OnlyAttributes(child);
                if (child.HasElements)
                {
                    Fail(child, "<simpleValue> holds text only.");
                }

                // Unlike Text, the simple value is not trimmed and is kept exactly as written.
                string simple = child.Value;
                if (typeBase != null && !IdsTypes.Lexical(typeBase, simple))
                {
                    Fail(child, "„" + simple + "” is not a " + IdsTypes.Describe(typeBase) + ", as " + dataType + " needs.");
                }

                return IdsValue.Of(simple);
            }

            if (child.Name == X + "restriction")
            {
                var r = Restriction(child, dataType, typeBase);
                // A restriction is stored as an IdsValue with no simple text.
                return r == null ? null : new IdsValue(null, r);
            }

            Fail(child, "<" + child.Name.LocalName + "> is neither <simpleValue> nor <xs:restriction>.");
            return null;
        }

        /// <summary>
        /// Checks a restriction's base and facets. It collects the enumerations, patterns with
        /// their compiled regexes, bounds and lengths. It returns null only when the base is not
        /// allowed.
        /// </summary>
        private IdsRestriction Restriction(XElement e, string dataType, string typeBase)
        {
            OnlyAttributes(e, "base");
            // A missing base means xs:string.
            string baseType = (string)e.Attribute("base") ?? "xs:string";
            int colon = baseType.IndexOf(':');
            string local = colon < 0 ? baseType : baseType.Substring(colon + 1);
            // The prefix is resolved through the namespaces in scope on this element, so any
            // prefix bound to the XML Schema namespace works; an unprefixed base uses the default
            // namespace.
            if ((colon < 0 ? e.GetDefaultNamespace() : e.GetNamespaceOfPrefix(baseType.Substring(0, colon))) != X
                || !IdsTypes.Bases.Contains(local))
            {
                Fail(e, "The restriction's base „" + baseType + "” is not one IDS allows (" +
                    string.Join(", ", IdsTypes.Bases.Select(b => "xs:" + b)) + ").");
                return null;
            }

            // With a dataType, the restriction's base must agree with the base that dataType is
            // built on.
            if (typeBase != null && !IdsTypes.Compatible(typeBase, local))
            {
                Fail(e, "A restriction on " + dataType + " has the base xs:" + typeBase + ", not xs:" + local + ".");
            }

            var enumeration = new List<string>();
            var patterns = new List<string>();
            var compiled = new List<Regex>();
            string minInclusive = null, minExclusive = null, maxInclusive = null, maxExclusive = null;
            int? length = null, minLength = null, maxLength = null;
            foreach (var f in e.Elements())
            {
                // A child outside the XML Schema namespace is reported and skipped. xs:annotation
                // is passed over before the value attribute is required.
                if (f.Name.Namespace != X)
                {
                    Fail(f, "<" + f.Name.LocalName + "> is not an XML Schema facet.");
                    continue;
                }

                if (f.Name.LocalName == "annotation")
                {
                    continue;
                }

                string v = (string)f.Attribute("value");
                if (v == null)
                {
                    Fail(f, "<xs:" + f.Name.LocalName + "> needs its value attribute.");
                    continue;
                }

                // Whether a facet fits the base is decided before the switch, so a facet refused
                // here never reaches the default case.
                if (!IdsTypes.Allows(local, f.Name.LocalName))
                {
                    Fail(f, "<xs:" + f.Name.LocalName + "> does not apply to xs:" + local + ".");
                    continue;
                }

                switch (f.Name.LocalName)
                {
                    case "enumeration":
                        if (!IdsTypes.Lexical(local, v))
                        {
                            Fail(f, "„" + v + "” is not a " + IdsTypes.Describe(local) + ".");
                        }

                        // An enumeration value is kept even when it failed its lexical check,
                        // while a bound is kept only when valid.
                        enumeration.Add(v);
                        break;
                    case "pattern":
                        try
                        {
                            // patterns and compiled grow together, only when compilation succeeds,
                            // so equal indexes refer to the same pattern.
                            compiled.Add(XsdPattern.Compile(v));
                            patterns.Add(v);
                        }
                        catch (FormatException e1)
                        {
                            // The FormatException message from compiling becomes the problem text.
                            Fail(f, "The pattern „" + v + "”: " + e1.Message);
                        }

                        break;
                    case "minInclusive":
                    case "minExclusive":
                    case "maxInclusive":
                    case "maxExclusive":
                        if (!IdsTypes.Lexical(local, v))
                        {
                            Fail(f, "„" + v + "” is not a " + IdsTypes.Describe(local) + ".");
                        }
                        else
                        {
                            // If the same bound appears twice, the later one overwrites the
                            // earlier.
                            if (f.Name.LocalName == "minInclusive")
                            {
                                minInclusive = v;
                            }
                            else if (f.Name.LocalName == "minExclusive")
                            {
                                minExclusive = v;
                            }
                            else if (f.Name.LocalName == "maxInclusive")
                            {
                                maxInclusive = v;
                            }
                            else
                            {
                                maxExclusive = v;
                            }
                        }

                        break;
                    case "length":
                    case "minLength":
                    case "maxLength":
                        int n;
                        // Digits only, as for minOccurs: no sign, spaces or decimal point.
                        if (!int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out n))
                        {
                            Fail(f, "„" + v + "” is not a length (a whole number).");
                        }
                        else
                        {
                            if (f.Name.LocalName == "length")
                            {
                                length = n;
                            }
                            else if (f.Name.LocalName == "minLength")
                            {
                                minLength = n;
                            }
                            else
                            {
                                maxLength = n;
                            }
                        }

                        break;
                    default:
                        Fail(f, "<xs:" + f.Name.LocalName + "> is not a facet IDS uses.");
                        break;
                }
            }

            // The inclusive and exclusive forms of the same end may not both be set.
            if (minInclusive != null && minExclusive != null)
            {
                Fail(e, "A restriction has both minInclusive and minExclusive.");
            }

            if (maxInclusive != null && maxExclusive != null)
            {
                Fail(e, "A restriction has both maxInclusive and maxExclusive.");
            }

            // Only facets that were kept count. A restriction holding just an uncompilable pattern
            // gets both the pattern problem and this one, while a lexically wrong enumeration
            // still counts as a facet.
            if (enumeration.Count == 0 && patterns.Count == 0 && minInclusive == null && minExclusive == null
                && maxInclusive == null && maxExclusive == null && length == null && minLength == null && maxLength == null)
            {
                Fail(e, "The restriction holds no facet (enumeration, pattern, bounds or length).");
            }

            // The compiled regexes go into Compiled through the initializer, alongside the pattern
            // texts.
            return new IdsRestriction(local, enumeration, patterns, minInclusive, minExclusive, maxInclusive,
                maxExclusive, length, minLength, maxLength) { Compiled = compiled };
        }

        /// <summary>
        /// The attribute lists that Facet combines into the allowed set for each facet and context.
        /// </summary>
        private static readonly string[] Empty = new string[0];
        private static readonly string[] LooseFacet = new[] { "cardinality", "instructions" };
        private static readonly string[] EntityToo = new[] { "instructions" };
        private static readonly string[] Uri = new[] { "uri" };
    }
}
