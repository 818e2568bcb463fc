/*
 * Implements a lazy clipboard exchange over a peer channel. The side that owns a clipboard
 * announces item metadata under a fresh id, and the other side asks for the content by that id
 * only when it is needed. LazyClipboardProtocol builds and parses the v=2 JSON messages.
 * LazyClipboardLink plays both roles on one connection: it takes parsed messages from the
 * channel's LazyClipboardMessage event and reports what happens through its own events. On the
 * fetching side, one pending TaskCompletionSource ends either with a delivery through
 * TryTakeDelivery or with null through Fail.
 */
using System.Text;
using System.Text.Json;

namespace EvvoTix.Poc.Session;

/// <summary>
/// Tembel pano protokolü. Taşıyan taraf panodaki öğeleri (tür, yol, boyut)
/// anons eder. Takılan taraf içeriği ancak yapıştırırken, anons id'siyle
/// ister (fetch). Aktarılamayan pano için "blocked", çekilemeyen içerik için
/// "fetchfail" gönderilir. Bütün mesajlar v=2 JSON'dur.
/// </summary>
public static class LazyClipboardProtocol
{
    public const string Cap = "clip2";

    /// <summary>
    /// Each kind is sent as its lower-cased enum name, so Kind.File goes out as "file". The
    /// sensitive flag covers the whole announce, not single items.
    /// </summary>
    public static byte[] Announce(
        int id, IReadOnlyList<ClipboardSync.Item> items, bool sensitive) =>
        JsonSerializer.SerializeToUtf8Bytes(new
        {
            v = 2, op = "announce", id, sensitive,
            items = items.Select(i => new {
                kind = i.Kind.ToString().ToLowerInvariant(),
                path = i.Path, size = i.Size,
            }),
        });

    /// <summary>files = dosyalar da istenir (tam getir); false = yalnız satır içi biçimler.</summary>
    public static byte[] Fetch(int id, bool files) =>
        JsonSerializer.SerializeToUtf8Bytes(
            new { v = 2, op = "fetch", id, files });

    /// <summary>
    /// The reason is cut to at most 200 chars, so a 250-char reason goes out as its first 200.
    /// </summary>
    public static byte[] Blocked(int id, string why) =>
        JsonSerializer.SerializeToUtf8Bytes(new
        {
            v = 2, op = "blocked", id, why = why.Length > 200 ? why[..200] : why,
        });

    /// <summary>
    /// Same shape and 200-char cap as Blocked, with op "fetchfail".
    /// </summary>
    public static byte[] FetchFailed(int id, string why) =>
        JsonSerializer.SerializeToUtf8Bytes(new
        {
            v = 2, op = "fetchfail", id, why = why.Length > 200 ? why[..200] : why,
        });

    /// <summary>
    /// v=2 mesajı ise true; bozuk bir v=2 mesajında <paramref name="message"/> null kalır.
    /// Geçersiz öğeli anonsun Items'ı null, Why nedeni taşır. v=2 olmayan (clip1) gövde false.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> json, out Message? message)
    {
        // Starting at null means every false return, and the malformed-v2 true return, leave
        // message null.
        message = null;
        JsonElement m;
        // Malformed JSON gives false, the same result as a body that is not v=2.
        try { m = JsonSerializer.Deserialize<JsonElement>(json); }
        catch (JsonException) { return false; }
        // Anything other than an object whose integer v equals 2 gives false, for example {"v":1}.
        if (m.ValueKind != JsonValueKind.Object || !m.TryGetProperty("v", out var v)
            || !v.TryGetInt32(out var ver) || ver != 2) return false;
        // A v=2 message with no integer id or an empty op still returns true, but message stays
        // null.
        if (!m.TryGetProperty("id", out var idEl) || !idEl.TryGetInt32(out var id)
            || Json.Str(m, "op") is not { Length: > 0 } op) return true;
        List<ClipboardSync.Item>? items = null;
        // The reason is read for every op, and only string values are used.
        string? why = m.TryGetProperty("why", out var w) && w.ValueKind == JsonValueKind.String ? w.GetString() : null;
        if (op == "announce")
        {
            // A missing items array sets a reason and leaves Items null. Otherwise ParseItems
            // returns the list and the reason together.
            if (!m.TryGetProperty("items", out var arr)) why = "öğe listesi yok";
            else (items, why) = ClipboardSync.ParseItems(arr, "kind", "path", "size");
        }
        // Files and Sensitive are read for every op. In the link, only fetch uses Files and only
        // announce uses Sensitive.
        message = new Message(op, id, Json.Bool(m, "files"), why, items, Json.Bool(m, "sensitive"));
        return true;
    }

    /// <summary>
    /// One flat record serves all ops, and fields that do not apply to an op keep default values.
    /// </summary>
    public sealed record Message(
        string Op, int Id, bool Files, string? Why,
        List<ClipboardSync.Item>? Items, bool Sensitive);
}

/// <summary>Tembel panonun iki rolü (taşıyan ve takılan), bir bağlantıda.
/// Taraf etkileri olay olarak çıkar.</summary>
public sealed partial class LazyClipboardLink : IDisposable
{
    readonly PeerChannel _ch;
    readonly ClipboardReceiver _rx;
    readonly DiagLog? _log;
    /// <summary>
    /// Guards the mutable link state below; the offer has its own separate lock.
    /// </summary>
    readonly object _gate = new();
    readonly SemaphoreSlim _fetchOne = new(1, 1);
    /// <summary>
    /// Incremented under the lock, so the first announce or blocked notice gets id 1.
    /// </summary>
    int _nextId;
    bool _disposed;
    int _offerId = -1;
    /// <summary>
    /// Builds content for the current announce; it is set to null after a blocked notice.
    /// </summary>
    Func<bool, CancellationToken, Task<ClipboardSync.Offer?>>? _resolve;
    /// <summary>
    /// Cancelled whenever a new announce, a blocked notice or Dispose replaces the current offer.
    /// </summary>
    CancellationTokenSource? _serveCts;
    TaskCompletionSource<ClipboardDelivery?>? _pending;
    /// <summary>
    /// Matched against incoming fetchfail ids; -1 while nothing is pending.
    /// </summary>
    int _pendingId = -1;
    /// <summary>
    /// Stamped under the lock whenever the receiver starts or reports progress.
    /// </summary>
    DateTime _lastProgress;
    RemoteOffer? _latest;
    static int s_transfer;

    /// <summary>Taşıyan tarafta ilerleme (gönderilen, toplam).</summary>
    public IProgress<(long Sent, long Total)>? ServeProgress { get; set; }

    public Func<bool>? FilesAllowed { get; set; }

    /// <summary>Tanılama kayıtlarında oturumu ayırt eden etiket.</summary>
    public string Tag { get; set; } = "";

    /// <summary>Karşıdan bir anons ya da "aktarılamıyor" bildirimi geldiğinde.</summary>
    public event Action<RemoteOffer>? Announced;

    public event Action<bool>? Serving;

    /// <summary>Bekleyen çekim başarısız olduğunda; nedeni taşır.</summary>
    public event Action<string>? FetchFailed;

    public sealed partial class RemoteOffer : ILazyClipSource
    {
        readonly LazyClipboardLink _link;
        /// <summary>
        /// Cached deliveries, where _all is the one with files; readers below prefer _all over
        /// _inline.
        /// </summary>
        ClipboardDelivery? _inline;
        ClipboardDelivery? _all;
        Task<ClipboardDelivery?>? _inlineTask, _allTask;
        public int Id { get; }
        public IReadOnlyList<ClipboardSync.Item> Items { get; }
        public bool Sensitive { get; }

        /// <summary>Gönderen bu kopyayı aktaramıyor; doluysa nedeni.</summary>
        public string? BlockedWhy { get; init; }

        public LazyClipboardLink Link => _link;
        readonly object _gate = new();

        internal RemoteOffer(
            LazyClipboardLink link, int id,
            IReadOnlyList<ClipboardSync.Item> items, bool sensitive)
        {
            _link = link; Id = id; Items = items; Sensitive = sensitive;
        }

        /// <summary>
        /// A directory alone is enough to make this true.
        /// </summary>
        public bool HasFiles => Items.Any(i =>
            i.Kind is ClipboardSync.Kind.File or ClipboardSync.Kind.Dir);

        /// <summary>
        /// Uses a cached delivery first and falls back to Get(files: false) only when none is
        /// cached.
        /// </summary>
        public byte[]? GetInline(ClipboardSync.Kind kind)
        {
            ClipboardDelivery? d;
            lock (_gate) d = _all ?? _inline;
            d ??= Get(files: false);
            return d is null ? null : Pick(d, kind);
        }

        /// <summary>
        /// Always calls Get(files: true). Returns null when files were dropped or no top-level path
        /// exists, even if other paths came through.
        /// </summary>
        public IReadOnlyList<string>? GetFiles()
        {
            var d = Get(files: true);
            return d is { FilesDropped: false, TopLevelPaths.Count: > 0 }
                ? d.TopLevelPaths : null;
        }

        /// <summary>
        /// Reads the cache only and never starts a fetch.
        /// </summary>
        public ClipboardDelivery? Fetched
        {
            get { lock (_gate) return _all ?? _inline; }
        }

        /// <summary>
        /// Text, Rtf and Html are re-encoded as UTF-8 bytes and Png is returned as is. File, Dir
        /// and any other kind give null.
        /// </summary>
        static byte[]? Pick(ClipboardDelivery d, ClipboardSync.Kind kind) => kind switch
        {
            ClipboardSync.Kind.Text => d.Text is null ? null : Encoding.UTF8.GetBytes(d.Text),
            ClipboardSync.Kind.Rtf => d.Rtf is null ? null : Encoding.UTF8.GetBytes(d.Rtf),
            ClipboardSync.Kind.Html => d.Html is null ? null : Encoding.UTF8.GetBytes(d.Html),
            ClipboardSync.Kind.Png => d.Png,
            _ => null,
        };
    }

    /// <summary>Çekimde ilerleme gelmezse beklenecek süre; varsayılan 30 sn.</summary>
    public static TimeSpan IdleTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Stays -1 until the first announce or blocked notice.
    /// </summary>
    public int AnnouncedId { get { lock (_gate) return _offerId; } }

    public LazyClipboardLink(PeerChannel ch, ClipboardReceiver rx, DiagLog? log)
    {
        _ch = ch; _rx = rx; _log = log;
        ch.LazyClipboardMessage += OnMessage;
        // Both Progress and Started refresh the last-progress time.
        rx.Progress += (_, _) => { lock (_gate) _lastProgress = DateTime.UtcNow; };
        rx.Started += (_, _) => { lock (_gate) _lastProgress = DateTime.UtcNow; };
        // A receiver rejection fails the pending fetch with the reason prefixed.
        rx.Rejected += why => Fail("reddedildi: " + why);
        // Closing the channel disposes the link, so Dispose may run more than once.
        ch.Closed += _ => Dispose();
    }

    /// <summary>Panodaki öğeleri karşıya anons eder; içerik istenince
    /// <paramref name="resolve"/> ile hazırlanır.</summary>
    public async Task<bool> AnnounceAsync(
        IReadOnlyList<ClipboardSync.Item> items, bool sensitive,
        Func<bool, CancellationToken, Task<ClipboardSync.Offer?>> resolve)
    {
        // Returns false without sending and without using an id when clipboard use is off, the
        // peer lacks lazy support, or the count is 0 or above MaxItems.
        if (!_ch.ClipboardAllowed || !_ch.PeerHasLazyClipboard || items.Count == 0 || items.Count > ClipboardSync.MaxItems)
            return false;
        int id;
        lock (_gate)
        {
            // The new id replaces the current offer, and any serve still running for the old offer
            // is cancelled. A cancel on an already disposed source is ignored.
            id = ++_nextId; _offerId = id; _resolve = resolve;
            try { _serveCts?.Cancel(); } catch (ObjectDisposedException) { }
        }
        // Sending happens outside the lock. State is already updated even when the send fails, so
        // _offerId can name an id the peer never received.
        var ok = await _ch.TrySendLazyAsync(LazyClipboardProtocol.Announce(id, items, sensitive)).ConfigureAwait(false);
        _log?.Event("clipboard.announced", ("id", id),
            ("session", Tag), ("items", items.Count),
            ("files", items.Count(i => i.Kind == ClipboardSync.Kind.File)),
            ("bytes", items.Sum(i => i.Size)), ("ok", ok));
        return ok;
    }

    /// <summary>Hazır bir pano içeriğini anons eder; dosyasız çekimde
    /// yalnız satır içi biçimler verilir.</summary>
    public async Task<bool> AnnounceAsync(ClipboardSync.Offer offer)
    {
        // Wraps a ready offer: the full offer is returned when files are asked for, and
        // WithoutFiles otherwise. The cancellation token is ignored.
        return await AnnounceAsync(ClipboardSync.ItemsOf(offer), offer.Sensitive,
            (files, _) => Task.FromResult<ClipboardSync.Offer?>(
                files ? offer : WithoutFiles(offer)));
    }
    /// <summary>
    /// Copies only the inline formats and the Sensitive flag; everything else keeps its default.
    /// </summary>
    public static ClipboardSync.Offer WithoutFiles(ClipboardSync.Offer o) =>
        new()
        {
            Text = o.Text, Rtf = o.Rtf, Html = o.Html, Png = o.Png,
            Sensitive = o.Sensitive,
        };

    /// <summary>Pano aktarılamıyorsa karşıya nedenini anons eder; önceki
    /// anons ve süren çekim geçersiz olur.</summary>
    public async Task<bool> AnnounceBlockedAsync(string why)
    {
        // Same channel checks as AnnounceAsync, without the item checks.
        if (!_ch.ClipboardAllowed || !_ch.PeerHasLazyClipboard) return false;
        int id;
        lock (_gate)
        {
            // Clearing _resolve leaves the blocked id with no content to serve.
            id = ++_nextId; _offerId = id; _resolve = null;
            try { _serveCts?.Cancel(); } catch (ObjectDisposedException) { }
        }
        // The reason is capped at 200 chars in the message and 60 chars in the log.
        var ok = await _ch.TrySendLazyAsync(LazyClipboardProtocol.Blocked(id, why)).ConfigureAwait(false);
        _log?.Event("clipboard.announced_blocked", ("id", id),
            ("session", Tag), ("ok", ok), ("why", why.Length > 60 ? why[..60] : why));
        return ok;
    }

    // ═══ Takılan taraf ═══════════════════════════════════════════════════

    public RemoteOffer? Latest { get { lock (_gate) return _latest; } }
    public bool FetchPending { get { lock (_gate) return _pending is not null; } }

    /// <summary>
    /// The pending source is taken and cleared atomically, then completed outside the lock. Returns
    /// false when nothing was pending. The delivery is not checked against _pendingId.
    /// </summary>
    public bool TryTakeDelivery(ClipboardDelivery d)
    {
        TaskCompletionSource<ClipboardDelivery?>? p;
        lock (_gate) { p = _pending; _pending = null; _pendingId = -1; }
        return p?.TrySetResult(d) ?? false;
    }

    /// <summary>Bekleyen çekimi iptal eder.</summary>
    public void CancelFetch() => Fail("iptal");

    /// <summary>
    /// Takes the pending source the same way TryTakeDelivery does; with none pending, nothing is
    /// logged or raised.
    /// </summary>
    void Fail(string why)
    {
        TaskCompletionSource<ClipboardDelivery?>? p;
        lock (_gate) { p = _pending; _pending = null; _pendingId = -1; }
        if (p is null) return;
        _log?.Event("clipboard.fetch_failed", ("why", why.Length > 80 ? why[..80] : why));
        // The finally block makes the waiter receive null even if a FetchFailed handler throws.
        try { FetchFailed?.Invoke(why); }
        finally { p.TrySetResult(null); }
    }

    void OnMessage(LazyClipboardProtocol.Message m)
    {
        // Ops other than the four below are ignored.
        switch (m.Op)
        {
            case "announce":
                // An invalid announce is logged and dropped, and _latest keeps the previous offer.
                if (m.Items is null) { _log?.Event("clipboard.announce_rejected", ("why", m.Why ?? "geçersiz")); return; }
                var latest = new RemoteOffer(this, m.Id, m.Items, m.Sensitive);
                lock (_gate) _latest = latest;
                _log?.Event("clipboard.announce_received", ("id", m.Id), ("session", Tag),
                    ("items", m.Items.Count), ("bytes", m.Items.Sum(i => i.Size)));
                Announced?.Invoke(latest);
                break;
            case "blocked":
                // A blocked notice becomes an offer with no items, not sensitive, and a default
                // reason.
                var blocked = new RemoteOffer(this, m.Id, Array.Empty<ClipboardSync.Item>(), false)
                { BlockedWhy = m.Why ?? "aktarılamıyor" };
                lock (_gate) _latest = blocked;
                _log?.Event("clipboard.blocked_received", ("id", m.Id), ("session", Tag),
                    ("why", blocked.BlockedWhy.Length > 60 ? blocked.BlockedWhy[..60] : blocked.BlockedWhy));
                Announced?.Invoke(blocked);
                break;
            // Serving starts without being awaited, so this handler returns at once.
            case "fetch": _ = ServeAsync(m.Id, m.Files); break;
            case "fetchfail":
                lock (_gate)
                {
                    // A fetchfail for any id other than the pending one is ignored, so a late
                    // failure for an earlier fetch cannot end a newer one.
                    if (_pendingId != m.Id) return;
                }
                Fail(m.Why ?? "gönderen veremedi");
                break;
        }
    }

    public void Dispose()
    {
        // The _disposed flag makes repeat calls return early; the first call also cancels any
        // serve in progress.
        lock (_gate) { if (_disposed) return; _disposed = true; try { _serveCts?.Cancel(); } catch (ObjectDisposedException) { } }
        _ch.LazyClipboardMessage -= OnMessage;
        // Any waiting fetch ends with null and the reason that the connection closed.
        Fail("bağlantı kapandı");
    }
}
