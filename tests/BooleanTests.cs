using Xunit;

/// <summary>The union and difference steps of build.</summary>
public class BooleanTests
{
    readonly Worker worker = new();

    string Box(string size, string origin) => worker.Add($$"""{"operation":"box","size":{{size}},"origin":{{origin}}}""")["id"]!.GetValue<string>();

    [Fact]
    public void UnionOfOverlappingBoxesReplacesBothWithOneSolid()
    {
        var a = Box("[10,10,10]", "[0,0,0]"); var b = Box("[10,10,10]", "[5,3,2]");
        var union = Assert.Single(worker.Build($$"""{"operation":"union","ids":["{{a}}","{{b}}"]}"""))!;
        Assert.Equal(2000 - 5 * 7 * 8, union["volume"]!.GetValue<double>(), 6);
        Assert.Equal([15, 13, 12], Worker.Numbers(union["max"]));
        Assert.True(worker.Result("export")["readback"]!["ok"]!.GetValue<bool>());
    }

    [Fact]
    public void DifferenceRemovesTheCutterAndProvesTheRemovedMaterial()
    {
        var body = Box("[10,10,10]", "[0,0,0]"); var cutter = Box("[4,4,20]", "[3,3,-5]");
        var result = worker.Result("build", $$"""{"operation":"difference","ids":["{{body}}","{{cutter}}"],"removedMaterialPoints":[[5,5,5]]}""");
        Assert.Equal(1000 - 160, Assert.Single(result["objects"]!.AsArray())!["volume"]!.GetValue<double>(), 6);
        Assert.Equal("passed", result["material"]!["status"]!.GetValue<string>());
        Assert.Equal((1152, 808), Worker.PngSize(Convert.FromBase64String(worker.Result("preview")["data"]!.GetValue<string>())));
    }

    [Fact]
    public void ACutterThroughTheMiddleLeavesTwoPartsAndKeepsThePreservedPart()
    {
        var body = Box("[20,10,10]", "[0,0,0]"); var kept = Box("[5,5,5]", "[50,0,0]"); var cutter = Box("[2,14,14]", "[9,-2,-2]");
        var result = worker.Result("build", $$"""{"operation":"difference","ids":["{{body}}","{{cutter}}"],"preserveIds":["{{kept}}"],"removedMaterialPoints":[[10,5,5]]}""");
        var volumes = result["objects"]!.AsArray().Select(o => Math.Round(o!["volume"]!.GetValue<double>(), 6)).Order();
        Assert.Equal([125, 900, 900], volumes);
        Assert.Equal(kept, result["material"]!["preservedIds"]![0]!.GetValue<string>());
    }

    [Fact]
    public void DifferenceRulesRefuseTheStep()
    {
        var body = Box("[10,10,10]", "[0,0,0]"); var cutter = Box("[4,4,20]", "[3,3,-5]"); var far = Box("[2,2,2]", "[50,0,0]");
        Assert.StartsWith("RHINO_HEADLESS_GEOMETRY_REJECTED: removedMaterialPoints[0] is not strictly outside every difference result.",
            worker.Error("build", $$"""{"operation":"difference","ids":["{{body}}","{{cutter}}"],"removedMaterialPoints":[[1,1,1]]}"""));
        Assert.StartsWith("RHINO_HEADLESS_GEOMETRY_REJECTED: preserveIds must be distinct and disjoint",
            worker.Error("build", $$"""{"operation":"difference","ids":["{{body}}","{{cutter}}"],"preserveIds":["{{cutter}}"]}"""));
        Assert.Equal("RHINO_HEADLESS_GEOMETRY_REJECTED: The parts did not join into one solid. Check the mating surfaces.",
            worker.Error("build", $$"""{"operation":"union","ids":["{{body}}","{{far}}"]}"""));
        Assert.Equal("RHINO_HEADLESS_GEOMETRY_REJECTED: The cutter did not remove a measurable volume. Check the fit and penetration.",
            worker.Error("build", $$"""{"operation":"difference","ids":["{{body}}","{{far}}"]}"""));
        Assert.Equal(3, worker.Result("inspect")["objects"]!.AsArray().Count);
    }

    [Fact]
    public void CutterExtensionOpensTheFarFace()
    {
        var body = Box("[10,10,10]", "[0,0,0]"); var cutter = Box("[4,4,9]", "[3,3,3]");
        var result = worker.Result("build", $$"""{"operation":"difference","ids":["{{body}}","{{cutter}}"],"cutterExtension":{"direction":"-Z","distance":5},"removedMaterialPoints":[[5,5,1]]}""");
        Assert.Equal(1000 - 160, Assert.Single(result["objects"]!.AsArray())!["volume"]!.GetValue<double>(), 6);
    }
}
