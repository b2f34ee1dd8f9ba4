// Needs what .ci/run starts: an X display and a JACK dummy server at 48000 Hz.
using Phototon;
using PhototonWindows;
using System.Drawing;
using System.Net.WebSockets;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class BridgeTests
{
    /// <summary>
    /// Each test runs in a new temporary directory, so relative files such as JACK2 and the smoke
    /// image land there. The Windows Forms context makes awaits continue on this thread, where
    /// Until pumps messages.
    /// </summary>
    public BridgeTests()
    {
        Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
    }

    /// <summary>
    /// Polls for about 5 s at most and does not fail by itself; the asserts after it do.
    /// </summary>
    static void Until(Func<bool> done) { for (int i = 0; i < 500 && !done(); i++) { Application.DoEvents(); Thread.Sleep(10); } }

    /// <summary>
    /// GetResult rethrows the task's exception, if there was one.
    /// </summary>
    static void Wait(Task task) { Until(() => task.IsCompleted); task.GetAwaiter().GetResult(); }
    static void Send(ClientWebSocket socket, byte[] data, WebSocketMessageType type = WebSocketMessageType.Binary) =>
        Wait(socket.SendAsync(new(data), type, true, CancellationToken.None));

    // A session at rate that sends frames in one message, channel c at level (c + 1) / 20.
    static ClientWebSocket Session(int rate, int frames = 0)
    {
        var socket = new ClientWebSocket();
        Wait(socket.ConnectAsync(new Uri($"ws://127.0.0.1:{BridgeServer.Port}/"), CancellationToken.None));
        Send(socket, Encoding.ASCII.GetBytes($"{rate}"), WebSocketMessageType.Text);
        // Sample i belongs to channel i % 16, so every frame carries the levels 0.05 … 0.8.
        if (frames > 0) Send(socket, Enumerable.Range(0, frames * 16).SelectMany(i => BitConverter.GetBytes((i % 16 + 1) / 20f)).ToArray());
        return socket;
    }

    static BridgeServer Started() { var server = new BridgeServer("libjack.so.0"); server.Start(); return server; }
    static BridgeForm Shown() { var form = new BridgeForm(); form.Show(); return form; }

    static Button Button(Form form, string text) => form.Controls.OfType<Button>().First(b => b.Text == text);
    static string Line(Form form, int top) => form.Controls.OfType<Label>().First(l => l.Top == top).Text;

    [Fact]
    public void Session_frames_reach_jack_resampled_with_their_peaks()
    {
        // The 12000 frames resample to 23998, so waiting for more than 12000 queued frames shows
        // the message was resampled rather than copied. Each poll resets the peaks, so the sleep
        // lets later cycles refill them. Constant inputs interpolate to the same levels.
        var server = Started();
        Assert.Null(server.Read());
        using (Session(24000, 12000))
        {
            Until(() => server.Read()?.Queued > 12000);
            Thread.Sleep(50);
            var value = server.Read()!;
            Assert.Equal(Enumerable.Range(1, 16).Select(c => c / 20f), value.Peaks);
            Assert.Equal((24000, 48000u), (server.SourceRate, value.OutputRate));
            Assert.InRange(value.Queued, 12001, 24000);
        }
        Wait(server.DisposeAsync());
    }

    [Fact]
    public void An_empty_session_underruns_and_too_many_frames_overflow()
    {
        var server = Started();
        using (var socket = Session(48000))
        {
            // With a rate but no frames, every process cycle counts an underrun.
            Until(() => server.Read()?.Underruns > 0);
            // This sends Capacity + 4096 silent frames at step 1, more than the ring can hold, in
            // one message, so overflows goes up by exactly 1.
            Send(socket, new byte[(BridgeServer.Capacity + 4096) * 64]);
            Until(() => server.Read()?.Overflows > 0);
            Assert.Equal(1, server.Read()!.Overflows);
        }
        Wait(server.DisposeAsync());
    }

    [Fact]
    public void A_path_that_is_no_library_fails_to_start()
    {
        var server = new BridgeServer("no-such-library.so");
        // Loading fails before a client or listener exists, and DisposeAsync must still complete.
        Assert.Equal("JACK LIBRARY COULD NOT BE LOADED", Assert.Throws<Exception>(server.Start).Message);
        Wait(server.DisposeAsync());
    }

    [Fact]
    public void Smoke_test_saves_the_window_and_returns()
    {
        // The entry point is expected to write windows-ui-smoke.png into the current directory,
        // with the size of a fresh form.
        typeof(BridgeForm).Assembly.EntryPoint.Invoke(null, [new[] { "--smoke-test" }]);
        using var image = new Bitmap("windows-ui-smoke.png");
        using var form = new BridgeForm();
        Assert.Equal(form.Size, image.Size);
    }

    [Fact]
    public void Start_without_a_jack_library_asks_for_one()
    {
        using var form = Shown();
        var start = Button(form, "START BRIDGE");
        start.PerformClick();
        // The new directory has no JACK2 copy of the library, unlike the last test, so the bridge
        // cannot start and the button keeps its text.
        Assert.Equal(("Install JACK2 x64, then LOCATE JACK.", "START BRIDGE"), (Line(form, 125), start.Text));
    }

    // Mono 6.8 never runs xdg-open: both launches fail here.
    [Fact]
    public void Open_and_setup_guide_ignore_a_failed_launch()
    {
        using var form = Shown();
        Button(form, "OPEN PHOTOTON™").PerformClick();
        Button(form, "SETUP GUIDE").PerformClick();
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "WINDOWS-SETUP.html")));
    }

    [Fact]
    public void Start_bridge_shows_the_session_stops_restarts_and_closes()
    {
        Directory.CreateDirectory("JACK2");
        // The system libjack is copied into the new directory under JACK2/libjack64.dll, the path
        // the form's start is expected to load.
        File.Copy(Directory.GetDirectories("/usr/lib").Select(d => Path.Combine(d, "libjack.so.0")).First(File.Exists), "JACK2/libjack64.dll");
        var form = Shown();
        var connect = Button(form, "START BRIDGE");
        connect.PerformClick();
        using (Session(44100, 22050))
        {
            // Row i shows the louder of channels 2i+1 and 2i+2, so its bar fills 192 * (2i + 2) / 20 pixels.
            int[] Rows() => form.Controls.OfType<Meter>().Select(meter =>
            {
                using var bar = new Bitmap(meter.Width, meter.Height);
                meter.DrawToBitmap(bar, new Rectangle(Point.Empty, bar.Size));
                // Bar pixels are those on row 9 with red 200. For example, row 0 shows 2/20, and
                // 192 × 0.1 rounds to 19.
                return Enumerable.Range(0, bar.Width).Count(x => bar.GetPixel(x, 9).R == 200);
            }).ToArray();
            Until(() => Rows()[7] > 0);
            Assert.Equal(Enumerable.Range(1, 8).Select(i => (int)Math.Round(192 * i / 10.0)), Rows());
            // This line shows the session rate and the JACK rate.
            Assert.StartsWith("44100 → 48000 HZ / ", Line(form, 530));
            connect.PerformClick();
            Until(() => connect.Text == "START BRIDGE");
            Assert.Equal("DISCONNECTED", Line(form, 125));
        }
        // A third click restarts the bridge. Closing the form must release port 7373, or the
        // Started call below cannot bind it.
        connect.PerformClick();
        Assert.Equal("STOP BRIDGE", connect.Text);
        form.Close();
        Until(() => form.IsDisposed);
        Wait(Started().DisposeAsync()); // the closed form's bridge no longer holds the port
    }
}
