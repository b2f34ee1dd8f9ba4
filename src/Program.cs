/*
 * Loads a chosen JACK client library into a BridgeServer, starts or stops it, and polls it every
 * 100 ms to drive eight level meters and a statistics line. Main either runs the window normally
 * or, with --smoke-test, renders it once to an image and exits. The form holds the only server
 * reference: the connect handler creates and disposes it, the timer only reads it, and the closing
 * handler disposes it before the window really closes. Meter controls just draw a clamped bar from
 * the level they are given.
 */
using Phototon;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;

namespace PhototonWindows;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // In smoke-test mode one DoEvents pass lets the shown form lay out, then its drawing is
        // saved as windows-ui-smoke.png in the working directory, so no message loop runs and no
        // bridge ever starts.
        if (args.Contains("--smoke-test"))
        {
            using var form = new BridgeForm();
            form.Show();
            Application.DoEvents();
            using var image = new Bitmap(form.Width, form.Height);
            form.DrawToBitmap(image, new Rectangle(0, 0, image.Width, image.Height));
            image.Save("windows-ui-smoke.png");
            return;
        }
        Application.Run(new BridgeForm());
    }
}

internal sealed class BridgeForm : Form
{
    internal static readonly Color Bg = Color.FromArgb(17, 17, 17), Fg = Color.FromArgb(200, 200, 196), Muted = Color.FromArgb(146, 146, 146);
    /// <summary>
    /// server is non-null only while a started bridge is running; quitting lets the closing handler
    /// tell its own second Close call apart from the user's.
    /// </summary>
    BridgeServer? server; string? dll; bool quitting;
    readonly System.Windows.Forms.Timer timer = new() { Interval = 100 };
    readonly Label status = new(), stats = new();
    readonly Button connect = new();
    readonly Meter[] meters = new Meter[8];

    public BridgeForm()
    {
        Text = "PHOTOTON™ BRIDGE / WINDOWS PREVIEW"; ClientSize = new(480, 690); MinimumSize = Size; BackColor = Bg; ForeColor = Fg;
        // Falls back to Consolas when DM Mono is not installed; the same family is reused for the
        // smaller footer font.
        string family = FontFamily.Families.Any(f => f.Name == "DM Mono") ? "DM Mono" : "Consolas";
        Font = new Font(family, 10f);
        // The wordmark is optional: if the embedded resource is missing, the form simply shows no
        // picture.
        using (var wordmark = typeof(BridgeForm).Assembly.GetManifestResourceStream("PhototonWordmark"))
            if (wordmark != null)
                using (var loaded = new Bitmap(wordmark))
                    Controls.Add(new PictureBox { Image = new Bitmap(loaded), SizeMode = PictureBoxSizeMode.Zoom, Location = new(24, 24), Size = new(210, 29) });
        AddLabel("™", 237, 24, Color.FromArgb(230, 230, 226)); AddLabel("BRIDGE", 24, 88, Fg);
        var version = new Label { Text = "V0.1 / AUDIO BRIDGE", ForeColor = Muted, BackColor = Bg, TextAlign = ContentAlignment.MiddleRight };
        version.SetBounds(232, 84, 224, 24); Controls.Add(version);
        AddLabel("VISUAL EVENT PROCESSOR / VEP-73", 24, 64);
        status.SetBounds(24, 125, 432, 36); status.ForeColor = Fg; status.Text = "SELECT JACK / START LISTENER"; Controls.Add(status);
        Button("LOCATE JACK", 24, 170, 180).Click += (_, _) =>
        {
            using var dialog = new OpenFileDialog
            {
                Filter = "JACK client library|libjack64.dll;libjack.dll", Title = "Choose the official 64-bit JACK client DLL"
            };
            if (dialog.ShowDialog() == DialogResult.OK) { dll = dialog.FileName; status.Text = "JACK LIBRARY SELECTED"; }
        };
        connect.SetBounds(216, 170, 240, 36); connect.Text = "START BRIDGE"; Style(connect); Controls.Add(connect);
        // The button stays disabled across the await so a second click cannot start or dispose a
        // server mid-transition; finally re-enables it on every path, and any exception message
        // lands in the status label.
        connect.Click += async (_, _) =>
        {
            connect.Enabled = false;
            try
            {
                if (server is not null)
                {
                    await server.DisposeAsync(); server = null; connect.Text = "START BRIDGE";
                    status.Text = "DISCONNECTED"; return;
                }
                // A path picked with LOCATE JACK wins; otherwise the Program Files search result
                // is cached in dll for later starts.
                dll ??= FindJack(); if (dll is null) throw new Exception("Install JACK2 x64, then LOCATE JACK.");
                server = new BridgeServer(dll);
                // If Start throws, the half-built server is disposed and cleared so the next click
                // starts fresh, then the error is rethrown to the status label.
                try { server.Start(); }
                catch { await server.DisposeAsync(); server = null; throw; }
                connect.Text = "STOP BRIDGE";
            }
            catch (Exception error) { status.Text = error.Message; }
            finally { connect.Enabled = true; }
        };
        string[] names = ["01 IMPULSE", "02 PULSE", "03 SINE", "04 NOISE", "05 SUB", "06 RESONANCE", "07 FRAGMENT", "M  MASTER"];
        for (int i = 0; i < 8; i++)
        {
            AddLabel(names[i], 36, 230 + i * 36, Fg);
            // Each row stands for a stereo pair of channels: row 0 shows 1/2, row 7 shows 15/16.
            AddLabel($"{i * 2 + 1}/{i * 2 + 2}", 180, 230 + i * 36);
            meters[i] = new Meter(); meters[i].SetBounds(252, 233 + i * 36, 192, 18); Controls.Add(meters[i]);
        }
        stats.SetBounds(24, 530, 432, 50); stats.ForeColor = Muted; Controls.Add(stats);
        Button("OPEN PHOTOTON™", 24, 590, 204).Click += (_, _) => Open("https://phototon.example/?bridge=1");
        Button("SETUP GUIDE", 240, 590, 216).Click += (_, _) => Open(Path.Combine(AppContext.BaseDirectory, "WINDOWS-SETUP.html"));
        var footer = new Label { Text = "PHOTOTON™ BY PELDAVIK / © 2026 DRADEDEX LLC\nMADE IN CALIFORNIA / ALL RIGHTS RESERVED", ForeColor = Muted, BackColor = Bg, Font = new Font(family, 9) };
        footer.SetBounds(24, 644, 432, 34); Controls.Add(footer);
        timer.Tick += (_, _) =>
        {
            if (server is not null) status.Text = server.Status; var value = server?.Read();
            // A meter shows the louder of its pair, so row 2 takes the larger of Peaks[4] and
            // Peaks[5]; when Read returns null every meter drops to zero.
            for (int i = 0; i < 8; ++i) meters[i].Level = value is null ? 0 : Math.Max(value.Peaks[i * 2], value.Peaks[i * 2 + 1]);
            stats.Text = value is null ? "JACK / NO ACTIVE AUDIO SESSION" :
                $"{server.SourceRate} → {value.OutputRate} HZ / {value.Queued} FR\nUNDERRUN {value.Underruns} / OVERFLOW {value.Overflows} / XRUN {value.Xruns}";
        };
        timer.Start(); FormClosing += CloseBridge;
    }

    /// <summary>
    /// Shell execute lets Windows choose the handler for a URL or an HTML file; any launch failure
    /// is ignored.
    /// </summary>
    static void Open(string path) { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); } catch { } }

    /// <summary>
    /// Tries JACK2 before JACK, the folder root before bin and lib, and libjack64.dll before
    /// libjack.dll, returning the first file that exists, or null when none does.
    /// </summary>
    static string? FindJack()
    {
        var programs = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        foreach (var vendor in new[] { "JACK2", "JACK" })
            foreach (var sub in new[] { "", "bin", "lib" })
                foreach (var name in new[] { "libjack64.dll", "libjack.dll" })
                {
                    string candidate = Path.Combine(programs, vendor, sub, name);
                    if (File.Exists(candidate)) return candidate;
                }
        return null;
    }
    void AddLabel(string text, int x, int y, Color? ink = null) => Controls.Add(new Label { Text = text, ForeColor = ink ?? Muted, BackColor = Bg, AutoSize = true, Location = new(x, y) });
    Button Button(string text, int x, int y, int w) { var b = new Button { Text = text }; b.SetBounds(x, y, w, 36); Style(b); Controls.Add(b); return b; }
    static void Style(Button b) { b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderColor = Fg; b.BackColor = Bg; b.ForeColor = Fg; b.TabStop = true; }
    /// <summary>
    /// The first close is cancelled so the async dispose can finish with the timer stopped and the
    /// form disabled; quitting is then set and the second Close passes straight through.
    /// </summary>
    async void CloseBridge(object? sender, FormClosingEventArgs e)
    {
        if (quitting) return; e.Cancel = true; timer.Stop(); Enabled = false;
        if (server is not null) await server.DisposeAsync(); quitting = true; Close();
    }
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        e.Graphics.Clear(Bg);
        using var grid = new Pen(Color.FromArgb(33, Fg));
        // Draws a faint dot every 12 pixels over the whole form, then the rack frame around the
        // meters, 288 pixels tall for eight rows, with a divider every 36 pixels.
        for (int y = 0; y < Height; y += 12) for (int x = 0; x < Width; x += 12) e.Graphics.DrawRectangle(grid, x, y, .5f, .5f);
        using var rack = new Pen(Color.FromArgb(88, 88, 88));
        e.Graphics.DrawRectangle(rack, 24, 218, 432, 288);
        for (int i = 1; i < 8; i++) e.Graphics.DrawLine(rack, 24, 218 + i * 36, 456, 218 + i * 36);
    }
}

/// <summary>
/// Paints a dark track, then fills from the left in proportion to the level clamped to 0..1, so a
/// level of 0.5 on a 192-pixel meter fills 96 pixels. Each set of Level repaints, and double
/// buffering keeps the 100 ms refresh from flickering.
/// </summary>
internal sealed class Meter : Control
{
    public float Level { set { level = value; Invalidate(); } }
    float level;
    public Meter() => DoubleBuffered = true;
    protected override void OnPaint(PaintEventArgs e) { e.Graphics.Clear(Color.FromArgb(36, 36, 36)); using var fill = new SolidBrush(BridgeForm.Fg); e.Graphics.FillRectangle(fill, 0, 0, Width * Math.Min(Math.Max(level, 0), 1), Height); }
}
