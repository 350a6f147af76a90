/*
 * Runs the general jobs through the worker process and checks inventory entries, bounds, volumes,
 * files and error replies. Each Worker call starts a fresh process, so a step sees earlier steps
 * only through working.3dm in the test's folder. xUnit's new instance per test keeps those folders
 * apart.
 */
using System.Text.Json.Nodes;
using Xunit;

/// <summary>The document, primitive, transform, preview, export and archive jobs.</summary>
public class WorkerTests
{
    readonly Worker worker = new();

    [Fact]
    public void ContextReportsRhino9AndAnEmptyDocument()
    {
        var context = worker.Result("context");
        Assert.StartsWith("9.", context["providerVersion"]!.GetValue<string>());
        // A new folder has no document yet, so context lists no objects.
        Assert.Empty(context["objects"]!.AsArray());
    }

    [Fact]
    public void BuildsPrimitivesWithTheirNamesMaterialsAndBounds()
    {
        // The box grows from the origin, so a size of 10×20×30 gives max [10,20,30] and volume
        // 6000; the hex color becomes the material's diffuse.
        var box = worker.Add("""{"operation":"box","size":[10,20,30],"name":"Block","color":"#FF8000","transparency":0.25}""");
        Assert.Equal("Block", box["name"]!.GetValue<string>());
        Assert.Equal(6000, box["volume"]!.GetValue<double>(), 6);
        Assert.Equal([10, 20, 30], Worker.Numbers(box["max"]));
        Assert.Equal("#FF8000", box["material"]!["diffuse"]!.GetValue<string>());
        Assert.Equal(0.25, box["material"]!["transparency"]!.GetValue<double>());

        // For a cylinder, origin is the base centre: radius 5 at x=30 gives min [25,-5,0].
        var cylinder = worker.Add("""{"operation":"cylinder","radius":5,"height":10,"origin":[30,0,0]}""");
        Assert.Equal([25, -5, 0], Worker.Numbers(cylinder["min"]));
        // The upper bound is the exact π·5²·10 ≈ 785.4; values down to 760 also pass.
        Assert.InRange(cylinder["volume"]!.GetValue<double>(), 760, Math.PI * 250);
        var sphere = worker.Add("""{"operation":"sphere","radius":5,"origin":[-30,0,0]}""");
        // For a sphere, origin is the centre, so max is [-30+5, 5, 5].
        Assert.Equal([-25, 5, 5], Worker.Numbers(sphere["max"]));
        var extrude = worker.Add("""{"operation":"extrude","points":[[0,0,50],[10,0,50],[10,5,50],[0,5,50]],"vector":[0,0,3]}""");
        // A 10×5 rectangle pushed 3 along z gives 10·5·3 = 150.
        Assert.Equal(150, extrude["volume"]!.GetValue<double>(), 6);
        Assert.All(worker.Result("inspect")["objects"]!.AsArray(), o => Assert.True(o!["solid"]!.GetValue<bool>()));
    }

    [Fact]
    public void MoveAndRotateCarryTheBounds()
    {
        var id = worker.Add("""{"operation":"box","size":[10,5,3]}""")["id"]!.GetValue<string>();
        var moved = worker.Add($$"""{"operation":"move","ids":["{{id}}"],"vector":[100,0,0]}""");
        Assert.Equal([100, 0, 0], Worker.Numbers(moved["min"]));
        var turned = worker.Add($$"""{"operation":"rotate","ids":["{{id}}"],"angleDegrees":90,"axis":[0,0,1],"origin":[100,0,0]}""");
        // The moved box spans x 100..110 and y 0..5. A 90° turn about z through [100,0,0] maps
        // (x,y) to (100−y, x−100), giving x 95..100 and y 0..10. Rounding to nine places removes
        // the floating error of the turn.
        Assert.Equal([95, 0, 0], Worker.Numbers(turned["min"]).Select(v => Math.Round(v, 9)));
        Assert.Equal([100, 10, 3], Worker.Numbers(turned["max"]).Select(v => Math.Round(v, 9)));
    }

    [Fact]
    public void RemoveDeletesButRequireRemainingPartKeepsTheLastPart()
    {
        var first = worker.Add("""{"operation":"box","size":[1,1,1]}""")["id"];
        var second = worker.Add("""{"operation":"box","size":[1,1,1],"origin":[5,0,0]}""")["id"];
        // Removing both boxes would leave nothing, so requireRemainingPart refuses the whole step.
        Assert.StartsWith("RHINO_HEADLESS_GEOMETRY_REJECTED: WOULD_EMPTY_WORKSPACE", worker.Error("build", $$"""{"operation":"remove","ids":["{{first}}","{{second}}"],"requireRemainingPart":true}"""));
        var left = worker.Build($$"""{"operation":"remove","ids":["{{first}}"],"requireRemainingPart":true}""");
        // Build returns the inventory after the step, and that inventory must hold only the second
        // box.
        Assert.Equal(second!.GetValue<string>(), Assert.Single(left)!["id"]!.GetValue<string>());
    }

    [Fact]
    public void PreviewAndExportPublishTheModel()
    {
        worker.Build("""{"operation":"box","size":[10,20,30]}""");
        var preview = worker.Result("preview");
        Assert.Equal((1152, 808), Worker.PngSize(Convert.FromBase64String(preview["data"]!.GetValue<string>())));

        var export = worker.Result("export");
        var file = export["files"]![0]!;
        Assert.True(File.Exists(file["path"]!.GetValue<string>()));
        Assert.Equal((1152, 808), Worker.PngSize(File.ReadAllBytes(file["preview"]!.GetValue<string>())));
        var readback = export["readback"]!;
        // The readback describes the exported model: one solid whose max matches the box.
        Assert.True(readback["ok"]!.GetValue<bool>());
        Assert.True(export["proofOfSave"]!.GetValue<bool>());
        Assert.Equal(1, readback["solidCount"]!.GetValue<int>());
        Assert.Equal([10, 20, 30], Worker.Numbers(readback["max"]));
    }

    [Fact]
    public void PluginPreviewCopiesOnlyTheVisibleModelParts()
    {
        var kept = worker.Add("""{"operation":"box","size":[1,1,1]}""")["id"]!.GetValue<string>();
        worker.Build("""{"operation":"box","size":[1,1,1],"origin":[3,0,0]}""");
        worker.Build("""{"operation":"box","size":[1,1,1],"origin":[6,0,0]}""");
        // The snapshot as a host would leave it: one object hidden, one on a hidden layer.
        var snapshot = JsonNode.Parse(File.ReadAllText(Path.Combine(worker.Folder, "working.3dm")))!;
        // The appended layer is hidden, and object 2 is pointed at layer 1 below.
        snapshot["layers"]!.AsArray().Add(new JsonObject { ["visible"] = false });
        snapshot["objects"]![1]!["mode"] = "Hidden";
        snapshot["objects"]![2]!["layer"] = 1;
        File.WriteAllText(Path.Combine(worker.Folder, "snapshot.3dm"), snapshot.ToJsonString());

        // Of the three boxes, only the first is neither hidden nor on a hidden layer, and it is
        // the one object in plugin-preview.3dm.
        Assert.Equal(1, worker.Send("drawer/preparePluginPreview")["result"]!.GetValue<int>());
        var preview = JsonNode.Parse(File.ReadAllText(Path.Combine(worker.Folder, "plugin-preview.3dm")))!;
        Assert.Equal(kept, Assert.Single(preview["objects"]!.AsArray())!["id"]!.GetValue<string>());

        // previewArchive returns the PNG as base64 inside the result itself.
        var archive = Convert.FromBase64String(worker.Send("drawer/previewArchive")["result"]!.GetValue<string>());
        Assert.Equal((1152, 808), Worker.PngSize(archive));

        // A visible mesh cannot be previewed by the plugin, so nothing is written.
        snapshot["objects"]![1]!["mode"] = "Normal";
        // Object 1 is visible again but is now a one-triangle Mesh, which the plugin preview
        // refuses.
        snapshot["objects"]![1]!["geometry"] = JsonNode.Parse("""{"type":"Mesh","vertices":[[0,0,0],[1,0,0],[0,1,0]],"faces":[[0,1,2]]}""");
        File.WriteAllText(Path.Combine(worker.Folder, "snapshot.3dm"), snapshot.ToJsonString());
        // Deleting the earlier output lets the check below show that this failed call wrote no
        // file.
        File.Delete(Path.Combine(worker.Folder, "plugin-preview.3dm"));
        Assert.Contains("Mesh", worker.Send("drawer/preparePluginPreview")["error"]!["message"]!.GetValue<string>());
        Assert.False(File.Exists(Path.Combine(worker.Folder, "plugin-preview.3dm")));
    }

    [Fact]
    public void UnknownMethodsAndRejectedStepsAreErrorReplies()
    {
        // tools/list is refused as a method, while draw passes as a method but is an unknown tool.
        Assert.Equal("Unsupported MCP method.", worker.Send("tools/list")["error"]!["message"]!.GetValue<string>());
        Assert.Equal("Unknown background Rhino tool.", worker.Call("draw")["error"]!["message"]!.GetValue<string>());
        // Build errors put the RHINO_HEADLESS_GEOMETRY_REJECTED prefix before the reason; a zero
        // size is out of range.
        Assert.Equal("RHINO_HEADLESS_GEOMETRY_REJECTED: Unsupported operation or missing target and cutter IDs.", worker.Error("build", """{"operation":"twist"}"""));
        Assert.Equal("RHINO_HEADLESS_GEOMETRY_REJECTED: A dimension is out of range.", worker.Error("build", """{"operation":"box","size":[0,1,1]}"""));
        // A rejected step leaves the document as it was.
        Assert.False(File.Exists(Path.Combine(worker.Folder, "working.3dm")));
    }
}
