using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Text.Json;
using EvvoTix.Poc.Session.Ice;

namespace EvvoTix.Poc.Session;

/// <summary>Session dial/open statics of <see cref="ServerClient"/>.</summary>
sealed partial class ServerClient
{
    /// <summary>
    /// How long one address gets for its TCP connect and TLS handshake before its
    /// attempt fails.
    /// </summary>
    public static TimeSpan AttemptTimeout { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How long an address runs alone before the next address is started alongside it.
    /// </summary>
    public static TimeSpan StaggerDelay { get; set; } = TimeSpan.FromMilliseconds(1500);

    /// <summary>Last address that authenticated, per Server identity. Tried first — see <see cref="Ordered"/>.</summary>
    static readonly ConcurrentDictionary<string, string> s_lastGood = new();

    /// <summary>Start each candidate as its predecessor's stagger expires, return the first
    /// to authenticate. The losers are cancelled and disposed if they finish anyway — a
    /// deserted handshake must not hold a TCP connection and the Server's bound session.</summary>
    internal static async Task<(SslStream Ssl, string Address)> OpenAsync(
        IEnumerable<string> addresses, string serverFingerprint, DeviceIdentity me, CancellationToken ct)
    {
        var list = addresses.ToList();
        if (list.Count == 0) throw new IOException("Server adresi yok.");

        // Linked, so the admin cancelling the whole dial cleans up the in-flight ones too.
        using var all = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var running = new List<Task<(SslStream, string)>>();
        Exception? last = null;
        PinMismatchException? pin = null;
        var errors = new List<string>();
        var addressOf = new Dictionary<Task, string>();

        (SslStream, string)? winner = null;
        int next = 0;
        // Runs until one attempt wins, or until every address has been started and every attempt
        // has failed.
        while (winner is null && (next < list.Count || running.Count > 0))
        {
            if (next < list.Count)
            {
                var t = AttemptAsync(list[next], serverFingerprint, me, all.Token);
                addressOf[t] = list[next++];
                running.Add(t);
            }

            var wait = new List<Task>(running);
            // The stagger timer runs only while addresses remain; after the last one starts, the
            // loop simply waits for running attempts.
            var stagger = next < list.Count ? Task.Delay(StaggerDelay, all.Token) : null;
            if (stagger != null) wait.Add(stagger);

            var done = await Task.WhenAny(wait).ConfigureAwait(false);
            // The stagger expired first: go round again to start the next address next to the ones
            // still running.
            if (done == stagger) continue;

            var attempt = (Task<(SslStream, string)>)done;
            running.Remove(attempt);
            try { winner = await attempt.ConfigureAwait(false); }
            catch (PinMismatchException ex) { pin ??= ex; errors.Add(addressOf[attempt] + " " + Describe(ex)); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) when (ex is System.Net.Sockets.SocketException or IOException
                or System.Security.Authentication.AuthenticationException or FormatException
                or OperationCanceledException)
            {
                last = ex;
                errors.Add(addressOf[attempt] + " " + Describe(ex));
            }
        }

        if (winner is { } ok)
        {
            // Losers: some may already be connected, none may survive past being abandoned.
            all.Cancel();
            foreach (var t in running) _ = t.ContinueWith(
                r => { if (r.IsCompletedSuccessfully) r.Result.Item1.Dispose(); }, TaskScheduler.Default);
            return ok;
        }

        ct.ThrowIfCancellationRequested();
        // Exception precedence: a pin mismatch, then the last ordinary failure, then a generic
        // unreachable error. AttemptsKey carries every address's outcome.
        var thrown = pin ?? last ?? new IOException("Server'a ulaşılamadı.");
        thrown.Data[AttemptsKey] = string.Join("; ", errors);
        throw thrown;
    }

    public static string Describe(Exception ex)
    {
        // Gives type names and HRESULTs only, no messages, e.g. "IOException
        // 0x80131620<SocketException 0x80004005 w32=0x0000274D>".
        var cause = ex.InnerException is { } i ? $"<{i.GetType().Name} 0x{i.HResult:X8}" +
            (i is System.ComponentModel.Win32Exception w ? $" w32=0x{w.NativeErrorCode:X8}" : "") + ">" : "";
        return $"{ex.GetType().Name} 0x{ex.HResult:X8}{cause}";
    }

    public const string AttemptsKey = "beltaro.attempts";

    /// <summary>One address, one fresh TCP connection and TLS handshake. Bounded by
    /// <see cref="AttemptTimeout"/> so a black-holed address — a listening VPN, a filtered
    /// path — fails its own attempt instead of outliving the set.</summary>
    static async Task<(SslStream, string)> AttemptAsync(string address, string serverFingerprint,
        DeviceIdentity me, CancellationToken ct)
    {
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
        attempt.CancelAfter(AttemptTimeout);
        try
        {
            var tcp = await Tls.ConnectTcpAsync(address, attempt.Token).ConfigureAwait(false);
            try
            {
                var (ssl, _) = await Tls.ClientAsync(tcp, me, serverFingerprint, attempt.Token)
                    .ConfigureAwait(false);
                return (ssl, address);
            }
            catch
            {
                // The TCP connection must not outlive a failed handshake.
                await tcp.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // Our deadline, not the caller's: an ordinary address failure, so the set keeps going.
            throw new IOException($"{address}: zaman aşımı", ex);
        }
    }

    /// <summary>The preferred or most recently working address first, the configured order
    /// otherwise.</summary>
    static IEnumerable<string> Ordered(IReadOnlyList<string> addresses, string serverFingerprint,
        string? preferred = null)
    {
        var good = preferred ?? (s_lastGood.TryGetValue(serverFingerprint, out var g) ? g : null);
        // A remembered address no longer in the configured list is ignored, so a dropped address
        // is never dialled.
        if (good is null || !addresses.Contains(good)) return addresses;
        return new[] { good }.Concat(addresses.Where(a => a != good));
    }

    /// <summary>First contact: pair with a Server using an invite.</summary>
    public static async Task<ClientConfig> EnrollAsync(Invite invite, DeviceIdentity me,
        CancellationToken ct)
    {
        if (invite.Expired) throw new InvalidOperationException("Davetin süresi dolmuş; Server'dan yeni davet alın.");
        // Checked before dialling, so a wrong invite costs no connection.
        if (invite.Role != me.Role)
            throw new InvalidOperationException($"Bu davet '{invite.Role}' içindir; bu uygulama '{me.Role}'.");
        var (ssl, _) = await OpenAsync(invite.Addresses, invite.ServerFingerprint, me, ct)
            .ConfigureAwait(false);
        await using var fs = new FrameStream(ssl);

        await fs.WriteJsonAsync(new { type = "enroll", token = invite.Token }, ct).ConfigureAwait(false);
        var reply = await fs.ReadJsonAsync(ct).ConfigureAwait(false)
            ?? throw new IOException("Server bağlantıyı kapattı.");
        if (Json.Str(reply, "type") != "enrolled")
            throw new InvalidOperationException("Kayıt reddedildi: " + Json.Str(reply, "message"));

        // The invite's addresses are persisted, not the one that answered, so every later dial
        // tries the whole set.
        var cfg = new ClientConfig(invite.Address, invite.ServerFingerprint,
            Json.Str(reply, "id"), Json.Str(reply, "name"), me.Role, invite.Alternates);
        cfg.Save();
        return cfg;
    }

    /// <summary>A capability list from a message: string entries only, at most eight.</summary>
    static string[] CapsOf(JsonElement m, string name)
        => m.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array
            ? [.. a.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.String)
                .Select(v => v.GetString()!).Take(8)]
            : [];

    /// <summary>Ask the Server for a session with one host, as a viewer.</summary>
    public async Task<SessionTicket> RequestSessionAsync(string hostId, bool control, CancellationToken ct)
    {
        var reply = await RequestAsync(new { type = "connect", host = hostId, control }, "session", ct)
            .ConfigureAwait(false);
        var host = reply.GetProperty("host");
        var console = host.TryGetProperty("console", out var c) ? ConsoleBinding.FromJson(c) : null;
        return new SessionTicket(Json.Str(reply, "session"), Json.Str(reply, "token"),
            Json.Str(host, "id"), Json.Str(host, "name"), Json.Str(host, "fingerprint"),
            CapsOf(reply, "hostCaps"), console, console is null ? "" : Json.Str(host, "deviceFingerprint"));
    }

    /// <summary>Build a session ticket from an "incoming" notification — the other half of
    /// <see cref="RequestSessionAsync"/>, and the reason a client can ANSWER one.</summary>
    public static SessionTicket TicketFromIncoming(JsonElement m)
    {
        var viewer = m.GetProperty("viewer");
        return new SessionTicket(Json.Str(m, "session"), Json.Str(m, "token"),
            Json.Str(viewer, "id"), Json.Str(viewer, "name"), Json.Str(viewer, "fingerprint"),
            CapsOf(m, "viewerCaps"));
    }

    /// <summary>Open a fresh connection and bind it to a session through the Server's relay.
    /// Waits for the peer's side of the relay to arrive.</summary>
    public static async Task<Stream> OpenRelayAsync(ClientConfig cfg, DeviceIdentity me, SessionTicket t,
        CancellationToken ct, string? via = null)
    {
        var (ssl, _) = await OpenAsync(Ordered(cfg.Addresses, cfg.ServerFingerprint, via), cfg.ServerFingerprint, me, ct)
            .ConfigureAwait(false);
        var fs = new FrameStream(ssl);
        JsonElement reply;
        try
        {
            await fs.WriteJsonAsync(new { type = "relay", session = t.SessionId, token = t.Token }, ct)
                .ConfigureAwait(false);
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // 65 s: the reply comes only once the peer's side joins the relay, which can take far
            // longer than a request reply.
            wait.CancelAfter(TimeSpan.FromSeconds(65));
            reply = await fs.ReadJsonAsync(wait.Token).ConfigureAwait(false)
                ?? throw new IOException("Aktarma kapandı.");
        }
        catch
        {
            // A failed write, a timeout or a closed relay: the stream is disposed here too.
            await ssl.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        if (Json.Str(reply, "type") != "relay-ok")
        {
            // Refused: the stream is disposed here.
            await ssl.DisposeAsync().ConfigureAwait(false);
            throw new InvalidOperationException("Aktarma kurulamadı: " + Json.Str(reply, "message"));
        }
        return ssl;
    }

    /// <summary>A session granted by the Server: the credentials to open its relay and what is
    /// known of the peer.</summary>
    public sealed record SessionTicket(string SessionId, string Token, string PeerId, string PeerName,
        string PeerFingerprintHint, IReadOnlyList<string>? PeerCaps = null, ConsoleBinding? Console = null,
        string DeviceFingerprint = "")
    {
        public bool PeerSupports(string cap) => PeerCaps?.Contains(cap) ?? false;
    }
}
