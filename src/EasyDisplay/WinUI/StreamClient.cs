/*
 * Connects a viewer to a host over two WebSockets on the same host and port: a frame socket at /ws
 * and a control socket at /control. ConnectAsync opens the frame socket and sends a JSON hello. It
 * then starts background tasks that read incoming messages, send a ping every second and open the
 * control socket. Fragments are reassembled into whole messages and raised as events: qualifying
 * binary frames go to FrameReceived, and cursor and pong text go to CursorMoved and RoundTrip.
 * Input goes out on the control socket once it is open and on the frame socket until then, and
 * every send passes through one shared semaphore.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EasyDisplay.WinUI;

public sealed class StreamClient : IAsyncDisposable
{
    /// <summary>
    /// Replaced on each ConnectAsync; SendInputAsync reads these fields, so input always targets
    /// the latest session's sockets.
    /// </summary>
    private ClientWebSocket _frames = new();
    private ClientWebSocket _control = new();
    /// <summary>
    /// Cancelling this token stops the current session's pump and ping loops; it is null after
    /// Disconnect.
    /// </summary>
    private CancellationTokenSource? _cts;
    private readonly SemaphoreSlim _sending = new(1, 1);

    public event Action<byte[]>? FrameReceived;
    public event Action<double, double, bool>? CursorMoved;
    public event Action<int>? RoundTrip;
    public event Action<string>? StatusChanged;

    public bool IsConnected => _frames.State == WebSocketState.Open;

    public async Task ConnectAsync(string host, int port, bool secure = false)
    {
        // Cancels the previous session's loops before the fields are replaced.
        Disconnect();
        _cts = new CancellationTokenSource();
        // A ClientWebSocket serves one connection only, so each session starts on new sockets. The
        // loops get this session's sockets and token, since the next session replaces the fields.
        var frames = _frames = new ClientWebSocket();
        var control = _control = new ClientWebSocket();
        var token = _cts.Token;
        var scheme = secure ? "wss" : "ws";
        var frameUri = new Uri($"{scheme}://{host}:{port}/ws");
        StatusChanged?.Invoke("Connecting");
        // If this connect fails, the exception reaches the caller and no background task starts.
        await frames.ConnectAsync(frameUri, token);
        StatusChanged?.Invoke("Connected");
        var hello = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["t"] = "hello", ["w"] = 1920, ["h"] = 1080, ["dpr"] = 1,
            ["device"] = "Windows viewer", ["codec"] = ""
        });
        await SendAsync(frames, hello);
        _ = Task.Run(() => PumpAsync(frames, false, token));
        _ = Task.Run(() => PingAsync(frames, token));
        // Runs in the background, so ConnectAsync returns once the frame socket is ready; a failed
        // control connect is swallowed, and input keeps using the frame socket.
        _ = Task.Run(() => ConnectControlAsync(control, host, port, secure, token));
    }

    private async Task ConnectControlAsync(ClientWebSocket control, string host, int port, bool secure, CancellationToken token)
    {
        try
        {
            var scheme = secure ? "wss" : "ws";
            await control.ConnectAsync(new Uri($"{scheme}://{host}:{port}/control"), token);
            await SendAsync(control, "{\"t\":\"hello\",\"w\":0,\"h\":0,\"codec\":\"control\"}");
            _ = Task.Run(() => PumpAsync(control, true, token));
        }
        catch { }
    }

    private async Task PingAsync(ClientWebSocket frames, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                var ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                await SendAsync(frames, $"{{\"t\":\"ping\",\"at\":{ms}}}");
                // The delay throws once the token is cancelled, and the catch ends the loop; a
                // failed send also ends it.
                await Task.Delay(1000, token);
            }
            catch { break; }
        }
    }

    private async Task PumpAsync(ClientWebSocket socket, bool isControl, CancellationToken token)
    {
        // A message longer than the 1 MiB buffer arrives over several reads and is joined in the
        // message list.
        var buffer = new byte[1_048_576];
        var message = new List<byte>(1_048_576);
        try
        {
            while (!token.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    StatusChanged?.Invoke("Disconnected");
                    return;
                }
                message.AddRange(new ArraySegment<byte>(buffer, 0, result.Count));
                // Keeps reading until the last fragment, so the handlers only see whole messages.
                if (!result.EndOfMessage) continue;
                var payload = message.ToArray();
                message.Clear();
                // Control-socket messages are read and dropped.
                if (isControl) continue;
                if (result.MessageType == WebSocketMessageType.Text)
                    HandleText(payload);
                else
                    HandleBinary(payload);
            }
        }
        catch (Exception ex)
        {
            // A read cancelled by Disconnect also lands here and reports the cancellation message
            // as a status.
            StatusChanged?.Invoke(ex.Message);
        }
    }

    private void HandleText(byte[] payload)
    {
        try
        {
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            if (!root.TryGetProperty("t", out var typeElement)) return;
            switch (typeElement.GetString())
            {
                case "cursor":
                    // A missing or mistyped x, y or v throws, and the catch below drops the
                    // message.
                    CursorMoved?.Invoke(root.GetProperty("x").GetDouble(), root.GetProperty("y").GetDouble(), root.GetProperty("v").GetInt32() == 1);
                    break;
                case "pong":
                    if (root.TryGetProperty("at", out var sent) && root.TryGetProperty("host", out _))
                    {
                        // Only pongs carrying a host property are counted; at 1000 sent and 1042
                        // now, RoundTrip gets 42.
                        var rtt = (int)(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - sent.GetInt64());
                        RoundTrip?.Invoke(rtt);
                    }
                    break;
            }
        }
        catch { }
    }

    private void HandleBinary(byte[] payload)
    {
        // Payloads of 9 bytes or fewer, or whose first byte isn't 2, are ignored; a 109-byte
        // payload yields a 100-byte image.
        if (payload.Length <= 9 || payload[0] != 2) return;
        var image = new byte[payload.Length - 9];
        Buffer.BlockCopy(payload, 9, image, 0, image.Length);
        FrameReceived?.Invoke(image);
    }

    public async Task SendInputAsync(string json)
    {
        var socket = _control.State == WebSocketState.Open ? _control : _frames;
        if (socket.State != WebSocketState.Open) return;
        await SendAsync(socket, json);
    }

    private async Task SendAsync(ClientWebSocket socket, string text)
    {
        // A WebSocket takes one send at a time, and the ping loop and input share the frame socket
        // until the control socket is open, so sends wait their turn.
        await _sending.WaitAsync();
        // Sent as a single complete text message with no cancellation, so Disconnect does not cut
        // off a send in progress.
        try { await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { _sending.Release(); }
    }

    public void Disconnect()
    {
        // Only cancels the loops; the next ConnectAsync starts on new sockets, and DisposeAsync
        // disposes the last ones.
        _cts?.Cancel();
        _cts = null;
    }

    public async ValueTask DisposeAsync()
    {
        Disconnect();
        try { _frames.Dispose(); } catch { }
        try { _control.Dispose(); } catch { }
        // Nothing is awaited, so disposal completes synchronously.
        await Task.CompletedTask;
    }
}
