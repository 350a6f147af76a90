using System.Text.Json.Nodes;
using Xunit;

/// <summary>The perforated extrude and the archive preview of an Extrusion.</summary>
public class PerforationTests
{
    readonly Worker worker = new();
    const string Plate = """ "operation":"extrude","points":[[0,0,0],[100,0,0],[100,60,0],[0,60,0]],"vector":[0,0,5] """;

    [Fact]
    public void PlateWithFifteenOpeningsIsTheSolidLessTheOpenings()
    {
        var plate = worker.Add("{" + Plate + ""","perforations":{"rows":3,"columns":5,"radii":[6,4]}}""");
        Assert.True(plate["solid"]!.GetValue<bool>());
        Assert.Equal([100, 60, 5], Worker.Numbers(plate["max"]));
        // Each opening is an ellipse of area π·6·4 through 5 mm, within the facets of the stand-in.
        Assert.Equal(30000 - 15 * 5 * Math.PI * 24, plate["volume"]!.GetValue<double>(), 0.01 * 30000);
        Assert.Equal((1152, 808), Worker.PngSize(Convert.FromBase64String(worker.Result("preview")["data"]!.GetValue<string>())));
        Assert.True(worker.Result("export")["readback"]!["ok"]!.GetValue<bool>());
    }

    [Theory]
    [InlineData(Plate + ""","perforations":{"rows":3,"columns":5,"radii":[12,4]}""", "Perforations must stay more than the tolerance apart")]
    [InlineData(Plate + ""","perforations":{"rows":1,"columns":1,"radii":[40,4]}""", "Each perforation must lie inside the outline")]
    [InlineData(Plate + ""","perforations":{"rows":0,"columns":1,"radii":[4,4]}""", "Perforation rows and columns must be whole numbers from 1 to 32.")]
    [InlineData(""" "operation":"extrude","points":[[0,0,0],[100,0,0],[100,60,1],[0,60,0]],"vector":[0,0,5],"perforations":{"rows":1,"columns":1,"radii":[4,4]} """, "Perforated extrude needs a planar polygon")]
    public void LayoutRulesRefuseThePlate(string arguments, string message) =>
        Assert.StartsWith("RHINO_HEADLESS_GEOMETRY_REJECTED: " + message, worker.Error("build", "{" + arguments + "}"));

    [Fact]
    public void ArchivePreviewDrawsAnExtrusion()
    {
        worker.Build("""{"operation":"box","size":[1,1,1]}""");
        var snapshot = JsonNode.Parse(File.ReadAllText(Path.Combine(worker.Folder, "working.3dm")))!;
        snapshot["objects"]![0]!["geometry"] = JsonNode.Parse("""
            {"type":"Extrusion","start":[0,0,0],"end":[0,0,5],"up":[0,1,0],"capped":true,
             "profiles":[[[0,0,0],[20,0,0],[20,10,0],[0,10,0],[0,0,0]],[[5,5,0],[5,7,0],[7,7,0],[7,5,0],[5,5,0]]]}
            """);
        File.WriteAllText(Path.Combine(worker.Folder, "snapshot.3dm"), snapshot.ToJsonString());
        var png = Convert.FromBase64String(worker.Send("drawer/previewArchive")["result"]!.GetValue<string>());
        Assert.Equal((1152, 808), Worker.PngSize(png));
    }
}
