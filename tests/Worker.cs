using System.Buffers.Binary;
using System.Diagnostics;
using System.Text.Json.Nodes;
using Xunit;

/// <summary>Runs the built worker as its callers do: one request line in, one IDRAW_MCP reply line out,
/// on a working folder of its own.</summary>
internal sealed class Worker
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("rhino-worker-").FullName;

    public JsonObject Send(string method, string? parameters = null)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "RhinoWorker.dll"), AppContext.BaseDirectory, Folder }) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        process.StandardInput.WriteLine($$"""{"jsonrpc":"2.0","id":7,"method":"{{method}}"{{(parameters is null ? "" : ",\"params\":" + parameters)}}}""");
        process.StandardInput.Close();
        var errors = process.StandardError.ReadToEndAsync();
        var reply = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.StartsWith("IDRAW_MCP ", reply);
        return JsonNode.Parse(reply["IDRAW_MCP ".Length..])!.AsObject();
    }

    public JsonObject Call(string tool, string arguments = "{}") => Send("tools/call", $$"""{"name":"{{tool}}","arguments":{{arguments}}}""");

    /// <summary>The result of a call that must succeed.</summary>
    public JsonNode Result(string tool, string arguments = "{}") => Call(tool, arguments) is var reply && reply["result"] is { } result ? result : throw new Xunit.Sdk.XunitException(reply.ToJsonString());

    public string Error(string tool, string arguments) => Call(tool, arguments)["error"]!["message"]!.GetValue<string>();

    /// <summary>Runs a build step and returns the inventory after it.</summary>
    public JsonArray Build(string arguments) => Result("build", arguments)["objects"]!.AsArray();

    /// <summary>The inventory entry of the newest object, and its id.</summary>
    public JsonNode Add(string arguments) => Build(arguments)[^1]!;

    public static double[] Numbers(JsonNode? node) => [.. node!.AsArray().Select(n => n!.GetValue<double>())];

    /// <summary>Width and height from a PNG's header.</summary>
    public static (int, int) PngSize(byte[] png)
    {
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], png[..4]);
        return (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
    }
}
