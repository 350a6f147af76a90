/*
 * Handles one JSON-RPC request read as a single stdin line, using args[0] to locate Rhino and
 * args[1] as the working directory. Exactly one stdout line prefixed "IDRAW_MCP" reports the
 * result or the exception message, always with id 1. The exit code is 0 on success, 1 on any
 * failure and 2 on a wrong argument count. Call picks a branch by method name and opens a
 * RhinoCore inside each branch.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Rhino.Runtime.InProcess;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Returns without writing any response line.
        if (args.Length != 2) return 2;
        Console.InputEncoding = System.Text.Encoding.UTF8;
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        TextWriter response = Console.Out;
        try
        {
            // Missing input parses the empty string, which throws and is reported as an error
            // response.
            JsonObject rpc = JsonNode.Parse(Console.ReadLine() ?? "")!.AsObject();
            // Must run before Call, since Call is the first method that touches Rhino types.
            RhinoInside.Resolver.Initialize(args[0]);
            object result = Call(rpc, args[1]);
            response.WriteLine("IDRAW_MCP " + JsonSerializer.Serialize(new { jsonrpc = "2.0", id = 1, result }));
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(exception);
            response.WriteLine("IDRAW_MCP " + JsonSerializer.Serialize(new { jsonrpc = "2.0", id = 1, error = new { message = exception.Message } }));
            return 1;
        }
    }

    /// <summary>
    /// Without inlining, Rhino assemblies are loaded only when Call is compiled, which happens
    /// after Main has initialised the resolver.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static object Call(JsonObject rpc, string directory)
    {
        if (rpc["method"]?.GetValue<string>() == "drawer/preparePluginPreview")
        {
            using RhinoCore core = new();
            return ArchivePluginCheckpoint.Prepare(directory);
        }
        if (rpc["method"]?.GetValue<string>() == "drawer/previewArchive")
        {
            using RhinoCore core = new();
            byte[] png = InspirationDrawer.Rhino.BackgroundRhinoModel.PreviewArchive(Path.Combine(directory, "snapshot.3dm"));
            return Convert.ToBase64String(png);
        }
        // Unknown methods throw here and reach the error response in Main.
        if (rpc["method"]?.GetValue<string>() != "tools/call")
            throw new ArgumentException("Unsupported MCP method.");
        JsonObject parameters = rpc["params"]!.AsObject();
        string name = parameters["name"]?.GetValue<string>() ?? throw new ArgumentException("Missing background tool name.");
        using RhinoCore rhino = new();
        // A missing arguments field is passed on as an empty object.
        return InspirationDrawer.Rhino.BackgroundRhinoModel.Execute(name, parameters["arguments"]?.AsObject() ?? new JsonObject(), directory);
    }
}
