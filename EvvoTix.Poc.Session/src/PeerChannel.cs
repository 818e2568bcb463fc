/*
 * Runs one framed host–viewer session over a TLS stream carried on a relay stream. One of two
 * static factories sets up TLS and swaps JSON hello messages. The host then sends consent with
 * SendConsentAsync while the viewer waits in WaitConsentAsync. RunAsync then starts a read loop
 * that dispatches typed frames by role and a watchdog that closes the session after IdleTimeout of
 * silence. The consent, control and verification flags gate which incoming frames are acted on and
 * which sends go out. Close is the one idempotent shutdown path, shared by the read loop, the
 * watchdog, ByeAsync and DisposeAsync, and it raises Closed once.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace EvvoTix.Poc.Session;

/// <summary>
/// TLS üzeri eş kanal.
/// El sıkışması:
///   viewer: {type:hello, proto:&lt;sürüm&gt;, name, wantControl}
///   host:   {type:hello, proto, name, width, height, tls}
///   host:   {type:consent, granted, control, reason}
/// Protokol uyuşmazsa bağlantı InvalidDataException ile reddedilir.
/// </summary>
public sealed class PeerChannel : IAsyncDisposable, IVideoSink
{
    /// <summary>
    /// Both hello messages must carry exactly this value in "proto"; CheckHello throws on any other
    /// value, so both sides must use the same string.
    /// </summary>
    public const string Protocol = "alvario-exp-1";

    /// <summary>
    /// The framed stream over the TLS connection; every send and the read loop share it, and Close
    /// disposes it.
    /// </summary>
    private readonly FrameStream _fs;
    /// <summary>
    /// Close cancels this token, which stops the read loop, the watchdog and lazy sends and is
    /// linked into every clipboard send; only DisposeAsync disposes it.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Decides which frame types ReadLoop accepts: a frame meant for the other role throws
    /// InvalidDataException and ends the session.
    /// </summary>
    private readonly bool _isHost;
    private readonly DiagLog? _log;
    /// <summary>
    /// 0 while open; Close sets it to 1 once with Interlocked.Exchange, so later Close calls return
    /// early.
    /// </summary>
    private int _closed;
    /// <summary>
    /// These are public fields rather than properties so that Interlocked can update them by ref
    /// from the read loop and send paths.
    /// </summary>
    public long InputAccepted, InputRejected, InputBlockedLocally, VideoFramesSent, VideoFramesReceived;

    public string PeerName { get; private set; } = "";
    public string PeerFingerprint { get; }
    public string MyFingerprint { get; }
    /// <summary>
    /// Derived in the constructor from both fingerprints; it does not change for the life of the
    /// channel.
    /// </summary>
    public string Sas { get; }
    public int PeerScreenWidth { get; private set; }
    public int PeerScreenHeight { get; private set; }
    public bool PeerWantsControl { get; private set; }
    public bool ConsentGranted { get; private set; }
    public bool ControlGranted { get; private set; }
    /// <summary>
    /// The viewer factory sets this only when a pinned host fingerprint was given, and callers may
    /// set it later; TrySendInputAsync, TrySendCommandAsync and the viewer side of ClipboardAllowed
    /// need it.
    /// </summary>
    public bool PeerVerified { get; set; }
    /// <summary>
    /// Takes one four-timestamp sample from each Pong frame the read loop receives.
    /// </summary>
    public readonly ClockSync Clock = new();

    public long BytesReceived => _fs.BytesRead;
    public long BytesSent => _fs.BytesWritten;
    /// <summary>Karşı taraftan bu süre boyunca hiçbir çerçeve gelmezse
    /// oturum kapatılır.</summary>
    public TimeSpan IdleTimeout { get; set; } = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Tick count in ms of the last received frame; RunAsync and every frame in ReadLoop rewrite
    /// it, and the watchdog reads it.
    /// </summary>
    private long _lastRxMs = Environment.TickCount64;
    /// <summary>
    /// TickCount64 is monotonic, so changes to the wall clock cannot trigger a false idle timeout.
    /// </summary>
    public long MsSinceLastReceive => Environment.TickCount64 - Volatile.Read(ref _lastRxMs);

    /// <summary>
    /// Arguments are frame id, capture time in µs, keyframe flag, encode time in ms and the
    /// payload, in the order Wire.ParseVideo returns them.
    /// </summary>
    public event Action<ulong, long, bool, float, ReadOnlyMemory<byte>>? Video;
    public event Action? KeyframeRequested;
    public event Action<System.Text.Json.JsonElement>? StatsReceived;
    public event Action<HostCommand>? CommandReceived;
    public ClipboardReceiver? ClipboardIn { get; set; }
    /// <summary>Giden dosya gönderimi veya gelen dosya alımı sürüyorsa true.</summary>
    public bool ClipboardTransferActive =>
        !IsClosed
        && (Volatile.Read(ref _clipSendingFiles) != 0
            || ClipboardIn?.FileTransferInProgress == true);
    /// <summary>
    /// Set from outside; the read loop ignores clipboard frames and ClipboardAllowed is false until
    /// it is true.
    /// </summary>
    public bool PeerHasClipboard { get; set; }
    public bool PeerHasLazyClipboard { get; set; }
    public event Action<LazyClipboardProtocol.Message>? LazyClipboardMessage;
    /// <summary>Karşı taraf pano transferini iptal etti; oturum açık kalır.</summary>
    public event Action? ClipboardCancelledByPeer;
    public event Action<string>? Closed;
    /// <summary>Gelen girdi olayları bu hedefe uygulanır. Null ise girdi
    /// yok sayılır.</summary>
    public IInputSink? InputSink { get; set; }
    /// <summary>
    /// Counts commands refused for lack of control or consent, or because they failed to parse; the
    /// read loop logs only some of them.
    /// </summary>
    public long CommandsRejected;

    /// <summary>
    /// Private, so a channel only exists once a factory has finished the TLS setup and the hello
    /// exchange.
    /// </summary>
    private PeerChannel(FrameStream fs, bool isHost, string myFp, string peerFp, DiagLog? log)
    {
        _fs = fs;
        _isHost = isHost;
        MyFingerprint = myFp;
        PeerFingerprint = peerFp;
        Sas = Session.Sas.Compute(myFp, peerFp);
        _log = log;
    }

    // ------------------------------------------------------------- handshake

    public static async Task<PeerChannel> AcceptAsHostAsync(
        Stream relay, DeviceIdentity me, string myName, int screenW, int screenH, DiagLog? log, CancellationToken ct)
    {
        // Yields the TLS stream and the viewer's certificate fingerprint, which becomes
        // PeerFingerprint and feeds the SAS.
        var (ssl, peerFp) = await Tls.ServerAsync(relay, me, _ => true, ct).ConfigureAwait(false);
        var ch = new PeerChannel(new FrameStream(ssl), true, me.Fingerprint, peerFp, log);
        // A null read means the stream ended before the viewer's hello arrived.
        var hello = await ch._fs.ReadJsonAsync(ct).ConfigureAwait(false)
            ?? throw new IOException("Viewer kapandı.");
        // Validated before any other field is read, so a mismatched viewer gets no reply hello.
        ch.CheckHello(hello);
        ch.PeerName = Trim(Json.Str(hello, "name"));
        ch.PeerWantsControl = Json.Bool(hello, "wantControl");
        // The host's hello also reports its screen size and the negotiated TLS protocol and
        // cipher; consent is a separate message sent later.
        await ch._fs.WriteJsonAsync(new { type = "hello", proto = Protocol, name = myName,
            width = screenW, height = screenH, tls = TlsInfo(ssl) }, ct).ConfigureAwait(false);
        return ch;
    }

    public static async Task<PeerChannel> ConnectAsViewerAsync(
        Stream relay, DeviceIdentity me, string myName, bool wantControl,
        string? pinnedHostFingerprint, DiagLog? log, CancellationToken ct)
    {
        // The pinned fingerprint, which may be null, goes to the client TLS setup; the returned
        // host fingerprint becomes PeerFingerprint.
        var (ssl, hostFp) = await Tls.ClientAsync(relay, me, pinnedHostFingerprint, ct).ConfigureAwait(false);
        var ch = new PeerChannel(new FrameStream(ssl), false, me.Fingerprint, hostFp, log)
        { PeerVerified = pinnedHostFingerprint != null };
        // The viewer speaks first; the host reads this hello before it answers.
        await ch._fs.WriteJsonAsync(new { type = "hello", proto = Protocol, name = myName,
            wantControl }, ct).ConfigureAwait(false);
        var ack = await ch._fs.ReadJsonAsync(ct).ConfigureAwait(false)
            ?? throw new IOException("Host kapandı.");
        ch.CheckHello(ack);
        ch.PeerName = Trim(Json.Str(ack, "name"));
        // Width and height default to 0 when the host's hello leaves them out.
        ch.PeerScreenWidth = Json.Int(ack, "width", 0);
        ch.PeerScreenHeight = Json.Int(ack, "height", 0);
        return ch;
    }

    /// <summary>
    /// Ignores null or blank names; otherwise it trims whitespace and caps the result at 40
    /// characters before it replaces the name from the hello.
    /// </summary>
    public void UseDisplayName(string? name)
    {
        if (!string.IsNullOrWhiteSpace(name)) PeerName = Trim(name.Trim());
    }

    private static string TlsInfo(System.Net.Security.SslStream s)
        => $"{s.SslProtocol} {s.NegotiatedCipherSuite}";

    /// <summary>
    /// Caps names at 40 characters: a 55-character name keeps its first 40, and a 12-character name
    /// is unchanged.
    /// </summary>
    private static string Trim(string s) => s.Length <= 40 ? s : s[..40];

    private void CheckHello(JsonElement h)
    {
        // Both the type and the protocol must match; the error message echoes the peer's "proto"
        // value.
        if (Json.Str(h, "type") != "hello" || Json.Str(h, "proto") != Protocol)
            throw new InvalidDataException("Protokol uyuşmuyor (karşı taraf '" + Json.Str(h, "proto")
                + "'); iki tarafı da aynı sürüme güncelleyin.");
    }

    /// <summary>
    /// Host side: the flags are stored locally before the send, so the read loop's gating matches
    /// what the viewer is told. Control needs consent: granted=false with control=true stores and
    /// sends control=false.
    /// </summary>
    public async Task SendConsentAsync(bool granted, bool control, string reason, CancellationToken ct)
    {
        ConsentGranted = granted;
        ControlGranted = granted && control;
        _log?.Event("session.consent", ("granted", granted), ("control", ControlGranted),
            ("reason", reason));
        await _fs.WriteJsonAsync(new { type = "consent", granted, control = ControlGranted, reason },
            ct).ConfigureAwait(false);
    }

    public async Task<(bool granted, bool control, string reason)> WaitConsentAsync(CancellationToken ct)
    {
        using var t = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A 45-second limit linked to the caller's token; when it elapses the read throws
        // OperationCanceledException.
        t.CancelAfter(TimeSpan.FromSeconds(45)); // kimse onay vermezse sonsuza kadar askıda kalmayalım
        var m = await _fs.ReadJsonAsync(t.Token).ConfigureAwait(false)
            ?? throw new IOException("Host kapandı.");
        // The first message after the hellos must be consent; anything else aborts the session
        // setup.
        if (Json.Str(m, "type") != "consent") throw new InvalidDataException("onay mesajı bekleniyordu");
        ConsentGranted = Json.Bool(m, "granted");
        // Control is forced off unless consent was granted, the same rule SendConsentAsync applies
        // on the host.
        ControlGranted = ConsentGranted && Json.Bool(m, "control");
        return (ConsentGranted, ControlGranted, Json.Str(m, "reason"));
    }

    // ------------------------------------------------------------- runtime

    public Task RunAsync()
    {
        // Resets the idle clock so that time spent in the handshake and the consent wait does not
        // count against IdleTimeout.
        Volatile.Write(ref _lastRxMs, Environment.TickCount64);
        // The watchdog is not awaited; the returned task completes when the read loop ends, and
        // Close has run by then.
        _ = Task.Run(WatchdogLoop);
        return Task.Run(ReadLoop);
    }

    private async Task WatchdogLoop()
    {
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                // Polls at a quarter of IdleTimeout, clamped to 50–1000 ms: the default 20 s gives
                // 5000 ms, clamped to 1000; a 100 ms timeout gives 25, raised to 50.
                var checkEvery = TimeSpan.FromMilliseconds(Math.Clamp(
                    IdleTimeout.TotalMilliseconds / 4, 50, 1000));
                await Task.Delay(checkEvery, _cts.Token).ConfigureAwait(false);
                // With the default 20 s, the session closes on the first check after more than
                // 20000 ms without any received frame.
                if (MsSinceLastReceive > IdleTimeout.TotalMilliseconds)
                {
                    Close("karşı taraftan " + IdleTimeout.TotalSeconds.ToString("0")
                        + " sn veri gelmedi (bağlantı koptu)");
                    return;
                }
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException) { }
    }

    private async Task ReadLoop()
    {
        // Kept when the stream ends cleanly with a null frame; exceptions and Bye frames replace
        // it.
        string reason = "karşı taraf kapattı";
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var f = await _fs.ReadAsync(_cts.Token).ConfigureAwait(false);
                if (f == null) break;
                // Every frame refreshes the idle clock, including pings and pongs, so periodic
                // pings keep a quiet session open.
                Volatile.Write(ref _lastRxMs, Environment.TickCount64);
                var (type, p) = f.Value;
                switch (type)
                {
                    case FrameType.Input:
                        // Only the host accepts input; a viewer that receives it treats the frame
                        // as a protocol violation and closes.
                        if (!_isHost) throw new InvalidDataException($"beklenmeyen mesaj {type}");
                        HandleInput(p);
                        break;
                    case FrameType.KeyframeRequest:
                        if (!_isHost) throw new InvalidDataException($"beklenmeyen mesaj {type}");
                        KeyframeRequested?.Invoke();
                        break;
                    case FrameType.Ping:
                    {
                        // Ping handling: t2 is the receive time and t1 the sender's timestamp; the
                        // Pong echoes t1 with t2 and a fresh send time t3.
                        var t2 = Session.Clock.NowUs();
                        var t1 = Wire.ParseLongs(p, 1)[0];
                        await _fs.WriteAsync(FrameType.Pong, Wire.Longs(t1, t2, Session.Clock.NowUs()), _cts.Token).ConfigureAwait(false);
                        break;
                    }
                    case FrameType.Pong:
                    {
                        // t4 is the local arrival time; with the echoed t1, t2 and t3 it gives the
                        // Clock one round-trip sample.
                        var t4 = Session.Clock.NowUs();
                        var e = Wire.ParseLongs(p, 3);
                        Clock.Add(e[0], e[1], e[2], t4);
                        break;
                    }
                    case FrameType.Video:
                    {
                        if (_isHost) throw new InvalidDataException($"beklenmeyen mesaj {type}");
                        // Video before consent is a protocol violation and ends the session rather
                        // than being dropped.
                        if (!ConsentGranted) throw new InvalidDataException("onaysız video");
                        var (fid, cap, key, enc, data) = Wire.ParseVideo(p);
                        Interlocked.Increment(ref VideoFramesReceived);
                        Video?.Invoke(fid, cap, key, enc, data);
                        break;
                    }
                    case FrameType.Stats:
                    {
                        if (_isHost) throw new InvalidDataException($"beklenmeyen mesaj {type}");
                        // Clone gives an element that is not tied to the parsed JsonDocument; a
                        // payload that is not valid JSON throws JsonException, which ends the
                        // session.
                        StatsReceived?.Invoke(JsonDocument.Parse(p).RootElement.Clone());
                        break;
                    }
                    case FrameType.Clipboard:
                    case FrameType.ClipboardData:
                        // A cancel request is checked first, so it is honoured even without
                        // consent or control.
                        if (type == FrameType.Clipboard && PeerHasClipboard
                            && ClipboardSync.IsCancelRequest(p))
                        {
                            // Cancels the current outgoing send; the send may have just disposed
                            // its token source, so ObjectDisposedException is ignored.
                            try { Volatile.Read(ref _clipSend)?.Cancel(); }
                            catch (ObjectDisposedException) { }
                            _log?.Event("clipboard.cancelled_by_peer");
                            ClipboardCancelledByPeer?.Invoke();
                            break;
                        }
                        // Lazy-clipboard parsing is tried only when the peer advertised it; a
                        // parsed message that fails the permission gate is dropped without falling
                        // through to the manifest path.
                        if (type == FrameType.Clipboard && PeerHasLazyClipboard
                            && LazyClipboardProtocol.TryParse(p, out var lazy))
                        {
                            // Gerçek transferden önce aynı pano izin sınırı uygulanır.
                            if (!PeerHasClipboard || !ConsentGranted
                                || !ControlGranted || lazy is null) break;
                            // Listed handler failures are logged and the session stays open; any
                            // other exception type escapes the loop, and the finally block still
                            // closes the channel.
                            try { LazyClipboardMessage?.Invoke(lazy); }
                            catch (Exception ex) when (
                                ex is IOException or UnauthorizedAccessException
                                or InvalidOperationException
                                or System.Runtime.InteropServices.ExternalException)
                            {
                                _log?.Event("clipboard.lazy_failed",
                                    ("type", ex.GetType().Name));
                            }
                            break;
                        }
                        // Pano yeteneği, onay veya kontrol izni yoksa mesajı görmezden gel.
                        if (!PeerHasClipboard || !ConsentGranted
                            || !ControlGranted) break;
                        // Copied to a local so that a concurrent change of ClipboardIn cannot make
                        // the call below hit null.
                        var ck = ClipboardIn;
                        if (ck == null) break;
                        try
                        {
                            // Clipboard frames carry a manifest and ClipboardData frames carry
                            // chunks; only I/O, access and data errors are caught, so a bad
                            // transfer does not end the session.
                            if (type == FrameType.Clipboard) ck.OnManifest(p);
                            else ck.OnChunk(p);
                        }
                        catch (Exception ex) when (ex is IOException
                            or UnauthorizedAccessException
                            or InvalidDataException)
                        {
                            _log?.Event("clipboard.receive_failed",
                                ("type", ex.GetType().Name));
                        }
                        break;
                    case FrameType.Command:
                        if (!_isHost) throw new InvalidDataException($"beklenmeyen mesaj {type}");
                        // A refusal is logged on the 1st, 21st, 41st and so on, because the
                        // remainder of the incremented counter modulo 20 is 1.
                        if (ControlGranted && ConsentGranted
                            && HostCommands.TryParse(p, out var cmd))
                            CommandReceived?.Invoke(cmd!);
                        else if (Interlocked.Increment(ref CommandsRejected) % 20 == 1)
                            _log?.Event("command.rejected",
                                ("control", ControlGranted));
                        break;
                    case FrameType.Bye:
                        // At most the first 200 payload bytes go into the reason; the return
                        // leaves the loop, and the finally block closes with this reason.
                        reason = "karşı taraf sonlandırdı: "
                            + System.Text.Encoding.UTF8.GetString(p.AsSpan(0, Math.Min(p.Length, 200)));
                        return;
                    default:
                        // Any unknown frame type ends the session.
                        throw new InvalidDataException($"beklenmeyen mesaj {type}");
                }
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException
            or InvalidDataException or JsonException or ObjectDisposedException)
        {
            // Cancellation means Close or Dispose already ran locally; other caught errors use
            // their own message as the reason.
            reason = ex is OperationCanceledException ? "yerelden sonlandırıldı" : ex.Message;
        }
        finally
        {
            // Runs on every exit path; if another path closed first, Close returns early and this
            // reason is dropped.
            Close(reason);
        }
    }

    /// <summary>Yalnız host uygular. İzinsiz veya geçersiz girdi oturumu
    /// kapatmaz; sayılır ve reddedilir.</summary>
    private void HandleInput(byte[] p)
    {
        // Permission is checked before decoding, so input without control is refused without being
        // parsed.
        if (!ControlGranted || !ConsentGranted)
        {
            // Logs rejections 1, 101, 201 and so on to limit log volume; the count logged is the
            // running total.
            if (Interlocked.Increment(ref InputRejected) % 100 == 1)
                _log?.Event("input.rejected", ("reason", "kontrol_izni_yok"),
                    ("count", InputRejected));
            return;
        }
        if (!InputEvent.TryDecode(p, out var e))
        {
            if (Interlocked.Increment(ref InputRejected) % 100 == 1)
                _log?.Event("input.rejected", ("reason", "geçersiz_olay"),
                    ("count", InputRejected));
            return;
        }
        Interlocked.Increment(ref InputAccepted);
        // With no sink set, a decoded event is still counted as accepted and then dropped.
        InputSink?.Apply(e);
    }

    // -------------------------------------------------- public send methods

    public Task SendVideoAsync(ulong frameId, long captureUs, bool key, float encodeMs, ReadOnlySpan<byte> data, CancellationToken ct)
    {
        // Counted before the write, so frames whose write fails are still included.
        Interlocked.Increment(ref VideoFramesSent);
        return _fs.WriteAsync(FrameType.Video, Wire.Video(frameId, captureUs, key, encodeMs, data), ct);
    }

    public Task<bool> TrySendInputAsync(InputEvent e, CancellationToken ct)
    {
        // Blocked input never touches the stream; it is counted and returns false. Write errors
        // are not caught here and propagate to the caller.
        if (!ControlGranted || !PeerVerified)
        {
            Interlocked.Increment(ref InputBlockedLocally);
            return Task.FromResult(false);
        }
        // SendAndTrue awaits the write and then returns true, so a failed write faults the task
        // instead of returning false.
        return SendAndTrue(_fs.WriteAsync(FrameType.Input, e.Encode(), ct));
    }

    /// <summary>Yalnız testler için: ham yükü doğrudan gönderir.</summary>
    internal Task SendRawInputForTestAsync(byte[] payload, CancellationToken ct)
        => _fs.WriteAsync(FrameType.Input, payload, ct);

    /// <summary>
    /// Sends an unchecked command payload, bypassing the local control and verification checks in
    /// TrySendCommandAsync.
    /// </summary>
    internal Task SendRawCommandForTestAsync(byte[] payload, CancellationToken ct)
        => _fs.WriteAsync(FrameType.Command, payload, ct);

    private static async Task<bool> SendAndTrue(Task t)
    {
        await t.ConfigureAwait(false);
        return true;
    }

    public Task RequestKeyframeAsync(CancellationToken ct)
        => _fs.WriteAsync(FrameType.KeyframeRequest, ReadOnlyMemory<byte>.Empty, ct);

    /// <summary>
    /// Carries only the local send time; the peer echoes it back in a Pong.
    /// </summary>
    public Task PingAsync(CancellationToken ct)
        => _fs.WriteAsync(FrameType.Ping, Wire.Longs(Session.Clock.NowUs()), ct);

    /// <summary>Yalnızca viewer tarafı, yalnızca denetim onaylıyken.</summary>
    public async Task<bool> TrySendCommandAsync(HostCommand cmd, CancellationToken ct)
    {
        // Hosts never send commands, and a viewer needs both control and a verified peer.
        if (_isHost || !ControlGranted || !PeerVerified) return false;
        await _fs.WriteAsync(FrameType.Command, HostCommands.Encode(cmd), ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// The host side skips PeerVerified; the viewer side needs it, like input and commands.
    /// </summary>
    public bool ClipboardAllowed =>
        PeerHasClipboard && ConsentGranted && ControlGranted
        && !IsClosed && (_isHost || PeerVerified);

    /// <summary>
    /// Written with the channel's token, not a caller token, so only closing the channel can cancel
    /// it.
    /// </summary>
    public async Task<bool> TrySendLazyAsync(byte[] json)
    {
        if (!ClipboardAllowed || !PeerHasLazyClipboard) return false;
        await _fs.WriteAsync(FrameType.Clipboard, json, _cts.Token).ConfigureAwait(false);
        return true;
    }

    public Task SendStatsAsync(object stats, CancellationToken ct)
        => _fs.WriteAsync(FrameType.Stats, JsonSerializer.SerializeToUtf8Bytes(stats, Json.Options), ct);

    public async Task ByeAsync(string reason)
    {
        // Skips the Bye frame once closed; otherwise the write gets a 2-second limit so a stalled
        // stream cannot hold up Close.
        if (IsClosed) return;
        try
        {
            using var t = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await _fs.WriteAsync(FrameType.Bye, System.Text.Encoding.UTF8.GetBytes(reason), t.Token)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException
            or ObjectDisposedException) { }
        // Runs even when the Bye write failed or timed out.
        Close("yerelden sonlandırıldı: " + reason);
    }

    private void Close(string why)
    {
        // Idempotent: only the first caller cancels, disposes, logs and raises Closed.
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        _cts.Cancel();
        // Disposal is started but not awaited, so Close stays synchronous.
        _ = _fs.DisposeAsync().AsTask();
        // The reason is cut to 80 characters for the log, but Closed receives it in full.
        _log?.Event("session.closed", ("why", why.Length > 80 ? why[..80] : why),
            ("inputAccepted", InputAccepted), ("inputRejected", InputRejected));
        Closed?.Invoke(why);
    }

    public bool IsClosed => Volatile.Read(ref _closed) != 0;

    /// <summary>
    /// _clipId gives each send a fresh id for its manifest and chunks; _clipSend holds the token
    /// source of the send that is current.
    /// </summary>
    private int _clipId; private CancellationTokenSource? _clipSend;
    /// <summary>
    /// 1 while the current send carries files; ClipboardTransferActive reads it.
    /// </summary>
    private int _clipSendingFiles;

    /// <summary>
    /// Panoyu `clip1` ile gönderir: önce manifest, sonra her kalem için
    /// <see cref="ClipboardSync.ChunkBytes"/>'lık `clipf` parçaları. Alan taraftaki
    /// kurallar burada da geçer (<see cref="ClipboardAllowed"/>). Yeni bir gönderim
    /// öncekini, karşının iptal isteği ya da <see cref="CancelClipboardTransfer"/>
    /// bu gönderimi parça aralarında durdurur; o zaman false döner.
    /// </summary>
    public async Task<bool> SendClipboardAsync(ClipboardSync.Offer offer,
        IProgress<(long Sent, long Total)>? progress, CancellationToken ct)
    {
        // Empty offers and disallowed sessions return false before any state changes.
        if (!ClipboardAllowed || offer.IsEmpty) return false;
        var items = ClipboardSync.ItemsOf(offer);
        int id = Interlocked.Increment(ref _clipId);
        // Linked to both the caller and the channel, so either can stop the send between chunks.
        var mine = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
        // Installs this send as current and cancels the previous one, so a newer send stops an
        // older one at its next chunk boundary.
        var old = Interlocked.Exchange(ref _clipSend, mine);
        try { old?.Cancel(); } catch (ObjectDisposedException) { }
        if (offer.HasFiles) Volatile.Write(ref _clipSendingFiles, 1);
        // total is the sum of all item sizes, the denominator reported to progress.
        long sent = 0, total = items.Sum(i => i.Size);
        try
        {
            // Frames are written with the channel's own token: a frame cut in half would break
            // the stream, so a cancel takes effect between chunks only.
            await _fs.WriteAsync(FrameType.Clipboard, ClipboardSync.Manifest(id, items, offer.Sensitive),
                _cts.Token).ConfigureAwait(false);
            // The file lookup takes file items to follow the other items: with 3 items and 1 file,
            // firstFile is 2, and item 2 reads Files[0].
            int firstFile = items.Count - offer.Files.Count;
            var buf = new byte[ClipboardSync.ChunkBytes];
            for (int k = 0; k < items.Count; k++)
            {
                // Zero-size items send no chunks; the manifest still lists them.
                if (items[k].Size == 0) continue;
                using Stream src = items[k].Kind switch
                {
                    ClipboardSync.Kind.Text => new MemoryStream(ClipboardSync.Offer.Enc(offer.Text)),
                    ClipboardSync.Kind.Rtf => new MemoryStream(ClipboardSync.Offer.Enc(offer.Rtf)),
                    ClipboardSync.Kind.Html => new MemoryStream(ClipboardSync.Offer.Enc(offer.Html)),
                    ClipboardSync.Kind.Png => new MemoryStream(offer.Png!),
                    _ => new FileStream(offer.Files[k - firstFile].File!, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete, ClipboardSync.ChunkBytes),
                };
                // Each read asks for at most the buffer length or the remaining bytes, whichever
                // is smaller, so only the declared size of the item is sent.
                for (long left = items[k].Size; left > 0;)
                {
                    // Cancellation is checked only between chunks, as the comment above explains.
                    mine.Token.ThrowIfCancellationRequested();
                    int n = await src.ReadAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, left)), mine.Token).ConfigureAwait(false);
                    // A read of zero before the declared size means the source shrank; the
                    // IOException is not caught here and reaches the caller.
                    if (n == 0) throw new IOException("dosya gönderilirken kısaldı: " + items[k].Path);
                    await _fs.WriteAsync(FrameType.ClipboardData, ClipboardSync.ChunkHeader(id, k, buf.AsSpan(0, n)),
                        _cts.Token).ConfigureAwait(false);
                    left -= n; sent += n;
                    progress?.Report((sent, total));
                }
            }
            _log?.Event("clipboard.sent", ("items", items.Count), ("bytes", total));
            return true;
        }
        catch (OperationCanceledException)
        {
            _log?.Event("clipboard.send_cancelled", ("sent", sent), ("bytes", total));
            return false;
        }
        finally
        {
            // Clears the files flag only if this send is still the current one; if a newer send
            // replaced it, that send's state is left alone.
            if (Interlocked.CompareExchange(ref _clipSend, null, mine) == mine)
                Volatile.Write(ref _clipSendingFiles, 0);
            mine.Dispose();
        }
    }

    /// <summary>
    /// Cancels the outgoing send, aborts any incoming transfer, and notifies the peer only when a
    /// file was being received.
    /// </summary>
    public void CancelClipboardTransfer()
    {
        // Read before Abort, so it reflects the state at the time of the cancel.
        var receiving = ClipboardIn?.FileTransferInProgress == true;
        try { Volatile.Read(ref _clipSend)?.Cancel(); }
        catch (ObjectDisposedException) { }
        ClipboardIn?.Abort();
        _log?.Event("clipboard.cancelled", ("receiving", receiving));
        // The notice is sent without being awaited; a failure or a close during the send is
        // ignored.
        if (receiving && !IsClosed && PeerHasClipboard) _ = Task.Run(async () =>
        {
            try { await _fs.WriteAsync(FrameType.Clipboard,
                ClipboardSync.CancelRequest(), _cts.Token).ConfigureAwait(false); }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException
                or OperationCanceledException or InvalidOperationException) { }
        });
    }

    /// <summary>
    /// Closes first so that the loops stop using _cts, yields once, and only then disposes the
    /// token source.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Close("kapatıldı");
        await Task.Yield();
        _cts.Dispose();
    }
}
