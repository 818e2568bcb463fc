using System.IO;
using System.Net.Security;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Threading.Channels;
using EvvoTix.Poc.Session.Ice;

namespace EvvoTix.Poc.Session;

/// <summary>
/// An operator connection to an established Server.
///
/// After Hello/Welcome there are exactly two kinds of traffic on this connection:
/// <b>requests</b> (call, response — serialised here, one at a time) and
/// <b>async events</b> (frames with no <c>id</c>; the server sends <c>incoming</c> and
/// <c>closed</c> whenever it likes). One reader task owns the stream and routes both.
/// </summary>
public sealed partial class ServerClient : IAsyncDisposable
{
    /// <summary>
    /// Frame I/O for the whole connection; the reader loop reads it, while requests, signals,
    /// presence and the heartbeat all write to it.
    /// </summary>
    readonly FrameStream _fs;
    /// <summary>
    /// Replies routed by the reader; unbounded so the reader never blocks on a caller that stopped
    /// reading. RequestAsync drains it before each send.
    /// </summary>
    readonly Channel<JsonElement> _inbox = Channel.CreateUnbounded<JsonElement>();
    readonly CancellationTokenSource _cts = new();
    readonly Task _reader;
    /// <summary>
    /// Serialises request/reply pairs: with one shared inbox, two concurrent requests could take
    /// each other's replies.
    /// </summary>
    readonly SemaphoreSlim _request = new(1, 1);
    /// <summary>Cap on sessions with a live signal channel; a slot is freed by
    /// <see cref="EndSignals"/>.</summary>
    public const int MaxSignalSessions = 16;

    /// <summary>Peer-to-peer setup signals, routed by session id.</summary>
    readonly ConcurrentDictionary<string, Channel<IceSignal>> _signals = new();

    readonly TimeSpan _heartbeatInterval;
    readonly TimeSpan _deadAfter;
    // LAST receipt of anything on the socket, request replies included.
    // This is the heartbeat's staleness probe. The reader loop is the only writer;
    // reads are volatile.
    long _lastRxMs = Environment.TickCount64;
    /// <summary>
    /// Set by the heartbeat before it closes the stream, so the disconnect can report silence
    /// rather than a plain I/O error.
    /// </summary>
    string _deadReason;

    /// <summary>Keepalive cadence and silence budget. Not constants: a caller may pass its own
    /// pair to <see cref="ConnectAsync"/>.</summary>
    public static readonly TimeSpan DefaultHeartbeatInterval = TimeSpan.FromSeconds(20);
    /// <summary>
    /// 65 s is a little over three 20 s intervals, so up to three pings may pass unanswered before
    /// the link is dropped.
    /// </summary>
    public static readonly TimeSpan DefaultDeadAfter = TimeSpan.FromSeconds(65);

    ServerClient(FrameStream fs, ClientConfig cfg, string id, string name, string address,
        TimeSpan heartbeatInterval, TimeSpan deadAfter)
    {
        _heartbeatInterval = heartbeatInterval;
        _deadAfter = deadAfter;
        _fs = fs;
        Config = cfg;
        DeviceId = id;
        Name = name;
        ConnectedAddress = address;
        // Started last, after every field it reads has been assigned.
        _reader = Task.Run(ReadLoop);
        _ = Task.Run(HeartbeatLoop);
    }

    /// <summary>Pings at the keepalive cadence and drops the connection once nothing has been
    /// received for the silence budget — a server that vanished without a FIN is noticed here.</summary>
    async Task HeartbeatLoop()
    {
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                await Task.Delay(_heartbeatInterval, _cts.Token).ConfigureAwait(false);
                // Measured from the last receipt of anything, not of a pong, so any traffic keeps
                // the link alive. With the defaults, silence is checked every 20 s and the link
                // dropped past 65 s.
                if (Environment.TickCount64 - Volatile.Read(ref _lastRxMs) > _deadAfter.TotalMilliseconds)
                {
                    _deadReason = $"{_deadAfter.TotalSeconds:0.#} sn yanıt yok";
                    // Closing the stream makes the reader fail out of its read, and the reader
                    // reports the disconnect.
                    await _fs.DisposeAsync().ConfigureAwait(false);
                    return;
                }
                using var write = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                // Each ping write gets its own 15 s bound, so a stalled send cannot hold the loop
                // past the next check.
                write.CancelAfter(TimeSpan.FromSeconds(15));
                await _fs.WriteJsonAsync(new { type = "ping" }, write.Token).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException
            or ObjectDisposedException or InvalidOperationException)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel first so the heartbeat stops before the stream goes away; then dispose the stream
        // to end the reader's read, then await the reader.
        _cts.Cancel();
        await _fs.DisposeAsync().ConfigureAwait(false);
        try { await _reader.ConfigureAwait(false); }
        catch { /* the reader ends with the stream */ }
        _cts.Dispose();
    }

    /// <summary>Whether this client advertises <c>upd1</c>, taking update pushes as a
    /// controlled host.</summary>
    public static bool HandlesUpdatePush { get; set; }

    /// <summary>Twin CAT presence, reported in the Hello when set.</summary>
    public static bool ReportTwinCat { get; set; }

    public static string ReportedComputerName { get; set; }

    public static string[] DefaultCaps()
    {
        var caps = new List<string>();
        // ice1 is offered only when peer-to-peer is available here, so peers never try setup with
        // a client that cannot answer.
        if (IceLink.Available)
            caps.Add("ice1");
        caps.AddRange(new[] { "console1", "acl1", "clip1", "clip2" });
        if (HandlesUpdatePush)
            caps.Add("upd1");
        return caps.ToArray();
    }

    public event Action<JsonElement>? Incoming;
    public event Action<string>? Disconnected;
    public event Action<JsonElement>? UpdatePushed;

    /// <summary>Fingerprints of the sources whose access to this client was withdrawn.</summary>
    public event Action<string[]>? SessionRevoked;

    /// <summary>Whether the server permits file transfer for this incoming session; a
    /// notification without permits allows it.</summary>
    public static bool ServerFiles(JsonElement incoming) =>
        !incoming.TryGetProperty("permits", out var p)
        || p.ValueKind != JsonValueKind.Object
        || p.TryGetProperty("files", out var f) && f.ValueKind == JsonValueKind.True;

    /// <summary>Whether the server marks this incoming session as unattended.</summary>
    public static bool ServerUnattended(JsonElement incoming) =>
        incoming.TryGetProperty("permits", out var p)
        && p.ValueKind == JsonValueKind.Object
        && Json.Bool(p, "unattended");

    /// <summary>What the server permits for this session; both when it sends no permits.</summary>
    public static (bool Control, bool Login) ServerPermits(JsonElement incoming)
    {
        // A missing or malformed permits object means full permission; a present object grants
        // only the flags set true.
        if (!incoming.TryGetProperty("permits", out var p) || p.ValueKind != JsonValueKind.Object)
            return (true, true);
        return (Json.Bool(p, "control"), Json.Bool(p, "login"));
    }
}
