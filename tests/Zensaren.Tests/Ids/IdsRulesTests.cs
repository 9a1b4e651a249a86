/*
 * Tests IdsReader and IdsChecker directly, without a session, against the shared Ifc text, then
 * checks what IdsCalls refuses. Check parses the IFC, reads one document holding every given
 * specification, and renders each specification's result as "status passed/applicable". Each
 * expected list therefore lines up with the Spec arguments by position. The helpers below compose
 * facet XML and feed Spec and Document from IdsJobsTests.
 */
using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Ifc;
using Zensaren.Ids;
using Zensaren.Platform;
using static Zensaren.Tests.Ids.IdsJobsTests;

namespace Zensaren.Tests.Ids;

/// <summary>The facets, cardinalities and value restrictions the checker rests on, and the reader's and calls' refusals.</summary>
public class IdsRulesTests
{
    /// <summary>Each specification's status and counts, checked against the test IFC.</summary>
    static List<string> Check(params string[] specs) =>
        [.. IdsChecker.Run(StepFile.Parse(IdsJobsTests.Ifc), IdsReader.Read(Document(string.Concat(specs))))
            .Specifications.Select(s => $"{s.Status} {s.Passed}/{s.Applicable}")];

    /// <summary>
    /// A value starting with '&lt;' is taken as restriction XML and wrapped as it is. Anything else
    /// becomes a simpleValue, so "0.2" gives
    /// &lt;value&gt;&lt;simpleValue&gt;0.2&lt;/simpleValue&gt;&lt;/value&gt;.
    /// </summary>
    static string Value(string v) => v.StartsWith('<') ? $"<value>{v}</value>" : $"<value><simpleValue>{v}</simpleValue></value>";
    /// <summary>
    /// With no value, only the attribute's presence is required. more is spliced right after the
    /// tag name, so it must begin with a space, as in " cardinality=\"optional\"".
    /// </summary>
    static string Attribute(string name, string? value = null, string more = "") =>
        $"<attribute{more}><name><simpleValue>{name}</simpleValue></name>{(value is null ? "" : Value(value))}</attribute>";
    /// <summary>
    /// The dataType attribute is written only when one is given, and more works as in Attribute.
    /// </summary>
    static string Property(string set, string name, string? dataType = null, string? value = null, string more = "") =>
        $"<property{(dataType is null ? "" : $" dataType=\"{dataType}\"")}{more}><propertySet><simpleValue>{set}</simpleValue></propertySet>" +
        $"<baseName><simpleValue>{name}</simpleValue></baseName>{(value is null ? "" : Value(value))}</property>";
    /// <summary>
    /// The base type gets the xs: prefix, so "double" becomes xs:double.
    /// </summary>
    static string Restriction(string baseType, string facets) => $"<xs:restriction base=\"xs:{baseType}\">{facets}</xs:restriction>";
    /// <summary>
    /// Named applies only to walls that have a Name. In the test IFC that is W1 alone, so the
    /// restriction tests below all count 1 applicable.
    /// </summary>
    static readonly string Wall = Entity("IFCWALL"), Named = Wall + Attribute("Name");

    [Fact]
    public void EachFacetIsReadOffTheIfc()
    {
        // Traced against the IFC: "Parapet" selects wall #11, which has no name, giving 0/1. Only
        // W1 has IsExternal, and its 200 mm width is 0.2 m, giving 1/1. Only W1 is classified,
        // giving 1/2. The material is optional, so #11's missing material passes, giving 2/2. Both
        // walls sit in the storey, giving 2/2. The storey is aggregated by the project, giving
        // 1/1. IFCLABEL does not match W1's IFCLENGTHMEASURE, and #11 has no Width, giving 0/2.
        Assert.Equal([
            "fail 0/1", "pass 1/1", "fail 1/2", "pass 2/2", "pass 2/2", "pass 1/1", "fail 0/2"],
            Check(
                // A user-defined predefined type is its ObjectType; that wall has no name.
                Spec("entity", "<entity><name><simpleValue>IFCWALL</simpleValue></name><predefinedType><simpleValue>Parapet</simpleValue></predefinedType></entity>", Attribute("Name")),
                // 200 mm read in metres, on the wall the property applicability picks.
                Spec("property", Wall + Property("Pset_WallCommon", "IsExternal", "IFCBOOLEAN", "true"), Property("Pset_WallCommon", "Width", "IFCLENGTHMEASURE", "0.2")),
                Spec("classification", Wall, "<classification><value><simpleValue>EF_25_10</simpleValue></value><system><simpleValue>Uniclass</simpleValue></system></classification>"),
                Spec("material", Wall, $"<material cardinality=\"optional\">{Value("Concrete")}</material>"),
                Spec("partOf", Wall, "<partOf relation=\"IFCRELCONTAINEDINSPATIALSTRUCTURE\">" + Entity("IFCBUILDINGSTOREY") + "</partOf>"),
                Spec("aggregate", Entity("IFCBUILDINGSTOREY"), "<partOf relation=\"IFCRELAGGREGATES\">" + Entity("IFCPROJECT") + "</partOf>"),
                // The wrong data type fails though the value is there.
                Spec("dataType", Wall, Property("Pset_WallCommon", "Width", "IFCLABEL"))));
    }

    [Fact]
    public void CardinalitiesOfSpecificationsAndFacetsDecideTheStatus()
    {
        // minOccurs 0 and maxOccurs 0 prohibit walls, so two existing walls fail with 0/2. With no
        // beams, the optional specification passes 0/0 and the required one fails 0/0. W1 carries
        // the prohibited IsExternal, so only #11 passes, giving 1/2. An optional Name "W1" lets
        // #11's missing name pass, giving 2/2. The required form fails #11, giving 1/2.
        Assert.Equal(["fail 0/2", "pass 0/0", "fail 0/0", "fail 1/2", "pass 2/2", "fail 1/2"],
            Check(
                Spec("prohibited walls", Wall, "", occurs: "minOccurs=\"0\" maxOccurs=\"0\""),
                Spec("optional beams", Entity("IFCBEAM"), Attribute("Name"), occurs: "minOccurs=\"0\" maxOccurs=\"unbounded\""),
                Spec("required beams", Entity("IFCBEAM"), Attribute("Name")),
                Spec("prohibited property", Wall, Property("Pset_WallCommon", "IsExternal", more: " cardinality=\"prohibited\"")),
                Spec("optional attribute", Wall, Attribute("Name", "W1", " cardinality=\"optional\"")),
                Spec("required attribute", Wall, Attribute("Name", "W1"))));
    }

    [Fact]
    public void ValueRestrictionsHoldPatternsEnumerationsBoundsLengthsAndTolerance()
    {
        // W1 matches W\d+ but is in neither W2 nor W3. A width of 0.2 lies inside the inclusive
        // bounds 0.1 to 0.2 but not inside the exclusive ones. "W1" has length 2, which is below
        // minLength 3. 0.2000001 is still accepted as 0.2, within the checker's tolerance.
        Assert.Equal(["pass 1/1", "fail 0/1", "pass 1/1", "fail 0/1", "pass 1/1", "fail 0/1", "pass 1/1"],
            Check(
                Spec("pattern", Named, Attribute("Name", Restriction("string", "<xs:pattern value=\"W\\d+\"/>"))),
                Spec("enumeration", Named, Attribute("Name", Restriction("string", "<xs:enumeration value=\"W2\"/><xs:enumeration value=\"W3\"/>"))),
                Spec("inclusive", Named, Property("Pset_WallCommon", "Width", "IFCLENGTHMEASURE", Restriction("double", "<xs:minInclusive value=\"0.1\"/><xs:maxInclusive value=\"0.2\"/>"))),
                Spec("exclusive", Named, Property("Pset_WallCommon", "Width", "IFCLENGTHMEASURE", Restriction("double", "<xs:minExclusive value=\"0.1\"/><xs:maxExclusive value=\"0.2\"/>"))),
                Spec("length", Named, Attribute("Name", Restriction("string", "<xs:length value=\"2\"/>"))),
                Spec("too short", Named, Attribute("Name", Restriction("string", "<xs:minLength value=\"3\"/>"))),
                Spec("tolerance", Named, Property("Pset_WallCommon", "Width", "IFCLENGTHMEASURE", "0.2000001"))));
    }

    [Fact]
    public void AFileThatIsNotAnIdsIsRefusedWithEveryProblemAndItsLine()
    {
        // Malformed XML and a root in another namespace each give exactly one problem.
        Assert.StartsWith("Not well-formed XML", Assert.Single(Assert.Throws<IdsFormatException>(() => IdsReader.Read("<ids>")).Problems));
        Assert.Contains("not <ids> in", Assert.Single(Assert.Throws<IdsFormatException>(() =>
            IdsReader.Read("<ids xmlns=\"http://example.org\"/>")).Problems));

        // The reader gathers every problem in the document rather than stopping at the first. This
        // document yields eight, each prefixed with its line, and five of them are checked by
        // their text.
        var e = Assert.Throws<IdsFormatException>(() => IdsReader.Read(Document(
            "<specification name=\"a\" ifcVersion=\"IFC5\"><applicability minOccurs=\"2\" maxOccurs=\"1\">" +
            "<entity><name>" + "<xs:restriction base=\"xs:boolean\"><xs:enumeration value=\"true\"/></xs:restriction>" + "</name></entity>" +
            Attribute("Name", more: " cardinality=\"optional\"") + "</applicability>" +
            $"<requirements>{Attribute("Name", Restriction("string", "<xs:pattern value=\"(?i)w\"/>"))}</requirements></specification>")));
        Assert.Equal(8, e.Problems.Count);
        Assert.All(e.Problems, p => Assert.StartsWith("Line ", p));
        Assert.Contains(e.Problems, p => p.Contains("„IFC5” is not an IFC version"));
        Assert.Contains(e.Problems, p => p.Contains("maxOccurs 1 is below minOccurs 2"));
        Assert.Contains(e.Problems, p => p.Contains("<xs:enumeration> does not apply to xs:boolean"));
        Assert.Contains(e.Problems, p => p.Contains("applicability's <attribute> has no cardinality"));
        // This one is expected from the pattern that opens with the inline (?i) option.
        Assert.Contains(e.Problems, p => p.Contains("(? constructs"));

        var ids = new IdsCalls(Open(), (_, _, _) => { });
        // Through the calls, the reader's refusal surfaces as a CommandException whose message
        // starts with the fixed text.
        Assert.StartsWith("Not an IDS 1.0 file.", Assert.Throws<CommandException>(() => ids.Add([], Encoding.UTF8.GetBytes("<ids/>"), "x.ids")).Message);
    }

    [Fact]
    public void TheCallsRefuseWhatTheyCannotDoAndSeeAChangedModel()
    {
        var s = Open();
        var ids = new IdsCalls(s, (_, _, _) => { });
        // Before any run, Results answers with "none" instead of throwing.
        Assert.True((bool)((JsonObject)ids.Results([]).reply)["none"]!);
        Assert.Throws<CommandException>(() => ids.Read(new JsonObject { ["id"] = "nothing" }));
        Assert.Contains("no IDS file", Assert.Throws<CommandException>(() => ids.Run([], null)).Message);
        Assert.Contains("Run the IDS check first", Assert.Throws<CommandException>(() => ids.Report([], (_, _) => [])).Message);

        ids.Add([], Encoding.UTF8.GetBytes(Document(Spec("beams", Entity("IFCBEAM"), Attribute("Name")))), "beams.ids");
        ids.Run([], null);
        // Any command that changes the model after a run makes the stored results stale.
        // MakeRemarks then refuses them.
        s.Execute("project.setInfo", new JsonObject { ["number"] = "P-1" }, out _);
        Assert.True((bool)((JsonObject)ids.Results([]).reply)["stale"]!);
        Assert.Contains("model changed", Assert.Throws<CommandException>(() => ids.MakeRemarks([])).Message);
    }
}
