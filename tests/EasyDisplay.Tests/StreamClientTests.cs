/*
 * Each test connects a fresh StreamClient to a MacHost whose log is captured in a StringWriter,
 * then waits for one client event or one logged line. Next turns an event into a task that fails
 * after Wait, so a frame, pong or cursor that never comes fails the test instead of hanging it.
 * xUnit runs InitializeAsync before each test and DisposeAsync after it, closing the client and
 * then the host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using EasyDisplay.Stubs;
using EasyDisplay.WinUI;
using Xunit;

namespace EasyDisplay.Tests;

// Each test runs StreamClient against its own stand-in for the Mac side, on a free port.
public class StreamClientTests : IAsyncLifetime
{
    /// <summary>
    /// The host loads this file in its constructor, so it must sit in the test output directory.
    /// </summary>
    private static readonly string Sample = Path.Combine(AppContext.BaseDirectory, "sample.jpg");
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The host's Print locks this writer while writing, which is why Printed takes the same lock.
    /// </summary>
    private readonly StringWriter _printed = new();
    private readonly StreamClient _client = new();
    private MacHost _host = null!;
    private int _port;

    public async Task InitializeAsync()
    {
        _host = new MacHost(new[] { Sample }, _printed);
        // Port 0 lets the host pick a free port, which StartAsync returns.
        _port = await _host.StartAsync(0);
    }

    public async Task DisposeAsync()
    {
        await _client.DisposeAsync();
        await _host.DisposeAsync();
    }

    private Task<T> Next<T>(Action<Action<T>> subscribe)
    {
        // TrySetResult keeps only the first value, since frames keep arriving every 250 ms, and
        // asynchronous continuations keep the test off the thread that raised the event.
        var received = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(value => received.TrySetResult(value));
        // WaitAsync throws TimeoutException once Wait passes.
        return received.Task.WaitAsync(Wait);
    }

    private string Printed()
    {
        lock (_printed) return _printed.ToString();
    }

    [Fact]
    public async Task FramesArriveAsTheJpegWithoutItsHeader()
    {
        // Subscribing before connecting ensures the first frame cannot be missed.
        var frame = Next<byte[]>(handler => _client.FrameReceived += handler);
        await _client.ConnectAsync("127.0.0.1", _port);
        // The host prefixes a nine-byte header, so byte equality shows that the client strips
        // exactly that header.
        Assert.Equal(File.ReadAllBytes(Sample), await frame);
    }

    [Fact]
    public async Task PingsComeBackAsARoundTrip()
    {
        var roundTrip = Next<int>(handler => _client.RoundTrip += handler);
        await _client.ConnectAsync("127.0.0.1", _port);
        // Only non-negativity is checked, because a loopback round trip can take zero
        // milliseconds.
        Assert.True(await roundTrip >= 0);
    }

    [Fact]
    public async Task PointerGoesOverControlAndComesBackAsTheCursor()
    {
        var cursor = Next<(double, double, bool)>(handler => _client.CursorMoved += (x, y, v) => handler((x, y, v)));
        await _client.ConnectAsync("127.0.0.1", _port);
        // Input falls back to /ws until the control socket, opened in the background, is up.
        for (var waited = 0; !Printed().Contains("control hello"); waited += 20)
        {
            // The loop polls every 20 ms; a move sent before the control socket opens would be
            // logged under "ws:", and the check below would then fail.
            Assert.True(waited < Wait.TotalMilliseconds, "the control socket never opened");
            await Task.Delay(20);
        }

        await _client.SendInputAsync(InputProtocol.Point("move", 0.25, 0.75));

        // The host echoes x and y unchanged on the latest /ws socket, and its "v":1 arrives as
        // true.
        Assert.Equal((0.25, 0.75, true), await cursor);
        Assert.Contains("control: {\"t\":\"move\",\"x\":0.2500,\"y\":0.7500}", Printed());
    }

    [Fact]
    public async Task AFailedConnectThrowsLeavesItsMessageLastAndTheNextConnectWorks()
    {
        // Binding port 0 and then stopping the listener yields a port with nothing listening on
        // it, so the connect is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var statuses = new List<string>();
        _client.StatusChanged += statuses.Add;

        var failure = await Assert.ThrowsAnyAsync<Exception>(() => _client.ConnectAsync("127.0.0.1", closedPort));

        // The viewer's panel shows the exception's message; no later status may replace it.
        Assert.NotEmpty(failure.Message);
        // Only "Connecting" may appear; any status raised after the failure would replace the
        // exception's message.
        Assert.Equal(new[] { "Connecting" }, statuses);
        Assert.False(_client.IsConnected);

        // A mistyped port is corrected without restarting the viewer.
        var frame = Next<byte[]>(handler => _client.FrameReceived += handler);
        // The same client instance is reused after the failed attempt.
        await _client.ConnectAsync("127.0.0.1", _port);
        Assert.Equal(File.ReadAllBytes(Sample), await frame);
    }

    [Fact]
    public async Task ConnectsAgainAfterDisconnect()
    {
        await _client.ConnectAsync("127.0.0.1", _port);
        // Disconnect is synchronous, so the reconnect starts right after it.
        _client.Disconnect();

        var frame = Next<byte[]>(handler => _client.FrameReceived += handler);
        await _client.ConnectAsync("127.0.0.1", _port);

        Assert.Equal(File.ReadAllBytes(Sample), await frame);
        Assert.True(_client.IsConnected);
    }
}
