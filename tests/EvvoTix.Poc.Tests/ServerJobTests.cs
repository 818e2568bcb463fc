/*
 * Exercises the signaling server's device and session jobs against a ServerHarness on loopback:
 * invite and request enrolment, revocation and purge, server pinning, host listing and aliases,
 * heartbeat loss, relayed byte streams, access withdrawal, console binding and the per-address
 * failure budget. Several tests write devices.json directly to check that the server reads records
 * written outside it. Events are awaited through TaskCompletionSource objects bounded by Within,
 * so a lost message fails as a timeout.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using EvvoTix.Poc.Session;

namespace EvvoTix.Poc.Tests;

/// <summary>The invite test reads back this machine's one host config, which every enrolment in the other
/// classes rewrites, so these tests run alone.</summary>
[CollectionDefinition("Host config", DisableParallelization = true)]
public class HostConfigCollection;

[Collection("Host config")]
public class ServerJobTests
{
    /// <summary>
    /// Bounds each awaited task to 20 seconds, turning a lost message into a TimeoutException.
    /// </summary>
    static async Task<T> Within<T>(Task<T> t) => await t.WaitAsync(TimeSpan.FromSeconds(20));

    [Fact]
    public async Task Invite_enrols_a_device_that_then_connects_and_a_revoked_one_is_refused()
    {
        await using var h = new ServerHarness();
        var (me, cfg) = await h.EnrollAsync("PC-01", "host");
        // EnrollAsync saved the config, so loading it by role returns an equal record.
        Assert.Equal(cfg, ClientConfig.Load("host"));
        var dev = Assert.Single(h.Server.Devices);
        Assert.Equal((cfg.DeviceId, "PC-01", me.Fingerprint), (dev.Id, dev.Name, dev.Fingerprint));

        await using (var c = await ServerClient.ConnectAsync(cfg, me, default))
        {
            Assert.Equal(cfg.DeviceId, c.DeviceId);
            // Status shows the device online while this client is connected; the connection is
            // disposed before the revocation below.
            Assert.True(h.Server.Status("t").Devices.Single().Online);
        }
        // After revocation the same key and config are refused at connect with
        // UnauthorizedAccessException.
        Assert.True(h.Server.Revoke("PC-01"));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => ServerClient.ConnectAsync(cfg, me, default));

        // A connected viewer is cut off on revocation, and a device another process wrote to
        // devices.json meanwhile stays recorded.
        var (viewerMe, viewerCfg) = await h.EnrollAsync("VIEW-01", "viewer");
        await using var viewer = await ServerClient.ConnectAsync(viewerCfg, viewerMe, default);
        var cut = new TaskCompletionSource<string>();
        viewer.Disconnected += r => cut.TrySetResult(r);
        var devices = Path.Combine(h.DataDir, "devices.json");
        // A device is appended to devices.json on disk outside the server, to check that the
        // server's later writes keep it.
        var list = JsonSerializer.Deserialize<List<SignalingServer.Device>>(File.ReadAllText(devices), Json.Options)!;
        list.Add(new("0123456789abcdef", "PC-99", "host", new string('9', 64), DateTimeOffset.UtcNow, false));
        File.WriteAllText(devices, JsonSerializer.Serialize(list, Json.Options));
        // Retiring alone does not allow a purge while the device is connected; Purge returns a
        // status text instead of throwing.
        Assert.True(h.Server.SetRetired("VIEW-01", true));
        Assert.Equal("bağlı", h.Server.Purge(viewerCfg.DeviceId));
        // Revoking the connected viewer must drop its connection, seen through Disconnected.
        Assert.True(h.Server.Revoke("VIEW-01"));
        await Within(cut.Task);
        Assert.Contains(h.Server.Devices, d => d.Name == "PC-99");
        // Once the viewer is cut off, the same purge succeeds.
        Assert.Equal("silindi", h.Server.Purge(viewerCfg.DeviceId));

        // An invite works once; a second device enrolling with it gets InvalidOperationException.
        var used = h.Server.CreateInvite("PC-02", "host", h.Address, TimeSpan.FromMinutes(5));
        await ServerClient.EnrollAsync(used, h.NewIdentity("host", "PC-02"), default);
        await Assert.ThrowsAsync<InvalidOperationException>(() => ServerClient.EnrollAsync(used, h.NewIdentity("host", "PC-03"), default));
    }

    [Fact]
    public async Task A_wrong_server_pin_raises_pin_mismatch()
    {
        await using var h = new ServerHarness();
        var (me, cfg) = await h.EnrollAsync("PC-01", "viewer");
        // A config pinning any fingerprint other than the server's fails, and the exception
        // carries the server's real fingerprint as Seen.
        var e = await Assert.ThrowsAsync<PinMismatchException>(() =>
            ServerClient.ConnectAsync(cfg with { ServerFingerprint = new string('0', 64) }, me, default));
        Assert.Equal(h.Server.Fingerprint, e.Seen);
    }

    [Fact]
    public async Task Enrolment_by_request_waits_for_the_owner()
    {
        await using var h = new ServerHarness();
        var me = h.NewIdentity("host", "PC-09");
        // While enrolment by request is disabled the request is answered as Closed.
        var (state, _, _) = await ServerClient.RequestEnrollmentAsync([h.Address], h.Server.Fingerprint, me, "PC-09", default);
        Assert.Equal(ServerClient.EnrollState.Closed, state);

        h.Server.EnrollRequests.SetEnabled(true);
        (state, _, _) = await ServerClient.RequestEnrollmentAsync([h.Address], h.Server.Fingerprint, me, "PC-09", default);
        Assert.Equal(ServerClient.EnrollState.Pending, state);
        var item = Assert.Single(h.Server.EnrollRequests.Pending());
        Assert.Equal("PC-09", item.Name);
        // The code a device computes from both fingerprints must equal the code the server shows
        // for the queued item.
        Assert.Equal(ServerClient.EnrollmentCode(h.Server.Fingerprint, me.Fingerprint), item.Code(h.Server.Fingerprint));
        // The code spans all eight digits, not only codes that begin with 0 or 1.
        Assert.Contains(Enumerable.Range(0, 20), i => ServerClient.EnrollmentCode(h.Server.Fingerprint, $"{i:X64}")[0] > '1');

        // The owner approves: the request leaves the queue and the device is recorded in devices.json.
        Assert.NotNull(h.Server.EnrollRequests.Take(item.Code(h.Server.Fingerprint)));
        var devices = Path.Combine(h.DataDir, "devices.json");
        // The id is chosen by the test, so the enrolled device must connect with exactly that id.
        List<SignalingServer.Device> list = [new("0123456789abcdef", item.Name, "host", item.Fingerprint, DateTimeOffset.UtcNow, false)];
        File.WriteAllText(devices, JsonSerializer.Serialize(list, Json.Options));

        // Asking again after approval returns Enrolled together with a config.
        var (done, cfg, _) = await ServerClient.RequestEnrollmentAsync([h.Address], h.Server.Fingerprint, me, "PC-09", default);
        Assert.Equal(ServerClient.EnrollState.Enrolled, done);
        await using var c = await ServerClient.ConnectAsync(cfg!, me, default);
        Assert.Equal("0123456789abcdef", c.DeviceId);

        var other = h.NewIdentity("host", "PC-10");
        await ServerClient.RequestEnrollmentAsync([h.Address], h.Server.Fingerprint, other, "PC-10", default);
        // Rejection is by fingerprint; the rejected device's next request reports Rejected.
        Assert.True(h.Server.EnrollRequests.Reject(other.Fingerprint));
        (state, _, _) = await ServerClient.RequestEnrollmentAsync([h.Address], h.Server.Fingerprint, other, "PC-10", default);
        Assert.Equal(ServerClient.EnrollState.Rejected, state);
    }

    [Fact]
    public async Task Control_connection_lists_hosts_sets_alias_and_reports_presence()
    {
        // StunPort 0 picks a free port; the advertised address must be handed to clients in their
        // config.
        await using var h = new ServerHarness(new ServerOptions { AdvertisedAddresses = ["192.0.2.10:3391"], StunPort = 0 });
        var (host, _, viewer, _) = await h.PairAsync();
        await using var _h = host; await using var _v = viewer;
        Assert.Contains("192.0.2.10:3391", viewer.Config.Addresses);
        Assert.True(viewer.CanConnect);
        Assert.Equal(h.Server.StunPort, viewer.StunPort);
        Assert.Empty(viewer.ServerStun); // a loopback server offers no STUN to peers

        // The alias is trimmed and its control character dropped, and the cleaned alias is
        // returned.
        Assert.Equal("Ofis", await host.SetAliasAsync("  Ofis\u0007 ", default));
        var listed = Assert.Single(await viewer.ListHostsAsync(default));
        // The viewer sees the alias as Name and the host's machine name as Computer.
        Assert.Equal((host.DeviceId, "Ofis", host.Name), (listed.Id, listed.Name, listed.Computer));
        Assert.False(listed.Login);
        Assert.Empty(await host.ListHostsAsync(default)); // the viewer is no host

        await host.SendPresenceAsync("remote", default);
        // A null alias clears it and returns null.
        Assert.Null(await host.SetAliasAsync(null, default));
        // Both clients remain online after the presence update and the alias clear.
        Assert.Equal(2, h.Server.Status("t").Devices.Count(d => d.Online));
    }

    [Fact]
    public async Task A_silent_server_is_dropped_by_the_heartbeat()
    {
        await using var h = new ServerHarness();
        var (me, cfg) = await h.EnrollAsync("PC-01", "viewer");
        var gone = new TaskCompletionSource<string>();
        // Heartbeat every 100 ms with 400 ms allowed for a reply; the disconnect reason states
        // that 0.4 s limit.
        await using var c = await ServerClient.ConnectAsync(cfg, me, default,
            heartbeat: (TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(400)));
        c.Disconnected += why => gone.TrySetResult(why);
        // Freezing the server leaves heartbeats unanswered, so the client disconnects on its own.
        h.Server.FreezeForTests = true;
        Assert.Equal("0.4 sn yanıt yok", await Within(gone.Task));
        // After the drop, further calls on the client fail.
        await Assert.ThrowsAnyAsync<Exception>(() => c.ListHostsAsync(default));
    }

    [Fact]
    public async Task A_brokered_session_relays_bytes_both_ways_until_ended()
    {
        await using var h = new ServerHarness();
        var (host, hostMe, viewer, viewerMe) = await h.PairAsync();
        await using var _h = host; await using var _v = viewer;
        var incoming = new TaskCompletionSource<JsonElement>();
        host.Incoming += m => incoming.TrySetResult(m);

        var ticket = await viewer.RequestSessionAsync(host.DeviceId, control: true, default);
        // Each ticket names the other side's fingerprint, which that side's channel can pin.
        Assert.Equal(hostMe.Fingerprint, ticket.PeerFingerprintHint);
        var m = await Within(incoming.Task);
        // PairAsync granted every permission, so both permit flags and the files flag are true.
        Assert.Equal((true, true), ServerClient.ServerPermits(m));
        Assert.True(ServerClient.ServerFiles(m));
        var hostTicket = ServerClient.TicketFromIncoming(m);
        Assert.Equal(viewerMe.Fingerprint, hostTicket.PeerFingerprintHint);
        // The host learns the viewer's caps from the server, equal to what the viewer announced.
        Assert.Equal(viewer.Caps, hostTicket.PeerCaps);

        // Both relay halves are started before either is awaited, so neither waits on a side that
        // has not begun.
        var hostSide = ServerClient.OpenRelayAsync(host.Config, hostMe, hostTicket, default);
        var viewerSide = ServerClient.OpenRelayAsync(viewer.Config, viewerMe, ticket, default);
        await using var a = await Within(hostSide);
        await using var b = await Within(viewerSide);
        await a.WriteAsync("to viewer"u8.ToArray());
        await b.WriteAsync("to host!!"u8.ToArray());
        // Both messages are nine bytes, so one buffer serves each read.
        var buf = new byte[9];
        await b.ReadExactlyAsync(buf);
        Assert.Equal("to viewer", Encoding.ASCII.GetString(buf));
        await a.ReadExactlyAsync(buf);
        Assert.Equal("to host!!", Encoding.ASCII.GetString(buf));

        var live = Assert.Single(h.Server.Status("t").ActiveSessions);
        // The server counted the nine bytes it passed on to the viewer.
        Assert.Equal(9, live.ToViewerBytes);
        // Ending the relay by its handle closes the viewer's stream, so a read returns 0; an
        // unknown handle returns false.
        Assert.True(h.Server.EndRelay(live.Handle!, "test"));
        Assert.Equal(0, await b.ReadAsync(buf).AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.False(h.Server.EndRelay("unknown", "test"));
    }

    [Fact]
    public async Task Withdrawn_access_ends_the_live_relay_and_tells_the_host()
    {
        // AccessPollInterval is static, lowered so changed permits are noticed within the test's
        // timeouts; it stays lowered for later tests in the same process.
        SignalingServer.AccessPollInterval = TimeSpan.FromMilliseconds(100);
        await using var h = new ServerHarness();
        var (host, hostMe, viewer, viewerMe) = await h.PairAsync();
        await using var _h = host; await using var _v = viewer;
        var incoming = new TaskCompletionSource<JsonElement>();
        var revoked = new TaskCompletionSource<string[]>();
        host.Incoming += m => incoming.TrySetResult(m);
        host.SessionRevoked += s => revoked.TrySetResult(s);

        var ticket = await viewer.RequestSessionAsync(host.DeviceId, control: true, default);
        var hostSide = ServerClient.OpenRelayAsync(host.Config, hostMe, ServerClient.TicketFromIncoming(await Within(incoming.Task)), default);
        await using var b = await Within(ServerClient.OpenRelayAsync(viewer.Config, viewerMe, ticket, default));
        await using var a = await Within(hostSide);

        // Dropping control while keeping See and View ends the live relay, and the host is told
        // which viewer fingerprints lost access.
        h.Server.Access.SetPermits(viewer.DeviceId, host.DeviceId, AccessPerm.See | AccessPerm.View);
        Assert.Equal([viewerMe.Fingerprint], await Within(revoked.Task));
        Assert.Equal(0, await b.ReadAsync(new byte[1]).AsTask().WaitAsync(TimeSpan.FromSeconds(10)));

        // With no permits left, the host no longer shows in the viewer's list.
        h.Server.Access.SetPermits(viewer.DeviceId, host.DeviceId, AccessPerm.None);
        Assert.Empty(await viewer.ListHostsAsync(default));
        // Waiting out the connect interval makes the refusal come from the missing access, not
        // from rate limiting.
        await Task.Delay(2100); // the per-viewer connect interval
        // The request is refused, and the test checks the exact message text.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => viewer.RequestSessionAsync(host.DeviceId, false, default));
        Assert.Equal("Host çevrimiçi değil.", refused.Message);
    }

    [Fact]
    public async Task Console_binding_is_accepted_only_when_both_keys_signed()
    {
        await using var h = new ServerHarness();
        var (host, hostMe, _, _) = await h.PairAsync();
        await using var _h = host;
        var console = h.NewIdentity("console", "console");
        var der = console.Certificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert);
        // The statement ties the server, the host device and both key fingerprints together; the
        // console key must sign it.
        var statement = ConsoleBinding.Statement(h.Server.Fingerprint, host.DeviceId, hostMe.Fingerprint, console.Fingerprint);

        // Here the host key signs in the console key's place, so the server must refuse the
        // binding.
        var forged = ConsoleBinding.Create(h.Server.Fingerprint, host.DeviceId, hostMe, der, hostMe.Sign(statement));
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.BindConsoleAsync(forged, default));

        var binding = ConsoleBinding.Create(h.Server.Fingerprint, host.DeviceId, hostMe, der, console.Sign(statement));
        Assert.Equal(console.Fingerprint, await host.BindConsoleAsync(binding, default));
        // The server records the console fingerprint on the host's device entry.
        Assert.Equal(console.Fingerprint, h.Server.Devices.Single(d => d.Id == host.DeviceId).Console!.ConsoleFingerprint);

        // The console key now says hello as the host's console.
        await using var c = await ServerClient.ConnectAsync(
            new ClientConfig(h.Address, h.Server.Fingerprint, "", "", "console"), console, default);
        Assert.Equal(host.DeviceId, c.DeviceId);
    }

    [Fact]
    public async Task Unknown_keys_and_bad_first_messages_spend_the_failure_budget()
    {
        // Loopback is not exempt here, so the local test client is counted against the budget of
        // 8.
        await using var h = new ServerHarness(new ServerOptions
        {
            Limits = new ServerLimits { ExemptLoopback = false, FailureBudget = 8 },
        });
        var stranger = h.NewIdentity("viewer", "stranger");
        var cfg = new ClientConfig(h.Address, h.Server.Fingerprint, "", "", "viewer");
        // An unknown key is refused at hello.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => ServerClient.ConnectAsync(cfg, stranger, default));
        using (var raw = new TcpClient())
        {
            await raw.ConnectAsync("127.0.0.1", h.Server.Endpoint.Port);
            // A raw TCP client sends a junk first message; the server closes the socket, so the
            // read returns 0.
            await raw.GetStream().WriteAsync("\u0001junk"u8.ToArray());
            Assert.Equal(0, await raw.GetStream().ReadAsync(new byte[16]));
        }
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => ServerClient.ConnectAsync(cfg, stranger, default));
        // 4 + 2 + 4 is past the budget of 8: the address is now turned away before TLS.
        await Assert.ThrowsAnyAsync<Exception>(() => ServerClient.ConnectAsync(cfg, stranger, default));
        // The block is recorded in the server log under conn.blocked.
        Assert.Contains("conn.blocked", File.ReadAllText(h.Log.FilePath));
    }
}
