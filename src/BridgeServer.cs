/*
 * Plays on 16 JACK output ports what the web app streams over one WebSocket session on loopback port
 * 7373: its sample rate as text, then messages of interleaved float32 frames of 16 channels, which
 * are resampled linearly to JACK's rate into a ring that the process callback drains.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using static System.Runtime.InteropServices.CallingConvention;

namespace Phototon;

/// <summary>
/// Each instance owns one JACK client with 16 output ports and one loopback listener. Start must
/// run before anything else, and DisposeAsync undoes it. The ring, resampler and counters are
/// shared between the WebSocket task and JACK's process thread, so every access to them takes the
/// lock on ring.
/// </summary>
internal sealed class BridgeServer(string library)
{
    /// <summary>
    /// Capacity counts frames, not floats: the ring stores Capacity × Channels samples,
    /// frame-interleaved. At 48000 Hz, 32768 frames are about 0.68 s of audio.
    /// </summary>
    public const int Port = 7373, Channels = 16, Capacity = 32768;
    [UnmanagedFunctionPointer(Cdecl)] delegate IntPtr ClientOpen(string name, int options, out int status);
    [UnmanagedFunctionPointer(Cdecl)] delegate IntPtr PortRegister(IntPtr client, string name, string type, UIntPtr flags, UIntPtr bufferSize);
    [UnmanagedFunctionPointer(Cdecl)] delegate int SetCallback(IntPtr client, Delegate callback, IntPtr arg);
    // jack_activate(client) and the like, and the xrun callback(arg).
    [UnmanagedFunctionPointer(Cdecl)] delegate int Call(IntPtr pointer);
    [UnmanagedFunctionPointer(Cdecl)] delegate IntPtr GetBuffer(IntPtr port, uint nframes);
    [UnmanagedFunctionPointer(Cdecl)] delegate int ProcessCallback(uint nframes, IntPtr arg);
    [DllImport("kernel32")] static extern IntPtr LoadLibrary(string path);
    [DllImport("kernel32")] static extern IntPtr GetProcAddress(IntPtr module, string name);
    [DllImport("libdl.so.2")] static extern IntPtr dlopen(string path, int flags);
    [DllImport("libdl.so.2")] static extern IntPtr dlsym(IntPtr handle, string name);
    /// <summary>
    /// This picks kernel32 or libdl for loading the library and resolving its symbols, in both
    /// Start and Function.
    /// </summary>
    static readonly bool Windows = Environment.OSVersion.Platform == PlatformID.Win32NT;

    /// <summary>
    /// handle is the loaded module and client the JACK client. Both stay zero until Start gets that
    /// far, so DisposeAsync closes a client only if one was opened.
    /// </summary>
    IntPtr handle, client;
    readonly IntPtr[] ports = new IntPtr[Channels];
    /// <summary>
    /// jack_port_get_buffer is resolved once in Start, so Process does not look up a symbol on
    /// every cycle.
    /// </summary>
    GetBuffer? getBuffer;
    // The callbacks stay referenced while the JACK client may call them.
    ProcessCallback? process;
    Call? xrun;
    TcpListener? listener;
    TcpClient? session;
    Task? loop;
    /// <summary>
    /// The JACK rate is read once in Start and sets the resampling step for every session.
    /// </summary>
    uint outputRate;
    // The ring holds count frames from head on; position and last carry the resampler on.
    readonly float[] ring = new float[Capacity * Channels], last = new float[Channels];
    /// <summary>
    /// Read replaces peaks rather than clearing it, so the array it returned is no longer written.
    /// scratch grows only when JACK asks for more frames than before.
    /// </summary>
    float[] peaks = new float[Channels], scratch = [];
    /// <summary>
    /// head is a frame index into the ring, and count stays between 0 and Capacity.
    /// </summary>
    int head, count;
    double position;
    /// <summary>
    /// underruns and overflows change under the ring lock. xruns changes in JACK's xrun callback,
    /// which takes no lock, so it uses Interlocked.
    /// </summary>
    long underruns, overflows, xruns;

    /// <summary>
    /// Set by a session's text message, and back to 0 when that session ends.
    /// </summary>
    public int SourceRate { get; private set; }
    public string Status => SourceRate > 0 ? $"SESSION CONNECTED / {SourceRate} HZ" : $"WAITING FOR PHOTOTON™ ON PORT {Port}";

    /// <summary>
    /// The steps run in order: load the library, open the client, register ports, read the rate,
    /// set the callbacks, activate, then listen. A failure throws a message for the UI and can
    /// leave the client open; DisposeAsync closes it.
    /// </summary>
    public void Start()
    {
        handle = Windows ? LoadLibrary(library) : dlopen(library, 2);
        if (handle == IntPtr.Zero) throw new Exception("JACK LIBRARY COULD NOT BE LOADED");
        getBuffer = Function<GetBuffer>("jack_port_get_buffer");
        client = Function<ClientOpen>("jack_client_open")("Phototon Bridge", 1, out _);
        if (client == IntPtr.Zero) throw new Exception("JACK SERVER IS NOT RUNNING");
        var register = Function<PortRegister>("jack_port_register");
        for (int c = 0; c < Channels; c++)
            if ((ports[c] = register(client, $"out_{c + 1}", "32 bit float mono audio", (UIntPtr)2, UIntPtr.Zero)) == IntPtr.Zero)
                throw new Exception("JACK PORTS COULD NOT BE REGISTERED");
        outputRate = (uint)Function<Call>("jack_get_sample_rate")(client);
        // The delegates are stored in fields before JACK receives them, so the garbage collector
        // cannot reclaim them while JACK can still call them.
        process = Process; xrun = _ => { Interlocked.Increment(ref xruns); return 0; };
        if (Function<SetCallback>("jack_set_process_callback")(client, process, IntPtr.Zero) != 0 ||
            Function<SetCallback>("jack_set_xrun_callback")(client, xrun, IntPtr.Zero) != 0 || Function<Call>("jack_activate")(client) != 0)
            throw new Exception("JACK CLIENT COULD NOT BE ACTIVATED");
        listener = new TcpListener(IPAddress.Loopback, Port);
        // Any failure to bind is reported as the port being in use.
        try { listener.Start(); } catch { throw new Exception($"PORT {Port} IS IN USE"); }
        loop = Task.Run(Listen);
    }

    /// <summary>
    /// Resolves a symbol on each call and throws with the missing name in upper case.
    /// </summary>
    T Function<T>(string name)
    {
        var pointer = Windows ? GetProcAddress(handle, name) : dlsym(handle, name);
        if (pointer == IntPtr.Zero) throw new Exception($"JACK LIBRARY LACKS {name.ToUpperInvariant()}");
        return Marshal.GetDelegateForFunctionPointer<T>(pointer);
    }

    // One connection at a time, until the listener stops; a failed session just ends.
    async Task Listen()
    {
        while (true)
        {
            // Accept fails once DisposeAsync stops the listener, and that ends the loop.
            try { session = await listener!.AcceptTcpClientAsync(); } catch { return; }
            // A malformed handshake, a bad rate or a dropped connection ends only this session.
            // The finally block resets SourceRate, so Read returns null and Status shows waiting
            // again.
            try { await Serve(session.GetStream()); } catch { }
            finally { session.Close(); SourceRate = 0; }
        }
    }

    /// <summary>
    /// The HTTP upgrade is done by hand. Bytes are read one at a time as chars until the blank
    /// line; if the stream ends first, Serve returns.
    /// </summary>
    async Task Serve(NetworkStream stream)
    {
        var request = "";
        for (int b; !request.EndsWith("\r\n\r\n"); request += (char)b)
            if ((b = stream.ReadByte()) < 0) return;
        // 18 is the length of "Sec-WebSocket-Key:". If the header is missing, First throws.
        // Appending the RFC 6455 GUID and taking the SHA-1 in base64 gives the Accept value.
        var key = request.Split('\n').First(l => l.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase)).Substring(18).Trim() + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        using (var sha = SHA1.Create()) key = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key)));
        var reply = Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {key}\r\n\r\n");
        await stream.WriteAsync(reply, 0, reply.Length);
        using var socket = WebSocketProtocol.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
        // Only the resampler state resets for a new session; frames still queued from an earlier
        // session stay in the ring.
        lock (ring) { position = 0; Array.Clear(last, 0, Channels); }
        // Fragments collect here until EndOfMessage.
        var message = new MemoryStream();
        var buffer = new byte[65536];
        while (true)
        {
            var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close) return;
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            // int.Parse throws on a non-numeric rate, ending the session. Binary messages before
            // any rate are dropped.
            if (result.MessageType == WebSocketMessageType.Text) SourceRate = int.Parse(Encoding.UTF8.GetString(message.ToArray()));
            else if (SourceRate > 0) Queue(message.ToArray());
            message.SetLength(0);
        }
    }

    // Each output frame interpolates the input frames around position, which counts from the
    // message's first frame (-1 is the last frame of the message before).
    void Queue(byte[] data)
    {
        // Trailing bytes that do not fill a whole 64-byte frame are ignored.
        int frames = data.Length / (4 * Channels);
        var input = new float[frames * Channels];
        Buffer.BlockCopy(data, 0, input, 0, input.Length * 4);
        // For example, 24000 → 48000 Hz gives a step of 0.5. A 12000-frame message then yields
        // outputs at 0, 0.5 … 11998.5, which is 23998 frames, and position ends at 11999 − 12000 =
        // −1.
        double step = (double)SourceRate / outputRate;
        bool cut = false;
        lock (ring)
        {
            // The loop stops at frames − 1 so that i + 1 stays inside this message.
            for (; position < frames - 1; position += step)
            {
                // When the ring is full, position still advances, so dropped frames are skipped
                // rather than delayed. A message that overflows adds only one to overflows.
                if (count == Capacity) { cut = true; continue; }
                int i = (int)Math.Floor(position), at = (head + count++) % Capacity * Channels;
                for (int c = 0; c < Channels; c++)
                {
                    float a = i < 0 ? last[c] : input[i * Channels + c];
                    ring[at + c] = a + (input[(i + 1) * Channels + c] - a) * (float)(position - i);
                }
            }
            // position never falls below −1, so for an empty message the loop did not run;
            // returning here keeps position and last as they were.
            if (frames == 0) return;
            position -= frames;
            Array.Copy(input, (frames - 1) * Channels, last, 0, Channels);
            if (cut) overflows++;
        }
    }

    /// <summary>
    /// This runs on JACK's thread. Each port gets the queued frames, then silence for the rest of
    /// the cycle. The peaks include that silence, which is zero. head advances only after all 16
    /// channels have read the same frames.
    /// </summary>
    int Process(uint nframes, IntPtr arg)
    {
        int n = (int)nframes;
        if (scratch.Length < n) scratch = new float[n];
        lock (ring)
        {
            int available = Math.Min(n, count);
            // Running short counts as an underrun only while a session has told its rate.
            if (available < n && SourceRate > 0) underruns++;
            for (int c = 0; c < Channels; c++)
            {
                for (int f = 0; f < n; f++)
                    peaks[c] = Math.Max(peaks[c], Math.Abs(scratch[f] = f < available ? ring[(head + f) % Capacity * Channels + c] : 0));
                Marshal.Copy(scratch, 0, getBuffer!(ports[c], nframes), n);
            }
            head = (head + available) % Capacity; count -= available;
        }
        return 0;
    }

    // Null until a session has told its rate; the peaks are those since the last Read.
    public BridgeReading? Read()
    {
        lock (ring)
        {
            if (SourceRate == 0) return null;
            var value = new BridgeReading { Peaks = peaks, OutputRate = outputRate, Queued = count, Underruns = underruns, Overflows = overflows, Xruns = xruns };
            peaks = new float[Channels];
            return value;
        }
    }

    /// <summary>
    /// Stopping the listener and closing the session end the accept and receive calls, so loop
    /// completes before the client is deactivated. The call is harmless after a Start that failed
    /// early.
    /// </summary>
    public async Task DisposeAsync()
    {
        listener?.Stop(); session?.Close();
        if (loop != null) await loop;
        if (client != IntPtr.Zero) { Function<Call>("jack_deactivate")(client); Function<Call>("jack_client_close")(client); client = IntPtr.Zero; }
    }
}

/// <summary>
/// A snapshot from Read: the peaks since the previous Read, with cumulative counters.
/// </summary>
internal sealed class BridgeReading
{
    public float[] Peaks = [];
    public uint OutputRate;
    public int Queued;
    public long Underruns, Overflows, Xruns;
}
