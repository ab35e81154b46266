// Stand-in for the Mac side of the viewer: not the real screen capture and input server, which
// runs on the Mac only. It serves what StreamClient calls, on 127.0.0.1:
//   /ws       reads the hello, then streams the given JPEG files in turn as frames, answers pings,
//             and takes input sent there while /control is not open.
//   /control  reads the hello, then input.
// Each input message is printed on its own line; a move, down or up moves its cursor, which is
// sent back on the latest /ws socket, the only one the viewer reads cursor messages from.
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace EasyDisplay.Stubs;

public sealed class MacHost : IAsyncDisposable
{
    private readonly byte[][] _jpegs;
    private readonly TextWriter _log;
    private WebApplication? _app;
    private Viewer? _latest;

    public MacHost(IEnumerable<string> jpegFiles, TextWriter log)
    {
        _jpegs = jpegFiles.Select(File.ReadAllBytes).ToArray();
        _log = log;
    }

    /// <summary>Returns the port listened on, which is a free one when port is 0.</summary>
    public async Task<int> StartAsync(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        _app = builder.Build();
        _app.UseWebSockets();
        _app.Map("/ws", context => ServeAsync(context, "ws"));
        _app.Map("/control", context => ServeAsync(context, "control"));
        await _app.StartAsync();
        return new Uri(_app.Urls.First()).Port;
    }

    public Task WaitForShutdownAsync() => _app!.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        if (_app != null) await _app.DisposeAsync();
    }

    private async Task ServeAsync(HttpContext context, string channel)
    {
        if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var viewer = new Viewer(socket);
        using var done = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
        var streaming = Task.CompletedTask;
        try
        {
            if (await ReceiveAsync(socket, done.Token) is not { } hello) return;
            Print($"{channel} hello {hello}");
            if (channel == "ws")
            {
                _latest = viewer;
                streaming = StreamAsync(viewer, done.Token);
            }
            while (await ReceiveAsync(socket, done.Token) is { } message)
            {
                using var document = JsonDocument.Parse(message);
                var root = document.RootElement;
                var type = root.GetProperty("t").GetString();
                if (type == "ping")
                {
                    await viewer.SendAsync($"{{\"t\":\"pong\",\"at\":{root.GetProperty("at").GetRawText()},\"host\":{JsonSerializer.Serialize(Environment.MachineName)}}}", done.Token);
                    continue;
                }
                Print($"{channel}: {message}");
                if (type is "move" or "down" or "up" && _latest is { } target)
                    await target.SendAsync($"{{\"t\":\"cursor\",\"x\":{root.GetProperty("x").GetRawText()},\"y\":{root.GetProperty("y").GetRawText()},\"v\":1}}", done.Token);
            }
        }
        // A viewer that disconnects aborts its sockets rather than closing them.
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        finally
        {
            done.Cancel();
            await streaming;
        }
    }

    private async Task StreamAsync(Viewer viewer, CancellationToken token)
    {
        try
        {
            for (var i = 0; _jpegs.Length > 0; i = (i + 1) % _jpegs.Length)
            {
                // The header is the frame type, 2, then the send time in Unix milliseconds.
                var frame = new byte[9 + _jpegs[i].Length];
                frame[0] = 2;
                BinaryPrimitives.WriteInt64LittleEndian(frame.AsSpan(1), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                _jpegs[i].CopyTo(frame, 9);
                await viewer.SendAsync(frame, WebSocketMessageType.Binary, token);
                await Task.Delay(250, token);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
    }

    /// <summary>One whole text message, or null once the viewer closes.</summary>
    private static async Task<string?> ReceiveAsync(WebSocket socket, CancellationToken token)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, token);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) return Encoding.UTF8.GetString(message.ToArray());
        }
    }

    private void Print(string line)
    {
        // Sockets are served on several threads at once.
        lock (_log) _log.WriteLine(line);
    }

    // A socket takes one send at a time, and frames, pongs and cursors share the /ws one.
    private sealed class Viewer(WebSocket socket)
    {
        private readonly SemaphoreSlim _sending = new(1, 1);

        public Task SendAsync(string text, CancellationToken token) =>
            SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, token);

        public async Task SendAsync(byte[] data, WebSocketMessageType type, CancellationToken token)
        {
            await _sending.WaitAsync(token);
            try { await socket.SendAsync(data, type, true, token); }
            finally { _sending.Release(); }
        }
    }
}
