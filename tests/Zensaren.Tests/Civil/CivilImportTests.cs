/*
 * Feeds survey and GIS text into the civil import commands and checks what each one makes. The
 * first test shares one session across LandXML, GeoJSON, DXF, CityJSON and context buildings, so
 * the GeoJSON parcel finds the terrain made by LandXML. The second test turns a height grid, an
 * image and a linked point cloud into a terrain, an orthophoto and building blocks. The third
 * writes a small GeoTIFF byte by byte and reads its heights through GeoTiff.ReadDem. The inline
 * texts include entries the importers must skip or refuse.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Civil;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Tests.PointClouds;
using static Zensaren.Tests.Civil.CivilSession;

namespace Zensaren.Tests.Civil;

public class CivilImportTests
{
    /// <summary>
    /// Point 5 does not parse, so the face that uses it is dropped. The three points of surface
    /// "Line" all lie on one line, so that surface gives no area.
    /// </summary>
    const string LandXmlText = """
        <LandXML xmlns="http://www.landxml.org/schema/LandXML-1.2"><Units><Metric linearUnit="meter"/></Units>
        <Surfaces><Surface name="EG"><Definition surfType="TIN"><Pnts>
        <P id="1">0 0 100</P><P id="2">0 20 101</P><P id="3">20 20 102</P><P id="4">20 0 100.5</P><P id="5">bad</P>
        </Pnts><Faces><F>1 2 3</F><F>1 3 4</F><F>1 3 5</F></Faces></Definition></Surface>
        <Surface name="Line"><Definition><Pnts><P>0 0 1</P><P>0 1 1</P><P>0 2 1</P></Pnts></Definition></Surface></Surfaces></LandXML>
        """;

    // One lot and a well, closed the GeoJSON way.
    const string GeoJsonText = """
        {"type":"FeatureCollection","features":[
          {"type":"Feature","properties":{"name":"Lot 7"},"geometry":{"type":"Polygon","coordinates":[[[300,0],[320,0],[320,20],[300,20],[300,0]]]}},
          {"type":"Feature","properties":{"NAME":"Well"},"geometry":{"type":"Point","coordinates":[310,10,99.5]}}]}
        """;

    // A hall of 10 × 10 × 6 m, its vertices scaled and shifted by the file's transform.
    const string CityJsonText = """
        {"type":"CityJSON","version":"1.1","transform":{"scale":[0.5,0.5,0.5],"translate":[500,0,0]},
         "vertices":[[0,0,0],[20,0,0],[20,20,0],[0,20,0],[0,0,12],[20,0,12],[20,20,12],[0,20,12]],
         "CityObjects":{"b1":{"type":"Building","attributes":{"name":"Hall"},"geometry":[{"type":"Solid","lod":"2",
           "boundaries":[[[[0,3,2,1]],[[4,5,6,7]],[[0,1,5,4]],[[1,2,6,5]],[[2,3,7,6]],[[3,0,4,7]]]]}]},
          "t1":{"type":"SolitaryVegetationObject","geometry":[]}}}
        """;

    /// <summary>
    /// Builds a minimal DXF ENTITIES section of POINT entities: group code 8 holds the layer and
    /// 10, 20 and 30 the coordinates, each pair on its own line.
    /// </summary>
    static string Dxf(params (string Layer, double X, double Y, double Z)[] points) =>
        string.Join("\n", ["0", "SECTION", "2", "ENTITIES",
            .. points.SelectMany(p => new[] { "0", "POINT", "8", p.Layer, "10", $"{p.X}", "20", $"{p.Y}", "30", $"{p.Z}" }),
            "0", "ENDSEC", "0", "EOF"]);

    /// <summary>
    /// Base64 image data, passed with mime "image/png" to addOrthophoto.
    /// </summary>
    const string Png1x1 = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==";

    [Fact]
    public void SurveyFilesBecomeTerrainsAndSiteFeatures()
    {
        var s = Open();
        // The surface with an area comes in with its own two good faces; the one in a line is left out.
        var ids = s.Run("importLandXml", new JsonObject { ["text"] = LandXmlText })!["ids"]!.AsArray();
        var eg = (string)Assert.Single(ids)!;
        Assert.Equal("EG", s.Get(eg).Name);
        Assert.Equal(2, Terrains.FacesOf(s.Get(eg)).Count);
        // LandXML gives the northing first: "0 20 101" lies 20 m east.
        Assert.Equal(101, Z(s, eg, 20, 0), 6);
        // Cut-off XML throws CommandException rather than importing nothing.
        Assert.Throws<CommandException>(() => s.Run("importLandXml", new JsonObject { ["text"] = "<LandXML" }));

        var geo = s.Run("importGeoJson", new JsonObject { ["text"] = GeoJsonText })!;
        var lot = (string)geo["parcel"]!;
        Assert.Equal("Lot 7", s.Get(lot).Name);
        // GeoJSON repeats the first coordinate to close a ring, so five positions give four
        // points.
        Assert.Equal(4, SiteFeatures.Points(s.Get(lot)).Count);
        // The parcel cuts the first terrain that has none.
        Assert.Equal(4, Terrains.Contour(s.Get(eg), "parcel").Count);
        // ids lists features in file order, so index 1 is the well.
        var well = s.Get((string)geo["ids"]![1]!);
        // The upper-case "NAME" property is still taken as the name.
        Assert.Equal(("Well", "point"), (well.Name, SiteFeatures.Kind(well)));
        // A collection with no features is refused.
        Assert.Throws<CommandException>(() => s.Run("importGeoJson", new JsonObject { ["text"] = """{"type":"FeatureCollection","features":[]}""" }));

        var dxf = Dxf(("SURVEY", 400, 0, 100.5), ("SURVEY", 420, 0, 101), ("SURVEY", 410, 15, 102), ("TREES", 415, 5, 101.2));
        var layers = s.Ask("dxfPointLayers", new JsonObject { ["text"] = dxf })!.AsArray();
        // One row per layer, with its point count, before anything is imported.
        Assert.Equal("""[{"layer":"SURVEY","points":3},{"layer":"TREES","points":1}]""", layers.ToJsonString());
        var survey = s.Run("importDxfPoints", new JsonObject { ["text"] = dxf, ["layers"] = new JsonArray("SURVEY") })!;
        Assert.Equal(3, (int)survey["points"]!);
        // Importing only TREES, a layer with a single point, is refused.
        Assert.Throws<CommandException>(() => s.Run("importDxfPoints", new JsonObject { ["text"] = dxf, ["layers"] = new JsonArray("TREES") }));

        var hall = s.Get((string)s.Run("importCityJson", new JsonObject { ["text"] = CityJsonText })!["ids"]![0]!);
        Assert.Equal("Hall", hall.Name);
        // The vertices span 0–20, and at scale 0.5 that is 10 m a side, so the footprint is 100
        // m²; the translate moves it without changing the area.
        Assert.Equal(100, Math.Abs(Zensaren.Geometry.Polygon2.SignedArea([.. SiteFeatures.Points(hall).Select(p => p.Xy)])), 6);
        // GeoJSON text given to the CityJSON importer is refused.
        Assert.Throws<CommandException>(() => s.Run("importCityJson", new JsonObject { ["text"] = GeoJsonText }));

        var context = s.Run("importContextBuildings", new JsonObject
        {
            ["buildings"] = new JsonArray(new JsonObject { ["footprint"] = Pts([600, 0], [610, 0], [610, 10], [600, 10]), ["height"] = 9 }),
        })!;
        Assert.Equal(1, (int)context["count"]!);
    }

    [Fact]
    public void GridsPicturesAndPointCloudsBecomeTerrainsOrthophotosAndBlocks()
    {
        var s = Open();
        // A 3 × 2 grid of heights, placed by its corners.
        var dem = s.Run("importDem", new JsonObject
        {
            ["width"] = 3, ["height"] = 2, ["heights"] = new JsonArray(10, 11, 12, 10, 11, 12),
            ["corners"] = Pts([0, 10], [20, 10], [20, 0], [0, 0]), ["maxError"] = 0,
        })!;
        // The returned grid size matches the width and height given.
        Assert.Equal((3, 2), ((int)dem["gridWidth"]!, (int)dem["gridHeight"]!));
        // A 1 × 1 grid with no heights is refused.
        Assert.Throws<CommandException>(() => s.Run("importDem", new JsonObject { ["width"] = 1, ["height"] = 1 }));

        var photo = Id(s.Run("addOrthophoto", new JsonObject
        {
            ["data"] = Png1x1, ["mime"] = "image/png", ["corners"] = Pts([0, 0], [20, 0], [20, 10], [0, 10]),
        }));
        // The orthophoto holds the id of a separate ZensarenImage entity in its "image" attribute.
        Assert.Equal("ZensarenImage", s.Get(s.Get(photo).Str("image")!).Class);
        // An unsupported mime type is refused.
        Assert.Throws<CommandException>(() => s.Run("addOrthophoto", new JsonObject { ["data"] = Png1x1, ["mime"] = "image/bmp" }));

        // Linking loads the cloud in the background: the loop polls its status every 100 ms, up to
        // 150 times (15 s), until it reads "ready".
        s.Execute("pointcloud.link", new JsonObject { ["data"] = LazSamples.Laz12, ["name"] = "scan.laz" }, out var link);
        var cloud = Id(link);
        for (var i = 0; i < 150 && (string?)s.Query("pointcloud.status", new JsonObject { ["id"] = cloud })!["state"] != "ready"; i++)
            Thread.Sleep(100);
        // 80 of the sample's points are counted as ground.
        Assert.Equal(80, (long)s.Ask("pointCloudTerrainInfo", new JsonObject { ["linkId"] = cloud })!["groundPoints"]!);
        // The sample's ground is a strip 42 km long and 13 m wide: narrower than one cell of its grid, it spans no area.
        Assert.Throws<CommandException>(() => s.Run("terrainFromPointCloud", new JsonObject { ["linkId"] = cloud }));
        // An id that is not a point cloud link is refused.
        Assert.Throws<CommandException>(() => s.Run("terrainFromPointCloud", new JsonObject { ["linkId"] = photo }));
        // Its building points (class 6) stand as blocks on the ground.
        var blocks = s.Run("buildingsFromPointCloud", new JsonObject { ["linkId"] = cloud })!;
        // 20 building points feed the blocks, and every block made is a "building" site feature.
        Assert.Equal(20, (long)blocks["sourcePoints"]!);
        Assert.All(blocks["ids"]!.AsArray(), id => Assert.Equal("building", SiteFeatures.Kind(s.Get((string)id!))));
    }

    [Fact]
    public void AGeoTiffOf32BitHeightsDeflatedWithAPredictorReadsItsHeights()
    {
        // Two rows of heights, 100 101 and 200 198, stored as differences along each row and deflated.
        var px = new MemoryStream();
        // leaveOpen true keeps px usable after the zlib stream is disposed, so its length and
        // bytes can be read. Each value goes in as a 4-byte integer, and predictor 2 adds along
        // the row: 100, 100 + 1 = 101; 200, 200 − 2 = 198.
        using (var z = new System.IO.Compression.ZLibStream(px, System.IO.Compression.CompressionLevel.Optimal, true))
            foreach (var v in new[] { 100, 1, 200, -2 }) z.Write(BitConverter.GetBytes(v));
        // Width, height, bits, deflate, strip offset, one band, rows a strip, strip size, predictor 2, signed;
        // a short sits in the low half of its value field.
        (ushort, ushort, uint)[] tags = [(256, 3, 2), (257, 3, 2), (258, 3, 32), (259, 3, 8), (273, 4, 134), (277, 3, 1), (278, 3, 2), (279, 4, (uint)px.Length), (317, 3, 2), (339, 3, 2)];
        var tif = new MemoryStream(); var w = new BinaryWriter(tif);
        // "II" marks little-endian, 42 is the TIFF magic number, and the first directory starts at
        // offset 8.
        w.Write("II"u8); w.Write((ushort)42); w.Write(8u); w.Write((ushort)tags.Length);
        // Each 12-byte entry is tag, type, a count of 1 and a 4-byte value. Ten entries end at 8 +
        // 2 + 120 = 130, and the 4-byte next-directory offset ends at 134, where the strip offset
        // points.
        foreach (var (tag, type, v) in tags) { w.Write(tag); w.Write(type); w.Write(1u); w.Write(v); }
        // A next-directory offset of zero ends the directory chain, and the deflated pixels follow
        // straight after.
        w.Write(0u); w.Write(px.ToArray());
        // Heights come back row by row, with the predictor undone.
        Assert.Equal([100, 101, 200, 198], GeoTiff.ReadDem(tif.ToArray(), [1, 0, 0, -1, 0, 0]).Heights);
    }
}
