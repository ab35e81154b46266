// Stand-in for the Mac side of the viewer, which can't be had off the Mac: see MacHost.cs.
// Arguments: [--port N] (8765 if none), then the JPEG files to stream, in turn.
using EasyDisplay.Stubs;

var port = 8765;
var files = new List<string>();
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
    else files.Add(args[i]);
}

await using var host = new MacHost(files, Console.Out);
Console.WriteLine($"Listening on ws://127.0.0.1:{await host.StartAsync(port)}/ws and /control");
await host.WaitForShutdownAsync();
