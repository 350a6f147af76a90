/*
 * Drives SubD requests through the worker process and checks the returned inventory, the inspect
 * output and the error messages. xUnit builds a new instance per test, so each test gets a Worker
 * with its own empty folder.
 */
using System.Text.Json.Nodes;
using Xunit;

/// <summary>The SubD steps: build "subd" and "edit_subd", inspect by subdId, and SubD parts in the other jobs.</summary>
public class SubDTests
{
    readonly Worker worker = new();
    /// <summary>
    /// A JSON fragment without braces, spliced after other properties: the eight corners of a
    /// 10-unit cube and six quads that join them by vertex index.
    /// </summary>
    const string Cube = """ "cageVertices":[[0,0,0],[10,0,0],[10,10,0],[0,10,0],[0,0,10],[10,0,10],[10,10,10],[0,10,10]],"cageFaces":[[0,3,2,1],[4,5,6,7],[0,1,5,4],[1,2,6,5],[2,3,7,6],[3,0,4,7]] """;

    [Fact]
    public void ClosedCubeCageWithCreasesIsASolidSubDListedByComponentId()
    {
        // creaseEdges names edges by pairs of input vertex indices, and requireClosed refuses a
        // cage that has boundary edges.
        var subd = worker.Add("""{"operation":"subd","requireClosed":true,"creaseEdges":[[0,1]],""" + Cube + "}");
        Assert.Equal("SubD", subd["geometryType"]!.GetValue<string>());
        Assert.True(subd["solid"]!.GetValue<bool>());
        Assert.Equal(8, subd["vertexCount"]!.GetValue<int>());
        Assert.Equal(6, subd["faceCount"]!.GetValue<int>());

        var cage = worker.Result("inspect", $$"""{"subdId":"{{subd["id"]}}"}""");
        // cageVertices keeps the input order, so position 1 holds the input point [10,0,0].
        Assert.Equal([10, 0, 0], Worker.Numbers(cage["cageVertices"]![1]!["point"]));
        var creased = Assert.Single(cage["cageEdges"]!.AsArray(), e => e!["crease"]!.GetValue<bool>())!;
        // The crease given on input indices 0 and 1 comes back between vertex ids 1 and 2, so
        // inspect numbers vertices from one; Order() removes the edge's direction.
        Assert.Equal([1, 2], new[] { creased["from"]!.GetValue<int>(), creased["to"]!.GetValue<int>() }.Order());
    }

    [Fact]
    public void EditMovesAVertexAndUncreasesAnEdgeButKeepsBoundariesCreased()
    {
        var id = worker.Add("""{"operation":"subd","creaseEdges":[[0,1]],""" + Cube + "}")["id"];
        var edge = worker.Result("inspect", $$"""{"subdId":"{{id}}"}""")["cageEdges"]!.AsArray().First(e => e!["crease"]!.GetValue<bool>())!["edgeId"];
        var edited = worker.Add($$"""{"operation":"edit_subd","ids":["{{id}}"],"cageEdits":[{"vertexId":7,"point":[12,12,12]}],"creaseEdits":[{"edgeId":{{edge}},"crease":false}]}""");
        // The vertex is moved beyond the cube's 10-unit extent, so the inventory max becomes the
        // moved point.
        Assert.Equal([12, 12, 12], Worker.Numbers(edited["max"]));
        // Inspecting by the same id shows that the edit changed the SubD in place and left no
        // crease.
        Assert.DoesNotContain(worker.Result("inspect", $$"""{"subdId":"{{id}}"}""")["cageEdges"]!.AsArray(), e => e!["crease"]!.GetValue<bool>());

        // A lone quad is accepted without requireClosed, although all four of its edges are
        // boundary edges.
        var open = worker.Add("""{"operation":"subd","cageVertices":[[0,0,0],[10,0,0],[10,10,0],[0,10,0]],"cageFaces":[[0,1,2,3]]}""")["id"];
        Assert.Equal("RHINO_HEADLESS_GEOMETRY_REJECTED: Open boundary edges must remain creased.",
            worker.Error("build", $$"""{"operation":"edit_subd","ids":["{{open}}"],"creaseEdits":[{"edgeId":1,"crease":false}]}"""));
    }

    [Fact]
    public void SectionsWithRequireClosedGiveACappedCage()
    {
        // Two square loops at z=0 and z=10; requireClosed caps both ends without adding vertices.
        var subd = worker.Add("""{"operation":"subd","requireClosed":true,"sections":[[[0,0,0],[10,0,0],[10,10,0],[0,10,0]],[[0,0,10],[10,0,10],[10,10,10],[0,10,10]]]}""");
        Assert.True(subd["solid"]!.GetValue<bool>());
        Assert.Equal(8, subd["vertexCount"]!.GetValue<int>());
        // Four side quads and two triangles on each cap.
        Assert.Equal(8, subd["faceCount"]!.GetValue<int>());
    }

    /// <summary>
    /// Each case breaks one cage rule: edge (0,1) is shared by three faces, two vertices sit at one
    /// point, or a lone quad is sent under requireClosed. StartsWith lets each message continue
    /// past the checked text.
    /// </summary>
    [Theory]
    [InlineData(""" "cageVertices":[[0,0,0],[10,0,0],[10,10,0],[0,10,0],[5,5,5],[5,-5,5]],"cageFaces":[[0,1,2,3],[0,1,4],[1,0,5]] """, "Non-manifold edge (0, 1)")]
    [InlineData(""" "cageVertices":[[0,0,0],[10,0,0],[10,10,0],[0,0,0]],"cageFaces":[[0,1,2,3]] """, "Duplicate cageVertices at indices 0, 3.")]
    [InlineData(""" "requireClosed":true,"cageVertices":[[0,0,0],[10,0,0],[10,10,0],[0,10,0]],"cageFaces":[[0,1,2,3]] """, "The closed SubD request has boundary edges")]
    public void CageRulesRefuseTheStep(string arguments, string message) =>
        Assert.StartsWith("RHINO_HEADLESS_GEOMETRY_REJECTED: " + message, worker.Error("build", """{"operation":"subd",""" + arguments + "}"));

    [Fact]
    public void SubDPartsMoveAndGoThroughPreviewExportAndThePluginPreview()
    {
        var id = worker.Add("""{"operation":"subd","requireClosed":true,""" + Cube + "}")["id"];
        Assert.Equal([0, 0, 100], Worker.Numbers(worker.Add($$"""{"operation":"move","ids":["{{id}}"],"vector":[0,0,100]}""")["min"]));
        Assert.Equal((1152, 808), Worker.PngSize(Convert.FromBase64String(worker.Result("preview")["data"]!.GetValue<string>())));
        var readback = worker.Result("export")["readback"]!;
        Assert.Equal("SubD", readback["objects"]![0]!["geometryType"]!.GetValue<string>());
        Assert.Equal(1, readback["solidCount"]!.GetValue<int>());

        // preparePluginPreview reads snapshot.3dm, so the working document is copied to that name
        // first.
        File.Copy(Path.Combine(worker.Folder, "working.3dm"), Path.Combine(worker.Folder, "snapshot.3dm"));
        Assert.Equal(1, worker.Send("drawer/preparePluginPreview")["result"]!.GetValue<int>());
        // The .3dm files are JSON text here, and the plugin preview keeps the kind under
        // geometry.type rather than geometryType.
        var preview = JsonNode.Parse(File.ReadAllText(Path.Combine(worker.Folder, "plugin-preview.3dm")))!;
        Assert.Equal("SubD", preview["objects"]![0]!["geometry"]!["type"]!.GetValue<string>());
    }
}
