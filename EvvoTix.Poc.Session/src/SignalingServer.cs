/*
 * Accepts TCP connections on one or more listeners and limits them by a global count, a per-IP
 * count and a weighted per-IP failure score. Each accepted connection is handed to HandleAsync
 * together with a release callback that frees its slots. Device and invite records are kept in
 * lists guarded by _gate and are saved whole to JSON files in the data directory; most changes
 * reload from disk first. ControlLoop dispatches the frames of authenticated connections.
 * ConnectAsync brokers a session by storing a pending relay and a signaling record under a random
 * session id. Signals are forwarded between the two sides until the signal window closes, and
 * RelayAsync later pairs both raw streams and pumps bytes between them. Two background loops,
 * started by Start, poll for permission changes and update-offer changes and apply them to live
 * connections.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using EvvoTix.Poc.Session.Update;

namespace EvvoTix.Poc.Session;

/// <summary>
/// Uzak masaüstü sinyalleşme sunucusu: davetle veya onaylı istekle cihaz kaydı,
/// izin verilen host'ların listesi, izleyici–host oturum aracılığı, oturum
/// baytlarının aktarımı (relay) ve host güncellemelerinin dağıtımı.
/// Kontrol çerçeveleri yalnız kayıtlı ve geri alınmamış cihaz anahtarlarından
/// kabul edilir; kimliği doğrulanmamış bağlantılar sıkı sınırlara tabidir.
/// </summary>
public sealed partial class SignalingServer : IAsyncDisposable
{
    /// <summary>
    /// Cap used by CleanAlias and by the name check in CreateInvite.
    /// </summary>
    public const int MaxAliasLength = 40;
    /// <summary>
    /// ForwardSignalAsync compares this against the raw JSON text length of a signal's data, so it
    /// counts characters rather than encoded bytes.
    /// </summary>
    public const int MaxSignalBytes = 8192;
    /// <summary>
    /// Counted per SessionInfo through Interlocked; every signal past this count is dropped without
    /// an error reply.
    /// </summary>
    public const int MaxSignalsPerSession = 200;

    /// <summary>
    /// Weights added to an IP's failure score by Fail; Blocked compares the running sum with the
    /// configured budget. For example, two rejected enrollments add 4 + 4 = 8 within one window.
    /// </summary>
    private const int WeightProtocol = 1;
    private const int WeightBadFirstMessage = 2;
    private const int WeightAuth = 4;

    /// <summary>
    /// Capability strings a connection may list in its hello caps; console1 lets a connection list
    /// and reach console connections, and acl1 lets a host receive session-revoked frames.
    /// </summary>
    public const string ConsoleCap = "console1";
    public const string AclCap = "acl1";

    /// <summary>
    /// Sessions accept signals for this long after ConnectAsync, and their records are removed 5
    /// seconds after the window ends.
    /// </summary>
    private static readonly TimeSpan SignalWindow = TimeSpan.FromMinutes(2);

    /// <summary>Bir güncelleme aktarımı en çok bu kadar sürebilir.</summary>
    public static TimeSpan UpdateTransferTimeout { get; set; } = TimeSpan.FromMinutes(30);

    /// <summary>Erişim izni değişikliğinin etkin bağlantılara yansıma sıklığı.
    /// Test süreçlerinde daha kısa değerler kullanılabilir.</summary>
    public static TimeSpan AccessPollInterval { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>Güncelleme sunumu değişimi dosya damgasıyla bu aralıkta yoklanır.</summary>
    public static TimeSpan OfferPollInterval { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>Kayıtlı cihaz; kimliği sunucu anahtarı parmak izine bağlıdır.</summary>
    public sealed record Device(string Id, string Name, string Role, string Fingerprint,
        DateTimeOffset Created, bool Revoked, string? Alias = null, bool Retired = false,
        ConsoleBinding? Console = null)
    {
        /// <summary>Yönetici listelerinde takma ad görünür; protokol ve
        /// bağlantı denetimi özgün Name ile sürer.</summary>
        public string Display => string.IsNullOrWhiteSpace(Alias) ? Name : Alias;
    }

    /// <summary>
    /// Only the hash of an invite token is stored; ExpiresUnix is in Unix seconds and Used marks an
    /// invite that has already been consumed.
    /// </summary>
    sealed record InviteRecord(string TokenHash, string Name, string Role,
        long ExpiresUnix, bool Used);

    /// <summary>
    /// One authenticated connection. The same type is stored in _online, _console and _viewers,
    /// keyed by device id.
    /// </summary>
    sealed class Online
    {
        // Host'un "presence" çerçevesiyle bildirdiği ekran durumu; boş: bilinmiyor.
        public volatile string DisplayState;
        /// <summary>
        /// DisplayState starts empty, which means unknown until a presence frame arrives.
        /// </summary>
        public Online(Device device, FrameStream stream, string machine, string[] caps, bool isConsole = false)
        {
            Device = device; Stream = stream; Machine = machine;
            Caps = caps; IsConsole = isConsole;
            DisplayState = "";
        }
        public Device Device { get; }
        public FrameStream Stream { get; }
        public string Machine { get; }
        /// <summary>Bağlantının bildirdiği destekler (hello 'caps').</summary>
        public string[] Caps { get; }
        /// <summary>Konsol (oturum açma ekranı) bağlantısı mı.</summary>
        public bool IsConsole { get; }
        /// <summary>
        /// IsIndustrial treats a true value here as industrial, whatever the device's name is.
        /// </summary>
        public bool TwinCat { get; init; }
    }

    /// <summary>
    /// Signaling state for a brokered session, kept in _sessions under the session id until the
    /// removal task scheduled by ConnectAsync runs.
    /// </summary>
    sealed class SessionInfo
    {
        public required string HostId { get; init; }
        public required string ViewerId { get; init; }
        public required DateTimeOffset Expires { get; init; }
        /// <summary>
        /// A field rather than a property so that Interlocked.Increment can count signals
        /// atomically.
        /// </summary>
        public int Signals;
        /// <summary>
        /// Pins the connection chosen at connect time, console or normal, so viewer signals reach
        /// that same connection.
        /// </summary>
        public Online? HostConn { get; init; }
    }

    /// <summary>
    /// Rendezvous record for the two raw relay connections of one session; each side proves itself
    /// with its own token, matched against the stored hash.
    /// </summary>
    sealed class PendingRelay
    {
        public required string SessionId { get; init; }
        public required string HostId { get; init; }
        public required string ViewerId { get; init; }
        public required string HostTokenHash { get; init; }
        public required string ViewerTokenHash { get; init; }
        public required DateTimeOffset Expires { get; init; }
        /// <summary>
        /// Set under lock(pr) by whichever side arrives; the release callbacks are called when the
        /// relay ends, or cleared if a side gives up waiting.
        /// </summary>
        public Stream? HostSide;
        public Stream? ViewerSide;
        public Action? HostRelease;
        public Action? ViewerRelease;
        /// <summary>
        /// Completed by the second side to arrive, or cancelled by the 65-second cleanup.
        /// Continuations run asynchronously so the waiting side does not resume inline inside the
        /// completing call.
        /// </summary>
        public readonly TaskCompletionSource Paired = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Byte counters kept as fields so that Interlocked can update and read them from the pump
    /// tasks and from Status.
    /// </summary>
    sealed class RelayBytes
    {
        public long ToViewer;
        public long ToHost;
    }

    /// <summary>
    /// Handle is a keyed hash of the session id that the status screen shows and EndRelay accepts;
    /// A and B are the two raw streams.
    /// </summary>
    sealed record LiveRelay(string HostId, string ViewerId, DateTimeOffset Started,
        string Handle, Stream A, Stream B, RelayBytes Bytes);

    /// <summary>Takma adı temizler: denetim karakterleri, kenar boşlukları ve
    /// üst sınır; boş kalırsa yok sayılır.</summary>
    public static string? CleanAlias(string? alias)
    {
        // A null alias stays null, which means no alias.
        if (alias == null) return null;
        // Control characters are stripped before trimming, then the text is cut to 40 characters
        // and trimmed again, because the cut can leave a trailing space. For example, " \tAb\n "
        // becomes "Ab", and input that is only whitespace becomes null.
        string a = new(alias.Where(c => !char.IsControl(c)).ToArray());
        a = a.Trim();
        if (a.Length > MaxAliasLength) a = a[..MaxAliasLength].Trim();
        return a.Length == 0 ? null : a;
    }

    /// <summary>
    /// change receives null when the device has no entry yet, otherwise the previous entry.
    /// </summary>
    private void TrackUpdate(string id, Func<ServerStatus.UpdateInfo?, ServerStatus.UpdateInfo> change) =>
        _updateState.AddOrUpdate(id, _ => change(null), (_, old) => change(old));

    /// <summary>
    /// When set, ping frames get no pong, so tests can make a connection look unresponsive.
    /// </summary>
    public bool FreezeForTests { get; set; }

    /// <summary>Sunucu kimlik anahtarı parmak izi.</summary>
    public string Fingerprint => _id.Fingerprint;

    /// <summary>Sunucu izleme ekranı için bellek içi durum — anahtar/token içermez.</summary>
    public ServerStatus.Snapshot Status(string version)
    {
        // Devices are copied under the lock and the snapshot is built outside it; NameOf below
        // resolves ids against that copy and shows "?" for unknown ones.
        var now = DateTimeOffset.UtcNow;
        List<Device> devs;
        lock (_gate) devs = _devices.ToList();
        var offers = _updates.Offers();
        string NameOf(string id) =>
            devs.FirstOrDefault(d => d.Id == id)?.Display ?? "?";
        var devices = devs.Select(d =>
        {
            // A revoked device never counts as online. A host counts if it has either a normal or
            // a console connection, and any other role only if it is in _viewers.
            bool onNow = !d.Revoked && (d.Role == "host"
                ? _online.ContainsKey(d.Id) || _console.ContainsKey(d.Id)
                : _viewers.ContainsKey(d.Id));
            // A missing presence entry yields the default tuple, so last-seen is null. While
            // online, last-seen reports the current time.
            _presence.TryGetValue(d.Id, out var last);
            _updateState.TryGetValue(d.Id, out var upd);
            return new ServerStatus.DeviceInfo(d.Name, d.Role, d.Revoked, onNow,
                onNow ? last.Connected : null,
                last.Seen == default ? null : (onNow ? now : last.Seen), d.Created,
                d.Alias, d.Retired, upd, ControlOf(d, offers));
        })
            .OrderByDescending(d => d.Online).ThenBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // Relay byte counters are read with Interlocked.Read because the pump tasks keep adding to
        // them.
        var sessions = _liveRelays.Values.OrderBy(r => r.Started)
            .Select(r => new ServerStatus.SessionItem(NameOf(r.HostId), NameOf(r.ViewerId),
                r.Started, r.Handle, Interlocked.Read(ref r.Bytes.ToViewer),
                Interlocked.Read(ref r.Bytes.ToHost)))
            .ToList();
        List<ServerStatus.RequestItem> requests;
        // Both queues are plain Queue instances, so they are locked; reversing puts the newest
        // entry first.
        lock (_recentRequests)
            requests = _recentRequests.Reverse()
                .Select(r => new ServerStatus.RequestItem(NameOf(r.host), NameOf(r.viewer), r.control, r.at))
                .ToList();
        List<ServerStatus.ErrorItem> errors;
        lock (_recentErrors) errors = _recentErrors.Reverse().ToList();
        // Uptime is the elapsed time since StartedAt in whole seconds, truncated.
        return new ServerStatus.Snapshot(ServerStatus.Schema, version, StartedAt,
            (long)(now - StartedAt).TotalSeconds, Connections, Volatile.Read(ref ActiveRelays),
            devices, sessions, requests, errors, now, Interlocked.Read(ref TotalRelayedBytes));
    }

    /// <summary>
    /// Installed versions reported in a check must match this (1–32 letters, digits, dots, dashes
    /// or pluses); anything else is treated as not reported.
    /// </summary>
    private static readonly Regex VersionText = new(@"^[0-9A-Za-z.\-+]{1,32}$");

    /// <summary>Listedeki her host için dağıtım özeti: sunum, bakım modu ve son yanıt.
    /// Çevrimdışı cihaz da listelenir.</summary>
    private ServerStatus.UpdateControl? ControlOf(Device d, IReadOnlyList<OfferEntry> offers)
    {
        // Only non-revoked hosts get a distribution summary; offline hosts still get one, with
        // online false.
        if (d.Role != "host" || d.Revoked) return null;
        var o = offers.FirstOrDefault(x => x.Device == d.Id);
        // Online here means a normal connection that advertises the update-push capability;
        // console connections are not counted.
        bool online = _online.TryGetValue(d.Id, out var c)
            && c.Caps.Contains(UpdatePush.Cap);
        var maint = _updates.MaintenanceOf(d.Id);
        // The last ack is shown when there is no current offer, when it names the current offer,
        // or when it named no offer. For example, with offer "a1" active, an ack for "a0" is
        // hidden.
        bool acked = _acks.TryGetValue(d.Id, out var a) && (o == null || a.offer == o.Id || a.offer.Length == 0);
        return new ServerStatus.UpdateControl(o == null ? "none" : UpdatePush.ModeText(o.Mode),
            o?.Critical ?? false, o?.At, o?.By, online,
            IsIndustrial(d.Id),
            maint?.Until,
            acked ? a.result : null, acked ? a.detail : null, acked ? a.at : null);
    }

    /// <summary>
    /// Roles allowed to list hosts and open sessions; a host may also act as a viewer.
    /// </summary>
    private static bool CanConnectOut(Device d) => d.Role is "viewer" or "host";

    /// <summary>
    /// An empty machine string on either side never matches, so connections without a machine name
    /// are never treated as the same computer.
    /// </summary>
    private static bool SameMachine(string a, string b) =>
        a.Length > 0 && b.Length > 0 && Tls.FixedEquals(a, b);

    /// <summary>
    /// Guards _devices and _invites and the file writes that follow changes to them.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Caps concurrent update downloads; ServeUpdateAsync waits with a zero timeout, so excess
    /// requests get a busy reply instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _updateSlots =
        new(UpdateProtocol.MaxConcurrentDownloads, UpdateProtocol.MaxConcurrentDownloads);
    private readonly ConcurrentDictionary<string, ServerStatus.UpdateInfo> _updateState = new();
    /// <summary>
    /// Normal connections keyed by device id; _console holds login-screen connections of hosts and
    /// _viewers holds viewer connections.
    /// </summary>
    private readonly ConcurrentDictionary<string, Online> _online = new();
    private readonly ConcurrentDictionary<string, Online> _console = new();
    private readonly ConcurrentDictionary<string, Online> _viewers = new();
    /// <summary>
    /// Signaling state and pending relays, both keyed by session id.
    /// </summary>
    private readonly ConcurrentDictionary<string, SessionInfo> _sessions = new();
    private readonly ConcurrentDictionary<string, PendingRelay> _relays = new();
    /// <summary>
    /// Per-IP failure score and the start of its current window, maintained by Fail and read by
    /// Blocked.
    /// </summary>
    private readonly ConcurrentDictionary<string, (int Weight, DateTimeOffset First)> _failures = new();
    /// <summary>
    /// Open connection count per non-exempt IP; the entry is removed when its count would drop to
    /// zero.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _perIp = new();
    /// <summary>
    /// Time of each viewer's last accepted connect request, used for the minimum interval between
    /// requests.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _lastConnect = new();
    private readonly List<TcpListener> _listeners = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly List<Task> _accept = new();

    // Sunucu izleme ekranı için bellek içi sayaçlar ve son olaylar.
    private readonly ConcurrentDictionary<string, (DateTimeOffset? Connected, DateTimeOffset Seen)> _presence
        = new();
    /// <summary>
    /// Relays whose bytes are flowing, keyed by session id, for Status and EndRelay.
    /// </summary>
    private readonly ConcurrentDictionary<string, LiveRelay> _liveRelays = new();
    /// <summary>
    /// A random key per process, so handles change after a restart and cannot be computed from a
    /// session id without it.
    /// </summary>
    private readonly byte[] _handleKey = RandomNumberGenerator.GetBytes(32);
    private readonly Queue<(DateTimeOffset at, string host, string viewer, bool control)> _recentRequests = new();
    private readonly Queue<ServerStatus.ErrorItem> _recentErrors = new();
    private const int RecentMax = 20;

    // Aracılık edilmiş izleyici→host bağlantıları: an ve kontrol istenip istenmediği.
    private readonly ConcurrentDictionary<(string Source, string Host), (DateTimeOffset At, bool Control)> _brokered = new();
    // id → son güncelleme yanıtı
    private readonly ConcurrentDictionary<string, (string result, string? detail, DateTimeOffset at, string offer)> _acks = new();
    /// <summary>
    /// Device id → id of the offer last pushed to it; _blocked holds the offer id whose forced
    /// install was last reported as blocked for a device.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _pushed = new();
    private readonly ConcurrentDictionary<string, string> _blocked = new();

    /// <summary>
    /// Null when STUN is disabled or before Start.
    /// </summary>
    private StunResponder? _stun;
    private int _connections;
    /// <summary>
    /// TickCount64 value of the last limit log line, updated by compare-and-exchange.
    /// </summary>
    private long _lastLimitLog;

    /// <summary>
    /// HMAC-SHA256 of the ASCII session id under the per-process key, kept as the first 24 hex
    /// characters (96 bits).
    /// </summary>
    private string HandleOf(string sid)
    {
        byte[] mac = HMACSHA256.HashData(_handleKey, System.Text.Encoding.ASCII.GetBytes(sid));
        return Convert.ToHexStringLower(mac)[..24];
    }
    /// <summary>
    /// Public fields so that Interlocked and Volatile can be used on them directly.
    /// </summary>
    public int ActiveRelays;
    public long TotalRelayedBytes;
    public long SignalsForwarded;

    /// <summary>
    /// Before Start, or when nothing bound, this falls back to the configured bind endpoint.
    /// </summary>
    public IPEndPoint Endpoint => _listeners.Count > 0 ? (IPEndPoint)_listeners[0].LocalEndpoint : _bind;

    /// <summary>Bind edilmiş uç noktalar; birden çok dinleyici aynı süreç ve kimlikle açılabilir.</summary>
    public IReadOnlyList<IPEndPoint> Endpoints => _listeners
        .Select(l => (IPEndPoint)l.LocalEndpoint).ToList();
    public int Connections => Volatile.Read(ref _connections);

    /// <summary>
    /// Zero when STUN is not running.
    /// </summary>
    public int StunPort => _stun?.Endpoints.FirstOrDefault()?.Port ?? 0;
    public long StunAnswered => _stun?.Answered ?? 0;

    private readonly DeviceIdentity _id;
    private readonly DiagLog _log;
    private readonly IPEndPoint _bind;
    private readonly ServerOptions _opt;
    private readonly ServerLimits _lim;
    /// <summary>
    /// Reset by Start, so uptime counts from when listening began rather than from construction.
    /// </summary>
    public DateTimeOffset StartedAt { get; private set; } = DateTimeOffset.UtcNow;
    // Adresi henüz mevcut olmayan ek uç noktalar; sunucu hatası sayılmaz.
    private readonly List<(IPEndPoint Endpoint, string Reason)> _failedBinds = new();
    /// <summary>
    /// Filled by Start with extra endpoints whose address was not available.
    /// </summary>
    public IReadOnlyList<(IPEndPoint Endpoint, string Reason)> FailedBinds => _failedBinds;
    private readonly string _dir;
    private readonly List<Device> _devices;
    private readonly List<InviteRecord> _invites;
    private readonly HostUpdateStore _updates;
    private readonly PublicUpdates _public;
    private readonly UpdateHistory _history;
    public HostUpdateStore Updates => _updates;
    public PublicUpdates PublicUpdates => _public;
    public SecurityLog Security => _updates.Security;
    /// <summary>Kurulum dosyasının ve indirme sayfasının sunumu.</summary>
    public InstallerDownload Download { get; }
    /// <summary>Genel HTTPS yüzeyi.</summary>
    public HttpsSite Https { get; }

    public EnrollRequests EnrollRequests { get; }

    /// <summary>Sunucu merkezli erişim izinleri.</summary>
    public AccessControl Access { get; }

    /// <summary>
    /// The three update components share the same updates subfolder of the data directory.
    /// </summary>
    public SignalingServer(string dataDir, DeviceIdentity identity, IPEndPoint bind, DiagLog log,
        ServerOptions? options = null)
    {
        _dir = dataDir;
        _id = identity;
        _bind = bind;
        _log = log;
        _opt = options ?? new ServerOptions();
        _lim = _opt.Limits;
        // The directory must exist before the lists are loaded and before any SaveList writes.
        Directory.CreateDirectory(_dir);
        _devices = LoadList<Device>("devices.json");
        _invites = LoadList<InviteRecord>("invites.json");
        _updates = new HostUpdateStore(Path.Combine(_dir, "updates"));
        _history = new UpdateHistory(Path.Combine(_dir, "updates"));
        _public = new PublicUpdates(Path.Combine(_dir, "updates"), TimeProvider.System);
        EnrollRequests = new EnrollRequests(_dir, identity.Fingerprint, null);
        Access = new AccessControl(_dir);
        // Migration runs only with access control enabled and receives every device record,
        // revoked ones included; the log counts only non-revoked ones.
        if (_opt.AccessControl && Access.Migrate(_devices.Select(d => (d.Id, d.Role, d.Revoked))))
            _log.Event("access.migrated", ("devices", _devices.Count(d => !d.Revoked)));
        Download = new InstallerDownload(_dir, null, _opt.ReleaseKeys);
        Https = new HttpsSite(_dir, log, _opt.HttpsCertificate);
        // Önemli olaylar bellek içi listeye düşer — servisi durdurmadan teşhis edilebilsin.
        _log.Observed += (name, fields) =>
        {
            // Only notable events are kept, with at most RecentMax (20) entries and the oldest
            // dropped first.
            if (!ServerStatus.IsNotable(name)) return;
            lock (_recentErrors)
            {
                _recentErrors.Enqueue(new ServerStatus.ErrorItem(DateTimeOffset.UtcNow, name, ServerStatus.SafeDetail(fields)));
                while (_recentErrors.Count > RecentMax) _recentErrors.Dequeue();
            }
        };
    }

    /// <summary>Cihaz kayıtlarının salt okunur kopyası.</summary>
    public IReadOnlyList<Device> Devices { get { lock (_gate) return _devices.ToList(); } }

    /// <summary>Ad + rol + son geçerlilik zamanı ile davet oluşturur. Adres her zaman
    /// bu sunucunun tanıttığı değerdir.</summary>
    public Invite CreateInvite(string name, string role, string advertisedAddress,
        TimeSpan validity, IReadOnlyList<string>? alternates = null)
    {
        // Only host and viewer roles can be invited. The length check applies to the untrimmed
        // name, while the stored name is trimmed.
        if (role != "host" && role != "viewer")
            throw new ArgumentException("rol host veya viewer olmalı");
        if (string.IsNullOrWhiteSpace(name) || name.Length > MaxAliasLength)
            throw new ArgumentException("ad 1–40 karakter olmalı");
        // The clear token exists only in the returned Invite; the server keeps just its hash.
        var token = Invite.NewToken();
        long expires = DateTimeOffset.UtcNow.Add(validity).ToUnixTimeSeconds();
        lock (_gate)
        {
            // Each new invite also prunes used and expired records before the list is saved.
            _invites.RemoveAll(i => i.Used || i.ExpiresUnix < DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            _invites.Add(new InviteRecord(Invite.HashToken(token), name.Trim(), role, expires, false));
            SaveList("invites.json", _invites);
        }
        _log.Event("invite.created", ("role", role), ("name", name.Trim()));
        // Alternate addresses are normalized, the advertised one is removed, and an empty result
        // becomes null.
        string[]? alts = ServerAddressList.Normalize(alternates ?? Array.Empty<string>())
            .Where(a => a != advertisedAddress).ToArray() is { Length: > 0 } filtered ? filtered : null;
        return new Invite(advertisedAddress, _id.Fingerprint, token, name.Trim(), role, expires)
            { Alternates = alts };
    }

    /// <summary>Makinenin bildirdiği güncel adı kayda yazar ve "kullanım dışı"
    /// işaretini kaldırır.</summary>
    private Device UpdateComputerName(Device dev, string? reported)
    {
        // The alias is never touched here; only the reported computer name and the retired flag
        // can change.
        string current = ComputerName.Sanitize(reported);
        // Takma ad dokunulmaz; yalnız makinenin bildirdiği gerçek ad güncellenir.
        bool renamed = current.Length > 0 && current != dev.Name;
        // Returns early with no disk write when the name is unchanged and the device is not
        // retired.
        if (!renamed && !dev.Retired) return dev;
        lock (_gate)
        {
            // Reloads under the lock and matches id, fingerprint and non-revoked state, so a
            // record that was revoked or re-keyed elsewhere is left alone and the passed record is
            // returned as is.
            ReloadDevicesLocked();
            int i = _devices.FindIndex(d => d.Id == dev.Id && d.Fingerprint == dev.Fingerprint && !d.Revoked);
            if (i < 0) return dev;
            _devices[i] = _devices[i] with
            {
                Name = renamed ? current : _devices[i].Name,
                Retired = false,
            };
            SaveList("devices.json", _devices);
            dev = _devices[i];
        }
        if (renamed) _log.Event("device.renamed", ("id", dev.Id), ("name", current));
        else _log.Event("device.unretired", ("id", dev.Id));
        return dev;
    }

    /// <summary>Takma adı devices.json'a yazar; cihazın Name değeri değişmez.
    /// null takma adı siler; bilinmeyen kimlik false.</summary>
    public bool SetAlias(string idOrName, string? alias)
    {
        // Whitespace-only or control-only text clears the alias, like null does.
        string? cleaned = CleanAlias(alias);
        lock (_gate)
        {
            ReloadDevicesLocked();
            // FindLocked accepts an exact id or a unique name or alias; an ambiguous name returns
            // false.
            int i = FindLocked(idOrName);
            if (i < 0) return false;
            _devices[i] = _devices[i] with { Alias = cleaned };
            SaveList("devices.json", _devices);
        }
        _log.Event("device.alias", ("set", cleaned != null));
        return true;
    }

    /// <summary>
    /// Sets or clears the retired flag, found the same way as SetAlias; returns false when no
    /// single device matches.
    /// </summary>
    public bool SetRetired(string idOrName, bool retired)
    {
        lock (_gate)
        {
            ReloadDevicesLocked();
            int i = FindLocked(idOrName);
            if (i < 0) return false;
            _devices[i] = _devices[i] with { Retired = retired };
            SaveList("devices.json", _devices);
        }
        _log.Event(retired ? "device.retired" : "device.unretired");
        return true;
    }

    /// <summary>Kimlik, ad veya takma ad ile geri alınmamış bir cihazı bulur;
    /// birden fazla eşleşme reddedilir.</summary>
    public (string Id, string Display, string Role)? ResolveDevice(string idOrName)
    {
        // A revoked device can be matched by its exact id, yet still yields null here.
        lock (_gate)
        {
            ReloadDevicesLocked();
            int i = FindLocked(idOrName);
            return i >= 0 && !_devices[i].Revoked ? (_devices[i].Id, _devices[i].Display, _devices[i].Role) : null;
        }
    }

    /// <summary>Eşleşmeyen veya belirsiz cihaz adı → -1; tam kimlik her zaman geçer.</summary>
    private int FindLocked(string idOrName)
    {
        // An exact id match wins first and may hit a revoked record.
        int i = _devices.FindIndex(d => d.Id == idOrName);
        if (i >= 0) return i;
        // Names and aliases match without regard to case, only among non-revoked devices. For
        // example, two live devices both named "PC1" return -1.
        var live = _devices.Select((d, n) => (d, n))
            .Where(x => !x.d.Revoked && (string.Equals(x.d.Name, idOrName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(x.d.Alias, idOrName, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        return live.Count == 1 ? live[0].n : -1;
    }

    /// <summary>Kayıt değişikliği başka bir süreçten gelebilir; kilidi tutarken
    /// diskteki en yeni hale getirir.</summary>
    private void ReloadDevicesLocked()
    {
        // Replaces the list contents in place, so callers holding _gate see the disk state.
        var fresh = LoadList<Device>("devices.json");
        _devices.Clear();
        _devices.AddRange(fresh);
    }

    /// <summary>Kaydın nihai silinmesi. Kimlik + Retired/Revoked + çevrimdışı şart.</summary>
    public string Purge(string id)
    {
        // Result strings are Turkish: not found, still active, still connected, or deleted.
        Device? purged = null;
        string result;
        lock (_gate)
        {
            ReloadDevicesLocked();
            // Purge accepts only the exact id and requires the device to be retired or revoked and
            // connected neither normally, as a viewer nor via console.
            int i = _devices.FindIndex(d => d.Id == id);
            if (i < 0) result = "bulunamadı";
            else if (!_devices[i].Retired && !_devices[i].Revoked) result = "etkin";
            else if (_online.ContainsKey(id) || _viewers.ContainsKey(id) || _console.ContainsKey(id)) result = "bağlı";
            else
            {
                purged = _devices[i];
                _devices.RemoveAt(i);
                SaveList("devices.json", _devices);
                result = "silindi";
            }
        }
        if (purged != null)
        {
            // Access entries are dropped outside the lock, after the record is gone.
            Access.Forget(purged.Id);
            _log.Event("device.purged", ("id", purged.Id));
        }
        return result;
    }

    /// <summary>Cihazı geri alır ve canlı kontrol bağlantılarını kapatır.</summary>
    public bool Revoke(string nameOrId)
    {
        // Unlike FindLocked, this matches the name case-sensitively and ignores aliases.
        lock (_gate)
        {
            // Matches id or exact name after reloading from disk, so the save keeps devices another
            // process added. With duplicate names the first match is revoked.
            ReloadDevicesLocked();
            int i = _devices.FindIndex(d => d.Id == nameOrId || d.Name == nameOrId);
            if (i < 0) return false;
            _devices[i] = _devices[i] with { Revoked = true };
            SaveList("devices.json", _devices);
            // canlıdaki bağlantıyı da kapat — kilit anında etkili olsun
            if (_online.TryRemove(_devices[i].Id, out var on)) on.Stream.DisposeAsync().AsTask();
            if (_console.TryRemove(_devices[i].Id, out var cn)) cn.Stream.DisposeAsync().AsTask();
            if (_viewers.TryRemove(_devices[i].Id, out var vw)) vw.Stream.DisposeAsync().AsTask();
        }
        // The log records the argument as given, which may be a name rather than an id.
        _log.Event("device.revoked", ("id", nameOrId));
        return true;
    }

    public void Start()
    {
        // Only AddressNotAvailable is tolerated for a listener; any other socket error propagates
        // out of Start.
        StartedAt = DateTimeOffset.UtcNow;
        foreach (var endpoint in new[] { _bind }.Concat(_opt.ExtraBinds))
        {
            var l = new TcpListener(endpoint);
            try
            {
                l.Start();
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressNotAvailable)
            {
                // O arayüz henüz canlı değil; diğerlerinin kurulmasını engelleme.
                _failedBinds.Add((endpoint, ex.SocketErrorCode.ToString()));
                _log.Event("server.bind_failed", ("endpoint", endpoint), ("error", ex.SocketErrorCode));
                continue;
            }
            _listeners.Add(l);
            // Each listener gets its own accept loop task, which DisposeAsync awaits later.
            _accept.Add(Task.Run(() => AcceptLoop(l)));
            _log.Event("server.started", ("endpoint", l.LocalEndpoint));
        }
        // Failing every bind is an error even though single failures are only recorded.
        if (_listeners.Count == 0)
            throw new SocketException((int)SocketError.AddressNotAvailable);

        // STUN yanıtlayıcı dinleyici adreslerinde açılır; port 0 ise ilk adreste
        // seçilen port diğer adreslerde de kullanılır.
        if (_opt.StunPort >= 0)
        {
            // A negative StunPort disables STUN. With port 0, the first listener's address gets an
            // OS-chosen port and the rest reuse it. For example, with listeners on A and B, A
            // starts on port p and then B:p starts with the list.
            _stun = new StunResponder(_log);
            int port = _opt.StunPort;
            var more = new List<IPEndPoint>();
            foreach (var listener in _listeners)
            {
                var address = ((IPEndPoint)listener.LocalEndpoint).Address;
                if (port == 0)
                {
                    _stun.Start([new IPEndPoint(address, 0)]);
                    port = _stun.Endpoints[0].Port;
                }
                else more.Add(new IPEndPoint(address, port));
            }
            _stun.Start(more);
        }

        // İzin değişiklikleri canlı bağlantılara da uygulanır.
        if (_opt.AccessControl)
            _accept.Add(Task.Run(AccessWatchLoop));

        // Güncelleme sunumları diskten yoklanıp çevrimiçi host'lara iletilir.
        _accept.Add(Task.Run(OffersWatchLoop));
    }

    /// <summary>İzin değişikliğini sürüm numarasıyla yoklar; değişince etkilenen
    /// oturumlar kapatılır ve host'lara bildirilir.</summary>
    private async Task AccessWatchLoop()
    {
        // Starts from the version current at launch, so changes made before Start are not applied
        // to any connection.
        long seen = Access.Version;
        while (!_cts.IsCancellationRequested)
        {
            try { await Task.Delay(AccessPollInterval, _cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            try
            {
                long now = Access.Version;
                // The version number is the only change signal; an unchanged version skips
                // enforcement.
                if (now == seen) continue;
                seen = now;
                EnforceAccess();
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException)
            {
                // IO and invalid-operation failures are logged and polling continues at the next
                // interval.
                _log.Event("access.enforce_error", ("type", ex.GetType().Name));
            }
        }
    }

    /// <summary>
    /// Works in three steps: find brokered links that lost permission, close affected live relays,
    /// then notify hosts.
    /// </summary>
    private void EnforceAccess()
    {
        var now = DateTimeOffset.UtcNow;
        var notify = new List<(string Source, string Host)>();
        foreach (var (link, seen) in _brokered.ToList())
        {
            // Links older than 24 hours are forgotten rather than checked.
            if (now - seen.At > TimeSpan.FromHours(24))
            { _brokered.TryRemove(link, out _); continue; }
            var p = Perm(link.Source, link.Host);
            // A link loses access when View is gone, or when it asked for control and Control is
            // gone.
            bool loss = (p & AccessPerm.View) == 0 || (seen.Control && (p & AccessPerm.Control) == 0);
            if (!loss) continue;
            notify.Add(link);
            _brokered.TryRemove(link, out _);
        }
        // Görme izni kalkan veya izni daralan canlı aktarımlar kapatılır.
        foreach (var r in _liveRelays.Values.ToList())
            if ((Perm(r.ViewerId, r.HostId) & AccessPerm.View) == 0 ||
                notify.Contains((r.ViewerId, r.HostId)))
                EndRelay(r.Handle, "yetki_kaldirildi");
        // Closes live relays whose viewer lost View or whose link was flagged above, then logs how
        // many links were revoked.
        _log.Event("access.changed", ("revoked", notify.Count));
        // Destekleyen host bağlantılarına, izni kalkan kaynakların parmak izleri bildirilir.
        foreach (var group in notify.GroupBy(x => x.Host))
        {
            // Collects the fingerprints of the affected source devices for this host under the
            // lock.
            string[] affected;
            lock (_gate)
                affected = _devices.Where(d => group.Any(x => x.Source == d.Id))
                    .Select(d => d.Fingerprint).ToArray();
            // Both the normal and the console connection of the host are notified if they
            // advertise acl1. The write is not awaited, and the continuation absorbs any failure.
            foreach (var dictionary in new[] { _online, _console })
            if (dictionary.TryGetValue(group.Key, out var transport) &&
                transport.Caps.Contains(AclCap))
                transport.Stream.WriteJsonAsync(new { type = "session-revoked", sources = affected })
                    .ContinueWith(_ => { }, TaskScheduler.Default);
        }
    }

    /// <summary>hello 'caps' listesi: en çok 8 farklı, kısa, küçük harf/rakam/tire değer.</summary>
    private static string[] Caps(JsonElement hello)
    {
        // A missing or non-array caps field yields an empty list. For example, ["a","A","a","x_y"]
        // yields ["a"]: uppercase and underscore fail the character rule, and duplicates collapse.
        if (!hello.TryGetProperty("caps", out var caps) || caps.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();
        return caps.EnumerateArray()
            .Where(v => v.ValueKind == JsonValueKind.String)
            .Select(v => v.GetString()!)
            .Where(s => s.Length > 0 && s.Length <= 16
                && s.All(ch => char.IsAsciiLetterLower(ch) || char.IsAsciiDigit(ch) || ch == '-'))
            .Distinct()
            .Take(8)
            .ToArray();
    }

    /// <summary>
    /// Runs until cancellation or until the listener is disposed.
    /// </summary>
    private async Task AcceptLoop(TcpListener listener)
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(_cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException)
            {
                // Other accept errors wait 200 ms before retrying, so a persistent error does not
                // spin the loop.
                try { await Task.Delay(200, _cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                continue;
            }
            var remote = client.Client.RemoteEndPoint as IPEndPoint;
            string ip = remote?.Address.ToString() ?? "?";
            // Loopback is exempt only when configured; exempt connections skip blocking, per-IP
            // counting and failure scoring, but still count toward the global limit.
            bool exempt = _lim.ExemptLoopback && remote != null && IPAddress.IsLoopback(remote.Address);
            if (!exempt && Blocked(ip))
            {
                LimitLog("conn.blocked", ip);
                client.Dispose();
                continue;
            }
            // Refused connections are closed at once, and the log line is throttled.
            if (!TryAcquire(ip, exempt))
            {
                LimitLog("conn.limit", ip);
                client.Dispose();
                continue;
            }
            client.NoDelay = true;
            Tls.EnableKeepAlive(client.Client);
            // The flag makes Release run at most once across threads, however many paths call it.
            int released = 0;
            void Release()
            {
                if (Interlocked.Exchange(ref released, 1) == 0) ReleaseSlot(ip, exempt);
            }
            // Each connection is handled on its own task, and the loop does not wait for it.
            _ = Task.Run(() => HandleAsync(client, ip, exempt, Release));
        }
    }

    /// <summary>
    /// Increments first and checks after, so concurrent callers cannot overshoot; a rejected caller
    /// undoes its own increment.
    /// </summary>
    private bool TryAcquire(string ip, bool exempt)
    {
        if (Interlocked.Increment(ref _connections) > _lim.MaxConnections)
        {
            Interlocked.Decrement(ref _connections);
            return false;
        }
        if (exempt) return true;
        // For example, with a per-IP limit of 4, the fifth connection raises the count to 5, fails
        // the check, and ReleaseSlot undoes both counters.
        if (_perIp.AddOrUpdate(ip, 1, (_, v) => v + 1) > _lim.MaxConnectionsPerIp)
        {
            ReleaseSlot(ip, false);
            return false;
        }
        return true;
    }

    /// <summary>
    /// The global count is decremented for every connection, exempt or not; only non-exempt
    /// connections touch _perIp.
    /// </summary>
    private void ReleaseSlot(string ip, bool exempt)
    {
        Interlocked.Decrement(ref _connections);
        if (exempt) return;
        bool done;
        do
        {
            // Compare-and-swap loop: a count of 1 removes the entry only if it still holds that
            // value, otherwise the count is decremented; a concurrent change forces a retry.
            if (!_perIp.TryGetValue(ip, out int v)) break;
            done = v <= 1
                ? _perIp.TryRemove(new KeyValuePair<string, int>(ip, v))
                : _perIp.TryUpdate(ip, v - 1, v);
        } while (!done);
    }

    /// <summary>Sınır olaylarını saniyede en çok bir kez günlüğe yazar.</summary>
    private void LimitLog(string name, string ip)
    {
        // Tick count in milliseconds; the compare-and-exchange lets only one thread log in each
        // one-second interval.
        long now = Environment.TickCount64;
        long last = Interlocked.Read(ref _lastLimitLog);
        if (now - last >= 1000 && Interlocked.CompareExchange(ref _lastLimitLog, now, last) == last)
            _log.Event(name, ("ip", ip), ("connections", Connections));
    }

    /// <summary>
    /// An IP is blocked while its score is at or above the budget and its window has not elapsed;
    /// once the window passes, Blocked turns false even though the entry remains.
    /// </summary>
    private bool Blocked(string ip) =>
        _failures.TryGetValue(ip, out var f) && f.Weight >= _lim.FailureBudget
            && DateTimeOffset.UtcNow - f.First < _lim.FailureWindow;

    private void Fail(string ip, int weight, bool exempt)
    {
        // Exempt connections never add to the score.
        if (exempt) return;
        var now = DateTimeOffset.UtcNow;
        // An elapsed window starts over with only this weight. For example, with a budget of 8,
        // two weight-4 failures inside one window block the IP until the window from the first
        // failure ends.
        _failures.AddOrUpdate(ip, _ => (weight, now),
            (_, f) => now - f.First > _lim.FailureWindow ? (weight, now) : (f.Weight + weight, f.First));
        // Above 10000 tracked IPs, entries with elapsed windows are swept out.
        if (_failures.Count > 10000)
            foreach (var kv in _failures)
                if (now - kv.Value.First > _lim.FailureWindow)
                    _failures.TryRemove(kv);
    }

    /// <summary>
    /// Authenticated failures are always logged with the exception type; pre-auth ones go through
    /// the throttled LimitLog.
    /// </summary>
    private void LimitLogOrEvent(bool authenticated, string ip, Exception ex)
    {
        if (authenticated)
        {
            _log.Event("conn.closed", ("ip", ip), ("why", ex.GetType().Name));
            return;
        }
        LimitLog("conn.preauth_failed", ip);
    }

    /// <summary>
    /// Replaces both lists with the disk contents under the lock.
    /// </summary>
    private void ReloadFromDisk()
    {
        lock (_gate)
        {
            var invites = LoadList<InviteRecord>("invites.json");
            _invites.Clear();
            _invites.AddRange(invites);
            var devices = LoadList<Device>("devices.json");
            _devices.Clear();
            _devices.AddRange(devices);
        }
    }

    private async Task EnrollAsync(FrameStream fs, string fp, JsonElement msg, string ip, bool exempt)
    {
        // Looks up the invite by token hash, so the clear token is never compared directly.
        string hash = Invite.HashToken(Json.Str(msg, "token"));
        Device? dev = null;
        string? reason = null;
        ReloadFromDisk();
        lock (_gate)
        {
            // The checks run in order: unknown or used invite, then expired invite, then a device
            // key that is already registered and not revoked.
            int i = _invites.FindIndex(x => Tls.FixedEquals(x.TokenHash, hash));
            if (i < 0 || _invites[i].Used)
                reason = "Davet geçersiz veya kullanılmış.";
            else if (_invites[i].ExpiresUnix < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                reason = "Davetin süresi dolmuş.";
            else if (_devices.Any(d => d.Fingerprint == fp && !d.Revoked))
                reason = "Bu cihaz anahtarı zaten kayıtlı.";
            else
            {
                var inv = _invites[i];
                _invites[i] = inv with { Used = true };
                // The new device id is 8 random bytes, which gives 16 lowercase hex characters.
                dev = new Device(Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)), inv.Name, inv.Role,
                    fp, DateTimeOffset.UtcNow, false);
                // Revoked records with the same name are removed, so re-enrolling a name replaces
                // the revoked entry.
                _devices.RemoveAll(d => d.Name == inv.Name && d.Revoked);
                _devices.Add(dev);
                SaveList("devices.json", _devices);
                SaveList("invites.json", _invites);
            }
        }
        if (dev == null)
        {
            // A rejected enrollment adds the auth weight to the IP's failure score.
            Fail(ip, WeightAuth, exempt);
            _log.Event("enroll.rejected", ("ip", ip));
            await Error(fs, "enroll-rejected", reason!).ConfigureAwait(false);
            return;
        }
        _log.Event("enroll.ok", ("id", dev.Id), ("role", dev.Role), ("name", dev.Name));
        await fs.WriteJsonAsync(new { type = "enrolled", id = dev.Id, name = dev.Name, role = dev.Role })
            .ConfigureAwait(false);
    }

    private async Task ServeDownloadAsync(Stream s, string ip, bool exempt, string? httpsHost, string? redirect)
    {
        // Missing or malformed requests score 2 and idle connections score 1; file and page
        // deliveries are only logged.
        switch (await Download.ServeAsync(s, ip, _public.Enabled, _cts.Token, httpsHost, redirect).ConfigureAwait(false))
        {
            case InstallerDownload.Result.NotFound:
            case InstallerDownload.Result.Bad:
                Fail(ip, WeightBadFirstMessage, exempt);
                break;
            case InstallerDownload.Result.File:
                _log.Event("download.installer", ("ip", ip), ("https", httpsHost != null));
                break;
            case InstallerDownload.Result.Page:
                _log.Event("download.page", ("ip", ip), ("https", httpsHost != null));
                break;
            case InstallerDownload.Result.Idle:
                Fail(ip, WeightProtocol, exempt);
                break;
        }
    }

    /// <summary>
    /// With access control off, every pair gets all permissions.
    /// </summary>
    private AccessPerm Perm(string source, string target) =>
        _opt.AccessControl ? Access.Effective(source, target) : AccessPerm.All;

    private async Task EnrollRequestAsync(FrameStream fs, string fp, JsonElement msg, string ip, bool exempt)
    {
        ReloadFromDisk();
        Device? dev;
        // A fingerprint approved since the last request gets the same enrolled reply as the invite
        // path.
        lock (_gate) dev = _devices.FirstOrDefault(d => d.Fingerprint == fp && !d.Revoked);
        if (dev != null)
        {
            _log.Event("enroll.request_completed", ("id", dev.Id));
            await fs.WriteJsonAsync(new { type = "enrolled", id = dev.Id, name = dev.Name, role = dev.Role })
                .ConfigureAwait(false);
            return;
        }
        // New and still-pending requests both answer enroll-pending, and only a new request is
        // logged.
        var outcome = EnrollRequests.Request(fp, Json.Str(msg, "computer"), ip);
        switch (outcome)
        {
            case EnrollRequests.Outcome.New:
            case EnrollRequests.Outcome.Pending:
                if (outcome == EnrollRequests.Outcome.New)
                    _log.Event("enroll.request_new", ("ip", ip));
                await fs.WriteJsonAsync(new { type = "enroll-pending" }).ConfigureAwait(false);
                return;
            case EnrollRequests.Outcome.Rejected:
                Fail(ip, WeightAuth, exempt);
                _log.Event("enroll.request_rejected", ("ip", ip));
                await Error(fs, "enroll-rejected", "Kayıt isteği Server'da reddedildi.").ConfigureAwait(false);
                return;
            case EnrollRequests.Outcome.Closed:
                Fail(ip, WeightProtocol, exempt);
                await Error(fs, "enroll-closed",
                    "Server şu an kayıt isteği kabul etmiyor (BELTARO Server Konsolu'nda açın) veya davet kodu kullanın.")
                    .ConfigureAwait(false);
                return;
            // Every other outcome is answered as a full request queue.
            default:
                Fail(ip, WeightProtocol, exempt);
                await Error(fs, "enroll-full",
                    "Server'da çok fazla bekleyen kayıt isteği var; sonra yeniden deneyin.").ConfigureAwait(false);
                return;
        }
    }

    /// <summary>
    /// Reads frames until the stream ends or the server stops. A type that is unknown, or whose
    /// when-condition fails, falls out of the switch and is logged as ignored.
    /// </summary>
    private async Task ControlLoop(Online me)
    {
        var fs = me.Stream;
        var dev = me.Device;
        string machine = me.Machine;
        while (!_cts.IsCancellationRequested)
        {
            var m = await fs.ReadJsonAsync(_cts.Token).ConfigureAwait(false);
            if (m is null) return;
            switch (Json.Str(m.Value, "type"))
            {
                case "list" when CanConnectOut(dev) && !me.IsConsole:
                    // Console connections are listed only for a lister that advertises console1,
                    // and only for hosts with no normal connection.
                    bool seesConsole = me.Caps.Contains(ConsoleCap);
                    var consoles = seesConsole
                        ? _console.Values.Where(c => !_online.ContainsKey(c.Device.Id))
                        : Array.Empty<Online>();
                    // Excludes the lister itself, hosts on the same machine and hosts without See
                    // permission; CurrentOf supplies the latest name and alias.
                    var hosts = _online.Values.Concat(consoles)
                        .Where(o => o.Device.Id != dev.Id && !SameMachine(o.Machine, machine))
                        .Where(o => (Perm(dev.Id, o.Device.Id) & AccessPerm.See) != 0)
                        .Select(o => (o, d: CurrentOf(o.Device)))
                        .Select(x => new
                        {
                            id = x.d.Id,
                            display = x.d.Display,
                            name = x.d.Name,
                            alias = x.d.Alias,
                            fingerprint = x.d.Fingerprint,
                            console = x.o.IsConsole || (seesConsole && x.o.DisplayState == "disconnected"
                                && _console.ContainsKey(x.d.Id)),
                        })
                        .ToList();
                    await fs.WriteJsonAsync(new { type = "hosts", hosts }).ConfigureAwait(false);
                    continue;
                case "console-bind" when !me.IsConsole && dev.Role == "host":
                    await ConsoleBindAsync(me, m.Value).ConfigureAwait(false);
                    continue;
                case "presence" when !me.IsConsole:
                    // Any value outside the three known states resets the state to unknown.
                    me.DisplayState = Json.Str(m.Value, "display") switch
                    {
                        "console" => "console",
                        "remote" => "remote",
                        "disconnected" => "disconnected",
                        _ => "",
                    };
                    continue;
                case "set-alias" when !me.IsConsole:
                    // The reply carries the alias as stored after cleaning, which may be null.
                    SetAlias(dev.Id, Json.Str(m.Value, "alias"));
                    await fs.WriteJsonAsync(new { type = "alias-ok", alias = CurrentOf(dev).Alias }).ConfigureAwait(false);
                    continue;
                case "connect" when CanConnectOut(dev) && !me.IsConsole:
                    await ConnectAsync(me, Json.Str(m.Value, "host"), Json.Bool(m.Value, "control")).ConfigureAwait(false);
                    continue;
                // Signals are allowed from any connection, including console ones;
                // ForwardSignalAsync checks whether the sender is a party to the session.
                case "signal":
                    await ForwardSignalAsync(me, m.Value).ConfigureAwait(false);
                    continue;
                case "ping":
                    // With FreezeForTests set, pings go unanswered.
                    if (FreezeForTests) continue;
                    await fs.WriteJsonAsync(new { type = "pong" }).ConfigureAwait(false);
                    continue;
            }
            _log.Event("control.ignored", ("id", dev.Id));
        }
    }

    private async Task ConsoleBindAsync(Online me, JsonElement m)
    {
        // The binding must name this device and pass Verify against the server and device
        // fingerprints, which yields the console fingerprint; otherwise consoleFp stays null.
        var binding = m.TryGetProperty("binding", out var b) ? ConsoleBinding.FromJson(b) : null;
        string? consoleFp = binding != null && binding.DeviceId == me.Device.Id
            ? binding.Verify(_id.Fingerprint, me.Device.Fingerprint)
            : null;
        bool taken = false;
        if (consoleFp != null)
        {
            // The key is taken if another device uses it as its device key or as its console key.
            lock (_gate)
                taken = _devices.Any(d => d.Id != me.Device.Id
                    && (Tls.FixedEquals(d.Fingerprint, consoleFp)
                        || (d.Console != null && Tls.FixedEquals(d.Console.ConsoleFingerprint, consoleFp))));
        }
        if (consoleFp == null || taken)
        {
            _log.Event("console.bind_rejected", ("id", me.Device.Id),
                ("reason", consoleFp == null ? "imza" : "baska_cihazda"));
            await Error(me.Stream, "console-bind-rejected", "Konsol anahtarı bağlama beyanı doğrulanamadı.")
                .ConfigureAwait(false);
            return;
        }
        bool changed;
        lock (_gate)
        {
            // Reloads and matches id, fingerprint and non-revoked state; if none matches, the
            // method returns without sending any reply.
            ReloadDevicesLocked();
            int i = _devices.FindIndex(d => d.Id == me.Device.Id
                && Tls.FixedEquals(d.Fingerprint, me.Device.Fingerprint) && !d.Revoked);
            if (i < 0) return;
            // Only a changed console key is logged and closes the existing console connection; the
            // binding record is saved either way.
            changed = _devices[i].Console?.ConsoleFingerprint != consoleFp;
            _devices[i] = _devices[i] with { Console = binding };
            SaveList("devices.json", _devices);
        }
        if (changed)
        {
            _log.Event("console.bound", ("id", me.Device.Id), ("console", consoleFp[..16]));
            // Eski anahtarla açık konsol bağlantısı kapatılır.
            if (_console.TryRemove(me.Device.Id, out var old)) old.Stream.DisposeAsync().AsTask();
        }
        await me.Stream.WriteJsonAsync(new { type = "console-bind-ok", console = consoleFp }).ConfigureAwait(false);
    }

    /// <summary>
    /// Error replies share this shape: type "error" with a code and a human-readable message.
    /// </summary>
    private Task Error(FrameStream fs, string code, string message) =>
        fs.WriteJsonAsync(new { type = "error", code, message });

    /// <summary>
    /// Returns the latest stored record, or the given one if the device has been removed.
    /// </summary>
    private Device CurrentOf(Device d)
    {
        lock (_gate) return _devices.FirstOrDefault(x => x.Id == d.Id) ?? d;
    }

    private async Task ForwardSignalAsync(Online from, JsonElement m)
    {
        // Rejects frames without an object data field, frames for unknown sessions and frames
        // after the signal window.
        string sid = Json.Str(m, "session");
        if (!m.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object
            || !_sessions.TryGetValue(sid, out var s) || s.Expires < DateTimeOffset.UtcNow)
        {
            await Error(from.Stream, "signal-rejected", "Oturum yok veya kurulum süresi doldu.").ConfigureAwait(false);
            return;
        }
        // The host side must hold the host role; the viewer side only needs a role that can
        // connect out.
        bool fromHost = from.Device.Id == s.HostId && from.Device.Role == "host";
        bool fromViewer = from.Device.Id == s.ViewerId && CanConnectOut(from.Device);
        if (!fromHost && !fromViewer)
        {
            _log.Event("signal.rejected", ("reason", "taraf_değil"), ("id", from.Device.Id));
            await Error(from.Stream, "signal-rejected", "Bu oturumun tarafı değilsiniz.").ConfigureAwait(false);
            return;
        }
        // Oversized data is dropped before the counter moves, so it uses no budget. For example,
        // the 201st accepted signal of a session is dropped.
        if (data.GetRawText().Length > MaxSignalBytes || Interlocked.Increment(ref s.Signals) > MaxSignalsPerSession)
        {
            _log.Event("signal.rejected", ("reason", "sınır"), ("session", sid));
            return;
        }
        // Host signals go to the viewer's viewer connection, or to its normal connection when the
        // viewer is a host. Viewer signals go to the pinned host connection first.
        var to = fromHost
            ? _viewers.GetValueOrDefault(s.ViewerId) ?? _online.GetValueOrDefault(s.ViewerId)
            : s.HostConn ?? _online.GetValueOrDefault(s.HostId);
        // A missing recipient, or an IO or dispose failure while writing, drops the signal
        // silently.
        if (to == null) return;
        try
        {
            await to.Stream.WriteJsonAsync(new { type = "signal", session = sid, data }).ConfigureAwait(false);
            Interlocked.Increment(ref SignalsForwarded);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
        }
    }

    private async Task ConnectAsync(Online viewerConn, string hostId, bool control)
    {
        var fs = viewerConn.Stream;
        var viewer = viewerConn.Device;
        string machine = viewerConn.Machine;
        _online.TryGetValue(hostId, out var online);
        _console.TryGetValue(hostId, out var console);
        // Permission is checked before host presence, so a viewer without View cannot tell an
        // offline host from a forbidden one.
        var perm = Perm(viewerConn.Device.Id, hostId);
        if ((perm & AccessPerm.View) == 0)
        {
            // İzinsiz izleyiciye host'un varlığı açıklanmaz.
            _log.Event("session.rejected", ("reason", "yetki_yok"), ("viewer", viewerConn.Device.Id));
            await Error(fs, "host-offline", "Host çevrimiçi değil.").ConfigureAwait(false);
            return;
        }
        // A control request without Control permission is downgraded to view-only instead of being
        // refused.
        if ((perm & AccessPerm.Control) == 0) control = false;
        // The console connection is chosen only with a console binding, console1 from the viewer,
        // Login permission, and the normal connection missing or reporting a disconnected display.
        bool useConsole = console != null && console.Device.Console != null
            && viewerConn.Caps.Contains(ConsoleCap) && (perm & AccessPerm.Login) != 0
            && (online == null || online.DisplayState == "disconnected");
        var host = useConsole ? console : online;
        if (host == null)
        {
            await Error(fs, "host-offline", "Host çevrimiçi değil.").ConfigureAwait(false);
            return;
        }
        // Connecting to one's own device id, or to a host on the same machine, is refused.
        if (host.Device.Id == viewer.Id || SameMachine(host.Machine, machine))
        {
            _log.Event("session.rejected", ("reason", "aynı_bilgisayar"), ("viewer", viewer.Id));
            await Error(fs, "self-connect", "Bu bilgisayarın kendi Host'una bağlanılamaz.").ConfigureAwait(false);
            return;
        }
        var now = DateTimeOffset.UtcNow;
        // The interval is per viewer, and the timestamp is set only after all checks pass, so
        // refused requests do not restart it.
        if (_lastConnect.TryGetValue(viewer.Id, out var last) && now - last < _lim.MinConnectInterval)
        {
            await Error(fs, "rate-limited", "Çok sık bağlantı isteği; birkaç saniye sonra yeniden deneyin.")
                .ConfigureAwait(false);
            return;
        }
        // The per-viewer count includes only unexpired pending relays, while the global check
        // counts every entry still stored.
        int pending = _relays.Values.Count(r => r.ViewerId == viewer.Id && r.Expires > now);
        if (_relays.Count >= _lim.MaxPendingRelays || pending >= _lim.MaxPendingRelaysPerViewer
            || Volatile.Read(ref ActiveRelays) >= _lim.MaxActiveRelays)
        {
            _log.Event("session.rejected", ("reason", "server_dolu"), ("viewer", viewer.Id));
            await Error(fs, "server-busy", "Server şu an daha fazla oturum kabul edemiyor.").ConfigureAwait(false);
            return;
        }
        _lastConnect[viewer.Id] = now;
        // The session id is 12 random bytes (24 hex characters). Each side gets its own token, and
        // only the hashes are kept.
        string sid = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12));
        string hostToken = Invite.NewToken();
        string viewerToken = Invite.NewToken();
        // The pending relay lasts 60 seconds, while the signaling record lasts the 2-minute
        // window.
        _relays[sid] = new PendingRelay
        {
            SessionId = sid,
            HostId = host.Device.Id,
            ViewerId = viewer.Id,
            HostTokenHash = Invite.HashToken(hostToken),
            ViewerTokenHash = Invite.HashToken(viewerToken),
            Expires = now.AddSeconds(60),
        };
        _sessions[sid] = new SessionInfo
        {
            HostId = host.Device.Id,
            ViewerId = viewer.Id,
            Expires = now.Add(SignalWindow),
            HostConn = host,
        };
        // Recorded so that EnforceAccess can later check whether this viewer still has the
        // permissions it asked for.
        _brokered[(viewer.Id, host.Device.Id)] = (now, control);
        _log.Event("session.requested", ("session", sid), ("viewer", viewer.Id), ("host", host.Device.Id),
            ("control", control), ("console", useConsole));
        lock (_recentRequests)
        {
            _recentRequests.Enqueue((now, host.Device.Id, viewer.Id, control));
            while (_recentRequests.Count > RecentMax) _recentRequests.Dequeue();
        }
        // For a console session the viewer gets the console key as fingerprint, plus the device
        // key and the binding, so it can check both.
        object hostInfo = useConsole
            ? new
            {
                id = host.Device.Id,
                name = CurrentOf(host.Device).Display,
                fingerprint = host.Device.Console!.ConsoleFingerprint,
                deviceFingerprint = host.Device.Fingerprint,
                console = host.Device.Console.ToJson(),
            }
            : new
            {
                id = host.Device.Id,
                name = CurrentOf(host.Device).Display,
                fingerprint = host.Device.Fingerprint,
            };
        // The viewer is told first, then the host.
        await fs.WriteJsonAsync(new { type = "session", session = sid, token = viewerToken, hostCaps = host.Caps, host = hostInfo })
            .ConfigureAwait(false);
        // Permits report the raw permissions; unattended is set only with access control on and
        // the host's access role equal to Slave.
        await host.Stream.WriteJsonAsync(new
        {
            type = "incoming",
            session = sid,
            token = hostToken,
            control,
            viewerCaps = viewerConn.Caps,
            permits = new
            {
                control = (perm & AccessPerm.Control) != 0,
                login = (perm & AccessPerm.Login) != 0,
                files = (perm & AccessPerm.Files) != 0,
                unattended = _opt.AccessControl && Access.EntryFor(host.Device.Id).Role == AccessRole.Slave,
            },
            viewer = new { id = viewer.Id, name = CurrentOf(viewer).Display, fingerprint = viewer.Fingerprint },
        }).ConfigureAwait(false);
        // After 65 seconds an unpaired relay is removed and its Paired task cancelled, which ends
        // a side still waiting in RelayAsync. A relay that already paired has been removed, so
        // nothing happens.
        _ = Task.Delay(TimeSpan.FromSeconds(65)).ContinueWith(_ =>
        {
            if (_relays.TryRemove(sid, out var p)) p.Paired.TrySetCanceled();
        });
        // The signaling record is dropped 5 seconds after the signal window.
        _ = Task.Delay(SignalWindow + TimeSpan.FromSeconds(5)).ContinueWith(_ => _sessions.TryRemove(sid, out var _));
    }

    /// <summary>
    /// A non-null anonymousIp marks a public request: it gets no offers, no tracking and no ack or
    /// report handling, and it is rate-limited per IP.
    /// </summary>
    private async Task<bool> ServeUpdateAsync(FrameStream fs, string who, JsonElement msg, CancellationToken ct,
        string? anonymousIp = null)
    {
        var pub = _updates.Current();
        string op = Json.Str(msg, "action");
        var offer = pub != null && anonymousIp == null ? _updates.OfferFor(who) : null;
        bool hasInstalled = Json.Str(msg, "installed").Length > 0;
        // A check that reports an installed version ends the device's first-install allowance.
        if (anonymousIp == null && op == "check" && hasInstalled)
            _updates.EndFirstInstall(who);
        // First install is allowed only for identified devices that report no installed version.
        bool firstInstall = pub != null && anonymousIp == null && !hasInstalled && _updates.FirstInstallAllowed(who);
        // An update counts as offered when it is published and the request is public,
        // user-requested, covered by an offer, or a first install.
        bool offered = pub != null
            && (anonymousIp != null || Json.Bool(msg, "userRequested") || offer != null || firstInstall);
        bool maintenance = anonymousIp == null && _updates.MaintenanceOn(who);
        // A forced offer to an industrial device without maintenance mode is withheld unless the
        // user asked; checks also record the block once.
        if (offer != null && offer.Mode == OfferMode.Force && !Json.Bool(msg, "userRequested")
            && !maintenance && IsIndustrial(who))
        {
            offered = false;
            if (op == "check") BlockedForce(who, offer);
        }
        // Only public check and download requests are metered; a download request tells the
        // limiter it is a download.
        if (anonymousIp != null && op is "check" or "download" && !_public.TryAcquire(anonymousIp, op == "download"))
        {
            _log.Event("update.public_limited", ("ip", anonymousIp), ("op", op));
            await fs.WriteJsonAsync(new { type = "error", code = "rate-limited",
                message = "Çok fazla istek; bir saat sonra yeniden deneyin." }, ct).ConfigureAwait(false);
            return false;
        }

        switch (op)
        {
            case "check":
                // Status phase for identified devices: current when the versions match or nothing
                // is published, held when not offered, and otherwise available. A download in
                // progress for the same version keeps its progress.
                if (anonymousIp == null)
                {
                    string reported = Json.Str(msg, "installed");
                    string? installed = VersionText.IsMatch(reported) ? reported : null;
                    if (installed != null) _history.ObserveInstalled(who, installed);
                    string? published = pub?.Manifest.Version;
                    var at = DateTimeOffset.UtcNow;
                    TrackUpdate(who, old =>
                    {
                        // A check without a valid installed version keeps the version remembered
                        // from the previous entry.
                        installed ??= old?.Installed;
                        if (published == null || installed == published)
                            return new ServerStatus.UpdateInfo(installed, "current", published, 0, 0, 0, at, at);
                        if (!offered)
                            return new ServerStatus.UpdateInfo(installed, "held", published, 0, 0, 0, at, at);
                        if (old != null && old.Phase is "downloading" or "downloaded" or "stalled"
                            && old.Version == published)
                            return old with { Installed = installed, At = at };
                        return new ServerStatus.UpdateInfo(installed, "available", published, 0, 0, 0, at, at);
                    });
                }
                // An unavailable reply says whether nothing is published or this device was not
                // offered it.
                if (pub == null || !offered)
                    await fs.WriteJsonAsync(new { type = "update-info", available = false,
                        reason = pub == null ? "not-published" : "not-offered" }, ct).ConfigureAwait(false);
                else
                    await fs.WriteJsonAsync(new
                    {
                        type = "update-info",
                        available = true,
                        version = pub.Manifest.Version,
                        manifest = Convert.ToBase64String(pub.ManifestBytes),
                        signature = Convert.ToBase64String(pub.ManifestSig),
                        mode = UpdatePush.ModeText(offer?.Mode ?? OfferMode.Offer),
                        critical = offer?.Critical ?? false,
                        maintenance,
                        offer = offer?.Id ?? "",
                    }, ct).ConfigureAwait(false);
                _log.Event("update.check", ("id", who), ("published", pub?.Manifest.Version ?? "-"), ("offered", offered));
                return true;

            case "download":
                // Only an unoffered published update gets update-not-offered; with nothing
                // published, the sequence check below answers update-changed.
                if (pub != null && !offered)
                {
                    await fs.WriteJsonAsync(new { type = "error", code = "update-not-offered",
                        message = "Bu güncelleme bu cihaza sunulmadı." }, ct).ConfigureAwait(false);
                    _log.Event("update.not_offered", ("id", who));
                    return true;
                }
                // The client must name the current manifest's sequence, so a download never mixes
                // two publications.
                if (pub == null || Json.Long(msg, "sequence", 0) != pub.Manifest.Sequence)
                {
                    await fs.WriteJsonAsync(new { type = "error", code = "update-changed",
                        message = "Yayınlanmış güncelleme değişti; yeniden denetleyin." }, ct).ConfigureAwait(false);
                    return true;
                }
                // A zero timeout means no waiting; the slot is released in the finally below only
                // after it was acquired here.
                if (!await _updateSlots.WaitAsync(0, ct).ConfigureAwait(false))
                {
                    await fs.WriteJsonAsync(new { type = "error", code = "busy",
                        message = "Server şu an başka güncellemeler gönderiyor; sonra yeniden denenecek." }, ct)
                        .ConfigureAwait(false);
                    _log.Event("update.busy", ("id", who));
                    if (anonymousIp == null)
                        TrackUpdate(who, old => (old ?? new ServerStatus.UpdateInfo(null, "busy", pub.Manifest.Version,
                            0, 0, 0, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow)) with
                        { Phase = "busy", At = DateTimeOffset.UtcNow });
                    return true;
                }
                try
                {
                    // Shared delete access lets the store replace the package while it is being
                    // sent.
                    await using var file = new FileStream(pub.SetupPath, FileMode.Open, FileAccess.Read,
                        FileShare.Read | FileShare.Delete, 65536, true);
                    // A file whose length differs from the manifest's SetupSize is refused.
                    if (file.Length != pub.Manifest.SetupSize)
                    {
                        _log.Event("update.store_corrupt", ("folder", pub.Folder));
                        await fs.WriteJsonAsync(new { type = "error", code = "update-corrupt",
                            message = "Server'daki paket bozuk." }, ct).ConfigureAwait(false);
                        return true;
                    }
                    // The resume offset is taken from the client; a negative offset, or one at or
                    // beyond the end, restarts at 0. For example, an offset equal to the file
                    // length sends the whole file again.
                    long offset = Json.Long(msg, "offset", 0);
                    if (offset < 0 || offset >= file.Length) offset = 0;
                    file.Position = offset;
                    await fs.WriteJsonAsync(new
                    {
                        type = "update-file",
                        size = file.Length,
                        offset,
                        sequence = pub.Manifest.Sequence,
                        packageSignature = Convert.ToBase64String(pub.SetupSig),
                    }, ct).ConfigureAwait(false);
                    _log.Event("update.sending", ("id", who), ("version", pub.Manifest.Version),
                        ("bytes", file.Length), ("offset", offset));
                    var started = DateTimeOffset.UtcNow;
                    // Keeps the installed version seen so far for every progress entry.
                    string? installedNow = _updateState.TryGetValue(who, out var state) ? state.Installed : null;
                    if (anonymousIp == null)
                        _updateState[who] = new ServerStatus.UpdateInfo(installedNow, "downloading", pub.Manifest.Version,
                            offset, file.Length, offset, started, started);
                    var buf = new byte[UpdateProtocol.ChunkSize];
                    long sent = offset;
                    int n;
                    while ((n = await file.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
                    {
                        // Each chunk gets its own stall timeout linked to the request token; the
                        // when filter tells a stall apart from a real cancellation, which
                        // propagates.
                        using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        stall.CancelAfter(UpdateProtocol.StallTimeout);
                        try
                        {
                            await fs.WriteAsync(FrameType.UpdateChunk, buf.AsMemory(0, n), stall.Token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                        {
                            _log.Event("update.stalled", ("id", who), ("version", pub.Manifest.Version), ("sent", sent));
                            if (anonymousIp == null)
                                _updateState[who] = new ServerStatus.UpdateInfo(installedNow, "stalled", pub.Manifest.Version,
                                    sent, file.Length, offset, started, DateTimeOffset.UtcNow);
                            return true;
                        }
                        // Progress is saved after each chunk, so Status shows bytes sent so far.
                        sent += n;
                        if (anonymousIp == null)
                            _updateState[who] = new ServerStatus.UpdateInfo(installedNow, "downloading", pub.Manifest.Version,
                                sent, file.Length, offset, started, DateTimeOffset.UtcNow);
                    }
                    if (anonymousIp == null)
                    {
                        _updateState[who] = new ServerStatus.UpdateInfo(installedNow, "downloaded", pub.Manifest.Version,
                            sent, file.Length, offset, started, DateTimeOffset.UtcNow);
                        // Sizes are shown in whole MB via a 20-bit shift. For example, sending
                        // from offset 10 MB to 50 MB logs "40 MB" and a resume note of 10 MB.
                        _history.Add("downloaded", who, pub.Manifest.Version, installedNow,
                            $"{(sent - offset) >> 20} MB, {(DateTimeOffset.UtcNow - started).TotalSeconds:0} sn"
                            + (offset > 0 ? $", kaldığı yerden ({offset >> 20} MB)" : ""));
                    }
                    await fs.WriteJsonAsync(new { type = "update-end" }, ct).ConfigureAwait(false);
                    _log.Event("update.sent", ("id", who), ("version", pub.Manifest.Version), ("from", offset));
                    return true;
                }
                finally
                {
                    _updateSlots.Release();
                }

            case "ack" when anonymousIp == null:
                string result = Json.Str(msg, "result");
                // A result outside the known set gets an error and a false return.
                if (!OfferAck.All.Contains(result))
                {
                    await fs.WriteJsonAsync(new { type = "error", code = "bad-request", message = "Bilinmeyen yanıt." }, ct)
                        .ConfigureAwait(false);
                    return false;
                }
                string offerId = Json.Str(msg, "offer");
                string detail = Json.Str(msg, "detail");
                // The offer id is cut to 32 characters and the detail to 200.
                if (offerId.Length > 32) offerId = offerId[..32];
                if (detail.Length > 200) detail = detail[..200];
                // An ack naming an offer other than the current one is stale, except installing
                // and failed results, which always count.
                var current = _updates.OfferFor(who);
                // Eski bir sunuma verilen yanıt güncel sunumu değiştirmez.
                bool stale = offerId.Length > 0 && current?.Id != offerId
                    && result != "installing" && result != "failed";
                // The ack is stored even when stale, so Status can show it when it matches or
                // names no offer.
                _acks[who] = (result, detail.Length == 0 ? null : detail, DateTimeOffset.UtcNow, offerId);
                Security.Add("update.ack", "cihaz", who, NameOf(who), pub?.Manifest.Version,
                    result + (detail.Length > 0 ? ": " + detail : "")
                    + (current == null ? "" : " (" + UpdatePush.ModeText(current.Mode) + ")")
                    + (stale ? " (eski sunum)" : ""));
                _history.Add("ack", who, pub?.Manifest.Version, null, result + (detail.Length > 0 ? ": " + detail : ""));
                // Refusing a current forced offer withdraws that offer for the device.
                if (result == "refused" && current != null && current.Mode == OfferMode.Force && !stale)
                    _updates.Unoffer(who, "server (Host reddetti)", NameOf(who));
                await fs.WriteJsonAsync(new { type = "ack-ok" }, ct).ConfigureAwait(false);
                _log.Event("update.ack", ("id", who), ("result", result));
                return true;

            case "report" when anonymousIp == null:
                string reportName = Json.Str(msg, "name");
                // The return value is the saved flag, so a rejected report returns false.
                bool saved = DiagReports.Save(Path.Combine(_dir, "reports"), who, reportName, Json.Str(msg, "text"));
                await fs.WriteJsonAsync(new { type = saved ? "report-ok" : "error", code = saved ? "" : "bad-report",
                    message = "" }, ct).ConfigureAwait(false);
                if (saved)
                    _log.Event("diag.report", ("id", who), ("name", DiagReports.CleanName(reportName)));
                // Setup-install reports with a recognised result add a history entry and a
                // security entry; "geri alındı" marks a rollback.
                if (saved && reportName.StartsWith("setup-install", StringComparison.OrdinalIgnoreCase)
                    && UpdateHistory.SetupResult(Json.Str(msg, "text")) is { } setup)
                {
                    var (outcome, version) = setup;
                    _history.Add("setup", who, version, null, outcome);
                    Security.Add(outcome == "geri alındı" ? "update.rolled_back" : "update.installed", "cihaz", who,
                        NameOf(who), version, "Setup günlüğü: " + outcome);
                }
                // Reports whose name starts with crash- are also logged as crash events.
                if (saved && reportName.StartsWith("crash-", StringComparison.OrdinalIgnoreCase))
                    _log.Event("diag.crash", ("id", who), ("reason", DiagReports.CleanName(reportName)));
                return saved;
        }
        await fs.WriteJsonAsync(new { type = "error", code = "bad-request", message = "Bilinmeyen güncelleme isteği." }, ct)
            .ConfigureAwait(false);
        return false;
    }

    /// <summary>
    /// Falls back to the raw id, unlike the "?" used by Status.
    /// </summary>
    private string NameOf(string id)
    {
        lock (_gate) return _devices.FirstOrDefault(d => d.Id == id)?.Display ?? id;
    }

    /// <summary>Endüstriyel (TwinCAT) makine: bağlantı bunu bildirdi ya da ad "CP-" ile başlıyor.</summary>
    public bool IsIndustrial(string id)
    {
        // Either the live normal connection reports it, or the stored name starts with "CP-" in
        // any case.
        if (_online.TryGetValue(id, out var o) && o.TwinCat) return true;
        lock (_gate)
        {
            var d = _devices.FirstOrDefault(x => x.Id == id);
            return d != null && d.Name.StartsWith("CP-", StringComparison.OrdinalIgnoreCase);
        }
    }

    private void BlockedForce(string id, OfferEntry e)
    {
        // Logs once per offer id per device, so repeated checks do not flood the logs.
        if (_blocked.TryGetValue(id, out var last) && last == e.Id) return;
        _blocked[id] = e.Id;
        _log.Event("update.force_blocked", ("id", id), ("reason", "bakim_modu_yok"));
        Security.Add("update.force_blocked", "server", id, NameOf(id), _updates.Current()?.Manifest.Version,
            "Beckhoff / TwinCAT: bakım modu kapalı; zorla kurulum bildirilmedi");
    }

    private async Task OffersWatchLoop()
    {
        // Pushing starts only after the stamp changes, and then goes to each normal connection in
        // turn.
        string stamp = _updates.ChangeStamp();
        while (!_cts.IsCancellationRequested)
        {
            try { await Task.Delay(OfferPollInterval, _cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            try
            {
                string now = _updates.ChangeStamp();
                if (now == stamp) continue;
                stamp = now;
                foreach (var o in _online.Values.ToList())
                    await PushPendingAsync(o).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
            {
                // Listed IO and access failures are logged and polling continues.
                _log.Event("update.push_error", ("type", ex.GetType().Name));
            }
        }
    }

    private async Task PushPendingAsync(Online o)
    {
        // Console connections and connections without the push capability get nothing.
        if (o.IsConsole || !o.Caps.Contains(UpdatePush.Cap)) return;
        string id = o.Device.Id;
        var offer = _updates.OfferFor(id);
        var pub = _updates.Current();
        try
        {
            if (offer == null || pub == null)
            {
                // With no offer or nothing published, a cancel is sent only if an offer had been
                // pushed, naming that offer.
                if (_pushed.TryRemove(id, out var previous))
                {
                    await o.Stream.WriteJsonAsync(new { type = UpdatePush.CancelType, offer = previous }).ConfigureAwait(false);
                    Security.Add("update.cancel_sent", "server", id, NameOf(id), pub?.Manifest.Version,
                        "bilgisayara iptal bildirildi");
                }
                return;
            }
            // An offer already pushed to this device is not sent again.
            if (_pushed.TryGetValue(id, out var sent) && sent == offer.Id) return;
            // A forced offer to an industrial device without maintenance is not pushed, only
            // recorded.
            if (offer.Mode == OfferMode.Force && IsIndustrial(id) && !_updates.MaintenanceOn(id))
            {
                BlockedForce(id, offer);
                return;
            }
            // Recorded before sending; a failed write removes it so the next stamp change tries
            // again.
            _pushed[id] = offer.Id;
            string mode = UpdatePush.ModeText(offer.Mode);
            await o.Stream.WriteJsonAsync(new
            {
                type = UpdatePush.OfferType,
                offer = offer.Id,
                mode,
                critical = offer.Critical,
                version = pub.Manifest.Version,
                sequence = pub.Manifest.Sequence,
            }).ConfigureAwait(false);
            _log.Event("update.pushed", ("id", id), ("mode", mode));
            Security.Add("update.pushed", "server", id, NameOf(id), pub.Manifest.Version,
                mode + (offer.Critical ? ", kritik" : ""));
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
        {
            _pushed.TryRemove(id, out _);
        }
    }

    /// <summary>İki tarafı aynı oturum ve token ile eşleştirip baytları karşılıklı aktarır.
    /// İlk gelen taraf ikincisini en çok 60 sn bekler.</summary>
    private async Task<bool> RelayAsync(FrameStream fs, Device dev, JsonElement msg, Action release)
    {
        // The session must still be pending and unexpired; a relay that has already started is
        // gone from _relays.
        string sid = Json.Str(msg, "session");
        string tokenHash = Invite.HashToken(Json.Str(msg, "token"));
        if (!_relays.TryGetValue(sid, out var pr) || pr.Expires < DateTimeOffset.UtcNow)
        {
            await Error(fs, "relay-unknown", "Oturum yok veya süresi doldu.").ConfigureAwait(false);
            return false;
        }
        // A side is accepted only when both its device id and its own token match.
        bool isHost = dev.Id == pr.HostId && Tls.FixedEquals(tokenHash, pr.HostTokenHash);
        bool isViewer = dev.Id == pr.ViewerId && Tls.FixedEquals(tokenHash, pr.ViewerTokenHash);
        if (!isHost && !isViewer)
        {
            _log.Event("relay.rejected", ("session", sid), ("id", dev.Id));
            await Error(fs, "relay-denied", "Bu oturum için yetki yok.").ConfigureAwait(false);
            return false;
        }
        // The raw stream under the frame layer; from here on bytes pass through unframed.
        Stream mine = fs.Inner;
        Stream? other;
        // Each side may claim its slot once; a repeated claim of the same side returns false.
        lock (pr)
        {
            if (isHost && pr.HostSide == null)
            {
                pr.HostSide = mine;
                pr.HostRelease = release;
            }
            else if (isViewer && pr.ViewerSide == null)
            {
                pr.ViewerSide = mine;
                pr.ViewerRelease = release;
            }
            else return false;
            // other is null for the first side to arrive and set for the second.
            other = isHost ? pr.ViewerSide : pr.HostSide;
        }
        if (other == null)
        {
            try
            {
                // The first side waits up to 60 seconds. On timeout, cancellation or cleanup it
                // clears its release callback so relay cleanup never calls it, then returns false.
                await pr.Paired.Task.WaitAsync(TimeSpan.FromSeconds(60), _cts.Token).ConfigureAwait(false);
            }
            catch (Exception)
            {
                lock (pr)
                {
                    if (isHost) pr.HostRelease = null;
                    else pr.ViewerRelease = null;
                }
                return false;
            }
            // Once paired, the first side returns true; the second side's task carries the relay
            // and calls both release callbacks.
            return true;
        }
        // The second side removes the pending entry, so the 65-second cleanup finds nothing and a
        // later claim gets relay-unknown.
        _relays.TryRemove(sid, out _);
        var otherFs = new FrameStream(other);
        // Both sides get relay-ok before Paired completes and bytes start flowing.
        await fs.WriteJsonAsync(new { type = "relay-ok" }).ConfigureAwait(false);
        await otherFs.WriteJsonAsync(new { type = "relay-ok" }).ConfigureAwait(false);
        pr.Paired.TrySetResult();
        _log.Event("relay.started", ("session", sid));
        var bytes = new RelayBytes();
        // Handle is derived from the session id, so EndRelay and EnforceAccess can end this relay
        // through it.
        _liveRelays[sid] = new LiveRelay(pr.HostId, pr.ViewerId, DateTimeOffset.UtcNow, HandleOf(sid), mine, other, bytes);
        Interlocked.Increment(ref ActiveRelays);
        _ = Task.Run(async () =>
        {
            // Bytes read from the host's stream count toward the viewer, and the reverse direction
            // toward the host.
            var forward = Pump(mine, other, n => Count(bytes, isHost, n));
            var backward = Pump(other, mine, n => Count(bytes, !isHost, n));
            // Whichever direction ends first closes both streams, which ends the other pump too.
            await Task.WhenAny(forward, backward).ConfigureAwait(false);
            await mine.DisposeAsync().ConfigureAwait(false);
            await other.DisposeAsync().ConfigureAwait(false);
            Interlocked.Decrement(ref ActiveRelays);
            _liveRelays.TryRemove(sid, out _);
            // The callbacks are read under the lock because a waiting side may be clearing its
            // own.
            Action? hostRelease, viewerRelease;
            lock (pr)
            {
                hostRelease = pr.HostRelease;
                viewerRelease = pr.ViewerRelease;
            }
            hostRelease?.Invoke();
            viewerRelease?.Invoke();
            _log.Event("relay.ended", ("session", sid));
        });
        return true;
    }

    /// <summary>Canlı bir aktarımı tanıtıcısıyla sonlandırır.</summary>
    public bool EndRelay(string handle, string by)
    {
        // Empty handles and handles over 64 characters are refused before any lookup.
        if (string.IsNullOrEmpty(handle) || handle.Length > 64) return false;
        // Linear search using Tls.FixedEquals on every handle.
        var found = _liveRelays.FirstOrDefault(kv => Tls.FixedEquals(kv.Value.Handle, handle));
        var relay = found.Value;
        if (relay == null)
        {
            _log.Event("relay.end_unknown", ("by", by));
            return false;
        }
        _log.Event("relay.terminated", ("session", found.Key), ("by", by));
        // Disposing both streams makes the pumps finish, and the relay task then performs all the
        // cleanup.
        try { relay.A.Dispose(); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        try { relay.B.Dispose(); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        return true;
    }

    /// <summary>
    /// Each amount is added to the direction counter and to the server-wide total.
    /// </summary>
    private void Count(RelayBytes b, bool fromHost, int n)
    {
        if (fromHost) Interlocked.Add(ref b.ToViewer, n);
        else Interlocked.Add(ref b.ToHost, n);
        Interlocked.Add(ref TotalRelayedBytes, n);
    }

    /// <summary>
    /// Copies in 64 KiB reads, flushing after every write, and counts each chunk only after it is
    /// written.
    /// </summary>
    private static async Task Pump(Stream from, Stream to, Action<int> counted)
    {
        var buf = new byte[65536];
        try
        {
            int n;
            while ((n = await from.ReadAsync(buf).ConfigureAwait(false)) > 0)
            {
                await to.WriteAsync(buf.AsMemory(0, n)).ConfigureAwait(false);
                await to.FlushAsync().ConfigureAwait(false);
                counted(n);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// A missing file, or JSON null, yields an empty list.
    /// </summary>
    private List<T> LoadList<T>(string file)
    {
        string path = Path.Combine(_dir, file);
        if (!File.Exists(path)) return new List<T>();
        return JsonSerializer.Deserialize<List<T>>(File.ReadAllText(path), Json.Options) ?? new List<T>();
    }

    /// <summary>
    /// Rewrites the whole file from the in-memory list.
    /// </summary>
    private void SaveList<T>(string file, List<T> list) =>
        File.WriteAllText(Path.Combine(_dir, file), JsonSerializer.Serialize(list, Json.Options));

    /// <summary>
    /// Cancels first, then stops listeners so pending accepts return, awaits the background loops,
    /// then closes normal and viewer connections and STUN.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        foreach (var l in _listeners) l.Stop();
        foreach (var t in _accept) await t.ConfigureAwait(false);
        foreach (var o in _online.Values) await o.Stream.DisposeAsync().ConfigureAwait(false);
        foreach (var v in _viewers.Values) await v.Stream.DisposeAsync().ConfigureAwait(false);
        if (_stun != null) await _stun.DisposeAsync().ConfigureAwait(false);
        _cts.Dispose();
    }
}
