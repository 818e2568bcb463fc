namespace EvvoTix.Poc.Session;

/// <summary>
/// Sunucu bağlantısını elinde tutan varlık: bağlantıyı kurar, olayları dinler, kopunca yeniden
/// kurar. Gelen teklifler uzak oturuma dönüştürülür; izni kalkan ve şu an oturumdaki uzak'ın
/// bağlantısı derhal kesilir.
/// </summary>
public sealed partial class ConsoleHost : IAsyncDisposable
{
    /// <summary>Ekran-devri nedeni.</summary>
    public const string HandoverReason = "giris-ekrani-devredildi";

    private readonly ClientConfig _cfg;
    private readonly DeviceIdentity _key;
    private readonly Func<IReadOnlyCollection<string>> _allowed;
    private readonly IConsoleScreen _screen;
    private readonly DiagLog? _log;
    private readonly string _name;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _gate = new();

    private PeerChannel? _active;
    private ServerClient? _client;
    private Task? _run;

    public bool UseIce { get; init; } = true;

    public long Accepted;
    public long Rejected;
    public bool Connected => Volatile.Read(ref _client) is not null;

    /// <summary>Şu an anlaşılmış ve açık bir uzak oturum var mı?</summary>
    public bool SessionActive
    {
        get { lock (_gate) return _active is { IsClosed: false }; }
    }

    /// <summary>Uzak oturum açık mı, ya da son uzak oturum bu süre içinde mi kapandı?</summary>
    public bool RemoteSessionRecent(TimeSpan within) =>
        SessionActive ||
        (Volatile.Read(ref _lastSessionEndTicks) is var t and > 0 &&
         DateTime.UtcNow.Ticks - t < within.Ticks);

    private long _lastSessionEndTicks;

    public ConsoleHost(ClientConfig cfg, DeviceIdentity consoleKey,
        Func<IReadOnlyCollection<string>> allowedViewers, IConsoleScreen screen,
        DiagLog? log, string name)
    {
        _cfg = cfg;
        _key = consoleKey;
        _allowed = allowedViewers;
        _screen = screen;
        _log = log;
        _name = name;
    }

    public void Start() => _run ??= Task.Run(() => RunAsync(_cts.Token));

    /// <summary>
    /// Bağlantıyı kur, event'leri dinle, kopunca yeniden kur.
    /// Anahtar sunucuca tanınmadıysa uzun bekleme (UnknownKeyRetry).
    /// </summary>
    private async Task RunAsync(CancellationToken ct)
    {
        // Pauses run from 2 to 60 seconds; the third value is passed to the backoff's own reset
        // rule, whose details are in that type, so the connection duration measured below is what
        // it uses to decide whether to start over.
        var backoff = new LockScreen.ReconnectBackoff(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(60),
            TimeSpan.FromSeconds(30));
        while (!ct.IsCancellationRequested)
        {
            // Taken before connecting, so a failed connect counts as a near-zero connection and
            // keeps the pause growing.
            var connectedAt = DateTime.UtcNow;
            try
            {
                try
                {
                    await using var client = await ServerClient.ConnectAsync(_cfg, _key, ct)
                        .ConfigureAwait(false);

                    // Continuations run asynchronously so the Disconnected handler never resumes
                    // this loop inline on the client's own thread.
                    var closed = new TaskCompletionSource<string>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    // TrySetResult, because several disconnect events may fire and only the first
                    // reason is kept.
                    client.Disconnected += why => closed.TrySetResult(why);
                    // Uzak oturum teklifi gelince.
                    client.Incoming += m => HandleIncomingAsync(client, m, ct);
                    // İzni kalkan ve şu an oturumdaki uzak'ın bağlantısı derhal kesilir.
                    client.SessionRevoked += fps =>
                    {
                        PeerChannel? ch;
                        // Copy the active channel under the lock, then compare and close outside
                        // it, so ByeAsync never runs while _gate is held.
                        lock (_gate) ch = _active;
                        // Fingerprints are compared with Tls.FixedEquals rather than ordinary
                        // string equality; only the live session's peer is closed, other revoked
                        // keys are ignored here.
                        if (ch is not null && fps.Any(f => Tls.FixedEquals(f, ch.PeerFingerprint)))
                            _ = ch.ByeAsync("BELTARO Server yöneticisi bu bağlantı yetkisini kaldırdı");
                    };
                    // Published only after every handler is attached, so Connected turns true only
                    // for a fully wired client.
                    Volatile.Write(ref _client, client);
                    _log?.Event("console.connected", ("device", client.DeviceId));

                    // Cancellation ends this wait with OperationCanceledException, which the
                    // filter below turns into leaving the loop.
                    var why = await closed.Task.WaitAsync(ct).ConfigureAwait(false);
                    // The reason is cut to 60 characters before logging.
                    _log?.Event("console.disconnected",
                        ("why", why.Length > 60 ? why[..60] : why));
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                catch (UnauthorizedAccessException)
                {
                    // An unknown key skips the normal backoff and waits UnknownKeyRetry (15
                    // minutes by default) before trying again.
                    _log?.Event("console.unknown_key");
                    Volatile.Write(ref _client, null);
                    try { await Task.Delay(UnknownKeyRetry, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                    continue;
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // Only the exception type is logged, not its message.
                    _log?.Event("console.connect_failed", ("type", ex.GetType().Name));
                }
            }
            finally
            {
                // Cleared on every exit path, so Connected never reports a client that has been
                // disposed.
                Volatile.Write(ref _client, null);
            }

            // 2-60 sn; bağlantı yeterince uzun sürdüyse baştan, yoksa kalınan yerden.
            var after = DateTime.UtcNow - connectedAt;
            var delay = backoff.Next(after);
            // Cancellation during the pause stops the loop instead of starting another attempt.
            try { await NetworkWake.DelayAsync(delay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync("hizmet durdu").ConfigureAwait(false);
        _cts.Dispose();
    }

    /// <summary>Anahtar sunucuca tanınmadığında yeniden deneme aralığı.</summary>
    public TimeSpan UnknownKeyRetry { get; init; } = TimeSpan.FromMinutes(15);
}
