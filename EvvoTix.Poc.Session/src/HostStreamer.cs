using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace EvvoTix.Poc.Session;

/// <summary>Host ekran akışı (Windows Graphics Capture → H.264).</summary>
public sealed class HostStreamer : IHostStreamer, IDisposable
{
    public bool Hardware { get; private set; }
    public bool GpuInput { get; private set; }
    public int Width { get; private set; }
    public int Height { get; private set; }
    /// <summary>Time-paced delivery: at most this many frames are encoded per second (5–60).</summary>
    public int MaxFps { get; }
    /// <summary>Build fingerprint so the log proves which DLL is loaded (assembly timestamp is reset by git).</summary>
    public static string Build =>
        typeof(HostStreamer).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion ?? "?";
    /// <summary>Toggle the mouse-pointer overlay on the captured stream, so the viewer's own cursor can be
    /// drawn locally. Re-applies the capture pipeline on the next loop pass (the only safe point — capture
    /// is single-threaded).</summary>
    public bool ShowCursor { get => Volatile.Read(in _showCursor); set { Volatile.Write(ref _showCursor, value); Volatile.Write(ref _cursorDirty, true); } }
    /// <summary>The display currently being served. Its current target is only ever replaced from the
    /// capture thread.</summary>
    public DisplayTarget Display => _display;
    public string EncoderName { get; private set; } = "";
    /// <summary>
    /// Starts true, so the very first encoded frame is a keyframe.
    /// </summary>
    private volatile bool _forceKey = true;
    private bool _showCursor = true;
    private readonly object _statGate = new();
    private readonly List<double> _encodeMs = new();

    private readonly IVideoSink _ch;
    private readonly FrameIds? _ids;
    private readonly DiagLog _log;
    private readonly uint _kbps;
    private bool _preferHw;
    private readonly Thread _thread;
    private volatile bool _stop;
    private int _inFlight;
    /// <summary>Frames re-encoded on an idle poll because an earlier frame had been skipped. Diagnostic only.</summary>
    public long FramesResent;
    /// <summary>Captured frames skipped to honour the configured encoder fps budget.</summary>
    public long FramesRateLimited;
    private readonly long _minFrameUs;
    private long _lastEncodeUs;
    private bool _cursorDirty;
    // Counters — updated with Interlocked from the capture thread and the send completions, read from
    // the owner thread (summary/stats). The encoder times list is kept under _statGate.
    public long FramesCaptured, FramesEncoded, FramesSent, FramesDroppedNetwork, FramesEncoderBusy, Keyframes;
    public long BytesSent, Recoveries;
    // Input-desktop following (skipped in the privileged service: its own thread already runs on
    // Winlogon/Default there and switches with its agent, letting a second Follower fight it).
    private readonly bool _followInputDesktop;
    private readonly Func<bool>? _suspended;
    private readonly DisplayTarget _display;
    private InputDesktop.Follower? _desk;

    public HostStreamer(IVideoSink ch, DiagLog log, uint kbps = 8000, bool preferHardware = true, FrameIds? ids = null,
        bool followInputDesktop = false, Func<bool>? suspended = null, DisplayTarget? display = null,
        StreamProfile? profile = null)
    {
        profile ??= StreamProfile.Standard;
        MaxFps = Math.Clamp(profile.MaxFps, 5, 60);
        // Worked example: MaxFps 30 gives 1_000_000 / 30 = 33_333 µs between encodes. The clamp
        // keeps the divisor at 5 or more, so it is never zero.
        _minFrameUs = 1_000_000L / MaxFps;
        // The effective bitrate is the lower of the requested value and the profile's cap.
        // Example: 8000 requested with a 4000 profile gives 4000.
        kbps = Math.Min(kbps, profile.Kbps);
        _display = display ?? new DisplayTarget(null);
        _ch = ch; _ids = ids; _log = log; _kbps = kbps; _followInputDesktop = followInputDesktop;
        _suspended = suspended;
        // Setting the environment variable to "1" forces software encoding regardless of
        // preferHardware.
        _preferHw = preferHardware && Environment.GetEnvironmentVariable("RDPOC_FORCE_SW") != "1";
        // Raised from the sink's side. The volatile flag is picked up on the capture thread's next
        // encode.
        ch.KeyframeRequested += () => _forceKey = true;
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "EvvoTix host video",
            Priority = profile.LowerPriority ? ThreadPriority.BelowNormal : ThreadPriority.Normal,
        };
    }

    public void Start() => _thread.Start();

    /// <summary>Drains the per-frame encoder times recorded since the last call (one stats cycle).</summary>
    public List<double> TakeEncodeTimes()
    {
        lock (_statGate)
        {
            // Copied under the lock, so the caller's list is never touched by the capture thread.
            var list = _encodeMs.ToList();
            _encodeMs.Clear();
            return list;
        }
    }

    private void Run()
    {
        nint cap = 0, enc = 0;
        // Initial 4 MiB output buffer. DrainEncoder grows its own copy when a frame is larger.
        byte[] buf = new byte[4 << 20];
        try
        {
            if (_followInputDesktop)
            {
                _desk = new InputDesktop.Follower();
                _log.Event("capture.desktop", ("thread", InputDesktop.ThreadDesktopName() ?? "?"), ("input", InputDesktop.InputDesktopName()));
                FollowDesktop();
            }
            // A waiting loop rather than a throw: session-0 startup and display switches
            // must be transient. Null means the session ended while waiting.
            if (WaitForDisplay() is not { } target) return;
            cap = OpenCapture(ref target);
            if (cap == 0) return;

            long statAt = Environment.TickCount64;
            bool pausedLogged = false;
            ulong frameId = 0;
            bool reencodeDue = false;
            var fallbackQueue = new Queue<bool>(); // true = busy
            while (!_stop && !_ch.IsClosed)
            {
                // Display arrangement changes do not invalidate the monitor handle itself.
                // Re-check the selected display every 2 s or when a change was requested;
                // a switch recreates capture and encoder.
                if (Environment.TickCount64 - statAt >= 2000 || _display.TakeChangeRequest())
                {
                    statAt = Environment.TickCount64;
                    if (SwitchDisplayIfNeeded(ref cap, ref enc))
                    {
                        // A successful switch restarts the loop with the new capture. A zero
                        // handle means the reopen was aborted by stop or a closed channel.
                        if (cap != 0)
                            continue;
                        return;
                    }
                }

                if (Volatile.Read(in _cursorDirty))
                {
                    // Cleared before the pipeline is applied, so a toggle that lands during the
                    // call is picked up on the next pass rather than lost.
                    Volatile.Write(ref _cursorDirty, false);
                    Native.CaptureSetPipeline(cap, Native.PipeNoCpuWait | (ShowCursor ? Native.PipeCursor : 0u));
                    _forceKey = true; // a new pipeline is a discontinuity — resync with an IDR
                }
                FrameInfo fi = new() { StructSize = (uint)Unsafe.SizeOf<FrameInfo>() };
                int r = Native.CaptureNext(cap, 20, ref fi);
                // While suspended the encoder is released and idle polls are not encoded.
                if (_suspended?.Invoke() == true)
                {
                    if (!pausedLogged)
                    {
                        _log.Event("capture.suspended");
                        pausedLogged = true;
                        // Runs once on entering suspension. The encoder is recreated lazily when
                        // frames are encoded again.
                        if (enc != 0) { Native.EncoderDestroy(enc); enc = 0; }
                    }
                    // While suspended, idle and error-free polls do nothing. Clearing reencodeDue
                    // stops a stale skipped frame from being resent after resume.
                    if (r == Native.RD_OK || r == Native.RD_E_TIMEOUT) { reencodeDue = false; continue; }
                }
                else if (pausedLogged)
                {
                    pausedLogged = false;
                    // Resume after suspension with an IDR, since the viewer missed everything in
                    // between.
                    _forceKey = true;
                    _log.Event("capture.unsuspended");
                }
                if (r == Native.RD_E_TIMEOUT)
                {
                    // No new compositor frame. Drain the encoder and re-encode a frame that was
                    // skipped earlier, as long as fewer than three frames are in flight and the
                    // frame interval has passed.
                    if (enc != 0)
                    {
                        DrainEncoder(enc, buf, ref frameId);
                        if (reencodeDue && Volatile.Read(in _inFlight) < 3 && Clock.NowUs() - _lastEncodeUs >= _minFrameUs)
                        {
                            // Same snapshot rule as the normal encode path: only the flag value
                            // that was actually sent as a keyframe is cleared.
                            bool keyframe = _forceKey;
                            _lastEncodeUs = Clock.NowUs();
                            if (Native.EncoderEncode(enc, (ulong)Clock.NowUs(), keyframe ? 1u : 0u) == 0)
                            {
                                reencodeDue = false;
                                if (keyframe) _forceKey = false;
                                Interlocked.Increment(ref FramesResent);
                                DrainEncoder(enc, buf, ref frameId);
                            }
                        }
                    }
                }
                else if (IsTransient(r))
                {
                    // The input desktop changed under the duplication (UAC dialog, lock screen, or the
                    // default desktop switching to a per-thread one): recreate duplication + encoder, which
                    // re-bind to the thread's current desktop.
                    _log.Event("capture.lost", ("result", r), ("input", InputDesktop.InputDesktopName()));
                    if (enc != 0) { Native.EncoderDestroy(enc); enc = 0; }
                    int waited = 0;
                    while (!_stop && !_ch.IsClosed)
                    {
                        FollowDesktop(); // move to the (new) input desktop before recreating
                        // Every fifth pass, about 1 s at 200 ms sleeps, the display selection is
                        // re-checked. A switch reopens capture itself, so the recreate attempt is
                        // skipped.
                        if (++waited % 5 == 0 && SwitchDisplayIfNeeded(ref cap, ref enc))
                            break;
                        int reason = Native.CaptureRecreate(cap);
                        if (reason == 0) { RefreshRect(); break; }
                        Thread.Sleep(200);
                    }
                    // cap is 0 only when a switch's reopen stopped because the streamer or channel
                    // closed.
                    if (cap == 0) return;
                    if (_followInputDesktop)
                        _log.Event("capture.recreated", ("thread", InputDesktop.ThreadDesktopName() ?? "?"));
                    Interlocked.Increment(ref Recoveries);
                    _forceKey = true;
                }
                else if (r != 0)
                {
                    throw new InvalidOperationException("Yakalama hatası: " + Native.LastError());
                }
                else if (fi.ImageUpdated != 0 || _forceKey)
                {
                    Interlocked.Increment(ref FramesCaptured);
                    // Encode at most once per frame interval; a skipped frame is re-encoded on a later idle poll.
                    if (!_forceKey && Clock.NowUs() - _lastEncodeUs < _minFrameUs)
                    {
                        reencodeDue = true;
                        Interlocked.Increment(ref FramesRateLimited);
                        continue;
                    }
                    // Capture time: now, minus the delay between present and acquire.
                    long captureUs = Clock.NowUs() - (long)(Math.Max(0.0, fi.PresentToAcquireMs) * 1000.0);
                    // The encoder is created lazily here after suspension, loss or a switch. Its
                    // first frame is always a keyframe.
                    if (enc == 0) { enc = CreateEncoder(cap); _forceKey = true; }
                    // A viewer that cannot keep up must not grow the send queue into seconds
                    // of stale video: with three frames in flight this one is skipped.
                    if (Volatile.Read(in _inFlight) >= 3)
                    {
                        Interlocked.Increment(ref FramesDroppedNetwork);
                        reencodeDue = true;
                        continue;
                    }
                    // Snapshot of the keyframe flag. A KeyframeRequested that arrives during the
                    // encode stays set, because only a snapshotted true is cleared.
                    bool key = _forceKey;
                    // Set before the encode call, so a busy or failed attempt still counts against
                    // the frame interval.
                    _lastEncodeUs = Clock.NowUs();
                    int er = Native.EncoderEncode(enc, (ulong)captureUs, key ? 1u : 0u);
                    // A hardware encoder that is busy for at least 30 % of the last frames (counted only
                    // once 60 results are known, so a single glitch cannot trip it) is replaced by a
                    // software one.
                    bool busy = er == Native.RD_E_TIMEOUT;
                    fallbackQueue.Enqueue(busy);
                    // The busy history is a sliding window of at most the last 120 encode results.
                    if (fallbackQueue.Count > 120) fallbackQueue.Dequeue();
                    if (busy)
                    {
                        Interlocked.Increment(ref FramesEncoderBusy);
                        reencodeDue = true;
                        if (Hardware && fallbackQueue.Count >= 60)
                        {
                            // Worked example: a full window of 120 results with 36 busy gives 36 *
                            // 100 / 120 = 30 %, which trips the fallback. With only 59 results no
                            // check is made.
                            int pct = fallbackQueue.Count(b => b) * 100 / fallbackQueue.Count;
                            if (pct >= 30)
                            {
                                FallbackReason = $"donanım kodlayıcı %{pct} meşgul";
                                _log.Event("encoder.fallback", ("from", EncoderName), ("reason", FallbackReason));
                                Native.EncoderDestroy(enc); enc = 0;
                                // Later encoders for this streamer are created software-only,
                                // including after display switches.
                                _preferHw = false;
                                // The window starts empty, so the software encoder gets its own 60
                                // results before it is judged. It is also never judged unless it
                                // reports Hardware.
                                fallbackQueue.Clear();
                                _forceKey = true;
                            }
                        }
                        continue;
                    }
                    reencodeDue = false;
                    // On this result the encoder is dropped. The next captured frame recreates it
                    // with a forced keyframe.
                    if (er == Native.RD_E_UNSUPPORTED) { Native.EncoderDestroy(enc); enc = 0; }
                    else if (er != 0) throw new InvalidOperationException("Kodlama hatası: " + Native.LastError());
                    else { if (key) _forceKey = false; DrainEncoder(enc, buf, ref frameId); }
                }
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or DllNotFoundException)
        {
            Error = ex.Message;
            // The logged message is truncated to 120 characters. Error keeps the full text.
            _log.Event("host.video.error", ("message", ex.Message.Length > 120 ? ex.Message[..120] : ex.Message));
            // Fail the session visibly — otherwise the viewer shows a frozen image with a live
            // data channel and a healthy-looking CONNECTING state for the rest of its life.
            _ = _ch.ByeAsync("host video hatası");
        }
        finally
        {
            if (enc != 0) Native.EncoderDestroy(enc);
            if (cap != 0) Native.CaptureDestroy(cap);
        }
    }

    /// <summary>Waits until the selected target has something encodable. Admin/service
    /// sessions can briefly have no interactive monitor in session 0.</summary>
    private DisplayInfo? WaitForDisplay()
    {
        bool missing = false;
        while (!_stop && !_ch.IsClosed)
        {
            var d = DisplaySelector.Current(_display.Current?.DeviceName, _display.Preferred);
            if (d is not null)
            {
                if (missing)
                    _log.Event("capture.display_available", ("display", d.Describe()));
                return d;
            }
            if (!missing) { _log.Event("capture.no_display"); missing = true; }
            Thread.Sleep(500);
        }
        return null;
    }

    /// <summary>Opens the capture for <paramref name="target"/>, retrying the transient failures that
    /// occur while the thread's desktop is briefly unavailable. Between tries the input desktop is
    /// followed again, and every fifth try the target is re-validated, so a stale target cannot back
    /// the open.</summary>
    private nint OpenCapture(ref DisplayInfo target)
    {
        Select(target);
        var opts = Options(target);
        int r = Native.CaptureCreate(in opts, out nint cap);
        bool waitingLogged = false;
        var lastReport = DateTime.UtcNow;
        int iterations = 0;
        while (IsTransient(r) && !(_stop || _ch.IsClosed))
        {
            if (!waitingLogged)
            {
                _log.Event("capture.waiting", ("result", r), ("error", Native.LastError()),
                    ("thread", InputDesktop.ThreadDesktopName() ?? "?"), ("input", InputDesktop.InputDesktopName()),
                    ("display", target.Describe()));
                waitingLogged = true;
            }
            else if (DateTime.UtcNow - lastReport > TimeSpan.FromSeconds(5))
            {
                _log.Event("capture.still_waiting", ("result", r), ("thread", InputDesktop.ThreadDesktopName() ?? "?"),
                    ("input", InputDesktop.InputDesktopName()));
                lastReport = DateTime.UtcNow;
            }
            Thread.Sleep(200);
            FollowDesktop();
            // Re-validate the target every 5th pass (~1s); if it changed, the retry opens the current one.
            if (++iterations % 5 == 0)
            {
                var chosen = DisplaySelector.Current(target.DeviceName, null);
                if (chosen is not null && !DisplaySelector.SameTarget(chosen, target))
                {
                    _log.Event("capture.display_changed", ("from", target.Describe()),
                        ("to", chosen.Describe()), ("while", "waiting"));
                    // target is by ref, so the caller sees the display actually opened.
                    target = chosen;
                    Select(target);
                    opts = Options(target);
                }
            }
            r = Native.CaptureCreate(in opts, out cap);
        }
        if (_stop || _ch.IsClosed)
        {
            // Capture may succeed just as stop is requested. It is released here because the
            // caller treats 0 as nothing to clean up.
            if (r == 0 && cap != 0) Native.CaptureDestroy(cap);
            return 0;
        }
        if (r != 0)
            throw new InvalidOperationException("Ekran yakalanamıyor: " + Native.LastError());
        if (waitingLogged)
            _log.Event("capture.resumed", ("thread", InputDesktop.ThreadDesktopName() ?? "?"), ("input", InputDesktop.InputDesktopName()));
        uint pipeline = Native.PipeNoCpuWait | (ShowCursor ? Native.PipeCursor : 0u);
        Native.CaptureSetPipeline(cap, pipeline);
        _log.Event("capture.started", ("display", target.Describe()), ("thread", InputDesktop.ThreadDesktopName() ?? "?"));
        return cap;
    }

    private bool SwitchDisplayIfNeeded(ref nint cap, ref nint enc)
    {
        var current = _display.Current;
        var next = DisplaySelector.Current(current?.DeviceName, _display.Preferred);
        if (next is null) return false;

        // Same target, different geometry: capture and encoder are kept and no keyframe is forced.
        if (current is not null && DisplaySelector.SameTarget(next, current))
        {
            if (!DisplaySelector.SameRect(next.Output, current.Output))
            {
                // Position/size changed while the same target remains: only the
                // recorded geometry is updated.
                _log.Event("capture.display_moved", ("display", next.Describe()));
                Select(next);
            }
            return false;
        }

        _log.Event("capture.display_changed", ("from", current?.Describe() ?? "-"), ("to", next.Describe()));
        // The encoder is destroyed before the capture it was created from.
        if (enc != 0) { Native.EncoderDestroy(enc); enc = 0; }
        if (cap != 0) { Native.CaptureDestroy(cap); cap = 0; }
        cap = OpenCapture(ref next);
        Interlocked.Increment(ref Recoveries);
        _forceKey = true;
        return true;
    }

    private void RefreshRect()
    {
        var cur = _display.Current;
        if (cur is null) return;
        // Only attached displays qualify. If none matches, the recorded geometry stays unchanged.
        var rect = DisplaySelector.Enumerate().FirstOrDefault(d => d.Attached && DisplaySelector.SameTarget(d, cur));
        if (rect is not null && !DisplaySelector.SameRect(rect.Output, cur.Output))
            Select(rect);
    }

    private void Select(DisplayInfo d)
    {
        _display.Current = d;
        Output = d.Output;
    }

    private static CaptureOptions Options(DisplayInfo d) => new()
    {
        StructSize = (uint)Unsafe.SizeOf<CaptureOptions>(),
        AdapterIndex = d.Output.AdapterIndex,
        OutputIndex = d.Output.OutputIndex,
        ConvertNv12 = 0
    };

    /// <summary>Geometry of the output currently being captured.</summary>
    public OutputInfo? Output { get; private set; }
    public string? Error { get; private set; }
    public string? FallbackReason { get; private set; }
    private void FollowDesktop()
    {
        // Null unless input-desktop following was enabled, so callers may call this
        // unconditionally.
        if (_desk == null) return;
        bool switched = _desk.Follow(out string? detail);
        if (detail != null) _log.Event(switched ? "capture.desktop_switched" : "capture.desktop_follow_failed", ("detail", detail));
    }

    /// <summary>Transient non-data conditions that Graphics Capture reports during startup,
    /// mode changes and secure-desktop transitions. They are retried rather than treated as fatal.</summary>
    internal static bool IsTransient(int r) =>
        r == Native.RD_E_ACCESS_DENIED || r == Native.RD_E_ACCESS_LOST || r == Native.RD_E_DEVICE;

    private unsafe nint CreateEncoder(nint cap)
    {
        // With GopFrames 600, scheduled keyframes fall 20 s apart at 30 fps. Forced keyframes come
        // in between.
        var opt = new EncoderOptions { StructSize = (uint)sizeof(EncoderOptions), BitrateKbps = _kbps, Fps = (uint)MaxFps, GopFrames = 600, PreferHardware = _preferHw ? 1u : 0u };
        int r = Native.EncoderCreate(cap, in opt, out nint enc);
        if (r != 0) throw new InvalidOperationException("H.264 kodlayıcı kurulamadı: " + Native.LastError());

        EncoderInfo info = new() { StructSize = (uint)sizeof(EncoderInfo) };
        Native.EncoderGetInfo(enc, ref info);
        EncoderName = info.NameText();
        Hardware = info.Hardware != 0;
        GpuInput = info.GpuInput != 0;
        Width = (int)info.Width;
        Height = (int)info.Height;
        _log.Event("encoder.created", ("name", EncoderName), ("hw", Hardware), ("gpuInput", GpuInput), ("w", Width), ("h", Height), ("kbps", _kbps));
        return enc;
    }

    private unsafe void DrainEncoder(nint enc, byte[] buf, ref ulong frameId)
    {
        while (true)
        {
            EncodedFrame f = new() { StructSize = (uint)sizeof(EncodedFrame) };
            int r;
            fixed (byte* p = buf) r = Native.EncoderGetOutput(enc, p, (uint)buf.Length, ref f);
            // The output did not fit. The buffer is regrown to twice the reported size and the
            // same output is fetched again. Example: a 5 MiB frame gets a 10 MiB buffer.
            if (r == Native.RD_E_BUFFER_TOO_SMALL) { buf = new byte[(int)f.Size * 2]; continue; }
            if (r != 0) return; // no more output

            Interlocked.Increment(ref FramesEncoded);
            if (f.Keyframe != 0) Interlocked.Increment(ref Keyframes);
            lock (_statGate)
                if (_encodeMs.Count < 10_000) _encodeMs.Add(f.EncodeMs);

            // A shared FrameIds takes precedence over the local counter, keeping ids unique across
            // streamers that share it.
            var id = _ids?.Next() ?? ++frameId;
            // Copy the payload out. The send runs asynchronously while buf is overwritten by the
            // next EncoderGetOutput in this loop.
            var data = buf.AsSpan(0, (int)f.Size).ToArray();
            // Counted before the send starts, and SendAsync's finally always decrements it. The
            // in-flight count therefore covers queued sends too, and it balances on failure.
            Interlocked.Increment(ref _inFlight);
            Interlocked.Add(ref BytesSent, f.Size);
            _ = SendAsync(id, (long)f.TimestampUs, f.Keyframe != 0, (float)f.EncodeMs, data);
        }
    }

    private async Task SendAsync(ulong id, long captureUs, bool key, float encMs, byte[] data)
    {
        try
        {
            await _ch.SendVideoAsync(id, captureUs, key, encMs, data, CancellationToken.None).ConfigureAwait(false);
            Interlocked.Increment(ref FramesSent);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException) { }
        finally { Interlocked.Decrement(ref _inFlight); }
    }

    public void Dispose()
    {
        _stop = true;
        // Joining from the capture thread itself would deadlock, so that case is skipped. The wait
        // is bounded at 3 s, and the thread is a background thread, so it cannot keep the process
        // alive.
        if (_thread.IsAlive && !ReferenceEquals(Thread.CurrentThread, _thread)) _thread.Join(TimeSpan.FromSeconds(3));
    }
}
