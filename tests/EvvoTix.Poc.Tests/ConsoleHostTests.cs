/*
 * Tests of ConsoleHost, which serves a host's login screen once the host itself is offline, run
 * against an in-process ServerHarness. BoundConsoleAsync enrolls a host, binds a new console key
 * to it with a signed statement and then disconnects. ViewerAsync enrolls a viewer with every
 * permit on that host. ConnectAsync asks the server for a session, expects it to go to the console
 * and waits for the consent answer. Screen stands in for the login screen, recording the input it
 * gets and the video sink it is attached to.
 */
using System.Security.Cryptography.X509Certificates;
using EvvoTix.Poc.Session;
using EvvoTix.Poc.Session.LockScreen;

namespace EvvoTix.Poc.Tests;

public class ConsoleHostTests
{
    /// <summary>
    /// Limits each awaited result to 20 seconds, so a hang fails the test instead of stalling the
    /// whole run.
    /// </summary>
    static async Task<T> Within<T>(Task<T> t) => await t.WaitAsync(TimeSpan.FromSeconds(20));

    /// <summary>The login screen as the service hands it in: a size, an input sink and a video target.</summary>
    sealed class Screen : IConsoleScreen, IInputSink
    {
        public bool Ready { get; set; } = true;
        public (int W, int H) Size => (1024, 768);
        public readonly TaskCompletionSource<IVideoSink> Attached = new();
        public readonly List<InputEvent> Got = [];
        /// <summary>
        /// TrySetResult lets only the first attach win, and any later attach returns false.
        /// </summary>
        public Task<bool> AttachAsync(IVideoSink target, FrameIds? ids, uint kbps) => Task.FromResult(Attached.TrySetResult(target));
        public Task DetachAsync() => Task.CompletedTask;
        public IInputSink? Input => this;
        public void Apply(InputEvent e) { lock (Got) Got.Add(e); }
    }

    /// <summary>A host enrolled with a bound console key, then gone offline, so sessions go to the console.</summary>
    static async Task<(ClientConfig Cfg, DeviceIdentity Console, string HostId)> BoundConsoleAsync(ServerHarness h)
    {
        var (hostMe, hostCfg) = await h.EnrollAsync("HOST-C", "host");
        var console = h.NewIdentity("console", "console");
        // The console signs a statement over the server fingerprint, the host id and both
        // fingerprints. The host then sends that signature with the console's certificate in its
        // own BindConsoleAsync call.
        var statement = ConsoleBinding.Statement(h.Server.Fingerprint, hostCfg.DeviceId, hostMe.Fingerprint, console.Fingerprint);
        await using (var host = await ServerClient.ConnectAsync(hostCfg, hostMe, default))
            await host.BindConsoleAsync(ConsoleBinding.Create(h.Server.Fingerprint, hostCfg.DeviceId, hostMe,
                console.Certificate.Export(X509ContentType.Cert), console.Sign(statement)), default);
        return (new ClientConfig(h.Address, h.Server.Fingerprint, "", "", "console"), console, hostCfg.DeviceId);
    }

    static async Task<(ServerClient Client, DeviceIdentity Me)> ViewerAsync(ServerHarness h, string name, string hostId)
    {
        var (me, cfg) = await h.EnrollAsync(name, "viewer");
        h.Server.Access.SetRole(cfg.DeviceId, AccessRole.Full);
        h.Server.Access.SetPermits(cfg.DeviceId, hostId, AccessPerm.All);
        return (await ServerClient.ConnectAsync(cfg, me, default), me);
    }

    static async Task<(PeerChannel Ch, (bool Granted, bool Control, string Reason) Consent)> ConnectAsync(
        ServerClient viewer, DeviceIdentity me, string hostId)
    {
        var t = await viewer.RequestSessionAsync(hostId, control: true, default);
        // A console ticket is expected here because the bound host has already disconnected.
        Assert.NotNull(t.Console);
        var tr = await SessionTransport.ViewerOpenAsync(viewer, me, t, null, null, default);
        var ch = await PeerChannel.ConnectAsViewerAsync(tr.Stream, me, "VIEW", true, t.PeerFingerprintHint, null, default);
        return (ch, await ch.WaitConsentAsync(default));
    }

    static async Task Until(Func<bool> done)
    {
        // Polls every 25 ms up to 400 times, about 10 seconds, then asserts once more so that a
        // timeout shows up as a failed condition.
        for (int i = 0; i < 400 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }

    [Fact]
    public async Task The_login_screen_takes_an_allowed_viewer_until_the_server_revokes_it()
    {
        // This interval is static and shared, so it also applies to any server built afterwards.
        // It is shortened so the server notices the later permit change well within the test's
        // time limits.
        SignalingServer.AccessPollInterval = TimeSpan.FromMilliseconds(100);
        await using var h = new ServerHarness();
        var (cfg, console, hostId) = await BoundConsoleAsync(h);
        var (viewer, viewerMe) = await ViewerAsync(h, "VIEW-A", hostId);
        await using var _v = viewer;
        var screen = new Screen();
        // The callback lists the viewer fingerprints this console accepts, and GIRIS is the name
        // the viewer is expected to see as PeerName.
        await using var ch = new ConsoleHost(cfg, console, () => [viewerMe.Fingerprint], screen, h.Log, "GIRIS") { UseIce = false };
        ch.Start();
        await Until(() => ch.Connected);

        var (v, consent) = await ConnectAsync(viewer, viewerMe, hostId);
        await using var _c = v;
        Assert.Equal((true, true), (consent.Granted, consent.Control));
        Assert.Equal(("GIRIS", 1024, 768), (v.PeerName, v.PeerScreenWidth, v.PeerScreenHeight));
        // Once consent is given, the screen is expected to be attached with the channel itself as
        // its video sink.
        Assert.IsType<PeerChannel>(await Within(screen.Attached.Task));
        _ = v.RunAsync();
        // A key-down event with value 13 must reach the screen's input sink, and a count of one in
        // Got shows it arrived.
        Assert.True(await v.TrySendInputAsync(new InputEvent(InputKind.Key, Down: true, Value: 13), default));
        await Until(() => screen.Got.Count == 1);
        Assert.True(ch.SessionActive);
        Assert.Equal(1, ch.Accepted);

        var closed = new TaskCompletionSource<string>();
        v.Closed += why => closed.TrySetResult(why);
        // Taking Control out of the permits is expected to make the server close the running
        // session. After that the host reports no active session, but a recent remote one.
        h.Server.Access.SetPermits(viewer.DeviceId, hostId, AccessPerm.See | AccessPerm.View);
        await Within(closed.Task);
        await Until(() => !ch.SessionActive && ch.RemoteSessionRecent(TimeSpan.FromMinutes(1)));

        await ch.StopAsync("test");
        Assert.False(ch.Connected);
    }

    [Fact]
    public async Task A_viewer_not_allowed_and_one_while_busy_are_refused_with_the_reason()
    {
        await using var h = new ServerHarness();
        var (cfg, console, hostId) = await BoundConsoleAsync(h);
        var (a, aMe) = await ViewerAsync(h, "VIEW-A", hostId);
        var (b, bMe) = await ViewerAsync(h, "VIEW-B", hostId);
        var (c, cMe) = await ViewerAsync(h, "VIEW-C", hostId);
        await using var _a = a; await using var _b = b; await using var _c = c;
        await using var ch = new ConsoleHost(cfg, console, () => [aMe.Fingerprint, bMe.Fingerprint], new Screen(), h.Log, "GIRIS") { UseIce = false };
        ch.Start();
        await Until(() => ch.Connected);

        var (stranger, refused) = await ConnectAsync(c, cMe, hostId);
        await using var _s = stranger;
        // C is permitted by the server but is missing from the console's own fingerprint list, so
        // it is refused with the not-allowed reason. B is on the list but arrives while A's
        // session is running, so it gets the busy reason.
        Assert.Equal((false, "bu izleyiciye izin verilmedi"), (refused.Granted, refused.Reason));
        var (first, ok) = await ConnectAsync(a, aMe, hostId);
        await using var _f = first;
        Assert.True(ok.Granted);
        var (second, busy) = await ConnectAsync(b, bMe, hostId);
        await using var _b2 = second;
        Assert.Equal((false, "başka bir uzak oturum sürüyor"), (busy.Granted, busy.Reason));
        // Both refusals, C's and B's, count as rejected, and only A counts as accepted.
        Assert.Equal((1, 2), (ch.Accepted, ch.Rejected));
    }

    [Fact]
    public async Task An_unknown_console_key_waits_the_long_retry()
    {
        await using var h = new ServerHarness();
        var stranger = h.NewIdentity("console", "stranger");
        // With a ten-minute retry, the unknown key must be logged once and not tried again within
        // the following half second. StopAsync must still finish promptly during that long wait.
        await using var ch = new ConsoleHost(new ClientConfig(h.Address, h.Server.Fingerprint, "", "", "console"),
            stranger, () => [], new Screen(), h.Log, "GIRIS") { UnknownKeyRetry = TimeSpan.FromMinutes(10) };
        ch.Start();
        await Until(() => File.ReadAllText(h.Log.FilePath).Contains("console.unknown_key"));
        await Task.Delay(500);
        Assert.Equal(1, File.ReadAllLines(h.Log.FilePath).Count(l => l.Contains("console.unknown_key")));
        await ch.StopAsync("test").WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public void The_reconnect_pause_doubles_to_the_cap_and_starts_over_after_a_long_connection()
    {
        var b = new ReconnectBackoff(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30));
        // Each call takes how long the last connection lasted. Short connections double the pause
        // from 2 to 4 to 8, then clamp it at the 10-second cap, and 29 seconds still counts as
        // short. A 30-second connection, matching the third argument, resets the pause to 2, and
        // the next call goes on to 4.
        var pauses = new[] { 0, 1, 1, 1, 29 }.Select(s => b.Next(TimeSpan.FromSeconds(s)).TotalSeconds).ToList();
        Assert.Equal([2, 4, 8, 10, 10], pauses);
        Assert.Equal(2, b.Next(TimeSpan.FromSeconds(30)).TotalSeconds);
        Assert.Equal(4, b.Next(TimeSpan.Zero).TotalSeconds);
    }
}
