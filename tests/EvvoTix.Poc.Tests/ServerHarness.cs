/*
 * Starts a real signaling server on a loopback port, with its identity, log and data under one
 * TempDir, enrols devices through invites and pairs a host with a viewer that has full access.
 * PeerPair builds on that pairing: it runs the host side of a session on its own task, waiting for
 * the incoming request, while the viewer opens its transport and TLS channel and waits for the
 * host's consent, and only then starts both run loops. Every identity created is recorded so
 * DisposeAsync can delete the stored keys after the server stops.
 */
using System.Net;
using System.Runtime.CompilerServices;
using EvvoTix.Poc.Session;

namespace EvvoTix.Poc.Tests;

/// <summary>
/// ModuleInitializer runs once when the test assembly loads, before any test code, so every role
/// folder is created under the temp folder.
/// </summary>
static class TestData
{
    /// <summary>Every role folder, config and log of the test run lives under one temp folder.</summary>
    [ModuleInitializer]
    internal static void IsolateData() =>
        Environment.SetEnvironmentVariable(Paths.DataEnvVar, Directory.CreateTempSubdirectory("evvotix-data-").FullName);
}

/// <summary>A real SignalingServer on loopback, with its data in a temp folder.</summary>
public sealed class ServerHarness : IAsyncDisposable
{
    /// <summary>
    /// Property initializers run before the constructor body, so the folder exists when the log,
    /// server key and data are placed under it.
    /// </summary>
    public TempDir Dir { get; } = new();
    public DiagLog Log { get; }
    public DeviceIdentity Identity { get; }
    public SignalingServer Server { get; }
    /// <summary>
    /// Each identity with the folder it was stored in, so DisposeAsync can delete the key by role.
    /// </summary>
    private readonly List<(DeviceIdentity Id, string Dir)> _devices = [];

    public ServerHarness(ServerOptions? options = null)
    {
        Log = new DiagLog(Dir.Sub("server.log"));
        Identity = DeviceIdentity.LoadOrCreate("server", Dir.Sub("server-id"));
        // Port 0 lets the OS pick a free port; Address reads the real port back from
        // Server.Endpoint once started.
        Server = new SignalingServer(Dir.Sub("data"), Identity, new IPEndPoint(IPAddress.Loopback, 0), Log, options);
        Server.Start();
    }

    public string Address => $"127.0.0.1:{Server.Endpoint.Port}";
    public string DataDir => Dir.Sub("data");

    public DeviceIdentity NewIdentity(string role, string name)
    {
        // A console key is the service's machine key, as ConsoleHost runs on it.
        var id = role == "console" ? DeviceIdentity.LoadOrCreateMachine(Dir.Sub("id-" + name)) : DeviceIdentity.LoadOrCreate(role, Dir.Sub("id-" + name));
        _devices.Add((id, Dir.Sub("id-" + name)));
        return id;
    }

    /// <summary>Enrols a new device by invite; returns its identity and saved config.</summary>
    public async Task<(DeviceIdentity Me, ClientConfig Cfg)> EnrollAsync(string name, string role)
    {
        var me = NewIdentity(role, name);
        // The invite goes through Encode and Decode so enrolment uses the encoded form a device
        // would get; it expires after five minutes.
        var invite = Invite.Decode(Server.CreateInvite(name, role, Address, TimeSpan.FromMinutes(5)).Encode());
        return (me, await ServerClient.EnrollAsync(invite, me, default));
    }

    /// <summary>A host and a viewer enrolled, the viewer given full access to the host, both connected.</summary>
    public async Task<(ServerClient Host, DeviceIdentity HostId, ServerClient Viewer, DeviceIdentity ViewerId)> PairAsync(
        string[]? hostCaps = null)
    {
        // Names use _devices.Count, which grows by one per enrolment: the first pairing gives
        // HOST-0, VIEW-1 and machine names h2 and v2, the next HOST-2 and VIEW-3, so names never
        // repeat within one harness.
        var (hostMe, hostCfg) = await EnrollAsync("HOST-" + _devices.Count, "host");
        var (viewerMe, viewerCfg) = await EnrollAsync("VIEW-" + _devices.Count, "viewer");
        // Full role plus every permission from this viewer to this host, so session requests,
        // control and files are all allowed.
        Server.Access.SetRole(viewerCfg.DeviceId, AccessRole.Full);
        Server.Access.SetPermits(viewerCfg.DeviceId, hostCfg.DeviceId, AccessPerm.All);
        var host = await ServerClient.ConnectAsync(hostCfg, hostMe, default, "machine-h" + _devices.Count, hostCaps);
        var viewer = await ServerClient.ConnectAsync(viewerCfg, viewerMe, default, "machine-v" + _devices.Count);
        return (host, hostMe, viewer, viewerMe);
    }

    public async ValueTask DisposeAsync()
    {
        await Server.DisposeAsync();
        foreach (var (id, dir) in _devices)
        {
            // Console keys were made with LoadOrCreateMachine, so they are deleted with
            // DeleteMachine; others by their role.
            if (id.Role == "console") DeviceIdentity.DeleteMachine(dir); else DeviceIdentity.Delete(id.Role, dir);
            id.Dispose();
        }
        // The server key is deleted by its role name and folder, then the identity object and the
        // whole temp tree are released.
        DeviceIdentity.Delete("server", Dir.Sub("server-id"));
        Identity.Dispose();
        Dir.Dispose();
    }
}

/// <summary>A viewer and a host paired through the harness's server, joined by SessionTransport and
/// PeerChannel as the apps join them: ticket, transport, TLS handshake, consent, run.</summary>
public sealed class PeerPair : IAsyncDisposable
{
    public ServerHarness Server { get; } = new();
    /// <summary>
    /// Null until OpenAsync runs; DisposeAsync checks the clients for null so an unopened pair
    /// still disposes.
    /// </summary>
    public ServerClient HostClient { get; private set; } = null!;
    public ServerClient ViewerClient { get; private set; } = null!;
    public PeerChannel Host { get; private set; } = null!;
    public PeerChannel Viewer { get; private set; } = null!;
    /// <summary>
    /// Set by the host-side task of SessionAsync, so it describes the last session opened.
    /// </summary>
    public SessionTransport.Result HostTransport { get; private set; } = null!;
    public DeviceIdentity HostId { get; private set; } = null!;

    /// <summary>
    /// OpenAsync must run first: it sets HostClient and HostId, which SessionAsync reads.
    /// </summary>
    public async Task<PeerPair> OpenAsync(bool grantControl = true, EvvoTix.Poc.Session.Ice.IceOptions? ice = null,
        string[]? hostCaps = null, string? pin = null)
    {
        var (host, hostMe, viewer, viewerMe) = await Server.PairAsync(hostCaps);
        (HostClient, ViewerClient, HostId) = (host, viewer, hostMe);
        (Host, Viewer) = await SessionAsync(viewer, viewerMe, grantControl, ice, pin);
        return this;
    }

    /// <summary>One more session from a viewer to this pair's host; both channels are running.</summary>
    public async Task<(PeerChannel Host, PeerChannel Viewer)> SessionAsync(ServerClient viewer, DeviceIdentity viewerMe,
        bool grantControl = true, EvvoTix.Poc.Session.Ice.IceOptions? ice = null, string? pin = null)
    {
        // The handler is attached before the session is requested so the host's incoming message
        // cannot be missed; the host task detaches it once the message arrives.
        var incoming = new TaskCompletionSource<System.Text.Json.JsonElement>();
        Action<System.Text.Json.JsonElement> take = m => incoming.TrySetResult(m);
        HostClient.Incoming += take;
        var ticket = await viewer.RequestSessionAsync(HostClient.DeviceId, control: true, default);
        // The host side runs on its own task because accepting and the viewer's connect each need
        // the other to make progress.
        var hostSide = Task.Run(async () =>
        {
            var m = await incoming.Task;
            HostClient.Incoming -= take;
            var t = ServerClient.TicketFromIncoming(m);
            HostTransport = await SessionTransport.HostAcceptAsync(HostClient, HostId, t, ice, Server.Log, default);
            var ch = await PeerChannel.AcceptAsHostAsync(HostTransport.Stream, HostId, "HOST", 1920, 1080, Server.Log, default);
            // Clipboard abilities on each side come from the peer caps carried in that side's
            // ticket.
            ch.PeerHasClipboard = t.PeerSupports(ClipboardSync.Cap);
            ch.PeerHasLazyClipboard = t.PeerSupports(LazyClipboardProtocol.Cap);
            // Control is granted only when the test asks for it, the server's permits allow it and
            // the viewer asked for control.
            await ch.SendConsentAsync(true, grantControl && ServerClient.ServerPermits(m).Control && ch.PeerWantsControl, "onaylandı", default);
            return ch;
        });
        var tr = await SessionTransport.ViewerOpenAsync(viewer, viewerMe, ticket, ice, Server.Log, default);
        // Without an explicit pin the viewer pins the host fingerprint hint from its ticket.
        var v = await PeerChannel.ConnectAsViewerAsync(tr.Stream, viewerMe, "VIEW", true, pin ?? ticket.PeerFingerprintHint, Server.Log, default);
        // Recorded before consent so DisposeAsync still closes the viewer channel if a later step
        // throws.
        _channels.Add(v);
        v.PeerHasClipboard = ticket.PeerSupports(ClipboardSync.Cap);
        v.PeerHasLazyClipboard = ticket.PeerSupports(LazyClipboardProtocol.Cap);
        await v.WaitConsentAsync(default);
        // The host task gets 30 seconds once the viewer has consent.
        var h = await hostSide.WaitAsync(TimeSpan.FromSeconds(30));
        _channels.Add(h);
        // Run loops start only after consent on both sides and are not awaited.
        _ = h.RunAsync();
        _ = v.RunAsync();
        return (h, v);
    }

    private readonly List<PeerChannel> _channels = [];

    public async ValueTask DisposeAsync()
    {
        // Channels are disposed first, then both clients, then the server with its identities and
        // folder.
        foreach (var ch in _channels) await ch.DisposeAsync();
        if (HostClient is not null) await HostClient.DisposeAsync();
        if (ViewerClient is not null) await ViewerClient.DisposeAsync();
        await Server.DisposeAsync();
    }
}
