/*
 * The window views a remote display: it connects a StreamClient to a host and port, shows each
 * JPEG frame it receives, draws the remote cursor as a dot, and sends pointer, wheel, key and
 * character input back as InputProtocol messages. Client callbacks that touch controls post their
 * work through the DispatcherQueue. A flag lets only one frame decode at a time, and frames that
 * arrive meanwhile are dropped. A one-second timer turns the count of displayed frames into the
 * HUD text. Command-line switches can fill in the address and connect on first activation, and the
 * light or dark choice is kept in a small text file.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace EasyDisplay.WinUI;

public sealed partial class MainWindow : Window
{
    private readonly StreamClient _client = new();
    private readonly DispatcherTimer _timer = new();

    /// <summary>
    /// Frames shown during the last full second; _displayed counts frames put on screen since the
    /// last tick.
    /// </summary>
    private int _framesThisSecond;
    private int _displayed;
    private int _roundTrip;
    private int _decoding; // 0 or 1 — drop frames while one is decoding
    /// <summary>
    /// Gates wheel and key input, status text, and whether the connect button connects or
    /// disconnects.
    /// </summary>
    private bool _connected;
    // Last address used; the command-line values let a launcher connect
    // with no typing at all.
    private string _host = "127.0.0.1";
    private int _port = 8765;
    /// <summary>
    /// Filled by ReadArguments; a non-null _autoHost is what triggers the automatic connect.
    /// </summary>
    private int _autoPort = 8765;
    private string? _autoHost;
    private string? _themeArg;

    public MainWindow()
    {
        InitializeComponent();
        Title = "EasyDisplay Viewer";

        _client.FrameReceived += OnFrame;
        _client.StatusChanged += OnStatus;
        // The HUD only shows this value once it is above zero.
        _client.RoundTrip += rtt => _roundTrip = rtt;
        _client.CursorMoved += OnCursor;

        // HUD: decoded frames per second plus the last measured round trip.
        _timer.Interval = TimeSpan.FromSeconds(1);
        _timer.Tick += (_, _) =>
        {
            // For example, 30 frames shown since the last tick reads "30 fps" and the counter
            // starts again at zero.
            _framesThisSecond = _displayed;
            _displayed = 0;
            HudText.Text = _roundTrip > 0
                ? $"{_framesThisSecond} fps  ·  {_roundTrip} ms round trip"
                : $"{_framesThisSecond} fps";
        };
        _timer.Start();

        App.Log("MainWindow constructed");
        // Must run before the theme and auto-connect steps below, because it sets _themeArg and
        // _autoHost.
        ReadArguments();
        // A command-line switch can pin a theme; otherwise use the last one chosen
        // here so the viewer remembers between runs.
        ApplyTheme(_themeArg is null ? ThemePreference : _themeArg != "light");
        App.Log("Theme applied: " + (_themeArg ?? "stored"));
        // A failed resize is logged and the window keeps its default size.
        try { AppWindow.Resize(new Windows.Graphics.SizeInt32(1180, 760)); }
        catch (Exception ex) { App.Log("Resize failed: " + ex.Message); }
        if (_autoHost != null)
        {
            // Connect on activation rather than in the constructor, which is
            // safer for an async startup path.
            HostBox.Text = _autoHost;
            PortBox.Text = _autoPort.ToString();
            // The handler unsubscribes itself, so the connect happens once and not on every later
            // activation.
            Activated += OnFirstActivated;
        }
    }

    /// <summary>The remembered look, persisted as plain text under the app's local data.</summary>
    private static string ThemeFile
    {
        get
        {
            // The folder is created on every access, so reads and writes never fail on a missing
            // directory.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EasyDisplay");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "theme.txt");
        }
    }

    private static bool ThemePreference
    {
        get
        {
            try
            {
                // No file counts as dark; any text other than "light" in any case also means dark,
                // and a read error returns dark too.
                var v = File.Exists(ThemeFile) ? File.ReadAllText(ThemeFile).Trim() : "dark";
                return !v.Equals("light", StringComparison.OrdinalIgnoreCase);
            }
            catch { return true; }
        }
        set
        {
            // True is stored as "dark"; a failed write is only logged and the current session
            // keeps its theme.
            try { File.WriteAllText(ThemeFile, value ? "dark" : "light"); }
            catch (Exception ex) { App.Log("Theme write failed: " + ex.Message); }
        }
    }

    private void ApplyTheme(bool dark)
    {
        RootGrid.RequestedTheme = dark ? ElementTheme.Dark : ElementTheme.Light;
        ThemeSwitch.IsOn = dark;
        PaintCaption(dark);
    }

    /// <summary>
    /// Theme the title bar and its caption buttons to match the page.
    /// </summary>
    private void PaintCaption(bool dark)
    {
        // Any failure while setting the title bar colours is logged, so the theme change still
        // applies to the page.
        try
        {
            var tb = AppWindow.TitleBar;
            var bg = dark ? Windows.UI.Color.FromArgb(255, 32, 32, 32) : Windows.UI.Color.FromArgb(255, 255, 255, 255);
            var inactive = dark ? Windows.UI.Color.FromArgb(255, 40, 40, 40) : Windows.UI.Color.FromArgb(255, 249, 249, 249);
            var fore = dark ? Microsoft.UI.Colors.White : Microsoft.UI.Colors.Black;
            var inactiveFore = dark ? Windows.UI.Color.FromArgb(255, 200, 200, 200) : Windows.UI.Color.FromArgb(255, 90, 90, 90);
            tb.BackgroundColor = bg;
            tb.InactiveBackgroundColor = inactive;
            tb.ForegroundColor = fore;
            tb.InactiveForegroundColor = inactiveFore;
            tb.ButtonBackgroundColor = bg;
            tb.ButtonInactiveBackgroundColor = inactive;
            tb.ButtonForegroundColor = fore;
            tb.ButtonInactiveForegroundColor = inactiveFore;
            // Hover and pressed shades step further from the background so the caption buttons
            // give visible feedback in both modes.
            tb.ButtonHoverBackgroundColor = dark ? Windows.UI.Color.FromArgb(255, 58, 58, 58) : Windows.UI.Color.FromArgb(255, 235, 235, 235);
            tb.ButtonHoverForegroundColor = fore;
            tb.ButtonPressedBackgroundColor = dark ? Windows.UI.Color.FromArgb(255, 72, 72, 72) : Windows.UI.Color.FromArgb(255, 224, 224, 224);
            tb.ButtonPressedForegroundColor = fore;
        }
        catch (Exception ex) { App.Log("Caption theme failed: " + ex.Message); }
    }

    private void OnThemeToggled(object sender, RoutedEventArgs e)
    {
        var dark = ThemeSwitch.IsOn;
        ThemePreference = dark;
        ApplyTheme(dark);
    }

    private void ReadArguments()
    {
        var args = Environment.GetCommandLineArgs();
        // Stopping one short of the end means args[i + 1] always exists; a switch given last is
        // ignored, and a repeated switch keeps its last value.
        for (var i = 0; i < args.Length - 1; i++)
        {
            switch (args[i])
            {
                case "--host":
                    _autoHost = args[i + 1];
                    break;
                case "--port":
                    // A port that does not parse leaves the default of 8765.
                    if (int.TryParse(args[i + 1], out var p)) _autoPort = p;
                    break;
                case "--theme":
                    _themeArg = args[i + 1].ToLowerInvariant();
                    break;
            }
        }
    }

    private async void OnFirstActivated(object sender, WindowActivatedEventArgs args)
    {
        Activated -= OnFirstActivated;
        await ConnectAsync();
    }

    private async void OnConnectClicked(object sender, RoutedEventArgs e)
    {
        if (_connected) { Disconnect(); return; }
        await ConnectAsync();
    }

    private void OnMenuToggleConnect(object sender, RoutedEventArgs e)
    {
        // ConnectAsync catches its own exceptions, so the task is discarded without an await.
        if (_connected) Disconnect();
        else _ = ConnectAsync();
    }

    private void OnMenuFullScreen(object sender, RoutedEventArgs e)
    {
        // "Full screen" here means filling the whole work area of the
        // window's display.
        var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        // The work area leaves out the taskbar; the primary display is used when the window's own
        // display cannot be found.
        AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(area.X, area.Y, area.Width, area.Height));
    }

    private void Disconnect()
    {
        _client.Disconnect();
        _connected = false;
        ConnectPanel.Visibility = Visibility.Visible;
        Hud.Visibility = Visibility.Collapsed;
        ConnectButton.Content = "Connect";
        StatusText.Text = "Not connected";
    }

    private async Task ConnectAsync()
    {
        // A blank host box or an unparseable port keeps the previous value, so a failed edit falls
        // back to the last address.
        _host = string.IsNullOrWhiteSpace(HostBox.Text) ? _host : HostBox.Text.Trim();
        _port = int.TryParse(PortBox.Text.Trim(), out var p) ? p : _port;
        try
        {
            App.Log($"Connecting to {_host}:{_port}");
            StatusText.Text = "Connecting";
            // Any exception from the client lands in the catch below, which shows its message and
            // leaves the connect panel in place.
            await _client.ConnectAsync(_host, _port, SecureBox.IsChecked == true);
            _connected = true;
            ConnectPanel.Visibility = Visibility.Collapsed;
            Hud.Visibility = Visibility.Visible;
            ConnectButton.Content = "Disconnect";
            App.Log("Connected");
        }
        catch (Exception ex)
        {
            App.Log("Connect failed: " + ex);
            StatusText.Text = ex.Message;
            _connected = false;
        }
    }

    private void OnStatus(string status)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            // Status text is only updated while disconnected, because the panel that holds it is
            // hidden once connected.
            if (!_connected) StatusText.Text = status;
        });
    }

    private async void OnFrame(byte[] jpeg)
    {
        // Sets the flag to 1 only if it was 0; when another frame is still decoding, this one is
        // dropped.
        if (Interlocked.CompareExchange(ref _decoding, 1, 0) != 0) return;
        // Payloads under four bytes are dropped at once, and the flag is cleared so the next frame
        // can decode.
        if (jpeg.Length < 4) { Interlocked.Exchange(ref _decoding, 0); return; }
        try
        {
            var bitmap = await DecodeAsync(jpeg);
            // A frame that failed to decode returns here, and the finally block still clears the
            // flag.
            if (bitmap == null) return;
            // Showing the frame is only posted here, so the flag clears before it appears and the
            // next decode may overlap this display.
            DispatcherQueue.TryEnqueue(async () =>
            {
                var source = new SoftwareBitmapSource();
                await source.SetBitmapAsync(bitmap);
                // The source keeps its own copy of the pixels, so the decoded bitmap is released
                // now, and the source it replaces once it is off the screen.
                bitmap.Dispose();
                var shown = FrameImage.Source as SoftwareBitmapSource;
                FrameImage.Source = source;
                shown?.Dispose();
                _displayed++;
            });
        }
        finally
        {
            Interlocked.Exchange(ref _decoding, 0);
        }
    }

    private static async Task<SoftwareBitmap?> DecodeAsync(byte[] jpeg)
    {
        // A frame that fails to decode is dropped; the next one replaces it.
        try
        {
            // The bytes are copied into an in-memory stream because BitmapDecoder reads from a
            // random-access stream.
            using var stream = new InMemoryRandomAccessStream();
            using (var writer = new DataWriter(stream))
            {
                writer.WriteBytes(jpeg);
                await writer.StoreAsync();
                // Detaching keeps the stream open when the writer is disposed; the seek then
                // rewinds past the written bytes.
                writer.DetachStream();
            }
            stream.Seek(0);
            var decoder = await BitmapDecoder.CreateAsync(stream);
            // SoftwareBitmapSource accepts only Bgra8 with premultiplied or no alpha, so frames
            // are converted to that format here.
            return await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        }
        catch
        {
            return null;
        }
    }

    private void OnCursor(double x, double y, bool visible)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            // Before layout has run the image size is zero, so 800 by 600 stands in for
            // positioning.
            var w = FrameImage.ActualWidth > 0 ? FrameImage.ActualWidth : 800;
            var h = FrameImage.ActualHeight > 0 ? FrameImage.ActualHeight : 600;
            // Less the dot's size, so a coordinate of 1 puts its far edge at the image edge. For
            // example, a width of 800 gives a left of 786 for the 14-pixel dot.
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(CursorDot, Math.Clamp(x, 0, 1) * (w - CursorDot.Width));
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(CursorDot, Math.Clamp(y, 0, 1) * (h - CursorDot.Height));
            // A hidden remote cursor is dimmed rather than removed, so its last position stays
            // visible.
            CursorDot.Opacity = visible ? 1.0 : 0.3;
            CursorDot.Visibility = Visibility.Visible;
        });
    }

    /// <summary>
    /// Maps the pointer into the 0 to 1 range over the image; for example, a point at 400,300 on an
    /// 800 by 600 image gives (0.5, 0.5), and points outside are clamped.
    /// </summary>
    private (double X, double Y) Normalised(PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(FrameImage);
        // A floor of 1 avoids dividing by zero before the image is laid out.
        var w = Math.Max(FrameImage.ActualWidth, 1);
        var h = Math.Max(FrameImage.ActualHeight, 1);
        return (Math.Clamp(point.Position.X / w, 0, 1), Math.Clamp(point.Position.Y / h, 0, 1));
    }

    private async void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        var (x, y) = Normalised(e);
        await _client.SendInputAsync(InputProtocol.Point("move", x, y));
    }

    private async void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Focusing the image lets later key and character events reach the handlers below.
        FrameImage.Focus(FocusState.Programmatic);
        var (x, y) = Normalised(e);
        await _client.SendInputAsync(InputProtocol.Point("down", x, y));
    }

    private async void OnPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        var (x, y) = Normalised(e);
        await _client.SendInputAsync(InputProtocol.Point("up", x, y));
    }

    private async void OnPointerWheel(object sender, PointerRoutedEventArgs e)
    {
        if (!_connected) return;
        var delta = e.GetCurrentPoint(FrameImage).Properties.MouseWheelDelta;
        // The wheel event is marked handled even when the delta is zero, and before the send
        // awaits, while the event is still routing.
        e.Handled = true;
        if (delta != 0) await _client.SendInputAsync(InputProtocol.Scroll(delta));
    }

    private async void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (!_connected) return;
        // Keys with no mapping stay unhandled, so they keep routing as normal.
        if (!InputProtocol.TryPress((uint)e.Key, out var message)) return;
        e.Handled = true;
        await _client.SendInputAsync(message);
    }

    private async void OnCharacterReceived(Microsoft.UI.Xaml.UIElement sender, Microsoft.UI.Xaml.Input.CharacterReceivedRoutedEventArgs e)
    {
        // Null characters are ignored; every other character is sent as a one-character text
        // message.
        if (!_connected || e.Character == '\0') return;
        e.Handled = true;
        await _client.SendInputAsync(InputProtocol.Text(e.Character.ToString()));
    }
}
