using System.Security.Authentication;
using System.Text.Json;
using EvvoTix.Poc.Session.Ice;

namespace EvvoTix.Poc.Session;

// Giriş ekranına gelen oturum teklifleri ve durdurma.
public sealed partial class ConsoleHost
{
    /// <summary>Giriş ekranı görüntüsünün bant genişliği (kbps).</summary>
    public const uint VideoKbps = 8000;

    /// <summary>
    /// Teklif edilen oturumu açar; izinli izleyici, hazır ekran ve boşta olma şartıyla kabul eder,
    /// yoksa onay mesajında nedeniyle reddeder.
    /// </summary>
    private async Task HandleIncomingAsync(ServerClient client, JsonElement incoming, CancellationToken ct)
    {
        // The channel is declared outside the try so the catch can dispose it when a failure comes
        // after it was opened.
        PeerChannel? ch = null;
        try
        {
            var t = ServerClient.TicketFromIncoming(incoming);
            var tr = await SessionTransport.HostAcceptAsync(client, _key, t,
                UseIce ? new IceOptions { IceServers = client.ServerStun } : null, _log, ct).ConfigureAwait(false);
            var (w, h) = _screen.Size;
            ch = await PeerChannel.AcceptAsHostAsync(tr.Stream, _key, _name, w, h, _log, ct).ConfigureAwait(false);
            var peer = ch;
            string? refuse;
            // The check and the assignment of _active share one lock, so two offers arriving
            // together cannot both become the active session.
            lock (_gate)
            {
                // The viewer is judged by the fingerprint its TLS certificate proved, not by the
                // server's hint.
                refuse = !_allowed().Any(f => Tls.FixedEquals(f, peer.PeerFingerprint)) ? "bu izleyiciye izin verilmedi"
                    : !_screen.Ready ? "giriş ekranı hazır değil"
                    : _active is { IsClosed: false } ? "başka bir uzak oturum sürüyor"
                    : null;
                if (refuse is null) _active = peer;
            }
            _log?.Event("console.incoming", ("viewer", t.PeerId), ("transport", tr.Kind), ("refused", refuse));
            if (refuse is not null)
            {
                Interlocked.Increment(ref Rejected);
                await ch.SendConsentAsync(false, false, refuse, ct).ConfigureAwait(false);
                await ch.ByeAsync(refuse).ConfigureAwait(false);
                return;
            }
            ch.InputSink = _screen.Input;
            // The close handler is attached before RunAsync starts, so a session that ends at once
            // still records its end time and detaches the screen.
            ch.Closed += why =>
            {
                Volatile.Write(ref _lastSessionEndTicks, DateTime.UtcNow.Ticks);
                _ = _screen.DetachAsync();
            };
            // Control is granted only when the server permits it and the viewer asked for it.
            await ch.SendConsentAsync(true, ServerClient.ServerPermits(incoming).Control && ch.PeerWantsControl,
                "giriş ekranı", ct).ConfigureAwait(false);
            Interlocked.Increment(ref Accepted);
            _ = ch.RunAsync();
            if (!await _screen.AttachAsync(ch, null, VideoKbps).ConfigureAwait(false))
                await ch.ByeAsync("giriş ekranı görüntüsü başlatılamadı").ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException
            or AuthenticationException or OperationCanceledException or KeyNotFoundException)
        {
            _log?.Event("console.incoming_failed", ("type", ex.GetType().Name));
            if (ch is not null) await ch.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Süren oturumu nedeniyle kapatır, bağlantı döngüsünü durdurur ve bitmesini bekler.</summary>
    public async Task StopAsync(string reason)
    {
        PeerChannel? ch;
        // _active is read under the lock, but ByeAsync is awaited outside it, since a lock cannot
        // span an await.
        lock (_gate) ch = _active;
        if (ch is not null) await ch.ByeAsync(reason).ConfigureAwait(false);
        // Cancel may run after the source was disposed, so repeated stops do not throw.
        try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        if (_run is { } run) await run.ConfigureAwait(false);
    }
}
