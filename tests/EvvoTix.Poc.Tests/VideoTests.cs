/*
 * Drives the native capture, encode and view path end to end over a peer pair. A host streamer
 * sends frames to one or more host channels, and each viewer channel feeds a native viewer whose
 * stats the tests poll. A fault hook exported by the native library makes capture lose access or
 * makes the hardware encoder report busy. The tests then watch the streamer recover, resume with a
 * keyframe and fall back to software.
 */
using System.Runtime.InteropServices;
using EvvoTix.Poc.Session;

namespace EvvoTix.Poc.Tests;

public class VideoTests
{
    /// <summary>The viewer as the app joins it: each video frame of the channel goes to the native viewer.</summary>
    sealed unsafe class NativeViewer : IDisposable
    {
        /// <summary>
        /// Native viewer handle. Dispose sets it to zero under the lock that submits take, so a
        /// frame arriving late is dropped instead of being sent to a stopped viewer.
        /// </summary>
        private nint _v;
        public int Keyframes;
        public NativeViewer(PeerChannel ch)
        {
            // StructSize is filled in before the call, as the native API reads a sized struct.
            var o = new ViewerOptions { StructSize = 16 };
            Assert.Equal(Native.RD_OK, Native.ViewerStart(in o, out _v));
            ch.Video += (id, _, key, _, data) =>
            {
                lock (this)
                {
                    if (_v == 0) return;
                    if (key) Keyframes++;
                    // fixed pins the frame bytes for the native call, and the key flag is passed
                    // as 1 or 0.
                    fixed (byte* p = data.Span) Native.ViewerSubmit(_v, p, (uint)data.Length, id, key ? 1u : 0u);
                }
            };
        }
        public ViewerStats Stats()
        {
            var s = new ViewerStats { StructSize = 88 };
            lock (this) Native.ViewerGetStats(_v, ref s);
            return s;
        }
        public void Dispose()
        {
            lock (this) { Native.ViewerStop(_v); _v = 0; }
        }
    }

    /// <summary>The stand-in's own fault hook (stubs/rdpoc): 1 = captures lose access once, 2/3 = hardware busy on/off.</summary>
    static unsafe void Inject(int kind)
    {
        // The native library is loaded before its export is looked up.
        Native.EnsureLoaded();
        var lib = NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "rdpoc.dll"));
        ((delegate* unmanaged<int, void>)NativeLibrary.GetExport(lib, "rd_stub_inject"))(kind);
    }

    static async Task Until(Func<bool> done, int seconds = 20)
    {
        // The loop polls every 25 ms, which is 40 tries a second, so 20 seconds gives 800 tries.
        // The final assert makes a timeout fail the test.
        for (int i = 0; i < seconds * 40 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }

    [Fact]
    public async Task A_host_streams_to_two_viewers_keyframe_first_and_on_request()
    {
        Assert.Null(Native.CheckVersion());
        await using var p = await new PeerPair().OpenAsync();
        var (viewer2Me, viewer2Cfg) = await p.Server.EnrollAsync("VIEW-2", "viewer");
        // The second viewer gets the full role and all permits on the host, so its session can
        // open.
        p.Server.Server.Access.SetRole(viewer2Cfg.DeviceId, AccessRole.Full);
        p.Server.Server.Access.SetPermits(viewer2Cfg.DeviceId, p.HostClient.DeviceId, AccessPerm.All);
        await using var viewer2 = await ServerClient.ConnectAsync(viewer2Cfg, viewer2Me, default);
        var (host2, v2) = await p.SessionAsync(viewer2, viewer2Me);

        // One streamer feeds both host channels through the fan-out.
        var fan = new VideoFanOut();
        fan.Add(p.Host);
        fan.Add(host2);
        using var screen1 = new NativeViewer(p.Viewer);
        using var screen2 = new NativeViewer(v2);
        using var streamer = new HostStreamer(fan, p.Server.Log, kbps: 2000);
        streamer.Start();
        await Until(() => screen1.Stats().FramesPresented >= 10 && screen2.Stats().FramesPresented >= 10);
        var s = screen1.Stats();
        // The first viewer must show no dropped frames, a 1920x1080 size and no pending keyframe
        // request.
        Assert.Equal((0ul, 1920u, 1080u, 0u), (s.FramesDropped, s.VideoWidth, s.VideoHeight, s.NeedKeyframe));
        Assert.Equal(@"\\.\DISPLAY1", streamer.Display.Current!.DeviceName);

        int keys = screen1.Keyframes;
        // A keyframe request from the viewer should bring another keyframe from the host.
        await p.Viewer.RequestKeyframeAsync(default);
        await Until(() => screen1.Keyframes > keys);
        Assert.Null(streamer.Error);
    }

    [Fact]
    public async Task A_lost_capture_is_recreated_and_resumes_with_a_keyframe()
    {
        await using var p = await new PeerPair().OpenAsync();
        using var screen = new NativeViewer(p.Viewer);
        using var streamer = new HostStreamer(p.Host, p.Server.Log, followInputDesktop: true);
        streamer.Start();
        await Until(() => screen.Stats().FramesPresented >= 5);
        int keys = screen.Keyframes;
        Inject(1);
        // Fault 1 makes capture lose access once. Exactly one recovery and a new keyframe are
        // expected, then further frames, and log lines for the lost and recreated capture naming
        // the Default desktop.
        await Until(() => streamer.Recoveries == 1 && screen.Keyframes > keys);
        long presented = (long)screen.Stats().FramesPresented;
        await Until(() => (long)screen.Stats().FramesPresented > presented + 5);
        var log = File.ReadAllLines(p.Server.Log.FilePath);
        Assert.Contains(log, l => l.Contains("capture.lost") && l.Contains("Default"));
        Assert.Contains(log, l => l.Contains("capture.recreated") && l.Contains("Default"));
    }

    [Fact]
    public async Task A_busy_hardware_encoder_is_replaced_by_software()
    {
        await using var p = await new PeerPair().OpenAsync();
        using var screen = new NativeViewer(p.Viewer);
        using var streamer = new HostStreamer(p.Host, p.Server.Log, preferHardware: true);
        streamer.Start();
        await Until(() => streamer.Hardware && screen.Stats().FramesPresented >= 3);
        try
        {
            Inject(2);
            // The finally block injects 3, which turns the busy state back off even if the wait
            // fails.
            await Until(() => streamer.FallbackReason is not null);
        }
        finally { Inject(3); }
        // The fallback reason carries a busy percentage, expected to be between 30 and 100.
        Assert.InRange(int.Parse(System.Text.RegularExpressions.Regex.Match(streamer.FallbackReason!, @"^donanım kodlayıcı %(\d+) meşgul$").Groups[1].Value), 30, 100);
        await Until(() => !streamer.Hardware && streamer.EncoderName.Contains("software"));
        long presented = (long)screen.Stats().FramesPresented;
        await Until(() => (long)screen.Stats().FramesPresented > presented);
    }
}
