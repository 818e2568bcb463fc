using System.Net;
using System.Runtime.CompilerServices;
using EvvoTix.Poc.Session;

namespace EvvoTix.Poc.Tests;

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
    public TempDir Dir { get; } = new();
    public DiagLog Log { get; }
    public DeviceIdentity Identity { get; }
    public SignalingServer Server { get; }
    private readonly List<(DeviceIdentity Id, string Dir)> _devices = [];

    public ServerHarness(ServerOptions? options = null)
    {
        Log = new DiagLog(Dir.Sub("server.log"));
        Identity = DeviceIdentity.LoadOrCreate("server", Dir.Sub("server-id"));
        Server = new SignalingServer(Dir.Sub("data"), Identity, new IPEndPoint(IPAddress.Loopback, 0), Log, options);
        Server.Start();
    }

    public string Address => $"127.0.0.1:{Server.Endpoint.Port}";
    public string DataDir => Dir.Sub("data");

    public DeviceIdentity NewIdentity(string role, string name)
    {
        var id = DeviceIdentity.LoadOrCreate(role, Dir.Sub("id-" + name));
        _devices.Add((id, Dir.Sub("id-" + name)));
        return id;
    }

    /// <summary>Enrols a new device by invite; returns its identity and saved config.</summary>
    public async Task<(DeviceIdentity Me, ClientConfig Cfg)> EnrollAsync(string name, string role)
    {
        var me = NewIdentity(role, name);
        var invite = Invite.Decode(Server.CreateInvite(name, role, Address, TimeSpan.FromMinutes(5)).Encode());
        return (me, await ServerClient.EnrollAsync(invite, me, default));
    }

    /// <summary>A host and a viewer enrolled, the viewer given full access to the host, both connected.</summary>
    public async Task<(ServerClient Host, DeviceIdentity HostId, ServerClient Viewer, DeviceIdentity ViewerId)> PairAsync(
        string[]? hostCaps = null)
    {
        var (hostMe, hostCfg) = await EnrollAsync("HOST-" + _devices.Count, "host");
        var (viewerMe, viewerCfg) = await EnrollAsync("VIEW-" + _devices.Count, "viewer");
        Server.Access.SetRole(viewerCfg.DeviceId, AccessRole.Full);
        Server.Access.SetPermits(viewerCfg.DeviceId, hostCfg.DeviceId, AccessPerm.All);
        var host = await ServerClient.ConnectAsync(hostCfg, hostMe, default, "machine-h" + _devices.Count, hostCaps);
        var viewer = await ServerClient.ConnectAsync(viewerCfg, viewerMe, default, "machine-v" + _devices.Count);
        return (host, hostMe, viewer, viewerMe);
    }

    public async ValueTask DisposeAsync()
    {
        await Server.DisposeAsync();
        foreach (var (id, dir) in _devices) { DeviceIdentity.Delete(id.Role, dir); id.Dispose(); }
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
    public ServerClient HostClient { get; private set; } = null!;
    public ServerClient ViewerClient { get; private set; } = null!;
    public PeerChannel Host { get; private set; } = null!;
    public PeerChannel Viewer { get; private set; } = null!;
    public SessionTransport.Result HostTransport { get; private set; } = null!;
    public DeviceIdentity HostId { get; private set; } = null!;

    public async Task<PeerPair> OpenAsync(bool grantControl = true, EvvoTix.Poc.Session.Ice.IceOptions? ice = null,
        string[]? hostCaps = null, string? pin = null)
    {
        var p = this;
        var (host, hostMe, viewer, viewerMe) = await p.Server.PairAsync(hostCaps);
        (p.HostClient, p.ViewerClient, p.HostId) = (host, viewer, hostMe);
        var incoming = new TaskCompletionSource<System.Text.Json.JsonElement>();
        host.Incoming += m => incoming.TrySetResult(m);
        var ticket = await viewer.RequestSessionAsync(host.DeviceId, control: true, default);
        var hostSide = Task.Run(async () =>
        {
            var m = await incoming.Task;
            var t = ServerClient.TicketFromIncoming(m);
            p.HostTransport = await SessionTransport.HostAcceptAsync(host, hostMe, t, ice, p.Server.Log, default);
            var ch = await PeerChannel.AcceptAsHostAsync(p.HostTransport.Stream, hostMe, "HOST", 1920, 1080, p.Server.Log, default);
            ch.PeerHasClipboard = t.PeerSupports(ClipboardSync.Cap);
            ch.PeerHasLazyClipboard = t.PeerSupports(LazyClipboardProtocol.Cap);
            await ch.SendConsentAsync(true, grantControl && ServerClient.ServerPermits(m).Control && ch.PeerWantsControl, "onaylandı", default);
            return ch;
        });
        var tr = await SessionTransport.ViewerOpenAsync(viewer, viewerMe, ticket, ice, p.Server.Log, default);
        var v = await PeerChannel.ConnectAsViewerAsync(tr.Stream, viewerMe, "VIEW", true, pin ?? ticket.PeerFingerprintHint, p.Server.Log, default);
        v.PeerHasClipboard = ticket.PeerSupports(ClipboardSync.Cap);
        v.PeerHasLazyClipboard = ticket.PeerSupports(LazyClipboardProtocol.Cap);
        await v.WaitConsentAsync(default);
        p.Viewer = v;
        p.Host = await hostSide.WaitAsync(TimeSpan.FromSeconds(30));
        _ = p.Host.RunAsync();
        _ = p.Viewer.RunAsync();
        return p;
    }

    public async ValueTask DisposeAsync()
    {
        if (Viewer is not null) await Viewer.DisposeAsync();
        if (Host is not null) await Host.DisposeAsync();
        if (HostClient is not null) await HostClient.DisposeAsync();
        if (ViewerClient is not null) await ViewerClient.DisposeAsync();
        await Server.DisposeAsync();
    }
}
