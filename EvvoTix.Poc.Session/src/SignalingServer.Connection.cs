/*
 * A new TCP connection is classified by peeking its first byte and, for TLS, by the client key and
 * first framed message. It becomes a plain download, a browser download, an enrollment, a relay,
 * an update transfer or a hello control session. HandleAsync owns the socket, the stream and the
 * caller's release callback unless RelayAsync reports that it took them over. HelloAsync registers
 * the connection in one of three online maps keyed by device id, replacing any earlier one, and
 * keeps the presence timestamps while ControlLoop runs.
 */
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.Json;

namespace EvvoTix.Poc.Session;

/// <summary>Bir bağlantının el sıkışması ve ilk mesaja göre yönlendirilmesi.</summary>
public sealed partial class SignalingServer
{
    /// <summary>
    /// El sıkışma (ilk bayt, TLS, ilk mesaj) <see cref="ServerLimits.HandshakeTimeout"/> içinde biter.
    /// İlk bayt "G" ise düz HTTP yükleyici indirmesidir; TLS'te web adıyla (SNI) gelen tarayıcıdır.
    /// Karşılıklı TLS'te ilk mesaj: enroll, enroll-request, relay, update ya da hello. Tanınmayan
    /// anahtar ve bozuk ilk mesaj başarısızlık bütçesinden düşer. Yuva bir kez bırakılır; başlamış
    /// bir aktarma yuvasını ve akışını kendisi bırakır.
    /// </summary>
    private async Task HandleAsync(TcpClient client, string ip, bool exempt, Action release)
    {
        // authenticated decides whether an exception also charges the failure budget. handedOff
        // comes only from RelayAsync and stops the finally block from disposing and releasing.
        bool authenticated = false, handedOff = false;
        // Reassigned to the TLS stream after the handshake, so the finally block disposes the
        // outermost stream.
        Stream stream = client.GetStream();
        try
        {
            // One linked token bounds the peek, the TLS handshake and the first-message read, and
            // it also fires on server shutdown.
            using var handshake = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            handshake.CancelAfter(_lim.HandshakeTimeout);
            var first = new byte[1];
            // Peek leaves the byte in the socket, so the download handler or the TLS handshake
            // still reads it. A zero result means the peer closed before sending anything.
            if (await client.Client.ReceiveAsync(first, SocketFlags.Peek, handshake.Token).ConfigureAwait(false) == 0)
                return;
            var web = Https.Current();
            if (first[0] == (byte)'G')
            {
                await ServeDownloadAsync(stream, ip, exempt, null, web is null ? null : "https://" + web.Host).ConfigureAwait(false);
                return;
            }
            if (first[0] != 0x16) // TLS el sıkışma kaydı değil
            {
                Fail(ip, WeightBadFirstMessage, exempt);
                return;
            }
            // The certificate callback accepts any client certificate. Identity is decided
            // afterwards by looking up the returned fingerprint among the devices.
            var (ssl, fp) = await Tls.ServerAsync(stream, _id, _ => true, web, handshake.Token).ConfigureAwait(false);
            stream = ssl;
            // A null fingerprint is served as a browser download under the web host name.
            if (fp is null)
            {
                await ServeDownloadAsync(ssl, ip, exempt, web!.Host, null).ConfigureAwait(false);
                return;
            }
            var fs = new FrameStream(ssl);
            // A stream that ends before any first message is charged as a protocol failure.
            if (await fs.ReadJsonAsync(handshake.Token).ConfigureAwait(false) is not { } msg)
            {
                Fail(ip, WeightProtocol, exempt);
                return;
            }
            string type = Json.Str(msg, "type");
            // Enrollment is dispatched before the device lookup because the key is not registered
            // yet.
            if (type == "enroll") { await EnrollAsync(fs, fp, msg, ip, exempt).ConfigureAwait(false); return; }
            if (type == "enroll-request") { await EnrollRequestAsync(fs, fp, msg, ip, exempt).ConfigureAwait(false); return; }
            // Devices may have been added, revoked or bound by another process.
            ReloadFromDisk();
            Device? dev, console = null;
            lock (_gate)
            {
                // When no device key matches, a hello or relay may still come from a console key
                // bound to a non-revoked device. That device then becomes the identity.
                dev = _devices.FirstOrDefault(d => d.Fingerprint == fp && !d.Revoked);
                // A bound console key says hello and joins relays as its host device.
                if (dev == null && type is "hello" or "relay")
                    console = _devices.FirstOrDefault(d => !d.Revoked && d.Console != null
                        && Tls.FixedEquals(d.Console.ConsoleFingerprint, fp));
            }
            switch (type)
            {
                // Case order matters. The guarded cases handle known keys, and the case at 354
                // catches these same types when no key matched. Any other type falls through to
                // the bad-request reply.
                case "relay" when dev != null || console != null:
                    authenticated = true;
                    handedOff = await RelayAsync(fs, dev ?? console!, msg, release).ConfigureAwait(false);
                    return;
                // Without a known key, an update is allowed only while public updates are enabled.
                // It then stays unauthenticated, so exceptions still charge the budget, and the IP
                // is passed along.
                case "update" when dev != null || _public.Enabled:
                    authenticated = dev != null;
                    using (var transfer = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token))
                    {
                        // The transfer gets its own timeout, linked only to shutdown and not to
                        // the handshake token.
                        transfer.CancelAfter(UpdateTransferTimeout);
                        if (!await ServeUpdateAsync(fs, dev?.Id ?? fp, msg, transfer.Token, dev == null ? ip : null)
                                .ConfigureAwait(false))
                            Fail(ip, WeightProtocol, exempt);
                    }
                    return;
                case "hello" when dev != null || console != null:
                    authenticated = true;
                    // isConsole is true only when the match came from the console fingerprint.
                    await HelloAsync(fs, dev ?? console!, isConsole: dev == null, msg).ConfigureAwait(false);
                    return;
                case "relay" or "update" or "hello":
                    Fail(ip, WeightAuth, exempt);
                    _log.Event("conn.unknown_key", ("ip", ip), ("type", type));
                    await Error(fs, "unknown-device", "Server bu cihaz anahtarını tanımıyor.").ConfigureAwait(false);
                    return;
            }
            Fail(ip, WeightBadFirstMessage, exempt);
            await Error(fs, "bad-request", "Bilinmeyen ilk mesaj.").ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or AuthenticationException
            or InvalidDataException or JsonException or ObjectDisposedException or SocketException
            or InvalidOperationException)
        {
            if (!authenticated) Fail(ip, WeightProtocol, exempt);
            LimitLogOrEvent(authenticated, ip, ex);
        }
        finally
        {
            if (!handedOff)
            {
                try { await stream.DisposeAsync().ConfigureAwait(false); }
                catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
                client.Dispose();
                release();
            }
        }
    }

    /// <summary>
    /// Kayıtlı cihaz ya da bağlı konsol anahtarı: bağlantı çevrimiçi listesine girer (aynı cihazın
    /// önceki bağlantısı kapatılır), karşılama gider, bekleyen güncelleme önerisi iletilir ve
    /// kontrol döngüsü bitince bağlantı listeden çıkar.
    /// </summary>
    private async Task HelloAsync(FrameStream fs, Device dev, bool isConsole, JsonElement hello)
    {
        // Console connections leave the device record unchanged.
        if (!isConsole) dev = UpdateComputerName(dev, Json.Str(hello, "computer"));
        var me = new Online(dev, fs, MachineId.Sanitize(Json.Str(hello, "id")), Caps(hello), isConsole)
        {
            TwinCat = Json.Bool(hello, "twinCat"),
        };
        var map = isConsole ? _console : dev.Role == "viewer" ? _viewers : _online;
        Online? old = null;
        // old captures the connection being replaced. Disposing its stream ends that connection's
        // control loop.
        map.AddOrUpdate(dev.Id, me, (_, prev) => { old = prev; return me; });
        if (old != null) await old.Stream.DisposeAsync().ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow;
        // On hello both presence fields become now. On close the first becomes null.
        _presence[dev.Id] = (now, now);
        _log.Event("control.hello", ("id", dev.Id), ("role", dev.Role), ("console", isConsole));
        try
        {
            await fs.WriteJsonAsync(new
            {
                type = "welcome", id = dev.Id, name = dev.Name, role = dev.Role, outgoing = CanConnectOut(dev),
                addresses = _opt.AdvertisedAddresses, stunPort = StunPort,
            }).ConfigureAwait(false);
            await PushPendingAsync(me).ConfigureAwait(false);
            await ControlLoop(me).ConfigureAwait(false);
        }
        finally
        {
            // The key-value overload removes the entry only if it is still this connection, so a
            // newer connection that replaced it stays registered.
            map.TryRemove(new KeyValuePair<string, Online>(dev.Id, me));
            // Presence is marked offline only when no map holds the device id any more.
            if (!_online.ContainsKey(dev.Id) && !_console.ContainsKey(dev.Id) && !_viewers.ContainsKey(dev.Id))
                _presence[dev.Id] = (null, DateTimeOffset.UtcNow);
            _log.Event("control.closed", ("id", dev.Id), ("console", isConsole));
        }
    }
}
